/*
 * Runs a server-side salvage controller only when every gate passes: the Enabled setting, a
 * failure-protection check, a supported game version, joined-player presence and ready world
 * services. Initialize resets through Shutdown and then subscribes to presence events. The
 * presence callback sets _occupied, and Tick reads it. On each call Tick stops the controller
 * while the world is empty or its services are unavailable, and rebuilds it when the world
 * instance or world UID changes. It then starts the controller if needed and ticks it. Any
 * exception in Tick, or reported through Fail, records the failure and shuts the module down, so
 * it stays inactive until Initialize runs again.
 */
using System.IO;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace HeimKit.Features.SeaSalvage;

public sealed class SeaSalvage : IServerModule, IModuleSwitches, IModuleIdle
{
    private SwitchBinding[] _switches;
    /// <summary>
    /// Built on first read and cached in _switches, so later reads return the same array.
    /// </summary>
    IReadOnlyList<SwitchBinding> IModuleSwitches.Switches => _switches ??= [new("Enabled", _settings.Enabled), new("Debug logging", _settings.DebugMode, true)];
    SwitchApplyMode IModuleSwitches.ApplyMode => SwitchApplyMode.Reinitialize;
    /// <summary>A held panel change waits until no retained source is left; a hold also reaches a controller started later.</summary>
    private bool _holdNewWork;
    /// <summary>
    /// With no controller the module counts as idle, so an inactive or empty-world module never
    /// delays a held change.
    /// </summary>
    bool IModuleIdle.Idle => _controller?.Idle ?? true;
    /// <summary>
    /// The hold is also stored so that StartController can copy it into a controller created after
    /// this call.
    /// </summary>
    void IModuleIdle.HoldNewWork(bool hold) { _holdNewWork = hold; if (_controller != null) _controller.HoldNewWork = hold; }
    private readonly SeaSalvageSettings _settings;
    private readonly ManualLogSource _logger;
    private readonly GameVersionCompatibility _compatibility;
    private readonly PlayerServices _players;
    private SeaSalvageController _controller;
    private System.IDisposable _presenceRegistration;
    private bool _occupied;
    private ZDOMan _world;
    private long _worldUid;
    private readonly string _directory;
    private readonly PlayerProcessingNotices _processing;

    public string Name => nameof(SeaSalvage);

    public bool IsActive { get; private set; }

    public SeaSalvage(ConfigFile config, ManualLogSource logger, PlayerServices players)
    {
        // The folder sits beside the config file, in a HeimKit/SeaSalvage subfolder, and every
        // controller receives it.
        _directory = Path.Combine(Path.GetDirectoryName(config.ConfigFilePath), "HeimKit", nameof(SeaSalvage));
        _logger = logger;
        _compatibility = GameVersionCompatibility.Resolve(config, logger);
        _settings = new SeaSalvageSettings(config, logger);
        _players = players;
        // The lambda reads the debug flag on each call, so a later change to the setting takes
        // effect without rebuilding.
        _processing = new(logger, Name, () => _settings.DebugLogging.Enabled);
    }

    public void Initialize(string gameVersion)
    {
        // Shutdown runs first, so a repeated Initialize drops the previous subscription and
        // controller before the gates are checked again.
        Shutdown();
        Log(_settings.Enabled.Value ? "Enabled." : "Disabled.");
        _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
        if (!ModuleFailureProtection.MayStart(Name)) return;
        if (!_settings.Enabled.Value) return;
        if (!_compatibility.Supports(gameVersion))
        {
            Log("DISABLED: unsupported game version " + gameVersion + "; required version " + _compatibility.RequiredVersion, LogLevel.Warning);
            return;
        }

        // IsActive is set before subscribing because Fail returns early while inactive; a failure
        // during Subscribe can therefore still shut the module down.
        IsActive = true;
        if (_settings.DebugLogging.Enabled) Log("Waiting for joined players and dedicated-server world", LogLevel.Debug);
        try { _presenceRegistration = _players.Events.Subscribe(PresenceChanged, Fail, () => _processing.IsEmptyPaused, () => _processing.IsRunning, () => _processing.IsServerReady); }
        catch (System.Exception ex) { Fail(ex); }
        // If Fail ran during Subscribe, Shutdown had already cleared the field, and a registration
        // assigned afterwards would stay live; it is detached and disposed here.
        if (!IsActive) { System.IDisposable registration = _presenceRegistration; _presenceRegistration = null; registration?.Dispose(); }
    }

    public void Tick(float now)
    {
        if (!IsActive) return;
        // Turning the setting off at runtime shuts the module down; Tick then returns early until
        // Initialize runs again.
        if (!_settings.Enabled.Value) { Shutdown(); return; }
        try
        {
            bool ready = Core.World.WorldServices.Activity && Core.World.WorldServices.Terrain;
            // Readiness is reported even while no player is present, before the occupancy check.
            if (ready) _processing.ServerReady();
            if (!_occupied) { StopController(); return; }
            if (!ready)
            {
                StopController();
                _processing.Paused("world services unavailable");
                return;
            }
            long worldUid = ZNet.instance.GetWorldUID();
            // The controller captured ZDOMan.instance when it was built, so a new instance or
            // world UID means it must be rebuilt for the new world.
            if (!ReferenceEquals(_world, ZDOMan.instance) || _worldUid != worldUid)
            {
                StopController();
                _world = ZDOMan.instance;
                _worldUid = worldUid;
            }
            // Does nothing when a controller already exists, so this call only creates one after a
            // stop.
            StartController();
            _controller?.Tick(now);
        }
        catch (System.Exception ex)
        {
            Fail(ex);
        }
    }

    private void PresenceChanged(bool? occupied)
    {
        // Unknown presence (null) counts as empty, the same as an explicit false.
        _occupied = occupied == true;
        if (!IsActive) return;
        if (!_occupied)
        {
            StopController();
            // A known-empty world and an unknown presence state produce different notices; the
            // controller is stopped in both cases.
            if (occupied.HasValue) _processing.EmptyPaused();
            else _processing.Unavailable("player presence unavailable");
            return;
        }
    }

    private void StartController()
    {
        if (!_settings.Enabled.Value || _controller != null) return;
        // The current hold flag is copied, so a hold set while no controller existed still
        // applies.
        _controller = new(this, _settings, _logger, _players, _directory) { HoldNewWork = _holdNewWork };
        _processing.Ready();
    }

    private void StopController()
    {
        SeaSalvageController controller = _controller;
        // The field is cleared before disposal, so a throwing Dispose cannot leave a half-disposed
        // controller reachable.
        _controller = null;
        // The scheduler keys the controller's due timing on the instance, so the stopped one is
        // forgotten.
        if (controller != null) ModuleScheduler.Current.Forget(controller);
        try { controller?.Dispose(); }
        finally { Core.World.WorldObjectProvider.Current?.ReleaseOwner(Name); }
    }

    internal void Fail(System.Exception error)
    {
        // Failures that arrive after shutdown, such as late callbacks, are ignored here and
        // recorded only once.
        if (!IsActive) return;
        ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
        DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle, "Disabled after a runtime failure.", default, LogLevel.Error, false, error);
        Shutdown();
    }

    private void Log(string message, LogLevel level = LogLevel.Info) => DiagnosticLog.Write(_logger, Name, message, level);

    public void Shutdown()
    {
        // IsActive is cleared first, so Fail calls raised during cleanup return early instead of
        // re-entering Shutdown.
        IsActive = false;
        _occupied = false;
        _processing.Reset();
        // The registration is detached from the field before it is disposed, so the field never
        // holds a disposed registration.
        System.IDisposable registration = _presenceRegistration;
        _presenceRegistration = null;
        ModuleCleanup.Run(_logger, Name, () => registration?.Dispose(), StopController);
    }
}
