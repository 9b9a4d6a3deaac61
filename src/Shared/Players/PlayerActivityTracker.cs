/*
 * Turns periodic player observations into per-peer idle views, with one Session per peer uid. A
 * session is created on first sight with an increasing session number and dropped when its peer is
 * missing from an update. Update measures movement and rotation against an anchor observation, and
 * equipment, emote and bed changes against the previous one. It restarts the grace period whenever
 * continuity is broken. Signal lets the service record routed activity between samples. Views are
 * long-lived objects updated in place, and StateRevision increments on meaningful transitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeimKit.Shared.Players.Models;

namespace HeimKit.Shared.Players;

public sealed class PlayerActivityTracker
{
    /// <summary>
    /// Anchor is the baseline for movement and rotation, so slow drift accumulates until it crosses
    /// a threshold. Previous is the last sample. WasReliable records whether that sample was valid
    /// and alive.
    /// </summary>
    private sealed class Session
    {
        public float Joined, LastActivity, LastSample;
        public PlayerActivityObservation Anchor,Previous;
        public bool WasReliable;
        public string Character = "";
        public PlayerActivityView View = new();
    }
    private readonly PlayerActivityOptions _options;
    private readonly Dictionary<long, Session> _sessions = new();
    private long _sessionSequence;

    public PlayerActivityTracker(PlayerActivityOptions options) => _options = options;

    public IReadOnlyList<PlayerActivityView> Update(float now, IEnumerable<PlayerActivityObservation> observations)
    {
        var connected = new HashSet<long>();
        foreach (var observation in observations)
        {
            // A repeated peer within one update is ignored, so the first observation wins.
            if (!connected.Add(observation.Peer)) continue;
            if (!_sessions.TryGetValue(observation.Peer, out Session state))
            {
                state = new Session();
                state.View.Session = ++_sessionSequence;
                _sessions.Add(observation.Peer, state);
            }
            // Rebasing restarts grace and idle time. With Interval 5, a gap over 16 s (5 × 3 + 1)
            // counts as an observation gap.
            bool rebase=state.Character != observation.Character ||
                state.Previous == null || !state.WasReliable ||
                now < state.LastSample ||
                now - state.LastSample > _options.Interval * 3f + 1f;
            if(rebase)
            {
                state.View.Recovery = state.Previous == null ? "join" :
                    state.Character != observation.Character ? "character_changed" :
                    !state.WasReliable ? "unreliable_actor_recovery" :
                    now < state.LastSample ? "clock_rollback" : "observation_gap";
                state.View.LastSignal = "none_observed";
                state.Joined = state.LastActivity = now;
                state.Anchor = observation;
            }
            string reason=rebase ? "join_or_observation_grace" : "no_observed_activity";
            bool validActor = observation.Known &&
                Finite(now) && Finite(observation.X) && Finite(observation.Y) &&
                Finite(observation.Z) && Finite(observation.Heading) && Finite(observation.Health);
            // Invalid or dead actors count as active on every sample, so they can never become
            // idle.
            if(!validActor || !observation.Alive)
            {
                state.LastActivity=now; reason=!validActor ? "unknown_actor_data" : "dead_or_loading";
            }
            else if(observation.InBed || observation.Busy) { state.LastActivity=now;
                reason=observation.InBed ? "in_bed" : "station_or_container_use";
                state.View.LastSignal=reason; }
            else if(!rebase && state.Anchor!=null && state.Previous!=null)
            {
                double dx=observation.X-state.Anchor.X;
                double dy=observation.Y-state.Anchor.Y;
                double dz=observation.Z-state.Anchor.Z;
                // Folds the heading difference into 0 to 180 degrees. For example, 350 against 10
                // gives 340, which becomes 20.
                double turn=Math.Abs(observation.Heading-state.Anchor.Heading)%360f;
                if(turn>180) turn=360-turn;
                if(dx*dx+dy*dy+dz*dz>=_options.Movement*_options.Movement ||
                    turn>=_options.Look ||
                    observation.Equipment!=state.Previous.Equipment ||
                    observation.Emote!=state.Previous.Emote ||
                    state.Previous.InBed)
                {
                    state.LastActivity=now; state.Anchor=observation;
                    reason="movement_rotation_equipment_or_emote";
                    state.View.LastSignal=observation.Equipment!=state.Previous.Equipment
                        ? "equipment_changed"
                        : observation.Emote!=state.Previous.Emote ? "emote_changed"
                        : state.Previous.InBed ? "left_bed"
                        : turn>=_options.Look ? "body_rotation" : "movement";
                }
            }
            // The anchor follows the player while busy, in bed or unreliable, so movement during
            // those states is not counted later.
            if(observation.Busy || observation.InBed || !validActor || !observation.Alive)
                state.Anchor=observation;
            state.Character=observation.Character; state.LastSample=now;
            state.Previous=observation;
            state.WasReliable=validActor && observation.Alive;
            PlayerActivityView view=state.View;
            bool oldKnown=view.Known, oldAlive=view.Alive, oldInBed=view.InBed;
            bool oldIdle=view.Idle;
            view.Peer = observation.Peer; view.Name = observation.Name;
            view.Known = validActor; view.Alive = observation.Alive;
            view.InBed = validActor && observation.Alive && observation.InBed;
            view.X = observation.X; view.Y = observation.Y; view.Z = observation.Z;
            view.IdleSeconds = Math.Max(0f, now - state.LastActivity);
            // Idle requires a valid, alive actor that is not in bed or busy, with Grace seconds
            // passed since Joined and at least Timeout seconds since the last activity.
            view.Idle = validActor && observation.Alive && !observation.InBed &&
                !observation.Busy && now - state.Joined >= _options.Grace &&
                view.IdleSeconds >= _options.Timeout;
            view.Reason = view.Idle ? "inferred_idle" : reason;
            view.ObservedAt=now;
            view.LastActivityAt=state.LastActivity;
            view.GraceRemaining=Math.Max(0f,_options.Grace-(now-state.Joined));
            // Revisions change on a rebase or when any of Known, Alive, InBed or Idle flips, not
            // on plain position or timer updates.
            bool stateChanged=rebase || oldKnown!=view.Known || oldAlive!=view.Alive ||
                oldInBed!=view.InBed || oldIdle!=view.Idle;
            if(stateChanged) view.StateRevision++;
        }
        foreach (long peer in _sessions.Keys.Where(id => !connected.Contains(id)).ToArray())
            _sessions.Remove(peer);
        // The returned array is new, but it holds the same view objects that later updates and
        // Signal mutate.
        return _sessions.Values.Select(state => state.View).ToArray();
    }
    /// <summary>
    /// Ignores peers without a session and non-finite times. Setting the anchor to the last sample
    /// makes later movement measure from there. The revision increments only when an idle view
    /// becomes active.
    /// </summary>
    public void Signal(long peer, float now, string signal="routed_activity") {
        if (!_sessions.TryGetValue(peer,out Session value) || !Finite(now)) return;
        value.LastActivity=now; value.Anchor=value.Previous;
        if(value.View.Idle) value.View.StateRevision++;
        value.View.ObservedAt=now;
        value.View.LastSignal=signal;
        value.View.LastActivityAt=now;
        value.View.Idle=false; value.View.IdleSeconds=0f;
        value.View.Reason="observed_routed_activity";
    }
    public void Clear() => _sessions.Clear();
    public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
