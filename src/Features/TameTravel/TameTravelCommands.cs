/*
 * Tracks players' orders to tamed animals (follow, stay, or wait for one portal trip) and drives
 * each order until the animal's follow field confirms it. Routed messages enter through Observe:
 * command toggles go to ObserveNativeToggle, and chat goes to Request. Both, along with Pet, pick
 * animals by range and rules and end in Apply or QueueStop, which store a FollowBinding per animal
 * in Bindings. Tick must be called repeatedly. It walks a snapshot of Bindings, drops bindings
 * whose player, animal or consent no longer holds, runs stop handshakes through the optional stop
 * helper or sends one native toggle, and settles pending orders on confirmation or timeout. Result
 * and Reject report through Feedback and diagnostics.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using HeimKit.Features.TameTravel.Models;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

/// <summary>
/// Scratch lists such as _eligible, _own, _supported and _snapshot are cleared and refilled on each
/// call instead of allocated, so their contents only mean something during the call that filled
/// them.
/// </summary>
internal sealed class TameTravelCommands
{
    private readonly TameTravelRules _rules;
    private readonly TameTravelSettings _settings;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Predicate on an animal id; while it returns true, Request and Pet refuse that animal and
    /// Tick postpones stop or toggle work for it.
    /// </summary>
    private readonly Func<ZDOID, bool> _reserved;
    /// <summary>
    /// Callback run by Result after every confirmation, and run directly by QueueStop with Stay
    /// when there is no stop helper.
    /// </summary>
    private readonly Action<TameTravelActor, ZDO, TameOrder> _confirmed;
    private readonly List<ZDO> _eligible = new();
    /// <summary>
    /// Copy of Bindings taken at the start of Tick, so entries can be removed from the dictionary
    /// while the loop runs.
    /// </summary>
    private readonly List<KeyValuePair<ZDOID, FollowBinding>> _snapshot = new();
    private readonly TameTravelDiagnostics _diagnostics;
    /// <summary>
    /// Optional; when null, Stay and Wait use the native toggle path, and taking over an animal
    /// saved to an absent player is refused.
    /// </summary>
    private readonly TameTravelStops _stops;

    public TameTravelCommands(TameTravelRules rules, TameTravelSettings settings, ManualLogSource log,
        Func<ZDOID, bool> reserved, Action<TameTravelActor, ZDO, TameOrder> confirmed,
        TameTravelDiagnostics diagnostics, TameTravelStops? stops = null)
    {
        _rules = rules;
        _settings = settings;
        _log = log;
        _reserved = reserved;
        _confirmed = confirmed;
        _diagnostics = diagnostics;
        _stops = stops;
    }

    /// <summary>
    /// method is the stable hash of a routed RPC name and target is the addressed object; every
    /// other RPC is ignored.
    /// </summary>
    public void Observe(TameTravelActor peer, ZDOID target, int method, ZPackage parameters, float now)
    {
        if (method == "Command".GetStableHashCode())
        {
            // For the command RPC the target is the animal. The payload must hold exactly the
            // sender's own character id and a bool.
            var animal = ZDOMan.instance.GetZDO(target);
            var character = parameters.ReadZDOID();
            var message = parameters.ReadBool();
            // The position check rejects packages with trailing bytes, so only the exact expected
            // payload shape is accepted.
            if (character != peer.Character || parameters.GetPos() != parameters.Size()) return;
            ObserveNativeToggle(peer, animal, message, now);
            return;
        }
        // Actor identity is checked here only for the chat paths; the command path checks it
        // inside ObserveNativeToggle.
        if (_rules.ActorRejection(peer, out _, true) is not null) return;
        if (method != "Say".GetStableHashCode() && method != "ChatMessage".GetStableHashCode()) return;
        // Say must be addressed to the sender's own character, and ChatMessage must be
        // unaddressed; anything else is ignored.
        if (method == "Say".GetStableHashCode() && target != peer.Character ||
            method == "ChatMessage".GetStableHashCode() && !target.IsNone()) return;
        // ChatMessage carries a position before the shared fields, so it is read and discarded to
        // keep the read offsets aligned.
        if (method == "ChatMessage".GetStableHashCode()) { parameters.ReadVector3(); }
        // Fields are read as type, two skipped strings, then text. The whole package must be
        // consumed and type must lie between 0 and 2.
        var type = parameters.ReadInt();
        parameters.ReadString();
        parameters.ReadString();
        var text = parameters.ReadString().Trim();
        if (parameters.GetPos() != parameters.Size() || type is < 0 or > 2) return;
        if (text.Equals("!tame", StringComparison.OrdinalIgnoreCase))
        {
            Feedback(peer, "!follow: follow. !stay: stop/cancel. !wait: stop/keep one portal trip. Solo input: /comehere, /nonono, /wave.");
            return;
        }
        // Text that Chat does not map to an order is ignored without feedback.
        if (TameTravelCommandRules.Chat(text, out var order)) Request(peer, order, now);
    }

    /// <summary>
    /// Distances are compared squared. For example, a 10 m command range allows a squared distance
    /// of up to 100.
    /// </summary>
    internal void ObserveNativeToggle(TameTravelActor actor, ZDO animal, bool message, float now)
    {
        if (_rules.ActorRejection(actor, out var local, true) is not null ||
            _rules.AnimalRejection(animal, true) is not null || _reserved(animal.m_uid) ||
            (animal.GetPosition() - actor.Position(local)).sqrMagnitude >
            _settings.CommandRangeMeters.Value * _settings.CommandRangeMeters.Value) return;
        // The commandable flag comes from the animal prefab's Tameable component and is false when
        // the prefab has none.
        var tameable = PrefabRegistry.Component<Tameable>(_rules.Prefab(animal));
        if (TameTravelCommandRules.ExplicitNativeToggle(message, tameable != null && tameable.m_commandable))
            ObserveToggle(actor, animal, now);
    }

    /// <summary>
    /// Mirrors a native toggle. Any binding and follow tracking are dropped first. An animal with
    /// an empty follow field gets a pending Follow binding that Tick confirms, and one already
    /// following this actor gets a cleanup queued. An animal following someone else is left alone.
    /// </summary>
    private void ObserveToggle(TameTravelActor actor, ZDO animal, float now)
    {
        Bindings.Remove(animal.m_uid);
        TameTravelFollowState.Untrack(animal.m_uid);
        var current = animal.GetString(ZDOVars.s_follow, "");
        if (current.Length == 0) Bind(actor, animal, now, true, TameOrder.Follow);
        else if (current == actor.Name) _stops?.QueueCleanup(animal, actor.Name, now);
    }

    /// <summary>
    /// Stay addresses every nearby animal associated with the player. Follow and Wait pick exactly
    /// one animal, the clearly nearest eligible one.
    /// </summary>
    public void Request(TameTravelActor peer, TameOrder order, float now)
    {
        _diagnostics.Command(peer, "request_received", order.ToString());
        if (_rules.ActorRejection(peer, out var local, true) is { } actorReason)
        {
            Reject(peer, actorReason, "Your character is not ready for animal commands."); return;
        }
        var position = peer.Position(local!);
        // Nearby returns null when the scan would exceed its capacity, and this is reported as a
        // rejection.
        var view = TameTravelRules.Nearby(position, (z, _) => _rules.Supported(z));
        if (view is null)
        {
            Reject(peer, "scope_over_capacity", "Animal scope is unavailable; try again outside this dense area."); return;
        }
        // The selection threshold depends on the order, so Stay can reach a different distance
        // than Follow or Wait.
        var threshold = TameTravelCommandRules.SelectionRange(order, _settings.CommandRangeMeters.Value);
        List<ZDO> eligible = _eligible;
        eligible.Clear();
        foreach (var animal in view)
        {
            if (_rules.AnimalRejection(animal, true) is not null) continue;
            if ((animal.GetPosition() - position).sqrMagnitude > threshold * threshold) continue;
            eligible.Add(animal);
        }
        List<ZDO> own = _own;
        own.Clear();
        // Stay candidates must also pass StopAssociated: following this player, or bound to this
        // player in a way that still counts.
        if (order == TameOrder.Stay)
            foreach (var animal in eligible)
                if (StopAssociated(peer, animal)) own.Add(animal);
        // Diagnostics only. Up to three supported animals, nearest first, are logged with the
        // first reason that applies: rule rejection, range, association, or eligible.
        if (_diagnostics.SelectionEnabled)
        {
            _supported.Clear();
            foreach (var animal in view)
                if (_rules.Supported(animal))
                    _supported.Add((animal, Vector3.Distance(animal.GetPosition(), position)));
            _supported.Sort(DistanceOrder);
            _diagnostics.Selection(peer, order, view.Count, _supported.Count,
                order == TameOrder.Stay ? own.Count : eligible.Count);
            for (var i = 0; i < Math.Min(3, _supported.Count); i++)
            {
                var (animal, distance) = _supported[i];
                _diagnostics.Candidate(peer, order, animal, distance, threshold, _rules.AnimalRejection(animal, true) ??
                    (distance > threshold ? "outside_command_range" :
                     order == TameOrder.Stay && !StopAssociated(peer, animal)
                        ? (animal.GetString(ZDOVars.s_follow, "").Length == 0
                            ? "not_following_you" : "following_another_player")
                        : "eligible"));
            }
        }
        if (order == TameOrder.Stay)
        {
            // Sorting by id gives a stable choice of which sixteen are stopped when more are in
            // range.
            own.Sort(AnimalOrder);
            if (own.Count == 0)
            {
                Reject(peer, "no_associated_animals",
                    "No following or waiting animal associated with you is in command range.");
                return;
            }
            // For example, with 20 associated animals the first 16 by id are stopped, and the
            // player is told to repeat the command for the other 4.
            for (var i = 0; i < Math.Min(16, own.Count); i++) QueueStop(peer, own[i], now);
            if (own.Count > 16) Feedback(peer, "Stay addresses sixteen animals at a time; repeat /nonono for the remaining followers.");
            return;
        }

        // One pass keeps the nearest and second-nearest distances. With a single candidate, second
        // stays at MaxValue, so that candidate is never ambiguous.
        ZDO? selected = null;
        var nearest = float.MaxValue;
        var second = float.MaxValue;
        foreach (var animal in eligible)
        {
            var selectedDistance = Vector3.Distance(animal.GetPosition(), position);
            if (selectedDistance < nearest)
            {
                second = nearest;
                nearest = selectedDistance;
                selected = animal;
            }
            else if (selectedDistance < second) second = selectedDistance;
        }
        if (selected is null) { Reject(peer, "no_eligible_tame", "No eligible tame in command range."); return; }
        // For example, animals at 3.0 m and 3.3 m differ by 0.3 m, which is under 0.5 m, so
        // nothing is selected.
        if (second - nearest < 0.5f)
        {
            Reject(peer, "nearest_animal_ambiguous", "Move closer to one animal; selection is ambiguous."); return;
        }
        if (_reserved(selected.m_uid))
        {
            Reject(peer, "animal_handoff_busy", "That animal is changing ownership; wait for its result."); return;
        }
        Apply(peer, selected, order, now);
    }

    /// <summary>
    /// Returns true only when the pet produced a binding that Tick or Result will confirm. Petting
    /// toggles between Follow for an unfollowed animal and Stay for one following this actor.
    /// </summary>
    internal bool Pet(Player? player, ZNetPeer? peer, ZDO animal)
    {
        TameTravelActor actor;
        // A remote pet converts the peer to an actor; a local pet needs the local player to
        // resolve, or it fails.
        if (peer is not null) actor = (TameTravelActor)peer;
        else if (!TameTravelActor.TryLocal(player, out actor!)) return false;
        // Petting is refused while any binding for the animal is pending or belongs to another
        // player or character, and while a stop is already in progress.
        if (_rules.ActorRejection(actor, out _, true) is not null
            || _rules.AnimalRejection(animal, true) is not null || _reserved(animal.m_uid)
            || _stops?.Contains(animal.m_uid) == true
            || Bindings.TryGetValue(animal.m_uid, out var active)
            && (active.Pending || !active.Traveller.Matches(actor) || active.Character != actor.Character))
            return false;
        var current = animal.GetString(ZDOVars.s_follow, "");
        if (current.Length == 0) Apply(actor, animal, TameOrder.Follow, Time.unscaledTime);
        else if (current == actor.Name) QueueStop(actor, animal, Time.unscaledTime);
        else return false;
        // Apply and QueueStop may reject, or confirm and clear the binding at once. This check
        // makes sure a matching binding of the toggled order really exists before it is marked as
        // coming from a pet.
        if (!Bindings.TryGetValue(animal.m_uid, out var binding)
            || !binding.Traveller.Matches(actor) || binding.Character != actor.Character
            || binding.Order != (current.Length == 0 ? TameOrder.Follow : TameOrder.Stay)) return false;
        // FromPet makes Result confirm through the pet command channel instead of chat feedback.
        binding.FromPet = true;
        return true;
    }

    /// <summary>
    /// Ownership of the binding requires the same traveller and the same character. The reclaim
    /// name and pending flag are passed only when such a binding exists.
    /// </summary>
    private bool StopAssociated(TameTravelActor peer, ZDO animal) =>
        TameTravelCommandRules.StopAssociated(
            animal.GetString(ZDOVars.s_follow, ""), peer.Name,
            Bindings.TryGetValue(animal.m_uid, out var binding) &&
            binding.Traveller.Matches(peer) && binding.Character == peer.Character,
            binding?.ReclaimName ?? "", binding?.Pending == true);

    /// <summary>
    /// Checks run in order: stop in progress, foreign binding, own pending binding, foreign
    /// follower, association. The first failing check rejects the order.
    /// </summary>
    private void Apply(TameTravelActor peer, ZDO selected, TameOrder order, float now)
    {
        if (_stops?.Contains(selected.m_uid) == true
            || TameOrders.PetCommands?.Pending(selected.m_uid) == true)
        { Reject(peer, "stop_pending", "Waiting for the animal's stop handshake to finish."); return; }
        bool own = Bindings.TryGetValue(selected.m_uid, out var existing)
            && existing.Traveller.Matches(peer) && existing.Character == peer.Character;
        // A binding held by another player blocks the order only while that player is still
        // connected; otherwise it is discarded.
        if (existing is not null && !own)
        {
            if (_rules.ConnectedActor(existing.Traveller))
            { Reject(peer, "foreign_association", "That animal has another player's active command."); return; }
            Bindings.Remove(selected.m_uid);
            existing = null;
        }
        if (existing?.Pending == true)
        { Reject(peer, "command_pending", "Waiting for the previous animal command to confirm."); return; }
        var current = selected.GetString(ZDOVars.s_follow, "");
        // The animal is saved as following someone else. Only Follow can proceed, and only when
        // that player is offline and a stop helper exists.
        if (current.Length != 0 && current != peer.Name)
        {
            if (order != TameOrder.Follow || _rules.ConnectedName(current) || _stops is null)
            {
                Reject(peer, "foreign_following",
                    "That animal is following another connected player, or its owner cannot be verified.");
                return;
            }
            // The pending binding remembers the old follower as ReclaimName. Tick first clears
            // that following through the stop helper, then lets the native toggle start this
            // player's follow.
            if (!Bind(peer, selected, now, true, order)) return;
            Bindings[selected.m_uid].ReclaimName = current;
            Bindings[selected.m_uid].CommandSent = false;
            TameTravelFollowState.Mark(selected, current);
            Feedback(peer, "Clearing the absent player's saved following before starting yours.");
            _diagnostics.Command(peer, "reclaim_queued", order.ToString(),
                "saved_follower_offline", animal: selected.m_uid);
            return;
        }
        // Stay and Wait require the animal to be bound to this player already or to be following
        // this player.
        if (order != TameOrder.Follow && !own && current != peer.Name)
        { Reject(peer, "association_required", order == TameOrder.Stay ? "Animal is already staying; no portal travel authorized." : "Use !follow or /comehere to associate this animal first."); return; }
        // With a stop helper, Wait is always left pending for Tick, which stops the animal but
        // keeps the binding for the portal trip.
        if (order == TameOrder.Wait && _stops is not null)
        {
            Bind(peer, selected, now, true, order);
            return;
        }
        var expected = TameTravelCommandRules.ExpectedFollow(order, peer.Name);
        // The animal already shows the expected state, so the order is confirmed at once. Stay
        // needs no binding afterwards, while Follow and Wait keep a confirmed one.
        if (current == expected)
        {
            if (order == TameOrder.Stay) Bindings.Remove(selected.m_uid);
            else if (!Bind(peer, selected, now, false, order)) return;
            Result(peer, selected, order);
            return;
        }
        var owner = selected.GetOwner();
        // An owner id of 0 means no peer owns the animal, so there is nobody to send the toggle
        // to.
        if (owner == 0)
        {
            Reject(peer, "owner_unassigned", "Animal ownership is not ready; try again shortly."); return;
        }
        // The binding is stored before the toggle is sent, so Tick finds it pending and waits for
        // the follow field to change.
        if (!Bind(peer, selected, now, true, order)) return;
        TameOrders.Send(owner, selected.m_uid, peer.Character);
        _diagnostics.Command(peer, "native_toggle_sent", order.ToString(), animal: selected.m_uid);
    }

    /// <summary>
    /// Replaces any earlier binding for the animal completely, so callers set ReclaimName,
    /// CommandSent and similar fields again afterwards. Only new entries count against the
    /// 512-binding cap.
    /// </summary>
    private bool Bind(TameTravelActor peer, ZDO animal, float now, bool pending, TameOrder order)
    {
        if (Bindings.Count >= 512 && !Bindings.ContainsKey(animal.m_uid))
        { Reject(peer, "binding_capacity", "Animal command capacity reached; try again later."); return false; }
        // Follow is marked in follow state before the animal confirms, so the pending follow is
        // tracked from the start.
        if (order == TameOrder.Follow) TameTravelFollowState.Mark(animal, peer.Name);
        Bindings[animal.m_uid] = new FollowBinding
        { Traveller = peer, Character = peer.Character, Animal = animal.m_uid, Name = peer.Name, Consent = now, Requested = now,
          Pending = pending, Order = order, WaitPosition = animal.GetPosition() };
        return true;
    }

    /// <summary>
    /// Binds a pending Stay. The reclaim name of an earlier binding is carried over, and the stop
    /// waits when an earlier follow toggle may still be in flight.
    /// </summary>
    private void QueueStop(TameTravelActor peer, ZDO animal, float now)
    {
        Bindings.TryGetValue(animal.m_uid, out var previous);
        if (previous is not null && (!previous.Traveller.Matches(peer) || previous.Character != peer.Character))
        { Reject(peer, "foreign_association", "That animal has another player's active command."); return; }
        // A second stop for the same animal only repeats feedback and does not reset the pending
        // binding's timer.
        if (previous?.Pending == true && previous.Order == TameOrder.Stay)
        { Feedback(peer, "The stop request is already pending."); return; }
        if (!Bind(peer, animal, now, true, TameOrder.Stay)) return;
        Bindings[animal.m_uid].CommandSent = false;
        Bindings[animal.m_uid].ReclaimName = previous?.ReclaimName ?? "";
        Bindings[animal.m_uid].AwaitingEarlierFollow = previous is not null &&
            TameTravelCommandRules.AwaitingEarlierFollow(previous.Pending, previous.Order, previous.CommandSent);
        // Without a stop helper the confirmed callback fires now, while the binding stays pending
        // until Tick sees the native toggle take effect.
        if (_stops is null) _confirmed(peer, animal, TameOrder.Stay);
        _diagnostics.Command(peer, "stop_queued", "Stay",
            Bindings[animal.m_uid].AwaitingEarlierFollow ? "earlier_follow_pending" : "ownership_and_stop_pending",
            animal: animal.m_uid);
        Feedback(peer, "Following permission cancelled; confirming animal stay.");
    }

    /// <summary>
    /// Each binding goes through one of three paths (reclaim, stop helper, native toggle), or, once
    /// confirmed, gets its consent rechecked.
    /// </summary>
    public void Tick(float now)
    {
        _snapshot.Clear();
        foreach (var pair in Bindings) _snapshot.Add(pair);
        foreach (var pair in _snapshot)
        {
            FollowBinding binding = pair.Value;
            var animal = ZDOMan.instance.GetZDO(pair.Key);
            // Checks run in order: actor, replaced character, renamed player, animal rules,
            // consent age. The first failure ends the binding through RemoveBinding.
            var reason = _rules.ActorRejection(binding.Traveller, out _, true);
            if (reason is null && binding.Traveller.Character != binding.Character) reason = "character_replaced";
            if (reason is null && binding.Name != binding.Traveller.Name) reason = "player_name_changed";
            reason ??= _rules.AnimalRejection(animal, true);
            if (reason is null && TameTravelCommandRules.ConsentExpired(
                binding.Order, now - binding.Consent, _settings.FollowConsentSeconds.Value)) reason = "consent_expired";
            if (reason is not null) { RemoveBinding(pair.Key, binding, reason, now, animal); continue; }
            var state = animal!.GetString(ZDOVars.s_follow, "");
            // Reclaim path: the old follower's saved following must be cleared before this
            // player's Follow can proceed.
            if (binding.Pending && binding.ReclaimName.Length != 0 && _stops is not null)
            {
                // The reclaim is cancelled if the old follower reconnected or the animal now
                // follows a third name.
                if (_rules.ConnectedName(binding.ReclaimName) ||
                    state.Length != 0 && state != binding.ReclaimName)
                {
                    Bindings.Remove(pair.Key);
                    Reject(binding.Traveller, "reclaim_owner_changed",
                        "The former follower reconnected or the animal changed following; command cancelled.");
                    continue;
                }
                // Stop work starts or continues only when a stop is already in progress or the
                // animal is not reserved.
                if (_stops.Contains(pair.Key) || !_reserved(pair.Key))
                {
                    // After a successful stop, Follow stays pending with its timer restarted and
                    // is finished by the native toggle path on a later tick. Any other order is
                    // confirmed and removed here.
                    if (_stops.TryStop(animal, binding.ReclaimName, now))
                    {
                        binding.ReclaimName = "";
                        binding.Requested = now;
                        if (binding.Order == TameOrder.Follow)
                            TameTravelFollowState.Mark(animal, binding.Name);
                        else { binding.Pending = false; Result(binding.Traveller, animal, binding.Order, binding.FromPet); Bindings.Remove(pair.Key); }
                    }
                    else if (now - binding.Requested > 15f)
                    {
                        Bindings.Remove(pair.Key);
                        Reject(binding.Traveller, "reclaim_stop_timeout",
                            "The old following could not be cleared; follow was not started.", true);
                    }
                }
                continue;
            }
            // Stay and Wait with a stop helper stop the animal under the player's own name. Stay
            // is removed after confirmation; Wait stays as a confirmed binding for one portal
            // trip.
            if (binding.Pending && binding.Order != TameOrder.Follow && _stops is not null)
            {
                if (_stops.Contains(pair.Key) || !_reserved(pair.Key))
                {
                    if (_stops.TryStop(animal, binding.Name, now))
                    {
                        binding.Pending = false;
                        Result(binding.Traveller, animal, binding.Order, binding.FromPet);
                        if (binding.Order == TameOrder.Stay) Bindings.Remove(pair.Key);
                    }
                    else if (now - binding.Requested > 15f)
                    {
                        Bindings.Remove(pair.Key);
                        Reject(binding.Traveller, "stop_handshake_timeout", "Stay could not be confirmed; retry /nonono.", true);
                    }
                }
                continue;
            }
            // Native toggle path. The toggle is sent at most once per binding, because a second
            // toggle would flip the follow state back.
            if (binding.Pending)
            {
                if (!binding.CommandSent)
                {
                    // If another player became the follower before the toggle was sent, the
                    // binding ends as follow_state_changed.
                    if (state.Length != 0 && state != binding.Name)
                    { RemoveBinding(pair.Key, binding, "follow_state_changed", now, animal); continue; }
                    if (_reserved(pair.Key)) continue;
                    if (binding.AwaitingEarlierFollow)
                    {
                        // Do not toggle until the native queued follow has resolved.
                        if (state == binding.Name) binding.AwaitingEarlierFollow = false;
                        else
                        {
                            // The earlier follow gets 5 seconds from Requested to appear before
                            // the stop is given up as unconfirmed.
                            if (now - binding.Requested <= 5f) continue;
                            Bindings.Remove(pair.Key);
                            Reject(binding.Traveller, "earlier_follow_unconfirmed",
                                "Following permission cancelled, but the earlier command did not resolve; stay is unconfirmed. Try /nonono again.", true);
                            continue;
                        }
                    }
                    // The toggle is sent only when the state still differs from the expected one;
                    // otherwise control falls through to the confirmation check.
                    if (state != TameTravelCommandRules.ExpectedFollow(binding.Order, binding.Name))
                    {
                        var owner = animal.GetOwner();
                        if (owner == 0)
                        {
                            if (now - binding.Requested <= 5f) continue;
                            Bindings.Remove(pair.Key);
                            Reject(binding.Traveller, "stop_owner_unavailable", "Portal travel cancelled, but stay could not be confirmed; try /nonono again.", true);
                            continue;
                        }
                        // Requested is reset at send time, so the 5-second confirmation window
                        // counts from the toggle. For example, a toggle sent at 100 s that is
                        // still unconfirmed after 105 s times out.
                        TameOrders.Send(owner, pair.Key, binding.Character);
                        binding.CommandSent = true;
                        binding.Requested = now;
                        _diagnostics.Command(binding.Traveller, "native_toggle_sent", binding.Order.ToString(), animal: pair.Key);
                        continue;
                    }
                }
                // The follow field matches the expected value, so the order is confirmed. Stay
                // bindings are removed and other orders stay as confirmed bindings.
                if (state == TameTravelCommandRules.ExpectedFollow(binding.Order, binding.Name))
                {
                    binding.Pending = false;
                    Result(binding.Traveller, animal, binding.Order, binding.FromPet);
                    if (binding.Order == TameOrder.Stay) Bindings.Remove(pair.Key);
                }
                else if (now - binding.Requested > 5f)
                {
                    Bindings.Remove(pair.Key);
                    Reject(binding.Traveller, "native_command_timeout",
                        "Animal command was not confirmed; no toggle was retried.", true);
                }
            }
            else if (!TameTravelCommandRules.ConsentValid(binding.Order, state, binding.Name))
                RemoveBinding(pair.Key, binding, "follow_state_changed", now, animal);
            else if (binding.Order == TameOrder.Wait &&
                (animal.GetPosition() - binding.WaitPosition).sqrMagnitude >
                _settings.FollowerRangeMeters.Value * _settings.FollowerRangeMeters.Value)
                RemoveBinding(pair.Key, binding, "animal_left_wait_area", now, animal);
        }
    }

    /// <summary>
    /// Ends a binding with a reason. When a stop helper exists, the animal is still valid, and the
    /// binding was Follow or pending, cleanup of the saved following is queued. This uses the
    /// reclaim name if one is set. Otherwise follow tracking is just dropped. follow_state_changed
    /// never queues cleanup, because the animal's state already moved on.
    /// </summary>
    private void RemoveBinding(ZDOID id, FollowBinding binding, string reason, float now, ZDO? animal)
    {
        if (_stops is not null && animal is not null && _rules.AnimalRejection(animal, true) is null &&
            (binding.Order is TameOrder.Follow || binding.Pending) && reason != "follow_state_changed")
            _stops.QueueCleanup(animal, binding.ReclaimName.Length != 0 ? binding.ReclaimName : binding.Name, now);
        else TameTravelFollowState.Untrack(id);
        Bindings.Remove(id);
        // The verbose field list is built only when verbose diagnostics are enabled; otherwise
        // null is passed.
        if (_diagnostics.TraversalReady(binding.Traveller, "consent_ended", reason, null, id, true))
            _diagnostics.Traversal(binding.Traveller, "consent_ended", reason, null, id, null, true, true,
                _diagnostics.VerboseAfterNormalEnabled
                    ? new (string, object)[]
                    {
                        ("order", binding.Order),
                        ("consent_age_s", now - binding.Consent),
                        ("following", animal?.GetString(ZDOVars.s_follow, "")),
                        ("wait_position", binding.WaitPosition),
                        ("animal_position", animal?.GetPosition()),
                        ("maximum_wait_range_m", _settings.FollowerRangeMeters.Value),
                    }
                    : null);
    }

    /// <summary>
    /// Runs only with a stop helper and a live ZDO manager, and leaves Bindings itself untouched.
    /// </summary>
    internal void ClearForShutdown()
    {
        if (_stops is null || ZDOMan.instance is null) return;
        foreach (var binding in Bindings.Values)
        {
            var animal = ZDOMan.instance.GetZDO(binding.Animal);
            // Animals that the pet command channel still reports as following this character only
            // have their tracking forgotten. All others get their saved following cleared.
            if (animal is not null && TameOrders.PetCommands?.Following(
                binding.Animal, binding.Character) == true)
            { TameTravelFollowState.Forget(animal); continue; }
            if (animal is not null)
                _stops.ClearForShutdown(animal, binding.ReclaimName.Length != 0 ? binding.ReclaimName : binding.Name);
        }
    }

    /// <summary>
    /// Logs the confirmation, then tells the player either through the pet channel (pet orders) or
    /// through chat feedback, and always runs the confirmed callback last.
    /// </summary>
    private void Result(TameTravelActor peer, ZDO animal, TameOrder order, bool fromPet = false)
    {
        _diagnostics.Command(peer, "confirmed", order.ToString(), animal: animal.m_uid);
        var verb = order switch { TameOrder.Stay => "stay", TameOrder.Follow => "follow", _ => "portal wait" };
        HeimKit.Core.Diagnostics.DiagnosticLog.Write(
            _log,
            "TameTravel",
            $"Confirmed {verb} for {peer.Name}.",
            BepInEx.Logging.LogLevel.Info);
        // The species name comes from the animal's prefab and falls back to "Animal" when the
        // prefab is not found.
        var species = PrefabRegistry.Current.Prefab(animal.GetPrefab())?.name ?? "Animal";
        if (fromPet && TameOrders.PetCommands is not null)
            TameOrders.PetCommands.Confirmed(peer.Remote!, peer.Character, animal.m_uid, order == TameOrder.Follow);
        else Feedback(peer, order switch
        {
            TameOrder.Stay => species + " is staying; portal travel cancelled.",
            TameOrder.Follow => species + " is following, including through portals; /nonono stops following.",
            _ => species + " is waiting; one nearby portal trip authorized.",
        });
        _confirmed(peer, animal, order);
    }

    /// <summary>
    /// The failed flag marks timeouts and unconfirmed handshakes, which also write a warning to the
    /// log.
    /// </summary>
    private void Reject(TameTravelActor peer, string reason, string text, bool failed = false)
    {
        _diagnostics.Command(peer, "rejected", null, reason);
        if (failed) HeimKit.Core.Diagnostics.DiagnosticLog.Write(
            _log,
            "TameTravel",
            $"Animal command for {peer.Name} was not confirmed; no toggle was retried.",
            BepInEx.Logging.LogLevel.Warning);
        Feedback(peer, text);
    }

    /// <summary>
    /// Local players get a HUD message if their player resolves. Remote players get a routed
    /// Message RPC, but only when the peer is ready and has a character; otherwise the text is
    /// dropped.
    /// </summary>
    public static void Feedback(TameTravelActor peer, string text)
    {
        if (peer.IsLocal)
        {
            if (peer.ResolveLocal() is not null)
                peer.Local!.Message(MessageHud.MessageType.TopLeft, "TameTravel: " + text);
        }
        else if (ZRoutedRpc.instance is not null && peer.Remote?.IsReady() == true && !peer.Character.IsNone())
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.Owner, peer.Character, "Message",
                (int)MessageHud.MessageType.TopLeft, "TameTravel: " + text, 0);
    }

    /// <summary>
    /// Compares animals by id, giving a deterministic order that does not depend on scan order.
    /// </summary>
    private static readonly Comparison<ZDO> AnimalOrder = (a, b) => NativeIdentity.Compare(a.m_uid, b.m_uid);
    private readonly List<ZDO> _own = new();
    private readonly List<(ZDO Animal, float Distance)> _supported = new();
    /// <summary>
    /// Non-finite distances are treated as MaxValue, so they sort after every real distance.
    /// </summary>
    private static readonly Comparison<(ZDO Animal, float Distance)> DistanceOrder = (a, b) => {
        var left = PlayerWorldScope.Finite(a.Distance) ? a.Distance : float.MaxValue;
        var right = PlayerWorldScope.Finite(b.Distance) ? b.Distance : float.MaxValue;
        return left.CompareTo(right);
    };
    /// <summary>
    /// One binding per animal id; Tick, Apply and QueueStop add, replace and remove entries.
    /// </summary>
    public readonly Dictionary<ZDOID, FollowBinding> Bindings = new();
    /// <summary>
    /// True only for a confirmed Follow binding whose traveller, character and name all still match
    /// the given ones.
    /// </summary>
    public bool FollowingAuthorized(ZDOID id, TameTravelActor peer, ZDOID character, string name)
        => Bindings.TryGetValue(id, out var binding) && !binding.Pending &&
            binding.Order == TameOrder.Follow && binding.Traveller.Matches(peer) &&
            binding.Character == character && binding.Name == name;
}
