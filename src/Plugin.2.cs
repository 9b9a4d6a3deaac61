/*
 * Entry point of the dedicated-server plugin. Awake builds the module host and loads
 * configuration, and the load callback creates the shared player and world services and registers
 * a factory for each feature module before upgrade startup begins. Module initialization waits
 * until startup reports Ready and failure protection is prepared, and Update retries it every
 * frame. After that, each frame ticks players, world objects and modules in that order, checking
 * failure protection after each stage. Any exception, whether from startup or from a frame, blocks
 * processing for good and disposes every shared service through OnDestroy.
 */
namespace HeimKit;

using BepInEx;
using HeimKit.Configuration;
using HeimKit.Core.World;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Features.AFKNightWatch;
using HeimKit.Features.AFKRaidWatch;
using HeimKit.Features.DoorKeeper;
using HeimKit.Features.ForestRenewal;
using HeimKit.Features.HeimMender;
using HeimKit.Features.InfiniteTorches;
using HeimKit.Features.SeaSalvage;
using HeimKit.Features.SharedMap;
using HeimKit.Features.TameTravel;
using HeimKit.Features.WeatherGuard;
using System;
using System.Globalization;
using UnityEngine;

[BepInPlugin("heimkit", "HeimKit", "0.2.2")]
[BepInProcess("valheim_server.exe")]
public sealed class Plugin : BaseUnityPlugin
{
    private ModuleHost? _host;
    private PlayerServices? _players;
    private WorldObjectProvider? _world;
    private UpgradeStartup? _startup;
    private ModuleFailureProtection? _failureProtection;
    private bool _modulesInitialized;
    private string _gameVersion = "";
    private bool _processingBlocked;

    private void Awake()
    {
        // The host is created outside the try so the registration callback can use it and
        // OnDestroy can dispose it after a startup failure.
        _host = new ModuleHost(Logger);
        DiagnosticLog.StartSession();
        DiagnosticLog.Write(Logger, "HeimKit", "Starting version 0.2.2 at " + DiagnosticLog.WallClock().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ". Build configuration: Release.", BepInEx.Logging.LogLevel.Info);
        try
        {
            _failureProtection = new ModuleFailureProtection(Logger);
            // The callback gets the loaded config and must return it; modules are registered as
            // factories, so the host decides when they are built.
            var config = ConfigurationLoader.Load(Paths.ConfigPath, Logger, loaded =>
            {
                GameVersionCompatibility.Resolve(loaded, Logger);
                _players = new PlayerServices(loaded, Logger);
                // The world provider takes the player presence service, so players must be created
                // first.
                _world = new WorldObjectProvider(_players.Presence);
                _host.Register(() => new InfiniteTorches(loaded, Logger, _players), "InfiniteTorches");
                _host.Register(() => new WeatherGuard(loaded, Logger, _players), "WeatherGuard");
                _host.Register(() => new AFKNightWatch(loaded, Logger, _players), "AFKNightWatch");
                _host.Register(() => new AFKRaidWatch(loaded, Logger, _players), "AFKRaidWatch");
                _host.Register(() => new SharedMap(loaded, Logger, _players), "SharedMap");
                _host.Register(() => new DoorKeeper(loaded, Logger, _players), "DoorKeeper");
                _host.Register(() => new ForestRenewal(loaded, Logger, _players), "ForestRenewal");
                _host.Register(() => new SeaSalvage(loaded, Logger, _players), "SeaSalvage");
                _host.Register(() => new TameTravel(loaded, Logger, _players), "TameTravel");
                _host.Register(() => new HeimMender(loaded, Logger, _players), "HeimMender");
                return loaded;
            });
            _gameVersion = global::Version.CurrentVersion.ToString();
            var compatibility = GameVersionCompatibility.Resolve(config, Logger);
            compatibility.Supports(_gameVersion);
            _startup = new UpgradeStartup(compatibility, _gameVersion, Paths.ConfigPath, Logger);
            _startup.Initialize();
            // This returns false while startup is not yet Ready, and Update keeps retrying it each
            // frame.
            InitializeModulesIfReady();
        }
        catch (Exception error)
        {
            StopProcessing("Modules disabled because shared startup setup failed.", error);
        }
    }

    private bool InitializeModulesIfReady()
    {
        if (_modulesInitialized) return true;
        // The property pattern also fails when _startup is null, so initialization never proceeds
        // once OnDestroy has cleared it.
        if (_startup is not { Ready: true }) return false;
        if (!_startup.PrepareFailureProtection(_failureProtection!)) return false;
        // Startup is disposed here but stays referenced, because Update still calls
        // PrepareFailureProtection on it every frame.
        _startup.Dispose();
        _host!.Initialize(_gameVersion);
        // Rethrows any failure recorded while modules initialized, so the catch in Awake or Update
        // blocks processing and the flag below stays false.
        _failureProtection!.ThrowIfFailed();
        _modulesInitialized = true;
        return true;
    }

    private void Update()
    {
        if (_processingBlocked) return;
        try
        {
            _failureProtection?.ThrowIfFailed();
            if (!InitializeModulesIfReady()) return;
            // After initialization this check repeats each frame; a false or null result throws,
            // which stops all processing.
            if (_startup?.PrepareFailureProtection(_failureProtection!) != true)
                throw new InvalidOperationException("The protected dedicated-server world is no longer available.");
            var now = Time.unscaledTime;
            // World services are refreshed before any tick so modules such as WeatherGuard read
            // this frame's terrain state.
            WorldServices.Refresh();
            _players?.Tick(now);
            // Checking after each stage keeps a failure recorded by one stage from letting later
            // stages run in the same frame.
            _failureProtection?.ThrowIfFailed();
            _world?.Tick(now);
            _failureProtection?.ThrowIfFailed();
            _host?.Tick(now);
            _failureProtection?.ThrowIfFailed();
            _players?.Events.ReportProcessing();
        }
        catch (Exception error)
        {
            StopProcessing("Modules disabled after a shared processing failure.", error);
        }
    }

    private void StopProcessing(string reason, Exception error)
    {
        // The flag is set before cleanup so Update stops at once; the reason is logged after
        // teardown.
        _processingBlocked = true;
        OnDestroy();
        DiagnosticLog.Write(Logger, "HeimKit", CoreLogTopics.Lifecycle, reason, exception: error);
    }

    private void OnDestroy()
    {
        _processingBlocked = true;
        // Each field is swapped to null before disposal, so Update and any later OnDestroy call
        // find nothing left to dispose.
        var startup = _startup; _startup = null;
        var host = _host; _host = null;
        var world = _world; _world = null;
        var players = _players; _players = null;
        var protection = _failureProtection; _failureProtection = null;
        ModuleCleanup.Run(Logger, "HeimKit", () => startup?.Dispose());
        // The host, and with it the modules, is disposed before the world and player services that
        // were passed to those modules.
        ModuleCleanup.Run(Logger, "HeimKit", () => host?.Dispose());
        ModuleCleanup.Run(Logger, "HeimKit", () => world?.Dispose());
        ModuleCleanup.Run(Logger, "HeimKit", () => players?.Dispose());
        ModuleCleanup.Run(Logger, "HeimKit", () => protection?.Dispose());
        PrefabRegistry.Current.Clear();
    }
}
