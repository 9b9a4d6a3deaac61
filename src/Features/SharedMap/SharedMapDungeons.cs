/*
 * Discovers dungeon entrance gateways from world objects whose prefab is the native location
 * proxy, and records them as map markers in a shared store. Tick first loads entrance metadata,
 * one template asset at a time through InspectOne, until the whole location list has been walked.
 * Only after that do Sample, SampleInterior and the world scan run. Sample and the incremental
 * scan feed a bounded pending queue through Enqueue, and Tick drains that queue within the frame
 * budget. For each gateway it computes the world position and a cached identity, then asks the
 * store to discover or visit it, with optional loot tracking for some templates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Splatform;
using UnityEngine;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.SharedMap;
using HeimKit.Features.SharedMap.Models;
using static HeimKit.Features.SharedMap.SharedMapDungeonPrefab;

namespace HeimKit.Features.SharedMap
{
    internal sealed class SharedMapDungeons : IDisposable
    {
        /// <summary>
        /// _index is created lazily by Sample or SampleInterior, filtered on the proxy prefab hash,
        /// and released in Dispose.
        /// </summary>
        private readonly ZDOMan _world; private CandidateSubscription? _index; private readonly SharedMapDungeonStore _store;
        private readonly SharedMapExploration _map; private readonly SharedMapSettings _settings;
        /// <summary>
        /// _near is refilled on every sample call; _scan holds one chunk from the world's iterative
        /// prefab scan, consumed through _scanCursor.
        /// </summary>
        private readonly SharedMapDiagnostics _diagnostics; private readonly List<ZDO> _near = new(); private readonly List<ZDO> _scan = new();
        /// <summary>
        /// Each entry is one gateway of one placed entrance; Origin is the player position for
        /// nearby samples and null for world-scan entries, and Tick uses that to pick the discovery
        /// rule.
        /// </summary>
        private readonly Queue<(SharedMapDungeonPrefab Prefab, DungeonGateway Gateway, UnityEngine.Vector3 Root, Quaternion Rotation, UnityEngine.Vector3? Origin)> _pending = new();
        private readonly ScheduleToken _nextScan = new();
        private readonly PrefabCatalog<SharedMapDungeonPrefab> _prefabs = PrefabRegistry.Current.Catalog<SharedMapDungeonPrefab>("SharedMapDungeons._prefabs");
        private readonly string _proxyName; private readonly int _proxyHash;
        /// <summary>
        /// _unavailable collects template names whose assets failed, until they are reported once
        /// metadata loading ends; _found makes each labelled name count once in the location walk.
        /// </summary>
        private readonly List<string> _unavailable = new();
        private readonly HashSet<string> _found = new(StringComparer.Ordinal);
        /// <summary>
        /// _maximumOffset is the largest gateway offset among loaded templates; it widens search
        /// radii so an entrance just outside the map radius can still contribute a gateway inside
        /// it.
        /// </summary>
        private readonly PrefabAssetRequest _asset = new(); private float _maximumOffset;
        /// <summary>
        /// _sector is the resume position passed by ref to the world scan; _scanComplete records
        /// that the last scan call reported the whole world covered.
        /// </summary>
        private int _sector; private int _scanCursor; private int _added; private bool _scanComplete;
        private readonly SharedMapDungeonLoot? _loot;
        // Placed instances share a template; cache repeated path identities per unchanged transform.
        private readonly Dictionary<(string Prefab, UnityEngine.Vector3 Root), string[]> _gatewayIdentities = new();
        /// <summary>
        /// _locationCursor walks ZoneSystem's location list; _metadataReady gates every sampling
        /// and scanning path.
        /// </summary>
        private int _locationCursor; private bool _metadataReady;
        /// <summary>
        /// A non-null _inspectingName means an asset load is in progress and the next InspectOne
        /// call polls it instead of advancing the cursor.
        /// </summary>
        private SoftReferenceableAssets.SoftReference<GameObject> _inspecting;
        private string? _inspectingName;

        public SharedMapDungeons(ZDOMan world, SharedMapDungeonStore store, SharedMapExploration map, SharedMapSettings settings, SharedMapDiagnostics diagnostics)
        { _world = world; _store = store; _map = map; _settings = settings; _diagnostics = diagnostics;
          // Construct once with startup/reset rather than allocating a fresh manifest cache every few seconds.
          if (settings.DungeonLootProgress.Value) _loot = new(world, store, diagnostics);
          // Construction fails unless the proxy prefab carries both LocationProxy and ZNetView, so
          // _proxyName and _proxyHash always refer to a usable proxy.
          GameObject? proxy = ZoneSystem.instance.m_locationProxyPrefab;
          if (proxy == null || PrefabRegistry.Component<LocationProxy>(proxy) == null || PrefabRegistry.Component<ZNetView>(proxy) == null)
              throw new InvalidOperationException("Native dungeon location-proxy metadata is unavailable.");
          _proxyName = proxy.name; _proxyHash = _proxyName.GetStableHashCode(); }
        // Keep asset loading incremental: the first pass may open hundreds of entrance metadata prefabs.
        private void InspectOne(float now)
        {
            // First phase: finish an asset load started on an earlier call.
            if (_inspectingName is not null)
            {
                // A false result means the asset is not ready yet; the method returns and polls
                // again on the next tick.
                if (!_asset.TryGet(_inspecting, now, out GameObject? dungeon, _inspectingName)) return;
                string name = _inspectingName;
                try
                {
                    // A null asset is turned into InvalidDataException so it lands in _unavailable
                    // like a malformed template; other exceptions propagate after the finally
                    // blocks run.
                    if (dungeon == null) throw new System.IO.InvalidDataException($"Dungeon asset {_asset.LastOutcome}.");
                    using PerformanceStages.Scope _ = PerformanceStages.Measure("SharedMap", "dungeon_metadata", 1L, -1L, name);
                    SharedMapDungeonPrefab prefab = new(dungeon);
                    _prefabs.Add(name.GetStableHashCode(), prefab);
                    _maximumOffset = Math.Max(_maximumOffset, prefab.MaximumOffset);
                }
                catch (System.IO.InvalidDataException) { _unavailable.Add(name); }
                finally
                {
                    // The nested finally blocks release the asset and clear the in-progress state
                    // even if diagnostics throws, so a failed asset is not polled forever.
                    try { _diagnostics.AssetPreparation(now, name, _asset.LastOutcome, _asset.LastWaitSeconds); }
                    finally
                    {
                        try { _asset.Dispose(); }
                        finally { _inspectingName = null; _inspecting = default; }
                    }
                }
                return;
            }

            // Second phase: at most 16 location entries are examined per call, so a large location
            // list spreads over many ticks.
            for (int quota = 0; _locationCursor < ZoneSystem.instance.m_locations.Count && quota++ < 16; )
            {
                ZoneSystem.ZoneLocation definition = ZoneSystem.instance.m_locations[_locationCursor++];
                if (!definition.m_prefab.IsValid) continue;
                string name = PrefabAssetRequest.AssetName(ref definition.m_prefab);
                // Only names present in Labels are treated as dungeons, and a duplicate name fails
                // _found.Add and is skipped.
                if (!SharedMapDungeonPrefab.Labels.ContainsKey(name) || !_found.Add(name)) continue;
                int hash = name.GetStableHashCode();
                if (_prefabs.TryReuse(hash, out SharedMapDungeonPrefab? known))
                {
                    // Two names sharing a stable hash would make the hash-keyed catalog ambiguous,
                    // so a mismatch aborts.
                    if (known!.Name != name) throw new System.IO.InvalidDataException("Ambiguous cached dungeon prefab hash.");
                    // A cache hit ends the call, so each tick handles at most one reused template.
                    _maximumOffset = Math.Max(_maximumOffset, known.MaximumOffset); _diagnostics.AssetPreparation(now, name, "cached", 0f); return;
                }
                var prefab = definition.m_prefab;
                if (!prefab.IsValid) { _unavailable.Add(name); return; }
                _inspecting = prefab; _inspectingName = name;
                // This only starts the load; the first branch collects the result on a later call.
                _asset.TryGet(prefab, now, out _, name); return;
            }
            // Ready is reached only once the cursor has passed every location entry.
            if (_locationCursor < ZoneSystem.instance.m_locations.Count) return;
            _metadataReady = true; _diagnostics.UnsupportedDungeons(_unavailable); _unavailable.Clear();
            // Sums gateways over all loaded templates for the readiness report.
            int gateways = 0; foreach (SharedMapDungeonPrefab prefabMetadata in _prefabs.Values) gateways += prefabMetadata.Gateways.Count;
            _diagnostics.DungeonReady(_prefabs.Count, gateways, _store.Count, _map.Radius, _map.Interval,
                _settings.DungeonDiscoverPreviouslyExplored.Value, _settings.AllowPlayerMapWrites.Value);
        }

        /// <summary>
        /// Verifies by reflection that the native fields and the FindSectorObjects overload exist
        /// with the expected types, and throws MissingMemberException otherwise.
        /// </summary>
        public static void CheckCompatibility()
        {
            if (typeof(ZoneSystem).GetField("m_locations")?.FieldType != typeof(List<ZoneSystem.ZoneLocation>) ||
                typeof(ZoneSystem).GetField("m_locationProxyPrefab")?.FieldType != typeof(GameObject) ||
                typeof(Teleport).GetField("m_targetPoint")?.FieldType != typeof(Teleport) ||
                typeof(ZDOMan).GetMethod("FindSectorObjects", new[] { typeof(Vector2s), typeof(SimulationDistance), typeof(List<ZDO>), typeof(List<ZDO>) }) is null)
            { throw new MissingMemberException("Native dungeon entrance discovery APIs are unavailable."); }
        }

        // Normal discovery samples nearby zDO placements through the native numeric prefab lookup.
        public void Sample(UnityEngine.Vector3 player)
        {
            // Does nothing until all metadata is loaded.
            if (!_metadataReady) return;
            float size = ZoneSystem.instance.m_zoneSize;
            // A non-finite zone size or one under 16 throws.
            if (!SharedMapExploration.Finite(size) || size < 16f) throw new InvalidOperationException("Unsupported native dungeon-sector geometry.");
            _near.Clear();
            // Example: radius 300, maximum offset 40 and zone size 64 give ceil(340/64)=6, plus
            // one, so 7 sectors are read.
            int sectors = (int)Math.Ceiling((_map.Radius + _maximumOffset) / size) + 1;
            _index ??= WorldObjectProvider.Current.Subscribe("SharedMap", z => z.GetPrefab() == _proxyHash, ScanKind.NearbyAndDistant);
            _index.Read(player, sectors, _near, true, true);
            // Passing the player position makes Enqueue apply its distance filter.
            foreach (ZDO zdo in _near) Enqueue(zdo, player);
        }

        // While inside a dungeon, mark the gateways of the single exterior entrance in the player's zone as visited.
        public void SampleInterior(UnityEngine.Vector3 player, long peer, float now)
        {
            // Runs only while the player position itself counts as interior.
            if (!_metadataReady || !Finite(player) || !Character.InInterior(player)) return;
            Vector2s playerZone = ZoneSystem.GetZone(player);
            _near.Clear();
            _index ??= WorldObjectProvider.Current.Subscribe("SharedMap", z => z.GetPrefab() == _proxyHash, ScanKind.NearbyAndDistant);
            // A span of zero sectors limits the read to the player's immediate area.
            _index.Read(player, 0, _near, true, true);
            if (_near.Count > 65536) return;               // Defend well before unusual mods create pathological density.
            ZDO? entrance = null;
            foreach (ZDO candidate in _near)
            {
                // Keeps only valid, persistent, finite proxies that sit outside interiors and in
                // the player's own zone.
                if (!candidate.IsValid() || !candidate.Persistent || candidate.GetPrefab() != _proxyHash || !Finite(candidate.GetPosition()) ||
                    Character.InInterior(candidate.GetPosition()) || ZoneSystem.GetZone(candidate.GetPosition()) != playerZone) continue;
                // A second matching entrance returns without marking anything.
                if (entrance is not null) return; // Multiple exterior entrances in the zone are ambiguous.
                entrance = candidate;
            }
            // The location int holds the template hash used as the catalog key.
            if (entrance is null || !_prefabs.TryGetValue(entrance.GetInt(ZDOVars.s_location), out SharedMapDungeonPrefab? prefab)) return;
            UnityEngine.Vector3 root = entrance.GetPosition(); Quaternion rotation = entrance.GetRotation();
            if (!SharedMapExploration.Finite(rotation.x) || !SharedMapExploration.Finite(rotation.y) || !SharedMapExploration.Finite(rotation.z) || !SharedMapExploration.Finite(rotation.w)) return;

            // found counts only gateways for which the store reports a new visit.
            int found = 0;
            foreach (DungeonGateway gateway in prefab.Gateways)
            {
                string identity = GatewayIdentity(prefab, root, gateway.Path);
                if (_store.Visit(identity)) found++;
                // Every stored gateway of the entrance refreshes loot tracking, whether or not the
                // visit was new.
                if (_store.Contains(identity)) TrackLoot(identity, prefab, root, rotation, gateway);
            }
            if (found > 0) _diagnostics.DungeonVisited(now, prefab.Name, peer, found);
        }

        private void Enqueue(ZDO zdo, UnityEngine.Vector3? player)
        {
            // Rejects invalid, non-persistent or non-proxy objects and unknown templates before
            // any allocation.
            if (!zdo.IsValid() || !zdo.Persistent || zdo.GetPrefab() != _proxyHash ||
                !_prefabs.TryGetValue(zdo.GetInt(ZDOVars.s_location), out SharedMapDungeonPrefab? prefab)) return;
            UnityEngine.Vector3 root = zdo.GetPosition(); Quaternion rotation = zdo.GetRotation();
            if (!Finite(root) || Character.InInterior(root) || !SharedMapExploration.Finite(rotation.x) || !SharedMapExploration.Finite(rotation.y) ||
                !SharedMapExploration.Finite(rotation.z) || !SharedMapExploration.Finite(rotation.w)) return;
            // Enqueue-time filtering prevents a crowded load burst from allocating thousands of unrelated pins.
            if (player is { } p)
            {
                // Squared distances are compared against radius plus template offset. Example:
                // radius 300 and offset 40 give an edge of 340; a root at dx 300, dz 200 gives
                // 130000 > 115600 and is dropped.
                double dx = (double)root.x - p.x, dz = (double)root.z - p.z, edge = _map.Radius + prefab.MaximumOffset;
                if (dx * dx + dz * dz > edge * edge) return;
            }
            foreach (DungeonGateway gateway in prefab.Gateways)
            {
                // A short small-world load can touch hundreds of nearby dungeons; fail explicitly rather than
                // retaining an unbounded queue.
                if (_pending.Count >= 65536) throw new InvalidOperationException("Dungeon encounter queue limit exceeded; discoveries and prior table data were retained.");
                _pending.Enqueue((prefab, gateway, root, rotation, player));
            }
        }

        // Drain discoveries independently of candidate enumeration.
        public void Tick(float now, AdaptiveOperation? batch = null)
        {
            // Until metadata is ready, each tick only advances asset inspection.
            if (!_metadataReady) { batch?.Count(1, 0); InspectOne(now); return; }
            // A loot-only configuration still needs incremental candidate collection after discovery is disabled.
            if ((_settings.DungeonDiscoverPreviouslyExplored.Value || (_store.Count > 0 && _loot != null)) &&
                _nextScan.Ready(now) && _pending.Count < 32768)
            {
                // The current chunk is used up, so either start a wait or fetch the next chunk.
                if (_scanCursor == _scan.Count)
                {
                    // A finished pass waits one table interval before the next one starts.
                    if (_scanComplete)
                    {
                        // Resetting the sector restarts the next pass from the beginning, after
                        // one table interval.
                        _scanComplete = false; _sector = 0;
                        _nextScan.Postpone(now, _settings.TableIntervalSeconds.Value);
                    }
                    else
                    {
                        _scan.Clear(); _scanCursor = 0; batch?.Count(1, 0);
                        // Each call adds one chunk of proxies and advances _sector; true means the
                        // whole world has been covered.
                        _scanComplete = _world.GetAllZDOsWithPrefabIterative(_proxyName, _scan, ref _sector);
                        if (_scan.Count > 65536) throw new InvalidOperationException("Dungeon scan candidate limit exceeded; discoveries were retained.");
                    }
                }
                // Up to 256 candidates are enqueued per tick, stopping early if the batch refuses
                // more work.
                for (int take = 0; take < 256 && _scanCursor < _scan.Count && _pending.Count < 32768 && (batch?.Take() ?? true); take++)
                    Enqueue(_scan[_scanCursor++], null);
            }
            for (int drained = 0; drained < 256 && _pending.Count > 0 && (batch?.Take() ?? true); drained++)
            {
                // After the first item, stop once the frame budget is spent; the rest waits for the next tick.
                if (drained > 0 && !ModuleScheduler.Current.HasBudget) break;
                (SharedMapDungeonPrefab prefab, DungeonGateway gateway, UnityEngine.Vector3 root, Quaternion pose, UnityEngine.Vector3? origin) = _pending.Dequeue();
                // Gateway world position is the entrance root plus the template offset rotated by
                // the entrance pose.
                UnityEngine.Vector3 position = root + pose * gateway.Offset;
                if (!Finite(position) || Character.InInterior(position)) continue;
                string identity = GatewayIdentity(prefab, root, gateway.Path);
                // Known gateways only refresh loot tracking.
                if (_store.Contains(identity)) { TrackLoot(identity, prefab, root, pose, gateway); continue; }
                // Nearby entries need the gateway itself within the plain map radius, which is
                // tighter than the radius plus offset used at enqueue.
                if (origin is { } p)
                {
                    double dx = (double)position.x - p.x, dz = (double)position.z - p.z;
                    if (dx * dx + dz * dz > (double)_map.Radius * _map.Radius) continue;
                }
                else if (!_settings.DungeonDiscoverPreviouslyExplored.Value || !_map.IsExplored(position.x, position.z)) continue;
                MapMarker dungeon = new(prefab.Label, position.x, position.y, position.z, identity);
                // added is true only when the store accepts the marker under the matching rule.
                bool added = origin is { } o ? _store.DiscoverNearby(dungeon, o.x, o.z, _map.Radius) :
                    _settings.DungeonDiscoverPreviouslyExplored.Value && _store.DiscoverExplored(dungeon, _map);
                if (added)
                {
                    TrackLoot(identity, prefab, root, pose, gateway);
                    _added++; _diagnostics.DungeonDiscovered(dungeon, prefab.Name, root, origin, _map.Radius);
                }
            }
        }

        internal void TickLoot(float now)
        {
            // Loot ticks need loaded metadata and a live DungeonDB.
            if (_metadataReady && DungeonDB.instance != null) _loot?.Tick(now, _settings.TableIntervalSeconds.Value);
        }

        // Cache the identities of all gateways per placed template transform.
        private string[] GatewayIdentities(SharedMapDungeonPrefab prefab, UnityEngine.Vector3 root)
        {
            // The key uses the exact root vector, so an entrance at a different position gets its
            // own cache entry.
            var key = (prefab.Name, root);
            if (_gatewayIdentities.TryGetValue(key, out string[] identities)) return identities;
            // The cache is capped at 65536 placed entrances.
            if (_gatewayIdentities.Count >= 65536) throw new InvalidOperationException("Dungeon placed-source cache limit exceeded.");
            identities = new string[prefab.Gateways.Count];
            // Identities are built from template name, root coordinates and gateway path, in the
            // same order as prefab.Gateways, so index i matches gateway i.
            for (int i = 0; i < identities.Length; i++) identities[i] = SharedMapDungeonIdentity.Create(prefab.Name, root.x, root.y, root.z, prefab.Gateways[i].Path);
            _gatewayIdentities.Add(key, identities);
            return identities;
        }

        private string GatewayIdentity(SharedMapDungeonPrefab prefab, UnityEngine.Vector3 root, string path)
        {
            string[] identities = GatewayIdentities(prefab, root);
            // A linear search by path returns the cached identity at the matching index.
            for (int i = 0; i < prefab.Gateways.Count; i++)
                if (prefab.Gateways[i].Path == path) return identities[i];
            // This holder is constructed from the same template as a discovered gateway; this is a model guard.
            throw new InvalidOperationException("Dungeon gateway is outside its validated template.");
        }

        private void TrackLoot(string identity, SharedMapDungeonPrefab prefab, UnityEngine.Vector3 root, Quaternion pose, DungeonGateway gateway)
        {
            // Passes every gateway identity of the entrance to the store.
            _store.ShareVisits(GatewayIdentities(prefab, root));
            // Loot is tracked only for these template names, at the interior point root plus the
            // rotated InteriorOffset.
            if (((IReadOnlyList<string>)new[] { "Crypt2", "Crypt3", "Crypt4", "Hildir_crypt", "Mistlands_DvergrTownEntrance1",
                "Mistlands_DvergrTownEntrance2", "MountainCave02", "Hildir_cave", "TheHole01", "MorkBorg" }).Contains(prefab.Name))
                _loot?.Track(identity, prefab, root, pose, root + pose * gateway.InteriorOffset);
        }

        /// <summary>
        /// The loot-progress setting is forwarded so the store can decide what each marker carries.
        /// </summary>
        public IReadOnlyList<MapMarker> Read()
            => _store.Read(_settings.DungeonLootProgress.Value);

        public void Report(float now)
        { _diagnostics.DungeonResults(_added); _diagnostics.DungeonLootResults(_loot?.TakeChanges() ?? 0); _added = 0;
          _diagnostics.DungeonCatalog(now, _store.Count, _pending.Count, _settings.DungeonDiscoverPreviouslyExplored.Value); }
        /// <summary>
        /// Releases the asset request, loot tracker and index, and empties the caches and queues.
        /// </summary>
        public void Dispose() { _asset.Dispose(); _loot?.Dispose(); _index?.Dispose(); _index = null; _pending.Clear();
            _gatewayIdentities.Clear(); _scan.Clear(); _near.Clear(); _prefabs.Clear(); _added = 0; }
    }
}
