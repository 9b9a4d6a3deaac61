/*
 * Infers which connected players are idle by sampling each peer's character world object at a
 * fixed interval and by listening to the routed RPC messages those peers send.
 * PlayerActivityService owns the lifecycle. The first lease installs either a routed-message
 * subscription or a Harmony prefix on the routed RPC handler, and releasing the last lease removes
 * it and clears all state. Each sample reads one observation per peer through ReadActorsInto,
 * marks peers that recently opened a container as busy, and passes the list to
 * PlayerActivityTracker, which keeps a per-peer session and derives the idle views. Sampling and
 * observation failures reset all tracked state and are logged through a rate-limited incident
 * table.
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

/// <summary>
/// Only one service can hold the static observer slot at a time, and a second service that tries to
/// install while another holds it gets an InvalidOperationException. Consumers are tracked as
/// leases, and each lease carries a debug predicate.
/// </summary>
public sealed class PlayerActivityService : IPlayerActivityObservations, IDisposable
{
    /// <summary>
    /// The static Observe hook has no instance, so it dispatches through this field. The field is
    /// set on install and cleared only while it still points at this service.
    /// </summary>
    private static PlayerActivityService _current;
    private readonly Harmony _harmony = new Harmony("heimkit.player_activity");
    private readonly PlayerActivityTracker _tracker;
    private readonly PlayerActivityOptions _options;
    /// <summary>
    /// Maps a peer id to the target of its last container open request and the time of that
    /// request. Observe fills it, capped at 4096 entries, and each sample drops peers that are no
    /// longer connected.
    /// </summary>
    private readonly Dictionary<long, (ZDOID Container, float ObservedAt)> _containers = new Dictionary<long, (ZDOID, float)>();
    private readonly PlayerRoutedMessages _routedMessages;
    private IDisposable _routedSubscription;
    /// <summary>
    /// Set at install. While it is zero, ReadActorsInto skips the crafting check.
    /// </summary>
    private int _craftingKey;

    /// <summary>
    /// Becomes true only after a sample completes following the last Reset. Observe reports AFK
    /// notices between samples only while it is set.
    /// </summary>
    public bool Reliable{get;private set;}
    public int Consumers => _consumers.Count;

    public long Samples{get;private set;}
    /// <summary>
    /// Any answer from presence other than true, including null, makes observations unavailable.
    /// </summary>
    public bool Available=>_ready()&&_presence.HasJoinedPlayers==true;
    /// <summary>
    /// Deduplicates failures by operation and exception type. A repeat within 60 seconds of the
    /// key's first logged time only raises its suppressed count; otherwise the entry restarts at
    /// now and the log reports the old count. For example, a failure logged at 10s, repeated at 30s
    /// and again at 75s is logged at 10s and at 75s, and the second entry shows one suppressed
    /// repeat. A new key arriving when 16 keys are stored clears the table first.
    /// </summary>
    private void Incident(float now,string operation,Exception error)
    {
        var key=operation+":"+error.GetType().FullName;
        var first=!_incidents.TryGetValue(key,out var incident);
        if(!first&&now>=incident.FirstAt&&now-incident.FirstAt<60f)
        {
            _incidents[key]=(incident.FirstAt,incident.Suppressed+1);
            return;
        }
        if(_incidents.Count>=16&&first)_incidents.Clear();
        _incidents[key]=(now,0);
        Warn(now,"Activity observation unavailable; native eligibility retained and idle inference reset.");
        DiagnosticLog.Write(_logger,_logName,CoreLogTopics.Lifecycle,first?"Activity observation failed":"Activity observation still unavailable",
            new (string,object)[]{("operation",operation),("error_type",error.GetType().FullName),("repeats_suppressed",incident.Suppressed)},
            LogLevel.Error,false,first?error:null);
    }
    /// <summary>
    /// The first lease installs the observer; if that throws, no lease is recorded. Later leases
    /// only join the consumer table, and a null debug predicate is stored as one that always
    /// returns false.
    /// </summary>
    public Lease Acquire(Func<bool> debug=null)
    {
        if(_consumers.Count==0)
        {
            try
            {
                _observer(true);
            }
            catch
            {
                // Reset runs even if uninstalling throws, and in that case the uninstall exception
                // escapes instead of the install exception.
                try{_observer(false);}finally{Reset();}
                throw;
            }
        }
        var lease=new Lease(this);
        _consumers.Add(lease,debug??(()=>false));
        return lease;
    }

    /// <summary>
    /// Time of the last completed read. A value of -1 makes the next Sample read regardless of the
    /// interval.
    /// </summary>
    private float _last=-1f;
    private readonly List<PlayerActivityObservation> _actors=new List<PlayerActivityObservation>();
    /// <summary>
    /// Reuses one observation object per peer so that sampling does not allocate each time. Entries
    /// are pruned to the connected peers.
    /// </summary>
    private readonly Dictionary<long,PlayerActivityObservation> _actorPool=new Dictionary<long,PlayerActivityObservation>();
    private readonly HashSet<long> _connected=new HashSet<long>();
    /// <summary>
    /// Scratch list, because a dictionary cannot be modified while its keys are being enumerated.
    /// </summary>
    private readonly List<long> _expiredPeers=new List<long>();
    private readonly List<string> _recovered=new List<string>();
    private readonly IPlayerPresence _presence;
    private readonly Func<bool> _ready;
    private readonly Func<List<PlayerActivityObservation>> _readActors;
    private readonly Dictionary<long,PlayerEquipment> _equipment=new Dictionary<long,PlayerEquipment>();
    private readonly Dictionary<Lease,Func<bool>> _consumers=new Dictionary<Lease,Func<bool>>();
    private readonly Action<bool> _observer;
    public ObservationCounters Hooks{get;}=new ObservationCounters();
    private readonly PlayerActivityDiagnostics _diagnostics;
    private readonly PlayerActivityNotices _notices;
    private IReadOnlyList<PlayerActivityView> _views=Array.Empty<PlayerActivityView>();
    private ZDOMan _world;
    /// <summary>
    /// Keyed by "operation:exception type", with the time the key was last logged and how many
    /// repeats were hidden since then.
    /// </summary>
    private readonly Dictionary<string,(float FirstAt,long Suppressed)> _incidents=new Dictionary<string,(float,long)>();
    private float _lastWarning=float.NegativeInfinity;
    private readonly ManualLogSource _logger;
    private readonly string _logName;

    /// <summary>
    /// Each delegate defaults to the live game: readiness comes from Ready, reads go into this
    /// service's reused list and pools, and install goes through SetObserver. Debug logging is on
    /// unless the policy is suppressed, and then only when the policy is enabled or some consumer's
    /// predicate returns true.
    /// </summary>
    public PlayerActivityService(PlayerActivityOptions options,ManualLogSource logger,
        IPlayerPresence presence,
        Func<bool> ready=null,Func<List<PlayerActivityObservation>> readActors=null,
        Action<bool> observer=null,DebugLoggingPolicy debugPolicy=null,PlayerRoutedMessages routedMessages=null)
    {
        _logName="PlayerActivity";
        _options=options;_tracker=new PlayerActivityTracker(options);_logger=logger;_presence=presence;
        _ready=ready??(()=>Ready);
        // The lambda reads _craftingKey at call time, so it sees the value set during install.
        _readActors=readActors??(()=>ReadActorsInto(_presence,_craftingKey,_actors,_equipment,_actorPool));
        _notices=new PlayerActivityNotices(logger);
        _observer=observer??SetObserver;
        _routedMessages=routedMessages;
        _diagnostics=new PlayerActivityDiagnostics(logger,()=>debugPolicy?.Suppressed!=true
            &&((debugPolicy?.Enabled??false)||ConsumersDebugEnabled()));
        // All counters are registered before any hook can call Hit on them.
        Hooks.Add("routed_hook_calls");Hooks.Add("routed_not_ready");
        Hooks.Add("authenticated_activity_signals");
    }

    private bool ConsumersDebugEnabled()
    {
        foreach(var debug in _consumers.Values)if(debug())return true;
        return false;
    }

    /// <summary>
    /// With routed messages supplied, the service subscribes to them; otherwise it patches
    /// RPC_RoutedRPC with Observe as a prefix. Every service shares one Harmony id, so the
    /// uninstall path returns early when another service holds the slot, because UnpatchSelf would
    /// remove that service's patch as well.
    /// </summary>
    private void SetObserver(bool install)
    {
        if(_routedMessages!=null)
        {
            if(!install)
            {
                try{_routedSubscription?.Dispose();}
                finally{_routedSubscription=null;if(ReferenceEquals(_current,this))_current=null;}
                return;
            }
            if(_current!=null&&!ReferenceEquals(_current,this))throw new InvalidOperationException(
                "An activity observer is already registered.");
            // _current is set before subscribing; if Subscribe throws, the uninstall in Acquire
            // clears it again.
            _craftingKey=438569+ZSyncAnimation.GetHash("crafting");_current=this;
            _routedSubscription=_routedMessages.Subscribe(Observe,error=>
            {
                Reset("routed observation unavailable");
                Incident(UnityEngine.Time.unscaledTime,"routed_observation",error);
            });
            return;
        }
        if(!install)
        {
            if(_current!=null&&!ReferenceEquals(_current,this))return;
            try{_harmony.UnpatchSelf();}
            finally{if(ReferenceEquals(_current,this))_current=null;}
            return;
        }
        if(_current!=null&&!ReferenceEquals(_current,this))throw new InvalidOperationException(
            "An activity observer is already registered.");
        _craftingKey=438569+ZSyncAnimation.GetHash("crafting");
        // Observe returns void, so as a prefix it never skips the native handler. Harmony binds
        // its rpc and pkg parameters by name.
        _harmony.Patch(AccessTools.Method(typeof(ZRoutedRpc),"RPC_RoutedRPC"),prefix:new HarmonyMethod(typeof(PlayerActivityService),nameof(Observe)));
        _current=this;
    }

    /// <summary>
    /// Clears every per-peer table, the sessions and the views, and sets _last to -1. As a result
    /// the next sample reads at once and every player restarts with join grace. Failures from the
    /// notices are recorded at time 0.
    /// </summary>
    private void Reset(string reason = "activity tracking stopped")
    {
        Reliable=false;_actors.Clear();_actorPool.Clear();_equipment.Clear();
        _connected.Clear();_expiredPeers.Clear();_recovered.Clear();
        _tracker.Clear();_containers.Clear();_views=Array.Empty<PlayerActivityView>();_last=-1f;_diagnostics.Reset();
        try{_notices.Reset(reason,_presence.JoinedCount);}
        catch(Exception error){Incident(0f,"diagnostics:afk_notices",error);}
    }

    /// <summary>
    /// Removing an unknown or already removed lease does nothing. Only the release of the last
    /// lease uninstalls the observer and forgets incident and warning history.
    /// </summary>
    private void Release(Lease lease)
    {
        if(!_consumers.Remove(lease)||_consumers.Count>0)return;
        try{_observer(false);}finally{Reset();_incidents.Clear();_lastWarning=float.NegativeInfinity;}
    }

    /// <summary>
    /// Drops every lease without disposing it; a lease disposed later finds itself missing and does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        var hadConsumers=_consumers.Count>0;_consumers.Clear();
        try{if(hadConsumers)_observer(false);}
        finally{Reset();_incidents.Clear();_lastWarning=float.NegativeInfinity;}
    }

    public void Tick(float now)
    {
        if(_consumers.Count==0)return;
        Snapshot(now);
        try{_diagnostics.Players(now,_views);}catch(Exception error){Incident(now,"diagnostics",error);}
    }

    public static bool Ready=>WorldServices.Activity;

    /// <summary>
    /// After a failure, _last is set to now so that the cleared views are served for a full
    /// interval instead of the read being retried on every call.
    /// </summary>
    public IReadOnlyList<PlayerActivityView> Snapshot(float now)
    {
        try{Sample(now);}
        catch(Exception error)
        {
            Reset("activity observations unavailable");_last=now;
            Incident(now,"sampling",error);
        }
        return _views;
    }

    private void ReportAFK(float now)
    {
        try{_notices.Observe(_views,_presence.JoinedCount);}
        catch(Exception error)
        {
            Incident(now,"diagnostics:afk_notices",error);
        }
    }

    /// <summary>
    /// An empty or unready server resets state on every call. A sample reads actors, prunes
    /// per-peer tables, applies container use and updates the tracker, and a successful sample also
    /// clears the sampling incidents.
    /// </summary>
    private IReadOnlyList<PlayerActivityView> Sample(float now)
    {
        if(_consumers.Count==0||!Available)
        {
            var hasJoined=_presence.HasJoinedPlayers;
            Reset(hasJoined==false?"server empty":"player or world observations unavailable");return _views;
        }
        if(!ReferenceEquals(_world,ZDOMan.instance)){Reset("world changed");_world=ZDOMan.instance;}
        // With Interval 5, a read at 10 makes a call at 12 return the cached views and a call at
        // 15 read again. A clock that goes back before _last forces a read.
        if(_last>=0f&&now>=_last&&now-_last<_options.Interval)return _views;
        _last=now;
        var actors=_readActors();
        Samples++;
        // ReadActorsInto appends one marker with Peer long.MinValue after 4096 peers, so a count
        // of 4097 signals the overflow.
        if(actors.Count>4096)Warn(now,"Connected-player capacity exceeded; native behavior retained");
        _connected.Clear();
        foreach(var actor in actors)_connected.Add(actor.Peer);
        _expiredPeers.Clear();
        // Drops container, equipment and pool entries for peers missing from this read.
        foreach(var peer in _containers.Keys)if(!_connected.Contains(peer))_expiredPeers.Add(peer);
        foreach(var peer in _expiredPeers)_containers.Remove(peer);
        _expiredPeers.Clear();
        foreach(var peer in _equipment.Keys)if(!_connected.Contains(peer))_expiredPeers.Add(peer);
        foreach(var peer in _expiredPeers)_equipment.Remove(peer);
        _expiredPeers.Clear();
        foreach(var peer in _actorPool.Keys)if(!_connected.Contains(peer))_expiredPeers.Add(peer);
        foreach(var peer in _expiredPeers)_actorPool.Remove(peer);
        foreach(var actor in actors)
        {
            // A container keeps its opener busy while its object is owned by that peer and flagged
            // in use. Otherwise the opener stays busy for 10 seconds after the request: opened at
            // 100, the peer is busy at 105 and the entry is dropped at 111.
            if(_containers.TryGetValue(actor.Peer,out var container))
            {
                var zdo=ZDOMan.instance.GetZDO(container.Container);
                if(zdo!=null&&zdo.GetOwner()==actor.Peer&&zdo.GetInt(ZDOVars.s_inUse)!=0)actor.Busy=true;
                else if(now-container.ObservedAt<10f&&now>=container.ObservedAt)actor.Busy=true;
                else _containers.Remove(actor.Peer);
            }
        }
        _views=_tracker.Update(now,actors);
        Reliable=true;
        _recovered.Clear();
        // Incidents whose keys start with "diagnostics:" are not cleared by a successful sample,
        // and the others are cleared and logged once as recovered.
        foreach(var id in _incidents.Keys)if(!id.StartsWith("diagnostics:",StringComparison.Ordinal))_recovered.Add(id);
        if(_recovered.Count>0)
        {
            foreach(var id in _recovered)_incidents.Remove(id);
            DiagnosticLog.Write(_logger,_logName,"Activity observations recovered; idle grace restarted.",LogLevel.Info);
        }
        ReportAFK(now);
        return _views;
    }

    /// <summary>
    /// Builds a fresh list with no pool and no equipment cache, so equipment is formatted inline.
    /// </summary>
    public static List<PlayerActivityObservation> ReadActors(IPlayerPresence presence,int craftingKey=0)
        => ReadActorsInto(presence,craftingKey,new List<PlayerActivityObservation>(),null);

    /// <summary>
    /// Every field of a reused observation is reset before reading, so no value from an earlier
    /// sample can survive. Peers that are not ready are still listed, with an empty character and
    /// Known false.
    /// </summary>
    internal static List<PlayerActivityObservation> ReadActorsInto(IPlayerPresence presence,
        int craftingKey,List<PlayerActivityObservation> result,
        Dictionary<long,PlayerEquipment> equipment,
        Dictionary<long,PlayerActivityObservation> pool=null)
    {
        result.Clear();
        if(!Ready)return result;
        for(int i=0;i<presence.Peers.Count;i++)
        {
            var peer=presence.Peers[i];
            if(result.Count>=4096){result.Add(new PlayerActivityObservation{Peer=long.MinValue});break;}
            PlayerActivityObservation actor=null;
            if(pool!=null)pool.TryGetValue(peer.m_uid,out actor);
            if(actor==null)
            {
                actor=new PlayerActivityObservation();
                if(pool!=null)pool[peer.m_uid]=actor;
            }
            actor.Peer=peer.m_uid;
            actor.Name=peer.m_playerName??"";
            actor.InBed=actor.Busy=actor.Alive=actor.Known=false;
            actor.X=actor.Y=actor.Z=actor.Heading=actor.Health=0f;
            actor.Equipment="";
            actor.Emote=0;
            if(!peer.IsReady())
            {
                actor.Character="";
                actor.NativeCharacter=ZDOID.None;
                result.Add(actor);
                continue;
            }
            // The character string is reformatted only when the character id changes or the cached
            // string is empty.
            if(actor.NativeCharacter!=peer.m_characterID||actor.Character.Length==0)
            {
                actor.NativeCharacter=peer.m_characterID;
                actor.Character=peer.m_characterID.ToString();
            }
            result.Add(actor);
            if(peer.m_characterID==ZDOID.None)continue;
            var zdo=ZDOMan.instance.GetZDO(peer.m_characterID);
            // Only a valid character object owned by the peer itself is read; otherwise the peer
            // stays listed with Known false.
            if(zdo==null||!zdo.IsValid()||zdo.GetOwner()!=peer.m_uid) continue;
            var position=zdo.GetPosition();
            actor.X=position.x;actor.Y=position.y;actor.Z=position.z;
            actor.Heading=zdo.GetRotation().eulerAngles.y;
            // A missing health value reads as NaN, which makes Known false.
            actor.Health=zdo.GetFloat(ZDOVars.s_health,float.NaN);
            actor.Known=PlayerActivityTracker.Finite(actor.Health)&&
                PlayerActivityTracker.Finite(actor.X)&&PlayerActivityTracker.Finite(actor.Y)&&
                PlayerActivityTracker.Finite(actor.Z)&&PlayerActivityTracker.Finite(actor.Heading);
            actor.Alive=actor.Health>0f&&!zdo.GetBool(ZDOVars.s_dead);
            actor.InBed=zdo.GetBool(ZDOVars.s_inBed);
            // Busy comes from the crafting animation value only when a crafting key was set at
            // install.
            actor.Busy=craftingKey!=0&&zdo.GetInt(craftingKey)!=0;
            if(equipment!=null)
            {
                if(!equipment.TryGetValue(peer.m_uid,out var state))equipment[peer.m_uid]=state=new PlayerEquipment();
                actor.Equipment=state.Read(zdo);
            }
            else actor.Equipment=$"{zdo.GetInt(ZDOVars.s_rightItem)}:{zdo.GetInt(ZDOVars.s_leftItem)}:{zdo.GetInt(ZDOVars.s_chestItem)}:{zdo.GetInt(ZDOVars.s_helmetItem)}:{zdo.GetInt(ZDOVars.s_legItem)}:{zdo.GetInt(ZDOVars.s_shoulderItem)}:{zdo.GetInt(ZDOVars.s_utilityItem)}:{zdo.GetInt(ZDOVars.s_rightBackItem)}:{zdo.GetInt(ZDOVars.s_leftBackItem)}";
            actor.Emote=zdo.GetInt(ZDOVars.s_emoteID,0);
        }
        return result;
    }

    /// <summary>
    /// Runs inside the native routed RPC handler. Only peers whose own valid character object is
    /// present count, and only activity methods refresh their idle clock.
    /// </summary>
    private static void Observe(ZRpc rpc,ZPackage pkg)
    {
        var instance=_current;if(instance==null)return;
        instance.Hooks.Hit("routed_hook_calls");
        if(!instance.Available)
        {
            instance.Hooks.Hit("routed_not_ready");
            return;
        }
        try
        {
            // The native routed-RPC handler is the protocol boundary. Conversion
            // and recovery must not replace it with a mod exception.
            var peer=PlayerPeerLookup.Ready(instance._presence.Peers,rpc);
            if(peer==null||peer.m_characterID==ZDOID.None)return;
            var zdo=ZDOMan.instance.GetZDO(peer.m_characterID);
            if(zdo==null||!zdo.IsValid()||zdo.GetOwner()!=peer.m_uid)return;
            if(!RoutedActivityReader.TryRead(pkg,peer.m_uid,out var target,out var method)||!RoutedActivityReader.IsActivity(method))return;
            // Other players may legitimately request a trigger on this character.
            if(method=="SetTrigger".GetStableHashCode()&&target!=peer.m_characterID)return;
            instance.Hooks.Hit("authenticated_activity_signals");
            instance._tracker.Signal(peer.m_uid,Time.unscaledTime,RoutedActivityReader.ActivityName(method));
            if(instance.Reliable)instance.ReportAFK(Time.unscaledTime);
            // Remembers the container a peer asked to open, for the busy check in Sample.
            if(method=="RPC_RequestOpen".GetStableHashCode()&&target!=ZDOID.None&&instance._containers.Count<4096)
                instance._containers[peer.m_uid]=(target,Time.unscaledTime);
        }
        catch(Exception error)
        {
            instance.Reset("activity observations unavailable");
            instance.Incident(Time.unscaledTime,"routed_observation",error);
        }
    }

    /// <summary>
    /// Logs at most one warning per 300 seconds. A clock earlier than the last warning allows one
    /// immediately.
    /// </summary>
    private void Warn(float now,string message)
    {
        if(now<_lastWarning||now-_lastWarning>=300f)
        {_lastWarning=now;DiagnosticLog.Write(_logger,_logName,message,LogLevel.Warning);}
    }

    /// <summary>
    /// Disposing twice releases only once.
    /// </summary>
    public sealed class Lease:IDisposable
    {
        public PlayerActivityService Service{get;}
        private bool _released;
        internal Lease(PlayerActivityService service)=>Service=service;
        public void Dispose(){if(_released)return;_released=true;Service.Release(this);}
    }
}

/// <summary>
/// Keeps one session per peer and turns raw observations into idle views with grace periods,
/// thresholds and reasons.
/// </summary>
public sealed class PlayerActivityTracker
{
    /// <summary>
    /// Movement and rotation are measured from Anchor, while equipment, emote and bed changes are
    /// compared against Previous, the last sample.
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
    private long _sessionSequence;
    private readonly Dictionary<long,Session> _sessions=new Dictionary<long,Session>();
    private readonly HashSet<long> _connected=new HashSet<long>();
    private readonly List<long> _departed=new List<long>();
    private PlayerActivityView[] _views=Array.Empty<PlayerActivityView>();

    public PlayerActivityTracker(PlayerActivityOptions options)=>_options=options;

    /// <summary>
    /// Only the first observation of a peer in a batch is used. A session restarts when its
    /// character changed, when it has no previous sample, when the last sample was unreliable, when
    /// the clock went back, or after a gap longer than three intervals plus one second; with
    /// Interval 5, that is a gap over 16 seconds.
    /// </summary>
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
            var joined=session.Character!=observation.Character||session.Previous==null||
                !session.WasReliable||now<session.LastSample||now-session.LastSample>_options.Interval*3f+1f;
            if(joined)
            {
                session.View.Recovery=session.Previous==null?"join":session.Character!=observation.Character
                    ?"character_changed":!session.WasReliable?"unreliable_actor_recovery":now<session.LastSample?"clock_rollback":"observation_gap";
                session.View.LastSignal="none_observed";
                session.Joined=session.LastActivity=now;
                session.Anchor=Copy(observation,session.Anchor);
            }
            var kind=joined?"join_or_observation_grace":"no_observed_activity";
            var known=observation.Known&&Finite(now)&&Finite(observation.X)&&Finite(observation.Y)&&
                Finite(observation.Z)&&Finite(observation.Heading)&&Finite(observation.Health);
            // Unknown or dead actors keep refreshing their idle clock, so they never become idle.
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
                // The turn is folded into the range 0 to 180: from a heading of 350 to one of 10,
                // the difference of 340 becomes 20.
                double turn=Math.Abs(observation.Heading-session.Anchor.Heading)%360f;if(turn>180)turn=360-turn;
                // Distance is compared squared to avoid a square root. Leaving bed also counts as
                // activity.
                if(dx*dx+dy*dy+dz*dz>=_options.Movement*_options.Movement||turn>=_options.Look||observation.Equipment!=session.Previous.Equipment||
                    observation.Emote!=session.Previous.Emote||session.Previous.InBed)
                {
                    session.LastActivity=now;session.Anchor=Copy(observation,session.Anchor);
                    kind="movement_rotation_equipment_or_emote";
                    session.View.LastSignal=observation.Equipment!=session.Previous.Equipment?"equipment_changed":
                        observation.Emote!=session.Previous.Emote?"emote_changed":session.Previous.InBed?"left_bed":
                        turn>=_options.Look?"body_rotation":"movement";
                }
            }
            // The anchor follows a player who is busy, in bed, unknown or dead, so later movement
            // is measured from where that state ended.
            if(observation.Busy||observation.InBed||!known||!observation.Alive)session.Anchor=Copy(observation,session.Anchor);
            session.Character=observation.Character;session.LastSample=now;
            session.Previous=Copy(observation,session.Previous);
            session.WasReliable=known&&observation.Alive;
            var view=session.View;
            var previousView=(view.Known,view.Alive,view.InBed,view.Idle);
            view.Peer=observation.Peer;view.Name=observation.Name;
            view.Known=known;view.Alive=observation.Alive;
            view.InBed=known&&observation.Alive&&observation.InBed;
            view.X=observation.X;view.Y=observation.Y;view.Z=observation.Z;
            view.IdleSeconds=Math.Max(0,now-session.LastActivity);
            // A player is idle only once grace has elapsed and the idle seconds have reached
            // Timeout. With Grace 60 and Timeout 300 and no activity after a join at 0, the player
            // becomes idle at 300.
            view.Idle=known&&observation.Alive&&!observation.InBed&&!observation.Busy&&
                now-session.Joined>=_options.Grace&&view.IdleSeconds>=_options.Timeout;
            view.Reason=view.Idle?"inferred_idle":kind;
            view.ObservedAt=now;view.LastActivityAt=session.LastActivity;
            view.GraceRemaining=Math.Max(0,_options.Grace-(now-session.Joined));
            // StateRevision changes on a join or when any of the four flags flips.
            if(joined||previousView.Known!=view.Known||previousView.Alive!=view.Alive||
                previousView.InBed!=view.InBed||previousView.Idle!=view.Idle)view.StateRevision++;
        }
        _departed.Clear();
        foreach(var peer in _sessions.Keys)if(!present.Contains(peer))_departed.Add(peer);
        foreach(var peer in _departed){_sessions.Remove(peer);changed=true;}
        // The array is rebuilt only when a session was added or removed; otherwise the same array
        // is returned holding updated views.
        if(changed)
        {
            _views=new PlayerActivityView[_sessions.Count];
            int index=0;foreach(var session in _sessions.Values)_views[index++]=session.View;
        }
        return _views;
    }

    /// <summary>
    /// Ignored for peers not yet sampled and for non-finite times. The anchor moves back to the
    /// last sample, so movement is measured again from there.
    /// </summary>
    public void Signal(long peer,float now,string signal="routed_activity")
    {
        if(!_sessions.TryGetValue(peer,out var session)||!Finite(now))return;
        session.LastActivity=now;session.Anchor=session.Previous==null?null:Copy(session.Previous,session.Anchor);
        if(session.View.Idle)session.View.StateRevision++;
        session.View.ObservedAt=now;session.View.LastSignal=signal;
        session.View.LastActivityAt=now;session.View.Idle=false;session.View.IdleSeconds=0;session.View.Reason="observed_routed_activity";
    }
    /// <summary>
    /// Lists are passed through as they are, and any other sequence is copied once.
    /// </summary>
    public IReadOnlyList<PlayerActivityView> Update(float now,IEnumerable<PlayerActivityObservation> observations)
        => Update(now,observations as IReadOnlyList<PlayerActivityObservation>
            ??new List<PlayerActivityObservation>(observations));

    /// <summary>
    /// Fills output in place and allocates only when output is null.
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
    public void Clear(){_sessions.Clear();_connected.Clear();_departed.Clear();_views=Array.Empty<PlayerActivityView>();}
    public static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
}
