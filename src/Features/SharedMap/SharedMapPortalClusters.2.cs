/*
 * Merges portal markers near one another into single markers. The distance must pass the Finite
 * check and lie between 0 and 100, and at most 4096 portals are accepted; a distance of zero
 * returns the input list itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap
{
  public static class SharedMapPortalClusters
  {
    public static IReadOnlyList<MapMarker> Group(IReadOnlyList<MapMarker> portals, float distance)
    {
      if (!SharedMapExploration.Finite(distance) || distance < 0f || distance > 100f)
        throw new ArgumentOutOfRangeException(nameof(distance));
      if (portals.Count > 4096) throw new ArgumentOutOfRangeException(nameof(portals));
      if (distance == 0f) return portals;
      // Any portals may group together. A one-member group keeps its marker, while larger groups
      // become "Multi Portals (n)" at the average position with the first member's identity.
      return SharedMapMarkerClusters.Group(portals, distance, p => p.X, p => p.Z, (a, b) => true)
        .Select(group => group.Count == 1
          ? group[0]
          : new MapMarker("Multi Portals (" + group.Count + ")",
            (float)group.Average(p => p.X), (float)group.Average(p => p.Y), (float)group.Average(p => p.Z), group[0].Identity))
        .ToArray();
    }
  }
}
