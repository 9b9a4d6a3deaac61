/*
 * Writes the raid watch's debug output under rate limits. Sample logs each candidate decision once
 * per event name, position and reason, and counts repeats for the next summary. Report, polled
 * from the controller's Tick, builds a status snapshot through a callback and lets SummaryCadence
 * choose between a full summary, a short note that nothing relevant changed, or nothing. The
 * inherited _budget caps messages under each category key, and Warning writes exception warnings
 * at most once per 300 seconds.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Features.AFKRaidWatch.Models;
using UnityEngine;

namespace HeimKit.Features.AFKRaidWatch
{
    public sealed class AFKRaidWatchDiagnostics : FeatureDiagnostics
    {
        private readonly ManualLogSource _log;
        private readonly DebugLoggingPolicy _policy;
        public bool Enabled => DiagnosticsEnabled;
        private readonly SummaryCadence _summary = new SummaryCadence();
        /// <summary>
        /// Samples skipped because their reason had not changed; TakeUnchanged reads it into a full
        /// summary and resets it to zero.
        /// </summary>
        private long _unchanged;
        /// <summary>
        /// Starts at negative infinity so the first warning always passes: now minus negative
        /// infinity is positive infinity, which is not below 300.
        /// </summary>
        private float _lastWarning = float.NegativeInfinity;
        /// <summary>
        /// Maps an event name and the exact x and z floats to the reason last logged for that spot.
        /// </summary>
        private readonly Dictionary<(string, float, float), string> _candidateStates =
            new Dictionary<(string, float, float), string>();
        public AFKRaidWatchDiagnostics(ManualLogSource log, DebugLoggingPolicy policy)
        {
            _log = log;
            _policy = policy;
            ConfigureDiagnostics(() => policy.Enabled, log, "AFKRaidWatch");
        }
        private void Write(LogTopic topic, string message, LogFields fields = default,
            LogLevel level = BepInEx.Logging.LogLevel.Debug, bool verbose = false) =>
            DiagnosticLog.Write(_log, "AFKRaidWatch", topic, message, fields, level,
                verbose, null);
        public void SuspendReports()
        {
            // Forgetting the logged reasons means every candidate is logged again after a pause,
            // and the summary cadence restarts.
            _candidateStates.Clear();
            _summary.Reset();
        }
        public bool ReadyToPoll(float now) => Enabled && _summary.PollReady(now);
        public void Report(float now, Func<RaidWatchStatus> snapshot)
        {
            if (!Enabled)
            {
                // Repeats the reset in case diagnostics were switched off between ReadyToPoll and
                // this call.
                _candidateStates.Clear();
                _summary.Reset();
                return;
            }
            if (!_summary.CanPoll(now)) return;
            var status = snapshot();
            // No summary while nobody is connected or no candidate has been evaluated; the cadence
            // is reset instead.
            if (status.Connected == 0 || status.Candidates == 0)
            {
                _summary.Reset();
                return;
            }
            // A fingerprint of the lifetime counts and the last outcome; for example 12 candidates
            // with 3 excluded and no outcome gives "12:3:::". SummaryCadence compares it with the
            // previous one.
            var basis = $"{status.Candidates}:{status.Suppressed}:{status.Outcome?.Outcome}:" +
                        $"{status.Outcome?.Current}:{status.Outcome?.Requested}:{status.Outcome?.Origin}";
            // ShouldEmit decides whether anything is written, and Changed then chooses the full
            // summary over the short unchanged note.
            if (!_summary.ShouldEmit(now, basis)) return;
            if (!_summary.Changed)
            {
                Write(CoreLogTopics.Scope, "Relevant observations remain unchanged.",
                    (LogFields)new (string, object)[]
                    {
                        ("observation_age_s", status.Outcome != null ? Math.Max(0f, now - status.Outcome.ObservedAt) : (float?)null),
                        ("omitted_messages", _budget.TakeOmitted())
                    });
                return;
            }
            Write(CoreLogTopics.Scope, "Evaluated automatic raid locations in the last minute.",
                (LogFields)new (string, object)[]
                {
                    ("lifetime_candidates_evaluated", status.Candidates),
                    ("lifetime_candidates_excluded", status.Suppressed),
                    ("native_event_outcome", status.Outcome?.Outcome ?? "not_observed"),
                    ("native_event_origin", status.Outcome?.Origin ?? "unknown"),
                    ("native_event_outcome_age_s", status.Outcome != null ? Math.Max(0f, now - status.Outcome.ObservedAt) : (float?)null),
                    ("cause", "unknown"), ("unchanged_candidate_samples", TakeUnchanged()),
                    ("omitted_messages", _budget.TakeOmitted())
                });
            // The hook-count message has its own budget key, allowing 1, so it can be dropped
            // while the summary above is still written.
            if (_budget.Reserve(now, "hook_activity", 1))
                Write(AFKRaidWatchLogTopics.Raids, "Observed native raid selection in the last minute.",
                    (LogFields)new (string, object)[]
                    {
                        ("lifetime_raid_hook_counts", status.Hooks?.Format() ?? "not_observed"),
                        ("native_schedule_gate", status.Schedule?.Gate),
                        ("native_schedule_age_s", status.Schedule != null ? Math.Max(0f, now - status.Schedule.ObservedAt) : (float?)null),
                        ("chance_roll", "unobserved")
                    });
        }
        private long TakeUnchanged()
        {
            var result = _unchanged;
            _unchanged = 0;
            return result;
        }
        public void Sample(float now, string name, Vector3 point, bool suppressed,
            string reason, Func<RaidLocalObservation> population = null)
        {
            if (!DiagnosticsEnabled) return;
            var key = (name, point.x, point.z);
            // The same spot with the same reason is only counted; a different reason for that spot
            // is logged again.
            if (_candidateStates.TryGetValue(key, out var previous) && previous == reason)
            {
                _unchanged++;
                return;
            }
            // The budget is checked before the reason is stored, so a sample dropped here is not
            // remembered and may be logged on a later call.
            if (!_budget.Reserve(now, "raid_candidates", 6, true)) return;
            // At 256 entries the whole map is cleared rather than evicting one entry, so points
            // seen earlier are logged again.
            if (_candidateStates.Count >= 256)
                _candidateStates.Clear();
            _candidateStates[key] = reason;
            RaidLocalObservation observation = null;
            // The nearby-player read runs only for samples that pass de-duplication and the
            // budget; if it throws, the observation stays null and the verbose fields are written
            // as null.
            try { observation = population?.Invoke(); } catch (Exception error) { Warning(now, error); }
            Write(AFKRaidWatchLogTopics.Raids, suppressed
                    ? "Automatic raid location excluded: all nearby players inferred idle"
                    : "Native raid location retained",
                (LogFields)new (string, object)[]
                {
                    ("event", name), ("x", point.x),
                    ("y", point.y), ("z", point.z), ("suppressed", suppressed),
                    ("reason", reason), ("raid_started", "not_observed"),
                    ("native_candidate_eligible", true)
                });
            // The nearby-player breakdown is written as a second message only when verbose logging
            // is on.
            if (VerboseEnabled)
                Write(AFKRaidWatchLogTopics.Raids,
                    $"Nearby player evidence for raid location {name}.",
                    (LogFields)new (string, object)[]
                    {
                        ("native_event_range_m", observation?.Range),
                        ("unknown_actors", observation?.Unknown),
                        ("dungeon_actors", observation?.Dungeon),
                        ("outside_actors", observation?.Outside),
                        ("nearby_idle", observation?.NearbyIdle),
                        ("nearby_active", observation?.NearbyActive),
                        ("nearby_bed", observation?.NearbyBed),
                        ("nearby_dead_or_loading", observation?.NearbyDead)
                    }, BepInEx.Logging.LogLevel.Debug, true);
        }
        public void Outcome(RaidStartObservation outcome)
        {
            // Outcome and StartReturned share the "raid_outcomes" budget key, so together they
            // draw on the same allowance.
            if (!DiagnosticsEnabled || !_budget.Reserve(
                    outcome.ObservedAt, "raid_outcomes", 6, true)) return;
            Write(AFKRaidWatchLogTopics.Raids, "Observed the native event setter outcome.",
                (LogFields)new (string, object)[]
                {
                    ("outcome", outcome.Outcome), ("requested_event", outcome.Requested),
                    ("current_event", outcome.Current), ("state_changed", outcome.StateChanged),
                    ("native_exception", outcome.Failed), ("origin", outcome.Origin),
                    ("cause", "unknown"), ("enemy_spawns", "unobservable_here")
                });
            if (VerboseEnabled)
                Write(AFKRaidWatchLogTopics.Raids,
                    $"Event setter evidence for outcome {outcome.Outcome}.",
                    (LogFields)new (string, object)[] { ("clients_acknowledged", "unobservable") },
                    BepInEx.Logging.LogLevel.Debug, true);
        }
        public void StartReturned(float now, string origin, string before, string after,
            bool changed, bool failed)
        {
            if (!DiagnosticsEnabled || !_budget.Reserve(now, "raid_outcomes", 6, true)) return;
            Write(AFKRaidWatchLogTopics.Raids, "The native random-event start request returned.",
                (LogFields)new (string, object)[]
                {
                    ("outcome", failed ? "native_exception" : changed ? "server_event_state_changed" :
                        "no_event_state_change"), ("origin", origin), ("before_event", before),
                    ("after_event", after), ("cause", "unknown"),
                    ("enemy_spawns", "unobservable_here")
                });
        }
        public void Warning(float now, Exception error)
        {
            // One warning per 300 seconds: with the last warning at 100, a call at 250 is skipped
            // and one at 400 is written; a clock earlier than the last warning lets the warning
            // through.
            if (now >= _lastWarning && now - _lastWarning < 300f) return;
            _lastWarning = now;
            Write(CoreLogTopics.Lifecycle,
                "Diagnostic observation unavailable; native behavior unchanged: " + error.Message, default, BepInEx.Logging.LogLevel.Warning);
        }
    }
    public static class AFKRaidWatchLogTopics
    {
        public static readonly LogTopic Raids = new LogTopic("raids");
    }
}
