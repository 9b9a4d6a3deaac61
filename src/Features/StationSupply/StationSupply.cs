/*
 * Runs the station supply controller only while the module is enabled, the game version is
 * supported, players are present and world services are ready. Initialize resets through Shutdown,
 * then runs its start checks and subscribes to player presence. The presence callback sets
 * _occupied, and Tick reads it every frame to start, stop or replace the controller. Any exception
 * from setup, ticking or the controller goes to Fail, which records it and shuts the whole module
 * down.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.StationSupply.Models;
using System;
using System.Collections.Generic;

namespace HeimKit.Features.StationSupply;

public sealed class StationSupply : IServerModule,IModuleSwitches,IModuleNumericSettings,IModuleIdle
{
    /// <summary>
    /// With no controller the module reports itself idle.
    /// </summary>
    bool IModuleIdle.Idle=>_controller?.Idle ?? true;
    /// <summary>
    /// The hold is only passed on when a controller exists.
    /// </summary>
    void IModuleIdle.HoldNewWork(bool hold){if(_controller is not null)_controller.HoldNewWork=hold;}
    private readonly StationSupplySettings _settings;
    private readonly ManualLogSource _logger;
    private InitialStaticRevision? _initialRevision;
    private readonly GameVersionCompatibility _compatibility;
    private readonly PlayerServices _players;
    private IDisposable? _presenceRegistration;
    private StationSupplyController? _controller;
    private bool _occupied;
    private ZDOMan? _world;
    private long _worldUid;
    private readonly PlayerProcessingNotices _processing;
    private SwitchBinding[]? _switches;
    /// <summary>
    /// The switch list is built on first use and then cached.
    /// </summary>
    IReadOnlyList<SwitchBinding> IModuleSwitches.Switches=>_switches??=new SwitchBinding[]{
        new("Enabled",_settings.Enabled),new("Debug logging",_settings.DebugMode,applyLive:true),
        new("Smelters",_settings.Smelters),new("Charcoal kilns",_settings.CharcoalKilns),new("Blast furnaces",_settings.BlastFurnaces),
        new("Windmills",_settings.Windmills),new("Spinning wheels",_settings.SpinningWheels),new("Eitr refineries",_settings.EitrRefineries),
        new("Frigid Kilns",_settings.FrigidKilns),new("Shield generators",_settings.ShieldGenerators),
        new("Fermenters",_settings.Fermenters),new("Obliterators",_settings.Obliterators)};
    SwitchApplyMode IModuleSwitches.ApplyMode=>SwitchApplyMode.Reinitialize;
    /// <summary>
    /// Unlike the switches, this array is rebuilt on every read.
    /// </summary>
    IReadOnlyList<NumericSettingBinding> IModuleNumericSettings.NumericSettings=>new NumericSettingBinding[]{NumericSettingBinding.Create("Items per visit",_settings.MaxItemsPerVisit,"Maximum items per intake visit, limited by station capacity. Fermenters take one item.",
        ()=>"Applies when the next batch is sized.",null)};
    public string Name => "StationSupply";
    public bool IsActive { get; private set; }

    public StationSupply(ConfigFile config, ManualLogSource logger, PlayerServices players)
    {
        _logger=logger;_compatibility=GameVersionCompatibility.Resolve(config,logger);
        _settings=new StationSupplySettings(config,logger);_players=players;
        _processing=new(logger,Name,()=>_settings.DebugLogging.Enabled);
    }

    public void Initialize(string gameVersion)
    {
        // Shutting down first means a repeated Initialize never leaves an earlier subscription or
        // controller behind.
        Shutdown();
        Log(_settings.Enabled.Value?"Enabled.":
            "Disabled.");
        _settings.DebugLogging.ReportStartup(_logger,Name,_settings.Enabled.Value);
        if(!ModuleFailureProtection.MayStart(Name))return;
        if(!_settings.Enabled.Value)return;
        if(!_compatibility.Supports(gameVersion))
        {Log("DISABLED: unsupported game version "+gameVersion+"; required version "+_compatibility.RequiredVersion,LogLevel.Warning);return;}
        // IsActive must be true before subscribing, because Fail ignores errors while the module
        // is inactive.
        IsActive=true;
        if(_settings.DebugLogging.Enabled)Log("Waiting for joined players and dedicated-server world",LogLevel.Debug);
        try{_initialRevision=new(StationSupplyPrefabs.FirstHandoffEligibility(_settings));
            _presenceRegistration=_players.Events.Subscribe(PresenceChanged,Fail,
                ()=>_processing.IsEmptyPaused,()=>_processing.IsRunning,()=>_processing.IsServerReady);}
        catch(Exception exception){Fail(exception);}
        // If Fail ran from inside Subscribe, Shutdown ran before the registration was stored, so
        // it is disposed here instead.
        if(!IsActive){using(_presenceRegistration)_presenceRegistration=null;}
    }

    public void Tick(float now)
    {
        if(!IsActive)return;
        // Turning the setting off at runtime shuts the module down fully, and only Initialize can
        // start it again.
        if(!_settings.Enabled.Value){Shutdown();return;}
        try
        {bool ready=WorldServices.Activity&&WorldServices.Terrain&&EnvMan.instance!=null;
            // Readiness is reported even when no players are online.
            if(ready)_processing.ServerReady();
            // With no players, any controller stops before readiness is checked, so an empty
            // server is never reported as paused for world services.
            if(!_occupied){StopController();return;}
            if(!ready){StopController();_processing.Paused("world services unavailable");return;}
            long uid=ZNet.instance.GetWorldUID();
            // A different ZDOMan instance or world UID means a new world, so the old controller is
            // dropped instead of carrying its state across.
            if(!ReferenceEquals(_world,ZDOMan.instance)||_worldUid!=uid){StopController();_world=ZDOMan.instance;_worldUid=uid;}
            StartController();
            _controller?.Tick(now);
        }catch(Exception exception){Fail(exception);}
    }
    private void PresenceChanged(bool? occupied)
    {
        // Null means presence is unknown, and it counts as empty. Only stopping happens here, and
        // Tick starts the controller again.
        _occupied=occupied==true;if(!IsActive)return;
        if(!_occupied){StopController();if(occupied.HasValue)_processing.EmptyPaused();
            else _processing.Unavailable("player presence unavailable");return;}
    }
    private void StartController()
    {if(!_settings.Enabled.Value||_controller is not null)return;
        _controller=new(this,_settings,_logger,_players);
        _processing.Ready();
    }
    private void StopController()
    {var controller=_controller;_controller=null;if(controller is not null)ModuleScheduler.Current.Forget(controller);
        try{
        controller?.Dispose();}finally{WorldObjectProvider.Current?.ReleaseOwner(Name);}}
    internal void Fail(Exception error)
    {
        // The guard stops a failure that arrives after shutdown from being recorded twice.
        if(!IsActive)return;
        ModuleFailureProtection.Record(Name,error,"controller/native callback or runtime processing");
        // The controller's failure context is read before Shutdown clears the controller.
        DiagnosticLog.Write(_logger,Name,CoreLogTopics.Lifecycle,"Disabled after a runtime failure.",
            _controller?.FailureContext()??default(LogFields),LogLevel.Error,false,error);
        Shutdown();
    }
    private void Log(string message, LogLevel level = LogLevel.Info)
        => DiagnosticLog.Write(_logger,Name,message,level);
    public void Shutdown()
    {
        // Fields are cleared before cleanup, and the local copies let the cleanup steps dispose
        // what the fields held.
        IsActive=false;_occupied=false;_processing.Reset();var registration=_presenceRegistration;_presenceRegistration=null;
        var initialRevision=_initialRevision;_initialRevision=null;
        ModuleCleanup.Run(_logger,Name,
            ()=>registration?.Dispose(),StopController,()=>initialRevision?.Dispose());
    }
}
