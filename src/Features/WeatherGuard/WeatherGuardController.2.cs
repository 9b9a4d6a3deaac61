/*
 * Runs server-side protection of built pieces against rain and underwater wear, together with
 * diagnostics that explain each decision. Install binds private engine members, sets the static
 * Active instance and installs the patches; the internal hook methods are the entry points the
 * patches call. Once a second, Tick gathers world records around the zones of ready players and
 * sorts each with Eligibility. It takes server ownership of eligible pieces once their instance,
 * the terrain around them and their neighbouring objects are loaded, reasserts that ownership when
 * it drifts, and hands pieces back when they leave scope. Everything Tick builds, the `_protected`
 * map above all, is shared with the hooks, Coverage and Dispose, and Dispose releases any
 * ownership still held.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using HeimKit.Core.Prefabs;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.WeatherGuard.Models;
using UnityEngine;
namespace HeimKit.Features.WeatherGuard
{
    /// <summary>
    /// Instances are usable only between Install and Dispose, because Running requires the instance
    /// to be the static Active one.
    /// </summary>
    sealed class WeatherGuardController : IDisposable
    {
        private readonly WeatherGuard _module;
        private readonly IPlayerPresence _presence;
        private readonly ManualLogSource _log;
        private readonly WeatherGuardDiagnostics _diagnostics;
        /// <summary>
        /// The delegate is bound once in the constructor, so every read of ConfirmedPiece returns
        /// the same delegate instance.
        /// </summary>
        private readonly Action<ZDOID, string> _confirmedPiece;
        internal Action<ZDOID, string> ConfirmedPiece => _confirmedPiece;
        /// <summary>
        /// When both protection flags are false, Running is false and no scan or acquisition
        /// happens.
        /// </summary>
        private readonly bool _protectRain;
        private readonly bool _protectUnderwater;
        private readonly HashSet<string> _excludedPrefabs;
        /// <summary>
        /// Set at the end of each full Tick when a region, record or capacity cap stopped the scan;
        /// Coverage reports it.
        /// </summary>
        private bool _scopeLimited;
        /// <summary>
        /// Captured at construction; Running compares it with the current ZDOMan.instance, so the
        /// controller stops once the world manager is replaced.
        /// </summary>
        private readonly ZDOMan _manager;
        private readonly WeatherGuardPatches _patches;
        /// <summary>
        /// A negative value means no scan has completed yet; Coverage then reports no scan age.
        /// </summary>
        private float _lastScopeScan = -1f;
        private readonly AccessTools.FieldRef<WearNTear, bool> _rainWet = NativeAccess.Field<WearNTear, bool>("m_rainWet");
        /// <summary>
        /// `_near`/`_distant` hold the merged result of one Tick; `_scratch`/`_farScratch` are
        /// per-region query buffers cleared before each query.
        /// </summary>
        private readonly List<ZDO> _near = new List<ZDO>(), _distant = new List<ZDO>(), _scratch = new List<ZDO>(), _farScratch = new List<ZDO>();
        /// <summary>
        /// The ID sets deduplicate records found by overlapping player regions; `_instanceSeen` is
        /// scratch for AddInstances.
        /// </summary>
        private readonly HashSet<ZDOID> _nearIds = new HashSet<ZDOID>(), _distantIds = new HashSet<ZDOID>(), _instanceSeen = new HashSet<ZDOID>();
        /// <summary>
        /// Zones already queried in the current Tick, at most 8.
        /// </summary>
        private readonly HashSet<Vector2s> _regions = new HashSet<Vector2s>();
        /// <summary>
        /// One player position per queried zone, in the same order; LoadTerrain and AddInstances
        /// use these positions.
        /// </summary>
        private readonly List<Vector3> _positions = new List<Vector3>();
        /// <summary>
        /// Records currently held under server ownership, capped at 8192; entries leave only
        /// through Release or Dispose.
        /// </summary>
        private readonly Dictionary<ZDOID, ZDO> _protected = new Dictionary<ZDOID, ZDO>();
        /// <summary>
        /// The two cursors continue round-robin probing across ticks; `_classifiedContextMask` is
        /// the engine ray mask the prefab context cache was built for.
        /// </summary>
        private int _classifiedContextMask = 0, _rainProbeCursor = 0, _exposureProbeCursor = 0;
        /// <summary>
        /// Per-sector readiness cache; it is cleared at every Tick and whenever the engine mask
        /// changes, so a result is never reused across ticks.
        /// </summary>
        private readonly Dictionary<Vector2s, bool> _readyContexts = new Dictionary<Vector2s, bool>();
        private readonly PrefabCatalog<bool> _contextPrefabs = PrefabRegistry.Current.Catalog<bool>("WeatherGuardController._contextPrefabs");
        /// <summary>
        /// Read on every call, so a change to the engine's static mask is noticed by
        /// RefreshContextMask.
        /// </summary>
        private readonly Func<int> _nativeContextMask = NativeAccess.StaticField<int>(typeof(WearNTear), "s_rayMask");
        private readonly List<ZDO> _contextObjects = new List<ZDO>();
        private readonly List<ZDOID> _release = new List<ZDOID>();
        /// <summary>
        /// `_candidateScanStarted` becomes true after the first scan that found nearby records and
        /// separates initial from later discoveries; `_announced` makes the initial acquisition
        /// message appear once.
        /// </summary>
        private bool _candidateScanStarted, _announced;
        /// <summary>
        /// An eligible record first seen, or newly turned eligible, after scanning began; TrackRain
        /// lets only this record push out an existing eligible rain entry.
        /// </summary>
        private ZDOID _recentPlayerCandidate;
        /// <summary>
        /// Per-tick counts; Tick zeroes them before its acquisition loop.
        /// </summary>
        private int _eligible, _waiting, _waitingTerrain, _waitingObjects, _waitingInstance;
        /// <summary>
        /// These and the next line's counters are cumulative for the controller's lifetime and are
        /// never reset.
        /// </summary>
        private long _acquired, _released, _blockedData, _blockedOwner, _blockedBroadcast, _commands, _wearPasses, _ownerLosses;
        private long _weatherGates, _wetOpportunities, _weatherSuppressedTotal, _confirmedPreventions, _nativeCommands, _supportPasses;
        private int _peers, _readyPeers, _characterWaits;
        /// <summary>
        /// `_exclusions` and `_releaseReasons` are cleared every Tick, while `_releaseTotals` keeps
        /// accumulating.
        /// </summary>
        private readonly Dictionary<string, int> _exclusions = new Dictionary<string, int>(), _releaseReasons = new Dictionary<string, int>(), _releaseTotals = new Dictionary<string, int>();
        /// <summary>
        /// Rain histories keyed by record; TrackRain keeps at most three per eligibility kind
        /// ("eligible" or "world-created").
        /// </summary>
        private readonly Dictionary<ZDOID, RainEvidence> _rainEvidence = new Dictionary<ZDOID, RainEvidence>();
        private readonly HashSet<ZDOID> _managedExposure = new HashSet<ZDOID>(), _eligibleExposure = new HashSet<ZDOID>();
        /// <summary>
        /// Shared scratch list, cleared before each use in RefreshRainEvidence and in Tick's
        /// candidate trimming.
        /// </summary>
        private readonly List<ZDOID> _staleDebug = new List<ZDOID>();
        /// <summary>
        /// Debug-only memory of candidates, trimmed each Tick to the records still near players.
        /// </summary>
        private readonly HashSet<ZDOID> _observedCandidates = new HashSet<ZDOID>();
        private readonly Dictionary<ZDOID, string> _candidateReasons = new Dictionary<ZDOID, string>();
        private readonly WeatherGuardExposureTracking _exposure = new WeatherGuardExposureTracking();
        /// <summary>
        /// The eligible records of the current Tick, rebuilt from scratch each time and read by
        /// RefreshExposure.
        /// </summary>
        private readonly List<ZDO> _eligiblePieces = new List<ZDO>();
        /// <summary>
        /// Counts of player positions per biome, filled only when step diagnostics are on.
        /// </summary>
        private readonly Dictionary<string, int> _playerBiomes = new Dictionary<string, int>();
        /// <summary>
        /// Like the other engine accessors checked in Install, this throws MissingMemberException
        /// there if it cannot be bound.
        /// </summary>
        private readonly AccessTools.FieldRef<WearNTear, bool> _roof = NativeAccess.Field<WearNTear, bool>("m_haveRoof");
        private readonly AccessTools.FieldRef<WearNTear, int> _shield = NativeAccess.Field<WearNTear, int>("m_shieldChangeID");
        private readonly AccessTools.FieldRef<WearNTear, float> _rainTimer = NativeAccess.Field<WearNTear, float>("m_rainTimer");
        private readonly AccessTools.FieldRef<WearNTear, float> _creationTime = NativeAccess.Field<WearNTear, float>("m_createTime");
        private readonly AccessTools.FieldRef<WearNTear, float> _coverTimer = NativeAccess.Field<WearNTear, float>("m_updateCoverTimer");
        /// <summary>
        /// Bound to the engine's private warm-up check; false means the piece is still inside its
        /// post-creation delay.
        /// </summary>
        private readonly Func<WearNTear, float, bool> _shouldUpdate = NativeAccess.Method<Func<WearNTear, float, bool>>(typeof(WearNTear), "ShouldUpdate", typeof(float));
        private readonly Func<WearNTear, bool> _underWater = NativeAccess.Method<Func<WearNTear, bool>>(typeof(WearNTear), "IsUnderWater");
        private readonly Func<WearNTear, bool> _canBeRemoved = NativeAccess.Method<Func<WearNTear, bool>>(typeof(WearNTear), "CanBeRemoved");
        private readonly Func<ZoneSystem, Vector3, bool> _createZones = NativeAccess.Method<Func<ZoneSystem, Vector3, bool>>(typeof(ZoneSystem), "CreateLocalZones", typeof(Vector3));
        private readonly AccessTools.FieldRef<Piece, long> _creator = NativeAccess.Field<Piece, long>("m_creator");
        private readonly AccessTools.FieldRef<Piece, int> _creatorIndex = NativeAccess.Field<Piece, int>("m_creatorPlatformUserIDIndex");
        /// <summary>
        /// Per-prefab facts used by Eligibility, keyed by prefab hash and filled only while it
        /// holds fewer than 4096 entries.
        /// </summary>
        private readonly PrefabCatalog<(string Name, bool Piece, bool WearPiece, bool NoRoofWear, float Health, bool LargeStructure, bool Container)> _eligibility = PrefabRegistry.Current.Catalog<(string Name, bool Piece, bool WearPiece, bool NoRoofWear, float Health, bool LargeStructure, bool Container)>("WeatherGuardController._eligibility");
        /// <summary>
        /// Counts of diagnostic decision labels, such as the WearConditions states, for the status
        /// report.
        /// </summary>
        private readonly Dictionary<string, long> _decisions = new Dictionary<string, long>();
        internal static WeatherGuardController Active { get; private set; }
        /// <summary>
        /// The session ID under which this process takes ownership; a record is "server-owned" when
        /// its owner equals this value.
        /// </summary>
        internal long ServerId => ZDOMan.GetSessionID();
        /// <summary>
        /// False after Dispose, after a world manager change, when both protections are off, or
        /// while terrain services are unavailable; the hooks and LoadTerrain check it.
        /// </summary>
        internal bool Running => Active == this && _module.IsActive && _manager == ZDOMan.instance && (_protectRain || _protectUnderwater) && WorldServices.Terrain;
        public WeatherGuardController(WeatherGuard module, ManualLogSource log, DebugLoggingPolicy debug, DebugLogLevel level, bool logWorldCreated, bool protectRain, bool protectUnderwater, string excludedPrefabs, IPlayerPresence presence)
        {
            _confirmedPiece = WeatherDamageSuppressed;
            _presence = presence;
            _protectRain = protectRain;
            _protectUnderwater = protectUnderwater;
            // Unparseable or over-limit entries are counted and logged, not thrown, so a bad
            // exclusion list never prevents start-up.
            _excludedPrefabs = WeatherGuardRules.ParseExcludedPrefabs(excludedPrefabs, out int invalid);
            if (invalid > 0) DiagnosticLog.Write(log, "WeatherGuard", $"Ignored {invalid} invalid or over-limit prefab exclusions. Review WeatherGuard.ExcludedPrefabs.", LogLevel.Warning);
            _module = module;
            _log = log;
            _diagnostics = new WeatherGuardDiagnostics(log, debug, level, logWorldCreated);
            _manager = ZDOMan.instance;
            _patches = new WeatherGuardPatches();
        }
        /// <summary>
        /// The member check throws before Active is set, so a failed check leaves the previous
        /// state unchanged. Active is set before the patches are installed so patched code already
        /// sees Running; a patch failure disposes the controller and rethrows.
        /// </summary>
        public void Install()
        {
            WorldObjectProvider.CheckLiveInstanceCompatibility();
            if (_creator == null || _creatorIndex == null || _rainWet == null || _createZones == null || _roof == null || _shield == null || _rainTimer == null || _coverTimer == null || _creationTime == null || _shouldUpdate == null || _underWater == null || _canBeRemoved == null) throw new MissingMemberException("WeatherGuard terrain/instance/wear evidence APIs unavailable.");
            // Names that match no registered prefab are only reported; they stay in the set and
            // simply never match.
            var invalidExclusions = _excludedPrefabs.Where(name => PrefabRegistry.Current.Prefab(name) == null).ToList();
            if (invalidExclusions.Count > 0) DiagnosticLog.Write(_log, "WeatherGuard", $"{invalidExclusions.Count} excluded prefab identifiers were not found. Review WeatherGuard.ExcludedPrefabs; matching remains exact.", LogLevel.Warning);
            Active = this;
            try { _patches.Install(); } catch { Dispose(); throw; }
        }
        internal bool Protects(ZDOID id) => Running && _protected.ContainsKey(id);
        internal void Fail(Exception error) => _module.Fail(error);
        /// <summary>
        /// Only counts the event; the record and the requested owner are not used.
        /// </summary>
        internal void OwnerBlocked(ZDO zdo, long requested) => _blockedOwner++;
        internal void DataBlocked(int count) => _blockedData += count;
        /// <summary>
        /// Acts only on protected, still valid records: it takes the revision pair computed by the
        /// rules and forces a resend, so peers receive the server's copy again.
        /// </summary>
        internal void Reassert(ZDOID id, uint revision, ushort ownerRevision)
        {
            if (_protected.TryGetValue(id, out var zdo) && zdo.IsValid())
            {
                (zdo.DataRevision, zdo.OwnerRevision) = WeatherGuardRules.ReassertRevisions(zdo.DataRevision, zdo.OwnerRevision, revision, ownerRevision);
                ZDOMan.instance.ForceSendZDO(id);
            }
        }
        internal void BroadcastBlocked(int count = 1) => _blockedBroadcast += count;
        /// <summary>
        /// Resends only protected, valid records; any other ID is ignored.
        /// </summary>
        internal void Resend(ZDOID id) { if (_protected.TryGetValue(id, out var z) && z.IsValid()) ZDOMan.instance.ForceSendZDO(id); }
        internal void CommandRouted() => _commands++;
        internal void WearPass() => _wearPasses++;
        /// <summary>
        /// With both protections on, the engine's decision is returned as it is; otherwise the
        /// rules combine it with the piece's current rain-wet and underwater state, so the
        /// protection that is off can still let damage through.
        /// </summary>
        internal bool SuppressWeather(WearNTear wear, bool native) => (_protectRain && _protectUnderwater) ? native : WeatherGuardRules.SuppressWeatherDamage(native, _protectRain, _protectUnderwater, _rainWet.Invoke(wear), _underWater.Invoke(wear));
        /// <summary>
        /// Damage can apply only if the engine allows the piece to be removed and the world key
        /// that disables falling buildings is unset; each refusal is counted under one label when
        /// step diagnostics are on.
        /// </summary>
        internal bool WeatherDamageMayApply(WearNTear wear)
        {
            bool apply = _canBeRemoved.Invoke(wear) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildingFalling);
            if (!apply && _diagnostics.StepsEnabled) { _decisions.TryGetValue("native_final_damage_disabled", out var value); _decisions["native_final_damage_disabled"] = value + 1; }
            return apply;
        }
        /// <summary>
        /// Returns null when the hash is not a registered prefab.
        /// </summary>
        internal string PiecePrefab(ZDO zdo) => PrefabRegistry.Current.Prefab(zdo.GetPrefab())?.name;
        internal void WeatherDamageSuppressed(ZDOID id, string prefab = null) { _confirmedPreventions++; _diagnostics.WeatherDamageSuppressed(id, prefab); }
        /// <summary>
        /// Picks the first matching label in a fixed order: warm-up, shield, health, cached roof,
        /// dry weather, wet timer. Underwater pieces skip the roof and dry checks. For example,
        /// with the rain timer at 100 the label at time 150 (50 s elapsed, not over 60) is
        /// "waiting_wet_timer", and at 170 it is "native_conditions_met".
        /// </summary>
        internal void WearConditions(WearNTear wear, float time)
        {
            if (!_diagnostics.StepsEnabled) return;
            var shield = _shield.Invoke(wear);
            bool underWater = _underWater(wear);
            string state = !_shouldUpdate(wear, time) ? "waiting_warmup" : ShieldGenerator.IsInsideShieldCached(wear.transform.position, ref shield) ? "shielded" : wear.GetHealthPercentage() <= 0.5f ? "health_at_or_below_half" : !underWater && _roof.Invoke(wear) ? "native_cached_roof_covered" : !underWater && !EnvMan.IsWet() ? "native_environment_dry" : _rainTimer.Invoke(wear) == 0 ? "starting_wet_timer" : time - _rainTimer.Invoke(wear) <= 60 ? "waiting_wet_timer" : "native_conditions_met";
            _decisions.TryGetValue(state, out var count); _decisions[state] = count + 1;
        }
        /// <summary>
        /// The gate and bypass counters always advance; wet-opportunity counting and rain tracking
        /// happen only at debug level.
        /// </summary>
        internal void WeatherGate(WearNTear wear, bool branchBypassed)
        {
            _weatherGates++;
            if (branchBypassed) _weatherSuppressedTotal++;
            if (!_diagnostics.DebugEnabled) return;
            var shield = _shield.Invoke(wear);
            // Approximates the engine's wet-damage preconditions: roofless wear enabled, above
            // half health, not inside a shield, and wet.
            bool wet = wear.m_noRoofWear && wear.GetHealthPercentage() > 0.5f && !ShieldGenerator.IsInsideShieldCached(wear.transform.position, ref shield) && wear.IsWet();
            if (wet) _wetOpportunities++;
            var zdo = wear.GetComponent<ZNetView>().GetZDO();
            if (wet) TrackRain(zdo, wear, "eligible");
            if (_rainEvidence.TryGetValue(zdo.m_uid, out var evidence)) evidence.ObserveGate(Time.time, wet, branchBypassed);
        }
        /// <summary>
        /// Returns null when no sample is wanted; EndWear then only refreshes rain evidence.
        /// </summary>
        internal WearObservation BeginWear(WearNTear wear, ZNetView view, bool protectedPiece, float time)
        {
            if (!_diagnostics.DebugEnabled) return null;
            var zdo = view.GetZDO();
            var reason = Eligibility(zdo, ZNetScene.instance);
            // World-created pieces are useful diagnostics candidates, but never gameplay ownership candidates.
            if (!protectedPiece && reason != "world-created" && reason != "eligible") return null;
            if (reason == "world-created" && !_diagnostics.LogWorldCreatedItems) return null;
            var underWater = _underWater(wear);
            // The piece counts as exposed when it has no cached roof or is underwater.
            bool rain = !_roof.Invoke(wear) || underWater;
            if (rain) TrackRain(zdo, wear, reason);
            // The diagnostics' sampling budget, keyed by the record ID, decides whether this pass
            // is recorded.
            if (!_diagnostics.TryWearSample(UnityEngine.Time.unscaledTime, zdo.m_uid.ToString(), protectedPiece, rain)) return null;
            var shield = _shield.Invoke(wear);
            // Health is read from the stored world data, with the prefab maximum as default, so
            // Before matches what EndWear reads later.
            var observation = new WearObservation { Identity = Identity(zdo), Protected = protectedPiece, Owner = view.IsOwner(), Warmup = !_shouldUpdate(wear, time), Before = zdo.GetFloat(ZDOVars.s_health, wear.m_health), Fields = new Dictionary<string, object> { ["eligibility"] = reason, ["environment_wet"] = EnvMan.IsWet(), ["cached_roof"] = _roof.Invoke(wear), ["shielded"] = ShieldGenerator.IsInsideShieldCached(wear.transform.position, ref shield), ["underwater"] = underWater, ["native_health_fraction"] = wear.GetHealthPercentage(), ["removable"] = _canBeRemoved.Invoke(wear), ["no_building_fall"] = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildingFalling) } };
            if (_diagnostics.VerboseAfterNormalEnabled)
            {
                observation.Fields["native_rain_wet"] = _rainWet.Invoke(wear);
                observation.Fields["processor"] = view.IsOwner() ? "server" : zdo.GetOwner() == 0 ? "none" : "client";
                observation.Fields["server_environment"] = EnvMan.instance?.GetCurrentEnvironment()?.m_name;
                observation.Fields["fresh_roof"] = WearNTear.RoofCheck(wear.transform, wear.transform.position, out _, wear.m_roofCheckOffset);
                observation.Fields["cover_timer_s"] = _coverTimer.Invoke(wear);
                // Example: a piece created at 100 s, observed at 112 s, has 18 s of its 30 s
                // warm-up left; the value never drops below zero.
                observation.Fields["warmup_remaining_s"] = Math.Max(0, 30 - (time - _creationTime.Invoke(wear)));
                observation.Fields["maximum_health"] = wear.m_health;
                observation.Fields["native_rain_timer_start_game_s"] = _rainTimer.Invoke(wear);
                observation.Fields["game_time_s"] = time;
            }
            return observation;
        }
        /// <summary>
        /// The rain history is refreshed even when no observation was sampled; the after-health is
        /// null if the view is gone or invalid.
        /// </summary>
        internal void EndWear(WearNTear wear, WearObservation observation, Exception error)
        {
            if (!_diagnostics.DebugEnabled) return;
            var view = wear.GetComponent<ZNetView>();
            if (_diagnostics.DebugEnabled && view != null && view.IsValid() && _rainEvidence.TryGetValue(view.GetZDO().m_uid, out var evidence)) UpdateRain(view.GetZDO(), wear, evidence);
            if (observation == null) return;
            var view2 = wear.GetComponent<ZNetView>();
            float? after = view2 != null && view2.IsValid() ? view2.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) : (float?)null;
            _diagnostics.Wear(observation, after, error != null, error);
        }
        /// <summary>
        /// Native commands on protected pieces are counted even when the diagnostics budget refuses
        /// a sample and null is returned.
        /// </summary>
        internal WearObservation BeginCommand(WearNTear wear, string method)
        {
            var view = wear.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !Protects(view.GetZDO().m_uid)) return null;
            _nativeCommands++;
            if (!_diagnostics.ReserveCommand(UnityEngine.Time.unscaledTime)) return null;
            var zdo = view.GetZDO();
            return new WearObservation { Protected = true, Owner = view.IsOwner(), Identity = Identity(zdo), Fields = new Dictionary<string, object> { ["command"] = method, ["processor"] = view.IsOwner() ? "server" : "client" }, Before = zdo.GetFloat(ZDOVars.s_health, wear.m_health) };
        }
        /// <summary>
        /// Mirrors EndWear, but the result is recorded as a command.
        /// </summary>
        internal void EndCommand(WearNTear wear, WearObservation observation, Exception error)
        {
            if (!_diagnostics.DebugEnabled) return;
            var view = wear.GetComponent<ZNetView>();
            if (_diagnostics.DebugEnabled && view != null && view.IsValid() && _rainEvidence.TryGetValue(view.GetZDO().m_uid, out var evidence)) UpdateRain(view.GetZDO(), wear, evidence);
            if (observation == null) return;
            var view2 = wear.GetComponent<ZNetView>();
            float? after = view2 != null && view2.IsValid() ? view2.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health) : (float?)null;
            _diagnostics.Command(observation, after, error != null, error);
        }
        /// <summary>
        /// Counted only when this process owns the live instance and the record is protected.
        /// </summary>
        internal void SupportPass(WearNTear wear)
        {
            var view = wear.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner() && Protects(view.GetZDO().m_uid)) _supportPasses++;
        }
        /// <summary>
        /// Builds a new dictionary on every call, so Fields and callers can add keys without
        /// touching other entries.
        /// </summary>
        private Dictionary<string, object> Identity(ZDO zdo) => new Dictionary<string, object> { ["object"] = zdo.m_uid.ToString(), ["prefab"] = PrefabRegistry.Current.Prefab(zdo.GetPrefab())?.name,["pos"] = zdo.GetPosition() };
        /// <summary>
        /// Extra pairs are applied after the identity keys and overwrite any key of the same name.
        /// </summary>
        private Dictionary<string, object> Fields(ZDO zdo, params (string Key, object Value)[] values) { var result = Identity(zdo); foreach (var value in values) result[value.Key] = value.Value; return result; }
        /// <summary>
        /// NaN as default separates "no stored health" from a real value; the number is formatted
        /// with invariant culture.
        /// </summary>
        private static string ObservedHealth(ZDO zdo) => zdo.GetFloat(ZDOVars.s_health, float.NaN) is float value && !float.IsNaN(value) ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "unknown_or_nan";
        private static void Count(Dictionary<string,int> counts,string reason) { counts.TryGetValue(reason,out int count);counts[reason]=count+1; }
        /// <summary>
        /// Admits only "eligible" or "world-created" records that are not yet tracked. Once three
        /// of a kind exist, a newcomer is dropped unless it is an eligible record matching
        /// `_recentPlayerCandidate`, which replaces the last same-kind entry found while
        /// enumerating.
        /// </summary>
        private void TrackRain(ZDO zdo, WearNTear wear, string reason)
        {
            if (reason == "world-created" && !_diagnostics.LogWorldCreatedItems) return;
            if (_rainEvidence.ContainsKey(zdo.m_uid) || (reason != "eligible" && reason != "world-created")) return;
            int same=0;ZDOID oldest=ZDOID.None;
            foreach(var item in _rainEvidence) if(item.Value.Eligibility==reason){same++;oldest=item.Key;}
            if(same>=3){ if(reason!="eligible"||zdo.m_uid!=_recentPlayerCandidate)return; _rainEvidence.Remove(oldest);}
            // First, minimum and current health all start from the stored value, falling back to
            // the prefab maximum.
            float health=zdo.GetFloat(ZDOVars.s_health,wear.m_health);
            var history=new RainEvidence{Identity=Identity(zdo),Eligibility=reason,Started=Time.unscaledTime,FirstHealth=health,MaximumHealth=wear.m_health,Health=health,MinimumHealth=health,Owner=zdo.GetOwner(),Protected=Protects(zdo.m_uid),Creator=zdo.GetLong(ZDOVars.s_creator)};
            // UpdateRain runs at once so the new history has its fields and protection reason
            // before the next report.
            _rainEvidence.Add(zdo.m_uid,history); UpdateRain(zdo,wear,history);
        }
        /// <summary>
        /// Records the current health, owner and protection, works out why the piece is or is not
        /// protected, and takes a fresh snapshot of the engine's wear inputs.
        /// </summary>
        private void UpdateRain(ZDO zdo, WearNTear wear, RainEvidence history)
        {
            history.ObserveState(zdo.GetFloat(ZDOVars.s_health, wear.m_health), zdo.GetOwner(), Protects(zdo.m_uid), zdo.GetLong(ZDOVars.s_creator));
            // The same order as ProtectionStatus minus the instance check, since a live WearNTear
            // is in hand here.
            history.ProtectionReason = history.Protected ? "eligible" : history.Eligibility != "eligible" ? history.Eligibility : !TerrainReady(zdo, ZoneSystem.instance) ? "waiting_terrain" : !ContextReady(zdo, ZNetScene.instance, ZoneSystem.instance) ? "waiting_objects" : _protected.Count >= 8192 ? "capacity_limit" : "awaiting_acquisition";
            var shield=_shield.Invoke(wear);
            history.Fields=new Dictionary<string, object>{["native_rain_wet"]=_rainWet.Invoke(wear),["processor"]=zdo.GetOwner()==ServerId?"server":zdo.GetOwner()==0?"none":"client",["cached_roof"]=_roof.Invoke(wear),["cover_timer"]=_coverTimer.Invoke(wear),["piece_biome"]=Biome(zdo.GetPosition()),["environment_wet"]=EnvMan.IsWet(),["server_environment"]=EnvMan.instance?.GetCurrentEnvironment()?.m_name,["underwater"]=_underWater.Invoke(wear),["shielded"]=ShieldGenerator.IsInsideShieldCached(wear.transform.position,ref shield),["health_above_half"]=wear.GetHealthPercentage() > 0.5f,["removable"]=_canBeRemoved.Invoke(wear),["no_building_fall"]=ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildingFalling),["warmup"]=!_shouldUpdate(wear,Time.time),["warmup_remaining_s"]=Math.Max(0f,30f-(Time.time-_creationTime.Invoke(wear)))};
            // A history whose last gate was more than 10 s ago restarts its wet time: a gate at
            // 200 s seen at 215 s resets it; -1 marks no recent gate.
            if(history.LastGateTime>=0&&Time.time-history.LastGateTime>10f) {history.WetSeconds=0;history.LastGateTime=-1;}
        }
        /// <summary>
        /// Debug only. Drops histories whose record vanished, left the near set or changed
        /// eligibility, and refreshes the rest from the live instance or, failing that, from stored
        /// data. Then it fresh-checks the roof of up to 12 world-created near records.
        /// </summary>
        private void RefreshRainEvidence(ZNetScene scene)
        {
            if (!_diagnostics.DebugEnabled) return;
            // IDs are collected and removed after the loop, because a dictionary cannot be changed
            // while it is enumerated.
            var invalid = _staleDebug;invalid.Clear();
            foreach(var pair in _rainEvidence)
            {
                var zdo=_manager.GetZDO(pair.Key);
                if(zdo==null||!zdo.IsValid()||!_nearIds.Contains(pair.Key))
                {
                    _diagnostics.Record(Time.unscaledTime,"rain ended",()=>("Rain tracking ended",new Dictionary<string,object>{["object"]=pair.Key.ToString(),["reason"]=zdo==null?"missing_world_record":!zdo.IsValid()?"invalid_world_record":"outside_retained_region",["last_health"]=pair.Value.Health,["minimum_health"]=pair.Value.MinimumHealth}));invalid.Add(pair.Key);continue;
                }
                var current=Eligibility(zdo,scene);
                if(current!=pair.Value.Eligibility)
                {
                    _diagnostics.Record(Time.unscaledTime,"rain ended",()=>("Rain tracking role changed",new Dictionary<string,object>{["object"]=pair.Key.ToString(),["previous_eligibility"]=pair.Value.Eligibility,["eligibility"]=current,["last_health"]=pair.Value.Health,["minimum_health"]=pair.Value.MinimumHealth}));invalid.Add(pair.Key);continue;
                }
                var view=scene.FindInstance(zdo);
                if(view!=null&&view.TryGetComponent(out WearNTear wear))UpdateRain(zdo,wear,pair.Value);
                else { pair.Value.ObserveState(zdo.GetFloat(ZDOVars.s_health,pair.Value.MaximumHealth),zdo.GetOwner(),Protects(zdo.m_uid),zdo.GetLong(ZDOVars.s_creator));pair.Value.WetSeconds=0;pair.Value.LastGateTime=-1;pair.Value.ProtectionReason=pair.Value.Eligibility=="eligible"?"waiting_instance":pair.Value.Eligibility;pair.Value.Fields=new Dictionary<string,object>{["server_instance"]=false,["native_conditions"]=null};}
            }
            foreach(var id in invalid)_rainEvidence.Remove(id);
            int done=0;
            // The `i < _near.Count` bound stops an empty list from reaching the modulo and visits
            // each record at most once per call; the cursor carries over, so with 20 records and
            // the cursor at 18 the order is 18, 19, 0, 1, and so on.
            for(int i=0;i<_near.Count&&done<12;i++)
            {
                _rainProbeCursor%=_near.Count;
                var zdo=_near[_rainProbeCursor++];
                var reason=Eligibility(zdo,scene);
                // Only world-created records are probed here, and only while they are being
                // logged; eligible ones are probed in RefreshExposure.
                if(reason!="world-created"||!_diagnostics.LogWorldCreatedItems)continue;
                var view=scene.FindInstance(zdo);
                if(view==null||!view.TryGetComponent(out WearNTear wear))continue;
                done++;
                bool fresh=WearNTear.RoofCheck(wear.transform,wear.transform.position,out _,wear.m_roofCheckOffset);
                // Only records with no roof over them start a history; the fresh result is stored
                // on any existing history.
                if(!fresh)TrackRain(zdo,wear,reason);
                if(_rainEvidence.TryGetValue(zdo.m_uid,out var stored)){stored.FreshRoof=fresh;stored.FreshRoofAt=Time.unscaledTime;}
            }
        }
        private static string Biome(Vector3 position) => WorldGenerator.instance == null ? "unknown" : $"{WorldGenerator.instance.GetBiome(position)}";
        /// <summary>
        /// Marks as managed the eligible pieces that are protected and whose live instance this
        /// process owns, drops exposure tracking for records no longer eligible, then checks at
        /// most 12 loaded pieces with settled context per call in round-robin order.
        /// </summary>
        private void RefreshExposure(ZNetScene scene, float now)
        {
            var managed = _managedExposure; managed.Clear(); _eligibleExposure.Clear();
            foreach (var piece in _eligiblePieces)
            {
                var view = scene.FindInstance(piece);
                if (Protects(piece.m_uid) && view != null && view.IsValid() && view.IsOwner()) managed.Add(piece.m_uid);
            }
            foreach (var piece in _eligiblePieces) _eligibleExposure.Add(piece.m_uid);
            _exposure.Retain(_eligibleExposure, managed);
            int checks = 0;
            for (int i = 0; i < _eligiblePieces.Count && checks < 12; i++)
            {
                // The loop bound keeps an empty list from reaching the modulo; the cursor resumes
                // where the last call stopped.
                _exposureProbeCursor %= _eligiblePieces.Count;
                var zdo = _eligiblePieces[_exposureProbeCursor++];
                var view = scene.FindInstance(zdo);
                if (view == null || !view.IsValid() || !ContextReady(zdo, scene, ZoneSystem.instance) || !view.TryGetComponent(out WearNTear wear)) continue;
                checks++;
                bool freshRoof = WearNTear.RoofCheck(wear.transform, wear.transform.position, out _, wear.m_roofCheckOffset);
                bool underWater = _underWater.Invoke(wear), nativeRoof = _roof.Invoke(wear);
                _exposure.Observe(zdo.m_uid, freshRoof, underWater, managed.Contains(zdo.m_uid), nativeRoof, Biome(zdo.GetPosition()), now);
                // A piece with no roof over it also starts a rain history at debug level.
                if (!freshRoof && _diagnostics.DebugEnabled) TrackRain(zdo, wear, "eligible");
                if (_rainEvidence.TryGetValue(zdo.m_uid, out var evidence)) { evidence.FreshRoof = freshRoof; evidence.FreshRoofAt = now; }
            }
        }
        /// <summary>
        /// The rollup is polled on every call, while scanning, acquisition and release run at most
        /// once a second.
        /// </summary>
        public void Tick(float now)
        {
            _diagnostics.PollPreventionRollup();
            if (!ModuleScheduler.Current.Due(this, "processing", now, 1f)) return;
            // These two lists are cleared before the terrain check, so while terrain is
            // unavailable exposure work sees nothing but the other scan results keep their last
            // values.
            _eligiblePieces.Clear(); _playerBiomes.Clear();
            var manager = ZDOMan.instance; var scene=ZNetScene.instance;var zones=ZoneSystem.instance;
            if (!WorldServices.Terrain) return;
            _near.Clear(); _distant.Clear(); _nearIds.Clear(); _distantIds.Clear(); _regions.Clear(); _positions.Clear(); _readyContexts.Clear();
            bool scanLimited = false;
            _characterWaits=_readyPeers=_peers=0;_exclusions.Clear();_releaseReasons.Clear();
            for (int peerIndex=0;peerIndex<_presence.Peers.Count;peerIndex++)
            {
                var peer=_presence.Peers[peerIndex];
                _peers++;
                if(!peer.IsReady())continue;
                // A ready peer without a character, or whose character record is missing, invalid
                // or owned by someone else, counts as a character wait and adds no region.
                _readyPeers++;if(peer.m_characterID.IsNone()){_characterWaits++;continue;}
                var zdo=manager.GetZDO(peer.m_characterID);
                if(zdo==null||!zdo.IsValid()||zdo.GetOwner()!=peer.m_uid){_characterWaits++;continue;}
                var position=zdo.GetPosition();
                if(_diagnostics.StepsEnabled)Count(_playerBiomes,Biome(position));
                // Biomes are counted for every player, but a zone already queried by another
                // player is not queried again.
                var zone=ZoneSystem.GetZone(position);if(_regions.Contains(zone))continue;
                // At most 8 regions per tick; further players mark the scan limited.
                if(_regions.Count>=8){scanLimited=true;continue;}
                _scratch.Clear();_farScratch.Clear();
                WorldObjectProvider.Current.For("WeatherGuard").Query(zone,ZNet.instance.GetSyncedSimulationDistance(),_scratch,_farScratch);
                // A region that would push the total past 32768 records is skipped whole; for
                // example, 32000 collected plus 1000 new is refused.
                if(_near.Count+_distant.Count+_scratch.Count+_farScratch.Count>32768){scanLimited=true;continue;}
                _regions.Add(zone);_positions.Add(position);
                foreach(var data in _scratch)if(_nearIds.Add(data.m_uid))_near.Add(data);
                foreach(var data in _farScratch)if(_distantIds.Add(data.m_uid))_distant.Add(data);
            }
            // A record near one player and distant to another is kept only as near; the reverse
            // loop makes RemoveAt safe.
            for(int i=_distant.Count-1;i>=0;i--)if(_nearIds.Contains(_distant[i].m_uid))_distant.RemoveAt(i);
            _release.Clear();
            foreach(var pair in _protected)
            {
                var zdo=manager.GetZDO(pair.Key);
                // Release reasons in precedence order: invalid record, out of the near set, any
                // exclusion label, then lost instance or context; an empty string keeps the piece.
                var reason=zdo==null||!zdo.IsValid()?"destroyed/invalid":!_nearIds.Contains(pair.Key)?"outside retained region":Eligibility(zdo,scene)!="eligible"?Eligibility(zdo,scene):!Ready(zdo,scene,zones)?"context lost":"";
                if(reason!=""){_release.Add(pair.Key); Count(_releaseReasons,reason);Count(_releaseTotals,reason);continue;}
                // Kept pieces whose owner has drifted are given back to the server and resent at
                // once.
                if(zdo.GetOwner()!=ServerId)
                {
                    _ownerLosses++;if(_diagnostics.OptionalEnabled)RecordOwner(now,zdo);ObjectAuthority.Assign(zdo,ServerId);manager.ForceSendZDO(zdo.m_uid);
                }
            }
            // Releases run after the loop because Release removes from `_protected`.
            foreach(var id in _release)Release(id);
            _waiting=_waitingTerrain=_waitingInstance=_waitingObjects=_eligible=0;
            if(_diagnostics.DebugEnabled)
            {
                _observedCandidates.IntersectWith(_nearIds);
                var staleReasons=_staleDebug;staleReasons.Clear();
                foreach(var id in _candidateReasons.Keys)if(!_nearIds.Contains(id))staleReasons.Add(id);
                foreach(var id in staleReasons)_candidateReasons.Remove(id);
            }
            foreach(var zdo in _near)
            {
                var reason=Eligibility(zdo,scene);
                // `reasonChanged` is also true on first sight; the next check needs a known
                // previous reason, so first sightings go to the discovery branch below.
                string previous=null;bool reasonChanged=_diagnostics.DebugEnabled&&(!_candidateReasons.TryGetValue(zdo.m_uid,out previous)||previous!=reason);
                if(reasonChanged&&previous!=null)
                {
                    if(reason=="eligible")_recentPlayerCandidate=zdo.m_uid;
                    if(_diagnostics.OptionalEnabled)RecordEligibility(now,zdo,previous,reason);
                }
                // "not a wear piece" is stored only for records already known, so the map doesn't
                // fill with ordinary objects.
                if(_diagnostics.DebugEnabled&&(reason!="not a wear piece"||_candidateReasons.ContainsKey(zdo.m_uid)))_candidateReasons[zdo.m_uid]=reason;
                bool firstObservation=false;
                if(_diagnostics.DebugEnabled&&(reason=="eligible"||reason=="world-created")&&_observedCandidates.Add(zdo.m_uid))
                {
                    firstObservation=true;if(_candidateScanStarted&&reason=="eligible")_recentPlayerCandidate=zdo.m_uid;if(_diagnostics.OptionalEnabled)RecordDiscovery(now,zdo,reason);
                }
                if(reason!="eligible")
                {
                    // Excluded records are logged on first sight and on change, except
                    // world-created ones, which are logged only on a change after their first
                    // sighting.
                    Count(_exclusions,reason);if(reason!="not a wear piece"&&reasonChanged&&!firstObservation)RecordExclusion(now,zdo,reason);
                    continue;
                }
                _eligible++;
                _eligiblePieces.Add(zdo);
                // Already protected pieces still count as eligible but need no new acquisition.
                if(_protected.ContainsKey(zdo.m_uid))continue;
                if(_protected.Count>=8192){scanLimited=true;continue;}
                var instance=scene.FindInstance(zdo);
                bool terrain=TerrainReady(zdo,zones);
                bool objects=terrain&&ContextReady(zdo,scene,zones);
                // The waiting sub-counts can overlap: a piece with neither terrain nor instance
                // counts in both.
                if(!WeatherGuardRules.MayAcquire(instance!=null,terrain,objects,true)){_waiting++;if(!terrain)_waitingTerrain++;if(instance==null)_waitingInstance++;if(terrain&&!objects)_waitingObjects++;if(_diagnostics.OptionalEnabled)RecordContext(now,zdo,instance!=null,terrain,objects,zones,scene);continue;}
                // The stored creator ID, and the creator index with -1 as default, are written
                // into the live Piece so that instance carries the stored creator.
                _protected.Add(zdo.m_uid,zdo);var piece=instance.GetComponent<Piece>();_creator.Invoke(piece)=zdo.GetLong(ZDOVars.s_creator);_creatorIndex.Invoke(piece)=zdo.GetInt(ZDOVars.s_creatorIndex,-1);
                // Ownership is assigned to the server and the record is pushed out at once, so
                // peers see the change without waiting for the normal sync.
                ObjectAuthority.Assign(zdo,ServerId);manager.ForceSendZDO(zdo.m_uid);_acquired++;
            }
            if(_protected.Count>0&&!_announced){_announced=true;_diagnostics.InitialAcquisition(_protected.Count);}
            _diagnostics.CapacityState(scanLimited);
            // The time and limit flag are stored only when a Tick passes the terrain check and
            // finishes.
            _candidateScanStarted|=_near.Count>0;_lastScopeScan=now;_scopeLimited=scanLimited;
            if(_diagnostics.StepsEnabled)RefreshExposure(scene,now);
            RefreshRainEvidence(scene);
            if(_diagnostics.SummaryReady(now))ReportStatus(now,scanLimited);
        }
        private void RecordOwner(float now, ZDO zdo) => _diagnostics.Record(now, "ownership", () => ("Owner change observed; server ownership reasserted; cause unknown", Fields(zdo, ("observed_owner", zdo.GetOwner()), ("server_owner", ServerId))));
        private void RecordEligibility(float now, ZDO zdo, string previous, string reason) => _diagnostics.Record(now, "discovery", () => ("Eligibility changed", Fields(zdo, ("previous_eligibility", previous), ("eligibility", reason))));
        private void RecordDiscovery(float now, ZDO zdo, string reason) => _diagnostics.Record(now, _candidateScanStarted ? "discovery" : "initial discovery", () => ("Structural candidate first observed; creation time unknown", Fields(zdo, ("eligibility", reason), ("discovery", _candidateScanStarted ? "later_scan" : "initial_scan"))));
        private void RecordExclusion(float now, ZDO zdo, string reason) => _diagnostics.Record(now, "eligibility", () => ("Excluded from protection", Fields(zdo, ("reason", reason), ("stored_health", ObservedHealth(zdo)))));
        /// <summary>
        /// The context field factory adds the first blocker found only at verbose level, because
        /// that lookup runs its own query.
        /// </summary>
        private void RecordContext(float now, ZDO zdo, bool instanceReady, bool terrainReady, bool objectsReady, ZoneSystem zones, ZNetScene scene) => _diagnostics.Record(now, "context", () => { var fields = Fields(zdo, ("instance_loaded", instanceReady), ("terrain_loaded", terrainReady), ("surrounding_objects_loaded", objectsReady), ("locations_generated", zones.LocationsGenerated)); if (_diagnostics.VerboseAfterNormalEnabled) foreach (var pair in ContextBlocker(zdo, scene, zones)) fields[pair.Key] = pair.Value; return ("Waiting for server context", fields); });
        private void ReportStatus(float now,bool limited)
        {
            // The dictionaries are copied, so the report keeps the values of this moment even
            // after the next Tick clears them.
            if(_diagnostics.SummaryReady(now))_diagnostics.Report(now,()=>new WeatherGuardStatus{RainProtection=_protectRain,UnderwaterProtection=_protectUnderwater,Protected=_protected.Count,Eligible=_eligible,Waiting=_waiting,WaitingTerrain=_waitingTerrain,WaitingInstance=_waitingInstance,WaitingObjects=_waitingObjects,Regions=_regions.Count,Nearby=_near.Count,Distant=_distant.Count,Acquired=_acquired,Released=_released,BlockedData=_blockedData,BlockedOwner=_blockedOwner,BlockedBroadcast=_blockedBroadcast,Commands=_commands,WearPasses=_wearPasses,Limited=limited,Peers=_peers,ReadyPeers=_readyPeers,CharacterWaits=_characterWaits,Exclusions=new Dictionary<string,int>(_exclusions),ReleaseReasons=new Dictionary<string,int>(_releaseReasons),ReleaseTotals=new Dictionary<string,int>(_releaseTotals),OwnerLosses=_ownerLosses,WeatherGates=_weatherGates,WetOpportunities=_wetOpportunities,Decisions=new Dictionary<string,long>(_decisions),WeatherSuppressed=_weatherSuppressedTotal,ConfirmedPreventions=_confirmedPreventions,NativeCommands=_nativeCommands,SupportPasses=_supportPasses},()=>_rainEvidence.Values,ProtectionStatus,()=>{var counts=_exposure.Counts(_eligible,now);counts["player_biomes"]=string.Join(",",_playerBiomes.Select(pair=>pair.Key+":"+pair.Value));counts["server_environment"]=EnvMan.instance?.GetCurrentEnvironment()?.m_name;counts["server_environment_wet"]=EnvMan.IsWet();counts["weather_immune_skipped"]=_exclusions.TryGetValue("weather immune",out var iw)?iw:0;return counts;});
        }
        /// <summary>
        /// Builds a coverage view from the last scan. When no scan has run or no region is held, it
        /// returns only the header values; otherwise it classifies every near record by its current
        /// state.
        /// </summary>
        internal CoverageSnapshot Coverage(float now)
        {
            var snapshot=new CoverageSnapshot{State=_regions.Count==0?"no_ready_player_regions":"ready",Observed=_lastScopeScan>=0&&_regions.Count>0,ScanAge=_lastScopeScan<0?(float?)null:Math.Max(0,now-_lastScopeScan),Regions=_regions.Count,NearbyRecords=_near.Count,DistantRecords=_distant.Count,Limited=_scopeLimited,RainEnabled=_protectRain,UnderwaterEnabled=_protectUnderwater};
            if(!snapshot.Observed)return snapshot;
            foreach(var zdo in _near)
            {
                var reason=Eligibility(zdo,ZNetScene.instance);var view=ZNetScene.instance.FindInstance(zdo);
                // Terrain and objects are checked only for eligible records; "prepared" also
                // requires server protection and local ownership of the instance.
                bool instance=view!=null&&view.IsValid(),terrain=reason=="eligible"&&TerrainReady(zdo,ZoneSystem.instance),objects=terrain&&ContextReady(zdo,ZNetScene.instance,ZoneSystem.instance),prepared=instance&&objects&&Protects(zdo.m_uid)&&view.IsOwner();
                snapshot.Add(reason,prepared,instance,!terrain?"waiting_terrain":!objects?"waiting_objects":_protected.Count>=8192?"capacity_limit":"waiting_server_ownership");
            }
            return snapshot;
        }
        /// <summary>
        /// An iterator, so the records are classified only while the caller enumerates and use the
        /// state of that moment.
        /// </summary>
        private IEnumerable<ProtectionObservation> ProtectionStatus()
        {
            foreach(var zdo in _near)
            {
                var reason=Eligibility(zdo,ZNetScene.instance);
                if(reason=="eligible"||reason=="world-created"||reason=="excluded_prefab"||reason=="weather_protection_disabled")
                {
                    // A creator of 0 marks a world-created piece; these are skipped unless their
                    // logging is enabled.
                    bool world=zdo.GetLong(ZDOVars.s_creator,0)==0;
                    if(world&&!_diagnostics.LogWorldCreatedItems)continue;
                    bool protectedNow=Protects(zdo.m_uid);
                    var state=reason!="eligible"?reason:protectedNow?"eligible":ZNetScene.instance.FindInstance(zdo)==null?"waiting_instance":!TerrainReady(zdo,ZoneSystem.instance)?"waiting_terrain":!ContextReady(zdo,ZNetScene.instance,ZoneSystem.instance)?"waiting_objects":_protected.Count>=8192?"capacity_limit":"awaiting_acquisition";
                    yield return new ProtectionObservation{Identity=Identity(zdo),Protected=protectedNow,RainProtection=_protectRain,UnderwaterProtection=_protectUnderwater,Reason=state,Origin=world?"world_created":"player_built"};
                }
            }
        }
        /// <summary>
        /// Works out a record's selection label from cached prefab facts plus the record's own
        /// creator, persistence and health. The rules decide any exclusion, then the exclusion list
        /// and protection flags decide the final label, where "eligible" means the record may be
        /// protected.
        /// </summary>
        private string Eligibility(ZDO zdo, ZNetScene scene)
        {
            if (!zdo.IsValid()) return "invalid world data";
            int prefabHash = zdo.GetPrefab();
            if (!_eligibility.TryGetValue(prefabHash, out var cached))
            {
                var prefab = PrefabRegistry.Current.Prefab(prefabHash);
                // "missing prefab" is returned without caching, so a prefab registered later is
                // picked up.
                if (prefab == null) return "missing prefab";
                var native = PrefabRegistry.Component<Piece>(prefab);
                var wear = PrefabRegistry.Component<WearNTear>(prefab);
                var category = native?.m_category;
                // Tuple order: name, has both Piece and WearNTear, the WearNTear static-position
                // flag, roofless wear, prefab maximum health, workbench/stonecutter/feast
                // category, has a Container.
                cached = (prefab.name, native != null && wear != null, wear != null && wear.m_staticPosition, wear != null && wear.m_noRoofWear, wear == null ? 0f : wear.m_health, category == Piece.PieceCategory.BuildingWorkbench || category == Piece.PieceCategory.BuildingStonecutter || category == Piece.PieceCategory.Feasts, PrefabRegistry.Component<Container>(prefab) != null);
                if (_eligibility.Count < 4096) _eligibility[prefabHash] = cached;
            }
            if (!cached.Piece) return "not a wear piece";
            // The stored health falls back to the prefab maximum when the record has none.
            var reason = WeatherGuardRules.Exclusion(zdo.GetLong(ZDOVars.s_creator), zdo.Persistent, cached.WearPiece, cached.NoRoofWear, zdo.GetFloat(ZDOVars.s_health, cached.Health), cached.LargeStructure, cached.Container);
            return WeatherGuardRules.SelectionReason(reason, cached.Name, _excludedPrefabs, _protectRain, _protectUnderwater);
        }
        /// <summary>
        /// Finds the first blocker for diagnostics: a missing terrain sector in the 3×3 block, else
        /// a context-requiring object around the sector that is not loaded, else a "not found"
        /// marker.
        /// </summary>
        private Dictionary<string,object> ContextBlocker(ZDO zdo,ZNetScene scene,ZoneSystem zones)
        {
            var sector=zdo.GetSector();
            for(int x=sector.x-1;x<=sector.x+1;x++)for(int y=sector.y-1;y<=sector.y+1;y++) if(!zones.IsZoneLoaded(new Vector2s(x,y)))return new Dictionary<string, object>{["missing_terrain_sector"]=$"{x},{y}"};
            var objects=new List<ZDO>(); WorldObjectProvider.Current.For("WeatherGuard").Query(sector,new SimulationDistance(1,0,false),objects,null);
            foreach(var item in objects)
            {
                var p=PrefabRegistry.Current.Prefab(item.GetPrefab());
                if(p != null && RequiresContext(item, scene) && scene.FindInstance(item)==null)return new Dictionary<string, object>{["missing_object"]=item.m_uid.ToString(),["missing_prefab"]=p.name,["missing_pos"]=item.GetPosition(),["missing_persistent"]=item.Persistent,["prefab_colliders"]=PrefabRegistry.Children<Collider>(p,true).Length,["prefab_rigidbodies"]=PrefabRegistry.Children<Rigidbody>(p,true).Length,["prefab_wear_piece"]=PrefabRegistry.Component<WearNTear>(p)!=null,["retained_near"]=_nearIds.Contains(item.m_uid),["retained_distant"]=_distantIds.Contains(item.m_uid)};
            }
            return new Dictionary<string, object>{["missing_dependency"]="not_found_in_sample"};
        }
        /// <summary>
        /// Checks the record's sector and its eight neighbours; sector (5,-2) needs x from 4 to 6
        /// and y from -3 to -1 loaded.
        /// </summary>
        private static bool TerrainReady(ZDO zdo,ZoneSystem zones)
        {
            var sector=zdo.GetSector();
            for(int x=sector.x-1;x<=sector.x+1;x++)for(int y=sector.y-1;y<=sector.y+1;y++) if(!zones.IsZoneLoaded(new Vector2s(x,y)))return false;
            return true;
        }
        /// <summary>
        /// A sector is ready when its 3×3 terrain is loaded and every nearby object that
        /// RequiresContext is loaded. The mask refresh runs first so a mask change can clear stale
        /// entries before the cache is read.
        /// </summary>
        private bool ContextReady(ZDO zdo,ZNetScene scene,ZoneSystem zones)
        {
            RefreshContextMask();
            var sector=zdo.GetSector(); if(_readyContexts.TryGetValue(sector,out var cached))return cached;
            var ready=TerrainReady(zdo,zones);
            if(ready)
            {
                _contextObjects.Clear();WorldObjectProvider.Current.For("WeatherGuard").Query(sector,new SimulationDistance(1,0,false),_contextObjects,null);
                foreach(var dependency in _contextObjects)if(RequiresContext(dependency,scene)&&scene.FindInstance(dependency)==null){ready=false;break;}
            }
            _readyContexts.Add(sector,ready);
            return ready;
        }
        /// <summary>
        /// A prefab requires context if it has a collider on a layer in the engine ray mask,
        /// supports other pieces, or is a shield generator; the rules combine these. Unknown
        /// prefabs return false without caching.
        /// </summary>
        private bool RequiresContext(ZDO zdo,ZNetScene scene)
        {
            int mask = RefreshContextMask();
            int prefabHash = zdo.GetPrefab();
            if (_contextPrefabs.TryGetValue(prefabHash, out var cached)) return cached;
            var prefab=PrefabRegistry.Current.Prefab(prefabHash);
            if(prefab==null)return false;
            int colliders=0;foreach(var collider in PrefabRegistry.Children<Collider>(prefab,true))if(collider!=null&&WeatherGuardRules.ColliderUsesContextMask(collider.gameObject.layer,mask)){colliders=1;break;}
            cached=WeatherGuardRules.RequiresContext(colliders,PrefabRegistry.Component<WearNTear>(prefab)!=null&&PrefabRegistry.Component<WearNTear>(prefab).m_supports,PrefabRegistry.Component<ShieldGenerator>(prefab)!=null);
            _contextPrefabs.Add(prefabHash,cached);return cached;
        }
        /// <summary>
        /// A change in the engine mask clears both the prefab and the sector caches, since their
        /// results depend on the mask.
        /// </summary>
        private int RefreshContextMask()
        {
            int mask=_nativeContextMask();
            if(mask!=_classifiedContextMask){_contextPrefabs.Clear();_readyContexts.Clear();_classifiedContextMask=mask;}
            return mask;
        }
        private bool Ready(ZDO zdo, ZNetScene scene,ZoneSystem zones)
            => scene.FindInstance(zdo) != null && ContextReady(zdo,scene,zones);
        /// <summary>
        /// Asks the zone system, at most every 0.1 s of unscaled time, to create the local zones
        /// around each scanned player position, and only once locations are generated.
        /// </summary>
        internal void LoadTerrain()
        {
            if (!Running || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated) return;
            if (!ModuleScheduler.Current.Due(this, "terrain", Time.unscaledTime, 0.1f)) return;
            foreach (var position in _positions) _createZones(ZoneSystem.instance, position);
        }
        /// <summary>
        /// Adds the retained near and distant records to the caller's lists, skipping ones already
        /// present or invalid, then lets the provider add the live instances around the scanned
        /// positions.
        /// </summary>
        internal void AddInstances(List<ZDO> near, List<ZDO> distant)
        {
            if (!Running) return;
            var seen = _instanceSeen;seen.Clear();foreach (var z in near) seen.Add(z.m_uid);foreach (var z in distant) seen.Add(z.m_uid);
            foreach (var zdo in _near) if (zdo.IsValid() && seen.Add(zdo.m_uid)) near.Add(zdo);
            foreach (var zdo in _distant) if (zdo.IsValid() && seen.Add(zdo.m_uid)) distant.Add(zdo);
            WorldObjectProvider.Current.IncludeLiveInstances(near, distant, _positions);
        }
        /// <summary>
        /// Ownership is cleared only if the server still holds it, so another owner is left alone;
        /// valid records are resent either way.
        /// </summary>
        private void Release(ZDOID id)
        {
            if (!_protected.TryGetValue(id, out var zdo)) return;
            _protected.Remove(id);if (zdo.IsValid() && zdo.GetOwner()==ServerId) ObjectAuthority.Assign(zdo, 0);
            if (zdo.IsValid()) _manager.ForceSendZDO(id);
            _released++;
        }
        /// <summary>
        /// Order matters: diagnostics stop first, Active is cleared so Running turns false for any
        /// hook still called, the patches are removed, server-held ownership is handed back, and
        /// the state is cleared even if earlier steps threw.
        /// </summary>
        public void Dispose()
        {
            _diagnostics.Dispose();
            if (Active == this) Active = null;
            var cleanup = true;
            try
            {
                // Returns false when patch removal did not finish; the exception is thrown only
                // after the releases and clearing below.
                cleanup = ModuleCleanup.Run(_log, _module.Name, _patches.Dispose);
            }
            finally
            {
                try
                {
                    Exception firstFailure=null;int failures=0;
                    // Each release has its own try so one failure doesn't stop the rest; records
                    // are skipped if the world manager changed or the server no longer owns them.
                    foreach(var zdo in _protected.Values)try
                    {
                        if (!zdo.IsValid() || _manager != ZDOMan.instance || zdo.GetOwner() != ServerId) continue;
                        ObjectAuthority.Assign(zdo, 0);
                        _manager.ForceSendZDO(zdo.m_uid);
                    }
                    catch(Exception ex){cleanup=false;if(firstFailure==null)firstFailure=ex;failures++;}
                    if(firstFailure!=null)DiagnosticLog.Write(_log,_module.Name,CoreLogTopics.Lifecycle,"Ownership release failed for some pieces; remaining releases attempted.",new (string,object)[]{("release_failures",failures)},LogLevel.Error,false,firstFailure);
                }
                finally
                {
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
            // Thrown last, after ownership and state have been cleared, so a caller sees the
            // failure without stale protection remaining.
            if (!cleanup) throw new InvalidOperationException("Controller cleanup did not complete; paused state cannot be confirmed.");
        }
    }
}
