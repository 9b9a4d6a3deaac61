/*
 * Runs a server module that keeps a controller running only while the module is enabled, the game
 * version is supported, players are present and world services are ready. Initialize resets state,
 * checks those conditions and subscribes to player presence. PresenceChanged records whether
 * anyone is present and creates or stops the controller. Tick then drives the controller each
 * frame, rebuilding it when the world instance changes. _controller, _world and _occupied are
 * shared by these paths, and Fail and Shutdown tear all of them down.
 */
namespace HeimKit.Features.InfiniteTorches;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;

public sealed class InfiniteTorches : IServerModule, IModuleSwitches, IModuleNumericSettings
{
    private readonly InfiniteTorchesSettings _settings;
    private readonly ManualLogSource _logger;
    private readonly GameVersionCompatibility _compatibility;
    private InfiniteTorchesController? _controller;
    private readonly PlayerServices _players;
    private IDisposable? _presenceRegistration;
    private bool _occupied;
    private ZDOMan? _world;
    private readonly PlayerProcessingNotices _processing;
    private SwitchBinding[]? _switches;
    /// <summary>
    /// Built once on first access and cached. Only debug logging applies live; the other switches
    /// take effect through the Reinitialize apply mode.
    /// </summary>
    IReadOnlyList<SwitchBinding> IModuleSwitches.Switches => _switches ??= [
        new("Enabled", _settings.Enabled, applyLive: false),
        new("Debug logging", _settings.DebugMode, applyLive: true),
        new("Include fireplaces", _settings.IncludeFireplaces, applyLive: false),
        new("Campfires", _settings.Campfires, applyLive: false),
        new("Hearths", _settings.Hearths, applyLive: false),
        new("Bonfires", _settings.Bonfires, applyLive: false)];
    SwitchApplyMode IModuleSwitches.ApplyMode => SwitchApplyMode.Reinitialize;
    /// <summary>
    /// Unlike the switch list, this list is rebuilt on every access.
    /// </summary>
    IReadOnlyList<NumericSettingBinding> IModuleNumericSettings.NumericSettings => [
        NumericSettingBinding.Create("Refill interval (seconds)", _settings.IntervalSeconds,
            "Time between refill passes. A pass already underway can finish.", () => "Applies when the next refill pass is scheduled.")];

    public string Name => "InfiniteTorches";
    public bool IsActive { get; private set; }

    public InfiniteTorches(ConfigFile config, ManualLogSource logger, PlayerServices players)
    {
        _logger = logger;
        _compatibility = GameVersionCompatibility.Resolve(config, logger);
        _players = players;
        _settings = new InfiniteTorchesSettings(config, logger);
        // The debug flag is passed as a lambda, so it is read on each call rather than once here.
        _processing = new PlayerProcessingNotices(logger, Name, () => _settings.DebugLogging.Enabled);
    }

    public void Initialize(string gameVersion)
    {
        // Shutdown runs first, so calling Initialize again for a reinitialize drops the old
        // subscription and controller before anything new starts.
        Shutdown();
        DiagnosticLog.Write(_logger, Name, _settings.Enabled.Value ? "Enabled." : "Disabled.", LogLevel.Info);
        _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
        // This check comes before the Enabled flag, so a module it blocks stays inactive whatever
        // its configuration says.
        if (!ModuleFailureProtection.MayStart(Name)) return;
        if (!_settings.Enabled.Value)
        {
            return;
        }

        // With an unsupported version, IsActive stays false and no presence subscription is made,
        // so Tick does nothing.
        if (!_compatibility.Supports(gameVersion))
        {
            DiagnosticLog.Write(_logger, "InfiniteTorches", $"DISABLED (unsupported Valheim version {gameVersion}; required version {_compatibility.RequiredVersion}; built-in audited version {GameVersionCompatibility.AuditedVersion}). Configuration requests Enabled = true.", LogLevel.Warning);
            return;
        }

        IsActive = true;
        if (_settings.DebugLogging.Enabled && DiagnosticLog.DebugAvailable(_logger, Name, false, 1))
        {
            DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle,
                "Waiting for joined players and dedicated-server world",
                new (string, object)[]
                {
                    ("interval_s", _settings.IntervalSeconds.Value),
                    ("maximum_requests_per", _settings.MaxMessagesPerPass.Value),
                    ("debug_mode", true), ("log_schema", 1)
                },
                LogLevel.Debug, false, null);
        }

        // Presence errors go to Fail, which disables the module. The three lambdas report the
        // current processing state on demand.
        _presenceRegistration = _players.Events.Subscribe(
            PresenceChanged,
            error => Fail(error, "responding to player presence"),
            () => _processing.IsEmptyPaused,
            () => _processing.IsRunning,
            () => _processing.IsServerReady);
    }

    public void Tick(float now)
    {
        if (!IsActive)
        {
            return;
        }

        // Turning Enabled off at runtime shuts the module down. Because IsActive is then false, it
        // only runs again after another Initialize.
        if (!_settings.Enabled.Value)
        {
            Shutdown();
            return;
        }

        if (ServerReady)
        {
            _processing.ServerReady();
        }

        if (!_occupied)
        {
            return;
        }
        _ = ZNet.instance;
        ZDOMan? world = ZDOMan.instance;
        // If world services drop, the controller is torn down. A later ready tick builds a fresh
        // one.
        if (!WorldObjectProvider.Current.Ready)
        {
            StopController();
            _processing.Paused("world services unavailable");
            return;
        }
        // A different ZDOMan instance means the world was replaced, so the old controller is
        // stopped before rebinding to the new instance.
        if (_world is not null && _world != world)
        {
            StopController();
            _processing.Paused("world changed");
        }
        _world = world;
        // This also recreates the controller after StopController, or when the presence callback
        // did not create one.
        _controller ??= new InfiniteTorchesController(this, _settings, _logger, _players.Presence);
        _controller.Tick(now);
    }

    private static bool ServerReady => WorldServices.World;

    private void PresenceChanged(bool? occupied)
    {
        // A null value means presence is unknown and counts as unoccupied. Null reports
        // Unavailable, while false reports EmptyPaused.
        _occupied = occupied == true;
        if (!IsActive)
        {
            return;
        }

        if (!_occupied)
        {
            StopController();
            if (occupied is not null)
            {
                _processing.EmptyPaused();
            }
            else
            {
                _processing.Unavailable("player presence unavailable");
            }
            return;
        }

        if (_settings.Enabled.Value && _controller is null)
        {
            _controller = new InfiniteTorchesController(this, _settings, _logger, _players.Presence);
        }
    }

    internal void ProcessingReady() => _processing.Ready();

    private void StopController()
    {
        InfiniteTorchesController? controller = _controller;
        // The field is cleared before Forget and Dispose, so any call made during disposal sees no
        // controller.
        _controller = null;
        if (controller is not null)
        {
            ModuleScheduler.Current.Forget(controller);
        }
        _world = null;
        // ReleaseOwner is in finally, so the module's ownership is released even when Dispose
        // throws.
        try { controller?.Dispose(); }
        finally { WorldObjectProvider.Current?.ReleaseOwner(Name); }
    }

    internal void Fail(Exception error, string operation)
    {
        // The failure is recorded before Shutdown runs.
        ModuleFailureProtection.Record(Name, error, operation);
        DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle,
            $"Disabled after runtime error while {operation}.", default(LogFields), LogLevel.Error,
            false, error);
        Shutdown();
    }

    public void Shutdown()
    {
        IsActive = false;
        _occupied = false;
        _processing.Reset();
        // The registration is taken and the field nulled first, so a second Shutdown has nothing
        // left to dispose.
        IDisposable? registration = _presenceRegistration;
        _presenceRegistration = null;
        ModuleCleanup.Run(_logger, Name,
            () => registration?.Dispose(),
            StopController);
    }
}
