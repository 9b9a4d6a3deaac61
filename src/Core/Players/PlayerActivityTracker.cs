/*
 * Infers whether each connected player is idle from samples taken over time. Each Update takes the
 * current time and one batch of observations, and keeps a Session per peer id holding an anchor
 * sample, the previous sample and a view object that is changed in place on every call. Enough
 * movement or turning away from the anchor, or a change in equipment or emote, counts as activity.
 * Being in bed, busy, dead or unreadable also counts as activity. A view turns idle only once the
 * grace period since the last join and the idle timeout since the last activity have both passed.
 * Signal lets other code report activity between batches.
 */
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players;
using HeimKit.Core.Players.Models;
using HeimKit.Core.World;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeimKit.Core.Players;

public sealed class PlayerActivityTracker
{
    /// <summary>
    /// Joined marks when the current grace period began. LastSample is the time of the last batch
    /// that included this peer.
    /// </summary>
    private sealed class Session
    {
        public float Joined,LastActivity,LastSample;
        public PlayerActivityObservation Anchor,Previous;
        public PlayerActivityView View=new PlayerActivityView();
        public bool WasReliable;
        public string Character="";
    }
    private readonly PlayerActivityOptions _options;
    /// <summary>
    /// Grows for the tracker's whole lifetime, so a peer who leaves and comes back gets a new
    /// session number.
    /// </summary>
    private long _sessionSequence;
    private readonly Dictionary<long,Session> _sessions=new Dictionary<long,Session>();
    /// <summary>
    /// Reused on every call. It also removes duplicates: only the first observation of a peer in a
    /// batch is used.
    /// </summary>
    private readonly HashSet<long> _connected=new HashSet<long>();
    private readonly List<long> _departed=new List<long>();
    /// <summary>
    /// The same array is returned until a session is added or removed. Its views still change in
    /// place on every Update.
    /// </summary>
    private PlayerActivityView[] _views=Array.Empty<PlayerActivityView>();

    public PlayerActivityTracker(PlayerActivityOptions options)=>_options=options;

    public IReadOnlyList<PlayerActivityView> Update(float now,IReadOnlyList<PlayerActivityObservation> observations)
    {
        var present=_connected;
        present.Clear();
        var changed=false;
        for(int i=0;i<observations.Count;i++)
        {
            var observation=observations[i];
            if(!present.Add(observation.Peer))continue;
            if(!_sessions.TryGetValue(observation.Peer,out var session))
            {
                session=new Session{View={Session=++_sessionSequence}};
                changed=true;
                _sessions.Add(observation.Peer,session);
            }
            // Any of these makes the sample start fresh as a join and restart the grace period.
            // For example, with Interval 10 a gap longer than 31 seconds does this.
            var joined=session.Character!=observation.Character||session.Previous==null||
                !session.WasReliable||now<session.LastSample||now-session.LastSample>_options.Interval*3f+1f;
            if(joined)
            {
                // Records the first cause that applies, in this order. A new session has no
                // previous sample, so it reads "join" even though its empty Character also
                // differs.
                session.View.Recovery=session.Previous==null?"join":session.Character!=observation.Character
                    ?"character_changed":!session.WasReliable?"unreliable_actor_recovery":now<session.LastSample?"clock_rollback":"observation_gap";
                session.View.LastSignal="none_observed";
                session.Joined=session.LastActivity=now;
                session.Anchor=Copy(observation,session.Anchor);
            }
            var kind=joined?"join_or_observation_grace":"no_observed_activity";
            // Any NaN or infinite value makes the sample unknown, just as a false Known flag does.
            var known=observation.Known&&Finite(now)&&Finite(observation.X)&&Finite(observation.Y)&&
                Finite(observation.Z)&&Finite(observation.Heading)&&Finite(observation.Health);
            // A player who is dead, loading or unreadable is never counted as idle, and LastSignal
            // is left unchanged.
            if(!known||!observation.Alive){session.LastActivity=now;kind=!known?"unknown_actor_data":"dead_or_loading";}
            else if(observation.InBed||observation.Busy)
            {
                session.LastActivity=now;
                kind=observation.InBed?"in_bed":"station_or_container_use";
                session.View.LastSignal=kind;
            }
            else if(!joined&&session.Anchor!=null&&session.Previous!=null)
            {
                double dx=observation.X-session.Anchor.X,dy=observation.Y-session.Anchor.Y,dz=observation.Z-session.Anchor.Z;
                // Folds the heading difference into the range 0 to 180. For example, an anchor of
                // 350 and a heading of 10 give 340, which becomes 20.
                double turn=Math.Abs(observation.Heading-session.Anchor.Heading)%360f;if(turn>180)turn=360-turn;
                // Distance is compared squared, so no square root is needed. Equipment and emote
                // are compared with the previous sample, not with the anchor.
                if(dx*dx+dy*dy+dz*dz>=_options.Movement*_options.Movement||turn>=_options.Look||observation.Equipment!=session.Previous.Equipment||
                    observation.Emote!=session.Previous.Emote||session.Previous.InBed)
                {
                    session.LastActivity=now;session.Anchor=Copy(observation,session.Anchor);
                    kind="movement_rotation_equipment_or_emote";
                    // When several changes happen at once, the first in this order is reported.
                    session.View.LastSignal=observation.Equipment!=session.Previous.Equipment?"equipment_changed":
                        observation.Emote!=session.Previous.Emote?"emote_changed":session.Previous.InBed?"left_bed":
                        turn>=_options.Look?"body_rotation":"movement";
                }
            }
            // While the player is busy, in bed, unknown or dead, the anchor follows every sample.
            // Movement is then measured from the last such sample.
            if(observation.Busy||observation.InBed||!known||!observation.Alive)session.Anchor=Copy(observation,session.Anchor);
            session.Character=observation.Character;session.LastSample=now;
            session.Previous=Copy(observation,session.Previous);
            // Read by the next sample's join test, so a sample after a dead or unknown one
            // restarts the grace period.
            session.WasReliable=known&&observation.Alive;
            var view=session.View;
            // The four flags from before this sample. Comparing against them decides whether
            // StateRevision advances.
            var previousView=(view.Known,view.Alive,view.InBed,view.Idle);
            view.Peer=observation.Peer;view.Name=observation.Name;
            view.Known=known;view.Alive=observation.Alive;
            view.InBed=known&&observation.Alive&&observation.InBed;
            view.X=observation.X;view.Y=observation.Y;view.Z=observation.Z;
            view.IdleSeconds=Math.Max(0,now-session.LastActivity);
            // Example with Grace 60 and Timeout 300: a player who joined at 0, was last active at
            // 10 and is sampled at 320 is idle, because 310 is at least 300.
            view.Idle=known&&observation.Alive&&!observation.InBed&&!observation.Busy&&
                now-session.Joined>=_options.Grace&&view.IdleSeconds>=_options.Timeout;
            view.Reason=view.Idle?"inferred_idle":kind;
            view.ObservedAt=now;view.LastActivityAt=session.LastActivity;
            view.GraceRemaining=Math.Max(0,_options.Grace-(now-session.Joined));
            // Advances on a join or whenever a flag changes, so consumers can spot state changes
            // without comparing every field.
            if(joined||previousView.Known!=view.Known||previousView.Alive!=view.Alive||
                previousView.InBed!=view.InBed||previousView.Idle!=view.Idle)view.StateRevision++;
        }
        _departed.Clear();
        // Departed peers are gathered first, because the dictionary cannot be changed while it is
        // being enumerated.
        foreach(var peer in _sessions.Keys)if(!present.Contains(peer))_departed.Add(peer);
        foreach(var peer in _departed){_sessions.Remove(peer);changed=true;}
        if(changed)
        {
            _views=new PlayerActivityView[_sessions.Count];
            int index=0;foreach(var session in _sessions.Values)_views[index++]=session.View;
        }
        return _views;
    }

    /// <summary>
    /// Ignored when the peer has no session or the time is not finite. The anchor moves to the last
    /// sampled position, so the next batch measures movement from there.
    /// </summary>
    public void Signal(long peer,float now,string signal="routed_activity")
    {
        if(!_sessions.TryGetValue(peer,out var session)||!Finite(now))return;
        session.LastActivity=now;session.Anchor=session.Previous==null?null:Copy(session.Previous,session.Anchor);
        // Advances only when the view was idle, since clearing Idle is then a change of state.
        if(session.View.Idle)session.View.StateRevision++;
        session.View.ObservedAt=now;session.View.LastSignal=signal;
        session.View.LastActivityAt=now;session.View.Idle=false;session.View.IdleSeconds=0;session.View.Reason="observed_routed_activity";
    }
    /// <summary>
    /// Copies a sequence into a new list unless it is already a read-only list.
    /// </summary>
    public IReadOnlyList<PlayerActivityView> Update(float now,IEnumerable<PlayerActivityObservation> observations)
        => Update(now,observations as IReadOnlyList<PlayerActivityObservation>
            ??new List<PlayerActivityObservation>(observations));

    /// <summary>
    /// Overwrites output in place and allocates only when output is null, so the anchor and
    /// previous objects are reused between samples.
    /// </summary>
    private static PlayerActivityObservation Copy(PlayerActivityObservation input,PlayerActivityObservation output)
    {
        output??=new PlayerActivityObservation();
        output.Peer=input.Peer;output.Name=input.Name;
        output.Character=input.Character;output.Known=input.Known;
        output.Alive=input.Alive;output.InBed=input.InBed;output.Busy=input.Busy;
        output.X=input.X;output.Y=input.Y;output.Z=input.Z;output.Heading=input.Heading;
        output.Health=input.Health;output.Equipment=input.Equipment;output.Emote=input.Emote;
        return output;
    }
    /// <summary>
    /// Leaves _sessionSequence as it is, so session numbers keep rising after a Clear.
    /// </summary>
    public void Clear(){_sessions.Clear();_connected.Clear();_departed.Clear();_views=Array.Empty<PlayerActivityView>();}
    public static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
}
