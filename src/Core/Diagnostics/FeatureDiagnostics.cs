/*
 * Base for feature classes that decide whether to emit diagnostics: output needs the configured
 * callback, server activity and, when a logger is set, DiagnosticLog.DebugAvailable for the
 * feature name. Until ConfigureDiagnostics runs, the callback returns false and everything stays
 * off. Each instance also holds its own DiagnosticBudget for summary and record streams.
 */
using System;
using BepInEx.Logging;
namespace HeimKit.Core.Diagnostics;

public abstract class FeatureDiagnostics
{
    private Func<bool> _enabled = () => false;
    private ManualLogSource _logger;
    private string _name = "";
    protected readonly DiagnosticBudget _budget = new();
    protected void ConfigureDiagnostics(Func<bool> enabled,
        ManualLogSource? logger = null, string name = "")
    {
        _enabled = enabled;
        _logger = logger!;
        _name = name;
    }
    protected bool DiagnosticsEnabled => _enabled() && DiagnosticLog.ServerActivity.Allowed &&
        (_logger == null || DiagnosticLog.DebugAvailable(_logger, _name));
    public bool VerboseEnabled => DiagnosticsEnabled && DiagnosticLog.VerboseConfigured;
    public bool VerboseAfterNormalEnabled => VerboseEnabled &&
        (_logger == null || DiagnosticLog.DebugAvailable(_logger, _name, true, 2));
    public bool OptionalEnabled => DiagnosticsEnabled;
    public bool SummaryReady(float now) => DiagnosticsEnabled && _budget.Available(now, "summary", 1);
    protected bool SummaryDue(float now) => DiagnosticsEnabled &&
        _budget.Reserve(now, "summary", 1, false);
    protected bool RecordDue(float now, string stream, int limit) =>
        DiagnosticsEnabled && _budget.Reserve(now, stream, limit, true);
}
