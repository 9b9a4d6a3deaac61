/*
 * Writes rate-limited debug summaries for the door controller: one for each scan and one for
 * results. Each is written at most once per 60 s, and only when its figures differ from the last
 * logged ones. Pass timing goes to a ProcessingTiming helper.
 */
using System;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;

namespace HeimKit.Features.DoorKeeper;

internal sealed class DoorKeeperDiagnostics : FeatureDiagnostics
{
    private readonly ManualLogSource _log;
    private readonly ProcessingTiming _timing;
    private readonly DebugLoggingPolicy _policy;
    private long _last;
    private readonly ScheduleToken _next = new();
    private (int Doors, int Delayed, int Occupied, bool Ready, string Reason)? _lastScan;
    /// <summary>
    /// Starts at -1 so the first nonzero scope differs from it.
    /// </summary>
    private int _scope = -1;
    private readonly ScheduleToken _nextScan = new();
    public IDisposable Measure(float now, Func<int> scope) => _timing.Measure(now, scope);

    public DoorKeeperDiagnostics(ManualLogSource log, DebugLoggingPolicy policy)
    { _log = log; _policy = policy; ConfigureDiagnostics(() => policy.Enabled, log, nameof(DoorKeeper)); _timing = new ProcessingTiming(log, nameof(DoorKeeper), policy); }
    public void Scan(float now, int records, int doors, int delayed, int occupied, bool ready,
        string reason = null, ZDOID? blocking = null)
    {
        var scan = (doors, delayed, occupied, ready, reason);
        // Skips when diagnostics are off, the scope has no records, the 60 s wait hasn't passed,
        // or all compared figures match the last logged scan. Record count and blocking object
        // aren't compared.
        if (!DiagnosticsEnabled || records == 0 || !_nextScan.Ready(now) ||
            (_lastScan.HasValue && _lastScan.Value.Doors == scan.doors &&
             _lastScan.Value.Delayed == scan.delayed && _lastScan.Value.Occupied == scan.occupied &&
             _lastScan.Value.Ready == scan.ready && _lastScan.Value.Reason == scan.reason))
            return;
        // The schedule and last scan are updated before the debug-availability check, so a write
        // that is suppressed there still uses up the slot.
        _nextScan.Postpone(now, 60f);
        _lastScan = scan;
        if (DiagnosticLog.DebugAvailable(_log, nameof(DoorKeeper), false))
            DiagnosticLog.Write(_log, nameof(DoorKeeper), CoreLogTopics.Scope, $"Evaluated door eligibility this pass.",
                (LogFields)new (string, object)[]
                {
                    ("records", records), ("doors", doors), ("delay_wait", delayed), ("occupied", occupied),
                    ("context_ready", ready), ("context_reason", reason), ("blocking_object", blocking)
                },
                LogLevel.Debug);
    }
    public void Result(float now, int count, long total, int scope)
    {
        // Example: last logged total 3 and scope 4. A pass with total 3 and scope 0 or 4 is
        // skipped, while scope 5 or total 4 is logged once the wait is over.
        if (!DiagnosticsEnabled || (scope == 0 && total == _last) || (scope == _scope && total == _last) || !_next.Ready(now)) return;
        _next.Postpone(now, 60f);
        _last = total;
        _scope = scope;
        if (DiagnosticLog.DebugAvailable(_log, nameof(DoorKeeper), false))
            DiagnosticLog.Write(_log, nameof(DoorKeeper), CoreLogTopics.Scope, $"Processing scope or results changed this pass.",
                (LogFields)new (string, object)[] { ("scope", scope), ("results", count), ("lifetime_results", total) },
                LogLevel.Debug);
    }
}
public static class DoorKeeperLogTopics
{
    public static readonly LogTopic Doors = new("doors");
}
