/*
 * Owns the server modules: it builds them from factories, then initializes, ticks and disposes
 * them, keeping each module's exceptions from reaching the others. A failing module is recorded
 * with ModuleFailureProtection and shut down, and is skipped afterwards while MayStart refuses it.
 * Failures are fingerprinted per module so an identical repeat logs a short summary at most once
 * per 60 seconds, with a count of the suppressed repeats.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;

namespace HeimKit.Core.Scheduling;

internal sealed class ModuleHost : IDisposable {
    /// <summary>
    /// The fingerprint is stage, outer exception type, base exception type and throwing method.
    /// Next is the earliest time the next summary may be logged.
    /// </summary>
    private sealed class FailureIncident {
        internal string Stage = "";
        internal Type OuterType, CauseType;
        internal System.Reflection.MethodBase Location;
        internal float Next;
        internal long Suppressed;
    }
    private readonly List<IServerModule> _modules = new();
    private readonly ManualLogSource _log;
    private readonly Dictionary<IServerModule, FailureIncident> _failures = new();
    internal ModuleHost(ManualLogSource log) {
        _log = log;
    }
    internal void Register(Func<IServerModule> create, string name) {
        // If the factory throws, the module is never added, so it is never initialized, ticked or
        // shut down here.
        try { _modules.Add(create()); }
        catch (Exception error) {
            ModuleFailureProtection.Record(name, error, "configuration construction");
            DiagnosticLog.Write(_log, name, CoreLogTopics.Lifecycle, "Disabled after configuration construction error.", default, LogLevel.Error, error: error);
        }
    }
    internal void Initialize(string version) {
        // Re-initializing forgets earlier incidents, so the first failure after startup always
        // gets a full log.
        _failures.Clear();
        foreach (var module in _modules) {
            try { if(ModuleFailureProtection.MayStart(module.Name)) module.Initialize(version); }
            catch (Exception error) { Fail(module, error, "startup", 0f); }
        }
    }
    internal void Tick(float now) {
        foreach (var module in _modules) {
            try {
                if(!ModuleFailureProtection.MayStart(module.Name)) continue;
                module.Tick(now);
                // A module that ticks cleanly and reports itself active loses its incident, so its
                // next failure is logged in full again.
                if(_failures.Count > 0 && module.IsActive) _failures.Remove(module);
            } catch (Exception error) { Fail(module, error, "runtime", now); }
        }
    }
    private void Fail(IServerModule module, Exception error, string stage, float now) {
        ModuleFailureProtection.Record(module.Name, error, stage);
        ModuleCleanup.Run(_log, module.Name, () => module.Shutdown());
        Exception cause = error.GetBaseException();
        // A first failure, or one whose fingerprint differs in any field, is logged in full and
        // opens a new 60-second window.
        if(!_failures.TryGetValue(module, out FailureIncident incident)
            || incident.Stage != stage || incident.OuterType != error.GetType()
            || incident.CauseType != cause.GetType() || !Equals(incident.Location, cause.TargetSite)) {
            _failures[module] = new FailureIncident {
                Stage = stage, OuterType = error.GetType(), CauseType = cause.GetType(),
                Location = cause.TargetSite, Next = now + 60f,
            };
            DiagnosticLog.Write(_log, module.Name, CoreLogTopics.Lifecycle, "Disabled after " + stage + " error.",
                default, LogLevel.Error, error: error);
            return;
        }
        // Repeats inside [Next-60, Next) are only counted. A clock that jumps back below the
        // window start also produces a summary; for example, with Next = 100, now = 70 is
        // suppressed while now = 100 or now = 30 logs.
        if(now < incident.Next && now >= incident.Next - 60f) { incident.Suppressed++; return; }
        DiagnosticLog.Write(_log, module.Name, CoreLogTopics.Lifecycle, "Module remains disabled after an unresolved error",
            new (string, object)[] { ("operation", stage), ("error_type", cause.GetType().FullName),
                ("error_location", cause.TargetSite), ("repeats_suppressed", incident.Suppressed) },
            LogLevel.Error);
        incident.Next = now + 60f;
        incident.Suppressed = 0L;
    }
    public void Dispose() {
        // Every module gets Shutdown, including ones already shut down after a failure. The shared
        // scheduler is cleared as well.
        foreach (var module in _modules) ModuleCleanup.Run(_log, module.Name, module.Shutdown);
        _modules.Clear();
        _failures.Clear();
        ModuleScheduler.Current.Clear();
    }
}
