/*
 * Runs the forest renewal feature on a dedicated server and starts it only when it is enabled,
 * allowed by failure protection and compatible with the game version. Player presence events set
 * an occupied flag. Each Tick then builds or stops a ForestRenewalController from that flag, the
 * availability of world services and the identity of the current world. One controller lives at a
 * time. Any runtime exception goes through Fail, which records it and shuts the whole module down
 * until the next Initialize.
 */
using System; using System.IO; using BepInEx.Configuration; using BepInEx.Logging; using HeimKit.Configuration; using HeimKit.Core.Diagnostics; using HeimKit.Core.Lifecycle; using HeimKit.Core.Players; using HeimKit.Core.Scheduling; using HeimKit.Core.World;
namespace HeimKit.Features.ForestRenewal; public sealed class ForestRenewal:IServerModule { readonly ForestRenewalSettings _settings;readonly ManualLogSource _logger;readonly GameVersionCompatibility _compatibility;readonly PlayerServices _players;ForestRenewalController? _controller;IDisposable? _presenceRegistration;bool _occupied;ZDOMan? _world;long _worldUid;readonly string _directory;readonly PlayerProcessingNotices _processing;
 public string Name=>"ForestRenewal";public bool IsActive{get;private set;} public ForestRenewal(ConfigFile config,ManualLogSource logger,PlayerServices players){_directory=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(config.ConfigFilePath)!,"HeimKit","ForestRenewal");_logger=logger;_compatibility=GameVersionCompatibility.Resolve(config,logger);_settings=new(config,logger);_players=players;_processing=new PlayerProcessingNotices(logger,Name,()=>_settings.DebugLogging.Enabled);}
 /// <summary>
 /// Shutdown runs first so a repeated Initialize drops the old registration and controller. If Fail
 /// runs during Subscribe, IsActive becomes false before the registration is stored, so the
 /// trailing check disposes that registration instead of leaking it.
 /// </summary>
 public void Initialize(string gameVersion){Shutdown();Log(_settings.Enabled.Value?"Enabled.":"Disabled.",LogLevel.Info);_settings.DebugLogging.ReportStartup(_logger,Name,_settings.Enabled.Value);if(!ModuleFailureProtection.MayStart(Name))return;if(!_settings.Enabled.Value)return;if(!_compatibility.Supports(gameVersion)){Log("DISABLED: unsupported game version "+gameVersion+"; required version "+_compatibility.RequiredVersion,LogLevel.Warning);return;}IsActive=true;if(_settings.DebugLogging.Enabled)Log("Waiting for joined players and dedicated-server world",LogLevel.Debug);try{_presenceRegistration=_players.Events.Subscribe(PresenceChanged,Fail,()=>_processing.IsEmptyPaused,()=>_processing.IsRunning,()=>_processing.IsServerReady);}catch(Exception ex){Fail(ex);}if(!IsActive){var registration=_presenceRegistration;_presenceRegistration=null;registration?.Dispose();}}
 /// <summary>
 /// Server readiness is reported whenever world services exist, even with no players. A different
 /// ZDOMan instance or world UID counts as a new world, so the old controller is stopped before a
 /// fresh one is built. Turning Enabled off at runtime takes the full Shutdown path.
 /// </summary>
 public void Tick(float now){if(!IsActive)return;if(!_settings.Enabled.Value){Shutdown();return;}try{var services=WorldServices.Activity&&WorldServices.Terrain;if(services)_processing.ServerReady();if(!_occupied){StopController();return;}if(!services){StopController();_processing.Paused("world services unavailable");return;}var uid=ZNet.instance.GetWorldUID();if(!ReferenceEquals(_world,ZDOMan.instance)||_worldUid!=uid){StopController();_world=ZDOMan.instance;_worldUid=uid;}StartController();_controller?.Tick(now);}catch(Exception ex){Fail(ex);}}
 /// <summary>
 /// A null value means presence is unknown, and it counts as unoccupied. The flag is stored even
 /// while inactive, but controllers are only started from Tick.
 /// </summary>
 void PresenceChanged(bool? occupied){_occupied=occupied==true;if(!IsActive)return;if(!_occupied){StopController();if(occupied.HasValue)_processing.EmptyPaused();else _processing.Unavailable("player presence unavailable");return;} }
 /// <summary>
 /// Returns early when a controller already exists, so calling this on every Tick creates one
 /// controller per world.
 /// </summary>
 void StartController(){if(!_settings.Enabled.Value||_controller!=null)return;_controller=new ForestRenewalController(this,_settings,_logger,_players,_directory);_processing.Ready();}
 /// <summary>
 /// The field is cleared before disposal so a re-entrant call sees no controller. The finally block
 /// releases this module's world-object ownership even if Dispose throws.
 /// </summary>
 void StopController(){var controller=_controller;_controller=null;if(controller!=null)ModuleScheduler.Current.Forget(controller);try{controller?.Dispose();}finally{WorldObjectProvider.Current?.ReleaseOwner(Name);}}
 /// <summary>
 /// The IsActive guard makes later failures after shutdown a no-op, so each activation records at
 /// most one failure.
 /// </summary>
 internal void Fail(Exception error){if(!IsActive)return;ModuleFailureProtection.Record(Name,error,"controller/native callback or runtime processing");DiagnosticLog.Write(_logger,Name,CoreLogTopics.Lifecycle,"Disabled after a runtime failure.",new LogFields(),LogLevel.Error,error:error);Shutdown();}
 void Log(string message,LogLevel level=LogLevel.Info)=>DiagnosticLog.Write(_logger,Name,message,level);
 /// <summary>
 /// The registration is detached before cleanup, so a presence callback that arrives during
 /// disposal finds IsActive false and does nothing.
 /// </summary>
 public void Shutdown(){IsActive=false;_occupied=false;_processing.Reset();var registration=_presenceRegistration;_presenceRegistration=null;ModuleCleanup.Run(_logger,Name,()=>registration?.Dispose(),StopController);}
}
