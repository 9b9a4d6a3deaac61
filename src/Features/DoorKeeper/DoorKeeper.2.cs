/*
 * Runs the door-closing feature as a server module. Initialize checks failure protection, the
 * enable flag and the game version, then subscribes to player presence. Tick then drives a
 * DoorKeeperController only while players are present and world services are ready. The controller
 * is built lazily on Tick and stopped whenever presence, service availability, the ZDOMan instance
 * or the world UID changes. Exceptions caught in subscribing or in Tick, and those passed to Fail
 * by the presence subscription or the controller's object authority, record the failure and shut
 * the module down. Shutdown also runs at the start of Initialize.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.DoorKeeper
{
    public sealed class DoorKeeper : IServerModule
    {
        private readonly DoorKeeperSettings _settings;
        private readonly ManualLogSource _logger;
        private readonly GameVersionCompatibility _compatibility;
        private readonly PlayerServices _players;
        private DoorKeeperController _controller;
        private IDisposable _presenceRegistration;
        /// <summary>
        /// Set only by PresenceChanged: true when players are reported present, false for an empty
        /// or unknown report.
        /// </summary>
        private bool _occupied;
        /// <summary>
        /// World instance and UID the current controller was built for; Tick compares both on each
        /// pass.
        /// </summary>
        private ZDOMan _world;
        private long _worldUid;
        private readonly string _directory;
        private readonly PlayerProcessingNotices _processing;

        public string Name => "DoorKeeper";
        public bool IsActive { get; private set; }

        public DoorKeeper(ConfigFile config, ManualLogSource logger, PlayerServices players)
        {
            // Per-feature data directory next to the config file, handed to each new controller.
            _directory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(config.ConfigFilePath),
                "HeimKit", "DoorKeeper");
            _logger = logger;
            _compatibility = GameVersionCompatibility.Resolve(config, logger);
            _settings = new DoorKeeperSettings(config, logger);
            _players = players;
            _processing = new PlayerProcessingNotices(logger, Name,
                () => _settings.DebugLogging.Enabled);
        }

        public void Initialize(string gameVersion)
        {
            // Shutdown first, so a repeated Initialize drops any earlier subscription and
            // controller before deciding whether to start again.
            Shutdown();
            Log(_settings.Enabled.Value ? "Enabled." : "Disabled.", LogLevel.Info);
            _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
            // Any failed check returns with IsActive still false, so nothing is subscribed.
            if (!ModuleFailureProtection.MayStart(Name))
                return;
            if (!_settings.Enabled.Value)
                return;
            if (!_compatibility.Supports(gameVersion))
            {
                Log("DISABLED: unsupported game version " + gameVersion +
                    "; required version " + _compatibility.RequiredVersion, LogLevel.Warning);
                return;
            }
            // Set before subscribing because Fail returns early while the module is inactive.
            IsActive = true;
            if (_settings.DebugLogging.Enabled)
                Log("Waiting for joined players and dedicated-server world", LogLevel.Debug);
            try
            {
                _presenceRegistration = _players.Events.Subscribe(PresenceChanged, Fail,
                    () => _processing.IsEmptyPaused,
                    () => _processing.IsRunning,
                    () => _processing.IsServerReady);
            }
            catch (Exception error) { Fail(error); }
            // If Fail ran while Subscribe was still in progress, IsActive is now false, and a
            // registration assigned afterwards is disposed here instead of staying attached.
            if (!IsActive) { var registration = _presenceRegistration; _presenceRegistration = null; registration?.Dispose(); }
        }

        public void Tick(float now)
        {
            if (!IsActive) return;
            // Turning Enabled off at runtime shuts the module down, and it stays down until
            // Initialize runs again.
            if (!_settings.Enabled.Value) { Shutdown(); return; }
            try
            {
                bool objectsReady = WorldServices.Activity && WorldServices.Terrain;
                if (objectsReady)
                    _processing.ServerReady();
                // With no players present, the controller and the objects it owns are released, so
                // nothing is held while the server is empty.
                if (!_occupied)
                {
                    StopController();
                    return;
                }
                if (!objectsReady)
                {
                    StopController();
                    _processing.Paused("world services unavailable");
                    return;
                }
                long worldUid = ZNet.instance.GetWorldUID();
                // A different ZDOMan instance or world UID means a different world, so the old
                // controller and its tracked doors are discarded before a new one is built.
                if (!ReferenceEquals(_world, ZDOMan.instance) || _worldUid != worldUid)
                {
                    StopController();
                    _world = ZDOMan.instance;
                    _worldUid = worldUid;
                }
                // Does nothing while a controller exists, so a controller is built only on the
                // first ready tick or after a stop.
                StartController();
                _controller?.Tick(now);
            }
            catch (Exception error) { Fail(error); }
        }

        private void PresenceChanged(bool? occupied)
        {
            // A null report means presence is unknown; it counts as empty but is announced as
            // unavailable rather than paused.
            _occupied = occupied == true;
            if (!IsActive) return;
            // A true report only sets the flag, and the next Tick starts the controller.
            if (!_occupied)
            {
                StopController();
                if (occupied.HasValue)
                    _processing.EmptyPaused();
                else
                    _processing.Unavailable("player presence unavailable");
                return;
            }
        }

        private void StartController()
        {
            // If the controller constructor throws, the exception reaches Tick's catch and
            // disables the module.
            if (!_settings.Enabled.Value || _controller is not null) return;
            _controller = new DoorKeeperController(this, _settings, _logger, _players, _directory);
            _processing.Ready();
        }

        private void StopController()
        {
            // The field is cleared before disposal, and ReleaseOwner runs in finally, so owned
            // world objects are released even if Dispose throws.
            DoorKeeperController controller = _controller;
            _controller = null;
            if (controller is not null)
                ModuleScheduler.Current.Forget(controller);
            try { controller?.Dispose(); }
            finally { WorldObjectProvider.Current?.ReleaseOwner(Name); }
        }

        internal void Fail(Exception error)
        {
            // Only the first failure while active is recorded, because Shutdown clears IsActive.
            if (!IsActive) return;
            ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
            DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle,
                "Disabled after a runtime failure.", level: LogLevel.Error, exception: error);
            Shutdown();
        }

        private void Log(string message, LogLevel level = LogLevel.Info)
            => DiagnosticLog.Write(_logger, Name, message, level);

        public void Shutdown()
        {
            // Cleared first, so a Fail arriving during cleanup returns early.
            IsActive = false;
            _occupied = false;
            _processing.Reset();
            // The registration is taken out of the field before cleanup, so a nested Shutdown
            // finds nothing left to dispose.
            var registration = _presenceRegistration;
            _presenceRegistration = null;
            ModuleCleanup.Run(_logger, Name, () => registration?.Dispose(), StopController);
        }
    }
}
