/*
 * Decides whether an obliterator target may be acted on, holding it back while lever RPCs have
 * been seen recently. Observe records, for each target, the time of any of the three lever RPCs.
 * Quiet checks in order a finite clock, a clock reset, the startup window, an overflow window and
 * the target's own last lever time, and reports a reason string and the remaining seconds for the
 * first check that blocks. LocallyBusy reads the native incinerator's in-use flag through a field
 * accessor.
 */
using System.Collections.Generic;
using HarmonyLib;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;

namespace HeimKit.Features.StationSupply
{
  // Lever RPCs observed on a device keep it quiet for a fixed window, as do
  // startup, a clock reset and a signal overflow.
  internal sealed class StationSupplyObliterator
  {
    static readonly int Request = "RPC_RequestIncinerate".GetStableHashCode();
    static readonly int Animate = "RPC_AnimateLever".GetStableHashCode();
    static readonly int Return =
      "RPC_AnimateLeverReturn".GetStableHashCode();
    float _started;
    readonly float _quietSeconds;
    readonly Dictionary<ZDOID, float> _signals = new();
    float _overflowedAt = float.NegativeInfinity;
    static class Accessors
    {
      internal static readonly AccessTools.FieldRef<Incinerator, bool> Busy =
        NativeAccess.Field<Incinerator, bool>("isInUse");
    }
    internal StationSupplyObliterator(float started, float quietSeconds)
    {
      _started = started; _quietSeconds = quietSeconds;
      // Touching the accessor runs the field lookup when this object is built rather than at the
      // first LocallyBusy call.
      _ = Accessors.Busy;
    }
    internal static bool LeverMethod(int method) =>
      method == Request || method == Animate || method == Return;
    internal void Observe(ZDOID target, int method, float now)
    {
      if (target.IsNone() || !LeverMethod(method) || !PlayerWorldScope.Finite(now))
        return;
      // A 257th distinct target clears all entries and opens a global quiet window, keeping the
      // dictionary bounded.
      if (_signals.Count >= 256 &&
          !_signals.ContainsKey(target))
      {
        _signals.Clear();
        _overflowedAt = now;
      }
      _signals[target] = now;
    }
    internal bool Quiet(ZDOID target, float now) =>
      Quiet(target, now, out _, out _);
    internal bool Quiet(ZDOID target, float now, out string reason,
      out float remaining)
    {
      // The default reason covers the non-finite clock case, which returns first.
      reason = "obliterator_invalid_clock"; remaining = 0f;
      if (!PlayerWorldScope.Finite(now)) return false;
      if (now < _started)
      {
        // A clock going backward restarts the startup window from now and drops all lever times,
        // so the full window is reported as remaining.
        _started = now; _signals.Clear(); _overflowedAt = now;
        reason = "obliterator_clock_reset"; remaining = _quietSeconds;
        return false;
      }
      if (now - _started < _quietSeconds)
      {
        reason = "obliterator_startup_quiet";
        remaining = _quietSeconds - (now - _started);
        return false;
      }
      // _overflowedAt starts at negative infinity, so this window stays inactive until an overflow
      // or a reset sets it.
      if (now - _overflowedAt < _quietSeconds)
      {
        reason = "obliterator_signal_overflow_quiet";
        remaining = _quietSeconds - (now - _overflowedAt);
        return false;
      }
      if (_signals.TryGetValue(target, out var last))
      {
        if (now - last < _quietSeconds)
        {
          reason = "obliterator_lever_quiet";
          // Example: with a 10s window and a lever seen at 50, a check at 53 reports 7 seconds
          // remaining.
          remaining = _quietSeconds - (now - last);
          return false;
        }
        // An expired lever time is forgotten, so the dictionary shrinks as targets become ready.
        _ = _signals.Remove(target);
      }
      reason = "obliterator_ready"; return true;
    }
    internal static bool LocallyBusy(Incinerator? instance) =>
      instance != null && Accessors.Busy(instance);
  }
}
