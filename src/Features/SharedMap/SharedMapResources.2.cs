/*
 * Tracks natural ore deposits for the shared map. Install validates a fixed catalog of mining
 * prefabs against the prefab registry, and matching world objects then reach the resource store by
 * three paths: per-player proximity sampling, a throttled retrospective scan of explored ground,
 * and mining impacts that discover silver. Destruction events retire deposits, and Read turns the
 * store into clustered markers, rebuilding them only when the store or the cluster settings
 * change. Install must run before the other calls, and Dispose detaches the destruction handler.
 */
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.SharedMap.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

/// <summary>
/// Describes one supported resource prefab: how many mineable sections it has, where their health
/// is stored, and how an object's stored health becomes mining progress.
/// </summary>
internal sealed class SharedMapResourcePrefab
{
    private readonly int _sections;
    private readonly int[] _healthKeys;
    private readonly bool _mineRock;
    private readonly bool _mineRock5;
    private readonly float _health;

    public string Name { get; }
    public ResourceKind Kind { get; }
    public int Hash { get; }
    public bool ReplacesWithMining { get; }

    private SharedMapResourcePrefab(string name, ResourceKind kind, bool replacement, int sections, bool mineRock, bool mineRock5, float health)
    {
        Name = name;
        Kind = kind;
        Hash = name.GetStableHashCode();
        ReplacesWithMining = replacement;
        // Per-section health keys exist only for MineRock prefabs; the other kinds read one health
        // value or a health string.
        _healthKeys = new int[mineRock ? sections : 0];
        for (var i = 0; i < _healthKeys.Length; i++) _healthKeys[i] = ("Health" + i).GetStableHashCode();
        _sections = sections;
        _mineRock = mineRock;
        _mineRock5 = mineRock5;
        _health = health;
    }

    /// <summary>
    /// Returns null when the prefab is missing, is a piece, item, character or Leviathan, lacks a
    /// persistent ZNetView, or does not drop the requested item. With a successor, the prefab must
    /// instead spawn an object of exactly that name when destroyed. The successor is read with no
    /// successor of its own, so recursion stops after one level, and it lends its section count.
    /// </summary>
    public static SharedMapResourcePrefab Read(string name, ResourceKind kind, string drop, string successor)
    {
        var prefab = PrefabRegistry.Current.Prefab(name);
        if (prefab == null || PrefabRegistry.Component<Piece>(prefab) != null || PrefabRegistry.Component<ItemDrop>(prefab) != null || PrefabRegistry.Component<Character>(prefab) != null || PrefabRegistry.Component<Leviathan>(prefab) != null || PrefabRegistry.Component<ZNetView>(prefab)?.m_persistent != true) return null;
        var mine = PrefabRegistry.Component<MineRock>(prefab);
        var five = PrefabRegistry.Component<MineRock5>(prefab);
        var destructible = PrefabRegistry.Component<Destructible>(prefab);
        var replacement = successor != null;
        SharedMapResourcePrefab yield = null;
        if (replacement)
        {
            if (destructible == null || destructible.m_spawnWhenDestroyed == null || destructible.m_spawnWhenDestroyed.name != successor) return null;
            yield = Read(successor, kind, drop, null);
            if (yield == null) return null;
        }
        else
        {
            var drops = mine != null ? mine.m_dropItems : five != null ? five.m_dropItems : PrefabRegistry.Component<DropOnDestroyed>(prefab)?.m_dropWhenDestroyed;
            if (drops == null || !drops.m_drops.Any(d => d.m_item != null && d.m_item.name == drop)) return null;
        }
        // MineRock counts colliders under its area root, or under the prefab when it has none.
        // MineRock5 counts colliders on the prefab, a replacement reuses its successor's count,
        // and any other destructible has one section.
        var sections = mine != null ? PrefabRegistry.Children<Collider>(mine.m_areaRoot != null ? mine.m_areaRoot : prefab, false).Length : five != null ? PrefabRegistry.Children<Collider>(prefab, false).Length : yield != null ? yield._sections : 1;
        var health = mine != null ? mine.m_health : five != null ? five.m_health : destructible != null ? destructible.m_health : float.NaN;
        // A rock with no colliders, more than 8192 sections, or a non-finite or non-positive
        // health makes the prefab unsupported.
        if (sections < 1 || sections > 8192 || !SharedMapExploration.Finite(health) || health <= 0 || (mine == null && five == null && destructible == null)) return null;
        return new(name, kind, replacement, sections, mine != null, five != null, health);
    }

    public MiningProgress InitialProgress => new(_sections, _sections);
    public float HealthBaseline(ZDO zdo) => zdo.GetFloat(ZDOVars.s_health, _health);

    public bool? Depleted(ZDO zdo)
    {
        var progress = Progress(zdo);
        return progress.HasValue ? progress.Value.RemainingSections == 0 : null;
    }

    public MiningProgress? Progress(ZDO zdo)
    {
        if (_mineRock5) return SharedMapResourceHealth.Progress(zdo.GetString(ZDOVars.s_health, ""), _sections);
        if (_mineRock)
        {
            var remaining = 0;
            for (var i = 0; i < _sections; i++)
            {
                var health = zdo.GetFloat(_healthKeys[i], _health);
                if (!SharedMapExploration.Finite(health)) return null;
                if (health > 0) remaining++;
            }
            return new(remaining, _sections);
        }
        // Other prefabs map their single health value to all sections or none. A replacement
        // prefab at zero health yields null, not depleted, because destroying it spawns its
        // successor.
        var value = zdo.GetFloat(ZDOVars.s_health, _health);
        return SharedMapExploration.Finite(value) && (value > 0 || !ReplacesWithMining) ? new(value > 0 ? _sections : 0, _sections) : null;
    }
}

internal sealed class SharedMapResources : IDisposable
{
    /// <summary>
    /// Each entry names a prefab, the kind it is filed under, and the item its drops must include.
    /// Prefabs that are replaced when mined also name the successor they must spawn. That successor
    /// has its own entry, so both forms are tracked.
    /// </summary>
    private static readonly (string Prefab, ResourceKind Kind, string Drop, string Successor)[] Catalog =
    [
        ("rock4_copper", ResourceKind.Copper, "CopperOre", "rock4_copper_frac"),
        ("rock4_copper_frac", ResourceKind.Copper, "CopperOre", null),
        ("MineRock_Copper", ResourceKind.Copper, "CopperOre", null),
        ("MineRock_Tin", ResourceKind.Tin, "TinOre", null),
        ("silvervein", ResourceKind.Silver, "SilverOre", "silvervein_frac"),
        ("silvervein_frac", ResourceKind.Silver, "SilverOre", null),
        ("rock3_silver", ResourceKind.Silver, "SilverOre", "rock3_silver_frac"),
        ("rock3_silver_frac", ResourceKind.Silver, "SilverOre", null),
        ("MineRock_Obsidian", ResourceKind.Obsidian, "Obsidian", null),
        ("MineRock_Meteorite", ResourceKind.Flametal, "FlametalOreNew", null)
    ];

    /// <summary>
    /// Caps both the candidates one Sample call observes and the queued ids one Tick processes.
    /// </summary>
    private const int CandidatesPerPlayer = 256;
    private readonly ZDOMan _world;
    private readonly SharedMapSilverDiscovery _silverDiscovery;
    private readonly SharedMapResourceStore _store;
    private readonly SharedMapMarkerRefresh _refresh;
    private readonly SharedMapExploration _map;
    private readonly SharedMapSettings _settings;
    private readonly SharedMapDiagnostics _diagnostics;
    private readonly Action<Exception> _failed;
    private readonly PrefabCatalog<SharedMapResourcePrefab> _prefabs = PrefabRegistry.Current.Catalog<SharedMapResourcePrefab>("SharedMapResources._prefabs");
    private readonly List<SharedMapResourcePrefab> _scanPrefabs = new();
    private readonly List<ZDO> _near = new();
    private readonly List<ZDO> _scan = new();
    private readonly List<ZDOID> _candidates = new();
    private readonly List<ZDO> _miningNear = new();
    private readonly HashSet<ZDOID> _seen = new();
    /// <summary>
    /// Each player's position in their rotating candidate list, so that successive samples cover
    /// different objects when more than 256 are in range.
    /// </summary>
    private readonly Dictionary<long, int> _playerCursors = new();
    private readonly Queue<ZDOID> _retrospective = new();
    private long _markerRevision = -1;
    private float _distance = -1;
    private bool _removeDepleted;
    private readonly ScheduleToken _nextRetro = new();
    private bool _disposed;
    private IReadOnlyList<MapMarker> _markers = Array.Empty<MapMarker>();
    private int _prefabCursor;
    private int _sectorCursor;
    /// <summary>
    /// Cached progress, valid only while the object instance, prefab and data revision all still
    /// match.
    /// </summary>
    private readonly Dictionary<ZDOID, (ZDO ZDO, SharedMapResourcePrefab Prefab, uint Revision, MiningProgress? Progress)> _progressCache = new();
    /// <summary>
    /// Deposits added or newly discovered, and deposits newly depleted, since the last Report.
    /// </summary>
    private int _added;
    private int _retired;

    public SharedMapResources(ZDOMan world, SharedMapResourceStore store, SharedMapMarkerRefresh refresh, SharedMapExploration map, SharedMapSettings settings, SharedMapDiagnostics diagnostics, Action<Exception> failed, IPlayerPresence presence, PlayerRoutedMessages messages)
    {
        _world = world;
        _store = store;
        _refresh = refresh;
        _map = map;
        _settings = settings;
        _diagnostics = diagnostics;
        _failed = failed;
        _silverDiscovery = new(world, presence, messages, MiningImpact, failed);
    }

    /// <summary>
    /// Catalog entries that fail validation are reported instead of throwing. Supported ones are
    /// registered by hash for lookups and listed in catalog order for the retrospective scan.
    /// </summary>
    public void Install()
    {
        var unsupported = new List<string>();
        foreach (var (prefab, kind, drop, successor) in Catalog)
        {
            var resource = SharedMapResourcePrefab.Read(prefab, kind, drop, successor);
            if (resource == null) unsupported.Add(prefab);
            else
            {
                _prefabs.Add(resource.Hash, resource);
                _scanPrefabs.Add(resource);
            }
        }
        _diagnostics.UnsupportedResources(unsupported);
        _silverDiscovery.Install();
        _world.m_onZDODestroyed += Destroyed;
    }

    /// <summary>
    /// Throws when ZDOMan lacks an m_onZDODestroyed field of type Action&lt;ZDO&gt; or a
    /// FindSectorObjects method with the expected parameters.
    /// </summary>
    public static void CheckCompatibility()
    {
        if (typeof(ZDOMan).GetField("m_onZDODestroyed")?.FieldType != typeof(Action<ZDO>) || typeof(ZDOMan).GetMethod("FindSectorObjects", new[] { typeof(Vector2s), typeof(SimulationDistance), typeof(List<ZDO>), typeof(List<ZDO>) }) == null)
            throw new MissingMemberException("Native resource record discovery/destruction APIs are unavailable.");
    }

    /// <summary>
    /// Accepts only valid, persistent objects of a registered prefab whose creator value is 0, at a
    /// finite position outside interiors.
    /// </summary>
    private bool Eligible(ZDO zdo, out SharedMapResourcePrefab prefab, out Vector3 position)
    {
        position = default;
        prefab = null;
        if (!zdo.IsValid() || !zdo.Persistent || !_prefabs.TryGetValue(zdo.GetPrefab(), out prefab) || zdo.GetLong(ZDOVars.s_creator, 0) != 0) return false;
        position = zdo.GetPosition();
        return SharedMapExploration.Finite(position.x) && SharedMapExploration.Finite(position.y) && SharedMapExploration.Finite(position.z) && !Character.InInterior(position);
    }

    private MiningProgress? Progress(ZDO zdo, SharedMapResourcePrefab prefab)
    {
        // Comparing the stored instance as well as the id keeps a reused id from returning another
        // object's progress.
        if (_progressCache.TryGetValue(zdo.m_uid, out var cached) && cached.ZDO == zdo && cached.Prefab == prefab && cached.Revision == zdo.DataRevision) return cached.Progress;
        var value = prefab.Progress(zdo);
        // Once 65536 entries exist, new ids are computed every time without being cached, while
        // ids already present keep being refreshed.
        if (_progressCache.Count < 65536 || _progressCache.ContainsKey(zdo.m_uid)) _progressCache[zdo.m_uid] = (zdo, prefab, zdo.DataRevision, value);
        return value;
    }

    private bool? Depleted(ZDO zdo, SharedMapResourcePrefab prefab)
    {
        var progress = Progress(zdo, prefab);
        return progress.HasValue ? progress.Value.RemainingSections == 0 : null;
    }

    private void Observe(ZDO zdo, SharedMapResourcePrefab prefab, Vector3 position, bool discoverSilver = false, MiningProgress? handoff = null)
    {
        // Comparing the store's deposit count before and after Observe shows whether a new record
        // was created.
        var before = _store.Deposits.Count;
        var existing = _store.Find(prefab.Kind, position.x, position.y, position.z, out _);
        var wasDepleted = existing?.Depleted ?? false;
        var silverDiscovery = existing != null && prefab.Kind == ResourceKind.Silver && !existing.SilverDiscovered;
        // Only copper and silver carry section progress. A handoff value, passed when a
        // replacement rock has just reached zero health, takes precedence over the object's own
        // health.
        var progress = prefab.Kind is ResourceKind.Copper or ResourceKind.Silver ? handoff ?? Progress(zdo, prefab) : null;
        var depleted = progress.HasValue ? progress.Value.RemainingSections == 0 : Depleted(zdo, prefab);
        var record = _store.Observe(prefab.Kind, position.x, position.y, position.z, depleted, true, progress, discoverSilver);
        _added += _store.Deposits.Count - before;
        // A silver record that becomes discovered counts as an addition, and a record that moves
        // to depleted counts once as retired.
        if (record != null && silverDiscovery && record.SilverDiscovered) _added++;
        if (record != null && !wasDepleted && record.Depleted) _retired++;
    }

    internal bool Observes(int prefab) => prefab == SharedMapSilverDiscovery.TerrainPrefab || _prefabs.TryGetValue(prefab, out var value) && value.Kind == ResourceKind.Silver;
    internal float HealthBaseline(ZDO zdo) => _prefabs.TryGetValue(zdo.GetPrefab(), out var value) ? value.HealthBaseline(zdo) : float.NaN;
    internal void Accepted(ZDO zdo, MapReplicationSnapshot before)
    {
        if (zdo.GetPrefab() == SharedMapSilverDiscovery.TerrainPrefab) _silverDiscovery.AcceptedTerrain(zdo, before.Terrain);
        else if (Eligible(zdo, out var prefab, out _) && prefab.Kind == ResourceKind.Silver) _silverDiscovery.AcceptedSilver(zdo, before);
    }

    /// <summary>
    /// A direct hit on eligible silver observes it with discovery. If that silver is instead a
    /// replacement already at zero health, it is observed with full initial progress. Either way,
    /// the nearby search is skipped. A direct hit on anything other than a natural, uncreated
    /// mineable object also ends here.
    /// </summary>
    private void MiningImpact(Vector3 point, ZDOID directTarget)
    {
        var radius = _settings.SilverDiscoveryRadiusMeters.Value;
        if (!directTarget.IsNone())
        {
            var zdo = _world.GetZDO(directTarget);
            if (zdo != null && Eligible(zdo, out var direct, out var directPosition) && direct.Kind == ResourceKind.Silver)
            {
                var directDepleted = Depleted(zdo, direct);
                if (directDepleted == false) Observe(zdo, direct, directPosition, true);
                else if (direct.ReplacesWithMining && direct.HealthBaseline(zdo) <= 0) Observe(zdo, direct, directPosition, true, direct.InitialProgress);
                return;
            }
            var directTemplate = zdo == null ? null : PrefabRegistry.Current.Prefab(zdo.GetPrefab());
            if (directTemplate == null || zdo.GetLong(ZDOVars.s_creator, 0) != 0 || PrefabRegistry.Component<Character>(directTemplate) != null || PrefabRegistry.Component<Piece>(directTemplate) != null || PrefabRegistry.Component<ItemDrop>(directTemplate) != null || (PrefabRegistry.Component<MineRock>(directTemplate) == null && PrefabRegistry.Component<MineRock5>(directTemplate) == null && PrefabRegistry.Component<Destructible>(directTemplate) == null)) return;
        }
        _miningNear.Clear();
        // The zone count covers the radius plus one zone; a 20 m radius with 64 m zones gives
        // ceil(0.3125) + 1 = 2.
        var zones = (int)Math.Ceiling(radius / ZoneSystem.instance.m_zoneSize) + 1;
        WorldObjectProvider.Current.For("SharedMap").Query(ZoneSystem.GetZone(point), new SimulationDistance(zones, 0, true), _miningNear, null);
        ZDO nearest = null;
        var nearestSquared = (double)radius * radius;
        foreach (var zdo in _miningNear)
        {
            if (!Eligible(zdo, out var prefab, out var position) || prefab.Kind != ResourceKind.Silver) continue;
            var depleted = Depleted(zdo, prefab);
            if (depleted != false) continue;
            if (_store.Find(ResourceKind.Silver, position.x, position.y, position.z, out _)?.SilverDiscovered ?? false) continue;
            var deltaX = (double)position.x - point.x;
            var deltaZ = (double)position.z - point.z;
            var squared = deltaX * deltaX + deltaZ * deltaZ;
            // Keeps the nearest intact, undiscovered silver within the radius on X and Z,
            // inclusive. On equal distance the smaller id string wins, so the choice does not
            // depend on query order.
            if (squared > nearestSquared || squared == nearestSquared && nearest != null && string.CompareOrdinal(zdo.m_uid.ToString(), nearest.m_uid.ToString()) >= 0) continue;
            nearest = zdo;
            nearestSquared = squared;
        }
        if (nearest != null && Eligible(nearest, out var selected, out var selectedPosition)) Observe(nearest, selected, selectedPosition, true);
    }

    /// <summary>
    /// Observes natural resources within the exploration radius of a player, at most 256 per call.
    /// The zone size must be finite and at least 16.
    /// </summary>
    public void Sample(long player, Vector3 position)
    {
        _near.Clear();
        _candidates.Clear();
        _seen.Clear();
        const float minimumZoneSize = 16;
        if (!SharedMapExploration.Finite(ZoneSystem.instance.m_zoneSize) || ZoneSystem.instance.m_zoneSize < minimumZoneSize) throw new InvalidOperationException("Unsupported native resource-sector geometry.");
        var zones = (int)Math.Ceiling(_map.Radius / ZoneSystem.instance.m_zoneSize) + 1;
        WorldObjectProvider.Current.For("SharedMap").Query(ZoneSystem.GetZone(position), new SimulationDistance(zones, 0, true), _near, null);
        var squared = (double)_map.Radius * _map.Radius;
        foreach (var zdo in _near)
        {
            if (!Eligible(zdo, out _, out var candidate)) continue;
            var deltaX = (double)candidate.x - position.x;
            var deltaZ = (double)candidate.z - position.z;
            // _seen makes each id a candidate only once.
            if (deltaX * deltaX + deltaZ * deltaZ <= squared && _seen.Add(zdo.m_uid)) _candidates.Add(zdo.m_uid);
        }
        if (_candidates.Count == 0) return;
        // The cursor is reduced modulo the current count because the candidate list can shrink
        // between calls. With 600 candidates and a stored cursor of 500, this call covers 500 to
        // 599 and 0 to 155, then stores 156.
        _playerCursors.TryGetValue(player, out var cursor);
        cursor %= _candidates.Count;
        var batch = Math.Min(CandidatesPerPlayer, _candidates.Count);
        for (var step = 0; step < batch; step++)
        {
            var zdo = _world.GetZDO(_candidates[(cursor + step) % _candidates.Count]);
            if (zdo != null && Eligible(zdo, out var prefab, out var candidate)) Observe(zdo, prefab, candidate);
        }
        _playerCursors[player] = (cursor + batch) % _candidates.Count;
    }

    /// <summary>
    /// While the queue is empty, the retrospective scan fetches one more iterative batch for the
    /// current catalog prefab. It moves to the next prefab when a prefab's scan completes, and
    /// waits the table interval after the last one. Each Tick then observes up to 256 queued
    /// objects that lie in explored map area.
    /// </summary>
    public void Tick(float now)
    {
        if (_disposed) return;
        if (_settings.ResourceDiscoverPreviouslyExplored.Value && _scanPrefabs.Count > 0 && _nextRetro.Ready(now))
        {
            if (_retrospective.Count == 0)
            {
                _scan.Clear();
                var complete = _world.GetAllZDOsWithPrefabIterative(_scanPrefabs[_prefabCursor].Name, _scan, ref _sectorCursor);
                // More than 65536 objects in one batch stops the scan with an exception; deposits
                // already stored are kept.
                if (_scan.Count > 65536) throw new InvalidOperationException("Resource scan candidate limit exceeded; discoveries were retained.");
                foreach (var zdo in _scan) _retrospective.Enqueue(zdo.m_uid);
                if (complete)
                {
                    _sectorCursor = 0;
                    if (++_prefabCursor == _scanPrefabs.Count)
                    {
                        _prefabCursor = 0;
                        _nextRetro.Postpone(now, _settings.TableIntervalSeconds.Value);
                    }
                }
            }
            for (var i = 0; i < CandidatesPerPlayer && _retrospective.Count > 0; i++)
            {
                var zdo = _world.GetZDO(_retrospective.Dequeue());
                if (zdo != null && Eligible(zdo, out var prefab, out var candidate) && _map.IsExplored(candidate.x, candidate.z)) Observe(zdo, prefab, candidate);
            }
        }
    }

    /// <summary>
    /// Returns the cached list unless the store revision, cluster distance or remove-depleted
    /// setting differs from the values used to build it.
    /// </summary>
    public IReadOnlyList<MapMarker> Read()
    {
        if (_markerRevision != _store.Revision || _distance != _settings.ResourceClusterDistanceMeters.Value || _removeDepleted != _settings.ResourceRemoveDepleted.Value)
        {
            _markers = _refresh.Apply(SharedMapResourceClusters.Group(_store.Deposits, _settings.ResourceClusterDistanceMeters.Value, _settings.ResourceRemoveDepleted.Value));
            _markerRevision = _store.Revision;
            _distance = _settings.ResourceClusterDistanceMeters.Value;
            _removeDepleted = _settings.ResourceRemoveDepleted.Value;
        }
        return _markers;
    }

    /// <summary>
    /// Counters are reset after each report, so each report covers only the time since the previous
    /// one.
    /// </summary>
    public void Report(float now)
    {
        _diagnostics.ResourceResults(_added, _retired);
        _added = _retired = 0;
        _diagnostics.ResourceCatalog(now, _store.Deposits.Count, _markers.Count, _settings.ResourceDiscoverPreviouslyExplored.Value);
    }

    /// <summary>
    /// Replacement prefabs are not retired, because destroying them spawns their successor; other
    /// eligible objects retire their matching deposit. Exceptions go to the failure callback
    /// instead of propagating into the world's destruction event.
    /// </summary>
    private void Destroyed(ZDO zdo)
    {
        if (_disposed) return;
        try
        {
            if (!Eligible(zdo, out var prefab, out var position) || prefab.ReplacesWithMining) return;
            if (_store.Retire(prefab.Kind, position.x, position.y, position.z)) _retired++;
        }
        catch (Exception exception)
        {
            _failed(exception);
        }
    }

    /// <summary>
    /// The progress cache is cleared on every call. The rest runs once: it detaches the destruction
    /// handler, disposes silver discovery, and empties the working lists.
    /// </summary>
    public void Dispose()
    {
        _progressCache.Clear();
        if (_disposed) return;
        _disposed = true;
        _world.m_onZDODestroyed -= Destroyed;
        _silverDiscovery.Dispose();
        _miningNear.Clear(); _near.Clear(); _scan.Clear(); _candidates.Clear(); _seen.Clear(); _retrospective.Clear(); _playerCursors.Clear();
        _added = _retired = 0;
    }
}
