/*
 * Builds read-only metadata for one supported dungeon location prefab, without touching any live
 * world state. The constructor rejects a prefab by throwing InvalidDataException when its name has
 * no entry in Labels, it lacks interior Location metadata, or no usable gateway passes validation.
 * It records generator and pickup points, then walks every Teleport to keep only enter/exit pairs
 * that are mutually linked, always active and free of other enabled behaviours. Each kept gateway
 * stores a sibling-index path, its exterior and interior offsets in the prefab's own frame, and
 * the largest horizontal offset.
 */
#nullable enable
using HeimKit.Core.Prefabs;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HeimKit.Features.SharedMap
{
    // Pure offline location metadata. This file never reads ZDOMan and deliberately has
    // no timer, pickup, table, or discovery side effects.
    internal sealed class SharedMapDungeonPrefab
    {
        /// <summary>
        /// Membership in this ordinal map decides which location prefabs are supported at all, and
        /// the value is the marker text shown for them; several prefab variants share one label.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, string> Labels
            = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Crypt2"] = "Burial Chamber",
                ["Crypt3"] = "Burial Chamber",
                ["Crypt4"] = "Burial Chamber",
                ["SunkenCrypt4"] = "Sunken Crypt",
                ["TrollCave02"] = "Troll Cave",
                ["MountainCave02"] = "Frost Cave",
                ["Mistlands_DvergrTownEntrance1"] = "Infested Mine",
                ["Mistlands_DvergrTownEntrance2"] = "Infested Mine",
                ["Mistlands_DvergrBossEntrance1"] = "Infested Citadel",
                ["Hildir_crypt"] = "Smouldering Tomb",
                ["Hildir_cave"] = "Howling Cavern",
                ["MorgenHole1"] = "Putrid Hole",
                ["MorgenHole2"] = "Putrid Hole",
                ["MorgenHole3"] = "Putrid Hole",
                ["PlaceofMystery3"] = "Reto's Tomb",
                ["BearCave"] = "Bear Cave",
                ["TheHole01"] = "Winding Tunnels",
                ["MorkBorg"] = "Mörkhalla",
            };

        public string Name { get; }
        public string Label { get; }
        public IReadOnlyList<Models.DungeonGateway> Gateways { get; }
        public float MaximumOffset { get; }
        public (int Hash, Vector3 Position, string Prefab)[] Pickups { get; }
        public int[] Generators { get; }
        public (int Hash, Vector3 Position)[] GeneratorPoints { get; }
        public bool CustomInterior { get; }
        public Vector3 CustomInteriorShift { get; }
        public (int Hash, Vector3 Position, string Prefab)[] CustomPickups { get; }

        /// <summary>
        /// Every failure is reported as InvalidDataException, so a caller can catch that type to
        /// mark the prefab unsupported and keep going.
        /// </summary>
        public SharedMapDungeonPrefab(GameObject prefab)
        {
            PrefabRegistry.Current.Observe(prefab);
            Name = prefab.name;
            if (!Labels.TryGetValue(Name, out string? label))
                throw new System.IO.InvalidDataException("Unsupported dungeon prefab.");
            Label = label;
            Location? metadata = PrefabRegistry.Component<Location>(prefab);
            if (metadata == null || !metadata.m_hasInterior)
                throw new System.IO.InvalidDataException("Dungeon has no native interior metadata.");

            // A custom interior is used only when the flag is set and both the interior transform
            // and the generator exist, so the later dereferences of those two are guarded.
            CustomInterior = metadata.m_useCustomInteriorTransform
                && metadata.m_interiorTransform != null
                && metadata.m_generator != null;
            CustomInteriorShift = CustomInterior
                ? metadata.m_interiorTransform.localPosition + metadata.m_generator.transform.localPosition
                : Vector3.zero;
            if (CustomInterior)
            {
                // The shift adds both local positions on x and z but takes y from the interior
                // transform alone; interior local (10, 5000, 0) with generator local (2, 3, 4)
                // gives (12, 5000, 4).
                CustomInteriorShift = new Vector3(
                    CustomInteriorShift.x,
                    metadata.m_interiorTransform.localPosition.y,
                    CustomInteriorShift.z);
            }
            Pickups = SharedMapDungeonLoot.Points(prefab, CustomInterior ? metadata.m_interiorTransform : null);
            CustomPickups = CustomInterior
                ? SharedMapDungeonLoot.Points(metadata.m_interiorTransform.gameObject, null)
                : Array.Empty<(int, Vector3, string)>();
            // Positions are made relative to the prefab root and rotated by its inverse rotation,
            // so they stay correct for any placement rotation; the hash comes from the generator
            // object's prefab name.
            GeneratorPoints = PrefabRegistry.Children<DungeonGenerator>(prefab, true)
                .Select(g => new {
                    Hash = Utils.GetPrefabName(g.gameObject).GetStableHashCode(),
                    Position = Quaternion.Inverse(prefab.transform.rotation) * (g.transform.position - prefab.transform.position),
                })
                .Select(g => (g.Hash, g.Position)).ToArray();
            // Several generators can share one prefab, so the hash list keeps each one once.
            Generators = GeneratorPoints.Select(g => g.Hash).Distinct().ToArray();

            List<Models.DungeonGateway> gateways = new List<Models.DungeonGateway>();
            Transform root = prefab.transform;
            foreach (Teleport entrance in PrefabRegistry.Children<Teleport>(prefab, true))
            {
                Teleport target = entrance.m_targetPoint;
                // An entrance is kept only if it says enter, its target says exit and points
                // straight back at it, and that target lives inside this same prefab.
                if (!entrance.enabled || entrance.m_hoverText != "$location_enter" || target == null
                    || target.m_targetPoint != entrance || target.m_hoverText != "$location_exit"
                    || !target.transform.IsChildOf(root)) continue;
                // Both endpoints are stored in the root's local frame; the markers file rebuilds
                // world positions as root + rotation * offset.
                Vector3 offset = Quaternion.Inverse(root.rotation) * (entrance.transform.position - root.position);
                Vector3 interior = Quaternion.Inverse(root.rotation) * (target.transform.position - root.position);
                // The exterior end must stay within 1000 units vertically of the root and the
                // interior end must sit at local y 4000 or higher; any other pair is skipped, not
                // rejected.
                if (!Finite(offset) || !Finite(interior) || Math.Abs(offset.y) >= 1000f || interior.y < 4000f) continue;
                List<string> path = new List<string>();
                bool staticPath = true;
                // Walks from the entrance up to the root, so the entrance object itself is part of
                // the path but the root is not.
                for (Transform t = entrance.transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.activeSelf) { staticPath = false; break; }
                    foreach (MonoBehaviour behaviour in PrefabRegistry.Components<MonoBehaviour>(t))
                    {
                        // A destroyed component, or any enabled behaviour other than this entrance
                        // and the Location, could change the gateway at runtime, so the gateway is
                        // skipped.
                        if (behaviour == null || (behaviour != entrance && behaviour != metadata && behaviour.enabled))
                            staticPath = false;
                    }
                    if (t == root) break;
                    // Prepending keeps the order root-to-leaf: a root child at index 2 holding the
                    // entrance at index 0 yields "2/0".
                    path.Insert(0, t.GetSiblingIndex().ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                if (!staticPath) continue;
                string inspection = String.Join("/", path);
                // An empty path means the entrance sits on the root itself; that, an overlong
                // path, or a seventeenth gateway makes the whole prefab unsupported.
                if (inspection.Length == 0 || inspection.Length > 512 || gateways.Count >= 16)
                    throw new System.IO.InvalidDataException("Unsupported dungeon gateway hierarchy.");
                // Horizontal distance only; an entrance at local (30, 2, 40) gives 50, and
                // anything past 128 rejects the prefab.
                float radial = Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z);
                if (!SharedMapExploration.Finite(radial) || radial > 128f)
                    throw new System.IO.InvalidDataException("Unsupported dungeon exterior offset.");
                // MaximumOffset starts at zero and ends as the largest accepted radial distance,
                // which callers add to their search radius.
                MaximumOffset = Math.Max(MaximumOffset, radial);
                gateways.Add(new Models.DungeonGateway(inspection, offset, interior));
            }
            if (gateways.Count == 0) throw new System.IO.InvalidDataException("No validated static exterior gateway.");
            Gateways = gateways;
        }

        /// <summary>
        /// True only when all three components pass the shared finiteness check.
        /// </summary>
        internal static bool Finite(Vector3 p)
            => SharedMapExploration.Finite(p.x) && SharedMapExploration.Finite(p.y) && SharedMapExploration.Finite(p.z);
    }
}
