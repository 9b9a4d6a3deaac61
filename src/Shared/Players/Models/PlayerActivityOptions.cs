/*
 * Holds five activity thresholds that are checked once in the constructor and read-only
 * afterwards. A value that fails the Finite check throws ArgumentOutOfRangeException. So does a
 * timeout, movement, look or interval of zero or less, or a negative grace. The exception always
 * names the timeout parameter, whichever value was rejected. A grace of exactly 0 is accepted, but
 * a timeout of 0 is not.
 */
using System;

namespace HeimKit.Shared.Players.Models;

/// <summary>
/// Validated immutable activity settings.
/// </summary>
public sealed class PlayerActivityOptions
{
    public float Timeout { get; }
    public float Grace { get; }
    public float Movement { get; }
    public float Look { get; }
    public float Interval { get; }

    public PlayerActivityOptions(float timeout, float grace, float movement, float look, float interval)
    {
        if (!PlayerActivityTracker.Finite(timeout) || !PlayerActivityTracker.Finite(grace)
            || !PlayerActivityTracker.Finite(movement) || !PlayerActivityTracker.Finite(look)
            || !PlayerActivityTracker.Finite(interval) || timeout <= 0f || grace < 0f
            || movement <= 0f || look <= 0f || interval <= 0f)
            throw new ArgumentOutOfRangeException(nameof(timeout),
                "Activity settings must be finite with positive thresholds and a nonnegative grace.");
        Timeout = timeout; Grace = grace; Movement = movement; Look = look; Interval = interval;
    }
}
