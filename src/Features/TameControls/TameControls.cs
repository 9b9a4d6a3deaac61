/*
 * Runs TameControlsController only while the module is enabled, the game version is supported,
 * players are present and world services are ready. Initialize always starts with Shutdown, then
 * checks failure protection, the Enabled setting and the game version, and subscribes to player
 * presence. PresenceChanged records whether players are present, and Tick stops the controller
 * whenever that or world readiness fails. Otherwise Tick creates the controller on demand and
 * ticks it. Any exception goes to Fail, which records it and shuts the module down.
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

namespace HeimKit.Features.TameControls;

/// <summary>
/// Runs a TameControlsController only while the module is enabled, the game version is supported,
/// players are present and world services are ready.
/// </summary>
public sealed class TameControls : IServerModule, IModuleSwitches
{
    private readonly TameControlsSettings _settings;
    private readonly ManualLogSource _logger;
    private readonly GameVersionCompatibility _compatibility;
    private readonly PlayerServices _players;
    /// <summary>
    /// Built only by StartController; set to null whenever StopController runs.
    /// </summary>
    private TameControlsController? _controller;
    private IDisposable? _presenceRegistration;
    /// <summary>
    /// True only after the presence callback last reported true. An unavailable report (null)
    /// counts as empty.
    /// </summary>
    private bool _occupied;
    /// <summary>
    /// Together with _worldUid this names the world the current controller was built for.
    /// </summary>
    private ZDOMan? _world;
    private long _worldUid;
    private readonly PlayerProcessingNotices _processing;
    private SwitchBinding[]? _switches;
    IReadOnlyList<SwitchBinding> IModuleSwitches.Switches => _switches ??= new[]
    {
        new SwitchBinding("Enabled",
            _settings.Enabled),
        new SwitchBinding("Debug logging",
            _settings.DebugMode,
            true),
        new SwitchBinding("Pet follow toggle",
            _settings.Pet),
        new SwitchBinding("Directed attack",
            _settings.Attack)
    };
    SwitchApplyMode IModuleSwitches.ApplyMode => SwitchApplyMode.Reinitialize;
    public string Name => "TameControls";
    public bool IsActive { get; private set; }

    public TameControls(ConfigFile config, ManualLogSource logger, PlayerServices players)
    {
        _logger = logger;
        _compatibility = GameVersionCompatibility.Resolve(config, logger);
        _settings = new TameControlsSettings(config, logger);
        _players = players;
        _processing = new PlayerProcessingNotices(logger, Name,
            () => _settings.DebugLogging.Enabled);
    }

    public void Initialize(string gameVersion)
    {
        // Starting with Shutdown drops any earlier subscription and controller, so Initialize may
        // be called repeatedly.
        Shutdown();
        Log(_settings.Enabled.Value ? "Enabled." : "Disabled.");
        _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
        // Returning here leaves the module inactive, because Shutdown has already cleared
        // IsActive.
        if (!ModuleFailureProtection.MayStart(Name))
        {
            return;
        }
        if (!_settings.Enabled.Value)
        {
            return;
        }
        if (!_compatibility.Supports(gameVersion))
        {
            Log($"DISABLED: unsupported game version {gameVersion}; required version {_compatibility.RequiredVersion}",
                LogLevel.Warning);
            return;
        }
        // Set before subscribing because Fail ignores calls while IsActive is false, so a
        // subscription error is still recorded.
        IsActive = true;
        try
        {
            _presenceRegistration = _players.Events.Subscribe(PresenceChanged, Fail,
                () => _processing.IsEmptyPaused, () => _processing.IsRunning, () => _processing.IsServerReady);
        }
        catch (Exception error)
        {
            Fail(error);
        }
        // A failure during subscription has already cleared IsActive. A registration assigned
        // after that Shutdown ran is disposed here.
        if (!IsActive)
        {
            _presenceRegistration?.Dispose();
            _presenceRegistration = null;
        }
    }

    public void Tick(float now)
    {
        if (!IsActive)
        {
            return;
        }
        // Re-reading Enabled on every tick means switching it off takes effect at the next tick.
        if (!_settings.Enabled.Value)
        {
            Shutdown();
            return;
        }
        try
        {
            // Readiness is reported even when no players are present, so the processing notices
            // reflect server state apart from occupancy.
            var ready = WorldServices.Activity && WorldServices.Terrain;
            if (ready)
            {
                _processing.ServerReady();
            }
            if (!_occupied)
            {
                StopController();
                return;
            }
            if (!ready)
            {
                StopController();
                _processing.Paused("world services unavailable");
                return;
            }
            var uid = ZNet.instance.GetWorldUID();
            // A different ZDOMan instance or world UID means a new world session, so the old
            // controller is disposed before one is built for this world.
            if (!ReferenceEquals(_world, ZDOMan.instance) || _worldUid != uid)
            {
                StopController();
                _world = ZDOMan.instance;
                _worldUid = uid;
            }
            StartController();
            _controller?.Tick(now);
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    private void PresenceChanged(bool? occupied)
    {
        // Updated before the IsActive check, so the flag stays current even when the callback is
        // otherwise ignored.
        _occupied = occupied == true;
        if (!IsActive)
        {
            return;
        }
        if (!_occupied)
        {
            StopController();
            // False means the world is empty, while null means presence could not be read, so the
            // two report different notices.
            if (occupied is not null)
            {
                _processing.EmptyPaused();
            }
            else
            {
                _processing.Unavailable("player presence unavailable");
            }
        }
    }

    private void StartController()
    {
        // Safe to call every tick; at most one controller exists at a time.
        if (!_settings.Enabled.Value || _controller is not null)
        {
            return;
        }
        _controller = new TameControlsController(this, _settings, _logger, _players);
        _processing.Ready();
    }

    private void StopController()
    {
        var controller = _controller;
        _controller = null;
        try
        {
            controller?.Dispose();
        }
        finally
        {
            // Runs in a finally block, so objects held under this module's name are released even
            // when the controller's Dispose throws.
            WorldObjectProvider.Current?.ReleaseOwner(Name);
        }
    }

    internal void Fail(Exception error)
    {
        // Calls made while inactive are ignored, so a failure that arrives during or after
        // teardown is not recorded or logged a second time.
        if (!IsActive)
        {
            return;
        }
        ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
        DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle, "Disabled after a runtime failure.",
            default(LogFields), LogLevel.Error, false, error);
        Shutdown();
    }

    private void Log(string message, LogLevel level = LogLevel.Info)
    {
        DiagnosticLog.Write(_logger, Name, message, level);
    }

    public void Shutdown()
    {
        // Cleared first so that Tick, Fail and PresenceChanged ignore any calls that arrive during
        // teardown.
        IsActive = false;
        _occupied = false;
        _processing.Reset();
        var registration = _presenceRegistration;
        _presenceRegistration = null;
        // Unsubscribing first means no presence callback arrives while the controller is torn
        // down.
        ModuleCleanup.Run(_logger, Name,
            () =>
            {
                registration?.Dispose();
            },
            StopController);
    }
}
