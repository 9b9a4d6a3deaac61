/*
 * Runs a server module that, once enabled and version-compatible, listens for player presence and
 * keeps an InfiniteTorchesController alive only while the server is occupied. Presence events
 * create or stop the controller, and Tick drives it each frame. Tick also stops it when world
 * services become unavailable or the ZDOMan instance changes, then rebuilds it lazily. Runtime
 * errors go through Fail, which records the failure and shuts everything down. Shutdown and
 * StopController are the only places that release the subscription, the controller's schedule
 * entry and world-object ownership.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;

namespace HeimKit.Features.InfiniteTorches;

/// <summary>Server module that runs the torch replenishment controller while players are present.</summary>
public sealed class InfiniteTorches : IServerModule
{
    private readonly InfiniteTorchesSettings _settings;
    private readonly ManualLogSource _logger;
    private readonly GameVersionCompatibility _compatibility;
    private InfiniteTorchesController? _controller;
    private readonly PlayerServices _players;
    private System.IDisposable? _presenceRegistration;
    private bool _occupied;
    private ZDOMan? _world;
    private readonly PlayerProcessingNotices _processing;

    /// <summary>Gets the diagnostic/module name.</summary>
    public string Name => "InfiniteTorches";
    /// <summary>Gets whether an independently gated controller is running.</summary>
    public bool IsActive { get; private set; }

    public InfiniteTorches(ConfigFile config, ManualLogSource logger, PlayerServices players)
    { _logger = logger; _compatibility = GameVersionCompatibility.Resolve(config, logger); _players = players;
        _settings = new InfiniteTorchesSettings(config, logger);
        _processing = new PlayerProcessingNotices(logger, Name, () => _settings.DebugLogging.Enabled); }

    /// <summary>
    /// Shutdown runs first so a repeated Initialize drops any earlier subscription and controller.
    /// The gates are checked in order (failure protection, Enabled, game version), and any failure
    /// leaves IsActive false.
    /// </summary>
    public void Initialize(string gameVersion)
    { Shutdown(); DiagnosticLog.Write(_logger, Name, _settings.Enabled.Value ? "Enabled." : "Disabled.", global::BepInEx.Logging.LogLevel.Info); _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
        if (!ModuleFailureProtection.MayStart(Name)) return;
        if (!_settings.Enabled.Value) return;
        if (!_compatibility.Supports(gameVersion))
        {
            DiagnosticLog.Write(_logger, nameof(InfiniteTorches),
                $"DISABLED (unsupported Valheim version {gameVersion}; required version {_compatibility.RequiredVersion}; built-in audited version {GameVersionCompatibility.AuditedVersion}). Configuration requests Enabled = true.",
                global::BepInEx.Logging.LogLevel.Warning);
            return;
        }
        // Tick and PresenceChanged do nothing until this flag is set, so no gate failure can leave
        // a partial start.
        IsActive = true;
        if (_settings.DebugLogging.Enabled && DiagnosticLog.DebugAvailable(_logger, Name)) DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle,
            "Waiting for joined players and dedicated-server world",
            ("interval_s", _settings.IntervalSeconds.Value), ("maximum_requests_per", _settings.MaxMessagesPerPass.Value),
            ("debug_mode", true), ("log_schema", 1));
        // The registration is kept so Shutdown can dispose it. Errors raised while handling
        // presence are routed to Fail, which disables the module.
        _presenceRegistration = _players.Events.Subscribe(PresenceChanged,
            error => Fail(error, "responding to player presence"), () => _processing.IsEmptyPaused,
            () => _processing.IsRunning, () => _processing.IsServerReady);
    }

    public void Tick(float now)
    { if (!IsActive) return; if (!_settings.Enabled.Value) { Shutdown(); return; }
        if (ServerReady) _processing.ServerReady();
        // Nothing runs while the server is unoccupied. The current ZDOMan is captured so it can be
        // compared with the one from the previous pass.
        if (!_occupied) return; _ = ZNet.instance; var world = ZDOMan.instance;
        if (!WorldObjectProvider.Current.Ready) { StopController(); _processing.Paused("world services unavailable"); return; }
        // A different ZDOMan means a new world. The old controller is stopped and a fresh one is
        // built below. On the first pass _world is null, so nothing is stopped.
        if (_world is not null && !ReferenceEquals(_world, world)) { StopController(); _processing.Paused("world changed"); }
        // The ??= reuses a controller that PresenceChanged may already have created, so only one
        // exists at a time.
        _world = world; _controller ??= new InfiniteTorchesController(this, _settings, _logger, _players.Presence); _controller.Tick(now); }

    private static bool ServerReady => WorldServices.World;
    /// <summary>
    /// A true value means occupied. False means empty and is logged as an empty pause. Null means
    /// presence is unknown: the controller is stopped just as for false, but it is logged as
    /// unavailable.
    /// </summary>
    private void PresenceChanged(bool? occupied)
    { _occupied = occupied == true; if (!IsActive) return;
        if (!_occupied) { StopController(); if (occupied is not null) _processing.EmptyPaused(); else _processing.Unavailable("player presence unavailable"); }
        else if (_settings.Enabled.Value && _controller is null) _controller = new InfiniteTorchesController(this, _settings, _logger, _players.Presence); }
    internal void ProcessingReady() => _processing.Ready();
    /// <summary>
    /// _controller is cleared before it is unscheduled and disposed, so re-entrant calls see no
    /// controller. The finally block releases world-object ownership even if Dispose throws.
    /// </summary>
    private void StopController()
    { var controller = _controller; _controller = null;
        if (controller is not null) ModuleScheduler.Current.Forget(controller); _world = null;
        try { controller?.Dispose(); }
        finally { WorldObjectProvider.Current?.ReleaseOwner(Name); } }
    /// <summary>
    /// Records the failure with ModuleFailureProtection, logs the exception at error level, then
    /// shuts down, leaving IsActive false.
    /// </summary>
    internal void Fail(System.Exception error, string operation)
    { ModuleFailureProtection.Record(Name, error, operation);
        DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle,
            $"Disabled after runtime error while {operation}.", default,
            global::BepInEx.Logging.LogLevel.Error, exception: error); Shutdown(); }

    /// <summary>
    /// The registration field is cleared before ModuleCleanup.Run disposes it and calls
    /// StopController, so a second Shutdown has nothing left to dispose.
    /// </summary>
    public void Shutdown()
    { IsActive = false; _occupied = false; _processing.Reset(); var registration = _presenceRegistration; _presenceRegistration = null;
        ModuleCleanup.Run(_logger, Name, () => registration?.Dispose(), StopController); }
}
