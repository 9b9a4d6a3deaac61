/*
 * Runs a server-side module that turns a door-closing controller on and off according to settings,
 * failure protection, game-version support, player presence and world availability. Initialize
 * resets everything through Shutdown, runs its checks and then subscribes to presence events.
 * PresenceChanged only records whether players are present and stops the controller when none are.
 * Tick starts the controller when players are present and the world is available, recreates it
 * when the world changes, and then forwards the tick to it. Exceptions from any of these paths go
 * to Fail, which records the failure and shuts the module down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using static HeimKit.Core.Diagnostics.DiagnosticLog;
using static HeimKit.Core.Diagnostics.CoreLogTopics;

namespace HeimKit.Features.DoorKeeper {

/// <summary>Closes reliable native doors after continuous occupied, ownership-safe vacancy.</summary>
public sealed class DoorKeeper : IServerModule, IModuleSwitches, IModuleNumericSettings {
  private readonly DoorKeeperSettings _settings;
  private readonly ManualLogSource _logger;
  private readonly GameVersionCompatibility _compatibility;
  private readonly PlayerServices _players;
  private DoorKeeperController _controller;
  private IDisposable _presenceRegistration;
  private bool _occupied;
  private ZDOMan _world;
  private long _worldUid;
  private readonly string _directory;
  private readonly PlayerProcessingNotices _processing;
  private SwitchBinding[] _switches;
  /// <summary>
  /// The switch array is built on first access and then cached. The numeric settings below are
  /// rebuilt on every access instead.
  /// </summary>
  IReadOnlyList<SwitchBinding> IModuleSwitches.Switches => _switches ?? (_switches =
      new[] { new SwitchBinding("Enabled", _settings.Enabled, false, null),
              new SwitchBinding("Debug logging", _settings.DebugMode, true, null) });
  SwitchApplyMode IModuleSwitches.ApplyMode => SwitchApplyMode.Reinitialize;
  IReadOnlyList<NumericSettingBinding> IModuleNumericSettings.NumericSettings =>
      new[] {
        NumericSettingBinding.Create(
            "Close delay (seconds)", _settings.CloseDelaySeconds,
            "Applies to doors already open. A door still needs a clear doorway before it can close.",
            () => "Applies on the next door check.", null)
      };
  public string Name => "DoorKeeper";
  public bool IsActive { get; private set; }
  public DoorKeeper(ConfigFile config, ManualLogSource logger, PlayerServices players) {
    // Per-feature data folder beside the config file: HeimKit/DoorKeeper. Each new controller
    // receives it.
    _directory = Path.Combine(Path.GetDirectoryName(config.ConfigFilePath), "HeimKit", "DoorKeeper");
    _logger = logger;
    _compatibility = GameVersionCompatibility.Resolve(config, logger);
    _settings = new DoorKeeperSettings(config, logger);
    _players = players;
    _processing = new PlayerProcessingNotices(logger, Name, () => _settings.DebugLogging.Enabled);
  }
  public void Initialize(string gameVersion) {
    // Shutting down first means a repeated Initialize never leaves an earlier subscription or
    // controller running.
    Shutdown();
    Log(_settings.Enabled.Value ? "Enabled." : "Disabled.", LogLevel.Info);
    _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
    if (!ModuleFailureProtection.MayStart(Name)) return;
    if (!_settings.Enabled.Value) return;
    if (!_compatibility.Supports(gameVersion)) {
      Log($"DISABLED: unsupported game version {gameVersion}; required version {_compatibility.RequiredVersion}", LogLevel.Warning);
      return;
    }
    // IsActive is set before subscribing so that Fail, which ignores calls while inactive, still
    // records a failure raised during Subscribe.
    IsActive = true;
    if (_settings.DebugLogging.Enabled) Log("Waiting for a joined player and hosted world", LogLevel.Debug);
    try {
      _presenceRegistration = _players.Events.Subscribe(
          PresenceChanged, Fail, () => _processing.IsEmptyPaused, () => _processing.IsRunning, () => _processing.IsServerReady);
    } catch (Exception error) { Fail(error); }
    // If Fail ran during Subscribe, its Shutdown happened before the registration was assigned, so
    // the registration is disposed here instead.
    if (!IsActive) {
      var registration = _presenceRegistration;
      _presenceRegistration = null;
      registration?.Dispose();
    }
  }
  /// <summary>Runs bounded door work from accepted player evidence.</summary>
  public void Tick(float now) {
    if (!IsActive) return;
    // Handles Enabled being switched off while the module is running.
    if (!_settings.Enabled.Value) { Shutdown(); return; }
    try {
      var worldAvailable = WorldServices.Activity && WorldServices.Terrain;
      // Server readiness is reported whenever both world services are up, even while no player is
      // present.
      if (worldAvailable) _processing.ServerReady();
      // The controller exists only while presence reports players.
      if (!_occupied) { StopController(); return; }
      if (!worldAvailable) { StopController(); _processing.Paused("world services unavailable"); return; }
      var worldUid = ZNet.instance.GetWorldUID();
      // A different ZDOMan instance or world UID stops the old controller, so the next
      // StartController builds one that indexes the new world.
      if (!ReferenceEquals(_world, ZDOMan.instance) || _worldUid != worldUid) { StopController(); _world = ZDOMan.instance; _worldUid = worldUid; }
      StartController();
      // The null check is needed because StartController creates nothing when the module is
      // disabled.
      _controller?.Tick(now);
    } catch (Exception error) { Fail(error); }
  }
  private void PresenceChanged(bool? occupied) {
    // Unknown presence (null) counts as empty, but the notice differs: EmptyPaused for a confirmed
    // empty world, Unavailable for null. A true value does nothing here; the next Tick starts the
    // controller.
    _occupied = occupied ?? false;
    if (!IsActive) return;
    if (!_occupied) {
      StopController();
      if (occupied != null) _processing.EmptyPaused();
      else _processing.Unavailable("player presence unavailable");
      return;
    }
  }
  private void StartController() {
    // Idempotent: an existing controller is kept and not replaced.
    if (!_settings.Enabled.Value || _controller != null) return;
    _controller = new DoorKeeperController(this, _settings, _logger, _players, _directory);
    _processing.Ready();
  }
  private void StopController() {
    // The field is cleared before disposal so re-entrant calls see no controller. The finally
    // block releases this module's owner claims even if Dispose throws.
    var controller = _controller;
    _controller = null;
    if (controller != null) ModuleScheduler.Current.Forget(controller);
    try {
      controller?.Dispose();
    } finally {
      WorldObjectProvider.Current?.ReleaseOwner(Name);
    }
  }
  internal void Fail(Exception error) {
    // Once the module is inactive, later failures are ignored, so each activation records at most
    // one failure.
    if (!IsActive) return;
    ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
    HeimKit.Core.Diagnostics.DiagnosticLog.Write(
        _logger, Name, Lifecycle, "Disabled after a runtime failure.",
        default(HeimKit.Core.Diagnostics.LogFields), LogLevel.Error, false, error);
    Shutdown();
  }
  private void Log(string message, LogLevel level = LogLevel.Info) =>
      HeimKit.Core.Diagnostics.DiagnosticLog.Write(_logger, Name, message, level);
  /// <summary>Unsubscribes presence and stops the controller.</summary>
  public void Shutdown() {
    // IsActive is cleared first so that a Fail raised during cleanup returns early instead of
    // recursing into Shutdown.
    IsActive = false;
    _occupied = false;
    _processing.Reset();
    var registration = _presenceRegistration;
    _presenceRegistration = null;
    ModuleCleanup.Run(_logger, Name, () => registration?.Dispose(), StopController);
  }
}
}
