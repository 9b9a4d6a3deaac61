/*
 * Discovers runestone and spawner landmarks in the world and records their marker points in two
 * optional stores. Tick first inspects one location or network prefab per call to build the
 * landmark catalogs, and Sample and the periodic scan do nothing until that finishes. Sample reads
 * candidates near a player through a lazily created subscription, while Tick walks every object of
 * each catalogued prefab name in sector chunks. Both feed one deduplicated queue, which Tick
 * drains under a budget: it computes each object's marker points, binds each identity to a single
 * object and hands the marker to its store. When a spawner object is destroyed, its stored markers
 * are retired and the store is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;
namespace HeimKit.Features.SharedMap;
internal sealed class SharedMapLandmarks : IDisposable
{
    private readonly ZDOMan _world;
    private readonly PrefabCatalog<SharedMapLandmarkPrefab> _runes =
        PrefabRegistry.Current.Catalog<SharedMapLandmarkPrefab>("SharedMapRunes");
    private readonly PrefabCatalog<SharedMapLandmarkPrefab> _sources =
        PrefabRegistry.Current.Catalog<SharedMapLandmarkPrefab>("SharedMapSources");
    private readonly SharedMapLandmarkStore? _runestones;
    private readonly SharedMapLandmarkStore? _spawners;
    private readonly SharedMapExploration _map;
    private readonly SharedMapSettings _settings;
    private readonly SharedMapDiagnostics _diagnostics;
    private readonly Action<Exception> _fail;
    /// <summary>
    /// Counts prefabs that passed the physical-spawner name test, whether or not they were read
    /// successfully; it is only reported to diagnostics.
    /// </summary>
    private int _spawnerCandidates;
    private readonly List<ZDO> _near = [];
    /// <summary>
    /// A null player position marks an entry from the retrospective scan rather than from a player
    /// sample.
    /// </summary>
    private readonly Queue<(ZDOID Id, Vector3? Player)> _pending = [];
    /// <summary>
    /// Mirrors the ids in _pending so that an object waits in the queue at most once until it is
    /// dequeued.
    /// </summary>
    private readonly HashSet<ZDOID> _queued = [];
    private readonly Dictionary<string, ZDOID> _bindings = new(StringComparer.Ordinal);
    /// <summary>
    /// Identities that ever met a second live object; Bind refuses them from then on until Dispose
    /// clears the set.
    /// </summary>
    private readonly HashSet<string> _ambiguous = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-peer rotating offset into _near, so repeated samples for one peer cover different
    /// candidates when more than 256 are nearby.
    /// </summary>
    private readonly Dictionary<long, int> _sampleCursors = [];
    private readonly List<ZDO> _scan = [];
    private readonly List<string> _scanNames = [];
    private readonly string _proxyName;
    private readonly int _proxyHash;
    private readonly HashSet<string> _inspectedLocations = new(StringComparer.Ordinal);
    private readonly HashSet<int> _inspectedSources = [];
    private readonly Dictionary<string, int> _spawnerRejections = new(StringComparer.Ordinal);
    private readonly List<string> _unavailable = [];
    private readonly ScheduleToken _nextScan = new();
    /// <summary>
    /// Keyed by object id; markers are reused while the catalog name, position, rotation and scale
    /// are all unchanged.
    /// </summary>
    private readonly Dictionary<ZDOID, ((string Name, Vector3 Position, Quaternion Rotation, Vector3 Scale) Shape,
        (MapMarker Marker, bool Spawner)[] Markers)> _pointCache = [];
    private readonly List<(MapMarker Marker, bool Spawner)> _pointScratch = [];
    private int _locationCursor;
    private int _prefabCursor;
    private int _scanName;
    private int _sector;
    private int _scanCursor;
    private int _addedRunes;
    private int _addedSpawners;
    private int _retired;
    private bool _metadataReady;
    private bool _chunkComplete;
    private bool _disposed;
    /// <summary>
    /// Largest point offset across the catalogued prefabs, used to widen the sector radius read in
    /// Sample.
    /// </summary>
    private float _maximumOffset;
    private CandidateSubscription? _index;
    public SharedMapLandmarks(ZDOMan world, SharedMapLandmarkStore? runestones, SharedMapLandmarkStore? spawners,
        SharedMapExploration map, SharedMapSettings settings, SharedMapDiagnostics diagnostics, Action<Exception> fail)
    {
        _world = world;
        _runestones = runestones;
        _spawners = spawners;
        _map = map;
        _settings = settings;
        _diagnostics = diagnostics;
        _fail = fail;
        // The persistent location proxy is the object that carries a runestone location hash, so
        // without it no runestone can be identified.
        GameObject proxy = ZoneSystem.instance.m_locationProxyPrefab;
        if (proxy == null || PrefabRegistry.Component<LocationProxy>(proxy) == null ||
            PrefabRegistry.Component<ZNetView>(proxy)?.m_persistent != true) {
            throw new InvalidOperationException("Native persistent location-proxy metadata is unavailable.");
        }
        _proxyName = proxy.name;
        _proxyHash = _proxyName.GetStableHashCode();
    }
    /// <summary>
    /// Uses reflection to confirm that the native fields this class relies on exist with the
    /// expected types.
    /// </summary>
    public static void CheckCompatibility()
    {
        if (typeof(ZDOMan).GetField("m_onZDODestroyed")?.FieldType != typeof(Action<ZDO>) ||
            typeof(CreatureSpawner).GetField("m_respawnTimeMinuts")?.FieldType != typeof(float) ||
            typeof(SpawnArea).GetField("m_spawnIntervalSec")?.FieldType != typeof(float)) {
            throw new MissingMemberException("Native landmark source APIs are unavailable.");
        }
    }
    public void Install()
    {
        // Only spawner markers are ever retired, so the destroy callback is hooked only when a
        // spawner store exists.
        if (_spawners is not null) _world.m_onZDODestroyed += Destroyed;
    }
    /// <summary>Bounded idempotent metadata inspection; normal game objects remain immutable.</summary>
    private void InspectOne()
    {
        // Works in phases: locations first (only with a runestone store), then network prefabs
        // (only with a spawner store), then a single finalization once both cursors are exhausted.
        if (_runestones is not null && _locationCursor < ZoneSystem.instance.m_locations.Count) {
            ZoneSystem.ZoneLocation location = ZoneSystem.instance.m_locations[_locationCursor++];
            // An invalid, non-runestone or already inspected location ends this call without
            // loading anything.
            if (!location.m_prefab.IsValid || !SharedMapLandmarkPrefab.Runestones.ContainsKey(location.m_prefab.Name) ||
                !_inspectedLocations.Add(location.m_prefab.Name)) return;
            SoftReferenceableAssets.SoftReference<GameObject> reference = location.m_prefab;
            try {
                // The asset is loaded only long enough to read the prototype; the finally block
                // releases it even if reading throws.
                reference.Load();
                SharedMapLandmarkPrefab? prototype = reference.Asset == null
                    ? null : SharedMapLandmarkPrefab.ReadRunestone(reference.Asset);
                if (prototype is null) _unavailable.Add(reference.Name);
                else {
                    _runes.Add(prototype.Name.GetStableHashCode(), prototype);
                    _maximumOffset = Math.Max(_maximumOffset, prototype.MaximumOffset);
                }
            } finally { reference.Release(); }
        } else if (_spawners is not null && _prefabCursor < ZNetScene.instance.m_prefabs.Count) {
            GameObject prefab = ZNetScene.instance.m_prefabs[_prefabCursor++];
            if (prefab != null) InspectSpawner(prefab);
        } else {
            // Runestone names never met among the world's locations are reported as unavailable.
            if (_runestones is not null)
                _unavailable.AddRange(SharedMapLandmarkPrefab.Runestones.Keys.Where(n => !_inspectedLocations.Contains(n)));
            // The proxy is scanned only if at least one runestone prototype was read; source names
            // are sorted ordinally so the scan order is the same on every run.
            if (_runes.Count > 0) _scanNames.Add(_proxyName);
            _scanNames.AddRange(_sources.Values.Select(static p => p.Name).OrderBy(static n => n, StringComparer.Ordinal));
            _metadataReady = true;
            _diagnostics.LandmarkCatalog(_runes.Count, _sources.Count, _unavailable,
                _runestones is not null, _spawners is not null, _spawnerCandidates,
                string.Join(",", _spawnerRejections.OrderBy(static p => p.Key, StringComparer.Ordinal)
                    .Select(static p => p.Key + ":" + p.Value)));
            // These lists exist only for the catalog report and are emptied once it is sent.
            _unavailable.Clear(); _spawnerRejections.Clear();
        }
    }
    private void InspectSpawner(GameObject prefab)
    {
        int hash = prefab.name.GetStableHashCode();
        // Deduplicated by name hash, because Destroyed may also inspect prefabs before the catalog
        // is complete.
        if (!_inspectedSources.Add(hash) || !SharedMapLandmarkPrefab.PhysicalSpawnerPrefab(prefab.name)) return;
        ++_spawnerCandidates;
        SharedMapLandmarkPrefab? source = SharedMapLandmarkPrefab.ReadSpawner(prefab, out string reason);
        if (source is null) {
            // The first rejection for a reason leaves count at 0, so it is stored as 1.
            _spawnerRejections.TryGetValue(reason, out int count);
            _spawnerRejections[reason] = count + 1;
        } else {
            _sources.Add(hash, source);
            // A spawner whose scale syncs may grow up to four times (the bound enforced in
            // Points), so an offset of 10 counts as 40.
            _maximumOffset = Math.Max(_maximumOffset, source.MaximumOffset * (source.SyncScale ? 4 : 1));
        }
    }
    public void Sample(long peer, Vector3 player)
    {
        if (!_metadataReady) return;
        float zone = ZoneSystem.instance.m_zoneSize;
        if (!SharedMapExploration.Finite(zone) || zone < 16) throw new InvalidOperationException("Unsupported landmark sector geometry.");
        // Example: radius 100, maximum offset 20 and zone size 64 give ceil(120 / 64) + 1 = 3
        // sectors.
        int sectors = (int)Math.Ceiling((_map.Radius + _maximumOffset) / zone) + 1;
        if (sectors > 16) throw new InvalidOperationException("Landmark sector extent exceeds supported bounds.");
        // The filter accepts location proxies and catalogued source prefabs; Enqueue filters
        // further.
        _index ??= WorldObjectProvider.Current.Subscribe("SharedMap",
            z => z.GetPrefab() == _proxyHash || _sources.ContainsKey(z.GetPrefab()), ScanKind.NearbyAndDistant);
        _index.Read(player, sectors, _near);
        if (_near.Count > 65536) throw new InvalidOperationException("Landmark nearby candidate limit exceeded.");
        _sampleCursors.TryGetValue(peer, out int cursor);
        // At most 256 enqueues per call, wrapping the cursor: with 300 candidates and a stored
        // cursor of 256, the call visits 256–299 and then 0–211 and stores 212. An empty list
        // skips the loop, so the modulo never divides by zero.
        for (int i = 0; i < Math.Min(256, _near.Count); ++i) {
            cursor %= _near.Count;
            Enqueue(_near[cursor++], player);
        }
        _sampleCursors[peer] = cursor;
    }
    private void Enqueue(ZDO zdo, Vector3? player)
    {
        // Accepts only valid persistent objects that are either proxies whose location hash names
        // a catalogued runestone or instances of a catalogued source prefab.
        if (!zdo.IsValid() || !zdo.Persistent ||
            (!(zdo.GetPrefab() == _proxyHash && _runes.ContainsKey(zdo.GetInt(ZDOVars.s_location))) &&
             !_sources.ContainsKey(zdo.GetPrefab()))) return;
        if (!_queued.Add(zdo.m_uid)) return;
        if (_pending.Count >= 65536) throw new InvalidOperationException("Landmark encounter queue limit exceeded.");
        _pending.Enqueue((zdo.m_uid, player));
    }
    /// <summary>
    /// Returns an empty array for an invalid or interior position, a rotation whose squared length
    /// differs from 1 by more than 0.01, an unknown catalog entry, or a scale outside (0, 4] on any
    /// axis.
    /// </summary>
    private (MapMarker Marker, bool Spawner)[] Points(ZDO zdo)
    {
        if (!zdo.IsValid() || !zdo.Persistent) return [];
        Vector3 position = zdo.GetPosition();
        Quaternion rotation = zdo.GetRotation();
        if (!SharedMapDungeonPrefab.Finite(position) || Character.InInterior(position) ||
            !SharedMapExploration.Finite(rotation.x) || !SharedMapExploration.Finite(rotation.y) ||
            !SharedMapExploration.Finite(rotation.z) || !SharedMapExploration.Finite(rotation.w) ||
            Math.Abs((rotation.x * rotation.x) + (rotation.y * rotation.y) +
                (rotation.z * rotation.z) + (rotation.w * rotation.w) - 1f) > .01f) return [];
        // Any prefab other than the proxy is treated as a spawner; the catalog lookup then decides
        // whether it is known.
        bool spawner = zdo.GetPrefab() != _proxyHash;
        if (!(spawner ? _sources : _runes).TryGetValue(spawner ? zdo.GetPrefab() : zdo.GetInt(ZDOVars.s_location), out SharedMapLandmarkPrefab catalog))
            return [];
        Vector3 scale = Vector3.one;
        if (spawner && catalog.SyncScale) {
            // A synced vector scale takes precedence; otherwise the scalar is used. With catalog
            // scale (2,2,2) and scalar 3 the relative scale is (1.5,1.5,1.5), and a missing scalar
            // yields (1,1,1).
            Vector3 synchronized = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (synchronized == Vector3.zero)
            {
                float scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, catalog.Scale.x);
                synchronized = scalar == catalog.Scale.x ? catalog.Scale : new Vector3(scalar, scalar, scalar);
            }
            scale = new(synchronized.x / catalog.Scale.x, synchronized.y / catalog.Scale.y, synchronized.z / catalog.Scale.z);
            if (!SharedMapDungeonPrefab.Finite(scale) || scale.x <= 0 || scale.y <= 0 || scale.z <= 0 ||
                scale.x > 4 || scale.y > 4 || scale.z > 4) return [];
        }
        var shape = (catalog.Name, position, rotation, scale);
        if (_pointCache.TryGetValue(zdo.m_uid, out var cached) && cached.Shape.Equals(shape)) return cached.Markers;
        // The scratch list avoids allocating on each cache miss; its contents are copied into a
        // new array because the list is reused on the next call.
        List<(MapMarker Marker, bool Spawner)> points = _pointScratch; points.Clear();
        foreach ((string point, string label, Vector3 offset) in catalog.Points) {
            // Each offset is scaled per axis, rotated, and then translated to the object's
            // position.
            Vector3 absolute = position + (rotation * Vector3.Scale(offset, scale));
            if (SharedMapDungeonPrefab.Finite(absolute) && !Character.InInterior(absolute))
                points.Add((new MapMarker(label, absolute.x, absolute.y, absolute.z,
                    SharedMapLandmarkStore.SourceIdentity(catalog.Name, position.x, position.y, position.z, point, spawner)),
                    spawner));
        }
        // The limit applies only to new keys; an existing entry can always be refreshed.
        if (_pointCache.Count >= 65536 && !_pointCache.ContainsKey(zdo.m_uid))
            throw new InvalidOperationException("Landmark placed-source cache limit exceeded.");
        var values = new (MapMarker Marker, bool Spawner)[points.Count]; points.CopyTo(values, 0);
        _pointCache[zdo.m_uid] = (shape, values);
        return values;
    }
    private bool Bind(string identity, ZDO zdo)
    {
        if (_ambiguous.Contains(identity)) return false;
        // A second object is refused only while the previously bound object still exists;
        // otherwise the identity is rebound to the new object.
        if (_bindings.TryGetValue(identity, out ZDOID existing) && existing != zdo.m_uid && _world.GetZDO(existing) is not null) {
            _ambiguous.Add(identity);
            _diagnostics.LandmarkEvidence(identity, zdo.GetPosition(), "ambiguous_persistent_source");
            return false;
        }
        if (_bindings.Count >= 65536 && !_bindings.ContainsKey(identity))
            throw new InvalidOperationException("Landmark source binding limit exceeded.");
        _bindings[identity] = zdo.m_uid;
        return true;
    }
    public void Tick(float now)
    {
        if (!_metadataReady) { InspectOne(); return; }
        // Scanning pauses while the queue holds half of its 65536 limit or more, leaving room for
        // player samples.
        if (_scanNames.Count > 0 && _nextScan.Ready(now) && _pending.Count < 32768) {
            // Once the current chunk is consumed and the previous chunk finished its prefab name,
            // the scan moves to the next name. Wrapping past the last name postpones the next scan
            // by the table interval.
            if (_scanCursor == _scan.Count) {
                if (_chunkComplete) {
                    _chunkComplete = false;
                    _sector = 0;
                    if (++_scanName >= _scanNames.Count) {
                        _scanName = 0;
                        _nextScan.Postpone(now, _settings.TableIntervalSeconds.Value);
                    }
                }
                // Checked again because the postponement above may have just made the schedule not
                // ready.
                if (_nextScan.Ready(now)) {
                    _scan.Clear(); _scanCursor = 0;
                    // The sector advances by reference, and the result tells whether every sector
                    // of this name has been read.
                    _chunkComplete = _world.GetAllZDOsWithPrefabIterative(_scanNames[_scanName], _scan, ref _sector);
                    if (_scan.Count > 65536) throw new InvalidOperationException("Landmark retrospective candidate limit exceeded.");
                }
            }
            for (int i = 0; i < 256 && _scanCursor < _scan.Count && _pending.Count < 32768; ++i) Enqueue(_scan[_scanCursor++], null);
        }
        // Each marker point costs one unit of budget, and a new object is started only while at
        // least 64 units remain, for at most 256 objects per tick. An object with many points can
        // still take the budget below 64.
        int budget = 256, inspected = 0;
        while (budget >= 64 && inspected++ < 256 && _pending.Count > 0) {
            (ZDOID id, Vector3? player) = _pending.Dequeue(); _queued.Remove(id);
            ZDO? zdo = _world.GetZDO(id); if (zdo is null) continue;
            foreach ((MapMarker marker, bool spawner) in Points(zdo)) {
                --budget;
                SharedMapLandmarkStore? store = spawner ? _spawners : _runestones;
                // A scan entry passes no player coordinates and sets the final flag, which also
                // selects the explored-source evidence text below.
                if (store is not null && Bind(marker.Identity, zdo) && store.Discover(marker, player?.x, player?.z, _map.Radius, _map, player is null)) {
                    if (spawner) ++_addedSpawners;
                    else ++_addedRunes;
                    _diagnostics.LandmarkEvidence(marker.Identity, new Vector3(marker.X, marker.Y, marker.Z),
                        player is null ? "community_explored_source_point" : "observed_source_proximity", player, _map.Radius);
                }
            }
        }
    }
    private void Destroyed(ZDO zdo)
    {
        // With no stored spawner markers nothing could be retired, so the callback returns before
        // any work.
        if (_disposed || _spawners is null || _spawners.Count == 0) return;
        try {
            // Before the catalog is complete, the destroyed object's prefab is inspected on demand
            // so that its points can still be computed.
            if (!_metadataReady && _spawners.Count > 0 && !_inspectedSources.Contains(zdo.GetPrefab())) {
                GameObject? prefab = PrefabRegistry.Current.Prefab(zdo.GetPrefab());
                if (prefab != null) InspectSpawner(prefab);
            }
            bool changed = false;
            foreach ((MapMarker marker, bool spawner) in Points(zdo)) {
                // Only spawner markers already held by the store and bindable to this object are
                // retired.
                if (!spawner || !_spawners.Contains(marker.Identity) || !Bind(marker.Identity, zdo)) continue;
                if (_spawners.Retire(marker.Identity)) {
                    changed = true;
                    ++_retired;
                    _diagnostics.LandmarkEvidence(marker.Identity, zdo.GetPosition(), "accepted_terminal_zdo_destruction");
                }
            }
            // The store is saved once per destruction, and only if at least one marker was
            // retired.
            if (changed) _spawners.Save();
        } catch (Exception error) { _fail(error); }
    }
    public IReadOnlyList<MapMarker> Runestones() =>
        _runestones?.Read(_settings.RunestoneMarkerSync.Value) ?? [];
    public IReadOnlyList<MapMarker> Spawners() =>
        _spawners?.Read(_settings.SpawnerMarkerSync.Value) ?? [];
    public void Report()
    {
        _diagnostics.LandmarkResults(_addedRunes, _addedSpawners, _retired);
        _addedRunes = _addedSpawners = _retired = 0;
    }
    public void Dispose()
    {
        // Set before unhooking so that Destroyed ignores any callback still in flight.
        _disposed = true;
        _world.m_onZDODestroyed -= Destroyed;
        _index?.Dispose(); _index = null;
        _pointCache.Clear(); _pointScratch.Clear(); _pending.Clear(); _queued.Clear(); _near.Clear(); _scan.Clear();
        _runes.Clear(); _sources.Clear();
        _bindings.Clear(); _ambiguous.Clear(); _sampleCursors.Clear(); _scanNames.Clear();
        _inspectedLocations.Clear(); _unavailable.Clear(); _inspectedSources.Clear();
        _addedRunes = _addedSpawners = _retired = 0;
    }
}
