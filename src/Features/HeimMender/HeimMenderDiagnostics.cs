/*
 * Writes sampled debug records for the mender: one per selection pass, one per repair request sent
 * to an object's owner, and one when a batch finishes. Each writer checks the shared diagnostics
 * switch and a per-category budget before building a record, so busy passes cannot flood the log.
 * The pass record also reports how many records that budget dropped. Measure hands out timing
 * scopes from a timer built on the same log and policy.
 */
using System;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Configuration;

namespace HeimKit.Features.HeimMender;

public static class HeimMenderLogTopics {
    /// <summary>
    /// Topic tag shared by the per-request records and the batch-completion records.
    /// </summary>
    public static readonly LogTopic Repair = new("repair");
}

internal sealed class HeimMenderDiagnostics : FeatureDiagnostics {
    private readonly ManualLogSource _log;
    private readonly ProcessingTiming _timing;
    private readonly DebugLoggingPolicy _policy;
    public IDisposable Measure(float now, Func<int> scope) => _timing.Measure(now, scope);
    public HeimMenderDiagnostics(ManualLogSource log, DebugLoggingPolicy policy) {
        _log = log; _policy = policy;
        ConfigureDiagnostics(() => policy.Enabled, log, "HeimMender");
        _timing = new ProcessingTiming(log, "HeimMender", policy);
    }
    public void Cycle(float now, string kind, int observed, int damaged, int quiet, int threats, int owners, int selected, int scheduled = 0) {
        // Each category draws on its own budget key with the limit passed here: 12 for passes, 16
        // for requests and 12 for completions. The omitted count is drained only when a pass
        // record is actually written.
        if (!DiagnosticsEnabled || !_budget.Reserve(now, "cycles", 12)) return;
        if (DiagnosticLog.DebugAvailable(_log, "HeimMender", false))
            DiagnosticLog.Write(_log, "HeimMender", CoreLogTopics.Scope, $"Selected {selected} repair requests for the {kind} batch this pass.",
                new (string, object)[] { ("kind", kind), ("observations", observed), ("damaged", damaged), ("quiet", quiet), ("threat", threats), ("owner_unavailable", owners), ("scheduled", scheduled), ("selected", selected), ("omitted", _budget.TakeOmitted()) });
    }
    public void Request(float now, ZDO record, float health, float maximum) {
        if (!DiagnosticsEnabled || !_budget.Reserve(now, "objects", 16)) return;
        if (DiagnosticLog.DebugAvailable(_log, "HeimMender", false))
            DiagnosticLog.Write(_log, "HeimMender", HeimMenderLogTopics.Repair, "Sent native owner repair request.",
                new (string, object)[] { ("zdo", record.m_uid), ("prefab", record.GetPrefab()), ("owner", record.GetOwner()), ("health", health), ("maximum", maximum) });
    }
    public void Finished(float now, string kind, int sent, int confirmed, int unconfirmed) {
        // Confirmed repairs are logged at Info before the switch and budget checks, so they appear
        // even with diagnostics off and are never sampled away.
        if (confirmed > 0) DiagnosticLog.Write(_log, "HeimMender", "Confirmed " + confirmed + " repairs in the " + kind + " batch.", LogLevel.Info);
        if (!DiagnosticsEnabled || !_budget.Reserve(now, "completed", 12)) return;
        if (DiagnosticLog.DebugAvailable(_log, "HeimMender", false))
            DiagnosticLog.Write(_log, "HeimMender", HeimMenderLogTopics.Repair, $"Repair batch {kind} finished with {confirmed} confirmations and {unconfirmed} unconfirmed requests.",
                new (string, object)[] { ("kind", kind), ("requests", sent), ("confirmed", confirmed), ("unconfirmed", unconfirmed) });
    }
}
