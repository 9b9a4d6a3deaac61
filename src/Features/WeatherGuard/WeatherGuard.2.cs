/*
 * Runs a protection controller only while the server is confirmed occupied and world services are
 * up. It tears the controller down when presence drops, the world instance changes, the setting is
 * turned off or a failure is reported. Initialize resets state, checks failure protection, the
 * Enabled setting and the game version, then subscribes to player-presence events. PresenceChanged
 * records occupancy and stops the controller at once, while Tick starts or stops it from that
 * stored flag each frame. Coverage requests are polled on every tick, even while inactive, and
 * answered from the live controller or from a fallback snapshot that says why none is running.
 */
namespace HeimKit.Features.WeatherGuard;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.WeatherGuard.Models;
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Protects player structures from rain and underwater damage.
/// </summary>
public sealed class WeatherGuard : IServerModule
{
    private readonly WeatherGuardSettings _settings;
    private readonly ManualLogSource _logger;
    private readonly GameVersionCompatibility _compatibility;
    private readonly string _configPath;
    private readonly WeatherGuardCoverageRequests _coverageRequests;
    private readonly WeatherGuardDiagnostics _adminDiagnostics;
    private readonly PlayerServices _players;
    private readonly PlayerProcessingNotices _processing;
    private float _coverageNow;
    private readonly Action _coverageReport;
    private WeatherGuardController? _controller;
    private ZDOMan? _world;
    private IDisposable? _presenceRegistration;
    private bool? _occupied;

    public WeatherGuard(ConfigFile config, ManualLogSource logger, PlayerServices players)
    {
        // The method group is converted to a delegate once here, so each per-tick Poll call reuses
        // it instead of creating a new delegate.
        _coverageReport = ReportCoverage;
        _logger = logger;
        _compatibility = GameVersionCompatibility.Resolve(config, logger);
        _players = players;
        _settings = new WeatherGuardSettings(config, logger);
        // The debug flag is passed as a lambda so each check reads the current setting, not its
        // value at construction.
        _processing = new PlayerProcessingNotices(logger, Name, () => _settings.DebugLogging.Enabled);
        _configPath = config.ConfigFilePath;
        // Coverage requests live beside the config file; the null-forgiving operator assumes the
        // config path has a directory part.
        _coverageRequests = new WeatherGuardCoverageRequests(Path.GetDirectoryName(_configPath)!, logger);
        _adminDiagnostics = new WeatherGuardDiagnostics(logger, false, DebugLogLevel.Detailed, true);
    }

    public string Name => "WeatherGuard";
    public bool IsActive { get; private set; }
    public void Initialize(string gameVersion)
    {
        // Calling Shutdown first lets Initialize run again safely: any earlier subscription and
        // controller are released before anything new is installed.
        Shutdown();
        DiagnosticLog.Write(_logger, Name, _settings.Enabled.Value ? "Enabled." : "Disabled.", BepInEx.Logging.LogLevel.Info);
        _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
        // The enabled state is logged before this check, so a module barred by failure protection
        // still reports its setting.
        if (!ModuleFailureProtection.MayStart(Name)) return;
        WeatherGuardDiagnostics.StartupSettings(_logger, _settings);
        if (!_settings.Enabled.Value) return;
        if (!_compatibility.Supports(gameVersion))
        {
            DiagnosticLog.Write(_logger, "WeatherGuard", $"DISABLED (unsupported Valheim version {gameVersion}; required version {_compatibility.RequiredVersion}; built-in audited version {GameVersionCompatibility.AuditedVersion}).", LogLevel.Warning);
            return;
        }
        IsActive = true;
        if (_settings.DebugLogging.Enabled)
            DiagnosticLog.Write(_logger, Name, "Waiting for joined players and dedicated-server world", LogLevel.Debug);
        // Fail is the error callback, so an exception reported through the presence events
        // disables this module; the three lambdas expose the notice state as it stands when they
        // are called.
        _presenceRegistration = _players.Events.Subscribe(PresenceChanged, Fail, () => _processing.IsEmptyPaused, () => _processing.IsRunning, () => _processing.IsServerReady);
    }

    public void Tick(float now)
    {
        // Turning the setting off at runtime shuts the module down, but turning it back on does
        // not restart it, since only Initialize sets IsActive to true.
        if (IsActive && !_settings.Enabled.Value) Shutdown();
        if (IsActive)
        {
            if (ServerReady) _processing.ServerReady();
            // Only a confirmed true runs the controller; false (empty server) and null (unknown
            // presence) both stop it. StartController runs every tick but returns early once a
            // controller exists for the same world.
            if (_occupied != true) StopController();
            else { StartController(); _controller?.Tick(now); }
        }
        // Polling sits outside the IsActive block so requests made while disabled are still
        // answered, with the "module_inactive" state.
        PollCoverage(now);
    }

    private static bool ServerReady => WorldServices.Terrain;

    private void PresenceChanged(bool? occupied)
    {
        _occupied = occupied;
        if (!IsActive) return;
        if (occupied != true)
        {
            StopController();
            // A known false is reported as an empty-server pause, while null means presence could
            // not be determined.
            if (occupied.HasValue) _processing.EmptyPaused();
            else _processing.Unavailable("player presence unavailable");
        }
    }

    private void StartController()
    {
        _ = ZNet.instance; var world = ZDOMan.instance;
        if (!WorldServices.Terrain)
        {
            StopController(); _processing.Paused("world services unavailable"); return;
        }
        // A controller built for another ZDOMan instance is disposed, and the code below builds a
        // new one for the current world, so the "world changed" pause is followed by Ready.
        if (!ReferenceEquals(_world, world) && _controller != null) { StopController(); _processing.Paused("world changed"); }
        if (_controller != null) return;
        _world = world;
        // Settings are read once here, so later config changes reach the controller only when it
        // is rebuilt.
        _controller = new WeatherGuardController(this, _logger, _settings.DebugLogging, _settings.DebugLogLevel.Value, _settings.LogWorldCreatedItems.Value, _settings.ProtectRain.Value, _settings.ProtectUnderwater.Value, _settings.ExcludedPrefabs.Value, _players.Presence);
        _controller.Install();
        _processing.Ready();
    }

    private void StopController()
    {
        var old = _controller;
        // The field is cleared before Dispose runs, so a StopController reached again during
        // disposal, for example through Fail and Shutdown, finds no controller to dispose twice.
        _controller = null;
        if (old is not null) ModuleScheduler.Current.Forget(old);
        _world = null;
        try { old?.Dispose(); }
        finally { WorldObjectProvider.Current?.ReleaseOwner(Name); }
    }

    private void PollCoverage(float now)
    {
        // The cached report delegate takes no arguments, so the poll time is handed to
        // ReportCoverage through this field.
        _coverageNow = now;
        _coverageRequests.Poll(now, _coverageReport);
    }

    private void ReportCoverage()
    {
        // Live coverage is used only when the controller belongs to the current ZDOMan and terrain
        // is available; a null from Coverage also falls back. For example, active with _occupied
        // false gives "server_empty", active with true but no controller yet gives
        // "waiting_for_world", and inactive always gives "module_inactive".
        var snapshot = (_controller is not null && ReferenceEquals(_world, ZDOMan.instance) && WorldServices.Terrain
            ? _controller.Coverage(_coverageNow)
            : null)
            ?? new CoverageSnapshot
            {
                State = IsActive
                    ? (_occupied == false ? "server_empty" : _occupied is null ? "player_presence_unavailable" : "waiting_for_world")
                    : "module_inactive",
                RainEnabled = _settings.ProtectRain.Value,
                UnderwaterEnabled = _settings.ProtectUnderwater.Value,
            };
        _adminDiagnostics.Coverage(snapshot);
    }
    internal void Fail(Exception error)
    {
        // The failure is recorded before shutdown so that MayStart, which Initialize consults, can
        // see it.
        ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
        DiagnosticLog.Write(_logger, "WeatherGuard", CoreLogTopics.Lifecycle, "Disabled after controller error; returning pieces to vanilla ownership.", exception: error);
        Shutdown();
    }

    public void Shutdown()
    {
        IsActive = false;
        _occupied = null; _processing.Reset();
        // The registration is detached from the field first, so a repeated Shutdown finds nothing
        // left to dispose.
        var registration = _presenceRegistration; _presenceRegistration = null;
        ModuleCleanup.Run(_logger, Name, () => registration?.Dispose(), StopController);
    }
}
