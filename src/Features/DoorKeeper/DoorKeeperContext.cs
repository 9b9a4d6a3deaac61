/*
 * Checks whether a door's surroundings are loaded enough to act on. Terrain near the door must be
 * prepared, and each nearby structural object in the scope's context must be accepted by the
 * terrain helper and have a live scene instance. Prepare returns false while anything is missing.
 * WaitReason and WaitObject pass on what the terrain helper is waiting for. Prefab metadata is
 * cached per prefab hash.
 */
using System;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.DoorKeeper
{
    internal sealed class DoorKeeperContext : IDisposable
    {
        private readonly TerrainContext _terrain = new();
        private readonly PrefabCatalog<(bool, Bounds?)> _definitions = PrefabRegistry.Current.Catalog<(bool, Bounds?)>(nameof(DoorKeeperContext) + "." + nameof(_definitions));
        private readonly PrefabCatalog<Bounds?> _doorBounds = PrefabRegistry.Current.Catalog<Bounds?>(nameof(DoorKeeperContext) + "." + nameof(_doorBounds));

        public string WaitReason => _terrain.WaitReason;
        public ZDOID WaitObject => _terrain.WaitObject;

        public bool Prepare(PlayerWorldScope scope, ZDO door, float now)
        {
            Vector3 center = door.GetPosition();
            int prefab = door.GetPrefab();
            GameObject doorPrefab = PrefabRegistry.Current.Prefab(prefab);
            if (doorPrefab == null)
                return false;
            if (!_doorBounds.TryGetValue(prefab, out Bounds? doorBounds))
                _doorBounds[prefab] = doorBounds = PrefabRegistry.Current.Bounds(doorPrefab);
            if (doorBounds is null)
                return false;
            Vector3 scale = door.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (scale == Vector3.zero)
            {
                float scalar = door.GetFloat(ZDOVars.s_scaleScalarHash, float.NaN);
                scale = float.IsNaN(scalar) ? doorPrefab.transform.localScale : Vector3.one * scalar;
            }
            // Margin of 16 plus the scaled offset of the bounds centre plus the scaled
            // half-diagonal. Example: centre (0, 1, 0) and extents (1, 1, 0.1) at scale 1 give 16
            // + 1 + 1.42 ≈ 18.42.
            float requiredRadius = 16f +
                Vector3.Scale(doorBounds.Value.center, scale).magnitude +
                Vector3.Scale(doorBounds.Value.extents, scale).magnitude;
            if (!PlayerWorldScope.Finite(requiredRadius))
                return false;
            // Both the scope's context set and the terrain helper must report ready for this
            // door's position.
            if (!scope.ContextReady() || !_terrain.Prepare(center, scope.Context, now, 12f))
                return false;
            bool ready = true;
            foreach (ZDO candidate in scope.Context)
            {
                // Invalid objects and objects inside interiors are skipped entirely.
                if (!candidate.IsValid() || Character.InInterior(candidate.GetPosition())) continue;
                GameObject candidatePrefab = PrefabRegistry.Current.Prefab(candidate.GetPrefab());
                // A candidate with no known prefab can't be classified. The pass is marked not
                // ready, but the loop keeps going so the remaining candidates are still
                // registered.
                if (candidatePrefab == null)
                {
                    ready = false;
                    continue;
                }
                if (!_definitions.TryGetValue(candidate.GetPrefab(), out var metadata))
                {
                    // Structural means neither a character nor an item drop, and having a Piece,
                    // any collider in its hierarchy, or a terrain component. Only structural
                    // candidates are considered further.
                    bool structural = PrefabRegistry.Component<Character>(candidatePrefab) == null &&
                        PrefabRegistry.Component<ItemDrop>(candidatePrefab) == null &&
                        (PrefabRegistry.Component<Piece>(candidatePrefab) != null ||
                         PrefabRegistry.Children<Collider>(candidatePrefab, true).Length != 0 ||
                         PrefabRegistry.Component<TerrainComp>(candidatePrefab) != null ||
                         PrefabRegistry.Component<TerrainModifier>(candidatePrefab) != null);
                    metadata = (structural, structural
                        ? PrefabRegistry.Current.Bounds(candidatePrefab) : null);
                    // New metadata stops being cached once 4096 entries are stored.
                    if (_definitions.Count < 4096)
                        _definitions[candidate.GetPrefab()] = metadata;
                }
                if (!metadata.Item1)
                    continue;
                // Structural candidates without bounds skip the distance test and are always
                // included.
                if (metadata.Item2 is { } localBounds)
                {
                    Vector3 candidateScale = candidate.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                    if (candidateScale == Vector3.zero)
                    {
                        float scalar = candidate.GetFloat(ZDOVars.s_scaleScalarHash, float.NaN);
                        candidateScale = float.IsNaN(scalar)
                            ? candidatePrefab.transform.localScale : Vector3.one * scalar;
                    }
                    // A non-finite scale on any nearby candidate fails the whole preparation, not
                    // just that candidate.
                    if (!PlayerWorldScope.Finite(candidateScale))
                        return false;
                    float bounds = Vector3.Scale(localBounds.center, candidateScale).magnitude +
                        Vector3.Scale(localBounds.extents, candidateScale).magnitude;
                    Vector3 delta = candidate.GetPosition() - center;
                    float radius = requiredRadius + bounds;
                    // Only horizontal distance counts. Example: a required radius of 18.42 plus
                    // candidate bounds of 3 gives 21.42, so a candidate 22 away on X is skipped
                    // whatever its height.
                    if (delta.x * delta.x + delta.z * delta.z > radius * radius)
                        continue;
                }
                // A rejected Include aborts at once. A candidate not yet instantiated in the scene
                // only marks the pass as not ready.
                if (!_terrain.Include(candidate, now)) return false;
                if (ZNetScene.instance.FindInstance(candidate) == null) ready = false;
            }
            return ready;
        }

        public void Clear() => _terrain.Clear();
        public void Dispose() => _terrain.Dispose();
    }
}
