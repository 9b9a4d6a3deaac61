/*
 * Turns players' chat commands and observed native command RPCs into per-animal bindings, and
 * drives each binding through pending, confirmed and removed states. Observe filters incoming
 * routed RPCs and forwards parsed chat orders to Request. Request picks one animal, or up to
 * sixteen for Stay, and Apply or QueueStop records a binding, sometimes sending the native
 * "Command" toggle at once. Tick must be called repeatedly; it rechecks every binding, advances
 * pending handshakes through the optional stop helper or the native toggle, and times them out.
 * Bindings is the shared state, and other code reads it through FollowingAuthorized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using HeimKit.Features.TameTravel.Models;
using UnityEngine;

namespace HeimKit.Features.TameTravel
{
    /// <summary>
    /// Holds at most 512 bindings keyed by animal ZDOID. The reused list fields make Request and
    /// Tick non-reentrant.
    /// </summary>
    internal sealed class TameTravelCommands
    {
        private readonly TameTravelRules _rules;
        private readonly TameTravelSettings _settings;
        private readonly BepInEx.Logging.ManualLogSource _log;
        /// <summary>
        /// Predicate telling whether an animal is reserved; reserved animals are skipped, rejected
        /// or deferred.
        /// </summary>
        private readonly Func<ZDOID,bool> _reserved;
        /// <summary>
        /// Callback run with the peer, animal and order once an order is confirmed, and once
        /// immediately for a queued Stay when no stop helper exists.
        /// </summary>
        private readonly Action<ZNetPeer,ZDO,TameOrder> _confirmed;
        public readonly Dictionary<ZDOID,FollowBinding> Bindings = new();
        private readonly TameTravelDiagnostics _diagnostics;
        /// <summary>
        /// True only for a confirmed, non-pending Follow binding whose peer, character ID and
        /// player name all still match the ones given.
        /// </summary>
        public bool FollowingAuthorized(ZDOID id, ZNetPeer peer, ZDOID character, string name) =>
            Bindings.TryGetValue(id, out var b) && !b.Pending && b.Order == TameOrder.Follow && b.Peer == peer && b.Character == character && b.Name == name;
        /// <summary>
        /// Reused buffer so Tick can remove bindings while it walks a copy; removing from a
        /// Dictionary during its own enumeration throws.
        /// </summary>
        private readonly List<KeyValuePair<ZDOID,FollowBinding>> _snapshot = new();
        private readonly TameTravelStops? _stops;
        public TameTravelCommands(TameTravelRules rules, TameTravelSettings settings, BepInEx.Logging.ManualLogSource log, Func<ZDOID,bool>reserved, Action<ZNetPeer,ZDO,TameOrder>confirmed, TameTravelDiagnostics diagnostics, TameTravelStops? stops=null){_rules=rules;_settings=settings;_log=log;_reserved=reserved;_confirmed=confirmed;_diagnostics=diagnostics;_stops=stops;}
        /// <summary>
        /// Inspects one routed RPC from a peer without changing its payload beyond reading it.
        /// Malformed or out-of-place packages are ignored silently.
        /// </summary>
        public void Observe(ZNetPeer peer, ZDOID target, int method, ZPackage parameters, float now)
        {
            if (!_rules.Actor(peer, out var actor)) return;
            if (method == "Command".GetStableHashCode())
            {
                ZDO animal = ZDOMan.instance.GetZDO(target);
                // Range is compared squared; with CommandRangeMeters 10, an animal 11 m away gives
                // 121 > 100 and is ignored.
                if (!_rules.Animal(animal)||_reserved(target)||(animal.GetPosition()-actor.GetPosition()).sqrMagnitude>_settings.CommandRangeMeters.Value*_settings.CommandRangeMeters.Value) return;
                ZDOID consulted=parameters.ReadZDOID();
                parameters.ReadBool();
                // The toggle must name the sender's own character, and the package must be fully
                // consumed, so extra trailing data drops the message.
                if (consulted!=peer.m_characterID || parameters.GetPos()!=parameters.Size()) return;
                Bindings.Remove(target);
                TameTravelFollowState.Untrack(target);
                // Empty follow means this native toggle will start following, so a pending Follow
                // is bound. A follow equal to this player means it will stop, so only the stop
                // helper's cleanup is queued.
                if (animal.GetString(ZDOVars.s_follow,"").Length==0) Bind(peer, animal, now, true, TameOrder.Follow);
                else if (animal.GetString(ZDOVars.s_follow,"")==peer.m_playerName) _stops?.QueueCleanup(animal,peer.m_playerName,now);
                return;
            }
            if (method != "Say".GetStableHashCode() && method != "ChatMessage".GetStableHashCode()) return;
            // Say must target the sender's own character, and ChatMessage must have no target;
            // anything else is not a player chat line.
            if(method=="Say".GetStableHashCode()&&target!=peer.m_characterID || method=="ChatMessage".GetStableHashCode()&&!target.IsNone())return;
            // ChatMessage carries a position before the fields shared with Say, so it is skipped
            // first.
            if(method=="ChatMessage".GetStableHashCode())parameters.ReadVector3();
            int type=parameters.ReadInt();parameters.ReadString();parameters.ReadString();string text=parameters.ReadString().Trim();
            // Only message types 0 to 2 with nothing left in the package are considered.
            if(parameters.GetPos()!=parameters.Size()||type<0||type>2)return;
            if(text.Equals("!tame",StringComparison.OrdinalIgnoreCase)){Feedback(peer,"!follow: follow. !stay: stop/cancel. !wait: stop/keep one portal trip. Solo input: /comehere, /nonono, /wave.");return;}
            // Text that TameTravelCommandRules.Chat does not map to an order is ignored without
            // feedback.
            if(!TameTravelCommandRules.Chat(text,out var order))return;Request(peer,order,now);
        }
        /// <summary>
        /// Validates the actor, collects tame animals within the order's selection range, then
        /// either stops associated animals (Stay) or picks exactly one nearest animal for Apply.
        /// </summary>
        public void Request(ZNetPeer peer, TameOrder order, float now)
        {
            _diagnostics.Command(peer,"request_received",order.ToString());
            if(_rules.ActorRejection(peer,out var actor)is { } rejected){Reject(peer,rejected,"Your character is not ready for animal commands.");return;}
            var location=TameTravelRules.Nearby(actor.GetPosition());
            if(location is null){Reject(peer,"scope_over_capacity","Animal scope is unavailable; try again outside this dense area.");return;}
            float range=TameTravelCommandRules.SelectionRange(order,_settings.CommandRangeMeters.Value);
            // _eligible is a shared buffer and is cleared on every request.
            var candidates=_eligible;candidates.Clear();foreach(ZDO z in location)if(_rules.Animal(z)&&(z.GetPosition()-actor.GetPosition()).sqrMagnitude<=range*range)candidates.Add(z);
            var ownOrders=_own;ownOrders.Clear();
            // Stay only acts on animals that StopAssociated ties to this player, never on every
            // animal in range.
            if(order==TameOrder.Stay)foreach(ZDO z in candidates)if(StopAssociated(peer,z))ownOrders.Add(z);
            // Diagnostics only: logs counts and the three nearest supported animals, each with the
            // first rejection that applies or "eligible".
            if(_diagnostics.SelectionEnabled){var supported=_supported;supported.Clear();foreach(ZDO z in location)if(_rules.Supported(z))supported.Add((z,UnityEngine.Vector3.Distance(z.GetPosition(),actor.GetPosition())));supported.Sort(DistanceOrder);_diagnostics.Selection(peer,order,location.Count,supported.Count,order==TameOrder.Stay?ownOrders.Count:candidates.Count);for(int i=0;i<Math.Min(3,supported.Count);i++)_diagnostics.Candidate(peer,order,supported[i].Tame,supported[i].Distance,range,_rules.AnimalRejection(supported[i].Tame)??(supported[i].Distance>range?"outside_command_range":order==TameOrder.Stay&&!StopAssociated(peer,supported[i].Tame)?supported[i].Tame.GetString(ZDOVars.s_follow,"").Length==0?"not_following_you":"following_another_player":"eligible"));}
            // Sorting by identity makes the sixteen chosen animals the same on every repeat, so
            // repeats reach the rest.
            if(order==TameOrder.Stay){ownOrders.Sort(AnimalOrder);if(ownOrders.Count==0){Reject(peer,"no_associated_animals","No following or waiting animal associated with you is in command range.");return;}
                // A single request stops at most sixteen animals; repeating
                // the command handles the remainder.
                for(int i=0;i<Math.Min(16,ownOrders.Count);i++)QueueStop(peer,ownOrders[i],now);
                if(ownOrders.Count>16)Feedback(peer,"Stay addresses sixteen animals at a time; repeat /nonono for the remaining followers.");return;}
            ZDO? selected=null;
            // second starts at float.MaxValue, so a lone candidate is never ambiguous.
            float first=float.MaxValue,second=first;
            // Tracks the two smallest distances in one pass; a nearer animal pushes the old
            // nearest into second.
            foreach(ZDO z in candidates){float d=Vector3.Distance(z.GetPosition(),actor.GetPosition());if(d<first){second=first;first=d;selected=z;}else if(d<second)second=d;}
            if(selected is null){Reject(peer,"no_eligible_tame","No eligible tame in command range.");return;}
            // Distances 2.0 and 2.3 differ by 0.3 and are rejected; 2.0 and 2.6 differ by 0.6 and
            // select the 2.0 animal.
            if(second-first<0.5f){Reject(peer,"nearest_animal_ambiguous","Move closer to one animal; selection is ambiguous.");return;}
            if(_reserved(selected.m_uid)){Reject(peer,"animal_handoff_busy","That animal is changing ownership; wait for its result.");return;}
            Apply(peer,selected,order,now);
        }
        /// <summary>
        /// Gathers this player's current binding, if any, and lets TameTravelCommandRules decide;
        /// with no binding it passes an empty reclaim name and false for pending.
        /// </summary>
        private bool StopAssociated(ZNetPeer peer,ZDO animal)
        {
            bool current=Bindings.TryGetValue(animal.m_uid,out var b)&&b.Peer==peer&&b.Character==peer.m_characterID;
            return TameTravelCommandRules.StopAssociated(animal.GetString(ZDOVars.s_follow,""),peer.m_playerName,current,b?.ReclaimName??"",b?.Pending??false);
        }
        /// <summary>
        /// Chooses how to carry out a single-animal order: reject, reclaim from an absent follower,
        /// bind and confirm at once, bind for Tick to finish, or bind and send the native toggle.
        /// </summary>
        private void Apply(ZNetPeer peer, ZDO selected, TameOrder order, float now)
        {
            if(_stops?.Contains(selected.m_uid)??false){Reject(peer,"stop_pending","Waiting for the animal's stop handshake to finish.");return;}
            bool current=Bindings.TryGetValue(selected.m_uid,out var binding)&&binding.Peer==peer&&binding.Character==peer.m_characterID;
            // A binding from another player blocks the command only while that player is
            // connected; otherwise the stale binding is dropped.
            if(binding!=null&&!current){
                if(_rules.ConnectedPeer(binding.Peer)){Reject(peer,"foreign_association","That animal has another player's active command.");return;}
                Bindings.Remove(selected.m_uid);
                binding=null;
            }
            // One pending handshake per animal; a second order waits for the first to finish or
            // time out.
            if(binding!=null&&binding.Pending)
            {
                Reject(peer,"command_pending","Waiting for the previous animal command to confirm." );return;
            }
            string existing=selected.GetString(ZDOVars.s_follow,"");
            if(existing.Length!=0 && existing!=peer.m_playerName)
            {
                // Only Follow may reclaim a saved follower, and only when that player is offline
                // and the stop helper exists to clear it.
                if(order!=TameOrder.Follow || _rules.ConnectedName(existing) || _stops is null)
                {
                    Reject(peer,"foreign_following","That animal is following another connected player, or its owner cannot be verified.");
                    return;
                }
                // The reclaim binding is pending with CommandSent false and ReclaimName set. Tick
                // first stops the old follower and only then starts this player's follow.
                if(!Bind(peer,selected,now,true,order)) return;
                var reclaim=Bindings[selected.m_uid];
                reclaim.ReclaimName=existing;
                reclaim.CommandSent=false;
                TameTravelFollowState.Mark(selected,existing);
                Feedback(peer,"Clearing the absent player's saved following before starting yours.");
                _diagnostics.Command(peer,"reclaim_queued","Follow","saved_follower_offline",null,selected.m_uid);
                return;
            }
            // At this point existing is empty or this player's name, so this blocks Stay or Wait
            // on an animal that neither follows this player nor has this player's binding.
            if(order!=TameOrder.Follow&&!current&&existing!=peer.m_playerName)
            {
                Reject(peer,"association_required",order==TameOrder.Stay?"Animal is already staying; no portal travel authorized.":"Use !follow or /comehere to associate this animal first.");
                return;
            }
            // With a stop helper, Wait is finished in Tick through TryStop rather than the native
            // toggle.
            if(order==TameOrder.Wait&&_stops!=null)
            {
                Bind(peer,selected,now,true,order);
                return;
            }
            string expected=TameTravelCommandRules.ExpectedFollow(order,peer.m_playerName);
            // The animal already shows the expected state, so no toggle is sent: Stay just drops
            // the binding, and other orders become confirmed bindings at once.
            if(existing==expected)
            {
                if(order==TameOrder.Stay)Bindings.Remove(selected.m_uid);
                else if(!Bind(peer,selected,now,false,order))return;
                Result(peer,selected,order);
                return;
            }
            // The native toggle is routed to the animal's owning peer; owner 0 means none is
            // assigned yet.
            long owner=selected.GetOwner();
            if(owner==0){Reject(peer,"owner_unassigned","Animal ownership is not ready; try again shortly.");return;}
            if(!Bind(peer,selected,now,true,order))return;
            // Pending confirmation is read later in Tick from the animal's follow value.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner,selected.m_uid,"Command",peer.m_characterID,false);
            _diagnostics.Command(peer,"native_toggle_sent",order.ToString(),animal:selected.m_uid);
        }
        /// <summary>
        /// Replaces any binding for the animal with a fresh one. Fields not set here return to
        /// their defaults, so callers that need them restore them after the call.
        /// </summary>
        private bool Bind(ZNetPeer peer, ZDO animal, float now, bool pending, TameOrder order)
        {
            // Capacity only limits new animals; rebinding an animal already present always
            // succeeds.
            if(Bindings.Count>=512&&!Bindings.ContainsKey(animal.m_uid)){Reject(peer,"binding_capacity","Animal command capacity reached; try again later.");return false;}
            if(order==TameOrder.Follow)TameTravelFollowState.Mark(animal,peer.m_playerName);
            // Consent and Requested both start at now, and WaitPosition records where the animal
            // stood for the Wait range check.
            Bindings[animal.m_uid]=new FollowBinding{Peer=peer,Character=peer.m_characterID,Animal=animal.m_uid,Name=peer.m_playerName,Consent=now,Requested=now,Pending=pending,Order=order,WaitPosition=animal.GetPosition()};
            return true;
        }
        /// <summary>
        /// Turns one associated animal into a pending Stay, keeping the reclaim name and noting
        /// whether an earlier Follow toggle is still unresolved.
        /// </summary>
        private void QueueStop(ZNetPeer peer, ZDO animal, float now)
        {
            // previous is captured before Bind replaces the entry, so its reclaim and pending data
            // can be carried over.
            Bindings.TryGetValue(animal.m_uid,out var previous);
            if(previous!=null&&(previous.Peer!=peer||previous.Character!=peer.m_characterID)){Reject(peer,"foreign_association","That animal has another player's active command.");return;}
            if(previous!=null&&previous.Pending&&previous.Order==TameOrder.Stay){Feedback(peer,"The stop request is already pending.");return;}
            if(!Bind(peer,animal,now,true,TameOrder.Stay))return;
            Bindings[animal.m_uid].CommandSent=false;
            Bindings[animal.m_uid].ReclaimName=previous?.ReclaimName??"";
            Bindings[animal.m_uid].AwaitingEarlierFollow=previous!=null&&TameTravelCommandRules.AwaitingEarlierFollow(previous.Pending,previous.Order,previous.CommandSent);
            // Without a stop helper the confirmed callback fires now, while the binding stays
            // pending until Tick confirms the native toggle.
            if(_stops==null)_confirmed(peer,animal,TameOrder.Stay);
            _diagnostics.Command(peer,"stop_queued","Stay",Bindings[animal.m_uid].AwaitingEarlierFollow?"earlier_follow_pending":"ownership_and_stop_pending",null,animal.m_uid);
            Feedback(peer,"Following permission cancelled; confirming animal stay.");
        }
        /// <summary>
        /// Per-binding order: general validity checks, then the reclaim handshake, then the
        /// stop-helper handshake, then the native toggle handshake, and for settled bindings the
        /// consent and wait-area checks. Each binding takes at most one path per call.
        /// </summary>
        public void Tick(float now)
        {
            // Iterates a copy because every branch below may remove entries from Bindings.
            _snapshot.Clear();foreach(var pair in Bindings)_snapshot.Add(pair);
            foreach (var pair in _snapshot)
            {
                var id=pair.Key;var binding=pair.Value;var animal=ZDOMan.instance.GetZDO(id);
                // Checks run in a fixed order and the first failure wins the reason; any failure
                // removes the binding through RemoveBinding.
                string reason=_rules.ActorRejection(binding.Peer,out _);
                if(reason==null&&binding.Peer.m_characterID!=binding.Character) reason="character_replaced";
                if(reason==null&&binding.Name!=binding.Peer.m_playerName) reason="player_name_changed";
                if(reason==null) reason=_rules.AnimalRejection(animal);
                if(reason==null&&TameTravelCommandRules.ConsentExpired(binding.Order,now-binding.Consent,_settings.FollowConsentSeconds.Value)) reason="consent_expired";
                if(reason!=null){RemoveBinding(id,binding,reason,now,animal);continue;}
                string follow=animal.GetString(ZDOVars.s_follow,"");
                // Reclaim step: the absent player's saved follow must be cleared before this
                // player's order continues.
                if(binding.Pending&&binding.ReclaimName.Length!=0&&_stops!=null)
                {
                    // The reclaim is cancelled if the old follower came back or the animal now
                    // follows someone else.
                    if(_rules.ConnectedName(binding.ReclaimName)||(follow.Length!=0&&follow!=binding.ReclaimName))
                    {
                        Bindings.Remove(id);
                        Reject(binding.Peer,"reclaim_owner_changed","The former follower reconnected or the animal changed following; command cancelled.");
                    }
                    else if(_stops.Contains(id)||!_reserved(id))
                    {
                        // On success a Follow stays pending with ReclaimName cleared, so a later
                        // Tick takes the native toggle path; other orders are confirmed and
                        // removed here.
                        if(_stops.TryStop(animal,binding.ReclaimName,now))
                        {
                            binding.ReclaimName="";binding.Requested=now;
                            if(binding.Order==TameOrder.Follow)TameTravelFollowState.Mark(animal,binding.Name);
                            else{binding.Pending=false;Result(binding.Peer,animal,binding.Order);Bindings.Remove(id);}
                        }
                        else if(now-binding.Requested>15){Bindings.Remove(id);Reject(binding.Peer,"reclaim_stop_timeout","The old following could not be cleared; follow was not started.",true);}
                    }
                    continue;
                }
                // With a stop helper, pending Stay and Wait finish through TryStop. Stay is
                // removed on success, while Wait remains as a confirmed binding.
                if(binding.Pending&&binding.Order!=TameOrder.Follow&&_stops!=null)
                {
                    if(_stops.Contains(id) || !_reserved(id))
                    {
                        if(_stops.TryStop(animal,binding.Name,now))
                        {binding.Pending=false;Result(binding.Peer,animal,binding.Order);if(binding.Order==TameOrder.Stay)Bindings.Remove(id);}
                        else if(now-binding.Requested>15){Bindings.Remove(id);Reject(binding.Peer,"stop_handshake_timeout","Stay could not be confirmed; retry /nonono.",true);}
                    }
                    continue;
                }
                // Native toggle handshake, used for Follow and, without a stop helper, for Stay
                // and Wait.
                if(binding.Pending)
                {
                    if(!binding.CommandSent)
                    {
                        // Someone else's follow value means the state changed under this binding,
                        // so it is dropped.
                        if(follow.Length!=0 && follow!=binding.Name) {RemoveBinding(id,binding,"follow_state_changed",now,animal);continue;}
                        if(_reserved(id))continue;
                        if(binding.AwaitingEarlierFollow)
                        {
                            // Stay cancels follow permission immediately,
                            // but must not overlap an unfinished Follow
                            // native toggle on the same proxy. Wait until
                            // the old follow has resolved before sending
                            // the toggle.
                            if(follow==binding.Name){binding.AwaitingEarlierFollow=false;}
                            else if(now-binding.Requested>5){Bindings.Remove(id);Reject(binding.Peer,"earlier_follow_unconfirmed","Following permission cancelled, but the earlier command did not resolve; stay is unconfirmed. Try /nonono again.",true);continue;}
                            else continue;
                        }
                        // The toggle is sent only when the follow value differs from the expected
                        // one, and Requested restarts the five-second confirmation window.
                        if(follow!=TameTravelCommandRules.ExpectedFollow(binding.Order,binding.Name))
                        {
                            long owner=animal.GetOwner();
                            // A missing owner is retried each Tick for five seconds before the
                            // stay is reported as unconfirmed.
                            if(owner==0){if(now-binding.Requested>5){Bindings.Remove(id);Reject(binding.Peer,"stop_owner_unavailable","Portal travel cancelled, but stay could not be confirmed; try /nonono again.",true);}continue;}
                            ZRoutedRpc.instance.InvokeRoutedRPC(owner,id,"Command",binding.Character,false);binding.CommandSent=true;binding.Requested=now;
                            _diagnostics.Command(binding.Peer,"native_toggle_sent",binding.Order.ToString(),animal:id);
                            continue;
                        }
                    }
                    // Confirmation comes only from the follow value reaching the expected state. A
                    // timed-out toggle is not resent.
                    if(follow==TameTravelCommandRules.ExpectedFollow(binding.Order,binding.Name)){binding.Pending=false;Result(binding.Peer,animal,binding.Order);if(binding.Order==TameOrder.Stay)Bindings.Remove(id);continue;}
                    if(now-binding.Requested>5){Bindings.Remove(id);Reject(binding.Peer,"native_command_timeout","Animal command was not confirmed; no toggle was retried.",true);continue;}
                    continue;
                }
                // Settled bindings stay only while TameTravelCommandRules still accepts the follow
                // value for the order.
                if(!TameTravelCommandRules.ConsentValid(binding.Order,follow,binding.Name)){RemoveBinding(id,binding,"follow_state_changed",now,animal);continue;}
                // With FollowerRangeMeters 8, a waiting animal that moves 9 m gives 81 > 64 and
                // loses its wait binding.
                if(binding.Order==TameOrder.Wait&&(animal.GetPosition()-binding.WaitPosition).sqrMagnitude>_settings.FollowerRangeMeters.Value*_settings.FollowerRangeMeters.Value)RemoveBinding(id,binding,"animal_left_wait_area",now,animal);
            }
        }
        /// <summary>
        /// Ends a binding. When the stop helper may still need to clear a follow this code set or
        /// requested, cleanup is queued under the reclaim name, or the binder's name if there is
        /// none; otherwise follow tracking is just dropped.
        /// </summary>
        private void RemoveBinding(ZDOID id,FollowBinding binding,string reason,float now,ZDO? animal)
        {
            // follow_state_changed means the follow value already moved elsewhere, so no cleanup
            // is queued for it.
            if (_stops != null && animal != null && _rules.Animal(animal) &&
                (binding.Order is TameOrder.Follow || binding.Pending) &&
                reason != "follow_state_changed")
                _stops.QueueCleanup(animal, binding.ReclaimName.Length != 0 ? binding.ReclaimName : binding.Name, now);
            else TameTravelFollowState.Untrack(id);
            Bindings.Remove(id);
            // Extra fields are attached only when verbose diagnostics are enabled.
            if(_diagnostics.TraversalReady(binding.Peer,"consent_ended",reason,null,id,true))_diagnostics.Traversal(binding.Peer,"consent_ended",reason,null,id,null,true,true,_diagnostics.VerboseAfterNormalEnabled?new (string,object)[]{("order",binding.Order),("consent_age_s",now-binding.Consent),("following",animal?.GetString(ZDOVars.s_follow,"")),("wait_position",binding.WaitPosition),("animal_position",animal?.GetPosition()),("maximum_wait_range_m",_settings.FollowerRangeMeters.Value)}:null);
        }
        /// <summary>
        /// Asks the stop helper to clear each bound animal that still exists, using the same name
        /// choice as RemoveBinding. The Bindings dictionary itself is left unchanged.
        /// </summary>
        internal void ClearForShutdown()
        {
            if(_stops==null||ZDOMan.instance==null)return;
            foreach(var binding in Bindings.Values)
            {
                var animal=ZDOMan.instance.GetZDO(binding.Animal);
                if(animal!=null)_stops.ClearForShutdown(animal,binding.ReclaimName.Length!=0?binding.ReclaimName:binding.Name);
            }
        }
        /// <summary>
        /// Reports a confirmed order to diagnostics, the log and the player, then invokes the
        /// confirmed callback.
        /// </summary>
        private void Result(ZNetPeer peer, ZDO animal, TameOrder order)
        {
            _diagnostics.Command(peer,"confirmed",order.ToString(),animal:animal.m_uid);
            var verb=order==TameOrder.Stay?"stay":order==TameOrder.Follow?"follow":"portal wait";
            DiagnosticLog.Write(_log,"TameTravel","Confirmed "+verb+" for "+peer.m_playerName+".",BepInEx.Logging.LogLevel.Info);
            // Falls back to "Animal" when the prefab cannot be resolved.
            string name=PrefabRegistry.Current.Prefab(animal.GetPrefab())?.name??"Animal";
            Feedback(peer,order==TameOrder.Stay?name+" is staying; portal travel cancelled.":order==TameOrder.Follow?name+" is following, including through portals; /nonono stops following.":name+" is waiting; one nearby portal trip authorized.");
            _confirmed(peer,animal,order);
        }
        /// <summary>
        /// failed adds a warning log entry for handshakes that timed out or could not be confirmed.
        /// </summary>
        private void Reject(ZNetPeer peer, string reason, string text, bool failed=false)
        {
            _diagnostics.Command(peer,"rejected",null,reason);
            if(failed)DiagnosticLog.Write(_log,"TameTravel","Animal command for "+peer.m_playerName+" was not confirmed; no toggle was retried.",BepInEx.Logging.LogLevel.Warning);
            Feedback(peer,text);
        }
        /// <summary>
        /// Feedback is dropped silently when routed RPCs are unavailable, the peer is not ready, or
        /// it has no character.
        /// </summary>
        public static void Feedback(ZNetPeer peer, string text)
        {
            if(ZRoutedRpc.instance==null||!peer.IsReady()||peer.m_characterID.IsNone())return;
            // Sends a "Message" RPC to the peer's character with the text prefixed by "TameTravel:
            // ".
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid,peer.m_characterID,"Message",1,"TameTravel: "+text,0);
        }
        /// <summary>
        /// Deterministic identity order used to cap Stay at sixteen animals.
        /// </summary>
        private static readonly Comparison<ZDO>AnimalOrder=(a,b)=>NativeIdentity.Compare(a.m_uid,b.m_uid);
        /// <summary>
        /// Non-finite distances sort as float.MaxValue, so they appear last in the diagnostic list.
        /// </summary>
        private static readonly Comparison<(ZDO Tame,float Distance)>DistanceOrder=(a,b)=>
            (PlayerWorldScope.Finite(a.Distance)?a.Distance:float.MaxValue).CompareTo(PlayerWorldScope.Finite(b.Distance)?b.Distance:float.MaxValue);
        /// <summary>
        /// Shared buffers for Request: _eligible holds in-range animals and _own holds Stay
        /// targets.
        /// </summary>
        private readonly List<ZDO>_eligible=new(),_own=new();
        private readonly List<(ZDO Tame,float Distance)>_supported=new();
    }
}
