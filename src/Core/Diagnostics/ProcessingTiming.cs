/*
 * Times repeated processing passes for one named component and writes a debug summary at most once
 * every 60 units of the caller's clock. A pass is timed by disposing the object from Measure or
 * MeasureValue. Its duration feeds counters that Complete writes out and clears once the deadline
 * is reached. Stages registered up front are timed with MeasureStage. Each stage sample goes to
 * PerformanceStages under this component's name and, while the policy is enabled, into per-stage
 * totals that are flushed together with the pass summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Core.Diagnostics;

internal sealed class ProcessingTiming
{
    private readonly ManualLogSource _log;
    private readonly string _name;
    private readonly DebugLoggingPolicy _policy;
    /// <summary>
    /// This is the clock value from which the next summary may be written. Starting at 0 lets the
    /// first completed pass write one.
    /// </summary>
    private float _next;
    private int _passes;
    private double _total;
    private double _maximum;
    private Dictionary<string, (long Calls, double Total, double Maximum)> _stages;
    /// <summary>
    /// Keeps registration order, so stage output follows that order.
    /// </summary>
    private List<string> _stageNames;

    public ProcessingTiming(ManualLogSource log, string name, DebugLoggingPolicy policy)
    {
        _log = log;
        _name = name;
        _policy = policy;
    }

    /// <summary>
    /// Returns a heap object, while MeasureValue returns a struct. In both, now is fixed when
    /// timing starts and scope is called only at disposal.
    /// </summary>
    public IDisposable Measure(float now, Func<int> scope)
    {
        return new Measurement(this, now, scope);
    }

    internal TimedScope MeasureValue(float now, Func<int> scope)
    {
        return new TimedScope(this, now, scope);
    }

    /// <summary>
    /// Names are checked one at a time. An invalid name, or a seventeenth distinct stage, throws
    /// after earlier names from the same call are already added. Repeated names are skipped.
    /// </summary>
    internal void RegisterStages(params string[] names)
    {
        _stages ??= new Dictionary<string, (long, double, double)>();
        _stageNames ??= new List<string>();
        foreach (var name in names)
            if (!LogTopic.Valid(name))
                throw new ArgumentException("Invalid processing stage.", nameof(names));
            else if (!_stages.ContainsKey(name))
            {
                if (_stageNames.Count >= 16) throw new ArgumentException("Too many processing stages.", nameof(names));
                _stages.Add(name, default);
                _stageNames.Add(name);
            }
    }

    internal StageScope MeasureStage(string stage)
    {
        // An unregistered stage, or no registration at all, yields a default scope whose Dispose
        // does nothing.
        return _stages?.ContainsKey(stage) == true
            ? new StageScope(this, stage)
            : default;
    }

    private void CompleteStage(string stage, double duration)
    {
        // Every stage sample reaches the process-wide statistics, even when this component's
        // policy is disabled.
        PerformanceStages.Record(_name, stage, duration);
        if (!_policy.Enabled || _stages == null || !_stages.TryGetValue(stage, out var aggregate)) return;
        _stages[stage] = (
            aggregate.Calls + 1,
            aggregate.Total + duration,
            aggregate.Maximum > duration ? aggregate.Maximum : duration);
    }

    private void FlushStages()
    {
        if (_stages == null || _stageNames == null) return;
        // When debug output is unavailable, the totals are neither written nor cleared, so they
        // keep accumulating.
        if (!DiagnosticLog.DebugAvailable(_log, _name)) return;
        var text = new StringBuilder();
        foreach (var stage in _stageNames)
        {
            var value = _stages[stage];
            if (value.Calls == 0) continue;
            if (text.Length > 0) text.Append("; ");
            text.Append(stage).Append(" calls=").Append(value.Calls)
                .Append(" avg/max_ms=")
                .Append((value.Total / value.Calls).ToString("F2", CultureInfo.InvariantCulture))
                .Append('/')
                .Append(value.Maximum.ToString("F2", CultureInfo.InvariantCulture));
            // Each written stage is zeroed. Stages with no calls are skipped.
            _stages[stage] = default;
        }
        if (text.Length > 0)
            DiagnosticLog.Write(_log, _name, CoreLogTopics.Timing,
                "Stage measurements since the previous emitted stage summary: " + text + ".");
    }

    private void Complete(float now, int scope, double duration)
    {
        if (!_policy.Enabled) return;
        _passes++;
        _total += duration;
        _maximum = Math.Max(_maximum, duration);
        // Passes before the deadline only accumulate. For example, with _next at 60, a pass at
        // 59.9 just adds, while one at 60 writes and moves the deadline to 120.
        if (now < _next) return;
        _next = now + 60f;
        // A scope of zero or less suppresses the pass line, but the stage flush and the counter
        // reset below still run.
        if (scope > 0 && DiagnosticLog.DebugAvailable(_log, _name))
            DiagnosticLog.Write(_log, _name, CoreLogTopics.Timing,
                string.Format("{0} passes in the last minute, avg {1} ms, max {2} ms.",
                    _passes, (_total / _passes).ToString("F2", CultureInfo.InvariantCulture),
                    _maximum.ToString("F2", CultureInfo.InvariantCulture)),
                new (string, object)[] { ("scope", scope) });
        FlushStages();
        _passes = 0;
        _total = _maximum = 0;
    }

    internal struct StageScope : IDisposable
    {
        private readonly ProcessingTiming _owner;
        private readonly string _stage;
        private readonly long _started;
        private bool _done;

        internal StageScope(ProcessingTiming owner, string stage)
        {
            _owner = owner;
            _stage = stage;
            _started = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            if (_owner == null || _done) return;
            _done = true;
            _owner.CompleteStage(_stage,
                (Stopwatch.GetTimestamp() - _started) * 1000 / (double)Stopwatch.Frequency);
        }
    }

    internal struct TimedScope : IDisposable
    {
        private readonly ProcessingTiming _owner;
        private readonly Func<int> _scope;
        private readonly float _now;
        private readonly long _started;
        private bool _done;

        internal TimedScope(ProcessingTiming owner, float now, Func<int> scope)
        {
            _owner = owner;
            _scope = scope;
            _now = now;
            _started = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            if (_owner == null || _done) return;
            _done = true;
            // The scope callback runs here at disposal, so it reports the state at the end of the
            // pass.
            _owner.Complete(_now, _scope(),
                (Stopwatch.GetTimestamp() - _started) * 1000 / (double)Stopwatch.Frequency);
        }
    }

    private sealed class Measurement : IDisposable
    {
        private readonly ProcessingTiming _owner;
        private readonly float _now;
        private readonly Func<int> _scope;
        private readonly long _started = System.Diagnostics.Stopwatch.GetTimestamp();
        private bool _done;

        public Measurement(ProcessingTiming owner, float now, Func<int> scope)
        {
            _owner = owner;
            _now = now;
            _scope = scope;
        }

        public void Dispose()
        {
            // Makes a second Dispose a no-op, so each pass is counted once.
            if (_done) return;
            _done = true;
            var duration = (Stopwatch.GetTimestamp() - _started) * 1000 / (double)Stopwatch.Frequency;
            _owner.Complete(_now, _scope(), duration);
        }
    }
}
