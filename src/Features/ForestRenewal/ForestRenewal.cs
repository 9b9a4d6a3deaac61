/*
 * Runs the forest renewal feature as a server module. Initialize checks failure protection, the
 * enabled switch and the game version, then subscribes to player presence. Tick creates a
 * ForestRenewalController only when players are present, the world activity and terrain services
 * are up, and the world instance and UID it recorded are current; in the other cases it stops the
 * controller. Any runtime exception goes through Fail, which records it and shuts the module down.
 * ForestRenewalCommitRules holds the checks for when a placement may commit or return to pending.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;

namespace HeimKit.Features.ForestRenewal
{
    public sealed class ForestRenewal : IServerModule, IModuleSwitches, IModuleNumericSettings, IModuleIdle
    {
        private readonly ForestRenewalSettings _settings;
        private readonly ManualLogSource _logger;
        private readonly GameVersionCompatibility _compatibility;
        private readonly PlayerServices _players;
        private ForestRenewalController _controller;
        private IDisposable _presenceRegistration;
        private bool _occupied;
        private ZDOMan _world;
        private long _worldUid;
        private readonly string _directory;
        private readonly PlayerProcessingNotices _processing;
        private SwitchBinding[] _switches;

        /// <summary>
        /// Reports idle when no controller exists, so a stopped or inactive module does not hold up
        /// idle checks.
        /// </summary>
        bool IModuleIdle.Idle => _controller?.Idle ?? true;
        /// <summary>
        /// Only reaches the controller that exists now; a controller created later by
        /// StartController does not receive this value here.
        /// </summary>
        void IModuleIdle.HoldNewWork(bool hold) { if (_controller != null) _controller.HoldNewWork = hold; }
        /// <summary>
        /// Built on first access and reused afterwards, unlike the numeric settings array below,
        /// which is rebuilt on every read.
        /// </summary>
        IReadOnlyList<SwitchBinding> IModuleSwitches.Switches => _switches ??= new[] {
            new SwitchBinding("Enabled", _settings.Enabled),
            new SwitchBinding("Debug logging", _settings.DebugMode, true),
            new SwitchBinding("Exclude cleared ground", _settings.ExcludeClearedGround)
        };
        SwitchApplyMode IModuleSwitches.ApplyMode => SwitchApplyMode.Reinitialize;

        IReadOnlyList<NumericSettingBinding> IModuleNumericSettings.NumericSettings => new[] {
            NumericSettingBinding.Create("Replant delay (seconds)", _settings.DelaySeconds,
                "Time from first stump observation or confirmed removal to renewal. " +
                "Existing jobs keep their scheduled time.",
                () => "Applies to newly scheduled saplings.")
        };
        public string Name => "ForestRenewal";
        public bool IsActive { get; private set; }

        public ForestRenewal(ConfigFile config, ManualLogSource logger, PlayerServices players)
        {
            // State files go in a HeimKit/ForestRenewal folder beside the config file, and that
            // path is handed to each new controller.
            _directory = Path.Combine(Path.GetDirectoryName(config.ConfigFilePath),
                "HeimKit", "ForestRenewal");
            _logger = logger;
            _compatibility = GameVersionCompatibility.Resolve(config, logger);
            _settings = new ForestRenewalSettings(config, logger);
            _players = players;
            _processing = new PlayerProcessingNotices(logger, Name,
                () => _settings.DebugLogging.Enabled);
        }

        public void Initialize(string gameVersion)
        {
            // Starts from a clean state, so a repeated Initialize drops any earlier subscription
            // and controller before the checks below.
            Shutdown();
            Log(_settings.Enabled.Value ? "Enabled." : "Disabled.");
            _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
            // Failure protection and the enabled switch are checked before the version, so a
            // disabled module logs no version warning.
            if (!ModuleFailureProtection.MayStart(Name)) return;
            if (!_settings.Enabled.Value) return;
            if (!_compatibility.Supports(gameVersion))
            {
                Log($"DISABLED: unsupported game version {gameVersion}; required version " +
                    _compatibility.RequiredVersion, LogLevel.Warning);
                return;
            }
            // IsActive is set before subscribing because Fail ignores calls while inactive, and
            // Subscribe or its callbacks may need to fail the module.
            IsActive = true;
            if (_settings.DebugLogging.Enabled)
                Log("Waiting for joined players and a hosted world", LogLevel.Debug);
            try
            {
                _presenceRegistration = _players.Events.Subscribe(PresenceChanged,
                    Fail, () => _processing.IsEmptyPaused,
                    () => _processing.IsRunning, () => _processing.IsServerReady);
            }
            catch (Exception error) { Fail(error); }
            // If Fail ran during Subscribe, its Shutdown happened before the registration was
            // stored, so the returned registration is disposed here instead.
            if (!IsActive)
            {
                IDisposable pending = _presenceRegistration; _presenceRegistration = null;
                pending?.Dispose();
            }
        }

        public void Tick(float now)
        {
            if (!IsActive) return;
            // Turning the setting off during play is noticed here, and the whole module shuts
            // down.
            if (!_settings.Enabled.Value) { Shutdown(); return; }
            try
            {
                // Readiness is reported whenever both services are up, even while nobody is
                // present, because this runs before the occupancy check.
                bool servicesReady = WorldServices.Activity && WorldServices.Terrain;
                if (servicesReady)
                    _processing.ServerReady();
                if (!_occupied) { StopController(); return; }
                if (!servicesReady)
                {
                    StopController();
                    _processing.Paused("world services unavailable");
                    return;
                }
                long worldUid = ZNet.instance.GetWorldUID();
                // Keep the instance a live controller already reads until the
                // retiring one has run its reconciliation and precision finalization.
                if (!ReferenceEquals(_world, ZDOMan.instance) || _worldUid != worldUid)
                { StopController(); _world = ZDOMan.instance; _worldUid = worldUid; }
                // StartController does nothing while a controller exists, so a new one is created
                // only on the first occupied tick or after a stop.
                StartController();
                _controller?.Tick(now);
            }
            catch (Exception error) { Fail(error); }
        }

        private void PresenceChanged(bool? occupied)
        {
            // Null means presence is unknown and counts as empty; true only records occupancy, and
            // the next Tick starts the controller.
            _occupied = occupied == true;
            if (!IsActive) return;
            if (!_occupied)
            {
                StopController();
                if (occupied.HasValue) _processing.EmptyPaused();
                else _processing.Unavailable("player presence unavailable");
                return;
            }
        }

        private void StartController()
        {
            if (!_settings.Enabled.Value || _controller != null) return;
            _controller = new ForestRenewalController(this, _settings, _logger, _players, _directory);
            _processing.Ready();
        }

        private void StopController()
        {
            // The field is cleared before disposal so any reentrant call sees no controller, and
            // the finally block releases world object ownership by name even if Dispose throws.
            ForestRenewalController current = _controller;
            _controller = null;
            if (current != null) HeimKit.Core.Scheduling.ModuleScheduler.Current.Forget(current);
            try { current?.Dispose(); }
            finally { HeimKit.Core.World.WorldObjectProvider.Current?.ReleaseOwner(Name); }
        }

        internal void Fail(Exception error)
        {
            // Guarded by IsActive, so only the first failure in an active run is recorded and
            // logged; later calls return early.
            if (!IsActive) return;
            ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
            DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle,
                "Disabled after a runtime failure.", default, LogLevel.Error, exception: error);
            Shutdown();
        }

        private void Log(string message, LogLevel level = LogLevel.Info) => DiagnosticLog.Write(_logger, Name, message, level);

        public void Shutdown()
        {
            // Flags are cleared first, so presence events and Fail calls arriving during cleanup
            // return early.
            IsActive = false;
            _occupied = false;
            _processing.Reset();
            // The registration is detached before disposal, so a nested Shutdown finds nothing
            // left to dispose.
            IDisposable registration = _presenceRegistration; _presenceRegistration = null;
            ModuleCleanup.Run(_logger, Name,
                () => registration?.Dispose(),
                StopController);
        }
    }

    internal static class ForestRenewalCommitRules
    {
        /// <summary>
        /// Example: with RequiredRevision 5 the placement is ready once durableRevision reaches 5.
        /// It is not ready while RequiredRevision is 0 or less, the decision state is not 2, or the
        /// mutation has started.
        /// </summary>
        public static bool Ready(Models.RenewalPlacement placement, long durableRevision)
            => placement.RequiredRevision > 0 && durableRevision >= placement.RequiredRevision && placement.Decision.State == 2 && !placement.MutationStarted;
        public static void RestorePending(Models.RenewalPlacement placement)
        {
            // Only an unstarted placement in state 2 whose saved pending state is 0 or 3 may go
            // back; it then takes back that state and its earlier decision ticks.
            if (placement.MutationStarted || placement.Decision.State != 2 || placement.PendingState != 0 && placement.PendingState != 3) throw new InvalidOperationException("An attempted or invalid renewal cannot return to pending.");
            placement.Decision.State = placement.PendingState; placement.Decision.DecisionTicks = placement.PreviousDecisionTicks;
        }
    }
}
