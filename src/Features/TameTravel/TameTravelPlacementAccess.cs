/*
 * Checks whether a landing point can be walked to from the traveller. Reachable asks the native
 * planner for a humanoid, non-swimming route into the shared _path buffer and hands it to
 * Validate. Validate checks that the route starts and ends at the right places, walks every
 * segment including a final hop to the landing, and caps the total length. It calls Clear for each
 * segment, which tests sphere overlaps and sweeps against _walls. Warm makes the same kind of
 * planner request but throws the route away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

/// Checks that a landing candidate can be walked to from the traveller along the native path, with room for the animal's body
/// on every segment.
internal sealed class TameTravelPlacementAccess
{
	private readonly List<Vector3> _path = new();
	/// <summary>
	/// Layers treated as solid by both the overlap spheres and the swept spheres.
	/// </summary>
	private readonly int _walls = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

	/// Asks the native planner to build its search tree from the traveller to the exit.
	internal void Warm(Vector3 traveller, Vector3 exit) {
		if (Pathfinding.instance == null) return;
		Pathfinding.instance.GetPath(traveller, exit, _path, Pathfinding.AgentType.HumanoidNoSwim, false, false, false);
		// The warm-up route is dropped so that nothing from it stays in the buffer that Reachable
		// reads.
		_path.Clear();
	}

	/// Requests a native path to the candidate and validates it; an empty or missing path counts as not ready or blocked.
	internal bool Reachable(Vector3 traveller, Vector3 landing, out string reason) {
		// Preset so that every early failure (no planner, GetPath false, empty path) reports this
		// reason; Validate overwrites it when it runs.
		reason = "access_path_unready_or_blocked";
		return Pathfinding.instance != null &&
			Pathfinding.instance.GetPath(traveller, landing, _path, Pathfinding.AgentType.HumanoidNoSwim, true, false, true) &&
			_path.Count > 0 &&
			Validate(traveller, landing, _path, Clear, out reason);
	}

	internal static bool Validate(Vector3 traveller, Vector3 landing, IReadOnlyList<Vector3> path, Func<Vector3, Vector3, bool> clear, out string reason) {
		reason = "access_endpoint_snap";
		// Each endpoint must lie within 1 m horizontally and 1 m vertically of the traveller or
		// the landing, and routes of more than 128 points are refused.
		if (path.Count == 0 || path.Count > 128 || !Near(path[0], traveller) || !Near(path[path.Count - 1], landing)) {
			reason = "access_endpoint_snap";
			return false;
		}
		var total = 0f;
		var previous = traveller;
		// The loop runs Count + 1 times, and its last pass is a hop from the final path point to
		// the landing itself. For example, three path points give the segments traveller→p0,
		// p0→p1, p1→p2 and p2→landing.
		for (var i = 0; i <= path.Count; i++) {
			var next = i < path.Count ? path[i] : landing;
			if (!HeimKit.Core.World.PlayerWorldScope.Finite(next)) { reason = "access_path_invalid"; return false; }
			total += Vector3.Distance(previous, next);
			// The running length may exceed the straight distance by at most SweepLimit (12 m) and
			// may never exceed 96 m. For example, a landing 10 m away allows at most 22 m of
			// route.
			if (total > Vector3.Distance(traveller, landing) + TameTravelPlacementRules.SweepLimit || total > 96f) { reason = "access_route_detour"; return false; }
			// Segments shorter than 1 cm skip the clearance test, so a start point that matches
			// the traveller is never swept with zero length.
			if ((next - previous).sqrMagnitude > 0.0001f && !clear(previous, next)) { reason = "access_wall_collision"; return false; }
			previous = next;
		}
		reason = "accessible";
		return true;
	}

	/// Both segment ends must be free, and spheres at chest and head height are swept along every route segment.
	private bool Clear(Vector3 start, Vector3 end) =>
		!Occupied(start) && !Occupied(end) && !Blocked(start, end - start, 0.8f) && !Blocked(start, end - start, 1.5f);
	/// <summary>
	/// Uses two 0.2 m spheres at 0.8 m and 1.5 m above the point, the same heights that Clear
	/// sweeps, and ignores trigger colliders.
	/// </summary>
	private bool Occupied(Vector3 point) =>
		Physics.CheckSphere(point + Vector3.up * 0.8f, 0.2f, _walls, QueryTriggerInteraction.Ignore) ||
		Physics.CheckSphere(point + Vector3.up * 1.5f, 0.2f, _walls, QueryTriggerInteraction.Ignore);
	/// <summary>
	/// Sweeps the whole length of delta; Validate never passes a near-zero delta here.
	/// </summary>
	private bool Blocked(Vector3 start, Vector3 delta, float height) =>
		Physics.SphereCast(start + Vector3.up * height, 0.2f, delta.normalized, out _, delta.magnitude, _walls, QueryTriggerInteraction.Ignore);
	/// <summary>
	/// Near accepts a point inside a 1 m horizontal radius and a ±1 m vertical band.
	/// </summary>
	private static bool Near(Vector3 point, Vector3 target) { var delta = point - target; return new Vector2(delta.x, delta.z).sqrMagnitude <= 1f && Mathf.Abs(delta.y) <= 1f; }
}
