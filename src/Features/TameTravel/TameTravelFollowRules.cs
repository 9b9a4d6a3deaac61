using System;
namespace HeimKit.Features.TameTravel;
internal static class TameTravelFollowRules {
    /// <summary>
    /// Rejects NaN, infinite or negative inputs. For example, stop 2, resume 3, animal 1.3, player
    /// 0.4 give (2.7, 3.7). As a Lox, the same inputs give (6, 8).
    /// </summary>
    public static (float Stop, float Resume) Distances(float stop, float resume, float animalExtent, float playerExtent, bool lox = false) {
        foreach (var value in new[] { stop, resume, animalExtent, playerExtent })
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f) throw new ArgumentOutOfRangeException(nameof(stop));
        // A channel below body contact can never become the stopped state.
        // Lox walk speed 3 exceeds a three-metre resume channel, so native
        // movement overshoots it every update until the pursuit limit gives up.
        var min = Math.Max(Math.Max(stop, lox ? 6f : 0f), animalExtent + playerExtent + 1f);
        var max = Math.Max(Math.Max(resume, lox ? 8f : 0f), min + (lox ? 2f : 1f));
        return (min, max);
    }
    /// <summary>
    /// The distance is squared while the limits are not; both limits are squared here.
    /// </summary>
    public static bool Stopped(bool stopped, float distanceSquared, float stop, float resume) =>
        stopped ? distanceSquared <= resume * resume : distanceSquared <= stop * stop;
}
