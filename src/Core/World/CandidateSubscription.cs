/*
 * Indexes, per owner, the world records (ZDOs) that pass an accept predicate, grouped by sector so
 * queries visit only the indexed ids in the cells they reach. Classify and Remove keep two maps in
 * step and bump Revision. Query and Nearby go through the provider, which calls AppendCell once
 * per cell. An exception from the predicate is stored and rethrown by Refresh and Query. At 131072
 * indexed records the index is dropped, and cells are then filtered by the provider instead.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.Prefabs;
using UnityEngine;

namespace HeimKit.Core.World;

sealed class CandidateSubscription : IDisposable
{
    /// <summary>
    /// Cap on the records Nearby returns; one more match makes it return null.
    /// </summary>
    const int NearbyLimit = 8192;
    readonly WorldObjectProvider _provider;
    readonly Func<ZDO, bool> _accept;
    readonly List<ZDO> _records = new List<ZDO>();
    /// <summary>
    /// Each id here is also in _locations under the same sector, and emptied sets are removed.
    /// </summary>
    readonly Dictionary<Vector2s, HashSet<ZDOID>> _cells = new Dictionary<Vector2s, HashSet<ZDOID>>();
    readonly Dictionary<ZDOID, Vector2s> _locations = new Dictionary<ZDOID, Vector2s>();
    /// <summary>
    /// Stale ids found while enumerating a HashSet are removed only after the loop, since removing
    /// them during enumeration would break the enumerator.
    /// </summary>
    readonly List<ZDOID> _expired = new List<ZDOID>();
    readonly List<ZDO> _ignored = new List<ZDO>();
    readonly List<ZDO> _nearby = new List<ZDO>();
    readonly CandidateView _nearbyView;
    bool _fallback;
    /// <summary>
    /// First exception thrown by the accept predicate; once set, Classify stops and Query and
    /// Refresh throw with it as the inner exception.
    /// </summary>
    Exception _failure;
    bool _disposed;

    internal CandidateSubscription(WorldObjectProvider provider, string owner, Func<ZDO, bool> accept, ScanKind kind, bool broad = false)
    {
        _provider = provider;
        Owner = owner;
        _accept = accept;
        Kind = kind;
        Broad = broad;
        _nearbyView = new CandidateView(_nearby);
    }

    /// <summary>
    /// The returned view wraps _nearby itself, so the next call overwrites what an earlier caller
    /// holds.
    /// </summary>
    internal CandidateView Nearby(Vector3 point, Func<ZDO, Vector3, bool> include = null)
    {
        _nearby.Clear();
        Query(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), _nearby);
        if (include != null)
        {
            // Kept records are moved to the front and the tail is cut off; if an 8193rd record
            // passes include, null is returned before it is written.
            var count = 0;
            for (var i = 0; i < _nearby.Count; i++)
            {
                var record = _nearby[i];
                if (!include(record, point)) continue;
                if (count == NearbyLimit) return null;
                _nearby[count++] = record;
            }
            _nearby.RemoveRange(count, _nearby.Count - count);
        }
        return _nearby.Count <= NearbyLimit ? _nearbyView : null;
    }
    internal string Owner { get; }
    internal ScanKind Kind { get; }
    internal bool Broad { get; }
    internal long Revision { get; private set; }
    internal int Count => _locations.Count;
    internal bool Fallback => _fallback;
    internal bool Indexed => !_fallback && !_disposed;

    internal void Refresh()
    {
        if (_disposed) throw new ObjectDisposedException(Owner);
        // Classification may run inside the provider refresh, so the stored failure is checked
        // afterwards.
        _provider.RefreshCandidates();
        if (_failure != null)
            throw new InvalidOperationException(Owner + " candidate classification failed.", _failure);
    }

    internal IReadOnlyList<ZDO> Records => _records;
    internal void Classify(ZDO record)
    {
        if (Broad || _fallback || _failure != null) return;
        try { if (!_accept(record)) { Remove(record.m_uid); return; } }
        catch (Exception exception)
        {
            Remove(record.m_uid);
            _failure = exception;
            return;
        }
        var cell = record.GetSector();
        // A record still in the same sector needs no change and causes no Revision bump.
        if (_locations.TryGetValue(record.m_uid, out var current) && current == cell)
            return;
        Remove(record.m_uid);
        // Clear resets _fallback, so the flag is set again afterwards and the provider is told.
        if (_locations.Count >= 131072)
        {
            Clear();
            _fallback = true;
            _provider.SelectionFellBack(this);
            return;
        }
        if (!_cells.TryGetValue(cell, out var ids)) _cells.Add(cell, ids = new HashSet<ZDOID>());
        ids.Add(record.m_uid);
        _locations.Add(record.m_uid, cell);
        Revision++;
    }

    internal void Remove(ZDOID id)
    {
        if (!_locations.TryGetValue(id, out var cell)) return;
        _locations.Remove(id);
        Revision++;
        if (_cells.TryGetValue(cell, out var ids))
        {
            ids.Remove(id);
            if (ids.Count == 0) _cells.Remove(cell);
        }
    }

    internal void ForgetCell(Vector2s cell)
    {
        Revision++;
        if (!_cells.TryGetValue(cell, out var ids)) return;
        foreach (var id in ids) _locations.Remove(id);
        _cells.Remove(cell);
    }

    internal void Clear()
    {
        _cells.Clear();
        _locations.Clear();
        _fallback = false;
        Revision++;
    }

    /// <summary>
    /// near picks whether every indexed record in the cell is appended or only those flagged
    /// Distant.
    /// </summary>
    internal void AppendCell(Vector2s cell, bool near, List<ZDO> result)
    {
        if (_fallback) { _provider.FilterCell(cell, _accept, near, result); return; }
        if (!_cells.TryGetValue(cell, out var ids)) return;
        _expired.Clear();
        foreach (var id in ids)
        {
            var record = ZDOMan.instance.GetZDO(id);
            // A record that is gone, invalid, reused under another uid or now in another sector
            // leaves the index; one that moved from sector (2,3) to (2,4) stays out until it is
            // classified again.
            if (record == null || !record.IsValid() || record.m_uid != id || record.GetSector() != cell)
            {
                _expired.Add(id);
                continue;
            }
            if (near || record.Distant) result.Add(record);
        }
        foreach (var id in _expired) Remove(id);
    }

    internal void Query(Vector2s sector, SimulationDistance distance, List<ZDO> near, List<ZDO> distant = null)
    {
        if (_disposed) throw new ObjectDisposedException(Owner);
        if (_failure != null) throw new InvalidOperationException(Owner + " candidate classification failed.", _failure);
        if (Broad && Kind == ScanKind.Nearby) _ignored.Clear();
        _records.Clear();
        // These counts mark where this query's additions start, so _records gets only the new
        // entries even if the caller's lists already held items.
        var before = near.Count;
        var distantBefore = distant?.Count ?? 0;
        if (Broad) _provider.Query(sector, distance, near, Kind == ScanKind.Nearby ? _ignored : distant);
        else _provider.QueryCandidates(this, sector, distance, near, distant);
        // Classification can fail during the query itself, so the failure is checked again.
        if (_failure != null) throw new InvalidOperationException(Owner + " candidate classification failed.", _failure);
        for (var i = before; i < near.Count; i++) _records.Add(near[i]);
        // If both lists are the same object, the near loop has already copied these entries.
        if (distant != null && !ReferenceEquals(distant, near)) for (var i = distantBefore; i < distant.Count; i++) _records.Add(distant[i]);
    }

    internal void Read(Vector3 point, int radius, List<ZDO> records, bool classic = false, bool includeDistant = true)
    {
        records.Clear();
        _ignored.Clear();
        Query(ZoneSystem.GetZone(point), new SimulationDistance(radius, 0, classic), records, includeDistant ? null : _ignored);
    }

    public void Dispose()
    {
        // Later calls do nothing; the first call empties every buffer and returns the subscription
        // to the provider.
        if (_disposed) return;
        _disposed = true;
        Clear();
        _records.Clear();
        _nearby.Clear();
        _ignored.Clear();
        _provider.Release(this);
    }
}

sealed class CandidateView : IReadOnlyList<ZDO>
{
    readonly List<ZDO> _records;
    internal CandidateView(List<ZDO> records) { _records = records; }
    public int Count => _records.Count;
    public ZDO this[int index] => _records[index];
    /// <summary>
    /// The List struct enumerator lets foreach over a CandidateView avoid boxing; the interface
    /// methods box it.
    /// </summary>
    public List<ZDO>.Enumerator GetEnumerator() => _records.GetEnumerator();
    System.Collections.Generic.IEnumerator<ZDO> IEnumerable<ZDO>.GetEnumerator() => GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

static class NativeWorldObject
{
    /// <summary>
    /// Throws unless the prefab's ZNetView is persistent and the position is finite. The hash comes
    /// from the prefab name, and the local scale is stored only when the view syncs it.
    /// </summary>
    public static ZDO Create(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        var netView = PrefabRegistry.Component<ZNetView>(prefab);
        if (netView == null || !netView.m_persistent || !PlayerWorldScope.Finite(position)) throw new InvalidOperationException("Invalid persistent native prefab.");
        var record = ZDOMan.instance.CreateNewZDO(position, prefab.name.GetStableHashCode());
        record.Persistent = netView.m_persistent;
        record.Type = netView.m_type;
        record.Distant = netView.m_distant;
        record.SetPrefab(prefab.name.GetStableHashCode());
        record.SetRotation(rotation);
        if (netView.m_syncInitialScale) record.Set(ZDOVars.s_scaleHash, prefab.transform.localScale);
        return record;
    }
}
