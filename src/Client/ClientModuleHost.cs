/*
 * Starts, ticks and stops client modules by combining the link's connection state and server
 * switches with each module's local Enabled setting. Register binds that setting, initializes the
 * module and reconciles at once. Later reconciles run whenever the link raises Changed or any
 * module's setting changes. Reconcile asks ClientPolicy for a decision and calls SetRunning only
 * when the running state would flip. Any exception from a module marks it failed and shuts it
 * down, and it is then left out of every later reconcile and tick until the host is disposed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Control.Models;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Client;

internal sealed class ClientModuleHost : IDisposable
{
    private readonly ClientSettings _settings;
    private readonly ClientLink _link;
    private readonly ManualLogSource _log;
    /// <summary>
    /// One entry per registered module, in registration order. Entries are only removed by Dispose,
    /// so a failed module keeps its slot.
    /// </summary>
    private readonly List<Entry> _entries = new();
    internal ClientModuleHost(
        ClientSettings settings, ClientLink link, ManualLogSource log)
    {
        _settings = settings;
        _link = link;
        _log = log;
        link.Changed += Reconcile;
    }
    internal void Register(IClientModule module)
    {
        var entry = new Entry
        {
            Module = module,
            Enabled = _settings.BindModule(module.Name),
        };
        // The entry is added before Initialize so that a throwing Initialize can be marked failed
        // by Fail and then skipped by Reconcile.
        _entries.Add(entry);
        try
        {
            module.Initialize();
        }
        catch (Exception error)
        {
            Fail(entry, error);
        }
        entry.Enabled.SettingChanged += SettingChanged;
        Reconcile();
    }
    private void SettingChanged(object sender, EventArgs args)
    {
        Reconcile();
    }
    private void Reconcile()
    {
        foreach (var entry in _entries)
        {
            if (entry.Failed) continue;
            // Holds the status of the first module switch in the snapshot whose module name equals
            // this module's name. It stays null when there is no snapshot or no matching switch.
            SwitchStatus? paired = default;
            var snapshot = _link.Snapshot;
            if (snapshot != null)
                foreach (var item in snapshot.Switches)
                    if (item.Definition.IsModuleSwitch &&
                        item.Definition.Module == entry.Module.Name)
                    {
                        paired = item.Status;
                        break;
                    }
            var decision = ClientPolicy.Decide(
                _link.State,
                paired,
                entry.Enabled.Value,
                entry.Module.RequiresServer);
            var run = decision == ClientDecision.Running;
            // An unchanged state means no call, so SetRunning is never repeated with the same
            // value. Running is updated only after SetRunning returns, so a throw leaves the state
            // to Fail.
            if (entry.Running == run) continue;
            try
            {
                entry.Module.SetRunning(run);
                entry.Running = run;
            }
            catch (Exception error)
            {
                Fail(entry, error);
            }
        }
    }
    internal bool HasModules => _entries.Count != 0;
    internal void Tick(float now)
    {
        foreach (var entry in _entries)
        {
            if (!entry.Running) continue;
            try
            {
                entry.Module.Tick(now);
            }
            catch (Exception error)
            {
                Fail(entry, error);
            }
        }
    }
    private void Fail(Entry entry, Exception error)
    {
        entry.Failed = true;
        entry.Running = false;
        DiagnosticLog.Write(
            _log,
            entry.Module.Name,
            CoreLogTopics.Control,
            "Client module stopped after an error.",
            default,
            LogLevel.Error,
            false,
            error);
        // Shutdown runs here for a failed module, which is why Dispose skips failed entries.
        Shutdown(entry);
    }
    private void Shutdown(Entry entry)
    {
        try
        {
            entry.Module.Shutdown();
        }
        catch (Exception error)
        {
            DiagnosticLog.Write(
                _log,
                entry.Module.Name,
                CoreLogTopics.Control,
                "Client module cleanup failed.",
                default,
                LogLevel.Error,
                false,
                error);
        }
    }

    public void Dispose()
    {
        _link.Changed -= Reconcile;
        foreach (var entry in _entries)
        {
            entry.Enabled.SettingChanged -= SettingChanged;
            if (!entry.Failed) Shutdown(entry);
        }
        _entries.Clear();
    }

    private sealed class Entry
    {
        internal IClientModule Module = null!;
        internal ConfigEntry<bool> Enabled = null!;
        internal bool Running;
        internal bool Failed;
    }
}

internal static class ClientPolicy
{
    internal static ClientDecision Decide(
        LinkState link,
        SwitchStatus? paired,
        bool enabled,
        bool requiresServer)
    {
        if (link == LinkState.ServerDisabled)
            return ClientDecision.ServerDisabled;
        // && binds tighter than ||, so this branch always covers Connected, and covers
        // LocalHostedWorld only when a matching switch exists. For example, LocalHostedWorld with
        // paired Off returns ServerDisabled, while LocalHostedWorld with no switch falls to the
        // next branch.
        if (link == LinkState.Connected || link == LinkState.LocalHostedWorld &&
            paired.HasValue)
        {
            // Only reachable for Connected: the server is connected but sent no switch for this
            // module.
            if (!paired.HasValue) return ClientDecision.NeedsServer;
            if (paired == SwitchStatus.Off)
                return ClientDecision.ServerDisabled;
            if (paired == SwitchStatus.Unavailable)
                return ClientDecision.ServerUnavailable;
        }
        else if (link == LinkState.ClientOnly || link == LinkState.LocalHostedWorld)
        {
            // With no server switch, a module that needs the server stays off. For example,
            // LocalHostedWorld with requiresServer false and enabled true ends as Running.
            if (requiresServer) return ClientDecision.NeedsServer;
        }
        else
        {
            return ClientDecision.Waiting;
        }
        // Every allowed path ends here, so the local setting is checked last and cannot override a
        // server refusal.
        if (!enabled) return ClientDecision.LocalDisabled;
        return ClientDecision.Running;
    }
}
