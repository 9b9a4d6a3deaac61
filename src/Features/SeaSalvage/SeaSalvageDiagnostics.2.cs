/*
 * Produces SeaSalvage debug output. Measure forwards to ProcessingTiming, and Scan, Transfer and
 * Result write only when diagnostics are enabled and debug output is available. Scan and Result
 * each use their own ScheduleToken, so each logs at most once per 60-second window. Result also
 * skips passes whose results have not changed since its last entry. Transfer is gated by
 * _budget.Reserve under the "transfers" key.
 */
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Scheduling;
using System;
using BepInEx.Logging;

namespace HeimKit.Features.SeaSalvage;

internal sealed class SeaSalvageDiagnostics : FeatureDiagnostics
{
    private readonly ManualLogSource _log;
    private readonly ProcessingTiming _timing;
    private readonly DebugLoggingPolicy _policy;
    private long _last;
    private readonly ScheduleToken _next = new();
    /// <summary>
    /// Starts at -1 so the first nonzero scope never matches it.
    /// </summary>
    private int _scope = -1;
    private readonly ScheduleToken _nextScan = new();

    public IDisposable Measure(float now, Func<int> scope) { return _timing.Measure(now, scope); }

    public SeaSalvageDiagnostics(ManualLogSource log, DebugLoggingPolicy policy)
    { _log = log; _policy = policy; ConfigureDiagnostics(() => policy.Enabled, log, "SeaSalvage");
      _timing = new ProcessingTiming(log, "SeaSalvage", policy); }

    public void Scan(float now, int records, int candidates, int owners, int players,
        int settling, int terrain, int depth, int invalid)
    {
        // Passes with zero candidates return before the token is checked, so they do not use up
        // the 60-second window.
        if (!DiagnosticsEnabled || candidates == 0 || !_nextScan.Ready(now)) return;
        _nextScan.Postpone(now, 60f);
        if (DiagnosticLog.DebugAvailable(_log, "SeaSalvage"))
            DiagnosticLog.Write(_log, "SeaSalvage", CoreLogTopics.Scope, $"Evaluated {candidates} sunken-item candidates this pass.",
                ("records", records), ("candidates", candidates), ("client_owned", owners),
                ("player_near", players), ("settling", settling), ("terrain_wait", terrain),
                ("depth_excluded", depth), ("invalid_items", invalid));
    }

    public void Transfer(float now, ZDOID source, ZDOID cargo)
    {
        if (!DiagnosticsEnabled || !_budget.Reserve(now, "transfers", 16)) return;
        if (DiagnosticLog.DebugAvailable(_log, "SeaSalvage"))
            DiagnosticLog.Write(_log, "SeaSalvage", SeaSalvageLogTopics.Salvage, "Recorded source inventory in cargo before source destruction.", ("source", source), ("cargo", cargo));
    }

    public void Result(float now, int count, long total, int scope)
    {
        // Skips when the lifetime total is unchanged and either the scope is 0 or it equals the
        // last logged scope. Example: after logging scope 3 with total 10, a pass with (3, 10) is
        // skipped, while (4, 10) logs once the token is ready.
        if (!DiagnosticsEnabled || scope == 0 && total == _last || scope == _scope && total == _last || !_next.Ready(now)) return;
        _next.Postpone(now, 60f); _last = total; _scope = scope;
        if (DiagnosticLog.DebugAvailable(_log, "SeaSalvage"))
            DiagnosticLog.Write(_log, "SeaSalvage", CoreLogTopics.Scope, "Processing scope or results changed this pass.",
                ("scope", scope), ("results", count), ("lifetime_results", total));
    }
}
