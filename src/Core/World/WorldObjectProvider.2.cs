/*
 * Serves per-sector world record lookups on a dedicated server, caching each sector's native scan
 * for the current cycle and composing near and distant result lists around a centre sector. Tick
 * refreshes the layered flags in WorldServices and starts a cycle, which empties the sector cache
 * and cached views, and drops the candidate index when the world instance, its identity or the
 * joined players are gone. A query either goes straight to the native sector search, builds a
 * broad view from cached cells, or walks cells for a targeted CandidateSubscription through a
 * lazily built WorldCandidateIndex. WorldRecordChanges hooks record mutators with Harmony
 * postfixes and batches the changed ids, which Dispatch hands to every registered index.
 */
namespace HeimKit.Core.World;

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HeimKit.Core.Native;
using HeimKit.Core.Players;
using UnityEngine;

/// <summary>
/// Holds one cycle's sector caches plus the subscriptions and scopes that use them; Current refers
/// to the most recently constructed instance until that instance is disposed.
/// </summary>
internal sealed class WorldObjectProvider : IDisposable
{
    /// <summary>
    /// Resolves the scene's private live-instance map once, on first use; a failure there surfaces
    /// as a type initialization error, which CheckLiveInstanceCompatibility wraps in a
    /// MissingMemberException.
    /// </summary>
    private static class LiveInstances
    {
        internal static readonly AccessTools.FieldRef<ZNetScene,
            Dictionary<ZDO, ZNetView>> Read;

        static LiveInstances()
        {
            Read = NativeAccess.Field<ZNetScene,
                Dictionary<ZDO, ZNetView>>("m_instances");
        }
    }
    /// <summary>
    /// Maps each sector to the records scanned for it this cycle. Lists are recycled through
    /// _buffers instead of being reallocated, and _cycleOrder tracks use so the least recently
    /// touched sector is evicted first once CellBudget is reached.
    /// </summary>
    private readonly Dictionary<Vector2s, List<ZDO>> _cycle =
        new Dictionary<Vector2s, List<ZDO>>();
    private readonly Stack<List<ZDO>> _buffers = new Stack<List<ZDO>>();
    private readonly AccessOrder<Vector2s> _cycleOrder = new AccessOrder<Vector2s>();
    /// <summary>
    /// Dedupes sector indices within one view, so a cell reached by both the near and the far ring
    /// passes is added only once.
    /// </summary>
    private readonly HashSet<uint> _visitedSectors = new HashSet<uint>();
    /// <summary>
    /// Reverse map from a record id to the cached sector holding it, and to the exact instance
    /// stored there; Changed and eviction use these to find and remove a stale entry.
    /// </summary>
    private readonly Dictionary<ZDOID, Vector2s> _rawLocations =
        new Dictionary<ZDOID, Vector2s>();
    private readonly Dictionary<ZDOID, ZDO> _rawObjects = new Dictionary<ZDOID, ZDO>();
    /// <summary>
    /// Broad views keyed by centre and the full distance shape; an entry is reused until the next
    /// cycle, a record change, or the view count reaching CellBudget.
    /// </summary>
    private readonly Dictionary<(Vector2s Origin, int Near, int Far, bool Classic),
        BroadView> _views = new Dictionary<(Vector2s, int, int, bool), BroadView>();
    private readonly Stack<BroadView> _viewBuffers = new Stack<BroadView>();
    private readonly Dictionary<string, CandidateSubscription> _subscriptions =
        new Dictionary<string, CandidateSubscription>(StringComparer.Ordinal);
    private readonly List<ZDO> _cell = new List<ZDO>();
    private readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();
    private readonly List<PlayerWorldScope> _scopes = new List<PlayerWorldScope>();
    private readonly HashSet<CandidateSubscription> _leases =
        new HashSet<CandidateSubscription>();
    private readonly List<CandidateSubscription> _release =
        new List<CandidateSubscription>();
    private readonly List<PlayerWorldScope> _releaseScopes = new List<PlayerWorldScope>();
    /// <summary>
    /// Floor of the sector cache budget; see CellBudget.
    /// </summary>
    private const int MaximumCycleCells = 8192;
    private readonly IPlayerPresence _presence;
    private readonly Action<Vector2s, SimulationDistance,
        List<ZDO>, List<ZDO>> _nativeQuery;
    private readonly Func<Vector2s, Vector2s, int, bool, bool> _geometry;
    private readonly bool _observe;
    /// <summary>
    /// Counts only non-broad subscriptions; while it is zero, untargeted queries skip the index and
    /// call the native search directly.
    /// </summary>
    private int _targetedCount;
    /// <summary>
    /// Set once per cycle, so players are sampled at most once between BeginCycle calls.
    /// </summary>
    private bool _playersSampled;
    private ZDOMan _world;
    private long _worldIdentity;
    private WorldCandidateIndex _index;

    internal static WorldObjectProvider Current { get; private set; }
    internal bool Ready { get; private set; }
    /// <summary>
    /// Touching Read forces the static constructor to run now, so a missing field is reported here
    /// instead of on the first IncludeLiveInstances call.
    /// </summary>
    internal static void CheckLiveInstanceCompatibility()
    {
        try
        {
            _ = LiveInstances.Read;
        }
        catch (Exception inner)
        {
            throw new MissingMemberException(
                "WeatherGuard live scene instance access is unavailable.", inner);
        }
    }
    /// <summary>
    /// Samples players at most once per cycle, then returns the shared scope's positions; when
    /// sampling is skipped, these are whatever that scope last held.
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

    /// <summary>
    /// Both delegates are optional; when null, scans go to the live ZDOMan and radius tests go to
    /// ZoneSystem. Constructing an instance registers it as Current, replacing any earlier one.
    /// </summary>
    internal WorldObjectProvider(IPlayerPresence presence,
        Action<Vector2s, SimulationDistance, List<ZDO>, List<ZDO>> nativeQuery = null,
        Func<Vector2s, Vector2s, int, bool, bool> geometry = null, bool observe = true)
    {
        _presence = presence;
        _nativeQuery = nativeQuery;
        _geometry = geometry;
        _observe = observe;
        Current = this;
        Scope = new PlayerWorldScope(presence, "PlayerWorldScope");
    }

    /// <summary>
    /// Scopes created here are tracked, so BeginCycle clears their actors and ReleaseOwner disposes
    /// them by owner.
    /// </summary>
    internal PlayerWorldScope CreateScope(string owner)
    {
        var created = new PlayerWorldScope(_presence, owner);
        _scopes.Add(created);
        return created;
    }

    internal void ReleaseScope(PlayerWorldScope scope) => _scopes.Remove(scope);

    /// <summary>
    /// Adding a targeted subscription invalidates any existing index, so records are classified
    /// again with the new filter included.
    /// </summary>
    internal CandidateSubscription Subscribe(string owner, Func<ZDO, bool> accept,
        ScanKind kind = ScanKind.NearbyAndDistant)
    {
        var selection = new CandidateSubscription(this, owner, accept, kind, false);
        _leases.Add(selection);
        _targetedCount++;
        _index?.Invalidate();
        return selection;
    }

    /// <summary>
    /// Ignores unknown and broad subscriptions. When the last targeted one goes, the index is
    /// dropped and all cached cells, views and selections are reset, so the next untargeted query
    /// falls back to the native path.
    /// </summary>
    internal void Release(CandidateSubscription subscription)
    {
        if (!_leases.Remove(subscription) || subscription.Broad)
        {
            return;
        }
        _targetedCount--;
        if (_targetedCount == 0)
        {
            _index?.Dispose();
            _index = null;
            ResetSelections();
        }
    }

    /// <summary>
    /// Disposes every subscription and scope belonging to owner and forgets that owner's broad
    /// subscription.
    /// </summary>
    internal void ReleaseOwner(string owner)
    {
        // Matches are copied into a reusable list first, so _leases is not being enumerated while
        // each Dispose runs; scopes are handled the same way below.
        _release.Clear();
        foreach (var selection in _leases)
        {
            if (selection.Owner == owner)
            {
                _release.Add(selection);
            }
        }
        foreach (var selection in _release)
        {
            selection.Dispose();
        }
        _release.Clear();
        // Forgets the broad subscription cached by For, so a later For call for this owner builds
        // a new one.
        _subscriptions.Remove(owner);
        _releaseScopes.Clear();
        foreach (var scope in _scopes)
        {
            if (scope.Owner == owner)
            {
                _releaseScopes.Add(scope);
            }
        }
        foreach (var scope in _releaseScopes)
        {
            scope.Dispose();
        }
        _releaseScopes.Clear();
        // The index is kept while any subscription or scope remains; unlike Release, this leaves
        // the cycle caches untouched.
        if (_leases.Count == 0 && _scopes.Count == 0)
        {
            _index?.Dispose();
            _index = null;
        }
    }

    /// <summary>
    /// Returns one broad, accept-all subscription per owner, created on first request; broad
    /// subscriptions don't count toward _targetedCount.
    /// </summary>
    internal CandidateSubscription For(string owner)
    {
        if (!_subscriptions.TryGetValue(owner, out var selection))
        {
            selection = new CandidateSubscription(this, owner, AcceptAll,
                ScanKind.NearbyAndDistant, true);
            _subscriptions.Add(owner, selection);
            _leases.Add(selection);
        }
        return selection;
    }
    private static bool AcceptAll(ZDO record) => true;

    internal void Tick(float now)
    {
        WorldServices.Refresh();
        // The world identity is the world UID only when both World and Activity hold, otherwise 0;
        // a change between cycles makes BeginCycle drop the index.
        BeginCycle(WorldServices.World,
            WorldServices.World && WorldServices.Activity ? ZNet.instance.GetWorldUID() : 0);
    }
    internal void SamplePlayers()
    {
        if (_playersSampled)
        {
            return;
        }
        // The flag is set before the checks, so a skipped sample is not retried until the next
        // BeginCycle.
        _playersSampled = true;
        if (!Ready || !_presence.HasJoinedPlayers.GetValueOrDefault() ||
            (_leases.Count == 0 && _scopes.Count == 0))
        {
            return;
        }
        Scope.SampleActors();
    }

    internal void BeginCycle(bool ready, long worldIdentity = 0)
    {
        Ready = ready;
        _playersSampled = false;
        // Every cached list is emptied and returned to the pool, so cached scans never outlive one
        // cycle.
        foreach (var records in _cycle.Values)
        {
            records.Clear();
            _buffers.Push(records);
        }
        _cycle.Clear();
        _cycleOrder.Clear();
        _rawLocations.Clear();
        _rawObjects.Clear();
        ClearViews();
        // Any of these conditions clears all selection and scope state; ReferenceEquals catches a
        // ZDOMan replaced by a new instance even when the identity number is unchanged.
        if (!Ready || !ReferenceEquals(_world, ZDOMan.instance) ||
            _worldIdentity != worldIdentity || !_presence.HasJoinedPlayers.GetValueOrDefault())
        {
            _index?.Dispose();
            _index = null;
            // _world stays null while not ready; Compose assigns it lazily later.
            _world = Ready ? ZDOMan.instance : null;
            _worldIdentity = worldIdentity;
            foreach (var selection in _leases)
            {
                selection.Clear();
            }
            Scope.ClearActors();
            foreach (var scope in _scopes)
            {
                scope.ClearActors();
            }
            return;
        }
    }
    /// <summary>
    /// Single-sector scan with a per-cycle cache. The distance argument is ignored and the native
    /// query always receives SimulationDistance(0, 0, true), so only the sector itself is read;
    /// results are appended to records.
    /// </summary>
    private void NativeCell(Vector2s sector, SimulationDistance ignored,
        List<ZDO> records, List<ZDO> distant)
    {
        // On a cache hit, the sector is marked most recently used and the cached list is copied
        // into the caller's list.
        if (_cycle.TryGetValue(sector, out var cached))
        {
            _cycleOrder.Touch(sector);
            records.AddRange(cached);
            return;
        }
        // Example: with a budget of 8192 and 8192 sectors cached, the least recently touched
        // sector is dropped before the new one is scanned.
        if (_cycle.Count >= CellBudget)
        {
            var oldest = _cycleOrder.RemoveOldest();
            var oldRecords = _cycle[oldest];
            foreach (var record in oldRecords)
            {
                // An id is unmapped only if its mapping still points at the evicted sector; a
                // record that has since moved into another cached sector keeps that newer entry.
                if (_rawLocations.TryGetValue(record.m_uid, out var location) &&
                    location == oldest)
                {
                    _rawLocations.Remove(record.m_uid);
                    _rawObjects.Remove(record.m_uid);
                }
            }
            _cycle.Remove(oldest);
            oldRecords.Clear();
            _buffers.Push(oldRecords);
        }
        NativeScan(sector, new SimulationDistance(0, 0, true),
            records, distant);
        // The cache keeps its own copy, so later edits to the caller's list don't reach it.
        cached = _buffers.Count > 0 ? _buffers.Pop() : new List<ZDO>();
        cached.AddRange(records);
        _cycle.Add(sector, cached);
        _cycleOrder.Add(sector);
        foreach (var record in cached)
        {
            _rawLocations[record.m_uid] = sector;
            _rawObjects[record.m_uid] = record;
        }
    }

    /// <summary>
    /// An injected query, when given, replaces the live ZDOMan search.
    /// </summary>
    private void NativeScan(Vector2s sector, SimulationDistance distance,
        List<ZDO> records, List<ZDO> distant)
    {
        if (_nativeQuery != null)
        {
            _nativeQuery(sector, distance, records, distant);
            return;
        }
        _world.FindSectorObjects(sector, distance, records, distant);
    }
    /// <summary>
    /// Scales at 512 sectors per joined player, clamped to 8192..32768. For example, 20 players
    /// give 10240, 100 players give 51200, which is capped to 32768, and an unknown count counts as
    /// one player, giving 8192.
    /// </summary>
    private int CellBudget =>
        Math.Min(32768, Math.Max(MaximumCycleCells, _presence.JoinedCount.GetValueOrDefault(1) * 512));
    /// <summary>
    /// Forwarded only if an index exists; without one, the id is dropped.
    /// </summary>
    internal void Enqueue(ZDOID id) => _index?.Enqueue(id);

    /// <summary>
    /// Built on first use with this provider's callbacks, so the index calls back into Classify,
    /// NativeCell, ForgetCell, Changed and ResetSelections.
    /// </summary>
    private WorldCandidateIndex Index => _index ??= new WorldCandidateIndex(
        Classify, NativeCell, _observe, false, CellBudget, ForgetCell,
        Changed, ResetSelections);

    /// <summary>
    /// Offers each record to every subscription and returns false whatever any subscription did.
    /// </summary>
    private bool Classify(ZDO record)
    {
        foreach (var selection in _leases)
        {
            selection.Classify(record);
        }
        return false;
    }

    private void ForgetCell(Vector2s cell)
    {
        foreach (var selection in _leases)
        {
            selection.ForgetCell(cell);
        }
    }

    /// <summary>
    /// Clears every subscription and the whole cycle cache, cached views included, while leaving
    /// the index itself in place.
    /// </summary>
    private void ResetSelections()
    {
        foreach (var selection in _leases)
        {
            selection.Clear();
        }
        foreach (var records in _cycle.Values)
        {
            records.Clear();
            _buffers.Push(records);
        }
        _cycle.Clear();
        _cycleOrder.Clear();
        _rawLocations.Clear();
        _rawObjects.Clear();
        ClearViews();
    }

    /// <summary>
    /// Reconciles the cycle cache after a record changes. Invalid records leave every subscription;
    /// a moved or replaced record is taken out of its old cached cell and added to its current one
    /// if that sector is cached.
    /// </summary>
    private void Changed(ZDOID id)
    {
        var current = _world.GetZDO(id);
        var valid = current != null && current.IsValid() && current.m_uid == id;
        if (!valid)
        {
            foreach (var selection in _leases)
            {
                selection.Remove(id);
            }
        }
        if (_rawLocations.TryGetValue(id, out var previous) &&
            _cycle.TryGetValue(previous, out var previousCell))
        {
            // When the same instance is still in the same sector, the cell list is already right,
            // so only the views built from it are dropped.
            if (valid && current.GetSector() == previous &&
                _rawObjects.TryGetValue(id, out var previousObject) &&
                ReferenceEquals(previousObject, current))
            {
                ClearViews();
                return;
            }
            if (_rawObjects.TryGetValue(id, out var replacedObject))
            {
                // Removes only the first reference equal to the stored instance, found by a linear
                // scan.
                for (var index = 0; index < previousCell.Count; index++)
                {
                    if (ReferenceEquals(previousCell[index], replacedObject))
                    {
                        previousCell.RemoveAt(index);
                        break;
                    }
                }
            }
        }
        _rawLocations.Remove(id);
        _rawObjects.Remove(id);
        // A record whose new sector isn't cached is left unmapped; it is picked up when that
        // sector is next scanned.
        if (valid && _cycle.TryGetValue(current.GetSector(), out var currentCell))
        {
            currentCell.Add(current);
            _rawLocations[id] = current.GetSector();
            _rawObjects[id] = current;
        }
        ClearViews();
    }

    /// <summary>
    /// Empties each view and pools it for reuse by ComposeBroad.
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
    /// Appends records from the cached scan of one cell that pass accept. Invalid records and
    /// records that have moved out of the cell are skipped, and when near is false only records
    /// flagged Distant are kept.
    /// </summary>
    internal void FilterCell(Vector2s cell, Func<ZDO, bool> accept, bool near,
        List<ZDO> result)
    {
        _cell.Clear();
        NativeCell(cell, default, _cell, null);
        foreach (var record in _cell)
        {
            if (!record.IsValid() || record.GetSector() != cell ||
                (!near && !record.Distant))
            {
                continue;
            }
            if (accept(record))
            {
                result.Add(record);
            }
        }
    }

    /// <summary>
    /// Radius test is delegated to ZoneSystem unless a geometry delegate was injected.
    /// </summary>
    private bool Within(Vector2s origin, Vector2s cell, int radius, bool distant) =>
        _geometry == null
            ? ZoneSystem.instance.ZonesWithinRadius(origin, cell, radius, distant)
            : _geometry(origin, cell, radius, distant);

    internal void Query(Vector2s sector, SimulationDistance distance, List<ZDO> near,
        List<ZDO> distant = null) => Compose(null, sector, distance, near, distant);

    internal void QueryCandidates(CandidateSubscription selection, Vector2s sector,
        SimulationDistance distance, List<ZDO> near, List<ZDO> distant) =>
        Compose(selection, sector, distance, near, distant);

    /// <summary>
    /// Takes one of three paths: it does nothing while not ready or without joined players; it runs
    /// a direct native scan when the query is untargeted and no targeted subscription exists;
    /// otherwise it resizes the index, applies its changes, and composes broad or per-subscription
    /// results.
    /// </summary>
    private void Compose(CandidateSubscription selection, Vector2s sector,
        SimulationDistance distance, List<ZDO> near, List<ZDO> distant)
    {
        if (!Ready || !_presence.HasJoinedPlayers.GetValueOrDefault())
        {
            return;
        }
        if (_world == null)
        {
            _world = ZDOMan.instance;
        }
        if (selection == null && _targetedCount == 0)
        {
            NativeScan(sector, distance, near, distant);
            return;
        }
        Index.AreaCapacity = CellBudget;
        Index.RefreshChanges();
        if (selection == null)
        {
            ComposeBroad(sector, distance, near, distant);
            return;
        }
        // Walks the full square of side 2 * total + 1 around sector; ring is each cell's Chebyshev
        // distance from it.
        var total = distance.TotalSimulationDistance;
        for (var x = sector.x - total; x <= sector.x + total; x++)
        {
            for (var y = sector.y - total; y <= sector.y + total; y++)
            {
                var cell = new Vector2s(x, y);
                var ring = Math.Max(Math.Abs(x - sector.x), Math.Abs(y - sector.y));
                // Classic mode splits by ring: with near 2 and total 4, rings 0 to 2 are near and
                // rings 3 to 4 are far. Otherwise both tests use Within, so a cell can pass both,
                // and near wins through the else branch below.
                var nearDue = ring <= distance.NearSimulationDistance &&
                    (distance.IsClassic || Within(sector, cell, distance.NearSimulationDistance, false));
                var farDue = ring <= total && (!distance.IsClassic ||
                    ring > distance.NearSimulationDistance) &&
                    (distance.IsClassic || Within(sector, cell, total, true));
                if (!nearDue && !farDue)
                {
                    continue;
                }
                _cell.Clear();
                Index.Read(ZoneSystem.GetZonePos(cell), 0, _cell, true, true);
                // Far cells go to distant, or to near when no distant list was given, and are
                // skipped for NearbyOnly subscriptions.
                if (nearDue)
                {
                    selection.AppendCell(cell, true, near);
                }
                else if (farDue && selection.Kind != ScanKind.NearbyOnly)
                {
                    selection.AppendCell(cell, false, distant ?? near);
                }
            }
        }
    }

    /// <summary>
    /// Builds or reuses the cached view for this centre and distance; results are appended, so any
    /// existing contents of near and distant are kept.
    /// </summary>
    private void ComposeBroad(Vector2s sector, SimulationDistance distance,
        List<ZDO> near, List<ZDO> distant)
    {
        var viewKey = (sector, distance.NearSimulationDistance,
            distance.TotalSimulationDistance, distance.IsClassic);
        if (_views.TryGetValue(viewKey, out var view))
        {
            near.AddRange(view.Near);
            (distant ?? near).AddRange(view.Far);
            return;
        }
        // Once CellBudget views exist, they are all discarded together instead of one at a time.
        if (_views.Count >= CellBudget)
        {
            ClearViews();
        }
        view = _viewBuffers.Count > 0 ? _viewBuffers.Pop() : new BroadView();
        // The visited set is reset per view, so dedupe spans this view's centre, near rings and
        // far rings.
        _visitedSectors.Clear();
        AppendBroadCell(sector, view, true);
        for (var radius = 1; radius <= distance.NearSimulationDistance; radius++)
        {
            AppendBroadRing(sector, radius, distance.NearSimulationDistance,
                distance.IsClassic, view, true);
        }
        // In non-classic mode, the far pass restarts at radius 1; cells already taken as near are
        // skipped by the visited set in AppendBroadCell.
        for (var radius = distance.IsClassic ? distance.NearSimulationDistance + 1 : 1;
            radius <= distance.TotalSimulationDistance; radius++)
        {
            AppendBroadRing(sector, radius, distance.TotalSimulationDistance,
                distance.IsClassic, view, false);
        }
        _views.Add(viewKey, view);
        near.AddRange(view.Near);
        (distant ?? near).AddRange(view.Far);
    }

    /// <summary>
    /// Visits the 8 * radius cells of a square ring: the top and bottom rows of 2 * radius + 1
    /// cells each, then the left and right columns without their corners. For radius 1, that is 3 +
    /// 3 + 1 + 1 cells.
    /// </summary>
    private void AppendBroadRing(Vector2s center, int radius, int limit, bool classic,
        BroadView view, bool near)
    {
        for (var x = center.x - radius; x <= center.x + radius; x++)
        {
            var top = new Vector2s(x, center.y - radius);
            var bottom = new Vector2s(x, center.y + radius);
            var topDue = classic || Within(center, top, limit, !near);
            if (topDue)
            {
                AppendBroadCell(top, view, near);
            }
            // In the far pass, the bottom and right cells reuse the result of their top and left
            // partners instead of testing Within again.
            var bottomDue = near ? classic || Within(center, bottom, limit, false) : topDue;
            if (bottomDue)
            {
                AppendBroadCell(bottom, view, near);
            }
        }
        for (var y = center.y - radius + 1; y <= center.y + radius - 1; y++)
        {
            var left = new Vector2s(center.x - radius, y);
            var right = new Vector2s(center.x + radius, y);
            var leftDue = classic || Within(center, left, limit, !near);
            if (leftDue)
            {
                AppendBroadCell(left, view, near);
            }
            var rightDue = near ? classic || Within(center, right, limit, false) : leftDue;
            if (rightDue)
            {
                AppendBroadCell(right, view, near);
            }
        }
    }

    private void AppendBroadCell(Vector2s cell, BroadView view, bool near)
    {
        // Dedupes by ZoneSystem's sector index, so each cell is read at most once per view.
        if (!_visitedSectors.Add(ZoneSystem.SectorToIndex(cell).Sector))
        {
            return;
        }
        _cell.Clear();
        NativeCell(cell, default, _cell, null);
        var game = Game.instance;
        var portals = game == null ? null : game.PortalPrefabHash;
        foreach (var record in _cell)
        {
            if (!record.IsValid())
            {
                continue;
            }
            // Near cells keep every valid record. Far cells keep only Distant records whose prefab
            // isn't in the game's portal set, or all Distant records when no Game exists.
            if (near)
            {
                view.Near.Add(record);
            }
            else if (record.Distant && (portals == null || !portals.Contains(record.GetPrefab())))
            {
                view.Far.Add(record);
            }
        }
    }

    private sealed class BroadView
    {
        internal readonly List<ZDO> Near = new List<ZDO>();
        internal readonly List<ZDO> Far = new List<ZDO>();
    }

    /// <summary>
    /// Adds to near every valid live scene instance that is not already in near or distant and lies
    /// in the active area of at least one given position; each is added once, at the first matching
    /// position.
    /// </summary>
    internal void IncludeLiveInstances(List<ZDO> near, List<ZDO> distant,
        IReadOnlyList<Vector3> positions)
    {
        _seen.Clear();
        foreach (var record in near)
        {
            _seen.Add(record.m_uid);
        }
        foreach (var record in distant)
        {
            _seen.Add(record.m_uid);
        }
        foreach (var pair in LiveInstances.Read(ZNetScene.instance))
        {
            var record = pair.Key;
            if (!record.IsValid() || _seen.Contains(record.m_uid))
            {
                continue;
            }
            foreach (var position in positions)
            {
                if (ZNetScene.InActiveArea(record.GetPosition(), position))
                {
                    _seen.Add(record.m_uid);
                    near.Add(record);
                    break;
                }
            }
        }
    }
    /// <summary>
    /// Disposes the index and the owner subscriptions created by For, then empties all caches,
    /// pools and lists; Current is cleared only if it still refers to this instance.
    /// </summary>
    public void Dispose()
    {
        _index?.Dispose();
        _index = null;
        foreach (var subscription in _subscriptions.Values)
        {
            subscription.Dispose();
        }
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
        if (ReferenceEquals(Current, this))
        {
            Current = null;
        }
    }
}

/// <summary>
/// Collects the ids of records touched by hooked ZDO methods into one shared pending set and hands
/// them to every registered index on Dispatch.
/// </summary>
internal static class WorldRecordChanges
{
    private static readonly Harmony Hooks = new Harmony("heimkit.world-record-changes");
    private static readonly List<WorldCandidateIndex> Consumers =
        new List<WorldCandidateIndex>();
    private static readonly HashSet<ZDOID> Pending = new HashSet<ZDOID>();
    /// <summary>
    /// Set when a new id arrives while Pending is full; Dispatch then invalidates every consumer.
    /// </summary>
    private static bool _overflow;

    /// <summary>
    /// The first consumer installs the postfixes. If any patch fails, every patch made by this
    /// Harmony instance is removed and the error is rethrown, so the consumer is not registered.
    /// </summary>
    internal static void Add(WorldCandidateIndex consumer)
    {
        if (Consumers.Count == 0)
        {
            try
            {
                var method = new HarmonyMethod(typeof(WorldRecordChanges).GetMethod(
                    nameof(Changed), BindingFlags.Static | BindingFlags.NonPublic));
                foreach (var target in NativeTargets())
                {
                    Hooks.Patch(target, postfix: method);
                }
            }
            catch
            {
                Hooks.UnpatchSelf();
                throw;
            }
        }
        Consumers.Add(consumer);
    }

    /// <summary>
    /// Selects ZDO instance methods by name: the listed mutators, Set overloads whose first
    /// parameter is int, and any method whose name starts with Remove. Every overload with a
    /// matching name is included.
    /// </summary>
    internal static IEnumerable<MethodInfo> NativeTargets()
    {
        foreach (var method in typeof(ZDO).GetMethods(BindingFlags.Instance |
            BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (method.Name == nameof(ZDO.Deserialize) ||
                method.Name == nameof(ZDO.SetPrefab) ||
                method.Name == nameof(ZDO.InternalSetPosition) ||
                method.Name == nameof(ZDO.SetOwnerInternal) ||
                method.Name == nameof(ZDO.SetRotation) ||
                method.Name == nameof(ZDO.SetDistant) ||
                (method.Name == nameof(ZDO.Set) && method.GetParameters()[0].ParameterType == typeof(int)) ||
                method.Name.StartsWith("Remove", StringComparison.Ordinal))
            {
                yield return method;
            }
        }
    }

    /// <summary>
    /// When the last consumer leaves, pending ids and the overflow flag are dropped and the hooks
    /// are removed.
    /// </summary>
    internal static void Remove(WorldCandidateIndex consumer)
    {
        Consumers.Remove(consumer);
        if (Consumers.Count == 0)
        {
            Pending.Clear();
            _overflow = false;
            Hooks.UnpatchSelf();
        }
    }

    /// <summary>
    /// After an overflow, every consumer is invalidated and the pending ids are still enqueued to
    /// each; the batch is then cleared.
    /// </summary>
    internal static void Dispatch()
    {
        if (_overflow)
        {
            foreach (var consumer in Consumers)
            {
                consumer.Invalidate();
            }
        }
        foreach (var id in Pending)
        {
            foreach (var consumer in Consumers)
            {
                consumer.Enqueue(id);
            }
        }
        Pending.Clear();
        _overflow = false;
    }

    /// <summary>
    /// Harmony binds __instance to the patched record; records without an id are ignored.
    /// </summary>
    private static void Changed(ZDO __instance)
    {
        if (Consumers.Count == 0 || __instance == null || __instance.m_uid.IsNone())
        {
            return;
        }
        // Pending is capped at 131072 ids. An id that is already pending is still accepted, while
        // a new one past the cap only sets the overflow flag.
        if (Pending.Count < 131072 || Pending.Contains(__instance.m_uid))
        {
            Pending.Add(__instance.m_uid);
        }
        else
        {
            _overflow = true;
        }
    }
}

/// <summary>
/// Availability flags, each built on the previous one: Network needs a dedicated server with a
/// ZDOMan, Activity adds a Game, World adds ZNetScene and ZRoutedRpc, and Terrain adds ZoneSystem.
/// The values change only on Refresh.
/// </summary>
internal static class WorldServices
{
    internal static bool Network { get; private set; }
    internal static bool Activity { get; private set; }
    internal static bool World { get; private set; }
    internal static bool Terrain { get; private set; }

    internal static void Refresh()
    {
        var znet = ZNet.instance;
        Network = znet != null && znet.IsServer() && znet.IsDedicated() && ZDOMan.instance != null;
        Activity = Network && Game.instance != null;
        World = Network && ZNetScene.instance != null && ZRoutedRpc.instance != null;
        Terrain = World && ZoneSystem.instance != null;
    }
}
