/*
 * Pure geometry and limits for choosing where an arriving tame may land and whether it has room to
 * leave. Candidate turns an index into a landing point. The low indices lie on arcs around the
 * traveller: each starts as a front half-circle and widens backwards on outer arcs. The remaining
 * indices form two interleaved square spirals, one around the exit and one around the traveller.
 * CandidateCount gives the index range callers should scan. SupportedFootprint checks a height
 * sample against a ground plane, and HasEscape walks outward along eight lanes while spending a
 * probe budget the caller shares.
 */
using Math = System.Math;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

internal static class TameTravelPlacementRules
{
    internal const int MaximumEscapeProbes = 64, MaximumCandidatesPerPass = 64, MaximumPushes = 3;
    internal const float LandingRadius = 48, ContextRadius = 56, ObstaclePadding = .75f, ArcStep = .25f, SweepLimit = 12;
    /// <summary>
    /// Grid spacing follows extent but is clamped to 2..3.
    /// </summary>
    internal static float GridSpacing(float extent) => Math.Max(2, Math.Min(3, extent));
    internal static float ArcStart(float extent) => extent + 1.55f;
    internal static float ArcSpacing(float extent) => Math.Max(ArcStep, extent * .5f);
    /// <summary>
    /// For extent 1: the first radius is 2.55, and (12 - 2.55) / 0.25 = 37.8 floors to 37, giving
    /// 38 arcs. The 1e-4 stops float error from losing an exact final step.
    /// </summary>
    internal static int Arcs(float extent) => Math.Max(1, (int)Math.Floor((SweepLimit - ArcStart(extent)) / ArcStep + 1e-4) + 1);
    internal static int CandidateCount(float extent)
    {
        // For extent 1 the spacing is 2 and ceil(48 / 2) = 24, so the square is 49 cells wide.
        // That gives 49 * 49 * 2 = 4802 grid indices, two per cell because the exit and traveller
        // spirals alternate.
        var ring = 2 * (int)Math.Ceiling(LandingRadius / GridSpacing(extent)) + 1;
        return ArcCandidates(extent) + ring * ring * 2;
    }
    internal static int ArcCandidates(float extent)
    {
        int total = 0;
        for (int arc = 0, arcs = Arcs(extent); arc < arcs; arc++) total += ArcPoints(arc, arcs, extent);
        return total;
    }
    private static void Divisions(int arc, int arcs, float extent, out float radius, out int front, out int behind, out float extra, out bool full)
    {
        radius = ArcStart(extent) + arc * ArcStep;
        var spacing = ArcSpacing(extent);
        // The extra sweep grows linearly from 0 on the first arc to 90 degrees on the last.
        extra = arcs > 1 ? 90f * Mathf.Deg2Rad * arc / (arcs - 1) : 0;
        // The front half-circle, of length pi * radius, is split into intervals of about the arc
        // spacing.
        front = Math.Max(1, (int)Math.Ceiling(Math.PI * radius / spacing));
        behind = extra <= 0 ? 0 : (int)Math.Ceiling(extra * radius / spacing);
        // On the last arc both back sweeps reach 180 degrees and meet, so one duplicate point is
        // dropped.
        full = arc == arcs - 1 && arcs > 1;
    }
    private static int ArcPoints(int arc, int arcs, float extent)
    {
        Divisions(arc, arcs, extent, out _, out var front, out var behind, out _, out var full);
        // front intervals give front + 1 points from +90 to -90 degrees, and each back side adds
        // behind points.
        return front + 1 + behind * 2 - (full ? 1 : 0);
    }
    internal static Vector3 Candidate(int index, float extent, Vector3 exit, Vector3 traveller, Vector3 forward)
    {
        // right is forward turned 90 degrees in the horizontal plane. Angle 0 points along forward
        // and +pi/2 along right.
        var right = new Vector3(forward.z, 0, -forward.x);
        for (int arc = 0, arcs = Arcs(extent); arc < arcs; arc++)
        {
            Divisions(arc, arcs, extent, out var radius, out var front, out var behind, out var extra, out _);
            var points = ArcPoints(arc, arcs, extent);
            if (index >= points) { index -= points; continue; }
            // Index 0 is at +pi/2 and index front at -pi/2. The next behind indices continue from
            // the right toward the back, and the last group continues from the left. On a full arc
            // both sides would reach pi, which is why ArcPoints removes one.
            var angle = index <= front ? Math.PI * .5 - index * Math.PI / front : index <= front + behind ? Math.PI * .5 + (index - front) * extra / behind : -Math.PI * .5 - (index - front - behind) * extra / behind;
            return traveller + (forward * (float)Math.Cos(angle) + right * (float)Math.Sin(angle)) * radius;
        }
        // Past the arcs, even indices are centred on exit and odd ones on traveller.
        var origin = index % 2 == 0 ? exit : traveller;
        index /= 2;
        if (index == 0) return origin;
        // Ring r holds indices (2r-1)^2 through (2r+1)^2 - 1, which is 8r cells. Index 1 gives
        // ring 1 and offset 0, at lateral -1, depth -1. Index 9 starts ring 2.
        var ring = (int)Math.Ceiling((Math.Sqrt(index + 1) - 1) / 2);
        var side = 2 * ring;
        var offset = index - (2 * ring - 1) * (2 * ring - 1);
        var band = offset / side;
        var along = offset % side;
        // Band 0 runs along the back edge, band 1 up the right edge, band 2 back across the front
        // and band 3 down the left edge.
        var lateral = band == 0 ? -ring + along : band == 1 ? ring : band == 2 ? ring - along : -ring;
        var depth = band == 0 ? -ring : band == 1 ? -ring + along : band == 2 ? ring : ring - along;
        return origin + (right * lateral + forward * depth) * GridSpacing(extent);
    }
    internal static bool SupportedFootprint(float centerHeight, float sampleHeight, Vector3 offset, Vector3 normal)
    {
        if (normal.y < .8f || !PlayerWorldScope.Finite(sampleHeight)) return false;
        // This is the height of the plane through the centre with the given normal, at the offset.
        // Normals with y below 0.8 were already rejected, so the divisor is never small. The
        // sample must lie within 0.5 of that height.
        var height = centerHeight - (normal.x * offset.x + normal.z * offset.z) / normal.y;
        return Math.Abs(sampleHeight - height) <= .5;
    }
    /// <summary>
    /// Only when earlier calls had already spent probes and the shared budget is now used up is a
    /// failure marked as deferred, not final.
    /// </summary>
    internal static bool EscapeDeferred(int probesBefore, int probesAfter) => probesBefore > 0 && probesAfter >= MaximumEscapeProbes;
    internal static bool HasEscape(Vector3 start, Vector3 outward, float distance, System.Func<Vector3, Vector3?> ground, System.Func<Vector3, Vector3, bool> clear, ref int probes)
    {
        // Escape distance must be finite and between 3 and 32.
        if (!PlayerWorldScope.Finite(start) || !PlayerWorldScope.Finite(outward) || !PlayerWorldScope.Finite(distance) || distance is < 3 or > 32) return false;
        outward.y = 0;
        if (outward.sqrMagnitude < .001f) return false;
        outward = outward.normalized;
        var right = new Vector3(outward.z, 0, -outward.x);
        // Steps are at most one unit long. A distance of 7.5 gives 8 steps of 0.9375.
        var steps = (int)Math.Ceiling(distance);
        for (int lane = 0; lane < 8; lane++)
        {
            // The eight lanes are 45 degrees apart, starting straight outward. Lane 4 points
            // directly back.
            var angle = lane * Math.PI / 4.0;
            var direction = outward * (float)Math.Cos(angle) + right * (float)Math.Sin(angle);
            var origin = start;
            for (int step = 1; step <= steps; step++)
            {
                // probes is shared with the caller through ref, so the 64-probe cap spans all
                // lanes and any earlier calls.
                if (probes >= MaximumEscapeProbes) return false;
                probes++;
                var item = ground(start + direction * (distance * step / steps));
                // Each step may rise or fall at most 0.75 times the step length plus 0.05, which
                // is 0.8 for 8 steps over distance 8. A failure ends only this lane; the next lane
                // starts again from start.
                if (!item.HasValue || !PlayerWorldScope.Finite(item.Value) || Math.Abs(item.Value.y - origin.y) > ObstaclePadding * distance / steps + .05f || !clear(origin, item.Value)) break;
                origin = item.Value;
                if (step == steps) return true;
            }
        }
        return false;
    }
}
