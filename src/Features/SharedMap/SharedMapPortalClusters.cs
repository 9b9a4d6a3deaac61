/*
 * Turns a portal's prefab, position, tag and link state into a named map marker, and merges portal
 * markers that lie near each other into shared "Multi Portals" markers. Group hands the proximity
 * grouping to SharedMapMarkerClusters and uses only X and Z. It reports each merged member's
 * identity against its group's first member through an optional callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

public static class SharedMapPortalClusters
{
    internal static MapMarker Observe(int prefab, Vector3 point, string tag,
        bool disconnected)
    {
        // A blank or whitespace-only tag becomes "NoName", and an unlinked portal gets a suffix,
        // so tag "Home" with no link gives "Home (Unconnected)".
        var name = string.IsNullOrWhiteSpace(tag) ? "NoName" : tag;
        if (disconnected) name += " (Unconnected)";
        return new MapMarker(name, point.x, point.y, point.z,
            SharedMapPortalIdentity.Create(prefab, point.x, point.y, point.z), disconnected);
    }

    public static IReadOnlyList<MapMarker> Group(IReadOnlyList<MapMarker> portals, float distance,
        Action<MapMarker, string> member = null)
    {
        if (!SharedMapExploration.Finite(distance) || distance < 0f || distance > 100f)
            throw new ArgumentOutOfRangeException(nameof(distance));
        if (portals.Count > 4096)
            throw new ArgumentOutOfRangeException(nameof(portals));
        // A distance of zero skips grouping, returns the input list itself and never invokes the
        // callback.
        if (distance == 0f) return portals;
        var groups = SharedMapMarkerClusters.Group(portals, distance,
            p => p.X, p => p.Z, (a, b) => true);
        foreach (var group in groups)
        {
            foreach (var point in group)
                if (point.Identity != group[0].Identity)
                    member?.Invoke(point, group[0].Identity);
        }
        // A single-member group keeps its original marker. A larger group gets the averaged
        // position and the first member's identity, with UnconnectedPortal false; for example,
        // portals at X 10 and 20 give X 15.
        return groups.Select(group => group.Count == 1 ? group[0] :
            new MapMarker("Multi Portals (" + group.Count + ")",
                (float)group.Average(p => p.X), (float)group.Average(p => p.Y),
                (float)group.Average(p => p.Z), group[0].Identity, false)).ToArray();
    }
}
