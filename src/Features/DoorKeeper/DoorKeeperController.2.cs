/*
 * Closes doors that have stayed open for the configured delay with no player near them. Each due
 * Tick refreshes the player scope, expires stale observations, then walks the scope's door
 * records. The walk starts just after the door last sent to context preparation, so the work
 * rotates across passes. In each pass, at most one door gets past the delay and clearance checks,
 * has its surroundings prepared, and is closed through the native use method while retained.
 * Dispose releases the tracked doors, then the authority, scope and context, each step in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.DoorKeeper;

internal sealed class DoorKeeperController : IDisposable
{
    private readonly DoorKeeperSettings _settings;
    private readonly ManualLogSource _log;
    private readonly DoorKeeperDiagnostics _diagnostics;
    private readonly PlayerWorldScope _scope;
    private readonly ObjectAuthority _authority;
    private readonly DoorKeeperContext _context;
    private readonly Func<Door, bool> _canInteract;
    private readonly Action<Door, long, bool> _use;
    private readonly DoorKeeperClearance _clearance = new();
    /// <summary>
    /// Stable hashes of door prefabs that passed the constructor's filters; only these are indexed
    /// and processed.
    /// </summary>
    private readonly HashSet<int> _prefabs = new();
    /// <summary>
    /// For each open door: when its current state was first seen, when it was last seen, and that
    /// state.
    /// </summary>
    private readonly Dictionary<ZDOID, (float First, float Last, int State)> _doors = new();
    private readonly List<ZDOID> _expired = new();
    /// <summary>
    /// Index just after the last door that reached context preparation; the next pass starts its
    /// walk there.
    /// </summary>
    private int _contextCursor;
    private long _closed;
    public DoorKeeperController(DoorKeeper module, DoorKeeperSettings settings, ManualLogSource log, PlayerServices players, string directory)
    {
        _settings = settings;
        _log = log;
        _scope = WorldObjectProvider.Current.CreateScope(nameof(DoorKeeper));
        _diagnostics = new DoorKeeperDiagnostics(log, settings.DebugLogging);
        _canInteract = NativeAccess.Method<Func<Door, bool>>(typeof(Door), "CanInteract");
        // Native Door members bound by name; later called with the session ID and false.
        _use = NativeAccess.Method<Action<Door, long, bool>>(typeof(Door), "RPC_UseDoor", typeof(long), typeof(bool));
        string[] prefabNames = { "wood_door", "wood_gate", "wood_fence_gate", "darkwood_gate", "iron_grate", "stave_gate", "piece_dvergr_wood_door", "piece_hexagonal_door", "flametal_gate", "ashwood_door" };
        foreach (string name in prefabNames)
        {
            GameObject prefab = PrefabRegistry.Current.Prefab(name);
            Door door = PrefabRegistry.Component<Door>(prefab); ZNetView view = PrefabRegistry.Component<ZNetView>(prefab);
            // A prefab qualifies only with a Door, a persistent ZNetView and a Piece, no key item,
            // the ability to close, and no inverted open/closed text.
            if (door != null && view != null && view.m_persistent && PrefabRegistry.Component<Piece>(prefab) != null && door.m_keyItem == null && !door.m_canNotBeClosed && !door.m_invertedOpenClosedText)
                _prefabs.Add(name.GetStableHashCode());

        }
        // With no qualifying prefab the constructor throws, and the module's Tick catches this and
        // disables the feature.
        if (_prefabs.Count == 0)
            throw new InvalidOperationException("No supported native doors are available.");
        _context = new DoorKeeperContext();
        // If this throws, no caller ever receives this object to dispose, so the context is
        // disposed here.
        try { _authority = new ObjectAuthority(module.Fail, log, players.Presence, true, "UseDoor", "RPC_Damage", "RPC_Repair", "RPC_Remove"); }
        catch { _context.Dispose(); throw; }
        try
        {
            _scope.Index(z => _prefabs.Contains(z.GetPrefab()));
        }
        catch { Dispose(); throw; }
    }

    public void Tick(float now)
    {
        if (!ModuleScheduler.Current.Due(this, "processing", now, _settings.IntervalSeconds.Value))
            return;
        using IDisposable _ = _diagnostics.OptionalEnabled ? _diagnostics.Measure(now, () => _scope.Records.Count) : null;
        // When the scope can't refresh, every tracked door is released and the tracking and
        // context state are dropped.
        if (!_scope.Refresh(_settings.ScanRangeMeters.Value))
        {
            ReleaseAll();
            _context.Clear();
            return;
        }
        _expired.Clear();
        // An observation expires after 10 s without being seen, or once its ZDO no longer exists.
        // Removal happens in a second loop because the dictionary can't change while it is
        // enumerated.
        foreach (var entry in _doors)
            if (now - entry.Value.Last > 10f || ZDOMan.instance.GetZDO(entry.Key) == null)
                _expired.Add(entry.Key);
        foreach (ZDOID id in _expired)
            _doors.Remove(id);
        int closed = 0, occupied = 0, waiting = 0;
        bool contextDemand = false;
        bool contextReady = true;
        // Example: 5 records and a cursor of 7 start at index 2 and visit 2, 3, 4, 0, 1.
        int start = _scope.Records.Count == 0 ? 0 : _contextCursor % _scope.Records.Count;
        for (int step = 0; step < _scope.Records.Count; step++)
        {
            int index = (start + step) % _scope.Records.Count;
            ZDO door = _scope.Records[index];
            // Skips invalid ZDOs, unsupported prefabs, doors with no creator, and doors outside
            // scan range.
            if (!door.IsValid() || !_prefabs.Contains(door.GetPrefab()) ||
                door.GetLong(ZDOVars.s_creator, 0L) == 0L ||
                !_scope.InRange(door.GetPosition(), _settings.ScanRangeMeters.Value))
                continue;
            int state = door.GetInt(ZDOVars.s_state, 0);
            // State 0 counts as closed, so the observation is dropped; only 1 and -1 are tracked
            // as open.
            if (state == 0)
            {
                _doors.Remove(door.m_uid);
                continue;
            }
            if (state != 1 && state != -1) continue;
            if (!_doors.TryGetValue(door.m_uid, out var observed))
            {
                // No new doors are tracked once 1024 are held; they are picked up after others
                // expire.
                if (_doors.Count >= 1024)
                    continue;
                observed = (now, now, state);
            }
            // A flip between the two open states restarts the delay, so only continuous time in
            // one state counts.
            if (state != observed.State)
                observed.First = now;
            observed.Last = now;
            observed.State = state;
            _doors[door.m_uid] = observed;
            // Example: with a 5 s delay and the door first seen open at 100, a pass at 104 counts
            // as waiting and a pass at 106 proceeds.
            if (now - observed.First < _settings.CloseDelaySeconds.Value)
            {
                waiting++;
                continue;
            }
            if (_clearance.Occupied(_scope, door, _settings.ClearanceMeters.Value))
            {
                occupied++;
                continue;
            }
            // Only the first door past the delay and clearance checks goes on in each pass; later
            // doors wait, and the next pass starts after this one.
            if (contextDemand) continue;
            contextDemand = true;
            _contextCursor = index + 1;
            if (!_context.Prepare(_scope, door, now))
            {
                contextReady = false;
                continue;
            }
            ZNetView nearby = ZNetScene.instance.FindInstance(door);
            Door native = nearby == null ? null : nearby.GetComponent<Door>();
            // The live instance must still back this exact ZDO, allow interaction and still be
            // open.
            if (native == null || !nearby.IsValid() || nearby.GetZDO() != door ||
                !_canInteract(native) || door.GetInt(ZDOVars.s_state, 0) == 0)
            {
                continue;
            }
            try
            {
                // The door is retained only for the call and released in finally. Success is
                // judged by state 0 afterwards, and a door that is still open keeps its
                // observation for a retry.
                _authority.Retain(door);
                _use(native, ZDOMan.GetSessionID(), false);
                if (door.GetInt(ZDOVars.s_state, 0) != 0) continue;
                closed++;
                _closed++;
                _doors.Remove(door.m_uid);
            }
            finally { _authority.Release(door.m_uid); }
        }
        if (closed > 0)
            DiagnosticLog.Write(_log, nameof(DoorKeeper), closed == 1 ? "Closed one door." : $"Closed {closed} doors.", LogLevel.Info);
        _diagnostics.Result(now, closed, _closed, _doors.Count);
        _diagnostics.Scan(now, _scope.Records.Count, _doors.Count, waiting, occupied, contextReady,
            _context.WaitReason, _context.WaitObject);
    }

    private void ReleaseAll()
    {
        // Releases every tracked door through the authority before forgetting them.
        foreach (ZDOID id in _doors.Keys) _authority.Release(id);
        _doors.Clear();
    }

    public void Dispose()
    {
        try { ReleaseAll(); }
        finally
        {
            try { _authority.Dispose(); }
            finally
            {
                try { _scope.Dispose(); }
                finally { _context.Dispose(); }
            }
        }
    }
}
