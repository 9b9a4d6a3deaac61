/*
 * Runs the station supply feature on the server by keeping one StationSupplyController alive only
 * while the module is active, players are present and the world services are ready. Initialize
 * checks earlier failures, the Enabled setting and the game version, and then subscribes to player
 * presence events. PresenceChanged records whether players are present. Tick then creates,
 * replaces or stops the controller from that flag, world readiness and the current world identity.
 * Any exception from these paths goes to Fail, which records it and calls Shutdown to clear the
 * presence subscription and the controller.
 */
using System;
using System.Collections.Generic;

using BepInEx.Configuration;
using BepInEx.Logging;

using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;

namespace HeimKit.Features.StationSupply;

/// <summary>Server-first station fuel, ore, and fermenter starter supply.</summary>
public sealed class StationSupply : IServerModule, IModuleSwitches, IModuleNumericSettings, IModuleIdle
{
    /// <summary>
    /// Used as the key for failure protection, log output and releasing world object ownership in
    /// StopController.
    /// </summary>
    public string Name => "StationSupply";
    public bool IsActive { get; private set; }

    private readonly StationSupplySettings _settings;
    private readonly ManualLogSource _logger;
    private readonly GameVersionCompatibility _compatibility;
    private readonly PlayerServices _players;
    /// <summary>
    /// Null whenever the module is idle. StartController creates it from Tick, and StopController
    /// clears it.
    /// </summary>
    private StationSupplyController _controller;
    private IDisposable _presenceRegistration;
    /// <summary>
    /// True only when presence reported true; an unknown (null) presence counts as unoccupied.
    /// </summary>
    private bool _occupied;
    /// <summary>
    /// Together with _worldUid, this identifies the world the current controller was built for, and
    /// Tick compares it on each call.
    /// </summary>
    private ZDOMan _world;
    private long _worldUid;
    private readonly PlayerProcessingNotices _processing;
    private SwitchBinding[] _switches;

    /// <summary>
    /// With no controller there is no pending work, so the module reports itself idle.
    /// </summary>
    bool IModuleIdle.Idle => _controller?.Idle ?? true;
    void IModuleIdle.HoldNewWork(bool hold)
    {
        if (_controller != null) { _controller.HoldNewWork = hold; }
    }

    /// <summary>
    /// Built once on first access and cached in _switches.
    /// </summary>
    IReadOnlyList<SwitchBinding> IModuleSwitches.Switches =>
        _switches ??= [
            new SwitchBinding("Enabled", _settings.Enabled),
            new SwitchBinding("Debug logging", _settings.DebugMode, debug: true),
            new SwitchBinding("Smelters", _settings.Smelters),
            new SwitchBinding("Charcoal kilns", _settings.CharcoalKilns),
            new SwitchBinding("Blast furnaces", _settings.BlastFurnaces),
            new SwitchBinding("Windmills", _settings.Windmills),
            new SwitchBinding("Spinning wheels", _settings.SpinningWheels),
            new SwitchBinding("Eitr refineries", _settings.EitrRefineries),
            new SwitchBinding("Frigid Kilns", _settings.FrigidKilns),
            new SwitchBinding("Shield generators", _settings.ShieldGenerators),
            new SwitchBinding("Fermenters", _settings.Fermenters),
            new SwitchBinding("Obliterators", _settings.Obliterators)
        ];
    SwitchApplyMode IModuleSwitches.ApplyMode => SwitchApplyMode.Reinitialize;
    IReadOnlyList<NumericSettingBinding> IModuleNumericSettings.NumericSettings =>
        [NumericSettingBinding.Create("Items per visit", _settings.MaxItemsPerVisit,
            "Maximum items per intake visit, limited by station capacity. Fermenters take one item.",
            () => "Applies when the next batch is sized.")];
    /// <summary>
    /// The debug flag is read through a lambda, so PlayerProcessingNotices sees later changes to
    /// the setting.
    /// </summary>
    public StationSupply(ConfigFile config, ManualLogSource logger,
        PlayerServices players)
    {
        _logger = logger;
        _compatibility = GameVersionCompatibility.Resolve(config, logger);
        _settings = new StationSupplySettings(config, logger);
        _players = players;
        _processing = new PlayerProcessingNotices(logger, Name, () => _settings.DebugLogging.Enabled);
    }

    public void Initialize(string gameVersion)
    {
        // Clears any earlier subscription and controller, so calling Initialize again does not
        // leave two registrations.
        Shutdown();
        Log(_settings.Enabled.Value ? "Enabled." : "Disabled.", LogLevel.Info);
        _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
        if (!ModuleFailureProtection.MayStart(Name)) { return; }

        if (!_settings.Enabled.Value)
        { return; }
        if (!_compatibility.Supports(gameVersion))
        {
            Log($"DISABLED: unsupported game version {gameVersion}; " +
                $"required version {_compatibility.RequiredVersion}", LogLevel.Warning);
            return;
        }

        // Set before subscribing because Fail does nothing while inactive. A failing Subscribe
        // therefore reaches Fail, whose Shutdown clears IsActive again.
        IsActive = true;
        if (_settings.DebugLogging.Enabled)
        { Log("Waiting for joined players and dedicated-server world", LogLevel.Debug); }
        try
        {
            _presenceRegistration = _players.Events.Subscribe(
                PresenceChanged,
                Fail,
                () => _processing.IsEmptyPaused,
                () => _processing.IsRunning,
                () => _processing.IsServerReady);
        }
        catch (Exception error) { Fail(error); }
        // If a callback fails inside Subscribe, Shutdown runs before the registration is assigned.
        // That registration is then disposed here, so it does not outlive the failed start.
        if (!IsActive)
        {
            IDisposable failedRegistration = _presenceRegistration;
            _presenceRegistration = null;
            failedRegistration?.Dispose();
        }
    }

    public void Tick(float now)
    {
        if (!IsActive)
        { return; }
        // Turning Enabled off at runtime shuts the module down from the next tick.
        if (!_settings.Enabled.Value)
        { Shutdown(); return; }
        try
        {
            bool ready = WorldServices.Activity && WorldServices.Terrain &&
                EnvMan.instance != null;
            // Server readiness is reported even while no players are present.
            if (ready) { _processing.ServerReady(); }
            if (!_occupied)
            {
                StopController();
                return;
            }
            // The order matters: presence is checked before readiness, so an empty server stops
            // quietly without a "world services unavailable" pause notice.
            if (!ready)
            {
                StopController();
                _processing.Paused("world services unavailable");
                return;
            }
            long currentUid = ZNet.instance.GetWorldUID();
            // A replaced ZDOMan or a changed world UID means a different world, so the old
            // controller is stopped and a new one starts below.
            if (!ReferenceEquals(_world, ZDOMan.instance) || _worldUid != currentUid)
            {
                StopController();
                _world = ZDOMan.instance;
                _worldUid = currentUid;
            }
            // Does nothing if a controller already exists, so the controller is built once per
            // occupied, ready world.
            StartController();
            _controller?.Tick(now);
        }
        catch (Exception error) { Fail(error); }
    }

    /// <summary>
    /// The argument has three states: false means no players (an empty pause), null means presence
    /// is unknown (unavailable), and true only sets the flag so the next Tick starts the
    /// controller.
    /// </summary>
    private void PresenceChanged(bool? occupied)
    {
        _occupied = occupied == true;
        if (!IsActive)
        { return; }
        if (!_occupied)
        {
            StopController();
            if (occupied is false) { _processing.EmptyPaused(); }
            else { _processing.Unavailable("player presence unavailable"); }
            return;
        }
    }

    private void StartController()
    {
        if (!_settings.Enabled.Value || _controller != null)
        { return; }
        _controller = new StationSupplyController(this, _settings, _logger, _players);
        _processing.Ready();
    }

    /// <summary>
    /// The field is cleared before disposal so that re-entrant calls see no controller. Ownership
    /// is released in finally even if Dispose throws.
    /// </summary>
    private void StopController()
    {
        StationSupplyController controller = _controller;
        _controller = null;
        if (controller != null) { ModuleScheduler.Current.Forget(controller); }
        try { controller?.Dispose(); }
        finally { WorldObjectProvider.Current?.ReleaseOwner(Name); }
    }

    /// <summary>
    /// Ignored once inactive, so a burst of failures is recorded only once. The controller's
    /// failure context is read before Shutdown clears it.
    /// </summary>
    internal void Fail(Exception error)
    {
        if (!IsActive)
        { return; }
        ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
        DiagnosticLog.Write(
            _logger, Name, CoreLogTopics.Lifecycle,
            "Disabled after a runtime failure.",
            _controller?.FailureContext() ?? default,
            LogLevel.Error, error: error);
        Shutdown();
    }

    private void Log(string message, LogLevel level = LogLevel.Info) =>
        DiagnosticLog.Write(_logger, Name, message, level);

    public void Shutdown()
    {
        IsActive = false;
        _occupied = false;
        _processing.Reset();
        IDisposable registration = _presenceRegistration;
        _presenceRegistration = null;
        ModuleCleanup.Run(_logger, Name, () => registration?.Dispose(), StopController);
    }
}
