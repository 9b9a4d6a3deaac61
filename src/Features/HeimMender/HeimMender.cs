/*
 * Runs a server-side repair feature whose active state is re-checked on every Tick from the
 * Enabled setting, game-version support, the failure latch, failure protection and player
 * presence. Each Tick reloads edited config through HeimMenderConfiguration and applies the enable
 * state. Once world services are usable, it registers the console command through
 * HeimMenderAdministration. It keeps a HeimMenderController only while the module is active, a
 * player is present and world services are up, and rebuilds the controller when the world changes.
 * Repair requests arrive from the console command or from a raised request-id setting, and both go
 * through Request. Any caught exception goes to Fail, which latches the module off until
 * Initialize clears the flag.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using UnityEngine;
using static HeimKit.Core.Diagnostics.CoreLogTopics;
using static HeimKit.Core.Diagnostics.DiagnosticLog;

namespace HeimKit.Features.HeimMender
{
    public sealed class HeimMender : IServerModule, IModuleSwitches, IModuleNumericSettings,
        IAdministrativeReconciliation
    {
        private readonly ConfigFile _config;
        private readonly HeimMenderSettings _settings;
        private readonly ManualLogSource _logger;
        private readonly GameVersionCompatibility _compatibility;
        private readonly PlayerServices _players;
        private readonly PlayerProcessingNotices _processing;
        private HeimMenderController? _controller;
        private HeimMenderConfiguration? _configuration;
        private HeimMenderAdministration? _administration;
        private IDisposable? _presenceRegistration;
        private bool _occupied, _compatible, _failed;
        private int _requestId;
        private ZDOMan? _world;
        private long _worldUid;
        private SwitchBinding[]? _switches;
        private bool _administrativeReconcile;

        /// <summary>
        /// Built on first access and then cached; each binding holds the setting entry itself, so
        /// later value changes are still seen through the cached array.
        /// </summary>
        IReadOnlyList<SwitchBinding> IModuleSwitches.Switches => _switches ??= new SwitchBinding[]
        {
            new("Enabled", _settings.Enabled),
            new("Debug logging", _settings.DebugMode, true),
            new("Automatic repairs", _settings.AutomaticEnabled)
        };
        /// <summary>
        /// Switch changes need no separate apply step here, because Tick calls ApplyEnabled on
        /// every frame.
        /// </summary>
        SwitchApplyMode IModuleSwitches.ApplyMode => SwitchApplyMode.SelfReconciling;
        /// <summary>
        /// Only raises a flag. The next Tick consumes it and runs ApplyEnabled inside an
        /// administrative-change scope, then reports an activation failure if Enabled is on but the
        /// module stayed inactive.
        /// </summary>
        void IAdministrativeReconciliation.ScheduleReconciliation() =>
            _administrativeReconcile = true;
        /// <summary>
        /// A new array is built on each access; the hint lambda reads AutomaticEnabled only when it
        /// is called, so the text follows the current value.
        /// </summary>
        IReadOnlyList<NumericSettingBinding> IModuleNumericSettings.NumericSettings => new[]
        {
            NumericSettingBinding.Create(
                "Automatic repairs per cycle", _settings.MaxRepairsPerCycle,
                "Maximum repair requests per automatic cycle. Repairs already queued keep their place.",
                () => _settings.AutomaticEnabled.Value
                    ? "Applies on the next automatic repair cycle."
                    : "Used when automatic repairs are enabled.")
        };

        /// <summary>
        /// Version compatibility is resolved once here. The debug-logging lambda is read on each
        /// use, so notices follow later changes to that setting.
        /// </summary>
        public HeimMender(
            ConfigFile config, ManualLogSource logger, PlayerServices players)
        {
            _config = config; _logger = logger; _players = players;
            _compatibility = GameVersionCompatibility.Resolve(config, logger);
            _settings = new HeimMenderSettings(config, logger);
            _processing = new PlayerProcessingNotices(
                logger, Name, () => _settings.DebugLogging.Enabled);
        }

        public string Name => "HeimMender";
        public bool IsActive { get; private set; }

        /// <summary>
        /// Shutdown runs first so a repeated Initialize starts from a cleared state; it is the only
        /// place that resets the failure latch. _requestId is seeded from the stored value, so an
        /// id already saved in the config does not start a repair at startup.
        /// </summary>
        public void Initialize(string gameVersion)
        {
            Shutdown();
            _failed = false;
            _compatible = _compatibility.Supports(gameVersion);
            _requestId = _settings.RepairRequestId.Value;
            Log(_settings.Enabled.Value ? "Enabled." : "Disabled.");
            _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
            // Returning here leaves _configuration null, so Tick skips config reloads, and
            // _compatible stays false, so neither ApplyEnabled nor Tick will activate the module.
            if (!ModuleFailureProtection.MayStart(Name)) return;
            if (!_compatible)
            {
                if (_settings.Enabled.Value)
                    Log("DISABLED: unsupported game version " + gameVersion +
                        "; required version " + _compatibility.RequiredVersion,
                        LogLevel.Warning);
                return;
            }
            _configuration = new HeimMenderConfiguration(_config, _settings, _logger);
            ApplyEnabled();
        }

        /// <summary>
        /// Acts only on a change of state, so calling it every Tick is cheap. Deactivation clears
        /// presence, stops the controller, then drops the presence subscription. IsActive is set
        /// before subscribing so that a Fail during Subscribe can clear it.
        /// </summary>
        private void ApplyEnabled()
        {
            bool shouldBeActive = _settings.Enabled.Value && _compatible &&
                !_failed && ModuleFailureProtection.MayStart(Name);
            if (shouldBeActive == IsActive) return;
            if (!shouldBeActive)
            {
                IsActive = false;
                _occupied = false;
                StopController();
                var registration = _presenceRegistration; _presenceRegistration = null;
                registration?.Dispose();
                _processing.Paused("disabled by configuration");
                Log("Disabled.");
                return;
            }
            IsActive = true;
            try
            {
                _presenceRegistration = _players.Events.Subscribe(PresenceChanged, Fail,
                    () => _processing.IsEmptyPaused, () => _processing.IsRunning,
                    () => _processing.IsServerReady);
            }
            catch (Exception error) { Fail(error); }
            // If Fail ran during or right after Subscribe, it may have run before the registration
            // was stored, so a registration that arrives late is disposed here instead of leaking.
            if (!IsActive)
            {
                var registration = _presenceRegistration; _presenceRegistration = null;
                registration?.Dispose();
            }
        }

        public void Tick(float now)
        {
            _configuration?.Tick(now);
            if (_administrativeReconcile)
            {
                _administrativeReconcile = false;
                // The administrative scope stays open until the end of this block, so ApplyEnabled
                // and MarkActivationFailed both run inside it.
                using var _ = _players.Events.AdministrativeChange();
                ApplyEnabled();
                if (_settings.Enabled.Value && !IsActive)
                    _players.Events.MarkActivationFailed();
            }
            else
                ApplyEnabled();
            try
            {
                bool canUseWorld = WorldServices.Activity && WorldServices.Terrain;
                // The console command is created once and kept even while the module is disabled;
                // only Fail or Shutdown dispose it. Its status delegate falls back to a fixed text
                // when no controller exists.
                if (_compatible && !_failed && ModuleFailureProtection.MayStart(Name) &&
                    canUseWorld && _administration == null)
                    _administration = new HeimMenderAdministration(Request,
                        () => _controller?.Status ?? "HeimMender: no active repair scope.");
                if (IsActive && canUseWorld) _processing.ServerReady();
                // The controller is stopped whenever the module is inactive, nobody is present or
                // world services are down. The pause notice is sent only in the last case, so
                // disabling or an empty server is not reported as a world outage.
                if (!IsActive || !_occupied || !canUseWorld)
                {
                    StopController();
                    if (IsActive && _occupied && !canUseWorld)
                        _processing.Paused("world services unavailable");
                }
                else
                {
                    long worldId = ZNet.instance.GetWorldUID();
                    // A different ZDOMan instance or world UID means a different world, so the old
                    // controller is discarded before its state can carry over.
                    if (!ReferenceEquals(_world, ZDOMan.instance) || _worldUid != worldId)
                    {
                        StopController();
                        _world = ZDOMan.instance;
                        _worldUid = worldId;
                    }
                    // The controller is created lazily on the first eligible Tick, and the Ready
                    // notice is sent once for each new controller.
                    if (_controller == null)
                    {
                        _controller = new HeimMenderController(_settings, _logger, _players,
                            Fail);
                        _processing.Ready();
                    }
                    _controller.Tick(now);
                }
                // Raising the request-id setting fires one repair of RepairTarget with no radius.
                // For example, with _requestId 3, setting 5 sends one request and stores 5; later
                // lowering it to 4 does nothing. This runs even when inactive, and Request then
                // logs a rejection.
                int requested = _settings.RepairRequestId.Value;
                if (requested > _requestId)
                {
                    _requestId = requested;
                    Request(_settings.RepairTarget.Value, null);
                }
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Requests are refused unless the module is active and a controller exists, so they are
        /// never queued for later. The target is trimmed, and unscaled time is passed as the
        /// request timestamp.
        /// </summary>
        private void Request(string target, float? radius)
        {
            try
            {
                if (!IsActive || _controller == null)
                { Log("Repair request rejected: enabled gameplay and a ready joined player are required.",
                    LogLevel.Warning); return; }
                _controller.Request(target.Trim(), radius, Time.unscaledTime);
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// true only records presence, and the controller is built on the next Tick. false stops
        /// the controller with an empty-server notice. null also stops it, but reports presence as
        /// unavailable.
        /// </summary>
        private void PresenceChanged(bool? occupied)
        {
            _occupied = occupied == true;
            if (!IsActive || _occupied) return;
            StopController();
            if (occupied.HasValue) _processing.EmptyPaused();
            else _processing.Unavailable("player presence unavailable");
        }

        /// <summary>
        /// The field is cleared before disposal, so re-entrant calls see no controller.
        /// ReleaseOwner sits in finally so world-object ownership is released even if Dispose
        /// throws.
        /// </summary>
        private void StopController()
        {
            var controller = _controller; _controller = null;
            if (controller != null)
            {
                ModuleScheduler.Current.Forget(controller);
            }
            try { controller?.Dispose(); }
            finally { WorldObjectProvider.Current?.ReleaseOwner(Name); }
        }

        /// <summary>
        /// Runs at most once per Initialize. The latch blocks ApplyEnabled and creation of the
        /// console command. The registration is detached before cleanup so a re-entrant Fail cannot
        /// dispose it twice, and the command is removed along with the controller.
        /// </summary>
        internal void Fail(Exception error)
        {
            if (_failed) return;
            _failed = true;
            ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
            Write(_logger, Name, Lifecycle, "Disabled after a runtime failure.",
                default, LogLevel.Error, false, error);
            IsActive = false;
            _occupied = false;
            var registration = _presenceRegistration; _presenceRegistration = null;
            ModuleCleanup.Run(_logger, Name, () => registration?.Dispose(),
                StopController, () => _administration?.Dispose());
            _administration = null;
        }

        private void Log(string message, LogLevel level = LogLevel.Info)
        {
            Write(_logger, Name, message, level);
        }

        /// <summary>
        /// Clearing _compatible keeps Tick from rebuilding the console command. Clearing _world
        /// makes the next controller start treat the world as new.
        /// </summary>
        public void Shutdown()
        {
            IsActive = false; _compatible = false; _occupied = false;
            _administrativeReconcile = false;
            _processing.Reset();
            var registration = _presenceRegistration; _presenceRegistration = null;
            ModuleCleanup.Run(_logger, Name, () => registration?.Dispose(),
                StopController, () => _configuration?.Dispose(),
                () => _administration?.Dispose());
            _configuration = null; _administration = null; _world = null;
        }
    }
}
