/*
 * Decides when an obliterator may be fed by holding it back after lever activity, after startup
 * and after a clock reset or signal overflow. Observe records the time of lever RPCs for each
 * target. Quiet runs its checks in a fixed order and reports the first reason that blocks, with
 * the seconds left. LocallyBusy reads the incinerator's private in-use flag through a Harmony
 * field reference.
 */
using System.Collections.Generic;
using HarmonyLib;
using HeimKit.Core.Native;

namespace HeimKit.Features.StationSupply
{
    internal sealed class StationSupplyObliterator
    {
        private static readonly int Request =
            "RPC_RequestIncinerate".GetStableHashCode();
        private static readonly int Animate =
            "RPC_AnimateLever".GetStableHashCode();
        private static readonly int Return =
            "RPC_AnimateLeverReturn".GetStableHashCode();
        /// <summary>
        /// Only the three lever-related RPCs, matched by the stable hash of their names, count as
        /// activity.
        /// </summary>
        internal static bool LeverMethod(int method) =>
            method == Request || method == Animate || method == Return;

        private static class Accessors
        {
            internal static readonly AccessTools.FieldRef<Incinerator, bool> Busy =
                NativeAccess.Field<Incinerator, bool>("isInUse");
        }

        private readonly Dictionary<ZDOID, float> _signals =
            new Dictionary<ZDOID, float>();
        private float _started;
        private float _overflowedAt = float.NegativeInfinity;
        private readonly float _quietSeconds;

        internal StationSupplyObliterator(float started, float quietSeconds)
        {
            _started = started;
            _quietSeconds = quietSeconds;
            // Reading Accessors.Busy here runs the nested class's static initializer, which
            // resolves the field reference, at construction rather than on the first LocallyBusy
            // call.
            _ = Accessors.Busy;
        }

        internal void Observe(ZDOID target, int method, float now)
        {
            if (target.IsNone() || !LeverMethod(method) || !Core.World.PlayerWorldScope.Finite(now)) { return; }
            // Past 256 tracked targets, a new target clears the table and starts a global quiet
            // period from now, so no lever signal is missed.
            if (_signals.Count >= 256 && !_signals.ContainsKey(target))
            {
                _signals.Clear();
                _overflowedAt = now;
            }
            _signals[target] = now;
        }

        internal bool Quiet(ZDOID target, float now)
        {
            return Quiet(target, now, out _, out _);
        }

        /// <summary>
        /// The checks run in order: clock, reset, startup, overflow, then per-target lever. With 10
        /// quiet seconds and a start at 0, a call at 4 reports startup quiet with 6 seconds left.
        /// </summary>
        internal bool Quiet(ZDOID target, float now, out string reason, out float remaining)
        {
            reason = "obliterator_invalid_clock";
            remaining = 0f;
            if (!Core.World.PlayerWorldScope.Finite(now)) { return false; }
            // Time moving backwards is treated as a restart. Startup and overflow marks move to
            // now, all signals are dropped, and a full quiet period is reported.
            if (now < _started)
            {
                _started = now;
                _signals.Clear();
                _overflowedAt = now;
                reason = "obliterator_clock_reset";
                remaining = _quietSeconds;
                return false;
            }
            if (now - _started < _quietSeconds) {
                reason = "obliterator_startup_quiet";
                remaining = _quietSeconds - (now - _started);
                return false;
            }
            if (now - _overflowedAt < _quietSeconds) {
                reason = "obliterator_signal_overflow_quiet";
                remaining = _quietSeconds - (now - _overflowedAt);
                return false;
            }
            if (_signals.TryGetValue(target, out float signal))
            {
                if (now - signal < _quietSeconds) {
                    reason = "obliterator_lever_quiet";
                    remaining = _quietSeconds - (now - signal);
                    return false;
                }
                // A signal older than the quiet period is removed, so the next call for this
                // target skips straight to ready.
                _signals.Remove(target);
            }
            reason = "obliterator_ready";
            return true;
        }

        /// <summary>
        /// A null instance counts as not busy.
        /// </summary>
        internal static bool LocallyBusy(Incinerator instance) =>
            instance != null && Accessors.Busy(instance);
    }
}
