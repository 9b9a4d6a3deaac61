/*
 * Tracks when each station was last worked by hand and holds automatic feeding back until a 10
 * second grace period has passed since then. A global timestamp makes every station wait at once
 * when the clock jumps backwards or the table overflows.
 */
using System.Collections.Generic;

namespace HeimKit.Features.StationSupply
{
    internal sealed class StationSupplyManualAccess
    {
        internal const float GraceSeconds = 10f;
        private readonly Dictionary<ZDOID, float> _signals = new Dictionary<ZDOID, float>();
        private float _last = float.NegativeInfinity;
        private float _global = float.NegativeInfinity;

        private bool Clock(float now)
        {
            // Non-finite times are rejected. A clock that moves backwards clears all signals and
            // restarts the grace for every station from now.
            if (!Core.World.PlayerWorldScope.Finite(now)) { return false; }
            if (now < _last) { _signals.Clear(); _global = now; }
            _last = now;
            return true;
        }

        internal void Observe(ZDOID id, float now)
        {
            if (!Clock(now) || id.IsNone()) { return; }
            // At 256 tracked stations, a new station clears the table and sets the global mark
            // instead, so no station loses its grace.
            if (_signals.Count >= 256 && !_signals.ContainsKey(id)) { _signals.Clear(); _global = now; }
            _signals[id] = now;
        }

        internal bool Available(ZDOID id, float now, out float remaining)
        {
            remaining = GraceSeconds;
            if (!Clock(now)) { return false; }
            float latest = _global;
            if (_signals.TryGetValue(id, out float signal) && signal > latest) { latest = signal; }
            // For a signal at 100, a check at 104 leaves 6 seconds and returns false. At 110
            // nothing remains, the signal is dropped and the station is available. The initial
            // negative-infinity mark leaves an untouched station available at once.
            remaining = GraceSeconds - (now - latest);
            if (remaining > 0f) { return false; }
            _signals.Remove(id);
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
