/*
 * Tracks follow orders given to tamed animals and confirms them by watching each animal's saved
 * follow name. Toggle checks for conflicts, sends the order and records a pending binding with the
 * name it expects and a five-second deadline. Tick settles a pending binding once that name
 * appears or the deadline passes, then keeps rechecking confirmed follow bindings until the name
 * changes. Construction registers the instance in TameOrders.PetCommands, and Dispose removes that
 * link.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeimKit.Core.Native;

internal sealed class TamePetCommands : IDisposable
{
    /// <summary>
    /// One binding per animal; once 512 are held, Toggle refuses animals that have no binding.
    /// </summary>
    private readonly Dictionary<ZDOID, Binding> _bindings = new();
    /// <summary>
    /// Animals whose order is still unconfirmed; every Tick checks all of them.
    /// </summary>
    private readonly HashSet<ZDOID> _pending = new();
    /// <summary>
    /// Scratch list reused by Tick, so the sets and dictionary can be changed while its ids are
    /// walked.
    /// </summary>
    private readonly List<ZDOID> _ids = new();
    private readonly Func<ZNetPeer, ZDO> _actor;
    private readonly Action<ZNetPeer, ZDOID, string> _feedback;
    private readonly Action<ZNetPeer, ZDOID, ZDOID, bool> _confirmed;
    /// <summary>
    /// Confirmed follow bindings waiting for a recheck; each entry carries the binding object it
    /// was queued with.
    /// </summary>
    private readonly Queue<(ZDOID Id, Binding Binding)> _inspection = new();

    internal TamePetCommands(Func<ZNetPeer, ZDO> actor, Action<ZNetPeer, ZDOID, string> feedback, Action<ZNetPeer, ZDOID, ZDOID, bool> confirmed)
    {
        _confirmed = confirmed;
        _actor = actor; _feedback = feedback; TameOrders.PetCommands = this;
    }

    /// <summary>
    /// True only for a confirmed follow (a non-empty expected name) by this actor whose peer still
    /// resolves to that actor.
    /// </summary>
    internal bool Following(ZDOID animal, ZDOID actor) =>
        _bindings.TryGetValue(animal, out var binding) && !binding.Pending && binding.Actor == actor &&
        binding.Expected.Length != 0 && _actor(binding.Peer)?.m_uid == actor;
    internal void Confirmed(ZNetPeer peer, ZDOID actor, ZDOID animal, bool following) =>
        _confirmed(peer, actor, animal, following);
    internal bool Pending(ZDOID animal) => _bindings.TryGetValue(animal, out var binding) && binding.Pending;

    /// <summary>
    /// Expects the actor's name when the animal has no follow name, and an empty name when it
    /// already follows this actor. An animal following a different name, or bound to another actor,
    /// is refused with feedback.
    /// </summary>
    internal void Toggle(ZNetPeer peer, ZDO actor, ZDO animal)
    {
        var id = animal.m_uid;
        if (Pending(id) || TameOrders.TravelBusy?.Invoke(id) == true ||
            (_bindings.Count >= 512 && !_bindings.ContainsKey(id)))
        { _feedback(peer, actor.m_uid, "Animal command is busy."); return; }
        string name = actor.GetString(ZDOVars.s_playerName, ""), existing = animal.GetString(ZDOVars.s_follow, "");
        if ((existing.Length != 0 && existing != name) || (_bindings.TryGetValue(id, out var current) && current.Actor != actor.m_uid))
        { _feedback(peer, actor.m_uid, "This animal has another follower assignment."); return; }
        // When TravelPet is set, it sends the order and handles feedback itself, and the local
        // player is passed only when there is no peer; otherwise the command goes straight to the
        // animal's owner.
        var travel = TameOrders.TravelPet;
        if (travel != null)
        {
            if (!travel(peer == null ? Player.m_localPlayer : null, peer, animal))
            { _feedback(peer, actor.m_uid, "Animal command unavailable."); return; }
        }
        else TameOrders.Send(animal.GetOwner(), id, actor.m_uid);
        _pending.Add(id);
        // The deadline uses unscaled time, so Tick must be given a time from the same clock.
        _bindings[id] = new Binding
        {
            Actor = actor.m_uid,
            Peer = peer,
            Pending = true,
            Expected = existing.Length == 0 ? name : "",
            Deadline = Time.unscaledTime + 5f,
            TravelHandlesFeedback = travel != null
        };
    }

    /// <summary>
    /// Each call checks every pending animal plus at most 16 confirmed ones from the queue, so
    /// confirmed bindings are rechecked in turns.
    /// </summary>
    internal void Tick(float now)
    {
        _ids.Clear(); _ids.AddRange(_pending);
        int length = Math.Min(16, _inspection.Count);
        for (int i = 0; i < length; i++)
        {
            var (id, binding) = _inspection.Dequeue();
            // A queued entry counts only while the dictionary still holds that same binding
            // object; entries for replaced or removed bindings are discarded.
            if (_bindings.TryGetValue(id, out var current) && ReferenceEquals(binding, current) && !current.Pending)
                _ids.Add(id);
        }
        foreach (var id in _ids)
        {
            if (!_bindings.TryGetValue(id, out var binding)) continue;
            var animal = ZDOMan.instance.GetZDO(id);
            // An animal that is gone or no longer eligible, or whose peer now resolves to a
            // different actor, loses its binding.
            if (!TameOrders.Eligible(animal) || _actor(binding.Peer)?.m_uid != binding.Actor)
            { _pending.Remove(id); _bindings.Remove(id); continue; }
            string followName = animal.GetString(ZDOVars.s_follow, "");
            // A confirmed binding is dropped once the follow name differs from the expected one;
            // otherwise it is queued for another check.
            if (!binding.Pending) { if (followName != binding.Expected) _bindings.Remove(id); else _inspection.Enqueue((id, binding)); continue; }
            bool expected = followName == binding.Expected;
            // A pending order waits until the expected name appears or the deadline passes.
            if (!expected && now < binding.Deadline) continue;
            _pending.Remove(id); binding.Pending = false;
            // Only a successful follow keeps its binding; a stop order or an unconfirmed order is
            // removed.
            if (!expected || binding.Expected.Length == 0) _bindings.Remove(id); else _inspection.Enqueue((id, binding));
            if (!binding.TravelHandlesFeedback)
            {
                // Confirmed reports following only when the animal ended up with a follow name, so
                // a confirmed stop reports false.
                if (expected) Confirmed(binding.Peer, binding.Actor, id, followName.Length != 0);
                else _feedback(binding.Peer, binding.Actor, "Pet order unconfirmed.");
            }
        }
    }

    /// <summary>
    /// The registration is cleared only if this instance is still the registered one, so a newer
    /// instance stays hooked.
    /// </summary>
    public void Dispose()
    {
        _bindings.Clear(); _pending.Clear(); _inspection.Clear();
        if (TameOrders.PetCommands == this) TameOrders.PetCommands = null;
    }

    private sealed class Binding
    {
        internal ZDOID Actor;
        internal ZNetPeer Peer;
        internal string Expected = "";
        internal float Deadline;
        internal bool Pending;
        internal bool TravelHandlesFeedback;
    }
}
