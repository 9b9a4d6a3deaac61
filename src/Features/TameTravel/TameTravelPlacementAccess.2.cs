/*
 * Decides whether a traveller can walk from its position to a landing point, using the game's
 * humanoid pathfinding and then its own checks on the returned path. Warm only issues a path
 * request and throws the result away. Reachable fills the shared _path buffer and hands it to
 * Validate, together with the physics test Clear. Validate needs the path's ends near the
 * requested points, a bounded total length and detour, and every segment free of colliders at two
 * body heights.
 */
using System.Collections.Generic;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

internal sealed class TameTravelPlacementAccess
{
    private readonly List<Vector3> _path = new();
    private readonly int _walls = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    internal void Warm(Vector3 traveller, Vector3 exit)
    {
        if (Pathfinding.instance == null) return;
        Pathfinding.instance.GetPath(traveller, exit, _path, Pathfinding.AgentType.HumanoidNoSwim, false, false, false);
        // The warm-up route is thrown away; only the request itself matters here.
        _path.Clear();
    }

    internal bool Reachable(Vector3 traveller, Vector3 landing, out string reason)
    {
        // This preset reason stands when pathfinding is missing, fails or returns no points; once
        // Validate runs, it writes its own reason.
        reason = "access_path_unready_or_blocked";
        return Pathfinding.instance != null && Pathfinding.instance.GetPath(traveller, landing, _path, Pathfinding.AgentType.HumanoidNoSwim, true, false, true) && _path.Count > 0 && Validate(traveller, landing, _path, Clear, out reason);
    }

    internal static bool Validate(Vector3 traveller, Vector3 landing, IReadOnlyList<Vector3> path, System.Func<Vector3, Vector3, bool> clear, out string reason)
    {
        reason = "access_endpoint_snap";
        // The path may hold at most 128 points, its first point must be Near the traveller and its
        // last Near the landing.
        if (path.Count == 0 || path.Count > 128 || !Near(path[0], traveller) || !Near(path[path.Count - 1], landing)) return false;
        float route = 0;
        var origin = traveller;
        // The loop runs once more than there are points, using landing as the final point, so the
        // short hop from the last path point to the exact landing is also measured and
        // collision-checked.
        for (int i = 0; i <= path.Count; i++)
        {
            var point = i < path.Count ? path[i] : landing;
            if (!PlayerWorldScope.Finite(point)) { reason = "access_path_invalid"; return false; }
            route += Vector3.Distance(origin, point);
            // Route length is capped at the straight distance plus 12 and at 96 overall. For a 20
            // m straight line the route may be at most 32.
            if (route > Vector3.Distance(traveller, landing) + 12f || route > 96f) { reason = "access_route_detour"; return false; }
            // Segments shorter than 1 cm skip the collision test, such as a first point that sits
            // exactly on the traveller.
            if ((point - origin).sqrMagnitude > 1e-4f && !clear(origin, point)) { reason = "access_wall_collision"; return false; }
            origin = point;
        }
        reason = "accessible";
        return true;
    }

    private bool Clear(Vector3 start, Vector3 end)
    {
        // Both endpoints must be free at 0.8 and 1.5 above the ground, and a 0.2-radius sphere
        // swept at each height must hit nothing.
        return !Occupied(start) && !Occupied(end) && !Blocked(start, end - start, .8f) && !Blocked(start, end - start, 1.5f);
    }

    private bool Occupied(Vector3 point) => Physics.CheckSphere(point + Vector3.up * .8f, .2f, _walls, QueryTriggerInteraction.Ignore) || Physics.CheckSphere(point + Vector3.up * 1.5f, .2f, _walls, QueryTriggerInteraction.Ignore);
    private bool Blocked(Vector3 start, Vector3 delta, float height) => Physics.SphereCast(start + Vector3.up * height, .2f, delta.normalized, out _, delta.magnitude, _walls, QueryTriggerInteraction.Ignore);
    private static bool Near(Vector3 point, Vector3 target)
    {
        var delta = point - target;
        // Near allows up to 1 horizontally, measured as a circle in XZ, and up to 1 vertically.
        return new Vector2(delta.x, delta.z).sqrMagnitude <= 1 && Mathf.Abs(delta.y) <= 1;
    }
}
