/*
 * Moves a player's summoned skeletons, and the tames bound to that player, through a portal or
 * dungeon doorway. Observe watches each remote player's record, finds a gate through
 * TameTravelSummonGate.Find and calls Start, which reserves nearby candidates by taking ownership
 * leases from ObjectTransferAuthority. Tick then moves each reserved animal through its phases
 * until it is released: follow at the source, wait for the exit, land, send a barrier, hand off
 * ownership and confirm the destination. Harmony hooks share state through the static _current and
 * act only while it is set. They take the summoner profile off incoming skeleton data, note
 * skeletons whose owner destroys them, and stop reserved skeletons from being unsummoned for
 * distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using HeimKit.Features.TameTravel.Models;
using UnityEngine;

namespace HeimKit.Features.TameTravel
{
    internal sealed class TameTravelGuestSummons : IDisposable
    {
        /// <summary>
        /// Stable hashes of the RPC names that Preempt matches and of the two portal prefabs that
        /// SourceRecord accepts.
        /// </summary>
        private static readonly int Unsummon = "RPC_UnSummon".GetStableHashCode();
        private static readonly int Command = "Command".GetStableHashCode();
        private static readonly int Damage = "RPC_Damage".GetStableHashCode();
        private static readonly int WoodPortal = "portal_wood".GetStableHashCode();
        private static readonly int StonePortal = "portal_stone".GetStableHashCode();
        /// <summary>
        /// Radius handed to TerrainContext for both the terrain readiness check and the
        /// terrain-area test in LandingRecord.
        /// </summary>
        private const float TerrainRadius = 8f;
        private const float CollisionRadius = 12f;
        private const float DungeonRadius = 96f;
        /// <summary>
        /// Given to every AnimalTransfer as PreemptOnInteraction, so that an unsummon, command or
        /// damage RPC on a reserved animal counts as an interaction that preempts the transfer.
        /// </summary>
        private static bool Preempt(int method) { return method == Unsummon || method == Command || method == Damage; }
        private readonly TameTravelCommands _commands;
        private readonly TameTravelFollowing _following;
        private readonly TameTravelSettings _settings;
        private readonly TameTravelRules _rules;
        private readonly TameTravelDungeonFit _fit = new TameTravelDungeonFit();
        private readonly ObjectTransferAuthority _authority;
        private readonly TerrainContext _context = new TerrainContext();
        private readonly ManualLogSource _log;
        private readonly Action<Exception> _fail;
        /// <summary>
        /// Active trips keyed by the actor's Owner value, so each owner has at most one trip; Start
        /// refuses more than 64 of them.
        /// </summary>
        private readonly Dictionary<long, Trip> _trips = new Dictionary<long, Trip>();
        /// <summary>
        /// Tick iterates this copy because Cancel removes entries from _trips, and changing a
        /// Dictionary during its foreach would throw.
        /// </summary>
        private readonly List<Trip> _snapshot = new List<Trip>();
        /// <summary>
        /// Scratch list that Candidates fills and Start consumes, so Start must run directly after
        /// a Candidates call that returned true.
        /// </summary>
        private readonly List<ZDO> _candidates = new List<ZDO>();
        /// <summary>
        /// Per-peer search throttle. Until is the earliest time of the next gate search, and
        /// Point/Time give the previous sample used as the start of a movement. Peer and Character
        /// guard against a reused uid.
        /// </summary>
        private readonly Dictionary<long, (ZNetPeer Peer, ZDOID Character, Vector3 Point, float Time, float Until)> _lastSearch = new Dictionary<long, (ZNetPeer Peer, ZDOID Character, Vector3 Point, float Time, float Until)>();
        /// <summary>
        /// Peers whose gate search asked to wait. Each is retried once per Tick, and only while the
        /// player record and its DataRevision are unchanged.
        /// </summary>
        private readonly Dictionary<ZNetPeer, (ZDO Record, uint Revision, float Until)> _loading = new Dictionary<ZNetPeer, (ZDO Record, uint Revision, float Until)>();
        private readonly List<ZNetPeer> _loadingPeers = new List<ZNetPeer>();
        /// <summary>
        /// Owned skeletons that DestroyZDO was asked to remove. Tick drops an entry once the world
        /// no longer returns that same record.
        /// </summary>
        private readonly Dictionary<ZDOID, ZDO> _removing = new Dictionary<ZDOID, ZDO>();
        private readonly List<ZDOID> _removed = new List<ZDOID>();
        private readonly ZDOMan _world = ZDOMan.instance;
        private readonly Harmony _hooks = new Harmony("heimkit.tametravel.guest_summons");
        /// <summary>
        /// _newRecord, _creator and _newId carry a freshly created ZDO from the Created postfix to
        /// the AfterState postfix of the same incoming packet.
        /// </summary>
        private ZDO _newRecord;
        private static TameTravelGuestSummons _current;
        private ZNetPeer _creator;
        private ZDOID _newId;
        internal TameTravelGuestSummons(TameTravelSettings settings, TameTravelRules rules, ObjectTransferAuthority authority,
            TameTravelCommands commands, TameTravelFollowing following, ManualLogSource log, Action<Exception> fail)
        {
            _commands = commands; _following = following; _settings = settings; _rules = rules; _authority = authority; _log = log; _fail = fail;
            // If any patch fails, Dispose unpatches whatever was applied before the exception is
            // rethrown. The hooks are only installed when SummonTravel is enabled, but _current is
            // set either way.
            try {
                if (settings.SummonTravel.Value) {
                    _hooks.Patch(NativeAccess.Target(typeof(ZDOMan), nameof(ZDOMan.CreateNewZDO), typeof(ZDOID), typeof(Vector3), typeof(int)), postfix: Hook(nameof(Created)));
                    _hooks.Patch(NativeAccess.Target(typeof(ZDO), nameof(ZDO.Deserialize), typeof(ZPackage)), prefix: Hook(nameof(BeforeState)), postfix: Hook(nameof(AfterState)));
                    _hooks.Patch(NativeAccess.Target(typeof(ZDOMan), nameof(ZDOMan.DestroyZDO), typeof(ZDO)), prefix: Hook(nameof(DestroyRequested)));
                    _hooks.Patch(NativeAccess.Target(typeof(Tameable), "UpdateSummon"), prefix: Hook(nameof(CheckSummonDistance)));
                }
                _current = this;
            }
            catch { Dispose(); throw; }
        }
        private static HarmonyMethod Hook(string method) { return new HarmonyMethod(typeof(TameTravelGuestSummons), method); }
        /// <summary>
        /// Notes a ZDO created while reading data from a peer, but only when the new id's UserID
        /// equals that peer's uid, meaning the sender allocated the id itself.
        /// </summary>
        private static void Created(ZDOMan __instance, ZDO __result)
        {
            var feature = _current; var peer = IncomingPackets.CurrentDataPeer;
            if (feature == null || !ReferenceEquals(__instance, feature._world) || ReferenceEquals(peer, null) || __result.m_uid.UserID != peer.m_uid) return;
            feature._newId = __result.m_uid; feature._newRecord = __result; feature._creator = peer;
        }
        /// <summary>
        /// Harmony passes __state from prefix to postfix. This saves the Summoner value a skeleton
        /// had before peer data is read over it. For other prefabs, or outside peer processing, it
        /// saves 0.
        /// </summary>
        private static void BeforeState(ZDO __instance, out long __state)
        {
            __state = _current != null && !ReferenceEquals(IncomingPackets.CurrentDataPeer, null) && __instance.GetPrefab() == TameTravelSummons.Skeleton
                ? __instance.GetLong(TameTravelSummons.Summoner) : 0L;
        }
        private static void AfterState(ZDO __instance, long __state)
        {
            // Incoming data can't set Summoner. Afterwards it is put back to the saved value, or
            // on a record this peer just created it is set to CasterAtCreation's result. A record
            // that becomes a skeleton only through this packet gets 0.
            var feature = _current; var peer = IncomingPackets.CurrentDataPeer; if (feature == null || ReferenceEquals(peer, null)) return;
            try {
                bool created = ReferenceEquals(feature._newRecord, __instance) && __instance.m_uid == feature._newId && ReferenceEquals(peer, feature._creator);
                // The creation marker is consumed on first use, so a later update of the same
                // record isn't treated as its creation.
                if (created) { feature._newRecord = null; feature._creator = null; }
                if (__instance.GetPrefab() != TameTravelSummons.Skeleton) return;
                if (created && peer.IsReady() && !peer.m_characterID.IsNone() && feature._world.GetZDO(peer.m_characterID) is ZDO character && character.IsValid())
                    __state = CasterAtCreation(peer.m_uid, __instance.m_uid.UserID, __instance.GetOwner(), character.GetOwner(), character.GetLong(ZDOVars.s_playerID), __instance.Persistent, __instance.GetInt(ZDOVars.s_maxInstances));
                if (created && feature._settings.DebugLogging.Enabled) DiagnosticLog.Write(feature._log, "TameTravel", TameTravelLogTopics.Travel, "Received new friendly skeleton. animal=" + __instance.m_uid + " character=" + peer.m_characterID + " summoner=" + __state + " owner=" + __instance.GetOwner() + ".");
                if (__instance.GetLong(TameTravelSummons.Summoner) != __state) ZDOExtraData.Set(__instance.m_uid, TameTravelSummons.Summoner, __state);
            } catch (Exception error) { feature._fail(error); }
        }
        /// <summary>
        /// Harmony prefix: returning false skips the native UpdateSummon. An owned skeleton that is
        /// held by the authority and reserved in an unmoved transfer therefore isn't unsummoned for
        /// being far from its caster. On any error it returns true so the native logic runs.
        /// </summary>
        private static bool CheckSummonDistance(Tameable __instance)
        {
            var feature = _current; if (feature == null || feature._trips.Count == 0 || __instance.m_unsummonDistance <= 0f) return true;
            try {
                var z = __instance.GetComponent<ZNetView>()?.GetZDO(); if (z == null || !z.IsOwner() || z.GetPrefab() != TameTravelSummons.Skeleton || !feature._authority.Contains(z.m_uid)) return true;
                foreach (var trip in feature._trips.Values)
                    foreach (var transfer in trip.Animals)
                        if (!transfer.Moved && transfer.Id == z.m_uid && ReferenceEquals(transfer.Record, z) && feature._authority.Holds(transfer) && Eligible(z, trip.Profile, trip.Name)) return false;
                return true;
            } catch (Exception error) { feature._fail(error); return true; }
        }

        /// <summary>
        /// Only skeletons owned here are recorded. Candidates skips them, and Tick releases their
        /// transfers with "native_removal".
        /// </summary>
        private static void DestroyRequested(ZDOMan __instance, ZDO zdo)
        {
            var feature = _current;
            if (feature == null || !ReferenceEquals(__instance, feature._world) || zdo == null || !zdo.IsOwner() || zdo.GetPrefab() != TameTravelSummons.Skeleton) return;
            feature._removing[zdo.m_uid] = zdo;
        }
        /// <summary>
        /// Returns profile only for a persistent record with a positive staff limit, where a
        /// nonzero sender allocated the id and owns both the record and its character. Example:
        /// sender 5, allocator 5, owner 5, character owner 5 gives profile; character owner 7 gives
        /// 0.
        /// </summary>
        internal static long CasterAtCreation(long sender, long allocator, long initialOwner, long characterOwner, long profile, bool persistent, int staffLimit)
        {
            return persistent && staffLimit > 0 && sender != 0L && sender == allocator && sender == initialOwner && sender == characterOwner ? profile : 0L;
        }
        internal bool Idle { get { return _trips.Count == 0; } }
        /// <summary>
        /// Called with a remote player's current record. A live trip advances through the exit
        /// checks below; otherwise a new gate search may run, throttled per peer. The loading entry
        /// is removed up front so it is re-added only when still warranted.
        /// </summary>
        internal void Observe(ZNetPeer peer, ZDO player, float now, bool allowNew)
        {
            bool wasLoading = _loading.Remove(peer);
            // Cancels when the actor is rejected or the expected record isn't the one passed in.
            if (_rules.ActorRejection(peer, out var expected, true) != null || !ReferenceEquals(expected, player)) { Cancel(peer.m_uid); return; }
            Vector3 point = player.GetPosition();
            Trip trip;
            if (_trips.TryGetValue(peer.m_uid, out trip)) {
                // A trip belongs to one peer object and one character. A reconnect or character
                // change ends it.
                if (!ReferenceEquals(trip.Traveller.Remote, peer) || trip.Character != peer.m_characterID) { Cancel(peer.m_uid); return; }
                Vector3 localDelta = point - trip.Gate.Exit;
                if (trip.SawExit) {
                    // Before arrival is confirmed the player must stay within 10 m of the exit,
                    // and afterwards within 48 m. Changing between interior and exterior also
                    // cancels the trip.
                    float range = trip.Ready ? 48f : 10f;
                    if (localDelta.sqrMagnitude > range * range || Character.InInterior(point) != Character.InInterior(trip.Gate.Exit)) { Cancel(peer.m_uid, "left_destination"); return; }
                    if (!trip.Ready && WalkedFromExit(trip.FirstExit, point, trip.Gate.Exit)) { trip.Ready = true; trip.ConfirmedAt = now; }
                    return;
                }
                // Within 1.5 m of the exit (2.25 = 1.5²) the exit counts as seen. Animals already
                // following at the source get their follow paused and return to phase 1 to wait
                // for placement.
                if (localDelta.sqrMagnitude <= 2.25f) {
                foreach (AnimalTransfer transfer in trip.Animals)
                    if (transfer.Phase == OwnershipLease.FollowRunning && _authority.Holds(transfer)) {
                        _authority.PauseFollow(transfer);
                        transfer.FollowControl = false;
                        transfer.Phase = 1;
                    }
                    trip.FirstExit = point;
                    trip.SawExit = true;
                    return;
                }
                // Still travelling: straying more than 8 m (64 = 8²) from the source gate ends the
                // trip.
                if ((point - trip.Gate.Source).sqrMagnitude > 64f) Cancel(peer.m_uid);
                return;
            }
            if (!allowNew) return;
            bool search = _lastSearch.TryGetValue(peer.m_uid, out var previous) && ReferenceEquals(previous.Peer, peer) && previous.Character == peer.m_characterID;
            // Throttled. A peer that was waiting on loading keeps its slot with a fresh 2 s
            // deadline, taken against the current revision.
            if (search && now < previous.Until) { if (wasLoading) _loading[peer] = (player, player.DataRevision, now + 2f); return; }
            // The throttle table is capped by clearing it whenever a 129th peer would be added.
            if (_lastSearch.Count >= 128 && !_lastSearch.ContainsKey(peer.m_uid)) _lastSearch.Clear();
            // The earlier sample is the start of the movement only when
            // TameTravelTraversalRules.SourceRejection accepts its elapsed time and squared
            // distance; otherwise both ends are the current point.
            Vector3 previousPoint = search && TameTravelTraversalRules.SourceRejection(0f, now - previous.Time, (point - previous.Point).sqrMagnitude) == null ? previous.Point : point;
            _lastSearch[peer.m_uid] = (peer, peer.m_characterID, point, now, now + 0.2f);
            // A player without a profile id can own no skeletons, so no search is made.
            if (player.GetLong(ZDOVars.s_playerID) is var profile && profile == 0L) return;
            var nearby = TameTravelRules.Nearby(point, SourceRecord);
            // Without candidates nearby, the next search for this peer is pushed back to 1.2 s
            // instead of 0.2 s.
            if (nearby == null || !Candidates(nearby, peer, profile, point)) { _lastSearch[peer.m_uid] = (peer, peer.m_characterID, point, now, now + 1.2f); return; }
            Search(peer, player, point, previousPoint, profile, nearby, now, now + 2f);
        }
        private void Search(ZNetPeer peer, ZDO player, Vector3 point, Vector3 previous, long profile, CandidateView nearby, float now, float until)
        {
            // Find either returns a gate or sets wait when surrounding data is still loading. A
            // wait is queued only before the deadline, with at most 64 peers.
            var gate = TameTravelSummonGate.Find(nearby, player, point, previous, _context, now, out var wait);
            if (gate != null) Start(peer, profile, gate, now);
            else if (wait && now < until) { if (_loading.Count < 64) _loading[peer] = (player, player.DataRevision, until); }
        }
        /// <summary>
        /// Each queued peer is taken out before being checked, so it runs again only if Search
        /// queues it anew. A changed revision or record is left to Observe.
        /// </summary>
        private void RetryLoading(float now, bool allowNew)
        {
            if (!allowNew) { _loading.Clear(); return; }
            _loadingPeers.Clear(); _loadingPeers.AddRange(_loading.Keys);
            foreach (var peer in _loadingPeers) {
                var waiting = _loading[peer]; _loading.Remove(peer);
                if (now >= waiting.Until || _trips.ContainsKey(peer.m_uid) || _rules.ActorRejection(peer, out var record, true) != null
                    || !ReferenceEquals(waiting.Record, record) || record.DataRevision != waiting.Revision) continue;
                Vector3 point = record.GetPosition();
                var nearby = TameTravelRules.Nearby(point, SourceRecord);
                long profile = record.GetLong(ZDOVars.s_playerID);
                // No movement sample is kept here, so the current point serves as both ends of the
                // movement.
                if (nearby != null && Candidates(nearby, peer, profile, point)) Search(peer, record, point, point, profile, nearby, now, waiting.Until);
            }
        }
        /// <summary>
        /// True once the player is within 10 m of the exit, at least 0.6 m away horizontally, and
        /// has moved 0.6 m horizontally since first reaching it. Example: first and exit at origin,
        /// current (0.5, 0, 0.5): both horizontal squares are 0.5 ≥ 0.36, so true.
        /// </summary>
        internal static bool WalkedFromExit(Vector3 first, Vector3 current, Vector3 exit)
        {
            Vector3 travelled = current - first;
            Vector3 position = current - exit;
            return position.sqrMagnitude <= 100f && new Vector2(position.x, position.z).sqrMagnitude >= 0.36f && new Vector2(travelled.x, travelled.z).sqrMagnitude >= 0.36f;
        }
        /// <summary>
        /// Starts a trip for the local host. Any earlier trip is cancelled first, and only records
        /// owned by another peer are reserved, through remoteOwnersOnly.
        /// </summary>
        internal void LocalAccepted(TameTravelActor host, TameTravelSummonGate gate)
        {
            Cancel(host.Owner);
            long profile = host.Local.GetPlayerID();
            var nearby = TameTravelRules.Nearby(host.Local.transform.position, SourceRecord);
            if (nearby != null && Candidates(nearby, host, profile, host.Local.transform.position, true)) Start(host, profile, gate, Time.unscaledTime);
        }
        internal void LocalFinished(TameTravelActor host, Vector3 point)
        {
            if (!_trips.TryGetValue(host.Owner, out var trip)) return;
            // Arrival is confirmed only when the same character stands within 1 m of the exit and
            // the scene there is ready.
            if (trip.Character != host.Character || (point - trip.Gate.Exit).sqrMagnitude > 1f || !ZNetScene.instance.IsAreaReady(trip.Gate.Exit)) { Cancel(host.Owner); return; }
            trip.SawExit = trip.Ready = true;
            trip.ConfirmedAt = Time.unscaledTime;
        }
        /// <summary>
        /// Filter for the nearby query: skeletons, command-bound records, portals within 4 m of the
        /// point, and records with a nonzero location id.
        /// </summary>
        private bool SourceRecord(ZDO record, Vector3 point)
        {
            int prefab = record.GetPrefab();
            if (prefab == TameTravelSummons.Skeleton || _commands.Bindings.ContainsKey(record.m_uid)) return true;
            if (prefab == WoodPortal || prefab == StonePortal) return (record.GetPosition() - point).sqrMagnitude <= 4f * 4f;
            return record.GetInt(ZDOVars.s_location) != 0;
        }
        private bool Candidates(CandidateView nearby, TameTravelActor actor, long profile, Vector3 point, bool remoteOwnersOnly = false)
        {
            _candidates.Clear();
            foreach (ZDO record in nearby) {
                if (!NearSource(record, point) || _removing.ContainsKey(record.m_uid)) continue;
                // Bound tames qualify whatever the settings say. Skeletons need SummonTravel, must
                // match Eligible and must not already be held by the authority.
                if (BoundTame(record, actor) || (_settings.SummonTravel.Value && Eligible(record, profile, actor.Name) && (!remoteOwnersOnly || (record.HasOwner() && !record.IsOwner())) && !_authority.Contains(record.m_uid))) _candidates.Add(record);
            }
            return _candidates.Count > 0;
        }
        private bool BoundTame(ZDO record, TameTravelActor actor)
        {
            // A tame counts as bound when the command system authorizes following for this actor
            // and character, the rules don't reject it, and its follow string is the actor's name.
            return _commands.FollowingAuthorized(record.m_uid, actor, actor.Character, actor.Name)
                && _rules.AnimalRejection(record, true) == null
                && record.GetString(ZDOVars.s_follow) == actor.Name;
        }
        private static bool Eligible(ZDO z, long profile, string name)
        {
            // A profile of 0 never matches. The skeleton must be persistent, alive, summoned by
            // this profile and following this name.
            return profile != 0L && z.IsValid() && z.Persistent && z.GetPrefab() == TameTravelSummons.Skeleton
                && NativeCharacterHealth.IsAlive(z)
                && z.GetLong(TameTravelSummons.Summoner) == profile && z.GetString(ZDOVars.s_follow) == name;
        }
        private bool NearSource(ZDO z, Vector3 point) { return (z.GetPosition() - point).sqrMagnitude <= _settings.FollowerRangeMeters.Value * _settings.FollowerRangeMeters.Value; }
        /// <summary>
        /// The trip is registered before reserving so that its key exists, and it is removed again
        /// if no animal could be reserved.
        /// </summary>
        private void Start(TameTravelActor actor, long profile, TameTravelSummonGate gate, float now)
        {
            if (_trips.Count >= 64 || !gate.Valid()) return;
            var trip = new Trip { Traveller = actor, Character = actor.Character, Name = actor.Name, Profile = profile, Gate = gate, Started = now };
            _trips.Add(actor.Owner, trip);
            foreach (ZDO z in _candidates) {
                if (!NearSource(z, gate.Source)) continue;
                // Tames other than skeletons go only through a dungeon doorway gate whose location
                // allows the prefab, and only while bound and not changing owners.
                if (z.GetPrefab() != TameTravelSummons.Skeleton && !(gate.Doorway != null
                    && TameTravelTraversalRules.DungeonAllows(z.GetPrefab(), gate.LocationHash, !Character.InInterior(gate.Source))
                    && BoundTame(z, actor) && !_following.ChangingOwners(z.m_uid))) continue;
                // A reserved tame's normal following is stopped so it doesn't fight the transfer's
                // control.
                if (z.GetPrefab() != TameTravelSummons.Skeleton) _following.Stop(z.m_uid, "portal_reserved", false);
                var transfer = new AnimalTransfer { Id = z.m_uid, Record = z, PreemptOnInteraction = Preempt, Started = now,
                    Journey = new PortalJourney { Traveller = actor, Character = actor.Character, Name = actor.Name } };
                // Each animal must fit in the source terrain context and win a lease. A failure
                // skips it, and the trip keeps going with the rest.
                if (!_context.Include(z, now)) { LogRelease(trip, transfer, "source_context_capacity"); continue; }
                if (!_authority.Acquire(transfer, now, out var reason, false)) { LogRelease(trip, transfer, reason); continue; }
                trip.Animals.Add(transfer);
                if (trip.Animals.Count >= _settings.MaxFollowersPerTraversal.Value) break;
            }
            if (trip.Animals.Count == 0) { _trips.Remove(actor.Owner); return; }
            if (_settings.DebugLogging.Enabled) DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Travel, "Reserved " + trip.Animals.Count + " follower(s) for " + trip.Name + " at " + gate.Source + " with expected exit " + gate.Exit + ".");
        }
        /// <summary>
        /// Advances every trip once per call: retry queued searches, prune finished removals, then
        /// check each trip and each of its transfers in reverse order so Release can remove by
        /// index.
        /// </summary>
        internal void Tick(float now, bool allowNew)
        {
            RetryLoading(now, allowNew);
            if (_removing.Count > 0) {
                _removed.Clear();
                foreach (var pair in _removing) if (!ReferenceEquals(_world.GetZDO(pair.Key), pair.Value)) _removed.Add(pair.Key);
                foreach (var id in _removed) _removing.Remove(id);
            }
            _snapshot.Clear(); _snapshot.AddRange(_trips.Values);
            foreach (var trip in _snapshot) {
                if (trip.Animals.Count == 0) continue;
                // Every tick the trip is checked again. Cancel comes if the actor is rejected, its
                // character or profile changed, or the gate is no longer valid.
                if (_rules.ActorRejection(trip.Traveller, out var expected, true) != null || expected.m_uid != trip.Character
                    || expected.GetLong(ZDOVars.s_playerID) != trip.Profile || !trip.Gate.Valid()) { Cancel(trip.Traveller.Owner); continue; }
                Vector3 position = trip.Traveller.Position(expected);
                // Before confirmation the limit is TravelWindowSeconds from Start. After it, 30 s
                // from confirmation.
                if (trip.Ready ? now - trip.ConfirmedAt > 30f : now - trip.Started > _settings.TravelWindowSeconds.Value) { Cancel(trip.Traveller.Owner, trip.Ready ? "placement_timeout" : "arrival_timeout"); continue; }
                // Arrival needs the player on the exit's interior or exterior side within 48 m.
                // For a remote player, the peer's reference position must also be within 6 m of
                // the record position.
                bool arrived = trip.Ready && Character.InInterior(position) == Character.InInterior(trip.Gate.Exit)
                    && (position - trip.Gate.Exit).sqrMagnitude <= 48f * 48f
                    && (trip.Traveller.IsLocal || (trip.Traveller.Remote.m_refPos - position).sqrMagnitude <= 6f * 6f);
                string floorWait = trip.SawExit ? FloorWait(trip, trip.Ready ? position : trip.Gate.Exit, now) : null;
                // Round-robin probe: only the transfer at this index may try to land this tick.
                // Example: 3 animals and NextProbe 4 gives probe 1.
                int probe = trip.NextProbe % trip.Animals.Count; trip.NextProbe = probe + 1;
                // Before the exit is seen, the source floor is checked at most once per second.
                // floor caches that result for the rest of the trip's loop.
                bool scan = !trip.SawExit && now >= trip.NextSourceCheck; if (scan) trip.NextSourceCheck = now + 1f;
                bool? floor = null;
                for (int i = trip.Animals.Count - 1; i >= 0; i--) {
                    var transfer = trip.Animals[i];
                    // The first failing check gives the release reason. The record must be the
                    // same live object, the lease must still be held, eligibility must hold, and
                    // unmoved animals must stay near the source.
                    string reason = _removing.ContainsKey(transfer.Id) ? "native_removal" : !ReferenceEquals(_world.GetZDO(transfer.Id), transfer.Record) ? "original_record_missing"
                        : !_authority.Holds(transfer) ? "ownership_lease_lost"
                        : (transfer.Record.GetPrefab() == TameTravelSummons.Skeleton ? !Eligible(transfer.Record, trip.Profile, trip.Name) : !BoundTame(transfer.Record, trip.Traveller))
                            ? "follow_eligibility_changed" : !transfer.Moved && !NearSource(transfer.Record, trip.Gate.Source) ? "left_source_range" : null;
                    if (reason != null) { Release(trip, i, reason); continue; }
                    // Refreshes the unmoved animal in the terrain context each tick.
                    if (!transfer.Moved) _context.Include(transfer.Record, now);
                    if (transfer.Phase == OwnershipLease.Draining) {
                        // Draining gets 6 s from the transfer's start, and the previous peer must
                        // stay ready. Once the barrier echoes, source state is awaited for 2 s
                        // before being requested.
                        if (transfer.PreviousPeer == null || !transfer.PreviousPeer.IsReady() || now - transfer.Started > 6f) { Release(trip, i, "source_drain_incomplete"); continue; }
                        if (!_authority.Echoed(transfer.Barrier)) continue;
                        if (!transfer.SourceStateObserved) {
                            if (transfer.SourceEchoTime == 0f) transfer.SourceEchoTime = now;
                            if (now - transfer.SourceEchoTime < 2f) continue;
                            _authority.ForgetBarrier(transfer.Barrier);
                            _authority.RequestSourceState(transfer, now);
                            continue;
                        }
                        // Source state seen: the barrier is cleared and the animal moves to phase
                        // 1.
                        _authority.ForgetBarrier(transfer.Barrier);
                        transfer.Barrier = 0f;
                        transfer.Phase = 1;
                    }
                    // During a source scan, a following animal is released if the floor at the
                    // player isn't ready, and skipped if it is.
                    if (transfer.Phase == OwnershipLease.FollowRunning && scan && ((floor ?? (floor = FloorWait(trip, position, now) == null)).Value ? false : true))
                        Release(trip, i, "source_context_unavailable");
                    else if (transfer.Phase == OwnershipLease.FollowRunning && scan) continue;
                    else if (transfer.Phase == 1 && !trip.SawExit && !trip.Traveller.IsLocal)
                    {
                        bool ready = (floor ?? (floor = FloorWait(trip, position, now) == null)).Value;
                        var instance = ZNetScene.instance.FindInstance(transfer.Record);
                        var character = ZNetScene.instance.FindInstance(trip.Character);
                        var ai = instance == null ? null : instance.GetComponent<MonsterAI>();
                        if (ready && character != null && ai != null && (ai.GetFollowTarget() == null || ai.GetFollowTarget() == character)) {
                            ai.SetFollowTarget(character);
                            transfer.FollowControl = true;
                            _authority.RunFollow(transfer);
                            continue;
                        }
                        if (now - trip.Started > 5f) Release(trip, i, "source_follow_unavailable");
                        continue;
                    }
                    else if (transfer.Phase == 1) {
                        // SummonWait names the first unmet condition for placement and ends up in
                        // the release log.
                        transfer.SummonWait = !trip.Ready ? "arrival_confirmation" : !arrived ? "destination_position" : !transfer.Record.IsOwner() ? "server_ownership" : "destination_context";
                        if (!arrived || !transfer.Record.IsOwner()) continue;
                        if (floorWait != null) { transfer.SummonWait = floorWait; continue; }
                        if (i != probe) continue;
                        transfer.SummonWait = "safe_landing";
                        Vector3 granted;
                        Bounds occupied;
                        // Skeleton landings must avoid earlier landing points and any bounds
                        // already occupied on this trip.
                        if (transfer.Record.GetPrefab() == TameTravelSummons.Skeleton) {
                            if (!TameTravelSummons.Landing(transfer.Record, position, trip.Gate.Rotation, trip.Landings, out granted)) continue;
                            occupied = TameTravelDungeonFit.SkeletonBounds(transfer.Record, granted);
                            if (trip.Occupied.Exists(occupied.Intersects)) continue;
                        }
                        else {
                            var doorway = trip.Gate.Doorway;
                            transfer.SummonWait = "dungeon_door_clearance";
                            // Dungeon tames need both the source and exit floors ready and a
                            // fitting spot at the doorway.
                            if (doorway == null || FloorWait(trip, trip.Gate.Source, now) != null || FloorWait(trip, trip.Gate.Exit, now) != null
                                || !_fit.Landing(transfer.Record, doorway, trip.Occupied, out granted, out occupied)) continue;
                        }
                        trip.Occupied.Add(occupied);
                        // After the move the record is sent at once. A local host's animal is done
                        // there. A remote one gets a barrier and enters phase 2 until the peer
                        // echoes it.
                        TameTravelPlacement.Move(transfer.Record, granted, transfer.Record.GetPrefab() == TameTravelSummons.Skeleton ? trip.Gate.Rotation : TameTravelDungeonFit.Facing(trip.Gate.Rotation), trip.Character, false);
                        transfer.Placement = granted; transfer.Moved = true; trip.Landings.Add(granted);
                        if (transfer.Record.GetPrefab() == TameTravelSummons.Skeleton) TameTravelDiagnostics.SummonMove(_settings, _log, trip.Character, transfer.Id, granted);
                        else if (_settings.DebugLogging.Enabled) DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Travel, "Dungeon tame relocated character=" + trip.Character + " animal=" + transfer.Id + " position=" + granted);
                        _world.ForceSendZDO(transfer.Id);
                        if (trip.Traveller.IsLocal) { Release(trip, i, "local_arrival"); continue; }
                        transfer.Barrier = _authority.SendBarrier(trip.Traveller.Remote, transfer.Record, now);
                        transfer.Phase = 2;
                        transfer.PhaseTime = now;
                    }
                    // Ownership is handed off only after the barrier echoes and at least 0.5 s has
                    // passed since placement.
                    if (transfer.Phase == 2 && _authority.Echoed(transfer.Barrier) && now - transfer.PhaseTime >= 0.5f) _authority.Handoff(transfer);
                    if (transfer.Phase == OwnershipLease.Destination) {
                        if (transfer.OwnerObserved) Release(trip, i, "handoff_complete");
                        else _authority.RefreshDestination(transfer, now);
                    }
                }
                // A trip whose animals have all been released is ended.
                if (trip.Animals.Count == 0) Cancel(trip.Traveller.Owner);
            }
        }
        /// <summary>
        /// Filter for landing context. Records within 12 m always count. Out to 96 m, dungeon
        /// generators count, and so does any record with an unknown prefab. Terrain prefabs count
        /// inside the terrain area, even beyond 96 m.
        /// </summary>
        private static bool LandingRecord(ZDO record, Vector3 point)
        {
            Vector3 difference = record.GetPosition() - point;
            float distance = difference.sqrMagnitude;
            if (distance <= 12f * 12f) return true;
            bool terrain = TerrainContext.WithinTerrainArea(difference, TerrainRadius);
            if (!terrain && distance > 96f * 96f) return false;
            var prefab = PrefabRegistry.Current.Prefab(record.GetPrefab());
            return prefab == null ? distance <= 96f * 96f : distance <= 96f * 96f && PrefabRegistry.Component<DungeonGenerator>(prefab) != null || terrain && TerrainContext.IsTerrainPrefab(prefab);
        }
        /// <summary>
        /// Returns null when the area at point is ready for placement, or else the reason to keep
        /// waiting. A local host only needs the scene area loaded.
        /// </summary>
        private string FloorWait(Trip trip, Vector3 point, float now)
        {
            if (trip.Traveller.IsLocal) return ZNetScene.instance.IsAreaReady(point) ? null : "local_scene_loading";
            var nearby = TameTravelRules.Nearby(point, LandingRecord);
            if (nearby == null) return "landing_context_over_capacity";
            // An interior point is tested against terrain at the source height, and against water
            // level if that is still interior.
            Vector3 terrainPoint = Character.InInterior(point) ? new Vector3(point.x, trip.Gate.Source.y, point.z) : point;
            if (Character.InInterior(terrainPoint)) terrainPoint.y = ZoneSystem.instance.m_waterLevel;
            if (!_context.Prepare(terrainPoint, nearby, now, TerrainRadius)) return _context.WaitReason ?? "terrain_loading";
            string wait = null;
            foreach (ZDO record in nearby) {
                Vector3 difference = record.GetPosition() - point;
                if (difference.sqrMagnitude > 96f * 96f) continue;
                GameObject prefab = PrefabRegistry.Current.Prefab(record.GetPrefab());
                if (prefab == null) return "prefab_unavailable";
                // Beyond 12 m only dungeon generators count. Of the rest, only characters, dungeon
                // generators and solid prefabs need a loaded instance.
                if (difference.sqrMagnitude > 12f * 12f && PrefabRegistry.Component<DungeonGenerator>(prefab) == null) continue;
                if (PrefabRegistry.Component<Character>(prefab) == null && PrefabRegistry.Component<DungeonGenerator>(prefab) == null && !PrefabRegistry.Current.Solid(record.GetPrefab())) continue;
                if (!_context.Include(record, now)) return "scene_capacity";
                if (ZNetScene.instance.FindInstance(record) == null) wait = "collision_instance_loading";
            }
            // Once every collider is loaded, transforms are synced so physics checks made during
            // landing see current positions.
            if (wait == null) Physics.SyncTransforms();
            return wait;
        }
        private void LogRelease(Trip trip, AnimalTransfer t, string reason)
        {
            // Only unmoved transfers are logged, so relocated animals produce no "ended" line.
            if (_settings.DebugLogging.Enabled && !t.Moved) DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Travel, "Follower transfer for " + trip.Name + " ended. character=" + trip.Character + " animal=" + t.Id + " phase=" + t.Phase + " reason=" + reason + " waiting_for=" + t.SummonWait + " source_state=" + t.SourceStateObserved + ".");
        }
        private void Release(Trip trip, int index, string reason)
        {
            var transfer = trip.Animals[index]; LogRelease(trip, transfer, reason);
            _authority.ForgetBarrier(transfer.Barrier);
            // The lease is released only if still held. The second argument is true only for a
            // local trip whose animal was moved.
            if (_authority.Holds(transfer)) _authority.Release(transfer.Id, trip.Traveller.IsLocal && transfer.Moved, false, true);
            trip.Animals.RemoveAt(index);
            // After a successful arrival outside an interior, a moved bound tame is ordered to
            // follow the traveller again.
            if (transfer.Moved && !Character.InInterior(transfer.Record.GetPosition()) && BoundTame(transfer.Record, trip.Traveller) && (reason == "handoff_complete" || reason == "local_arrival"))
                _following.Command(trip.Traveller, transfer.Record, TameOrder.Follow);
        }
        internal void Cancel(long owner, string reason = "trip_cancelled")
        {
            // The trip is removed before its animals are released, then a summary is logged.
            // Relocations are logged at Info, unrelocated trips only when debug logging is on.
            if (!_trips.TryGetValue(owner, out var trip)) return;
            _trips.Remove(owner);
            for (int i = trip.Animals.Count - 1; i >= 0; i--) Release(trip, i, reason);
            if (trip.Landings.Count == 0 && _settings.DebugLogging.Enabled) DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Travel, "Follower trip for " + trip.Name + " ended at " + trip.Gate.Source + " without relocation. Exit observed=" + trip.SawExit + ", arrival confirmed=" + trip.Ready + ".");
            if (trip.Landings.Count > 0) DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Travel, "Relocated " + trip.Landings.Count + " follower(s) for " + trip.Name + ".", level: LogLevel.Info);
        }
        internal void CancelCharacter(ZDOID character)
        {
            // Breaks after the first match because Cancel changes _trips, which would make the
            // running enumeration throw.
            foreach (var trip in _trips.Values) if (trip.Character == character) { Cancel(trip.Traveller.Owner); break; }
        }
        internal void CancelAll()
        {
            // Keys are copied first because Cancel removes entries from _trips.
            var owners = new List<long>(_trips.Keys);
            foreach (long owner in owners) Cancel(owner);
        }
        public void Dispose()
        {
            // The finally block unpatches and disposes the context even if cancelling throws.
            if (ReferenceEquals(_current, this)) _current = null;
            try { CancelAll(); }
            finally { _hooks.UnpatchSelf(); _context.Dispose(); }
        }
        /// <summary>
        /// Per-traveller state. SawExit marks that the player reached the exit and Ready that
        /// arrival was confirmed. FirstExit is where the exit was first seen, and Landings and
        /// Occupied keep later animals off earlier placements.
        /// </summary>
        private sealed class Trip
        {
            internal TameTravelActor Traveller;
            internal ZDOID Character;
            internal string Name = "";
            internal long Profile;
            internal TameTravelSummonGate Gate;
            internal float Started;
            internal float NextSourceCheck;
            internal float ConfirmedAt;
            internal bool SawExit;
            internal bool Ready;
            internal int NextProbe;
            internal Vector3 FirstExit;
            internal readonly List<AnimalTransfer> Animals = new List<AnimalTransfer>();
            internal readonly List<Vector3> Landings = new List<Vector3>();
            internal readonly List<Bounds> Occupied = new List<Bounds>();
        }
    }
}
