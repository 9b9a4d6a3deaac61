/*
 * Finds damaged pieces near living players and asks each piece's owner, through a routed RPC, to
 * repair it, either on a timed automatic cycle or on an administrative request, which can arrive
 * as a chat command. Tick is the only driver. On a periodic scheduler slot it does housekeeping,
 * then advances one stage per call: candidate scan, damage observation, randomised selection, or
 * issuing queued repairs. Each stage is an enumerator stepped under its own adaptive work budget.
 * Observations, tracked hostiles, the repair queue and pending requests live in fields shared by
 * every stage and persist across ticks. While _kind is set, new scans and requests wait until
 * Finish sees an empty queue and no pending requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.HeimMender.Models;
using UnityEngine;

namespace HeimKit.Features.HeimMender
{
    /// <summary>
    /// Holds an index scope, rolling per-piece damage state and the batch state machine; Dispose
    /// releases the scope and the chat subscription.
    /// </summary>
    internal sealed class HeimMenderController : IDisposable
    {
        /// <summary>
        /// Stable hashes of the two routed chat methods that ObserveCommand accepts; all other
        /// routed traffic is ignored.
        /// </summary>
        private static readonly int SayMethod = "Say".GetStableHashCode();
        private static readonly int ChatMethod = "ChatMessage".GetStableHashCode();
        private readonly HeimMenderSettings _settings;
        private readonly ManualLogSource _log;
        private readonly PlayerServices _players;
        private PlayerWorldScope _scope;
        /// <summary>
        /// _now is the latest Tick time, so long-running enumerators can read a fresh clock after
        /// each yield.
        /// </summary>
        private float _healthScale, _now;
        /// <summary>
        /// One adaptive budget per incremental stage, so each stage is throttled on its own.
        /// </summary>
        private readonly AdaptiveOperation _cells, _observeWork, _selectionWork, _adminWork, _issueWork;
        /// <summary>
        /// Enumerators for the in-flight stages; null means that stage is idle. _scan and _observe
        /// run in sequence, then _selection; _admin runs alone during an administrative batch.
        /// </summary>
        private IEnumerator<bool> _scan, _observe, _selection, _admin;
        /// <summary>
        /// Centre, radius and target player of the current administrative batch; Issue re-checks
        /// both against each queued piece.
        /// </summary>
        private Vector3 _adminCenter;
        private float _adminRange;
        private WorldActor _adminTarget;
        private readonly HeimMenderDiagnostics _diagnostics;
        private readonly IDisposable _messages;
        /// <summary>
        /// _ids receives scan results, _adminIds the administrative collection, and _prune is a key
        /// snapshot so _observations can be edited while the prune pass walks it.
        /// </summary>
        private readonly List<ZDOID> _ids = new List<ZDOID>(), _adminIds = new List<ZDOID>(), _prune = new List<ZDOID>();
        private readonly List<ZDO> _liveThreats = new List<ZDO>();
        /// <summary>
        /// Guards against a piece ID appearing twice in the administrative collection.
        /// </summary>
        private readonly HashSet<ZDOID> _adminSeen = new HashSet<ZDOID>();
        private readonly HeimMenderRules _rules = new HeimMenderRules();
        /// <summary>
        /// Damaged pieces seen within scan range, keyed by ID, holding the record instance, last
        /// health, last damage time and a random spread share.
        /// </summary>
        private readonly Dictionary<ZDOID, RepairObservation> _observations = new Dictionary<ZDOID, RepairObservation>();
        /// <summary>
        /// Hostiles seen by the scan, with the time each was last seen; entries older than 180
        /// seconds are dropped during housekeeping.
        /// </summary>
        private readonly Dictionary<ZDOID, (ZDO, float)> _threats = new Dictionary<ZDOID, (ZDO, float)>();
        /// <summary>
        /// IDs waiting to be issued, filled by selection or by administrative collection.
        /// </summary>
        private readonly Queue<ZDOID> _queue = new Queue<ZDOID>();
        /// <summary>
        /// Repairs already sent and waiting for health to reach the recorded maximum.
        /// </summary>
        private readonly Dictionary<ZDOID, RepairRequest> _pending = new Dictionary<ZDOID, RepairRequest>();
        /// <summary>
        /// Last accepted command time per peer, used for the 5 second rate limit.
        /// </summary>
        private readonly Dictionary<long, float> _adminRate = new Dictionary<long, float>();
        private readonly System.Random _random = new System.Random();
        private readonly List<long> _expiredAdmins = new List<long>();
        private readonly List<ZDOID> _expiredRecords = new List<ZDOID>();
        private readonly List<Vector3> _playerPositions = new List<Vector3>(), _threatPositions = new List<Vector3>();
        private readonly List<WorldActor> _worldActors = new List<WorldActor>();
        private readonly List<RepairObservation> _candidates = new List<RepairObservation>();
        private readonly ScheduleToken _cycle = new ScheduleToken();
        private float _interval;
        /// <summary>
        /// Set when the threat table overflows; until this time every point counts as threatened.
        /// </summary>
        private float _threatUnknownUntil;
        /// <summary>
        /// Last reported capacity state, so the capacity message is logged only when the state
        /// changes.
        /// </summary>
        private bool _observationCapacity;
        /// <summary>
        /// Batch kind: empty, "automatic" or "administrative".
        /// </summary>
        private string _kind = "";
        /// <summary>
        /// Counters for the current batch, reported and reset by Finish.
        /// </summary>
        private int _sent, _confirmed, _unconfirmed;

        public HeimMenderController(HeimMenderSettings settings, ManualLogSource log, PlayerServices players,
                                    Action<Exception> fail)
        {
            _settings = settings;
            _log = log;
            _players = players;
            // Opens a named scope and indexes it through Tracked, so later scans return only
            // monsters and damaged records.
            _scope = WorldObjectProvider.Current.CreateScope("HeimMender");
            _diagnostics = new HeimMenderDiagnostics(log, settings.DebugLogging);
            _interval = settings.IntervalSeconds.Value;
            // The first automatic selection cannot start until one full interval after
            // construction.
            _cycle.Postpone(Time.unscaledTime, _interval);
            _cells = new AdaptiveOperation(log, settings.DebugLogging, "HeimMender", "discovery_cells", 32, 2.0);
            _observeWork = new AdaptiveOperation(log, settings.DebugLogging, "HeimMender", "damage_observation", 128, 2.0);
            _selectionWork = new AdaptiveOperation(log, settings.DebugLogging, "HeimMender", "repair_selection", 128, 2.0);
            _adminWork = new AdaptiveOperation(log, settings.DebugLogging, "HeimMender", "admin_candidates", 64, 2.0);
            _issueWork = new AdaptiveOperation(log, settings.DebugLogging, "HeimMender", "repair_issue", 4, 2.0);
            // The subscription is made before indexing, so a failing Index must dispose it before
            // the exception is rethrown.
            _messages = players.RoutedMessages.Subscribe(Observe, fail);
            _healthScale = _rules.HealthScale();
            try
            {
                _scope.Index(Tracked);
            }
            catch
            {
                _messages.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Index filter: hostile candidates feed threat tracking, and damaged records feed repair
        /// observation.
        /// </summary>
        private bool Tracked(ZDO record)
        {
            return _rules.Monster(record.GetPrefab()) || _rules.Damaged(record);
        }

        /// <summary>
        /// Builds and indexes the new scope before dropping the old one. The old scope is disposed
        /// even when indexing throws, so a scope is always left in _scope.
        /// </summary>
        private void Reindex()
        {
            var old = _scope;
            _scope = WorldObjectProvider.Current.CreateScope("HeimMender");
            try
            {
                _scope.Index(Tracked);
            }
            finally
            {
                old.Dispose();
            }
        }

        /// <summary>
        /// An observation is settled when its ID now resolves to a different record instance, or
        /// when the record is no longer damaged; either way the prune pass drops it.
        /// </summary>
        private bool Settled(RepairObservation observation)
        {
            return ZDOMan.instance.GetZDO(observation.Identity) != observation.Record ||
                   !_rules.Damaged(observation.Record);
        }

        public void Tick(float now)
        {
            _now = now;
            // Housekeeping runs only on the periodic "processing" slot, not on every tick.
            bool background = ModuleScheduler.Current.Due(this, "processing", now, 2);
            if (background)
            {
                // A changed interval setting restarts the cycle countdown from now.
                if (_interval != _settings.IntervalSeconds.Value)
                {
                    _interval = _settings.IntervalSeconds.Value;
                    _cycle.Postpone(now, _interval);
                }

                // A change in the rules' health scale cancels any automatic pass and rebuilds the
                // index from scratch.
                float scale = _rules.HealthScale();
                if (scale != _healthScale)
                {
                    _healthScale = scale;
                    CancelAutomaticScan();
                    Reindex();
                }

                // Drops rate-limit entries for peers that are absent or not ready, freeing room in
                // the 64-entry cap.
                _expiredAdmins.Clear();
                foreach (var candidate in _adminRate.Keys)
                {
                    var found = false;
                    for (var i = 0; i < _players.Presence.Peers.Count; i++)
                    {
                        var peer = _players.Presence.Peers[i];
                        if (peer.m_uid != candidate || !peer.IsReady()) continue;
                        found = true;
                        break;
                    }

                    if (!found) _expiredAdmins.Add(candidate);
                }

                foreach (var expired in _expiredAdmins) _adminRate.Remove(expired);
                // Reconciliation runs before Finish is reached below, so settled requests are
                // cleared before the batch can close.
                Reconcile(now);
                _expiredRecords.Clear();
                foreach (var entry in _threats)
                    if (now - entry.Value.Item2 > 180f)
                        _expiredRecords.Add(entry.Key);
                foreach (var expired in _expiredRecords) _threats.Remove(expired);
            }

            // With the world unavailable, every in-flight stage is abandoned and the queue
            // emptied. Pending requests stay until reconciliation resolves them, after which
            // Finish can close the batch.
            if (!WorldObjectProvider.Current.Ready)
            {
                CancelAutomaticScan();
                if (_admin != null)
                {
                    _admin.Dispose();
                    _admin = null;
                    _queue.Clear();
                }

                Finish(now);
                return;
            }

            if (_kind == "administrative")
            {
                // Collection is complete, so the administrative queue drains at most four pieces
                // per housekeeping slot, with no work budget.
                if (_admin == null)
                {
                    if (background)
                    {
                        Issue(now);
                        Finish(now);
                    }

                    return;
                }

                if (!_adminWork.RequestedDue(this, now)) return;
                using (var batch = _adminWork.Begin(now))
                {
                    // Advance returns false while the enumerator has more work; the batch stays
                    // open for the next tick.
                    if (!WorkSlice.Advance(_admin, 2.0, 64, null, batch)) return;
                }

                // Collection finished. If it queued nothing or was rejected, Finish closes the
                // batch at once; otherwise the branch above drains the queue.
                _admin.Dispose();
                _admin = null;
                Finish(now);
                return;
            }

            // Turning automatic repair off mid-batch discards the unsent queue, so the batch ends
            // once pending requests resolve.
            if (_kind == "automatic" && !_settings.AutomaticEnabled.Value)
                _queue.Clear();
            if (_kind == "automatic")
            {
                if (_queue.Count > 0 && _issueWork.Due(this, now, 2f))
                    using (var batch = _issueWork.Begin(now))
                    {
                        Issue(now, batch);
                    }

                Finish(now);
                return;
            }

            // Selection runs to completion before any new scan begins; when it ends, _kind is set
            // only if it queued something.
            if (_selection != null)
            {
                if (!_selectionWork.Due(this, now)) return;
                using (var batch = _selectionWork.Begin(now))
                {
                    if (!WorkSlice.Advance(_selection, 2.0, 64, null, batch)) return;
                }

                _selection.Dispose();
                _selection = null;
                return;
            }

            if (_observe == null && _scan == null)
            {
                // A new scan starts on the "background" scheduler slot and fills _ids;
                // BeginCandidateScan can decline, and the scan is then retried on a later slot.
                if (!ModuleScheduler.Current.Due(this, "background", now, 2, true)) return;
                _ids.Clear();
                if (!_scope.BeginCandidateScan(_settings.ScanRangeMeters.Value, _ids, out _scan, false, true)) return;
            }

            if (_scan != null)
            {
                if (!_cells.Due(this, now)) return;
                using (var batch = _cells.Begin(now))
                {
                    var ready = WorkSlice.Advance(_scan, 2.0, 64, null, batch);
                    // A scan that passes 8192 IDs is abandoned whole rather than observed in part;
                    // the next background slot starts over.
                    if (_ids.Count > 8192)
                    {
                        CancelAutomaticScan();
                        return;
                    }

                    if (!ready) return;
                    _scan.Dispose();
                    _scan = null;
                    // Observation reads the finished _ids list, so the scan must be complete
                    // before it starts.
                    _observe = ObserveDamage().GetEnumerator();
                }

                return;
            }

            if (!_observeWork.Due(this, now)) return;
            // Timing wraps only the observation stage and only when optional diagnostics are on;
            // null is a valid using resource.
            using (var timing = _diagnostics.OptionalEnabled ? _diagnostics.Measure(now, () => _observations.Count) : null)
            using (var batch = _observeWork.Begin(now))
            {
                if (!WorkSlice.Advance(_observe, 2.0, 64, null, batch)) return;
            }

            _observe.Dispose();
            _observe = null;
            // Pushes the next background scan back after a completed observation pass.
            ModuleScheduler.Current.Postpone(this, "background", now, 2);
            // With automatic repair off, observation still runs so damage times stay current, but
            // the cycle keeps being deferred and no selection starts.
            if (!_settings.AutomaticEnabled.Value)
            {
                _cycle.Postpone(now, _settings.IntervalSeconds.Value);
                return;
            }

            // Selection starts only when the cycle is due; observation passes in between still
            // refresh the damage data.
            if (!_cycle.Ready(now)) return;
            _cycle.Postpone(now, _settings.IntervalSeconds.Value);
            _selection = SelectAutomatic().GetEnumerator();
        }

        /// <summary>
        /// True when any living player is within the scan range of the point; comparing squared
        /// distances avoids a square root.
        /// </summary>
        private bool Nearby(Vector3 point)
        {
            WorldActors.Read(_players.Presence, _worldActors);
            foreach (var actor in _worldActors)
            {
                var player = WorldActors.Resolve(actor);
                if (player == null || player.GetFloat(ZDOVars.s_health, 0.0f) <= 0.0f) continue;
                if ((player.GetPosition() - point).sqrMagnitude <=
                    _settings.ScanRangeMeters.Value * _settings.ScanRangeMeters.Value)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Live hostile check used just before an automatic repair is sent. A zero or negative
        /// clearance turns the check off. An overflowed threat table or a failed area read counts
        /// as threatened, so repairs hold back when the check cannot be made.
        /// </summary>
        private bool Threat(Vector3 point, float now)
        {
            var radius = _settings.HostileClearanceMeters.Value;
            if (radius <= 0f) return false;
            if (now < _threatUnknownUntil) return true;
            using (PerformanceStages.Measure("HeimMender", "live_threat_check"))
            {
                // The area read catches hostiles that moved in since the last scan.
                if (!_scope.ReadCandidatesAt(point, radius, _liveThreats)) return true;
                foreach (var live in _liveThreats)
                {
                    if (!live.IsValid() || !_rules.Monster(live.GetPrefab()) ||
                        live.GetBool(ZDOVars.s_tamed, false) || live.GetFloat(ZDOVars.s_health, 0f) <= 0f) continue;
                    if ((live.GetPosition() - point).sqrMagnitude <= radius * radius) return true;
                }

                // Tracked threats are also checked, skipping entries whose record was replaced,
                // died or was tamed.
                foreach (var entry in _threats)
                {
                    if (entry.Key != entry.Value.Item1.m_uid ||
                        ZDOMan.instance.GetZDO(entry.Key) != entry.Value.Item1 ||
                        entry.Value.Item1.GetFloat(ZDOVars.s_health, 0f) <= 0f ||
                        entry.Value.Item1.GetBool(ZDOVars.s_tamed, false)) continue;
                    if ((entry.Value.Item1.GetPosition() - point).sqrMagnitude <= radius * radius) return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Picks pieces to repair in random order and fills _queue. Positions are snapshotted once
        /// at the start, but the clock is refreshed after each yield. Each skip reason is counted
        /// for diagnostics, and when any deferral happened the counts can shorten the next cycle.
        /// </summary>
        private IEnumerable<bool> SelectAutomatic()
        {
            var now = _now;
            var damaged = 0;
            var quiet = 0;
            var threats = 0;
            var owners = 0;
            var unselected = 0;
            var scheduled = 0;
            _playerPositions.Clear();
            _threatPositions.Clear();
            WorldActors.Read(_players.Presence, _worldActors);
            foreach (var actor in _worldActors)
            {
                var player = WorldActors.Resolve(actor);
                if (player != null && player.GetFloat(ZDOVars.s_health, 0f) > 0f)
                    _playerPositions.Add(player.GetPosition());
            }

            foreach (var entry in _threats)
                if (entry.Key == entry.Value.Item1.m_uid && ZDOMan.instance.GetZDO(entry.Key) == entry.Value.Item1 &&
                    entry.Value.Item1.GetFloat(ZDOVars.s_health, 0f) > 0f &&
                    !entry.Value.Item1.GetBool(ZDOVars.s_tamed, false))
                    _threatPositions.Add(entry.Value.Item1.GetPosition());
            var candidates = _candidates;
            candidates.Clear();
            candidates.AddRange(_observations.Values);
            // Fisher-Yates in place: a random index in [0, i] is taken and candidates[i] is moved
            // into its slot. Slot i is never read again, so it is not overwritten. Example: with 3
            // candidates, i=2 draws from 0..2, then i=1 draws from the two that remain.
            for (var i = candidates.Count - 1; i >= 0; i--)
            {
                // Yields before each candidate so the work budget can split the pass across ticks.
                yield return true;
                now = _now;
                var swap = _random.Next(i + 1);
                var select = candidates[swap];
                candidates[swap] = candidates[i];
                // Skips observations whose record no longer carries the ID it was stored under.
                if (select.Record.m_uid != select.Identity) continue;
                var record = ZDOMan.instance.GetZDO(select.Identity);
                if (record != select.Record || !_rules.Eligible(record, out var live, out var maximum) ||
                    live >= maximum ||
                    !NearAny(_playerPositions, record.GetPosition(), _settings.ScanRangeMeters.Value)) continue;
                damaged++;
                // Recent damage defers the repair. Example: with a 30 second quiet time, a piece
                // last damaged at t=100 is counted quiet until t=130.
                if (now - select.Damaged < _settings.DamageQuietSeconds.Value)
                {
                    quiet++;
                    continue;
                }

                // Share in [0,1) staggers repairs. Example: with a 60 second spread and share
                // 0.25, the piece waits at least 15 seconds after its last damage.
                if (now - select.Damaged < select.Share * _settings.RepairSpreadSeconds.Value)
                {
                    scheduled++;
                    continue;
                }

                if (_settings.HostileClearanceMeters.Value > 0f &&
                    (now < _threatUnknownUntil ||
                     NearAny(_threatPositions, record.GetPosition(), _settings.HostileClearanceMeters.Value)))
                {
                    threats++;
                    continue;
                }

                if (!HeimMenderRules.OwnerReady(record))
                {
                    owners++;
                    continue;
                }

                // The chance roll comes before the cap, so with chance 100 and a cap of 3 the
                // fourth eligible piece is counted as unselected.
                if (_random.NextDouble() * 100.0 >= _settings.RepairChancePercent.Value)
                    unselected++;
                else if (_queue.Count < _settings.MaxRepairsPerCycle.Value) _queue.Enqueue(record.m_uid);
                else unselected++;
            }

            _diagnostics.Cycle(now, "automatic", candidates.Count, damaged, quiet, threats, owners, _queue.Count,
                scheduled);
            var catchUp = _settings.CatchUpIntervalSeconds.Value;
            // With a zero chance every piece is unselected by design, so these are not counted as
            // deferrals that would trigger catch-up.
            if (_settings.RepairChancePercent.Value <= 0f) unselected = 0;
            // Deferred pieces bring the next cycle forward to the catch-up delay, but only when
            // that delay is positive and shorter than the normal interval.
            if (quiet + threats + scheduled + unselected > 0 && catchUp > 0f &&
                catchUp < _settings.IntervalSeconds.Value)
                _cycle.Postpone(now, catchUp);
            if (_queue.Count > 0) _kind = "automatic";
        }

        private static bool NearAny(List<Vector3> positions, Vector3 point, float radius)
        {
            foreach (var position in positions)
                if ((position - point).sqrMagnitude <= radius * radius)
                    return true;
            return false;
        }

        /// <summary>
        /// Starts an administrative batch around exactly one ready player. The target may be empty
        /// (matches anyone), a player name or a decimal peer ID. Returns false, with a warning
        /// logged, on any rejection.
        /// </summary>
        public bool Request(string target, float? radius, float now)
        {
            bool Matches(long owner, string name)
            {
                return target.Length == 0 || name == target ||
                       owner.ToString(CultureInfo.InvariantCulture) == target;
            }

            // Only one batch may run at a time, automatic or administrative.
            if (_kind.Length > 0) return Reject("A repair batch is already running.");
            var range = radius ?? _settings.AdminRadiusMeters.Value;
            if (!PlayerWorldScope.Finite(range) || range < 1f || range > 128f)
                return Reject("Repair radius must be between 1 and 128 metres.");
            WorldActor? actor = null;
            string name = null;
            // The local player is matched first; any peer that also matches makes the request
            // ambiguous and it is rejected.
            if (WorldActors.TryLocal(out var localActor))
            {
                var localName = Player.m_localPlayer.GetPlayerName();
                if (Matches(localActor.Owner, localName))
                {
                    actor = localActor;
                    name = localName;
                }
            }

            foreach (var peer in _players.Presence.Peers)
            {
                // Peers that are not ready or have no character are ignored, even if their name
                // matches.
                if (!peer.IsReady() || peer.m_characterID.IsNone() || !Matches(peer.m_uid, peer.m_playerName))
                    continue;
                if (actor.HasValue) return Reject("Repair target must identify exactly one ready joined player.");
                actor = new WorldActor(peer.m_uid, peer.m_characterID);
                name = peer.m_playerName;
            }

            if (!actor.HasValue)
                return Reject("Repair target must identify exactly one ready joined player.");
            var record = WorldActors.Resolve(actor.Value);
            if (record == null || record.GetFloat(ZDOVars.s_health, 0f) <= 0f ||
                !PlayerWorldScope.Finite(record.GetPosition()))
                return Reject("Repair target position is unavailable.");

            // Stops the automatic pipeline; if selection was mid-pass, its partial queue is
            // discarded so the batch holds only administrative pieces.
            CancelAutomaticScan();
            _adminCenter = record.GetPosition();
            _adminRange = range;
            _adminTarget = actor.Value;
            _kind = "administrative";
            _admin = CollectAdministrative().GetEnumerator();
            DiagnosticLog.Write(_log, "HeimMender", "Accepted nearby repair request for " + name + ".",
                LogLevel.Info);
            return true;
        }

        /// <summary>
        /// Collects eligible damaged pieces within the radius into _queue, up to AdminMaxPieces. It
        /// stops early, leaving the queue empty, if the ID budget is exceeded, the world is
        /// unavailable or the target player is gone.
        /// </summary>
        private IEnumerable<bool> CollectAdministrative()
        {
            _adminIds.Clear();
            _adminSeen.Clear();
            var world = WorldObjectProvider.Current;
            var subscription = world.For("HeimMender");
            // Cell count is ceil(range/64)+1. Example: a 20 m radius gives ceil(0.3125)+1 = 2. The
            // limit of 8193 lets an overflow past 8192 be detected.
            foreach (var wait in world.CollectIds(subscription, _adminCenter,
                         (int)Math.Ceiling(_adminRange / 64f) + 1, false,
                         _adminIds, false, 8193)) yield return wait;
            if (_adminIds.Count > 8192)
            {
                Reject("Repair scope exceeds the object budget; reduce radius.");
                yield break;
            }

            if (!world.Ready || !WorldActors.IsCurrent(_players.Presence, _adminTarget)) yield break;
            foreach (var id in _adminIds)
            {
                yield return true;
                var record = ZDOMan.instance.GetZDO(id);
                // Keeps only first-seen, still-present pieces strictly inside the radius that are
                // damaged and have a ready owner.
                if (!_adminSeen.Add(id) || record == null || record.m_uid != id ||
                    (record.GetPosition() - _adminCenter).sqrMagnitude > _adminRange * _adminRange ||
                    !_rules.Eligible(record, out var live, out var maximum) || live >= maximum ||
                    !HeimMenderRules.OwnerReady(record)) continue;
                _queue.Enqueue(id);
                if (_queue.Count >= _settings.AdminMaxPieces.Value) break;
            }

            _diagnostics.Cycle(_now, "administrative", _adminIds.Count, _queue.Count, 0, 0, 0, _queue.Count, 0);
        }

        /// <summary>
        /// Leaves _admin untouched. The queue is cleared only when selection was running, because
        /// only then does the queue belong to the automatic pass.
        /// </summary>
        private void CancelAutomaticScan()
        {
            _scan?.Dispose();
            _scan = null;
            _observe?.Dispose();
            _observe = null;
            if (_selection == null) return;
            _selection.Dispose();
            _selection = null;
            _queue.Clear();
        }

        private bool Reject(string message)
        {
            DiagnosticLog.Write(_log, "HeimMender", message, LogLevel.Warning);
            return false;
        }

        /// <summary>
        /// Sends up to four queued repairs per call, and fewer when the batch budget runs out. Each
        /// piece is re-checked at send time. Skipped IDs are dequeued and not requeued.
        /// </summary>
        private void Issue(float now, AdaptiveOperation batch = null)
        {
            for (var issued = 0; issued < 4 && _queue.Count > 0 && (batch?.Take() ?? true); issued++)
            {
                var identity = _queue.Dequeue();
                var record = ZDOMan.instance.GetZDO(identity);
                // A piece already pending is not sent again until reconciliation resolves it.
                if (record == null || _pending.ContainsKey(identity) ||
                    !_rules.Eligible(record, out var live, out var maximum) ||
                    live >= maximum || !HeimMenderRules.OwnerReady(record)) continue;
                // An administrative piece is dropped if the target player left or the piece is now
                // outside the radius.
                if (_kind == "administrative" && (!WorldActors.IsCurrent(_players.Presence, _adminTarget) ||
                                                  (record.GetPosition() - _adminCenter).sqrMagnitude >
                                                  _adminRange * _adminRange)) continue;
                if (_kind == "automatic")
                {
                    // Damage since the last observation restarts the quiet timer and skips the
                    // piece for this batch.
                    if (_observations.TryGetValue(identity, out var retained) && live < retained.Health)
                    {
                        retained.Damaged = now;
                        retained.Health = live;
                        continue;
                    }

                    // Repeats selection's gates against current state: same record, quiet and
                    // spread times elapsed, no live hostile nearby and a living player in range.
                    if (!_observations.TryGetValue(identity, out var observation) ||
                        record != observation.Record ||
                        now - observation.Damaged < _settings.DamageQuietSeconds.Value ||
                        now - observation.Damaged < observation.Share * _settings.RepairSpreadSeconds.Value ||
                        Threat(record.GetPosition(), now) ||
                        !Nearby(record.GetPosition())) continue;
                }

                // Recording the maximum lets Reconcile tell when the repair has actually landed.
                _pending.Add(identity,
                    new RepairRequest { Record = record, Sent = now, Maximum = maximum });
                _sent++;
                _diagnostics.Request(now, record, live, maximum);
                // Routed to the record's current owner, which is expected to perform the repair.
                ZRoutedRpc.instance.InvokeRoutedRPC(record.GetOwner(), identity, "RPC_Repair");
            }
        }

        /// <summary>
        /// Settles pending requests. Health at or above the recorded maximum confirms the repair
        /// and drops the observation. A replaced record, or no recovery within 10 seconds, counts
        /// as unconfirmed. Example: sent at t=100, health still low at t=105 is still pending; at
        /// t=111 it becomes unconfirmed.
        /// </summary>
        private void Reconcile(float now)
        {
            _expiredRecords.Clear();
            foreach (var entry in _pending)
            {
                var request = entry.Value;
                var record = ZDOMan.instance.GetZDO(entry.Key);
                var valid = record == request.Record;
                var healthy = valid && record.GetFloat(ZDOVars.s_health, 0f) >= request.Maximum;
                if (!healthy && valid && now - request.Sent < 10f) continue;
                if (healthy)
                {
                    _confirmed++;
                    _observations.Remove(entry.Key);
                }
                else
                {
                    _unconfirmed++;
                }

                _expiredRecords.Add(entry.Key);
            }

            foreach (var expired in _expiredRecords) _pending.Remove(expired);
        }

        /// <summary>
        /// A batch closes only once nothing is queued or pending; counters reset so the next batch
        /// reports its own totals.
        /// </summary>
        private void Finish(float now)
        {
            if (_kind.Length == 0 || _queue.Count != 0 || _pending.Count != 0) return;
            _diagnostics.Finished(now, _kind, _sent, _confirmed, _unconfirmed);
            _kind = "";
            _sent = _confirmed = _unconfirmed = 0;
        }

        /// <summary>
        /// Two-part pass. It first prunes observations not seen for 180 seconds or already settled,
        /// then refreshes state from the scanned IDs, tracking hostiles and recording damaged
        /// pieces in range.
        /// </summary>
        private IEnumerable<bool> ObserveDamage()
        {
            _prune.Clear();
            _prune.AddRange(_observations.Keys);
            foreach (var identity in _prune)
            {
                yield return true;
                if (_observations.TryGetValue(identity, out var observation) && (_now - observation.Seen > 180f ||
                                                                                 Settled(observation)))
                    _observations.Remove(identity);
            }

            var now = _now;
            var capacity = false;
            var discovered = false;
            foreach (var identity in _ids)
            {
                yield return true;
                now = _now;
                var entity = ZDOMan.instance.GetZDO(identity);
                if (entity == null || !entity.IsValid() || entity.m_uid != identity) continue;
                // Living untamed hostiles are tracked up to 256 at a time. A new hostile past that
                // limit marks threat state unknown for 180 seconds instead of being dropped
                // silently.
                if (_rules.Monster(entity.GetPrefab()) && !entity.GetBool(ZDOVars.s_tamed, false) &&
                    entity.GetFloat(ZDOVars.s_health, 0f) > 0f)
                {
                    if (_threats.Count < 256 || _threats.ContainsKey(entity.m_uid))
                        _threats[entity.m_uid] = (entity, now);
                    else
                        _threatUnknownUntil = now + 180f;
                }

                // Eligible outputs live and maximum health; pieces outside the scan range are left
                // untouched here.
                if (!_scope.InRange(entity.GetPosition(), _settings.ScanRangeMeters.Value) ||
                    !_rules.Eligible(entity, out var live, out var maximum)) continue;
                // A fully healed piece no longer needs watching.
                if (live >= maximum)
                {
                    _observations.Remove(entity.m_uid);
                    continue;
                }

                if (!_observations.TryGetValue(entity.m_uid, out var observation))
                {
                    // New pieces are capped at 4096 observations; the rest wait until pruning
                    // frees room.
                    if (_observations.Count >= 4096)
                    {
                        capacity = true;
                        continue;
                    }

                    // New observations start with Damaged set to now, so the quiet and spread
                    // timers begin at discovery.
                    observation = _observations[entity.m_uid] = new RepairObservation
                        { Record = entity, Identity = entity.m_uid, Health = live, Damaged = now, Share = (float)_random.NextDouble() };
                    discovered = true;
                }

                // The same ID with a different record instance means the object was replaced; the
                // stale observation is dropped and picked up fresh on a later pass.
                if (observation.Record != entity)
                {
                    _observations.Remove(entity.m_uid);
                    continue;
                }

                // Only a drop in health resets the damage time; stable or rising health keeps the
                // original time.
                if (live < observation.Health) observation.Damaged = now;
                observation.Health = live;
                observation.Maximum = maximum;
                observation.Position = entity.GetPosition();
                observation.Seen = now;
            }

            // Newly found damage brings the next selection forward to the catch-up delay.
            if (discovered && _settings.CatchUpIntervalSeconds.Value > 0f &&
                _settings.CatchUpIntervalSeconds.Value < _settings.IntervalSeconds.Value)
                _cycle.Hasten(now, _settings.CatchUpIntervalSeconds.Value);
            if (capacity != _observationCapacity)
            {
                _observationCapacity = capacity;
                DiagnosticLog.Write(_log, "HeimMender",
                    capacity
                        ? "Damaged-piece observation capacity reached; additional damaged pieces are deferred."
                        : "Damaged-piece observation capacity is available again.",
                    capacity ? LogLevel.Warning : LogLevel.Info);
            }
        }

        /// <summary>
        /// Message-subscription callback; read and argument errors from malformed packets are
        /// swallowed so bad input simply drops that message.
        /// </summary>
        private void Observe(ZRpc rpc, ZPackage packet)
        {
            try
            {
                ObserveCommand(rpc, packet);
            }
            catch (IOException)
            {
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Accepts "!heimmender repair" only from a ready peer's own routed Say or ChatMessage
        /// addressed to everyone or to this session. A broadcast must be a ChatMessage with no
        /// target object, and a Say must target the sender's own character.
        /// </summary>
        private void ObserveCommand(ZRpc rpc, ZPackage packet)
        {
            // Oversized packets are refused before any parsing.
            if (packet.Size() > 4096) return;
            var peer = PlayerPeerLookup.Ready(_players.Presence.Peers, rpc);
            if (peer == null ||
                !RoutedActivityReader.TryRead(packet, peer.m_uid, out _, out var method) ||
                method != SayMethod && method != ChatMethod) return;
            var data = ZdoPackets.ReadRouted(packet);
            if (data.m_senderPeerID != peer.m_uid ||
                data.m_targetPeerID != 0L && data.m_targetPeerID != ZDOMan.GetSessionID()) return;
            var broadcast = data.m_methodHash == "ChatMessage".GetStableHashCode() && data.m_targetZDO.IsNone();
            var proximity = data.m_methodHash == SayMethod && data.m_targetZDO == peer.m_characterID;
            if (!broadcast && !proximity) return;
            var payload = data.m_parameters;
            // Broadcast chat carries a position before the type field; Say does not.
            if (broadcast) payload.ReadVector3();
            var type = payload.ReadInt();
            payload.ReadString();
            payload.ReadString();
            var message = payload.ReadString().Trim();
            // The type must be 0 to 2 and the payload fully consumed, so a message with trailing
            // data is refused.
            if (type < 0 || type > 2 || payload.GetPos() != payload.Size() ||
                message != "!heimmender repair") return;
            var received = Time.unscaledTime;
            // The rate limit applies to every sender, admin or not, with at least 5 seconds
            // between accepted commands. A new peer is ignored once 64 peers are tracked.
            if (_adminRate.TryGetValue(peer.m_uid, out var last) && received - last < 5f) return;
            if (_adminRate.Count >= 64 &&
                !_adminRate.ContainsKey(peer.m_uid)) return;
            _adminRate[peer.m_uid] = received;
            if (!ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
            {
                Reject("Rejected repair request from non-admin " + peer.m_playerName + ".");
                return;
            }

            // Targets the sender by peer ID string, so the batch centres on the admin who sent the
            // command.
            Request(peer.m_uid.ToString(CultureInfo.InvariantCulture), null, received);
        }

        /// <summary>
        /// Stops all stages, releases the scope and the message subscription, and clears all state;
        /// no batch summary is logged.
        /// </summary>
        public void Dispose()
        {
            CancelAutomaticScan();
            _admin?.Dispose();
            _scope.Dispose();
            _messages.Dispose();
            _queue.Clear();
            _pending.Clear();
            _observations.Clear();
            _threats.Clear();
            _adminRate.Clear();
        }

        /// <summary>
        /// One-line summary of queue size, pending count and current batch kind.
        /// </summary>
        public string Status
        {
            get
            {
                return "HeimMender: queued=" + _queue.Count + ", pending=" + _pending.Count + ", batch=" +
                       (_kind.Length == 0 ? "none" : _kind) + ".";
            }
        }
    }
}
