/*
 * Links stored flametal pillar deposits in SharedMapResourceStore to live world objects of one
 * prefab. The constructor records how many pillars are stored, and repeated RestoreSlice calls
 * walk them one at a time. Each deposit is found by its stored binding or by scanning its zone
 * sector 32 objects per call. Observe ignores objects until restoring ends. Bound objects are
 * tracked by ZDOID, Retire hands depleted deposits back to the store, and Revision grows on each
 * bind or retire.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.World;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

internal sealed class SharedMapFlametalPillars
{
    internal static readonly int Prefab = "LeviathanLava".GetStableHashCode();
    private readonly ZDOMan _world;
    private readonly SharedMapResourceStore _store;
    private readonly SharedMapDiagnostics _diagnostics;
    private readonly Dictionary<ZDOID, ResourceDeposit> _bound = new();
    private readonly HashSet<int> _verified = new();
    /// <summary>
    /// Captured at construction, so pillars added later by Observe are never walked by the restore
    /// pass.
    /// </summary>
    private readonly int _restoreCount;
    /// <summary>
    /// _offset and _sectorCount are the scan cursor within the current deposit's sector; -1 forces
    /// a reset on the next scan.
    /// </summary>
    private int _restoreIndex, _offset, _sectorCount = -1;
    internal long Revision { get; private set; }

    internal SharedMapFlametalPillars(ZDOMan world, SharedMapResourceStore store, SharedMapDiagnostics diagnostics)
    {
        _world = world;
        _store = store;
        _diagnostics = diagnostics;
        _restoreCount = store.Pillars.Count;
    }

    internal bool Verified(ResourceDeposit deposit) => _verified.Contains(deposit.Identity);
    internal bool Known(ZDOID id) => _bound.ContainsKey(id);
    internal bool Restoring => _restoreIndex < _restoreCount;

    internal bool Observe(ZDO record, Vector3 point)
    {
        // Objects are skipped during restore, when already bound, or when flagged dead.
        if (Restoring || Known(record.m_uid) || record.GetBool(ZDOVars.s_dead, false)) return false;
        var deposit = _store.AddPillar(point.x, point.y, point.z);
        Bind(record, deposit);
        _diagnostics.PillarChange(deposit, record.m_uid, "discovered");
        return true;
    }

    internal bool Retire(ZDOID id, string reason)
    {
        return _bound.TryGetValue(id, out var deposit) && Retire(deposit, id, reason);
    }

    private void Bind(ZDO record, ResourceDeposit deposit)
    {
        deposit.PillarBinding = record.m_uid;
        _bound[record.m_uid] = deposit;
        _verified.Add(deposit.Identity);
        Revision++;
    }

    private bool Retire(ResourceDeposit deposit, ZDOID id, string reason)
    {
        // Retiring an already depleted deposit does nothing and returns false.
        if (deposit.Depleted) return false;
        _store.RetirePillar(deposit);
        _verified.Remove(deposit.Identity);
        Revision++;
        _diagnostics.PillarChange(deposit, id, reason);
        return true;
    }

    internal bool RestoreSlice()
    {
        // Indexing is unchecked, so callers need Restoring to be true.
        var deposit = _store.Pillars[_restoreIndex];
        if (deposit.Depleted)
        {
            Advance();
            return false;
        }
        ZDO? found = null;
        if (!deposit.PillarBinding.IsNone())
        {
            found = _world.GetZDO(deposit.PillarBinding);
        }
        else
        {
            var zone = ZoneSystem.GetZone(new Vector3(deposit.X, deposit.Y, deposit.Z));
            var sector = WorldObjectProvider.BorrowSector(_world, zone);
            int count = sector?.Count ?? 0;
            // A change in sector size since the last slice restarts the scan from zero.
            if (_sectorCount != count)
            {
                _offset = 0;
                _sectorCount = count;
            }
            // At most 32 candidates per call, so an 80-object sector takes up to three calls.
            int end = Math.Min(count, _offset + 32);
            while (_offset < end)
            {
                var candidate = sector![_offset++];
                if (candidate.IsValid() && candidate.GetPrefab() == Prefab && !Known(candidate.m_uid))
                {
                    var point = candidate.GetPosition();
                    // Matching uses exact float equality on X and Z only.
                    if (point.x == deposit.X && point.z == deposit.Z)
                    {
                        found = candidate;
                        break;
                    }
                }
            }
            // Nothing found but candidates remain, so the method returns without advancing and
            // resumes next call.
            if (found == null && _offset < count) return false;
        }
        Advance();
        // Missing objects, wrong prefabs, non-persistent objects and objects with a nonzero
        // creator all retire the deposit.
        if (found == null || !found.IsValid() || found.GetPrefab() != Prefab ||
            !found.Persistent || found.GetLong(ZDOVars.s_creator, 0L) != 0)
            return Retire(deposit, deposit.PillarBinding, "missing_at_restore");
        if (found.GetBool(ZDOVars.s_dead, false))
            return Retire(deposit, found.m_uid, "dive_at_restore");
        // Binding returns false; only a retirement makes a slice return true.
        Bind(found, deposit);
        return false;
    }

    private void Advance()
    {
        _restoreIndex++;
        _offset = 0;
        _sectorCount = -1;
    }
}
