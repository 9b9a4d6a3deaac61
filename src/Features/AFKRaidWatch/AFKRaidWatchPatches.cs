/*
 * Patches RandEventSystem with Harmony so that normal automatic random raids can have their
 * candidate locations filtered, and records diagnostic counters about the event pipeline. Two
 * gameplay hooks are required. A prefix/finalizer pair on UpdateRandomEvent keeps a per-thread
 * depth that marks the automatic update scope, and a postfix on GetValidEventPoints lets the
 * active controller replace the point list inside that scope. The remaining observer hooks are
 * optional: each is installed on its own, and one that fails is removed and logged while the
 * gameplay hooks stay. Every hook reports through AFKRaidWatchController.Active, so counting and
 * filtering are skipped when no controller is active. AFKRaidWatchRules decides whether a location
 * holds only idle players, and AFKRaidWatchSelectionNotices summarizes exclusions for one
 * selection pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using UnityEngine;

namespace HeimKit.Features.AFKRaidWatch
{
    public sealed class AFKRaidWatchPatches : IDisposable
    {
        /// <summary>
        /// The gameplay and diagnostic patches use separate Harmony ids, so each group can be
        /// unpatched on its own. InstallObserver's cleanup relies on _observers.Id to remove only
        /// observer patches.
        /// </summary>
        readonly Harmony _harmony = new Harmony("heimkit.afk_raid_watch");
        readonly Harmony _observers = new Harmony("heimkit.afk_raid_watch.diagnostics");
        readonly List<string> _registered = new List<string>();
        /// <summary>
        /// Because the field is ThreadStatic, each thread keeps its own nesting depth, and an
        /// UpdateRandomEvent on one thread does not open the filtering scope for another.
        /// </summary>
        [ThreadStatic] static int _automaticDepth;
        public string RegisteredHooks { get { return string.Join(",", _registered); } }

        public AFKRaidWatchPatches(ManualLogSource logger = null)
        {
            try
            {
                // If either gameplay patch fails, the catch removes everything patched under
                // _harmony and rethrows, so construction installs both required hooks or neither.
                // The names are added to the list only after both patches succeed.
                _harmony.Patch(
                    AccessTools.Method(typeof(RandEventSystem), "UpdateRandomEvent", new[] { typeof(float) }),
                    prefix: new HarmonyMethod(typeof(AFKRaidWatchPatches), "Enter"),
                    finalizer: new HarmonyMethod(typeof(AFKRaidWatchPatches), "Exit"));
                _harmony.Patch(
                    AccessTools.Method(typeof(RandEventSystem), "GetValidEventPoints"),
                    postfix: new HarmonyMethod(typeof(AFKRaidWatchPatches), "Filter"));
                _registered.Add("RandEventSystem.UpdateRandomEvent:control_scope");
                _registered.Add("RandEventSystem.GetValidEventPoints:control_filter");
            }
            catch
            {
                _harmony.UnpatchSelf();
                throw;
            }

            // The observers are installed only after the gameplay hooks succeed, and a failure
            // here is logged rather than thrown.
            InstallObserver(logger, "UpdateRandomEvent", "UpdateObserved");
            InstallObserver(logger, "GetValidEventPoints", "CandidatesEntered", null, "CandidatesFinished");
            InstallObserver(logger, "GetPossibleRandomEvents", null, "PossibleReturned");
            InstallObserver(logger, "StartRandomEvent", "StartEntered", null, "StartFinished");
            InstallObserver(logger, "HaveGlobalKeys", null, "EligibilityReturned");
            InstallObserver(logger, "InValidBiome", null, "EligibilityReturned");
            InstallObserver(logger, "CheckBase", null, "EligibilityReturned");
            InstallObserver(logger, "SetRandomEvent", "SetEntered", null, "SetFinished");
        }

        void InstallObserver(ManualLogSource logger, string method, string prefix = null,
            string postfix = null, string finalizer = null)
        {
            // The variable is declared outside the try so the catch can remove a partly applied
            // patch from the method that was found.
            MethodInfo native = null;
            try
            {
                native = AccessTools.Method(typeof(RandEventSystem), method);
                // AccessTools.Method returns null for a missing method, so that case is turned
                // into an exception to reach the same cleanup and warning path.
                if (native == null) throw new MissingMethodException("RandEventSystem", method);
                _observers.Patch(native,
                    prefix == null ? null : new HarmonyMethod(typeof(AFKRaidWatchPatches), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(AFKRaidWatchPatches), postfix),
                    finalizer: finalizer == null ? null : new HarmonyMethod(typeof(AFKRaidWatchPatches), finalizer));
                _registered.Add("RandEventSystem." + method + ":observation");
            }
            catch (Exception)
            {
                // Only patches owned by the observer id are removed from this method, which leaves
                // the gameplay patches and other mods' patches in place.
                if (native != null) _observers.Unpatch(native, HarmonyPatchType.All, _observers.Id);
                if (logger != null)
                    DiagnosticLog.Write(logger, "AFKRaidWatch", "Diagnostic hook unavailable; gameplay hooks retained",
                        LogLevel.Warning);
            }
        }

        /// <summary>
        /// __state carries the depth seen on entry to the finalizer. Only the outermost call begins
        /// a selection; for example, an outer call moves the depth from 0 to 1, and a nested call
        /// reads 1, moves it to 2 and skips BeginSelection.
        /// </summary>
        static void Enter(out int __state)
        {
            __state = _automaticDepth;
            _automaticDepth++;
            Note("automatic_update_invocations");
            if (__state == 0) AFKRaidWatchController.Active?.BeginSelection();
        }

        /// <summary>
        /// Harmony runs the finalizer even when the native method throws. Restoring the saved depth
        /// in finally, instead of decrementing, keeps the counter right even if EndSelection
        /// throws. Returning __exception passes the native exception on unchanged, or null when
        /// there was none.
        /// </summary>
        static Exception Exit(int __state, Exception __exception)
        {
            try
            {
                if (__exception != null) Note("native_automatic_update_exceptions");
                if (__state == 0) AFKRaidWatchController.Active?.EndSelection(__exception != null);
            }
            catch (Exception error) { AFKRaidWatchController.Active?.ObservationFailed(error); }
            finally { _automaticDepth = __state; }
            return __exception;
        }

        static void Filter(RandomEvent ev, List<RandEventSystem.PlayerEventData> characters,
            ref List<Vector3> __result)
        {
            // This counter and the NativeCandidates report run for every call, including calls
            // outside the automatic scope.
            Note("get_valid_event_points_results");
            // Errors while reporting the native counts go to ObservationFailed, while an error
            // from the controller's Filter below goes to Fail.
            try { AFKRaidWatchController.Active?.NativeCandidates(characters.Count, __result.Count); }
            catch (Exception error) { AFKRaidWatchController.Active?.ObservationFailed(error); }
            // A depth of 0 means the call did not come from UpdateRandomEvent, so the native
            // points are kept unchanged.
            if (_automaticDepth == 0)
            {
                Note("outside_automatic_scope_native_retained");
                return;
            }
            // Only events marked random and without a standalone interval are filtered; every
            // other event keeps its native point list.
            if (!ev.m_random) { Note("non_random_native_retained"); return; }
            if (ev.m_standaloneInterval > 0f) { Note("standalone_native_retained"); return; }
            // The controller is read once, so Filter and Fail reach the same instance even if
            // Active changes in between. If Filter throws, the assignment never happens and
            // __result keeps the native list.
            var controller = AFKRaidWatchController.Active;
            try { if (controller != null) __result = controller.Filter(ev, __result); }
            catch (Exception error) { controller?.Fail(error); }
        }

        static void Note(string key) { AFKRaidWatchController.Active?.Hook(key); }

        /// <summary>
        /// The triple-underscore parameter is Harmony's injection of the private field
        /// m_eventTimer.
        /// </summary>
        static void UpdateObserved(RandEventSystem __instance, float ___m_eventTimer)
        {
            try { AFKRaidWatchController.Active?.ObserveSchedule(__instance, ___m_eventTimer); }
            catch (Exception error) { AFKRaidWatchController.Active?.ObservationFailed(error); }
        }
        static void CandidatesEntered() { Note("get_valid_event_points_invocations"); }
        static Exception CandidatesFinished(Exception __exception)
        {
            if (__exception != null) Note("native_candidate_exceptions");
            return __exception;
        }
        static void PossibleReturned(List<KeyValuePair<RandomEvent, Vector3>> __result)
        {
            Note("possible_events_results");
            if (__result == null) Note("possible_events_result_unknown");
            else if (__result.Count == 0) Note("empty_possible_events_after_filter");
        }
        static void StartEntered(RandEventSystem __instance, out SetObservation __state)
        {
            __state = null;
            // A depth above zero means the start request came from inside the automatic update.
            Note(_automaticDepth > 0 ? "automatic_start_requests" : "explicit_or_other_start_requests");
            // Snapshots are built only in debug mode. Otherwise __state stays null, and
            // StartFinished only counts exceptions.
            if (AFKRaidWatchController.Active?.DebugEnabled != true) return;
            try
            {
                // The event current before the call is kept so the finalizer can tell by reference
                // whether it changed.
                __state = new SetObservation
                {
                    Before = __instance.GetCurrentRandomEvent(),
                    Evidence = new Models.RaidStartObservation
                    {
                        ObservedAt = Time.unscaledTime,
                        Origin = _automaticDepth > 0 ? "automatic_random" : "explicit_or_other"
                    }
                };
            }
            catch (Exception error) { AFKRaidWatchController.Active?.ObservationFailed(error); }
        }
        static Exception StartFinished(RandEventSystem __instance, SetObservation __state, Exception __exception)
        {
            if (__exception != null) Note("native_start_request_exceptions");
            if (__state != null)
            {
                try
                {
                    var current = __instance.GetCurrentRandomEvent();
                    // Because the comparison is by reference, starting the same event instance
                    // again counts as unchanged.
                    var changed = !ReferenceEquals(__state.Before, current);
                    Note(changed ? "start_returned_changed_state" : "start_returned_unchanged_state");
                    AFKRaidWatchController.Active?.ObserveStartReturned(
                        Time.unscaledTime, __state.Evidence.Origin, __state.Before?.m_name, current?.m_name,
                        changed, __exception != null);
                }
                catch (Exception error) { AFKRaidWatchController.Active?.ObservationFailed(error); }
            }
            return __exception;
        }

        /// <summary>
        /// One postfix is shared by three methods, and __originalMethod.Name picks the counter. Any
        /// name other than HaveGlobalKeys or InValidBiome falls into the base counters. Results are
        /// counted only inside the automatic scope.
        /// </summary>
        static void EligibilityReturned(MethodBase __originalMethod, bool __result)
        {
            if (_automaticDepth == 0) return;
            Note(__originalMethod.Name == "HaveGlobalKeys"
                ? (__result ? "native_keys_passed" : "native_keys_rejected")
                : __originalMethod.Name == "InValidBiome"
                ? (__result ? "native_biome_passed" : "native_biome_rejected")
                : (__result ? "native_base_passed" : "native_base_rejected"));
        }

        /// <summary>
        /// Origin is explicit_or_other at depth 0; inside the scope it is automatic_standalone when
        /// the event has a positive standalone interval, and automatic_random otherwise. For a null
        /// ev, the lifted comparison is false, so the origin is automatic_random and Requested
        /// becomes "none".
        /// </summary>
        static void SetEntered(RandEventSystem __instance, RandomEvent ev, out SetObservation __state)
        {
            __state = null;
            Note("set_random_event_invocations");
            var controller = AFKRaidWatchController.Active;
            if (controller?.DebugEnabled != true) return;
            try
            {
                // controller is known to be non-null here because DebugEnabled returned true, so
                // the catch below can call it directly.
                __state = new SetObservation
                {
                    Before = __instance.GetCurrentRandomEvent(),
                    Evidence = new Models.RaidStartObservation
                    {
                        ObservedAt = Time.unscaledTime,
                        Requested = ev?.m_name ?? "none",
                        Origin = _automaticDepth == 0
                            ? "explicit_or_other"
                            : ev?.m_standaloneInterval > 0f ? "automatic_standalone" : "automatic_random"
                    }
                };
            }
            catch (Exception error) { controller.ObservationFailed(error); }
        }

        static Exception SetFinished(RandEventSystem __instance, SetObservation __state, Exception __exception)
        {
            if (__exception != null) Note("native_event_setter_exceptions");
            if (__state != null)
            {
                try
                {
                    var current = __instance.GetCurrentRandomEvent();
                    // The evidence captured on entry is completed with the result, and
                    // RaidStartObservation derives Started and Outcome from these fields.
                    __state.Evidence.Current = current?.m_name;
                    __state.Evidence.StateChanged = !ReferenceEquals(__state.Before, current);
                    __state.Evidence.Failed = __exception != null;
                    AFKRaidWatchController.Active?.ObserveOutcome(__state.Evidence);
                }
                catch (Exception error) { AFKRaidWatchController.Active?.ObservationFailed(error); }
            }
            return __exception;
        }

        /// <summary>
        /// The nested finally blocks remove the gameplay patches and clear the hook list even if
        /// removing the observers throws.
        /// </summary>
        public void Dispose()
        {
            try { _observers.UnpatchSelf(); }
            finally
            {
                try { _harmony.UnpatchSelf(); }
                finally { _registered.Clear(); }
            }
        }

        /// <summary>
        /// Created in a prefix and handed to the matching finalizer of the same call through
        /// Harmony's __state.
        /// </summary>
        sealed class SetObservation
        {
            public RandomEvent Before;
            public Models.RaidStartObservation Evidence = new Models.RaidStartObservation();
        }
    }

    public static class AFKRaidWatchRules
    {
        /// <summary>
        /// This overload calls the full check and discards the reason.
        /// </summary>
        public static bool Suppress(float x, float z, float radius,
            IEnumerable<Core.Players.Models.PlayerActivityView> players)
        {
            string reason;
            return Suppress(x, z, radius, players, out reason);
        }

        /// <summary>
        /// Returns true only when at least one player is within the radius and every nearby player
        /// is alive, not in bed and idle. Invalid geometry, or any unknown or non-finite player
        /// anywhere in the list, even a distant one, returns false. Distance is measured on the X/Z
        /// plane with a strict less-than: at radius 50, a player 30 and 40 units away gives 2500 ≥
        /// 2500 and counts as outside.
        /// </summary>
        public static bool Suppress(float x, float z, float radius,
            IEnumerable<Core.Players.Models.PlayerActivityView> players, out string reason)
        {
            // This reason covers the early geometry return and is overwritten on every other path.
            reason = "invalid_event_geometry";
            if (!Core.Players.PlayerActivityTracker.Finite(x) || !Core.Players.PlayerActivityTracker.Finite(z) ||
                !Core.Players.PlayerActivityTracker.Finite(radius) || radius <= 0f) return false;
            var any = false;
            foreach (var p in players)
            {
                if (!p.Known || !Core.Players.PlayerActivityTracker.Finite(p.X) ||
                    !Core.Players.PlayerActivityTracker.Finite(p.Y) || !Core.Players.PlayerActivityTracker.Finite(p.Z))
                {
                    reason = "unknown_actor_data";
                    return false;
                }
                // Players above height 3000 are skipped and are neither nearby nor blocking.
                if (p.Y > 3000f) continue;
                // The deltas are computed in double, which avoids float overflow when squaring
                // large coordinates.
                double dx = p.X - x;
                double dz = p.Z - z;
                if (dx * dx + dz * dz >= (double)radius * radius) continue;
                any = true;
                if (!p.Alive || p.InBed || !p.Idle)
                {
                    reason = !p.Alive ? "nearby_dead_or_loading" :
                        p.InBed ? "nearby_bed_occupant" :
                        "nearby_active_player";
                    return false;
                }
            }
            // If the list is empty or no player is nearby, the result is false with the
            // no-evidence reason.
            reason = any ? "all_nearby_players_inferred_idle" : "no_nearby_actor_evidence";
            return any;
        }
    }

    public sealed class AFKRaidWatchSelectionNotices
    {
        readonly ManualLogSource _logger;
        bool _collecting;
        long _excluded;
        public AFKRaidWatchSelectionNotices(ManualLogSource logger) { _logger = logger; }

        /// <summary>
        /// Begin resets the count, so each selection pass is counted on its own.
        /// </summary>
        public void Begin()
        {
            _collecting = true;
            _excluded = 0;
        }

        public void Excluded()
        {
            // Exclusions reported outside a Begin/End pair are ignored.
            if (_collecting) _excluded++;
        }

        public void End(bool failed)
        {
            // The values are taken before Reset, so the state is always cleared even when no line
            // is logged. A failed pass or zero exclusions logs nothing; a count of 1 uses the
            // singular "candidate".
            var count = _excluded;
            var collecting = _collecting;
            Reset();
            if (!collecting || failed || count == 0) return;
            DiagnosticLog.Write(_logger, "AFKRaidWatch",
                "Excluded " + count + " automatic raid " +
                (count == 1 ? "candidate" : "candidates") + " at AFK-only locations.", LogLevel.Info);
        }

        public void Reset()
        {
            _collecting = false;
            _excluded = 0;
        }
    }
}
