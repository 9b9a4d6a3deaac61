/*
 * Immutable snapshot of the shared map: a pixel count, counters for pins, removals and portal
 * publications, a hide distance, and six marker lists. The constructor copies each list into a new
 * array, so later changes to the caller's lists do not reach the snapshot. Same compares
 * everything, while SamePublications ignores Pixels. SameMarkers is also used by SharedMapPortals
 * on its own to detect an unchanged portal list.
 */
using System.Collections.Generic;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap;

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
    internal readonly IReadOnlyList<MapMarker> Structures;

    internal SharedMapReconciliationState(int pixels, long pins, long removals,
        long portalPublications, float hideDistance,
        IReadOnlyList<MapMarker> portals,
        IReadOnlyList<MapMarker> resources,
        IReadOnlyList<MapMarker> dungeons,
        IReadOnlyList<MapMarker> runestones,
        IReadOnlyList<MapMarker> spawners,
        IReadOnlyList<MapMarker> structures)
    {
        Pixels = pixels;
        Pins = pins;
        Removals = removals;
        PortalPublications = portalPublications;
        HideDistance = hideDistance;
        Portals = Copy(portals);
        Resources = Copy(resources);
        Dungeons = Copy(dungeons);
        Runestones = Copy(runestones);
        Spawners = Copy(spawners);
        Structures = Copy(structures);
    }

    /// <summary>
    /// Copies into a new array of the same length. A null source throws on Count.
    /// </summary>
    private static MapMarker[] Copy(IReadOnlyList<MapMarker> source)
    {
        var copy = new MapMarker[source.Count];
        for (var i = 0; i < copy.Length; i++) copy[i] = source[i];
        return copy;
    }

    internal bool Same(SharedMapReconciliationState other)
    {
        return Pixels == other.Pixels && SamePublications(other);
    }

    internal bool SamePublications(SharedMapReconciliationState other)
    {
        // HideDistance and marker coordinates are compared exactly, without a tolerance.
        return Pins == other.Pins && Removals == other.Removals &&
               PortalPublications == other.PortalPublications && HideDistance == other.HideDistance &&
               SameMarkers(Portals, other.Portals) && SameMarkers(Resources, other.Resources) &&
               SameMarkers(Dungeons, other.Dungeons) &&
               SameMarkers(Runestones, other.Runestones) &&
               SameMarkers(Spawners, other.Spawners) && SameMarkers(Structures, other.Structures);
    }

    internal static bool SameMarkers(IReadOnlyList<MapMarker> left,
        IReadOnlyList<MapMarker> right)
    {
        // The comparison depends on order, so the same markers in a different order count as
        // different. Because != is used on floats, a NaN coordinate makes otherwise equal markers
        // differ.
        if (left.Count != right.Count) return false;
        for (var i = 0; i < left.Count; i++)
        {
            var a = left[i];
            var b = right[i];
            if (a.UnconnectedPortal != b.UnconnectedPortal || a.Name != b.Name ||
                a.Identity != b.Identity ||
                a.X != b.X || a.Y != b.Y || a.Z != b.Z) return false;
        }
        return true;
    }
}
