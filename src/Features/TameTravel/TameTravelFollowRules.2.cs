/*
 * Derives the stop and resume follow distances from the settings and the two bodies' sizes, then
 * applies them with hysteresis: a follower that has halted stays halted until the leader is beyond
 * the larger resume distance.
 */
using System;

namespace HeimKit.Features.TameTravel;

internal static class TameTravelFollowRules
{
    public static (float Stop, float Resume) Distances(float stop, float resume, float animalExtent, float playerExtent, bool lox = false)
    {
        foreach (var value in new[] { stop, resume, animalExtent, playerExtent })
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0) throw new ArgumentOutOfRangeException(nameof(stop));
        var movementFloor = lox ? 6 : 0;
        // For example, stop 2, resume 3, animal 1.5, player 0.5 and not Lox give a stop of 3 and a
        // resume of max(3, 4) = 4.
        var minimum = Math.Max(Math.Max(stop, movementFloor), animalExtent + playerExtent + 1);
        return (minimum, Math.Max(Math.Max(resume, lox ? 8 : 0), minimum + (lox ? 2 : 1)));
    }

    public static bool Stopped(bool stopped, float distanceSquared, float stop, float resume)
    {
        return stopped ? distanceSquared <= resume * resume : distanceSquared <= stop * stop;
    }
}
