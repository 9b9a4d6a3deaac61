/*
 * Caches and serves per-sector ZDO records for consumers that query the world by sector and
 * simulation distance. Tick runs BeginCycle, which empties the per-cycle caches or, when the world
 * or its identity changes, readiness drops or no players are joined, also drops the candidate
 * index and all actor samples. Compose then answers each query in one of three ways. Without
 * targeted subscriptions it runs a plain native scan. Broad queries go through memoised near/far
 * views built from cached cells. Targeted subscriptions use the lazily built WorldCandidateIndex,
 * whose callbacks classify records, forget cells and report changes back into this provider's
 * caches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Players;
using HarmonyLib;
using UnityEngine;

namespace HeimKit.Core.World;

/// <summary>
/// Owns direct ZDO coverage reads. It exposes one raw ZDO set to disposable consumers with that consumer's distances.
/// </summary>
internal sealed class WorldObjectProvider : IDisposable
{
  private readonly IPlayerPresence _presence;
  private readonly Action<Vector2s, SimulationDistance, List<ZDO>, List<ZDO>?>? _nativeQuery;
  private readonly Func<Vector2s, Vector2s, int, bool, bool>? _geometry;
  private readonly bool _observe;
  private IDisposable? _sceneLease;
  /// <summary>
  /// Cell-cache and trim constants. MaximumCycleCells is the lower bound of CellBudget. Trimming
  /// starts once a selection reaches MembershipPressure and stops at MembershipTarget, with at most
  /// TrimBatch evictions per call.
  /// </summary>
  private const int MaximumCycleCells = 8_192;
  private const int MembershipPressure = 98_304;
  private const int MembershipTarget = 65_536;
  private const int TrimBatch = 64;
  /// <summary>
  /// Raw records per sector for the current cycle. The lists are recycled through _buffers and
  /// evicted least-recently-used via _cycleOrder once CellBudget is reached.
  /// </summary>
  private readonly Dictionary<Vector2s, List<ZDO>> _cycle = [];
  private readonly Stack<List<ZDO>> _buffers = new();
  private readonly AccessOrder<Vector2s> _cycleOrder = new();
  private readonly HashSet<uint> _visitedSectors = [];
  /// <summary>
  /// Both maps are keyed by ZDOID and record which cached sector holds each record and the exact
  /// instance stored there, so Changed and eviction can find and remove stale entries.
  /// </summary>
  private readonly Dictionary<ZDOID, Vector2s> _rawLocations = [];
  private readonly Dictionary<ZDOID, ZDO> _rawObjects = [];
  /// <summary>
  /// Memoised broad query results, keyed by the full distance shape so that queries differing only
  /// in near, total or classic mode never share a view.
  /// </summary>
  private readonly Dictionary<(Vector2s Sector, int Near, int Total, bool Classic), BroadView> _views = [];
  private readonly Stack<BroadView> _viewBuffers = new();
  private readonly Dictionary<string, CandidateSubscription> _subscriptions = new(StringComparer.Ordinal);
  private readonly List<ZDO> _cell = [];
  private readonly HashSet<ZDOID> _seen = [];
  private readonly List<PlayerWorldScope> _scopes = [];
  private readonly HashSet<CandidateSubscription> _leases = [];
  private readonly List<CandidateSubscription> _release = [];
  private readonly List<PlayerWorldScope> _releaseScopes = [];
  /// <summary>
  /// Set while a trim run is in progress, so trimming continues on later calls until the target is
  /// met, even after the largest selection falls below the pressure threshold.
  /// </summary>
  private bool _trimming;
  private float _fallbackRetry;
  /// <summary>
  /// Counts live non-broad subscriptions only. When it is zero, untargeted queries skip the index
  /// entirely.
  /// </summary>
  private int _targetedCount;
  private bool _playersSampled;
  private ZDOMan? _world;
  private long _worldIdentity;
  private WorldCandidateIndex? _index;

  internal static WorldObjectProvider? Current { get; private set; }
  internal ManualLogSource? Logger { get; }

  /// <summary>
  /// Reads the live-instance field reference, which forces LiveInstances' static initializer to
  /// resolve ZNetScene.m_instances. Any failure is rethrown as MissingMemberException, so a missing
  /// field surfaces up front rather than on first use.
  /// </summary>
  internal static void CheckLiveInstanceCompatibility()
  {
    try
    {
      _ = LiveInstances.Read;
    }
    catch (Exception error)
    {
      throw new MissingMemberException("WeatherGuard live scene instance access is unavailable.", error);
    }
  }

  internal WorldObjectProvider(IPlayerPresence presence,
      Action<Vector2s, SimulationDistance, List<ZDO>, List<ZDO>?>? nativeQuery = null,
      Func<Vector2s, Vector2s, int, bool, bool>? geometry = null,
      bool observe = true,
      ManualLogSource? logger = null)
  {
    _presence = presence;
    _nativeQuery = nativeQuery;
    _geometry = geometry;
    _observe = observe;
    Logger = logger;
    // The most recently constructed provider becomes Current. Dispose clears it only if no newer
    // instance has replaced it.
    Current = this;
    Scope = new(presence, nameof(PlayerWorldScope));
  }

  internal bool Ready { get; private set; }
  internal int FrameRecords => _rawObjects.Count;
  /// <summary>
  /// Returns the live cached list for this cycle without copying it. The list is cleared and
  /// recycled by BeginCycle, ResetSelections or eviction, so callers must not hold it beyond the
  /// current cycle.
  /// </summary>
  internal bool TryCachedCell(Vector2s zone, out IReadOnlyList<ZDO> records)
  {
    if (_cycle.TryGetValue(zone, out var cached))
    {
      records = cached;
      return true;
    }

    records = [];
    return false;
  }

  internal static IReadOnlyList<ZDO> BorrowSector(ZDOMan world, Vector2s sector) =>
      NativeSectors.Read(world)[ZoneSystem.SectorToIndex(sector).Sector];

  private static readonly List<ZDO> PortalSector = [];

  /// <summary>
  /// The portals (Game.PortalPrefabHash) among one sector's records, in a list shared by all
  /// callers that is valid until the next call. Null for a sector outside the grid or without records.
  /// </summary>
  internal static IReadOnlyList<ZDO>? BorrowPortalSector(ZDOMan world, Vector2s sector)
  {
    var (index, inside) = ZoneSystem.SectorToIndex(sector);
    var objects = inside ? NativeSectors.Read(world)[index] : null;
    if (objects == null) return null;
    PortalSector.Clear();
    var portals = Game.instance.PortalPrefabHash;
    foreach (var record in objects) if (portals.Contains(record.GetPrefab())) PortalSector.Add(record);
    return PortalSector;
  }

  /// <summary>
  /// Resumable scan for two prefab hashes, with the cursor in sector and offset. Each call stops
  /// after 256 records or 512 sectors. For a 300-record sector, the first call stops at offset 256
  /// and returns false. The next call resumes at offset 256, finishes that sector and moves on.
  /// Returns true only once every sector has been passed.
  /// </summary>
  internal static bool CollectPrefabPair(ZDOMan world, int primary, int secondary,
      List<ZDO> output, ref int sector, ref int offset)
  {
    var sectors = NativeSectors.Read(world);
    var sectorsVisited = 0;
    var scanned = 0;
    while (sector < sectors.Length && sectorsVisited++ < 512 && scanned < 256)
    {
      var objects = sectors[sector];
      while (objects != null && offset < objects.Count && scanned < 256)
      {
        var record = objects[offset++];
        scanned++;
        var prefab = record.GetPrefab();
        if ((prefab == primary || prefab == secondary) && record.IsValid()) output.Add(record);
      }
      // Leaving a sector unfinished keeps sector and offset pointing at the next unread record,
      // for the following call.
      if (objects != null && offset < objects.Count) break;
      sector++;
      offset = 0;
    }
    return sector >= sectors.Length;
  }

  /// <summary>
  /// Samples player actors at most once per cycle, since _playersSampled is reset only in
  /// BeginCycle.
  /// </summary>
  internal IReadOnlyList<Vector3> PlayerPositions
  {
    get
    {
      SamplePlayers();
      return Scope.Positions;
    }
  }

  internal PlayerWorldScope Scope { get; }

  internal PlayerWorldScope CreateScope(string owner)
  {
    var scope = new PlayerWorldScope(_presence, owner);
    _scopes.Add(scope);
    return scope;
  }

  internal void ReleaseScope(PlayerWorldScope scope) => _scopes.Remove(scope);
  /// <summary>
  /// Each targeted subscription invalidates the index, so existing records get classified against
  /// the new filter as well.
  /// </summary>
  internal CandidateSubscription Subscribe(string owner, Func<ZDO, bool> accept,
      ScanKind kind = ScanKind.NearbyAndDistant)
  {
    var subscription = new CandidateSubscription(this, owner, accept, kind, false);
    _leases.Add(subscription);
    _targetedCount++;
    _index?.Invalidate();
    return subscription;
  }

  /// <summary>
  /// Broad subscriptions never touched _targetedCount, so they return early. Releasing the last
  /// targeted one drops the index and every cached selection.
  /// </summary>
  internal void Release(CandidateSubscription subscription)
  {
    if (!_leases.Remove(subscription) || subscription.Broad) return;
    if (--_targetedCount != 0) return;
    _index?.Dispose();
    _index = null;
    _trimming = false;
    ResetSelections();
  }

  /// <summary>
  /// Matches are copied into _release and _releaseScopes before disposal, so that disposal, which
  /// may change these collections, does not run inside their enumeration.
  /// </summary>
  internal void ReleaseOwner(string owner)
  {
    _release.Clear();
    foreach (var lease in _leases) if (lease.Owner == owner) _release.Add(lease);
    foreach (var lease in _release) lease.Dispose();
    _release.Clear();
    _subscriptions.Remove(owner);
    _releaseScopes.Clear();
    foreach (var scope in _scopes) if (scope.Owner == owner) _releaseScopes.Add(scope);
    foreach (var scope in _releaseScopes) scope.Dispose();
    _releaseScopes.Clear();
    if (_leases.Count == 0 && _scopes.Count == 0)
    {
      _index?.Dispose();
      _index = null;
      _trimming = false;
    }
  }

  /// <summary>
  /// Creates one broad, accept-all subscription per owner on first request and returns that same
  /// instance afterwards. It joins _leases but not _targetedCount.
  /// </summary>
  internal CandidateSubscription For(string owner)
  {
    if (!_subscriptions.TryGetValue(owner, out var subscription))
    {
      subscription = new CandidateSubscription(this, owner, AcceptAll,
          ScanKind.NearbyAndDistant, true);
      _subscriptions.Add(owner, subscription);
      _leases.Add(subscription);
    }
    return subscription;
  }

  internal void SelectionFellBack(CandidateSubscription selection)
  {
    ServerPerformance.CandidateFallbacks.Add(0);
    if (Logger is not null)
      DiagnosticLog.Write(Logger, "HeimKit",
          $"Candidate selection for {selection.Owner} reached its {131_072}-record limit and switched to slower full-cell scanning until coverage is rebuilt.", LogLevel.Warning);
  }

  private int LargestSelection()
  {
    var largest = 0;
    foreach (var lease in _leases) if (lease.Count > largest) largest = lease.Count;
    return largest;
  }

  /// <summary>
  /// 512 areas per joined player, and never less than 512. An unknown count is treated as one
  /// player, so 3 players give 1,536.
  /// </summary>
  private int AreaFloor => Math.Max(512, (_presence.JoinedCount ?? 1) * 512);

  /// <summary>
  /// Trimming has hysteresis. For example, a run starts when the largest selection reaches 98,304
  /// records. It evicts up to 64 oldest areas per call and keeps going on later calls until the
  /// selection is at most 65,536, the area count hits AreaFloor, or eviction fails.
  /// </summary>
  private void TrimMembership()
  {
    var index = _index;
    if (index is null || (!_trimming && LargestSelection() < MembershipPressure)) return;
    _trimming = true;
    for (var ranges = 0; ranges < TrimBatch; ranges++)
    {
      if (LargestSelection() <= MembershipTarget || index.AreaCount <= AreaFloor || !index.EvictOldestArea())
      {
        _trimming = false;
        return;
      }
      ServerPerformance.CandidateTrims.Add(0);
    }
  }

  /// <summary>
  /// Reports selection metrics on every call. While any lease is in fallback mode, it invalidates
  /// the index at most once per 120 units of now, so the rebuild is not retried every tick.
  /// </summary>
  internal void MaintainSelections(float now)
  {
    ServerPerformance.Candidates(LargestSelection(), _index?.AreaCount ?? 0);
    if (_index is null || now < _fallbackRetry) return;
    var fallback = false;
    foreach (var lease in _leases) if (lease.Fallback) { fallback = true; break; }
    if (!fallback) return;
    _fallbackRetry = now + 120f;
    _index.Invalidate();
    if (Logger is not null)
      DiagnosticLog.Write(Logger, "HeimKit",
          "Rebuilding world candidate coverage to return a full selection to indexed scanning.", LogLevel.Info);
  }

  private static bool AcceptAll(ZDO record) => true;

  /// <summary>
  /// Failures recorded by terrain or scene tracking are rethrown before any work. The world
  /// identity passed to BeginCycle is 0 unless both the world and its activity are available.
  /// </summary>
  internal void Tick(float now, bool playerHosted = false)
  {
    TerrainContext.ThrowIfFailed();
    SceneInstances.ThrowIfFailed();
    WorldServices.Refresh(playerHosted);
    BeginCycle(WorldServices.World, WorldServices.World && WorldServices.Activity ? ZNet.instance.GetWorldUID() : 0);
    MaintainSelections(now);
    // Live scene instances are held only while observation is on, the world is ready, players are
    // joined and at least one lease or scope exists. Otherwise the lease is released.
    if (_observe && Ready && _presence.HasJoinedPlayers == true &&
        (_leases.Count > 0 || _scopes.Count > 0))
    {
      _sceneLease ??= SceneInstances.Acquire(Logger);
    }
    else
    {
      _sceneLease?.Dispose();
      _sceneLease = null;
    }
  }

  internal void SamplePlayers()
  {
    if (_playersSampled) return;
    _playersSampled = true;
    if (Ready && _presence.HasJoinedPlayers == true && (_leases.Count > 0 || _scopes.Count > 0)) Scope.ReadActors();
  }

  /// <summary>
  /// Per-cycle caches are always emptied. Index, selections and actor samples are dropped when the
  /// world is not ready, the ZDOMan instance or world identity changed, or no players are joined.
  /// </summary>
  internal void BeginCycle(bool ready, long worldIdentity = 0)
  {
    Ready = ready;
    _playersSampled = false;
    foreach (var cell in _cycle.Values) { cell.Clear(); _buffers.Push(cell); }
    _cycle.Clear();
    _cycleOrder.Clear();
    _rawLocations.Clear();
    _rawObjects.Clear();
    ClearViews();
    if (!Ready || !ReferenceEquals(_world, ZDOMan.instance) || _worldIdentity != worldIdentity ||
        _presence.HasJoinedPlayers != true)
    {
      _index?.Dispose();
      _index = null;
      _trimming = false;
      _world = Ready ? ZDOMan.instance : null;
      _worldIdentity = worldIdentity;
      foreach (var lease in _leases) lease.Clear();
      Scope.ClearActors();
      foreach (var scope in _scopes) scope.ClearActors();
      return;
    }
  }

  /// <summary>
  /// Returns one sector's records, appending them to records and caching them for the cycle. The
  /// distance argument is ignored; a cache miss scans with distance (0, 0, classic). Callers pass
  /// an empty records list, because everything in it after the scan is stored as the cell's cache.
  /// </summary>
  private void NativeCell(Vector2s sector, SimulationDistance ignored, List<ZDO> records, List<ZDO>? distant)
  {
    if (_cycle.TryGetValue(sector, out var cached))
    {
      _cycleOrder.Touch(sector);
      records.AddRange(cached);
      return;
    }
    if (_cycle.Count >= CellBudget)
    {
      // On eviction, lookups are removed only when they still point at the evicted sector, because
      // Changed may have moved a record into another cached sector.
      var oldest = _cycleOrder.RemoveOldest();
      var evicted = _cycle[oldest];
      foreach (var record in evicted)
        if (_rawLocations.TryGetValue(record.m_uid, out var cachedSector) && cachedSector == oldest)
        {
          _rawLocations.Remove(record.m_uid);
          _rawObjects.Remove(record.m_uid);
        }
      _cycle.Remove(oldest);
      evicted.Clear();
      _buffers.Push(evicted);
    }
    NativeScan(sector, new SimulationDistance(0, 0, true), records, distant);
    var buffer = _buffers.Count > 0 ? _buffers.Pop() : [];
    buffer.AddRange(records);
    _cycle.Add(sector, buffer);
    _cycleOrder.Add(sector);
    foreach (var record in buffer)
    {
      _rawLocations[record.m_uid] = sector;
      _rawObjects[record.m_uid] = record;
    }
  }

  /// <summary>
  /// Timing, the count of records added and gen-0 collections are recorded in finally, so a
  /// throwing query is still measured. Without an injected query, _world must already be set.
  /// </summary>
  private void NativeScan(Vector2s sector, SimulationDistance distance, List<ZDO> records, List<ZDO>? distant)
  {
    var timer = Stopwatch.GetTimestamp();
    var collections = GC.CollectionCount(0);
    var before = records.Count + (distant?.Count ?? 0);
    try
    {
      if (_nativeQuery is not null) _nativeQuery(sector, distance, records, distant);
      else _world!.FindSectorObjects(sector, distance, records, distant);
    }
    finally
    {
      PerformanceStages.Record("Core", "world_native_query",
          ServerPerformance.Milliseconds(Stopwatch.GetTimestamp() - timer),
          Math.Max(0, records.Count + (distant?.Count ?? 0) - before), -1,
          GC.CollectionCount(0) - collections);
    }
  }
  /// <summary>
  /// 512 cells per joined player, clamped to between 8,192 and 32,768. One player gives 8,192, 40
  /// players 20,480, and 100 players are capped at 32,768.
  /// </summary>
  private int CellBudget => Math.Min(32_768, Math.Max(MaximumCycleCells, (_presence.JoinedCount ?? 1) * 512));

  internal void Enqueue(ZDOID id) => _index?.Enqueue(id);

  internal void RefreshCandidates() => Index.RefreshChanges();

  private WorldCandidateIndex Index => _index ??= new(Classify, NativeCell, _observe, false, CellBudget,
      ForgetCell, Changed, ResetSelections);

  /// <summary>
  /// Lets every lease classify the record and always returns false.
  /// </summary>
  private bool Classify(ZDO record)
  {
    foreach (var lease in _leases) lease.Classify(record);
    return false;
  }

  private void ForgetCell(Vector2s cell)
  {
    foreach (var lease in _leases) lease.ForgetCell(cell);
  }

  private void ResetSelections()
  {
    foreach (var lease in _leases) lease.Clear();
    foreach (var cell in _cycle.Values) { cell.Clear(); _buffers.Push(cell); }
    _cycle.Clear();
    _cycleOrder.Clear();
    _rawLocations.Clear();
    _rawObjects.Clear();
    ClearViews();
  }

  /// <summary>
  /// Handles a changed record. If it is no longer valid it leaves every selection. If it is still
  /// cached as the same instance in the same sector, only views are dropped. Otherwise the old
  /// instance is removed from its cached cell and the current one is added to its new sector's
  /// cell, when that cell is cached.
  /// </summary>
  private void Changed(ZDOID id)
  {
    var current = _world!.GetZDO(id);
    var valid = current is not null && current.IsValid() && current.m_uid == id;
    if (!valid)
      foreach (var selection in _leases) selection.Remove(id);
    if (_rawLocations.TryGetValue(id, out var cachedSector) && _cycle.TryGetValue(cachedSector, out var cachedRecords))
    {
      if (valid && current!.GetSector() == cachedSector && _rawObjects.TryGetValue(id, out var raw) &&
          ReferenceEquals(raw, current)) { ClearViews(); return; }
      if (_rawObjects.TryGetValue(id, out var old))
        for (var index = 0; index < cachedRecords.Count; index++)
          if (ReferenceEquals(cachedRecords[index], old)) { cachedRecords.RemoveAt(index); break; }
    }
    _rawLocations.Remove(id);
    _rawObjects.Remove(id);
    if (valid && _cycle.TryGetValue(current!.GetSector(), out var cell)) { cell.Add(current); _rawLocations[id] = current.GetSector(); _rawObjects[id] = current; }
    ClearViews();
  }

  /// <summary>
  /// Views are returned to _viewBuffers emptied. Any change to cached cells must clear them, since
  /// they hold copies of cell contents.
  /// </summary>
  private void ClearViews()
  {
    foreach (var view in _views.Values)
    {
      view.Near.Clear();
      view.Far.Clear();
      _viewBuffers.Push(view);
    }
    _views.Clear();
  }

  /// <summary>
  /// Keeps records that are valid, still located in this cell, and either near or marked Distant.
  /// </summary>
  internal void FilterCell(Vector2s cell, Func<ZDO, bool> accept, bool near, List<ZDO> result)
  {
    _cell.Clear();
    NativeCell(cell, default, _cell, null);
    foreach (var item in _cell)
      if (item.IsValid() && item.GetSector() == cell && (near || item.Distant) && accept(item))
        result.Add(item);
  }

  /// <summary>
  /// An injected geometry test replaces ZoneSystem's radius check when present.
  /// </summary>
  private bool Within(Vector2s origin, Vector2s cell, int radius, bool distant) =>
      _geometry?.Invoke(origin, cell, radius, distant)
      ?? ZoneSystem.instance.ZonesWithinRadius(origin, cell, radius, distant);

  private sealed class BroadView { internal readonly List<ZDO> Near = [], Far = []; }

  internal void Query(Vector2s sector, SimulationDistance distance, List<ZDO> near, List<ZDO>? distant = null) =>
      Compose(null, sector, distance, near, distant);

  internal void QueryCandidates(CandidateSubscription selection, Vector2s sector, SimulationDistance distance,
      List<ZDO> near, List<ZDO>? distant) => Compose(selection, sector, distance, near, distant);

  /// <summary>
  /// Chebyshev zone distance first. For example, zones (0,0) and (3,-2) give max(3,2)=3, which
  /// passes radius 3. Non-classic mode also requires the ZoneSystem near-radius test.
  /// </summary>
  internal bool WithinNear(Vector3 centre, int radius, bool classic, Vector3 point)
  {
    var origin = ZoneSystem.GetZone(centre);
    var zone = ZoneSystem.GetZone(point);
    return Math.Max(Math.Abs(origin.x - zone.x), Math.Abs(origin.y - zone.y)) <= radius &&
        (classic || Within(origin, zone, radius, false));
  }

  /// <summary>
  /// Iterator that yields true after each zone so the caller can spread the scan over frames.
  /// Before each zone it stops if readiness, the subscription, joined players or the ZDOMan
  /// instance changed. It also stops as soon as result reaches resultLimit.
  /// </summary>
  internal IEnumerable<bool> CollectIds(CandidateSubscription selection, Vector3 centre, int radius,
      bool classic, List<ZDOID> result, bool includeDistant = false, int resultLimit = 131_072)
  {
    if (result.Count >= resultLimit) yield break;
    if (selection.Broad)
    {
      foreach (var scanning in CollectBroadIds(selection, centre, new(radius, 0, classic), result, resultLimit, includeDistant))
        yield return scanning;
      yield break;
    }
    var world = ZDOMan.instance;
    var origin = ZoneSystem.GetZone(centre);
    var records = new List<ZDO>();
    try
    {
      for (var x = origin.x - radius; x <= origin.x + radius; x++) for (var z = origin.y - radius; z <= origin.y + radius; z++)
      {
        if (!Ready || !_leases.Contains(selection) || _presence.HasJoinedPlayers != true ||
            !ReferenceEquals(world, ZDOMan.instance)) yield break;
        var zone = new Vector2s(x, z);
        var near = classic || Within(origin, zone, radius, false);
        // Zones outside the near test are read only when includeDistant is set and they pass the
        // distant test, and then only records flagged Distant are kept.
        if (!near && (!includeDistant || !Within(origin, zone, radius, true))) continue;
        records.Clear();
        selection.Query(zone, new SimulationDistance(0, 0, true), records, null);
        foreach (var record in records)
          if (record.IsValid() && (near || record.Distant))
          {
            result.Add(record.m_uid);
            if (result.Count >= resultLimit) yield break;
          }
        records.Clear();
        yield return true;
      }
    }
    finally { records.Clear(); }
  }

  /// <summary>
  /// Plans the cell order first without reading anything, then reads one cell per step through the
  /// cycle cache. The same liveness checks as CollectIds apply between steps.
  /// </summary>
  private IEnumerable<bool> CollectBroadIds(CandidateSubscription selection, Vector3 centre,
      SimulationDistance distance, List<ZDOID> result, int resultLimit, bool includeDistant)
  {
    var world = ZDOMan.instance;
    var plan = new List<(Vector2s Cell, bool Near)>();
    VisitBroadCells(ZoneSystem.GetZone(centre), distance, null, plan);
    var records = new List<ZDO>();
    foreach (var planned in plan)
    {
      if (!Ready || !_leases.Contains(selection) || _presence.HasJoinedPlayers != true ||
          !ReferenceEquals(world, ZDOMan.instance)) break;
      if (!planned.Near && !includeDistant) continue;
      NativeCell(planned.Cell, default, records, null);
      foreach (var record in records)
        if (IncludeBroadRecord(record, planned.Near))
        {
          result.Add(record.m_uid);
          if (result.Count >= resultLimit) yield break;
        }
      records.Clear();
      yield return true;
    }
  }

  /// <summary>
  /// Without a selection and with no targeted subscriptions, queries go straight to the native scan
  /// and bypass every cache. Otherwise the index is refreshed and trimmed before the broad or
  /// targeted path runs.
  /// </summary>
  private void Compose(CandidateSubscription? selection, Vector2s sector, SimulationDistance distance,
      List<ZDO> near, List<ZDO>? distant)
  {
    using var measure = PerformanceStages.Measure("Core", "world_query");
    if (!Ready || _presence.HasJoinedPlayers != true) return;
    _world ??= ZDOMan.instance;
    if (selection is null && _targetedCount == 0)
    {
      NativeScan(sector, distance, near, distant);
      return;
    }
    Index.AreaCapacity = CellBudget;
    Index.RefreshChanges();
    TrimMembership();
    if (selection is null)
    {
      ComposeBroad(sector, distance, near, distant);
      return;
    }
    // Walks the square of side 2*total+1. With classic mode, near 2 and total 4, offset 1 is a
    // near cell and offset 3 is a distant cell. Non-classic cells use the geometry tests, and near
    // takes priority when both apply.
    var total = distance.TotalSimulationDistance;
    for (var x = sector.x - total; x <= sector.x + total; x++)
      for (var z = sector.y - total; z <= sector.y + total; z++)
      {
        var cell = new Vector2s(x, z);
        var offset = Math.Max(Math.Abs(x - sector.x), Math.Abs(z - sector.y));
        var nearCell = offset <= distance.NearSimulationDistance &&
            (distance.IsClassic || Within(sector, cell, distance.NearSimulationDistance, false));
        var distantCell = offset <= total && (!distance.IsClassic || offset > distance.NearSimulationDistance) &&
            (distance.IsClassic || Within(sector, cell, total, true));
        if (!nearCell && !distantCell) continue;
        _cell.Clear();
        Index.Read(ZoneSystem.GetZonePos(cell), 0, _cell, true, true);
        if (nearCell) selection.AppendCell(cell, true, near);
        else if (distantCell && selection.Kind != ScanKind.Nearby) selection.AppendCell(cell, false, distant ?? near);
      }
  }

  /// <summary>
  /// Reuses a view built earlier in this cycle for the same key. Once the view count reaches
  /// CellBudget, all views are dropped before a new one is built.
  /// </summary>
  private void ComposeBroad(Vector2s sector, SimulationDistance distance, List<ZDO> near, List<ZDO>? distant)
  {
    var key = (sector, distance.NearSimulationDistance, distance.TotalSimulationDistance, distance.IsClassic);
    if (_views.TryGetValue(key, out var view))
    {
      near.AddRange(view.Near);
      (distant ?? near).AddRange(view.Far);
      return;
    }
    if (_views.Count >= CellBudget) ClearViews();
    var built = _viewBuffers.Count > 0 ? _viewBuffers.Pop() : new();
    VisitBroadCells(sector, distance, built, null);
    _views.Add(key, built);
    near.AddRange(built.Near);
    (distant ?? near).AddRange(built.Far);
  }

  /// <summary>
  /// Visits the centre, then near rings 1..near, then far rings. Classic far rings start beyond
  /// near. Non-classic ones restart at 1, and _visitedSectors stops cells already taken as near
  /// from being added again as far. Fills either a view or a plan, whichever is non-null.
  /// </summary>
  private void VisitBroadCells(Vector2s sector, SimulationDistance distance, BroadView? view,
      List<(Vector2s Cell, bool Near)>? plan)
  {
    _visitedSectors.Clear();
    AppendBroadCell(sector, view, true, plan);
    for (var radius = 1; radius <= distance.NearSimulationDistance; radius++)
      AppendBroadRing(sector, radius, distance.NearSimulationDistance, distance.IsClassic, view, true, plan);
    for (var radius = distance.IsClassic ? distance.NearSimulationDistance + 1 : 1;
        radius <= distance.TotalSimulationDistance; radius++)
      AppendBroadRing(sector, radius, distance.TotalSimulationDistance, distance.IsClassic, view, false, plan);
  }

  /// <summary>
  /// Walks the perimeter of one square ring, 8*radius cells. Rows include the corners and columns
  /// exclude them. For far rings, the top and right cells reuse the bottom and left results.
  /// </summary>
  private void AppendBroadRing(Vector2s center, int radius, int limit, bool classic, BroadView? view,
      bool near, List<(Vector2s Cell, bool Near)>? plan)
  {
    for (var x = center.x - radius; x <= center.x + radius; x++)
    {
      var bottom = new Vector2s(x, center.y - radius);
      var top = new Vector2s(x, center.y + radius);
      var bottomNear = classic || Within(center, bottom, limit, !near);
      if (bottomNear) AppendBroadCell(bottom, view, near, plan);
      if (near ? classic || Within(center, top, limit, false) : bottomNear) AppendBroadCell(top, view, near, plan);
    }
    for (var z = center.y - radius + 1; z <= center.y + radius - 1; z++)
    {
      var left = new Vector2s(center.x - radius, z);
      var right = new Vector2s(center.x + radius, z);
      var leftNear = classic || Within(center, left, limit, !near);
      if (leftNear) AppendBroadCell(left, view, near, plan);
      if (near ? classic || Within(center, right, limit, false) : leftNear) AppendBroadCell(right, view, near, plan);
    }
  }

  private void AppendBroadCell(Vector2s cell, BroadView? view, bool near, List<(Vector2s Cell, bool Near)>? plan)
  {
    if (!_visitedSectors.Add(ZoneSystem.SectorToIndex(cell).Sector)) return;
    if (plan is not null) { plan.Add((cell, near)); return; }
    _cell.Clear();
    NativeCell(cell, default, _cell, null);
    foreach (var record in _cell)
      if (IncludeBroadRecord(record, near)) (near ? view!.Near : view!.Far).Add(record);
  }

  /// <summary>
  /// Near cells keep every valid record. Far cells keep only records flagged Distant that are not
  /// portal prefabs, and the portal filter is skipped when no Game instance exists.
  /// </summary>
  private static bool IncludeBroadRecord(ZDO record, bool near)
  {
    if (!record.IsValid()) return false;
    if (near) return true;
    var portals = Game.instance == null ? null : Game.instance.PortalPrefabHash;
    return record.Distant && (portals is null || !portals.Contains(record.GetPrefab()));
  }

  /// <summary>
  /// Unless the caller supplies a seen set, one is rebuilt from both lists so already-listed
  /// records are skipped. Live instances are appended to near only.
  /// </summary>
  internal void IncludeLiveInstances(List<ZDO> near, List<ZDO> distant, IReadOnlyList<Vector3> positions,
      HashSet<ZDOID>? alreadySeen = null)
  {
    var seen = alreadySeen ?? _seen;
    if (alreadySeen is null)
    {
      seen.Clear();
      foreach (var record in near) seen.Add(record.m_uid);
      foreach (var record in distant) seen.Add(record.m_uid);
    }
    SceneInstances.Include(near, positions, seen);
  }

  /// <summary>
  /// Field references into private game fields. They are resolved on first use of each nested
  /// class.
  /// </summary>
  private static class LiveInstances
  {
    internal static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>>
        Read = NativeAccess.Field<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
  }

  private static class NativeSectors
  {
    internal static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]>
        Read = NativeAccess.Field<ZDOMan, List<ZDO>[]>("m_objectsBySector");
  }

  /// <summary>
  /// Disposes the scene lease, the index and the per-owner broad subscriptions. Other leases are
  /// only dropped from the set, and all caches and recycling pools are emptied.
  /// </summary>
  public void Dispose()
  {
    _sceneLease?.Dispose();
    _sceneLease = null;
    _index?.Dispose();
    _index = null;
    _trimming = false;
    foreach (var selection in _subscriptions.Values) selection.Dispose();
    _subscriptions.Clear();
    _leases.Clear();
    _targetedCount = 0;
    _cycle.Clear();
    _buffers.Clear();
    _cycleOrder.Clear();
    _rawLocations.Clear();
    _rawObjects.Clear();
    _visitedSectors.Clear();
    ClearViews();
    _viewBuffers.Clear();
    _scopes.Clear();
    Scope.ClearActors();
    _fallbackRetry = 0;
    if (ReferenceEquals(Current, this)) Current = null;
  }
}
