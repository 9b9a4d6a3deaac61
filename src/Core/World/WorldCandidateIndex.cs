/*
 * Caches accepted world records by zone sector so repeated visibility reads for the same area skip
 * re-running the caller's query. Reads first drain queued change ids, from destroy events and the
 * shared change dispatcher, into two maps kept in sync: record to sector and sector to ids.
 * ReadArea runs the query once per distinct sector, radius and mode key, tracks accepted results,
 * then serves the answer from the cached cells. Overflow of the change queue, candidate map or a
 * single query sets a flag that wipes all cached state and invokes reset. Area keys are kept in
 * least-recently-used order up to AreaCapacity, and a different ZDOMan instance than the one
 * captured at construction makes reads return nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeimKit.Core.World;

/// <summary>Centralizes world records, change observation, and sector-indexed visibility retention; technical-only.</summary>
internal sealed class WorldCandidateIndex : IDisposable
{
    /// <summary>
    /// Upper bound on both queued change ids and tracked candidates.
    /// </summary>
    internal const int Capacity = 131072;
    private readonly ZDOMan _world;
    /// <summary>
    /// Area keys whose query results were fully tracked, in least-recently-used order.
    /// </summary>
    private readonly AccessOrder<(int X, int Y, int Radius, bool Classic, bool Distant)> _areaOrder = new();
    private readonly HashSet<ZDOID> _changes = new();
    private readonly Dictionary<ZDOID, Vector2s> _candidates = new();
    private readonly Dictionary<Vector2s, HashSet<ZDOID>> _cells = new();
    private readonly List<ZDOID> _remove = new();
    private readonly List<ZDO> _seed = new(), _distant = new();
    private readonly Func<ZDO, bool> _accept;
    private readonly Action<Vector2s, SimulationDistance, List<ZDO>, List<ZDO>> _query;
    private readonly bool _observe, _retainCandidates;
    private readonly Action<Vector2s> _evictCell;
    private readonly Action<ZDOID> _changed;
    private readonly Action _reset;
    /// <summary>
    /// Queries counts query runs, that is, cache misses in ReadArea.
    /// </summary>
    private bool _overflow, _disposed; internal int AreaCapacity { get; set; } internal long Queries { get; private set; }
    internal WorldCandidateIndex(Func<ZDO, bool> accept, Action<Vector2s, SimulationDistance, List<ZDO>, List<ZDO>> query = null,
        bool observe = true, bool retainCandidates = true, int areaCapacity = 1024, Action<Vector2s> evictCell = null,
        Action<ZDOID> changed = null, Action reset = null)
    { _world = ZDOMan.instance; _accept = accept; _query = query ?? throw new ArgumentNullException(nameof(query)); _observe = observe;
        _retainCandidates = retainCandidates; AreaCapacity = areaCapacity; _evictCell = evictCell; _changed = changed; _reset = reset;
        // Destroy events are always subscribed and Dispose unsubscribes them.
        if (_observe) WorldRecordChanges.Add(this); _world.m_onZDODestroyed += Destroyed; }
    internal void Enqueue(ZDOID id)
    { if (_disposed || !ReferenceEquals(_world, ZDOMan.instance)) return;
        // A new id at capacity is dropped and forces a full reset on the next refresh instead.
        if (_changes.Count < Capacity || _changes.Contains(id)) _changes.Add(id); else _overflow = true; }
    private void Destroyed(ZDO record) => Enqueue(record.m_uid);
    internal void Invalidate() => _overflow = true;
    internal int AreaCount => _areaOrder.Count;
    /// <summary>Drops the least recently used cached area; false when none is cached.</summary>
    internal bool EvictOldestArea()
    { if (_areaOrder.Count == 0) return false;
        // The eviction callback receives only the sector; the radius and mode flags of the dropped
        // key are lost.
        var old = _areaOrder.RemoveOldest(); _evictCell?.Invoke(new Vector2s(old.X, old.Y)); return true; }
    internal void Read(Vector3 center, int radius, List<ZDO> result, bool classic = false, bool includeDistant = true)
    { result.Clear(); RefreshChanges(); if (!ReferenceEquals(_world, ZDOMan.instance)) return;
        ReadArea(center, radius, result, classic, includeDistant); }
    internal void RefreshChanges()
    { WorldRecordChanges.Dispatch();
        if (!ReferenceEquals(_world, ZDOMan.instance)) {
            _areaOrder.Clear(); _candidates.Clear(); _cells.Clear(); _changes.Clear(); return; }
        // Overflow wipes the caches but keeps queued ids, which are then applied to the emptied
        // maps.
        if (_overflow) { _areaOrder.Clear(); _candidates.Clear(); _cells.Clear(); _reset?.Invoke(); _overflow = false; }
        foreach (var id in _changes) { _changed?.Invoke(id);
            var record = _world.GetZDO(id);
            // Valid, accepted records are re-tracked, moving sectors when needed; anything else is
            // untracked. Without candidate retention accepted records are left untouched.
            if (record != null && record.IsValid() && record.m_uid == id && _accept(record)) { if (_retainCandidates) { if (_candidates.Count < Capacity || _candidates.ContainsKey(id)) Track(record); else _overflow = true; } }
            else Untrack(id); }
        _changes.Clear();
    }
    /// <summary>Reads one complete vanilla visibility set, including resident zones owned by neighboring sectors.</summary>
    private void ReadArea(Vector3 center, int radius, List<ZDO> result, bool classic, bool includeDistant)
    {
        var sector = ZoneSystem.GetZone(center);
        var area = (sector.x, sector.y, radius, classic, includeDistant);
        // The query is rerun when overflowed or when Touch does not report the key as cached.
        if (_overflow || !_areaOrder.Touch(area)) {
            if (_overflow) { _areaOrder.Clear(); _candidates.Clear(); _cells.Clear(); _reset?.Invoke(); }
            if (_areaOrder.Count >= AreaCapacity) { var old = _areaOrder.RemoveOldest(); _evictCell?.Invoke(new Vector2s(old.X, old.Y)); }
            // A list for distant records is passed only when distant records are excluded;
            // otherwise null.
            _seed.Clear(); _distant.Clear(); Queries++; _query(sector, new SimulationDistance(radius, 0, classic), _seed, includeDistant ? null : _distant);
            // A result above 65536 records is returned raw and flags a reset instead of being
            // indexed.
            if (_retainCandidates && _seed.Count > 65536) { _overflow = true; result.AddRange(_seed); ClearSeed(); return; }
            var complete = true;
            foreach (var record in _seed)
                if (record.IsValid() && _accept(record) && _retainCandidates) { if (_candidates.Count < Capacity || _candidates.ContainsKey(record.m_uid)) Track(record); else complete = false; }
            // If any record could not be tracked, the area is not cached, the raw query result is
            // returned and the next read resets.
            _overflow = !complete;
            if (complete) _areaOrder.Add(area); else { result.AddRange(_seed); ClearSeed(); return; }
            ClearSeed();
        }
        _remove.Clear();
        // Scans the (2r+1)² cell square around the sector, e.g. 25 cells for radius 2.
        for (int x = sector.x - radius; x <= sector.x + radius; x++)
            for (int y = sector.y - radius; y <= sector.y + radius; y++) {
                var cell = new Vector2s(x, y);
                if (!_cells.TryGetValue(cell, out var ids)) continue;
                // Classic mode treats every cell in the square as near.
                bool near = classic || ZoneSystem.instance.ZonesWithinRadius(sector, cell, radius);
                bool far = includeDistant && (classic || ZoneSystem.instance.ZonesWithinRadius(sector, cell, radius, true));
                if (!near && !far) continue;
                foreach (var id in ids) {
                    var record = _world.GetZDO(id);
                    if (record == null || !record.IsValid() || record.m_uid != id) _remove.Add(id);
                    else if (near || far && record.Distant) result.Add(record);
                }
            }
        // Stale ids are untracked after the scan, since the cell sets cannot change while being
        // enumerated.
        foreach (var id in _remove) Untrack(id);
    }
    /// <summary>
    /// Trims the buffers back to 65536 so one oversized query does not pin a large array.
    /// </summary>
    private void ClearSeed() { _seed.Clear(); _distant.Clear(); if (_seed.Capacity > 65536) _seed.Capacity = 65536; if (_distant.Capacity > 65536) _distant.Capacity = 65536; }
    private void Track(ZDO record)
    {
        var sector = record.GetSector();
        // Same sector is a no-op; a moved record is removed from its old cell first.
        if (_candidates.TryGetValue(record.m_uid, out var previous)) { if (previous == sector) return; Untrack(record.m_uid); }
        _candidates[record.m_uid] = sector;
        if (!_cells.TryGetValue(sector, out var ids)) _cells[sector] = ids = new HashSet<ZDOID>();
        ids.Add(record.m_uid);
    }
    private void Untrack(ZDOID id)
    { if (!_candidates.TryGetValue(id, out var sector)) return; _candidates.Remove(id);
        // Empty cell sets are removed so _cells holds only occupied sectors.
        if (_cells.TryGetValue(sector, out var ids)) { ids.Remove(id); if (ids.Count == 0) _cells.Remove(sector); } }
    public void Dispose()
    { if (_disposed) return; _disposed = true; _world.m_onZDODestroyed -= Destroyed; if (_observe) WorldRecordChanges.Remove(this);
        _changes.Clear(); _candidates.Clear(); _cells.Clear(); _areaOrder.Clear(); _seed.Clear(); }
}
