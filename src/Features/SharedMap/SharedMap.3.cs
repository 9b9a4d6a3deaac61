/*
 * Keeps a per-world shared exploration map and related marker state on the server, and saves it
 * under a folder beside the config file. Initialize checks settings, failure protection and the
 * game version, then subscribes to player presence. Tick waits until world and minimap services
 * exist, reopens every store whenever the world or the minimap's exploration parameters change,
 * and seeds exploration from cartography tables when no saved map loads. It then drives a
 * controller while players are present. Presence loss, failure and Shutdown stop the controller
 * and flush the stores.
 */
using BepInEx.Configuration;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using System;
using System.IO;
using UnityEngine;

namespace HeimKit.Features.SharedMap {
  public sealed class SharedMap : IServerModule {
    private readonly SharedMapSettings _settings;
    private readonly BepInEx.Logging.ManualLogSource _logger;
    internal string StoreDirectory => _storeDirectory;
    private readonly GameVersionCompatibility _compatibility;
    private readonly PlayerServices _players;
    private readonly PlayerProcessingNotices _processing;
    /// <summary>
    /// Handle from the presence subscription; Shutdown takes it out of the field before disposing
    /// it, so it is disposed at most once.
    /// </summary>
    private IDisposable _presenceRegistration;
    /// <summary>
    /// True only when presence last reported occupied == true; both false and null (unavailable)
    /// count as empty.
    /// </summary>
    private bool _occupied;
    private SharedMapController _controller;
    private SharedMapExploration _exploration;
    /// <summary>
    /// Together with _worldUid, identifies the world the open stores belong to; Tick reopens
    /// everything when either differs.
    /// </summary>
    private ZDOMan _world;
    private long _worldUid;
    private readonly string _storeDirectory;
    private SharedMapDiagnostics _diagnostics;
    private SharedMapStore _store;
    /// <summary>
    /// Non-null while the cartography-table import is running; exploration and portal saves are
    /// held back until it completes.
    /// </summary>
    private SharedMapBootstrap _bootstrap;
    private SharedMapMarkerRefresh _portalRefresh;
    private SharedMapResourceStore _resources;
    private SharedMapMarkerRefresh _resourceRefresh;
    private SharedMapDungeonStore _dungeons;
    private SharedMapPinState _pinState;
    private SharedMapLandmarkStore _runestones;
    private SharedMapLandmarkStore _spawners;

    public string Name => "SharedMap";
    public bool IsActive { get; private set; }

    public SharedMap(ConfigFile config, BepInEx.Logging.ManualLogSource logger, PlayerServices players) {
      _settings = new SharedMapSettings(config, logger);
      _logger = logger;
      _compatibility = GameVersionCompatibility.Resolve(config, logger);
      _players = players;
      // For a config file at "cfg/x.cfg" this yields "cfg/HeimKit/SharedMap", the root for every
      // per-world store below.
      _storeDirectory = Path.Combine(Path.GetDirectoryName(config.ConfigFilePath), "HeimKit", "SharedMap");
      _diagnostics = new SharedMapDiagnostics(logger, _settings.DebugLogging, null);
      // The lambda reads the debug flag on each call, so later config changes take effect without
      // rebuilding the notices.
      _processing = new PlayerProcessingNotices(logger, Name, () => _settings.DebugLogging.Enabled);
    }

    public void Initialize(string gameVersion) {
      // Clears any earlier subscription and flushes open state, so calling Initialize again starts
      // from scratch.
      Shutdown();
      Log(_settings.Enabled.Value ? "Enabled." : "Disabled.");
      _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
      // If failure protection refuses the start, the module stays inactive and never subscribes.
      if (!ModuleFailureProtection.MayStart(Name)) {
        return;
      }
      if (!_settings.Enabled.Value) {
        return;
      }
      if (!_compatibility.Supports(gameVersion)) {
        Log("DISABLED: unsupported game version " + gameVersion +
            "; required version " + _compatibility.RequiredVersion, BepInEx.Logging.LogLevel.Warning);
        return;
      }
      // Set before the checks so that Fail, which ignores calls while inactive, records and shuts
      // down when a check throws.
      IsActive = true;
      try {
        SharedMapPatches.CheckCompatibility();
        // Only the checks for marker sync features that are switched on are run.
        if (_settings.ResourceMarkerSync.Value) {
          SharedMapResources.CheckCompatibility();
        }
        if (_settings.DungeonMarkerSync.Value) {
          SharedMapDungeons.CheckCompatibility();
        }
        if (_settings.RunestoneMarkerSync.Value || _settings.SpawnerMarkerSync.Value) {
          SharedMapLandmarks.CheckCompatibility();
        }
        // Presence updates go to PresenceChanged and errors go to Fail; the lambdas expose the
        // current notice state to the event source.
        _presenceRegistration = _players.Events.Subscribe(PresenceChanged, Fail,
                                                           () => _processing.IsEmptyPaused,
                                                           () => _processing.IsRunning,
                                                           () => _processing.IsServerReady);
      } catch (Exception exception) {
        Fail(exception);
      }
    }

    public void Tick(float now) {
      if (!IsActive) return;
      // Turning Enabled off at runtime shuts the module down. IsActive then stays false until
      // Initialize runs again.
      if (!_settings.Enabled.Value) {
        Shutdown();
        return;
      }
      try {
        // Runs before any early return, so periodic saves still happen while services are missing,
        // the import is running or nobody is present.
        SaveIfDue(now);
        bool ready = PlayerServices.Ready && ZoneSystem.instance != null &&
                     ZRoutedRpc.instance != null && ZNetScene.instance != null &&
                     Minimap.instance != null;
        if (ready) _processing.ServerReady();
        if (!ready) {
          StopController();
          // The pause notice is raised only while players are present; an empty server already
          // reported its own pause.
          if (_occupied) _processing.Paused("world or minimap services unavailable");
          return;
        }
        Minimap minimap = Minimap.instance;
        if (minimap == null) {
          StopController();
          return;
        }
        long worldUid = ZNet.instance.GetWorldUID();
        // Reopen when the ZDOMan instance or world UID changed, when nothing is open yet, or when
        // the minimap texture size, pixel size, explore radius or interval no longer match the
        // current exploration grid.
        if (!ReferenceEquals(_world, ZDOMan.instance) || _worldUid != worldUid ||
            _exploration == null ||
            !_exploration.Matches(minimap.m_textureSize, minimap.m_pixelSize,
                                  minimap.m_exploreRadius, minimap.m_exploreInterval)) {
          // The old controller stops and the old state is written to the previous world's files
          // before the fields are replaced. The resource and dungeon flushes throw on failure,
          // which reaches the catch and Fail.
          StopController();
          FlushStore();
          FlushPortalState();
          FlushResourceState();
          FlushDungeonState();
          var exploration = new SharedMapExploration(minimap.m_textureSize, minimap.m_pixelSize,
                                                     minimap.m_exploreRadius, minimap.m_exploreInterval);
          var store = new SharedMapStore(_storeDirectory, worldUid, exploration);
          bool opened = store.Load();
          // Portal publishes and removals are reported to diagnostics; the resource refresh below
          // passes no removal callback.
          var portalRefresh = new SharedMapMarkerRefresh(_storeDirectory, worldUid,
            (previous, current, lookup, ambiguous) => _diagnostics.PortalPublished(
              previous, current, lookup, ambiguous),
            _diagnostics.PortalRemoved, false);
          bool portalOpened = portalRefresh.Load();
          SharedMapResourceStore resources = null;
          SharedMapMarkerRefresh resourceRefresh = null;
          if (_settings.ResourceMarkerSync.Value) {
            resources = new SharedMapResourceStore(_storeDirectory, worldUid);
            bool resourceOpened = resources.Load();
            resourceRefresh = new SharedMapMarkerRefresh(_storeDirectory, worldUid,
              (previous, current, lookup, ambiguous) => _diagnostics.ResourcePublished(
                previous, current, lookup, ambiguous),
              null, true);
            bool resourceRefreshOpened = resourceRefresh.Load();
            _diagnostics.ResourceStateOpened(resourceOpened, resourceRefreshOpened,
                                             resources.Deposits.Count);
          }
          // Assigned even when null, so turning a sync off drops the previous world's store.
          _resources = resources;
          _resourceRefresh = resourceRefresh;
          SharedMapDungeonStore dungeons = null;
          if (_settings.DungeonMarkerSync.Value) {
            dungeons = new SharedMapDungeonStore(_storeDirectory, worldUid);
            bool dungeonOpened = dungeons.Load();
            _diagnostics.DungeonStateOpened(dungeonOpened, dungeons.Count);
          }
          _dungeons = dungeons;
          // One store class serves both kinds, told apart by the flag: false for runestones, true
          // for spawners.
          _runestones = _settings.RunestoneMarkerSync.Value
              ? new SharedMapLandmarkStore(_storeDirectory, worldUid, false) : null;
          _spawners = _settings.SpawnerMarkerSync.Value
              ? new SharedMapLandmarkStore(_storeDirectory, worldUid, true) : null;
          _runestones?.Load();
          _spawners?.Load();
          _pinState = new SharedMapPinState(_storeDirectory, worldUid, _diagnostics.PinStateChanged);
          _pinState.Load();
          _exploration = exploration;
          _store = store;
          _portalRefresh = portalRefresh;
          // An import is only started when the saved exploration store did not load. It reads
          // tables from the current ZDOMan into the new grid.
          _bootstrap = opened
              ? null
              : new SharedMapBootstrap(ZDOMan.instance, exploration);
          _world = ZDOMan.instance;
          _worldUid = worldUid;
          _diagnostics.StoreOpened(opened, worldUid, store.FilePath, exploration.ExploredPixels);
          _diagnostics.PortalStateOpened(portalOpened, portalRefresh.FilePath, portalRefresh.Count);
        }
        if (_bootstrap != null) {
          // Returns false until the scan is done, so no controller is built while the import is
          // still in progress.
          if (!_bootstrap.Tick(_settings.MaxTablesPerPass.Value)) {
            return;
          }
          // A forced save persists the imported map. Clearing _bootstrap afterwards re-enables the
          // normal interval saves.
          _store.Save(force: true);
          SharedMapBootstrap bootstrap = _bootstrap;
          _bootstrap = null;
          _diagnostics.Bootstrapped(bootstrap.Tables, bootstrap.Imported, bootstrap.Invalid,
                                    _exploration.ExploredPixels);
        }
        // With nobody present, stores stay loaded but no controller is created.
        if (!_occupied) {
          return;
        }
        if (_controller == null) {
          // Built once per open period and installed right away; StopController discards it, so
          // the next occupied tick builds a fresh one.
          _controller = new SharedMapController(
            this, _settings, _players.Presence, _exploration, _portalRefresh, _logger,
            _resources, _resourceRefresh, _players.RoutedMessages, _dungeons,
            _pinState, _runestones, _spawners);
          _controller.Install();
        }
        _processing.Ready();
        _controller.Tick(now);
        // Picks up changes the controller made during this tick.
        SaveIfDue(now);
      } catch (Exception error) {
        Fail(error);
      }
    }

    private void PresenceChanged(bool? occupied) {
      // Recorded before the IsActive check, so the value is current when the module becomes
      // active.
      _occupied = occupied == true;
      if (!IsActive) return;
      if (_occupied) return;
      // Emptying the server stops the controller and writes all state, keeping the stores open for
      // the next player.
      StopController();
      FlushStore();
      FlushPortalState();
      FlushResourceState();
      FlushDungeonState();
      // A known empty server and unavailable presence data raise different notices.
      if (occupied.HasValue) _processing.EmptyPaused();
      else _processing.Unavailable("player presence unavailable");
    }

    internal void Fail(Exception error) {
      // Calls while inactive are ignored, so errors raised during or after shutdown are not
      // recorded again.
      if (!IsActive) {
        return;
      }
      ModuleFailureProtection.Record(
        Name,
        error,
        "controller/native callback or runtime processing");
      DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle, "Disabled after a runtime failure.",
                          default(LogFields), BepInEx.Logging.LogLevel.Error, false, error);
      Shutdown();
    }

    private void Log(string message, BepInEx.Logging.LogLevel level = BepInEx.Logging.LogLevel.Info) {
      DiagnosticLog.Write(_logger, Name, message, level);
    }

    private void StopController() {
      SharedMapController controller = _controller;
      // The field is cleared before Dispose, so nothing can reach a controller that is being torn
      // down.
      _controller = null;
      if (controller != null) {
        ModuleScheduler.Current.Forget(controller);
      }
      try {
        controller?.Dispose();
      } finally {
        // Runs even when Dispose throws or no controller existed, releasing world objects owned
        // under the module name.
        HeimKit.Core.World.WorldObjectProvider.Current?.ReleaseOwner(Name);
      }
    }

    private void FlushStore() {
      // A non-forced save, skipped during the import so a partly imported map is never written.
      if (_bootstrap == null && (_store?.Save(false) ?? false)) {
        _diagnostics.Saved(Time.unscaledTime, _exploration.ExploredPixels);
      }
    }

    private void SaveIfDue(float now) {
      if (_bootstrap == null &&
          (_store?.SaveIfDue(now, _settings.SaveIntervalSeconds.Value) ?? false)) {
        _diagnostics.Saved(now, _exploration.ExploredPixels);
      }
      if (_bootstrap == null &&
          (_portalRefresh?.SaveIfDue(now, _settings.SaveIntervalSeconds.Value) ?? false)) {
        _diagnostics.PortalStateSaved(now, _portalRefresh.Count);
      }
      // Both are evaluated before they are combined, so each file gets its own save chance on the
      // same tick.
      bool resourceChanged = _resources?.SaveIfDue(now, _settings.SaveIntervalSeconds.Value) ?? false;
      bool resourceRefreshChanged = _resourceRefresh?.SaveIfDue(
        now, _settings.SaveIntervalSeconds.Value) ?? false;
      if (resourceChanged || resourceRefreshChanged) {
        _diagnostics.ResourceStateSaved(now, _resources?.Deposits.Count ?? 0);
      }
      if (_dungeons?.SaveIfDue(now, _settings.SaveIntervalSeconds.Value) ?? false) {
        _diagnostics.DungeonStateSaved(now, _dungeons.Count);
      }
      // Pin and landmark saves are not reported to diagnostics.
      _pinState?.SaveIfDue(now, _settings.SaveIntervalSeconds.Value);
      _runestones?.SaveIfDue(now, _settings.SaveIntervalSeconds.Value);
      _spawners?.SaveIfDue(now, _settings.SaveIntervalSeconds.Value);
    }

    private void FlushPortalState() {
      if (_bootstrap == null && (_portalRefresh?.Save() ?? false)) {
        _diagnostics.PortalStateSaved(Time.unscaledTime, _portalRefresh.Count);
      }
    }

    private void FlushResourceState() {
      // When the cleanup runner reports a failure, this throws so that Tick's catch or Shutdown's
      // runner sees it.
      if (!ModuleCleanup.Run(_logger, Name,
                             () => { _resources?.Save(); },
                             () => { _resourceRefresh?.Save(); })) {
        throw new IOException("Resource state could not be flushed; prior files were retained.");
      }
    }

    private void FlushDungeonState() {
      if (!ModuleCleanup.Run(_logger, Name,
               () => {
                 if (_dungeons?.Save() ?? false) {
                   _diagnostics.DungeonStateSaved(Time.unscaledTime, _dungeons.Count);
                 }
               },
               () => _pinState?.Save(),
               () => _runestones?.Save(),
               () => _spawners?.Save())) {
        throw new IOException("Dungeon/pin/landmark state could not be flushed.");
      }
    }

    public void Shutdown() {
      // Cleared first, so a Fail raised by a cleanup step returns at once instead of calling
      // Shutdown again.
      IsActive = false;
      _occupied = false;
      _processing.Reset();
      IDisposable registration = _presenceRegistration;
      _presenceRegistration = null;
      // The flush steps need the store references, so the fields are cleared only after this
      // runner returns.
      ModuleCleanup.Run(_logger, Name,
                        () => { registration?.Dispose(); },
                        StopController,
                        FlushStore,
                        FlushPortalState,
                        FlushResourceState,
                        FlushDungeonState);
      _exploration = null;
      _store = null;
      _bootstrap = null;
      _portalRefresh = null;
      _world = null;
      // With _exploration also null, this forces a full reopen on the next active tick.
      _worldUid = 0;
      _resources = null;
      _resourceRefresh = null;
      _dungeons = null;
      _pinState = null;
      _runestones = null;
      _spawners = null;
    }
  }

  /// <summary>
  /// Scans cartography-table objects in batches across ticks and imports each table's saved map
  /// data into the exploration grid. It counts the tables found, successful imports and unreadable
  /// data.
  /// </summary>
  internal sealed class SharedMapBootstrap {
    private readonly ZDOMan _world;
    private readonly SharedMapExploration _map;
    /// <summary>
    /// Keeps a table that shows up in more than one batch from being counted or imported twice.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<ZDOID> _seen = new System.Collections.Generic.HashSet<ZDOID>();
    private readonly System.Collections.Generic.List<ZDO> _batch = new System.Collections.Generic.List<ZDO>();
    /// <summary>
    /// Sector position passed by ref to the iterative world query, so the scan resumes where the
    /// last batch ended.
    /// </summary>
    private int _sector;
    private int _cursor;
    private bool _finishedScan;
    public int Tables { get; private set; }
    public int Imported { get; private set; }
    public int Invalid { get; private set; }

    public SharedMapBootstrap(ZDOMan world, SharedMapExploration map) {
      _world = world;
      _map = map;
    }

    public bool Tick(int budget) {
      // A new batch is fetched only after the current one is used up; the query's return value
      // marks the scan finished.
      if (_cursor == _batch.Count) {
        if (_finishedScan) return true;
        _batch.Clear();
        _cursor = 0;
        _finishedScan = _world.GetAllZDOsWithPrefabIterative("piece_cartographytable", _batch, ref _sector);
      }
      // The budget counts every object visited, skipped ones included. A 250-object batch with
      // budget 100 takes three ticks (100, 100, 50), and the next tick fetches the next batch.
      for (int processed = 0; processed < budget && _cursor < _batch.Count; processed++) {
        ZDO zdo = _batch[_cursor++];
        if (!zdo.IsValid() || zdo.GetPrefab() != SharedMapController.TablePrefab ||
            !_seen.Add(zdo.m_uid)) {
          continue;
        }
        // Counted before the data check, so a table with no data adds to Tables but not to
        // Imported.
        Tables++;
        byte[] data = zdo.GetByteArray(ZDOVars.s_data, null);
        if (data == null || data.Length == 0) continue;
        try {
          SharedMapTableData.Import(_map, data);
          Imported++;
        } catch (Exception exception) when (exception is IOException ||
                                            exception is System.Text.DecoderFallbackException ||
                                            exception is ArgumentException) {
          Invalid++;
        }
      }
      // True only when the scan has finished and the last batch is fully consumed.
      return _finishedScan && _cursor == _batch.Count;
    }
  }
}
