/*
 * Immutable activity settings that are checked once in the constructor. Every instance therefore
 * holds finite values, a positive timeout, movement, look and interval, and a grace of zero or
 * more.
 */
using System;

namespace HeimKit.Core.Players.Models
{
    public sealed class PlayerActivityOptions
    {
        public PlayerActivityOptions(float timeout, float grace, float movement, float look, float interval)
        {
            // Finite is checked before the range tests because NaN fails every comparison. A NaN
            // timeout would make timeout <= 0 false and pass the range tests without this check.
            if (!PlayerActivityTracker.Finite(timeout) || !PlayerActivityTracker.Finite(grace)
                || !PlayerActivityTracker.Finite(movement) || !PlayerActivityTracker.Finite(look)
                || !PlayerActivityTracker.Finite(interval) || timeout <= 0 || grace < 0
                || movement <= 0 || look <= 0 || interval <= 0) { throw new ArgumentOutOfRangeException("timeout",
                    "Activity settings must be finite with positive thresholds and a nonnegative grace."); }
            Timeout = timeout; Grace = grace; Movement = movement; Look = look; Interval = interval;
        }

        public float Timeout { get; }
        public float Grace { get; }
        public float Movement { get; }
        public float Look { get; }
        public float Interval { get; }
    }
}
