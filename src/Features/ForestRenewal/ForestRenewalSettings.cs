/*
 * Binds the ForestRenewal configuration entries and rejects non-finite float values. It then
 * resolves the debug logging policy from the shared diagnostics settings and DebugMode.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using System;

namespace HeimKit.Features.ForestRenewal;
public sealed class ForestRenewalSettings
{
 public ConfigEntry<bool>Enabled{get;}
 public ConfigEntry<bool>DebugMode{get;}
 public DebugLoggingPolicy DebugLogging{get;}
 public ConfigEntry<float>DelaySeconds{get;}
 public ConfigEntry<int>ChancePercent{get;}
 public ConfigEntry<float>StructureExclusionMeters{get;}
 public ConfigEntry<float>PlantExclusionMeters{get;}
 public ConfigEntry<bool>ExcludeClearedGround{get;}
 public ConfigEntry<float>ExclusionRadiusMeters{get;}
 public ConfigEntry<float>LocationCooldownHours{get;}
 public ConfigEntry<int>MaxPending{get;}
 public ConfigEntry<float>ScanRangeMeters{get;}
 public ConfigEntry<float>IntervalSeconds{get;}
 public ForestRenewalSettings(ConfigFile config,ManualLogSource logger)
 {
  Enabled=config.Bind("ForestRenewal","Enabled",true,"Enable ForestRenewal. Restart after edits.");
  DebugMode=config.Bind("ForestRenewal","DebugMode",false,"Enable feature diagnostics through the shared debug policy.");
  // Accepted delay runs from 10 seconds up to 86400 seconds, which is one day.
  DelaySeconds=config.Bind("ForestRenewal","DelaySeconds",300.0f,new ConfigDescription("Delay from first stump observation or confirmed removal. Restart after edits.",new AcceptableValueRange<float>(10.0f,86400.0f)));
  ChancePercent=config.Bind("ForestRenewal","ChancePercent",50,new ConfigDescription("One renewal chance per original stump. Restart after edits.",new AcceptableValueRange<int>(0,100)));
  // Zero switches the structure clearance off. Any other value up to 50 metres applies it.
  StructureExclusionMeters=config.Bind("ForestRenewal","StructureExclusionMeters",10.0f,new ConfigDescription("Horizontal clearance from player-built collision footprints; zero disables this exclusion. Restart after edits.",new AcceptableValueRange<float>(0.0f,50.0f)));
  // The lower bound equals the default, so plant clearance can only be widened, from 10 to 50
  // metres.
  PlantExclusionMeters=config.Bind("ForestRenewal","PlantExclusionMeters",10.0f,new ConfigDescription("Horizontal clearance from existing saplings and crops. Native growth spacing remains a minimum. Restart after edits.",new AcceptableValueRange<float>(10.0f,50.0f)));
  ExcludeClearedGround=config.Bind("ForestRenewal","ExcludeClearedGround",true,"Exclude dirt, cultivated and paved ground. Restart after edits.");
  ExclusionRadiusMeters=config.Bind("ForestRenewal","ExclusionRadiusMeters",3.0f,new ConfigDescription("Terrain paint exclusion radius. Restart after edits.",new AcceptableValueRange<float>(0.0f,10.0f)));
  // Ranges from 1 hour up to 720 hours, which is 30 days.
  LocationCooldownHours=config.Bind("ForestRenewal","LocationCooldownHours",24.0f,new ConfigDescription("Native world hours between renewals within five metres. Restart after edits.",new AcceptableValueRange<float>(1.0f,720.0f)));
  MaxPending=config.Bind("ForestRenewal","MaxPending",1024,new ConfigDescription("Maximum pending renewals. Restart after edits.",new AcceptableValueRange<int>(1,4096)));
  ScanRangeMeters=config.Bind("ForestRenewal","ScanRangeMeters",64.0f,new ConfigDescription("Processing range around a rotating ready player. Restart after edits.",new AcceptableValueRange<float>(16.0f,128.0f)));
  IntervalSeconds=config.Bind("ForestRenewal","IntervalSeconds",2.0f,new ConfigDescription("Processing interval. Restart after edits.",new AcceptableValueRange<float>(1.0f,30.0f)));
  // Each float setting is checked here, so a NaN or infinite value makes construction throw
  // instead of reaching the feature. Integer settings cannot hold such values and are left out.
  foreach(var value in new[]{DelaySeconds.Value,StructureExclusionMeters.Value,PlantExclusionMeters.Value,ExclusionRadiusMeters.Value,LocationCooldownHours.Value,ScanRangeMeters.Value,IntervalSeconds.Value})if(float.IsNaN(value)||float.IsInfinity(value))throw new ArgumentException("ForestRenewal settings must be finite.");
  // Resolved last, because the resolver takes the already bound DebugMode entry along with the
  // shared diagnostics settings.
  DebugLogging=DebugLoggingResolver.Resolve(config,"ForestRenewal",DiagnosticsSettings.Bind(config),logger,DebugMode);
 }
}
