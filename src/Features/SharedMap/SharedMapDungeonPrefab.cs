/*
 * Builds checked map metadata for one listed dungeon prefab: its display label, interior
 * placement, loot and generator points, and its exterior entrance gateways. The constructor throws
 * InvalidDataException if the prefab is unlisted, lacks an interior Location, or yields no usable
 * gateway, so every built instance has at least one gateway. Positions are stored in the prefab's
 * local frame by removing its position and rotation. The static Labels and RetiredLabels tables
 * also drive label matching in SharedMapDungeonPins.
 */
namespace HeimKit.Features.SharedMap;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HeimKit.Core.Prefabs;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

sealed class SharedMapDungeonPrefab
{
    /// <summary>
    /// Keyed by exact prefab name with ordinal comparison; several prefab variants share one label,
    /// which groups them into a family.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Crypt2"] = "Burial Chamber", ["Crypt3"] = "Burial Chamber", ["Crypt4"] = "Burial Chamber",
        ["SunkenCrypt4"] = "Sunken Crypt", ["TrollCave02"] = "Troll Cave", ["MountainCave02"] = "Frost Cave",
        ["Mistlands_DvergrTownEntrance1"] = "Infested Mine", ["Mistlands_DvergrTownEntrance2"] = "Infested Mine",
        ["Hildir_crypt"] = "Smouldering Tomb", ["Hildir_cave"] = "Howling Cavern", ["MorgenHole1"] = "Putrid Hole",
        ["MorgenHole2"] = "Putrid Hole", ["MorgenHole3"] = "Putrid Hole", ["PlaceofMystery3"] = "Reto's Tomb",
        ["BearCave"] = "Bear Cave", ["TheHole01"] = "Winding Tunnels", ["MorkBorg"] = "Mörkhalla",
    };
    internal static readonly IReadOnlyCollection<string> RetiredLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Infested Citadel" };
    internal static bool Retired(string label) => RetiredLabels.Contains(label.Trim());
    public string Name { get; }
    public string Label { get; }
    public IReadOnlyList<DungeonGateway> Gateways { get; }
    public float MaximumOffset { get; }
    public (int Hash, Vector3 Position, string Item)[] Pickups { get; }
    public int[] Generators { get; }
    public (int Hash, Vector3 Position)[] GeneratorPoints { get; }
    public bool CustomInterior { get; }
    public Vector3 CustomInteriorShift { get; }
    public (int Hash, Vector3 Position, string Item)[] CustomPickups { get; }

    public SharedMapDungeonPrefab(GameObject prefab)
    {
        PrefabRegistry.Current.Observe(prefab);
        Name = prefab.name;
        if (!Labels.TryGetValue(Name, out var label))
        {
            throw new InvalidDataException("Unsupported dungeon prefab.");
        }
        Label = label;

        var location = PrefabRegistry.Component<Location>(prefab);
        if (location == null || !location.m_hasInterior)
        {
            throw new InvalidDataException("Dungeon has no native interior metadata.");
        }
        CustomInterior = location.m_useCustomInteriorTransform && location.m_interiorTransform != null && location.m_generator != null;
        // The shift adds the interior and generator local positions, but the next step keeps only
        // the interior's own local y, so the generator offset moves x and z alone.
        CustomInteriorShift = CustomInterior ? location.m_interiorTransform.localPosition + location.m_generator.transform.localPosition : Vector3.zero;
        if (CustomInterior)
        {
            CustomInteriorShift = new Vector3(CustomInteriorShift.x, location.m_interiorTransform.localPosition.y, CustomInteriorShift.z);
        }
        Pickups = SharedMapDungeonLoot.Points(prefab, CustomInterior ? location.m_interiorTransform : null);
        CustomPickups = CustomInterior ? SharedMapDungeonLoot.Points(location.m_interiorTransform.gameObject, null) : [];
        // Each generator is stored as the stable hash of its prefab name plus its offset rotated
        // into the prefab's frame; Generators then keeps each hash once.
        GeneratorPoints = PrefabRegistry.Children<DungeonGenerator>(prefab, true)
            .Select(g => (Utils.GetPrefabName(g.gameObject).GetStableHashCode(), Quaternion.Inverse(prefab.transform.rotation) * (g.transform.position - prefab.transform.position)))
            .ToArray();
        Generators = GeneratorPoints.Select(g => g.Item1).Distinct().ToArray();

        var gateways = new List<DungeonGateway>();
        var root = prefab.transform;
        foreach (var enter in PrefabRegistry.Children<Teleport>(prefab, true))
        {
            var exit = enter.m_targetPoint;
            // A gateway must be an enabled entrance whose exit teleports straight back to it, with
            // the expected hover texts and the exit inside this prefab.
            if (!enter.enabled || enter.m_hoverText != "$location_enter" || exit == null || exit.m_targetPoint != enter || exit.m_hoverText != "$location_exit" || !exit.transform.IsChildOf(root))
            {
                continue;
            }

            var enterPoint = Quaternion.Inverse(root.rotation) * (enter.transform.position - root.position);
            var exitPoint = Quaternion.Inverse(root.rotation) * (exit.transform.position - root.position);
            // The entrance must lie within 1000 m vertically of the prefab origin and the exit at
            // least 4000 m above it; pairs failing this, or with non-finite points, are skipped
            // rather than rejected.
            if (!Finite(enterPoint) || !Finite(exitPoint) || Math.Abs(enterPoint.y) >= 1000f || exitPoint.y < 4000f)
            {
                continue;
            }

            var ancestors = new List<string>();
            var staticGateway = true;
            // Walks from the entrance up to the root. Any inactive object, missing script or other
            // enabled behaviour on the way, root included, makes the gateway non-static, and it is
            // skipped.
            for (var t = enter.transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    staticGateway = false;
                    break;
                }
                foreach (var behaviour in PrefabRegistry.Components<MonoBehaviour>(t))
                {
                    if (behaviour == null || (behaviour != enter && behaviour != location && behaviour.enabled))
                    {
                        staticGateway = false;
                    }
                }
                if (t == root)
                {
                    break;
                }
                // Sibling indices are prepended, so an entrance reached through the root's child
                // 0, then its child 3, then its child 1 gets the path "0/3/1".
                ancestors.Insert(0, t.GetSiblingIndex().ToString(CultureInfo.InvariantCulture));
            }
            if (!staticGateway)
            {
                continue;
            }
            var path = string.Join("/", ancestors);
            // Unlike the earlier filters, these cases reject the whole prefab: an entrance on the
            // root itself gives an empty path, and a seventeenth valid gateway also throws.
            if (path.Length is 0 or > 512 || gateways.Count >= 16)
            {
                throw new InvalidDataException("Unsupported dungeon gateway hierarchy.");
            }
            var horizontal = Mathf.Sqrt(enterPoint.x * enterPoint.x + enterPoint.z * enterPoint.z);
            if (!SharedMapExploration.Finite(horizontal) || horizontal > 128f)
            {
                throw new InvalidDataException("Unsupported dungeon exterior offset.");
            }
            // MaximumOffset ends as the largest horizontal entrance distance from the origin,
            // never above 128 m.
            MaximumOffset = Math.Max(MaximumOffset, horizontal);
            gateways.Add(new(path, enterPoint, exitPoint));
        }
        if (gateways.Count == 0)
        {
            throw new InvalidDataException("No validated static exterior gateway.");
        }
        Gateways = gateways;
    }

    internal static bool Finite(Vector3 p) => SharedMapExploration.Finite(p.x) && SharedMapExploration.Finite(p.y) && SharedMapExploration.Finite(p.z);
}
