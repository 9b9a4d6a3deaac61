/*
 * Binds the HeimMender settings in the "HeimMender" config section and appends " Reloads during
 * play." to every description. Each entry is collected into Entries, and the constructor rejects
 * non-finite float values. The debug logging policy is resolved last, from the shared diagnostics
 * settings and DebugMode.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace HeimKit.Features.HeimMender;
/// <summary>
/// Entries lists every bound setting in binding order. The finite-value check in the constructor
/// walks this list.
/// </summary>
public sealed class HeimMenderSettings { public readonly List<ConfigEntryBase> Entries=new(); public ConfigEntry<bool> Enabled{get;} public ConfigEntry<bool> DebugMode{get;} public HeimKit.Configuration.DebugLoggingPolicy DebugLogging{get;} public ConfigEntry<bool> AutomaticEnabled{get;} public ConfigEntry<float> IntervalSeconds{get;} public ConfigEntry<float> RepairChancePercent{get;} public ConfigEntry<int> MaxRepairsPerCycle{get;} public ConfigEntry<float> ScanRangeMeters{get;} public ConfigEntry<float> DamageQuietSeconds{get;} public ConfigEntry<float> HostileClearanceMeters{get;} public ConfigEntry<float> AdminRadiusMeters{get;} public ConfigEntry<int> AdminMaxPieces{get;} public ConfigEntry<int> RepairRequestId{get;} public ConfigEntry<string> RepairTarget{get;}
 /// <summary>
 /// B reads the config field, so it must be assigned before any binding. Ranges bound values, such
 /// as IntervalSeconds from 10 to 86400 and RepairChancePercent from 0 to 100. RepairTarget has no
 /// range, and an empty string is its default.
 /// </summary>
 public HeimMenderSettings(ConfigFile config, ManualLogSource logger){this.config=config;Enabled=B("Enabled",true,"Enable HeimMender.");DebugMode=B("DebugMode",false,"Enable shared-policy feature diagnostics.");AutomaticEnabled=B("AutomaticEnabled",true,"Enable gradual automatic repairs.");IntervalSeconds=F("IntervalSeconds",300,"Seconds between automatic repair cycles.",new AcceptableValueRange<float>(10,86400));RepairChancePercent=F("RepairChancePercent",50,"Independent chance per damaged candidate per cycle.",new AcceptableValueRange<float>(0,100));MaxRepairsPerCycle=I("MaxRepairsPerCycle",10,"Maximum automatic requests per cycle.",new AcceptableValueRange<int>(1,200));ScanRangeMeters=F("ScanRangeMeters",64,"Nearby rotating-player scan radius.",new AcceptableValueRange<float>(16,128));DamageQuietSeconds=F("DamageQuietSeconds",60,"Automatic deferral after observed health loss.",new AcceptableValueRange<float>(0,3600));HostileClearanceMeters=F("HostileClearanceMeters",30,"Automatic deferral around untamed MonsterAI; zero disables.",new AcceptableValueRange<float>(0,64));AdminRadiusMeters=F("AdminRadiusMeters",64,"Default administrative repair radius.",new AcceptableValueRange<float>(1,128));AdminMaxPieces=I("AdminMaxPieces",200,"Maximum native requests per administrative batch.",new AcceptableValueRange<int>(1,2000));RepairRequestId=I("RepairRequestId",0,"Increase while running to request a batch. Startup never replays it.",new AcceptableValueRange<int>(0,int.MaxValue));RepairTarget=S("RepairTarget","","Exact ready player name or peer UID; empty requires one ready player.");
  // Only float entries are tested. A single NaN or infinity fails the whole constructor, so no
  // partly valid settings object is returned.
  foreach(ConfigEntryBase entry in Entries) if(entry.BoxedValue is float value&&(float.IsNaN(value)||float.IsInfinity(value))) throw new ArgumentException("HeimMender settings must be finite.");
  // This runs after DebugMode is bound, because the resolver takes that entry as input.
  DebugLogging=HeimKit.Configuration.DebugLoggingResolver.Resolve(config,"HeimMender",HeimKit.Configuration.DiagnosticsSettings.Bind(config),logger,DebugMode);}
 ConfigEntry<T> B<T>(string k,T v,string d,AcceptableValueBase? r=null){var entry=config.Bind("HeimMender",k,v,new ConfigDescription(d+" Reloads during play.",r));Entries.Add(entry);return entry;} ConfigEntry<float> F(string a,float b,string c,AcceptableValueBase r)=>B(a,b,c,r); ConfigEntry<int> I(string a,int b,string c,AcceptableValueBase r)=>B(a,b,c,r); ConfigEntry<string> S(string a,string b,string c)=>B(a,b,c); readonly ConfigFile config=null!;
}
