/*
 * Decides whether a tamed creature can be placed beyond a dungeon door by testing its whole
 * collision box against the scene, not a single point. Body builds a local box from the prefab
 * capsule and its skinned meshes, caches it per prefab, and scales it per record. Landing requires
 * a walkable threshold at both the door and its target point, then tries slots ahead of the
 * target. Each slot is walked by Sweep in short floor-following hops, and Floor supplies each
 * raycast. A slot is also rejected if it overlaps characters or a box listed in arrivals.
 */
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using System.Collections.Generic;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

/// <summary>Physically validates a dungeon arrival with the animal's collider, not only its origin.</summary>
internal sealed class TameTravelDungeonFit
{
    /// <summary>
    /// Caches the unscaled local box per prefab id, so the mesh walk runs only on a cache miss; the
    /// record's scale is applied on every call.
    /// </summary>
    private readonly PrefabCatalog<Bounds> _bodies = PrefabRegistry.Current.Catalog<Bounds>("TameTravelDungeonBody");

    /// <summary>Projects the creature rotation flat, matching arrival normalization.</summary>
    internal static Quaternion Facing(Quaternion rotation) =>
        Quaternion.LookRotation(Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up).normalized);

    /// <summary>Returns the scaled prefab capsule solely to recognize a skeleton.</summary>
    internal static Bounds SkeletonBounds(ZDO record, Vector3 root)
    {
        CapsuleCollider collider = PrefabRegistry.Component<CapsuleCollider>(PrefabRegistry.Current.Prefab(record.GetPrefab()));
        TameTravelRules.Scale(record, out var scale);
        // Size is 2r by height by 2r regardless of capsule direction, so radius 0.5, height 2 and
        // scale 1.5 give 1.5 by 3 by 1.5.
        return new Bounds(root + Vector3.Scale(collider.center, scale), Vector3.Scale(new Vector3(2f * collider.radius, collider.height, 2f * collider.radius), scale));
    }

    internal bool Body(ZDO record, out Bounds body)
    {
        body = default;
        if (!TameTravelRules.Scale(record, out var scale)) return false;
        int prefab = record.GetPrefab();
        if (!_bodies.TryGetValue(prefab, out Bounds local))
        {
            GameObject original = PrefabRegistry.Current.Prefab(prefab);
            CapsuleCollider capsule = PrefabRegistry.Component<CapsuleCollider>(original);
            if (original == null || capsule == null) return false;
            Vector3 cube = Vector3.one * (2f * capsule.radius);
            // Widens the capsule axis to its height if that is larger: radius 0.4, height 1.8,
            // direction 1 gives 0.8 by 1.8 by 0.8.
            cube[capsule.direction] = Mathf.Max(cube[capsule.direction], capsule.height);
            local = new Bounds(capsule.center, cube);
            foreach (SkinnedMeshRenderer renderer in PrefabRegistry.Children<SkinnedMeshRenderer>(original, true))
            {
                if (renderer.sharedMesh == null) continue;
                // Maps renderer space into the prefab root's space, the frame the capsule box
                // already uses.
                Matrix4x4 matrix = original.transform.worldToLocalMatrix * renderer.localToWorldMatrix;
                for (int i = 0; i < 8; i++) local.Encapsulate(matrix.MultiplyPoint3x4(PrefabCollisionBounds.Corner(renderer.localBounds, i)));
            }
            _bodies[prefab] = local;
        }
        body = new Bounds(Vector3.Scale(local.center, scale), Vector3.Scale(local.size, scale));
        // Rejects non-finite or flat boxes, such as a zero scale axis.
        return PlayerWorldScope.Finite(body.center) && PlayerWorldScope.Finite(body.size) && body.size.x > 0f && body.size.y > 0f && body.size.z > 0f;
    }

    /// <summary>Finds floor within a short approach that lies clear of door and animal geometry.</summary>
    internal bool Landing(ZDO record, Teleport door, List<Bounds> arrivals, out Vector3 position, out Bounds occupied)
    {
        position = default;
        occupied = default;
        if (!Body(record, out Bounds body) || door.m_targetPoint == null) return false;
        // Adds a 0.08 margin on x and z only.
        Vector3 half = body.extents + new Vector3(0.08f, 0f, 0.08f);
        Transform origin = door.transform, destination = door.m_targetPoint.transform;
        CapsuleCollider player = PrefabRegistry.Component<CapsuleCollider>(PrefabRegistry.Current.Prefab("Player"));
        if (player == null) return false;
        bool oversized = TameTravelTraversalRules.NeedsFullDoorClearance(body.size, player.radius, player.height);
        // The source door is checked only for clearance; the target point supplies the start and
        // facing.
        if (!Approach(origin, half, oversized, out _, out _) || !Approach(destination, half, oversized, out Vector3 start, out Quaternion facing)) return false;
        Vector3 entry = facing * Vector3.forward, right = facing * Vector3.right;
        for (int line = 0; line < 2; line++) for (int lane = -1; lane <= 1; lane++)
        {
            // Tries two rows of three lanes. With half (0.58, 1, 0.58), rows sit 1.58 and 3.14
            // ahead and lanes 1.56 apart.
            Vector3 offset = entry * (1f + half.z + line * (2f * half.z + 0.4f)) + right * lane * (2f * half.x + 0.4f);
            if (!Sweep(start, offset, facing, half, out Vector3 centre)) continue;
            // Unlike the sweep, this test also includes character layers, so a slot held by a
            // creature fails.
            if (Physics.CheckBox(centre, half, facing, Bodies, QueryTriggerInteraction.Ignore)) continue;
            Vector3 x = facing * Vector3.right * half.x, z = entry * half.z;
            // Axis-aligned extents of the rotated box, since Bounds cannot rotate and arrivals are
            // compared as Bounds.
            Vector3 outer = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(z.x), half.y, Mathf.Abs(x.z) + Mathf.Abs(z.z)) * 2f;
            Bounds trial = new(centre, outer);
            if (arrivals.Exists(trial.Intersects)) continue;
            // Subtracts the rotated body centre so the result is the creature root, not the box
            // centre.
            position = centre - facing * body.center;
            occupied = trial;
            return true;
        }
        return false;
    }

    private static readonly int Structure = LayerMask.GetMask("terrain", "Default", "Default_small", "piece", "static_solid", "vehicle");
    private static readonly int Bodies = Structure | LayerMask.GetMask("character", "character_net", "character_ghost");

    private static bool Approach(Transform door, Vector3 half, bool oversized, out Vector3 threshold, out Quaternion facing)
    {
        threshold = default; facing = Quaternion.identity;
        Vector3 outward = Vector3.ProjectOnPlane(door.forward, Vector3.up).normalized;
        // A door facing near straight up or down projects to almost zero and has no usable outward
        // direction.
        if (outward.sqrMagnitude < .99f) return false;
        facing = Quaternion.LookRotation(outward);
        // Oversized bodies probe at the door itself, others just outside it; with Floor's offsets
        // the ray spans 0.25 above to 2.5 below the door.
        if (!Floor(door.position + outward * (oversized ? 0f : half.z + .05f) - Vector3.up, out Vector3 floor)) return false;
        threshold = floor + Vector3.up * (half.y + .12f);
        // The threshold must also allow a one-metre sweep outward.
        return !Physics.CheckBox(threshold, half, facing, Structure, QueryTriggerInteraction.Ignore) && Sweep(threshold, outward, facing, half, out _);
    }

    private static bool Sweep(Vector3 start, Vector3 offset, Quaternion facing, Vector3 half, out Vector3 centre)
    {
        centre = start;
        // Caps total reach: half (0.5, 1, 0.5) has magnitude about 1.22, so the offset must stay
        // under about 9.28.
        if (half.magnitude + half.z + offset.magnitude + 1f >= 12f) return false;
        // Hops are at most 0.6 long; an offset of 1.58 takes 3 hops.
        int steps = Mathf.Max(1, Mathf.CeilToInt(offset.magnitude / .6f));
        for (int i = 1; i <= steps; i++)
        {
            Vector3 candidate = start + offset * (i / (float)steps);
            // Starts the floor search at the previous floor height.
            candidate.y = centre.y - half.y - .12f;
            if (!Floor(candidate, out Vector3 floor)) return false;
            candidate = floor + Vector3.up * (half.y + .12f);
            Vector3 delta = candidate - centre;
            // Fails on a step over 0.4, on geometry struck while moving, or on overlap at the new
            // spot.
            if (Mathf.Abs(delta.y) > .4f || Physics.BoxCast(centre, half, delta.normalized, out _, facing, delta.magnitude, Structure, QueryTriggerInteraction.Ignore) || Physics.CheckBox(candidate, half, facing, Structure, QueryTriggerInteraction.Ignore)) return false;
            for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2)
            if (!Floor(floor + facing * new Vector3(x * half.x * .85f, 0f, z * half.z * .85f), out Vector3 contact) || Mathf.Abs(contact.y - floor.y) > .4f) return false;
            centre = candidate;
        }
        return true;
    }

    private static bool Floor(Vector3 point, out Vector3 floor)
    {
        floor = default;
        // Only fixed ground counts, with normal.y at least 0.8 and above water; the final clause
        // just stores the hit and is true.
        return Physics.Raycast(point + Vector3.up * 1.25f, Vector3.down, out RaycastHit hit, 2.75f, Structure, QueryTriggerInteraction.Ignore) &&
            hit.rigidbody == null && hit.normal.y >= .8f && hit.point.y > ZoneSystem.instance.m_waterLevel && (floor = hit.point) == hit.point;
    }
}
