/*
 * Owns the server modules, starts them with a version string, ticks them every frame and shuts
 * down any module whose call throws. ModuleFailureProtection records each failure and gates later
 * starts and ticks. Repeated identical failures are summarised at most once per 60 seconds. While
 * players are present, a module's first tick is staggered: urgent modules go first, and at most
 * one other module begins per tick, none during combat, and none while the scheduler budget is
 * spent within 0.25 s of the last start. Reapply applies a settings change and restarts the module
 * only when needed.
 */
using System.Diagnostics;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;

namespace HeimKit.Core.Scheduling;

internal sealed class ModuleHost(ManualLogSource log, ModuleScheduler? scheduler = null) : IDisposable
{
    /// <summary>
    /// Signature of a module's last failure plus the time the next summary is due and how many
    /// repeats were silenced since the last one.
    /// </summary>
    private sealed class FailureIncident
    {
        public string Stage = "";
        public Type? OuterType, CauseType;
        public System.Reflection.MethodBase? Location;
        public float Next;
        public long Suppressed;
    }
    private readonly List<IServerModule> _modules = [];
    private readonly Dictionary<IServerModule, FailureIncident> _failures = [];
    private readonly HashSet<IServerModule> _started = [];
    private readonly ManualLogSource _log = log;
    private readonly ModuleScheduler _scheduler = scheduler ?? ModuleScheduler.Current;
    private PlayerPresenceEvents? _presence;
    private bool _wasEmpty = true;
    private float _lastStartup = float.NegativeInfinity;
    private float _now;
    private string _version = "";

    internal IReadOnlyList<IServerModule> Modules => _modules.AsReadOnly();
    internal void AttachPresence(PlayerPresenceEvents presence) => _presence = presence;

    /// <summary>
    /// Acts on the first module with this name that has switches; its first switch is the primary
    /// enable flag. Returns whether the module may run afterwards, and false when no module
    /// matches.
    /// </summary>
    internal bool Reapply(string name, Action change, SwitchBinding? binding = null)
    {
        foreach (var module in _modules)
        {
            if (module.Name != name) continue;
            if (module is not IModuleSwitches switches) continue;
            var primary = switches.Switches[0].Entry;
        // The presence scope stays open until the method returns, so everything changed below
        // counts as one administrative change.
        using var declared = _presence?.AdministrativeChange();
        try
        {
            var wasEnabled = primary.Value;
            var wasActive = module.IsActive;
            change();
            // Self-reconciling modules only get a reconciliation scheduled and are never restarted
            // here.
            if (switches.ApplyMode == SwitchApplyMode.SelfReconciling)
            {
                (module as IAdministrativeReconciliation)?.ScheduleReconciliation();
                return true;
            }
            // A module that stayed enabled and active keeps running when the in-place callback
            // reports success, so there is no restart.
            if (wasEnabled && primary.Value && wasActive && module.IsActive
                    && binding?.ApplyInPlace?.Invoke() == true)
                return ModuleFailureProtection.MayStart(name);
            // Restarts when the module was running, or when it has just been switched on; a module
            // that failure protection blocks is shut down but not started again.
            if (wasActive || !wasEnabled && primary.Value)
            {
                module.Shutdown();
                if (ModuleFailureProtection.MayStart(name)) module.Initialize(_version);
            }
            // False when the module is enabled but did not come up after a restart or a switch-on,
            // for example off to on with Initialize leaving it inactive.
            return primary.Value && !module.IsActive && (wasActive || !wasEnabled)
                ? false : ModuleFailureProtection.MayStart(name);
        }
        catch (Exception exception)
        {
            Fail(module, exception, "administrative change", _now);
            return false;
        }
        finally
        {
            // Runs after success and after failure, so an immediate-mode switch that ends enabled
            // but inactive always reports a failed activation.
            if (switches.ApplyMode == SwitchApplyMode.Immediate
                    && primary.Value && !module.IsActive)
                _presence?.MarkActivationFailed();
        }
        }
        return false;
    }

    /// <summary>
    /// A constructor that throws is recorded and logged, and the module is never added; with
    /// activate false the module is built but not kept.
    /// </summary>
    internal void Register(Func<IServerModule> create, string name, bool activate = true)
    {
        try
        {
            var module = create();
            if (activate) _modules.Add(module);
        }
        catch (Exception exception)
        {
            ModuleFailureProtection.Record(name, exception, "configuration construction");
            DiagnosticLog.Write(_log, name, CoreLogTopics.Lifecycle,
                "Disabled after configuration construction error.", level: LogLevel.Error, exception: exception);
        }
    }

    internal void Initialize(string version)
    {
        _version = version;
        // Old incidents are cleared, so a failure during this startup logs in full again.
        _failures.Clear();
        foreach (var module in _modules)
            try { if (ModuleFailureProtection.MayStart(module.Name)) module.Initialize(version); }
            catch (Exception exception) { Fail(module, exception, "startup", 0); }
    }

    /// <summary>
    /// occupied null leaves presence tracking alone; false resets it, and true after an empty spell
    /// stamps the start time.
    /// </summary>
    internal void Tick(float now, bool? occupied = null, bool beginFrame = true)
    {
        _now = now;
        if (beginFrame) _scheduler.BeginFrame(now);
        // Clearing the started set means every module goes through staggered start again when
        // players come back.
        if (occupied == false) { _started.Clear(); _wasEmpty = true; }
        if (occupied == true && _wasEmpty) { _wasEmpty = false; _lastStartup = now; }
        var started = false;
        var deferred = 0;
        // Pass 0 runs IImmediateActivation modules and pass 1 the rest, so urgent modules always
        // tick first.
        for (var pass = 0; pass < 2; pass++) foreach (var module in _modules)
            try
            {
                var urgent = module is IImmediateActivation;
                if (urgent != (pass == 0)) continue;
                if (!ModuleFailureProtection.MayStart(module.Name)) continue;
                if (occupied == true && module.IsActive && !_started.Contains(module))
                {
                    // A deferred module skips its whole tick, not just its start, and is tried
                    // again next tick.
                    if (!urgent) { if (started || _scheduler.CombatActive || !_scheduler.HasBudget && now >= _lastStartup && now - _lastStartup < .25f) { deferred++; continue; } }
                    _started.Add(module);
                    started = true;
                    _lastStartup = now;
                }
                var timestamp = Stopwatch.GetTimestamp();
                try { module.Tick(now); }
                finally { ServerPerformance.Module(module.Name, timestamp); }
                // A tick that leaves the module active drops its incident, so a later failure logs
                // in full.
                if (_failures.Count > 0 && module.IsActive) _failures.Remove(module);
            }
            catch (Exception exception) { Fail(module, exception, "runtime", now); }
        PerformanceStages.ArrivalProgress("Core.startup", now, deferred, started);
    }

    /// <summary>
    /// Incidents match on stage, outer exception type, base exception type and the base exception's
    /// target site; any difference starts a new incident and a full log entry.
    /// </summary>
    private void Fail(IServerModule module, Exception error, string stage, float now)
    {
        ModuleFailureProtection.Record(module.Name, error, stage);
        ModuleCleanup.Run(_log, module.Name, module.Shutdown);
        var cause = error.GetBaseException();
        if (!_failures.TryGetValue(module, out var incident) || incident.Stage != stage ||
            incident.OuterType != error.GetType() || incident.CauseType != cause.GetType() ||
            !Equals(incident.Location, cause.TargetSite))
        {
            _failures[module] = new() { Stage = stage, OuterType = error.GetType(), CauseType = cause.GetType(), Location = cause.TargetSite, Next = now + 60 };
            DiagnosticLog.Write(_log, module.Name, CoreLogTopics.Lifecycle, "Disabled after " + stage + " error.",
                level: LogLevel.Error, exception: error);
            return;
        }
        // Example: a failure at 100 sets the next summary to 160, a repeat at 130 is counted, and
        // a repeat at 170 logs a summary and moves it to 230. A time earlier than the window
        // start, from a reset clock, logs at once.
        if (now < incident.Next && now >= incident.Next - 60) { incident.Suppressed++; return; }
        DiagnosticLog.Write(_log, module.Name, CoreLogTopics.Lifecycle, "Module remains disabled after an unresolved error",
            new (string, object)[] { ("operation", stage), ("error_type", cause.GetType().FullName), ("error_location", cause.TargetSite),
            ("repeats_suppressed", incident.Suppressed) }, level: LogLevel.Error);
        incident.Next = now + 60;
        incident.Suppressed = 0;
    }

    public void Dispose()
    {
        foreach (var module in _modules)
            ModuleCleanup.Run(_log, module.Name, module.Shutdown);
        _modules.Clear();
        _failures.Clear();
        _started.Clear();
        // This also empties the scheduler, which by default is the shared ModuleScheduler.Current.
        _scheduler.Clear();
    }
}
