/*
 * Advances an enumerator until it ends (true), 64 steps pass, the millisecond budget is spent or
 * the adaptive limiter refuses (false); time is checked after each step, so one step runs unless
 * the limiter refuses.
 */
using System.Diagnostics;

namespace HeimKit.Core.Scheduling;

internal static class WorkSlice
{
    internal static bool Advance(System.Collections.Generic.IEnumerator<bool> work, double milliseconds = 2, int maximumUnits = 64, Func<long>? clock = null, AdaptiveOperation? adaptive = null)
    {
        clock ??= Stopwatch.GetTimestamp;
        var started = clock();
        for (var i = 0; i < maximumUnits; i++)
        {
            if (adaptive is not null && !adaptive.CanTake) break;
            if (!work.MoveNext()) { adaptive?.CountCompletion(); return true; }
            adaptive?.Count();
            if ((clock() - started) * 1000.0 / Stopwatch.Frequency >= milliseconds) break;
        }
        return false;
    }
}
