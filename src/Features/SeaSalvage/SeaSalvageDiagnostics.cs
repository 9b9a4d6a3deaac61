/*
 * Rate-limits the salvage controller's debug logging. Scan summaries and result-change reports
 * each appear at most once per 60 seconds through their own schedule tokens, per-transfer records
 * are gated by a reserved budget, and pass timing is handed to ProcessingTiming.
 */
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Scheduling;
using System;
using UnityEngine;

namespace HeimKit.Features.SeaSalvage;

internal sealed class SeaSalvageDiagnostics : FeatureDiagnostics
{
    private readonly ManualLogSource _log; private readonly ProcessingTiming _timing; private readonly DebugLoggingPolicy _policy;
    private readonly ScheduleToken _next = new();
    private long _last;
    /// <summary>
    /// Starting at -1 lets the first nonzero scope be reported even when the lifetime total is
    /// still 0.
    /// </summary>
    private int _scope = -1;
    private readonly ScheduleToken _nextScan = new();
    public SeaSalvageDiagnostics(ManualLogSource log, DebugLoggingPolicy policy) { _log = log; _policy = policy; ConfigureDiagnostics(() => policy.Enabled, log, "SeaSalvage"); _timing = new(log, "SeaSalvage", policy); }
    public IDisposable? Measure(float now, Func<int> scope) => _timing.Measure(now, scope);
    public void Scan(float now, int records, int candidates, int owners, int players, int settling, int terrain, int depth, int invalid)
    {
        // Passes with no candidates are never logged and do not consume the 60-second window.
        if (!DiagnosticsEnabled || candidates == 0 || !_nextScan.Ready(now)) return;
        _nextScan.Postpone(now, 60f);
        if (DiagnosticLog.DebugAvailable(_log, "SeaSalvage"))
            DiagnosticLog.Write(_log, "SeaSalvage", CoreLogTopics.Scope, $"Evaluated {candidates} sunken-item candidates this pass.",
                new (string, object)[] { ("records", records), ("candidates", candidates), ("client_owned", owners), ("player_near", players), ("settling", settling), ("terrain_wait", terrain), ("depth_excluded", depth), ("invalid_items", invalid) });
    }
    public void Transfer(float now, ZDOID source, ZDOID cargo)
    {
        // Logs only while the budget grants a reservation under the transfers key.
        if (!DiagnosticsEnabled || !_budget.Reserve(now, "transfers", 16)) return;
        if (DiagnosticLog.DebugAvailable(_log, "SeaSalvage")) DiagnosticLog.Write(_log, "SeaSalvage", SeaSalvageLogTopics.Salvage, "Recorded source inventory in cargo before source destruction.", new (string, object)[] { ("source", source), ("cargo", cargo) });
    }
    /// <summary>
    /// Skips unless the lifetime total changed, or the scope changed to a nonzero value. For
    /// example, scope 0 with total 0 is silent at start, while scope 5 with total 0 is logged.
    /// </summary>
    public void Result(float now, int count, long total, int scope) { if (!DiagnosticsEnabled || scope == 0 && total == _last || scope == _scope && total == _last || !_next.Ready(now)) return; _next.Postpone(now, 60f); _last = total; _scope = scope; if (DiagnosticLog.DebugAvailable(_log, "SeaSalvage")) DiagnosticLog.Write(_log, "SeaSalvage", CoreLogTopics.Scope, "Processing scope or results changed this pass.", new (string, object)[] { ("scope", scope), ("results", count), ("lifetime_results", total) }); }
}
