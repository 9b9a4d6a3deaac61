/*
 * Tracks the last manual access time for each target and reports when its grace period has passed.
 * Observe records times, and Available measures from the later of that record and a global reset
 * mark, then forgets the target once its grace ends. Clock refuses a non-finite time and turns
 * backward time into a global reset.
 */
using System.Collections.Generic;
using HeimKit.Core.World;

namespace HeimKit.Features.StationSupply
{
  // Each observed manual access holds a target back for a grace period. A
  // clock reset or a signal overflow holds back every target.
  internal sealed class StationSupplyManualAccess
  {
    internal const float GraceSeconds = 10f;
    readonly Dictionary<ZDOID, float> _signals = new();
    float _last = float.NegativeInfinity;
    /// <summary>
    /// Time of the last clock reset or overflow; every target waits GraceSeconds from here.
    /// </summary>
    float _global = float.NegativeInfinity;
    bool Clock(float now)
    {
      if (!PlayerWorldScope.Finite(now)) return false;
      // When time moves backward the stored times are meaningless, so they are dropped and every
      // target waits a full grace from now.
      if (now < _last) { _signals.Clear(); _global = now; }
      _last = now;
      return true;
    }
    internal void Observe(ZDOID id, float now)
    {
      if (!Clock(now) || id.IsNone()) return;
      // A 257th distinct target clears all entries and starts a global grace instead of growing
      // the dictionary.
      if (_signals.Count >= 256 &&
          !_signals.ContainsKey(id))
      {
        _signals.Clear();
        _global = now;
      }
      _signals[id] = now;
    }
    internal bool Available(ZDOID id, float now, out float remaining)
    {
      remaining = GraceSeconds;
      if (!Clock(now)) return false;
      var start = _global;
      if (_signals.TryGetValue(id, out var last) && last > start) start = last;
      // Example: observed at 100 and checked at 104 gives remaining 6 and false; checked at 110,
      // remaining is 0 and the result is true.
      remaining = GraceSeconds - (now - start);
      if (remaining > 0f) return false;
      _ = _signals.Remove(id);
      remaining = 0f;
      return true;
    }
    internal void Clear()
    {
      _signals.Clear();
      _last = _global = float.NegativeInfinity;
    }
  }
}
