/*
 * These are pure rules where the first failing check decides the SetResult.
 */
using HeimKit.Core.Control.Models;

namespace HeimKit.Core.Control.Server;

internal static class ControlRequestRules
{
    internal static SetResult Authorize(bool allowed, bool admin) =>
        !allowed ? SetResult.AdminChangesDisabled : !admin ? SetResult.NotAdmin : SetResult.None;

    /// <summary>
    /// None lets the change go ahead because the state differs from the request. Applied means it
    /// already matches.
    /// </summary>
    internal static SetResult Validate(bool known, bool mayStart, bool busy, bool current, bool requested) =>
        !known ? SetResult.UnknownSwitch : !mayStart ? SetResult.Unavailable :
        busy ? SetResult.Busy : current != requested ? SetResult.None : SetResult.Applied;

    internal static bool Spend(float now, float[] recent, ref int count, ref int next)
    {
        // This is a ring buffer of timestamps. Once it is full, a call less than 10 seconds after
        // the oldest entry is refused.
        if (count == recent.Length && now >= recent[next] && now - recent[next] < 10f)
            return false;
        recent[next] = now; next = (next + 1) % recent.Length; if (count < recent.Length) count++;
        return true;
    }
}
