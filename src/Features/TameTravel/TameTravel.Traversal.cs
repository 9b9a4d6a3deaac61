/*
 * Stateless rules for portal traversal: they map cancellation reasons to player messages and turn
 * ages and squared distances into rejection reasons. Each check returns null when the input
 * passes, or the first failing reason in a fixed order. Distances arrive squared, so 144
 * corresponds to 12 metres and 48 metres is compared against 2304. Touches tests whether a
 * movement segment ends inside or passes through a box.
 */
using System;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

internal static class TameTravelTraversalRules
{
    /// <summary>
    /// Every branch, including the default, returns text, so this never yields null despite its
    /// nullable return type.
    /// </summary>
    public static string? CancellationMessage(string reason) => reason switch
    {
        "destination_distance_exceeded" or "traveller_left_destination" =>
            "Portal attempt ended: stay within 48 metres of the destination exit.",
        "arrival_timeout" or "traversal_timeout" => "Portal attempt ended: the linked arrival did not finish in time.",
        "pair_or_actor_changed" or "portal_pair_changed" =>
            "Portal attempt ended: the portal link or character changed.",
        "stale_position_observation" or "position_history_overflow" =>
            "Portal attempt ended: player position updates were incomplete.",
        "animal_left_source_range" => "Portal attempt ended: the animal moved too far from the source portal.",
        _ => "Portal attempt ended before animal relocation.",
    };

    /// <summary>
    /// Checks run in order: age, then distance, then gap. Example: an age of 1 second with a
    /// squared distance of 150 (over 12 metres) gives "jump_without_trigger_witness" before the gap
    /// is looked at.
    /// </summary>
    public static string? SourceRejection(float age, float gap, float distanceSquared)
    {
        if (!PlayerWorldScope.Finite(age) || age < 0f || age > 2f)
            return "stale_position_observation";
        if (!PlayerWorldScope.Finite(distanceSquared) ||
            distanceSquared > 144f)
            return "jump_without_trigger_witness";
        return !PlayerWorldScope.Finite(gap) || gap < 0f || gap > 2f ? "source_sample_gap" : null;
    }

    /// <summary>
    /// The relocated flag does not change the result: the limit is always 48 metres.
    /// </summary>
    public static float DestinationLimit(bool relocated) => 48f;

    /// <summary>
    /// Phase 1 expires only after placement has started and more than 30 seconds have passed; every
    /// other phase expires after 10 seconds.
    /// </summary>
    public static bool PhaseExpired(int phase, bool placementStarted, float age) =>
        phase == 1 ? placementStarted && age > 30f : age > 10f;

    public static string? DestinationRejection(float distanceSquared, float age, float window,
        bool relocated = false)
    {
        var limit = DestinationLimit(relocated);
        if (!PlayerWorldScope.Finite(distanceSquared) || distanceSquared > square(limit))
            return "destination_distance_exceeded";
        // The timeout allows 30 seconds beyond the window; with a 30 second window, an age of 61
        // is rejected and an age of 60 is not.
        return age > window + 30f ? "traversal_timeout" : null;
    }

    public static string? ArrivalRejection(bool atExit, float age, float sourceDistanceSquared)
    {
        // At the exit, arrival is rejected for the first two seconds; away from the exit, it is
        // rejected only beyond 12 metres from the source.
        if (atExit) return age < 2f ? "arrival_too_early" : null;
        return sourceDistanceSquared > 144f ? "movement_outside_linked_endpoints" : null;
    }

    static float square(float value) => value * value;

    /// <summary>
    /// A segment that ends inside the box counts as a touch, but one that starts inside and leaves
    /// does not. Otherwise a slab test narrows the entry and exit parameters along each axis.
    /// Example: box 0..1 on every axis, from (-1,.5,.5) to (2,.5,.5): on x, a=1/3 and b=2/3; y and
    /// z do not move and lie inside, so the result is true.
    /// </summary>
    public static bool Touches(Bounds box, Vector3 before, Vector3 after)
    {
        if (!PlayerWorldScope.Finite(before) || !PlayerWorldScope.Finite(after)) return false;
        float enter = 0f, exit = 1f;
        var min = box.min;
        var max = box.max;
        bool beforeInside = true, afterInside = true;
        for (int axis = 0; axis < 3; axis++)
        {
            beforeInside &= before[axis] >= min[axis] && before[axis] <= max[axis];
            afterInside &= after[axis] >= min[axis] && after[axis] <= max[axis];
        }
        if (afterInside) return true;
        if (beforeInside) return false;
        for (int axis = 0; axis < 3; axis++)
        {
            var delta = after[axis] - before[axis];
            // An axis with almost no movement cannot be divided by; it passes only if the start
            // already lies within that axis's slab.
            if (Math.Abs(delta) < .00001f)
            {
                if (before[axis] < min[axis] || before[axis] > max[axis]) return false;
                continue;
            }
            float a = (min[axis] - before[axis]) / delta;
            float b = (max[axis] - before[axis]) / delta;
            enter = Math.Max(enter, Math.Min(a, b));
            exit = Math.Min(exit, Math.Max(a, b));
            if (enter > exit) return false;
        }
        return true;
    }
}
