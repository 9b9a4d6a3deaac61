/*
 * Picks a role from the process name: in the game client it only runs ClientHost, ticking it from
 * Update and disposing it on destroy. In the dedicated server, Awake loads configuration, whose
 * callback builds player services, the world object provider and gameplay modules, then optionally
 * a control server, and modules are initialized only once UpgradeStartup reports ready, retried
 * every Update. Update then drives a fixed per-frame order of world services, players, world
 * preparation, modules, control server and reporting, checking failure protection between stages.
 * Any exception in startup or frame processing blocks all later processing and tears everything
 * down through OnDestroy.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Client;
using HeimKit.Configuration;
using HeimKit.Core.Control.Server;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using System;
using System.Globalization;
using UnityEngine;
using static HeimKit.Core.Diagnostics.DiagnosticLog;

namespace HeimKit
{
    /// <summary>
    /// Loaded by both executables; the role is chosen in Awake.
    /// </summary>
    [BepInPlugin("heimkit", "HeimKit", "0.2.4")]
    [BepInProcess("valheim_server.exe")]
    [BepInProcess("valheim.exe")]
    /// <summary>Loads the dedicated-server modules and keeps game-client settings available.</summary>
    public sealed class Plugin : BaseUnityPlugin
    {
        string _gameVersion = "";
        ProcessRole _role;
        ClientHost _client;
        ControlServer _control;

        ModuleHost _host;
        PlayerServices _players;
        WorldObjectProvider _world;
        UpgradeStartup _startup;
        ModuleFailureProtection _failureProtection;
        ServerSaveRequests _saveRequests;
        /// <summary>
        /// _modulesInitialized is set once and never cleared; _processingBlocked is never cleared
        /// once set, so Update does nothing afterwards.
        /// </summary>
        bool _modulesInitialized, _processingBlocked;

        void Awake()
        {
            // Only a case-insensitive match on "valheim" counts as the client; every other process
            // name, including the server executable, is treated as the dedicated server.
            _role = string.Equals(BepInEx.Paths.ProcessName, "valheim",
                StringComparison.OrdinalIgnoreCase)
                ? ProcessRole.GameClient
                : ProcessRole.DedicatedServer;
            if (_role == ProcessRole.GameClient)
            {
                // A client startup failure is logged and the plugin stays loaded with _client
                // null, which Update and OnDestroy tolerate.
                try
                {
                    _client = new ClientHost(
                        gameObject,
                        BepInEx.Paths.ConfigPath,
                        Info.Metadata.Version + Info.Metadata.VersionExtra,
                        Logger);
                }
                catch (Exception error)
                {
                    Write(Logger, "HeimKit", CoreLogTopics.Control,
                        "HeimKit Settings could not start.", default, LogLevel.Error, false, error);
                }
                return;
            }

            // Created before the try block so OnDestroy can dispose it even when later setup
            // throws.
            _host = new ModuleHost(Logger);
            StartSession();
            Write(Logger, "HeimKit", "Starting version 0.2.4" +
                " at " + WallClock().ToString(
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture) +
                ". Build configuration: Release.", LogLevel.Info);
            try
            {
                _failureProtection = new ModuleFailureProtection(Logger);
                ControlSettings controlSettings = null;
                // The callback builds the shared services from the loaded file; controlSettings is
                // assigned inside it and stays null if the callback never set it.
                ConfigFile config = ConfigurationLoader.Load(
                    BepInEx.Paths.ConfigPath,
                    Logger,
                    loaded =>
                    {
                        GameVersionCompatibility.Resolve(loaded, Logger);
                        controlSettings = new ControlSettings(loaded);
                        _players = new PlayerServices(loaded, Logger);
                        _host.AttachPresence(_players.Events);
                        _world = new WorldObjectProvider(_players.Presence, null, null, true, Logger);
                        GameplayModules.Register(_host, loaded, Logger, _players);
                        return loaded;
                    });
                _gameVersion = Version.CurrentVersion.ToString();
                GameVersionCompatibility compatibility = GameVersionCompatibility.Resolve(
                    config, Logger);
                compatibility.Supports(_gameVersion);
                _startup = new UpgradeStartup(
                    compatibility, _gameVersion, BepInEx.Paths.ConfigPath, Logger);
                if (controlSettings != null)
                {
                    // A control server failure is contained: any partly built instance is disposed
                    // and startup continues without it.
                    try
                    {
                        _control = new ControlServer(
                            controlSettings, _host, _players, Logger,
                            Info.Metadata.Version + Info.Metadata.VersionExtra,
                            compatibility, _gameVersion);
                        _control.InstallIdentification();
                    }
                    catch (Exception error)
                    {
                        ControlServer partialControl = _control;
                        _control = null;
                        ModuleCleanup.Run(Logger, "HeimKit", () => partialControl?.Dispose());
                        Write(Logger, "HeimKit", CoreLogTopics.Control,
                            "HeimKit Settings could not start.", default, LogLevel.Error, false, error);
                    }
                }
                // Modules may not be ready yet; Update keeps calling InitializeModulesIfReady each
                // frame until they are.
                _startup.Initialize();
                InitializeModulesIfReady();
            }
            catch (Exception error)
            {
                StopProcessing("Modules disabled because shared startup setup failed.", error);
            }
        }

        /// <summary>
        /// Returns true once modules are initialized, false while startup is not ready or failure
        /// protection cannot be prepared; exceptions propagate to the Awake or Update handler.
        /// </summary>
        bool InitializeModulesIfReady()
        {
            if (_modulesInitialized)
            {
                return true;
            }
            if (_startup?.Ready != true)
            {
                return false;
            }
            if (!_startup.PrepareFailureProtection(_failureProtection))
            {
                return false;
            }
            _startup.Dispose();
            // Save-request hooks are attempted only for that exact game version string; if they
            // cannot be built a warning is logged and native saving is left as it is.
            if (_gameVersion == "1.0.30")
            {
                try
                {
                    _saveRequests = new ServerSaveRequests(Logger);
                }
                catch (Exception error)
                {
                    Write(Logger, "HeimKit",
                        "Native save-request compatibility and observation hooks are unavailable: " +
                        error.GetType().Name + ". Native saving remains unchanged.",
                        LogLevel.Warning);
                }
            }
            _host.Initialize(_gameVersion);
            // Failures recorded during module initialization surface here as an exception, leaving
            // _modulesInitialized false.
            _failureProtection.ThrowIfFailed();
            _modulesInitialized = true;
            return true;
        }

        void Update()
        {
            if (_role == ProcessRole.GameClient)
            {
                _client?.Tick(Time.unscaledTime);
                return;
            }
            if (_processingBlocked)
            {
                return;
            }
            try
            {
                _failureProtection?.ThrowIfFailed();
                if (!InitializeModulesIfReady())
                {
                    return;
                }
                // Runs every frame after initialization; a false or null result is turned into an
                // exception so processing stops through the catch below.
                if (_startup?.PrepareFailureProtection(_failureProtection) != true)
                {
                    throw new InvalidOperationException(
                        "The protected dedicated-server world is no longer available.");
                }
                float now = Time.unscaledTime;
                long performanceStartedAt = ServerPerformance.BeginUpdate();
                // The frame is begun once here, which is why the host tick below passes
                // beginFrame: false.
                ModuleScheduler.Current.BeginFrame(now);
                using (PerformanceStages.Measure("HeimKit", "world_services"))
                {
                    // World services are refreshed before players, world preparation and modules
                    // so every later stage sees current terrain state.
                    WorldServices.Refresh();
                }
                if (_players != null)
                {
                    // Mirrors the control server each frame; without one, client detection is
                    // reported unavailable.
                    _players.Connections.ClientDetectionAvailable =
                        _control?.DetectsClients == true;
                }
                using (PerformanceStages.Measure("HeimKit", "player_services"))
                {
                    _players?.Tick(now);
                }
                // Checked between stages so a failure recorded in one stage stops the frame before
                // the next stage runs.
                _failureProtection?.ThrowIfFailed();
                using (PerformanceStages.Measure("HeimKit", "world_preparation"))
                {
                    _world?.Tick(now);
                }
                _failureProtection?.ThrowIfFailed();
                using (PerformanceStages.Measure("HeimKit", "feature_dispatch"))
                {
                    _host?.Tick(now, _players?.Presence.HasJoinedPlayers, beginFrame: false);
                }
                _failureProtection?.ThrowIfFailed();
                _control?.Tick(now);
                using (PerformanceStages.Measure("HeimKit", "player_reporting"))
                {
                    _players?.Events.ReportProcessing();
                }
                using (PerformanceStages.Measure("HeimKit", "player_diagnostics"))
                {
                    _players?.Context.Tick(now);
                }
                using (PerformanceStages.Measure("PlayerActivity", "arrival_diagnostics"))
                {
                    _players?.Arrivals.EndFrame(now, performanceStartedAt);
                }
                // Missing services fall back to null or zero counts, so the performance record is
                // still written after a partial setup.
                ServerPerformance.EndUpdate(
                    performanceStartedAt,
                    now,
                    Logger,
                    _players?.Presence.JoinedCount,
                    _world?.FrameRecords ?? 0,
                    ZNetScene.instance == null ? 0 : ZNetScene.instance.NrOfInstances(),
                    Features.WeatherGuard.WeatherGuardController.Active?.RegionCount ?? 0);
            }
            catch (Exception error)
            {
                StopProcessing("Modules disabled after a shared processing failure.", error);
            }
        }

        void StopProcessing(string reason, Exception error)
        {
            // Blocked before teardown so no further Update can run work on half-disposed services.
            _processingBlocked = true;
            OnDestroy();
            Write(Logger, "HeimKit", CoreLogTopics.Lifecycle, reason, default, LogLevel.Error, false, error);
        }

        void OnDestroy()
        {
            if (_role == ProcessRole.GameClient)
            {
                _client?.Dispose();
                _client = null;
                return;
            }
            // The control server is taken out and disposed first, before processing is marked
            // blocked.
            ControlServer control = _control;
            _control = null;
            ModuleCleanup.Run(Logger, "HeimKit", () => control?.Dispose());
            _processingBlocked = true;
            // Each field is copied and cleared before disposal, and each disposal gets its own
            // ModuleCleanup.Run call, in the order save requests, startup, host, world, players,
            // failure protection.
            UpgradeStartup startup = _startup;
            _startup = null;
            ModuleHost host = _host;
            _host = null;
            WorldObjectProvider world = _world;
            _world = null;
            PlayerServices players = _players;
            _players = null;
            ModuleFailureProtection protection = _failureProtection;
            _failureProtection = null;
            ServerSaveRequests saves = _saveRequests;
            _saveRequests = null;
            ModuleCleanup.Run(Logger, "HeimKit", () => saves?.Dispose());
            ModuleCleanup.Run(Logger, "HeimKit", () => startup?.Dispose());
            ModuleCleanup.Run(Logger, "HeimKit", () => host?.Dispose());
            ModuleCleanup.Run(Logger, "HeimKit", () => world?.Dispose());
            ModuleCleanup.Run(Logger, "HeimKit", () => players?.Dispose());
            ModuleCleanup.Run(Logger, "HeimKit", () => protection?.Dispose());
            // Runs only on the server path, including teardown triggered by StopProcessing.
            Core.Prefabs.PrefabRegistry.Current.Clear();
        }
    }
}
