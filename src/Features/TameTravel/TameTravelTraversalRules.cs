/*
 * Pure decision helpers for tame travel, with no state. Most return a reason code string, where
 * null means the check passed; CancellationMessage turns those codes into player-facing text. They
 * cover entry limits for dungeons and doors, limits on source and destination distance and timing,
 * phase expiry, and a test for whether a movement segment touches a box.
 */
using System;

using HeimKit.Core.Native;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

internal static class TameTravelTraversalRules
{
    /// <summary>
    /// Blocks only the single case of a Lox entering that one location; leaving is always allowed.
    /// </summary>
    internal static bool DungeonAllows(int animal, int location, bool entering) =>
        !entering || animal != "Lox".GetStableHashCode() ||
        location != "Mistlands_DvergrBossEntrance1".GetStableHashCode();

    /// <summary>
    /// True when the door is wider than the player's diameter or taller than the player.
    /// </summary>
    internal static bool NeedsFullDoorClearance(Vector3 size, float playerRadius, float playerHeight) =>
        size.x > 2f * playerRadius || size.y > playerHeight;

    public static string CancellationMessage(string reason) => reason switch
    {
        "destination_distance_exceeded" or "traveller_left_destination" =>
            "Portal attempt ended: stay within 48 metres of the destination exit.",
        "arrival_timeout" or "traversal_timeout" =>
            "Portal attempt ended: the linked arrival did not finish in time.",
        "pair_or_actor_changed" or "portal_pair_changed" =>
            "Portal attempt ended: the portal link or character changed.",
        "stale_position_observation" or "position_history_overflow" =>
            "Portal attempt ended: player position updates were incomplete.",
        "animal_left_source_range" =>
            "Portal attempt ended: the animal moved too far from the source portal.",
        _ => "Portal attempt ended before animal relocation."
    };

    /// <summary>
    /// Rejects position samples older than 2 s, a jump over 12 m (squared distance 144), and sample
    /// gaps outside 0 to 2 s, in that order.
    /// </summary>
    public static string SourceRejection(float age, float gap, float distanceSquared)
    {
        if (!PlayerWorldScope.Finite(age) || age < 0f || age > 2f)
        { return "stale_position_observation"; }
        if (!PlayerWorldScope.Finite(distanceSquared) || distanceSquared > 144f)
        { return "jump_without_trigger_witness"; }
        return !PlayerWorldScope.Finite(gap) || gap < 0f || gap > 2f
            ? "source_sample_gap"
            : null;
    }

    public static float DestinationLimit(bool relocated) => 48f;

    /// <summary>
    /// Phase 1 expires only once placement has started and 30 s have passed. Every other phase
    /// expires after 10 s.
    /// </summary>
    public static bool PhaseExpired(int phase, bool placementStarted, float age) =>
        phase != 1
            ? age > 10f
            : placementStarted && age > 30f;

    /// <summary>
    /// With the 48 m limit, any squared distance over 2304 is rejected, and so is any age beyond
    /// the travel window plus 30 s.
    /// </summary>
    public static string DestinationRejection(float distanceSquared, float age,
        float window, bool relocated = false)
    {
        float limit = DestinationLimit(relocated);
        if (!PlayerWorldScope.Finite(distanceSquared) || distanceSquared > limit * limit)
        { return "destination_distance_exceeded"; }
        return age > window + 30f ? "traversal_timeout" : null;
    }

    /// <summary>
    /// At the exit, arriving in under 2 s is too early. Away from the exit, being more than 12 m
    /// from the source means the move was not through the linked portals.
    /// </summary>
    public static string ArrivalRejection(bool atExit, float age,
        float sourceDistanceSquared) => atExit
        ? age < 2f ? "arrival_too_early" : null
        : sourceDistanceSquared > 144f ? "movement_outside_linked_endpoints" : null;

    /// <summary>
    /// Slab test on the segment from before to after. An end point inside the box returns true. A
    /// start inside with the end outside counts as leaving and returns false. Otherwise the entry
    /// and exit fractions are narrowed on each axis, and the segment touches the box if the entry
    /// stays at or below the exit.
    /// </summary>
    public static bool Touches(Bounds box, Vector3 before, Vector3 after)
    {
        if (!PlayerWorldScope.Finite(before) || !PlayerWorldScope.Finite(after))
        { return false; }
        float enter = 0f;
        float exit = 1f;
        bool insideBefore = true;
        bool insideAfter = true;
        Vector3 minimum = box.min;
        Vector3 maximum = box.max;
        for (int axis = 0; axis < 3; axis++)
        {
            insideBefore &= before[axis] >= minimum[axis] && before[axis] <= maximum[axis];
            insideAfter &= after[axis] >= minimum[axis] && after[axis] <= maximum[axis];
        }
        if (insideAfter) { return true; }
        if (insideBefore) { return false; }
        for (int axis = 0; axis < 3; axis++)
        {
            float delta = after[axis] - before[axis];
            // On an axis with almost no movement, the segment can only touch the box if it already
            // lies within that axis's range.
            if (Math.Abs(delta) < 0.00001f)
            {
                if (before[axis] < minimum[axis] || before[axis] > maximum[axis])
                { return false; }
                continue;
            }
            float a = (minimum[axis] - before[axis]) / delta;
            float b = (maximum[axis] - before[axis]) / delta;
            enter = Math.Max(enter, Math.Min(a, b));
            exit = Math.Min(exit, Math.Max(a, b));
            if (enter > exit) { return false; }
        }
        return true;
    }
}
