/*
 * Builds the shared map's portal and resource marker lists, and a snapshot of reconciliation
 * inputs that can be compared for changes. SharedMapPortals.Refresh gathers a sorted, deduplicated
 * set of portal ids from the world and drops cached snapshots for ids that have vanished. Read
 * then filters those portals, reuses cached per-portal markers, drops markers whose identities
 * collide and passes the rest to SharedMapPortalClusters. SharedMapResourceClusters turns resource
 * deposits into labelled markers at averaged positions. SharedMapReconciliationState copies
 * counters and marker lists so that two snapshots can be compared with Same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeimKit.Core.Native;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

namespace HeimKit.Features.SharedMap
{
  /// <summary>
  /// The constructor copies each marker list into a new array, so later changes to the caller's
  /// lists do not alter a stored state.
  /// </summary>
  internal sealed class SharedMapReconciliationState
  {
    internal readonly int Pixels;
    internal readonly long Pins;
    internal readonly long Removals;
    internal readonly long PortalPublications;
    internal readonly float HideDistance;
    internal readonly IReadOnlyList<MapMarker> Portals;
    internal readonly IReadOnlyList<MapMarker> Resources;
    internal readonly IReadOnlyList<MapMarker> Dungeons;
    internal readonly IReadOnlyList<MapMarker> Runestones;
    internal readonly IReadOnlyList<MapMarker> Spawners;

    internal SharedMapReconciliationState(
      int pixels, long pins, long removals, long portalPublications, float hideDistance,
      IReadOnlyList<MapMarker> portals, IReadOnlyList<MapMarker> resources,
      IReadOnlyList<MapMarker> dungeons, IReadOnlyList<MapMarker> runestones, IReadOnlyList<MapMarker> spawners)
    {
      this.Pixels = pixels; this.Pins = pins; this.Removals = removals;
      this.PortalPublications = portalPublications; this.HideDistance = hideDistance;
      this.Portals = Copy(portals); this.Resources = Copy(resources); this.Dungeons = Copy(dungeons);
      this.Runestones = Copy(runestones); this.Spawners = Copy(spawners);
    }

    private static MapMarker[] Copy(IReadOnlyList<MapMarker> source)
    {
      MapMarker[] copy = new MapMarker[source.Count];
      for (int i = 0; i < copy.Length; i++) copy[i] = source[i];
      return copy;
    }

    /// <summary>
    /// True only when every counter, the hide distance (compared as exact floats) and all five
    /// marker lists match.
    /// </summary>
    internal bool Same(SharedMapReconciliationState other)
    {
      return this.Pixels == other.Pixels && this.Pins == other.Pins && this.Removals == other.Removals
        && this.PortalPublications == other.PortalPublications && this.HideDistance == other.HideDistance
        && SameMarkers(this.Portals, other.Portals) && SameMarkers(this.Resources, other.Resources)
        && SameMarkers(this.Dungeons, other.Dungeons) && SameMarkers(this.Runestones, other.Runestones)
        && SameMarkers(this.Spawners, other.Spawners);
    }

    /// <summary>
    /// The comparison depends on order: the same markers in a different order compare unequal, so
    /// producers must emit markers in a stable order. It checks Name, Identity and exact X, Y and
    /// Z, and returns false at once if the counts differ.
    /// </summary>
    internal static bool SameMarkers(IReadOnlyList<MapMarker> left, IReadOnlyList<MapMarker> right)
    {
      if (left.Count != right.Count) return false;
      for (int i = 0; i < left.Count; i++)
      {
        MapMarker a = left[i];
        MapMarker b = right[i];
        if (a.Name != b.Name || a.Identity != b.Identity || a.X != b.X || a.Y != b.Y || a.Z != b.Z) return false;
      }
      return true;
    }
  }

  /// <summary>
  /// Read only visits ids gathered by the last Refresh, so Refresh must run first.
  /// </summary>
  internal sealed class SharedMapPortals
  {
    /// <summary>
    /// Sorting the ids gives Read a stable visiting order, so an unchanged world yields an
    /// identical marker sequence and the grouping cache can hit.
    /// </summary>
    private static readonly Comparison<ZDOID> IdOrder = NativeIdentity.CompareOrdinal;
    private static readonly Comparison<MapMarker> MarkerOrder =
      (a, b) => StringComparer.Ordinal.Compare(a.Identity, b.Identity);
    private readonly ZDOMan _world;
    private readonly SharedMapExploration _map;
    private readonly List<ZDOID> _portals = new List<ZDOID>();
    private readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();
    /// <summary>
    /// Per-portal cache of the last prefab, tag and marker, reused while none of them changes.
    /// </summary>
    private readonly Dictionary<ZDOID, (int Prefab, string Tag, MapMarker Marker)> _observed =
      new Dictionary<ZDOID, (int, string, MapMarker)>();
    private readonly List<ZDOID> _expired = new List<ZDOID>();
    private readonly List<MapMarker> _markers = new List<MapMarker>();
    private readonly List<MapMarker> _unique = new List<MapMarker>();
    private readonly Dictionary<string, int> _identities =
      new Dictionary<string, int>(StringComparer.Ordinal);
    private IReadOnlyList<MapMarker> _grouped;
    /// <summary>
    /// Copy of the last ungrouped marker list; it must be separate from _markers because that
    /// buffer is cleared at the start of every Read.
    /// </summary>
    private List<MapMarker> _previous;
    private float _cluster;
    public int RegisteredCount => _portals.Count;
    public int EligibleCount { get; private set; }
    public SharedMapPortals(ZDOMan world, SharedMapExploration map) { _world = world; _map = map; }

    public void Refresh()
    {
      _portals.Clear();
      _seen.Clear();
      // Invalid ZDOs are skipped, and _seen drops duplicate ids.
      foreach (ZDO zdo in _world.GetPortalList())
        if (zdo.IsValid() && _seen.Add(zdo.m_uid)) _portals.Add(zdo.m_uid);
      _portals.Sort(IdOrder);
      _expired.Clear();
      // Expired ids are collected first because removing entries from _observed while enumerating
      // its keys would throw.
      foreach (ZDOID id in _observed.Keys)
        if (!_seen.Contains(id)) _expired.Add(id);
      foreach (ZDOID id in _expired)
        _observed.Remove(id);
    }

    public IReadOnlyList<MapMarker> Read(float clusterDistance)
    {
      List<MapMarker> current = _markers; current.Clear();
      foreach (ZDOID id in _portals)
      {
        ZDO zdo = _world.GetZDO(id);
        // Skips portals that are missing, invalid, of a prefab unknown to ZNetScene, or with a
        // creator value of 0.
        if (zdo == null || !zdo.IsValid() || !ZNetScene.instance.m_namedPrefabs.ContainsKey(zdo.GetPrefab())
            || zdo.GetLong(ZDOVars.s_creator, 0L) == 0L) continue;
        Vector3 p = zdo.GetPosition();
        // Also skips positions that fail the Finite check, positions inside interiors, and
        // positions the shared map has not explored.
        if (!SharedMapExploration.Finite(p.x) || !SharedMapExploration.Finite(p.y) || !SharedMapExploration.Finite(p.z) || Character.InInterior(p) || !_map.IsExplored(p.x, p.z))
          continue;
        string tag = zdo.GetString(ZDOVars.s_tag);
        // Rebuilds the snapshot when the id is new or when its prefab, tag or exact position has
        // changed; a blank tag is labelled NoName.
        if (!_observed.TryGetValue(id, out var snapshot) || snapshot.Prefab != zdo.GetPrefab()
            || snapshot.Tag != tag
            || snapshot.Marker.X != p.x || snapshot.Marker.Y != p.y || snapshot.Marker.Z != p.z)
        {
          snapshot = (zdo.GetPrefab(), tag, new MapMarker(
            string.IsNullOrWhiteSpace(tag) ? "NoName" : tag, p.x, p.y, p.z, SharedMapPortalIdentity.Create(zdo.GetPrefab(), p.x, p.y, p.z)));
          // The cap is checked before a new id is inserted, so the cache never exceeds 4096
          // entries, while existing ids can still be updated.
          if (_observed.Count >= 4096 && !_observed.ContainsKey(id))
            throw new InvalidOperationException("Community portal marker limit exceeded; table data was not replaced.");
          _observed[id] = snapshot;
        }
        current.Add(snapshot.Marker);
        // The list may hold exactly 4096 markers; a 4097th aborts the whole read.
        if (current.Count > 4096) throw new InvalidOperationException("Community portal marker limit exceeded; table data was not replaced.");
      }
      // Returns the cached grouping when the cluster distance is unchanged and the filtered
      // markers match the last list; EligibleCount then keeps its earlier value.
      if (_grouped != null && _cluster == clusterDistance && _previous != null && SharedMapReconciliationState.SameMarkers(current, _previous))
        return _grouped;
      (_previous ?? (_previous = new List<MapMarker>())).Clear();
      _previous.AddRange(current); _cluster = clusterDistance;
      _identities.Clear();
      // Counts each identity. Every marker whose identity is shared is dropped, not kept once: two
      // portals of the same prefab at bit-identical coordinates give a count of 2, so neither
      // enters _unique.
      foreach (MapMarker marker in current)
        { _identities.TryGetValue(marker.Identity, out int count); _identities[marker.Identity] = count + 1; }
      _unique.Clear();
      foreach (MapMarker marker in current)
        if (_identities[marker.Identity] == 1) _unique.Add(marker);
      _unique.Sort(MarkerOrder);
      // A new array is passed on because _unique is reused; with a distance of zero the grouper
      // returns this array itself.
      MapMarker[] snapshot2 = new MapMarker[_unique.Count];
      _unique.CopyTo(snapshot2);
      EligibleCount = snapshot2.Length;
      return _grouped = SharedMapPortalClusters.Group(snapshot2, clusterDistance);
    }
  }

  public static class SharedMapResourceClusters
  {
    public static IReadOnlyList<MapMarker> Group(IEnumerable<ResourceDeposit> discoveries,
      float distance, bool removeDepleted)
    {
      // Undiscovered silver is excluded, and ordering by Identity fixes the input order for
      // clustering. Only deposits of the same Kind may share a cluster.
      IReadOnlyList<List<ResourceDeposit>> clusters = SharedMapMarkerClusters.Group(
        discoveries.Where(d => d.Kind != ResourceKind.Silver || d.SilverDiscovered)
          .OrderBy(d => d.Identity),
        distance, d => d.X, d => d.Z, (a, b) => a.Kind == b.Kind);
      List<MapMarker> markers = new List<MapMarker>();
      foreach (List<ResourceDeposit> group in clusters)
      {
        // With removeDepleted set, depleted deposits are hidden. A cluster with none left yields
        // no marker; otherwise the position and tin count use only the visible deposits.
        ResourceDeposit[] visible = group.Where(d => !removeDepleted || !d.Depleted).ToArray();
        if (visible.Length == 0) continue;
        // Copper and silver show a remaining percentage; tin appends the visible count when more
        // than one is visible, for example "Tin (3)".
        string label = group[0].Kind.ToString();
        if (group[0].Kind == ResourceKind.Copper || group[0].Kind == ResourceKind.Silver)
          label = PercentageLabel(group);
        if (group[0].Kind == ResourceKind.Tin && visible.Length > 1)
          label += " (" + visible.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
        markers.Add(new MapMarker(label,
          (float)visible.Average(d => d.X), (float)visible.Average(d => d.Y), (float)visible.Average(d => d.Z),
          group[0].Identity.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (markers.Count > 4096) throw new InvalidOperationException("Community resource marker limit exceeded; table data was not replaced.");
      }
      return markers;
    }

    /// <summary>
    /// Computes the remaining share over every group member, including depleted ones hidden from
    /// the map.
    /// </summary>
    private static string PercentageLabel(IReadOnlyList<ResourceDeposit> group)
    {
      string label = group[0].Kind.ToString();
      // A fully depleted group shows 0% without reading progress; any deposit lacking progress
      // makes the label "?%".
      if (group.All(d => d.Depleted)) return label + " 0%";
      if (group.Any(d => !d.Progress.HasValue)) return label + " ?%";
      long total = group.Sum(d => (long)d.Progress.Value.TotalSections);
      // Depleted deposits count as zero remaining whatever their progress holds.
      long remaining = group.Sum(d => d.Depleted ? 0L : d.Progress.Value.RemainingSections);
      // Rounds up: total 3 and remaining 1 give (100 + 2) / 3 = 34, so any remainder shows at
      // least 1%.
      long percent = (remaining * 100 + total - 1) / total;
      return label + " " + percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
    }
  }
}
