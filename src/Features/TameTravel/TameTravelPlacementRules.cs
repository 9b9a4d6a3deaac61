/*
 * Produces a fixed, index-addressed sequence of landing candidates, together with the geometric
 * tests used to accept them. Candidate first walks an index through concentric arcs around the
 * traveller, sized by Divisions and counted by ArcPoints. Once the arcs are used up, it alternates
 * between square spiral rings around the exit (even indexes) and around the traveller (odd
 * indexes). CandidateCount gives the total number of indexes for a caller to iterate.
 * SupportedFootprint checks a height sample against a surface plane. HasEscape walks outward
 * directions and spends a probe counter held by the caller, which EscapeDeferred then compares
 * with MaximumEscapeProbes.
 */
using System;
using System.Linq;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

/// Deterministically orders landing candidates: arcs around the traveller first, then square spirals around the exit and the
/// traveller. The sequence depends only on the animal extent and the given frame.
internal static class TameTravelPlacementRules
{
	/// Probe budget of one escape search.
	internal const int MaximumEscapeProbes = 64;
	internal const int MaximumCandidatesPerPass = 64;
	internal const int MaximumPushes = 3;
	/// <summary>
	/// Sets the half-width of each spiral grid in CandidateCount.
	/// </summary>
	internal const float LandingRadius = 48f;
	internal const float ContextRadius = 56f;
	/// Allowed rise or drop per metre while walking an escape direction.
	internal const float ObstaclePadding = 0.75f;
	/// Radial spacing between landing arcs, in metres.
	internal const float ArcStep = 0.25f;
	/// <summary>
	/// Sets the outermost arc radius here and the detour allowance in
	/// TameTravelPlacementAccess.Validate.
	/// </summary>
	internal const float SweepLimit = 12f;

	/// Grid spacing follows the extent, kept between two and three metres.
	internal static float GridSpacing(float extent) => Math.Max(2f, Math.Min(3f, extent));
	/// The first arc lies 1.55 metres beyond the extent.
	internal static float ArcStart(float extent) => extent + 1.55f;
	/// Half the extent between points on an arc, but never below the arc step.
	internal static float ArcSpacing(float extent) => Math.Max(ArcStep, extent * .5f);
	/// Arcs run in quarter-metre steps from the first arc out to the sweep limit, at least one.
	internal static int Arcs(float extent) => Math.Max(1, (int)Math.Floor((SweepLimit - ArcStart(extent)) / ArcStep + 1e-4) + 1);
	internal static int CandidateCount(float extent) {
		// For example, an extent of 2 gives a spacing of 2, so ceil(48 / 2) = 24 and the width is
		// 49. That makes 2401 grid cells per centre, counted twice for the exit and the traveller.
		var width = 2 * (int)Math.Ceiling(LandingRadius / GridSpacing(extent)) + 1;
		return ArcCandidates(extent) + width * width * 2;
	}

	internal static int ArcCandidates(float extent) {
		var count = 0;
		for (var arc = 0; arc < Arcs(extent); arc++) count += ArcPoints(arc, Arcs(extent), extent);
		return count;
	}

	private static void Divisions(int arc, int arcs, float extent, out float radius, out int front, out int behind, out float extra, out bool full) {
		// The radius grows by ArcStep on each arc. The extra angle grows linearly from 0 on the
		// first arc to π/2 on the last, so later arcs wrap further behind the traveller. front and
		// behind are the point counts for a half circle and for the extra angle at the given
		// spacing.
		radius = ArcStart(extent) + arc * ArcStep; var spacing = ArcSpacing(extent);
		extra = arcs > 1 ? (float)Math.PI * .5f * arc / (arcs - 1) : 0f;
		front = Math.Max(1, (int)Math.Ceiling(Math.PI * radius / spacing));
		behind = extra <= 0 ? 0 : (int)Math.Ceiling(extra * radius / spacing);
		full = arc == arcs - 1 && arcs > 1;
	}

	private static int ArcPoints(int arc, int arcs, float extent) {
		// The front half circle has front + 1 points running from +90° to −90° inclusive, plus
		// behind points on each side. On the last arc both sides reach 180°, so one duplicate
		// point is dropped. For example, extent 1 gives 38 arcs, and the first arc, at radius
		// 2.55, has ceil(π·2.55 / 0.5) = 17 steps, so 18 points.
		Divisions(arc, arcs, extent, out _, out var front, out var behind, out _, out var full); return front + 1 + 2 * behind - (full ? 1 : 0);
	}

	internal static Vector3 Candidate(int index, float extent, Vector3 exit, Vector3 traveller, Vector3 forward) {
		// side is forward turned 90° in the horizontal plane, so an angle of π/2 puts a point
		// straight to the side. The radius is only in metres when forward is a unit vector.
		var side = new Vector3(forward.z, 0f, -forward.x);
		for (var arc = 0; arc < Arcs(extent); arc++) {
			Divisions(arc, Arcs(extent), extent, out var radius, out var front, out var behind, out var extra, out _);
			var points = ArcPoints(arc, Arcs(extent), extent);
			if (index >= points) { index -= points; continue; }
			// Front half circle from one side to the other, then the extra angle behind each side in turn.
			var angle = index <= front ? Math.PI * .5 - index * Math.PI / front : index <= front + behind ? Math.PI * .5 + (index - front) * extra / behind : -Math.PI * .5 - (index - front - behind) * extra / behind;
			return traveller + (forward * (float)Math.Cos(angle) + side * (float)Math.Sin(angle)) * radius;
		}
		// After the arcs, even indexes belong to the exit spiral and odd indexes to the traveller
		// spiral. number is the position within that spiral, and number 0 is the centre itself.
		var centre = index % 2 == 0 ? exit : traveller; var number = index / 2;
		if (number == 0) return centre;
		// Ring r holds the numbers (2r−1)² to (2r+1)²−1, which is 8r cells. For example, numbers 1
		// to 8 fall in ring 1 and number 9 starts ring 2.
		var ring = (int)Math.Ceiling((Math.Sqrt(number + 1) - 1) / 2);
		// step picks one of the four sides of the ring, each 2r cells long, and offset is the
		// position along that side. For example, number 1 gives ring 1, step 0 and offset 0.
		var width = 2 * ring; var step = (number - (2 * ring - 1) * (2 * ring - 1)) / width; var offset = (number - (2 * ring - 1) * (2 * ring - 1)) % width;
		// Step 0 runs across at along = −r, step 1 runs along at across = r, step 2 runs back
		// across at along = r, and step 3 runs back along at across = −r. Number 1 therefore lands
		// at (−1, −1) grid units.
		var across = step == 2 ? ring - offset : step == 1 ? ring : step == 0 ? -ring + offset : -ring;
		var along = step == 2 ? ring : step == 1 ? -ring + offset : step == 0 ? -ring : ring - offset;
		return centre + (side * across + forward * along) * GridSpacing(extent);
	}

	/// Requires a sufficiently level surface whose plane through the centre height matches the sample,
	/// so the centre-derived floor never hides a drop at the sampled offset.
	internal static bool SupportedFootprint(float centerHeight, float sampleHeight, Vector3 offset, Vector3 normal) {
		// A normal with y below 0.8 means a tilt of more than about 37 degrees.
		if (normal.y < .8f || !HeimKit.Core.World.PlayerWorldScope.Finite(sampleHeight)) return false;
		// This is the plane height at the offset, from n·Δ = 0 through the centre. For example, a
		// normal of (0.28, 0.96, 0) with an offset of 1 m in x gives a floor about 0.29 m below
		// the centre height. The sample must lie within 0.5 m of it.
		var floor = centerHeight - (normal.x * offset.x + normal.z * offset.z) / normal.y;
		return Math.Abs(sampleHeight - floor) <= .5f;
	}

	/// A search that started with probes already spent and has now used up the budget is deferred.
	internal static bool EscapeDeferred(int probesBefore, int probesAfter) => probesBefore > 0 && probesAfter >= MaximumEscapeProbes;

	/// Walks up to eight horizontal directions around the outward heading in about one-metre steps; a direction that stays on
	/// continuous, clear ground for the whole distance is an escape.
	internal static bool HasEscape(Vector3 start, Vector3 outward, float distance, Func<Vector3, Vector3?> ground, Func<Vector3, Vector3, bool> clear, ref int probes) {
		// Distances below 3 m or above 32 m, and any non-finite input, are refused without
		// spending probes.
		if (!HeimKit.Core.World.PlayerWorldScope.Finite(start) || !HeimKit.Core.World.PlayerWorldScope.Finite(outward) || !HeimKit.Core.World.PlayerWorldScope.Finite(distance) || distance < 3 || distance > 32) return false;
		outward.y = 0; if (outward.sqrMagnitude < .001f) return false; outward = outward.normalized;
		var side = new Vector3(outward.z, 0f, -outward.x); var steps = (int)Math.Ceiling(distance);
		for (var probe = 0; probe < 8; probe++) {
			// Eight directions 45° apart, starting with the outward heading itself; probe 4 points
			// straight back.
			var angle = probe * Math.PI / 4; var direction = outward * (float)Math.Cos(angle) + side * (float)Math.Sin(angle); var previous = start;
			for (var i = 1; i <= steps; i++) {
				// The counter is shared through ref across calls, and every step costs one probe.
				// Running out returns false even in the middle of a direction.
				if (probes >= MaximumEscapeProbes) return false; probes++;
				// Each step keeps the previous floor height, so the ground is sampled level with
				// the last accepted point.
				var point = start + direction * (distance * i / steps); point.y = previous.y;
				// The allowed rise or drop per step is ObstaclePadding times the step length plus
				// 5 cm. For example, a distance of 3.5 gives 4 steps of 0.875 m, which allows
				// about 0.71 m.
				if (ground(point) is not {} floor || !HeimKit.Core.World.PlayerWorldScope.Finite(floor) || Math.Abs(floor.y - previous.y) > TameTravelPlacementRules.ObstaclePadding * distance / steps + .05f || !clear(previous, floor)) break;
				// Only a direction that completes every step counts as an escape; a break moves on
				// to the next direction.
				previous = floor; if (i == steps) return true;
			}
		}
		return false;
	}
}
