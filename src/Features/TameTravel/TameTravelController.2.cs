/*
 * Detects, on the server, when a player with tame followers passes through a linked portal pair,
 * then moves those followers to the destination exit through a staged ownership handoff. Harmony
 * hooks around ZDOMan.RPC_ZDOData compare the sender's character before and after each data update
 * and queue position observations into a per-peer PlayerSample. Tick, throttled by the scheduler,
 * drains those observations, detects a crossing (TryEnter, or ResolvePortal for a crossing waiting
 * on its pair), reserves followers in BeginJourney and tracks arrival in UpdateJourney. Tick then
 * starts at most one AnimalTransfer and advances each transfer through UpdateTransfer's phases.
 * Other teleports seen through hooks or routed RPCs cancel the affected journeys.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.TameTravel.Models;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

/// <summary>
/// Holds all traversal state for one module instance. The static patch methods reach it only
/// through _current, so construction fails if another instance is already registered.
/// </summary>
internal sealed class TameTravelController : IDisposable
{
    /// <summary>
    /// The one registered instance that the static Harmony patch methods dispatch to. It is set in
    /// the constructor and cleared by Dispose or by a failed constructor, each only when it still
    /// points at that instance.
    /// </summary>
    private static TameTravelController? _current;
    /// <summary>
    /// Hashes of routed RPC names. Observe compares the method read from each routed packet against
    /// these and drops any other method before its parameters are parsed.
    /// </summary>
    private static readonly int PongMethod = "RPC_Pong".GetStableHashCode();
    private static readonly int TeleportMethod = "RPC_TeleportTo".GetStableHashCode();
    private static readonly int TeleportPlayerMethod = "RPC_TeleportPlayer".GetStableHashCode();
    private static readonly int CommandMethod = "Command".GetStableHashCode();
    private static readonly int SayMethod = "Say".GetStableHashCode();
    private static readonly int ChatMethod = "ChatMessage".GetStableHashCode();
    private readonly TameTravelSettings _settings;
    private readonly ManualLogSource _log;
    private readonly PlayerServices _players;
    /// <summary>
    /// Module failure callback. The static patches pass their exceptions here so they do not escape
    /// into the patched game method.
    /// </summary>
    private readonly Action<Exception> _fail;
    private readonly TameTravelRules _rules;
    private readonly TameTravelCommands _commands;
    private readonly TameTravelStops _stops;
    private readonly ObjectTransferAuthority _authority;
    private readonly TameTravelPlacement _placement;
    private readonly TameTravelFollowing _following;
    private readonly TameTravelDiagnostics _diagnostics;
    private readonly IDisposable _messages;
    /// <summary>
    /// One sample per peer uid that passed the actor gate. It holds the last accepted position and
    /// time, queued observations, the active journey, the cooldown, the pending portal witness and
    /// the command timestamp.
    /// </summary>
    private readonly Dictionary<long, PlayerSample> _samples = new();
    /// <summary>
    /// In-flight animal transfers keyed by animal id. Tick stops starting new ones once the count
    /// reaches 64.
    /// </summary>
    private readonly Dictionary<ZDOID, AnimalTransfer> _transfers = new();
    /// <summary>
    /// Animals queued in a journey or being transferred. The command handler sees them as busy
    /// through the predicate passed to it. BeginJourney stops reserving once 512 are held.
    /// </summary>
    private readonly HashSet<ZDOID> _reserved = new();
    /// <summary>
    /// First-seen time for each routed chat or command message, per peer and message id. Tick drops
    /// entries older than 30 s. Observe ignores a message that is already present, and any new
    /// message once 1024 entries exist.
    /// </summary>
    private readonly Dictionary<(long Peer, long Message), float> _messagesSeen = new();
    /// <summary>
    /// Round-robin start index into the ready peer list, so that with more than 8 peers successive
    /// ticks process different peers.
    /// </summary>
    private int _cursor;
    private bool _disposed;
    /// <summary>
    /// Limits placement searches to one transfer per Tick. It is reset just before transfers are
    /// updated.
    /// </summary>
    private bool _placementUsed;
    private readonly Harmony _hooks = new("heimkit.tametravel.traversal");
    /// <summary>
    /// Reusable scratch collections that avoid per-tick allocation. Each is cleared and refilled by
    /// the method that uses it, and its contents mean nothing outside that call.
    /// </summary>
    private readonly List<(long Peer, long Message)> _expiredMessages = new();
    private readonly List<ZNetPeer> _readyPeers = new();
    private readonly List<KeyValuePair<long, PlayerSample>> _sampleSnapshot = new();
    private readonly List<AnimalTransfer> _transferSnapshot = new();
    private readonly List<FollowBinding> _bindingSnapshot = new();
    private readonly List<ZDO> _portalSnapshot = new();
    private readonly List<FollowBinding> _orderedBindings = new();
    private readonly List<AnimalTransfer> _cancelTransfers = new();
    /// <summary>
    /// Orders candidate followers by animal id, so the follower cap selects the same animals
    /// whatever order the bindings dictionary yields.
    /// </summary>
    private static readonly Comparison<FollowBinding> BindingOrder = (a, b) =>
        Core.Native.NativeIdentity.Compare(a.Animal, b.Animal);

    /// <summary>
    /// Creates the helpers in dependency order. If a later step throws, each catch disposes what
    /// already exists, newest first, and then rethrows. The command handler is given a busy test
    /// that combines _reserved with in-progress ownership changes, plus the follow command and stop
    /// tracking.
    /// </summary>
    public TameTravelController(TameTravel module, TameTravelSettings settings,
        ManualLogSource log, PlayerServices players)
    {
        _settings = settings;
        _log = log;
        _players = players;
        _fail = module.Fail;
        _rules = new(players.Presence);
        _diagnostics = new(log, settings.DebugLogging);
        _authority = new(players.Presence, module.Fail);
        // The placement helper is the first thing built after the authority, so a failure here
        // only needs the authority released.
        try
        {
            _placement = new(_rules);
        }
        catch
        {
            _authority.Dispose();
            throw;
        }
        try
        {
            _following = new(_rules, settings, _authority, _diagnostics, log, module.Fail);
        }
        catch
        {
            ModuleCleanup.Run(log, "TameTravel", () => _placement.Dispose(),
                () => _authority.Dispose());
            throw;
        }
        _stops = new(_authority, _following, players.Presence, log);
        // The lambda reads _reserved and _following on every call, so the command handler always
        // sees the current reservations rather than a copy.
        _commands = new(_rules, settings, log,
            id => _reserved.Contains(id) || _following.ChangingOwners(id), _following.Command, _diagnostics, _stops);
        try
        {
            // Registering before patching ensures the patch methods never see a half-built
            // instance from another controller. The throw lands in the catch below, which leaves
            // the existing registration alone.
            if (_current is not null) throw new InvalidOperationException("TameTravel traversal observer is already active.");
            _current = this;
            // A prefix on Player.TeleportTo cancels any journey for the teleported character. A
            // prefix on Chat.TeleportPlayer cancels journeys for the peer it targets, or all of
            // them when that peer id is 0.
            _hooks.Patch(AccessTools.Method(typeof(Player), nameof(Player.TeleportTo)),
                prefix: new(typeof(TameTravelController), nameof(CompetingTeleport)));
            _hooks.Patch(AccessTools.Method(typeof(Chat), "TeleportPlayer"),
                prefix: new(typeof(TameTravelController), nameof(AdministrativeTeleport)));
            // The prefix snapshots the sending peer's character revision and emote. The postfix
            // compares against that snapshot once the incoming data has been applied.
            _hooks.Patch(AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData"),
                prefix: new(typeof(TameTravelController), nameof(BeforePlayerData)),
                postfix: new(typeof(TameTravelController), nameof(AfterPlayerData)));
            // Subscribing is the last step, so routed messages only start arriving once every hook
            // is in place.
            _messages = players.RoutedMessages.Subscribe(Observe, module.Fail);
        }
        catch
        {
            // The reference check keeps a second instance, rejected by the "already active" test,
            // from unregistering the first.
            if (ReferenceEquals(_current, this)) _current = null;
            ModuleCleanup.Run(log, "TameTravel", () => _hooks.UnpatchSelf(),
                () => _following.Dispose(), () => _placement.Dispose(), () => _authority.Dispose());
            throw;
        }
    }

    /// <summary>
    /// Per-frame entry point that does its work at most every 0.25 s. The order is: expire message
    /// ids, gather ready peers, drop stale samples, tick stops and commands, process up to 8 peers,
    /// tick following and authority, advance transfers, then start at most one new transfer.
    /// </summary>
    public void Tick(float now)
    {
        if (!ModuleScheduler.Current.Due(this, "processing", now, .25f)) return;
        using var measurement = _diagnostics.OptionalEnabled ? _diagnostics.Measure(now, () => _samples.Count + _following.Count) : default;
        // Expiry uses two passes because a dictionary cannot be changed while it is being
        // enumerated.
        _expiredMessages.Clear();
        foreach (var item in _messagesSeen)
            if (now - item.Value > 30f) _expiredMessages.Add(item.Key);
        foreach (var item in _expiredMessages) _messagesSeen.Remove(item);
        var peers = _readyPeers;
        peers.Clear();
        // Stops scanning as soon as a 65th ready peer is added; that count alone is enough to
        // trigger the overload path below.
        for (var i = 0; i < _players.Presence.Peers.Count; i++)
        {
            var peer = _players.Presence.Peers[i];
            if (!peer.IsReady()) continue;
            peers.Add(peer);
            if (peers.Count > 64) break;
        }
        // With more than 64 ready peers every journey is cancelled and the rest of the tick is
        // skipped. The samples themselves are kept.
        if (peers.Count > 64)
        {
            ClearJourneys();
            return;
        }
        // Copied first because the loop removes entries from _samples.
        _sampleSnapshot.Clear();
        foreach (var item in _samples) _sampleSnapshot.Add(item);
        foreach (var item in _sampleSnapshot)
        {
            // Peers are matched by reference, so a uid that now maps to a new peer object also
            // counts as gone. Cancel runs before removal so queued animals and in-flight transfers
            // are released.
            if (!ContainsPeer(peers, item.Value.Peer) || item.Value.Character != item.Value.Peer.m_characterID ||
                !_rules.Actor(item.Value.Peer, out _))
            {
                Cancel(item.Value, now, "session_or_competing_teleport");
                _samples.Remove(item.Key);
            }
        }
        _stops.Tick(now);
        _commands.Tick(now);
        var count = Math.Min(8, peers.Count);
        for (var n = 0; n < count; n++)
        {
            var peer = peers[(_cursor + n) % peers.Count];
            var rejection = _rules.ActorRejection(peer, out var actor);
            _diagnostics.ActorGate(peer, rejection);
            if (rejection is not null) continue;
            // A first sighting only records a baseline. A crossing needs a previous point, so
            // nothing is judged until a later observation.
            if (!_samples.TryGetValue(peer.m_uid, out var sample))
            {
                _samples.Add(peer.m_uid, new PlayerSample
                {
                    Peer = peer, Character = peer.m_characterID,
                    Position = actor!.GetPosition(), Time = now,
                    Emote = actor.GetInt(ZDOVars.s_emoteID)
                });
                continue;
            }
            // This sample belongs to another peer object or character. It is skipped here, and the
            // stale-sample check removes it on the next tick.
            if (!ReferenceEquals(sample.Peer, peer) || sample.Character != peer.m_characterID) continue;
            // An overflowed history has lost points, so a crossing cannot be judged. Any journey
            // is cancelled, and the first drained observation only resets the baseline.
            var uncertain = sample.Positions.Overflowed;
            if (uncertain)
            {
                Cancel(sample, now, "position_history_overflow", actor!.GetPosition());
                sample.Positions.AcknowledgeOverflow();
                if (_diagnostics.SelectionEnabled) _diagnostics.Traversal(peer,
                    "position_history", "overflow_reset", evenIfChecked: true);
            }
            // Only settled (non-pending) bindings owned by this peer object and its current
            // character can join a traversal.
            var bindings = _bindingSnapshot;
            bindings.Clear();
            foreach (var binding in _commands.Bindings.Values)
                if (!binding.Pending && ReferenceEquals(binding.Peer, peer) &&
                    binding.Character == sample.Character) bindings.Add(binding);
            // Diagnostic only: followers exist but no observation has been queued yet.
            if (bindings.Count > 0 && sample.Journey is null && sample.Positions.Count == 0 &&
                _diagnostics.SelectionEnabled &&
                _diagnostics.TraversalReady(peer, "source_observation", "awaiting_owner_position"))
                _diagnostics.Traversal(peer, "source_observation", "awaiting_owner_position", null, null,
                    [("followers", bindings.Count)], skipChecked: true,
                    values: _diagnostics.VerboseAfterNormalEnabled
                        ? [("last_observation_age_s", now - sample.Time)]
                        : null);
            // The nearby-portal query runs at most once per peer per tick, lazily, on the first
            // TryEnter. Later observations reuse its result through these ref parameters.
            List<ZDO>? records = null;
            var queried = false;
            // Observations are drained in arrival order. Each one becomes the baseline at the
            // bottom of the loop, so consecutive points form the segments that are tested for
            // portal crossings.
            while (sample.Positions.Take(out var observation))
            {
                // The first point after an overflow becomes the baseline without being judged as
                // movement.
                if (uncertain)
                {
                    sample.Position = observation.Position;
                    sample.Time = observation.Time;
                    uncertain = false;
                    continue;
                }
                // During a journey, a point more than 2 s older than now cancels the journey. A
                // newer point is evaluated as a fresh arrival candidate.
                if (sample.Journey is not null)
                {
                    if (now - observation.Time > 2f) Cancel(sample, now, "stale_position_observation", observation.Position);
                    else UpdateJourney(sample, observation.Position, observation.Time, now, true);
                }
                else if (bindings.Count > 0)
                {
                    // ResolvePortal returns true on every path, so while a witness is pending each
                    // observation only advances the baseline and normal entry detection is
                    // skipped.
                    if (sample.PendingPortal is not null && ResolvePortal(sample, observation, now, bindings))
                    {
                        sample.Position = observation.Position;
                        sample.Time = observation.Time;
                        continue;
                    }
                    // The rules judge the point's age, the time gap from the baseline and the
                    // squared distance moved.
                    var sourceRejection = TameTravelTraversalRules.SourceRejection(now - observation.Time,
                        observation.Time - sample.Time,
                        (observation.Position - sample.Position).sqrMagnitude);
                    // A rejection caused only by a large gap, with time not going backwards, still
                    // allows a point-only test of whether the new position lies inside a trigger.
                    var freshPointOnly = sourceRejection == "source_sample_gap" &&
                                         observation.Time >= sample.Time;
                    if (sourceRejection is not null && _diagnostics.SelectionEnabled &&
                        _diagnostics.TraversalReady(peer, "source_observation", sourceRejection))
                        _diagnostics.Traversal(peer, "source_observation", sourceRejection,
                            skipChecked: true, values: _diagnostics.VerboseAfterNormalEnabled
                            ? [("before", sample.Position), ("after", observation.Position),
                               ("gap_s", observation.Time - sample.Time),
                               ("age_s", now - observation.Time),
                               ("fresh_point_only", freshPointOnly)]
                            : null);
                    // Entry attempts wait out the 3 s cooldown that Complete and Cancel set.
                    if (sourceRejection is null || freshPointOnly)
                    {
                        if (now < sample.BlockedUntil)
                        {
                            if (_diagnostics.SelectionEnabled &&
                                _diagnostics.TraversalReady(peer, "source_observation", "cooldown"))
                                _diagnostics.Traversal(peer, "source_observation", "cooldown",
                                    skipChecked: true, values: _diagnostics.VerboseAfterNormalEnabled
                                        ? [("remaining_s", sample.BlockedUntil - now)]
                                        : null);
                        }
                        else TryEnter(sample, actor!, observation, now, bindings, ref records, ref queried, freshPointOnly);
                    }
                }
                // The baseline advances even for rejected points, so the next segment starts at
                // the latest known position.
                sample.Position = observation.Position;
                sample.Time = observation.Time;
            }
            // Without followers a pending witness has no purpose. Otherwise it is re-checked once
            // against the last accepted point, with revision 0.
            if (bindings.Count == 0) sample.PendingPortal = null;
            else if (sample.PendingPortal is not null)
                ResolvePortal(sample, new(sample.Position, sample.Time, 0u), now, bindings);
            // Re-checks an active journey against the character's current position. fresh is false
            // here, so before arrival only the pair, identity and timeout checks apply.
            if (sample.Journey is not null) UpdateJourney(sample, actor!.GetPosition(), now, now, false);
        }
        // The cursor advances by the number of peers actually visited, modulo the current peer
        // count.
        if (peers.Count > 0) _cursor = (_cursor + count) % peers.Count;
        _following.Tick(now);
        _authority.Tick(now);
        // Cleared here so the one placement allowed per tick goes to the first transfer in this
        // pass that reaches placement.
        _placementUsed = false;
        // Copied because UpdateTransfer can remove entries through FinishTransfer.
        _transferSnapshot.Clear();
        foreach (var item in _transfers.Values) _transferSnapshot.Add(item);
        foreach (var transfer in _transferSnapshot) UpdateTransfer(transfer, now);
        // Starts at most one transfer per tick across all journeys: both a successful and a failed
        // acquisition end the loop, while a rejected animal moves on to the next sample.
        foreach (var sample in _samples.Values)
        {
            var journey = sample.Journey;
            if (journey is null) continue;
            // A journey with no queued followers completes once its last in-flight transfer has
            // finished.
            if (journey.Followers.Count == 0)
            {
                if (!HasTransfer(journey)) Complete(sample, now);
                continue;
            }
            if (_transfers.Count >= 64) break;
            if (!_rules.Actor(journey.Peer, out var character)) continue;
            // After arrival, new transfers only start while the traveller stays near the exit and
            // within the travel window. Until arrival, queued animals simply wait.
            if (journey.Arrived >= 0f &&
                TameTravelTraversalRules.DestinationRejection(
                    (character!.GetPosition() - journey.Exit).sqrMagnitude,
                    now - journey.Entered, _settings.TravelWindowSeconds.Value, false) is not null) continue;
            // The animal leaves the queue here whatever happens. On rejection its reservation is
            // dropped and it is not retried in this journey.
            var id = journey.Followers.Dequeue();
            var animal = ZDOMan.instance.GetZDO(id);
            var waiting = journey.Waiting.Contains(id);
            var rejection = _rules.AnimalRejection(animal);
            if (rejection is null && !waiting &&
                !_commands.FollowingAuthorized(id, journey.Peer, journey.Character, journey.Name))
                rejection = "follow_authorization_ended";
            // A waiting animal is checked against Wait consent and a following animal against
            // Follow consent, both for the traveller's name.
            if (rejection is null && !TameTravelCommandRules.ConsentValid(
                    waiting ? TameOrder.Wait : TameOrder.Follow,
                    animal!.GetString(ZDOVars.s_follow), journey.Name))
                rejection = "follow_state_changed";
            // The animal must still be within FollowerRangeMeters of the source portal, compared
            // as squared distances.
            if (rejection is null && (animal!.GetPosition() - journey.SourcePosition).sqrMagnitude >
                _settings.FollowerRangeMeters.Value * _settings.FollowerRangeMeters.Value)
                rejection = "animal_left_source_range";
            if (rejection is not null)
            {
                // Recording the reason lets Complete explain the outcome if nothing was moved.
                journey.EndReason = rejection;
                _reserved.Remove(id);
                if (_diagnostics.SelectionEnabled &&
                    _diagnostics.TraversalReady(journey.Peer, "transfer_start", rejection, journey.Source, id, evenIfChecked: true))
                    _diagnostics.Traversal(journey.Peer, "transfer_start", rejection, journey.Source, id, evenIfChecked: true, skipChecked: true,
                        values: _diagnostics.VerboseAfterNormalEnabled ? [("animal_position", animal?.GetPosition()), ("source_position", journey.SourcePosition)] : null);
                continue;
            }
            // Started and PhaseTime both begin now; PhaseTime resets on every phase change and
            // drives the phase timeouts.
            var transfer = new AnimalTransfer { Record = animal!, Id = id, Journey = journey, Started = now, PhaseTime = now, Waiting = waiting };
            _transfers.Add(id, transfer);
            // Success ends the loop, which is the one start allowed per tick.
            if (_authority.Acquire(transfer, now)) break;
            _transfers.Remove(id);
            _reserved.Remove(id);
            journey.EndReason = "authority_acquisition_unavailable";
            if (_diagnostics.SelectionEnabled &&
                _diagnostics.TraversalReady(journey.Peer, "transfer_start", journey.EndReason, journey.Source, id, evenIfChecked: true))
                _diagnostics.Traversal(journey.Peer, "transfer_start", journey.EndReason, journey.Source, id, evenIfChecked: true, skipChecked: true,
                    values: _diagnostics.VerboseAfterNormalEnabled ? [("owner", animal?.GetOwner()), ("data_revision", animal?.DataRevision)] : null);
            break;
        }
        _diagnostics.Observe(now, _commands.Bindings.Count, _reserved.Count, _transfers.Count);
    }

    /// <summary>
    /// Compares by reference, so a reconnected peer with the same uid does not match.
    /// </summary>
    private static bool ContainsPeer(List<ZNetPeer> peers, ZNetPeer expected)
    {
        foreach (var peer in peers) if (ReferenceEquals(peer, expected)) return true;
        return false;
    }

    /// <summary>
    /// Linear scan of in-flight transfers for this journey, used to delay completion until all of
    /// them have finished.
    /// </summary>
    private bool HasTransfer(PortalJourney journey)
    {
        foreach (var transfer in _transfers.Values) if (ReferenceEquals(transfer.Journey, journey)) return true;
        return false;
    }

    /// <summary>
    /// At least one binding must have existed by the observed time, so consent given after the
    /// crossing cannot apply to it.
    /// </summary>
    private static bool HasConsent(List<FollowBinding> bindings, float time)
    {
        foreach (var binding in bindings) if (binding.Consent <= time) return true;
        return false;
    }

    /// <summary>
    /// Tests one observation for a portal crossing. A single eligible crossing starts a journey; a
    /// crossing whose pair is not valid yet may be kept as a pending witness; anything else is
    /// logged and ignored.
    /// </summary>
    private void TryEnter(PlayerSample sample, ZDO actor, PositionObservation observation, float now, List<FollowBinding> bindings, ref List<ZDO>? records, ref bool queried, bool pointOnly)
    {
        if (!HasConsent(bindings, observation.Time)) return;
        var position = observation.Position;
        if (!queried)
        {
            // Nearby returns null when the query exceeds its capacity. Otherwise only wood and
            // stone portal prefabs are kept.
            var candidates = TameTravelRules.Nearby(position);
            _portalSnapshot.Clear();
            if (candidates is not null)
                foreach (var item in candidates) if (item.GetPrefab() == "portal_wood".GetStableHashCode() || item.GetPrefab() == "portal_stone".GetStableHashCode()) _portalSnapshot.Add(item);
            records = candidates is null ? null : _portalSnapshot;
            queried = true;
        }
        if (records is null)
        {
            if (_diagnostics.SelectionEnabled)
                _diagnostics.Traversal(sample.Peer, "source_entry", "scope_over_capacity");
            return;
        }
        var inside = 0; var supported = 0; var hits = 0; var matches = 0; ZDO? only = null; ZDO? first = null; ZDO? portal = null;
        foreach (var zdo in records)
        {
            // The portal used by the last journey is skipped while the point still lies inside its
            // trigger, so the return trip through the same trigger is not detected at once. Once
            // the player is clear, the exclusion is lifted.
            if (zdo.m_uid == sample.ReentryPortal)
            {
                if (TameTravelRules.Crossed(zdo, actor, position, position)) continue;
                sample.ReentryPortal = ZDOID.None;
            }
            // Only portals within 10 m of the point are considered (100 is 10 squared).
            if ((zdo.GetPosition() - position).sqrMagnitude >= 100f) continue;
            inside++; first = zdo;
            if (TameTravelRules.Portal(zdo) == null) continue;
            supported++;
            // Tests the segment from the baseline to the new point, or just the point itself after
            // a sample gap.
            if (!TameTravelRules.Crossed(zdo, actor, pointOnly ? position : sample.Position, position)) continue;
            hits++; only = zdo;
            if (PortalPairRejection(zdo, out _) is null) { matches++; portal = zdo; }
        }
        // Exactly one crossing with a valid pair wins even if other triggers were also hit.
        // Otherwise exactly one hit is needed overall. For example, hits 2 and matches 1 proceeds
        // with the matched portal; hits 2 and matches 0 is ambiguous; hits 1 and matches 0
        // continues and takes the pair rejection below.
        if (matches == 1) only = portal;
        else if (matches > 1 || hits != 1)
        {
            if (_diagnostics.SelectionEnabled)
            {
                // Labels run from most to least specific: several crossings, then a crossing
                // missed near a supported portal, then only unsupported portals nearby, then none
                // at all.
                var entryRejection = matches > 1 || hits > 1
                    ? "ambiguous_trigger" : supported > 0 ? "outside_trigger"
                    : inside > 0 ? "source_portal_ineligible" : "no_portal_nearby";
                ZDOID? entrySource = inside == 1 ? first!.m_uid : null;
                if (_diagnostics.TraversalReady(sample.Peer, "source_entry", entryRejection, entrySource))
                    _diagnostics.Traversal(sample.Peer, "source_entry", entryRejection, entrySource, null,
                        [("pos", position), ("followers", bindings.Count)], skipChecked: true,
                        values: _diagnostics.VerboseAfterNormalEnabled
                            ? [("portals", inside), ("supported_portals", supported), ("creator", inside == 1 ? first!.GetLong(ZDOVars.s_creator) : null), ("trigger_matches", hits), ("paired_trigger_matches", matches)]
                            : null);
            }
            return;
        }
        // Despite its name, destination here holds the crossed source portal, and linked receives
        // the portal it pairs with.
        var destination = only!; var rejection = PortalPairRejection(destination, out var linked);
        if (rejection is not null)
        {
            _diagnostics.PortalPair(sample.Peer, destination, linked, rejection);
            // For waitable pair problems the crossing is stored with the portal's link, tag and
            // pose as it was at that moment. ResolvePortal later checks that nothing has changed
            // since.
            if (TameTravelPortalRules.CanWait(rejection))
                sample.PendingPortal = new()
                {
                    Source = destination, SourceId = destination.m_uid,
                    Destination = destination.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal),
                    Tag = destination.GetString(ZDOVars.s_tag), Position = destination.GetPosition(),
                    Rotation = destination.GetRotation(), Observation = observation
                };
            return;
        }
        // The mode label records whether the crossing came from a continuous segment or a
        // point-only check after a gap.
        BeginJourney(sample, destination, linked!, observation, now, bindings,
            pointOnly ? "fresh_inside_after_gap" : "owner_position_history");
    }

    /// <summary>
    /// Builds the journey and reserves eligible followers. The exit is the destination position
    /// plus the source portal's exit distance along the destination's forward axis, plus 1 m up.
    /// With an exit distance of 2, a destination at (10, 0, 10) facing +Z gives (10, 1, 12).
    /// </summary>
    private void BeginJourney(PlayerSample sample, ZDO portalSource, ZDO destination,
        PositionObservation observation, float now, List<FollowBinding> bindings, string mode)
    {
        var position = observation.Position;
        var target = TameTravelRules.Portal(portalSource)!;
        var portalJourney = new PortalJourney
        {
            Peer = sample.Peer,
            Character = sample.Character,
            Name = sample.Peer.m_playerName,
            Source = portalSource.m_uid,
            Destination = destination.m_uid,
            SourcePosition = portalSource.GetPosition(),
            DestinationPosition = destination.GetPosition(),
            SourceRotation = portalSource.GetRotation(),
            DestinationRotation = destination.GetRotation(),
            Tag = portalSource.GetString(ZDOVars.s_tag),
            Entered = observation.Time,
            Exit = destination.GetPosition() + destination.GetRotation() * Vector3.forward * target.m_exitDistance + Vector3.up
        };
        var range = _settings.FollowerRangeMeters.Value;
        _orderedBindings.Clear();
        // Consent is again limited to the observed crossing time, then the bindings are sorted so
        // the cap keeps the same animals every time.
        foreach (var binding in bindings)
            if (binding.Consent <= observation.Time) _orderedBindings.Add(binding);
        _orderedBindings.Sort(BindingOrder);
        foreach (var binding in _orderedBindings)
        {
            if (portalJourney.Followers.Count >= _settings.MaxFollowersPerTraversal.Value) break;
            if (_reserved.Count >= 512) break;
            // Skips a binding that was replaced or removed since the snapshot was taken.
            if (!_commands.Bindings.TryGetValue(binding.Animal, out var currentBinding) || !ReferenceEquals(currentBinding, binding)) continue;
            var animal = ZDOMan.instance.GetZDO(binding.Animal);
            var rejection = _rules.AnimalRejection(animal);
            if (rejection is null && !TameTravelCommandRules.ConsentValid(binding.Order,
                    animal!.GetString(ZDOVars.s_follow), binding.Name)) rejection = "follow_changed";
            if (rejection is null && (_reserved.Contains(binding.Animal) || _following.ChangingOwners(binding.Animal)))
                rejection = "animal_handoff_busy";
            // The animal must be within range of both the player's observed point and the source
            // portal; squared distances avoid square roots.
            if (rejection is null && (animal!.GetPosition() - position).sqrMagnitude > range * range)
                rejection = "animal_outside_player_range";
            if (rejection is null && (animal!.GetPosition() - portalSource.GetPosition()).sqrMagnitude > range * range)
                rejection = "animal_outside_portal_range";
            if (rejection is not null)
            {
                if (_diagnostics.SelectionEnabled &&
                    _diagnostics.TraversalReady(sample.Peer, "follower_entry", rejection, portalSource.m_uid, binding.Animal))
                    _diagnostics.Traversal(sample.Peer, "follower_entry", rejection, portalSource.m_uid, binding.Animal, [("pos", position)], skipChecked: true,
                        values: _diagnostics.VerboseAfterNormalEnabled
                            ? [("animal_position", animal?.GetPosition()), ("portal_position", portalSource.GetPosition()), ("maximum_range_m", range), ("order", binding.Order)]
                            : null);
                continue;
            }
            // Wait bindings are consumed once reserved, which is why the feedback says portal
            // waits need a fresh command. Follow bindings stay and are checked again when the
            // transfer starts.
            portalJourney.Followers.Enqueue(binding.Animal);
            if (binding.Order == TameOrder.Wait) portalJourney.Waiting.Add(binding.Animal);
            // Stopping follow control before reserving keeps the follow logic from moving the
            // animal during the handoff.
            _following.Stop(binding.Animal, "portal_reserved");
            _reserved.Add(binding.Animal);
            if (binding.Order == TameOrder.Wait) _commands.Bindings.Remove(binding.Animal);
        }
        // With no accepted followers no journey is created and no cooldown is set, so the next
        // crossing can try again.
        if (portalJourney.Followers.Count > 0)
        {
            sample.Journey = portalJourney;
            _diagnostics.Entry(portalJourney, mode);
            TameTravelCommands.Feedback(sample.Peer,
                "Portal trip detected; move clear and stay within 48 metres of the destination exit until animal arrival is confirmed.");
        }
    }

    /// <summary>
    /// Collects the facts about the link and leaves the decision to TameTravelPortalRules. The out
    /// value is always assigned, and a missing destination passes NaN as the distance and an empty
    /// tag.
    /// </summary>
    private static string? PortalPairRejection(ZDO source, out ZDO? destination)
    {
        var destinationID = source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        destination = ZDOMan.instance.GetZDO(destinationID);
        return TameTravelPortalRules.PairRejection(!destinationID.IsNone(), destination is not null,
            TameTravelRules.PortalRejection(destination),
            destination?.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == source.m_uid,
            source.GetString(ZDOVars.s_tag), destination?.GetString(ZDOVars.s_tag) ?? "",
            destination is null ? float.NaN : (source.GetPosition() - destination.GetPosition()).sqrMagnitude,
            ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals));
    }

    /// <summary>
    /// Re-checks a stored crossing witness. It drops the witness if the witness expired, the portal
    /// or its link changed, the pair rejection can no longer be waited out, or the player moved
    /// away from both ends. It starts the journey once the pair becomes valid.
    /// </summary>
    private bool ResolvePortal(PlayerSample sample, PositionObservation current, float now,
        List<FollowBinding> bindings)
    {
        var pending = sample.PendingPortal!;
        var source = pending.Source;
        string? reason = null;
        if (!TameTravelPortalRules.WitnessValid(now - pending.Observation.Time)) reason = "source_witness_expired";
        else if (source.m_uid != pending.SourceId || ZDOMan.instance.GetZDO(pending.SourceId) != source ||
                 TameTravelRules.Portal(source) == null || source.GetString(ZDOVars.s_tag) != pending.Tag ||
                 (source.GetPosition() - pending.Position).sqrMagnitude > 1e-4f ||
                 Quaternion.Angle(source.GetRotation(), pending.Rotation) > .01f)
            reason = "witnessed_portal_changed";
        var resolvedDestination = reason is null
            ? source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)
            : ZDOID.None;
        // A link recorded at witness time must not change. If none was recorded, the first link
        // seen is adopted below.
        if (reason is null && !pending.Destination.IsNone() && pending.Destination != resolvedDestination)
            reason = "witnessed_link_changed";
        if (reason is not null)
        {
            sample.PendingPortal = null;
            if (_diagnostics.SelectionEnabled)
                _diagnostics.Traversal(sample.Peer, "source_pair_wait", reason,
                    pending.SourceId);
            return true;
        }
        if (pending.Destination.IsNone() && !resolvedDestination.IsNone()) pending.Destination = resolvedDestination;
        string? pairRejection = null;
        var destination = PortalPairRejection(source, out var resolved);
        if (destination is not null) _diagnostics.PortalPair(sample.Peer, source, resolved, destination);
        pairRejection = destination;
        // Non-waitable rejections drop the witness quietly; the diagnostic was already written
        // just above.
        if (pairRejection is not null && !TameTravelPortalRules.CanWait(pairRejection))
        {
            sample.PendingPortal = null;
            return true;
        }
        // A point more than 2 s old is not used to judge movement; the witness is kept.
        if (now - current.Time > 2f) return true;
        var sourcePortal = TameTravelRules.Portal(source);
        var nearExit = false;
        // Near the exit means within 3 m horizontally (9 is 3 squared) and 4 m vertically of the
        // exit computed from the paired portal, as in UpdateJourney.
        if (resolved is not null && TameTravelRules.Portal(resolved) != null)
        {
            var exit = resolved.GetPosition() + resolved.GetRotation() *
                       Vector3.forward * sourcePortal!.m_exitDistance + Vector3.up;
            var delta = current.Position - exit;
            nearExit = new Vector2(delta.x, delta.z).sqrMagnitude <= 9f && Math.Abs(delta.y) <= 4f;
        }
        // A player who is neither near the exit nor within 12 m of the witnessed portal (144 is 12
        // squared) has left, so the witness is dropped. At 13 m away and not near the exit, it is
        // dropped.
        if (!nearExit && (current.Position - pending.Position).sqrMagnitude > 144f)
        {
            sample.PendingPortal = null;
            if (_diagnostics.SelectionEnabled)
                _diagnostics.Traversal(sample.Peer, "source_pair_wait",
                    "movement_outside_witnessed_endpoints", source.m_uid);
            return true;
        }
        // The player is still nearby but the pair is still waitable-invalid, so the witness stays.
        if (pairRejection is not null) return true;
        sample.PendingPortal = null;
        // The journey's entry time is the original crossing observation. The current point is then
        // offered at once as an arrival candidate.
        BeginJourney(sample, source, resolved!, pending.Observation, now, bindings, "retained_source_witness");
        if (sample.Journey is not null) UpdateJourney(sample, current.Position, current.Time, now, true);
        return true;
    }

    /// <summary>
    /// A journey stays valid only while both portals still exist, are still linked to each other,
    /// keep the recorded tag and pose within tolerance, and the global no-portals key is unset.
    /// </summary>
    private bool Pair(PortalJourney journey)
    {
        var portal = ZDOMan.instance.GetZDO(journey.Source);
        var destination = ZDOMan.instance.GetZDO(journey.Destination);
        return TameTravelRules.Portal(portal) != null && TameTravelRules.Portal(destination) != null &&
               portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == journey.Destination &&
               destination.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == journey.Source &&
               portal.GetString(ZDOVars.s_tag) == journey.Tag && destination.GetString(ZDOVars.s_tag) == journey.Tag &&
               (portal.GetPosition() - journey.SourcePosition).sqrMagnitude < 1e-4f &&
               (destination.GetPosition() - journey.DestinationPosition).sqrMagnitude < 1e-4f &&
               Quaternion.Angle(portal.GetRotation(), journey.SourceRotation) < .01f &&
               Quaternion.Angle(destination.GetRotation(), journey.DestinationRotation) < .01f &&
               !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals);
    }

    /// <summary>
    /// Advances one journey from an observation. Before arrival it waits for a fresh point at the
    /// exit within the travel window. After arrival it enforces destination rules, warms the path
    /// and confirms readiness with a barrier echo.
    /// </summary>
    private void UpdateJourney(PlayerSample sample, Vector3 position, float observedAt, float now, bool fresh)
    {
        var journey = sample.Journey!;
        // The character id and player name must both still match, so a character swap ends the
        // journey.
        if (!Pair(journey) || journey.Character != sample.Peer.m_characterID || journey.Name != sample.Peer.m_playerName)
        {
            Cancel(sample, now, "pair_or_actor_changed", position);
            return;
        }
        var delta = position - journey.Exit;
        var arrived = new Vector2(delta.x, delta.z).sqrMagnitude <= 9f && Math.Abs(delta.y) <= 4f;
        // Before arrival the window is measured from entry, and only fresh points may establish
        // arrival.
        if (journey.Arrived < 0f)
        {
            if (now - journey.Entered > _settings.TravelWindowSeconds.Value) { Cancel(sample, now, "arrival_timeout", position); return; }
            if (!fresh) return;
            var rejection = TameTravelTraversalRules.ArrivalRejection(arrived, observedAt - journey.Entered,
                (position - journey.SourcePosition).sqrMagnitude);
            // Too early is not fatal; the next fresh point is tried again.
            if (rejection == "arrival_too_early")
            {
                if (_diagnostics.SelectionEnabled &&
                    _diagnostics.TraversalReady(journey.Peer, "arrival", rejection, journey.Source))
                    _diagnostics.Traversal(journey.Peer, "arrival", rejection, journey.Source, null, [("pos", position)], skipChecked: true, values:
                        _diagnostics.VerboseAfterNormalEnabled ? [("entry_age_s", observedAt - journey.Entered), ("expected_exit", journey.Exit)] : null);
                return;
            }
            if (rejection is not null)
            {
                Cancel(sample, now, rejection, position);
                return;
            }
            // If the point is not at the exit and nothing was rejected, the journey keeps waiting.
            if (arrived)
            {
                journey.Arrived = observedAt;
                if (_diagnostics.SelectionEnabled &&
                    _diagnostics.TraversalReady(journey.Peer, "arrival", "linked_exit_observed", journey.Source, evenIfChecked: true))
                    _diagnostics.Traversal(journey.Peer, "arrival", "linked_exit_observed", journey.Source, null, [("pos", position)], evenIfChecked: true, skipChecked: true, values:
                        _diagnostics.VerboseAfterNormalEnabled ? [("expected_exit", journey.Exit), ("entry_age_s", observedAt - journey.Entered)] : null);
            }
            return;
        }
        // After arrival the rules also receive whether any follower has already been moved.
        var destinationRejection = TameTravelTraversalRules.DestinationRejection(
            delta.sqrMagnitude, now - journey.Entered, _settings.TravelWindowSeconds.Value,
            journey.Moved > 0);
        if (destinationRejection is not null) { Cancel(sample, now, destinationRejection, position); return; }
        // Path warming repeats at most once per second, and only while the exit's zone is loaded.
        if (!journey.Ready && now - journey.PathWarmed >= 1f && ZoneSystem.instance.IsZoneLoaded(journey.Exit))
        {
            journey.PathWarmed = now;
            _placement.WarmAccess(position, journey.Exit);
        }
        // Readiness needs 2 s since arrival, 8 s since entry, and the peer's reference position
        // finite and within 4 m of the player (16 is 4 squared).
        if (!journey.Ready && now - journey.Arrived >= 2f && now - journey.Entered >= 8f &&
            PlayerWorldScope.Finite(journey.Peer.m_refPos) && (journey.Peer.m_refPos - position).sqrMagnitude <= 16f)
        {
            // A Barrier of 0 means none has been sent; the first pass sends one and later passes
            // wait for its echo.
            if (journey.Barrier == 0f) journey.Barrier = _authority.SendBarrier(journey.Peer, null, now);
            else if (_authority.Echoed(journey.Barrier))
            {
                journey.Ready = true;
                if (_diagnostics.SelectionEnabled)
                    _diagnostics.Traversal(journey.Peer, "destination", "readiness_confirmed", journey.Source, evenIfChecked: true);
            }
        }
    }

    /// <summary>
    /// Checks that the transfer is still valid and then advances its phase. Phase 0 waits for the
    /// acquisition barrier echo and the source state; phase 1 places the animal once the journey is
    /// ready; phase 2 hands off after the move barrier echoes; phase 3 refreshes until the owner is
    /// observed; phase 4 settles for 2 s before confirming.
    /// </summary>
    private void UpdateTransfer(AnimalTransfer transfer, float now)
    {
        var sample = _samples.TryGetValue(transfer.Journey.Peer.m_uid, out var current) ? current : null;
        string? reason = null;
        // The first failing check names the reason, and any failure finishes the transfer as
        // unconfirmed.
        if (!ReferenceEquals(sample?.Journey, transfer.Journey)) reason = "journey_changed";
        else if (!_rules.Actor(transfer.Journey.Peer, out var character)) reason = "traveller_unavailable";
        else if (!Pair(transfer.Journey)) reason = "portal_pair_changed";
        else
        {
            if (transfer.Journey.Arrived >= 0f)
            {
                var destinationRejection = TameTravelTraversalRules.DestinationRejection(
                    (character!.GetPosition() - transfer.Journey.Exit).sqrMagnitude,
                    now - transfer.Journey.Entered, _settings.TravelWindowSeconds.Value, transfer.Moved);
                if (destinationRejection is not null) reason = destinationRejection;
            }
            // The live record for the id must be the same object the transfer captured.
            if (reason is null && (!ReferenceEquals(ZDOMan.instance.GetZDO(transfer.Id), transfer.Record) || transfer.Record.m_uid != transfer.Id)) reason = "animal_record_replaced";
            if (reason is null)
            {
                var animalRejection = _rules.AnimalRejection(transfer.Record);
                if (animalRejection is not null) reason = animalRejection;
            }
            if (reason is null && !transfer.Waiting &&
                !_commands.FollowingAuthorized(transfer.Id, transfer.Journey.Peer,
                    transfer.Journey.Character, transfer.Journey.Name))
                reason = "follow_authorization_ended";
            if (reason is null && !TameTravelCommandRules.ConsentValid(
                    transfer.Waiting ? TameOrder.Wait : TameOrder.Follow,
                    transfer.Record.GetString(ZDOVars.s_follow), transfer.Journey.Name))
                reason = "follow_changed";
            // PhaseExpired also receives whether placement has started, since starting placement
            // resets PhaseTime.
            if (reason is null && TameTravelTraversalRules.PhaseExpired(transfer.Phase,
                    transfer.PlacementStarted, now - transfer.PhaseTime)) reason = "phase_timeout";
        }
        if (reason is not null) { FinishTransfer(transfer, false, reason); return; }
        var animal = transfer.Record; var journey = transfer.Journey;
        if (transfer.Phase == 0)
        {
            // The previous owner's peer must still be ready, or the source state can never be
            // observed.
            if (transfer.PreviousPeer is null || !transfer.PreviousPeer.IsReady()) { FinishTransfer(transfer, false, "source_owner_unavailable"); return; }
            if (!_authority.Echoed(transfer.Barrier)) return;
            if (!transfer.SourceStateObserved)
            {
                // Two seconds after the barrier echo, a source-state request is made on every tick
                // until the state is observed.
                if (transfer.SourceEchoTime == 0f) transfer.SourceEchoTime = now;
                if (now - transfer.SourceEchoTime >= 2f) _authority.RequestSourceState(transfer, now);
                return;
            }
            transfer.Phase = 1; transfer.PhaseTime = now;
        }
        if (transfer.Phase == 1)
        {
            // Placement waits for the journey's readiness confirmation.
            if (!journey.Ready) return;
            if (!transfer.PlacementStarted) { transfer.PlacementStarted = true; transfer.PhaseTime = now; }
            if (_placementUsed) return;
            _placementUsed = true;
            // An animal more than 12 m from its recorded source position is not placed; it is
            // retried on later ticks until the phase timeout.
            if ((animal.GetPosition() - transfer.Source).sqrMagnitude > 144f)
            {
                if (_diagnostics.SelectionEnabled)
                    _diagnostics.Traversal(journey.Peer, "placement", "animal_moved_from_drain_source", journey.Source, transfer.Id);
                return;
            }
            if (!_placement.Find(transfer, _transfers.Values, _players.Presence.Peers,
                    now, _settings.DebugLogging.Enabled, out var destination))
            {
                if (_diagnostics.SelectionEnabled &&
                    _diagnostics.TraversalReady(journey.Peer, "placement", _placement.WaitReason, journey.Source, transfer.Id))
                    _diagnostics.Traversal(journey.Peer, "placement", _placement.WaitReason, journey.Source, transfer.Id, [("pos", ZDOMan.instance.GetZDO(journey.Character)?.GetPosition())], skipChecked: true,
                        values: _diagnostics.VerboseAfterNormalEnabled ? [("blocking_object", _placement.BlockingObject), ("phase_age_s", now - transfer.PhaseTime), ("expected_exit", journey.Exit), ("search_cursor", transfer.PlacementCursor), ("candidates", transfer.PlacementCandidates), ("rejections", TameTravelDiagnostics.PlacementReasons(transfer)), ("walkout_rejections", TameTravelDiagnostics.Reasons(transfer.PlacementWalkoutRejections)), ("surface_blocks", TameTravelDiagnostics.Reasons(transfer.PlacementSurfaceBlocks)), ("overlap_hits", TameTravelDiagnostics.Reasons(transfer.PlacementOverlapHits))] : null);
                return;
            }
            // After moving, the record is pushed out at once and a barrier that includes the
            // animal is sent, which phase 2 waits on.
            TameTravelPlacement.Move(transfer, destination);
            transfer.Placement = destination;
            transfer.Moved = true;
            journey.Moved++;
            transfer.Phase = 2; transfer.PhaseTime = now;
            ZDOMan.instance.ForceSendZDO(transfer.Id);
            transfer.Barrier = _authority.SendBarrier(journey.Peer, animal, now);
            return;
        }
        // A handoff needs the move barrier echoed and at least 0.5 s spent in phase 2.
        if (transfer.Phase == 2 && _authority.Echoed(transfer.Barrier) && now - transfer.PhaseTime >= .5f)
        {
            _authority.Handoff(transfer); transfer.PhaseTime = now; transfer.NextDestinationSend = now + 2f; return;
        }
        // Phase 3 keeps refreshing the destination until the owner is observed, then phase 4 waits
        // 2 s before confirming.
        if (transfer.Phase == 3 && !transfer.OwnerObserved) _authority.RefreshDestination(transfer, now);
        if (transfer.Phase == 3 && transfer.OwnerObserved) { transfer.Phase = 4; transfer.PhaseTime = now; return; }
        if (transfer.Phase == 4 && now - transfer.PhaseTime >= 2f) FinishTransfer(transfer, true);
    }

    /// <summary>
    /// Ends a transfer, whether confirmed or not. It takes a debug snapshot if enabled, unreserves
    /// the animal, releases authority, updates the journey, and re-issues Follow after a confirmed
    /// move when follow permission still holds.
    /// </summary>
    private void FinishTransfer(AnimalTransfer transfer, bool confirmed, string reason = "journey_cancelled")
    {
        TransferSnapshot? snapshot = null;
        // The snapshot reads record fields only when the registry still holds the same valid
        // record.
        if (_settings.DebugLogging.Enabled)
        {
            var zdoMan = ZDOMan.instance;
            var sameRecord = zdoMan is not null && ReferenceEquals(zdoMan.GetZDO(transfer.Id), transfer.Record) &&
                             transfer.Record.m_uid == transfer.Id && transfer.Record.IsValid();
            snapshot = new()
            {
                Reason = confirmed ? "destination_owner_confirmed" : reason,
                SameRecord = sameRecord,
                Owner = sameRecord ? transfer.Record.GetOwner() : null,
                DataRevision = sameRecord ? transfer.Record.DataRevision : null,
                OwnerRevision = sameRecord ? transfer.Record.OwnerRevision : null,
                Position = sameRecord ? transfer.Record.GetPosition() : null,
                Follow = sameRecord ? transfer.Record.GetString(ZDOVars.s_follow) : null,
                Health = sameRecord && transfer.Record.GetFloat(ZDOVars.s_health, out var health) ? health : null,
                HealthSaved = sameRecord ? transfer.Record.GetFloat(ZDOVars.s_health, out _) : null,
                Tamed = sameRecord ? transfer.Record.GetBool(ZDOVars.s_tamed) : null,
                Rider = sameRecord ? transfer.Record.GetLong(ZDOVars.s_user) : null,
                PhaseAge = UnityEngine.Time.unscaledTime - transfer.PhaseTime,
                BarrierEchoed = _authority.Echoed(transfer.Barrier)
            };
        }
        // The transfer is removed before authority is released, so HasTransfer and the
        // transfer-start loop no longer count it.
        _transfers.Remove(transfer.Id);
        _reserved.Remove(transfer.Id);
        // The last argument is true only when the animal was moved but the move was not confirmed.
        _authority.Release(transfer.Id, false, transfer.Moved && !confirmed);
        transfer.FollowContinues = !transfer.Waiting &&
            _commands.FollowingAuthorized(transfer.Id, transfer.Journey.Peer,
                transfer.Journey.Character, transfer.Journey.Name);
        // Only failures overwrite the journey's end reason; confirmations increment Confirmed.
        if (!confirmed) transfer.Journey.EndReason = reason;
        if (confirmed)
        {
            transfer.Journey.Confirmed++;
            if (transfer.FollowContinues) _following.Command(transfer.Journey.Peer, transfer.Record, TameOrder.Follow);
        }
        _diagnostics.Transfer(transfer, confirmed, snapshot);
    }

    /// <summary>
    /// Closes a journey and reports it. It sets a 3 s cooldown and excludes one portal from
    /// re-detection: the destination if anything moved, so the arrival trigger is ignored, or the
    /// source otherwise.
    /// </summary>
    private void Complete(PlayerSample sample, float now, string? reason = null)
    {
        var journey = sample.Journey!;
        sample.Journey = null;
        sample.BlockedUntil = now + 3f;
        sample.ReentryPortal = journey.Moved > 0 ? journey.Destination : journey.Source;
        // When nothing moved, the explicit reason is used first, then the recorded EndReason, then
        // a default.
        if (journey.Moved == 0)
        {
            reason ??= journey.EndReason ?? "no_animal_transfer_completed";
            if (_diagnostics.SelectionEnabled)
                _diagnostics.Traversal(journey.Peer, "journey_ended", reason, journey.Source, evenIfChecked: true);
            DiagnosticLog.Write(_log, "TameTravel",
                $"Portal travel for {journey.Name} ended before relocation.", LogLevel.Info);
            TameTravelCommands.Feedback(journey.Peer,
                $"{TameTravelTraversalRules.CancellationMessage(reason)} Following animals keep their permission; optional portal waits need a fresh command.");
        }
        else
        {
            DiagnosticLog.Write(_log, "TameTravel",
                journey.Moved == journey.Confirmed
                    ? $"Moved {journey.Confirmed} follower(s) for {journey.Name}; destination ownership resumed."
                    : $"Relocated {journey.Moved} follower(s) for {journey.Name}; destination ownership confirmed for {journey.Confirmed}.",
                LogLevel.Info);
            TameTravelCommands.Feedback(journey.Peer,
                journey.Moved == journey.Confirmed
                    ? $"Portal arrival confirmed for {journey.Confirmed} animal(s)."
                    : "Animal relocation was recorded but destination ownership was not fully confirmed; check the destination before retrying.");
        }
    }

    /// <summary>
    /// Ends a sample's journey early. Without a journey it only clears any witness and sets the 3 s
    /// cooldown. Otherwise it unreserves queued followers, fails in-flight transfers with the
    /// reason, and completes the journey.
    /// </summary>
    private void Cancel(PlayerSample sample, float now, string reason = "session_or_competing_teleport", Vector3? position = null)
    {
        sample.PendingPortal = null;
        if (sample.Journey is not { } journey) { sample.BlockedUntil = now + 3f; return; }
        _diagnostics.Cancel(journey, reason, position, now);
        foreach (var id in journey.Followers) _reserved.Remove(id);
        journey.Followers.Clear();
        // Collected first because FinishTransfer removes entries from _transfers.
        _cancelTransfers.Clear();
        foreach (var transfer in _transfers.Values)
            if (ReferenceEquals(transfer.Journey, journey)) _cancelTransfers.Add(transfer);
        foreach (var transfer in _cancelTransfers) FinishTransfer(transfer, false, reason);
        Complete(sample, now, reason);
    }

    /// <summary>
    /// Cancels every sample's journey; the samples stay in _samples.
    /// </summary>
    private void ClearJourneys()
    {
        foreach (var sample in _samples.Values)
            Cancel(sample, UnityEngine.Time.unscaledTime);
    }

    /// <summary>
    /// Routed-message handler. It reads the cheap header first and parses parameters only for
    /// watched methods. It then records round-trip pongs, cancels journeys on teleports, and passes
    /// deduplicated, rate-limited chat and commands to the command handler.
    /// </summary>
    private void Observe(ZRpc rpc, ZPackage packet)
    {
        if (_disposed)
            return;
        var peer = PlayerPeerLookup.Ready(_players.Presence.Peers, rpc);
        if (peer is null || !RoutedActivityReader.TryRead(packet, peer.m_uid,
                out var target, out var method))
            return;
        if (method != PongMethod && method != TeleportMethod && method != TeleportPlayerMethod &&
            method != CommandMethod && method != SayMethod && method != ChatMethod)
            return;
        if (!RoutedActivityReader.TryReadParameters(packet, peer.m_uid, out target, out method,
                out var parameters) || parameters is null)
            return;
        var now = UnityEngine.Time.unscaledTime;
        // An untargeted pong counts only if the round-trip float is the entire payload, with no
        // trailing bytes.
        if (method == PongMethod && target.IsNone())
        {
            var roundTrip = parameters.ReadSingle();
            if (parameters.GetPos() == parameters.Size()) _authority.ObservePong(peer, roundTrip);
            return;
        }
        // A targeted teleport cancels the sample with that character. An untargeted one cancels
        // samples for the envelope's target peer, or every sample when that id is 0.
        if (method == TeleportMethod || method == TeleportPlayerMethod)
        {
            var envelope = ZdoPackets.ReadRouted(packet);
            foreach (var sample in _samples.Values)
                if (sample.Character == target ||
                    target.IsNone() && (envelope.m_targetPeerID == 0L || envelope.m_targetPeerID == sample.Peer.m_uid))
                    Cancel(sample, now);
            return;
        }
        if (method != CommandMethod && method != SayMethod && method != ChatMethod) return;
        var envelopeData = ZdoPackets.ReadRouted(packet);
        var message = (peer.m_uid, envelopeData.m_msgID);
        // A repeated id, or any new id once 1024 are held, is dropped before the rate limit is
        // touched.
        if (_messagesSeen.ContainsKey(message) || _messagesSeen.Count >= 1024) return;
        _messagesSeen.Add(message, now);
        // At most one command per second per sample, sharing CommandTime with emote commands.
        if (!_samples.TryGetValue(peer.m_uid, out var sample) ||
            !ReferenceEquals(sample.Peer, peer) || now - sample.CommandTime < 1f) return;
        sample.CommandTime = now;
        // Commands with truncated parameters are ignored.
        try { _commands.Observe(peer, target, method, parameters, now); } catch (System.IO.EndOfStreamException) { }
    }

    /// <summary>
    /// Harmony prefix: cancels the journey of any sample whose character is the one teleporting.
    /// </summary>
    private static void CompetingTeleport(Player __instance)
    {
        var instance = _current;

        if (instance is null)
            return;
        var id = __instance.GetZDOID();
        foreach (var sample in instance._samples.Values)
            if (sample.Character == id) instance.Cancel(sample, UnityEngine.Time.unscaledTime);
    }

    /// <summary>
    /// Harmony prefix: a target peer id of 0 cancels every journey, any other id cancels only that
    /// peer's.
    /// </summary>
    private static void AdministrativeTeleport(long targetPeerID)
    {
        var instance = _current;

        if (instance is null)
            return;
        if (targetPeerID == 0) { instance.ClearJourneys(); return; }
        if (instance._samples.TryGetValue(targetPeerID, out var sample))
            instance.Cancel(sample, UnityEngine.Time.unscaledTime);
    }

    /// <summary>
    /// Harmony prefix on RPC_ZDOData. It records the sender's character only when the sending peer
    /// owns it, so the postfix can tell whether this packet advanced its revision or changed its
    /// emote.
    /// </summary>
    private static void BeforePlayerData(ZRpc rpc,
        out (ZNetPeer? Peer, ZDO? Character, uint Revision, int Emote) __state)
    {
        // The default state has a null peer, which the postfix treats as nothing to do.
        __state = default;
        var instance = _current;

        if (instance is null || instance._disposed)
            return;
        try
        {
            var peer = PlayerPeerLookup.Ready(instance._players.Presence.Peers, rpc);
            if (peer is not null && !peer.m_characterID.IsNone())
            {
                var character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character is not null && character.IsValid() &&
                    character.GetOwner() == peer.m_uid)
                    __state = (peer, character, character.DataRevision,
                        character.GetInt(ZDOVars.s_emoteID));
            }
        }
        catch (Exception exception) { instance._fail(exception); }
    }

    /// <summary>
    /// Harmony postfix. Exceptions go to _fail so the patched RPC is unaffected.
    /// </summary>
    private static void AfterPlayerData((ZNetPeer? Peer, ZDO? Character, uint Revision, int Emote) __state)
    {
        var instance = _current;

        if (instance is null || instance._disposed)
            return;
        try { instance.PlayerDataApplied(__state); }
        catch (Exception exception) { instance._fail(exception); }
    }

    /// <summary>
    /// Handles a character update. It queues the new position or updates the baseline, and turns a
    /// newly incremented, recognised emote into a command request.
    /// </summary>
    private void PlayerDataApplied((ZNetPeer? Peer, ZDO? Character, uint Revision, int Emote) state)
    {
        var peer = state.Peer;
        var character = state.Character;
        // The update must have raised the revision, and the character must still be the peer's
        // own, owned by it and current in the registry.
        if (peer is null || character is null || !character.IsValid() ||
            character.DataRevision <= state.Revision || character.m_uid != peer.m_characterID ||
            character.GetOwner() != peer.m_uid || ZDOMan.instance.GetZDO(peer.m_characterID) != character)
            return;
        var emote = character.GetInt(ZDOVars.s_emoteID);
        var emoteName = character.GetString(ZDOVars.s_emote);
        var changed = emote != state.Emote;
        var validText = TameTravelCommandRules.Emote(emoteName, out var action);
        if (changed && validText) _diagnostics.Command(peer, "emote_applied", emoteName, null, emote, null);
        var rejection = _rules.ActorRejection(peer, out var actor);
        _diagnostics.ActorGate(peer, rejection);
        if (rejection is not null || !ReferenceEquals(character, actor))
        {
            if (changed && validText) _diagnostics.Command(peer, "rejected", emoteName, rejection, emote, null);
            return;
        }
        if (!_samples.TryGetValue(peer.m_uid, out var sample) ||
            !ReferenceEquals(sample.Peer, peer) || sample.Character != peer.m_characterID)
        {
            if (changed && validText) _diagnostics.Command(peer, "rejected", emoteName, "player_sample_unavailable", emote, null);
            return;
        }
        if (!sample.PlayerDataObserved)
        {
            sample.PlayerDataObserved = true;
            _diagnostics.Command(peer, "player_data_applied", emoteName, null, emote, null);
        }
        // Any binding of this peer and character, pending ones included, makes positions go into
        // the history instead of overwriting the baseline.
        var configuredTraversal = sample.Journey is not null;
        if (!configuredTraversal)
            foreach (var binding in _commands.Bindings.Values)
                if (ReferenceEquals(binding.Peer, peer) && binding.Character == sample.Character)
                { configuredTraversal = true; break; }
        // A new recognised emote is queued as well, keeping that point in the history.
        if (configuredTraversal || emote > sample.Emote && TameTravelCommandRules.Emote(emoteName, out _))
            sample.Positions.Add(new(character.GetPosition(), UnityEngine.Time.unscaledTime, character.DataRevision));
        else
        {
            sample.Position = character.GetPosition();
            sample.Time = UnityEngine.Time.unscaledTime;
        }
        // Only an emote id greater than the last seen one triggers a command. If the last was 5,
        // an update to 6 is handled and a repeat of 5 is not.
        if (emote <= sample.Emote) return;
        sample.Emote = emote;
        var now = UnityEngine.Time.unscaledTime;
        if (!TameTravelCommandRules.Emote(emoteName, out var order)) return;
        // This one-second limit is shared with routed chat commands through CommandTime.
        if (now - sample.CommandTime < 1f)
        {
            _diagnostics.Command(peer, "rejected", emoteName, "command_rate_limited", emote, null); return;
        }
        sample.CommandTime = now;
        _commands.Request(peer, order, now);
    }

    /// <summary>
    /// Teardown runs at most once. Message and hook inputs stop first, then journeys are cancelled
    /// while authority still exists, then helpers are disposed. Every step runs even if an earlier
    /// one throws, and all errors are rethrown together at the end.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        var errors = new List<Exception>();
        foreach (var action in new Action[]
        {
            () => _messages.Dispose(),
            () => _hooks.UnpatchSelf(),
            ClearJourneys,
            () => _commands.ClearForShutdown(),
            () => _stops.ClearPendingForShutdown(),
            () => _following.Dispose(),
            () => _authority.Dispose(),
            () => _placement.Dispose()
        })
        {
            try { action(); }
            catch (Exception exception) { errors.Add(exception); }
        }
        // Cleared only if still registered, before the final state reset and any aggregate throw.
        if (ReferenceEquals(_current, this)) _current = null;
        _samples.Clear(); _commands.Bindings.Clear(); _reserved.Clear(); _messagesSeen.Clear(); _transfers.Clear();
        if (errors.Count > 0) throw new AggregateException("TameTravel cleanup failed.", errors);
    }
}
