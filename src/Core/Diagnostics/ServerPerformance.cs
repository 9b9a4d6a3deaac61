/*
 * Collects timing and load figures for the server update loop and writes them as one debug summary
 * per window of 60, measured in the units of the now value passed to EndUpdate. Each update calls
 * BeginUpdate, passes the returned timestamp to Module for every module tick, and passes it to
 * EndUpdate when finished. EndUpdate accumulates window totals and, once the window elapses,
 * drains the shared Counter instances, logs the summary when verbose diagnostics allow it, and
 * resets the window. Counters are fed from scopes created by Measure or MeasureNativeContext and
 * use Interlocked operations, while most other static fields are updated without it. Reset returns
 * everything to the state before the first update.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Scheduling;

namespace HeimKit.Core.Diagnostics;

internal static class ServerPerformance
{
    /// <summary>
    /// Thread-safe accumulator of call count, total ticks and maximum ticks, drained by Take.
    /// </summary>
    internal sealed class Counter
    {
        long _calls;
        long _ticks;
        long _maximum;

        internal bool Add(long ticks)
        {
            Interlocked.Increment(ref _calls);
            Interlocked.Add(ref _ticks, ticks);
            // Compare-and-swap loop that retries while ticks still exceeds the stored maximum, so
            // a concurrent larger value wins. Returns true only when this call set the new
            // maximum.
            for (var observed = Interlocked.Read(ref _maximum); ticks > observed;)
            {
                var replaced = Interlocked.CompareExchange(ref _maximum, ticks, observed);
                if (replaced == observed) return true;
                observed = replaced;
            }

            return false;
        }

        /// <summary>
        /// Each field is swapped to zero separately and converted to milliseconds, so the counter
        /// starts the next window empty.
        /// </summary>
        internal (long Calls, double TotalMilliseconds, double MaximumMilliseconds) Take()
            => (Interlocked.Exchange(ref _calls, 0), Milliseconds(Interlocked.Exchange(ref _ticks, 0)),
                Milliseconds(Interlocked.Exchange(ref _maximum, 0)));
    }

    internal static readonly Counter LogFormat = new();
    internal static readonly Counter LogListeners = new();
    internal static readonly Counter NativeContext = new();
    internal static readonly Counter OwnershipAttempts = new();
    internal static readonly Counter SourceRequests = new();
    internal static readonly Counter RefreshGroups = new();
    internal static readonly Counter RetryDeferrals = new();
    internal static readonly Counter SceneMaintenance = new();
    internal static readonly Counter SceneRetention = new();
    internal static readonly Counter ScenePass = new();
    internal static readonly Counter SaveGuardFallbacks = new();
    internal static readonly Counter CandidateTrims = new();
    internal static readonly Counter CandidateFallbacks = new();
    /// <summary>
    /// Largest candidate record and cell counts seen in the current window; updated without
    /// Interlocked.
    /// </summary>
    static int _candidateRecordsMax, _candidateCellsMax;

    internal static void Candidates(int records, int cells)
    {
        if (records > _candidateRecordsMax) _candidateRecordsMax = records;
        if (cells > _candidateCellsMax) _candidateCellsMax = cells;
    }
    /// <summary>
    /// _lastUpdate is the Stopwatch timestamp of the latest BeginUpdate, where 0 means no update
    /// since Reset; _nextReport is the clock value at which the window ends, where 0 means no
    /// window has started.
    /// </summary>
    static long _lastUpdate;
    static float _nextReport;
    static int _updates, _stalls;
    static double _moduleMax;
    static string _module = "none";
    /// <summary>
    /// Window figures: _workMax and _workTotal cover measured time per update, and _gapMax is the
    /// longest interval between BeginUpdate calls.
    /// </summary>
    static double _workMax, _workTotal, _gapMax;
    static int _gen0, _gen1, _gen2;
    static int _playersMax, _recordsMax, _instancesMax, _regionsMax;
    static long _lastDeferrals, _lastCombatDeferrals;
    static int _combatUpdates, _bossUpdates, _raidUpdates;
    static string _logFeature = "none", _logTopic = "lifecycle";
    static double _cpu, _updateModuleMax;
    static string _updateModule = "none", _previousModule = "none", _gapModule = "none";
    /// <summary>
    /// Figures of the previous update, copied into the _gap fields when the interval that follows
    /// it becomes the window's longest.
    /// </summary>
    static double _previousWork, _previousModuleMax, _gapWork, _gapModuleMax;
    /// <summary>
    /// Stopwatch ticks spent on optional output during the current update; cleared by BeginUpdate.
    /// </summary>
    static long _optionalLogTicks;

    internal static double CurrentInterval { get; private set; }
    internal static int UpdateCollections { get; private set; }
    internal static long UpdateSequence { get; private set; }

    /// <summary>
    /// Remembers the subject named in the next report; EndUpdate restores the defaults after
    /// reporting.
    /// </summary>
    internal static void SlowestListener(string feature, string topic)
    {
        _logFeature = feature;
        _logTopic = topic;
    }

    /// <summary>
    /// Describes the slowest module of the current update together with the scheduler's cumulative
    /// deferral totals.
    /// </summary>
    internal static string ContextWork() => "shared_frame_module=" + _updateModule + " max_ms=" +
        F(_updateModuleMax) + " deferrals_total=" + ModuleScheduler.Current.Deferrals +
        " combat_deferrals_total=" + ModuleScheduler.Current.CombatDeferrals;

    /// <summary>
    /// Optional output gets a budget of 2 ms per update: true before the first update, then only
    /// while the ticks recorded through OptionalOutput since the last BeginUpdate stay below 2 ms.
    /// </summary>
    internal static bool OptionalOutputAvailable => _lastUpdate == 0 ||
        Milliseconds(Interlocked.Read(ref _optionalLogTicks)) < 2;

    internal static void OptionalOutput(long elapsed) =>
        Interlocked.Add(ref _optionalLogTicks, elapsed);

    /// <summary>
    /// Converts Stopwatch ticks using Stopwatch.Frequency; at 10,000,000 ticks per second, 25,000
    /// ticks is 2.5 ms.
    /// </summary>
    internal static double Milliseconds(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Draining each counter with Take discards its data, and the GC counts are captured as the
    /// baseline for the first window's deltas.
    /// </summary>
    internal static void Reset()
    {
        _lastUpdate = 0;
        _nextReport = 0;
        _updates = _stalls = 0;
        CurrentInterval = 0;
        UpdateSequence = 0;
        UpdateCollections = GC.CollectionCount(0);
        PerformanceStages.EndArrivalFrame(null);
        _optionalLogTicks = 0;
        _cpu = _moduleMax = _workMax = _workTotal = _gapMax = 0;
        _module = _gapModule = _previousModule = _updateModule = _logFeature = "none";
        _logTopic = "lifecycle";
        _gapModuleMax = _gapWork = _previousModuleMax = _previousWork =
            _updateModuleMax = 0;
        _gen0 = GC.CollectionCount(0);
        _gen1 = GC.CollectionCount(1);
        _gen2 = GC.CollectionCount(2);
        LogFormat.Take();
        LogListeners.Take();
        NativeContext.Take();
        OwnershipAttempts.Take();
        SourceRequests.Take();
        RefreshGroups.Take();
        RetryDeferrals.Take();
        SceneMaintenance.Take();
        SceneRetention.Take();
        ScenePass.Take();
        PerformanceStages.Reset();
        SaveGuardFallbacks.Take();
        CandidateTrims.Take();
        CandidateFallbacks.Take();
        _candidateRecordsMax = _candidateCellsMax = 0;
        _raidUpdates = _bossUpdates = _combatUpdates = 0;
        _lastCombatDeferrals = 0;
        _regionsMax = _instancesMax = _recordsMax = _playersMax = 0;
        _lastDeferrals = 0;
    }

    /// <summary>
    /// Returns the start timestamp that the caller hands to Module and EndUpdate. CurrentInterval
    /// is the time since the previous BeginUpdate, or 0 for the first update after Reset.
    /// </summary>
    internal static long BeginUpdate()
    {
        var now = Stopwatch.GetTimestamp();
        UpdateSequence++;
        UpdateCollections = GC.CollectionCount(0);
        CurrentInterval = _lastUpdate == 0 ? 0 : Milliseconds(now - _lastUpdate);
        Interlocked.Exchange(ref _optionalLogTicks, 0);
        if (_lastUpdate != 0)
        {
            var gap = Milliseconds(now - _lastUpdate);
            // When this interval is the window's longest, the figures of the update that preceded
            // it are stored with it. For example, a 300 ms gap after a 12 ms update stores 12 ms
            // and that update's slowest module.
            if (gap > _gapMax)
            {
                _gapMax = gap;
                _gapWork = _previousWork;
                _gapModule = _previousModule;
                _gapModuleMax = _previousModuleMax;
            }

            // Intervals of 250 ms or more count as stalls in the report.
            if (gap >= 250) _stalls++;
        }

        // The per-update slowest module restarts here, and Module fills it in during this update.
        _updateModuleMax = 0;
        _updateModule = "none";
        _lastUpdate = now;
        return now;
    }

    /// <summary>
    /// started is the timestamp taken just before the module ran; the elapsed time feeds the stage
    /// report, the window-wide maximum and the current update's maximum.
    /// </summary>
    internal static void Module(string name, long started)
    {
        var elapsed = Milliseconds(Stopwatch.GetTimestamp() - started);
        PerformanceStages.Record(name, "module_tick", elapsed);
        if (elapsed > _moduleMax) { _module = name; _moduleMax = elapsed; }
        if (elapsed > _updateModuleMax) { _updateModule = name; _updateModuleMax = elapsed; }
    }

    /// <summary>
    /// started comes from BeginUpdate, and now is the caller's clock, compared with _nextReport in
    /// the same units. A null players value counts as 0.
    /// </summary>
    internal static void EndUpdate(long started, float now, ManualLogSource log, int? players,
        int records, int instances, int regions)
    {
        var elapsed = Milliseconds(Stopwatch.GetTimestamp() - started);
        _updates++;
        _workTotal += elapsed;
        _workMax = Math.Max(_workMax, elapsed);
        if (ModuleScheduler.Current.Combat.Active(now))
        {
            _combatUpdates++;
            if (ModuleScheduler.Current.Combat.Boss) _bossUpdates++;
            if (ModuleScheduler.Current.Combat.Raid) _raidUpdates++;
        }

        _previousWork = elapsed;
        _previousModule = _updateModule;
        _previousModuleMax = _updateModuleMax;
        _playersMax = Math.Max(_playersMax, players ?? 0);
        _recordsMax = Math.Max(_recordsMax, records);
        _instancesMax = Math.Max(_instancesMax, instances);
        _regionsMax = Math.Max(_regionsMax, regions);
        // The first call after Reset only opens the window; with verbose diagnostics it also takes
        // a CPU sample, so the first report shows CPU used during the window rather than since
        // process start.
        if (_nextReport == 0)
        {
            // Start a complete sampling interval.
            _nextReport = now + 60f;
            if (DiagnosticsSettings.VerboseEnabled) _ = SampleProcess(out _, out _);
            return;
        }

        // Every call before the window ends only accumulates.
        if (now < _nextReport) return;
        _nextReport = now + 60f;
        // All counters are drained whether or not anything is logged, so each window reports only
        // its own work.
        var log_time = LogFormat.Take();
        var listener_time = LogListeners.Take();
        var native_time = NativeContext.Take();
        var log_subject = _logFeature + "." + _logTopic;
        _logFeature = "none";
        _logTopic = "lifecycle";
        var ownership = OwnershipAttempts.Take();
        var source = SourceRequests.Take();
        var groups = RefreshGroups.Take();
        var retry_deferrals = RetryDeferrals.Take();
        var scene_maintenance = SceneMaintenance.Take();
        var scene_retention = SceneRetention.Take();
        var scene_pass = ScenePass.Take();
        var guard_fallbacks = SaveGuardFallbacks.Take();
        var candidate_trims = CandidateTrims.Take();
        var candidate_fallbacks = CandidateFallbacks.Take();
        // Scheduler deferral totals are cumulative, so the report shows the difference from the
        // previous window, clamped at zero.
        var deferrals = ModuleScheduler.Current.Deferrals;
        var combat_deferrals = ModuleScheduler.Current.CombatDeferrals;
        var gen0 = GC.CollectionCount(0);
        var gen1 = GC.CollectionCount(1);
        var gen2 = GC.CollectionCount(2);
        if (DiagnosticsSettings.VerboseEnabled)
        {
            var sampled = SampleProcess(out var cpu, out var workingSet);
            // The summary is written only when the window saw players, stalls or save guard
            // fallbacks and the debug channel accepts it.
            if ((_playersMax > 0 || _stalls > 0 || guard_fallbacks.Calls > 0) &&
                DiagnosticLog.DebugAvailable(log, "HeimKit", true, 1))
            {
                var host = sampled ? " Process CPU " + F(cpu) + " ms." : "";
                // Shifting by 20 converts bytes to MiB; for example, 536,870,912 bytes gives 512.
                if (workingSet > 0) host += " Working set " + (workingSet >> 20) + " MiB.";
                // The average divides by _updates, which is at least 1 here because this call
                // incremented it. GC figures are collection counts since the previous window's
                // baseline.
                DiagnosticLog.Write(log, "HeimKit", CoreLogTopics.Timing, "Performance window: " + _updates +
                    " updates; update interval max " + F(_gapMax) +
                    " ms, intervals >=250 ms " + _stalls + "; measured HeimKit avg/max " +
                    F(_workTotal / _updates) + "/" + F(_workMax) + " ms; slowest module " +
                    _module + " " + F(_moduleMax) + " ms; scope maxima players/regions/frame records/instances " +
                    _playersMax + "/" + _regionsMax + "/" + _recordsMax + "/" + _instancesMax +
                    ". Native context calls/max " + native_time.Calls + "/" +
                    F(native_time.MaximumMilliseconds) + " ms; log records " + listener_time.Calls +
                    ", format/listener max " + F(log_time.MaximumMilliseconds) + "/" +
                    F(listener_time.MaximumMilliseconds) + " ms, slowest listener subject " +
                    log_subject + "; ownership/source requests/refresh groups/retry deferrals " +
                    ownership.Calls + "/" + source.Calls + "/" + groups.Calls + "/" +
                    retry_deferrals.Calls + "; largest update interval followed measured HeimKit " +
                    F(_gapWork) + " ms (module " + _gapModule + " " + F(_gapModuleMax) +
                    " ms); scene pass/maintenance/retention max " + F(scene_pass.MaximumMilliseconds) + "/" + F(scene_maintenance.MaximumMilliseconds) + "/" + F(scene_retention.MaximumMilliseconds) + " ms; combat pressure/boss updates " + _combatUpdates + "/" + _bossUpdates + ", combat deferrals " + Math.Max(0, combat_deferrals - _lastCombatDeferrals) + "; raid-paused updates " + _raidUpdates + "; native save guard fallbacks " + guard_fallbacks.Calls +
                    "; candidate records/cells max " + _candidateRecordsMax + "/" + _candidateCellsMax +
                    ", trimmed cells " + candidate_trims.Calls + ", selection fallbacks " +
                    candidate_fallbacks.Calls + "; cooperative deferrals " +
                    Math.Max(0, deferrals - _lastDeferrals) + ". Managed memory " +
                    (GC.GetTotalMemory(false) >> 20) + " MiB; GC collections " +
                    (gen0 - _gen0) + "/" + (gen1 - _gen1) + "/" + (gen2 - _gen2) + "." + host,
                    default, LogLevel.Debug);
            }
        }

        // The stage report runs every window, whatever the verbose setting; the window figures and
        // baselines are reset afterwards.
        PerformanceStages.Report(log);
        _updates = _stalls = 0;
        _moduleMax = _workMax = _workTotal = _gapMax = 0;
        _module = "none";
        _gen0 = gen0;
        _gen1 = gen1;
        _gen2 = gen2;
        _regionsMax = _instancesMax = _recordsMax = _playersMax = 0;
        _lastDeferrals = deferrals;
        _candidateRecordsMax = _candidateCellsMax = 0;
        _raidUpdates = _bossUpdates = _combatUpdates = 0;
        _lastCombatDeferrals = combat_deferrals;
    }

    /// <summary>
    /// Two decimals in the invariant culture; for example, 3.14159 becomes 3.14.
    /// </summary>
    static string F(double value) => value.ToString("F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// CPU is the processor time used since the previous successful sample, kept in _cpu. On the
    /// listed exceptions both outputs stay 0 and the baseline is unchanged.
    /// </summary>
    static bool SampleProcess(out double cpu, out long memory)
    {
        cpu = 0;
        memory = 0;
        try
        {
            using var current = Process.GetCurrentProcess();
            var total = current.TotalProcessorTime.TotalMilliseconds;
            cpu = Math.Max(0, total - _cpu);
            _cpu = total;
            memory = current.WorkingSet64;
            return true;
        }
        catch (Exception exception) when (exception is NotSupportedException or Win32Exception
                                              or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Disposable timer for native context work whose Dispose records the elapsed ticks in
    /// NativeContext.
    /// </summary>
    internal struct NativeScope : IDisposable
    {
        readonly long _started;
        bool _done;

        /// <summary>
        /// The parameterless struct constructor stamps the start time.
        /// </summary>
        public NativeScope()
        {
            _started = Stopwatch.GetTimestamp();
            _done = false;
        }

        public void Dispose()
        {
            // Prevents a second Dispose on the same instance from adding the interval twice.
            if (_done) return;
            _done = true;
            NativeContext.Add(Stopwatch.GetTimestamp() - _started);
        }
    }

    /// <summary>
    /// The returned scope records its elapsed time in NativeContext when disposed, for example at
    /// the end of a using block.
    /// </summary>
    internal static NativeScope MeasureNativeContext() => new();

    /// <summary>
    /// Works like NativeScope but records into the counter passed to Measure.
    /// </summary>
    internal struct WorkScope : IDisposable
    {
        readonly Counter _counter;
        readonly long _started;
        bool _done;

        internal WorkScope(Counter counter)
        {
            _counter = counter;
            _started = Stopwatch.GetTimestamp();
            _done = false;
        }

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            _counter.Add(Stopwatch.GetTimestamp() - _started);
        }
    }

    /// <summary>
    /// Creates a WorkScope that times from now until Dispose and then adds one call to counter.
    /// </summary>
    internal static WorkScope Measure(Counter counter) => new(counter);
}
