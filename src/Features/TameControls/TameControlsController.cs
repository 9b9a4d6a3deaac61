/*
 * Coordinates pet-follow toggles and directed attack orders between requesting players and the
 * sessions that own the animals. Tick runs every half second. It registers the request RPC on
 * ready peers, drops departed ones, updates the defense-preference set, ticks combat and pets,
 * then checks each attack group. Requests arrive through Receive (remote) or Local (host) and go
 * through Request, which dispatches Cancel, Pet or Attack. An attack group maps each chosen animal
 * to its owner session. Acknowledgements return through OwnerResult, and Finish tears a group
 * down, recalls any remaining animals and replies with the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using UnityEngine;
namespace HeimKit.Features.TameControls;
internal sealed class TameControlsController : IDisposable
{
    private readonly TameControlsSettings _settings;
    private readonly ManualLogSource _log;
    private readonly PlayerServices _players;
    /// <summary>
    /// The set of players currently announced to clients as defense players. _nextDefensePlayers is
    /// scratch space rebuilt on each refresh so that only changes are broadcast.
    /// </summary>
    private readonly HashSet<ZDOID> _defensePlayers = new();
    private readonly HashSet<ZDOID> _nextDefensePlayers = new();
    /// <summary>
    /// One entry per peer RPC on which the request handler is registered.
    /// </summary>
    private readonly Dictionary<ZRpc, Connection> _clients = new();
    /// <summary>
    /// Keyed by the actor's ZDOID, so an actor has at most one attack group, and Start rejects a
    /// second one.
    /// </summary>
    private readonly Dictionary<ZDOID, Group> _groups = new();
    private readonly TameControls _module;
    private readonly TamePetCommands _pets;
    private readonly CandidateSubscription _nearby;
    private readonly TameControlsCombat _combat;
    private readonly DiagnosticBudget _combatBudget = new();
    /// <summary>
    /// Earliest unscaled time at which Tick does work again.
    /// </summary>
    private float _next;
    /// <summary>
    /// Highest request number accepted from the host player, passed by ref like Connection.Latest.
    /// </summary>
    private int _localSequence;
    internal static TameControlsController? Current { get; private set; }
    /// <summary>
    /// Bit mask sent in Policy replies: 1 when petting is enabled, 2 when attack is enabled. For
    /// example, both on gives 3 and attack only gives 2.
    /// </summary>
    internal int Policy => (_settings.Pet.Value ? 1 : 0) | (_settings.Attack.Value ? 2 : 0);

    internal TameControlsController(TameControls module, TameControlsSettings settings,
        ManualLogSource log, PlayerServices players)
    {
        _module = module;
        _settings = settings;
        _log = log;
        _players = players;
        _nearby = WorldObjectProvider.Current.Subscribe(nameof(TameControls),
            TameOrders.Adult, ScanKind.Nearby);
        // Combat reports for host-owned animals come back as a rejection under the local session
        // id, so such an animal drops out of its group.
        _combat = new TameControlsCombat(order => OwnerResult(order.Actor, order.Number,
            order.Animal, ZDOMan.GetSessionID(), false), module.Fail,
            () => _settings.Attack.Value,
            player => _defensePlayers.Contains(player.GetZDOID()), TraceCombat);
        // Pet replies carry value 1 when the animal now follows and 0 otherwise.
        _pets = new TamePetCommands(Actor, Feedback,
            (peer, actor, animal, following) => Reply(peer, new(TameMessage.PetRequest, 0,
                actor, animal, default, following ? 1 : 0, 0)));
        Current = this;
    }

    private void TraceCombat(TameControlsCombat.Order order, string stage)
    {
        // Combat traces need debug logging and a free slot in the diagnostic budget.
        if (!_settings.DebugLogging.Enabled ||
            !_combatBudget.Reserve(UnityEngine.Time.unscaledTime, "combat", 60))
        {
            return;
        }
        DiagnosticLog.WriteObservation(_log, nameof(TameControls), _settings.DebugLogging,
            new LogTopic("owner_combat"), $"stage={stage} request={order.Number} actor={order.Actor} animal={order.Animal} target={order.Target}");
    }

    internal void Tick(float now)
    {
        // Throttle example: with _next at 10.5, a call at 10.2 returns, and a call at 10.5 runs
        // and moves _next to 11.0.
        if (now < _next) return;
        _next = now + .5f;
        foreach (var peer in _players.Presence.Peers)
            if (_settings.ClientSupport.Value && peer.IsReady() && !_clients.ContainsKey(peer.m_rpc))
            {
                _clients.Add(peer.m_rpc, new() { Peer = peer });
                peer.m_rpc.Register<ZPackage>("HeimKit_TameControls_Request1", Receive);
                peer.m_rpc.Register<ZPackage>("HeimKit_GameplayProbe1", (rpc, _) => rpc.Invoke("HeimKit_GameplayHost1", new ZPackage()));
            }
        // Drops connections whose RPC no longer resolves to a ready peer. ToArray lets the
        // dictionary be modified inside the loop.
        foreach (var rpc in _clients.Keys.Where(r => PlayerPeerLookup.Ready(_players.Presence.Peers, r) == null).ToArray())
        {
            rpc.Unregister("HeimKit_TameControls_Request1");
            rpc.Unregister("HeimKit_GameplayProbe1");
            _ = _clients.Remove(rpc);
        }
        RefreshDefensePlayers(now);
        _combat.Tick(now);
        _pets.Tick(now);
        foreach (var group in _groups.Values.ToArray())
        {
            // Cancelling groups only wait until their animals drop out or the 5-second cancel
            // deadline passes.
            if (group.Cancelling)
            {
                if (group.Animals.Count == 0 || now >= group.CancelDeadline) Finish(group);
                continue;
            }
            // Ends the group when attack is disabled, the requester no longer resolves to the same
            // character, or the target is gone or dead.
            if (!_settings.Attack.Value || Actor(group.Peer)?.m_uid != group.Actor ||
                !NativeCharacterHealthAlive(group.Target)) { Finish(group); continue; }
            // Remove also sends Recall. Unaccepted animals get 4 seconds from the start, and
            // accepted ones must re-acknowledge within 8 seconds.
            foreach (var participant in group.Animals.ToArray())
                if (!TameOrders.Fighter(participant.Animal) || participant.Animal.GetOwner() != participant.Owner ||
                    (TameOrders.TravelBusy?.Invoke(participant.Animal.m_uid) ?? false) ||
                    (!participant.Accepted && now - group.Started > 4) ||
                    (participant.Accepted && now - participant.LastAck > 8) ||
                    !OwnerAvailable(participant.Owner))
                    Remove(group, participant);
            if (group.Animals.Count == 0)
            {
                Finish(group);
                continue;
            }
            // Reports once, when every remaining animal has accepted. With 3 eligible and 2
            // selected, the message reads "2 of 3". Value 2 in the Result marks acceptance.
            if (!group.Reported && group.Animals.All(participant => participant.Accepted))
            {
                Feedback(group.Peer, group.Actor,
                    $"{group.Animals.Count} of {group.Eligible} nearby follower(s) accepted the attack order." +
                    (group.Truncated ? " Area search limit reached." : ""));
                group.Reported = true;
                Reply(group.Peer, new(TameMessage.Result, group.Number, group.Actor, default, default, 2, 0));
            }
            // Renew starts at zero, so the first pass after the start renews at once, then every 2
            // seconds. This keeps accepted acks inside the 8-second window.
            if (now >= group.Renew)
            {
                group.Renew = now + 2;
                foreach (var participant in group.Animals.ToArray())
                    SendOwner(group, participant, TameMessage.Renew);
            }
        }
    }

    /// <summary>
    /// Includes the alive host player with local defense on, and clients whose Hello preference has
    /// not expired and still names the peer's current character. Clearing the attack setting
    /// empties the set, which broadcasts false for everyone.
    /// </summary>
    private void RefreshDefensePlayers(float now)
    {
        _nextDefensePlayers.Clear();
        if (_settings.Attack.Value)
        {
            var local = Player.m_localPlayer;
            if (local != null && !local.IsDead() && TameControlsClient.LocalDefense(local))
                _ = _nextDefensePlayers.Add(local.GetZDOID());
            if (_settings.ClientSupport.Value)
                foreach (var connection in _clients.Values)
                    if (now < connection.PreferenceUntil && !connection.DefenseActor.IsNone() &&
                        connection.DefenseActor == connection.Peer.m_characterID)
                        _ = _nextDefensePlayers.Add(connection.DefenseActor);
        }
        foreach (var actor in _defensePlayers)
            if (!_nextDefensePlayers.Contains(actor))
                BroadcastDefense(actor, false);
        foreach (var actor in _nextDefensePlayers)
            if (!_defensePlayers.Contains(actor))
                BroadcastDefense(actor, true);
        _defensePlayers.Clear();
        _defensePlayers.UnionWith(_nextDefensePlayers);
    }

    /// <summary>
    /// Only connections that have sent Hello receive preference updates.
    /// </summary>
    private void BroadcastDefense(ZDOID actor, bool enabled)
    {
        foreach (var connection in _clients.Values)
            if (connection.Capable)
                Reply(connection.Peer, new(TameMessage.DefensePreference, 0, actor, default,
                    default, enabled ? 1 : 0, 0));
    }

    /// <summary>
    /// A missing or invalid ZDO counts as not alive.
    /// </summary>
    private static bool NativeCharacterHealthAlive(ZDOID id)
    {
        var zdo = ZDOMan.instance.GetZDO(id);
        return zdo is { } && zdo.IsValid() && NativeCharacterHealth.IsAlive(zdo);
    }

    /// <summary>
    /// A non-null peer resolves that remote player, and null means the host player. The identity
    /// checks return null when they pass.
    /// </summary>
    private ZDO? Actor(ZNetPeer? peer)
    {
        if (peer is { })
            return TameCommandIdentity.Remote(_players.Presence, peer, out var remote, true) is null
                ? remote : null;
        var local = Player.m_localPlayer;
        if (local == null || !WorldActors.TryLocal(out var actor)) return null;
        var resolved = WorldActors.Resolve(actor);
        return TameCommandIdentity.Local(_players.Presence, local, resolved, true) is null
            ? resolved
            : null;
    }

    /// <summary>
    /// Unknown RPCs and unreadable payloads are ignored. Exceptions go to the module's Fail
    /// handler.
    /// </summary>
    private void Receive(ZRpc rpc, ZPackage payload)
    {
        if (!_clients.TryGetValue(rpc, out var c) || !TameControlsWire.Read(payload, out var m)) return;
        try
        {
            // Ignores the message if this RPC now resolves to a different peer than the one
            // registered.
            if (PlayerPeerLookup.Ready(_players.Presence.Peers, rpc) != c.Peer) return;
            if (m.Kind == TameMessage.Hello)
            {
                // Hello is limited to one per second per connection.
                if (UnityEngine.Time.unscaledTime < c.NextHello) return;
                c.NextHello = UnityEngine.Time.unscaledTime + 1;
                // The full preference snapshot is sent on the first Hello, or when the client
                // sends Number 1.
                var requestPolicy = !c.Capable || m.Number == 1;
                c.Capable = true;
                var self = Actor(c.Peer);
                // The preference is kept only with client support on, Value 1 and an actor equal
                // to the peer's own character. It lapses 8 seconds later unless another Hello
                // renews it.
                c.DefenseActor = _settings.ClientSupport.Value && m.Value == 1 &&
                    self is { } && self.m_uid == m.Actor ? m.Actor : ZDOID.None;
                c.PreferenceUntil = UnityEngine.Time.unscaledTime + 8;
                // Number carries the follow-stop distance in centimetres, so 2.5 m becomes 250.
                Reply(c.Peer, new(TameMessage.Policy, (int)Math.Round(TameOrders.HostFollowStopMeters * 100),
                    default, default, default, Policy, 0));
                if (!requestPolicy) return;
                // A zero-valued message with no actor goes first, then one enabled message for
                // each current defense player.
                Reply(c.Peer, new(TameMessage.DefensePreference, 0, default, default, default, 0, 0));
                foreach (var actor in _defensePlayers)
                    Reply(c.Peer, new(TameMessage.DefensePreference, 0, actor, default, default, 1, 0));
                return;
            }
            // Everything past Hello needs a prior Hello and client support.
            if (!c.Capable || !_settings.ClientSupport.Value) return;
            if (m.Kind is TameMessage.OwnerAccepted or TameMessage.OwnerSkipped)
            {
                // The owner comes from the connection's peer, not the message, so a client can
                // only answer for participants recorded under its own session.
                OwnerResult(m.Actor, m.Number, m.Animal, c.Peer.m_uid, m.Kind == TameMessage.OwnerAccepted);
                return;
            }
            Request(c.Peer, m, ref c.Latest);
        }
        catch (Exception ex) { _module.Fail(ex); }
    }
    internal void Local(TameControlsWire m)
    {
        Request(null, m, ref _localSequence);
    }

    /// <summary>
    /// latest is the caller's high-water mark of request numbers, either a connection's Latest or
    /// _localSequence.
    /// </summary>
    private void Request(ZNetPeer? peer, TameControlsWire m, ref int latest)
    {
        var actor = Actor(peer);
        if (actor == null) return;
        if (m.Kind == TameMessage.Cancel)
        {
            // A cancel must name the requester's own actor and a positive number. It raises latest
            // to at least that number, so the mark never goes down.
            if (m.Actor != actor.m_uid || m.Number <= 0) return;
            latest = Math.Max(latest, m.Number);
            // Only the matching, not-yet-cancelling group is recalled. An empty group finishes at
            // once.
            if (_groups.TryGetValue(actor.m_uid, out var group) && group.Number == m.Number && !group.Cancelling)
            {
                group.Cancelling = true;
                group.CancelDeadline = UnityEngine.Time.unscaledTime + 5;
                foreach (var participant in group.Animals.ToArray()) SendOwner(group, participant, TameMessage.Recall);
                if (group.Animals.Count == 0) Finish(group);
            }
            return;
        }
        // latest advances only after CanStart passes. Attack requests refused by TryStart still
        // get a failed Result (value 0).
        if (!m.CanStart(actor.m_uid, latest, ZNet.instance.GetTimeSeconds())) return;
        latest = m.Number;
        if (!TameOrders.TryStart(actor.m_uid, UnityEngine.Time.unscaledTime))
        {
            if (m.Kind == TameMessage.Designate) Reply(peer, new(TameMessage.Result, m.Number, default, default,
                default, 0, 0));
            return;
        }
        if (m.Kind == TameMessage.PetRequest && _settings.Pet.Value) Pet(peer, actor, m.Animal);
        if (m.Kind == TameMessage.Designate) Start(peer, actor, m);
    }

    /// <summary>
    /// Pets only owned, reachable, adult-eligible non-wolf animals that are not travel-busy, whose
    /// prefab is tameable, not commandable and has MonsterAI.
    /// </summary>
    private void Pet(ZNetPeer? peer, ZDO actor, ZDOID id)
    {
        var animal = ZDOMan.instance.GetZDO(id);
        if (!TameOrders.Eligible(animal) || animal.GetPrefab() == TameOrders.Wolf ||
            animal.GetOwner() == 0 || !PetReach(actor, animal) || (TameOrders.TravelBusy?.Invoke(id) ?? false)) return;
        var prefab = PrefabRegistry.Current.Prefab(animal.GetPrefab());
        var tame = PrefabRegistry.Component<Tameable>(prefab);
        if (tame == null || tame.m_commandable || PrefabRegistry.Component<MonsterAI>(prefab) == null) return;
        if (_settings.DebugLogging.ConfiguredEnabled)
            DiagnosticLog.WriteObservation(_log, nameof(TameControls), _settings.DebugLogging,
                new LogTopic("pet"), $"actor={actor.m_uid} animal={id} owner={animal.GetOwner()} following={animal.GetString(ZDOVars.s_follow)}");
        _pets.Toggle(peer, actor, animal);
    }
    /// <summary>
    /// Both positions must share the same interior state. When either instance is not loaded, the
    /// check falls back to 5 m between positions. Otherwise the eye-to-collider distance must be
    /// within interact distance plus hover offset plus 0.5, and a target without a capsule fails.
    /// </summary>
    private static bool PetReach(ZDO actor, ZDO animal)
    {
        var avatar = ZNetScene.instance.FindInstance(actor)?.GetComponent<Player>();
        var target = ZNetScene.instance.FindInstance(animal)?.GetComponent<Character>();
        if (Character.InInterior(actor.GetPosition()) != Character.InInterior(animal.GetPosition())) return false;
        return avatar == null || target == null
            ? Vector3.Distance(actor.GetPosition(), animal.GetPosition()) <= 5
            : target.GetComponent<CapsuleCollider>() is { } capsule &&
                Vector3.Distance(avatar.m_eye.position,
                    capsule.ClosestPoint(avatar.m_eye.position)) <=
                    avatar.m_maxInteractDistance + target.GetHoverOffset() + .5f;
    }

    private void Start(ZNetPeer? peer, ZDO actor, TameControlsWire m)
    {
        var group = new Group { Actor = actor.m_uid, Target = m.Target, Number = m.Number, Peer = peer, Started = UnityEngine.Time.unscaledTime };
        // Every refusal replies with Result value 0. The target must be alive and within 50 m of
        // the actor.
        if (!_settings.Attack.Value || _groups.ContainsKey(group.Actor) ||
            !NativeCharacterHealthAlive(group.Target) ||
            Vector3.Distance(actor.GetPosition(), ZDOMan.instance.GetZDO(group.Target).GetPosition()) > 50)
        {
            Reply(peer, new(TameMessage.Result, m.Number, default, default, default, 0, 0));
            return;
        }
        var start = System.Diagnostics.Stopwatch.GetTimestamp();
        var avatar = ZNetScene.instance.FindInstance(actor)?.GetComponent<Player>();
        var target = ZNetScene.instance.FindInstance(m.Target) is { } instance ? instance.GetComponent<Character>() : null;
        if (avatar != null && target != null && !TameControlsCombat.CanDesignate(avatar, target))
        {
            Reply(peer, new(TameMessage.Result, m.Number, default, default, default, 0, 0));
            return;
        }
        // At most the first 64 candidates are inspected, and Truncated records that more existed.
        var view = _nearby.Nearby(actor.GetPosition());
        group.Truncated = view is { Count: > 64 };
        string? ownerName = actor.GetString(ZDOVars.s_playerName);
        // Up to 8 animals per group, and 128 across all groups. If other groups hold 124 the limit
        // is 4. At 128 the limit is 0, nothing is selected and the group finishes immediately.
        int limit = Math.Min(8, 128 - _groups.Values.Sum(g => g.Animals.Count));
        if (view is { } candidates && limit > 0)
            foreach (var animal in candidates.Take(64)
                .Where(z => TameOrders.Fighter(z) && z.GetString(ZDOVars.s_follow) == ownerName &&
                    Vector3.Distance(actor.GetPosition(), z.GetPosition()) <= 20 &&
                    !(TameOrders.TravelBusy?.Invoke(z.m_uid) ?? false) &&
                    (z.GetPrefab() == TameOrders.Wolf ||
                        _pets.Following(z.m_uid, actor.m_uid) ||
                        (TameOrders.TravelFollower?.Invoke(z.m_uid, actor.m_uid) ?? false)))
                .OrderBy(z => (actor.GetPosition() - z.GetPosition()).sqrMagnitude)
                .ThenBy(z => z.m_uid, Comparer<ZDOID>.Create(NativeIdentity.Compare)))
            {
                // Eligible counts every match, including those past the limit or whose owner is
                // unavailable.
                group.Eligible++;
                if (group.Animals.Count < limit && OwnerAvailable(animal.GetOwner()))
                    group.Animals.Add(new() { Animal = animal, Owner = animal.GetOwner() });
            }
        if (_settings.DebugLogging.ConfiguredEnabled)
            DiagnosticLog.WriteObservation(_log, nameof(TameControls), _settings.DebugLogging,
                new LogTopic("selection"), $"request={m.Number} actor={actor.m_uid} target={m.Target} inspected={Math.Min(64, view?.Count ?? 0)} truncated={view?.Count > 64} recipients={group.Animals.Count} elapsed_ms={(System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000d / System.Diagnostics.Stopwatch.Frequency:F2}");
        // The group is registered before SendOwner because host-owned animals report through
        // OwnerResult synchronously, and that looks the group up.
        _groups.Add(group.Actor, group);
        foreach (var participant in group.Animals.ToArray()) SendOwner(group, participant, TameMessage.Assign);
        if (group.Animals.Count == 0) Finish(group);
    }
    private Connection? Owner(long owner)
    {
        // Only connected connections that have sent Hello count as owners.
        return _clients.Values.FirstOrDefault(c => c.Capable && c.Peer.m_uid == owner && c.Peer.m_rpc.IsConnected());
    }

    private bool OwnerAvailable(long owner) => owner == ZDOMan.GetSessionID() || Owner(owner) is { };

    private void SendOwner(Group g, Participant p, TameMessage kind)
    {
        // For host-owned animals, Assign starts combat and its result is the acceptance. Renew and
        // Recall touch the combat order, but only a Renew can be accepted, so a Recall always
        // removes the participant.
        if (p.Owner == ZDOMan.GetSessionID())
        {
            if (kind == TameMessage.Assign)
                OwnerResult(g.Actor, g.Number, p.Animal.m_uid, p.Owner,
                    _combat.Start(g.Actor, g.Number, p.Animal.m_uid, g.Target));
            else
            {
                var accepted = _combat.Touch(g.Actor, g.Number, p.Animal.m_uid, kind == TameMessage.Recall);
                OwnerResult(g.Actor, g.Number, p.Animal.m_uid, p.Owner,
                    accepted && kind == TameMessage.Renew);
            }
            return;
        }
        // Remote owners get the order with a deadline 5 seconds ahead in network time. Owners
        // without a capable connection get nothing.
        if (Owner(p.Owner) is { } c) Reply(c.Peer,
            new TameControlsWire(kind, g.Number, g.Actor, p.Animal.m_uid, g.Target, 0,
                ZNet.instance.GetTimeSeconds() + 5));
    }

    private void OwnerResult(ZDOID actor, int number, ZDOID animal, long owner, bool accepted)
    {
        // Ignores replies for other request numbers or unknown animal-owner pairs.
        if (!_groups.TryGetValue(actor, out var g) || g.Number != number) return;
        var p = g.Animals.Find(x => x.Animal.m_uid == animal && x.Owner == owner);
        if (p == null) return;
        // Logs only first acceptances and rejections, not repeated renew acks.
        if (_settings.DebugLogging.ConfiguredEnabled && (!p.Accepted || !accepted))
            DiagnosticLog.WriteObservation(_log, nameof(TameControls),
                _settings.DebugLogging, new LogTopic("owner_result"),
                $"request={number} actor={actor} animal={animal} target={g.Target} owner={owner} accepted={accepted}");
        // Acceptance also requires that the owner still owns the animal. Anything else removes the
        // participant.
        if (accepted && p.Animal.GetOwner() == owner) { p.Accepted = true; p.LastAck = UnityEngine.Time.unscaledTime; }
        else g.Animals.Remove(p);
    }

    /// <summary>
    /// The participant is removed before Recall, so a host owner's synchronous OwnerResult finds
    /// nothing to change.
    /// </summary>
    private void Remove(Group g, Participant p) { g.Animals.Remove(p); SendOwner(g, p, TameMessage.Recall); }

    private void Finish(Group g)
    {
        // Removing the group first makes OwnerResult ignore callbacks triggered by the recalls
        // below.
        _ = _groups.Remove(g.Actor);
        if (_settings.DebugLogging.ConfiguredEnabled)
            DiagnosticLog.WriteObservation(_log, nameof(TameControls), _settings.DebugLogging,
                new LogTopic("attack_ended"), $"actor={g.Actor} request={g.Number} target={g.Target} cancelled={g.Cancelling} pending_owners={g.Animals.Count}");
        // Computed before the recalls empty the list. Result values are 3 for a cancel with
        // animals still pending, 1 if acceptance was reported, and 0 otherwise.
        var cancelled = g.Cancelling && g.Animals.Count != 0;
        foreach (var p in g.Animals.ToArray()) Remove(g, p);
        Reply(g.Peer, new(TameMessage.Result, g.Number, g.Actor, default, default,
            cancelled ? 3 : g.Reported ? 1 : 0, 0));
    }

    private static void Reply(ZNetPeer? peer, TameControlsWire m)
    {
        // A null peer routes to the local client handler. Disconnected peers are skipped silently.
        if (peer == null) { TameControlsClient.LocalReply(m); return; }
        if (peer.m_rpc.IsConnected())
            peer.m_rpc.Invoke("HeimKit_TameControls_Reply1", m.Pack());
    }

    private void Feedback(ZNetPeer? peer, ZDOID actor, string text)
    {
        DiagnosticLog.Write(_log, nameof(TameControls), $"{text} Player {actor}.",
            LogLevel.Info);
        // Shows a top-left message locally, or routes a Message RPC to the remote peer's actor.
        if (peer == null)
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);
        else ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, actor, "Message", 1, text, 0);
    }

    public void Dispose()
    {
        // Finishing the groups sends their Results. Policy 0 then tells capable clients that both
        // features are off.
        Current = null;
        foreach (var g in _groups.Values.ToArray()) Finish(g);
        foreach (var c in _clients.Values)
        {
            if (c.Capable) Reply(c.Peer, new(TameMessage.Policy, 0, default, default, default, 0, 0));
            c.Peer.m_rpc.Unregister("HeimKit_TameControls_Request1");
            c.Peer.m_rpc.Unregister("HeimKit_GameplayProbe1");
        }
        _clients.Clear();
        _pets.Dispose();
        _combat.Dispose();
        _nearby.Dispose();
    }

    /// <summary>
    /// Owner is the owning session id captured at selection. LastAck is the unscaled time of the
    /// latest acceptance.
    /// </summary>
    private sealed class Participant
    {
        internal ZDO Animal = null!; internal long Owner; internal bool Accepted; internal float LastAck;
    }

    /// <summary>
    /// Started, Renew and CancelDeadline use unscaled time. Eligible counts matches, while Animals
    /// holds the selected participants.
    /// </summary>
    private sealed class Group
    {
        internal ZDOID Actor, Target; internal int Number; internal float Started, Renew;
        internal ZNetPeer? Peer;
        internal bool Reported, Cancelling, Truncated; internal int Eligible;
        internal float CancelDeadline;
        internal readonly List<Participant> Animals = new();
    }

    /// <summary>
    /// Latest is this client's request high-water mark. NextHello rate-limits Hello, and
    /// PreferenceUntil expires DefenseActor.
    /// </summary>
    private sealed class Connection
    {
        internal ZNetPeer Peer = null!; internal bool Capable; internal int Latest;
        internal float NextHello;
        internal float PreferenceUntil;
        internal ZDOID DefenseActor;
    }
}
