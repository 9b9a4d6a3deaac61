/*
 * Tracks which connected players are active, for any number of consumers that share one installed
 * observer. A consumer calls Acquire for a Lease. The first lease installs the observer: either a
 * routed-message subscription (plus a Harmony prefix on Player.SetControls when the world is
 * player-hosted) or a routed packet handler. Disposing the last lease uninstalls it and resets all
 * state. Tick and Snapshot sample the players at most once per configured interval, prune per-peer
 * caches, mark players busy while a container is open, and pass everything to the tracker, which
 * produces the views. Authenticated routed packets and local input feed activity signals into the
 * same tracker through the static _current instance. Every failure resets the cached state and
 * goes through rate-limited incident logging.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players.Models;
using HeimKit.Core.World;
using HeimKit.Configuration;
using UnityEngine;

namespace HeimKit.Core.Players
{
    /// <summary>Owns authenticated activity observations for every consumer.</summary>
    public sealed class PlayerActivityService : IPlayerActivityObservations, IDisposable
    {
        /// <summary>
        /// The one instance whose observer is installed; the static hooks LocalControls and Observe
        /// reach the service only through this field.
        /// </summary>
        private static PlayerActivityService _current;
        private Harmony _localControls;
        private readonly PlayerActivityTracker _tracker;
        private readonly PlayerActivityOptions _options;
        private IDisposable _packetObserver;
        private readonly PlayerRoutedMessages _routedMessages;
        private IDisposable _routedSubscription;
        private int _craftingKey;
        /// <summary>
        /// Lets local input through at most once per 0.5 s; starting at negative infinity lets the
        /// first input always pass.
        /// </summary>
        private float _lastLocalInput = float.NegativeInfinity;
        public bool Reliable { get; private set; }
        public int Consumers => _consumers.Count;
        public long Samples { get; private set; }
        /// <summary>
        /// A null HasJoinedPlayers counts as not available.
        /// </summary>
        public bool Available => _ready() && _presence.HasJoinedPlayers.GetValueOrDefault();
        public ObservationCounters Hooks { get; } = new ObservationCounters();
        /// <summary>
        /// Keyed by "operation:exception type"; holds when that key was last logged and how many
        /// repeats have been suppressed since.
        /// </summary>
        private readonly Dictionary<string, (float Time, long Suppressed)> _incidents =
            new Dictionary<string, (float, long)>();
        private void Incident(float now,string operation,Exception error)
        {
            // The first failure of a key logs with the exception. Example: a key fails at t=100
            // and logs; a repeat at t=130 only raises Suppressed to 1; a repeat at t=170 logs
            // "still unavailable" with repeats_suppressed 1 and restarts the window.
            string key=operation+":"+error.GetType().FullName;
            bool notify=!_incidents.TryGetValue(key,out var incident);
            // A time earlier than the stored one ends the window, so the incident is logged again.
            if (!notify && now>=incident.Time && now-incident.Time<60f)
            {
                _incidents[key]=(incident.Time,incident.Suppressed+1);return;
            }
            const int limit=16;
            // Once 16 keys exist, a new key clears the whole table instead of evicting a single
            // entry.
            if(_incidents.Count>=limit & notify) _incidents.Clear();
            _incidents[key]=(now,0);
            // Warn adds its own 300 s limit, so this warning appears far less often than the log
            // line below.
            Warn(now,"Activity observation unavailable; native eligibility retained and idle inference reset.");
            DiagnosticLog.Write(_logger,_logName,CoreLogTopics.Lifecycle,notify?"Activity observation failed":"Activity observation still unavailable",(LogFields)new (string,object)[]{("operation",operation),("error_type",error.GetType().FullName),("repeats_suppressed",incident.Suppressed)},LogLevel.Error,exception:notify?error:null);
        }
        private readonly PlayerActivityDiagnostics _diagnostics;
        private readonly PlayerActivityNotices _notices;
        private ZDOMan _world;
        private readonly ManualLogSource _logger;
        private readonly IPlayerPresence _presence;
        /// <summary>
        /// Container each peer last asked to open and when; Sample uses it to keep that player
        /// busy.
        /// </summary>
        private readonly Dictionary<long,(ZDOID Container,float Time)> _containers=new Dictionary<long,(ZDOID,float)>();
        private readonly List<PlayerActivityObservation> _actors=new List<PlayerActivityObservation>();
        /// <summary>
        /// Reuses one observation object per peer across samples; pruned when the peer disconnects.
        /// </summary>
        private readonly Dictionary<long,PlayerActivityObservation> _actorPool =new Dictionary<long,PlayerActivityObservation>();
        private readonly HashSet<long> _connected=new HashSet<long>();
        /// <summary>
        /// Scratch list reused to collect keys, since a dictionary cannot be changed while it is
        /// enumerated.
        /// </summary>
        private readonly List<long> _expiredPeers=new List<long>();
        private readonly List<string> _recovered=new List<string>();
        private readonly Dictionary<long,PlayerEquipment> _equipment=new Dictionary<long,PlayerEquipment>();
        private readonly Func<bool> _ready;
        private readonly Func<List<PlayerActivityObservation>> _readActors;
        private readonly Action<bool> _observer;
        /// <summary>
        /// Each live lease mapped to its debug predicate; the count going from 0 to 1 installs the
        /// observer and from 1 to 0 uninstalls it.
        /// </summary>
        private readonly Dictionary<Lease,Func<bool>> _consumers=new Dictionary<Lease,Func<bool>>();
        /// <summary>
        /// -1 means no sample has run yet, so the next Sample skips the interval check.
        /// </summary>
        private float _last=-1;
        private IReadOnlyList<PlayerActivityView> _views=Array.Empty<PlayerActivityView>();
        private float _lastWarning=float.NegativeInfinity;
        private readonly string _logName;

        public PlayerActivityService(PlayerActivityOptions options,ManualLogSource logger,
            IPlayerPresence presence,Func<bool> ready=null,
            Func<List<PlayerActivityObservation>> readActors=null,Action<bool> observer=null,
            DebugLoggingPolicy debugPolicy=null,PlayerRoutedMessages routedMessages=null)
        {
            _logName="PlayerActivity";
            _options=options;
            _tracker=new PlayerActivityTracker(options);
            _logger=logger;
            _presence=presence;
            _ready=ready??(() => Ready);
            // By default reads into the shared lists, the equipment cache and the pool, using the
            // crafting key set when the observer was installed.
            _readActors=readActors??(() => ReadActorsInto(_presence,_craftingKey,_actors,_equipment,_actorPool));
            _notices=new PlayerActivityNotices(logger);
            _observer=observer??SetObserver;
            _routedMessages=routedMessages;
            // Player diagnostics run unless the policy is suppressed, and then only when the
            // policy or some consumer's debug predicate enables them.
            _diagnostics=new PlayerActivityDiagnostics(logger,()=>debugPolicy?.Suppressed!=true
                    && ((debugPolicy?.Enabled ?? false) || ConsumersDebugEnabled()));
            // Seed at zero the three counters that Observe increments.
            Hooks.Add("routed_hook_calls", 0);
            Hooks.Add("routed_not_ready", 0);
            Hooks.Add("authenticated_activity_signals", 0);
        }
        private bool ConsumersDebugEnabled()
        {
            foreach(Func<bool> enabled in _consumers.Values)
            {
                if(enabled())return true;
            }
            return false;
        }
        private void SetObserver(bool install)
        {
            if(_routedMessages!=null)
            {
                if(!install)
                {
                    // The nested finally blocks make sure the subscription is disposed and the
                    // fields cleared even when unpatching or disposing throws.
                    try {_localControls?.UnpatchSelf();}
                    finally
                    {
                        _localControls=null;
                        try
                        {
                            _routedSubscription?.Dispose();
                        }
                        finally
                        {
                            _routedSubscription=null;
                            if (_current == this) _current = null;
                        }
                    }
                    return;
                }

                // Only one instance may install an observer at a time.
                if (_current != null && _current != this)
                    throw new InvalidOperationException("An activity observer is already registered.");
                // Computed at install; ReadActorsInto skips the crafting check while the key is 0.
                _craftingKey = 438569 + ZSyncAnimation.GetHash("crafting");
                _current = this;
                // A subscription error resets all observations and records an incident under
                // "routed_observation".
                _routedSubscription=_routedMessages.Subscribe(Observe,
                    error =>
                    {
                        Reset("routed observation unavailable");
                        Incident(Time.unscaledTime,"routed_observation",error);
                    });
                // The Harmony prefix is installed only for player-hosted sessions, so the local
                // player's own input also counts as activity there.
                if (WorldSession.IsPlayerHosted(WorldSession.Identify(ZNet.instance)))
                {
                    _localControls=new Harmony("heimkit.activity.local");
                    _localControls.Patch(AccessTools.Method(typeof(Player),nameof(Player.SetControls)),
                        prefix: new HarmonyMethod(typeof(PlayerActivityService),nameof(LocalControls)));
                }
                return;
            }
            if (!install)
            {
                // Uninstalling does nothing while another instance owns the observer.
                if (_current != null && _current != this) return;
                try
                {
                    _packetObserver?.Dispose();
                    _packetObserver=null;
                }
                finally
                {
                    if(_current==this)_current=null;
                }
                return;
            }
            if (_current != null && _current != this)
                throw new InvalidOperationException("An activity observer is already registered.");
            _craftingKey=438569 + ZSyncAnimation.GetHash("crafting");
            // Packet mode: every routed packet passes through Packet to Observe.
            _packetObserver=IncomingPackets.RegisterRouted<byte>(Packet);
            _current=this;
        }
        /// <summary>
        /// Harmony prefix with a void return, so the original SetControls always runs. It signals
        /// only for the local player and only when some input is non-zero. Example: input at 10.0 s
        /// signals, at 10.3 s is skipped, at 10.5 s signals again. The throttle time is stored only
        /// after Available and TryLocal both succeed.
        /// </summary>
        private static void LocalControls(Player __instance,Vector3 movedir,bool attack,bool secondaryAttack,bool block,bool jump,bool crouch,bool dodge)
        {
            PlayerActivityService service=_current;
            if(service==null||__instance!=Player.m_localPlayer||
                !(movedir!=Vector3.zero|attack|secondaryAttack|block|jump|crouch|dodge))return;
            float now=Time.unscaledTime;
            if(now>=service._lastLocalInput&&now-service._lastLocalInput<0.5f)return;
            WorldActor actor;
            if(!service.Available||!WorldActors.TryLocal(out actor))return;
            service._lastLocalInput=now;
            service._tracker.Signal(actor.Owner,now,"local controls");
        }

        /// <summary>
        /// Drops every cached observation and empties the views; _last=-1 makes the next Sample run
        /// at once.
        /// </summary>
        private void Reset(string reason="activity tracking stopped")
        {
            _lastLocalInput=float.NegativeInfinity;
            Reliable=false;_actors.Clear();_actorPool.Clear();
            _equipment.Clear();_connected.Clear();_expiredPeers.Clear();_recovered.Clear();
            _tracker.Clear();_containers.Clear();_views=Array.Empty<PlayerActivityView>();_last=-1;
            _diagnostics.Reset();
            // A failure here is recorded with time 0, since no current time is available.
            try { _notices.Reset(reason,_presence.JoinedCount); }
            catch (Exception error) { Incident(0,"diagnostics:afk_notices",error); }
        }
        private void Release(Lease lease)
        {
            // Unknown or duplicate leases are ignored; only removing the last lease uninstalls.
            if(!_consumers.Remove(lease)||_consumers.Count>0)return;
            // Reset and the incident clear sit in finally, so the state is cleared even if
            // uninstalling throws.
            try{_observer(false);}finally{Reset();_incidents.Clear();_lastWarning=float.NegativeInfinity;}
        }
        public void Dispose()
        {
            // Drops every lease at once; uninstalls only if some consumer had installed the
            // observer.
            bool observed=_consumers.Count>0;
            _consumers.Clear();
            try{if(observed)_observer(false);}finally{Reset();_incidents.Clear();
                _lastWarning=float.NegativeInfinity;}
        }
        /// <summary>
        /// Dispose is idempotent, so each lease releases exactly once.
        /// </summary>
        public sealed class Lease : IDisposable
        {
            private bool _released;public PlayerActivityService Service { get; }
            internal Lease(PlayerActivityService service){Service=service;}
            public void Dispose(){if(_released)return;_released=true;Service.Release(this);}
        }
        public void Tick(float now)
        {
            // Does nothing without consumers; diagnostic failures are recorded but do not disturb
            // the views.
            if(_consumers.Count==0)return;Snapshot(now);
            try{ _diagnostics.Players(now,_views); }
            catch (Exception error) { Incident(now,"diagnostics",error); }
        }
        public Lease Acquire(Func<bool> debug=null)
        {
            // If installing fails, the service tries to uninstall and resets, then rethrows the
            // install error (unless the cleanup throws first); the lease is never added, so the
            // count stays 0.
            if(_consumers.Count==0)
                try{_observer(true);}
                catch{try{_observer(false);}finally{Reset();}throw;}
            Lease lease=new Lease(this);
            _consumers.Add(lease,debug??(() => false));return lease;
        }
        public static bool Ready=>WorldServices.Activity;
        /// <summary>
        /// Never throws from sampling. On an error, _last is set to now after Reset, so the empty
        /// views are returned until one interval has passed before retrying.
        /// </summary>
        public IReadOnlyList<PlayerActivityView> Snapshot(float now)
        {
            try { Sample(now); }
            catch (Exception error)
            {
                Reset("activity observations unavailable");_last=now;Incident(now,"sampling",error);
            }
            return _views;
        }
        private void ReportAFK(float now)
        {
            try{_notices.Observe(_views,_presence.JoinedCount);}
            catch(Exception error){Incident(now,"diagnostics:afk_notices",error);}
        }
        private IReadOnlyList<PlayerActivityView> Sample(float now)
        {
            // "server empty" applies only when HasJoinedPlayers is explicitly false; null gives
            // the generic reason.
            if (_consumers.Count == 0 || !Available)
            {
                Reset(_presence.HasJoinedPlayers==false
                    ? "server empty"
                    : "player or world observations unavailable");
                return _views;
            }
            // A new ZDOMan instance means a different world, so every per-world cache is dropped.
            if (!ReferenceEquals(_world,ZDOMan.instance)){Reset("world changed");_world=ZDOMan.instance;}
            // Example with Interval 1: _last=5 and now=5.4 return the cached views; now=6, or a
            // clock earlier than 5, samples again.
            if(_last>=0&&now>=_last&&now-_last<_options.Interval)return _views;_last=now;
            List<PlayerActivityObservation> actors=_readActors();Samples++;
            // ReadActorsInto appends one sentinel entry at its 4096 cap, so 4097 entries mark the
            // overflow.
            if(actors.Count>4096)Warn(now,"Connected-player capacity exceeded; native behavior retained");
            // Rebuilds the connected set, then removes disconnected peers from the container,
            // equipment and pool caches.
            var connected=_connected;connected.Clear();
            foreach(PlayerActivityObservation actor in actors) connected.Add(actor.Peer);
            _expiredPeers.Clear();
            foreach(var observation in _containers) if(!connected.Contains(observation.Key))
                    _expiredPeers.Add(observation.Key);
            foreach(long peer in _expiredPeers)_containers.Remove(peer);
            _expiredPeers.Clear();
            foreach(long peer in _equipment.Keys)if(!connected.Contains(peer))_expiredPeers.Add(peer);
            foreach(long peer in _expiredPeers)_equipment.Remove(peer);
            _expiredPeers.Clear();
            foreach(long peer in _actorPool.Keys)if(!connected.Contains(peer))_expiredPeers.Add(peer);
            foreach(long peer in _expiredPeers)_actorPool.Remove(peer);
            foreach(PlayerActivityObservation actor in actors){
                // A player stays busy while their requested container is owned by them and in use,
                // or for 10 s after the request; otherwise the entry is dropped.
                if(_containers.TryGetValue(actor.Peer,out var container)){ZDO opened=ZDOMan.instance.GetZDO(container.Container);
                    if(opened!=null&&opened.GetOwner()==actor.Peer&&opened.GetInt(ZDOVars.s_inUse)!=0)actor.Busy=true;
                    else if(now-container.Time<10f&&now>=container.Time)actor.Busy=true;
                    else _containers.Remove(actor.Peer);
                }
            }
            // Reliable becomes true only after a full successful update; Observe reports AFK
            // notices only from then on.
            _views=_tracker.Update(now,actors);Reliable=true;
            var recovered=_recovered;recovered.Clear();
            // Any remaining non-diagnostics incident means an earlier failure that this successful
            // sample has now recovered from; diagnostics incidents stay until Release or Dispose.
            foreach(string operation in _incidents.Keys)
                if(!operation.StartsWith("diagnostics:",StringComparison.Ordinal))
                    recovered.Add(operation);
            if(recovered.Count>0)
            {
                foreach(string operation in recovered)_incidents.Remove(operation);
                DiagnosticLog.Write(_logger,_logName,"Activity observations recovered; idle grace restarted.",LogLevel.Info);
            }
            ReportAFK(now);
            return _views;
        }
        /// <summary>
        /// Standalone read into a new list, with no equipment cache and no pooling.
        /// </summary>
        public static List<PlayerActivityObservation> ReadActors(IPlayerPresence presence,int craftingKey=0)
            => ReadActorsInto(presence,craftingKey,new List<PlayerActivityObservation>(),null);
        internal static List<PlayerActivityObservation> ReadActorsInto(IPlayerPresence presence, int craftingKey,List<PlayerActivityObservation> result,Dictionary<long,PlayerEquipment> equipment,Dictionary<long,PlayerActivityObservation> pool = null)
        {
            result.Clear();if(!Ready)return result;
            bool hasLocal=WorldActors.TryLocal(out WorldActor ownerLocal);
            IReadOnlyList<ZNetPeer> peers=presence.Peers;
            // Index -1 stands for the local player when one exists; every other index maps to
            // presence.Peers.
            for (int index = hasLocal ? -1 : 0; index < peers.Count; index++)
            {
                ZNetPeer peer = index < 0 ? null : peers[index];
                WorldActor actor = peer == null ? ownerLocal : new WorldActor(peer.m_uid, peer.m_characterID);
                // At 4096 entries one sentinel with Peer long.MinValue is added and reading stops.
                if (result.Count >= 4096) { result.Add(new PlayerActivityObservation { Peer = long.MinValue }); break; }
                PlayerActivityObservation observation = null;
                if (pool != null) pool.TryGetValue(actor.Owner, out observation);
                if (observation == null)
                {
                    observation = new PlayerActivityObservation();
                    if (pool != null) pool[actor.Owner] = observation;
                }
                observation.Peer = actor.Owner;
                observation.Name = peer?.m_playerName ?? (peer == null ? Player.m_localPlayer.GetPlayerName() : "");
                // Pooled objects keep old values, so every field is cleared before it is filled.
                observation.X = observation.Y = observation.Z = observation.Heading = observation.Health = 0;
                observation.Known = observation.Alive = observation.InBed = observation.Busy = false;
                observation.Equipment = "";
                observation.Emote = 0;
                // Peers that are not ready are listed with no character and default fields.
                if (peer != null && !peer.IsReady())
                {
                    observation.Character = "";
                    observation.NativeCharacter = ZDOID.None;
                    result.Add(observation);
                    continue;
                }
                // The string form is rebuilt only when the character ID changes or is empty.
                if (observation.NativeCharacter != actor.Character || observation.Character.Length == 0)
                {
                    observation.NativeCharacter = actor.Character;
                    observation.Character = actor.Character.ToString();
                }
                result.Add(observation);
                ZDO character = WorldActors.Resolve(actor);
                if (character != null)
                {
                    Vector3 position = character.GetPosition();
                    observation.X = position.x;
                    observation.Y = position.y;
                    observation.Z = position.z;
                    observation.Heading = character.GetRotation().eulerAngles.y;
                    // A missing health value reads as NaN, which makes Known false.
                    observation.Health = character.GetFloat(ZDOVars.s_health,float.NaN);
                    observation.Known = PlayerActivityTracker.Finite(observation.Health)
                        && PlayerActivityTracker.Finite(observation.X) && PlayerActivityTracker.Finite(observation.Y)
                        && PlayerActivityTracker.Finite(observation.Z) && PlayerActivityTracker.Finite(observation.Heading);
                    // Alive needs positive health and no dead flag.
                    observation.Alive = observation.Health>0&&!character.GetBool(ZDOVars.s_dead);
                    observation.InBed = peer == null ? Player.m_localPlayer.InBed() : character.GetBool(ZDOVars.s_inBed);
                    // With key 0, Busy stays false here; Sample may still set it from the
                    // container cache.
                    observation.Busy = craftingKey!=0&&character.GetInt(craftingKey)!=0;
                    if (equipment != null)
                    {
                        if (!equipment.TryGetValue(actor.Owner, out PlayerEquipment state))
                            equipment[actor.Owner] = state = new PlayerEquipment();
                        observation.Equipment = state.Read(character);
                    }
                    else
                        observation.Equipment=$"{character.GetInt(ZDOVars.s_rightItem)}:{character.GetInt(ZDOVars.s_leftItem)}:{character.GetInt(ZDOVars.s_chestItem)}:{character.GetInt(ZDOVars.s_helmetItem)}:{character.GetInt(ZDOVars.s_legItem)}:{character.GetInt(ZDOVars.s_shoulderItem)}:{character.GetInt(ZDOVars.s_utilityItem)}:{character.GetInt(ZDOVars.s_rightBackItem)}:{character.GetInt(ZDOVars.s_leftBackItem)}";
                    observation.Emote=character.GetInt(ZDOVars.s_emoteID);
                }
            }
            return result;
        }
        /// <summary>
        /// Hands the package to Observe and always returns true with state 0.
        /// </summary>
        private static bool Packet(IncomingPackets.Context context,ref ZPackage packet,out byte state)
        {
            state=0;Observe(context.Rpc,packet);return true;
        }
        /// <summary>
        /// Counts a signal only after a chain of checks: the peer is ready, has a character whose
        /// ZDO is valid and owned by that peer, the package parses for the peer's uid, and the hash
        /// is an activity.
        /// </summary>
        private static void Observe(ZRpc rpc,ZPackage packet)
        {
            PlayerActivityService service=_current;
            if(service==null)return;
            service.Hooks.Hit("routed_hook_calls");
            if(!service.Available){service.Hooks.Hit("routed_not_ready");return;}
            try
            {
                ZNetPeer peer=PlayerPeerLookup.Ready(service._presence.Peers,rpc);
                if(peer==null||peer.m_characterID==ZDOID.None)return;
                ZDO character=ZDOMan.instance.GetZDO(peer.m_characterID);
                if(character==null||!character.IsValid()||character.GetOwner()!=peer.m_uid)return;
                if (!RoutedActivityReader.TryRead(packet, peer.m_uid, out ZDOID target, out int rpcHash)
                    || !RoutedActivityReader.IsActivity(rpcHash)) return;
                // SetTrigger counts only when it targets the sender's own character.
                if(rpcHash=="SetTrigger".GetStableHashCode()&&target!=peer.m_characterID)
                    return;
                service.Hooks.Hit("authenticated_activity_signals");
                service._tracker.Signal(peer.m_uid,Time.unscaledTime,RoutedActivityReader.ActivityName(rpcHash));
                if(service.Reliable)service.ReportAFK(Time.unscaledTime);
                // A container-open request is remembered for the busy check in Sample; no new
                // peers are added once 4096 are tracked.
                if(rpcHash=="RPC_RequestOpen".GetStableHashCode()&&target!=ZDOID.None&&service._containers.Count<4096)
                    service._containers[peer.m_uid]=(target,Time.unscaledTime);
            }
            catch (Exception error)
            {
                // Any failure while reading the packet resets all observations, the same as a
                // sampling failure.
                service.Reset("activity observations unavailable");service.Incident(Time.unscaledTime,"routed_observation",error);
            }
        }

        private void Warn(float now,string message)
        {
            // Allows at most one warning per 300 s across all messages; a clock earlier than the
            // last warning lets one through.
            if(now>=_lastWarning&&now-_lastWarning<300f)return;
            _lastWarning=now;DiagnosticLog.Write(_logger,_logName,message,LogLevel.Warning);
        }
    }
}
