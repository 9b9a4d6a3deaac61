/*
 * Writes HeimMender debug records for repair cycles, single repair requests and finished batches.
 * Each record is gated by the diagnostics switch inherited from FeatureDiagnostics and by a rate
 * budget kept per category. A timing helper built on the same debug policy measures processing.
 * Confirmed repair counts are also logged at info level outside those gates.
 */
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Configuration;
using System;
using FeatureDiagnostics = HeimKit.Core.Diagnostics.FeatureDiagnostics;


namespace HeimKit.Features.HeimMender
{
    internal sealed class HeimMenderDiagnostics : FeatureDiagnostics
    {
        private readonly ManualLogSource _log;
        private readonly ProcessingTiming _timing;
        private readonly DebugLoggingPolicy _policy;

        /// <summary>
        /// Hands the timing of a processing pass to ProcessingTiming, which shares this feature's
        /// debug policy.
        /// </summary>
        public IDisposable Measure(float now, Func<int> scope) => _timing.Measure(now, scope);

        public HeimMenderDiagnostics(ManualLogSource log, DebugLoggingPolicy policy)
        {
            _log = log; _policy = policy;
            // The lambda reads policy.Enabled on each check, so live changes to debug logging
            // apply without rebuilding this object.
            ConfigureDiagnostics(() => policy.Enabled, log, "HeimMender");
            _timing = new ProcessingTiming(log, "HeimMender", policy);
        }

        public void Cycle(float now, string kind, int observed, int damaged,
            int quiet, int threats, int owners, int selected, int scheduled = 0)
        {
            // Cycle records draw on the cycles budget with limit 12; records the budget dropped
            // are counted and reported through TakeOmitted in the next record written.
            if (!DiagnosticsEnabled || !_budget.Reserve(now, "cycles", 12, true)) return;
            if (DiagnosticLog.DebugAvailable(_log, "HeimMender"))
                DiagnosticLog.Write(_log, "HeimMender", CoreLogTopics.Scope,
                    $"Selected {selected} repair requests for the {kind} batch this pass.",
                    new (string, object)[] {
                    ("kind", kind), ("observations", observed), ("damaged", damaged),
                    ("quiet", quiet), ("threat", threats), ("owner_unavailable", owners),
                    ("scheduled", scheduled), ("selected", selected),
                    ("omitted", _budget.TakeOmitted()) }, LogLevel.Debug);
        }

        public void Request(float now, ZDO record, float health, float maximum)
        {
            // Uses a separate objects budget with limit 16, so per-piece records do not use up the
            // cycle allowance.
            if (!DiagnosticsEnabled || !_budget.Reserve(now, "objects", 16, true)) return;
            if (DiagnosticLog.DebugAvailable(_log, "HeimMender"))
                DiagnosticLog.Write(_log, "HeimMender", HeimMenderLogTopics.Repair,
                    "Sent native owner repair request.", new (string, object)[] { ("zdo", record.m_uid),
                    ("prefab", record.GetPrefab()), ("owner", record.GetOwner()),
                    ("health", health), ("maximum", maximum) }, LogLevel.Debug);
        }

        public void Finished(float now, string kind, int sent, int confirmed, int unconfirmed)
        {
            // The info line comes before the debug gate, so confirmations appear even with
            // diagnostics off or the budget spent.
            if (confirmed > 0)
                DiagnosticLog.Write(_log, "HeimMender", $"Confirmed {confirmed} repairs in the {kind} batch.", LogLevel.Info);
            if (!DiagnosticsEnabled || !_budget.Reserve(now, "completed", 12, true)) return;
            if (DiagnosticLog.DebugAvailable(_log, "HeimMender"))
                DiagnosticLog.Write(_log, "HeimMender", HeimMenderLogTopics.Repair,
                    $"Repair batch {kind} finished with {confirmed} confirmations and {unconfirmed} unconfirmed requests.",
                    new (string, object)[] { ("kind", kind), ("requests", sent), ("confirmed", confirmed),
                    ("unconfirmed", unconfirmed) }, LogLevel.Debug);
        }
    }

    public static class HeimMenderLogTopics
    {
        /// <summary>
        /// Topic attached to request and batch-finish records; cycle records use the shared Scope
        /// topic.
        /// </summary>
        public static readonly LogTopic Repair = new LogTopic("repair");
    }
}
