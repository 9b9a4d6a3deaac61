/*
 * Runs server-side follow spacing for tamed animals. A follow order opens a session; Tick then
 * validates each session, refreshes one session's spacing context per call in turn, takes
 * ownership through the transfer authority and starts following the player's character. Once a
 * follow is running, a Harmony prefix on the native Follow routine replaces its movement with
 * stop/resume hysteresis around the computed distances. Any failed check ends the session through
 * Stop, which releases ownership, logs, and may keep an out-of-range lease so Resume can restart
 * it once the player is close again. A static slot lets the patch find the single live instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Prefabs;
using HeimKit.Features.TameTravel.Models;
using UnityEngine;
namespace HeimKit.Features.TameTravel;
internal sealed class TameTravelFollowing : IDisposable {
    static TameTravelFollowing _current;
    readonly TameTravelFollowContext _context;
    readonly TameTravelRules _rules;
    readonly TameTravelSettings _settings;
    readonly ObjectTransferAuthority _authority;
    readonly TameTravelDiagnostics _diagnostics;
    readonly ManualLogSource _log;
    readonly Action<Exception> _fail;
    readonly Harmony _hooks = new("heimkit.tametravel.following");
    readonly Dictionary<ZDOID, FollowingSession> _sessions = [];
    /// <summary>
    /// A copy of the sessions taken before each loop, so Stop can remove entries during iteration.
    /// </summary>
    readonly List<KeyValuePair<ZDOID, FollowingSession>> _snapshot = [];
    /// <summary>
    /// Leases that ended for range, kept for Resume; Stop caps this at 64 entries.
    /// </summary>
    readonly Dictionary<ZDOID, AnimalTransfer> _lapsed = [];
    readonly List<ZDOID> _lapsedIds = [];
    /// <summary>
    /// RangeLimit ends a session beyond 32 m; a lapsed lease resumes only within 16 m.
    /// </summary>
    const float RangeLimit = 32f, CatchUpRange = 16f;
    /// <summary>
    /// Invoked from Apply with the delta time, goal position, stop distance and a flag that is set
    /// when the target is far.
    /// </summary>
    readonly Func<BaseAI, float, Vector3, float, bool, bool> _moveTo;
    /// <summary>
    /// Round-robin position that picks which session Tick refreshes next.
    /// </summary>
    int _cursor;
    bool _disposed;
    public int Count => _sessions.Count;
    /// <summary>
    /// Removes the session without releasing ownership and hands its lease to the caller, but only
    /// if the lease was acquired and is still held; otherwise returns null.
    /// </summary>
    internal OwnershipLease TakeForStop(ZDOID id) {
        _lapsed.Remove(id);
        if (!_sessions.TryGetValue(id, out var s)) return null;
        _sessions.Remove(id);
        _diagnostics.FollowingEnded(s.Lease, "stop_handshake");
        return s.Acquired && _authority.Holds(s.Lease) ? s.Lease : null;
    }
    /// <summary>
    /// True while an acquired session is in any phase other than FollowRunning.
    /// </summary>
    public bool ChangingOwners(ZDOID id) => _sessions.TryGetValue(id, out var s) && s.Acquired && s.Lease.Phase != OwnershipLease.FollowRunning;
    /// <summary>
    /// Looks up an instance method of any visibility with exactly these parameter types, throwing
    /// if it is absent.
    /// </summary>
    internal static MethodInfo NativeMethod(string name, params Type[] parameters) =>
        typeof(BaseAI).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null) ?? throw new MissingMethodException(nameof(BaseAI), name);
    public TameTravelFollowing(TameTravelRules rules, TameTravelSettings settings, ObjectTransferAuthority authority, TameTravelDiagnostics diagnostics, ManualLogSource log, Action<Exception> fail) {
        _rules = rules;
        _settings = settings;
        _authority = authority;
        _diagnostics = diagnostics;
        _log = log;
        _fail = fail;
        _moveTo = NativeAccess.Method<Func<BaseAI, float, Vector3, float, bool, bool>>(typeof(BaseAI), "MoveTo", typeof(float), typeof(Vector3), typeof(float), typeof(bool));
        _context = new TameTravelFollowContext();
        try {
            if (_current is not null) throw new InvalidOperationException("TameTravel following is already active.");
            _current = this;
            // Read once at construction: turning the setting on later adds no patch, while Command
            // still checks it on every order.
            if (settings.FollowSpacingEnabled.Value)
                _hooks.Patch(NativeMethod("Follow", typeof(GameObject), typeof(float)), prefix: new HarmonyMethod(typeof(TameTravelFollowing), nameof(Follow)));
        } catch {
            if (ReferenceEquals(_current, this)) _current = null;
            _hooks.UnpatchSelf();
            _context.Dispose();
            throw;
        }
    }
    public void Command(TameTravelActor peer, ZDO animal, TameOrder order) {
        if (order != TameOrder.Follow) {
            // A running, held follow is not cut off at once: the stop time is recorded, and Tick
            // ends the session if TakeForStop has not claimed it within 6 seconds.
            if (_sessions.TryGetValue(animal.m_uid, out var current) && current.Acquired && current.Lease.Phase == OwnershipLease.FollowRunning && _authority.Holds(current.Lease))
                current.StopRequested = Time.unscaledTime;
            else Stop(animal.m_uid, "stay_or_wait");
            return;
        }
        if (HoldNewWork || !_settings.FollowSpacingEnabled.Value) return;
        if (_sessions.TryGetValue(animal.m_uid, out var existing)) {
            // The same traveller and character reissuing follow cancels any pending stop and keeps
            // the session.
            if (existing.Lease.Journey.Traveller.Matches(peer) && existing.Lease.Journey.Character == peer.Character) {
                existing.StopRequested = -1f;
                return;
            }
            Stop(animal.m_uid, "new_player_session");
        }
        if (_sessions.Count >= _settings.MaxControlledFollowers.Value) {
            DiagnosticLog.Write(_log, nameof(TameTravel), $"Follow spacing unavailable for {peer.Name}: controlled-follower capacity reached; native following remains.", LogLevel.Warning);
            Feedback(peer, "Follow spacing capacity reached; native following remains. Try /comehere again later.");
            return;
        }
        var now = Time.unscaledTime;
        // No ownership is taken here; Tick acquires it later, once a spacing context is ready.
        var lease = new AnimalTransfer {
            Id = animal.m_uid, Record = animal, FollowControl = true, Started = now, PhaseTime = now,
            Journey = new PortalJourney { Traveller = peer, Character = peer.Character, Name = peer.Name }
        };
        _sessions.Add(animal.m_uid, new FollowingSession { Lease = lease, Requested = now });
        _diagnostics.Following(lease, "requested");
    }
    bool Valid(FollowingSession s, out ZDO actor) => InvalidReason(s.Lease, out actor) is null;
    /// <summary>
    /// Checks run in order and the first failure names the reason; Resume and Stop match on these
    /// strings.
    /// </summary>
    string InvalidReason(AnimalTransfer t, out ZDO actor) {
        var rejection = _rules.ActorRejection(t.Journey.Traveller, out actor);
        if (rejection is not null) return rejection;
        if (t.Journey.Character != t.Journey.Traveller.Character) return "character_replaced";
        if (t.Journey.Name != t.Journey.Traveller.Name) return "player_name_changed";
        if (!ReferenceEquals(ZDOMan.instance.GetZDO(t.Id), t.Record) || t.Record.m_uid != t.Id) return "animal_record_replaced";
        rejection = _rules.AnimalRejection(t.Record);
        if (rejection is not null) return rejection;
        if (t.Record.GetString(ZDOVars.s_follow) != t.Journey.Name) return "follow_state_changed";
        // The squared comparison means more than 32 m (above 1024 m²) ends the session with the
        // one reason Stop keeps for Resume.
        return (t.Record.GetPosition() - t.Journey.Traveller.Position(actor)).sqrMagnitude > RangeLimit * RangeLimit ? "follower_range_exceeded" : null;
    }
    void Resume() {
        // Keys are copied first because the loop removes entries from _lapsed.
        _lapsedIds.Clear();
        _lapsedIds.AddRange(_lapsed.Keys);
        foreach (var id in _lapsedIds) {
            var t = _lapsed[id];
            var reason = InvalidReason(t, out var actor);
            // Out-of-range leases get infinity and keep waiting, valid ones use the real distance,
            // and any other failure gets 0 so the lease is dropped without resuming. For example,
            // a valid animal 20 m away stays lapsed, while one at 12 m resumes.
            var distance = reason == "follower_range_exceeded" ? float.PositiveInfinity : reason is null ? Vector3.Distance(t.Record.GetPosition(), t.Journey.Traveller.Position(actor)) : 0f;
            if (distance > CatchUpRange) continue;
            _lapsed.Remove(id);
            if (reason is null && !_sessions.ContainsKey(id)) {
                _diagnostics.Following(t, "caught_up", distance);
                Command(t.Journey.Traveller, t.Record, TameOrder.Follow);
            }
        }
    }
    /// <summary>
    /// While set, Tick ends every session and Command refuses new follow orders.
    /// </summary>
    internal bool HoldNewWork { get; set; }
    public void Tick(float now) {
        if (HoldNewWork) {
            Snapshot();
            foreach (var item in _snapshot) Stop(item.Key, "administrative_change");
            return;
        }
        if (_lapsed.Count > 0) Resume();
        Snapshot();
        foreach (var item in _snapshot) {
            var state = item.Value;
            var reason = InvalidReason(state.Lease, out var actor);
            // Losing ownership after acquiring it ends the session even when every other check
            // passes.
            if (reason is null && state.Acquired && !_authority.Holds(state.Lease)) reason = "follower_ownership_changed";
            if (reason is null && state.StopRequested >= 0f && now - state.StopRequested > 6f) reason = "stay_unconfirmed";
            if (reason is not null) Stop(item.Key, reason);
        }
        // Retaken after the stops so the round-robin and phase loop see only surviving sessions.
        Snapshot();
        if (_snapshot.Count == 0) return;
        // Each Tick refreshes at most one session's context; with three sessions, each comes up
        // every third tick, subject to NextContext.
        var target = _snapshot[_cursor % _snapshot.Count].Value;
        _cursor = (_cursor + 1) % _snapshot.Count;
        if (now >= target.NextContext && Valid(target, out var player)) {
            if (_context.Prepare(target.Lease.Record, player, now)) {
                target.ContextAt = now;
                target.ContextPosition = target.Lease.Record.GetPosition();
                target.UnreadySince = -1f;
                var collider = PrefabRegistry.Component<CapsuleCollider>(_rules.Prefab(target.Lease.Record));
                TameTravelRules.Scale(target.Lease.Record, out var scale);
                // This is the horizontal reach of the animal's capsule: the radius, plus the
                // half-length beyond the radius when the capsule axis is not Y (direction 1), plus
                // the centre's horizontal offset, all scaled by X. For example, radius 0.5 with
                // height 2 along Z, centred, gives 0.5 + 0.5 = 1.0 m at scale 1.
                var animalRadius = (collider.radius + (collider.direction == 1 ? 0f : Math.Max(0f, collider.height * .5f - collider.radius)) + new Vector2(collider.center.x, collider.center.z).magnitude) * scale.x;
                var playerCollider = ZNetScene.instance.FindInstance(player)?.GetComponent<CapsuleCollider>();
                // Without a player collider the context counts as failed, so the next attempt
                // comes sooner.
                if (playerCollider == null) target.ContextAt = float.NegativeInfinity;
                else (target.StopDistance, target.ResumeDistance) = TameTravelFollowRules.Distances(_settings.FollowStopDistanceMeters.Value, _settings.FollowResumeDistanceMeters.Value, animalRadius, playerCollider.radius * Math.Abs(playerCollider.transform.lossyScale.x), target.Lease.Record.GetPrefab() == LoxPrefab);
            } else target.ContextAt = float.NegativeInfinity;
            // A failed context retries after 0.25 s; a successful one refreshes after 1 s.
            target.NextContext = now + (float.IsNegativeInfinity(target.ContextAt) ? .25f : 1f);
        }
        foreach (var item in _snapshot) {
            var state = item.Value;
            var lease = state.Lease;
            // A draining lease gets at most 10 s after its phase began.
            if (state.Acquired && lease.Phase == OwnershipLease.Draining && now - lease.PhaseTime > 10f) Stop(item.Key, "source_drain_timeout", true);
            else if (!(now - state.ContextAt <= 3f && (lease.Record.GetPosition() - state.ContextPosition).sqrMagnitude <= 16f * 16f)) {
                if (state.UnreadySince < 0f) state.UnreadySince = now;
                if (state.Acquired && lease.Phase == OwnershipLease.FollowRunning) {
                    _authority.PauseFollow(lease);
                    _diagnostics.Following(lease, "context_paused", 0f, state.StopDistance, state.ResumeDistance);
                }
                // A context that stays unusable for over 10 s after first being noticed ends the
                // session with a warning.
                if (now - state.UnreadySince > 10f) Stop(item.Key, "context_timeout", true);
            } else {
                if (!state.Acquired) {
                    // Ownership is taken only once a fresh context exists; if the authority
                    // refuses, the session ends.
                    if (!_authority.Acquire(lease, now)) { Stop(item.Key, "acquisition_unavailable", true); continue; }
                    state.Acquired = true;
                    lease.PhaseTime = now;
                }
                if (lease.Phase == OwnershipLease.Draining) {
                    // Draining ends on timeout, or when the previous peer is gone or not ready.
                    if (now - lease.PhaseTime > 10f || lease.PreviousPeer is null || !lease.PreviousPeer.IsReady()) { Stop(item.Key, "source_drain_timeout", true); continue; }
                    // First waits for the barrier echo, then for the source state; from 2 s after
                    // the echo, RequestSourceState is repeated on every tick until that state is
                    // observed.
                    if (!_authority.Echoed(lease.Barrier)) continue;
                    if (!lease.SourceStateObserved) {
                        if (lease.SourceEchoTime == 0f) lease.SourceEchoTime = now;
                        if (now - lease.SourceEchoTime >= 2f) _authority.RequestSourceState(lease, now);
                        continue;
                    }
                    // Phase 1 is then handled by the block below, together with FollowPaused.
                    lease.Phase = 1;
                }
                if (lease.Phase is 1 or OwnershipLease.FollowPaused) {
                    var znv = ZNetScene.instance.FindInstance(lease.Record);
                    var character = ZNetScene.instance.FindInstance(lease.Journey.Character);
                    var ai = znv == null ? null : znv.GetComponent<MonsterAI>();
                    if (ai == null || character == null) { Stop(item.Key, "instance_unavailable", true); continue; }
                    // Points the native AI at the character and halts current motion before the
                    // authority marks the follow running, then syncs the transform at once.
                    ai.SetFollowTarget(character);
                    ai.StopMoving();
                    _authority.RunFollow(lease);
                    znv.GetComponent<ZSyncTransform>().SyncNow();
                    // Player feedback and the info log happen only on the first start; later
                    // restarts after a pause only record diagnostics.
                    if (!state.Started) {
                        state.Started = true;
                        DiagnosticLog.Write(_log, nameof(TameTravel), $"Server follow spacing active for {lease.Journey.Name}.", LogLevel.Info);
                        Feedback(lease.Journey.Traveller, $"Follow spacing active: stop {state.StopDistance:0.0}m, resume {state.ResumeDistance:0.0}m.");
                    }
                    _diagnostics.Following(lease, "simulation_started", 0f, state.StopDistance, state.ResumeDistance);
                }
            }
            
        }
    }
    static bool Follow(BaseAI __instance, GameObject go, float dt) {
        // This patch is process-singleton; ignore it after disposal in case a
        // replacement plugin instance loads before all Harmony cleanup is run.
        var following = _current;
        // Returning true lets native Follow run, so with no live instance, after disposal, or with
        // no sessions the game behaves natively.
        if (following?._disposed != false || following._sessions.Count == 0) return true;
        // An exception is passed to the failure callback, and native Follow is skipped for that
        // call.
        try { return following.Apply(__instance, go, dt); }
        catch (Exception error) { following._fail(error); return false; }
    }
    bool Apply(BaseAI ai, GameObject target, float dt) {
        var zdo = ai.GetComponent<ZNetView>()?.GetZDO();
        // Animals with no session, or whose follow the authority is not running, keep native
        // following.
        if (zdo is null || !_sessions.TryGetValue(zdo.m_uid, out var session) || !_authority.RunningFollow(zdo.m_uid)) return true;
        // A wrong target, an invalid session, a context older than 3 s, or a position more than 16
        // m from the context position pauses the follow instead.
        if (target == null || target.GetComponent<ZNetView>()?.GetZDO()?.m_uid != session.Lease.Journey.Character || !Valid(session, out var player) || Time.unscaledTime - session.ContextAt > 3f || (ai.transform.position - session.ContextPosition).sqrMagnitude > 16f * 16f) {
            ai.StopMoving(); // Unavailable context must not silently restart native following.
            _authority.PauseFollow(session.Lease);
            return false;
        }
        var started = _diagnostics.BeginFollowing();
        try {
            var offset = target.transform.position - ai.transform.position;
            // Only horizontal distance counts, so a height difference does not affect spacing.
            var distanceSquared = offset.x * offset.x + offset.z * offset.z;
            // This is hysteresis: a moving animal stops once within StopDistance, and a stopped
            // one waits until it is beyond ResumeDistance. With 3 and 5 m, an animal at 4 m keeps
            // whichever state it was in.
            var stopped = TameTravelFollowRules.Stopped(session.Stopped, distanceSquared, session.StopDistance, session.ResumeDistance);
            if (stopped != session.Stopped) {
                session.Stopped = stopped;
                _diagnostics.Following(session.Lease, stopped ? "stopped" : "resumed", Mathf.Sqrt(distanceSquared), session.StopDistance, session.ResumeDistance);
            }
            // Otherwise it moves with StopDistance as the arrival distance, running once farther
            // than max(10, ResumeDistance + 3) m; a ResumeDistance of 8 gives 11 m.
            if (stopped) ai.StopMoving();
            else _moveTo(ai, dt, target.transform.position, session.StopDistance, distanceSquared > Math.Max(10, session.ResumeDistance + 3) * Math.Max(10, session.ResumeDistance + 3));
            // Native Follow is always skipped once spacing handles the animal.
            return false;
        } finally { _diagnostics.EndFollowing(started, _sessions.Count); }
    }
    public void Stop(ZDOID id, string reason, bool warning = false) {
        // Any earlier lapsed entry is discarded even when no session exists.
        _lapsed.Remove(id);
        if (!_sessions.TryGetValue(id, out var state)) return;
        _sessions.Remove(id);
        // Only range exits are remembered for Resume, up to 64 at once.
        if (reason == "follower_range_exceeded" && _lapsed.Count < 64) _lapsed[id] = state.Lease;
        _diagnostics.FollowingEnded(state.Lease, reason);
        // Ownership is released only if it was acquired and is still held.
        if (state.Acquired && _authority.Holds(state.Lease)) _authority.Release(id, state.Lease.Journey.Traveller.IsLocal && reason == "portal_reserved", false, state.Lease.Journey.Traveller.IsLocal);
        // Releases of sessions that never started are logged only when they carry a warning.
        if (state.Started || warning) DiagnosticLog.Write(_log, nameof(TameTravel), TameTravelLogTopics.Follow,
            $"Server follow spacing released for {state.Lease.Journey.Name}.",
            (LogFields)new (string, object)[] { ("animal", id), ("reason", reason) }, warning ? LogLevel.Warning : LogLevel.Info);
        if (warning) Feedback(state.Lease.Journey.Traveller, $"Follow spacing unavailable ({reason}); native following remains. Try /comehere again later.");
    }
    void Snapshot() { _snapshot.Clear(); foreach (var item in _sessions) _snapshot.Add(item); }
    static void Feedback(TameTravelActor actor, string text) => TameTravelCommands.Feedback(actor, text);
    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        // Clearing the slot first makes the Follow prefix fall back to native behaviour while
        // sessions are being stopped.
        if (ReferenceEquals(_current, this)) _current = null;
        var errors = new List<Exception>();
        foreach (var id in _sessions.Keys.ToArray()) {
            // Each failure is collected so the remaining sessions and cleanups still run; all are
            // thrown together at the end.
            try { Stop(id, "controller_stopped"); } catch (Exception error) { errors.Add(error); }
        }
        _lapsed.Clear();
        foreach (var cleanup in new Action[] {
            () => _hooks.UnpatchSelf(),
            _context.Dispose
        }) {
            try { cleanup(); } catch (Exception error) { errors.Add(error); }
        }
        if (errors.Count > 0) throw new AggregateException("Following cleanup failed.", errors);
    }
    /// <summary>
    /// Selects the wider lox minimums in the spacing distance rules.
    /// </summary>
    static readonly int LoxPrefab = StringExtensionMethods.GetStableHashCode("Lox");
}
