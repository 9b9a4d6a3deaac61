/*
 * Gathers per-player diagnostic context on the server and writes it as rate-limited log records.
 * Damage and weather hooks feed per-peer State entries and the weather context. Observe parks
 * incoming targeted packets in a pending map, and Tick later folds them into the targeted player's
 * State. Tick binds to the current world, subscribes to routed messages on demand, prunes departed
 * peers and reports at most one peer per second, round-robin, each peer at most every ten seconds.
 * Any exception goes to Fail, which clears state and halts capture until the world instance
 * changes or time runs backwards. PlayerEquipment caches a text form of a character's equipped
 * item hashes.
 */
using System;
using BepInEx.Logging;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Native;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Core.Players {
internal sealed class PlayerContextDiagnostics : IDisposable {
    private readonly IPlayerPresence _presence;
    private readonly PlayerRoutedMessages _messages;
    private readonly DebugLoggingPolicy _policy;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Per-peer context, capped at 64 entries by Get; keyed by the peer object, so a reconnect gets
    /// a fresh entry.
    /// </summary>
    private readonly Dictionary<ZNetPeer,State> _states=new();
    /// <summary>
    /// Pending targeted samples since the last Tick, keyed by sender, the sender's character at
    /// receipt, and the targeted id; a repeat key overwrites, and Observe stops adding at 64.
    /// </summary>
    private readonly Dictionary<(ZNetPeer Peer,ZDOID Character,ZDOID Target),(bool Sensed,bool Alerted,float At)> _targeted=new();
    /// <summary>
    /// Scratch list so departed peers can be removed after enumerating _states rather than during
    /// it.
    /// </summary>
    private readonly List<ZNetPeer> _remove=new();
    private IDisposable _lease; private ZDOMan _world;
    internal PlayerWeatherContext Weather { get; } = new();
    /// <summary>
    /// _next gates report attempts, _last detects a clock that runs backwards, _cursor picks the
    /// round-robin peer, and _failed latches after any exception.
    /// </summary>
    private float _next,_last=float.NegativeInfinity; private int _cursor; private bool _failed;
    /// <summary>
    /// Grace window for one peer whose zone is not yet in the object cache.
    /// </summary>
    private ZNetPeer _waitingPeer; private float _waitUntil;
    internal bool CaptureEnabled => !_failed && DiagnosticLog.ContextAvailable(_log,_policy);
    /// <summary>
    /// Each weather hook routes exceptions to Fail so diagnostics never throw into the caller.
    /// </summary>
    internal void BeginWeather(bool admitted,bool rain,bool water){ try{Weather.Begin(admitted,rain,water);}catch(Exception e){Fail(e);} }
    internal void WeatherCandidate(Vector2s zone,bool managed){ try{Weather.Candidate(zone,managed);}catch(Exception e){Fail(e);} }
    internal void WeatherAcquired(Vector2s zone){ try{Weather.Acquired(zone);}catch(Exception e){Fail(e);} }
    internal void EndWeather(float now,IReadOnlyCollection<Vector2s> centres,bool limited){ try{Weather.End(now,centres,limited);}catch(Exception e){Fail(e);} }
    internal void WeatherGate(float now,Vector2s zone,bool rainWet){ try{Weather.Gate(now,zone,rainWet);}catch(Exception e){Fail(e);} }
    internal void WeatherConfirmed(float now,Vector2s zone){ try{Weather.Confirmed(now,zone);}catch(Exception e){Fail(e);} }
    internal PlayerContextDiagnostics(IPlayerPresence presence,PlayerRoutedMessages messages,DebugLoggingPolicy policy,ManualLogSource log){_presence=presence;_messages=messages;_policy=policy;_log=log;}
    /// <summary>
    /// Returns null for a new peer once 64 are tracked. If the peer's character id differs from the
    /// stored one, the entry is replaced, so damage and target data from the earlier character are
    /// never reported against the new one.
    /// </summary>
    private State Get(ZNetPeer peer){if(!_states.TryGetValue(peer,out var entry)){if(_states.Count>=64) return null;_states.Add(peer,entry=new State{Actor=peer.m_characterID});}if(entry.Actor!=peer.m_characterID) _states[peer]=entry=new State{Actor=peer.m_characterID};return entry;}
    internal void Damage(float now,ZNetPeer source,ZDO target,bool playerTarget,bool bossTarget,Vector3 sourcePosition){
        // _world is set only by Tick, so damage arriving before the first Tick or after a world
        // swap is ignored.
        if(!CaptureEnabled || !ReferenceEquals(_world,ZDOMan.instance)) return; try{
            Capture(source,"nearby_rpc_sender_attacker_unverified",sourcePosition);
            // Only the first peer whose character matches the damaged object is recorded as the
            // hit target.
            if(playerTarget)foreach(ZNetPeer peer in _presence.Peers) if(peer.m_characterID==target.m_uid){Capture(peer,"damage_message_target_hit_unconfirmed",target.GetPosition());break;}
        }catch(Exception e){Fail(e);}

        // Overwrites the peer's last damage record; the attacker and the hit player each hold the
        // same event under different role strings.
        void Capture(ZNetPeer peer,string role,Vector3 position){ State entry=Get(peer); if(entry==null)return; entry.DamageAt=now;entry.DamageSource=source.m_uid;entry.Target=target.m_uid;entry.TargetPrefab=target.GetPrefab();entry.Role=role;entry.BossTarget=bossTarget;entry.DamagePosition=position;entry.TargetPosition=target.GetPosition(); }
    }
    /// <summary>
    /// Packets arriving while capture is off or the pending map is full are dropped.
    /// </summary>
    private void Observe(ZRpc rpc,ZPackage packet){ if(!CaptureEnabled||_targeted.Count>=64)return; ZNetPeer peer=PlayerPeerLookup.Ready(_presence.Peers,rpc);
        if(peer==null||peer.m_characterID.IsNone()||!RoutedActivityReader.TryReadTargeted(packet,peer.m_uid,out ZDOID id,out bool sensed,out bool alerted)||id.IsNone()) return;
     _targeted[(peer,peer.m_characterID,id)]=(sensed,alerted,UnityEngine.Time.unscaledTime);
    }
    internal void Tick(float now){
        // A new world instance or a backwards clock resets all state and clears the failure latch,
        // giving capture a fresh start.
        if(!ReferenceEquals(_world,ZDOMan.instance)||now<_last){Dispose();_world=ZDOMan.instance;_failed=false;} _last=now;
        // HasJoinedPlayers must be exactly true; null counts as no players.
        if(!_policy.ConfiguredEnabled||_presence.HasJoinedPlayers!=true||!WorldServices.World){Dispose();return;} if(_failed||now<_next)return;
        try {
        // Pending samples are discarded rather than kept while logging is unavailable, so stale
        // ones are never applied later.
        if(!CaptureEnabled){_targeted.Clear();return;}
        // Subscribes once; Dispose releases the lease, so the next enabled Tick subscribes again.
        _lease??=_messages.Subscribe(Observe,Fail);
        _remove.Clear();foreach(ZNetPeer key in _states.Keys){bool live=false;foreach(ZNetPeer current in _presence.Peers) if(ReferenceEquals(current,key)){live=true;break;} if(!live)_remove.Add(key);}foreach(ZNetPeer key in _remove)_states.Remove(key);
        // A pending sample applies only if its sender is still connected with the same character.
        // It is stored on the State of the live, alive player it targeted, recording which peer
        // targeted them; if Get hits its cap, the search for that sample stops.
        foreach(var pair in _targeted){bool live=false;foreach(ZNetPeer c in _presence.Peers)if(ReferenceEquals(c,pair.Key.Peer)&&c.m_characterID==pair.Key.Character){live=true;break;} if(live){foreach(ZNetPeer peer in _presence.Peers)if(peer.m_characterID==pair.Key.Target&&ValidActor(peer,out ZDO actor)&&NativeCharacterHealth.IsAlive(actor)){State target=Get(peer);if(target==null)break;target.TargetedAt=pair.Value.At;target.Sensed=pair.Value.Sensed;target.Alerted=pair.Value.Alerted;target.TargetedSource=pair.Key.Peer.m_uid;break;}}}_targeted.Clear();
        if(_presence.Peers.Count==0||!CaptureEnabled)return;
        // Example: with 3 peers and _cursor 7, peer index 1 is considered.
        ZNetPeer peer0=_presence.Peers[_cursor%_presence.Peers.Count];State entry=Get(peer0);
        // An untracked or not-yet-due peer is skipped, and the next attempt waits one second.
        if(entry==null||now<entry.Next){Advance(now);return;}
        // If a live player's zone is missing from the object cache, this peer is held for up to
        // 1.25 s without advancing, so the NPC sample can use the cache. After the wait expires,
        // the report proceeds anyway.
        if(ValidActor(peer0,out ZDO character)&&NativeCharacterHealth.IsAlive(character)&&WorldObjectProvider.Current!=null&&!WorldObjectProvider.Current.TryCachedCell(ZoneSystem.GetZone(character.GetPosition()),out _)){if(!ReferenceEquals(_waitingPeer,peer0)){_waitingPeer=peer0;_waitUntil=now+1.25f;}if(now<_waitUntil)return;}
        // Scheduling the peer ten seconds out and advancing before Report keeps the one-per-second
        // and per-peer limits even when Report writes nothing.
        entry.Next=now+10;Advance(now);using(PerformanceStages.Measure("PlayerActivity","player_context"))Report(now,peer0,entry);
        }catch(Exception error){Fail(error);}
    }
    /// <summary>
    /// A usable actor must exist, be valid, be owned by the peer itself and have a finite position,
    /// and the peer must be ready.
    /// </summary>
    private bool ValidActor(ZNetPeer peer,out ZDO actor){actor=peer.m_characterID.IsNone()?null:_world?.GetZDO(peer.m_characterID);return peer.IsReady()&&actor!=null&&actor.IsValid()&&actor.GetOwner()==peer.m_uid&&PlayerWorldScope.Finite(actor.GetPosition());}
    /// <summary>
    /// The cursor wraps at one million so it never overflows; advancing also ends any cache wait.
    /// </summary>
    private void Advance(float now){_cursor++;if(_cursor>=1000000)_cursor=0;_next=now+1;_waitingPeer=null;}
    private void Report(float now,ZNetPeer peer,State entry){
    // Without a usable actor only a short record is emitted, deduplicated under the fixed
    // signature "actor_unavailable".
    string label=$"{PlayerConnectionNotices.CleanName(peer.m_playerName)} peer={peer.m_uid} character={peer.m_characterID}"; if(!ValidActor(peer,out ZDO actor)){Emit("actor_unavailable",DiagnosticLog.Field("player",label),DiagnosticLog.Field("actor_state","unavailable"));return;}
    Vector3 p=actor.GetPosition();Vector2s zone=ZoneSystem.GetZone(p);bool interior=Character.InInterior(p);bool alive=NativeCharacterHealth.IsAlive(actor);string biome=WorldGenerator.instance==null?"unknown":WorldGenerator.instance.GetBiome(p).ToString();
        EnvSetup environment=EnvMan.instance?.GetCurrentEnvironment();string environmentName=environment?.m_name??"unknown";string nativeWet=environment==null?"unknown":EnvMan.IsWet().ToString();
    // An active raid takes precedence over the damage window.
    CombatWindow combatWindow=ModuleScheduler.Current.Combat;string status=combatWindow.Raid?"raid":combatWindow.Active(now)?(combatWindow.Boss?"boss_damage":"damage"):"none_observed";
    RandomEvent raidEvent=RandEventSystem.instance?.GetCurrentRandomEvent();float distance=raidEvent==null?float.PositiveInfinity:Utils.DistanceXZ(p,raidEvent.m_pos);string raid=raidEvent==null?"none":$"{raidEvent.m_name} range_m={F(raidEvent.m_eventRange)} distance_xz_m={F(distance)} within_horizontal_range={(distance<=raidEvent.m_eventRange)} participation=unconfirmed";
    string environmentField="server_environment="+environmentName+" server_native_wet="+nativeWet+" player_local_weather=unverified";
    string weather=Weather.Read(now,zone,out string weatherAdmission);
    // Damage counts as recent for 20 s on a boss target and 8 s otherwise. For example, with
    // DamageAt 100 and now 110, it is recent for a boss but not otherwise. Targeting counts for 2
    // s, and timestamps later than now never count.
    bool recentDamage=now>=entry.DamageAt&&now-entry.DamageAt<(entry.BossTarget?20:8),recentTarget=now>=entry.TargetedAt&&now-entry.TargetedAt<2;
    int npcEvidence=0;string npc=alive?NpcSample(zone,p,peer.m_characterID,entry,out npcEvidence):"coverage=actor_not_alive";
    // The signature holds only coarse fields, such as zone but not exact coordinates or ages, so
    // small movement alone does not force a new record.
    string signature=$"{zone}:{biome}:{interior}:{alive}:{status}:{environmentName}:{nativeWet}:{recentDamage}:{recentTarget}:{entry.Target}:{raidEvent?.m_name??"none"}:{((raidEvent!=null)&&distance<=raidEvent.m_eventRange)}:{weatherAdmission}:{npcEvidence}:{entry.Sensed}:{entry.Alerted}";
    string targetPrefab=entry.Target.IsNone()?"none":PrefabRegistry.Current.TryKnown(entry.TargetPrefab,out PrefabInfo damagedPrefab)?damagedPrefab.Name:"unknown";
    string combat=$"global_pause={status} global_boss_window={combatWindow.Boss} damage_role={entry.Role} damage_age_s={Age(now,entry.DamageAt)} damage_xyz_m={(float.IsNegativeInfinity(entry.DamageAt)?"unknown":Point(entry.DamagePosition))} target_xyz_m={(float.IsNegativeInfinity(entry.DamageAt)?"unknown":Point(entry.TargetPosition))} target={targetPrefab}/{entry.Target} boss_target={entry.BossTarget} damage_source_peer={(float.IsNegativeInfinity(entry.DamageAt)?"unknown":entry.DamageSource.ToString())} targeted_rpc_age_s={Age(now,entry.TargetedAt)} targeted_source_peer={(float.IsNegativeInfinity(entry.TargetedAt)?"unknown":entry.TargetedSource.ToString())} last_sensed={(float.IsNegativeInfinity(entry.TargetedAt)?"unknown":entry.Sensed.ToString())} last_alerted={(float.IsNegativeInfinity(entry.TargetedAt)?"unknown":entry.Alerted.ToString())} npc_identity_from_rpc=unknown";
    Emit(signature,DiagnosticLog.Field("player",label),DiagnosticLog.Field("position","xyz_m="+F(p.x)+","+F(p.y)+","+F(p.z)+" zone="+zone+" biome="+biome+" interior="+interior+" alive="+alive),DiagnosticLog.Field("combat",combat),DiagnosticLog.Field("raid",raid),DiagnosticLog.Field("weather",environmentField),DiagnosticLog.Field("weather_guard",weather),DiagnosticLog.Field("npc_sample",npc),DiagnosticLog.Field("work",ServerPerformance.ContextWork()));
    // An identical signature is suppressed for 300 s; the signature and time are stored only after
    // a successful write, so a failed write is retried at the next report.
    void Emit(string signature,params LogField[] fields){if(signature==entry.Signature&&now>=entry.Written&&now-entry.Written<300)return;if(DiagnosticLog.WriteContext(_log,_policy,fields)){entry.Signature=signature;entry.Written=now;}}
    }
    /// <summary>
    /// Samples up to 128 cached objects in the player's zone, starting at a per-player rotating
    /// cursor, and stops after about one millisecond. Exact targets are read only from server-owned
    /// AI instances.
    /// </summary>
    private static string NpcSample(Vector2s zone,Vector3 position,ZDOID player,State state,out int evidence){
        evidence=0;WorldObjectProvider objects=WorldObjectProvider.Current;IReadOnlyList<ZDO> records;if(objects==null||!objects.TryCachedCell(zone,out records))return "coverage=no_cached_player_zone exact_target=unknown";
        int limit=Math.Min(128,records.Count),examined=0,active=0,alerted=0,hasTarget=0,boss=0,owned=0,exactPlayer=0,staticed=0,nonServer=0,unclassified=0,classified=0;
        int examplePrefab=0,examplePriority=0; ZDOID exampleId=ZDOID.None; long exampleOwner=0;
        long began=Stopwatch.GetTimestamp();                 // bounded native sample; exact target only for server-owned AI
        for(int n=0;n<limit;n++){
            // The time check is skipped for the first record, so at least one record is examined.
            if(n>0&&ServerPerformance.Milliseconds(Stopwatch.GetTimestamp()-began)>=1d)break;
            examined++;ZDO record=records[(state.NpcCursor+n)%records.Count];
            // Keeps the highest-priority example: exact player target 4, static target 3, boss 2,
            // other AI 1; on ties the first one found is kept.
            void Remember(int priority){if(priority<=examplePriority)return;examplePriority=priority;examplePrefab=record.GetPrefab();exampleId=record.m_uid;exampleOwner=record.GetOwner();}
            // Only nearby records that are alerted or have a target are considered. At most 8 are
            // classified, and later ones count as unclassified. Prefabs without BaseAI are skipped
            // without counting.
            if(!record.IsValid()||!CombatActivity.Nearby(position,record.GetPosition()))continue;bool recordAlerted=record.GetBool(ZDOVars.s_alert,false);bool hasTargetField=record.GetBool(ZDOVars.s_haveTargetHash,false);if(!recordAlerted&&!hasTargetField)continue;if(classified>=8||!PrefabRegistry.Current.TryKnown(record.GetPrefab(),out PrefabInfo prefab)){unclassified++;continue;}classified++;if(PrefabRegistry.Component<BaseAI>(prefab.Prefab)==null)continue;
            if(!NativeCharacterHealth.IsAlive(record)){unclassified++;continue;}
            Character character=PrefabRegistry.Component<Character>(prefab.Prefab);bool boss_record=character?.m_boss==true;if(boss_record)boss++;Remember(boss_record?2:1);
            active++;if(record.GetBool(ZDOVars.s_alert,false))alerted++;if(hasTargetField)hasTarget++;
            // For AI the server does not own, the target cannot be read, so it is only counted.
            if(record.GetOwner()!=ZDOMan.GetSessionID()){if(hasTargetField)nonServer++;continue;}
            // At most four server-owned live instances are inspected through their components.
            if(owned>=4)continue;ZNetView instance=ZNetScene.instance?.FindInstance(record);if(instance==null||!instance.TryGetComponent(out BaseAI ai))continue;owned++;
            Character target=ai.GetTargetCreature();if(target!=null&&target.GetZDOID()==player){exactPlayer++;Remember(4);}if(ai is MonsterAI monster&&monster.GetStaticTarget()!=null){staticed++;Remember(3);}
        }
        // The cursor continues where this sample stopped; for example, 200 records, cursor 150 and
        // 128 examined gives 78.
        if(records.Count>0)state.NpcCursor=(state.NpcCursor+examined)%records.Count;
        // Bit 32 marks that a sample ran, distinguishing it from 0 for no cached zone or a dead
        // actor. For example, alerted boss AI gives 32|1|64 = 97.
        evidence=32|(alerted>0?1:0)|(hasTarget>0?2:0)|(exactPlayer>0?4:0)|(staticed>0?8:0)|(unclassified>0?16:0)|(boss>0?64:0);
        string example=exampleId.IsNone()?"unknown":$"{(PrefabRegistry.Current.TryKnown(examplePrefab,out PrefabInfo known)?known.Name:"unknown")}/{exampleId} owner={exampleOwner}";
        return $"coverage=partial_cached_zone examined={examined}/{records.Count} active_ai={active} unclassified={unclassified} alerted={alerted} has_target={hasTarget} boss_flagged_ai={boss} server_owned_targets_inspected={owned} exact_target_player={exactPlayer} server_owned_static_targets={staticed} non_server_target_unknown={nonServer} example={example} outside_sample=unknown";
    }
    /// <summary>
    /// Age reports "unknown" for never-set or future timestamps.
    /// </summary>
    private static string F(float n)=>n.ToString("F1",CultureInfo.InvariantCulture);private static string Point(Vector3 p)=>F(p.x)+","+F(p.y)+","+F(p.z);private static string Age(float now,float at)=>!float.IsNegativeInfinity(at)&&now>=at?F(now-at):"unknown";
    /// <summary>
    /// Sets the latch first, then swallows any secondary exception from disposing or logging.
    /// </summary>
    private void Fail(Exception error){_failed=true;try{Dispose();}catch{}try{DiagnosticLog.Write(_log,"PlayerActivity",CoreLogTopics.Scope,"Player-context diagnostics stopped; gameplay and combat policy continue unchanged.",new LogFields(),LogLevel.Error,false,error);}catch{}}
    /// <summary>
    /// The finally block clears every collection and counter even if releasing the lease throws.
    /// _next returns to 0 so the next enabled Tick can run at once; _failed and _world are left for
    /// Tick to manage.
    /// </summary>
    public void Dispose(){IDisposable lease=_lease;_lease=null;try{lease?.Dispose();}finally{_states.Clear();_targeted.Clear();_remove.Clear();Weather.Clear();_next=0;_cursor=0;_waitingPeer=null;_waitUntil=0;}}
    /// <summary>
    /// NegativeInfinity times mean "never happened"; Next of 0 means due immediately.
    /// </summary>
    private sealed class State{internal ZDOID Actor;internal string Role="none";internal ZDOID Target;internal int TargetPrefab;internal int NpcCursor;internal long DamageSource;internal long TargetedSource;internal string Signature="";internal float Next,DamageAt=float.NegativeInfinity,TargetedAt=float.NegativeInfinity,Written=float.NegativeInfinity;internal bool BossTarget,Sensed,Alerted;internal UnityEngine.Vector3 DamagePosition,TargetPosition;}
}
internal sealed class PlayerEquipment {
    private (int Right,int Left,int Chest,int Helmet,int Legs,int Shoulder,int Utility,(int RightBack,int LeftBack) Back) _items;
    private ZDOID _character=ZDOID.None;private string _text;
    /// <summary>
    /// Rebuilds the cached text only when the character id or any of the nine item hashes differs
    /// from the last call, and otherwise returns the same string instance.
    /// </summary>
    internal string Read(ZDO actor){(int Right,int Left,int Chest,int Helmet,int Legs,int Shoulder,int Utility,(int RightBack,int LeftBack) Back) items=(actor.GetInt(ZDOVars.s_rightItem,0),actor.GetInt(ZDOVars.s_leftItem,0),actor.GetInt(ZDOVars.s_chestItem,0),actor.GetInt(ZDOVars.s_helmetItem,0),actor.GetInt(ZDOVars.s_legItem,0),actor.GetInt(ZDOVars.s_shoulderItem,0),actor.GetInt(ZDOVars.s_utilityItem,0),(actor.GetInt(ZDOVars.s_rightBackItem,0),actor.GetInt(ZDOVars.s_leftBackItem,0)));if(_text==null||_character!=actor.m_uid||!_items.Equals(items)){_items=items;_character=actor.m_uid;_text=$"{items.Right}:{items.Left}:{items.Chest}:{items.Helmet}:{items.Legs}:{items.Shoulder}:{items.Utility}:{items.Back.RightBack}:{items.Back.LeftBack}";}return _text;}
}
}
