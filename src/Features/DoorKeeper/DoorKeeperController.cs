/*
 * Finds supported native doors that players left open and closes them once they have stayed open
 * long enough with nobody in the doorway. DoorKeeperController keeps only the door prefabs that
 * pass its filter, indexes their records in a player-centred scope, and on each scheduled pass
 * walks those records round-robin from a saved cursor. It times how long each door has held its
 * current open state. At most one door per pass goes on to context preparation and the native use
 * call. DoorKeeperClearance decides whether the doorway is occupied from prefab bounds and the
 * door's scale, and DoorKeeperDiagnostics emits throttled debug summaries.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Core.Diagnostics;
using UnityEngine;

namespace HeimKit.Features.DoorKeeper {
/// <summary>
/// Every uncertain case (no prefab, no bounds, an invalid scale or a non-finite result) returns
/// true, so the door is treated as occupied and left open.
/// </summary>
internal sealed class DoorKeeperClearance {
  /// <summary>
  /// Bounds are cached per prefab hash, including null results. The cache stops growing at 4096
  /// entries, after which uncached bounds are recomputed on each call.
  /// </summary>
  private readonly PrefabCatalog<Bounds?> _bounds =
      PrefabRegistry.Current.Catalog<Bounds?>("DoorKeeperClearance._bounds");
  public bool Occupied(PlayerWorldScope scope, ZDO door, float configuredMinimum) {
    var prefab = PrefabRegistry.Current.Prefab(door.GetPrefab());
    if (!prefab) return true;
    if (!_bounds.TryGetValue(door.GetPrefab(), out var bounds)) {
      bounds = PrefabRegistry.Current.Bounds(prefab);
      if (_bounds.Count < 4096) _bounds[door.GetPrefab()] = bounds;
    }
    if (bounds == null) return true;
    var scale = door.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
    // A zero vector means no per-axis scale is stored. The code then tries the uniform scalar and
    // finally falls back to the prefab's local scale.
    if (scale == Vector3.zero) {
      var scalar = door.GetFloat(ZDOVars.s_scaleScalarHash, float.NaN);
      scale = float.IsNaN(scalar) ? prefab.transform.localScale : Vector3.one * scalar;
    }
    if (!PlayerWorldScope.Finite(scale) || scale.x <= 0f || scale.y <= 0f || scale.z <= 0f ||
        Math.Max(scale.x, Math.Max(scale.y, scale.z)) > 16f) return true;
    // The bounds centre is scaled, then rotated by the door's rotation, then offset from the
    // door's position.
    var center = door.GetPosition() + door.GetRotation() * Vector3.Scale(bounds.Value.center, scale);
    // Example: extents (1, 1.5, 0.25) at scale 1 give a magnitude of about 1.82, plus 1 gives
    // 2.82. With the default minimum of 3 the radius is 3.
    var radius = Math.Max(configuredMinimum,
        Vector3.Scale(bounds.Value.extents, scale).magnitude + 1f);
    if (!PlayerWorldScope.Finite(center) || !PlayerWorldScope.Finite(radius)) return true;
    return scope.PlayerNear(center, radius);
  }
}

internal sealed class DoorKeeperController : IDisposable {
  private readonly DoorKeeperSettings _settings;
  private readonly ManualLogSource _log;
  private readonly DoorKeeperDiagnostics _diagnostics;
  private readonly PlayerWorldScope _scope;
  private readonly ObjectAuthority _authority;
  private readonly StructureContext _context;
  private readonly DoorKeeperClearance _clearance = new DoorKeeperClearance();
  private readonly HashSet<int> _prefabs = new HashSet<int>();
  /// <summary>
  /// FirstOpen is when the door was first seen in its current state, Seen is the last pass that saw
  /// it, and State is the last observed value, either 1 or -1. State 0 is treated as closed.
  /// </summary>
  private readonly Dictionary<ZDOID, (float FirstOpen, float Seen, int State)> _doors =
      new Dictionary<ZDOID, (float, float, int)>();
  /// <summary>
  /// Reusable buffer, so expired keys are collected first and removed after enumerating the
  /// dictionary.
  /// </summary>
  private readonly List<ZDOID> _expired = new List<ZDOID>();
  private readonly Func<Door, bool> _canInteract;
  private readonly Action<Door, long, bool> _use;
  private int _contextCursor;
  private long _closed;
  public DoorKeeperController(
      DoorKeeper module, DoorKeeperSettings settings, ManualLogSource log,
      PlayerServices players, string directory) {
    _settings = settings;
    _log = log;
    _scope = WorldObjectProvider.Current.CreateScope(nameof(DoorKeeper));
    _diagnostics = new DoorKeeperDiagnostics(log, settings.DebugLogging);
    _canInteract = NativeAccess.Method<Func<Door, bool>>(typeof(Door), "CanInteract");
    _use = NativeAccess.Method<Action<Door, long, bool>>(typeof(Door), "RPC_UseDoor", typeof(long), typeof(bool));
    // Only persistent pieces with a Door and ZNetView, no key item, closable, and without inverted
    // open/closed text are kept. They are stored as stable hashes to match GetPrefab().
    foreach (var name in new[] { "wood_door", "wood_gate", "wood_fence_gate", "darkwood_gate",
                                 "iron_grate", "stave_gate", "piece_dvergr_wood_door",
                                 "piece_hexagonal_door", "flametal_gate", "ashwood_door" }) {
      var prefab = PrefabRegistry.Current.Prefab(name);
      var door = PrefabRegistry.Component<Door>(prefab);
      var view = PrefabRegistry.Component<ZNetView>(prefab);
      if (door != null && view != null && view.m_persistent &&
          PrefabRegistry.Component<Piece>(prefab) != null &&
          door.m_keyItem == null && !door.m_canNotBeClosed && !door.m_invertedOpenClosedText)
        _prefabs.Add(name.GetStableHashCode());
    }
    // When thrown during DoorKeeper.Tick, this is caught there and routed to Fail.
    if (_prefabs.Count == 0) throw new InvalidOperationException("No supported native doors are available.");
    _context = new StructureContext();
    // ObjectAuthority is only created when the world is not player-hosted. When it is null, the
    // ownership check further down falls back to view.IsOwner().
    if (!WorldSession.IsPlayerHosted(WorldSession.Identify(ZNet.instance))) {
      try {
        _authority = new ObjectAuthority(module.Fail, log, players.Presence, true,
            "UseDoor", "RPC_Damage", "RPC_Repair", "RPC_Remove");
      } catch { _context.Dispose(); throw; }
    }
    try { _scope.Index(z => _prefabs.Contains(z.GetPrefab())); }
    catch { Dispose(); throw; }
  }
  public void Tick(float now) {
    // The scheduler gate limits passes to one per IntervalSeconds.
    if (!ModuleScheduler.Current.Due(this, "processing", now, _settings.IntervalSeconds.Value, false)) return;
    using (_diagnostics.OptionalEnabled ? _diagnostics.Measure(now, () => _scope.Records.Count) : null) {
      // A failed refresh drops all tracking and retained authority, so no stale timers survive.
      if (!_scope.Refresh(_settings.ScanRangeMeters.Value, false)) {
        ReleaseAll(); _context.Clear(); return;
      }
      _expired.Clear();
      // An entry expires after 10 seconds without being seen or when its ZDO no longer exists.
      foreach (var item in _doors) if (now - item.Value.Seen > 10f ||
          ZDOMan.instance.GetZDO(item.Key) == null) _expired.Add(item.Key);
      foreach (var id in _expired) _doors.Remove(id);
      // Example: with 5 records and a cursor of 7, the scan starts at index 2.
      int closed = 0, occupied = 0, delayed = 0, scan = _scope.Records.Count == 0 ? 0 : _contextCursor % _scope.Records.Count;
      bool readyContext = false, contextFresh = true;
      for (int attempt = 0; attempt < _scope.Records.Count; attempt++) {
        var index = (scan + attempt) % _scope.Records.Count;
        var zdo = _scope.Records[index];
        if (!zdo.IsValid() || !_prefabs.Contains(zdo.GetPrefab()) ||
            zdo.GetLong(ZDOVars.s_creator, 0L) == 0 || !_scope.InRange(zdo.GetPosition(), _settings.ScanRangeMeters.Value)) continue;
        var state = zdo.GetInt(ZDOVars.s_state, 0);
        // A closed door loses its entry, so reopening it restarts the delay.
        if (state == 0) { _doors.Remove(zdo.m_uid); continue; }
        if (state != 1 && state != -1) continue;
        if (!_doors.TryGetValue(zdo.m_uid, out var observed)) {
          // Tracking is capped at 1024 doors. New doors beyond the cap are skipped until entries
          // expire.
          if (_doors.Count >= 1024) continue;
          observed = (now, now, state);
        }
        // A flip between 1 and -1 counts as a new opening and restarts the timer.
        if (state != observed.State) observed.FirstOpen = now;
        observed.Seen = now; observed.State = state; _doors[zdo.m_uid] = observed;
        // Example: with a delay of 5, FirstOpen 100 and now 104, the door is still delayed; at now
        // 105 it proceeds.
        if (now - observed.FirstOpen < _settings.CloseDelaySeconds.Value) { delayed++; continue; }
        if (_clearance.Occupied(_scope, zdo, _settings.ClearanceMeters.Value)) { occupied++; continue; }
        // Only the first door that passes delay and clearance is handled per pass. The cursor
        // moves past it so the next pass starts with the following record.
        if (readyContext) continue;
        readyContext = true; _contextCursor = index + 1;
        // If preparation fails, no other door is tried this pass; contextFresh records that for
        // diagnostics.
        if (!_context.Prepare(_scope, zdo, now)) { contextFresh = false; continue; }
        var view = ZNetScene.instance.FindInstance(zdo);
        var door = view == null ? null : view.GetComponent<Door>();
        // The live instance must match the record, still accept interaction, still read as open,
        // and be ownable through authority or local ownership.
        if (door == null || !view.IsValid() || view.GetZDO() != zdo || !_canInteract(door) ||
            zdo.GetInt(ZDOVars.s_state, 0) == 0 || _authority == null && !view.IsOwner()) continue;
        try {
          // Authority is retained only for the duration of the native call and always released.
          _authority?.Retain(zdo);
          _use(door, ZDOMan.GetSessionID(), false);
          // A close is counted only if the state reads 0 after the call.
          if (zdo.GetInt(ZDOVars.s_state, 0) == 0) { closed++; _closed++; _doors.Remove(zdo.m_uid); }
        } finally { _authority?.Release(zdo.m_uid); }
      }
      if (closed > 0) HeimKit.Core.Diagnostics.DiagnosticLog.Write(_log, nameof(DoorKeeper), closed == 1 ? "Closed one door." : $"Closed {closed} doors.", LogLevel.Info);
      _diagnostics.Result(now, closed, _closed, _doors.Count);
      _diagnostics.Scan(now, _scope.Records.Count, _doors.Count, delayed,
          occupied, contextFresh, _context.WaitReason, _context.WaitObject);
    }
  }
  /// <summary>
  /// Authority is released for every tracked door before tracking is cleared.
  /// </summary>
  private void ReleaseAll() { foreach (var id in _doors.Keys) _authority?.Release(id); _doors.Clear(); }
  /// <summary>
  /// The authority, scope and context are disposed even if releasing throws.
  /// </summary>
  public void Dispose() { try { ReleaseAll(); } finally { _authority?.Dispose(); _scope.Dispose(); _context.Dispose(); } }
}

/// <summary>
/// Emits debug summaries at most once every 60 seconds, and only when the summarised values differ
/// from the last logged ones.
/// </summary>
internal sealed class DoorKeeperDiagnostics : FeatureDiagnostics {
  private readonly ManualLogSource _log; private readonly ProcessingTiming _timing;
  public IDisposable Measure(float now, Func<int> scope) => _timing.Measure(now, scope);
  private readonly ScheduleToken _next = new ScheduleToken(); private long _last; private int _scope = -1;
  private readonly ScheduleToken _nextScan = new ScheduleToken(); private (int Doors,int Delayed,int Occupied,bool Ready,string Reason)? _lastScan;
  private readonly DebugLoggingPolicy _policy;
  public DoorKeeperDiagnostics(ManualLogSource log, DebugLoggingPolicy policy) {
    _log = log; _policy = policy; ConfigureDiagnostics(() => policy.Enabled, log, nameof(DoorKeeper)); _timing = new ProcessingTiming(log, nameof(DoorKeeper), policy);
  }
  public void Scan(float now, int records, int doors, int delayed, int occupied, bool ready,
      string reason = null, ZDOID? blocking = null) {
    var value = (doors, delayed, occupied, ready, reason);
    // When _lastScan is null the comparisons are false, so the first eligible call logs. The
    // blocking object is not part of the change check.
    if (!DiagnosticsEnabled || records == 0 || !_nextScan.Ready(now) ||
        _lastScan?.Doors == value.doors && _lastScan?.Delayed == value.delayed &&
        _lastScan?.Occupied == value.occupied && _lastScan?.Ready == value.ready &&
        _lastScan?.Reason == value.reason) return;
    _nextScan.Postpone(now, 60f); _lastScan = value;
    if (DiagnosticLog.DebugAvailable(_log, nameof(DoorKeeper), false))
      HeimKit.Core.Diagnostics.DiagnosticLog.Write(_log, nameof(DoorKeeper), CoreLogTopics.Scope,
          "Evaluated door eligibility this pass.", (LogFields)new (string, object)[] {
          ("records", records), ("doors", doors),
          ("delay_wait", delayed), ("occupied", occupied),
          ("context_ready", ready), ("context_reason", reason),
          ("blocking_object", blocking) }, LogLevel.Debug, false, null);
  }
  public void Result(float now, int count, long total, int scope) {
    // The method skips logging when nothing is tracked and the total is unchanged, when both
    // values are unchanged, or when it is inside the 60-second window. The starting _scope of -1
    // lets the first nonzero count log.
    if (!DiagnosticsEnabled || scope == 0 && total == _last || scope == _scope && total == _last ||
        !_next.Ready(now)) return;
    _next.Postpone(now, 60f); _last = total; _scope = scope;
    if (DiagnosticLog.DebugAvailable(_log, nameof(DoorKeeper), false))
      HeimKit.Core.Diagnostics.DiagnosticLog.Write(_log, nameof(DoorKeeper), CoreLogTopics.Scope,
          "Processing scope or results changed this pass.", (LogFields)new (string, object)[] {
          ("scope", scope), ("results", count), ("lifetime_results", total) }, LogLevel.Debug, false, null);
  }
}
}
