/*
 * Carries tamed animals through paired wood and stone portals after the player they follow, and
 * cancels that work when a teleport, session change or rule check intervenes. Peer positions come
 * from applied player data packets, and the host's position comes from its transform. Each player
 * gets a PlayerSample whose position history Tick scans for a crossing of a nearby portal trigger.
 * A crossing with consented follow bindings opens a PortalJourney that reserves the animals and
 * waits until the player is seen ready at the linked exit. Each animal then passes through
 * AnimalTransfer phases that hand ownership over through ObjectTransferAuthority, with at most one
 * placement per tick. Harmony prefixes and routed RPC observation cancel journeys on competing
 * teleports, and the static hooks reach the single live controller through _current.
 */
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.TameTravel.Models;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace HeimKit.Features.TameTravel;
internal sealed class TameTravelController:IDisposable
{
 /// <summary>
 /// _current is the instance the static Harmony and packet callbacks use, and the constructor
 /// refuses a second one. If more than MaxPeers ready peers are present, every journey is cancelled
 /// for that tick. MaxCandidatePlayersPerFrame peers are scanned per tick by a rotating cursor.
 /// MaxReservations caps reserved animals and MaxTransfers caps concurrent transfers.
 /// </summary>
 private static TameTravelController _current;const int MaxPeers=64;const int MaxCandidatePlayersPerFrame=8;const int MaxReservations=512;const int MaxTransfers=64;
 /// <summary>
 /// UpdateTransfer checks these phases in this order: source barrier echo and source state, one
 /// placement, destination barrier, ownership confirmation, then a two-second settle before the
 /// transfer finishes as confirmed.
 /// </summary>
 const int SourceBarrierPhase=0,PlacementPhase=1,DestinationBarrierPhase=2,ConfirmingPhase=3,SettledPhase=4;
 /// <summary>
 /// These are stable hashes of routed RPC method names. Observe compares incoming routed calls
 /// against them and returns early for any other method.
 /// </summary>
 static readonly int PongMethod=StringExtensionMethods.GetStableHashCode("RPC_Pong"),TeleportMethod=StringExtensionMethods.GetStableHashCode("RPC_TeleportTo"),TeleportPlayerMethod=StringExtensionMethods.GetStableHashCode("RPC_TeleportPlayer"),CommandMethod=StringExtensionMethods.GetStableHashCode("Command"),SayMethod=StringExtensionMethods.GetStableHashCode("Say"),ChatMethod=StringExtensionMethods.GetStableHashCode("ChatMessage");
 /// <summary>
 /// Sorting by animal identity gives BeginJourney a repeatable follower order, so the same animals
 /// are kept when MaxFollowersPerTraversal cuts the list short.
 /// </summary>
 static readonly Comparison<FollowBinding> BindingOrder=static(a,b)=>NativeIdentity.Compare(a.Animal,b.Animal);
 IDisposable _packets;TameTravelLocalActions _localActions;
 /// <summary>
 /// _fail is the module's error sink, used by the static callbacks and the routed message
 /// subscription.
 /// </summary>
 readonly TameTravelSettings _settings;readonly ManualLogSource _log;readonly PlayerServices _players;readonly Action<Exception> _fail;readonly TameTravelRules _rules;readonly TameTravelCommands _commands;readonly TameTravelStops _stops;readonly ObjectTransferAuthority _authority;readonly TameTravelPlacement _placement;readonly TameTravelFollowing _following;readonly TameTravelDiagnostics _diagnostics;readonly IDisposable _messages;
 bool _disposed;
 /// <summary>
 /// _samples is keyed by peer uid, or the owner id for the host, and _transfers is keyed by animal
 /// id. _reserved holds every animal queued or transferring, and TameOrders.TravelBusy and the
 /// command layer treat these as busy. _messagesSeen deduplicates routed chat by sender and message
 /// id. The remaining lists are reused snapshots, so collections can change while being iterated
 /// without a new list each tick.
 /// </summary>
 readonly Harmony _hooks=new("heimkit.tametravel.traversal");readonly Dictionary<long,PlayerSample> _samples=new();readonly Dictionary<ZDOID,AnimalTransfer> _transfers=new();readonly HashSet<ZDOID> _reserved=new();readonly Dictionary<(long,long),float> _messagesSeen=new();readonly List<(long,long)> _expiredMessages=new();readonly List<ZNetPeer> _readyPeers=new();readonly List<KeyValuePair<long,PlayerSample>> _sampleSnapshot=new();readonly List<AnimalTransfer> _transferSnapshot=new();readonly List<FollowBinding> _bindingSnapshot=new();readonly List<ZDO> _portalSnapshot=new();readonly List<FollowBinding> _orderedBindings=new();readonly List<AnimalTransfer> _cancelTransfers=new();
 internal TameTravelGuestSummons GuestSummons{get;private set;}
 /// <summary>
 /// Builds collaborators in dependency order. Each try block disposes what was already created if a
 /// later step throws, then rethrows.
 /// </summary>
 public TameTravelController(TameTravel module,TameTravelSettings settings,ManualLogSource log,PlayerServices players)
 {
  _settings=settings;_log=log;_players=players;
  _fail=module.Fail;_rules=new(players.Presence);
  _diagnostics=new(log,settings.DebugLogging);
  _authority=new(players.Presence,module.Fail,"TameTravel");
  try{_placement=new(_rules);}
  catch{_authority.Dispose();throw;}
  try
  {_following=new(_rules,settings,_authority,_diagnostics,log,module.Fail);}
  catch{ModuleCleanup.Run(log,"TameTravel",()=>_placement.Dispose(),()=>_authority.Dispose());throw;}
  _stops=new(_authority,_following,players.Presence,log);
  // The busy callback lets commands refuse animals reserved for a portal trip or in the middle of
  // an ownership change.
  _commands=new(_rules,settings,log,id=>_reserved.Contains(id)||_following.ChangingOwners(id),_following.Command,_diagnostics,_stops);
  try
  {
   // This check sits inside the try so the catch runs cleanup. _current is only cleared there when
   // it already points at this instance, so an active controller is left in place.
   if(_current!=null)throw new InvalidOperationException("TameTravel traversal observer is already active.");
   _current=this;
   // HarmonyMethod passed as the second argument is a prefix. CompetingTeleport therefore runs
   // before any player teleport and AdministrativeTeleport before a chat-issued teleport, and
   // journeys are cancelled before positions jump.
   _hooks.Patch(AccessTools.Method(typeof(Player),"TeleportTo"),new HarmonyMethod(typeof(TameTravelController),nameof(CompetingTeleport)));
   _hooks.Patch(AccessTools.Method(typeof(Chat),"TeleportPlayer"),new HarmonyMethod(typeof(TameTravelController),nameof(AdministrativeTeleport)));
   // BeginData captures the peer's character revision and emote before player data is applied, and
   // AfterPlayerData compares against that capture.
   _packets=IncomingPackets.RegisterData<(ZNetPeer Peer,ZDO Character,uint Revision,int Emote)>(BeginData,AfterPlayerData,null,null,_fail,true,null);
   GuestSummons=new(settings,_rules,_authority,_commands,_following,log,module.Fail);
   // Local actions are only created when a player hosts the session.
   if(players.PlayerHosted)_localActions=new(this,settings,module.Fail);
   _messages=players.RoutedMessages.Subscribe(Observe,module.Fail);
   // The tame commands read these hooks: pets go through this controller's commands, reserved and
   // owner-changing animals are busy, and confirmed follow bindings name their follower.
   TameOrders.TravelPet=_commands.Pet;TameOrders.TravelBusy=id=>_reserved.Contains(id)||_following.ChangingOwners(id);TameOrders.TravelFollower=(animal,character)=>_commands.Bindings.TryGetValue(animal,out var b)&&!b.Pending&&b.Order==TameOrder.Follow&&b.Character==character;TameOrders.HostFollowStopMeters=settings.FollowStopDistanceMeters.Value;
  }
  catch
  {
   if(ReferenceEquals(_current,this))_current=null;
   // Cleanup uses null-conditional calls because the failure may come before _packets,
   // _localActions or GuestSummons were assigned.
   ModuleCleanup.Run(log,"TameTravel",()=>_packets?.Dispose(),()=>_hooks.UnpatchSelf(),()=>_localActions?.Dispose(),()=>GuestSummons?.Dispose(),()=>_following.Dispose(),()=>_placement.Dispose(),()=>_authority.Dispose());
   throw;
  }
 }
 /// <summary>
 /// A missing GuestSummons or local action set counts as idle. Otherwise every reservation,
 /// transfer and authority operation must be gone.
 /// </summary>
 internal bool Idle=>(GuestSummons?.Idle??true)&&_localActions?.Summons.Pending!=true&&_reserved.Count==0&&_transfers.Count==0&&_authority.Idle;
 /// <summary>
 /// _placementUsed limits each Tick to one placement search across all transfers. _holdNewWork
 /// stops new journeys, pending witness resolution and new summons, while existing journeys and
 /// transfers keep running.
 /// </summary>
 bool _placementUsed,_holdNewWork;
 internal bool AcceptSummons=>!_holdNewWork;
 /// <summary>
 /// A summoner must be the local player and must pass the actor checks.
 /// </summary>
 internal bool SummonerReady(TameTravelActor host)=>host.IsLocal&&_rules.ActorRejection(host,out _,true)==null;
 internal void RecordSummonMove(ZDOID character,ZDOID animal,Vector3 point)=>TameTravelDiagnostics.SummonMove(_settings,_log,character,animal,point);
 internal void SummonsArrived(int count,Player player){if(count>0)HeimKit.Core.Diagnostics.DiagnosticLog.Write(_log,"TameTravel",TameTravelLogTopics.Travel,$"{player.GetPlayerName()} arrived with {count} Dead Raiser summon(s).",default,LogLevel.Info);}
 /// <summary>
 /// The same flag is set on following and on this controller in one assignment.
 /// </summary>
 internal void HoldNewWork(bool hold)=>_following.HoldNewWork=_holdNewWork=hold;
 public void Tick(float now)
 {
  // The scheduler lets processing run at most every quarter second, so every timeout below is
  // measured against the passed-in now.
  if(!ModuleScheduler.Current.Due(this,"processing",now,0.25f))return;
  _localActions?.Summons.Expire();
  GuestSummons?.Tick(now,!_holdNewWork);
  using var measurement=_diagnostics.OptionalEnabled?_diagnostics.Measure(now,()=>_samples.Count+_following.Count):null;
  _expiredMessages.Clear();
  // Entries older than 30 seconds are collected first and removed in a second pass, because a
  // Dictionary cannot be modified while it is enumerated.
  foreach(var entry in _messagesSeen)if(now-entry.Value>30f)_expiredMessages.Add(entry.Key);
  foreach(var key in _expiredMessages)_messagesSeen.Remove(key);
  var peers=_readyPeers;peers.Clear();
  for(var i=0;i<_players.Presence.Peers.Count;i++)
  {
   var peer=_players.Presence.Peers[i];
   if(!peer.IsReady())continue;
   peers.Add(peer);
   // Once the ready list passes 64 peers, all journeys are cancelled and the rest of this tick is
   // skipped, including the following and authority ticks.
   if(peers.Count>MaxPeers)
   {
    ClearJourneys();
    return;
   }
  }
  _sampleSnapshot.Clear();
  // Samples are copied first because the loop removes entries from _samples.
  foreach(var entry in _samples)_sampleSnapshot.Add(entry);
  foreach(var pair in _sampleSnapshot)
  {
   // A sample is cancelled and dropped when its remote peer is no longer ready, its character
   // differs from the traveller's, or the actor is rejected. Local samples skip the peer check.
   if(!pair.Value.Traveller.IsLocal&&!ContainsPeer(peers,pair.Value.Traveller.Remote)||pair.Value.Character!=pair.Value.Traveller.Character||_rules.ActorRejection(pair.Value.Traveller,out _,true)!=null)
   {
    Cancel(pair.Value,now,"session_or_competing_teleport");
    _samples.Remove(pair.Key);
   }
  }
  _stops.Tick(now);
  _commands.Tick(now);
  // The host sends no player data packets, so its journey advances from the transform each tick.
  // This is a non-fresh observation: it can cancel or time out the journey, but it never records
  // arrival.
  if(TameTravelActor.TryLocal(Player.m_localPlayer,out var localHost)&&_samples.TryGetValue(localHost.Owner,out var localSample)&&localSample.Journey!=null)UpdateJourney(localSample,((Component)localHost.Local).transform.position,now,now,false);
  // Peers are scanned round robin from _cursor. With 20 ready peers and _cursor at 16, this tick
  // visits 16 to 19 and 0 to 3, and the cursor then moves to 4.
  var count=Math.Min(MaxCandidatePlayersPerFrame,peers.Count);
  for(var n=0;n<count;n++)
  {
   var peer=peers[(_cursor+n)%peers.Count];var actor=(TameTravelActor)peer;var rejection=_rules.ActorRejection(actor,out var z,true);
   _diagnostics.ActorGate(actor,rejection);
   if(rejection!=null)continue;
   // A peer's first accepted tick only creates the sample, using its current position as the
   // baseline. Crossings are judged from later observations.
   if(!_samples.TryGetValue(peer.m_uid,out var sample))
   {
    _samples.Add(peer.m_uid,new(){Traveller=actor,Character=peer.m_characterID,Position=z.GetPosition(),Time=now,Emote=z.GetInt(ZDOVars.s_emoteID)});
    continue;
   }
   // A sample that belongs to a different actor or character is skipped this tick.
   if(!sample.Traveller.Matches(actor)||sample.Character!=peer.m_characterID)continue;
   // No portal is crossed indoors. Any journey is cancelled, any pending witness is dropped, and
   // only the baseline is moved.
   if(Character.InInterior(z.GetPosition()))
   {
    if(sample.Journey!=null)Cancel(sample,now,"session_or_competing_teleport");
    sample.PendingPortal=null;
    sample.Position=z.GetPosition();
    sample.Time=now;
    continue;
   }
   // An overflow of the bounded position history means observations were lost. The journey is
   // cancelled, and the first surviving observation only becomes the new baseline instead of being
   // tested as a crossing.
   var overflow=sample.Positions.Overflowed;
   if(overflow)
   {
    Cancel(sample,now,"position_history_overflow",z.GetPosition());
    sample.Positions.AcknowledgeOverflow();
    if(_diagnostics.SelectionEnabled)_diagnostics.Traversal(actor,"position_history","overflow_reset",null,null,null,true,false,null);
   }
   var bindings=_bindingSnapshot;bindings.Clear();
   // Only confirmed bindings for this actor's current character can start a journey.
   foreach(var b in _commands.Bindings.Values)if(!b.Pending&&b.Traveller.Matches(actor)&&b.Character==sample.Character)bindings.Add(b);
   if(bindings.Count>0&&sample.Journey==null&&sample.Positions.Count==0&&_diagnostics.SelectionEnabled&&_diagnostics.TraversalReady(actor,"source_observation","awaiting_owner_position",null,null,false))
     _diagnostics.Traversal(actor,"source_observation","awaiting_owner_position",null,null,new (string,object)[]{("followers",bindings.Count)},false,true,_diagnostics.VerboseAfterNormalEnabled?new (string,object)[]{("last_observation_age_s",now-sample.Time)}:null);
   List<ZDO> records=null;var queried=false;
   // Each queued observation is judged against the previous baseline and then becomes the new
   // baseline.
   while(sample.Positions.Take(out var current))
   {
    if(overflow)
    {
     sample.Position=current.Position;sample.Time=current.Time;overflow=false;
     continue;
    }
    if(sample.Journey!=null)
    {
     // During a journey, an observation more than two seconds old cancels the journey instead of
     // being trusted for arrival.
     if(now-current.Time>2f)
      Cancel(sample,now,"stale_position_observation",current.Position);
     else UpdateJourney(sample,current.Position,current.Time,now,true);
    }
    else if(!_holdNewWork&&bindings.Count>0)
    {
     // While a portal witness is pending it takes the observation. ResolvePortal returns true on
     // every path, so the crossing test below does not also run.
     if(sample.PendingPortal!=null&&ResolvePortal(sample,current,now,bindings))
     {
      sample.Position=current.Position;sample.Time=current.Time;
      continue;
     }
     var age=now-current.Time;var gap=current.Time-sample.Time;
     var moved=(current.Position-sample.Position).sqrMagnitude;
     var sourceRejection=TameTravelTraversalRules.SourceRejection(age,gap,moved);
     // pointOnly covers a sample gap where time has not run backwards. The segment is not usable,
     // so TryEnter only tests whether the current point lies inside a trigger.
     var pointOnly=sourceRejection=="source_sample_gap"&&current.Time>=sample.Time;
     if(sourceRejection!=null&&_diagnostics.SelectionEnabled&&_diagnostics.TraversalReady(actor,"source_observation",sourceRejection,null,null,false))
       _diagnostics.Traversal(actor,"source_observation",sourceRejection,null,null,null,false,true,_diagnostics.VerboseAfterNormalEnabled?new (string,object)[]{("before",sample.Position),("after",current.Position),("gap_s",gap),("age_s",age),("fresh_point_only",pointOnly)}:null);
     if(sourceRejection==null||pointOnly)
     {
      // BlockedUntil is the three-second cooldown set whenever a journey ends or is cancelled.
      if(now>=sample.BlockedUntil)TryEnter(sample,z,current,now,bindings,ref records,ref queried,pointOnly);
      else if(_diagnostics.SelectionEnabled&&_diagnostics.TraversalReady(actor,"source_observation","cooldown",null,null,false))
       _diagnostics.Traversal(actor,"source_observation","cooldown",null,null,null,false,true,_diagnostics.VerboseAfterNormalEnabled?new (string,object)[]{("remaining_s",sample.BlockedUntil-now)}:null);
     }
    }
    sample.Position=current.Position;
    sample.Time=current.Time;
   }
   if(bindings.Count==0)sample.PendingPortal=null;
   else if(!_holdNewWork&&sample.PendingPortal!=null) ResolvePortal(sample,new(sample.Position,sample.Time,default),now,bindings);
   // After draining, the live record position advances the journey as a non-fresh check for
   // timeouts and destination range.
   if(sample.Journey!=null)UpdateJourney(sample,z.GetPosition(),now,now,false);
  }
  if(peers.Count>0)_cursor=(_cursor+count)%peers.Count;
  _following.Tick(now);
  _authority.Tick(now);
  _placementUsed=false;
  _transferSnapshot.Clear();
  foreach(var transfer in _transfers.Values)_transferSnapshot.Add(transfer);
  // Transfers are snapshotted because FinishTransfer removes them from _transfers.
  foreach(var transfer in _transferSnapshot)
   UpdateTransfer(transfer,now);
  foreach(var sample in _samples.Values)
  {
   var journey=sample.Journey;if(journey==null)continue;
   // A journey with an empty follower queue completes only after its last transfer has finished.
   if(journey.Followers.Count==0)
   {
    if(!HasTransfer(journey))Complete(sample,now);
    continue;
   }
   if(_transfers.Count>=MaxTransfers)break;
   if(!_rules.Actor(journey.Traveller,out var travellerZdo))continue;
   // After arrival, no new animal starts while the traveller breaks the destination rules.
   // UpdateJourney decides whether that cancels the journey.
   if(journey.Arrived>=0&&TameTravelTraversalRules.DestinationRejection((journey.Traveller.Position(travellerZdo)-journey.Exit).sqrMagnitude,now-journey.Entered,_settings.TravelWindowSeconds.Value,false)!=null)continue;
   // One follower is dequeued per journey per tick and checked again. It must still be a valid
   // animal, keep follow authority unless it is waiting, keep unchanged consent, and stay within
   // FollowerRangeMeters of the source portal.
   var id=journey.Followers.Dequeue();var record=ZDOMan.instance.GetZDO(id);
   var waiting=journey.Waiting.Contains(id);
   var rejection=_rules.AnimalRejection(record,false);
   if(rejection==null&&!waiting&&!_commands.FollowingAuthorized(id,journey.Traveller,journey.Character,journey.Name))rejection="follow_authorization_ended";
   if(rejection==null&&!TameTravelCommandRules.ConsentValid(waiting?TameOrder.Wait:TameOrder.Follow,record.GetString(ZDOVars.s_follow),journey.Name))rejection="follow_state_changed";
   if(rejection==null&&(record.GetPosition()-journey.SourcePosition).sqrMagnitude>_settings.FollowerRangeMeters.Value*_settings.FollowerRangeMeters.Value)rejection="animal_left_source_range";
   // A rejected follower leaves the journey and frees its reservation. Its reason is kept as the
   // journey's end reason.
   if(rejection!=null)
   {
    journey.EndReason=rejection;_reserved.Remove(id);
    if(_diagnostics.SelectionEnabled&&_diagnostics.TraversalReady(journey.Traveller,"transfer_start",rejection,journey.Source,id,true))
     _diagnostics.Traversal(journey.Traveller,"transfer_start",rejection,journey.Source,id,null,true,true,_diagnostics.VerboseAfterNormalEnabled?new (string,object)[]{("animal_position",record?.GetPosition()),("source_position",journey.SourcePosition)}:null);
    continue;
   }
   var transfer=new AnimalTransfer(){Record=record,Id=id,Journey=journey,Started=now,PhaseTime=now,Waiting=waiting};
   // A successful acquisition ends the loop, so at most one new transfer begins per tick across
   // all journeys.
   _transfers.Add(id,transfer);
   if(_authority.Acquire(transfer,now,out var failure,false))break;
   _transfers.Remove(id);
   // For a local traveller, a previous owner that is not yet ready or reachable only puts the
   // animal back in the queue. Any other failure drops the animal and stops starting transfers
   // this tick.
   if(journey.Traveller.IsLocal&&(failure=="previous_owner_not_ready"||failure=="previous_owner_transport_unavailable"))
    journey.Followers.Enqueue(id);
   else
   {
    journey.EndReason="authority_acquisition_unavailable";_reserved.Remove(id);
    if(_diagnostics.SelectionEnabled&&_diagnostics.TraversalReady(journey.Traveller,"transfer_start",journey.EndReason,journey.Source,id,true))
     _diagnostics.Traversal(journey.Traveller,"transfer_start",journey.EndReason,journey.Source,id,null,true,true,_diagnostics.VerboseAfterNormalEnabled?new (string,object)[]{("owner",record.GetOwner()),("data_revision",record.DataRevision)}:null);
    break;
   }
  }
  _diagnostics.Observe(now,_commands.Bindings.Count,_reserved.Count,_transfers.Count);
 }
 /// <summary>
 /// Matches by reference against this tick's ready peers.
 /// </summary>
 static bool ContainsPeer(List<ZNetPeer> peers,ZNetPeer expected)
 {foreach(var peer in peers)if(ReferenceEquals(peer,expected))return true;return false;}
 bool HasTransfer(PortalJourney journey){foreach(var transfer in _transfers.Values)if(ReferenceEquals(transfer.Journey,journey))return true;return false;}
 /// <summary>
 /// True when any binding was consented at or before the observation time, so a command issued
 /// after a crossing cannot apply to it.
 /// </summary>
 static bool HasConsent(List<FollowBinding> bindings,float time){foreach(var binding in bindings)if(binding.Consent<=time)return true;return false;}
 /// <summary>
 /// Tests whether an observed move entered a portal. The nearby portal query runs once per sample
 /// per tick and is shared through records and queried by every observation drained that tick.
 /// </summary>
 void TryEnter(PlayerSample sample,ZDO actor,PositionObservation observation,float now,List<FollowBinding> bindings,ref List<ZDO> records,ref bool queried,bool pointOnly=false)
 {
  if(!HasConsent(bindings,observation.Time))return;
  var current=observation.Position;
  if(!queried)
  {
   // A null scope is reported as scope_over_capacity, and no portal is chosen.
   var scope=TameTravelRules.Nearby(current,static(z,_)=>z.GetPrefab()==StringExtensionMethods.GetStableHashCode("portal_wood")||z.GetPrefab()==StringExtensionMethods.GetStableHashCode("portal_stone"));
   _portalSnapshot.Clear();
   if(scope!=null)
    foreach(var z in scope)if(z.GetPrefab()==StringExtensionMethods.GetStableHashCode("portal_wood")||z.GetPrefab()==StringExtensionMethods.GetStableHashCode("portal_stone"))_portalSnapshot.Add(z);
   records=scope==null?null:_portalSnapshot;
   queried=true;
  }
  if(records==null)
  {
   if(_diagnostics.SelectionEnabled)
    _diagnostics.Traversal(sample.Traveller,"source_entry","scope_over_capacity",null,null,null,false,false,null);
   return;
  }
  var supported=0;var crossings=0;var paired=0;var candidates=0;ZDO only=null,source=null,match=null;
  foreach(var z in records)
  {
   // The last used portal is ignored while the player still stands in its trigger, which prevents
   // an immediate re-entry. Once the player has left it, the entry is cleared.
   if(z.m_uid==sample.ReentryPortal)
   {
    if(TameTravelRules.Crossed(z,actor,current,current))continue;
    sample.ReentryPortal=ZDOID.None;
   }
   // Only portals within 10 metres count as candidates (100 is the squared distance).
   if((z.GetPosition()-current).sqrMagnitude>=100f)continue;
   candidates++;only=z;
   if(TameTravelRules.Portal(z)==null)continue;
   supported++;
   // A crossing means the segment from the baseline to the current point, or only the current
   // point when pointOnly is set.
   if(!TameTravelRules.Crossed(z,actor,pointOnly?current:sample.Position,current))continue;
   crossings++;source=z;
   if(PortalPairRejection(z,out _)==null)
   {
    paired++;match=z;
   }
  }
  // A single validly paired crossing wins even if other crossings exist; otherwise exactly one
  // crossing is required. For example, two crossings with one paired picks the paired portal, and
  // two unpaired crossings are ambiguous.
  if(paired==1)source=match;
  else if(paired>1||crossings!=1)
  {
   if(_diagnostics.SelectionEnabled)
   {
    // The reported reason is the most specific failure, in this order: ambiguous trigger,
    // supported portals none of which were crossed, only ineligible portals nearby, or no portal
    // at all.
    var reason=paired>1||crossings>1?"ambiguous_trigger":supported>0?"outside_trigger":candidates>0?"source_portal_ineligible":"no_portal_nearby";
    if(_diagnostics.TraversalReady(sample.Traveller,"source_entry",reason,candidates==1?only.m_uid:(ZDOID?)null,null,false))
      _diagnostics.Traversal(sample.Traveller,"source_entry",reason,candidates==1?only.m_uid:(ZDOID?)null,null,new (string,object)[]{("pos",current),("followers",bindings.Count)},false,true,_diagnostics.VerboseAfterNormalEnabled?new (string,object)[]{("portals",candidates),("supported_portals",supported),("creator",candidates==1?only.GetLong(ZDOVars.s_creator):(long?)null),("trigger_matches",crossings),("paired_trigger_matches",paired)}:null);
   }
   return;
  }
  var rejection=PortalPairRejection(source,out var pairedDestination);
  if(rejection!=null)
   _diagnostics.PortalPair(sample.Traveller,source,pairedDestination,rejection);
  // A lone crossing with a waitable pair rejection is stored as a witness holding the portal's id,
  // link, tag, pose and observation. ResolvePortal can then start the journey once the pair
  // becomes valid.
  if(rejection!=null&&TameTravelPortalRules.CanWait(rejection))
   sample.PendingPortal=new(){Source=source,SourceId=source.m_uid,Destination=source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal),Tag=source.GetString(ZDOVars.s_tag),Position=source.GetPosition(),Rotation=source.GetRotation(),Observation=observation};
  if(rejection==null)BeginJourney(sample,source,pairedDestination,observation,now,bindings,pointOnly?"fresh_inside_after_gap":"owner_position_history");
 }
 /// <summary>
 /// Creates the journey and reserves its followers. nativeExit comes from the host's own teleport.
 /// Otherwise the exit is the destination position, pushed forward by the source portal's exit
 /// distance and raised one metre.
 /// </summary>
 void BeginJourney(PlayerSample sample,ZDO portalSource,ZDO destination,PositionObservation observation,float now,List<FollowBinding> bindings,string mode,Vector3? nativeExit=null)
 {
  var current=observation.Position;
  var portal=TameTravelRules.Portal(portalSource);
  var journey=new PortalJourney{Traveller=sample.Traveller,Character=sample.Character,Name=sample.Traveller.Name,Source=portalSource.m_uid,Destination=destination.m_uid,SourcePosition=portalSource.GetPosition(),DestinationPosition=destination.GetPosition(),SourceRotation=portalSource.GetRotation(),DestinationRotation=destination.GetRotation(),Tag=portalSource.GetString(ZDOVars.s_tag),Exit=nativeExit??destination.GetPosition()+destination.GetRotation()*Vector3.forward*portal.m_exitDistance+Vector3.up,Entered=observation.Time};
  var range=_settings.FollowerRangeMeters.Value;
  _orderedBindings.Clear();
  // Only bindings consented at or before the entry observation are eligible.
  foreach(var current_binding in bindings)
   if(current_binding.Consent<=observation.Time)_orderedBindings.Add(current_binding);
  _orderedBindings.Sort(BindingOrder);
  foreach(var binding in _orderedBindings)
  {
   // Stops at MaxFollowersPerTraversal or when the reservation cap across all journeys is reached.
   if(journey.Followers.Count>=_settings.MaxFollowersPerTraversal.Value||_reserved.Count>=MaxReservations)break;
   // Skips bindings that were replaced or removed after the snapshot was taken.
   if(!_commands.Bindings.TryGetValue(binding.Animal,out var current_binding)||!ReferenceEquals(current_binding,binding))continue;
   var record=ZDOMan.instance.GetZDO(binding.Animal);
   var rejection=_rules.AnimalRejection(record,false);
   if(rejection==null&&!TameTravelCommandRules.ConsentValid(binding.Order,record.GetString(ZDOVars.s_follow),binding.Name))rejection="follow_changed";
   if(rejection==null&&(_reserved.Contains(binding.Animal)||_following.ChangingOwners(binding.Animal)))rejection="animal_handoff_busy";
   // Animals must be within FollowerRangeMeters of both the player and the source portal.
   if(rejection==null&&(record.GetPosition()-current).sqrMagnitude>range*range)rejection="animal_outside_player_range";
   if(rejection==null&&(record.GetPosition()-portalSource.GetPosition()).sqrMagnitude>range*range)rejection="animal_outside_portal_range";
   if(rejection!=null)
   {
    if(_diagnostics.SelectionEnabled&&_diagnostics.TraversalReady(sample.Traveller,"follower_entry",rejection,portalSource.m_uid,binding.Animal,false))
     _diagnostics.Traversal(sample.Traveller,"follower_entry",rejection,portalSource.m_uid,binding.Animal,new (string,object)[]{("pos",current)},false,true,_diagnostics.VerboseAfterNormalEnabled?new (string,object)[]{("animal_position",record?.GetPosition()),("portal_position",portalSource.GetPosition()),("maximum_range_m",range),("order",binding.Order)}:null);
    continue;
   }
   // An accepted animal stops following and is reserved. For a wait order its binding is removed,
   // so a wait covers exactly one portal trip, and Waiting makes later checks use wait consent
   // instead of follow authority.
   journey.Followers.Enqueue(binding.Animal);
   if(binding.Order==TameOrder.Wait)journey.Waiting.Add(binding.Animal);
   _following.Stop(binding.Animal,"portal_reserved",false);
   _reserved.Add(binding.Animal);
   if(binding.Order==TameOrder.Wait)_commands.Bindings.Remove(binding.Animal);
  }
  // A journey is stored only when at least one animal was reserved. Otherwise nothing changes and
  // no cooldown is set.
  if(journey.Followers.Count>0)
  {
   sample.Journey=journey;
   _diagnostics.Entry(journey,mode);
   TameTravelCommands.Feedback(sample.Traveller,"Portal trip detected; move clear and stay within 48 metres of the destination exit until animal arrival is confirmed.");
  }
 }
 /// <summary>
 /// Gathers the link facts between a portal and its connection and lets
 /// TameTravelPortalRules.PairRejection turn them into a reason, or null when the pair is usable. A
 /// missing destination is passed as NaN distance, and the out parameter can be null.
 /// </summary>
 internal static string PortalPairRejection(ZDO source,out ZDO destination)
 {
  var destinationId=source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
  destination=ZDOMan.instance.GetZDO(destinationId);
  return TameTravelPortalRules.PairRejection(!destinationId.IsNone(),destination!=null,TameTravelRules.PortalRejection(destination),destination?.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)==source.m_uid,source.GetString(ZDOVars.s_tag),destination?.GetString(ZDOVars.s_tag)??"",destination==null?float.NaN:(source.GetPosition()-destination.GetPosition()).sqrMagnitude,ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals));
 }
 /// <summary>
 /// Re-examines a stored witness. Every path returns true, so the caller treats the observation as
 /// handled whenever a witness is pending.
 /// </summary>
 bool ResolvePortal(PlayerSample sample,PositionObservation current,float now,List<FollowBinding> bindings)
 {
  var witness=sample.PendingPortal;var source=witness.Source;
  string rejection=null;
  // The witness is dropped when it has expired or when its source record was replaced, lost its
  // portal, changed tag, moved more than a centimetre (0.0001 squared) or turned more than 0.01
  // degrees.
  if(!TameTravelPortalRules.WitnessValid(now-witness.Observation.Time))rejection="source_witness_expired";
  else if(source.m_uid!=witness.SourceId||ZDOMan.instance.GetZDO(witness.SourceId)!=source||TameTravelRules.Portal(source)==null||source.GetString(ZDOVars.s_tag)!=witness.Tag||(source.GetPosition()-witness.Position).sqrMagnitude>0.0001f||Quaternion.Angle(source.GetRotation(),witness.Rotation)>0.01f)rejection="witnessed_portal_changed";
  var currentDestination=rejection==null?source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal):ZDOID.None;
  // A link recorded when the witness was taken must still be the same. A link that was empty then
  // may be filled in later.
  if(rejection==null&&!witness.Destination.IsNone()&&witness.Destination!=currentDestination)rejection="witnessed_link_changed";
  if(rejection!=null)
  {
   sample.PendingPortal=null;
   if(_diagnostics.SelectionEnabled)
    _diagnostics.Traversal(sample.Traveller,"source_pair_wait",rejection,witness.SourceId,null,null,false,false,null);
   return true;
  }
  if(witness.Destination.IsNone()&&!currentDestination.IsNone())witness.Destination=currentDestination;
  var resolvedRejection=PortalPairRejection(source,out var resolvedDestination);
  if(resolvedRejection!=null)_diagnostics.PortalPair(sample.Traveller,source,resolvedDestination,resolvedRejection);
  if(resolvedRejection!=null&&!TameTravelPortalRules.CanWait(resolvedRejection)){sample.PendingPortal=null;return true;}
  // Observations older than two seconds leave the witness waiting without judging movement.
  if(now-current.Time>2f)return true;
  var inside=false;
  if(resolvedDestination!=null&&TameTravelRules.Portal(resolvedDestination)!=null)
  {
   // inside means within 3 metres horizontally (9 squared) and 4 metres vertically of the
   // destination exit.
   var exit=resolvedDestination.GetPosition()+resolvedDestination.GetRotation()*Vector3.forward*TameTravelRules.Portal(source).m_exitDistance+Vector3.up;
   var delta=current.Position-exit;
   inside=new Vector2(delta.x,delta.z).sqrMagnitude<=9f&&Math.Abs(delta.y)<=4f;
  }
  // Moving more than 12 metres (144 squared) from the witnessed portal without being at the exit
  // abandons the witness.
  if(!inside&&(current.Position-witness.Position).sqrMagnitude>144f)
  {
   sample.PendingPortal=null;
   if(_diagnostics.SelectionEnabled)
    _diagnostics.Traversal(sample.Traveller,"source_pair_wait","movement_outside_witnessed_endpoints",source.m_uid,null,null,false,false,null);
   return true;
  }
  // A pair rejection that can still wait keeps the witness for the next observation.
  if(resolvedRejection!=null)return true;
  sample.PendingPortal=null;
  // The journey starts from the original witness observation, so its entry time and consent
  // cut-off belong to the crossing. The current position is then checked as a fresh arrival.
  BeginJourney(sample,source,resolvedDestination,witness.Observation,now,bindings,"retained_source_witness");
  if(sample.Journey!=null)UpdateJourney(sample,current.Position,current.Time,now,true);
  return true;
 }
 /// <summary>
 /// True only while both portals still exist and link to each other, carry the journey's tag, and
 /// stay within a centimetre and 0.01 degrees of their recorded pose, and portals are allowed
 /// globally.
 /// </summary>
 bool Pair(PortalJourney j)
 {
  var s=ZDOMan.instance.GetZDO(j.Source);var d=ZDOMan.instance.GetZDO(j.Destination);
  return TameTravelRules.Portal(s)!=null&&TameTravelRules.Portal(d)!=null&&s.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)==j.Destination&&d.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)==j.Source&&s.GetString(ZDOVars.s_tag)==j.Tag&&d.GetString(ZDOVars.s_tag)==j.Tag&&(s.GetPosition()-j.SourcePosition).sqrMagnitude<.0001f&&(d.GetPosition()-j.DestinationPosition).sqrMagnitude<.0001f&&Quaternion.Angle(s.GetRotation(),j.SourceRotation)<.01f&&Quaternion.Angle(d.GetRotation(),j.DestinationRotation)<.01f&&!ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals);
 }
 /// <summary>
 /// Advances a journey from one player position. Before arrival, only fresh observations at the
 /// exit can record arrival, and the travel window cancels a late journey. After arrival, the
 /// player must keep to the destination rules until Ready, which gates placement.
 /// </summary>
 void UpdateJourney(PlayerSample sample,Vector3 p,float observedAt,float now,bool fresh)
 {
  var j=sample.Journey;
  if(!Pair(j)||j.Character!=sample.Traveller.Character||j.Name!=sample.Traveller.Name){Cancel(sample,now,"pair_or_actor_changed",p);return;}
  var r=p-j.Exit;var atExit=new Vector2(r.x,r.z).sqrMagnitude<=9f&&Math.Abs(r.y)<=4f;
  if(j.Arrived<0)
  {
   // TravelWindowSeconds counts from the entry observation, not from this call.
   if(now-j.Entered>_settings.TravelWindowSeconds.Value)
   {Cancel(sample,now,"arrival_timeout",p);return;}
   if(!fresh)return;
   var arrivalRejection=TameTravelTraversalRules.ArrivalRejection(atExit,observedAt-j.Entered,(p-j.SourcePosition).sqrMagnitude);
   // An arrival that is too early keeps waiting instead of cancelling.
   if(arrivalRejection=="arrival_too_early")
   {
    if(_diagnostics.SelectionEnabled&&_diagnostics.TraversalReady(j.Traveller,"arrival",arrivalRejection,j.Source,null,false))
     _diagnostics.Traversal(j.Traveller,"arrival",arrivalRejection,j.Source,null,new (string,object)[]{("pos",p)},false,true,_diagnostics.VerboseAfterNormalEnabled?new (string,object)[]{("entry_age_s",observedAt-j.Entered),("expected_exit",j.Exit)}:null);
    return;
   }
   if(arrivalRejection!=null)
   {
    Cancel(sample,now,arrivalRejection,p);
    return;
   }
   if(atExit)
   {
    j.Arrived=observedAt;
    if(_diagnostics.SelectionEnabled&&_diagnostics.TraversalReady(j.Traveller,"arrival","linked_exit_observed",j.Source,null,true))
     _diagnostics.Traversal(j.Traveller,"arrival","linked_exit_observed",j.Source,null,new (string,object)[]{("pos",p)},true,true,_diagnostics.VerboseAfterNormalEnabled?new (string,object)[]{("expected_exit",j.Exit),("entry_age_s",observedAt-j.Entered)}:null);
   }
  }
  else
  {
   var rejection=TameTravelTraversalRules.DestinationRejection(r.sqrMagnitude,now-j.Entered,_settings.TravelWindowSeconds.Value,j.Moved>0);
   if(rejection!=null){Cancel(sample,now,rejection,p);return;}
   // Placement access toward the exit is warmed at most once per second, only until the journey is
   // ready and only while the exit zone is loaded.
   if(!j.Ready&&now-j.PathWarmed>=1&&ZoneSystem.instance.IsZoneLoaded(j.Exit))
   {
    j.PathWarmed=now;
    _placement.WarmAccess(p,j.Exit);
   }
   // Readiness is judged only after 2 seconds at the exit and 8 seconds since entry.
   if(j.Ready||now-j.Arrived<2f||now-j.Entered<8f)return;
   if(j.Traveller.IsLocal)
   {
    // For the host, readiness is recomputed on each call until the player has stopped teleporting
    // and the exit area and zone are loaded.
    j.Ready=!j.Traveller.Local.IsTeleporting()&&ZNetScene.instance.IsAreaReady(j.Exit)&&ZoneSystem.instance.IsZoneLoaded(j.Exit);
    return;
   }
   var peer=j.Traveller.Remote;
   // A remote player counts only when its reference position is finite and within 4 metres (16
   // squared) of the observed position. One barrier is then sent, and its echo marks the journey
   // ready.
   if(!PlayerWorldScope.Finite(peer.m_refPos)||(peer.m_refPos-p).sqrMagnitude>16f)return;
   if(j.Barrier==0){j.Barrier=_authority.SendBarrier(peer,null,now);return;}
   if(_authority.Echoed(j.Barrier))
   {
    j.Ready=true;
    if(_diagnostics.SelectionEnabled)
      _diagnostics.Traversal(j.Traveller,"destination","readiness_confirmed",j.Source,null,null,true,false,null);
   }
  }
 }
 /// <summary>
 /// Advances one transfer per call. It is revalidated on every call, and the first failed check
 /// finishes it unconfirmed with that reason.
 /// </summary>
 void UpdateTransfer(AnimalTransfer t,float now)
 {
  _samples.TryGetValue(t.Journey.Traveller.Owner,out var sample);
  string reason=null;
  if(!ReferenceEquals(sample?.Journey,t.Journey))reason="journey_changed";
  else if(!_rules.Actor(t.Journey.Traveller,out var travellerZdo))reason="traveller_unavailable";
  else if(!Pair(t.Journey))reason="portal_pair_changed";
  else if(t.Journey.Arrived>=0&&TameTravelTraversalRules.DestinationRejection((t.Journey.Traveller.Position(travellerZdo)-t.Journey.Exit).sqrMagnitude,now-t.Journey.Entered,_settings.TravelWindowSeconds.Value,t.Moved) is {} destinationRejection)reason=destinationRejection;
  else if(!ReferenceEquals(ZDOMan.instance.GetZDO(t.Id),t.Record)||t.Record.m_uid!=t.Id)reason="animal_record_replaced";
  else if(_rules.AnimalRejection(t.Record,false) is {} rejection)reason=rejection;
  else if(!t.Waiting&&!_commands.FollowingAuthorized(t.Id,t.Journey.Traveller,t.Journey.Character,t.Journey.Name))reason="follow_authorization_ended";
  else if(!TameTravelCommandRules.ConsentValid(t.Waiting?TameOrder.Wait:TameOrder.Follow,t.Record.GetString(ZDOVars.s_follow),t.Journey.Name))reason="follow_changed";
  else if(TameTravelTraversalRules.PhaseExpired(t.Phase,t.PlacementStarted,now-t.PhaseTime))reason="phase_timeout";
  if(reason!=null){FinishTransfer(t,false,reason);return;}
  if(t.Phase==SourceBarrierPhase)
  {
   // The previous owner must stay ready until its barrier echoes.
   if(t.PreviousPeer==null||!t.PreviousPeer.IsReady())
   {
    FinishTransfer(t,false,"source_owner_unavailable");
    return;
   }
   if(!_authority.Echoed(t.Barrier))return;
   // After the echo, the source state must be observed. From two seconds after the echo, the
   // authority is asked for it on every call.
   if(!t.SourceStateObserved)
   {
    if(t.SourceEchoTime==0)t.SourceEchoTime=now;
    if(now-t.SourceEchoTime>=2f)
     _authority.RequestSourceState(t,now);
    return;
   }
   t.Phase=PlacementPhase;
   t.PhaseTime=now;
  }
  if(t.Phase==PlacementPhase)
  {
   // Placement waits for a ready journey. PlacementStarted is set once and feeds PhaseExpired.
   if(!t.Journey.Ready)return;
   if(!t.PlacementStarted){t.PlacementStarted=true;t.PhaseTime=now;}
   // Only one transfer per tick may search for a placement.
   if(_placementUsed)return;
   _placementUsed=true;
   // An animal more than 12 metres from its recorded source is left in place with a diagnostic.
   // The transfer keeps waiting until the animal is back in range or the phase times out.
   if((t.Record.GetPosition()-t.Source).sqrMagnitude>144f)
   {
    if(_diagnostics.SelectionEnabled)
     _diagnostics.Traversal(t.Journey.Traveller,"placement","animal_moved_from_drain_source",t.Journey.Source,t.Id,null,false,false,null);
    return;
   }
   if(!_placement.Find(t,_transfers.Values,_players.Presence.Peers,now,_settings.DebugLogging.Enabled,out var destination))
   {
    if(_diagnostics.SelectionEnabled&&_diagnostics.TraversalReady(t.Journey.Traveller,"placement",_placement.WaitReason,t.Journey.Source,t.Id,false))
     _diagnostics.Traversal(t.Journey.Traveller,"placement",_placement.WaitReason,t.Journey.Source,t.Id,new (string,object)[]{("pos",ZDOMan.instance.GetZDO(t.Journey.Character)?.GetPosition())},false,true,_diagnostics.VerboseAfterNormalEnabled?new (string,object)[]{("blocking_object",_placement.BlockingObject),("phase_age_s",now-t.PhaseTime),("expected_exit",t.Journey.Exit),("search_cursor",t.PlacementCursor),("candidates",t.PlacementCandidates),("rejections",TameTravelDiagnostics.PlacementReasons(t)),("walkout_rejections",TameTravelDiagnostics.Reasons(t.PlacementWalkoutRejections)),("surface_blocks",TameTravelDiagnostics.Reasons(t.PlacementSurfaceBlocks)),("overlap_hits",TameTravelDiagnostics.Reasons(t.PlacementOverlapHits))}:null);
    return;
   }
   TameTravelPlacement.Move(t,destination);t.Placement=destination;t.Moved=true;t.Journey.Moved++;
   if(_settings.DebugLogging.Enabled)
    HeimKit.Core.Diagnostics.DiagnosticLog.Write(_log,"TameTravel",TameTravelLogTopics.Travel,$"Outdoor tame relocated character={t.Journey.Character} animal={t.Id} order={(t.Waiting?TameOrder.Wait:TameOrder.Follow)} source={t.Source} destination={destination}.",default,LogLevel.Debug);
   t.Phase=DestinationBarrierPhase;
   t.PhaseTime=now;
   // The moved record is sent at once so peers see the new position.
   ZDOMan.instance.ForceSendZDO(t.Id);
   // A local traveller's transfer finishes confirmed right after the move, with no destination
   // barrier.
   if(t.Journey.Traveller.IsLocal)
   {
    FinishTransfer(t,true);
    return;
   }
   // For a remote traveller, a barrier carrying the record is sent to the traveller's peer.
   t.Barrier=_authority.SendBarrier(t.Journey.Traveller.Remote,t.Record,now);
   return;
  }
  // The handoff happens once the destination barrier has echoed and at least half a second has
  // passed. The next destination send is set two seconds later.
  if(t.Phase==DestinationBarrierPhase&&_authority.Echoed(t.Barrier)&&now-t.PhaseTime>=0.5f)
  {
   _authority.Handoff(t);
   t.PhaseTime=now;
   t.NextDestinationSend=now+2f;
   return;
  }
  // Until the new owner is observed, the destination is refreshed on each call. After that the
  // transfer settles for two seconds and then finishes confirmed.
  if(t.Phase==ConfirmingPhase&&!t.OwnerObserved)
   _authority.RefreshDestination(t,now);
  if(t.Phase==ConfirmingPhase&&t.OwnerObserved)
  {t.Phase=SettledPhase;t.PhaseTime=now;return;}
  if(t.Phase==SettledPhase&&now-t.PhaseTime>=2f)
   FinishTransfer(t,true);
 }
 /// <summary>
 /// Ends a transfer. The debug snapshot is taken before release so it shows the record as the
 /// transfer left it. Removal from _transfers and _reserved comes before the follow command so the
 /// animal is no longer busy.
 /// </summary>
 void FinishTransfer(AnimalTransfer t,bool confirmed,string reason="journey_cancelled")
 {
  TransferSnapshot? snapshot=null;
  if(_settings.DebugLogging.Enabled)
  {var same=ZDOMan.instance!=null&&ReferenceEquals(ZDOMan.instance.GetZDO(t.Id),t.Record)&&t.Record.m_uid==t.Id&&t.Record.IsValid();snapshot=new(){Reason=confirmed?"destination_owner_confirmed":reason,SameRecord=same,Owner=same?t.Record.GetOwner():null,DataRevision=same?t.Record.DataRevision:null,OwnerRevision=same?t.Record.OwnerRevision:null,Position=same?t.Record.GetPosition():null,Follow=same?t.Record.GetString(ZDOVars.s_follow):null,Health=same&&t.Record.GetFloat(ZDOVars.s_health,out var health)?health:null,HealthSaved=same?t.Record.GetFloat(ZDOVars.s_health,out _):null,Tamed=same?t.Record.GetBool(ZDOVars.s_tamed):null,Rider=same?t.Record.GetLong(ZDOVars.s_user):null,PhaseAge=UnityEngine.Time.unscaledTime-t.PhaseTime,BarrierEchoed=_authority.Echoed(t.Barrier)};}
  _transfers.Remove(t.Id);_reserved.Remove(t.Id);
  // The release flags are: local and confirmed, moved but not confirmed, and local traveller.
  _authority.Release(t.Id,t.Journey.Traveller.IsLocal&&confirmed,t.Moved&&!confirmed,t.Journey.Traveller.IsLocal);
  // Only follow animals whose authority still holds resume following. Waiting animals do not.
  t.FollowContinues=!t.Waiting&&_commands.FollowingAuthorized(t.Id,t.Journey.Traveller,t.Journey.Character,t.Journey.Name);
  // An unconfirmed end overwrites the journey's end reason, so the last failure is the one
  // reported.
  if(!confirmed)t.Journey.EndReason=reason;
  if(confirmed)
  {
   t.Journey.Confirmed++;
   if(t.FollowContinues)
   { _following.Command(t.Journey.Traveller,t.Record,TameOrder.Follow); }
  }
  _diagnostics.Transfer(t,confirmed,snapshot);
 }
 /// <summary>
 /// Ends a journey and blocks new entries for 3 seconds. The portal to ignore on re-entry is the
 /// destination if any animal moved, otherwise the source.
 /// </summary>
 void Complete(PlayerSample sample,float now,string? reason=null)
 {
  var j=sample.Journey!;sample.Journey=null;sample.BlockedUntil=now+3f;
  sample.ReentryPortal=j.Moved>0?j.Destination:j.Source;
  if(j.Moved==0)
  {
   // With nothing relocated, the reason falls back to the journey's last end reason and then to a
   // generic one, and the player is told.
   reason??=j.EndReason??"no_animal_transfer_completed";
   if(_diagnostics.SelectionEnabled)
     _diagnostics.Traversal(j.Traveller,"journey_ended",reason,j.Source,null,null,true,false,null);
   HeimKit.Core.Diagnostics.DiagnosticLog.Write(_log,"TameTravel",$"Portal travel for {j.Name} ended before relocation.",LogLevel.Info);
   TameTravelCommands.Feedback(j.Traveller,TameTravelTraversalRules.CancellationMessage(reason)+" Following animals keep their permission; optional portal waits need a fresh command.");
   return;
  }
  // Success means every relocated animal had its destination ownership confirmed. For example, 3
  // moved with 2 confirmed reports partial confirmation.
  var success=j.Moved==j.Confirmed;
  HeimKit.Core.Diagnostics.DiagnosticLog.Write(_log,"TameTravel",success?$"Moved {j.Confirmed} follower(s) for {j.Name}; destination ownership resumed.":$"Relocated {j.Moved} follower(s) for {j.Name}; destination ownership confirmed for {j.Confirmed}.",LogLevel.Info);
  TameTravelCommands.Feedback(j.Traveller,success?$"Portal arrival confirmed for {j.Confirmed} animal(s).":"Animal relocation was recorded but destination ownership was not fully confirmed; check the destination before retrying.");
 }
 /// <summary>
 /// Without a journey, only the witness is cleared and the 3-second cooldown set. Otherwise queued
 /// followers are unreserved, running transfers finish unconfirmed with the same reason, and
 /// Complete reports the result.
 /// </summary>
 void Cancel(PlayerSample sample,float now,string reason="session_or_competing_teleport",Vector3? position=null)
 {
  sample.PendingPortal=null;
  var journey=sample.Journey;if(journey==null){sample.BlockedUntil=now+3f;return;}
  _diagnostics.Cancel(journey,reason,position,now);
  foreach(var id in journey.Followers)_reserved.Remove(id);
  journey.Followers.Clear();_cancelTransfers.Clear();
  // Transfers are gathered first because FinishTransfer removes them from _transfers.
  foreach(var transfer in _transfers.Values)
   if(ReferenceEquals(transfer.Journey,journey))_cancelTransfers.Add(transfer);
  foreach(var transfer in _cancelTransfers)
   FinishTransfer(transfer,false,reason);
  Complete(sample,now,reason);
 }
 /// <summary>
 /// Called on peer overflow, on an administrative teleport of everyone, and at shutdown.
 /// </summary>
 void ClearJourneys(){foreach(var sample in _samples.Values)Cancel(sample,Time.unscaledTime,"session_or_competing_teleport");}
 /// <summary>
 /// Watches routed messages from ready peers. The header is read first so other methods are skipped
 /// before their parameters are parsed.
 /// </summary>
 void Observe(ZRpc rpc,ZPackage packet)
 {
  if(_disposed)return;var peer=PlayerPeerLookup.Ready(_players.Presence.Peers,rpc);if(peer==null||!RoutedActivityReader.TryRead(packet,peer.m_uid,out var target,out var method)||(method!=PongMethod&&method!=TeleportMethod&&method!=TeleportPlayerMethod&&method!=CommandMethod&&method!=SayMethod&&method!=ChatMethod)||!RoutedActivityReader.TryReadParameters(packet,peer.m_uid,out target,out method,out var body)||body==null)return;
  var now=Time.unscaledTime;
  if(method==PongMethod&&target.IsNone())
  {
   // A pong counts only when its body holds exactly one float.
   var sent=body.ReadSingle();
   if(body.GetPos()==body.Size())_authority.ObservePong(peer,sent);
   return;
  }
  if(method==TeleportMethod||method==TeleportPlayerMethod)
  {
   // A teleport with a target cancels that character. Without one, peer id 0 means every player,
   // and any other id means that peer.
   var routed=ZdoPackets.ReadRouted(packet);
   if(!target.IsNone())GuestSummons?.CancelCharacter(target);
   else if(routed.m_targetPeerID==0)GuestSummons?.CancelAll();
   else GuestSummons?.Cancel(routed.m_targetPeerID,"trip_cancelled");
   foreach(var tracked in _samples.Values)
    if(tracked.Character==target||target.IsNone()&&(routed.m_targetPeerID==0||routed.m_targetPeerID==tracked.Traveller.Owner))
     Cancel(tracked,now,"session_or_competing_teleport");
   return;
  }
  if(method!=CommandMethod&&method!=SayMethod&&method!=ChatMethod)return;
  var data=ZdoPackets.ReadRouted(packet);var key=(peer.m_uid,data.m_msgID);
  // Each sender and message id pair is handled once. At 1024 remembered messages, further chat is
  // ignored until Tick expires entries older than 30 seconds.
  if(_messagesSeen.ContainsKey(key)||_messagesSeen.Count>=1024)return;_messagesSeen.Add(key,now);
  // Commands need an existing matching sample and are limited to one per second per sample.
  if(!_samples.TryGetValue(peer.m_uid,out var sample)||!sample.Traveller.Matches((TameTravelActor)peer)||now-sample.CommandTime<1)return;
  sample.CommandTime=now;
  try{_commands.Observe((TameTravelActor)peer,target,method,body,now);}
  catch(EndOfStreamException){}
 }
 /// <summary>
 /// Returns the host's sample. A sample belonging to another actor or character has its journey
 /// cancelled and is replaced.
 /// </summary>
 PlayerSample LocalSample(TameTravelActor host,float now)
 {
  if(_samples.TryGetValue(host.Owner,out var sample))
  {
   if(sample.Traveller.Matches(host)&&sample.Character==host.Character)return sample;
   Cancel(sample,now,"session_or_competing_teleport");
  }
  return _samples[host.Owner]=new(){Traveller=host,Character=host.Character,Time=now};
 }
 /// <summary>
 /// Handles the host's own chat and emote commands with the same one-second limit as remote
 /// players.
 /// </summary>
 internal void LocalCommand(TameTravelActor host,string text,bool emote)
 {
  if(_rules.ActorRejection(host,out _,true)!=null)return;
  if(!emote&&text.Trim().Equals("!tame",StringComparison.OrdinalIgnoreCase))
  {
   TameTravelCommands.Feedback(host,"!follow: follow. !stay: stop/cancel. !wait: stop and keep one portal trip.");
   return;
  }
  if(!(emote?TameTravelCommandRules.Emote(text,out var order):TameTravelCommandRules.Chat(text,out order)))return;
  var now=Time.unscaledTime;var sample=LocalSample(host,now);
  if(now-sample.CommandTime<1)return;sample.CommandTime=now;
  _commands.Request(host,order,now);
 }
 internal void LocalToggle(TameTravelActor host,ZDO? animal,bool message)=>_commands.ObserveNativeToggle(host,animal,message,Time.unscaledTime);
 /// <summary>
 /// Starts a journey from the host's own portal use, with the exit the game reported. The source
 /// must still be the current record, validly paired, and linked to the expected destination.
 /// </summary>
 internal void LocalPortalAccepted(TameTravelActor host,ZDO source,ZDOID expectedDestination,Vector3 sourcePosition,Vector3 exit)
 {
  if(_holdNewWork||!_rules.Actor(host,out var actor)||ZDOMan.instance.GetZDO(source.m_uid)!=source||TameTravelRules.Portal(source)==null||PortalPairRejection(source,out var destination)!=null||destination.m_uid!=expectedDestination)return;
  var now=Time.unscaledTime;
  var bindings=_bindingSnapshot;bindings.Clear();
  foreach(var current_binding in _commands.Bindings.Values)
   if(!current_binding.Pending&&current_binding.Traveller.Matches(host)&&current_binding.Character==host.Character)bindings.Add(current_binding);
  if(bindings.Count==0)return;
  var sample=LocalSample(host,now);
  BeginJourney(sample,source,destination,new(sourcePosition,now,default),now,bindings,"native_host_portal",exit);
 }
 /// <summary>
 /// Checks the host's arrival once the native teleport ends. If the exit area is not ready or the
 /// position does not count as arrival, the journey is cancelled.
 /// </summary>
 internal void LocalPortalFinished(TameTravelActor host,Vector3 position)
 {
  if(!_samples.TryGetValue(host.Owner,out var sample)||sample.Journey==null||!sample.Traveller.Matches(host)||sample.Character!=host.Character)return;
  var now=Time.unscaledTime;
  if(!_rules.Actor(host,out _)||!ZNetScene.instance.IsAreaReady(sample.Journey.Exit)){Cancel(sample,now,"local_arrival_unavailable",position);return;}
  UpdateJourney(sample,position,now,now,true);
  if(sample.Journey!=null&&sample.Journey.Arrived<0)Cancel(sample,now,"local_arrival_mismatch",position);
 }
 /// <summary>
 /// Prefix on Player.TeleportTo. Any teleport of a player cancels that character's guest summons
 /// and journeys.
 /// </summary>
 static void CompetingTeleport(Player __instance)
 {var c=_current;if(c==null)return;var z=__instance.GetZDOID();c.GuestSummons?.CancelCharacter(z);var now=Time.unscaledTime;foreach(var sample in c._samples.Values)if(sample.Character==z)c.Cancel(sample,now,"session_or_competing_teleport");}
 /// <summary>
 /// Prefix on Chat.TeleportPlayer. Peer id 0 cancels everything, and any other id cancels only that
 /// peer.
 /// </summary>
 static void AdministrativeTeleport(long targetPeerID)
 {if(_current==null)return;if(targetPeerID==0){_current.GuestSummons?.CancelAll();_current.ClearJourneys();return;}_current.GuestSummons?.Cancel(targetPeerID,"trip_cancelled");if(_current._samples.TryGetValue(targetPeerID,out var sample))_current.Cancel(sample,Time.unscaledTime,"session_or_competing_teleport");}
 /// <summary>
 /// Rotating start index for the per-tick peer scan.
 /// </summary>
 int _cursor;
 /// <summary>
 /// Packet hook entry point that fills the before-state and always returns true.
 /// </summary>
 static bool BeginData(IncomingPackets.Context context,ref ZPackage packet,out (ZNetPeer Peer,ZDO Character,uint Revision,int Emote) state)
 {BeforePlayerData(context.Rpc,out state);return true;}
 /// <summary>
 /// Records the peer, the character record it owns, and that record's revision and emote before the
 /// packet applies. When any check fails the state stays default, and the later step ignores it.
 /// </summary>
 static void BeforePlayerData(ZRpc rpc,out (ZNetPeer Peer,ZDO Character,uint Revision,int Emote) __state)
 {__state=default;var c=_current;if(c==null||c._disposed)return;try
 {
  var peer=PlayerPeerLookup.Ready(c._players.Presence.Peers,rpc);
  if(peer==null||peer.m_characterID.IsNone())return;
  var z=ZDOMan.instance.GetZDO(peer.m_characterID);
  if(z==null||!z.IsValid()||z.GetOwner()!=peer.m_uid)return;
  __state=(peer,z,z.DataRevision,z.GetInt(ZDOVars.s_emoteID));
 }
 catch(Exception exception){c._fail(exception);}
 }
 /// <summary>
 /// Exceptions go to the module failure handler instead of leaving the network callback.
 /// </summary>
 static void AfterPlayerData((ZNetPeer Peer,ZDO Character,uint Revision,int Emote) __state)
 {var c=_current;if(c==null||c._disposed)return;try{c.PlayerDataApplied(__state);}catch(Exception e){c._fail(e);}}
 /// <summary>
 /// Acts only when the revision rose on the same record, the peer still owns it, and it is still
 /// the registered record.
 /// </summary>
 void PlayerDataApplied((ZNetPeer Peer,ZDO Character,uint Revision,int Emote) state)
 {
  var (peer,zdo,_,_)=state;
  if(peer==null||zdo==null||!zdo.IsValid()||zdo.DataRevision<=state.Revision||zdo.m_uid!=peer.m_characterID||zdo.GetOwner()!=peer.m_uid||!ReferenceEquals(ZDOMan.instance.GetZDO(peer.m_characterID),zdo))return;
  GuestSummons?.Observe(peer,zdo,Time.unscaledTime,!_holdNewWork);
  var emote=zdo.GetInt(ZDOVars.s_emoteID);var emoteText=zdo.GetString(ZDOVars.s_emote,"");
  var emoteRecognized=TameTravelCommandRules.Emote(emoteText,out _);
  if(emote!=state.Emote&&emoteRecognized)
   _diagnostics.Command((TameTravelActor)peer,"emote_applied",emoteText,null,emote);
  var actorRejection=_rules.ActorRejection((TameTravelActor)peer,out var current,true);
  _diagnostics.ActorGate((TameTravelActor)peer,actorRejection);
  if(actorRejection!=null||!ReferenceEquals(zdo,current))
  {
   if(emote!=state.Emote&&emoteRecognized)_diagnostics.Command((TameTravelActor)peer,"rejected",emoteText,actorRejection,emote);
   return;
  }
  // Samples are created only in Tick, so data arriving before a peer's first scan is not queued.
  if(!_samples.TryGetValue(peer.m_uid,out var sample)||!sample.Traveller.Matches((TameTravelActor)peer)||sample.Character!=peer.m_characterID)
  {
   if(emote!=state.Emote&&emoteRecognized)
    _diagnostics.Command((TameTravelActor)peer,"rejected",emoteText,"player_sample_unavailable",emote);
   return;
  }
  if(!sample.PlayerDataObserved)
  {
   sample.PlayerDataObserved=true;
   _diagnostics.Command((TameTravelActor)peer,"player_data_applied",emoteText,null,emote);
  }
  var traversing=sample.Journey!=null;
  if(!traversing)
   foreach(var binding in _commands.Bindings.Values)if(binding.Traveller.Matches((TameTravelActor)peer)&&binding.Character==sample.Character){traversing=true;break;}
  // Outdoors, positions are queued while traversing or when a newer recognized emote arrives, so
  // the crossing can be judged. Otherwise only the baseline moves.
  if(!Character.InInterior(zdo.GetPosition())&&(traversing||(emote>sample.Emote&&TameTravelCommandRules.Emote(emoteText,out _))))
    sample.Positions.Add(new(zdo.GetPosition(),Time.unscaledTime,zdo.DataRevision));
  else {sample.Position=zdo.GetPosition();sample.Time=Time.unscaledTime;}
  // Emote ids must increase, so a repeated or older id is not treated as a new command.
  if(emote<=sample.Emote)return;
  sample.Emote=emote;
  var now=Time.unscaledTime;
  if(!TameTravelCommandRules.Emote(emoteText,out var order))return;
  if(now-sample.CommandTime<1){_diagnostics.Command((TameTravelActor)peer,"rejected",emoteText,"command_rate_limited",emote);return;}
  sample.CommandTime=now;
  _commands.Request((TameTravelActor)peer,order,now);
 }
 /// <summary>
 /// Shutdown runs once. Each step has its own try so one failure does not skip the rest. Static
 /// hooks are cleared first, journeys are cancelled before commands and stops are cleared, and all
 /// failures are rethrown together.
 /// </summary>
 public void Dispose()
 {
  if(_disposed)return;_disposed=true;
  List<Exception> failures=new();
  Action[] actions=[()=>{TameOrders.TravelPet=null;TameOrders.TravelBusy=null;TameOrders.TravelFollower=null;TameOrders.HostFollowStopMeters=0f;},()=>_messages.Dispose(),()=>_packets?.Dispose(),()=>_hooks.UnpatchSelf(),()=>_localActions?.Dispose(),()=>GuestSummons?.Dispose(),ClearJourneys,()=>_commands.ClearForShutdown(),()=>_stops.ClearPendingForShutdown(),()=>_following.Dispose(),()=>_authority.Dispose(),()=>_placement.Dispose()];
  foreach(var action in actions)try{action();}catch(Exception exception){failures.Add(exception);}
  if(ReferenceEquals(_current,this))_current=null;
  // These clears run even when earlier steps failed.
  _samples.Clear();_commands.Bindings.Clear();_reserved.Clear();_messagesSeen.Clear();_transfers.Clear();
  if(failures.Count>0)throw new AggregateException("TameTravel cleanup failed.",failures);
 }
}
