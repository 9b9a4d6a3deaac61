/*
 * Runs a server feature whose controller exists only while the module is active, the server is
 * occupied and world services are ready. Initialize checks the settings and the game version, then
 * subscribes to player presence. PresenceChanged records occupancy and stops the controller when
 * players leave or presence becomes unknown. Tick creates the controller on demand and forwards
 * the time to it. Any exception reaching Tick or a callback goes to Fail, which records it and
 * calls Shutdown; Shutdown clears occupancy, notices, the subscription and the controller.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using System;

namespace HeimKit.Features.AFKNightWatch
{
    /// <summary>Controller-managed server module with independently selectable behaviors.</summary>
    public sealed class AFKNightWatch : IServerModule
    {
        public string Name => "AFKNightWatch";
        public bool IsActive { get; private set; }
        private readonly AFKNightWatchSettings _settings;
        private readonly ManualLogSource _logger;
        private readonly GameVersionCompatibility _compatibility;
        private readonly PlayerServices _players;
        private AFKNightWatchController _controller;
        private IDisposable _presenceRegistration;
        /// <summary>
        /// Only a definite "occupied" presence report sets this. Tick reads it to decide whether
        /// the controller may run, and Shutdown clears it.
        /// </summary>
        private bool _occupied;

        public AFKNightWatch(ConfigFile config, ManualLogSource logger, PlayerServices players)
        {
            _logger = logger;
            _compatibility = GameVersionCompatibility.Resolve(config, logger);
            _settings = new AFKNightWatchSettings(config, logger);
            _players = players;
            // The lambda reads DebugLogging.Enabled each time it is invoked, so later changes to
            // the setting are seen.
            _processing = new PlayerProcessingNotices(logger, Name, () => _settings.DebugLogging.Enabled);
        }
        private readonly PlayerProcessingNotices _processing;

        public void Initialize(string gameVersion)
        {
            // Shutdown runs first so that a repeated Initialize drops the earlier presence
            // registration and controller instead of adding a second one.
            Shutdown();
            Log(_settings.Enabled.Value ? "Enabled." : "Disabled.");
            _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
            // Either a refusal from ModuleFailureProtection or a disabled setting leaves IsActive
            // false, as the Shutdown above set it.
            if (!ModuleFailureProtection.MayStart(Name) || !_settings.Enabled.Value)
            {
                return;
            }
            if (!_settings.MajoritySleepEnabled.Value && !_settings.ExcludeAFKFromSleep.Value)
            {
                Log("No behaviors are selected; feature will remain inactive.", LogLevel.Warning);
                return;
            }
            if (!_compatibility.Supports(gameVersion))
            {
                Log($"DISABLED: unsupported game version {gameVersion}; required version {_compatibility.RequiredVersion}", LogLevel.Warning);
                return;
            }
            // IsActive is set before subscribing, so a presence callback arriving during or after
            // Subscribe passes PresenceChanged's IsActive check.
            IsActive = true;
            if (_settings.DebugLogging.Enabled)
            {
                Log("Waiting for joined players and dedicated-server world", LogLevel.Debug);
            }
            // The three state probes are lambdas, so each call reads _processing's current state.
            _presenceRegistration = _players.Events.Subscribe(PresenceChanged, Fail,
                () => _processing.IsEmptyPaused, () => _processing.IsRunning, () => _processing.IsServerReady);
        }

        public void Tick(float now)
        {
            if (!IsActive)
            {
                return;
            }
            // Enabled can change after Initialize, and turning it off is handled here by a full
            // Shutdown.
            if (!_settings.Enabled.Value)
            {
                Shutdown();
                return;
            }
            try
            {
                // Readiness is reported whenever world services are up, even while the server is
                // empty.
                if (PlayerServices.Ready)
                {
                    _processing.ServerReady();
                }
                if (!_occupied)
                {
                    // With no controller, StopController still releases world objects owned under
                    // Name, so this call repeats on every empty tick.
                    StopController();
                    return;
                }

                if (!PlayerServices.Ready)
                {
                    StopController();
                    _processing.Paused("world services unavailable");
                    return;
                }
                // StartController does nothing once a controller exists, so only the first
                // occupied, ready tick creates one. The ?. covers the case where StartController
                // declined to create one.
                StartController();
                _controller?.Tick(now);
            }
            catch (Exception exception)
            {
                // Exceptions from readiness checks or the controller disable the module through
                // Fail instead of reaching Tick's caller.
                Fail(exception);
            }
        }

        /// <summary>
        /// A null value means presence is unknown. Becoming occupied does nothing here; the next
        /// Tick starts the controller.
        /// </summary>
        private void PresenceChanged(bool? occupied)
        {
            _occupied = occupied == true;
            if (!IsActive)
            {
                return;
            }
            if (!_occupied)
            {
                StopController();
                // A definite empty server (false) and unknown presence (null) produce different
                // notices.
                if (occupied.HasValue)
                {
                    _processing.EmptyPaused();
                }
                else
                {
                    _processing.Unavailable("player presence unavailable");
                }
                return;
            }
        }

        /// <summary>
        /// Only one controller exists at a time, and _processing.Ready is reported only when a new
        /// one is created.
        /// </summary>
        private void StartController()
        {
            if (!_settings.Enabled.Value || _controller != null)
            {
                return;
            }
            _controller = new AFKNightWatchController(this, _settings, _logger, _players);
            _processing.Ready();
        }

        private void StopController()
        {
            // The field is cleared before disposal. If disposal re-enters StopController, for
            // example through Fail and Shutdown, the inner call sees null and does not dispose the
            // same controller twice.
            var controller = _controller;
            _controller = null;
            if (controller != null)
            {
                ModuleScheduler.Current.Forget(controller);
            }
            try
            {
                controller?.Dispose();
            }
            finally
            {
                // This runs in finally, so owned world objects are released even when Dispose
                // throws.
                WorldObjectProvider.Current?.ReleaseOwner(Name);
            }
        }

        /// <summary>
        /// Fail is ignored while inactive. After the first failure calls Shutdown, later failures
        /// and late callbacks are not recorded again.
        /// </summary>
        internal void Fail(Exception error)
        {
            if (!IsActive)
            {
                return;
            }
            ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
            DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle,
                "Disabled after a runtime failure.", level: LogLevel.Error, exception: error);
            Shutdown();
        }

        private void Log(string message, LogLevel level = LogLevel.Info)
            => DiagnosticLog.Write(_logger, Name, message, level);

        public void Shutdown()
        {
            // IsActive is cleared first, so PresenceChanged or Fail raised during the cleanup
            // below returns early.
            IsActive = false;
            _occupied = false;
            _processing.Reset();
            // The registration is taken and nulled before it is handed to cleanup, so it is
            // disposed at most once across repeated Shutdown calls.
            var registration = _presenceRegistration;
            _presenceRegistration = null;
            ModuleCleanup.Run(_logger, Name, () => registration?.Dispose(), StopController);
        }
    }
}
