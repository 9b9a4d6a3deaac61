/*
 * Keeps the game's automatic raid-location choice but removes candidate points that
 * AFKRaidWatchRules marks for suppression from an activity snapshot. The module subscribes to
 * player presence and creates a controller from Tick only while someone is present and world
 * services are ready. The controller holds an activity lease and the raid patches, filters
 * candidate lists and counts what it sees. The diagnostics class turns those counts into sampled,
 * budgeted log lines. The static Active pointer links the patches to the current controller.
 * Initialize must run before Tick does anything, and Shutdown or Fail tears everything down until
 * the next Initialize.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Scheduling;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players;
using HeimKit.Core.World;

namespace HeimKit.Features.AFKRaidWatch;

public sealed class AFKRaidWatch : IServerModule, IModuleSwitches
{
    private SwitchBinding[] _switches;
    IReadOnlyList<SwitchBinding> IModuleSwitches.Switches =>
        _switches ?? (_switches = new[]
        {
            new SwitchBinding("Enabled", _settings.Enabled),
            new SwitchBinding("Debug logging", _settings.DebugMode, true)
        });
    /// <summary>
    /// A switch change asks for reinitialization, and Initialize begins with Shutdown, so toggling
    /// from any state starts from nothing running.
    /// </summary>
    SwitchApplyMode IModuleSwitches.ApplyMode => SwitchApplyMode.Reinitialize;

    private readonly AFKRaidWatchSettings _settings;
    private readonly ManualLogSource _logger;
    private readonly GameVersionCompatibility _compatibility;
    private readonly PlayerServices _players;
    private AFKRaidWatchController _controller;
    private IDisposable _presenceRegistration;
    /// <summary>
    /// Holds true only after a definite "occupied" report; an unknown (null) presence counts as
    /// empty, so no controller runs on uncertain data.
    /// </summary>
    private bool _occupied;
    private readonly PlayerProcessingNotices _processing;

    public string Name => "AFKRaidWatch";
    public bool IsActive { get; private set; }

    public AFKRaidWatch(ConfigFile config, ManualLogSource logger, PlayerServices players)
    {
        _logger = logger;
        _compatibility = GameVersionCompatibility.Resolve(config, logger);
        _settings = new AFKRaidWatchSettings(config, logger);
        _players = players;
        _processing = new PlayerProcessingNotices(
            logger, Name, () => _settings.DebugLogging.Enabled);
    }

    public void Initialize(string gameVersion)
    {
        // Shutdown runs first so every early return below leaves no subscription, no controller
        // and IsActive false, and Tick then returns immediately.
        Shutdown();
        Log(_settings.Enabled.Value ? "Enabled." : "Disabled.");
        _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
        if (!ModuleFailureProtection.MayStart(Name))
        {
            return;
        }

        if (!_settings.Enabled.Value)
        {
            return;
        }

        if (!_compatibility.Supports(gameVersion))
        {
            Log($"DISABLED: unsupported game version {gameVersion}; " +
                $"required version {_compatibility.RequiredVersion}", LogLevel.Warning);
            return;
        }

        // IsActive is set before subscribing because PresenceChanged ignores reports while
        // inactive; a report delivered during Subscribe is therefore still applied.
        IsActive = true;
        if (_settings.DebugLogging.Enabled)
        {
            Log("Waiting for joined players and dedicated-server world", LogLevel.Debug);
        }
        // Presence reports arrive through PresenceChanged, and subscription errors go to Fail,
        // which disables the whole module.
        _presenceRegistration = _players.Events.Subscribe(
            PresenceChanged, Fail, () => _processing.IsEmptyPaused,
            () => _processing.IsRunning, () => _processing.IsServerReady);
    }

    public void Tick(float now)
    {
        if (!IsActive) return;
        // Turning Enabled off at runtime shuts down fully, and later ticks stop at the IsActive
        // check until Initialize runs again.
        if (!_settings.Enabled.Value) { Shutdown(); return; }
        try
        {
            if (PlayerServices.Ready) _processing.ServerReady();
            // The controller exists only while occupied and world services are ready, and
            // StopController is harmless when none exists, so calling it every tick is fine.
            if (!_occupied)
            {
                StopController();
                return;
            }

            if (!PlayerServices.Ready)
            {
                StopController();
                _processing.Paused("world services unavailable");
                return;
            }

            // StartController does nothing when a controller already exists, so only the first
            // ready tick creates one and later ticks just forward to it.
            StartController();
            _controller?.Tick(now);
        }
        catch (Exception error)
        {
            // Any exception from start, stop or the controller tick disables the module instead of
            // propagating into the game loop.
            Fail(error);
        }
    }

    private void PresenceChanged(bool? occupied)
    {
        _occupied = occupied == true;
        if (!IsActive) return;
        // A true report does nothing here; the next Tick starts the controller once world services
        // are also ready.
        if (!_occupied)
        {
            StopController();
            // Separates a definite empty server from missing presence data, so each case produces
            // its own notice.
            if (occupied != null)
            {
                _processing.EmptyPaused();
            }
            else
            {
                _processing.Unavailable("player presence unavailable");
            }
            return;
        }
    }

    private void StartController()
    {
        if (!_settings.Enabled.Value || _controller != null) return;
        _controller = new AFKRaidWatchController(this, _settings, _logger, _players);
        _processing.Ready();
    }

    private void StopController()
    {
        // The field is cleared before disposal, so a throwing Dispose still leaves no reference,
        // and a later start creates a fresh controller.
        var controller = _controller;
        _controller = null;
        if (controller != null) ModuleScheduler.Current.Forget(controller);
        try
        {
            controller?.Dispose();
        }
        finally
        {
            // Runs in finally so world objects held under the module name are released even when
            // controller disposal throws.
            WorldObjectProvider.Current?.ReleaseOwner(Name);
        }
    }

    internal void Fail(Exception error)
    {
        // Failures reported after shutdown, such as from a callback still running, are ignored, so
        // one failure is recorded once.
        if (!IsActive) return;
        ModuleFailureProtection.Record(Name, error,
            "controller/native callback or runtime processing");
        DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle,
            "Disabled after a runtime failure.", level: LogLevel.Error, exception: error);
        Shutdown();
    }

    private void Log(string message, LogLevel level = LogLevel.Info)
    {
        DiagnosticLog.Write(_logger, Name, message, level);
    }

    public void Shutdown()
    {
        IsActive = false;
        // Presence is forgotten on shutdown, so after Initialize no controller starts until a new
        // occupied report arrives.
        _occupied = false;
        _processing.Reset();
        // The registration is taken out of the field before disposal, so a repeated Shutdown finds
        // nothing left to dispose.
        var registration = _presenceRegistration;
        _presenceRegistration = null;
        ModuleCleanup.Run(
            _logger, Name,
            () => { registration?.Dispose(); },
            StopController);
    }
}

public sealed class AFKRaidWatchController : IDisposable
{
    /// <summary>
    /// Set only after the lease and patches exist. Dispose clears it only if it still points to
    /// this instance, so disposing an older controller never clears a newer one.
    /// </summary>
    internal static AFKRaidWatchController Active { get; private set; }
    internal bool DebugEnabled => _diagnostics.Enabled;

    private readonly AFKRaidWatch _module;
    private readonly ManualLogSource _logger;
    private readonly PlayerServices _players;
    private PlayerActivityService.Lease _lease;
    private AFKRaidWatchPatches _patches;
    private readonly AFKRaidWatchDiagnostics _diagnostics;
    private readonly ObservationCounters _hooks = new();
    private readonly AFKRaidWatchSelectionNotices _selectionNotices;
    private long _candidates;
    private long _suppressed;
    private Models.RaidStartObservation _lastOutcome;
    private Models.RaidScheduleObservation _schedule;

    public AFKRaidWatchController(AFKRaidWatch module, AFKRaidWatchSettings settings,
        ManualLogSource logger, PlayerServices players)
    {
        _module = module;
        _logger = logger;
        _players = players;
        _diagnostics = new AFKRaidWatchDiagnostics(logger, settings.DebugLogging);
        _selectionNotices = new AFKRaidWatchSelectionNotices(logger);
        // If the lease or the patches cannot be created, Dispose releases whatever was acquired
        // and the exception is rethrown, so the module's Tick catch disables the module.
        try
        {
            _lease = players.Activity.Acquire(() => _diagnostics.Enabled);
            _patches = new AFKRaidWatchPatches(logger);
            Active = this;
        }
        catch
        {
            Dispose();
            throw;
        }
        if (DebugEnabled && DiagnosticLog.DebugAvailable(logger, module.Name))
        {
            DiagnosticLog.Write(logger, module.Name, AFKRaidWatchLogTopics.Raids,
                "Registered native raid hooks.", (LogFields)new (string, object)[]
                {
                    ("raid_hooks", _patches.RegisteredHooks)
                }, LogLevel.Debug);
        }
    }

    /// <summary>
    /// Returns the input list unchanged when activity data is unavailable or unreliable. Otherwise
    /// it returns a new list of kept points. For example, three points with one suppressed give two
    /// retained points, add 3 to _candidates and add 1 to _suppressed.
    /// </summary>
    internal System.Collections.Generic.List<UnityEngine.Vector3> Filter(
        RandomEvent ev, System.Collections.Generic.List<UnityEngine.Vector3> points)
    {
        if (_lease == null || !_players.Activity.Available)
        {
            _hooks.Hit("filter_not_ready_native_fallback");
            return points;
        }
        // One snapshot per call, taken before the reliability check, is shared by every point, so
        // all points in a selection are judged on the same data.
        var players = _lease.Service.Snapshot(UnityEngine.Time.unscaledTime);
        if (!_lease.Service.Reliable)
        {
            _hooks.Hit("filter_not_ready_native_fallback");
            return points;
        }
        var retained = new System.Collections.Generic.List<UnityEngine.Vector3>(points.Count);
        foreach (var point in points)
        {
            bool suppressed = AFKRaidWatchRules.Suppress(
                point.x, point.z, ev.m_eventRange, players, out string reason);
            _candidates++;
            if (suppressed) { _suppressed++; _selectionNotices.Excluded(); }
            else retained.Add(point);
            // Diagnostic failures are caught inside the loop, so logging can never change which
            // points are returned.
            if (_diagnostics.Enabled)
            {
                try
                {
                    float now = UnityEngine.Time.unscaledTime;
                    // The local observation is passed as a delegate, so it is read only if Sample
                    // actually logs this point.
                    _diagnostics.Sample(now, ev.m_name, point, suppressed, reason,
                        () => Models.RaidLocalObservation.Read(
                            point.x, point.z, ev.m_eventRange, players));
                }
                catch (Exception error) { _diagnostics.Warning(UnityEngine.Time.unscaledTime, error); }
            }
        }
        return retained;
    }

    /// <summary>
    /// Records at most one schedule observation per second while debug is on. For example, an
    /// observation at 10.0 skips a call at 10.6 and replaces it at 11.0. A clock that moved
    /// backwards also forces a fresh record.
    /// </summary>
    internal void ObserveSchedule(RandEventSystem system, float timer)
    {
        if (!DebugEnabled) return;
        var now = UnityEngine.Time.unscaledTime;
        if (_schedule != null && now >= _schedule.ObservedAt &&
            now - _schedule.ObservedAt < 1f) return;
        _schedule = new Models.RaidScheduleObservation
        {
            ObservedAt = now,
            Timer = timer,
            IntervalMinutes = system.m_eventIntervalMin,
            EventRate = Game.m_eventRate,
            Chance = system.m_eventChance
        };
    }

    internal void NativeCandidates(int records, int points)
    {
        _hooks.Add("native_candidate_records", records);
        _hooks.Add("native_valid_points_before_afk", points);
        // Rejections are records minus valid points, clamped at zero: 5 records with 3 points add
        // 2, and 3 records with 5 points add 0.
        _hooks.Add("native_records_rejected_before_afk", Math.Max(0, records - points));
        if (points == 0) _hooks.Hit("empty_native_candidate_results");
    }

    internal void BeginSelection() => _selectionNotices.Begin();
    internal void EndSelection(bool failed) => _selectionNotices.End(failed);

    internal void Hook(string name) => _hooks.Hit(name);

    internal void ObserveOutcome(Models.RaidStartObservation outcome)
    {
        // Outcomes are kept only while debug is on, because they feed only the diagnostic
        // summaries.
        if (!DebugEnabled) return;
        _lastOutcome = outcome;
        if (outcome.Started) _hooks.Hit("event_starts_observed");
        _diagnostics.Outcome(outcome);
    }

    internal void ObserveStartReturned(
        float now, string origin, string before, string after, bool changed, bool failed)
    {
        _diagnostics.StartReturned(now, origin, before, after, changed, failed);
    }

    internal void ObservationFailed(Exception error)
    {
        _hooks.Hit("diagnostic_probe_failures");
        _diagnostics.Warning(UnityEngine.Time.unscaledTime, error);
    }

    internal void Fail(Exception error) => _module.Fail(error);

    public void Tick(float now)
    {
        // With debug off, the cached outcome and schedule are dropped and reporting state is
        // reset, so re-enabling debug never reports stale observations.
        if (!DebugEnabled)
        {
            _lastOutcome = null;
            _schedule = null;
            _diagnostics.SuspendReports();
            return;
        }
        if (_diagnostics.ReadyToPoll(now))
        {
            // The status is built in a delegate, so counters are gathered only when the summary
            // cadence allows a report.
            _diagnostics.Report(now, () => new Models.RaidWatchStatus
            {
                Connected = _players.Presence.ConnectedCount,
                Candidates = _candidates,
                Suppressed = _suppressed,
                Hooks = _hooks,
                Outcome = _lastOutcome,
                Schedule = _schedule
            });
        }
    }

    public void Dispose()
    {
        _selectionNotices.Reset();
        // Dispose may run from a failed constructor, so every step tolerates fields that were
        // never set.
        if (ReferenceEquals(Active, this)) Active = null;
        var patches = _patches;
        var lease = _lease;
        // Fields are cleared before cleanup, so a second Dispose finds nothing to release.
        _patches = null;
        _lease = null;
        // An incomplete cleanup throws, and StopController then still releases world ownership in
        // its finally block.
        if (!ModuleCleanup.Run(_logger, _module.Name, () => patches?.Dispose(),
            () => lease?.Dispose()))
            throw new InvalidOperationException(
                "Controller cleanup did not complete; paused state cannot be confirmed.");
    }
}

/// <summary>
/// Every log line passes through the inherited budget, and per-point samples are de-duplicated, so
/// busy raid selection cannot flood the log.
/// </summary>
public sealed class AFKRaidWatchDiagnostics : FeatureDiagnostics
{
    public bool Enabled => DiagnosticsEnabled;

    private readonly ManualLogSource _log;
    private readonly DebugLoggingPolicy _policy;
    private readonly SummaryCadence _summary = new();
    /// <summary>
    /// Counts samples skipped because their reason had not changed, and the next full summary
    /// drains it.
    /// </summary>
    private long _unchanged;
    /// <summary>
    /// Starts at negative infinity so the first diagnostic warning is always written.
    /// </summary>
    private float _lastWarning = float.NegativeInfinity;
    /// <summary>
    /// Keyed by event name and the point's x and z, and holds the last reason logged for that
    /// point.
    /// </summary>
    private readonly Dictionary<(string, float, float), string> _candidateStates = new();
    public AFKRaidWatchDiagnostics(ManualLogSource log, DebugLoggingPolicy policy)
    {
        _log = log; _policy = policy;
        ConfigureDiagnostics(() => policy.Enabled, log, "AFKRaidWatch");
    }

    private void Write(LogTopic topic, string message, LogFields fields = default,
        LogLevel level = LogLevel.Debug, bool verbose = false)
    {
        DiagnosticLog.Write(_log, "AFKRaidWatch", topic, message, fields, level, verbose);
    }

    public void SuspendReports()
    {
        _candidateStates.Clear();
        _summary.Reset();
    }

    public bool ReadyToPoll(float now) => Enabled && _summary.PollReady(now);

    public void Report(float now, Func<Models.RaidWatchStatus> snapshot)
    {
        if (!Enabled)
        {
            _candidateStates.Clear();
            _summary.Reset();
            return;
        }
        if (!_summary.CanPoll(now)) return;
        var status = snapshot();
        // With no connected players or no evaluated candidates, the summary cadence resets and
        // nothing is written.
        if (status.Connected == 0 || status.Candidates == 0) { _summary.Reset(); return; }
        // Null outcome fields interpolate as empty text, so 12 candidates with 4 excluded and no
        // outcome give the key "12:4::::".
        var key = $"{status.Candidates}:{status.Suppressed}:" +
            $"{status.Outcome?.Outcome}:{status.Outcome?.Current}:" +
            $"{status.Outcome?.Requested}:{status.Outcome?.Origin}";
        if (!_summary.ShouldEmit(now, key)) return;
        // When the key matches the last emitted one, only a short "unchanged" line with the
        // outcome age is written.
        if (!_summary.Changed)
        {
            Write(CoreLogTopics.Scope, "Relevant observations remain unchanged.",
                (LogFields)new (string, object)[] { ("observation_age_s",
                    status.Outcome == null ? (float?)null :
                    Math.Max(0f, now - status.Outcome.ObservedAt)),
                    ("omitted_messages", _budget.TakeOmitted()) });
            return;
        }
        Write(CoreLogTopics.Scope, "Evaluated automatic raid locations in the last minute.",
            (LogFields)new (string, object)[] {
                ("lifetime_candidates_evaluated", status.Candidates),
                ("lifetime_candidates_excluded", status.Suppressed),
                ("native_event_outcome", status.Outcome?.Outcome ?? "not_observed"),
                ("native_event_origin", status.Outcome?.Origin ?? "unknown"),
                ("native_event_outcome_age_s", status.Outcome == null ? (float?)null :
                    Math.Max(0f, now - status.Outcome.ObservedAt)),
                ("cause", "unknown"),
                ("unchanged_candidate_samples", TakeUnchanged()),
                ("omitted_messages", _budget.TakeOmitted())
            });
        // Hook counts have their own budget reservation, so this line can be dropped while the
        // summary above is still written.
        if (_budget.Reserve(now, "hook_activity", 1, false))
            Write(AFKRaidWatchLogTopics.Raids,
                "Observed native raid selection in the last minute.",
                (LogFields)new (string, object)[] {
                    ("lifetime_raid_hook_counts", status.Hooks?.Format() ?? "not_observed"),
                    ("native_schedule_gate", status.Schedule?.Gate),
                    ("native_schedule_age_s", status.Schedule == null ? (float?)null :
                        Math.Max(0f, now - status.Schedule.ObservedAt)),
                    ("chance_roll", "unobserved")
                });
    }

    private long TakeUnchanged()
    {
        long value = _unchanged;
        _unchanged = 0;
        return value;
    }

    public void Sample(float now, string name, UnityEngine.Vector3 point,
        bool suppressed, string reason,
        Func<Models.RaidLocalObservation> population = null)
    {
        if (!DiagnosticsEnabled) return;
        var key = (name, point.x, point.z);
        // A point already logged with the same reason is only counted, so repeated selections of a
        // stable location stay quiet.
        if (_candidateStates.TryGetValue(key, out string state) && state == reason)
        {
            _unchanged++;
            return;
        }
        // The budget is checked before the state is stored, so a point dropped by the budget is
        // not remembered and can be logged on a later call.
        if (!_budget.Reserve(now, "raid_candidates", 6, true)) return;
        // The state map is cleared entirely at 256 entries, so previously seen points may be
        // logged once more after that.
        if (_candidateStates.Count >= 256) _candidateStates.Clear();
        _candidateStates[key] = reason;
        Models.RaidLocalObservation local = null;
        // Nearby-player evidence is read only for points that are actually logged. A failure
        // becomes a rate-limited warning, and the verbose fields then log as null.
        try { local = population?.Invoke(); }
        catch (Exception error) { Warning(now, error); }
        Write(AFKRaidWatchLogTopics.Raids,
            suppressed
                ? "Automatic raid location excluded: all nearby players inferred idle"
                : "Native raid location retained",
            (LogFields)new (string, object)[] {
                ("event", name),
                ("x", point.x),
                ("y", point.y),
                ("z", point.z),
                ("suppressed", suppressed),
                ("reason", reason),
                ("raid_started", "not_observed"),
                ("native_candidate_eligible", true)
            });
        if (VerboseEnabled)
            Write(AFKRaidWatchLogTopics.Raids,
                $"Nearby player evidence for raid location {name}.",
                (LogFields)new (string, object)[] {
                    ("native_event_range_m", local?.Range),
                    ("unknown_actors", local?.Unknown),
                    ("dungeon_actors", local?.Dungeon),
                    ("outside_actors", local?.Outside),
                    ("nearby_idle", local?.NearbyIdle),
                    ("nearby_active", local?.NearbyActive),
                    ("nearby_bed", local?.NearbyBed),
                    ("nearby_dead_or_loading", local?.NearbyDead)
                }, verbose: true);
    }

    public void Outcome(Models.RaidStartObservation outcome)
    {
        // The observation's own timestamp is used for the budget, which this method shares with
        // StartReturned under "raid_outcomes".
        if (!DiagnosticsEnabled || !_budget.Reserve(outcome.ObservedAt, "raid_outcomes",
            6, true)) return;
        Write(AFKRaidWatchLogTopics.Raids,
                "Observed the native event setter outcome.", (LogFields)new (string, object)[] {
                    ("outcome", outcome.Outcome),
                    ("requested_event", outcome.Requested),
                    ("current_event", outcome.Current),
                    ("state_changed", outcome.StateChanged),
                    ("native_exception", outcome.Failed),
                    ("origin", outcome.Origin),
                    ("cause", "unknown"),
                    ("enemy_spawns", "unobservable_here")
                });
        if (VerboseEnabled)
            Write(AFKRaidWatchLogTopics.Raids,
                    $"Event setter evidence for outcome {outcome.Outcome}.",
                    (LogFields)new (string, object)[] { ("clients_acknowledged", "unobservable") },
                    verbose: true);
    }

    public void StartReturned(float now, string origin, string before, string after,
        bool changed, bool failed)
    {
        if (!DiagnosticsEnabled || !_budget.Reserve(now, "raid_outcomes", 6, true)) return;
        Write(AFKRaidWatchLogTopics.Raids, "The native random-event start request returned.",
            (LogFields)new (string, object)[]{("outcome", failed ? "native_exception" :
                changed ? "server_event_state_changed" : "no_event_state_change"),
                ("origin", origin),("before_event", before),("after_event", after),
                ("cause", "unknown"),("enemy_spawns", "unobservable_here")});
    }

    public void Warning(float now, Exception error)
    {
        // Warnings are limited to one per 300 seconds: a warning at 100 suppresses further ones
        // until 400, and a clock earlier than the last warning lets the next one through.
        if (now >= _lastWarning && now - _lastWarning < 300f)
            return;
        _lastWarning = now;
        Write(CoreLogTopics.Lifecycle,
            "Diagnostic observation unavailable; native behavior unchanged: " +
            error.Message, level: LogLevel.Warning);
    }
}

public static class AFKRaidWatchLogTopics
{
    public static readonly LogTopic Raids = new("raids");
}
