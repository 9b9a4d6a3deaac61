using System;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Control.Server;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.WeatherGuard;
using UnityEngine;

namespace HeimKit.Core.Lifecycle;

internal sealed class LocalWorldRuntime : IDisposable
{
    private const double HostedFrameBudgetMilliseconds = 1.5;
    private readonly string _configDirectory;
    private readonly string _version;
    private readonly ManualLogSource _log;
    private Game? _game;
    private ZNet? _net;
    private ZDOMan? _records;
    private global::World? _selectedWorld;
    private ModuleHost? _host;
    private PlayerServices? _players;
    private WorldObjectProvider? _world;
    private ModuleFailureProtection? _protection;
    private ControlServer? _control;
    private bool _attempted;
    internal ControlServer? Control => CanEdit() ? _control : null;
    internal string Status { get; private set; } = "Waiting for local world";

    internal LocalWorldRuntime(string configDirectory, string version, ManualLogSource log)
    {
        _configDirectory = configDirectory;
        _version = version;
        _log = log;
    }

    /// <summary>
    /// Called every frame. Services exist only while a player-hosted world is loaded. Any missing
    /// singleton, or a change to a different instance, tears down the previous session.
    /// </summary>
    internal void Tick(float now)
    {
        Game? game = Game.instance;
        ZNet? net = ZNet.instance;
        ZDOMan? records = ZDOMan.instance;
        global::World? selected = ZNet.World;
        if (game == null || net == null || records == null || selected == null ||
            !WorldSession.IsPlayerHosted(WorldSession.Identify(net)))
        {
            if (_selectedWorld != null) Dispose();
            return;
        }

        if (_game != game || _net != net || _records != records || _selectedWorld != selected)
        {
            Dispose();
            _game = game;
            _net = net;
            _records = records;
            _selectedWorld = selected;
        }

        // Startup is tried once per session after the local player and scene singletons exist.
        // After a failure it is not retried until Dispose resets _attempted.
        if (!_attempted)
        {
            if (Player.m_localPlayer == null || ZNetScene.instance == null ||
                ZoneSystem.instance == null || ZRoutedRpc.instance == null) return;
            _attempted = true;
            try { Start(selected); }
            catch (Exception error) { StopAfterFailure(error); }
        }

        if (_host == null) return;
        try
        {
            // This check runs both before and after dispatch, so a module failure stops every
            // service instead of running into the next stage.
            _protection!.ThrowIfFailed();
            long performanceStart = ServerPerformance.BeginUpdate();
            ModuleScheduler.Current.BeginFrame(now);
            using (PerformanceStages.Measure("HeimKit", "world_services"))
                WorldServices.Refresh(true);
            using (PerformanceStages.Measure("HeimKit", "player_services"))
                _players!.Tick(now);
            using (PerformanceStages.Measure("HeimKit", "world_preparation"))
                _world!.Tick(now, true);
            using (PerformanceStages.Measure("HeimKit", "feature_dispatch"))
            _host!.Tick(now, _players.Presence.HasJoinedPlayers, false);
            _protection.ThrowIfFailed();
            using (PerformanceStages.Measure("HeimKit", "player_reporting"))
                _players.Events.ReportProcessing();
            ServerPerformance.EndUpdate(performanceStart, now, _log,
                _players.Presence.JoinedCount, _world.FrameRecords,
                ZNetScene.instance == null ? 0 : ZNetScene.instance.NrOfInstances(),
                WeatherGuardController.Active?.RegionCount ?? 0);
        }
        catch (Exception error) { StopAfterFailure(error); }
    }

    /// <summary>
    /// Control is exposed only while every captured instance still matches the live one, the local
    /// player exists, and the world is still player hosted.
    /// </summary>
    private bool CanEdit()
        => _host != null && _selectedWorld != null && _selectedWorld == ZNet.World &&
        _game == Game.instance && _net == ZNet.instance && _records == ZDOMan.instance &&
        Player.m_localPlayer != null && WorldSession.IsPlayerHosted(WorldSession.Identify(_net!));

    private void Start(global::World selected)
    {
        DiagnosticLog.StartSession();
        // Settings are kept per world, under its uid formatted with the invariant culture.
        string worldDirectory = System.IO.Path.Combine(_configDirectory, "HeimKit", "Worlds",
            selected.m_uid.ToString(CultureInfo.InvariantCulture));
        System.IO.Directory.CreateDirectory(worldDirectory);
        _protection = new(_log);
        _host = new(_log);
        ControlSettings? controls = null;
        ConfigFile config = ConfigurationLoader.Load(worldDirectory, _log, loaded =>
        {
            GameVersionCompatibility.Resolve(loaded, _log);
            controls = new ControlSettings(loaded);
            _players = new(loaded, _log, true);
            _host.AttachPresence(_players.Events);
            GameplayModules.Register(_host, loaded, _log, _players);
            return loaded;
        });
        string gameVersion = Version.CurrentVersion.ToString();
        var compatibility = GameVersionCompatibility.Resolve(config, _log);
        // _players and controls are assigned inside the load callback, so they must be set once
        // Load returns.
        _world = new(_players!.Presence, observe: true, logger: _log);
        _host.Initialize(gameVersion);
        ModuleScheduler.Current.FrameBudgetMilliseconds = HostedFrameBudgetMilliseconds;
        _protection.ThrowIfFailed();
        // CanEdit is passed as a callback, so the control server checks the live state on every
        // use.
        _control = new(controls!, _host, _players, _log, _version, compatibility, gameVersion, CanEdit);
        Status = "Local world";
    }

    private void StopAfterFailure(Exception error)
    {
        Stop();
        Status = "Local startup failed";
        DiagnosticLog.Write(_log, "HeimKit", CoreLogTopics.Lifecycle, "Local gameplay stopped.",
            default, LogLevel.Error, false, error);
    }

    /// <summary>
    /// Cleanup runs in reverse order of startup, and every step runs even if an earlier one throws.
    /// Shared state is reset only if services were actually started.
    /// </summary>
    private void Stop()
    {
        bool started = _host != null;
        _ = ModuleCleanup.Run(_log, "HeimKit", () => _control?.Dispose(),
            () => _host?.Dispose(), () => _world?.Dispose(), () => _players?.Dispose(),
            () => _protection?.Dispose());
        _control = null;
        _host = null;
        _world = null;
        _players = null;
        _protection = null;
        if (started)
        {
            ServerPerformance.Reset();
            WorldServices.Refresh(false);
            PrefabRegistry.Current.Clear();
        }
    }

    /// <summary>
    /// This returns to the waiting state, so the next Tick can start a new session.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _game = null;
        _net = null;
        _records = null;
        _selectedWorld = null;
        _attempted = false;
        Status = "Waiting for local world";
    }
}
