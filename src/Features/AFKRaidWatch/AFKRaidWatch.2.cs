/*
 * Decides when the AFK raid controller may exist, based on the enabled setting, failure
 * protection, game version, player presence and world readiness. Initialize resets through
 * Shutdown, checks each gate, then marks the module active and subscribes PresenceChanged to
 * presence events. Tick, called repeatedly, creates the controller only while players are present
 * and PlayerServices is ready, and forwards the tick to it. An exception caught in Tick, or
 * reported through Fail, records the failure and shuts the module down. Shutdown clears the shared
 * flags, disposes the subscription and stops the controller, so Initialize must run again before
 * anything resumes.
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

namespace HeimKit.Features.AFKRaidWatch
{
    public sealed class AFKRaidWatch : IServerModule
    {
        private readonly AFKRaidWatchSettings _settings;
        private readonly ManualLogSource _logger;
        private readonly GameVersionCompatibility _compatibility;
        private readonly PlayerServices _players;
        private AFKRaidWatchController _controller;
        private IDisposable _presenceRegistration;
        private bool _occupied;
        private readonly PlayerProcessingNotices _processing;
        public string Name => "AFKRaidWatch";
        public bool IsActive { get; private set; }
        public AFKRaidWatch(ConfigFile config, ManualLogSource logger, PlayerServices players)
        {
            _logger = logger;
            _compatibility = GameVersionCompatibility.Resolve(config, logger);
            _settings = new AFKRaidWatchSettings(config, logger);
            _players = players;
            _processing = new PlayerProcessingNotices(logger, Name,
                () => _settings.DebugLogging.Enabled);
        }

        public void Initialize(string gameVersion)
        {
            // Shutdown runs first so that a repeated Initialize drops any earlier subscription and
            // controller instead of adding a second set.
            Shutdown();
            Log(_settings.Enabled.Value ? "Enabled." : "Disabled.",
                BepInEx.Logging.LogLevel.Info);
            _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
            // Startup is logged before any gate, so it is reported even when the module then stays
            // inactive; each early return leaves IsActive false and Tick does nothing.
            if (!ModuleFailureProtection.MayStart(Name))
                return;
            if (!_settings.Enabled.Value)
                return;
            if (!_compatibility.Supports(gameVersion))
            {
                Log("DISABLED: unsupported game version " + gameVersion +
                    "; required version " + _compatibility.RequiredVersion,
                    BepInEx.Logging.LogLevel.Warning);
                return;
            }
            // IsActive becomes true only after every gate passes; Tick, PresenceChanged and Fail
            // all return early while it is false.
            IsActive = true;
            if (_settings.DebugLogging.Enabled)
                Log("Waiting for joined players and dedicated-server world",
                    BepInEx.Logging.LogLevel.Debug);
            // Fail is handed over as the error callback; the three lambdas read _processing's
            // flags each time they are called, not once at subscription.
            _presenceRegistration = _players.Events.Subscribe(
                PresenceChanged, Fail, () => _processing.IsEmptyPaused,
                () => _processing.IsRunning, () => _processing.IsServerReady);
        }

        public void Tick(float now)
        {
            if (!IsActive)
                return;
            // Turning the setting off at runtime is detected here; Shutdown clears IsActive, so
            // turning it back on needs another Initialize.
            if (!_settings.Enabled.Value)
            {
                Shutdown();
                return;
            }
            try
            {
                if (PlayerServices.Ready)
                    _processing.ServerReady();
                // Occupancy is checked before readiness, so an empty server stops the controller
                // without reporting a paused state.
                if (!_occupied)
                {
                    StopController();
                    return;
                }
                if (!PlayerServices.Ready)
                {
                    StopController();
                    _processing.Paused("world services unavailable");
                    return;
                }
                // StartController returns early while a controller exists, so a new one is built
                // only on the first occupied, ready tick after a stop.
                StartController();
                _controller?.Tick(now);
            }
            catch (Exception ex)
            {
                // One exception disables the whole module, because Fail calls Shutdown.
                Fail(ex);
            }
        }

        private void PresenceChanged(bool? occupied)
        {
            // A null value (presence unknown) counts as unoccupied, the same as false.
            _occupied = occupied == true;
            if (!IsActive)
                return;
            if (!_occupied)
            {
                StopController();
                // HasValue separates a known empty server, reported as paused, from presence that
                // cannot be determined, reported as unavailable.
                if (occupied.HasValue)
                    _processing.EmptyPaused();
                else
                    _processing.Unavailable("player presence unavailable");
            }
        }

        private void StartController()
        {
            // The setting is checked again so that no controller is built for a disabled feature.
            if (!_settings.Enabled.Value || _controller != null)
                return;
            _controller = new AFKRaidWatchController(this, _settings, _logger, _players);
            _processing.Ready();
        }

        private void StopController()
        {
            // The field is cleared before disposal, so a nested StopController reached during
            // Dispose finds no controller to dispose again.
            var controller = _controller;
            _controller = null;
            if (controller != null)
                ModuleScheduler.Current.Forget(controller);
            try
            {
                controller?.Dispose();
            }
            finally
            {
                // ReleaseOwner runs even when Dispose throws, and also when there was no
                // controller.
                WorldObjectProvider.Current?.ReleaseOwner(Name);
            }
        }

        internal void Fail(Exception error)
        {
            // Once the module is inactive, later failures are ignored, so a burst of errors
            // records and logs only the first.
            if (!IsActive)
                return;
            ModuleFailureProtection.Record(Name, error,
                "controller/native callback or runtime processing");
            DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle,
                "Disabled after a runtime failure.", default, BepInEx.Logging.LogLevel.Error, false, error);
            Shutdown();
        }

        private void Log(string message, LogLevel level = BepInEx.Logging.LogLevel.Info)
        {
            DiagnosticLog.Write(_logger, Name, message, level);
        }

        public void Shutdown()
        {
            // IsActive is cleared before cleanup so that Tick and Fail ignore calls arriving while
            // the subscription and controller are torn down.
            IsActive = false;
            _occupied = false;
            _processing.Reset();
            // The registration is taken and cleared first, so a second Shutdown has nothing left
            // to dispose.
            var registration = _presenceRegistration;
            _presenceRegistration = null;
            ModuleCleanup.Run(_logger, Name,
                () => registration?.Dispose(), StopController);
        }
    }
}
