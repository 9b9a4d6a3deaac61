/*
 * Decides whether a door must stay open because a player is inside a sphere around its scaled
 * geometry. A missing prefab, missing bounds or an implausible scale returns true, which keeps the
 * door open.
 */
using System;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.DoorKeeper;

internal sealed class DoorKeeperClearance
{
    /// <summary>
    /// Bounds per door prefab hash. Once 4096 entries are stored, new prefabs are measured on every
    /// call instead of cached.
    /// </summary>
    private readonly PrefabCatalog<Bounds?> _bounds = PrefabRegistry.Current.Catalog<Bounds?>(nameof(DoorKeeperClearance) + "." + nameof(_bounds));
    public bool Occupied(PlayerWorldScope scope, ZDO door, float configuredMinimum)
    {
        GameObject doorPrefab = PrefabRegistry.Current.Prefab(door.GetPrefab());
        if (!doorPrefab)
            return true;
        if (!_bounds.TryGetValue(door.GetPrefab(), out Bounds? geometry))
        {
            geometry = PrefabRegistry.Current.Bounds(doorPrefab);
            if (_bounds.Count < 4096)
                _bounds[door.GetPrefab()] = geometry;
        }
        if (geometry is null)
            return true;
        // Scale comes from the stored vector, then from a uniform scalar, then from the prefab's
        // own local scale.
        Vector3 scale = door.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        if (scale == Vector3.zero)
        {
            float scalar = door.GetFloat(ZDOVars.s_scaleScalarHash, float.NaN);
            scale = float.IsNaN(scalar) ? doorPrefab.transform.localScale : Vector3.one * scalar;
        }
        if (!PlayerWorldScope.Finite(scale) || scale.x <= 0f || scale.y <= 0f || scale.z <= 0f ||
            Math.Max(scale.x, Math.Max(scale.y, scale.z)) > 16f)
            return true;
        Vector3 position = door.GetPosition() + door.GetRotation() *
            Vector3.Scale(geometry.Value.center, scale);
        // Example: extents (1, 1.5, 0.1) at scale 1 have a magnitude of about 1.81, plus 1 gives
        // 2.81, so a configured minimum of 3 wins.
        float radius = Math.Max(configuredMinimum,
            Vector3.Scale(geometry.Value.extents, scale).magnitude + 1f);
        return PlayerWorldScope.Finite(position) && PlayerWorldScope.Finite(radius) &&
            scope.PlayerNear(position, radius);
    }
}
