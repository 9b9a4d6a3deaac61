/*
 * Takes server ownership of eligible wear pieces near ready players, gates native weather damage
 * according to the rain and underwater settings, and records diagnostics on why each piece is or
 * is not protected. Tick drives Process as an iterator advanced in time-boxed slices. Each cycle
 * rebuilds the player regions, queries near and distant records, releases protected pieces that no
 * longer qualify, and acquires pieces whose instance, terrain and surrounding objects are loaded.
 * Patched native code calls the internal hooks (SuppressWeather, WeatherGate, BeginWear,
 * AddInstances, LoadTerrain) while Running holds. During a battle everything is torn down and
 * protected pieces are handed back a few per tick before processing resumes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Ownership;
using HeimKit.Core.Native;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.WeatherGuard.Models;
using UnityEngine;

namespace HeimKit.Features.WeatherGuard
{
 /// <summary>
 /// Running is true only while Active refers to this instance, so a controller that has been
 /// replaced or disposed stops protecting even if it is still referenced.
 /// </summary>
 internal sealed class WeatherGuardController : IDisposable
 {
 private readonly WeatherGuard _module;
 private readonly HeimKit.Core.Players.IPlayerPresence _presence;
 /// <summary>
 /// Paces the diagnostic probe iterator in Tick, which asks it for a slice at most every 0.03 s.
 /// </summary>
 private readonly HeimKit.Core.Scheduling.AdaptiveOperation _observations;
 /// <summary>
 /// Budget for processing slices; Tick only opens a slice from it after the first candidate scan
 /// has started, and passes null before that.
 /// </summary>
 private readonly HeimKit.Core.Scheduling.AdaptiveOperation _maintenance;
 private readonly ManualLogSource _log;
 private readonly WeatherGuardDiagnostics _diagnostics;
 private readonly HeimKit.Core.Players.PlayerContextDiagnostics _context;
 private readonly HeimKit.Configuration.DebugLoggingPolicy _contextPolicy;
 /// <summary>
 /// Created once in the constructor, so every caller of ConfirmedPiece gets the same delegate
 /// instance.
 /// </summary>
 private readonly Action<ZDOID,string> _confirmedPiece;
 internal Action<ZDOID,string> ConfirmedPiece { get { return _confirmedPiece; } }
 internal static WeatherGuardController Active { get; private set; }
 /// <summary>
 /// Slice budget in milliseconds for processing on a player-hosted game and for each battle release
 /// burst; dedicated servers use 2 ms for processing slices.
 /// </summary>
 private const double HostedSliceMilliseconds = 0.5;
 /// <summary>
 /// Owner value meaning "held by this server"; acquisition assigns it and every ownership check
 /// compares against it.
 /// </summary>
 internal long ServerId { get { return ZDOMan.GetSessionID(); } }
 internal int RegionCount { get { return _regions.Count; } }
 private bool _protectRain;
 private bool _protectUnderwater;
 private readonly HashSet<string> _excludedPrefabs;
 /// <summary>
 /// While set, Tick advances the processing iterator one step per slice and Process yields before
 /// each peer after the first, spreading the first cycle after a pause thinly; Tick clears it when
 /// a cycle completes.
 /// </summary>
 internal void ResumeGradually() { _recovering = true; }
 /// <summary>
 /// Every term must hold: no battle suspension or active battle, this is the Active instance, the
 /// module is active, ZDOMan has not been replaced since construction, at least one protection kind
 /// is on, and terrain services are available.
 /// </summary>
 internal bool Running { get { return !_battleSuspended &&
 !ModuleScheduler.Current.Battle.Active &&
 Active == this && _module.IsActive && _manager == ZDOMan.instance &&
 (_protectRain || _protectUnderwater) && HeimKit.Core.World.WorldServices.Terrain; } }
 /// <summary>
 /// Negative until Process finishes a scope scan; Coverage reports no scan age and no observation
 /// until then.
 /// </summary>
 private float _lastScopeScan = -1f;
 private bool _scopeLimited;
 private readonly ZDOMan _manager;
 private readonly WeatherGuardPatches _patches;
 /// <summary>
 /// Native field and method accessors are resolved by name at construction; Install throws
 /// MissingMemberException if any of them came back null.
 /// </summary>
 private readonly AccessTools.FieldRef<WearNTear, bool> _rainWet = NativeAccess.Field<WearNTear, bool>("m_rainWet");
 /// <summary>
 /// _near and _distant hold the records retained by the last scope scan; _scratch and _farScratch
 /// are reused for each region query before merging.
 /// </summary>
 private readonly List<ZDO> _near = new List<ZDO>();
 private readonly List<ZDO> _distant = new List<ZDO>();
 private readonly List<ZDO> _scratch = new List<ZDO>();
 private readonly List<ZDO> _farScratch = new List<ZDO>();
 /// <summary>
 /// ID sets mirroring _near and _distant for constant-time membership; after distant pruning a
 /// record can appear in only one of them.
 /// </summary>
 private readonly HashSet<ZDOID> _nearIds = new HashSet<ZDOID>();
 private readonly HashSet<ZDOID> _distantIds = new HashSet<ZDOID>();
 /// <summary>
 /// Reused by AddInstances to avoid adding a record the native lists already contain.
 /// </summary>
 private readonly HashSet<ZDOID> _instanceSeen = new HashSet<ZDOID>();
 /// <summary>
 /// Zones of ready players, each queried at most once per cycle; _positions holds the player
 /// position that admitted each zone, in the same order.
 /// </summary>
 private readonly HashSet<Vector2s> _regions = new HashSet<Vector2s>();
 private readonly List<Vector3> _positions = new List<Vector3>();
 /// <summary>
 /// Pieces this controller has made server-owned, keyed by ID. Entries leave only through Release,
 /// the battle drain, or Dispose.
 /// </summary>
 private readonly Dictionary<ZDOID, ZDO> _protected = new Dictionary<ZDOID, ZDO>();
 private HeimKit.Core.World.TerrainContext _terrain;
 private HeimKit.Core.World.SectorReadiness _readiness;
 private HeimKit.Core.World.SceneListPass _scenePass;
 private HeimKit.Core.World.CandidateSubscription _sceneSelection;
 /// <summary>
 /// Cached scene query results with parallel ID lists and the zones they were built for;
 /// AddInstances reuses them only while every reuse check passes.
 /// </summary>
 private readonly List<ZDO> _sceneNear = new List<ZDO>();
 private readonly List<ZDO> _sceneDistant = new List<ZDO>();
 private readonly List<ZDOID> _sceneNearIds = new List<ZDOID>();
 private readonly List<ZDOID> _sceneDistantIds = new List<ZDOID>();
 private readonly List<Vector2s> _sceneZones = new List<Vector2s>();
 private readonly bool _reuseSceneLists;
 private readonly bool _playerHosted;
 private HeimKit.Core.World.CandidateSubscription _sceneBuiltFor;
 /// <summary>
 /// Starts at -1 so the first reuse comparison against a selection revision cannot match.
 /// </summary>
 private long _sceneRevision = -1L;
 private long _sceneBuilds;
 private long _sceneReuses;
 private int _sceneNearDistance;
 private int _sceneTotalDistance;
 private bool _sceneClassic;
 private bool _sceneStale = true;
 private int _sceneFrame = 0;
 /// <summary>
 /// Maximum age in frames of the cached scene lists before AddInstances rebuilds them.
 /// </summary>
 private const int SceneReuseFrames = 30;
 /// <summary>
 /// Per-frame cache of TerrainReady results by sector; TerrainReady clears it when Time.frameCount
 /// changes.
 /// </summary>
 private readonly Dictionary<Vector2s,bool> _terrainChecks = new Dictionary<Vector2s, bool>();
 private int _terrainFrame = -1;
 /// <summary>
 /// Per-prefab cache of RequiresContext results, valid only for the mask in _classifiedContextMask;
 /// RefreshContextMask clears it on a mask change.
 /// </summary>
 private readonly PrefabCatalog<bool> _contextPrefabs = PrefabRegistry.Current.Catalog<bool>("WeatherGuardController._contextPrefabs");
 /// <summary>
 /// Reads the native static ray mask on every call, so a runtime change in the game's mask is
 /// noticed at the next RefreshContextMask.
 /// </summary>
 private readonly Func<int> _nativeContextMask = NativeAccess.StaticField<int>(typeof(WearNTear), "s_rayMask");
 private int _classifiedContextMask;
 private readonly List<ZDOID> _probeIds = new List<ZDOID>();
 private IEnumerator<bool> _probes;
 private float _cycleStarted;
 private float _cycleSeconds;
 private int _cycleSlices;
 private int _completedSlices;
 private int _sceneCandidates;
 private long _completedCycles;
 /// <summary>
 /// Cursors persist across scans and wrap with modulo, so successive probe passes continue where
 /// the last one stopped instead of always probing the first records.
 /// </summary>
 private int _rainProbeCursor;
 private int _exposureProbeCursor;
 /// <summary>
 /// Set after the first cycle that saw any near record; selects "discovery" over "initial
 /// discovery" and enables the maintenance budget.
 /// </summary>
 private bool _candidateScanStarted;
 /// <summary>
 /// Reused release list; during battle suspension it doubles as the queue of IDs still to be handed
 /// back, drained from the end.
 /// </summary>
 private readonly List<ZDOID> _release = new List<ZDOID>();
 /// <summary>
 /// _exclusions and _releaseReasons are reset every cycle, while _releaseTotals keeps growing for
 /// the life of the controller.
 /// </summary>
 private readonly Dictionary<string,int> _exclusions = new Dictionary<string, int>();
 private readonly Dictionary<string,int> _releaseReasons = new Dictionary<string,int>();
 private readonly Dictionary<string,int> _releaseTotals = new Dictionary<string,int>();
 /// <summary>
 /// Most recent player-built piece that became eligible; TrackRain lets only this piece displace an
 /// existing eligible entry once the per-role limit is reached.
 /// </summary>
 private ZDOID _recentPlayerCandidate;
 private readonly Dictionary<ZDOID,RainEvidence> _rainEvidence = new Dictionary<ZDOID,RainEvidence>();
 private readonly HashSet<ZDOID> _managedExposure = new HashSet<ZDOID>();
 private readonly HashSet<ZDOID> _eligibleExposure = new HashSet<ZDOID>();
 private readonly List<ZDOID> _staleDebug = new List<ZDOID>();
 private readonly HashSet<ZDOID> _observedCandidates = new HashSet<ZDOID>();
 private readonly Dictionary<ZDOID,string> _candidateReasons = new Dictionary<ZDOID,string>();
 private readonly WeatherGuardExposureTracking _exposure = new WeatherGuardExposureTracking();
 private readonly List<ZDO> _eligiblePieces = new List<ZDO>();
 private readonly Dictionary<string,int> _playerBiomes = new Dictionary<string,int>();
 private bool _announced;
 private int _eligible;
 private int _waiting;
 private int _waitingTerrain;
 private int _waitingObjects;
 private int _waitingInstance;
 private long _acquired;
 private long _released;
 private long _blockedData;
 private long _blockedOwner;
 private long _blockedBroadcast;
 private long _commands;
 /// <summary>
 /// Counts blocked owner changes for status reports; the arguments are not inspected.
 /// </summary>
 internal void OwnerBlocked(ZDO zdo, long requested)
 {
  _blockedOwner++;
 }
 internal void DataBlocked(int count)
 {
  _blockedData += count;
 }
 /// <summary>
 /// Acts only on pieces still protected and valid. The new revisions come from WeatherGuardRules
 /// from the local and incoming values, then a forced send pushes the server's copy out again.
 /// </summary>
 internal void Reassert(ZDOID id, uint revision, ushort ownerRevision)
 {
  ZDO zdo;
  if (!_protected.TryGetValue(id, out zdo) || !zdo.IsValid()) return;
  var revisions = WeatherGuardRules.ReassertRevisions(zdo.DataRevision, zdo.OwnerRevision, revision, ownerRevision);
  zdo.DataRevision = revisions.Item1;
  zdo.OwnerRevision = revisions.Item2;
  ZDOMan.instance.ForceSendZDO(id);
 }
 internal void BroadcastBlocked(int count = 1)
 {
  _blockedBroadcast += count;
 }
 /// <summary>
 /// Forces a resend only for protected, valid records; other IDs are ignored.
 /// </summary>
 internal void Resend(ZDOID id)
 {
  ZDO zdo;
  if (_protected.TryGetValue(id, out zdo) && zdo.IsValid()) ZDOMan.instance.ForceSendZDO(id);
 }
 internal void CommandRouted()
 {
  _commands++;
 }
 internal void WearPass()
 {
  _wearPasses++;
 }
 private long _wearPasses;
 private long _ownerLosses;
 private long _weatherGates;
 private long _wetOpportunities;
 private long _weatherSuppressedTotal;
 private readonly AccessTools.FieldRef<WearNTear, bool> _roof = NativeAccess.Field<WearNTear, bool>("m_haveRoof");
 private readonly AccessTools.FieldRef<WearNTear, int> _shield = NativeAccess.Field<WearNTear, int>("m_shieldChangeID");
 private readonly AccessTools.FieldRef<WearNTear, float> _rainTimer = NativeAccess.Field<WearNTear, float>("m_rainTimer");
 private readonly AccessTools.FieldRef<WearNTear, float> _creationTime = NativeAccess.Field<WearNTear, float>("m_createTime");
 private readonly AccessTools.FieldRef<WearNTear, float> _coverTimer = NativeAccess.Field<WearNTear, float>("m_updateCoverTimer");
 private readonly Func<WearNTear, float, bool> _shouldUpdate = NativeAccess.Method<Func<WearNTear, float, bool>>(typeof(WearNTear), "ShouldUpdate", new[] { typeof(float) });
 private readonly Func<WearNTear, bool> _underWater = NativeAccess.Method<Func<WearNTear, bool>>(typeof(WearNTear), "IsUnderWater", Array.Empty<Type>());
 private readonly Func<WearNTear, bool> _canBeRemoved = NativeAccess.Method<Func<WearNTear, bool>>(typeof(WearNTear), "CanBeRemoved", Array.Empty<Type>());
 private readonly Func<ZoneSystem, Vector3, bool> _createZones = NativeAccess.Method<Func<ZoneSystem, Vector3, bool>>(typeof(ZoneSystem), "CreateLocalZones", new[] { typeof(Vector3) });
 private readonly AccessTools.FieldRef<Piece, long> _creator = NativeAccess.Field<Piece, long>("m_creator");
 private readonly AccessTools.FieldRef<Piece, int> _creatorIndex = NativeAccess.Field<Piece, int>("m_creatorPlatformUserIDIndex");
 /// <summary>
 /// Prefab facts cached by prefab hash so Eligibility does not repeat component lookups;
 /// Eligibility stops adding entries at 4096.
 /// </summary>
 private readonly PrefabCatalog<(string Name,bool Structural,bool Static,bool NoRoofWear,float StoredHealth,bool BuildingCategory,bool Container)> _eligibility =
 PrefabRegistry.Current.Catalog<(string,bool,bool,bool,float,bool,bool)>("WeatherGuardController._eligibility");
 private readonly Dictionary<string,long> _decisions = new Dictionary<string,long>();
 private IEnumerator<bool> _processing;
 /// <summary>
 /// Must run while ZNet and ZDOMan exist: the hosting mode and manager are captured here, and
 /// Running later compares the captured manager with ZDOMan.instance.
 /// </summary>
 public WeatherGuardController(WeatherGuard module, ManualLogSource log, DebugLoggingPolicy debug, DebugLogLevel level, bool logWorldCreated, bool protectRain, bool protectUnderwater, string excludedPrefabs, HeimKit.Core.Players.IPlayerPresence presence, HeimKit.Core.Players.PlayerContextDiagnostics context = null, bool reuseSceneLists = true)
 {
  _observations = new HeimKit.Core.Scheduling.AdaptiveOperation(log, debug, "WeatherGuard", "observations", 32, HostedSliceMilliseconds, null);
  _confirmedPiece = WeatherDamageSuppressed;
  _context = context;
  _contextPolicy = debug;
  _presence = presence;
  _playerHosted = WorldSession.IsPlayerHosted(WorldSession.Identify(ZNet.instance));
  // Dedicated servers get a 2 ms maintenance budget; player-hosted games use the 0.5 ms hosted
  // budget.
  _maintenance = new HeimKit.Core.Scheduling.AdaptiveOperation(log, debug, "WeatherGuard", "protection_maintenance", 64, _playerHosted ? HostedSliceMilliseconds : 2d, null);
  _protectRain = protectRain;
  _protectUnderwater = protectUnderwater; _reuseSceneLists = reuseSceneLists;
  int invalidExcludedPrefabs;
		 // Invalid or over-limit entries are dropped and only counted, so one bad entry does not
		 // disable the other exclusions.
		 _excludedPrefabs = WeatherGuardRules.ParseExcludedPrefabs(excludedPrefabs, out invalidExcludedPrefabs);
  if (invalidExcludedPrefabs > 0) DiagnosticLog.Write(log, "WeatherGuard", "Ignored " + invalidExcludedPrefabs + " invalid or over-limit prefab exclusions. Review WeatherGuard.ExcludedPrefabs.", LogLevel.Warning);
	  _module = module; _log = log; _diagnostics = new WeatherGuardDiagnostics(log, debug, level, logWorldCreated);
		  _manager = ZDOMan.instance; _patches = new WeatherGuardPatches();
 }
 /// <summary>
 /// Order matters: verify native members, warn about unknown exclusions, publish Active, then build
 /// TerrainContext and install patches. If either of the last two throws, Dispose undoes the
 /// partial setup and the exception is rethrown.
 /// </summary>
 public void Install()
 {
  using (PerformanceStages.Measure("WeatherGuard", "hook_installation"))
  {
  HeimKit.Core.World.WorldObjectProvider.CheckLiveInstanceCompatibility();
  // Every reflected accessor is required; a single missing member aborts installation before any
  // patch is applied.
  if (_creator == null || _creatorIndex == null || _rainWet == null || _createZones == null || _roof == null || _shield == null || _rainTimer == null || _coverTimer == null || _creationTime == null || _shouldUpdate == null || _underWater == null || _canBeRemoved == null) throw new MissingMemberException("WeatherGuard terrain/instance/wear evidence APIs unavailable.");
  var missing = new List<string>();
foreach (var prefab in _excludedPrefabs)
    if (PrefabRegistry.Current.Prefab(prefab) == null) missing.Add(prefab);
  if (missing.Count > 0) DiagnosticLog.Write(_log, "WeatherGuard", missing.Count + " excluded prefab identifiers were not found. Review WeatherGuard.ExcludedPrefabs; matching remains exact.", LogLevel.Warning);
  // Active is set before the patches go in, and Dispose clears it again if either step fails.
  Active = this; try { _terrain = new HeimKit.Core.World.TerrainContext(); _patches.Install(); } catch { Dispose(); throw; }
  }
 }
 /// <summary>
 /// Rejects the change when both protections are currently off or both requested values are false,
 /// so this call can neither switch protection fully off nor revive it from fully off.
 /// </summary>
 internal bool SetProtection(bool rain, bool underwater)
 {
  if (!_protectRain && !_protectUnderwater) return false;
  if (!(rain || underwater)) return false;
  _protectRain = rain;
  _protectUnderwater = underwater;
  return true;
 }
 internal bool Protects(ZDOID id) { return Running && _protected.ContainsKey(id); }
 internal void Fail(Exception error) { _module.Fail(error); }
 /// <summary>
 /// With both protections on, the native decision stands; otherwise WeatherGuardRules combines it
 /// with the piece's native rain-wet flag and underwater state.
 /// </summary>
 internal bool SuppressWeather(WearNTear wear, bool native)
 {
  if (_protectRain && _protectUnderwater) return native;
  return WeatherGuardRules.SuppressWeatherDamage(native, _protectRain, _protectUnderwater, _rainWet(wear), _underWater(wear));
 }
 /// <summary>
 /// Native damage can only apply when the piece is removable and the NoBuildingFall global key is
 /// off; refusals are counted only when step diagnostics are on.
 /// </summary>
 internal bool WeatherDamageMayApply(WearNTear wear)
 {
  var valid = _canBeRemoved(wear) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildingFall);
  if (!valid && _diagnostics.StepsEnabled)
  {
   long seen;
   _decisions.TryGetValue("native_final_damage_disabled", out seen);
   _decisions["native_final_damage_disabled"] = seen + 1;
  }
  return valid;
 }
 internal string PiecePrefab(ZDO zdo)
 {
  var prefab = PrefabRegistry.Current.Prefab(zdo.GetPrefab());
  return prefab == null ? null : prefab.name;
 }
 /// <summary>
 /// Counts every confirmed prevention; player-context capture additionally requires the ID to be
 /// protected so its sector can be read.
 /// </summary>
 internal void WeatherDamageSuppressed(ZDOID id, string prefab = null)
 {
  _confirmedPreventions++;
  _diagnostics.WeatherDamageSuppressed(id, prefab);
  ZDO zdo;
  if (_context != null && _context.CaptureEnabled && !_contextPolicy.Suppressed && _protected.TryGetValue(id, out zdo)) _context.WeatherConfirmed(Time.unscaledTime, zdo.GetSector());
 }
 /// <summary>
 /// Reports the first native condition that blocks weather wear, in the order the checks run.
 /// Example: an unshielded piece past warmup at 40% health gives "health_at_or_below_half". With a
 /// rain timer of 100 s, a time of 150 s gives "waiting_wet_timer" (50 ≤ 60) and 170 s gives
 /// "native_conditions_met".
 /// </summary>
 internal void WearConditions(WearNTear wear, float time)
 {
  if (!_diagnostics.StepsEnabled) return;
  int changeId = _shield(wear);
  var underwater = _underWater(wear);
		  var blocker = !_shouldUpdate(wear, time) ? "waiting_warmup" :
 ShieldGenerator.IsInsideShieldCached(wear.transform.position, ref changeId) ? "shielded" :
 wear.GetHealthPercentage() <= 0.5f ? "health_at_or_below_half" :
 (!underwater && _roof(wear)) ? "native_cached_roof_covered" :
 (!underwater && !EnvMan.IsWet()) ? "native_environment_dry" :
 (_rainTimer(wear) == 0f ? "starting_wet_timer" :
 (time - _rainTimer(wear) <= 60f ? "waiting_wet_timer" : "native_conditions_met"));
  long seen;
  _decisions.TryGetValue(blocker, out seen);
  _decisions[blocker] = seen + 1;
 }
 /// <summary>
 /// Gate and bypass counters are kept for every call; the wet-opportunity analysis and rain
 /// tracking run only with debug diagnostics.
 /// </summary>
 internal void WeatherGate(WearNTear wear, bool branchBypassed, ZDO observedRecord = null)
 {
  _weatherGates++;
  if (branchBypassed) _weatherSuppressedTotal++;
  if (observedRecord != null && _context != null && _context.CaptureEnabled && !_contextPolicy.Suppressed) _context.WeatherGate(Time.unscaledTime, observedRecord.GetSector(), _rainWet(wear));
  if (!_diagnostics.DebugEnabled) return;
  int changeId = _shield(wear);
  // An opportunity needs no-roof wear enabled, health above half, no shield cover and a wet piece.
  var opportunity = wear.m_noRoofWear && wear.GetHealthPercentage() > 0.5f && !ShieldGenerator.IsInsideShieldCached(wear.transform.position, ref changeId) && wear.IsWet();
  if (opportunity) _wetOpportunities++;
  var zdo = wear.GetComponent<ZNetView>().GetZDO();
  if (opportunity) TrackRain(zdo, wear, "eligible");
  RainEvidence history;
  if (_rainEvidence.TryGetValue(zdo.m_uid, out history)) history.ObserveGate(Time.time, opportunity, branchBypassed);
 }
 /// <summary>
 /// Returns null unless debug is on and the piece is protected or eligible, with world-created
 /// pieces only when they are configured to be logged. Exposed pieces start rain tracking before
 /// sampling, so tracking is not limited by the sample rate.
 /// </summary>
 internal WearObservation BeginWear(WearNTear wear, ZNetView view, bool protectedPiece, float time)
 {
  if (!_diagnostics.DebugEnabled) return null;
  var zdo = view.GetZDO();
  var reason = Eligibility(zdo, ZNetScene.instance);
  if (!protectedPiece && reason != "world-created" && reason != "eligible") return null;
  if (reason == "world-created" && !_diagnostics.LogWorldCreatedItems) return null;
  var roof = _roof(wear);
  var underwater = _underWater(wear);
  var exposed = !roof || underwater;
  if (exposed) TrackRain(zdo, wear, reason);
  // The diagnostics sampler decides which wear passes are recorded; a refused sample returns null
  // and EndWear then only refreshes rain evidence.
  if (!_diagnostics.TryWearSample(Time.unscaledTime, zdo.m_uid.ToString(), protectedPiece, exposed)) return null;
  int changeId = _shield(wear);
  var shielded = ShieldGenerator.IsInsideShieldCached(wear.transform.position, ref changeId);
		  var observation = new WearObservation {
 Identity = Identity(zdo), Protected = protectedPiece, Owner = view.IsOwner(),
 Warmup = !_shouldUpdate(wear, time), Before = zdo.GetFloat(ZDOVars.s_health, wear.m_health),
 Fields = new Dictionary<string,object> {
 { "eligibility", reason },
 { "environment_wet", EnvMan.IsWet() },
 { "cached_roof", roof }, { "shielded", shielded }, { "underwater", underwater },
 { "native_health_fraction", wear.GetHealthPercentage() }, { "removable", _canBeRemoved(wear) },
 { "no_building_fall", ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildingFall) }
 }
};
  if (_diagnostics.VerboseAfterNormalEnabled)
  {
   var fields = observation.Fields;
   fields["native_rain_wet"] = _rainWet(wear);
   // Labels who processes the piece: this server if it owns the view, "none" for owner 0,
   // otherwise a client.
   fields["processor"] = view.IsOwner() ? "server" : (zdo.GetOwner() == 0L ? "none" : "client");
   fields["server_environment"] = EnvMan.instance == null || EnvMan.instance.GetCurrentEnvironment() == null ? null : EnvMan.instance.GetCurrentEnvironment().m_name;
  GameObject ignoredRoofSupport;
  fields["fresh_roof"] = WearNTear.RoofCheck(wear.transform, wear.transform.position, out ignoredRoofSupport, wear.m_roofCheckOffset);
   fields["cover_timer_s"] = _coverTimer(wear);
   // Remaining warmup is 30 s minus the piece's age, floored at zero; created at 10 s and observed
   // at 25 s leaves 15 s.
   fields["warmup_remaining_s"] = Math.Max(0f, 30f - (time - _creationTime(wear)));
   fields["maximum_health"] = wear.m_health;
   fields["native_rain_timer_start_game_s"] = _rainTimer(wear);
   fields["game_time_s"] = time;
  }
  return observation;
 }
 /// <summary>
 /// Refreshes rain evidence even when no sample was taken, then reports health after the pass, or
 /// null when the view is gone.
 /// </summary>
 internal void EndWear(WearNTear wear, WearObservation observation, Exception error)
 {
  if (!_diagnostics.DebugEnabled) return;
  var view = wear.GetComponent<ZNetView>();
  RainEvidence history;
  if (_diagnostics.DebugEnabled && view != null && view.IsValid() && _rainEvidence.TryGetValue(view.GetZDO().m_uid, out history)) UpdateRain(view.GetZDO(), wear, history);
  if (observation == null) return;
  _diagnostics.Wear(observation, view == null || !view.IsValid() ? (float?)null : view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health), error != null, error);
 }
 /// <summary>
 /// Counts native commands on protected pieces whenever this is called; an observation is returned
 /// only if diagnostics grant a command reservation.
 /// </summary>
 internal WearObservation BeginCommand(WearNTear wear, string method)
 {
  var view = wear.GetComponent<ZNetView>();
  if (view == null || !view.IsValid() || !Protects(view.GetZDO().m_uid)) return null;
  _nativeCommands++;
  if (!_diagnostics.ReserveCommand(Time.unscaledTime)) return null;
  var zdo = view.GetZDO();
  return new WearObservation { Protected = true, Owner = view.IsOwner(), Identity = Identity(zdo), Fields = new Dictionary<string,object> { { "command", method }, { "processor", view.IsOwner() ? "server" : "client" } }, Before = zdo.GetFloat(ZDOVars.s_health, wear.m_health) };
 }
 /// <summary>
 /// Same completion path as EndWear, reported as a command rather than a wear pass.
 /// </summary>
 internal void EndCommand(WearNTear wear, WearObservation observation, Exception error)
 {
  if (!_diagnostics.DebugEnabled) return;
  var view = wear.GetComponent<ZNetView>();
  RainEvidence rain;
  if (_diagnostics.DebugEnabled && view != null && view.IsValid() && _rainEvidence.TryGetValue(view.GetZDO().m_uid, out rain)) UpdateRain(view.GetZDO(), wear, rain);
  if (observation == null) return;
  _diagnostics.Command(observation, view == null || !view.IsValid() ? (float?)null : view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health), error != null, error);
 }
 /// <summary>
 /// Counts support passes only on protected pieces whose view this server owns.
 /// </summary>
 internal void SupportPass(WearNTear wear)
 {
  var view = wear.GetComponent<ZNetView>();
  if (view != null && view.IsValid() && view.IsOwner() && Protects(view.GetZDO().m_uid)) _supportPasses++;
 }
 private Dictionary<string,object> Identity(ZDO zdo)
 {
  var prefab = PrefabRegistry.Current.Prefab(zdo.GetPrefab());
  return new Dictionary<string,object> { { "object", zdo.m_uid.ToString() },
 { "prefab", prefab == null ? null : prefab.name }, { "pos", zdo.GetPosition() } };
 }
 /// <summary>
 /// Starts from the identity fields and adds each pair in order, so a later pair with the same name
 /// overwrites an earlier one.
 /// </summary>
 private Dictionary<string,object> Fields(ZDO zdo, params (string Name,object Value)[] values)
 {
  var result = Identity(zdo);
  foreach (var value in values) result[value.Name] = value.Value;
  return result;
 }
 /// <summary>
 /// NaN is the default, so a record without stored health reports "unknown_or_nan" instead of a
 /// number.
 /// </summary>
 private static string ObservedHealth(ZDO zdo)
 {
  var value = zdo.GetFloat(ZDOVars.s_health, float.NaN);
  return float.IsNaN(value) ? "unknown_or_nan" : value.ToString(CultureInfo.InvariantCulture);
 }
 /// <summary>
 /// Missing keys start at zero, so the first call for a reason stores 1.
 /// </summary>
 private static void Count(Dictionary<string,int> counts, string reason)
 {
  int current;
  counts.TryGetValue(reason, out current);
  counts[reason] = current + 1;
 }
 /// <summary>
 /// Tracks at most three pieces per eligibility role, and only "eligible" or "world-created"
 /// pieces; a tracked piece is never replaced by a second entry.
 /// </summary>
 private void TrackRain(ZDO zdo, WearNTear wear, string reason)
 {
  if (reason == "world-created" && !_diagnostics.LogWorldCreatedItems) return;
  if (_rainEvidence.ContainsKey(zdo.m_uid) || (reason != "eligible" && reason != "world-created")) return;
  int count = 0;
  var first = ZDOID.None;
  foreach (var pair in _rainEvidence)
  {
   if (pair.Value.Eligibility != reason) continue;
   count++;
   first = pair.Key;
  }
  // With three entries already in the role, only the most recent player candidate gets in,
  // evicting the matching entry last seen during the enumeration above.
  if (count >= 3) { if (reason != "eligible" || zdo.m_uid != _recentPlayerCandidate) return; _rainEvidence.Remove(first); }
  var health = zdo.GetFloat(ZDOVars.s_health, wear.m_health);
		  var history = new RainEvidence { Identity = Identity(zdo), Eligibility = reason, Started = Time.unscaledTime,
 FirstHealth = health, MaximumHealth = wear.m_health, Health = health, MinimumHealth = health,
 Owner = zdo.GetOwner(), Protected = Protects(zdo.m_uid), Creator = zdo.GetLong(ZDOVars.s_creator, 0L) };
  _rainEvidence.Add(zdo.m_uid, history);
  UpdateRain(zdo, wear, history);
 }
 private void UpdateRain(ZDO zdo, WearNTear wear, RainEvidence history)
 {
  history.ObserveState(zdo.GetFloat(ZDOVars.s_health, wear.m_health), zdo.GetOwner(), Protects(zdo.m_uid), zdo.GetLong(ZDOVars.s_creator, 0L));
  // The first failing condition wins: protected, then a non-eligible role, then terrain, then
  // surrounding objects, then the protected cap; otherwise the piece is waiting for the next
  // acquisition pass.
  history.ProtectionReason = history.Protected ? "eligible" :
 (history.Eligibility != "eligible" ? history.Eligibility :
 (!TerrainReady(zdo, ZoneSystem.instance) ? "waiting_terrain" :
 (!ContextReady(zdo, ZNetScene.instance, ZoneSystem.instance) ? "waiting_objects" :
 (_protected.Count >= WeatherGuardRules.MaximumProtected ? "capacity_limit" : "awaiting_acquisition"))));
  int changeId = _shield(wear);
  history.Fields = new Dictionary<string,object> {
 { "native_rain_wet", _rainWet(wear) },
 { "processor", zdo.GetOwner() == ServerId ? "server" : (zdo.GetOwner() == 0L ? "none" : "client") },
 { "cached_roof", _roof(wear) }, { "cover_timer", _coverTimer(wear) },
	 { "piece_biome", Biome(zdo.GetPosition()) },
 { "environment_wet", EnvMan.IsWet() },
 { "server_environment", EnvMan.instance == null || EnvMan.instance.GetCurrentEnvironment() == null ? null : EnvMan.instance.GetCurrentEnvironment().m_name },
 { "underwater", _underWater(wear) },
 { "shielded", ShieldGenerator.IsInsideShieldCached(wear.transform.position, ref changeId) },
 { "health_above_half", wear.GetHealthPercentage() > 0.5f },
 { "removable", _canBeRemoved(wear) }, { "no_building_fall", ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildingFall) },
 { "warmup", !_shouldUpdate(wear, Time.time) },
 { "warmup_remaining_s", Math.Max(0f, 30f - (Time.time - _creationTime(wear))) }
 };
  // If no gate has been seen for more than 10 s, the wet accumulation restarts so an old wet
  // streak is not carried into a new one.
  if (history.LastGateTime >= 0f && (Time.time - history.LastGateTime) > 10f) { history.WetSeconds = 0f; history.LastGateTime = -1f; }
 }
 /// <summary>
 /// Iterator run through QueueObservations. It first drops tracked pieces whose record vanished,
 /// left the near set or changed role, and refreshes the rest from the live instance when one
 /// exists. When world-created logging is on it then roof-probes near records in rotation.
 /// </summary>
 private IEnumerable<bool> RefreshRainEvidence(ZNetScene scene)
 {
  if (!_diagnostics.DebugEnabled) yield break;
  var stale = _staleDebug; stale.Clear();
  foreach (var pair in _rainEvidence)
  {
   var zdo = _manager.GetZDO(pair.Key);
   if (zdo == null || !zdo.IsValid() || !_nearIds.Contains(pair.Key))
   {
    _diagnostics.Record(Time.unscaledTime, "rain ended", () => ("Rain tracking ended", new Dictionary<string,object> {
 { "object", pair.Key.ToString() }, { "reason", zdo == null ? "missing_world_record" : (!zdo.IsValid() ? "invalid_world_record" : "outside_retained_region") }, { "last_health", pair.Value.Health }, { "minimum_health", pair.Value.MinimumHealth } }));
    stale.Add(pair.Key); continue;
   }
   var currentEligibility = Eligibility(zdo, scene);
   if (currentEligibility != pair.Value.Eligibility)
   {
    _diagnostics.Record(Time.unscaledTime, "rain ended", () => ("Rain tracking role changed", new Dictionary<string,object> {
 { "object", pair.Key.ToString() }, { "previous_eligibility", pair.Value.Eligibility }, { "eligibility", currentEligibility }, { "last_health", pair.Value.Health }, { "minimum_health", pair.Value.MinimumHealth } }));
    stale.Add(pair.Key); continue;
   }
		   var instance = scene.FindInstance(zdo);
  WearNTear wear;
   if (instance != null && instance.TryGetComponent(out wear)) UpdateRain(zdo, wear, pair.Value);
   else
   {
    // Without a loaded instance only the record can be read, so the wet state is reset and the
    // reason is reported as waiting for an instance.
    pair.Value.ObserveState(zdo.GetFloat(ZDOVars.s_health, pair.Value.MaximumHealth), zdo.GetOwner(), Protects(zdo.m_uid), zdo.GetLong(ZDOVars.s_creator, 0L));
    pair.Value.WetSeconds = 0f; pair.Value.LastGateTime = -1f; pair.Value.ProtectionReason = pair.Value.Eligibility == "eligible" ? "waiting_instance" : pair.Value.Eligibility;
    pair.Value.Fields = new Dictionary<string,object> { { "server_instance", false }, { "native_conditions", null } };
   }
  }
  // Removal is deferred to here because changing the dictionary while enumerating it would throw.
  foreach (var id in stale) _rainEvidence.Remove(id);
  if (!_diagnostics.LogWorldCreatedItems) yield break;
  // Stops after one full lap of _near or after ProbeLimitPerScan roof probes, whichever comes
  // first, yielding every 32 visits.
  for (int probes = 0, visited = 0; visited < _near.Count && probes < WeatherGuardExposureTracking.ProbeLimitPerScan; visited++)
  {
   if ((visited & 31) == 0) yield return true;
   // _near can be cleared between slices, so the count is rechecked before the modulo.
   if (_near.Count == 0) yield break;
   _rainProbeCursor %= _near.Count;
   var zdo = _near[_rainProbeCursor++];
   var currentEligibility = Eligibility(zdo, scene);
   if (currentEligibility == "world-created" && _diagnostics.LogWorldCreatedItems)
   {
    var instance = scene.FindInstance(zdo);
    WearNTear wear;
    if (instance == null || !instance.TryGetComponent(out wear)) continue;
    probes++;
    GameObject support;
    var roof = WearNTear.RoofCheck(wear.transform, wear.transform.position, out support, wear.m_roofCheckOffset);
    if (!roof) TrackRain(zdo, wear, currentEligibility);
    RainEvidence evidence;
    if (_rainEvidence.TryGetValue(zdo.m_uid, out evidence))
    {
     evidence.FreshRoof = roof;
     evidence.FreshRoofAt = Time.unscaledTime;
    }
   }
  }
 }
 private static string Biome(Vector3 position)
 {
  return WorldGenerator.instance == null ? "unknown" : WorldGenerator.instance.GetBiome(position).ToString();
 }
 /// <summary>
 /// Two passes. The first collects near eligible IDs and the subset this server protects and owns,
 /// which the tracker retains. The second roof-probes up to ProbeLimitPerScan pieces in rotation,
 /// yielding before every visit because each probe is a native roof check.
 /// </summary>
 private IEnumerable<bool> RefreshExposure(ZNetScene scene, float now)
 {
  var managed = _managedExposure; managed.Clear();
  _eligibleExposure.Clear();
  int visitedEligible = 0;
  foreach (var id in _probeIds)
  {
   // Yields on the 1st, 33rd, 65th visit and so on.
   if ((visitedEligible++ & 31) == 0) yield return true;
   var zdo = _manager.GetZDO(id);
   if (zdo == null || !zdo.IsValid() || !_nearIds.Contains(id)) continue;
   _eligibleExposure.Add(id);
   var instance = scene.FindInstance(zdo);
   if (Protects(zdo.m_uid) && instance != null && instance.IsValid() && instance.IsOwner()) managed.Add(zdo.m_uid);
  }
  // Lets the tracker discard entries for pieces no longer near or eligible before new observations
  // arrive.
  _exposure.Retain(_eligibleExposure, managed);
  for (int probes = 0, visited = 0; visited < _probeIds.Count && probes < WeatherGuardExposureTracking.ProbeLimitPerScan; visited++)
  {
   yield return true;
   _exposureProbeCursor %= _probeIds.Count;
   var id = _probeIds[_exposureProbeCursor++];
   var zdo = _manager.GetZDO(id);
   if (zdo == null || !zdo.IsValid() || !_nearIds.Contains(id)) continue;
   var instance = scene.FindInstance(zdo);
   WearNTear wear;
   if (instance == null || !instance.IsValid() || !ContextReady(zdo, scene, ZoneSystem.instance) || !instance.TryGetComponent(out wear)) continue;
   probes++;
   GameObject support;
   var roof = WearNTear.RoofCheck(wear.transform, wear.transform.position, out support, wear.m_roofCheckOffset);
   var underwater = _underWater(wear);
   // The tracker receives the fresh roof result and the native cached roof flag together, so both
   // can be compared.
   _exposure.Observe(zdo.m_uid, roof, underwater, managed.Contains(zdo.m_uid), _roof(wear), Biome(zdo.GetPosition()), Time.unscaledTime);
   if (!roof && _diagnostics.DebugEnabled) TrackRain(zdo, wear, "eligible");
   RainEvidence evidence;
   if (_rainEvidence.TryGetValue(zdo.m_uid, out evidence))
   {
    evidence.FreshRoof = roof;
    evidence.FreshRoofAt = Time.unscaledTime;
   }
  }
 }
 /// <summary>
 /// The first call tears down the iterators, selections and regions and queues every protected ID.
 /// Each call then releases up to 16 queued IDs, stopping early once 0.5 ms has passed. For
 /// example, 40 protected pieces need at least three ticks.
 /// </summary>
 private void SuspendForBattle()
 {
  if (!_battleSuspended)
  {
   _battleSuspended = true;
   if (_processing != null) _processing.Dispose();
   _processing = null;
   if (_probes != null) _probes.Dispose();
   _probes = null;
   if (_terrain != null) _terrain.Clear();
   if (_context != null) _context.Weather.Clear();
   if (_readiness != null) _readiness.Dispose();
   _readiness = null;
   if (_sceneSelection != null) _sceneSelection.Dispose();
   _sceneSelection = null;
   _positions.Clear(); _regions.Clear(); _sceneStale = true;
   _release.Clear(); _release.AddRange(_protected.Keys);
   _diagnostics.PollPreventionRollup();
  }
  long started = System.Diagnostics.Stopwatch.GetTimestamp();
  for (int processed = 0; processed < 16 && _release.Count > 0; processed++)
  {
   int last = _release.Count - 1;
   var id = _release[last]; _release.RemoveAt(last);
   ZDO zdo;
   // Ownership is handed back only while the server still owns a matching, valid record; otherwise
   // the entry is just forgotten.
   if (_protected.TryGetValue(id, out zdo) && zdo.IsValid() && zdo.m_uid == id && zdo.GetOwner() == ServerId) Release(id);
   else _protected.Remove(id);
   // Stopwatch ticks converted to milliseconds against the hosted slice budget.
   if ((System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency >= HostedSliceMilliseconds) break;
  }
 }
 /// <summary>
 /// Keeps draining the battle release queue until it is empty, even after the battle ends.
 /// Processing resumes in recovery mode, then a new cycle starts at most when the scheduler's 1 s
 /// processing check is due.
 /// </summary>
 public void Tick(float now)
 {
  // Processing does not resume until the battle is over and every queued release has been done.
  if (ModuleScheduler.Current.Battle.Active || (_battleSuspended && _release.Count > 0))
  {
   SuspendForBattle();
   return;
  }
  if (_battleSuspended)
  {
   _battleSuspended = false;
   _recovering = true;
  }
  HeimKit.Core.World.TerrainContext.ThrowIfFailed();
   _diagnostics.PollPreventionRollup();
  {
   // The mask check runs before the selections are ensured, because a mask change disposes them
   // and they must be recreated for this tick.
   using (PerformanceStages.Measure("WeatherGuard", "selection_setup")) { RefreshContextMask(); EnsureSelections(); }
   if (_processing == null && ModuleScheduler.Current.Due(this, "processing", now, 1f))
   {
    _cycleStarted = now;
    _cycleSlices = 0;
    _processing = Process(now).GetEnumerator();
   }
   // A finished cycle disposes its iterator and ends recovery. On an exception the iterator is
   // disposed and cleared before rethrowing, so the next tick starts a fresh cycle.
   if (_processing != null) using (PerformanceStages.Measure("WeatherGuard", "protection_slice"))
	  try
	  { _cycleSlices++; using (var maintenanceSlice = _candidateScanStarted ? _maintenance.Begin(now) : null) { if (WorkSlice.Advance(_processing, _playerHosted ? HostedSliceMilliseconds : 2d, _recovering ? 1 : 64, null, maintenanceSlice)) { _processing.Dispose(); _processing = null; _recovering = false; } } }
	  catch { if (_processing != null) _processing.Dispose(); _processing = null; throw; } // dispose the iterator on failure
   // Diagnostic probes run separately from processing, on their own 0.03 s cadence with a 0.5 ms,
   // 32-step slice.
   if (_probes != null && _observations.Due(this, now, 0.03f))
   {
    using (PerformanceStages.Measure("WeatherGuard", "observation_slice"))
    using (var observation = _observations.Begin(now))
    try { if (WorkSlice.Advance(_probes, 0.5, 32, null, observation)) { _probes.Dispose(); _probes = null; } }
    catch { if (_probes != null) _probes.Dispose(); _probes = null; throw; }
   }
   if (!_contextPolicy.Suppressed) PerformanceStages.ArrivalProgress("WeatherGuard.protection", now, _processing == null ? 0 : 1, _processing != null);
  }
 }
 /// <summary>
 /// Recreates the scene subscription and the sector readiness tracker after RefreshContextMask,
 /// battle suspension or Dispose has discarded them.
 /// </summary>
 private void EnsureSelections()
 {
  if (_sceneSelection == null) _sceneSelection = WorldObjectProvider.Current.Subscribe("WeatherGuard", SceneRequired, ScanKind.NearbyAndDistant);
  if (_readiness == null) _readiness = new HeimKit.Core.World.SectorReadiness(WorldObjectProvider.Current, "WeatherGuard",
 record => ContextDependency(record),
 record => HeimKit.Core.World.SceneInstances.BindingValid(record, ZNetScene.instance.FindInstance(record)));
 }
 /// <summary>
 /// A nearby record counts toward sector readiness only if it is valid and its prefab needs
 /// context.
 /// </summary>
 private bool ContextDependency(ZDO record) { return record.IsValid() && RequiresContext(record, ZNetScene.instance); }
 /// <summary>
 /// Does nothing while a probe run is pending, debug is off or combat is active. The IDs are
 /// snapshotted now, restricted to eligible pieces still in the near set, so later changes to
 /// _eligiblePieces do not affect the running probes.
 /// </summary>
 private void QueueObservations(float now)
 {
  if (_probes != null || !_diagnostics.DebugEnabled || ModuleScheduler.Current.Combat.Active(now)) return;
  _probeIds.Clear();
  foreach (var zdo in _eligiblePieces)
   if (zdo.IsValid() && _nearIds.Contains(zdo.m_uid)) _probeIds.Add(zdo.m_uid);
  _probes = Observe().GetEnumerator();

  // Exposure probes run only with step diagnostics and always before rain evidence. Each inner
  // enumerator is disposed in a finally block, so disposing _probes part-way also disposes the
  // inner enumerator.
  IEnumerable<bool> Observe()
  {
   if (_diagnostics.StepsEnabled)
   {
    var enumerator = RefreshExposure(ZNetScene.instance, now).GetEnumerator();
    try { while (enumerator.MoveNext()) yield return enumerator.Current; }
    finally { enumerator.Dispose(); }
   }
   var rainEnumerator = RefreshRainEvidence(ZNetScene.instance).GetEnumerator();
   try { while (rainEnumerator.MoveNext()) yield return rainEnumerator.Current; }
   finally { rainEnumerator.Dispose(); }
  }
 }
 private void RecordOwner(float now, ZDO zdo)
 {
  _diagnostics.Record(now, "ownership", () => ("Owner change observed; server ownership reasserted; cause unknown", Fields(zdo,
 ("observed_owner", zdo.GetOwner()), ("server_owner", ServerId))));
 }
 private void RecordEligibility(float now, ZDO zdo, string previous, string reason)
 {
  _diagnostics.Record(now, "discovery", () => ("Eligibility changed", Fields(zdo, ("previous_eligibility", previous), ("eligibility", reason))));
 }
 private void RecordDiscovery(float now, ZDO zdo, string reason)
 {
  _diagnostics.Record(now, _candidateScanStarted ? "discovery" : "initial discovery", () => ("Structural candidate first observed; creation time unknown",
 Fields(zdo, ("eligibility", reason), ("discovery", _candidateScanStarted ? "later_scan" : "initial_scan"))));
 }
 private void RecordExclusion(float now, ZDO zdo, string reason)
 {
  _diagnostics.Record(now, "eligibility", () => ("Excluded from protection",
 Fields(zdo, ("reason", reason), ("stored_health", ObservedHealth(zdo)))));
 }
 private void RecordContext(float now, ZDO zdo, bool instanceReady,
 bool terrainReady, bool objectsReady, ZoneSystem zones, ZNetScene scene)
 {
  _diagnostics.Record(now, "context", () => {
   var fields = Fields(zdo, ("instance_loaded", instanceReady), ("terrain_loaded", terrainReady),
 ("surrounding_objects_loaded", objectsReady), ("locations_generated", zones.LocationsGenerated));
   if (_diagnostics.VerboseAfterNormalEnabled) foreach (var entry in ContextBlocker(zdo, scene, zones)) fields[entry.Key] = entry.Value;
   return ("Waiting for server context", fields);
  });
 }
 /// <summary>
 /// Dictionaries are copied into the status snapshot, so later counter changes do not alter a
 /// report already built.
 /// </summary>
 private void ReportStatus(float now, bool limited) {
  if (!_diagnostics.SummaryReady(now)) return;
  _diagnostics.Report(now, () => new WeatherGuardStatus {
 RainProtection = _protectRain, UnderwaterProtection = _protectUnderwater, Protected = _protected.Count, Eligible = _eligible, Waiting = _waiting,
 WaitingTerrain = _waitingTerrain, WaitingInstance = _waitingInstance, WaitingObjects = _waitingObjects,
 Regions = _regions.Count, Nearby = _near.Count, Distant = _distant.Count,
 Acquired = _acquired, Released = _released, BlockedData = _blockedData, BlockedOwner = _blockedOwner,
 BlockedBroadcast = _blockedBroadcast, Commands = _commands, WearPasses = _wearPasses, Limited = limited,
 Peers = _peers, ReadyPeers = _readyPeers, CharacterWaits = _characterWaits,
 Exclusions = new Dictionary<string,int>(_exclusions), ReleaseReasons = new Dictionary<string,int>(_releaseReasons), ReleaseTotals = new Dictionary<string,int>(_releaseTotals), OwnerLosses = _ownerLosses,
 WeatherGates = _weatherGates, WetOpportunities = _wetOpportunities,
 Decisions = new Dictionary<string,long>(_decisions), WeatherSuppressed = _weatherSuppressedTotal,
 ConfirmedPreventions = _confirmedPreventions, NativeCommands = _nativeCommands,
 SupportPasses = _supportPasses, CycleSeconds = _cycleSeconds, CycleSlices = _completedSlices,
 CompletedCycles = _completedCycles,
 ContextChecks = _readiness == null ? 0L : _readiness.Checks, ContextReuses = _readiness == null ? 0L : _readiness.Reuses,
	 SceneListBuilds = _sceneBuilds, SceneListReuses = _sceneReuses, SceneCandidates = _sceneCandidates, ProbePending = _probes != null
  }, () => _rainEvidence.Values, ProtectionStatus, () => {
  var result = _exposure.Counts(_eligible, now);
  result["player_biomes"] = string.Join(",", _playerBiomes.Select(pair => pair.Key + ":" + pair.Value).ToArray());
		  result["server_environment"] = EnvMan.instance == null || EnvMan.instance.GetCurrentEnvironment() == null ? null : EnvMan.instance.GetCurrentEnvironment().m_name;
		  result["server_environment_wet"] = EnvMan.IsWet();
		  int skipped;
  result["weather_immune_skipped"] = _exclusions.TryGetValue("weather immune", out skipped) ? skipped : 0;
  return result;
 });
 }
 /// <summary>
 /// Before the first scan, or with no regions, only the header fields are filled. Otherwise every
 /// near record is classified by eligibility, loaded state and the first blocking condition.
 /// </summary>
 internal CoverageSnapshot Coverage(float now)
 {
  var snapshot = new CoverageSnapshot {
 State = _regions.Count == 0 ? "no_ready_player_regions" : "ready",
 Observed = _lastScopeScan >= 0f && _regions.Count > 0,
 ScanAge = _lastScopeScan < 0f ? (float?)null : Math.Max(0f, now - _lastScopeScan),
 Regions = _regions.Count, NearbyRecords = _near.Count, DistantRecords = _distant.Count, Limited = _scopeLimited,
 RainEnabled = _protectRain, UnderwaterEnabled = _protectUnderwater
};
  if (!snapshot.Observed) return snapshot;
  foreach (var zdo in _near)
  {
   var reason = Eligibility(zdo, ZNetScene.instance);
   var instance = ZNetScene.instance.FindInstance(zdo);
   var loaded = instance != null && instance.IsValid();
   bool terrain = reason == "eligible" && TerrainReady(zdo, ZoneSystem.instance);
   var context = terrain && ContextReady(zdo, ZNetScene.instance, ZoneSystem.instance);
   var protectedOwned = loaded && context && Protects(zdo.m_uid) && instance.IsOwner();
   // Terrain is checked before objects and the protected cap, so a piece with unloaded terrain is
   // never reported as waiting on ownership.
   var blocker = !terrain ? "waiting_terrain" :
 (!context ? "waiting_objects" :
 (_protected.Count >= WeatherGuardRules.MaximumProtected ? "capacity_limit" : "waiting_server_ownership"));
   snapshot.Add(reason, protectedOwned, loaded, blocker);
  }
  return snapshot;
 }
 /// <summary>
 /// Lazily yields one entry per near piece in a reportable role; pieces with creator 0 are counted
 /// as world-created and skipped unless world-created logging is on.
 /// </summary>
 private IEnumerable<ProtectionObservation> ProtectionStatus()
 {
  foreach (var zdo in _near)
  {
   var reason = Eligibility(zdo, ZNetScene.instance);
   if (reason != "eligible" && reason != "world-created"
 && reason != "excluded_prefab" && reason != "weather_protection_disabled") continue;
   var worldCreated = zdo.GetLong(ZDOVars.s_creator, 0L) == 0L;
   if (worldCreated && !_diagnostics.LogWorldCreatedItems) continue;
   var protectedPiece = Protects(zdo.m_uid);
   var currentReason = reason != "eligible" ? reason :
 (protectedPiece ? "eligible" :
 (ZNetScene.instance.FindInstance(zdo) == null ? "waiting_instance" :
 (!TerrainReady(zdo, ZoneSystem.instance) ? "waiting_terrain" :
 (!ContextReady(zdo, ZNetScene.instance, ZoneSystem.instance) ? "waiting_objects" :
 (_protected.Count >= WeatherGuardRules.MaximumProtected ? "capacity_limit" : "awaiting_acquisition")))));
		  yield return new ProtectionObservation { Identity = Identity(zdo), Protected = protectedPiece,
 RainProtection = _protectRain, UnderwaterProtection = _protectUnderwater,
 Reason = currentReason, Origin = worldCreated ? "world_created" : "player_built" };
  }
 }
 /// <summary>
 /// Resolves prefab facts from the cache or the prefab's components, then lets WeatherGuardRules
 /// pick the reason from creator, persistence, static position, no-roof wear, stored health,
 /// category, container, exclusions and the protection flags. Returns "eligible" when none applies.
 /// </summary>
 private string Eligibility(ZDO zdo, ZNetScene scene)
 {
  if (!zdo.IsValid()) return "invalid world data";
  var prefabHashCode = zdo.GetPrefab(); (string Name,bool Structural,bool Static,bool NoRoofWear,float StoredHealth,bool BuildingCategory,bool Container) facts;
  if (!_eligibility.TryGetValue(prefabHashCode, out facts))
  {
   var prefab = PrefabRegistry.Current.Prefab(prefabHashCode);
   if (prefab == null) return "missing prefab";
   var piece = PrefabRegistry.Component<Piece>(prefab); var wear = PrefabRegistry.Component<WearNTear>(prefab);
   // A prefab counts as structural only with both a Piece and a WearNTear. The BuildingCategory flag is set
   // for workbench, stonecutter and feast categories.
   facts = (prefab.name, piece != null && wear != null,
 wear != null && wear.m_staticPosition, wear != null && wear.m_noRoofWear,
 wear == null ? 0f : wear.m_health,
 piece != null && (piece.m_category == Piece.PieceCategory.BuildingWorkbench || piece.m_category == Piece.PieceCategory.BuildingStonecutter ||
 piece.m_category == Piece.PieceCategory.Feasts),
 PrefabRegistry.Component<Container>(prefab) != null);
  // Past 4096 cached prefabs, new facts are still computed and used but not stored.
  if (_eligibility.Count < 4096) _eligibility[prefabHashCode] = facts;
  }
  if (!facts.Structural) return "not a wear piece";
  // Stored health falls back to the prefab's maximum health when the record carries none.
  var reason = WeatherGuardRules.SelectionReason(WeatherGuardRules.Exclusion(zdo.GetLong(ZDOVars.s_creator, 0L), zdo.Persistent,
 facts.Static, facts.NoRoofWear, zdo.GetFloat(ZDOVars.s_health, facts.StoredHealth), facts.BuildingCategory, facts.Container), facts.Name, _excludedPrefabs,
 _protectRain, _protectUnderwater);
  return reason;
 }
 /// <summary>
 /// Returns the first blocker found: an unloaded sector in the 3×3 block around the piece, then a
 /// nearby record that needs context but has no instance. If neither is found,
 /// "not_found_in_sample" is returned.
 /// </summary>
 private Dictionary<string,object> ContextBlocker(ZDO zdo, ZNetScene scene, ZoneSystem zones)
 {
  var center = zdo.GetSector();
  for (int x = center.x - 1; x <= center.x + 1; x++)
   for (int z = center.y - 1; z <= center.y + 1; z++)
    if (!zones.IsZoneLoaded(new Vector2s(x, z))) return new Dictionary<string,object> { { "missing_terrain_sector", x + "," + z } };
  var candidates = new List<ZDO>();
  WorldObjectProvider.Current.For("WeatherGuard").Query(center, new SimulationDistance(1, 0, false), candidates);
  foreach (var candidate in candidates)
  {
   var prefab = PrefabRegistry.Current.Prefab(candidate.GetPrefab());
   if (prefab != null && RequiresContext(candidate, scene) && scene.FindInstance(candidate) == null)
    return new Dictionary<string,object>
 { { "missing_object", candidate.m_uid.ToString() }, { "missing_prefab", prefab.name },
 { "missing_pos", candidate.GetPosition() }, { "missing_persistent", candidate.Persistent },
 { "prefab_colliders", PrefabRegistry.Children<Collider>(prefab, true).Length }, { "prefab_rigidbodies", PrefabRegistry.Children<Rigidbody>(prefab, true).Length },
 { "prefab_wear_piece", PrefabRegistry.Component<WearNTear>(prefab) != null }, { "retained_near", _nearIds.Contains(candidate.m_uid) },
 { "retained_distant", _distantIds.Contains(candidate.m_uid) } };
  }
  return new Dictionary<string,object> { { "missing_dependency", "not_found_in_sample" } };
 }
 /// <summary>
 /// All nine sectors centred on the piece's sector must be loaded. For sector (5,-2) that means x
 /// 4..6 and z -3..-1. The result is reused for other pieces in the same sector during this frame.
 /// </summary>
 private bool TerrainReady(ZDO zdo, ZoneSystem zones)
 {
  if (_terrainFrame != Time.frameCount) { _terrainChecks.Clear(); _terrainFrame = Time.frameCount; }
  Vector2s zone = zdo.GetSector(); bool result;
  if (_terrainChecks.TryGetValue(zone, out result)) return result;
  for (int x = zone.x - 1; x <= zone.x + 1; x++)
   for (int z = zone.y - 1; z <= zone.y + 1; z++)
    if (!zones.IsZoneLoaded(new Vector2s(x, z))) { _terrainChecks[zone] = false; return false; }
  _terrainChecks[zone] = true;
  return true;
 }
 /// <summary>
 /// The mask refresh can dispose _readiness, so EnsureSelections must follow it before _readiness
 /// is used.
 /// </summary>
 private bool ContextReady(ZDO zdo, ZNetScene scene, ZoneSystem zones)
 {
  RefreshContextMask();
  EnsureSelections();
  return TerrainReady(zdo, zones) && _readiness.Ready(zdo.GetSector());
 }
 /// <summary>
 /// Classifies a prefab once per context mask from whether any child collider's layer is in the
 /// mask, whether the wear piece provides support, and whether it is a shield generator. Unknown
 /// prefabs are not cached and return false.
 /// </summary>
 private bool RequiresContext(ZDO zdo, ZNetScene scene)
 {
  int observedMask = _classifiedContextMask;
  int prefabHashCode = zdo.GetPrefab();
  bool result;
  if (_contextPrefabs.TryGetValue(prefabHashCode, out result)) return result;
  var prefab = PrefabRegistry.Current.Prefab(prefabHashCode);
  if (prefab == null) return false;
		  int colliderOverlaps = 0;
  foreach (var collider in PrefabRegistry.Children<Collider>(prefab, true))
  {
   if (collider != null && WeatherGuardRules.ColliderUsesContextMask(collider.gameObject.layer, observedMask))
   { colliderOverlaps = 1; break; }
  }
  var wear = PrefabRegistry.Component<WearNTear>(prefab);
		  result = WeatherGuardRules.RequiresContext(colliderOverlaps, wear != null && wear.m_supports,
 PrefabRegistry.Component<ShieldGenerator>(prefab) != null);
  _contextPrefabs.Add(prefabHashCode, result);
  return result;
 }
 /// <summary>
 /// A mask change invalidates every cached classification and the readiness and scene selections
 /// built from them, so all are dropped and rebuilt lazily.
 /// </summary>
 private int RefreshContextMask()
 {
  int mask = _nativeContextMask();
  if (mask != _classifiedContextMask)
  {
   _contextPrefabs.Clear(); if (_readiness != null) _readiness.Dispose(); _readiness = null; if (_sceneSelection != null) _sceneSelection.Dispose(); _sceneSelection = null; _sceneStale = true;
			   _terrainChecks.Clear(); _classifiedContextMask = mask;
  }
  return mask;
 }
 /// <summary>
 /// Acquisition-style readiness: a loaded instance plus terrain and surrounding-object readiness.
 /// </summary>
 private bool Ready(ZDO zdo, ZNetScene scene, ZoneSystem zones)
 {
  return scene.FindInstance(zdo) != null && ContextReady(zdo, scene, zones);
 }
 /// <summary>
 /// At most once per 0.1 s while Running and after locations are generated, asks the native zone
 /// system to create local zones around each retained player position.
 /// </summary>
 internal void LoadTerrain()
 {
  if (!Running || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated) return;
  HeimKit.Core.World.TerrainContext.ThrowIfFailed();
  var now = Time.unscaledTime;
  if (!ModuleScheduler.Current.Due(this, "terrain", now, 0.1f)) return;
  foreach (var position in _positions)
  {
   using (ServerPerformance.MeasureNativeContext()) using (PerformanceStages.Measure("WeatherGuard", "terrain_refresh", 1L))
    _createZones(ZoneSystem.instance, position);
  }
 }
 /// <summary>
 /// Extends the native scene's near and distant lists with records this module needs around
 /// retained player positions. It skips anything already present and reuses the cached query
 /// results when the reuse rules allow.
 /// </summary>
 internal void AddInstances(List<ZDO> near, List<ZDO> distant)
 {
  if (!Running || _positions.Count == 0 || !_scenePass.Enter(Time.frameCount, near, ZDOMan.instance)) return;
  using (PerformanceStages.Measure("WeatherGuard", "scene_extension", _near.Count + _distant.Count))
  {
   RefreshContextMask();
   EnsureSelections();
   var seen = _instanceSeen; seen.Clear();
   foreach (var zdo in near) seen.Add(zdo.m_uid);
   foreach (var zdo in distant) seen.Add(zdo.m_uid);
   var distance = ZNet.instance.GetSyncedSimulationDistance();
   var selection = _sceneSelection;
   selection.Refresh();
   // Reuse needs the feature enabled, fresh cached lists younger than SceneReuseFrames, a ready
   // provider with joined players, an indexed selection of the same instance and revision,
   // unchanged simulation distances and one cached zone per position.
   int frame = Time.frameCount; bool reuse = WeatherGuardRules.CanReuseSceneList(_reuseSceneLists, _sceneStale, frame - _sceneFrame, SceneReuseFrames,
 HeimKit.Core.World.WorldObjectProvider.Current.Ready && _presence.HasJoinedPlayers.GetValueOrDefault(), selection.Indexed,
 ReferenceEquals(_sceneBuiltFor, selection), _sceneRevision, selection.Revision,
 (_sceneNearDistance, _sceneTotalDistance, _sceneClassic), (distance.NearSimulationDistance, distance.TotalSimulationDistance, distance.IsClassic),
 _sceneZones.Count, _positions.Count);
   // Each player must still stand in the zone stored at the same index, otherwise the lists are
   // rebuilt.
   for (int i = 0; reuse && i < _positions.Count; i++) if (!WeatherGuardRules.SameSceneZone(ZoneSystem.GetZone(_positions[i]), _sceneZones[i])) reuse = false;
   // Each cached record must still be valid and carry the ID it had when cached; distant records
   // must also still be marked distant.
   for (int i = 0; reuse && i < _sceneNear.Count; i++) reuse = WeatherGuardRules.CanReuseSceneRecord(_sceneNear[i].IsValid(), _sceneNear[i].m_uid, _sceneNearIds[i], true);
   for (int i = 0; reuse && i < _sceneDistant.Count; i++) reuse = WeatherGuardRules.CanReuseSceneRecord(_sceneDistant[i].IsValid(), _sceneDistant[i].m_uid, _sceneDistantIds[i], _sceneDistant[i].Distant);
   if (reuse) _sceneReuses++;
   else
   {
    // A rebuild queries each position's zone again and records the inputs that the next reuse
    // check compares against.
    _sceneNear.Clear(); _sceneDistant.Clear(); _sceneNearIds.Clear(); _sceneDistantIds.Clear(); _sceneZones.Clear();
    foreach (var position in _positions)
    {
     var zone = ZoneSystem.GetZone(position);
     _sceneZones.Add(zone); selection.Query(zone, distance, _sceneNear, _sceneDistant);
    }
    foreach (var zdo in _sceneNear) _sceneNearIds.Add(zdo.m_uid);
    foreach (var zdo in _sceneDistant) _sceneDistantIds.Add(zdo.m_uid);
    _sceneBuiltFor = selection; _sceneRevision = selection.Revision; _sceneNearDistance = distance.NearSimulationDistance;
    _sceneTotalDistance = distance.TotalSimulationDistance; _sceneClassic = distance.IsClassic; _sceneStale = false; _sceneFrame = frame;
    _sceneBuilds++;
   }
   // seen already holds the native lists' IDs, so Add returning false filters out duplicates and
   // invalid records are skipped.
   _sceneCandidates = _sceneNear.Count + _sceneDistant.Count;
   foreach (var zdo in _sceneNear) if (zdo.IsValid() && seen.Add(zdo.m_uid)) near.Add(zdo);
   foreach (var zdo in _sceneDistant) if (zdo.IsValid() && seen.Add(zdo.m_uid)) distant.Add(zdo);
    HeimKit.Core.World.WorldObjectProvider.Current.IncludeLiveInstances(near, distant, _positions, seen);
  }
 }
 /// <summary>
 /// The subscription keeps records that are server-owned, need context, are eligible, or carry
 /// terrain components, since those affect terrain readiness.
 /// </summary>
 private bool SceneRequired(ZDO record)
 {
  if (record.GetOwner() == ServerId || RequiresContext(record, ZNetScene.instance) || Eligibility(record, ZNetScene.instance) == "eligible") return true;
  var prefab = PrefabRegistry.Current.Prefab(record.GetPrefab());
  return PrefabRegistry.Component<TerrainComp>(prefab) != null || PrefabRegistry.Component<TerrainModifier>(prefab) != null;
 }
 /// <summary>
 /// The entry is removed first, so a repeated call is a no-op. Ownership reverts to 0 only on a
 /// dedicated server that still owns the matching record, and the record is resent whenever it is
 /// valid and current. _released counts every removal.
 /// </summary>
 private void Release(ZDOID id)
 {
  ZDO zdo;
  if (!_protected.TryGetValue(id, out zdo)) return;
  _protected.Remove(id);
  if (zdo.IsValid() && zdo.m_uid == id && _manager.GetZDO(id) == zdo)
  {
   if (!_playerHosted && zdo.GetOwner() == ServerId) ObjectAuthority.Assign(zdo, 0L);
   _manager.ForceSendZDO(id);
  }
  _released++;
 }
 /// <summary>
 /// Clears local scene state, iterators, selections and Active first. Patches and terrain context
 /// are then removed through ModuleCleanup, and each remaining protected piece is handed back.
 /// </summary>
 public void Dispose()
 {
  _scenePass.Clear(); _sceneNear.Clear(); _sceneDistant.Clear(); _sceneNearIds.Clear(); _sceneDistantIds.Clear(); _sceneZones.Clear();
  _sceneBuiltFor = null; _sceneStale = true;
  if (_processing != null) _processing.Dispose();
  _processing = null; if (_probes != null) _probes.Dispose(); _probes = null; _probeIds.Clear(); if (_readiness != null) _readiness.Dispose(); _readiness = null; if (_sceneSelection != null) _sceneSelection.Dispose(); _sceneSelection = null; _context?.Weather.Clear(); _diagnostics.Dispose(); if (Active == this) Active = null;
		  bool safe = true;
  // Patch and terrain removal report success through ModuleCleanup; the finally block still hands
  // pieces back if that step throws.
  try { safe = ModuleCleanup.Run(_log, _module.Name, _patches.Dispose, () => { if (_terrain != null) _terrain.Dispose(); }); }
  finally
  {
   try
   {
			   Exception releaseError = null;
			   int releaseFailures = 0;
   // A failure on one piece is recorded and the loop continues, so one bad record does not leave
   // the others server-owned.
   foreach (var pair in _protected)
   {
    var zdo = pair.Value;
    try
    {
     // Skips records that are invalid, re-identified, from a replaced manager, no longer current,
     // or no longer owned by this server.
     if (!zdo.IsValid() || zdo.m_uid != pair.Key ||
 _manager != ZDOMan.instance || _manager.GetZDO(pair.Key) != zdo ||
 zdo.GetOwner() != ServerId) continue;
			     if (!_playerHosted) ObjectAuthority.Assign(zdo, 0L);
     _manager.ForceSendZDO(zdo.m_uid);
    }
    catch (Exception error) { safe = false; if (releaseError == null) releaseError = error; ++releaseFailures; }
   }
   if (releaseError != null) DiagnosticLog.Write(_log, _module.Name, CoreLogTopics.Lifecycle,
 "Ownership release failed for some pieces; remaining releases attempted.",
 new (string, object)[] { ("release_failures", releaseFailures) }, LogLevel.Error, false, releaseError);
   }
   finally
   {
    // Collections are cleared even if the release loop itself throws.
    _protected.Clear();
    _positions.Clear();
    _near.Clear();
    _distant.Clear();
    _rainEvidence.Clear();
    _observedCandidates.Clear();
    _contextPrefabs.Clear();
    _candidateReasons.Clear();
   }
  }
  // Thrown after all cleanup attempts, so callers know the paused state could not be confirmed.
  if (!safe) throw new InvalidOperationException("Controller cleanup did not complete; paused state cannot be confirmed.");
 }

 private long _confirmedPreventions;
 private long _nativeCommands;
 private long _supportPasses;
 private int _peers;
 private int _readyPeers;
 private int _characterWaits;
 private bool _battleSuspended;
 private bool _recovering;

 /// <summary>
 /// One processing cycle. It rebuilds regions from ready peers (plus the local actor), releases
 /// pieces outside them, revalidates protected pieces and reasserts lost ownership, then scans near
 /// records to count and acquire eligible ones. It yields between steps so Tick can spread the work
 /// over frames.
 /// </summary>
 private IEnumerable<bool> Process(float now)
 {
  HeimKit.Core.World.TerrainContext.ThrowIfFailed();
   _diagnostics.PollPreventionRollup();
  _eligiblePieces.Clear(); _playerBiomes.Clear();
  var manager = ZDOMan.instance; var scene = ZNetScene.instance; var zones = ZoneSystem.instance;
  if (!HeimKit.Core.World.WorldServices.Terrain) yield break;
  if (_context != null) _context.BeginWeather(!_contextPolicy.Suppressed && _context.CaptureEnabled,
 _protectRain, _protectUnderwater);
  // Scope, readiness and terrain caches restart each cycle and the scene lists are marked stale,
  // so AddInstances rebuilds them from the new positions.
  _near.Clear(); _distant.Clear(); _nearIds.Clear(); _distantIds.Clear(); _regions.Clear(); _positions.Clear(); if (_readiness != null) _readiness.Reset(); _terrainChecks.Clear();
  _sceneStale = true;
  bool scopeLimited = false;
  _peers = _readyPeers = _characterWaits = 0;
  _exclusions.Clear(); _releaseReasons.Clear();
  // When a local actor exists, the loop starts at index -1 to include it before the peers.
  var fallback = WorldActors.TryLocal(out WorldActor localActor);
  var peersSource = _presence.Peers; // attempt every current peer context; unavailable characters are counted.
  for (int index = fallback ? -1 : 0;
 index < peersSource.Count;index++)
  {
   // In recovery mode each peer after the first is handled in its own slice.
   if (_recovering && index > (fallback ? -1 : 0)) { yield return true; }
   if (index >= peersSource.Count) break;
   using (PerformanceStages.Measure("WeatherGuard", "region_scope"))
   {
   var peer = index >= 0 ? peersSource[index] : null;
   _peers++;
   // Every peer counts toward _peers; unready peers and peers without a resolved character are
   // excluded from regions.
   if (peer != null && !peer.IsReady()) continue;
   _readyPeers++;
   var source = peer != null ? new WorldActor(peer.m_uid, peer.m_characterID) : localActor;
   var character = WorldActors.Resolve(source);
   if (character == null) { _characterWaits++; continue; }
   var position = character.GetPosition();
		   // Non-finite positions and interior positions add no region.
		   if (!PlayerWorldScope.Finite(position) || Character.InInterior(position)) continue;
   if (_diagnostics.StepsEnabled) Count(_playerBiomes, Biome(position));
   var zone = ZoneSystem.GetZone(position);
   // Players in an already retained zone share its query results.
   if (_regions.Contains(zone)) continue;
   // The region cap marks the scope as limited and skips further new zones, while peers in already
   // retained zones remain covered.
   if (_regions.Count >= WeatherGuardRules.MaximumRegions) { scopeLimited = true; continue; }
   _scratch.Clear(); _farScratch.Clear();
   WorldObjectProvider.Current.For("WeatherGuard")
    .Query(zone, ZNet.instance.GetSyncedSimulationDistance(), _scratch, _farScratch);
   // A region whose objects would push the total past MaximumObjects is skipped whole rather than
   // partly added.
   if (_near.Count + _distant.Count + _scratch.Count + _farScratch.Count > WeatherGuardRules.MaximumObjects)
   { scopeLimited = true; continue; }
   _regions.Add(zone); _positions.Add(position);
   foreach (var zdo in _scratch) if (_nearIds.Add(zdo.m_uid)) _near.Add(zdo);
   foreach (var zdo in _farScratch) if (_distantIds.Add(zdo.m_uid)) _distant.Add(zdo);
   }
  }
  // A record in both sets stays only in _near; iterating backward keeps RemoveAt from shifting
  // unvisited indexes.
  for (int i = _distant.Count - 1; i >= 0; i--) if (_nearIds.Contains(_distant[i].m_uid)) _distant.RemoveAt(i);
  _release.Clear();
  // Pieces outside every retained region are released before the slower revalidation pass below.
  foreach (var pair in _protected)
   if (!pair.Value.IsValid() || pair.Value.m_uid != pair.Key || !_nearIds.Contains(pair.Key)) { _release.Add(pair.Key); Count(_releaseReasons, "outside retained region"); Count(_releaseTotals, "outside retained region"); }
  foreach (var id in _release) Release(id);
  _release.Clear();
  int slice = 0;
  foreach (var pair in _protected)
  {
   // Yields once every eight protected entries.
   if ((slice++ & 7) == 0) { yield return true; }
   // Empty means the protection remains valid.
   var zdo = manager.GetZDO(pair.Key);
   // An empty reason keeps protection; otherwise the first failing check names the release reason.
   var reason = zdo == null || !zdo.IsValid() ? "destroyed/invalid" :
 (!_nearIds.Contains(pair.Key) ? "outside retained region" :
 (Eligibility(zdo, scene) != "eligible" ? Eligibility(zdo, scene) : (Ready(zdo, scene, zones) ? "" : "context lost")));
   if (reason != "")
   {
    _release.Add(pair.Key); Count(_releaseReasons, reason); Count(_releaseTotals, reason);
   }
   else
   {
    // On a player-hosted game a piece that lost server ownership is released without counting a
    // reason; a dedicated server reclaims it and resends.
    if (zdo.GetOwner() != ServerId)
    {
     if (_playerHosted) { _release.Add(pair.Key); continue; }
     _ownerLosses++; if (_diagnostics.OptionalEnabled) RecordOwner(now, zdo);
     ObjectAuthority.Assign(zdo, ServerId);
     manager.ForceSendZDO(zdo.m_uid);
    }
   }
  }
  // Releases run after the enumeration because Release removes dictionary entries.
  foreach (var id in _release) Release(id);
  _waiting = _waitingTerrain = _waitingInstance = _waitingObjects = _eligible = 0;
  if (_diagnostics.DebugEnabled)
  {
   // Debug-only history is trimmed to the current near set so it does not grow with every piece
   // ever seen.
   _observedCandidates.IntersectWith(_nearIds);
   var stale = _staleDebug; stale.Clear();
   foreach (var id in _candidateReasons.Keys) if (!_nearIds.Contains(id)) stale.Add(id);
   foreach (var id in stale) _candidateReasons.Remove(id);
  }
  int scanned = 0;
  foreach (var zdo in _near)
  {
   if ((scanned++ & 31) == 0) { yield return true; }
   if (!_nearIds.Contains(zdo.m_uid)) continue;
   var reason = Eligibility(zdo, scene);
   if (reason == "eligible") _context?.WeatherCandidate(zdo.GetSector(), _protected.ContainsKey(zdo.m_uid));
   // changed is true for a piece's first reason or for any reason different from the stored one;
   // only a real transition (prior not null) is logged as an eligibility change.
   string prior = null; bool changed = _diagnostics.DebugEnabled && (!_candidateReasons.TryGetValue(zdo.m_uid, out prior) || prior != reason);
   if (changed && prior != null)
   {
    if (reason == "eligible") _recentPlayerCandidate = zdo.m_uid;
    if (_diagnostics.OptionalEnabled) RecordEligibility(now, zdo, prior, reason);
   }
   // Non-wear records are only kept in history once they already had a tracked reason, which keeps
   // the map limited to wear pieces.
   if (_diagnostics.DebugEnabled && (reason != "not a wear piece" || _candidateReasons.ContainsKey(zdo.m_uid))) _candidateReasons[zdo.m_uid] = reason;
   bool discovery = false;
	   if (_diagnostics.DebugEnabled && (reason == "eligible" || reason == "world-created") && _observedCandidates.Add(zdo.m_uid))
   {
    discovery = true;
    if (_candidateScanStarted && reason == "eligible") _recentPlayerCandidate = zdo.m_uid;
    if (_diagnostics.OptionalEnabled) RecordDiscovery(now, zdo, reason);
   }
   if (reason != "eligible")
   {
    Count(_exclusions, reason);
	    // Exclusions are logged only on a change that was not just logged as a discovery.
	    if (reason != "not a wear piece" && changed && !discovery) RecordExclusion(now, zdo, reason);
   }
   else
   {
    // Eligible pieces are gathered for QueueObservations, which keeps only those still near.
    _eligible++; _eligiblePieces.Add(zdo); // observe later only while inside the near set
    if (!_protected.ContainsKey(zdo.m_uid))
    {
     // At the protected cap the scope is marked limited. On a player-hosted game only pieces
     // already owned by the server are acquired.
     if (_protected.Count >= WeatherGuardRules.MaximumProtected) scopeLimited = true;
     else if (!_playerHosted || zdo.GetOwner() == ServerId)
     {
      bool instance = scene.FindInstance(zdo) != null; bool terrain = TerrainReady(zdo, zones);
      bool objects = terrain && ContextReady(zdo, scene, zones);
      // Pieces that are not ready are counted per missing condition; objects only count as missing
      // once terrain is ready.
      bool context = WeatherGuardRules.MayAcquire(instance, terrain, objects, true);
      if (!context)
      {
       _waiting++; if (!terrain) _waitingTerrain++; if (!instance) _waitingInstance++; if (terrain && !objects) _waitingObjects++;
       if (_diagnostics.OptionalEnabled) RecordContext(now, zdo, instance, terrain, objects, zones, scene);
      }
      else
      {
       // Acquisition copies the creator values from the record onto the live Piece, then assigns
       // server ownership and forces a send.
       _protected.Add(zdo.m_uid, zdo);
					  var piece = scene.FindInstance(zdo).GetComponent<Piece>();
					  _creator(piece) = zdo.GetLong(ZDOVars.s_creator, 0L);
					  _creatorIndex(piece) = zdo.GetInt(ZDOVars.s_creatorIndex, -1);
		   ObjectAuthority.Assign(zdo, ServerId);
       manager.ForceSendZDO(zdo.m_uid); _acquired++;
       if (_context != null) _context.WeatherAcquired(zdo.GetSector());
					  }
     }
    }
   }
  }
  if (_protected.Count > 0 && !_announced) { _announced = true; _diagnostics.InitialAcquisition(_protected.Count); }
  _diagnostics.CapacityState(scopeLimited);
  // Only a cycle that saw near records starts the later-scan phase.
  _candidateScanStarted = _candidateScanStarted || _near.Count > 0;
  // The cycle spans several ticks, so the real time is read again for the scan age and cycle
  // duration.
  now = Time.unscaledTime;
  _lastScopeScan = now; _scopeLimited = scopeLimited;
  if (_context != null) _context.EndWeather(now, _regions, scopeLimited);
  _cycleSeconds = Math.Max(0f, now - _cycleStarted);
  _completedSlices = _cycleSlices;
  _completedCycles++;
  // Probes are queued only after a full cycle, so they see the finished near set and eligible
  // list.
  QueueObservations(now);
  if (_diagnostics.SummaryReady(now)) ReportStatus(now, scopeLimited);
 }
 }
}
