/*
 * Formats and rate-limits the refill feature's log output on top of FeatureDiagnostics. Request
 * and Result write per-object details under a shared budget only in debug mode. Report turns a
 * "key=value; ..." summary string into structured fields and adds each running total's growth
 * since the previous summary. The warning and info methods log regardless of debug mode, Write
 * caps each debug entry at eight fields, and Reset clears the budget and the delta baselines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Features.InfiniteTorches.Models;

namespace HeimKit.Features.InfiniteTorches;

public sealed class InfiniteTorchesDiagnostics : FeatureDiagnostics
{
    private readonly ManualLogSource _logger;
    private readonly Func<bool> _debugEnabled;
    /// <summary>
    /// Supplies the cumulative outcome counters; when it is null, summaries carry no totals.
    /// </summary>
    private readonly Func<Dictionary<string, long>> _totals;
    /// <summary>
    /// Totals snapshot from the last summary, subtracted to produce per-interval deltas.
    /// </summary>
    private Dictionary<string, long> _previous = new();
    private float _lastSummary;
    private bool _reported;

    /// <summary>
    /// Per-budget allowance for per-object lines; results get two more than requests.
    /// </summary>
    public const int RefillDetailLimit = 4;

    public InfiniteTorchesDiagnostics(ConfigFile config, ManualLogSource logger)
        : this(new InfiniteTorchesSettings(config, logger).DebugLogging, logger)
    {
    }

    public InfiniteTorchesDiagnostics(
        ConfigEntry<bool> debugMode,
        ManualLogSource logger,
        Func<Dictionary<string, long>> totals = null)
        : this(() => debugMode.Value, logger, totals)
    {
    }

    public InfiniteTorchesDiagnostics(
        DebugLoggingPolicy policy,
        ManualLogSource logger)
        : this(() => policy.Enabled, logger, null)
    {
    }

    public InfiniteTorchesDiagnostics(
        Func<bool> debugEnabled,
        ManualLogSource logger,
        Func<Dictionary<string, long>> totals = null)
    {
        _logger = logger;
        _debugEnabled = debugEnabled;
        ConfigureDiagnostics(debugEnabled, logger, "InfiniteTorches");
        _totals = totals;
    }

    public bool IsDebugEnabled => DiagnosticsEnabled;

    public string SettingsDescription =>
        $"debug mode {IsDebugEnabled}; automatic diagnostic interval 60s";

    /// <summary>
    /// Only the first eight fields go into the main line; the rest are written as a separate debug
    /// line when verbose logging is on, titled with the object id when one is present.
    /// </summary>
    private void Write(LogTopic topic, string message, Dictionary<string, object> fields)
    {
        if (!IsDebugEnabled)
        {
            return;
        }

        var evidence = (LogFields)fields;
        DiagnosticLog.Write(_logger, "InfiniteTorches", topic, message, evidence.Take(8));
        if (VerboseEnabled && fields.Count > 8)
        {
            DiagnosticLog.Write(_logger, "InfiniteTorches", topic,
                fields.TryGetValue("object", out var obj) && obj != null
                    ? $"Refill evidence for object {obj}."
                    : "Refill evidence for the last minute.",
                evidence.Skip(8), LogLevel.Debug, true);
        }
    }

    /// <summary>
    /// Splits the text on "; " and turns each key=value part into a field, lowercasing the key,
    /// replacing non-alphanumerics with underscores and stripping one _now, _pass or _interval
    /// suffix; for example "ready_players_now=3" becomes ready_players with the long 3, and
    /// "deferred_pass=2." becomes deferred with 2 once the trailing period is trimmed. Parts
    /// without '=' are skipped, and at most maximum fields are kept.
    /// </summary>
    private static (string Message, Dictionary<string, object> Fields) Payload(
        string text,
        int maximum = 8)
    {
        var parts = text.Split(new[] { "; " }, StringSplitOptions.None);
        var fields = new Dictionary<string, object>();
        foreach (var part in parts)
        {
            if (fields.Count >= maximum)
            {
                break;
            }

            var split = part.IndexOf('=');
            if (split < 0)
            {
                continue;
            }

            var key = new string(part.Substring(0, split)
                .Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_')
                .ToArray());
            var value = part.Substring(split + 1).TrimEnd('.');
            foreach (var suffix in new[] { "_now", "_pass", "_interval" })
            {
                if (key.EndsWith(suffix, StringComparison.Ordinal))
                {
                    key = key.Substring(0, key.Length - suffix.Length);
                    break;
                }
            }

            // Values parse as long first, then bool, and otherwise stay as text.
            fields[key] = long.TryParse(value, out var number) ? number :
                bool.TryParse(value, out var flag) ? flag : value;
        }

        // A first part that is itself a field is replaced by a fixed request message; otherwise
        // that text becomes the message.
        var message = parts[0].Contains("=") ? "Refill request sent; client application unconfirmed"
            : parts[0];
        return (message, fields);
    }

    /// <summary>
    /// describe runs only after debug mode and the budget allow the entry, so the string is never
    /// built just to be dropped.
    /// </summary>
    public void LogRefillRequest(float now, Func<string> describe)
    {
        if (IsDebugEnabled && _budget.Reserve(now, "refill_requests", RefillDetailLimit))
        {
            var payload = Payload(describe(), 8);
            Write(InfiniteTorchesLogTopics.Refill, payload.Message, payload.Fields);
        }
    }

    public void Request(
        float now,
        string id,
        string prefab,
        UnityEngine.Vector3 position,
        float before,
        float target)
    {
        if (IsDebugEnabled && _budget.Reserve(now, "refill_requests", RefillDetailLimit))
        {
            Write(InfiniteTorchesLogTopics.Refill, "Refill request sent; client application unconfirmed", new Dictionary<string, object>
            {
                ["object"] = id,
                ["prefab"] = prefab,
                ["pos"] = position,
                ["fuel_before"] = DiagnosticLog.Kept(before),
                ["fuel_target"] = target
            });
        }
    }

    public void UnsupportedPrefabs(int count, IReadOnlyDictionary<string, int> reasons)
    {
        if (count <= 0)
        {
            return;
        }

        // Reasons are sorted by name, giving text such as "no Fireplace component (1), prefab not
        // found (2)".
        var detail = string.Join(", ", reasons.OrderBy(pair => pair.Key).Select(
            pair => $"{pair.Key} ({pair.Value})"));
        DiagnosticLog.Write(_logger, "InfiniteTorches",
            $"Skipped {count} unsupported prefab entries: {detail}. Review Torches.Prefabs.",
            LogLevel.Warning);
    }

    /// <summary>
    /// Nothing is written for zero or fewer updates; otherwise it logs at info level regardless of
    /// debug mode.
    /// </summary>
    public void RefillSummary(int fuelUpdates)
    {
        if (fuelUpdates <= 0)
        {
            return;
        }

        DiagnosticLog.Write(_logger, "InfiniteTorches",
            $"Fuel increase observed for {fuelUpdates} {(fuelUpdates == 1 ? "light source" : "light sources")}.",
            LogLevel.Info);
    }

    public void Result(float now, RefillResult result)
    {
        if (!IsDebugEnabled || !_budget.Reserve(now, "refill_results", RefillDetailLimit + 2))
        {
            return;
        }

        // Outcomes other than the three named ones, such as object_missing, get the
        // object-unavailable message.
        var message = result.Outcome == "fuel_increase" ?
            "Fuel increase observed after request; delivery acknowledgement unavailable" :
            result.Outcome == "timeout" ?
                "Sufficient fuel increase not observed; retry permitted if eligible" :
                result.Outcome == "owner_changed" ?
                    "Owner changed; prior request tracking cleared" :
                    "Object unavailable; request tracking cleared";
        var fields = new Dictionary<string, object>
        {
            ["object"] = result.Object,
            ["outcome"] = result.Outcome,
            ["wait_s"] = result.WaitSeconds,
            ["fuel_before"] = DiagnosticLog.Kept(result.Before),
            ["fuel_target"] = result.Target,
            ["fuel_observed"] = DiagnosticLog.Kept(result.Fuel)
        };
        // Requested and observed owners are included only when the owner changed.
        if (result.Outcome == "owner_changed")
        {
            fields["requested_owner"] = result.RequestedOwner;
            fields["observed_owner"] = result.ObservedOwner;
        }

        Write(InfiniteTorchesLogTopics.Refill, message, fields);
    }

    public void Report(float now, Func<string> describe)
    {
        if (!IsDebugEnabled || !_budget.Reserve(now, "summary", 1, countOmitted: false))
        {
            return;
        }

        var verbose = VerboseAfterNormalEnabled;
        // A non-verbose summary keeps five parsed fields, and interval_s and omitted_messages
        // bring it to seven, so only one total delta fits under the eight-field cap; verbose mode
        // keeps every field.
        var payload = Payload(describe(), verbose ? int.MaxValue : 5);
        // 0 for the first summary after construction or Reset, otherwise the seconds since the
        // previous summary.
        payload.Fields["interval_s"] = _reported
            ? Math.Max(0f, now - _lastSummary)
            : 0f;
        payload.Fields["omitted_messages"] = _budget.TakeOmitted();
        var totals = _totals?.Invoke() ?? new Dictionary<string, long>();
        foreach (var pair in totals)
        {
            if (!verbose && payload.Fields.Count >= 8)
            {
                break;
            }

            _previous.TryGetValue(pair.Key, out var old);
            // Each total is shown as its growth since the last summary, clamped at zero; a counter
            // at 10 last time and 13 now shows 3.
            payload.Fields[pair.Key] = Math.Max(0L, pair.Value - old);
        }

        Write(CoreLogTopics.Scope, payload.Message, payload.Fields);
        // The baseline is a copy, so later changes to the totals dictionary cannot shift it.
        _previous = new Dictionary<string, long>(totals);
        _lastSummary = now;
        _reported = true;
    }

    public void Reset()
    {
        _budget.Reset();
        _previous.Clear();
        _lastSummary = 0f;
        _reported = false;
    }

}

public static class InfiniteTorchesLogTopics
{
    public static readonly LogTopic Refill = new LogTopic("refill");
}
