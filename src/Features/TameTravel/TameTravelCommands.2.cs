/*
 * Handles tame-animal commands from players: it parses chat and native "Command" RPCs, keeps one
 * FollowBinding per commanded animal, and reports results back to the player. Observe turns
 * incoming RPCs into orders and passes them to Request. Request selects animals in range. Stay
 * queues stops through QueueStop, while Follow and Wait go through Apply, which either confirms at
 * once or leaves a pending binding. Tick has to run repeatedly: it moves pending bindings forward
 * through native toggles or the optional stop handshake, enforces 5 s and 15 s timeouts, and drops
 * bindings whose actor, animal, consent or follow state no longer holds. Result and Reject share
 * the Feedback path, and the `_confirmed` callback hears every confirmed order.
 */
namespace HeimKit.Features.TameTravel;
using HeimKit.Features.TameTravel.Models;

using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.World;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;

internal sealed class TameTravelCommands
{
    private readonly TameTravelRules _rules;
    private readonly TameTravelSettings _settings;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Predicate for animals that are in the middle of an ownership handoff; those animals are
    /// skipped or left for a later Tick instead of being commanded.
    /// </summary>
    private readonly Func<ZDOID,bool> _reserved;
    private readonly Action<TameTravelActor,ZDO,TameOrder> _confirmed;
    private readonly TameTravelDiagnostics _diagnostics;
    /// <summary>
    /// Optional stop handshake service. When it is null, the reclaim, Wait-handshake and
    /// stop-cleanup paths are turned off, and QueueStop calls `_confirmed` directly.
    /// </summary>
    private readonly TameTravelStops? _stops;
    /// <summary>
    /// Keyed by the animal's ZDOID, so each animal has at most one binding. Bind caps new keys at
    /// 512.
    /// </summary>
    public readonly Dictionary<ZDOID,FollowBinding> Bindings=new();
    /// <summary>
    /// Tick walks this copy of Bindings because its loop removes entries from the dictionary.
    /// </summary>
    private readonly List<KeyValuePair<ZDOID,FollowBinding>> _snapshot=new();
    /// <summary>
    /// Reused buffers that avoid allocating on each request; Request is therefore not reentrant.
    /// </summary>
    private readonly List<ZDO> _eligible=new();
    private readonly List<ZDO> _own=new();
    private readonly List<(ZDO Animal,float Distance)> _supported=new();
    /// <summary>
    /// Orders animals by uid, so the sixteen-animal Stay cap always picks the same subset for the
    /// same set of animals.
    /// </summary>
    private static readonly Comparison<ZDO> AnimalOrder=(a,b)=>NativeIdentity.Compare(a.m_uid,b.m_uid);
    /// <summary>
    /// Non-finite distances count as float.MaxValue, so they sort after every real distance.
    /// </summary>
    private static readonly Comparison<(ZDO Animal,float Distance)> DistanceOrder=(a,b)=>(PlayerWorldScope.Finite(a.Distance)?a.Distance:float.MaxValue).CompareTo(PlayerWorldScope.Finite(b.Distance)?b.Distance:float.MaxValue);
    public TameTravelCommands(TameTravelRules rules,TameTravelSettings settings,ManualLogSource log,Func<ZDOID,bool> reserved,Action<TameTravelActor,ZDO,TameOrder> confirmed,TameTravelDiagnostics diagnostics,TameTravelStops? stops=null) { _rules=rules; _settings=settings; _log=log; _reserved=reserved; _confirmed=confirmed; _diagnostics=diagnostics; _stops=stops; }
    /// <summary>
    /// True only for a confirmed (non-pending) Follow binding whose traveller, character ZDOID and
    /// name all match the caller's exactly.
    /// </summary>
    public bool FollowingAuthorized(ZDOID id,TameTravelActor peer,ZDOID character,string name)=>Bindings.TryGetValue(id,out FollowBinding? binding)&&!binding.Pending&&binding.Order==TameOrder.Follow&&binding.Traveller.Matches(peer)&&binding.Character==character&&binding.Name==name;
    public void Observe(TameTravelActor peer,ZDOID target,int method,ZPackage parameters,float now)
    {
        // The native Command payload is the commanding character plus a bool. It is accepted only
        // if that character is the sender's own and no unread bytes are left.
        if(method==StringExtensionMethods.GetStableHashCode("Command"))
        {
            ZDO? animal=ZDOMan.instance.GetZDO(target);
            ZDOID character=parameters.ReadZDOID();
            bool message=parameters.ReadBool();
            if(character!=peer.Character||parameters.GetPos()!=parameters.Size()) return;
            ObserveNativeToggle(peer,animal,message,now);
            return;
        }
        // The chat paths require a commandable actor before any parsing happens.
        if(_rules.ActorRejection(peer,out _,requireCommandable:true)!=null) return;
        if(method!=StringExtensionMethods.GetStableHashCode("Say")&&method!=StringExtensionMethods.GetStableHashCode("ChatMessage")) return;
        // Say must target the sender's own character, and ChatMessage must carry no target.
        // Anything else is ignored.
        if(method==StringExtensionMethods.GetStableHashCode("Say")&&target!=peer.Character||method==StringExtensionMethods.GetStableHashCode("ChatMessage")&&!target.IsNone()) return;
        // ChatMessage has a position in front of the fields it shares with Say, so it is read and
        // discarded here.
        if(method==StringExtensionMethods.GetStableHashCode("ChatMessage")) parameters.ReadVector3();
        // The message type comes next and then two strings that are not used; the fourth value is
        // the chat text.
        int type=parameters.ReadInt(); parameters.ReadString(); parameters.ReadString();
        string text=parameters.ReadString().Trim();
        // Trailing bytes or a type outside 0..2 drop the message without any feedback.
        if(parameters.GetPos()!=parameters.Size()||type is< 0 or>2) return;
        if(text.Equals("!tame",StringComparison.OrdinalIgnoreCase)){Feedback(peer,"!follow: follow. !stay: stop/cancel. !wait: stop/keep one portal trip. Solo input: /comehere, /nonono, /wave.");return;}
        if(TameTravelCommandRules.Chat(text,out TameOrder order))Request(peer,order,now);
    }
    /// <summary>
    /// Checks the actor and animal, rejects reserved animals, and requires the animal to be within
    /// CommandRangeMeters. The test compares squared lengths, so a 10 m range is checked as
    /// sqrMagnitude ≤ 100.
    /// </summary>
    internal void ObserveNativeToggle(TameTravelActor actor,ZDO? animal,bool message,float now)
    {
        if(_rules.ActorRejection(actor,out ZDO? player,requireCommandable:true)!=null||_rules.AnimalRejection(animal!,requireCommandable:true)!=null||_reserved(animal!.m_uid)||(animal.GetPosition()-actor.Position(player)).sqrMagnitude>_settings.CommandRangeMeters.Value*_settings.CommandRangeMeters.Value)return;
        Tameable? tameable=PrefabRegistry.Component<Tameable>(_rules.Prefab(animal));
        // Mirrors the toggle only when the rule accepts the message flag together with the
        // prefab's m_commandable value.
        if(TameTravelCommandRules.ExplicitNativeToggle(message,tameable!=null&&tameable.m_commandable))
            ObserveToggle(actor,animal,now);
    }
    /// <summary>
    /// Mirrors a native toggle that already happened. An animal that followed nobody gets a pending
    /// Follow binding, and one that followed this actor gets its cleanup queued. If another player
    /// is being followed, only the old binding is dropped.
    /// </summary>
    private void ObserveToggle(TameTravelActor actor,ZDO animal,float now)
    {
        Bindings.Remove(animal.m_uid); TameTravelFollowState.Untrack(animal.m_uid);
        string following=animal.GetString(ZDOVars.s_follow,"");
        if(following.Length==0) Bind(actor,animal,now,true,TameOrder.Follow);
        else if(following==actor.Name) _stops?.QueueCleanup(animal,actor.Name,now);
    }
    public void Request(TameTravelActor peer,TameOrder order,float now)
    {
        _diagnostics.Command(peer,"request_received",order.ToString());
        string? rejection=_rules.ActorRejection(peer,out ZDO? player,requireCommandable:true);
        if(rejection!=null){Reject(peer,rejection,"Your character is not ready for animal commands.");return;}
        Vector3 origin=peer.Position(player);
        // Nearby returns null when the scan would exceed its capacity, and that null is reported
        // as scope_over_capacity.
        CandidateView? view=TameTravelRules.Nearby(origin,(z,_)=>_rules.Supported(z!));
        if(view==null){Reject(peer,"scope_over_capacity","Animal scope is unavailable; try again outside this dense area.");return;}
        // The selection radius depends on the order and is derived from CommandRangeMeters.
        float range=TameTravelCommandRules.SelectionRange(order,_settings.CommandRangeMeters.Value);
        List<ZDO> eligible=_eligible; eligible.Clear();
        foreach(ZDO animal in view)
            if(_rules.AnimalRejection(animal,requireCommandable:true)==null&&(animal.GetPosition()-origin).sqrMagnitude<=range*range)
                eligible.Add(animal);
        _own.Clear();
        // Stay only affects animals that StopAssociated ties to this peer, not every eligible
        // animal.
        if(order==TameOrder.Stay) foreach(ZDO animal in eligible) if(StopAssociated(peer,animal)) _own.Add(animal);
        // Diagnostics only: logs the scope counts and up to three nearest supported animals, each
        // with the reason it would or would not be picked.
        if(_diagnostics.SelectionEnabled)
        {
            _supported.Clear();
            foreach(ZDO animal in view) if(_rules.Supported(animal))_supported.Add((animal,Vector3.Distance(animal.GetPosition(),origin)));
            _supported.Sort(DistanceOrder);
            _diagnostics.Selection(peer,order,view.Count,_supported.Count,order==TameOrder.Stay?_own.Count:eligible.Count);
            for(int i=0;i<Math.Min(3,_supported.Count);i++)
            {
                (ZDO animal,float distance)=_supported[i];
                // Reason precedence is the animal rejection first, then range, then (for Stay)
                // association. A non-associated animal reads not_following_you if it follows
                // nobody and following_another_player otherwise.
                _diagnostics.Candidate(peer,order,animal,distance,range,_rules.AnimalRejection(animal,requireCommandable:true)??(distance>range?"outside_command_range":order==TameOrder.Stay&&!StopAssociated(peer,animal)?animal.GetString(ZDOVars.s_follow,"").Length==0?"not_following_you":"following_another_player":"eligible"));
            }
        }
        if(order==TameOrder.Stay)
        {
            _own.Sort(AnimalOrder);
            if(_own.Count==0){Reject(peer,"no_associated_animals","No following or waiting animal associated with you is in command range.");return;}
            // At most sixteen animals are queued per request; any extras need another /nonono.
            for(int i=0;i<Math.Min(16,_own.Count);i++)QueueStop(peer,_own[i],now);
            if(_own.Count>16)Feedback(peer,"Stay addresses sixteen animals at a time; repeat /nonono for the remaining followers.");
            return;
        }
        // Tracks the nearest and second-nearest distances in a single pass over the eligible list.
        ZDO? selected=null; float best=float.MaxValue,second=float.MaxValue;
        foreach(ZDO animal in eligible)
        {
            float distance=Vector3.Distance(animal.GetPosition(),origin);
            if(distance<best){second=best;best=distance;selected=animal;}
            else if(distance<second)second=distance;
        }
        if(selected==null){Reject(peer,"no_eligible_tame","No eligible tame in command range.");return;}
        // Rejects when the runner-up is within 0.5 m, for example 3.2 m against 3.6 m. With a
        // single eligible animal, second stays at MaxValue and the check passes.
        if(second-best<.5f){Reject(peer,"nearest_animal_ambiguous","Move closer to one animal; selection is ambiguous.");return;}
        if(_reserved(selected.m_uid))
        {
            Reject(peer,"animal_handoff_busy","That animal is changing ownership; wait for its result.");
            return;
        }
        Apply(peer,selected,order,now);
    }
    private bool StopAssociated(TameTravelActor peer,ZDO animal)
    {
        // Counts as ours only when the binding's traveller and character both match the peer. The
        // rule also weighs the saved follow name, the reclaim name and the pending flag.
        bool ours=Bindings.TryGetValue(animal.m_uid,out FollowBinding? binding)&&binding.Traveller.Matches(peer)&&binding.Character==peer.Character;
        return TameTravelCommandRules.StopAssociated(animal.GetString(ZDOVars.s_follow,""),peer.Name,ours,binding?.ReclaimName??"",binding?.Pending??false);
    }
    private void Apply(TameTravelActor peer,ZDO selected,TameOrder order,float now)
    {
        // An animal whose stop handshake is still in progress cannot be given a new order.
        if(_stops?.Contains(selected.m_uid)==true){Reject(peer,"stop_pending","Waiting for the animal's stop handshake to finish.");return;}
        bool ours=Bindings.TryGetValue(selected.m_uid,out FollowBinding? current)&&current.Traveller.Matches(peer)&&current.Character==peer.Character;
        // A binding held by another player blocks the command while that player is connected.
        // Otherwise it is discarded and the animal is treated as unbound.
        if(current!=null&&!ours)
        {
            if(_rules.ConnectedActor(current.Traveller)){Reject(peer,"foreign_association","That animal has another player's active command.");return;}
            Bindings.Remove(selected.m_uid);current=null;
        }
        if(current?.Pending==true){Reject(peer,"command_pending","Waiting for the previous animal command to confirm.");return;}
        string following=selected.GetString(ZDOVars.s_follow,"");
        // An animal following someone else can only be taken over by Follow, only when that player
        // is disconnected, and only when stops exist. The binding is then stored as pending with
        // ReclaimName set, and Tick clears the old following before toggling.
        if(following.Length!=0&&following!=peer.Name)
        {
            if(order!=TameOrder.Follow||_rules.ConnectedName(following)||_stops==null){Reject(peer,"foreign_following","That animal is following another connected player, or its owner cannot be verified.");return;}
            if(!Bind(peer,selected,now,true,order))return;
            // Bind replaces the whole binding, so these fields have to be set after it returns.
            FollowBinding binding=Bindings[selected.m_uid];binding.ReclaimName=following;binding.CommandSent=false;
            TameTravelFollowState.Mark(selected,following);
            Feedback(peer,"Clearing the absent player's saved following before starting yours.");
            _diagnostics.Command(peer,"reclaim_queued","Follow","saved_follower_offline",selected:selected.m_uid);
            return;
        }
        // Stay and Wait need an existing association, either this peer's binding or the animal
        // already following this peer.
        if(order!=TameOrder.Follow&&!ours&&following!=peer.Name)
        {
            Reject(peer,"association_required",order==TameOrder.Stay?"Animal is already staying; no portal travel authorized.":"Use !follow or /comehere to associate this animal first.");return;
        }
        // With stops present, Wait is confirmed through Tick's stop handshake and not through a
        // native toggle.
        if(order==TameOrder.Wait&&_stops!=null){Bind(peer,selected,now,true,order);return;}
        string expectedFollow=TameTravelCommandRules.ExpectedFollow(order,peer.Name);
        // The animal is already in the target state, so it is confirmed without an RPC. Stay keeps
        // no binding because there is nothing left to watch.
        if(following==expectedFollow)
        {
            if(order==TameOrder.Stay)Bindings.Remove(selected.m_uid);
            else if(!Bind(peer,selected,now,false,order))
                return;
            Result(peer,selected,order);
            return;
        }
        // The native toggle has to be routed to the animal's owner. Zero means there is no owner
        // yet.
        long owner=selected.GetOwner();if(owner==0){Reject(peer,"owner_unassigned","Animal ownership is not ready; try again shortly.");return;}
        if(!Bind(peer,selected,now,true,order))return;
        ZRoutedRpc.instance.InvokeRoutedRPC(owner,selected.m_uid,"Command",peer.Character,false);
        _diagnostics.Command(peer,"native_toggle_sent",order.ToString(),selected:selected.m_uid);
    }
    private bool Bind(TameTravelActor peer,ZDO animal,float now,bool pending,TameOrder order)
    {
        // The 512 cap only stops new animals; an animal that already has a binding can always be
        // rebound.
        if(Bindings.Count>=512&&!Bindings.ContainsKey(animal.m_uid)){Reject(peer,"binding_capacity","Animal command capacity reached; try again later.");return false;}
        if(order==TameOrder.Follow)TameTravelFollowState.Mark(animal,peer.Name);
        // Consent and Requested both start now. Consent drives expiry, and Requested drives the
        // handshake timeouts in Tick.
        Bindings[animal.m_uid]=new FollowBinding{Traveller=peer,Character=peer.Character,Animal=animal.m_uid,Name=peer.Name,Consent=now,Requested=now,Pending=pending,Order=order,WaitPosition=animal.GetPosition()};
        return true;
    }
    /// <summary>
    /// Queues a stop for one associated animal, and refuses it when another player's binding exists
    /// or a Stay for that animal is already pending.
    /// </summary>
    private void QueueStop(TameTravelActor peer,ZDO animal,float now)
    {
        Bindings.TryGetValue(animal.m_uid,out FollowBinding? previous);
        if(previous!=null&&(!previous.Traveller.Matches(peer)||previous.Character!=peer.Character)){Reject(peer,"foreign_association","That animal has another player's active command.");return;}
        if(previous!=null&&previous.Pending&&previous.Order==TameOrder.Stay){Feedback(peer,"The stop request is already pending.");return;}
        if(!Bind(peer,animal,now,true,TameOrder.Stay))return;
        // CommandSent is cleared so Tick sends the toggle, and an outstanding reclaim name is
        // kept.
        Bindings[animal.m_uid].CommandSent=false;Bindings[animal.m_uid].ReclaimName=previous?.ReclaimName??"";
        // Marks the stop as waiting for an earlier command's follow state to resolve, so Tick
        // holds off the toggle until it sees that state or the 5 s timeout passes.
        Bindings[animal.m_uid].AwaitingEarlierFollow=previous!=null&&TameTravelCommandRules.AwaitingEarlierFollow(previous.Pending,previous.Order,previous.CommandSent);
        if(_stops==null)_confirmed(peer,animal,TameOrder.Stay);
        _diagnostics.Command(peer,"stop_queued","Stay",Bindings[animal.m_uid].AwaitingEarlierFollow?"earlier_follow_pending":"ownership_and_stop_pending",selected:animal.m_uid);
        Feedback(peer,"Following permission cancelled; confirming animal stay.");
    }
    /// <summary>
    /// Each binding goes through a generic validity check first. After that, exactly one branch
    /// applies: reclaim, a pending stop handshake, a pending native toggle, or for confirmed
    /// bindings a consent and wait-area check.
    /// </summary>
    public void Tick(float now)
    {
        _snapshot.Clear();foreach(KeyValuePair<ZDOID,FollowBinding> item in Bindings)_snapshot.Add(item);
        foreach(KeyValuePair<ZDOID,FollowBinding> item in _snapshot)
        {
            FollowBinding binding=item.Value;ZDO? animal=ZDOMan.instance.GetZDO(item.Key);
            string? failure=_rules.ActorRejection(binding.Traveller,out _,requireCommandable:true);
            // The checks run in order and the first failure wins: actor, replaced character,
            // renamed player, animal, expired consent.
            if(failure==null&&binding.Traveller.Character!=binding.Character)failure="character_replaced";
            if(failure==null&&binding.Name!=binding.Traveller.Name)failure="player_name_changed";
            if(failure==null)failure=_rules.AnimalRejection(animal,requireCommandable:true);
            if(failure==null&&TameTravelCommandRules.ConsentExpired(binding.Order,now-binding.Consent,_settings.FollowConsentSeconds.Value))failure="consent_expired";
            if(failure!=null){RemoveBinding(item.Key,binding,failure,now,animal!);continue;}
            string following=animal!.GetString(ZDOVars.s_follow,"");
            // Reclaim is cancelled when the former follower reconnects or the animal starts
            // following some third name.
            if(binding.Pending&&binding.ReclaimName.Length!=0&&_stops!=null)
            {
                if(_rules.ConnectedName(binding.ReclaimName)||following.Length!=0&&following!=binding.ReclaimName){Bindings.Remove(item.Key);Reject(binding.Traveller,"reclaim_owner_changed","The former follower reconnected or the animal changed following; command cancelled.");continue;}
                // The branch proceeds when a stop is already running or the animal is not
                // mid-handoff. Otherwise it waits, and the 15 s timeout is not checked.
                if(_stops.Contains(item.Key)||!_reserved(item.Key))
                {
                    // After a successful stop, Follow stays pending with ReclaimName cleared, so
                    // the next Tick takes the native-toggle branch. Other orders are confirmed and
                    // removed.
                    if(_stops.TryStop(animal,binding.ReclaimName,now))
                    {
                        binding.ReclaimName="";binding.Requested=now;
                        if(binding.Order==TameOrder.Follow)TameTravelFollowState.Mark(animal,binding.Name);
                        else {binding.Pending=false;Result(binding.Traveller,animal,binding.Order);Bindings.Remove(item.Key);}
                    }
                    else if(now-binding.Requested>15f){Bindings.Remove(item.Key);Reject(binding.Traveller,"reclaim_stop_timeout","The old following could not be cleared; follow was not started.",true);}
                }
            }
            else if(binding.Pending&&binding.Order!=TameOrder.Follow&&_stops!=null)
            {
                // Stay or Wait is confirmed once TryStop succeeds under the traveller's own name.
                // Stay is then removed, while Wait stays as a confirmed binding that keeps being
                // checked.
                if(_stops.Contains(item.Key)||!_reserved(item.Key))
                {
                    if(_stops.TryStop(animal,binding.Name,now))
                    {
                        binding.Pending=false;Result(binding.Traveller,animal,binding.Order);
                        if(binding.Order==TameOrder.Stay)Bindings.Remove(item.Key);
                    }
                    else if(now-binding.Requested>15f){Bindings.Remove(item.Key);Reject(binding.Traveller,"stop_handshake_timeout","Stay could not be confirmed; retry /nonono.",true);}
                }
            }
            else if(binding.Pending)
            {
                // The native toggle has not been sent for this binding yet.
                if(!binding.CommandSent)
                {
                    if(following.Length!=0&&following!=binding.Name)
                    {RemoveBinding(item.Key,binding,"follow_state_changed",now,animal);continue;}
                    // The animal is mid-handoff, so the send is deferred. The reserved state has
                    // no timeout of its own here.
                    if(_reserved(item.Key))continue;
                    // The toggle is held until the animal shows this player's name. That takes at
                    // most 5 s from Requested.
                    if(binding.AwaitingEarlierFollow)
                    {
                        if(following==binding.Name)binding.AwaitingEarlierFollow=false;
                        else {if(now-binding.Requested>5f){Bindings.Remove(item.Key);Reject(binding.Traveller,"earlier_follow_unconfirmed","Following permission cancelled, but the earlier command did not resolve; stay is unconfirmed. Try /nonono again.",true);}continue;}
                    }
                    // The toggle is sent once and Requested is reset, so the 5 s confirmation
                    // window starts from the send. The toggle is never resent.
                    if(following!=TameTravelCommandRules.ExpectedFollow(binding.Order,binding.Name))
                    {
                        long owner=animal.GetOwner();
                        if(owner==0){if(now-binding.Requested>5f){Bindings.Remove(item.Key);Reject(binding.Traveller,"stop_owner_unavailable","Portal travel cancelled, but stay could not be confirmed; try /nonono again.",true);}continue;}
                        ZRoutedRpc.instance.InvokeRoutedRPC(owner,item.Key,"Command",binding.Character,false);
                        binding.CommandSent=true;binding.Requested=now;_diagnostics.Command(binding.Traveller,"native_toggle_sent",binding.Order.ToString(),selected:item.Key);continue;
                    }
                }
                // Confirmation is read from the animal's follow field, which has to equal the
                // expected value for the order.
                if(following==TameTravelCommandRules.ExpectedFollow(binding.Order,binding.Name))
                {
                    binding.Pending=false;Result(binding.Traveller,animal,binding.Order);
                    if(binding.Order==TameOrder.Stay)Bindings.Remove(item.Key);
                }
                else if(now-binding.Requested>5f){Bindings.Remove(item.Key);Reject(binding.Traveller,"native_command_timeout","Animal command was not confirmed; no toggle was retried.",true);}
            }
            else if(!TameTravelCommandRules.ConsentValid(binding.Order,following,binding.Name))
            {RemoveBinding(item.Key,binding,"follow_state_changed",now,animal);continue;}
            else if(binding.Order==TameOrder.Wait&&(animal.GetPosition()-binding.WaitPosition).sqrMagnitude>_settings.FollowerRangeMeters.Value*_settings.FollowerRangeMeters.Value)RemoveBinding(item.Key,binding,"animal_left_wait_area",now,animal);
        }
    }
    /// <summary>
    /// When stops exist, the animal is still valid and the binding was Follow or pending, cleanup
    /// is queued under the reclaim name or the traveller's name. follow_state_changed skips this
    /// because the follow field has already moved on, and in that case the animal is only
    /// untracked.
    /// </summary>
    private void RemoveBinding(ZDOID id,FollowBinding binding,string reason,float now,ZDO animal)
    {
        if(_stops!=null&&animal!=null&&_rules.AnimalRejection(animal,requireCommandable:true)==null
            &&(binding.Order==TameOrder.Follow||binding.Pending)&&reason!="follow_state_changed")
            _stops.QueueCleanup(animal,binding.ReclaimName.Length!=0?binding.ReclaimName:binding.Name,now);
        else TameTravelFollowState.Untrack(id);
        Bindings.Remove(id);
        // The detailed data array is built only when verbose-after-normal diagnostics are turned
        // on.
        if(_diagnostics.TraversalReady(binding.Traveller,"consent_ended",reason,selected:id))
            _diagnostics.Traversal(binding.Traveller,"consent_ended",reason,selected:id,verbose:true,edge:true,data:_diagnostics.VerboseAfterNormalEnabled?new (string,object?)[]{("order",binding.Order),("consent_age_s",now-binding.Consent),("following",animal?.GetString(ZDOVars.s_follow,"")),("wait_position",binding.WaitPosition),("animal_position",animal?.GetPosition()),("maximum_wait_range_m",_settings.FollowerRangeMeters.Value)}:null);
    }
    /// <summary>
    /// Asks stops to clear the follow state of every bound animal that still exists. The bindings
    /// stay in the dictionary.
    /// </summary>
    internal void ClearForShutdown()
    {
        if(_stops==null||ZDOMan.instance==null)return;
        foreach(FollowBinding binding in Bindings.Values)
        {
            ZDO? animal=ZDOMan.instance.GetZDO(binding.Animal);
            if(animal!=null)_stops.ClearForShutdown(animal,binding.ReclaimName.Length!=0?binding.ReclaimName:binding.Name);
        }
    }
    private void Result(TameTravelActor peer,ZDO animal,TameOrder order)
    {
        _diagnostics.Command(peer,"confirmed",order.ToString(),selected:animal.m_uid);
        string action=order switch{TameOrder.Stay=>"stay",TameOrder.Follow=>"follow",_=>"portal wait"};DiagnosticLog.Write(_log,"TameTravel","Confirmed "+action+" for "+peer.Name+".",LogLevel.Info);
        // Falls back to "Animal" when the prefab cannot be resolved.
        string animalName=PrefabRegistry.Current.Prefab(animal.GetPrefab())?.name??"Animal";
        Feedback(peer,order switch
        {
            TameOrder.Stay=>animalName+" is staying; portal travel cancelled.",
            TameOrder.Follow=>animalName+" is following, including through portals; /nonono stops following.",
            _=>animalName+" is waiting; one nearby portal trip authorized.",
        });
        // The callback runs after the player has been told the result.
        _confirmed(peer,animal,order);
    }
    private void Reject(TameTravelActor peer,string reason,string text,bool failed=false)
    {
        _diagnostics.Command(peer,"rejected",reason:reason);
        // failed=true marks a timed-out handshake and also writes a warning to the log.
        if(failed)DiagnosticLog.Write(_log,"TameTravel","Animal command for "+peer.Name+" was not confirmed; no toggle was retried.",LogLevel.Warning);
        Feedback(peer,text);
    }
    /// <summary>
    /// Local players get a top-left HUD message. Remote players get a routed Message RPC to their
    /// owner, which is skipped if routing is unavailable, the connection is not ready, or they have
    /// no character.
    /// </summary>
    public static void Feedback(TameTravelActor peer,string text)
    {
        if(peer.IsLocal)
        {
            if(peer.ResolveLocal()!=null)peer.Local.Message(MessageHud.MessageType.TopLeft,"TameTravel: "+text);
            return;
        }
        if(ZRoutedRpc.instance==null||peer.Remote?.IsReady()!=true||peer.Character.IsNone())return;
        ZRoutedRpc.instance.InvokeRoutedRPC(peer.Owner,peer.Character,"Message",(int)MessageHud.MessageType.TopLeft,"TameTravel: "+text,0);
    }
}
