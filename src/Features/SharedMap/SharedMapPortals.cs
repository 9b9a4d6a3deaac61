/*
 * Keeps the world's registered portal ids and, on each Read, filters them to valid,
 * player-created, outdoor, explored portals with finite positions. It builds or reuses cached
 * markers for them and then groups them. Refresh must run before Read to fill the id list, and it
 * drops cache entries for ids that are no longer registered. Read returns its previous grouped
 * result when the distance and marker list are unchanged. Aliases maps each merged member's
 * identity to its group's identity.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.Native;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap;

internal sealed class SharedMapPortals
{
    private readonly ZDOMan _world;
    private readonly SharedMapExploration _map;
    private readonly List<ZDOID> _portals = new List<ZDOID>();
    /// <summary>
    /// Removes duplicate ids within one Refresh and then serves as the membership test for expiring
    /// cache entries.
    /// </summary>
    private readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();

    /// <summary>
    /// Cache per id of prefab, tag and built marker, so unchanged portals reuse the same marker.
    /// </summary>
    private readonly Dictionary<ZDOID, (int, string, MapMarker)> _observed =
        new Dictionary<ZDOID, (int, string, MapMarker)>();

    /// <summary>
    /// Expired ids are collected first because removing from _observed while enumerating its Keys
    /// would throw.
    /// </summary>
    private readonly List<ZDOID> _expired = new List<ZDOID>();
    private readonly List<MapMarker> _markers = new List<MapMarker>();
    private readonly List<MapMarker> _unique = new List<MapMarker>();
    private readonly Dictionary<string, int> _identities =
        new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// The last grouped result, the marker list it came from and the distance used, checked
    /// together to skip regrouping.
    /// </summary>
    private IReadOnlyList<MapMarker> _grouped;
    private List<MapMarker> _previous;
    private float _cluster;

    internal Dictionary<string, string> Aliases { get; private set; } =
        new Dictionary<string, string>();

    public int RegisteredCount => _portals.Count;
    public int EligibleCount { get; private set; }

    public SharedMapPortals(ZDOMan world, SharedMapExploration map)
    {
        _world = world;
        _map = map;
    }

    public void Refresh()
    {
        _portals.Clear();
        _seen.Clear();
        foreach (var zdo in _world.GetPortalList())
        {
            // Invalid objects and repeated ids are skipped.
            if (!zdo.IsValid() || !_seen.Add(zdo.m_uid)) continue;
            _portals.Add(zdo.m_uid);
        }
        // A stable order means an unchanged world yields the same marker sequence, which the
        // order-sensitive SameMarkers check needs.
        _portals.Sort(IdOrder);
        _expired.Clear();
        foreach (var id in _observed.Keys)
            if (!_seen.Contains(id)) _expired.Add(id);
        foreach (var id in _expired)
            _observed.Remove(id);
    }

    private static readonly Comparison<ZDOID> IdOrder = NativeIdentity.CompareOrdinal;

    public IReadOnlyList<MapMarker> Read(float clusterDistance)
    {
        var markers = _markers;
        markers.Clear();
        foreach (var id in _portals)
        {
            var zdo = _world.GetZDO(id);
            // Portals with no recorded creator (0) are skipped, along with prefabs not in the
            // game's portal set.
            if (zdo == null || !zdo.IsValid() || !Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()) ||
                zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
                continue;
            var point = zdo.GetPosition();
            if (!SharedMapExploration.Finite(point.x) || !SharedMapExploration.Finite(point.y) ||
                !SharedMapExploration.Finite(point.z))
                continue;
            if (Character.InInterior(point) || !_map.IsExplored(point.x, point.z)) continue;
            var tag = zdo.GetString(ZDOVars.s_tag);
            var connection = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            var disconnected = connection.IsNone();
            // The cached marker is rebuilt when the prefab, tag, link state or exact position
            // differs.
            if (!_observed.TryGetValue(id, out var cached) || cached.Item1 != zdo.GetPrefab() ||
                cached.Item2 != tag || cached.Item3.UnconnectedPortal != disconnected ||
                cached.Item3.X != point.x ||
                cached.Item3.Y != point.y || cached.Item3.Z != point.z)
            {
                cached = (zdo.GetPrefab(), tag,
                    SharedMapPortalClusters.Observe(zdo.GetPrefab(), point, tag, disconnected));
                // The cap applies only to new ids and throws before the insert.
                if (_observed.Count >= 4096 && !_observed.ContainsKey(id))
                    throw new InvalidOperationException(
                        "Community portal marker limit exceeded; table data was not replaced.");
                _observed[id] = cached;
            }
            markers.Add(cached.Item3);
            if (markers.Count > 4096)
                throw new InvalidOperationException(
                    "Community portal marker limit exceeded; table data was not replaced.");
        }
        if (_grouped != null && _cluster == clusterDistance && _previous != null &&
            SharedMapReconciliationState.SameMarkers(markers, _previous))
            return _grouped;
        if (_previous == null) _previous = new List<MapMarker>();
        _previous.Clear();
        _previous.AddRange(markers);
        _cluster = clusterDistance;
        // Counts identities so that any identity seen more than once can be dropped entirely; two
        // portals with the same prefab at identical coordinates would both be omitted.
        _identities.Clear();
        foreach (var point in markers)
        {
            _identities.TryGetValue(point.Identity, out var count);
            _identities[point.Identity] = count + 1;
        }
        _unique.Clear();
        foreach (var point in markers)
            if (_identities[point.Identity] == 1) _unique.Add(point);
        // Sorting by ordinal identity makes the grouping input independent of the id order.
        _unique.Sort(MarkerOrder);
        var eligible = _unique.ToArray();
        EligibleCount = eligible.Length;
        // A fresh dictionary is built, but Aliases is replaced only when its contents differ, so
        // the property's reference changes only when the mapping does.
        var aliases = new Dictionary<string, string>();
        _grouped = SharedMapPortalClusters.Group(eligible, clusterDistance,
            (member, group) => aliases[member.Identity] = group);
        if (!SharedMapPersonalMarkers.SameAliases(Aliases, aliases))
            Aliases = aliases;
        return _grouped;
    }

    private static readonly Comparison<MapMarker> MarkerOrder = (a, b) =>
        StringComparer.Ordinal.Compare(a.Identity, b.Identity);
}
