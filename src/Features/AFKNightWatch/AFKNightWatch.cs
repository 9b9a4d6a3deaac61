/*
 * Runs a server module that, when enabled and on a supported game version, keeps an
 * AFKNightWatchController alive only while players are present and world services are ready.
 * Initialize always shuts down first, then checks failure protection, settings and game version
 * before subscribing to player presence events. PresenceChanged records occupancy in _occupied,
 * and Tick uses that flag to start or stop the controller. Exceptions from Tick go to Fail, which
 * records the failure and shuts the module down. The switch and numeric bindings expose config
 * entries to a settings UI, and edits to the sleep threshold or delay can reset a pending
 * sleep-vote countdown.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Scheduling;
using HeimKit.Core.Players;

namespace HeimKit.Features.AFKNightWatch
{
    public sealed class AFKNightWatch : IServerModule,
        IModuleSwitches, IModuleNumericSettings
    {
        readonly AFKNightWatchSettings _settings;
        readonly ManualLogSource _logger;
        readonly GameVersionCompatibility _compatibility;
        readonly PlayerServices _players;
        AFKNightWatchController _controller;
        IDisposable _presenceRegistration;
        bool _occupied;
        readonly PlayerProcessingNotices _processing;
        SwitchBinding[] _switches;
        /// <summary>
        /// The array is built on first read and cached in _switches, so every later read returns
        /// the same binding objects. Only debug logging is marked to apply live; the other switches
        /// take effect through the Reinitialize apply mode below.
        /// </summary>
        IReadOnlyList<SwitchBinding> IModuleSwitches.Switches => _switches ?? (_switches = new[]
        {
            new SwitchBinding("Enabled", _settings.Enabled, applyLive: false),
            new SwitchBinding("Debug logging", _settings.DebugMode, true),
            new SwitchBinding("Majority sleep", _settings.MajoritySleepEnabled, applyLive: false),
            new SwitchBinding("Exclude AFK players", _settings.ExcludeAFKFromSleep, applyLive: false),
            new SwitchBinding("Exceed the sleep threshold", _settings.RequireMoreThanPercent, applyLive: false)
        });
        SwitchApplyMode IModuleSwitches.ApplyMode { get { return SwitchApplyMode.Reinitialize; } }

        /// <summary>
        /// Unlike Switches, this builds a new array of bindings on every read.
        /// </summary>
        IReadOnlyList<NumericSettingBinding> IModuleNumericSettings.NumericSettings =>
            new[]
            {
                NumericSettingBinding.Create("Required sleeping (%)", _settings.RequiredSleepingPercent,
                    "Majority sleep threshold. At 100%, all counted participants must be in bed. " +
                    "Changing this while Majority Sleep is on resets any pending countdown.",
                    () => _settings.MajoritySleepEnabled.Value ?
                        "Applies on the next sleep vote." : "Used when Majority Sleep is enabled.",
                    () =>
                    {
                        // The threshold only matters while majority sleep is on, so a pending
                        // countdown is reset only in that case. The delay binding below resets the
                        // countdown unconditionally.
                        if (_settings.MajoritySleepEnabled.Value)
                            AFKNightWatchSleepVoteCoordinator.ResetCountdown();
                    }),
                NumericSettingBinding.Create("Sleep delay (seconds)", _settings.SleepDelaySeconds,
                    "Wait after enough players are in bed. Zero or everyone in bed skips this wait. " +
                    "Changing the delay resets any pending countdown.",
                    () => "Applies on the next sleep vote.",
                    AFKNightWatchSleepVoteCoordinator.ResetCountdown)
            };

        public string Name { get { return "AFKNightWatch"; } }
        public bool IsActive { get; private set; }
        public AFKNightWatch(ConfigFile config, ManualLogSource logger, PlayerServices players)
        {
            _logger = logger;
            // The version rules are resolved once here; Initialize checks each reported
            // gameVersion against them.
            _compatibility = GameVersionCompatibility.Resolve(config, logger);
            _settings = new AFKNightWatchSettings(config, logger);
            _players = players;
            // The debug predicate is a lambda, so the current debug setting is read each time a
            // notice is considered rather than fixed at construction.
            _processing = new PlayerProcessingNotices(logger, Name, () => _settings.DebugLogging.Enabled);
        }
        public void Initialize(string gameVersion)
        {
            // Shutting down first lets Initialize be called again, for example after a switch
            // change. The previous presence subscription and controller are disposed before the
            // checks run, so repeated calls do not stack subscriptions.
            Shutdown();
            Log(_settings.Enabled.Value ? "Enabled." : "Disabled.", LogLevel.Info);
            _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
            // Shutdown has already cleared IsActive, so every early return below leaves Tick and
            // PresenceChanged doing nothing until a later Initialize passes all checks.
            if (!ModuleFailureProtection.MayStart(Name)) return;
            if (!_settings.Enabled.Value) return;
            if (!_settings.MajoritySleepEnabled.Value && !_settings.ExcludeAFKFromSleep.Value)
            {
                Log("No behaviors are selected; feature will remain inactive.", LogLevel.Warning);
                return;
            }
            if (!_compatibility.Supports(gameVersion))
            {
                Log("DISABLED: unsupported game version " + gameVersion +
                    "; required version " + _compatibility.RequiredVersion, LogLevel.Warning);
                return;
            }
            // IsActive is set before subscribing, so a presence report raised during Subscribe is
            // not dropped by the IsActive check in PresenceChanged.
            IsActive = true;
            if (_settings.DebugLogging.Enabled)
                Log("Waiting for joined players and dedicated-server world", LogLevel.Debug);
            // The three lambdas read the processing notice state at call time rather than
            // capturing a snapshot.
            _presenceRegistration = _players.Events.Subscribe(PresenceChanged, Fail,
                () => _processing.IsEmptyPaused, () => _processing.IsRunning,
                () => _processing.IsServerReady);
        }
        public void Tick(float now)
        {
            if (!IsActive) return;
            // Turning the setting off at run time is caught on the next tick and tears down the
            // whole module, including its presence subscription, not just the controller.
            if (!_settings.Enabled.Value) { Shutdown(); return; }
            try
            {
                // Readiness is reported before the occupancy check, so it is noted even while
                // nobody is online.
                if (PlayerServices.Ready) _processing.ServerReady();
                // StopController does nothing when no controller exists, so calling it on every
                // empty tick is harmless.
                if (!_occupied) { StopController(); return; }
                // Players are present but world services are not ready. The controller is stopped
                // and a paused notice is raised, and the first tick that sees Ready again restarts
                // it.
                if (!PlayerServices.Ready)
                {
                    StopController();
                    _processing.Paused("world services unavailable");
                    return;
                }
                // StartController returns early once a controller exists, so calling it every tick
                // creates at most one. It can still leave _controller null when the setting is
                // off, which is why the null check follows.
                StartController();
                if (_controller != null) _controller.Tick(now);
            }
            catch (Exception error) { Fail(error); }
        }

        void PresenceChanged(bool? occupied)
        {
            // Only a definite true counts as occupied, so unknown presence (null) is treated like
            // an empty world. A true value only sets the flag; the controller itself is started by
            // the next Tick, which also checks readiness.
            _occupied = occupied == true;
            if (!IsActive) return;
            if (!_occupied)
            {
                StopController();
                // false means the world is confirmed empty, while null means presence could not be
                // determined; each gets its own notice.
                if (occupied != null) _processing.EmptyPaused();
                else _processing.Unavailable("player presence unavailable");
                return;
            }
        }

        void StartController()
        {
            if (!_settings.Enabled.Value || _controller != null) return;
            _controller = new AFKNightWatchController(this, _settings, _logger, _players);
            _processing.Ready();
        }

        void StopController()
        {
            // The field is cleared before disposal, so any StopController call made while this one
            // is still running finds no controller and cannot dispose it twice.
            var controller = _controller;
            _controller = null;
            // The controller is removed from the module scheduler before it is disposed.
            if (controller != null) Core.Scheduling.ModuleScheduler.Current.Forget(controller);
            // The finally block releases this module's world-object ownership even if the
            // controller's Dispose throws.
            try { if (controller != null) controller.Dispose(); }
            finally { Core.World.WorldObjectProvider.Current?.ReleaseOwner(Name); }
        }

        internal void Fail(Exception error)
        {
            // After the first failure has shut the module down, later failures are ignored, so
            // only the first is recorded and logged.
            if (!IsActive) return;
            ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
            DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle,
                "Disabled after a runtime failure.", default(LogFields), LogLevel.Error, false, error);
            Shutdown();
        }
        void Log(string message, LogLevel level = LogLevel.Info) { DiagnosticLog.Write(_logger, Name, message, level); }
        /// <summary>
        /// The subscription reference is captured and the field cleared before cleanup runs, so a
        /// repeated Shutdown does not dispose it again. Both cleanup steps are passed to
        /// ModuleCleanup as separate actions.
        /// </summary>
        public void Shutdown()
        {
            IsActive = false;
            _occupied = false;
            _processing.Reset();
            var registration = _presenceRegistration;
            _presenceRegistration = null;
            ModuleCleanup.Run(_logger, Name,
                () => { if (registration != null) registration.Dispose(); },
                StopController);
        }
    }
}
