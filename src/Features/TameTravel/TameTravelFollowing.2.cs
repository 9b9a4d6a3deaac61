/*
 * Replaces native tame following with a server-driven spacing follow: a Follow order opens a
 * session holding an ownership lease, and Tick moves each session through acquire, drain and
 * activate before a Harmony prefix on BaseAI.Follow takes over the movement. Tick and the prefix
 * share the session table, and both check that the context is fresh. Tick also checks that the
 * player, the animal record and its follow string are unchanged. Any failure stops the session and
 * native following resumes. Sessions stopped only for range are parked and re-ordered once the
 * animal is back within catch-up range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Ownership;
using HeimKit.Core.World;
using HeimKit.Features.TameTravel.Models;
using HarmonyLib;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

internal sealed class TameTravelFollowContext : IDisposable
{
    private readonly TerrainContext _terrain = new();
    /// <summary>
    /// Returns true only when the terrain context is ready, every record it considers has a known
    /// prefab and was included, and all of them have scene instances. A missing instance does not
    /// abort the loop, so later records are still included.
    /// </summary>
    public bool Prepare(ZDO animal, ZDO actor, float now)
    {
        var candidates = TameTravelRules.Nearby(animal.GetPosition());
        if (candidates is null || !_terrain.Prepare(animal.GetPosition(), candidates, now, 48f)) return false;
        var ready = true;
        // Only records within 48 m count, but the actor and the animal count at any distance.
        foreach (var zdo in candidates) if ((zdo.GetPosition() - animal.GetPosition()).sqrMagnitude <= 48 * 48 || ReferenceEquals(zdo, actor) || ReferenceEquals(zdo, animal))
        {
            if (PrefabRegistry.Current.Prefab(zdo.GetPrefab()) == null) return false;
            if (!PrefabRegistry.Current.Solid(zdo.GetPrefab()) && !ReferenceEquals(zdo, actor) && !ReferenceEquals(zdo, animal)) continue;
            if (!_terrain.Include(zdo, now)) return false;
            if (ZNetScene.instance.FindInstance(zdo) == null) ready = false;
        }
        // The animal and the actor are included again here because the nearby search may not have
        // returned them.
        return _terrain.Include(animal, now) && _terrain.Include(actor, now) && ready
            && ZNetScene.instance.FindInstance(animal) != null && ZNetScene.instance.FindInstance(actor) != null;
    }
    public void Dispose() => _terrain.Dispose();
}

internal sealed class TameTravelFollowing : IDisposable
{
    /// <summary>
    /// The single active controller, read by the static Follow prefix, which has no other way to
    /// reach this instance.
    /// </summary>
    private static TameTravelFollowing? _current;
    /// <summary>
    /// Beyond 32 m a session is stopped as range exceeded; it is retried only once the animal is
    /// back within 16 m.
    /// </summary>
    private const float RangeLimit = 32;
    private const float CatchUpRange = RangeLimit / 2;

    private readonly TameTravelFollowContext _context;
    private readonly TameTravelRules _rules;
    private readonly TameTravelSettings _settings;
    private readonly ObjectTransferAuthority _authority;
    private readonly TameTravelDiagnostics _diagnostics;
    private readonly ManualLogSource _log;
    private readonly Action<Exception> _fail;
    private readonly Func<BaseAI, float, Vector3, float, bool, bool> _moveTo;
    private readonly Harmony _hooks = new("heimkit.tametravel.following");
    /// <summary>
    /// Keyed by the animal's record id; _snapshot exists because Stop removes entries while Tick
    /// iterates.
    /// </summary>
    private readonly Dictionary<ZDOID, FollowingSession> _sessions = [];
    private readonly List<KeyValuePair<ZDOID, FollowingSession>> _snapshot = [];
    /// <summary>
    /// Animals stopped only for range, kept for Resume; Stop caps this at 64 entries.
    /// </summary>
    private readonly Dictionary<ZDOID, AnimalTransfer> _lapsed = [];
    private readonly List<ZDOID> _lapsedIds = [];
    /// <summary>
    /// Round-robin index choosing which session rebuilds its context on each tick.
    /// </summary>
    private int _cursor;
    private bool _disposed;

    public int Count => _sessions.Count;

    /// <summary>
    /// Removes the session without releasing ownership, and returns the lease to the caller only if
    /// it was acquired and is still held; otherwise it returns null.
    /// </summary>
    internal OwnershipLease? TakeForStop(ZDOID id)
    {
        _lapsed.Remove(id);
        if (!_sessions.TryGetValue(id, out var session)) return null;
        _sessions.Remove(id);
        _diagnostics.FollowingEnded(session.Lease, "stop_handshake");
        return session.Acquired && _authority.Holds(session.Lease) ? session.Lease : null;
    }

    public bool ChangingOwners(ZDOID id)
    {
        return _sessions.TryGetValue(id, out var session) && session.Acquired && session.Lease.Phase != TransferPhase.Completed;
    }

    /// <summary>
    /// Looks the method up by its exact parameter types and throws if it is absent, so construction
    /// fails instead of patching nothing.
    /// </summary>
    internal static MethodInfo NativeMethod(string name, params Type[] parameters)
    {
        return typeof(BaseAI).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null)
            ?? throw new MissingMethodException(nameof(BaseAI), name);
    }

    public TameTravelFollowing(TameTravelRules rules, TameTravelSettings settings, ObjectTransferAuthority authority, TameTravelDiagnostics diagnostics, ManualLogSource log, Action<Exception> fail)
    {
        _rules = rules;
        _settings = settings;
        _authority = authority;
        _diagnostics = diagnostics;
        _log = log;
        _fail = fail;
        _moveTo = NativeAccess.Method<Func<BaseAI, float, Vector3, float, bool, bool>>(typeof(BaseAI), "MoveTo", typeof(float), typeof(Vector3), typeof(float), typeof(bool));
        _context = new TameTravelFollowContext();
        try
        {
            // Only one controller may be active; if anything here throws, the catch restores
            // _current only when it was this instance and undoes the hooks and the context.
            if (_current is not null) throw new InvalidOperationException("TameTravel following is already active.");
            _current = this;
            // The Follow prefix is installed only if spacing is enabled when the controller is
            // constructed.
            if (settings.FollowSpacingEnabled.Value)
                _hooks.Patch(NativeMethod("Follow", typeof(GameObject), typeof(float)), new HarmonyMethod(typeof(TameTravelFollowing), nameof(Follow)));
        }
        catch
        {
            if (ReferenceEquals(_current, this)) _current = null;
            _hooks.UnpatchSelf();
            _context.Dispose();
            throw;
        }
    }

    public void Command(ZNetPeer peer, ZDO animal, TameOrder order)
    {
        // A stay or wait order on a fully transferred, held session is deferred: Tick stops it as
        // stay_unconfirmed after 6 seconds unless a Follow from the same player resets
        // StopRequested to -1.
        if (order != TameOrder.Follow)
        {
            if (_sessions.TryGetValue(animal.m_uid, out var active) && active.Acquired && active.Lease.Phase == TransferPhase.Completed && _authority.Holds(active.Lease))
            {
                active.StopRequested = Time.unscaledTime;
                return;
            }
            Stop(animal.m_uid, "stay_or_wait");
            return;
        }
        if (!_settings.FollowSpacingEnabled.Value) return;

        if (_sessions.TryGetValue(animal.m_uid, out var existing))
        {
            // A repeated Follow from the same peer and character only cancels a pending stay; a
            // different player replaces the session.
            if (ReferenceEquals(existing.Lease.Journey.Peer, peer) && existing.Lease.Journey.Character == peer.m_characterID)
            {
                existing.StopRequested = -1;
                return;
            }
            Stop(animal.m_uid, "new_player_session");
        }
        // The capacity check runs after a possible replacement, so switching players does not
        // count twice.
        if (_sessions.Count >= _settings.MaxControlledFollowers.Value)
        {
            DiagnosticLog.Write(_log, "TameTravel", $"Follow spacing unavailable for {peer.m_playerName}: controlled-follower capacity reached; native following remains.", LogLevel.Warning);
            Feedback(peer, "Follow spacing capacity reached; native following remains. Try /comehere again later.");
            return;
        }
        var now = Time.unscaledTime;
        // Ownership is not acquired here; Tick acquires it once a fresh context exists.
        var lease = new AnimalTransfer
        {
            Id = animal.m_uid, Record = animal, FollowControl = true, Started = now, PhaseTime = now,
            Journey = new PortalJourney { Peer = peer, Character = peer.m_characterID, Name = peer.m_playerName }
        };
        _sessions.Add(animal.m_uid, new FollowingSession { Lease = lease, Requested = now });
        _diagnostics.Following(lease, "requested");
    }

    private bool Valid(FollowingSession session, out ZDO actor)
    {
        return InvalidReason(session.Lease, out actor) is null;
    }

    /// <summary>
    /// Checks run in order and the first failure names the reason; actor is set by the actor check
    /// and is used for the final 3D range test.
    /// </summary>
    private string? InvalidReason(AnimalTransfer lease, out ZDO actor)
    {
        var reason = _rules.ActorRejection(lease.Journey.Peer, out actor);
        if (reason is not null) return reason;
        if (lease.Journey.Character != lease.Journey.Peer.m_characterID) return "character_replaced";
        if (lease.Journey.Name != lease.Journey.Peer.m_playerName) return "player_name_changed";
        // The stored record must still be the live ZDO for its id, or a replaced animal would be
        // driven through a stale record.
        if (!ReferenceEquals(ZDOMan.instance.GetZDO(lease.Id), lease.Record) || lease.Record.m_uid != lease.Id) return "animal_record_replaced";
        reason = _rules.AnimalRejection(lease.Record);
        if (reason is not null) return reason;
        // The animal must still follow the player name captured when the session began.
        if (lease.Record.GetString(ZDOVars.s_follow, "") != lease.Journey.Name) return "follow_state_changed";
        return (lease.Record.GetPosition() - actor.GetPosition()).sqrMagnitude <= RangeLimit * RangeLimit ? null : "follower_range_exceeded";
    }

    /// <summary>
    /// Iterates a copy of the keys because entries are removed during the loop. A range failure
    /// stays parked, as does a valid animal farther than 16 m (for example, 20 m). Any other
    /// failure drops the entry, and a valid animal at 12 m with no session is ordered to follow
    /// again.
    /// </summary>
    private void Resume()
    {
        _lapsedIds.Clear();
        _lapsedIds.AddRange(_lapsed.Keys);
        foreach (var id in _lapsedIds)
        {
            var lease = _lapsed[id];
            var reason = InvalidReason(lease, out var actor);
            if (reason == "follower_range_exceeded") continue;
            var distance = reason is null ? Vector3.Distance(lease.Record.GetPosition(), actor.GetPosition()) : 0;
            if (reason is null && distance > CatchUpRange) continue;
            _lapsed.Remove(id);
            if (reason is null && !_sessions.ContainsKey(id))
            {
                _diagnostics.Following(lease, "caught_up", distance);
                Command(lease.Journey.Peer, lease.Record, TameOrder.Follow);
            }
        }
    }

    public void Tick(float now)
    {
        if (_lapsed.Count > 0) Resume();
        // Stop mutates _sessions, so validation walks a snapshot.
        Snapshot();
        foreach (var pair in _snapshot)
        {
            var session = pair.Value;
            var reason = InvalidReason(session.Lease, out var sessionActor);
            if (reason is null && session.Acquired && !_authority.Holds(session.Lease)) reason = "follower_ownership_changed";
            // A deferred stay that was not confirmed within 6 seconds ends the session.
            if (reason is null && session.StopRequested >= 0 && now - session.StopRequested > 6) reason = "stay_unconfirmed";
            if (reason is not null) Stop(pair.Key, reason);
        }
        List<KeyValuePair<ZDOID, FollowingSession>> following;
        // A second snapshot leaves out the sessions stopped just above.
        Snapshot();
        following = _snapshot;
        if (following.Count == 0) return;
        // Only one session rebuilds its context per tick, so with N sessions each one is revisited
        // at most every N ticks, and NextContext also gates it.
        var selected = following[_cursor % following.Count].Value;
        _cursor = (_cursor + 1) % following.Count;
        if (now >= selected.NextContext && Valid(selected, out var bounded))
        {
            if (_context.Prepare(selected.Lease.Record, bounded, now))
            {
                selected.ContextAt = now; selected.ContextPosition = selected.Lease.Record.GetPosition(); selected.UnreadySince = -1;
                var collider = PrefabRegistry.Component<CapsuleCollider>(_rules.Prefab(selected.Lease.Record));
                TameTravelRules.Scale(selected.Lease.Record, out var scale);
                // The animal's horizontal reach: radius, plus the capsule's extra half length when
                // it does not lie along Y (direction 1), plus the centre's XZ offset, all times
                // the x scale. Example: radius 0.5, height 2, direction 2, centre (0, 1, 0.3) and
                // scale 1 give 1.3.
                var animalExtent = (collider.radius + (collider.direction == 1 ? 0 : Math.Max(0, collider.height * 0.5f - collider.radius)) + new Vector2(collider.center.x, collider.center.z).magnitude) * scale.x;
                var leader = ZNetScene.instance.FindInstance(bounded)?.GetComponent<CapsuleCollider>();
                // Without a leader collider, the context counts as failed and is retried soon.
                if (leader == null) selected.ContextAt = float.NegativeInfinity;
                else (selected.StopDistance, selected.ResumeDistance) = TameTravelFollowRules.Distances(_settings.FollowStopDistanceMeters.Value, _settings.FollowResumeDistanceMeters.Value, animalExtent, leader.radius * Math.Abs(leader.transform.lossyScale.x), selected.Lease.Record.GetPrefab() == LoxPrefab);
            }
            else selected.ContextAt = float.NegativeInfinity;
            // A failed context is retried after 0.25 s; a good one is refreshed every second.
            selected.NextContext = now + (float.IsNegativeInfinity(selected.ContextAt) ? 0.25f : 1);
        }
        foreach (var pair in following)
        {
            var session = pair.Value;
            var value = session.Lease;
            // A lease stuck in Prepared for more than 10 s is stopped before any context checks.
            if (session.Acquired && value.Phase == TransferPhase.Prepared && now - value.PhaseTime > 10) { Stop(pair.Key, "source_drain_timeout", true); continue; }
            // The context is stale when older than 3 s or when the animal has moved more than 16 m
            // from where it was built. A transferred follow is paused, and after 10 s unready the
            // session is stopped. UnreadySince resets only when a context is prepared.
            if (now - session.ContextAt > 3 || Vector3.Distance(value.Record.GetPosition(), session.ContextPosition) > 16)
            {
                if (session.UnreadySince < 0) session.UnreadySince = now;
                if (session.Acquired && value.Phase == TransferPhase.Completed)
                {
                    _authority.PauseFollow(value);
                    _diagnostics.Following(value, "context_paused", 0, session.StopDistance, session.ResumeDistance);
                }
                if (now - session.UnreadySince > 10) Stop(pair.Key, "context_timeout", true);
                continue;
            }
            if (!session.Acquired)
            {
                // Ownership is acquired lazily, on the first tick with a fresh context.
                if (!_authority.Acquire(value, now)) { Stop(pair.Key, "acquisition_unavailable", true); continue; }
                session.Acquired = true; value.PhaseTime = now;
            }
            if (value.Phase == TransferPhase.Prepared)
            {
                // Draining requires the previous peer to stay ready. The code then waits for the
                // barrier echo and 2 s more, and requests the source state on every tick until it
                // has been observed.
                if (now - value.PhaseTime > 10 || value.PreviousPeer is null || !value.PreviousPeer.IsReady()) { Stop(pair.Key, "source_drain_timeout", true); continue; }
                if (!_authority.Echoed(value.Barrier)) continue;
                if (!value.SourceStateObserved)
                {
                    if (value.SourceEchoTime == 0) value.SourceEchoTime = now;
                    if (now - value.SourceEchoTime < 2) continue;
                    _authority.RequestSourceState(value, now);
                    continue;
                }
                value.Phase = TransferPhase.Activated;
            }
            // Every tick re-asserts the follow target, clears the current movement, marks the
            // follow as running and pushes the transform, so the prefix drives the animal from a
            // known state.
            if (value.Phase == TransferPhase.Activated || value.Phase == TransferPhase.Following)
            {
                var animal = ZNetScene.instance.FindInstance(value.Record);
                var target = ZNetScene.instance.FindInstance(value.Journey.Character);
                var ai = animal == null ? null : animal.GetComponent<MonsterAI>();
                if (ai == null || target == null) { Stop(pair.Key, "instance_unavailable", true); continue; }
                ai.SetFollowTarget(target);
                ai.StopMoving();
                _authority.RunFollow(value);
                animal.GetComponent<ZSyncTransform>().SyncNow();
                // The player is told the computed distances only once per session.
                if (!session.Started)
                {
                    session.Started = true;
                    DiagnosticLog.Write(_log, "TameTravel", $"Server follow spacing active for {value.Journey.Name}.", LogLevel.Info);
                    Feedback(value.Journey.Peer, $"Follow spacing active: stop {session.StopDistance:0.0}m, resume {session.ResumeDistance:0.0}m.");
                }
                _diagnostics.Following(value, "simulation_started", 0, session.StopDistance, session.ResumeDistance);
            }
        }
    }

    /// <summary>The server simulation owner, not the original controller, vetoes native local following.</summary>
    private static bool Follow(BaseAI __instance, GameObject go, float dt)
    {
        // Returning true lets native Follow run. Returning false skips it, including after a
        // failure, which is handed to _fail.
        var controller = _current;
        if (controller is null || controller._disposed || controller._sessions.Count == 0) return true;
        try { return controller.Apply(__instance, go, dt); }
        catch (Exception failure) { controller._fail(failure); return false; }
    }

    /// <summary>
    /// Acts only on animals with a session whose follow the authority reports as running. On a
    /// wrong target, an invalid session, a stale context or more than 16 m of drift, it pauses the
    /// follow and suppresses native movement.
    /// </summary>
    private bool Apply(BaseAI ai, GameObject target, float dt)
    {
        var animal = ai.GetComponent<ZNetView>()?.GetZDO();
        if (animal is null || !_sessions.TryGetValue(animal.m_uid, out var session) || !_authority.RunningFollow(animal.m_uid)) return true;
        if (target == null || target.GetComponent<ZNetView>()?.GetZDO()?.m_uid != session.Lease.Journey.Character ||
            !Valid(session, out _) || Time.unscaledTime - session.ContextAt > 3 ||
            (ai.transform.position - session.ContextPosition).sqrMagnitude > 16 * 16)
        {
            ai.StopMoving();
            _authority.PauseFollow(session.Lease);
            return false;
        }
        var begin = _diagnostics.BeginFollowing();
        try
        {
            var delta = target.transform.position - ai.transform.position;
            // Squared horizontal distance; height differences are ignored.
            var distance = delta.x * delta.x + delta.z * delta.z;
            var stopped = TameTravelFollowRules.Stopped(session.Stopped, distance, session.StopDistance, session.ResumeDistance);
            if (stopped != session.Stopped)
            {
                session.Stopped = stopped;
                _diagnostics.Following(session.Lease, stopped ? "stopped" : "resumed", (float)Math.Sqrt(distance), session.StopDistance, session.ResumeDistance);
            }
            // The last MoveTo argument is true beyond max(10, resume + 3); for example, with
            // resume 4 the threshold is 10 m (100 squared), so at 12 m (144) it is true.
            if (stopped) ai.StopMoving();
            else _moveTo(ai, dt, target.transform.position, session.StopDistance, distance > Math.Max(10, session.ResumeDistance + 3) * Math.Max(10, session.ResumeDistance + 3));
            // Returns false on both paths, so native Follow never runs for a controlled animal.
            return false;
        }
        finally { _diagnostics.EndFollowing(begin, _sessions.Count); }
    }

    /// <summary>
    /// Clears any parked entry first, so only a range stop re-parks the animal. Ownership is
    /// released only if it is still held. Logging happens only for sessions that started or for
    /// warnings.
    /// </summary>
    public void Stop(ZDOID id, string reason, bool warning = false)
    {
        _lapsed.Remove(id);
        if (!_sessions.TryGetValue(id, out var session)) return;
        _sessions.Remove(id);
        if (reason == "follower_range_exceeded" && _lapsed.Count < 64) _lapsed[id] = session.Lease;
        _diagnostics.FollowingEnded(session.Lease, reason);
        if (session.Acquired && _authority.Holds(session.Lease)) _authority.Release(id);
        if (session.Started || warning) DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Follow, $"Server follow spacing released for {session.Lease.Journey.Name}.", (LogFields)new (string, object)[] { ("animal", id), ("reason", reason) }, warning ? LogLevel.Warning : LogLevel.Info);
        if (warning) Feedback(session.Lease.Journey.Peer, $"Follow spacing unavailable ({reason}); native following remains. Try /comehere again later.");
    }

    /// <summary>
    /// Refills a reused list, so Tick can iterate while Stop removes sessions.
    /// </summary>
    private void Snapshot()
    {
        _snapshot.Clear();
        foreach (var pair in _sessions) _snapshot.Add(pair);
    }
    private static void Feedback(ZNetPeer peer, string text)
    {
        // Messages are sent only to a ready peer that has a character.
        if (peer.IsReady() && !peer.m_characterID.IsNone()) ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, peer.m_characterID, "Message", 1, "TameTravel: " + text, 0);
    }

    /// <summary>
    /// Idempotent. Clearing _current first makes the prefix defer to native following. Each cleanup
    /// step runs even if an earlier one throws, and all the failures are rethrown together at the
    /// end.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (ReferenceEquals(_current, this)) _current = null;
        var failures = new List<Exception>();
        foreach (var id in _sessions.Keys.ToArray()) try { Stop(id, "controller_stopped"); } catch (Exception failure) { failures.Add(failure); }
        _lapsed.Clear();
        foreach (var cleanup in new Action[] { _hooks.UnpatchSelf, _context.Dispose })
        {
            try { cleanup(); }
            catch (Exception failure) { failures.Add(failure); }
        }
        if (failures.Count > 0) throw new AggregateException("Following cleanup failed.", failures);
    }
    /// <summary>
    /// Selects the Lox minimums of 6 m stop and 8 m resume in TameTravelFollowRules.Distances.
    /// </summary>
    private static readonly int LoxPrefab = "Lox".GetStableHashCode();
}
