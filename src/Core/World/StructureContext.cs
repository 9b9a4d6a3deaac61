/*
 * Decides whether the world around one structure record is ready. It sizes a horizontal reach from
 * the structure's scaled prefab bounds and has a TerrainContext prepare the ground at its
 * position. It then retains each nearby relevant record in that context and reports whether every
 * one of them already has a scene instance. Bounds and relevance are cached per prefab hash.
 */
using System;
using HeimKit.Core.Prefabs;
using UnityEngine;

namespace HeimKit.Core.World;

internal sealed class StructureContext : IDisposable
{
    private readonly TerrainContext _terrain = new();
    /// <summary>
    /// For each prefab hash, whether its records are relevant and, only for relevant ones, their
    /// local bounds; once 4096 entries exist, new prefabs are evaluated on every call without being
    /// stored.
    /// </summary>
    private readonly PrefabCatalog<(bool Structure, Bounds? Bounds)> _definitions = PrefabRegistry.Current.Catalog<(bool Structure, Bounds? Bounds)>("StructureContext._definitions");
    /// <summary>
    /// Caches null results too, so a structure prefab without bounds is rejected without
    /// recomputing.
    /// </summary>
    private readonly PrefabCatalog<Bounds?> _structureBounds = PrefabRegistry.Current.Catalog<Bounds?>("StructureContext._structureBounds");

    public string? WaitReason => _terrain.WaitReason;
    public ZDOID WaitObject => _terrain.WaitObject;

    /// <summary>
    /// True only when terrain preparation succeeded and every relevant record in the context has a
    /// live scene instance.
    /// </summary>
    public bool Prepare(PlayerWorldScope scope, ZDO structure, float now)
    {
        Vector3 position = structure.GetPosition();
        int prefabHash = structure.GetPrefab();
        GameObject prefab = PrefabRegistry.Current.Prefab(prefabHash);
        if (prefab == null)
            return false;
        if (!_structureBounds.TryGetValue(prefabHash, out Bounds? localBounds))
            _structureBounds[prefabHash] = localBounds = PrefabRegistry.Current.Bounds(prefab);
        if (!localBounds.HasValue)
            return false;
        // A zero vector means no scale is stored; the uniform scalar comes next, then the prefab's
        // own local scale.
        Vector3 scale = structure.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        if (scale == Vector3.zero)
        {
            float scalar = structure.GetFloat(ZDOVars.s_scaleScalarHash, float.NaN);
            scale = float.IsNaN(scalar) ? prefab.transform.localScale : Vector3.one * scalar;
        }
        // Example: center (0,1,0) and extents (2,1,2) at scale one give 16 + 1 + 3 = 20 units of
        // reach.
        float inclusionRadius = 16f + Vector3.Scale(localBounds.Value.center, scale).magnitude + Vector3.Scale(localBounds.Value.extents, scale).magnitude;
        if (!PlayerWorldScope.Finite(inclusionRadius))
            return false;
        if (!scope.ContextReady() || !_terrain.Prepare(position, scope.Context, now, 12f))
            return false;
        bool materialized = true;
        foreach (ZDO record in scope.Context)
        {
            if (!record.IsValid() || Character.InInterior(record.GetPosition()))
                continue;
            int recordPrefab = record.GetPrefab();
            GameObject? recordAsset = PrefabRegistry.Current.Prefab(recordPrefab);
            if (recordAsset == null)
            {
                // An unknown prefab makes the result false, but the remaining records are still
                // retained.
                materialized = false;
                continue;
            }
            if (!_definitions.TryGetValue(recordPrefab, out (bool Structure, Bounds? Bounds) definition))
            {
                bool include = (PrefabRegistry.Component<Character>(recordAsset) != null
                    || PrefabRegistry.Component<ItemDrop>(recordAsset) != null
                    || PrefabRegistry.Component<Piece>(recordAsset) != null
                    || PrefabRegistry.Children<Collider>(recordAsset).Length > 0
                    || PrefabRegistry.Component<TerrainComp>(recordAsset) != null
                    || PrefabRegistry.Component<TerrainModifier>(recordAsset) != null);
                definition = (include, include ? PrefabRegistry.Current.Bounds(recordAsset) : null);
                if (_definitions.Count < 4096)
                    _definitions[recordPrefab] = definition;
            }
            if (!definition.Structure)
                continue;
            // Records without bounds skip the distance test and are always retained.
            if (definition.Bounds.HasValue)
            {
                Vector3 recordScale = record.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                if (recordScale == Vector3.zero)
                {
                    float scalar = record.GetFloat(ZDOVars.s_scaleScalarHash, float.NaN);
                    recordScale = float.IsNaN(scalar) ? recordAsset.transform.localScale : Vector3.one * scalar;
                }
                // A non-finite scale aborts the whole preparation instead of skipping the record.
                if (!PlayerWorldScope.Finite(recordScale))
                    return false;
                Bounds objectBounds = definition.Bounds.Value;
                float maximumRadius = Vector3.Scale(objectBounds.center, recordScale).magnitude
                    + Vector3.Scale(objectBounds.extents, recordScale).magnitude;
                Vector3 offset = record.GetPosition() - position;
                // Horizontal distance only, compared squared: a reach of 20 plus a record radius
                // of 5 admits X/Z offsets up to 25 at any height.
                if (offset.x * offset.x + offset.z * offset.z > (inclusionRadius + maximumRadius) * (inclusionRadius + maximumRadius))
                    continue;
            }
            if (!_terrain.Include(record, now))
                return false;
            if (ZNetScene.instance.FindInstance(record) == null)
                materialized = false;
        }
        return materialized;
    }

    public void Clear() => _terrain.Clear();
    public void Dispose() => _terrain.Dispose();
}
