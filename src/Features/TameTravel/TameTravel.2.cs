/*
 * Runs a tame-travel controller on the server only while the feature is enabled, the game version
 * is supported, players are present and world services are up. Initialize resets through Shutdown,
 * checks those gates, builds the follow recovery and subscribes to presence events. Presence
 * callbacks only record occupancy; Tick then starts, stops or rebuilds the controller. Any
 * exception from the subscription, the tick or Fail disables the module through Shutdown, which
 * releases the subscription, the controller and the recovery.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.TameTravel.Models;

namespace HeimKit.Features.TameTravel;

public sealed class TameTravel : IServerModule
{
    private readonly TameTravelSettings _settings;
    private readonly ManualLogSource _logger;
    private readonly GameVersionCompatibility _compatibility;
    private readonly PlayerServices _players;
    private TameTravelController? _controller;
    private TameTravelFollowRecovery? _followRecovery;
    private IDisposable? _presenceRegistration;
    private bool _occupied;
    private ZDOMan? _world; private long _worldUid;
    private readonly PlayerProcessingNotices _processing;
    public string Name => "TameTravel";
    public bool IsActive { get; private set; }

    public TameTravel(ConfigFile config, ManualLogSource logger, PlayerServices players)
    {
        _logger = logger;
        _compatibility = GameVersionCompatibility.Resolve(config, logger);
        _settings = new TameTravelSettings(config, logger);
        _players = players;
        _processing = new PlayerProcessingNotices(logger, Name, () => _settings.DebugLogging.Enabled);
    }

    public void Initialize(string gameVersion)
    {
        // Shutdown runs first, so a repeated Initialize drops the earlier subscription, controller
        // and recovery before starting again.
        Shutdown();
        Log(_settings.Enabled.Value ? "Enabled." : "Disabled.", LogLevel.Info);
        _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
        if (!ModuleFailureProtection.MayStart(Name)) return;
        if (!_settings.Enabled.Value) return;
        if (!_compatibility.Supports(gameVersion))
        {
            Log($"DISABLED: unsupported game version {gameVersion}; required version {_compatibility.RequiredVersion}",
                LogLevel.Warning);
            return;
        }

        // IsActive is set before the subscription so that Fail, which returns early while
        // inactive, can still disable the module during setup.
        IsActive = true;
        try
        {
            _followRecovery = new TameTravelFollowRecovery(_logger);
        }
        catch (Exception ex) { Fail(ex); return; }
        if (_settings.DebugLogging.Enabled)
            Log("Waiting for joined players and dedicated-server world", LogLevel.Debug);
        try
        {
            _presenceRegistration = _players.Events.Subscribe(
                PresenceChanged,
                Fail,
                () => _processing.IsEmptyPaused,
                () => _processing.IsRunning,
                () => _processing.IsServerReady);
        }
        catch (Exception ex) { Fail(ex); }
        // If Fail ran during Subscribe, Shutdown ran before the registration was assigned, so the
        // registration is disposed here instead.
        if (!IsActive)
        {
            _presenceRegistration?.Dispose();
            _presenceRegistration = null;
        }
    }

    public void Tick(float now)
    {
        if (!IsActive) return;
        if (!_settings.Enabled.Value) { Shutdown(); return; }
        try
        {
            _followRecovery?.Report();
            // Both Activity and Terrain must be available for the world to count as ready.
            var worldServices = WorldServices.Activity && WorldServices.Terrain;
            // Server readiness is signalled whenever world services are up, even while no players
            // are present.
            if (worldServices) _processing.ServerReady();
            if (!_occupied) { StopController(); return; }
            if (!worldServices) { StopController(); _processing.Paused("world services unavailable"); return; }
            var uid = ZNet.instance.GetWorldUID();
            // A different ZDOMan instance or world UID means a new world, so the old controller is
            // stopped and a fresh one is built by StartController below.
            if (!ReferenceEquals(_world, ZDOMan.instance) || _worldUid != uid)
            { StopController(); _world = ZDOMan.instance; _worldUid = uid; }
            StartController();
            _controller?.Tick(now);
        }
        catch (Exception ex) { Fail(ex); }
    }

    private void PresenceChanged(bool? occupied)
    {
        _occupied = occupied == true;
        if (!IsActive) return;
        if (!_occupied)
        {
            StopController();
            if (occupied.HasValue) _processing.EmptyPaused();
            else _processing.Unavailable("player presence unavailable");
            return;
        }
    }

    private void StartController()
    {
        // A controller is built only once, so this is a no-op on later ticks.
        if (!_settings.Enabled.Value || _controller != null) return;
        _controller = new TameTravelController(this, _settings, _logger, _players);
        _processing.Ready();
    }

    private void StopController()
    {
        // The field is cleared before disposal, so the next tick builds a new controller even if
        // Dispose throws.
        var controller = _controller; _controller = null;
        if (controller != null) ModuleScheduler.Current.Forget(controller);
        try { controller?.Dispose(); }
        finally { WorldObjectProvider.Current?.ReleaseOwner(Name); }
    }

    internal void Fail(Exception error)
    {
        // Only the first failure is recorded, because Shutdown clears IsActive and later calls
        // return here.
        if (!IsActive) return;
        ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
        DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle, "Disabled after a runtime failure.", default,
            LogLevel.Error, false, error);
        Shutdown();
    }

    private void Log(string message, LogLevel level = LogLevel.Info) => DiagnosticLog.Write(_logger, Name, message, level);

    public void Shutdown()
    {
        IsActive = false;
        _occupied = false;
        _processing.Reset();
        // Fields are moved to locals and cleared before the cleanup runs.
        var registration = _presenceRegistration; _presenceRegistration = null;
        var recovery = _followRecovery; _followRecovery = null;
        ModuleCleanup.Run(_logger, Name, (() => registration?.Dispose()), StopController,
            (() => recovery?.Dispose()));
    }
}
