/*
 * Runs a server module that keeps a WeatherGuardController alive only while the module is active,
 * presence reports players joined, world services report terrain, and no battle pause blocks a
 * fresh start. Initialize resets everything, checks failure protection, the Enabled setting and
 * game version support, then registers with the battle scheduler and subscribes to player
 * presence. The presence callback records occupancy, and each Tick acts on it: stopping the
 * controller when not occupied, otherwise starting or keeping it and forwarding the tick. Coverage
 * requests are polled every tick and answered with the controller's snapshot or a state string
 * explaining why none exists. Fail and Shutdown both end in the same teardown.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using HeimKit;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.WeatherGuard.Models;
using static HeimKit.Core.Diagnostics.DiagnosticLog;

namespace HeimKit.Features.WeatherGuard
{
    /// <summary>
    /// Feature orchestrator.
    /// </summary>
    public sealed class WeatherGuard : IServerModule, IModuleSwitches, IImmediateActivation
    {
        readonly WeatherGuardSettings _settings;
        readonly ManualLogSource _logger;
        readonly GameVersionCompatibility _compatibility;
        readonly string _configPath;
        readonly WeatherGuardCoverageRequests _coverageRequests;
        readonly WeatherGuardDiagnostics _adminDiagnostics;
        /// <summary>
        /// Set when players are present during a battle pause but no controller exists; the next
        /// controller built calls ResumeGradually and the flag is cleared.
        /// </summary>
        bool _resumeAfterBattle;

        WeatherGuardController _controller;
        /// <summary>
        /// ZDOMan instance the current controller was built against, compared by reference to
        /// detect a world change.
        /// </summary>
        ZDOMan _world;
        readonly PlayerServices _players;
        IDisposable _presenceRegistration;
        /// <summary>
        /// Null means presence unknown (initial, reset, or reported unavailable), false means
        /// empty, true means occupied; only true lets a controller start.
        /// </summary>
        bool? _occupied;
        readonly PlayerProcessingNotices _processing;
        SwitchBinding[] _switches;
        /// <summary>
        /// Time of the latest coverage poll, kept because the parameterless report callback must
        /// pass it to Coverage.
        /// </summary>
        float _coverageNow;
        /// <summary>
        /// Created once in the constructor so every poll hands the same delegate to the coverage
        /// requests.
        /// </summary>
        readonly Action _coverageReport;

        /// <summary>
        /// Built on first access and cached; the two protection switches carry
        /// ApplyProtectionInPlace as their in-place handler, while ApplyMode reports Reinitialize.
        /// </summary>
        IReadOnlyList<SwitchBinding> IModuleSwitches.Switches => _switches ??= new[]
        {
            new SwitchBinding("Enabled", _settings.Enabled),
            new SwitchBinding("Debug logging", _settings.DebugMode, applyLive: true),
            new SwitchBinding("Rain protection", _settings.ProtectRain,
                applyInPlace: ApplyProtectionInPlace),
            new SwitchBinding("Underwater protection", _settings.ProtectUnderwater,
                applyInPlace: ApplyProtectionInPlace),
        };
        SwitchApplyMode IModuleSwitches.ApplyMode => SwitchApplyMode.Reinitialize;

        public string Name => "WeatherGuard";
        public bool IsActive { get; private set; }

        public WeatherGuard(ConfigFile config, ManualLogSource logger, PlayerServices players)
        {
            _coverageReport = ReportCoverage;
            _logger = logger;
            _compatibility = GameVersionCompatibility.Resolve(config, logger);
            _players = players;
            _settings = new WeatherGuardSettings(config, logger);
            _processing = new PlayerProcessingNotices(
                logger, Name, () => _settings.DebugLogging.Enabled);
            _configPath = config.ConfigFilePath;
            _coverageRequests = new WeatherGuardCoverageRequests(
                Path.GetDirectoryName(_configPath), logger);
            _adminDiagnostics = new WeatherGuardDiagnostics(
                logger,
                false,
                DebugLogLevel.Detailed,
                true);
        }

        bool ApplyProtectionInPlace()
        {
            bool rain = _settings.ProtectRain.Value;
            bool underwater = _settings.ProtectUnderwater.Value;
            // Because ?? binds looser than ||, a missing controller yields rain || underwater;
            // e.g. active with no controller and both protections off returns false, with a
            // controller the result is SetProtection's, and an inactive module always returns
            // false.
            if (!IsActive || !(_controller?.SetProtection(rain, underwater) ?? rain || underwater))
            {
                return false;
            }
            // Settings are logged again only after a successful in-place change.
            WeatherGuardDiagnostics.StartupSettings(_logger, _settings);
            return true;
        }

        public void Initialize(string gameVersion)
        {
            // Shutdown first, so a repeated Initialize never leaves an older subscription, battle
            // registration or controller behind.
            Shutdown();
            Write(_logger, Name, _settings.Enabled.Value ? "Enabled." : "Disabled.", LogLevel.Info);
            _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
            if (!ModuleFailureProtection.MayStart(Name))
            {
                return;
            }
            WeatherGuardDiagnostics.StartupSettings(_logger, _settings);
            if (!_settings.Enabled.Value)
            {
                return;
            }
            if (!_compatibility.Supports(gameVersion))
            {
                Write(_logger, "WeatherGuard",
                    "DISABLED (unsupported Valheim version " + gameVersion +
                    "; required version " + _compatibility.RequiredVersion +
                    "; built-in audited version " + GameVersionCompatibility.AuditedVersion + ").", LogLevel.Warning);
                return;
            }
            // IsActive must be true before subscribing, because PresenceChanged ignores everything
            // while inactive.
            IsActive = true;
            ModuleScheduler.Current.Battle.Register(this);
            if (_settings.DebugLogging.Enabled)
            {
                Write(_logger, Name, "Waiting for joined players and dedicated-server world", LogLevel.Debug);
            }
            // Presence changes go to PresenceChanged, subscription errors go to Fail, and the
            // three lambdas expose the current notice state from _processing.
            _presenceRegistration = _players.Events.Subscribe(
                PresenceChanged,
                error => Fail(error),
                () => _processing.IsEmptyPaused,
                () => _processing.IsRunning,
                () => _processing.IsServerReady);
        }

        public void Tick(float now)
        {
            // Turning Enabled off at runtime shuts the module down on the next tick; nothing here
            // restarts it until Initialize runs again.
            if (IsActive && !_settings.Enabled.Value)
            {
                Shutdown();
            }

            if (IsActive)
            {
                if (ServerReady)
                {
                    _processing.ServerReady();
                }
                // Covers both empty (false) and unknown (null) presence.
                if (_occupied != true)
                {
                    using (PerformanceStages.Measure(Name, "idle_release"))
                    {
                        StopController();
                    }
                }
                else
                {
                    // During a battle pause a missing controller is not created; the resume flag
                    // is set instead.
                    if (ModuleScheduler.Current.Battle.Active && _controller == null)
                    {
                        _resumeAfterBattle = true;
                    }
                    // With an existing controller StartController is still called during a battle,
                    // where it only returns early unless terrain is gone or the world instance
                    // changed.
                    if (!ModuleScheduler.Current.Battle.Active || _controller != null)
                    {
                        using (PerformanceStages.Measure(Name, "controller_start"))
                        {
                            StartController();
                        }
                    }
                    _controller?.Tick(now);
                }
            }
            // Runs even when inactive, so coverage requests are still answered with a state
            // string.
            using (PerformanceStages.Measure(Name, "coverage_poll"))
            {
                PollCoverage(now);
            }
        }

        static bool ServerReady => WorldServices.Terrain;

        void PresenceChanged(bool? occupied)
        {
            // Stored before the IsActive check so coverage reports see the latest presence value.
            _occupied = occupied;
            if (!IsActive)
            {
                return;
            }

            // Occupied true needs no action here; the next Tick starts the controller.
            if (occupied != true)
            {
                StopController();
                if (occupied.HasValue)
                {
                    _processing.EmptyPaused();
                }
                else
                {
                    _processing.Unavailable("player presence unavailable");
                }
            }
        }

        void StartController()
        {
            _ = ZNet.instance;
            ZDOMan world = ZDOMan.instance;
            // Losing terrain also tears down a running controller.
            if (!WorldServices.Terrain)
            {
                StopController();
                _processing.Paused("world services unavailable");
                return;
            }
            // A different ZDOMan instance means the old controller is torn down and rebuilt
            // against the new world below.
            if (!ReferenceEquals(_world, world) && _controller != null)
            {
                StopController();
                _processing.Paused("world changed");
            }
            if (_controller != null)
            {
                return;
            }
            using (PerformanceStages.Measure(Name, "activation"))
            {
                _world = world;
                // Settings are read once here; later changes reach the controller only through
                // SetProtection or a reinitialize.
                _controller = new WeatherGuardController(
                    this,
                    _logger,
                    _settings.DebugLogging,
                    _settings.DebugLogLevel.Value,
                    _settings.LogWorldCreatedItems.Value,
                    _settings.ProtectRain.Value,
                    _settings.ProtectUnderwater.Value,
                    _settings.ExcludedPrefabs.Value,
                    _players.Presence,
                    _players.Context,
                    _settings.ReuseSceneLists.Value);
                // ResumeGradually is called before Install, and the flag is cleared whether or not
                // it was used.
                if (_resumeAfterBattle)
                {
                    _controller.ResumeGradually();
                }
                _resumeAfterBattle = false;
                _controller.Install();
                _processing.Ready();
            }
        }

        void StopController()
        {
            WeatherGuardController controller = _controller;
            // The field is cleared before disposal so nothing reached during Dispose sees the old
            // controller.
            _controller = null;
            if (controller != null)
            {
                ModuleScheduler.Current.Forget(controller);
            }
            _world = null;
            // The finally makes ReleaseOwner run even if Dispose throws; the exception still
            // propagates.
            try
            {
                controller?.Dispose();
            }
            finally
            {
                WorldObjectProvider.Current?.ReleaseOwner(Name);
            }
        }

        void PollCoverage(float now)
        {
            _coverageNow = now;
            _coverageRequests.Poll(now, _coverageReport);
        }

        void ReportCoverage()
        {
            WeatherGuardDiagnostics diagnostics = _adminDiagnostics;
            // A live snapshot needs a running controller, the same world it was built on, and
            // terrain; anything else falls back to a state-only snapshot.
            CoverageSnapshot snapshot = _controller != null &&
                _controller.Running &&
                ReferenceEquals(_world, ZDOMan.instance) &&
                WorldServices.Terrain
                ? _controller.Coverage(_coverageNow)
                : null;
            if (snapshot == null)
            {
                // States are checked in order; e.g. active, no battle, occupied true but no
                // controller yet gives waiting_for_world.
                snapshot = new CoverageSnapshot
                {
                    State = !IsActive ? "module_inactive"
                        : ModuleScheduler.Current.Battle.Active ? "battle_pause"
                        : _occupied == false ? "server_empty"
                        : !_occupied.HasValue ? "player_presence_unavailable"
                        : "waiting_for_world"
                };
                // The fallback snapshot still reports which protections are configured.
                snapshot.RainEnabled = _settings.ProtectRain.Value;
                snapshot.UnderwaterEnabled = _settings.ProtectUnderwater.Value;
            }
            diagnostics.Coverage(snapshot);
        }

        internal void Fail(Exception error)
        {
            // Recorded before shutdown so a later Initialize sees it through
            // ModuleFailureProtection.MayStart.
            ModuleFailureProtection.Record(Name, error,
                "controller/native callback or runtime processing");
            Write(_logger, Name, CoreLogTopics.Lifecycle,
                "Disabled after controller error; returning pieces to vanilla ownership.",
                default(LogFields), LogLevel.Error, false, error);
            Shutdown();
        }

        public void Shutdown()
        {
            ModuleScheduler.Current.Battle.Unregister(this);
            _resumeAfterBattle = false;
            IsActive = false;
            _occupied = null;
            _processing.Reset();
            // The registration is taken out of the field first so a repeated Shutdown finds
            // nothing left to dispose.
            IDisposable registration = _presenceRegistration;
            _presenceRegistration = null;
            ModuleCleanup.Run(_logger, Name, () => registration?.Dispose(),
                StopController);
        }
    }
}
