/*
 * Filters the native raid candidate points, dropping those where AFKRaidWatchRules.Suppress judges
 * the nearby players idle, and passes observations on to AFKRaidWatchDiagnostics. The constructor
 * acquires a player-activity lease and the raid patches, then publishes itself through the static
 * Active property; Dispose releases both and clears Active. Filter returns the native list
 * unchanged whenever activity data is missing or unreliable. The remaining internal methods count
 * hook hits and record schedule and outcome observations, and Tick turns these into periodic
 * reports only while debug logging is enabled.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Features.AFKRaidWatch.Models;
using UnityEngine;

namespace HeimKit.Features.AFKRaidWatch
{
    public sealed class AFKRaidWatchController : IDisposable
    {
        private readonly AFKRaidWatch _module;
        private readonly ManualLogSource _logger;
        private readonly PlayerServices _players;
        private PlayerActivityService.Lease _lease;
        private AFKRaidWatchPatches _patches;
        private readonly AFKRaidWatchDiagnostics _diagnostics;
        private readonly AFKRaidWatchSelectionNotices _selectionNotices;
        /// <summary>
        /// Lifetime totals for this controller: every point Filter evaluates, and the ones it
        /// removes; they are never reset.
        /// </summary>
        private long _candidates;
        private long _suppressed;
        private RaidStartObservation _lastOutcome;
        private RaidScheduleObservation _schedule;
        internal static AFKRaidWatchController Active { get; private set; }
        internal bool DebugEnabled => _diagnostics.Enabled;
        private readonly ObservationCounters _hooks = new ObservationCounters();
        public AFKRaidWatchController(AFKRaidWatch module, AFKRaidWatchSettings settings,
            ManualLogSource logger, PlayerServices players)
        {
            _module = module;
            _logger = logger;
            _players = players;
            _diagnostics = new AFKRaidWatchDiagnostics(logger, settings.DebugLogging);
            _selectionNotices = new AFKRaidWatchSelectionNotices(logger);
            // If acquiring the lease or the patches throws, Dispose releases whatever was obtained
            // and the exception is rethrown to the caller.
            try
            {
                _lease = players.Activity.Acquire(() => _diagnostics.Enabled);
                _patches = new AFKRaidWatchPatches(logger);
                // Active is set only after both the lease and the patches exist.
                Active = this;
            }
            catch
            {
                Dispose();
                throw;
            }
            if (DebugEnabled &&
                DiagnosticLog.DebugAvailable(logger, module.Name, false, 1))
                DiagnosticLog.Write(logger, module.Name, AFKRaidWatchLogTopics.Raids,
                    "Registered native raid hooks.",
                    (LogFields)new (string, object)[] { ("raid_hooks", _patches.RegisteredHooks) },
                    BepInEx.Logging.LogLevel.Debug, false, null);
        }

        internal List<Vector3> Filter(RandomEvent ev, List<Vector3> points)
        {
            // Without a lease or activity data, the native list is returned as it is, so raids
            // behave as if the filter were absent.
            if (_lease == null || !_players.Activity.Available)
            {
                _hooks.Hit("filter_not_ready_native_fallback");
                return points;
            }
            var players = _lease.Service.Snapshot(Time.unscaledTime);
            // Reliability is read after taking the snapshot; an unreliable snapshot also falls
            // back to the native list.
            if (!_lease.Service.Reliable)
            {
                _hooks.Hit("filter_not_ready_native_fallback");
                return points;
            }
            // The result is a new list; the caller's list is left unmodified.
            var retained = new List<Vector3>(points.Count);
            foreach (var point in points)
            {
                // Only x and z go to the rule, together with the event's range. For example, 3
                // points with 2 suppressed return 1 point and add 3 to _candidates and 2 to
                // _suppressed.
                var suppressed = AFKRaidWatchRules.Suppress(point.x, point.z,
                    ev.m_eventRange, players, out var reason);
                _candidates++;
                if (suppressed)
                {
                    _suppressed++;
                    _selectionNotices.Excluded();
                }
                else
                    retained.Add(point);
                // Diagnostic errors are caught for each point, so logging can never change which
                // points are kept; the nearby-player read is passed as a lambda and runs only if
                // Sample needs it.
                if (_diagnostics.Enabled)
                    try
                    {
                        _diagnostics.Sample(Time.unscaledTime, ev.m_name, point,
                            suppressed, reason, () => RaidLocalObservation.Read(
                                point.x, point.z, ev.m_eventRange, players));
                    }
                    catch (Exception error)
                    {
                        _diagnostics.Warning(Time.unscaledTime, error);
                    }
            }
            return retained;
        }

        internal void ObserveSchedule(RandEventSystem system, float timer)
        {
            if (!DebugEnabled) return;
            var now = Time.unscaledTime;
            // Keeps at most one schedule snapshot per second; the now >= check lets a clock that
            // moved backwards take a fresh snapshot at once.
            if (_schedule != null && now >= _schedule.ObservedAt &&
                now - _schedule.ObservedAt < 1f) return;
            _schedule = new RaidScheduleObservation
            {
                ObservedAt = now, Timer = timer, IntervalMinutes = system.m_eventIntervalMin,
                EventRate = Game.m_eventRate, Chance = system.m_eventChance
            };
        }
        internal void NativeCandidates(int records, int points)
        {
            _hooks.Add("native_candidate_records", records);
            _hooks.Add("native_valid_points_before_afk", points);
            // Clamped at zero: 10 records with 4 points adds 6, while 5 records with 7 points adds
            // 0 rather than -2.
            _hooks.Add("native_records_rejected_before_afk",
                Math.Max(0, records - points));
            if (points == 0) _hooks.Hit("empty_native_candidate_results");
        }
        internal void BeginSelection() => _selectionNotices.Begin();
        internal void EndSelection(bool failed) => _selectionNotices.End(failed);
        internal void Hook(string name)
        {
            _hooks.Hit(name);
        }
        internal void ObserveOutcome(RaidStartObservation outcome)
        {
            // Outcomes are neither cached nor counted while debug logging is off.
            if (!DebugEnabled)
                return;
            _lastOutcome = outcome;
            if (outcome.Started) _hooks.Hit("event_starts_observed");
            _diagnostics.Outcome(outcome);
        }
        internal void ObserveStartReturned(float now, string origin, string before,
            string after, bool changed, bool failed)
        {
            _diagnostics.StartReturned(now, origin, before, after, changed, failed);
        }
        internal void ObservationFailed(Exception error)
        {
            _hooks.Hit("diagnostic_probe_failures");
            _diagnostics.Warning(Time.unscaledTime, error);
        }
        internal void Fail(Exception error) => _module.Fail(error);
        public void Tick(float now)
        {
            // With debug off, the cached outcome and schedule are dropped and the report state is
            // reset, so re-enabling starts from fresh observations; the lifetime counters are
            // kept.
            if (!DebugEnabled)
            {
                _lastOutcome = null;
                _schedule = null;
                _diagnostics.SuspendReports();
                return;
            }
            // The status object is built inside a lambda, so Report creates it only when it
            // actually polls.
            if (_diagnostics.ReadyToPoll(now))
                _diagnostics.Report(now, () => new RaidWatchStatus
                {
                    Connected = _players.Presence.ConnectedCount, Candidates = _candidates,
                    Suppressed = _suppressed, Hooks = _hooks, Outcome = _lastOutcome,
                    Schedule = _schedule
                });
        }
        public void Dispose()
        {
            _selectionNotices.Reset();
            // Active is cleared only if it still refers to this instance, so disposing an older
            // controller cannot unset a newer one.
            if (ReferenceEquals(Active, this)) Active = null;
            var patches = _patches;
            var lease = _lease;
            // The fields are cleared before cleanup, so Filter then takes the fallback path and a
            // second Dispose has nothing to release.
            _patches = null;
            _lease = null;
            // A false result from cleanup becomes an exception; in the module's StopController,
            // ReleaseOwner still runs in its finally block.
            if (!ModuleCleanup.Run(_logger, _module.Name,
                () => patches?.Dispose(), () => lease?.Dispose()))
                throw new InvalidOperationException(
                    "Controller cleanup did not complete; paused state cannot be confirmed.");
        }
    }
}
