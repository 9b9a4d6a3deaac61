/*
 * Turns WeatherGuard status snapshots and per-piece observations into structured log records.
 * Report runs once per minute when the budget allows. It differences each counter against the
 * snapshot kept from the previous Report, then logs rain health loss against per-piece baselines.
 * Sampled records for acquisition, discovery, wear and native commands pass level checks and
 * _budget reservations before their field delegates run. Suppressed weather damage is rolled up
 * into one Info line per ten wall-clock minutes. Reset, which Dispose also calls, flushes pending
 * preventions before it clears every baseline, so the next Report starts from zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Features.WeatherGuard.Models;

namespace HeimKit.Features.WeatherGuard;

public sealed class WeatherGuardDiagnostics : FeatureDiagnostics, IDisposable
{
    private readonly ManualLogSource _logger;
    /// <summary>
    /// Counts suppressions in the current rollup window that were not already in _prevented;
    /// _singlePiece and _singlePrefab keep the first one so a single-piece message can name it.
    /// </summary>
    private long _preventionCount;
    private ZDOID _singlePiece;
    private string? _singlePrefab;
    private readonly Func<bool> _debugEnabled;
    private readonly DebugLogLevel _level;
    /// <summary>
    /// Snapshot from the last Report that passed its gate; null before the first one and after
    /// Reset, in which case a new WeatherGuardStatus is the baseline.
    /// </summary>
    private WeatherGuardStatus? _previous;
    /// <summary>
    /// Time passed to the last Report, used for interval_s in the verbose ownership record.
    /// </summary>
    private float _lastSummary;
    /// <summary>
    /// Last capacity state written, so CapacityState logs transitions only.
    /// </summary>
    private bool _capacityLimited;
    /// <summary>
    /// SampleLimit caps rain evidence per Report, MediumSampleLimit is reported as the roof probe
    /// limit at startup, and WearSampleLimit caps distinct ids per wear category per 60-second
    /// window.
    /// </summary>
    public const int SampleLimit = 6;
    public const int MediumSampleLimit = 12;
    public const int WearSampleLimit = 3;

    /// <summary>
    /// Pieces already counted in the current rollup window, held to at most 8192 entries.
    /// </summary>
    private readonly HashSet<ZDOID> _prevented = new HashSet<ZDOID>();
    /// <summary>
    /// Wall-clock start of the current 10-minute prevention window.
    /// </summary>
    private DateTime _windowStart = DiagnosticLog.WallClock();
    /// <summary>
    /// Blocker, gate and suppression combinations already logged; a wear record without observed
    /// loss repeats only when its combination is new.
    /// </summary>
    private readonly HashSet<string> _wearPhases = new HashSet<string>();
    /// <summary>
    /// Keyed by protected and exposed flags joined with a colon, for example "True:False"; each
    /// entry holds a window start and the ids sampled in that window.
    /// </summary>
    private readonly Dictionary<string, (float Start, HashSet<string> Ids)> _wearStreams = new Dictionary<string, (float Start, HashSet<string> Ids)>();
    /// <summary>
    /// Health, cumulative loss, bypasses and gates for each rain entry logged by the last Report;
    /// Rain differences against these.
    /// </summary>
    private readonly Dictionary<RainEvidence, (float Health, float Lost, long Bypasses, long Gates)> _reported = new Dictionary<RainEvidence, (float Health, float Lost, long Bypasses, long Gates)>();

    internal bool LogWorldCreatedItems { get; }

    /// <summary>
    /// An entry with no stored baseline starts from its FirstHealth with zero loss, bypasses and
    /// gates, so any positive HealthLost is reported on first sight.
    /// </summary>
    private (float Health, float Lost, long Bypasses, long Gates) Previous(RainEvidence watch) =>
        _reported.TryGetValue(watch, out var value) ? value : (watch.FirstHealth, 0f, 0, 0);

    private bool Enabled => DiagnosticsEnabled;

    internal bool StepsEnabled => Enabled;

    /// <summary>
    /// Per-piece sampling requires the Detailed level; Medium still gets the per-minute summaries.
    /// </summary>
    internal bool DebugEnabled => Enabled && _level == DebugLogLevel.Detailed;

    /// <summary>
    /// The bool overload captures a fixed value, while the policy overload reads policy.Enabled on
    /// every check; both register with the base class through the private constructor.
    /// </summary>
    public WeatherGuardDiagnostics(ManualLogSource logger, bool debug, DebugLogLevel level = DebugLogLevel.Detailed, bool logWorldCreated = true)
        : this(logger, () => debug, level, logWorldCreated) { }

    public WeatherGuardDiagnostics(ManualLogSource logger, DebugLoggingPolicy policy, DebugLogLevel level, bool logWorldCreated)
        : this(logger, () => policy.Enabled, level, logWorldCreated) { }

    private WeatherGuardDiagnostics(ManualLogSource logger, Func<bool> debugEnabled, DebugLogLevel level, bool logWorldCreated)
    {
        _logger = logger;
        _debugEnabled = debugEnabled;
        ConfigureDiagnostics(debugEnabled, logger, "WeatherGuard");
        _level = level;
        LogWorldCreatedItems = logWorldCreated;
    }

    /// <summary>
    /// Debug-level records are dropped while diagnostics are off; higher levels always pass. The
    /// first 8 fields, or 5 when an exception is attached, form the main record, and the rest go to
    /// a verbose follow-up. For example, 10 fields without an error give 8 main fields and 2
    /// additional ones.
    /// </summary>
    private void Write(LogTopic topic, string result, Dictionary<string, object?> fields, LogLevel level = LogLevel.Debug, Exception? error = null)
    {
        if (level == LogLevel.Debug && !DiagnosticsEnabled)
        {
            return;
        }

        LogFields values = fields;
        var essential = error == null ? 8 : 5;

        DiagnosticLog.Write(
            _logger,
            "WeatherGuard",
            topic,
            result,
            values.Take(essential),
            level,
            verbose: false,
            exception: error);

        if (VerboseEnabled &&
            fields.Count > essential)
        {
            DiagnosticLog.Write(
                _logger,
                "WeatherGuard",
                topic,
                Subject(fields, "Additional evidence"),
                values.Skip(essential),
                verbose: true);
        }
    }

    /// <summary>
    /// Builds the verbose heading from the object and prefab fields, falling back to "the preceding
    /// record" when no object id is present.
    /// </summary>
    private static string Subject(Dictionary<string, object?> fields, string evidence)
    {
        fields.TryGetValue("object", out var objectId);
        fields.TryGetValue("prefab", out var prefab);

        return objectId == null
            ? evidence + " for the preceding record."
            : prefab == null
                ? evidence + " for piece " + objectId + "."
                : evidence + " for " + prefab + " (piece " + objectId + ").";
    }

    /// <summary>
    /// Static so it can run before any instance exists; it logs only with debug logging enabled at
    /// the Detailed level, and the second record also needs verbose logging configured.
    /// </summary>
    public static void StartupSettings(ManualLogSource logger, WeatherGuardSettings settings)
    {
        if (!settings.DebugLogging.Enabled ||
            settings.DebugLogLevel.Value != DebugLogLevel.Detailed)
        {
            return;
        }

        if (DiagnosticLog.DebugAvailable(
            logger,
            "WeatherGuard"))
        {
            DiagnosticLog.Write(
                logger,
                "WeatherGuard",
                CoreLogTopics.Config,
                "Loaded settings and processing limits.",
                new LogField[]
                {
                    DiagnosticLog.FieldAlways("rain_protection_enabled", settings.ProtectRain.Value),
                    DiagnosticLog.FieldAlways("underwater_protection_enabled", settings.ProtectUnderwater.Value),
                    ("excluded_prefabs", settings.ExcludedPrefabs.Value),
                    ("debug_log_level", settings.DebugLogLevel.Value),
                    DiagnosticLog.FieldAlways("log_world_created_items", settings.LogWorldCreatedItems.Value),
                    ("maximum_regions", WeatherGuardRules.MaximumRegions),
                    ("maximum_objects", WeatherGuardRules.MaximumObjects),
                    ("maximum_protected", WeatherGuardRules.MaximumProtected)
                });
        }

        if (DiagnosticLog.VerboseConfigured &&
            DiagnosticLog.DebugAvailable(
                logger,
                "WeatherGuard",
                verbose: true))
        {
            DiagnosticLog.Write(
                logger,
                "WeatherGuard",
                CoreLogTopics.Config,
                "Additional evidence for the loaded settings and processing limits.",
                new (string, object?)[]
                {
                    ("roof_check_max_age_s", WeatherGuardExposureTracking.MaximumObservationAgeSeconds),
                    ("roof_probe_limit_per_scan", WeatherGuardDiagnostics.MediumSampleLimit),
                    ("native_wet_timer_threshold_game_s", 60),
                    ("native_weather_damage_percent", 5),
                    ("scope", "eligible_player_built_pieces_in_retained_regions"),
                    ("wetness_source", "server_environment_not_player_local_weather")
                },
                verbose: true);
        }
    }

    /// <summary>
    /// The initial state is false, so a first call with false writes nothing; a limit is written as
    /// a Warning and its clearing as Info, with no diagnostics check.
    /// </summary>
    public void CapacityState(bool limited)
    {
        if (limited == _capacityLimited)
        {
            return;
        }

        _capacityLimited = limited;
        DiagnosticLog.Write(
            _logger,
            "WeatherGuard",
            limited
                ? "Processing capacity reached. Unmanaged pieces retain vanilla processing; see debug status."
                : "Processing capacity limit cleared.",
            limited ? LogLevel.Warning : LogLevel.Info);
    }

    /// <summary>
    /// Polls the rollup first so that an expired window is flushed before this suppression is
    /// counted in the new one; repeat ids within a window are ignored.
    /// </summary>
    public void WeatherDamageSuppressed(ZDOID id, string? prefab = null)
    {
        PollPreventionRollup();
        if (_prevented.Contains(id))
        {
            return;
        }

        if (_prevented.Count < 8192)
        {
            _prevented.Add(id);
        }

        if (_preventionCount++ == 0)
        {
            _singlePiece = id;
            _singlePrefab = prefab;
        }
    }

    public void PollPreventionRollup()
    {
        var now = DiagnosticLog.WallClock();
        // The wall clock moved backwards, so pending counts are flushed as a partial window and a
        // new window starts now.
        if (now < _windowStart)
        {
            FlushPreventions();
            _windowStart = now;
            return;
        }

        if (now - _windowStart < TimeSpan.FromMinutes(10))
        {
            return;
        }

        // At least one full window has passed, so the message says "in the last 10 minutes".
        FlushPreventions(false);

        // Advances the start by whole windows to keep the cadence. For example, 25 minutes elapsed
        // gives ratio 2, so the start moves 20 minutes ahead and the next flush comes 5 minutes
        // later.
        var ratio = (now - _windowStart).Ticks / TimeSpan.FromMinutes(10).Ticks;
        _windowStart = _windowStart.AddTicks(ratio * TimeSpan.FromMinutes(10).Ticks);
    }

    /// <summary>
    /// Writes at most one Info line, naming the piece when exactly one was counted; partial flushes
    /// give the window start as HH:mm. The state is cleared even when nothing was counted.
    /// </summary>
    public void FlushPreventions(bool partial = true)
    {
        if (_preventionCount > 0)
        {
            var subject = _preventionCount == 1
                ? string.IsNullOrEmpty(_singlePrefab) ? "piece " + _singlePiece : _singlePrefab + " (piece " + _singlePiece + ")"
                : _preventionCount + " pieces";
            var window = partial
                ? " since " + _windowStart.ToString("HH:mm", CultureInfo.InvariantCulture)
                : " in the last 10 minutes";
            DiagnosticLog.Write(
                _logger,
                "WeatherGuard",
                "Prevented weather damage to " + subject + window + ".",
                LogLevel.Info);
        }

        _preventionCount = 0;
        _prevented.Clear();
        _singlePiece = ZDOID.None;
        _singlePrefab = null;
    }

    public void InitialAcquisition(int protectedCount)
    {
        if (!Enabled)
        {
            return;
        }

        Write(WeatherGuardLogTopics.Protection, "Acquired initial protection for eligible pieces.",
            new() { ["protected"] = protectedCount });
    }

    /// <summary>
    /// Sorted by key and joined as key:value pairs, for example "a:1,b:2"; an empty dictionary
    /// gives an empty string.
    /// </summary>
    private static string Counts(Dictionary<string, int> counts) =>
        string.Join(",", counts.OrderBy(p => p.Key).Select(p => p.Key + ":" + p.Value));

    /// <summary>
    /// Keeps only reasons whose count grew. For example, current {x:5, y:2} against previous {x:3,
    /// y:2} gives "x:2"; reasons missing from current are ignored.
    /// </summary>
    private static string ReleaseChanges(Dictionary<string, int> current, Dictionary<string, int> previous)
    {
        var change = new Dictionary<string, int>();
        foreach (var reason in current)
        {
            previous.TryGetValue(reason.Key, out var before);
            var delta = Math.Max(0, reason.Value - before);
            if (delta > 0)
            {
                change[reason.Key] = delta;
            }
        }

        return Counts(change);
    }

    /// <summary>
    /// Clamped at zero, so a counter below its baseline reports 0 rather than a negative change.
    /// </summary>
    private static long Delta(long current, long previous) => Math.Max(0, current - previous);

    /// <summary>
    /// The snapshot and the other delegates run only after diagnostics are enabled and one
    /// "summary" reservation succeeds; otherwise the baselines stay unchanged, and the next report
    /// covers the longer span.
    /// </summary>
    public void Report(
        float now,
        Func<WeatherGuardStatus> snapshot,
        Func<IEnumerable<RainEvidence>>? rain = null,
        Func<IEnumerable<ProtectionObservation>>? protection = null,
        Func<Dictionary<string, object?>>? exposure = null)
    {
        if (!Enabled ||
            !_budget.Reserve(
                now,
                "summary",
                1,
                false))
        {
            return;
        }

        var status = snapshot();
        var before = _previous ?? new WeatherGuardStatus();

        var summary = new Dictionary<string, object?>
        {
            ["eligible"] = status.Eligible,
            ["managed"] = status.Protected,
            ["waiting"] = status.Waiting,
            ["wear_calls"] = Delta(status.WearPasses, before.WearPasses),
            ["native_weather_due"] = Delta(status.WeatherGates, before.WeatherGates),
            ["weather_contributions_removed"] = Delta(status.WeatherSuppressed, before.WeatherSuppressed),
            ["confirmed_preventions"] = Delta(status.ConfirmedPreventions, before.ConfirmedPreventions)
        };

        Write(
            CoreLogTopics.Scope,
            "Observed the protection path in the last minute.",
            summary);

        if (VerboseEnabled)
        {
            var changedDecisions = new Dictionary<string, object?>();
            // A decision with no earlier count is compared against 0, because TryGetValue leaves
            // previousCount at its default.
            foreach (var decision in status.Decisions)
            {
                before.Decisions.TryGetValue(decision.Key, out var previousCount);
                changedDecisions[decision.Key] = Delta(decision.Value, previousCount);
            }

            if (exposure != null)
            {
                // Exposure values are copied unchanged and replace any decision delta that has the
                // same key.
                foreach (var value in exposure())
                {
                    changedDecisions[value.Key] = value.Value;
                }
            }

            if (_level == DebugLogLevel.Detailed)
            {
                changedDecisions["waiting_terrain"] = status.WaitingTerrain;
                changedDecisions["waiting_instance"] = status.WaitingInstance;
                changedDecisions["waiting_objects"] = status.WaitingObjects;
                changedDecisions["ready_players"] = status.ReadyPeers;
                changedDecisions["waiting_character"] = status.CharacterWaits;
                changedDecisions["exclusions"] = Counts(status.Exclusions);
                changedDecisions["capacity_limited"] = status.Limited;
                changedDecisions["omitted_messages"] = _budget.TakeOmitted();
            }

            DiagnosticLog.Write(
                _logger,
                "WeatherGuard",
                CoreLogTopics.Scope,
                "Observed supporting protection evidence in the last minute.",
                changedDecisions,
                verbose: true);
        }

        // In Medium mode, rain evidence is not processed and _reported is left as it was, yet the
        // baseline still advances.
        if (_level == DebugLogLevel.Medium)
        {
            _previous = status;
            _lastSummary = now;
            return;
        }

        // Past the Medium check, at most SampleLimit (6) rain entries are taken; the same array is
        // used both for logging and for rebuilding _reported.
        var rainEvidence = rain == null ? Array.Empty<RainEvidence>() : rain().Take(SampleLimit).ToArray();

        if (Enabled)
        {
            Write(
                WeatherGuardLogTopics.Protection,
                "Observed protection and network activity in the last minute.",
                new()
                {
                    ["acquired"] = Delta(status.Acquired, before.Acquired),
                    ["released"] = Delta(status.Released, before.Released),
                    ["release_reasons"] = ReleaseChanges(status.ReleaseTotals, before.ReleaseTotals),
                    ["support_passes"] = Delta(status.SupportPasses, before.SupportPasses),
                    ["native_commands"] = Delta(status.NativeCommands, before.NativeCommands),
                    ["blocked_client_records"] = Delta(status.BlockedData, before.BlockedData),
                    ["prevented_transfers"] = Delta(status.BlockedOwner, before.BlockedOwner),
                    ["owner_losses"] = Delta(status.OwnerLosses, before.OwnerLosses)
                });
        }

        if (VerboseEnabled)
        {
            // interval_s is 0 on the first report because there is no earlier summary time to
            // measure from.
            DiagnosticLog.Write(
                _logger,
                "WeatherGuard",
                WeatherGuardLogTopics.Ownership,
                "Observed supporting ownership and network evidence in the last minute.",
                new (string, object?)[]
                {
                    ("interval_s", _previous == null ? 0 : Math.Max(0, now - _lastSummary)),
                    ("blocked_broadcasts", Delta(status.BlockedBroadcast, before.BlockedBroadcast)),
                    ("routed_commands", Delta(status.Commands, before.Commands)),
                    ("lifetime_release_reasons", Counts(status.ReleaseTotals)),
                    ("lifetime_acquired", status.Acquired),
                    ("lifetime_released", status.Released),
                    ("lifetime_native_weather_due", status.WeatherGates),
                    ("regions", status.Regions),
                    ("nearby_records", status.Nearby),
                    ("distant_records", status.Distant)
                },
                verbose: true);
        }

        // Each entry is logged against the old baselines before they are replaced.
        foreach (var watch in rainEvidence)
        {
            Rain(now, watch);
        }

        // Only entries in this sample keep a baseline; an entry missing from this sample returns
        // later measured from its FirstHealth again.
        _reported.Clear();
        foreach (var watch in rainEvidence)
        {
            _reported[watch] = (watch.Health, watch.HealthLost, watch.WeatherBypasses, watch.Gates);
        }

        _previous = status;
        _lastSummary = now;
    }

    /// <summary>
    /// True only when the key is present and holds a boxed bool set to true.
    /// </summary>
    private static bool Flag(Dictionary<string, object?> fields, string key) =>
        fields.TryGetValue(key, out var value) && value is bool enabled && enabled;

    /// <summary>
    /// Builds a comma-separated list of reasons the weather contribution would not apply, or
    /// "none". A missing environment_wet field counts as unknown conditions, and an underwater
    /// piece is never treated as dry or covered.
    /// </summary>
    private static string Blockers(Dictionary<string, object?> fields, bool owner, bool warmup)
    {
        var blockers = new List<string>();
        if (!owner)
        {
            blockers.Add("not_server_processed");
        }

        if (warmup)
        {
            blockers.Add("warmup");
        }

        if (!fields.ContainsKey("environment_wet"))
        {
            blockers.Add("conditions_unknown");
        }
        else if (!Flag(fields, "environment_wet") && !Flag(fields, "underwater"))
        {
            blockers.Add("server_environment_dry");
        }

        if (Flag(fields, "cached_roof") && !Flag(fields, "underwater"))
        {
            // A cached roof is reported as disagreeing with geometry when the disagreement flag is
            // set or fresh_roof is present and false; otherwise it counts as covered.
            blockers.Add(Flag(fields, "roof_cache_disagrees") ||
                fields.TryGetValue("fresh_roof", out var fresh) && fresh is bool freshRoof && !freshRoof
                    ? "native_roof_cache_disagrees_with_geometry"
                    : "covered");
        }

        if (Flag(fields, "shielded"))
        {
            blockers.Add("shielded");
        }

        if (fields.ContainsKey("health_above_half") && !Flag(fields, "health_above_half"))
        {
            blockers.Add("health_at_or_below_half");
        }

        // Matches only a boxed float; for example, 0.5f adds the blocker and 0.51f does not.
        if (fields.TryGetValue("native_health_fraction", out var fraction) && fraction is float half && half <= 0.5f)
        {
            blockers.Add("health_at_or_below_half");
        }

        if (fields.ContainsKey("removable") && !Flag(fields, "removable"))
        {
            blockers.Add("not_removable");
        }

        if (Flag(fields, "no_building_fall"))
        {
            blockers.Add("no_building_fall");
        }

        return blockers.Count == 0 ? "none" : string.Join(",", blockers);
    }

    /// <summary>
    /// Logs only when cumulative HealthLost exceeds the baseline, and health_lost is the increase;
    /// for example, a stored loss of 10 and a current loss of 25 log 15.
    /// </summary>
    private void Rain(float now, RainEvidence watch)
    {
        var before = Previous(watch);

        if (watch.HealthLost <= before.Lost)
        {
            return;
        }

        if (!Enabled)
        {
            return;
        }

        var evidence = new Dictionary<string, object?>(watch.Identity)
        {
            ["managed"] = watch.Protected,
            ["health_before"] = before.Health,
            ["health_after"] = DiagnosticLog.Kept(watch.Health),
            ["health_lost"] = watch.HealthLost - before.Lost,
            ["weather_cause"] = "unconfirmed"
        };

        Write(
            WeatherGuardLogTopics.Rain,
            "Observed health loss since the previous sample; weather cause is unconfirmed.",
            evidence);

        if (VerboseEnabled)
        {
            DiagnosticLog.Write(
                _logger,
                "WeatherGuard",
                WeatherGuardLogTopics.Rain,
                Subject(watch.Identity, "Rain and health evidence since the previous sample"),
                new (string, object?)[]
                {
                    ("eligibility", watch.Eligibility),
                    ("health_minimum", watch.MinimumHealth),
                    ("weather_contributions_due", Delta(watch.Gates, before.Gates)),
                    ("weather_contributions_removed", Delta(watch.WeatherBypasses, before.Bypasses)),
                    ("lifetime_owner_changes_observed", watch.OwnerChanges),
                    ("lifetime_management_changes_observed", watch.ProtectionChanges)
                },
                verbose: true);
        }
    }

    public void Sample(float now, Func<string> describe) =>
        Sample(now, "acquisition", describe);

    /// <summary>
    /// The text-only describe is wrapped with an empty field set; it is evaluated only after Record
    /// reserves budget.
    /// </summary>
    public void Sample(float now, string stream, Func<string> describe)
    {
        if (DebugEnabled)
        {
            SampleEnabled(now, stream, describe);
        }
    }

    private void SampleEnabled(float now, string stream, Func<string> describe)
    {
        Record(now, stream, () => (describe(), new Dictionary<string, object?>()));
    }

    /// <summary>
    /// The stream name picks both a limiter bucket and a topic; for example, "rain ended" draws on
    /// discovery_samples and logs under Rain. The describe delegate runs only after a reservation
    /// succeeds, so a discovery record filtered out afterwards has still used that reservation.
    /// </summary>
    public void Record(
        float now,
        string stream,
        Func<(string, Dictionary<string, object?>)> describe)
    {
        if (!DebugEnabled)
        {
            return;
        }

        var limiterStream = stream == "acquisition" || stream == "ownership"
            ? "protection_samples"
            : stream.Contains("discovery") || stream == "eligibility" || stream == "rain ended"
                ? "discovery_samples"
                : "evidence_samples";

        var topic = stream == "ownership" ? WeatherGuardLogTopics.Ownership
            : stream.StartsWith("rain", StringComparison.Ordinal) ? WeatherGuardLogTopics.Rain
            : WeatherGuardLogTopics.Protection;

        if (!_budget.Reserve(
            now,
            limiterStream,
            6,
            true))
        {
            return;
        }

        var (text, fields) = describe();
        var reason = fields.TryGetValue("eligibility", out var value) ? value : fields.TryGetValue("reason", out var legacy) ? legacy : null;
        // Discovery and eligibility records are kept when their reason is null or "eligible", and
        // "world-created" is also kept when LogWorldCreatedItems is set.
        if (stream.Contains("discovery") || stream == "eligibility")
        {
            if (reason != null && !Equals(reason, "eligible") &&
                (!LogWorldCreatedItems || !Equals(reason, "world-created")))
            {
                return;
            }
        }

        Write(topic, text, fields);
    }

    /// <summary>
    /// Lets a caller check the native_commands budget before it runs the command and builds the
    /// observation passed to Command.
    /// </summary>
    public bool ReserveCommand(float now) =>
        DebugEnabled && _budget.Reserve(
            now,
            "native_commands",
            6,
            true);

    /// <summary>
    /// Failures are logged at Error even when debug logging is off. A missing or non-string command
    /// becomes an empty string and is named "receiver".
    /// </summary>
    public void Command(WearObservation observation, float? after, bool failed, Exception? error = null)
    {
        if (!DebugEnabled && !failed)
        {
            return;
        }

        var command = observation.Fields.TryGetValue("command", out var value) ? value as string ?? "" : "";
        var handler = command == "RPC_Damage" ? "damage handler"
            : command == "RPC_Repair" ? "repair handler"
            : command == "RPC_Remove" ? "removal handler" : "receiver";

        var evidence = new Dictionary<string, object?>(observation.Identity)
        {
            ["command"] = command,
            ["health_before"] = DiagnosticLog.Kept(observation.Before),
            ["health_after"] = after.HasValue ? DiagnosticLog.Kept(after.Value) : "unavailable",
            ["protection"] = observation.Protected ? "active" : "unknown",
            ["weather_damage"] = "unconfirmed",
            ["object_available_after"] = after.HasValue
        };

        Write(
            WeatherGuardLogTopics.Wear,
            failed ? "Native " + handler + " raised an exception."
                : "Native " + handler + " ran on a protected piece; its health outcome was observed.",
            evidence,
            failed ? LogLevel.Error : LogLevel.Debug,
            error);

        if (VerboseEnabled)
        {
            var event_ = new Dictionary<string, object?>(observation.Fields);
            event_["action"] = failed ? "native_command_failed" : "native_command_executed";
            event_["health_change"] = after == null ? "unavailable"
                : after.Value < observation.Before ? "loss_observed"
                : after.Value > observation.Before ? "increase_observed"
                : "unchanged";
            event_["damage_context"] = "native_command";
            // The command is already in the main record, so it is left out of the verbose copy.
            event_.Remove("command");
            DiagnosticLog.Write(
                _logger,
                "WeatherGuard",
                WeatherGuardLogTopics.Wear,
                Subject(observation.Identity, "Native command evidence"),
                verbose: true,
                fields: event_);
        }
    }

    /// <summary>
    /// Each protected and exposed combination allows up to WearSampleLimit (3) distinct ids per
    /// 60-second window. The window restarts once it expires or time runs backwards. The id is
    /// stored before the evidence_samples reservation, so it counts against the window even when
    /// that reservation fails.
    /// </summary>
    public bool TryWearSample(float now, string id, bool protectedPiece, bool exposed = false)
    {
        if (!DebugEnabled)
        {
            return false;
        }

        var category = protectedPiece + ":" + exposed;
        if (!_wearStreams.TryGetValue(category, out var stream) || now < stream.Start || now - stream.Start >= 60f)
        {
            stream = (now, new HashSet<string>());
        }

        if (stream.Ids.Count >= WearSampleLimit || !stream.Ids.Add(id))
        {
            return false;
        }

        _wearStreams[category] = stream;
        return _budget.Reserve(
            now,
            "evidence_samples",
            6,
            true);
    }

    /// <summary>
    /// A record that did not fail and shows no health loss is logged once per distinct phase until
    /// Reset. Protection is "waiting" for an eligible piece that is not protected, and "excluded"
    /// for any other.
    /// </summary>
    public void Wear(WearObservation observation, float? after, bool failed, Exception? error = null)
    {
        if (!DebugEnabled && !failed)
        {
            return;
        }

        var blockers = Blockers(observation.Fields, observation.Owner, observation.Warmup);
        var phase = blockers + ":" + observation.GateReached + ":" + observation.Suppressed;
        var changed = after.HasValue && after.Value < observation.Before;
        if (!failed && !changed && !_wearPhases.Add(phase))
        {
            return;
        }

        observation.Fields.TryGetValue("eligibility", out var eligibility);
        var evidence = new Dictionary<string, object?>(observation.Identity)
        {
            ["blockers"] = blockers,
            ["protection"] = observation.Protected ? "active"
                : Equals(eligibility, "eligible") ? "waiting" : "excluded",
            ["health_before"] = DiagnosticLog.Kept(observation.Before),
            ["health_after"] = after.HasValue ? DiagnosticLog.Kept(after.Value) : null,
            ["weather_damage"] = "unconfirmed"
        };

        // Precedence is failure, then another owner, then warmup, then a contribution not due, and
        // only then the choice between suppressed and allowed.
        var text = failed ? "Native wear calculation failed."
            : !observation.Owner ? "Wear calculation remained with another owner or was unassigned."
            : observation.Warmup ? "Native wear calculation waited for loading warmup."
            : !observation.GateReached ? "Native weather contribution was not due."
            : observation.Suppressed ? "Removed a due native weather contribution; its health outcome was observed."
            : "Allowed a due native weather contribution; its health outcome was observed.";

        Write(
            WeatherGuardLogTopics.Wear,
            text,
            evidence,
            failed ? LogLevel.Error : LogLevel.Debug,
            error);

        if (VerboseEnabled)
        {
            var event_ = new Dictionary<string, object?>(observation.Fields)
            {
                ["condition_source"] = "server_instance",
                ["protection_reason"] = (object?)(observation.Protected
                    ? "eligible"
                    : Equals(eligibility, "eligible")
                        ? "not_acquired" : eligibility),
                ["action"] = observation.Suppressed ? "weather_contribution_suppressed"
                    : !observation.Owner ? "left_to_native_owner"
                    : !observation.GateReached ? "weather_contribution_not_due"
                    : "native_weather_contribution_allowed",
                ["health_change"] = after == null ? "unavailable"
                    : after.Value < observation.Before ? "loss_observed"
                    : after.Value > observation.Before ? "increase_observed"
                    : "unchanged",
                ["damage_source"] = "unobserved",
                ["managed"] = observation.Protected,
                ["warmup"] = observation.Warmup,
                ["native_weather_contribution_due"] = observation.GateReached,
                ["weather_contribution_suppressed"] = observation.Suppressed
            };
            DiagnosticLog.Write(
                _logger,
                "WeatherGuard",
                WeatherGuardLogTopics.Wear,
                Subject(observation.Identity, "Native wear evidence"),
                verbose: true,
                fields: event_);
        }
    }

    /// <summary>
    /// No enable check applies here, so a requested coverage report is always written at Info. When
    /// nothing was observed, the counts are replaced by an "unknown" sentence.
    /// </summary>
    public void Coverage(CoverageSnapshot s)
    {
        var observed = s.Observed
            ? "Eligible " + s.Eligible + ", protected " + s.Protected + ", waiting " + s.Waiting +
              ", skipped " + s.Skipped + ", unloaded eligible " + s.UnloadedEligible + ". " +
              "Skip reasons: " + Counts(s.SkipReasons) + ". Wait reasons: " + Counts(s.WaitReasons) + ". "
            : "Eligible, protected, waiting and skipped counts are unknown. ";

        DiagnosticLog.Write(
            _logger,
            "WeatherGuard",
            "Requested coverage report (" + s.State + "): " + observed +
            "Scope: retained nearby ready-player regions; observed " + s.Observed + "; scan age " +
            DiagnosticLog.Value(s.ScanAge) + " seconds; " +
            "regions " + s.Regions + ", nearby records " + s.NearbyRecords +
            ", distant records unevaluated " + s.DistantRecords + "; capacity limited " + s.Limited + ". " +
            "Rain protection " + s.RainEnabled + "; underwater protection " + s.UnderwaterEnabled + ". " +
            "The rest of the world is unobserved; weather-damage prevention is not verified.",
            LogLevel.Info);
    }

    public void Dispose() => Reset();

    /// <summary>
    /// Flushes first so pending preventions are written against the old window start before the
    /// window restarts; clearing _previous and _reported makes the next deltas start from zero.
    /// </summary>
    public void Reset()
    {
        FlushPreventions();
        _windowStart = DiagnosticLog.WallClock();
        _capacityLimited = false;
        _budget.Reset();
        _wearStreams.Clear();
        _previous = null;
        _reported.Clear();
        _wearPhases.Clear();
        _lastSummary = 0;
    }
}
