/*
 * Formats and rate-limits InfiniteTorches logging. Debug messages first pass the switch and a
 * reservation in the inherited budget, and are then written through Write, which puts up to eight
 * fields in one entry and moves the rest into a verbose follow-up. Report turns "headline;
 * key=value; ..." summary strings into typed fields through Payload, adds the elapsed interval and
 * the omitted-message count, and appends the per-summary change in each cumulative total supplied
 * by the controller. The warning about unsupported prefabs and the info line about observed
 * refills are written whether or not debug is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Features.InfiniteTorches.Models;
using UnityEngine;

namespace HeimKit.Features.InfiniteTorches
{
    public static class InfiniteTorchesLogTopics
    {
        public static readonly LogTopic Refill = new LogTopic("refill");
    }

    public sealed class InfiniteTorchesDiagnostics : FeatureDiagnostics
    {
        public const int RefillDetailLimit = 4;
        private readonly ManualLogSource _logger;
        private readonly Func<bool> _debugEnabled;
        private readonly Func<Dictionary<string, long>> _totals;
        /// <summary>
        /// Totals as they stood at the last Report; the next Report subtracts them to get
        /// per-summary deltas.
        /// </summary>
        private Dictionary<string, long> _previous = new Dictionary<string, long>();
        private float _lastSummary;
        /// <summary>
        /// False until the first Report, which therefore shows an interval of 0.
        /// </summary>
        private bool _reported;

        /// <summary>
        /// Each convenience constructor wraps its debug source in a delegate, so the flag is read
        /// live on every check.
        /// </summary>
        public InfiniteTorchesDiagnostics(ConfigFile config, ManualLogSource logger) : this(new InfiniteTorchesSettings(config, logger).DebugLogging, logger)
        {
        }
        public InfiniteTorchesDiagnostics(ConfigEntry<bool> debugMode, ManualLogSource logger, Func<Dictionary<string, long>> totals = null) : this(() => debugMode.Value, logger, totals)
        {
        }
        public InfiniteTorchesDiagnostics(DebugLoggingPolicy policy, ManualLogSource logger) : this(() => policy.Enabled, logger, null)
        {
        }
        /// <summary>
        /// When totals is null, summaries carry no counter deltas.
        /// </summary>
        public InfiniteTorchesDiagnostics(Func<bool> debugEnabled, ManualLogSource logger, Func<Dictionary<string, long>> totals = null)
        {
            _logger = logger;
            _debugEnabled = debugEnabled;
            ConfigureDiagnostics(debugEnabled, logger, "InfiniteTorches");
            _totals = totals;
        }
        public bool IsDebugEnabled => DiagnosticsEnabled;
        public string SettingsDescription =>
            $"debug mode {IsDebugEnabled}; " +
            "automatic diagnostic interval 60s";
        /// <summary>
        /// Does nothing unless debug is on; fields beyond the eighth are written only in verbose
        /// mode, titled by the object id when one is present.
        /// </summary>
        private void Write(LogTopic topic, string message, Dictionary<string, object> fields)
        {
            if (!IsDebugEnabled) return;
            var payload = (LogFields)fields;
            DiagnosticLog.Write(_logger, "InfiniteTorches", topic, message, payload.Take(8));
            if (VerboseEnabled && fields.Count > 8)
            {
                DiagnosticLog.Write(_logger, "InfiniteTorches", topic,
                    fields.TryGetValue("object", out var value) && value != null
                        ? $"Refill evidence for object {value}."
                        : "Refill evidence for the last minute.",
                    payload.Skip(8), LogLevel.Debug, true);
            }
        }
        /// <summary>
        /// Splits on "; " and keeps segments that contain '='. Each key is lower-cased, every other
        /// non-alphanumeric character becomes '_', and one _now, _pass or _interval suffix is
        /// removed. Each value loses its trailing dots and becomes a long, a bool, or else stays a
        /// string; "sector_records_pass=12." becomes sector_records = 12L.
        /// </summary>
        private static (string, Dictionary<string, object>) Payload(string text, int maximum = 8)
        {
            var parts = text.Split(new[] { "; " }, StringSplitOptions.None);
            var fields = new Dictionary<string, object>();
            foreach (var part in parts)
            {
                if (fields.Count >= maximum) break;
                var separator = part.IndexOf('=');
                if (separator < 0) continue;
                var key = new string(part.Substring(0, separator).Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_').ToArray());
                var value = part.Substring(separator + 1).TrimEnd('.');
                foreach (var suffix in new[] { "_now", "_pass", "_interval" })
                {
                    if (key.EndsWith(suffix, StringComparison.Ordinal)) { key = key.Substring(0, key.Length - suffix.Length); break; }
                }
                if (long.TryParse(value, out var number)) fields[key] = number;
                else if (bool.TryParse(value, out var flag)) fields[key] = flag;
                else fields[key] = value;
            }
            // A first segment that contains '=' is data rather than a headline, so a fixed title
            // is used in its place.
            return (parts[0].Contains("=") ? "Refill request sent; client application unconfirmed" : parts[0], fields);
        }
        public void LogRefillRequest(float now, Func<string> describe)
        {
            if (!IsDebugEnabled || !_budget.Reserve(now, "refill_requests", 4, true)) return;
            var payload = Payload(describe());
            Write(InfiniteTorchesLogTopics.Refill, payload.Item1, payload.Item2);
        }
        public void Request(float now, string id, string prefab, Vector3 position, float before, float target)
        {
            if (!IsDebugEnabled || !_budget.Reserve(now, "refill_requests", 4, true)) return;
            Write(InfiniteTorchesLogTopics.Refill, "Refill request sent; client application unconfirmed",
                new Dictionary<string, object> { ["object"] = id, ["prefab"] = prefab, ["pos"] = position,
                    ["fuel_before"] = DiagnosticLog.Kept(before), ["fuel_target"] = target });
        }
        /// <summary>
        /// A single warning listing each rejection reason with its count, for example "prefab not
        /// found (2), refilling not supported (1)".
        /// </summary>
        public void UnsupportedPrefabs(int count, IReadOnlyDictionary<string, int> reasons)
        {
            if (count <= 0) return;
            var details = string.Join(", ", reasons.OrderBy(pair => pair.Key).Select(pair => pair.Key + " (" + pair.Value + ")"));
            DiagnosticLog.Write(_logger, "InfiniteTorches", $"Skipped {count} unsupported prefab entries: {details}. Review Torches.Prefabs.", LogLevel.Warning);
        }
        public void RefillSummary(int fuelUpdates)
        {
            if (fuelUpdates > 0) DiagnosticLog.Write(_logger, "InfiniteTorches",
                $"Fuel increase observed for {fuelUpdates} {(fuelUpdates == 1 ? "light source" : "light sources")}.", LogLevel.Info);
        }
        /// <summary>
        /// Maps each outcome code to readable text; the two owner ids are added only for
        /// owner_changed.
        /// </summary>
        public void Result(float now, RefillResult result)
        {
            if (!IsDebugEnabled || !_budget.Reserve(now, "refill_results", 6, true)) return;
            var outcome = result.Outcome == "fuel_increase"
                ? "Fuel increase observed after request; delivery acknowledgement unavailable"
                : result.Outcome == "timeout"
                    ? "Sufficient fuel increase not observed; retry permitted if eligible"
                    : result.Outcome == "owner_changed"
                        ? "Owner changed; prior request tracking cleared"
                        : "Object unavailable; request tracking cleared";
            var fields = new Dictionary<string, object> { ["object"] = result.Object, ["outcome"] = result.Outcome,
                ["wait_s"] = result.WaitSeconds, ["fuel_before"] = DiagnosticLog.Kept(result.Before),
                ["fuel_target"] = result.Target, ["fuel_observed"] = DiagnosticLog.Kept(result.Fuel) };
            if (result.Outcome == "owner_changed")
            {
                fields["requested_owner"] = result.RequestedOwner;
                fields["observed_owner"] = result.ObservedOwner;
            }
            Write(InfiniteTorchesLogTopics.Refill, outcome, fields);
        }
        /// <summary>
        /// Without verbose mode, at most 5 parsed fields are kept; interval_s and omitted_messages
        /// make 7, which leaves room for one counter delta before the limit of 8.
        /// </summary>
        public void Report(float now, Func<string> describe)
        {
            if (!IsDebugEnabled || !_budget.Reserve(now, "summary", 1, false)) return;
            var verbose = VerboseAfterNormalEnabled;
            var payload = Payload(describe(), verbose ? int.MaxValue : 5);
            payload.Item2["interval_s"] = _reported ? Math.Max(0, now - _lastSummary) : 0;
            payload.Item2["omitted_messages"] = _budget.TakeOmitted();
            var totals = _totals?.Invoke() ?? new Dictionary<string, long>();
            foreach (var pair in totals)
            {
                if (!verbose && payload.Item2.Count >= 8) break;
                _previous.TryGetValue(pair.Key, out var old);
                // Max(0, ...) keeps a total that has gone down since the last snapshot from
                // showing a negative delta.
                payload.Item2[pair.Key] = Math.Max(0, pair.Value - old);
            }
            Write(CoreLogTopics.Scope, payload.Item1, payload.Item2);
            // The snapshot covers every total, including those left out by the field limit.
            _previous = new Dictionary<string, long>(totals);
            _lastSummary = now;
            _reported = true;
        }
        public void Reset() { _budget.Reset(); _previous.Clear(); _lastSummary = 0; _reported = false; }
    }
}
