/*
 * Builds map-landmark descriptions from game prefabs. Static tables map prefab or location names
 * to display labels, and the lookup helpers answer label and name queries against those tables.
 * ReadRunestone and ReadSpawner walk a prefab's child hierarchy, filter candidate components
 * through the activity and ownership checks below, and collect points. Each point holds a
 * sibling-index path from the root, a label and an offset in the root's rotation frame.
 * ReadSpawner sets its out rejection reason before each check, so the check that fails leaves its
 * own reason behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeimKit.Core.Prefabs;
using UnityEngine;

namespace HeimKit.Features.SharedMap {
/// <summary>
/// The constructor is private, so instances come only from LocationRoot, ReadRunestone and
/// ReadSpawner.
/// </summary>
internal sealed class SharedMapLandmarkPrefab {
  internal const string FulingVillage = "Fuling Village";
  internal static readonly IReadOnlyDictionary<string, string> Runestones = new Dictionary<string, string>(StringComparer.Ordinal) {
    ["Runestone_Boars"] = "Boar Runestone", ["Runestone_Greydwarfs"] = "Greydwarf Runestone",
    ["Runestone_Draugr"] = "Draugr Runestone", ["Runestone_Meadows"] = "Meadows Runestone",
    ["Runestone_BlackForest"] = "Black Forest Runestone", ["Runestone_Swamps"] = "Swamp Runestone",
    ["Runestone_Mountains"] = "Mountain Runestone", ["Runestone_Plains"] = "Plains Runestone",
    ["Runestone_Mistlands"] = "Mistlands Runestone", ["Runestone_Ashlands"] = "Ashlands Runestone",
    ["Runestone_DeepNorth"] = "Deep North Runestone"
  };
  /// <summary>
  /// Matched by prefix in array order, so any location name starting with one of these prefixes
  /// gets that label whatever follows the prefix.
  /// </summary>
  internal static readonly (string Prefix, string Label)[] Structures = {
    ("Mistlands_GuardTower", "Dvergr Guard Tower"), ("Mistlands_Lighthouse", "Dvergr Lighthouse"),
    ("Mistlands_Excavation", "Dvergr Excavation")
  };
  private static readonly IReadOnlyDictionary<string, string> OtherStructures = new Dictionary<string, string>(StringComparer.Ordinal) {
    ["GoblinCamp1"] = FulingVillage, ["GoblinCamp2"] = FulingVillage, ["GoblinCamp2_1"] = FulingVillage,
    ["WoodVillage1"] = "Draugr Village", ["StoneTowerRuins03"] = "Black Forest Tower Ruin",
    ["StoneTowerRuins07"] = "Black Forest Tower Ruin", ["StoneTowerRuins08"] = "Black Forest Tower Ruin",
    ["StoneTowerRuins09"] = "Black Forest Tower Ruin", ["StoneTowerRuins10"] = "Black Forest Tower Ruin",
    ["SwampRuin1"] = "Swamp Ruin", ["SwampRuin2"] = "Swamp Ruin", ["AbandonedLogCabin02"] = "Mountain Cabin",
    ["AbandonedLogCabin03"] = "Mountain Cabin", ["AbandonedLogCabin04"] = "Mountain Cabin",
    ["CharredFortress"] = "Charred Fortress", ["NorthVillage"] = "Deep North Village"
  };
  private static readonly HashSet<string> OtherStructureLabels = new HashSet<string>(
    OtherStructures.Values, StringComparer.Ordinal);
  /// <summary>
  /// Fuling Village is in the table but is explicitly excluded, so only the other structure labels
  /// count as additional.
  /// </summary>
  internal static bool AdditionalStructureLabel(string label) {
    return label != FulingVillage && OtherStructureLabels.Contains(label);
  }
  /// <summary>
  /// Prefix entries win over the exact-name table; a name matching neither returns null.
  /// </summary>
  internal static string StructureLabel(string location) {
    foreach (var structure in Structures) {
      if (location.StartsWith(structure.Prefix, StringComparison.Ordinal)) return structure.Label;
    }
    string label;
    return OtherStructures.TryGetValue(location, out label) ? label : null;
  }
  /// <summary>
  /// A single point at the root with a zero offset, which gives a MaximumOffset of 0.
  /// </summary>
  internal static SharedMapLandmarkPrefab LocationRoot(string name, string label) {
    return new SharedMapLandmarkPrefab(name, new List<(string Path, string Label, Vector3 Local)> {
      ("root", label, Vector3.zero)
    });
  }
  private static readonly IReadOnlyDictionary<string, string> SourceLabels = new Dictionary<string, string>(StringComparer.Ordinal) {
    ["Spawner_GreydwarfNest"] = "Greydwarf Nest", ["BonePileSpawner"] = "Skeleton Bone Pile",
    ["BonePileSpawner_swamp"] = "Swamp Skeleton Bone Pile", ["Spawner_DraugrPile"] = "Draugr Pile",
    ["Spawner_CharredStone"] = "Charred Stone", ["Spawner_CharredStone_Elite"] = "Charred Elite Stone",
    ["Spawner_CharredStone_event"] = "Charred Event Stone", ["Spawner_CharredCross"] = "Charred Cross",
    ["BlackIce_Core"] = "Jotun Core", ["Spawner_Hole"] = "Elaking Hole",
    ["BlobMorkBig"] = "Mork Blob Source", ["Spawner_Hole_double"] = "Elaking Double Hole",
    ["EvilHeart_Forest"] = "Greydwarf Heart"
  };
  /// <summary>
  /// Built from the same table's values, so a label accepted here always corresponds to some name
  /// accepted by PhysicalSpawnerPrefab.
  /// </summary>
  private static readonly HashSet<string> PhysicalSpawnerLabels = new HashSet<string>(SourceLabels.Values, StringComparer.Ordinal);
  internal static bool PhysicalSpawnerLabel(string label) {
    return PhysicalSpawnerLabels.Contains(label);
  }
  internal static bool PhysicalSpawnerPrefab(string name) {
    return SourceLabels.ContainsKey(name);
  }
  public string Name { get; }
  public (string Path, string Label, Vector3 Point)[] Points { get; }
  public float MaximumOffset { get; }
  public Vector3 Scale { get; private set; } = Vector3.one;
  public bool SyncScale { get; private set; }
  private SharedMapLandmarkPrefab(string name, List<(string Path, string Label, Vector3 Local)> points) {
    Name = name;
    Points = points.ToArray();
    // Horizontal radius only, ignoring y: a point at (3, 7, 4) contributes 5. An empty list yields
    // 0 instead of letting Max throw.
    MaximumOffset = points.Count == 0 ? 0f : points.Max(p => Mathf.Sqrt(p.Local.x * p.Local.x + p.Local.z * p.Local.z));
  }
  internal static Vector3 Offset(Transform root, Transform point) {
    // Rotates the world-space difference back into the root's rotation frame; the root's scale is
    // not removed.
    return Quaternion.Inverse(root.rotation) * (point.position - root.position);
  }
  /// <summary>
  /// Records sibling indices from the root down, so a point that is child 2 of the root's child 0
  /// becomes "0/2", and the root itself becomes "root". Throws if the walk upward passes the top of
  /// the hierarchy without meeting root.
  /// </summary>
  private static string Path(Transform root, Transform point) {
    var path = new List<string>();
    for (var item = point; item != root; item = item.parent) {
      if (item == null) throw new InvalidOperationException("Source is outside its prefab.");
      path.Insert(0, item.GetSiblingIndex().ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
    return path.Count == 0 ? "root" : string.Join("/", path);
  }
  /// <summary>
  /// Walks from the point up to and including the root. It rejects on an inactive ancestor (the
  /// root's own active flag is ignored), a missing script, an enabled random or snap component, an
  /// enabled MonoBehaviour outside the mode's allowed set, or any Animator or Animation. The root's
  /// components are checked before true is returned.
  /// </summary>
  private static bool Active(Transform root, Transform point, bool rune) {
    for (var item = point; item != null; item = item.parent) {
      if (item != root && !item.gameObject.activeSelf) return false;
      foreach (var component in PrefabRegistry.Components<MonoBehaviour>(item)) {
        if (component == null) return false;
        if (!component.enabled) continue;
        if (component is RandomSpawn || component is RandomObject || component is SnapToGround) return false;
        // Runestone mode allows only these enabled behaviour types along the chain.
        if (rune && !(component is RuneStone || component is Location || component is LodFadeInOut || component is StaticPhysics)) return false;
        // Spawner mode allows a wider set, some matched by type name rather than by type.
        if (!rune && !(component is ZNetView || component is SpawnArea || component is CreatureSpawner || component is Destructible || component is StaticPhysics || component is LodFadeInOut
          || component.GetType().Name == "HoverText" || component.GetType().Name == "DropOnDestroyed"
          || component.GetType().Name == "TriggerPersistentEventOnDestroy")) return false;
      }
      // A null entry here also catches a missing component reference.
      if (PrefabRegistry.Components<Component>(item).Any(c => c == null || c.GetType().Name == "Animator" || c.GetType().Name == "Animation")) return false;
      if (item == root) return true;
    }
    return false;
  }
  public static SharedMapLandmarkPrefab ReadRunestone(GameObject prefab) {
    // Called before the name check, so even prefabs rejected below are observed.
    PrefabRegistry.Current.Observe(prefab);
    string label;
    if (!Runestones.TryGetValue(prefab.name, out label) || PrefabRegistry.Component<Location>(prefab) == null) return null;
    var points = new List<(string, string, Vector3)>();
    foreach (var source in PrefabRegistry.Children<RuneStone>(prefab, true)) {
      // A usable runestone must be enabled, carry LodFadeInOut and StaticPhysics, and have no
      // ZNetView, Destructible or Vegvisir.
      if (!source.enabled || PrefabRegistry.Component<ZNetView>(source) != null
        || PrefabRegistry.Component<Destructible>(source) != null
        || PrefabRegistry.Component<LodFadeInOut>(source) == null
        || PrefabRegistry.Component<StaticPhysics>(source) == null
        || PrefabRegistry.Component<Vegvisir>(source) != null
        || !Active(prefab.transform, source.transform, true)) continue;
      var local = Offset(prefab.transform, source.transform);
      // 16384 is 128 squared, so points more than 128 units from the root are dropped, as are
      // points 1000 or more units above or below it.
      if (!SharedMapDungeonPrefab.Finite(local) || Math.Abs(local.y) >= 1000f || local.sqrMagnitude > 16384f) continue;
      points.Add((Path(prefab.transform, source.transform), label, local));
    }
    // Between 1 and 16 points is required; otherwise there is no landmark.
    return points.Count == 0 || points.Count > 16 ? null : new SharedMapLandmarkPrefab(prefab.name, points);
  }
  internal static bool Repeating(float interval) {
    return SharedMapExploration.Finite(interval) && interval > 0f;
  }
  /// <summary>
  /// A looser form of Active used for colliders. Only inactive ancestors, missing scripts and
  /// enabled random or snap components reject.
  /// </summary>
  private static bool PhysicalPartActive(Transform root, Transform part) {
    for (var item = part; item != null; item = item.parent) {
      if (item != root && !item.gameObject.activeSelf) return false;
      foreach (var component in PrefabRegistry.Components<MonoBehaviour>(item)) {
        if (component == null || (component.enabled && (component is RandomSpawn || component is RandomObject || component is SnapToGround))) {
          return false;
        }
      }
      if (item == root) return true;
    }
    return false;
  }
  /// <summary>
  /// The nearest ZNetView found walking up from part, part itself included, must be the root's
  /// view. Reaching the root without finding one returns false.
  /// </summary>
  private static bool OwnedByRoot(Transform root, Transform part, ZNetView view) {
    for (var item = part; item != null; item = item.parent) {
      var nearestView = PrefabRegistry.Component<ZNetView>(item);
      if (nearestView != null) return nearestView == view;
      if (item == root) return false;
    }
    return false;
  }
  public static SharedMapLandmarkPrefab ReadSpawner(GameObject prefab, out string rejection) {
    rejection = "outside_physical_allowlist";
    if (!SourceLabels.TryGetValue(prefab.name, out string label)) return null;
    rejection = "missing_or_invalid_destructible";
    var destructible = PrefabRegistry.Component<Destructible>(prefab);
    if (destructible == null || !destructible.enabled || !SharedMapExploration.Finite(destructible.m_health) || destructible.m_health <= 0f) return null;
    var view = PrefabRegistry.Component<ZNetView>(prefab);
    rejection = "unsupported_root_metadata";
    // The root must have a persistent ZNetView and no Character, ItemDrop or Piece. A Rigidbody is
    // tolerated only if it is kinematic.
    if (view == null || !view.m_persistent || PrefabRegistry.Component<Character>(prefab) != null
      || PrefabRegistry.Component<ItemDrop>(prefab) != null || PrefabRegistry.Component<Piece>(prefab) != null
      || PrefabRegistry.Component<Rigidbody>(prefab) is Rigidbody body && !body.isKinematic) return null;
    // At least one enabled, non-trigger collider must belong to the root's view and sit under no
    // randomised or snapped part.
    bool hasHitCollider = PrefabRegistry.Children<Collider>(prefab, true).Any(c => c.enabled && !c.isTrigger
      && OwnedByRoot(prefab.transform, c.transform, view) && PhysicalPartActive(prefab.transform, c.transform));
    rejection = "missing_owned_hit_collider";
    if (!hasHitCollider) return null;
    var points = new List<(string, string, Vector3)>();
    var transforms = new HashSet<Transform>();
    // The transforms set keeps one point per transform. Because SpawnArea sources are added first,
    // a transform carrying both kinds is recorded as the SpawnArea. Null creature entries are
    // dropped, and then every remaining creature must be a Character or Fish.
    void add(Behaviour source, IEnumerable<GameObject> creatures) {
      if (!source.enabled || !Active(prefab.transform, source.transform, false) || !transforms.Add(source.transform)) return;
      var creaturePrefabs = creatures.Where(c => c != null).ToArray();
      if (creaturePrefabs.Length == 0 || creaturePrefabs.Any(c => PrefabRegistry.Component<Character>(c) == null && PrefabRegistry.Component<Fish>(c) == null)) return;
      var local = Offset(prefab.transform, source.transform);
      // The label is the same for the whole prefab, so this label check passes or fails for every
      // source alike.
      if (label.Contains("$") || System.Text.Encoding.UTF8.GetByteCount(label) > 128
        || !SharedMapDungeonPrefab.Finite(local) || local.sqrMagnitude > 16384f) return;
      points.Add((Path(prefab.transform, source.transform), label, local));
    }
    foreach (var spawnArea in PrefabRegistry.Children<SpawnArea>(prefab, true)) {
      // A spawn area counts only if its interval repeats, both limits are positive, and every
      // entry has a prefab and a finite positive weight.
      if (OwnedByRoot(prefab.transform, spawnArea.transform, view) && Repeating(spawnArea.m_spawnIntervalSec)
        && spawnArea.m_maxNear > 0 && spawnArea.m_maxTotal > 0 && spawnArea.m_prefabs.Count > 0
        && spawnArea.m_prefabs.All(p => p.m_prefab != null && SharedMapExploration.Finite(p.m_weight) && p.m_weight > 0f)) {
        add(spawnArea, spawnArea.m_prefabs.Select(p => p.m_prefab));
      }
    }
    foreach (var spawner in PrefabRegistry.Children<CreatureSpawner>(prefab, true)) {
      // The ZNetView that PrefabRegistry.Component returns for the spawner must be the root's view
      // itself, not just the nearest one above it.
      if (PrefabRegistry.Component<ZNetView>(spawner) == view && Repeating(spawner.m_respawnTimeMinuts) && spawner.m_creaturePrefab != null) add(spawner, new[] { spawner.m_creaturePrefab });
    }
    var scale = prefab.transform.localScale;
    rejection = "invalid_scale";
    // Checked after collection, so a bad scale overrides any points already found.
    if (!SharedMapDungeonPrefab.Finite(scale) || scale.x <= 0f || scale.y <= 0f || scale.z <= 0f) return null;
    rejection = "no_supported_recurring_source";
    // Between 1 and 64 points is required.
    if (points.Count == 0 || points.Count > 64) return null;
    // An empty reason marks success.
    rejection = "";
    // The root's local scale and its view's initial-scale sync flag are carried along for the
    // caller.
    return new SharedMapLandmarkPrefab(prefab.name, points) {
      Scale = scale, SyncScale = view.m_syncInitialScale
    };
  }
}
}
