/*
 * Turns prefabs into landmark records: a prefab name plus points, each holding a sibling-index
 * path from the prefab root, a display label and a root-relative offset. ReadRunestone handles
 * runestone locations and ReadSpawner handles physical creature spawners; both filter candidate
 * components through the activity and ownership walks, then build each point with Offset and Path.
 * A prefab yields null when no point survives or when the point count exceeds its cap. ReadSpawner
 * also reports why it failed through an out string, which is overwritten before each stage so its
 * final value names the failing check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HeimKit.Core.Prefabs;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

// Declarative runestone landmarks whose hidden world stones live in a player-local child ZDO.
internal sealed class SharedMapLandmarkPrefab
{
    /// <summary>
    /// Keys are prefab names, matched case-sensitively; each value becomes the Definition of every
    /// point read from that prefab.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Runestones = new Dictionary<string, string>(StringComparer.Ordinal)
    { ["Runestone_Boars"] = "Boar Runestone", ["Runestone_Greydwarfs"] = "Greydwarf Runestone",
      ["Runestone_Draugr"] = "Draugr Runestone", ["Runestone_Meadows"] = "Meadows Runestone",
      ["Runestone_BlackForest"] = "Black Forest Runestone", ["Runestone_Swamps"] = "Swamp Runestone",
      ["Runestone_Mountains"] = "Mountain Runestone", ["Runestone_Plains"] = "Plains Runestone",
      ["Runestone_Mistlands"] = "Mistlands Runestone", ["Runestone_Ashlands"] = "Ashlands Runestone",
      ["Runestone_DeepNorth"] = "Deep North Runestone" };
    public string Name { get; }
    /// <summary>
    /// Child is the sibling-index path built by Path, Definition is the label, and Offset is
    /// expressed in the root's local axes.
    /// </summary>
    public (string Child, string Definition, Vector3 Offset)[] Points { get; }
    public float MaximumOffset { get; }
    public bool SyncScale { get; private set; }
    public Vector3 Scale { get; private set; } = Vector3.one;
    private SharedMapLandmarkPrefab(string name, List<(string, string, Vector3)> points)
    {
        Name = name; Points = points.ToArray();
        // Horizontal radius only: y is ignored, so an offset of (3, 50, 4) gives 5.
        MaximumOffset = points.Count == 0 ? 0 : points.Max(p => Mathf.Sqrt(p.Item3.x * p.Item3.x + p.Item3.z * p.Item3.z));
    }
    /// <summary>
    /// Rotates the world-space difference by the inverse root rotation, giving a root-local
    /// direction that is not divided by scale.
    /// </summary>
    internal static Vector3 Offset(Transform root, Transform point) =>
        Quaternion.Inverse(root.rotation) * (point.position - root.position);
    /// <summary>
    /// Encodes the route from root to point as sibling indices, so the root's second child's first
    /// child becomes "1/0"; the point itself being the root gives "root".
    /// </summary>
    private static string Path(Transform root, Transform point)
    {
        var names = new List<string>();
        for (var t = point; t != root; t = t.parent)
        {
            if (t == null) throw new InvalidOperationException("Source is outside its prefab.");
            names.Insert(0, t.GetSiblingIndex().ToString(CultureInfo.InvariantCulture));
        }
        return names.Count == 0 ? "root" : string.Join("/", names);
    }
    /// <summary>
    /// Walks from the point up to the root and returns true only when it reaches the root with
    /// nothing rejected; it returns false if the root is never met. The root's own activeSelf is
    /// ignored, disabled behaviours are skipped, and missing scripts show up as null and reject. In
    /// runestone mode only four behaviour types are allowed, while spawner mode allows a wider set,
    /// partly matched by type name.
    /// </summary>
    private static bool Active(Transform root, Transform point, bool rune)
    {
        for (var t = point; t != null; t = t.parent)
        {
            if (t != root && !t.gameObject.activeSelf) return false;
            foreach (var c in PrefabRegistry.Components<MonoBehaviour>(t))
            {
                if (c == null) return false;
                if (!c.enabled) continue;
                if (c is RandomSpawn or RandomObject or SnapToGround) return false;
                if (rune && c is not RuneStone and not Location and not LodFadeInOut and not StaticPhysics)
                    return false;
                if (!rune && c is not ZNetView and not SpawnArea and not CreatureSpawner and not Destructible
                    and not StaticPhysics and not LodFadeInOut
                    && c.GetType().Name is not "HoverText" and not "DropOnDestroyed"
                    and not "TriggerPersistentEventOnDestroy")
                    return false;
            }
            // Checks every component, enabled or not, and matches by type name, so any component
            // named Animator or Animation rejects the object.
            if (PrefabRegistry.Components<Component>(t).Any(c => c == null
                || c.GetType().Name is "Animator" or "Animation"))
                return false;
            if (t == root) return true;
        }
        return false;
    }
    public static SharedMapLandmarkPrefab ReadRunestone(GameObject prefab)
    {
        // Observe runs before the name check, so a prefab is observed even when it is then
        // rejected.
        PrefabRegistry.Current.Observe(prefab);
        if (!Runestones.TryGetValue(prefab.name, out var definition)
            || PrefabRegistry.Component<Location>(prefab) == null) return null;
        var points = new List<(string, string, Vector3)>();
        foreach (var rune in PrefabRegistry.Children<RuneStone>(prefab, true))
        {
            // A rune counts only if it is enabled, carries none of ZNetView, Destructible or
            // Vegvisir, and has both LodFadeInOut and StaticPhysics.
            if (!rune.enabled || PrefabRegistry.Component<ZNetView>(rune) != null
                || PrefabRegistry.Component<Destructible>(rune) != null
                || PrefabRegistry.Component<LodFadeInOut>(rune) == null
                || PrefabRegistry.Component<StaticPhysics>(rune) == null
                || PrefabRegistry.Component<Vegvisir>(rune) != null
                || !Active(prefab.transform, rune.transform, true)) continue;
            var offset = Offset(prefab.transform, rune.transform);
            // 16384 is 128 squared, so points farther than 128 units from the root, or 1000 or
            // more units away vertically, are dropped.
            if (SharedMapDungeonPrefab.Finite(offset) && Math.Abs(offset.y) < 1000
                && offset.sqrMagnitude <= 16384f)
                points.Add((Path(prefab.transform, rune.transform), definition, offset));
        }
        // One to sixteen runes are accepted; more than that rejects the whole prefab rather than
        // truncating.
        return points.Count == 0 || points.Count > 16 ? null : new SharedMapLandmarkPrefab(prefab.name, points);
    }

    /// <summary>
    /// Zero, negative or non-finite intervals mean the source never repeats.
    /// </summary>
    internal static bool Repeating(float interval) =>
        SharedMapExploration.Finite(interval) && interval > 0;

    /// <summary>
    /// Acts as the allowlist for ReadSpawner: a prefab name absent here is rejected immediately.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SourceLabels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        { ["Spawner_GreydwarfNest"] = "Greydwarf Nest",
          ["BonePileSpawner"] = "Skeleton Bone Pile",
          ["BonePileSpawner_swamp"] = "Swamp Skeleton Bone Pile",
          ["Spawner_DraugrPile"] = "Draugr Pile",
          ["Spawner_CharredStone"] = "Charred Stone",
          ["Spawner_CharredStone_Elite"] = "Charred Elite Stone",
          ["Spawner_CharredStone_event"] = "Charred Event Stone",
          ["Spawner_CharredCross"] = "Charred Cross",
          ["BlackIce_Core"] = "Jotun Core",
          ["Spawner_Hole"] = "Elaking Hole",
          ["BlobMorkBig"] = "Mork Blob Source",
          ["Spawner_Hole_double"] = "Elaking Double Hole",
          ["EvilHeart_Forest"] = "Greydwarf Heart" };
    internal static bool PhysicalSpawnerLabel(string label) => PhysicalSpawnerLabels.Contains(label);
    internal static bool PhysicalSpawnerPrefab(string name) => SourceLabels.ContainsKey(name);
    /// <summary>
    /// Static initializers run in textual order, so this set must stay below SourceLabels, which it
    /// copies.
    /// </summary>
    private static readonly HashSet<string> PhysicalSpawnerLabels =
        new(SourceLabels.Values, StringComparer.Ordinal);
    /// <summary>
    /// A looser form of Active: it rejects inactive ancestors, missing scripts and enabled
    /// randomizing or ground-snapping behaviours, but has no allowlist of component types.
    /// </summary>
    private static bool PhysicalPartActive(Transform root, Transform part)
    {
        for (var t = part; t != null; t = t.parent)
        {
            if (t != root && !t.gameObject.activeSelf) return false;
            foreach (var c in PrefabRegistry.Components<MonoBehaviour>(t))
                if (c == null || (c.enabled && c is RandomSpawn or RandomObject or SnapToGround)) return false;
            if (t == root) return true;
        }
        return false;
    }
    /// <summary>
    /// The nearest ZNetView found walking upward decides ownership, so a part under a nested
    /// ZNetView belongs to that view and not the root's. Reaching the root without any view returns
    /// false.
    /// </summary>
    private static bool OwnedByRoot(Transform root, Transform part, ZNetView view)
    {
        for (var t = part; t != null; t = t.parent)
        {
            var owner = PrefabRegistry.Component<ZNetView>(t);
            if (owner != null) return owner == view;
            if (t == root) return false;
        }
        return false;
    }
    public static SharedMapLandmarkPrefab ReadSpawner(GameObject prefab, out string rejection)
    {
        rejection = "outside_physical_allowlist";
        if (!SourceLabels.TryGetValue(prefab.name, out var label)) return null;
        rejection = "missing_or_invalid_destructible";
        var destructible = PrefabRegistry.Component<Destructible>(prefab);
        if (destructible == null || !destructible.enabled
            || !SharedMapExploration.Finite(destructible.m_health) || destructible.m_health <= 0) return null;
        var view = PrefabRegistry.Component<ZNetView>(prefab);
        rejection = "unsupported_root_metadata";
        // A missing Rigidbody passes because the property pattern does not match null; only a
        // non-kinematic one rejects.
        if (view == null || !view.m_persistent
            || PrefabRegistry.Component<Character>(prefab) != null
            || PrefabRegistry.Component<ItemDrop>(prefab) != null
            || PrefabRegistry.Component<Piece>(prefab) != null
            || PrefabRegistry.Component<Rigidbody>(prefab) is { isKinematic: false }) return null;
        rejection = "missing_owned_hit_collider";
        bool PhysicalCollider(Collider c)
            => c.enabled && !c.isTrigger && OwnedByRoot(prefab.transform, c.transform, view)
               && PhysicalPartActive(prefab.transform, c.transform);
        // At least one enabled, non-trigger collider owned by the root's view and not under
        // randomizing parts is required.
        if (!PrefabRegistry.Children<Collider>(prefab, true).Any(PhysicalCollider)) return null;
        var points = new List<(string, string, Vector3)>();
        // Ensures one point per transform; SpawnAreas are read first, so a CreatureSpawner on the
        // same object is skipped.
        var transforms = new HashSet<Transform>();
        foreach (var spawn in PrefabRegistry.Children<SpawnArea>(prefab, true))
        {
            // A single entry with a null prefab or a non-positive weight discards the whole
            // SpawnArea.
            if (!OwnedByRoot(prefab.transform, spawn.transform, view)
                || !Repeating(spawn.m_spawnIntervalSec) || spawn.m_maxNear <= 0 || spawn.m_maxTotal <= 0
                || spawn.m_prefabs.Count == 0
                || !spawn.m_prefabs.All(p => p.m_prefab != null && SharedMapExploration.Finite(p.m_weight) && p.m_weight > 0)) continue;
            Add(spawn, spawn.m_prefabs.Select(p => p.m_prefab));
        }
        foreach (var spawn in PrefabRegistry.Children<CreatureSpawner>(prefab, true))
        {
            // This requires the ZNetView that PrefabRegistry returns for the spawner to be the
            // root's own view, rather than using the upward walk.
            if (PrefabRegistry.Component<ZNetView>(spawn) != view
                || !Repeating(spawn.m_respawnTimeMinuts)
                || spawn.m_creaturePrefab == null) continue;
            Add(spawn, new[] { spawn.m_creaturePrefab });
        }
        // Scale is validated only after points are collected, so a bad scale reports invalid_scale
        // even when no sources qualified.
        rejection = "invalid_scale";
        var scale = prefab.transform.localScale;
        if (!SharedMapDungeonPrefab.Finite(scale) || scale.x <= 0 || scale.y <= 0 || scale.z <= 0) return null;
        rejection = "no_supported_recurring_source";
        if (points.Count == 0 || points.Count > 64) return null;
        rejection = "";
        // Only spawner landmarks set Scale and SyncScale; runestone landmarks keep Vector3.one and
        // false.
        return new(prefab.name, points) { Scale = scale, SyncScale = view.m_syncInitialScale };
        // Shadows the static Active, hence the qualified call inside. The transform is recorded as
        // soon as this passes, so a source that Add later rejects still claims its transform.
        bool Active(Behaviour source)
        {
            if (!source.enabled || !SharedMapLandmarkPrefab.Active(prefab.transform, source.transform, false)
                || !transforms.Add(source.transform)) return false;
            return true;
        }
        void Add(Behaviour source, IEnumerable<GameObject> creatures)
        {
            if (!Active(source)) return;
            // Null creatures are dropped; the remaining ones must all have Character or Fish,
            // otherwise the source adds no point.
            var objects = creatures.Where(c => c != null).ToArray();
            if (objects.Length == 0 || objects.Any(c => PrefabRegistry.Component<Character>(c) == null
                && PrefabRegistry.Component<Fish>(c) == null)) return;
            var offset = Offset(prefab.transform, source.transform);
            // Rejects labels containing '$' or longer than 128 UTF-8 bytes, and offsets beyond 128
            // units; unlike runestones there is no separate vertical limit.
            if (label.Contains('$') || Encoding.UTF8.GetByteCount(label) > 128
                || !SharedMapDungeonPrefab.Finite(offset) || offset.sqrMagnitude > 16384f) return;
            points.Add((Path(prefab.transform, source.transform), label, offset));
        }
    }
}
