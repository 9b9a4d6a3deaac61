/*
 * Installs Harmony patches on the game's random event system in two groups. The gameplay group
 * puts a prefix and finalizer around UpdateRandomEvent to track a per-thread nesting depth. The
 * outermost automatic update begins and ends a selection on the active controller. A postfix on
 * GetValidEventPoints lets that controller replace the candidate point list, but only inside that
 * scope and only for random, non-standalone events. The diagnostic group counts hook keys and
 * records schedule and start outcomes; each diagnostic hook is installed on its own, and a failure
 * drops only that hook. Dispose removes both groups.
 */
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using HeimKit.Features.AFKRaidWatch.Models;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HeimKit.Features.AFKRaidWatch
{
    /// <summary>Registers the raid selection hooks and the diagnostic observers.</summary>
    public sealed class AFKRaidWatchPatches : IDisposable
    {
        /// <summary>
        /// Comma-joined labels of the hooks that installed successfully, in install order.
        /// </summary>
        public string RegisteredHooks => string.Join(",", _registered);
        /// <summary>
        /// Nonzero means the current thread is inside UpdateRandomEvent. Enter increments it and
        /// Exit restores the value saved at entry.
        /// </summary>
        [ThreadStatic] private static int _automaticDepth;
        private readonly Harmony _harmony = new("heimkit.afk_raid_watch");
        /// <summary>
        /// A separate Harmony ID lets InstallObserver remove its own patches from a method without
        /// touching gameplay patches on the same method.
        /// </summary>
        private readonly Harmony _observers = new("heimkit.afk_raid_watch.diagnostics");
        private readonly List<string> _registered = new();

        public AFKRaidWatchPatches(ManualLogSource logger = null)
        {
            try
            {
                // Both gameplay labels are added only after both patches succeed.
                _harmony.Patch(
                    AccessTools.Method(typeof(RandEventSystem), nameof(RandEventSystem.UpdateRandomEvent), new[] { typeof(float) }),
                    prefix: new HarmonyMethod(typeof(AFKRaidWatchPatches), nameof(Enter)),
                    finalizer: new HarmonyMethod(typeof(AFKRaidWatchPatches), nameof(Exit)));
                _harmony.Patch(
                    AccessTools.Method(typeof(RandEventSystem), nameof(RandEventSystem.GetValidEventPoints)),
                    postfix: new HarmonyMethod(typeof(AFKRaidWatchPatches), nameof(Filter)));
                _registered.Add("RandEventSystem.UpdateRandomEvent:control_scope");
                _registered.Add("RandEventSystem.GetValidEventPoints:control_filter");
            }
            catch
            {
                // A failure in either gameplay patch removes everything already patched under
                // _harmony and rethrows, so the gameplay hooks are never left half installed.
                _harmony.UnpatchSelf();
                throw;
            }

            // Diagnostic hooks go in after the gameplay hooks, and their failures never throw out
            // of the constructor.
            InstallObserver(logger, nameof(RandEventSystem.UpdateRandomEvent), nameof(UpdateObserved));
            InstallObserver(logger, nameof(RandEventSystem.GetValidEventPoints), nameof(CandidatesEntered), null, nameof(CandidatesFinished));
            InstallObserver(logger, nameof(RandEventSystem.GetPossibleRandomEvents), null, nameof(PossibleReturned));
            InstallObserver(logger, nameof(RandEventSystem.StartRandomEvent), nameof(StartEntered), null, nameof(StartFinished));
            // The three eligibility checks share one postfix, which tells them apart by
            // __originalMethod.Name.
            foreach (var eligibility in new[]
                {
                    nameof(RandEventSystem.HaveGlobalKeys),
                    nameof(RandEventSystem.InValidBiome),
                    nameof(RandEventSystem.CheckBase)
                })
            {
                InstallObserver(logger, eligibility, null, nameof(EligibilityReturned));
            }
            InstallObserver(logger, nameof(RandEventSystem.SetRandomEvent), nameof(SetEntered), null, nameof(SetFinished));
        }

        /// <summary>
        /// On any failure this removes its own patches from the resolved method and logs a warning
        /// when a logger was given, but does not rethrow. A label is added only after patching
        /// succeeds.
        /// </summary>
        private void InstallObserver(ManualLogSource logger,
            string method,
            string prefix = null,
            string postfix = null,
            string finalizer = null)
        {
            MethodInfo original = null;
            try
            {
                original = AccessTools.Method(typeof(RandEventSystem), method);
                if (original == null)
                {
                    // A missing method throws so that it takes the same warn-and-continue path as
                    // a failed patch.
                    throw new MissingMethodException(nameof(RandEventSystem), method);
                }
                _observers.Patch(original,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(AFKRaidWatchPatches), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(AFKRaidWatchPatches), postfix),
                    finalizer: finalizer == null ? null : new HarmonyMethod(typeof(AFKRaidWatchPatches), finalizer));
                _registered.Add($"{nameof(RandEventSystem)}.{method}:observation");
            }
            catch (Exception)
            {
                if (original != null)
                {
                    // Unpatching by _observers.Id keeps gameplay patches, such as Filter on
                    // GetValidEventPoints, in place.
                    _observers.Unpatch(original, HarmonyPatchType.All, _observers.Id);
                }

                if (logger != null)
                {
                    DiagnosticLog.Write(logger, "AFKRaidWatch",
                        "Diagnostic hook unavailable; gameplay hooks retained", LogLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Harmony hands __state from this prefix to the Exit finalizer. Example: an outer call
        /// sees depth 0, saves 0, moves depth to 1 and begins a selection. A nested call saves 1,
        /// moves depth to 2 and begins nothing.
        /// </summary>
        private static void Enter(out int __state)
        {
            __state = _automaticDepth;
            _automaticDepth++;
            Note("automatic_update_invocations");
            if (__state == 0)
            {
                AFKRaidWatchController.Active?.BeginSelection();
            }
        }

        /// <summary>
        /// As a finalizer, Exit also runs when UpdateRandomEvent throws. Depth is restored from the
        /// saved value rather than decremented, and returning __exception rethrows the native
        /// exception unchanged.
        /// </summary>
        private static Exception Exit(int __state, Exception __exception)
        {
            try
            {
                if (__exception != null)
                {
                    Note("native_automatic_update_exceptions");
                }

                if (__state == 0)
                {
                    AFKRaidWatchController.Active?.EndSelection(__exception != null);
                }
            }
            catch (Exception observationException)
            {
                // Observation failures are reported to the controller and never replace the native
                // exception.
                AFKRaidWatchController.Active?.ObservationFailed(observationException);
            }
            finally
            {
                _automaticDepth = __state;
            }
            return __exception;
        }

        /// <summary>
        /// After counting, the native list is kept outside the automatic scope, for non-random
        /// events and for events with a standalone interval. Only the remaining cases reach the
        /// controller.
        /// </summary>
        private static void
            Filter(RandomEvent ev, List<RandEventSystem.PlayerEventData> characters, ref List<Vector3> __result)
        {
            Note("get_valid_event_points_results");
            try
            {
                // A null list throws here and is reported as an observation failure instead of
                // escaping the postfix.
                AFKRaidWatchController.Active?.NativeCandidates(characters.Count, __result.Count);
            }
            catch (Exception observationException)
            {
                AFKRaidWatchController.Active?.ObservationFailed(observationException);
            }
            if (_automaticDepth == 0)
            {
                Note("outside_automatic_scope_native_retained");
                return;
            }
            if (!ev.m_random)
            {
                Note("non_random_native_retained");
                return;
            }
            if (ev.m_standaloneInterval > 0f)
            {
                Note("standalone_native_retained");
                return;
            }

            // The controller is read once, so the same instance that filters also receives any
            // failure.
            var controller = AFKRaidWatchController.Active;
            try
            {
                if (controller != null)
                {
                    __result = controller.Filter(ev, __result);
                }
            }
            catch (Exception exception)
            {
                // __result is assigned only when controller.Filter returns, so a throw leaves the
                // native list in place.
                controller?.Fail(exception);
            }
        }

        /// <summary>
        /// This does nothing while no controller is active.
        /// </summary>
        private static void Note(string key) => AFKRaidWatchController.Active?.Hook(key);

        /// <summary>
        /// Harmony injects the private field m_eventTimer through the triple-underscore parameter
        /// name.
        /// </summary>
        private static void UpdateObserved(RandEventSystem __instance, float ___m_eventTimer)
        {
            try
            {
                AFKRaidWatchController.Active?.ObserveSchedule(__instance, ___m_eventTimer);
            }
            catch (Exception exception)
            {
                AFKRaidWatchController.Active?.ObservationFailed(exception);
            }
        }

        private static void CandidatesEntered() => Note("get_valid_event_points_invocations");

        private static Exception CandidatesFinished(Exception __exception)
        {
            if (__exception != null)
            {
                Note("native_candidate_exceptions");
            }
            return __exception;
        }

        /// <summary>
        /// A null result and an empty result are counted under different keys.
        /// </summary>
        private static void
            PossibleReturned(List<KeyValuePair<RandomEvent, Vector3>> __result)
        {
            Note("possible_events_results");
            if (__result == null)
            {
                Note("possible_events_result_unknown");
                return;
            }
            if (__result.Count == 0)
            {
                Note("empty_possible_events_after_filter");
            }
        }

        /// <summary>
        /// The request is always counted by scope. The before-state snapshot is built only with
        /// debug enabled; otherwise __state stays null and StartFinished skips its comparison.
        /// </summary>
        private static void StartEntered(RandEventSystem __instance, out SetObservation __state)
        {
            __state = null;
            Note(_automaticDepth > 0 ? "automatic_start_requests" : "explicit_or_other_start_requests");
            if (AFKRaidWatchController.Active?.DebugEnabled != true)
            {
                return;
            }
            try
            {
                __state = new SetObservation
                {
                    Before = __instance.GetCurrentRandomEvent(),
                    Evidence = new RaidStartObservation
                    {
                        ObservedAt = Time.unscaledTime,
                        Origin = _automaticDepth > 0 ? "automatic_random" : "explicit_or_other"
                    }
                };
            }
            catch (Exception exception)
            {
                AFKRaidWatchController.Active?.ObservationFailed(exception);
            }
        }

        /// <summary>
        /// "Changed" is a reference comparison of the current event before and after the call. For
        /// example, none before and an event after counts as changed. Null events pass null names.
        /// </summary>
        private static Exception StartFinished(RandEventSystem __instance, SetObservation __state, Exception __exception)
        {
            if (__exception != null)
            {
                Note("native_start_request_exceptions");
            }
            if (__state != null)
            {
                try
                {
                    var current = __instance.GetCurrentRandomEvent();
                    var changed = !ReferenceEquals(__state.Before, current);
                    Note(changed ? "start_returned_changed_state" : "start_returned_unchanged_state");
                    AFKRaidWatchController.Active?.ObserveStartReturned(
                        Time.unscaledTime,
                        __state.Evidence.Origin,
                        __state.Before?.m_name,
                        current?.m_name,
                        changed,
                        __exception != null);
                }
                catch (Exception exception)
                {
                    AFKRaidWatchController.Active?.ObservationFailed(exception);
                }
            }
            return __exception;
        }

        /// <summary>
        /// Calls outside the automatic scope are ignored. Any method other than HaveGlobalKeys or
        /// InValidBiome falls to the base keys, which among the three hooked methods is only
        /// CheckBase.
        /// </summary>
        private static void EligibilityReturned(MethodBase __originalMethod, bool __result)
        {
            if (_automaticDepth == 0)
            {
                return;
            }
            Note(__originalMethod.Name == nameof(RandEventSystem.HaveGlobalKeys)
                ? __result ? "native_keys_passed" : "native_keys_rejected"
                : __originalMethod.Name == nameof(RandEventSystem.InValidBiome)
                    ? __result ? "native_biome_passed" : "native_biome_rejected"
                    : __result ? "native_base_passed" : "native_base_rejected");
        }

        /// <summary>
        /// Carries the before-state and evidence from a prefix to its finalizer through Harmony's
        /// __state.
        /// </summary>
        private sealed class SetObservation
        {
            public RandomEvent Before;
            public RaidStartObservation Evidence = new();
        }

        private static void SetEntered(RandEventSystem __instance, RandomEvent ev, out SetObservation __state)
        {
            __state = null;
            Note("set_random_event_invocations");
            var controller = AFKRaidWatchController.Active;
            if (controller?.DebugEnabled != true)
            {
                return;
            }
            try
            {
                var state = new SetObservation
                {
                    Before = __instance.GetCurrentRandomEvent()
                };
                // With depth 0 the origin is explicit_or_other. Inside the scope, an event with
                // m_standaloneInterval 5 is automatic_standalone, while a null event or a zero
                // interval is automatic_random.
                var origin = _automaticDepth == 0 ? "explicit_or_other"
                    : ev != null && ev.m_standaloneInterval > 0f ? "automatic_standalone"
                    : "automatic_random";
                state.Evidence = new RaidStartObservation
                {
                    ObservedAt = Time.unscaledTime,
                    Requested = ev?.m_name ?? "none",
                    Origin = origin
                };
                // __state is set only after it is fully built, so a throw partway through leaves
                // it null and SetFinished records nothing.
                __state = state;
            }
            catch (Exception exception)
            {
                // The controller cannot be null here, because the DebugEnabled check above
                // required it.
                controller.ObservationFailed(exception);
            }
        }

        private static Exception SetFinished(RandEventSystem __instance, SetObservation __state, Exception __exception)
        {
            if (__exception != null)
            {
                Note("native_event_setter_exceptions");
            }
            if (__state != null)
            {
                try
                {
                    // These fields complete the evidence from which RaidStartObservation derives
                    // Started and Outcome.
                    var current = __instance.GetCurrentRandomEvent();
                    __state.Evidence.Current = current?.m_name;
                    __state.Evidence.StateChanged = !ReferenceEquals(__state.Before, current);
                    __state.Evidence.Failed = __exception != null;
                    AFKRaidWatchController.Active?.ObserveOutcome(__state.Evidence);
                }
                catch (Exception exception)
                {
                    AFKRaidWatchController.Active?.ObservationFailed(exception);
                }
            }
            return __exception;
        }

        /// <summary>
        /// The nested finally blocks remove the gameplay hooks and clear the labels even if
        /// removing the observers throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _observers.UnpatchSelf();
            }
            finally
            {
                try
                {
                    _harmony.UnpatchSelf();
                }
                finally
                {
                    _registered.Clear();
                }
            }
        }
    }
}
