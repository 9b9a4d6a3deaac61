/*
 * Runs the server-side map sharing module: each tick it saves due state, checks that game services
 * are present, and rebuilds its per-world stores whenever the world instance, world UID or minimap
 * geometry changes. A first load with no saved exploration starts a bootstrap that imports
 * existing map tables a few at a time. Once players are present, a controller is created lazily
 * and ticked; battle or combat pauses background work and opens a five-second recovery window.
 * Failures, including ones reported from callbacks, route through Fail, which shuts the module
 * down, flushes every store and clears the per-world fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace HeimKit.Features.SharedMap;

/// <summary>
/// Shares Cartography Table exploration and map markers between the players on a server.
/// </summary>
public sealed class SharedMap : IServerModule, IModuleSwitches, IModuleNumericSettings, IModuleIdle
{
    private readonly SharedMapSettings _settings;
    private readonly ManualLogSource _logger;
    private readonly GameVersionCompatibility _compatibility;
    private readonly PlayerServices _players;
    private readonly PlayerProcessingNotices _processing;
    /// <summary>
    /// Handle from the player event subscription made in Initialize; Shutdown disposes it and sets
    /// it to null.
    /// </summary>
    private IDisposable? _presenceRegistration;
    /// <summary>
    /// Set only by PresenceChanged; both false and null presence leave it false, so an unknown
    /// presence counts as empty.
    /// </summary>
    private bool _occupied;
    private SharedMapController? _controller;
    /// <summary>
    /// Holds the first error reported by FailAfterCallback; the next Tick turns it into Fail, so
    /// shutdown happens there rather than inside the callback.
    /// </summary>
    private Exception? _callbackFailure;
    private SharedMapExploration? _exploration;
    private ZDOMan? _world;
    private long _worldUid;
    private readonly string _storeDirectory;
    private readonly SharedMapDiagnostics _diagnostics;
    private readonly ProcessingTiming _timing;
    private readonly Func<int> _timingScope;
    private SharedMapStore? _store;
    private SharedMapBootstrap? _bootstrap;
    private SharedMapMarkerRefresh? _portalRefresh;
    private SharedMapResourceStore? _resources;
    private SharedMapMarkerRefresh? _resourceRefresh;
    private SharedMapDungeonStore? _dungeons;
    private SharedMapPinState? _pinState;
    private SharedMapLandmarkStore? _runestones;
    private SharedMapLandmarkStore? _spawners;
    private SharedMapLandmarkStore? _structures;
    /// <summary>
    /// End of the recovery window after battle or combat. While now is below it, the bootstrap
    /// imports one entry per pass and the controller is resumed gradually.
    /// </summary>
    private float _recoverUntil;
    private bool _holdNewWork;
    private SwitchBinding[]? _switches;
    private bool _holdSaveWarned;

    internal bool PlayerHosted => _players.PlayerHosted;
    internal bool CallbackFailed => _callbackFailure != null;
    internal string StoreDirectory => _storeDirectory;

    /// <summary>
    /// Idle only when no bootstrap is pending and every store and refresh reports Clean; a store
    /// that is null, because its feature is off or no world is open, counts as clean.
    /// </summary>
    bool IModuleIdle.Idle =>
        (_controller?.Idle ?? true)
        && _bootstrap == null
        && (_store?.Clean ?? true)
        && (_portalRefresh?.Clean ?? true)
        && (_resources?.Clean ?? true)
        && (_resourceRefresh?.Clean ?? true)
        && (_dungeons?.Clean ?? true)
        && (_pinState?.Clean ?? true)
        && (_runestones?.Clean ?? true)
        && (_spawners?.Clean ?? true)
        && (_structures?.Clean ?? true);

    /// <summary>
    /// Resetting the warning flag when a hold starts lets SaveForProcessing warn once for each hold
    /// period. The flag is also pushed to a live controller, and a controller created later copies
    /// it in Tick.
    /// </summary>
    void IModuleIdle.HoldNewWork(bool hold)
    {
        _holdNewWork = hold;
        if (hold)
        {
            _holdSaveWarned = false;
        }
        if (_controller != null)
        {
            _controller.HoldNewWork = hold;
        }
    }

    /// <summary>
    /// Built once and cached. Entries with an apply callback are handled in place through
    /// ApplySwitchInPlace. The portal entry passes the switch's new value as refreshPortals, so
    /// portals are refreshed only when that switch is on.
    /// </summary>
    IReadOnlyList<SwitchBinding> IModuleSwitches.Switches => _switches ??=
    [
        new("Enabled", _settings.Enabled, false, null),
        new("Debug logging", _settings.DebugMode, true, null),
        new("Portal markers", _settings.PortalMarkerSync, false, () => ApplySwitchInPlace(_settings.PortalMarkerSync.Value)),
        new("Resource markers", _settings.ResourceMarkerSync, false, null),
        new("Discover resources in explored areas", _settings.ResourceDiscoverPreviouslyExplored, false, ApplySwitchInPlace),
        new("Remove depleted resources", _settings.ResourceRemoveDepleted, false, ApplySwitchInPlace),
        new("Dungeon markers", _settings.DungeonMarkerSync, false, null),
        new("Discover dungeons in explored areas", _settings.DungeonDiscoverPreviouslyExplored, false, ApplySwitchInPlace),
        new("Allow player map writes", _settings.AllowPlayerMapWrites, false, ApplySwitchInPlace),
        new("Share pin checkmarks", _settings.SharePinCheckmarks, false, ApplySwitchInPlace),
        new("Dungeon loot progress", _settings.DungeonLootProgress, false, null),
        new("Runestone markers", _settings.RunestoneMarkerSync, false, null),
        new("Spawner markers", _settings.SpawnerMarkerSync, false, null),
        new("Dvergr guard tower markers", _settings.DvergrGuardTowerMarkerSync, false, null),
        new("Dvergr lighthouse markers", _settings.DvergrLighthouseMarkerSync, false, null),
        new("Dvergr excavation markers", _settings.DvergrExcavationMarkerSync, false, null),
        new("Fuling village markers", _settings.FulingVillageMarkerSync, false, null),
        new("Other structure markers", _settings.OtherStructureMarkerSync, false, null)
    ];

    SwitchApplyMode IModuleSwitches.ApplyMode => SwitchApplyMode.Reinitialize;

    IReadOnlyList<NumericSettingBinding> IModuleNumericSettings.NumericSettings =>
    [
        NumericSettingBinding.Create(
            "Portal grouping distance (metres)",
            _settings.PortalClusterDistanceMeters,
            "Nearby portals share a marker. Zero shows individual portal markers. Players may need to read the map table again.",
            () => "Applies during map table reconciliation.")
    ];

    public string Name => "SharedMap";
    public bool IsActive { get; private set; }

    public SharedMap(ConfigFile config, ManualLogSource logger, PlayerServices players)
    {
        _settings = new SharedMapSettings(config, logger);
        _logger = logger;
        _compatibility = GameVersionCompatibility.Resolve(config, logger);
        _players = players;
        // Player-hosted games keep data in a SharedMap folder beside the config file; otherwise it
        // goes in HeimKit/SharedMap under that same folder.
        _storeDirectory = players.PlayerHosted
            ? Path.Combine(Path.GetDirectoryName(config.ConfigFilePath)!, "SharedMap")
            : Path.Combine(Path.GetDirectoryName(config.ConfigFilePath)!, "HeimKit", "SharedMap");
        _diagnostics = new SharedMapDiagnostics(logger, _settings.DebugLogging);
        _timing = new ProcessingTiming(logger, Name, _settings.DebugLogging);
        _timing.RegisterStages("world_state", "initialization", "save_snapshots",
            "sampling", "resources", "dungeons", "dungeon_loot", "landmarks", "tables");
        // Timing is scoped by the joined player count, with 0 used when the count is unknown.
        _timingScope = () => _players.Presence.JoinedCount ?? 0;
        _processing = new PlayerProcessingNotices(logger, Name, () => _settings.DebugLogging.Enabled);
    }

    public void Initialize(string gameVersion)
    {
        // Shutdown runs first, so a second Initialize starts from cleared state and no leftover
        // registration.
        Shutdown();
        Log(_settings.Enabled.Value ? "Enabled." : "Disabled.");
        _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
        if (!ModuleFailureProtection.MayStart(Name)) return;
        if (!_settings.Enabled.Value) return;
        if (!_compatibility.Supports(gameVersion))
        {
            Log($"DISABLED: unsupported game version {gameVersion}; "
                + $"required version {_compatibility.RequiredVersion}", LogLevel.Warning);
            return;
        }
        // IsActive is set before the try block because Fail returns early while the module is
        // inactive; otherwise a failed compatibility check would go unrecorded.
        IsActive = true;
        ModuleScheduler.Current.Battle.Register(this);
        try
        {
            SharedMapPatches.CheckCompatibility(PlayerHosted);
            // Optional subsystems are compatibility-checked only when their setting is on, so a
            // feature that is off cannot stop startup.
            if (_settings.ResourceMarkerSync.Value) SharedMapResources.CheckCompatibility();
            if (_settings.DungeonMarkerSync.Value) SharedMapDungeons.CheckCompatibility();
            if (_settings.RunestoneMarkerSync.Value || _settings.SpawnerMarkerSync.Value
                || _settings.StructureMarkersEnabled) SharedMapLandmarks.CheckCompatibility();
            _presenceRegistration = _players.Events.Subscribe(
                PresenceChanged, Fail, () => _processing.IsEmptyPaused,
                () => _processing.IsRunning, () => _processing.IsServerReady);
        }
        catch (Exception e) { Fail(e); }
    }

    public void Tick(float now)
    {
        if (!IsActive) return;
        if (_callbackFailure is { } failure)
        {
            Fail(failure);
            return;
        }
        if (!_settings.Enabled.Value)
        {
            Shutdown();
            return;
        }
        // Timing runs only with debug logging; otherwise the default value is disposed and nothing
        // is measured.
        using var _ = _settings.DebugLogging.Enabled ? _timing.MeasureValue(now, _timingScope) : default;
        try
        {
            // Save before the missing-service pause.
            SaveForProcessing(now);
            // If any required game service is missing, the controller is stopped, and the pause
            // notice is raised only while players are present.
            bool available = PlayerServices.Ready
                && ZoneSystem.instance != null
                && ZRoutedRpc.instance != null
                && ZNetScene.instance != null
                && Minimap.instance != null;
            if (available) _processing.ServerReady();
            if (!available)
            {
                StopController();
                if (_occupied) _processing.Paused("world or minimap services unavailable");
                return;
            }
            Minimap? minimap = Minimap.instance;
            if (minimap == null)
            {
                StopController();
                return;
            }
            long worldUid = ZNet.instance.GetWorldUID();
            // Stores are rebuilt when the ZDOMan instance or world UID changes, or when minimap
            // texture size, pixel size, explore radius or explore interval no longer match the
            // exploration grid.
            if (!ReferenceEquals(_world, ZDOMan.instance) || _worldUid != worldUid || _exploration == null
                || !_exploration.Matches(minimap.m_textureSize, minimap.m_pixelSize, minimap.m_exploreRadius, minimap.m_exploreInterval))
            {
                using var _timingStage = _timing.MeasureStage("world_state");
                // The old stores are flushed while the fields still point at them, so the previous
                // world's data goes to its own files before the new stores replace them. A failed
                // resource, dungeon, pin or landmark flush throws, and the catch below calls Fail.
                StopController();
                FlushStore();
                FlushPortalState();
                FlushResourceState();
                FlushDungeonState();
                var currentExploration = new SharedMapExploration(minimap.m_textureSize, minimap.m_pixelSize,
                    minimap.m_exploreRadius, minimap.m_exploreInterval);
                var store = new SharedMapStore(_storeDirectory, worldUid, currentExploration);
                bool hadState = store.Load();
                var portalRefresh = new SharedMapMarkerRefresh(_storeDirectory, worldUid,
                    _diagnostics.PortalPublished, _diagnostics.PortalRemoved);
                bool hadPortalState = portalRefresh.Load();
                SharedMapResourceStore? resources = null;
                SharedMapMarkerRefresh? resourceRefresh = null;
                // Resource, dungeon and landmark stores are created only when their switches are
                // on; otherwise they stay null and are skipped by saving and by the Idle check.
                if (_settings.ResourceMarkerSync.Value)
                {
                    resources = new SharedMapResourceStore(_storeDirectory, worldUid);
                    bool hadResources = resources.Load();
                    resourceRefresh = new SharedMapMarkerRefresh(_storeDirectory, worldUid,
                        _diagnostics.ResourcePublished, null, resourcePins: true);
                    bool hadResourceRefresh = resourceRefresh.Load();
                    _diagnostics.ResourceStateOpened(hadResources, hadResourceRefresh, resources.Deposits.Count);
                }
                _resources = resources;
                _resourceRefresh = resourceRefresh;
                SharedMapDungeonStore? dungeons = null;
                if (_settings.DungeonMarkerSync.Value)
                {
                    dungeons = new SharedMapDungeonStore(_storeDirectory, worldUid);
                    bool hadDungeonState = dungeons.Load();
                    _diagnostics.DungeonStateOpened(hadDungeonState, dungeons.Count);
                }
                _dungeons = dungeons;
                _runestones = _settings.RunestoneMarkerSync.Value
                    ? new(_storeDirectory, worldUid, false) : null;
                _spawners = _settings.SpawnerMarkerSync.Value
                    ? new(_storeDirectory, worldUid, spawners: true) : null;
                _structures = _settings.StructureMarkersEnabled
                    ? new(_storeDirectory, worldUid, ".structures", 2,
                        _settings.StructurePublicationFilter()) : null;
                _runestones?.Load();
                _spawners?.Load();
                _structures?.Load();
                _pinState = new SharedMapPinState(_storeDirectory, worldUid, _diagnostics.PinStateChanged);
                _pinState.Load();
                _exploration = currentExploration;
                _store = store;
                _portalRefresh = portalRefresh;
                // Without a saved store, existing map tables are imported once.
                _bootstrap = hadState ? null : new SharedMapBootstrap(ZDOMan.instance, currentExploration);
                if (_store != null) _store.Preparation = new SnapshotPreparation(_logger, _settings.DebugLogging, "snapshot_exploration");
                if (_portalRefresh != null) _portalRefresh.Preparation = new SnapshotPreparation(_logger, _settings.DebugLogging, "snapshot_portals");
                if (_resources != null) _resources.Preparation = new SnapshotPreparation(_logger, _settings.DebugLogging, "snapshot_resources");
                if (_resourceRefresh != null) _resourceRefresh.Preparation = new SnapshotPreparation(_logger, _settings.DebugLogging, "snapshot_resource_pins");
                if (_dungeons != null) _dungeons.Preparation = new SnapshotPreparation(_logger, _settings.DebugLogging, "snapshot_dungeons");
                if (_pinState != null) _pinState.Preparation = new SnapshotPreparation(_logger, _settings.DebugLogging, "snapshot_pins");
                if (_runestones != null) _runestones.Preparation = new SnapshotPreparation(_logger, _settings.DebugLogging, "snapshot_runestones");
                if (_spawners != null) _spawners.Preparation = new SnapshotPreparation(_logger, _settings.DebugLogging, "snapshot_spawners");
                if (_structures != null) _structures.Preparation = new SnapshotPreparation(_logger, _settings.DebugLogging, "snapshot_structures");
                _world = ZDOMan.instance;
                _worldUid = worldUid;
                _diagnostics.StoreOpened(hadState, worldUid, store.FilePath, currentExploration.ExploredPixels);
                _diagnostics.PortalStateOpened(hadPortalState, portalRefresh.FilePath, portalRefresh.Count);
            }
            // During a battle or combat the recovery window is pushed forward on every such tick,
            // so it ends five seconds after the last one; nothing else runs this tick.
            bool bounded = ModuleScheduler.Current.Battle.Active || ModuleScheduler.Current.Combat.Active(now);
            if (bounded)
            {
                _recoverUntil = now + 5f;
                _controller?.PauseBackground();
                return;
            }
            if (_bootstrap != null)
            {
                // Example: with MaxTablesPerPass at 20, a tick two seconds after combat examines
                // one bootstrap entry instead of twenty.
                int budget = now < _recoverUntil ? 1 : _settings.MaxTablesPerPass.Value;
                if (!_bootstrap.Tick(budget)) return;
                // The completed import is saved at once; until then FlushStore and SaveIfDue skip
                // the store while _bootstrap is set.
                _store!.Save(true);
                var info = _bootstrap;
                _bootstrap = null;
                _diagnostics.Bootstrapped(info.Tables, info.Imported, info.Invalid, _exploration!.ExploredPixels);
            }
            // The bootstrap and saving keep running while the server is empty; only the controller
            // waits for players.
            if (!_occupied)
            {
                // While waiting for players, only saves run; the controller waits.
                return;
            }
            if (_controller == null)
            {
                using var _initializationTiming = _timing.MeasureStage("initialization");
                // The controller receives the store and refresh objects created above, and it is
                // installed once when created.
                _controller = new SharedMapController(this, _settings, _players.Presence, _exploration!, _portalRefresh!, _logger,
                    _resources, _resourceRefresh, _players.RoutedMessages, _dungeons, _pinState,
                    _runestones, _spawners, _structures, _timing) { HoldNewWork = _holdNewWork };
                _controller.Install();
            }
            _processing.Ready();
            if (now < _recoverUntil) ModuleScheduler.Current.ResumeGradually(_controller, _recoverUntil);
            _controller.Tick(now);
            // A second save after the controller tick lets changes made in this tick be written
            // without waiting for the next one.
            SaveForProcessing(now);
        }
        catch (Exception e) { Fail(e); }
    }

    internal bool DeferPinDiagnostics(Vector3 point)
        => _players.Arrivals.DeferPinComparison(point, Time.unscaledTime);

    /// <summary>
    /// Only a change to empty or to unknown does work. It stops the controller and flushes state,
    /// and the notice differs: empty pause for false, unavailable for null.
    /// </summary>
    private void PresenceChanged(bool? occupied)
    {
        _occupied = occupied == true;
        if (!IsActive || _occupied) return;
        StopController();
        FlushStore();
        FlushPortalState();
        FlushResourceState();
        FlushDungeonState();
        if (occupied.HasValue) _processing.EmptyPaused();
        else _processing.Unavailable("player presence unavailable");
    }

    /// <summary>
    /// Does nothing while inactive. Because Shutdown clears IsActive first, a failure raised during
    /// shutdown cleanup is not recorded a second time.
    /// </summary>
    internal void Fail(Exception error)
    {
        if (!IsActive) return;
        ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
        DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle,
            "Disabled after a runtime failure.", level: LogLevel.Error, exception: error);
        Shutdown();
    }

    private bool ApplySwitchInPlace() => ApplySwitchInPlace(refreshPortals: false);

    /// <summary>
    /// Returns false when the module is inactive or a callback failure is pending. It returns true
    /// even when no controller exists yet, since a later controller reads the current settings.
    /// </summary>
    private bool ApplySwitchInPlace(bool refreshPortals)
    {
        if (!IsActive || _callbackFailure != null) return false;
        _controller?.SwitchesChanged(refreshPortals);
        return true;
    }

    /// <summary>
    /// Keeps only the first error; later ones are dropped until Tick consumes it.
    /// </summary>
    internal void FailAfterCallback(Exception error)
    {
        _callbackFailure ??= error;
    }

    private void Log(string message, LogLevel level = LogLevel.Info)
    {
        DiagnosticLog.Write(_logger, Name, message, level);
    }

    private void StopController()
    {
        // The field is cleared before Dispose, so a throwing Dispose still leaves no controller
        // behind. The owner release in finally runs in either case.
        var controller = _controller;
        _controller = null;
        if (controller != null) ModuleScheduler.Current.Forget(controller);
        try { controller?.Dispose(); }
        finally { WorldObjectProvider.Current?.ReleaseOwner(Name); }
    }

    private void FlushStore()
    {
        // Skipped while a bootstrap is pending, since a store that loads successfully suppresses
        // the import and a partial save would leave the remaining tables unimported.
        if (_bootstrap == null && (_store?.Save() ?? false)) _diagnostics.Saved(Time.unscaledTime, _exploration!.ExploredPixels);
    }

    private void SaveForProcessing(float now)
    {
        // Only IO and access errors are absorbed, and only while new work is held; they produce a
        // single warning per hold. Any other error reaches Tick's catch and Fail.
        try { SaveIfDue(now); }
        catch (Exception e) when (_holdNewWork && (e is IOException or UnauthorizedAccessException))
        {
            if (_holdSaveWarned) return;
            _holdSaveWarned = true;
            DiagnosticLog.Write(_logger, Name, CoreLogTopics.Control,
                "An admin change is waiting for SharedMap data that could not be saved.",
                level: LogLevel.Warning);
        }
    }

    private void SaveIfDue(float now)
    {
        // A cadence of zero while holding makes every store save on the next pass, so the module
        // can reach Idle for the pending admin change.
        float cadence = _holdNewWork ? 0f : _settings.SaveIntervalSeconds.Value;
        using var _timingStage = _timing.MeasureStage("save_snapshots");
        if (_bootstrap == null && (_store?.SaveIfDue(now, cadence) ?? false))
            _diagnostics.Saved(now, _exploration!.ExploredPixels);
        if (_bootstrap == null && (_portalRefresh?.SaveIfDue(now, cadence) ?? false))
            _diagnostics.PortalStateSaved(now, _portalRefresh.Count);
        // The non-short-circuit | makes both resource objects get their SaveIfDue call even when
        // the first one saved.
        if ((_resources?.SaveIfDue(now, cadence) ?? false)
            | (_resourceRefresh?.SaveIfDue(now, cadence) ?? false))
            _diagnostics.ResourceStateSaved(now, _resources?.Deposits.Count ?? 0);
        if (_dungeons?.SaveIfDue(now, cadence) ?? false)
            _diagnostics.DungeonStateSaved(now, _dungeons.Count);
        _pinState?.SaveIfDue(now, cadence);
        _runestones?.SaveIfDue(now, cadence);
        _spawners?.SaveIfDue(now, cadence);
        _structures?.SaveIfDue(now, cadence);
    }

    private void FlushPortalState()
    {
        if (_bootstrap == null && (_portalRefresh?.Save() ?? false))
            _diagnostics.PortalStateSaved(Time.unscaledTime, _portalRefresh.Count);
    }

    private void FlushResourceState()
    {
        // A false result from ModuleCleanup.Run becomes an IOException, so a failed flush during a
        // world change or presence change goes through Fail.
        if (!ModuleCleanup.Run(_logger, Name,
                () => _resources?.Save(), () => _resourceRefresh?.Save()))
            throw new IOException("Resource state could not be flushed; prior files were retained.");
    }

    private void FlushDungeonState()
    {
        if (!ModuleCleanup.Run(_logger, Name,
                () => { if (_dungeons?.Save() ?? false) _diagnostics.DungeonStateSaved(Time.unscaledTime, _dungeons.Count); },
                () => _pinState?.Save(), () => _runestones?.Save(),
                () => _spawners?.Save(), () => _structures?.Save()))
            throw new IOException("Dungeon/pin/landmark state could not be flushed.");
    }

    public void Shutdown()
    {
        // IsActive is cleared before cleanup, so a Fail triggered by a flush inside this method
        // returns at once and does not re-enter Shutdown.
        ModuleScheduler.Current.Battle.Unregister(this);
        _recoverUntil = 0f;
        IsActive = false;
        _callbackFailure = null;
        _occupied = false;
        _processing.Reset();
        var registration = _presenceRegistration;
        _presenceRegistration = null;
        // The subscription is disposed before the controller is stopped, and the controller is
        // stopped before the stores are flushed. The fields are nulled only after the flushes, so
        // a later Tick rebuilds the stores from disk.
        ModuleCleanup.Run(_logger, Name,
            () => registration?.Dispose(), StopController,
            () => FlushStore(), FlushPortalState,
            FlushResourceState, FlushDungeonState);
        _exploration = null;
        _store = null;
        _bootstrap = null;
        _portalRefresh = null;
        _world = null;
        _worldUid = 0;
        _resources = null;
        _resourceRefresh = null;
        _dungeons = null;
        _pinState = null;
        _runestones = null;
        _spawners = null;
        _structures = null;
    }
}

/// <summary>Native Ancient Root data and map labels.</summary>
internal static class SharedMapAncientRoot
{
    /// <summary>Sap level as a whole percentage of the maximum, or null for invalid values.</summary>
    internal static int? Percentage(float level, float maximum)
    {
        // Rejects NaN or infinite inputs, a non-positive maximum, and a level outside 0 to
        // maximum.
        if (!SharedMapExploration.Finite(level) || !SharedMapExploration.Finite(maximum)
            || maximum <= 0f || level < 0f || level > maximum) return null;
        // The value is floored, not rounded: a level of 37.5 with a maximum of 50 gives 75, and
        // 99.9 percent gives 99.
        return (int)Math.Floor(level * 100.0 / maximum);
    }

    internal static string Label(ResourceDeposit root)
    {
        // A depleted root shows as removed whatever its sap value; an unknown percentage prints as
        // a question mark.
        if (root.Depleted) return "Ancient Root (removed)";
        return "Ancient Root " + (root.SapPercent.HasValue
            ? root.SapPercent.Value.ToString(CultureInfo.InvariantCulture) : "?") + "%";
    }
}

/// <summary>
/// One-time startup import of existing map tables for a world without a saved SharedMap file.
/// Each tick imports at most the given number of tables.
/// </summary>
internal sealed class SharedMapBootstrap
{
    private readonly ZDOMan _world;
    private readonly SharedMapExploration _map;
    /// <summary>
    /// Sector position that GetAllZDOsWithPrefabIterative advances between calls, so the scan
    /// resumes where the previous tick stopped.
    /// </summary>
    private int _sector;
    private readonly List<ZDO> _batch = new();
    private int _cursor;
    private bool _finishedScan;
    /// <summary>
    /// Prevents a table that appears in more than one batch from being counted or imported twice.
    /// </summary>
    private readonly HashSet<ZDOID> _seen = new();
    public int Tables { get; private set; }
    public int Imported { get; private set; }
    public int Invalid { get; private set; }

    public SharedMapBootstrap(ZDOMan world, SharedMapExploration map)
    {
        _world = world;
        _map = map;
    }

    /// <summary>
    /// A new scan step runs only when the current batch is used up. Budget caps the entries
    /// examined, skipped ones included, so a batch of three with budget 1 takes three ticks to
    /// drain.
    /// </summary>
    public bool Tick(int budget)
    {
        if (_cursor == _batch.Count)
        {
            if (_finishedScan) return true;
            _batch.Clear();
            _cursor = 0;
            _finishedScan = _world.GetAllZDOsWithPrefabIterative("piece_cartographytable", _batch, ref _sector);
        }
        for (int i = 0; i < budget && _cursor < _batch.Count; i++)
        {
            ZDO zdo = _batch[_cursor++];
            // Entries that are invalid, of another prefab or already seen use up budget but do not
            // count as tables.
            if (!zdo.IsValid() || zdo.GetPrefab() != SharedMapController.TablePrefab || !_seen.Add(zdo.m_uid)) continue;
            Tables++;
            byte[] data = zdo.GetByteArray(ZDOVars.s_data, null!);
            // A table with no data counts in Tables but in neither Imported nor Invalid.
            if (data == null || data.Length == 0) continue;
            try { SharedMapTableData.Import(_map, data); Imported++; }
            catch (Exception error) when (error is IOException or InvalidDataException or DecoderFallbackException or ArgumentException) { Invalid++; }
        }
        // Returns true only after the scan reports completion and the last batch is consumed; once
        // both hold, later calls return true straight away.
        return _finishedScan && _cursor == _batch.Count;
    }
}
