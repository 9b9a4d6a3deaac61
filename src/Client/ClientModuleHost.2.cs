/*
 * Runs client modules behind a guard. Each registered module gets its own enable setting. Whenever
 * the link or a setting changes, Reconcile asks ClientPolicy whether each module should run,
 * passing the module's paired switch from the latest snapshot. An exception from Initialize,
 * SetRunning or Tick marks the module failed, logs an error and calls its Shutdown. A failed
 * module is never reconciled or ticked again. Dispose unhooks the events and shuts down the
 * modules that have not failed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Control.Models;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Client;

/// <summary>Generic safety boundary for client modules.</summary>
internal sealed class ClientModuleHost : IDisposable
{
    private readonly ClientSettings _settings;
    private readonly ClientLink _link;
    private readonly ManualLogSource _log;
    private readonly List<Entry> _entries = new();
    internal ClientModuleHost(ClientSettings settings, ClientLink link, ManualLogSource log)
    {
        _settings = settings; _link = link; _log = log;
        link.Changed += Reconcile;
    }

    internal void Register(IClientModule module)
    {
        // Each module gets an enable entry that defaults to true.
        Entry entry = new() { Module = module, Enabled = _settings.BindModule(module.Name) };
        _entries.Add(entry);
        // An Initialize failure marks the entry failed. The entry stays in the list and Reconcile
        // skips it.
        try { module.Initialize(); }
        catch (Exception error) { Fail(entry, error); }
        entry.Enabled.SettingChanged += SettingChanged;
        Reconcile();
    }

    private void SettingChanged(object sender, EventArgs args) => Reconcile();

    private void Reconcile()
    {
        foreach (Entry entry in _entries)
        {
            if (entry.Failed) continue;
            SwitchStatus? paired = null;
            ControlSnapshot s = _link.Snapshot;
            // The first module switch with a matching module name supplies the paired status. No
            // snapshot or no match leaves it null.
            if (s != null) foreach (SwitchState stored in s.Switches)
                if (stored.Definition.IsModuleSwitch && stored.Definition.Module == entry.Module.Name)
                { paired = stored.Status; break; }
            bool run = ClientPolicy.Decide(_link.State, paired, entry.Enabled.Value,
                    entry.Module.RequiresServer) == ClientDecision.Running;
            // SetRunning is called only on a change. Running updates only after the call succeeds.
            if (entry.Running == run) continue;
            try { entry.Module.SetRunning(run); entry.Running = run; }
            catch (Exception error) { Fail(entry, error); }
        }
    }

    internal bool HasModules => _entries.Count != 0;

    internal void Tick(float now)
    {
        foreach (Entry entry in _entries)
        {
            if (!entry.Running) continue;
            try { entry.Module.Tick(now); }
            catch (Exception error) { Fail(entry, error); }
        }
    }

    private void Fail(Entry entry, Exception error)
    {
        // Clearing Running stops Tick from calling the module again, and Shutdown runs at once.
        entry.Failed = true; entry.Running = false;
        DiagnosticLog.Write(_log, entry.Module.Name, CoreLogTopics.Control,
            "Client module stopped after an error.",
            level: LogLevel.Error, exception: error);
        Shutdown(entry);
    }

    private void Shutdown(Entry entry)
    {
        try { entry.Module.Shutdown(); } catch (Exception error)
        {
            DiagnosticLog.Write(_log, entry.Module.Name, CoreLogTopics.Control,
                "Client module cleanup failed.",
                level: LogLevel.Error, exception: error);
        }
    }
    public void Dispose()
    {
        _link.Changed -= Reconcile;
        foreach (Entry entry in _entries)
        {
            entry.Enabled.SettingChanged -= SettingChanged;
            // Failed modules were already shut down in Fail.
            if (!entry.Failed) Shutdown(entry);
        }
        _entries.Clear();
    }
    private sealed class Entry { internal IClientModule Module; internal ConfigEntry<bool> Enabled; internal bool Running, Failed; }
}
