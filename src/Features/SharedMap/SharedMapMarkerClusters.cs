/*
 * Groups items greedily in their given order. Each item joins the nearest existing cluster of the
 * same kind whose first member lies within the distance on x and z, or else starts a new cluster.
 * A grid keyed by each cluster's first member limits every search to nearby cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace HeimKit.Features.SharedMap;
public static class SharedMapMarkerClusters
{
    public static IReadOnlyList<List<T>> Group<T>(
        IEnumerable<T> ordered,
        float distance,
        Func<T, float> x,
        Func<T, float> z,
        Func<T, T, bool> sameKind)
    {
        // The distance must be finite and between 0 and 100, or the call throws.
        if (!SharedMapExploration.Finite(distance) || distance < 0f || distance > 100f)
            throw new ArgumentOutOfRangeException(nameof(distance));
        // Keep the comparison order while avoiding a full member scan for every item and cluster.
        var clusters = new List<List<T>>();
        var grid = new Dictionary<(long X, long Z), List<int>>();
        foreach (T item in ordered)
        {
            List<T>? cluster = null;
            // An anchor exactly at the distance still qualifies, and on equal distance the earlier
            // cluster wins.
            double nearestDistance = (double)distance * distance;
            int nearestIndex = int.MaxValue;
            // Cells are as wide as the distance but at least one unit, so the 3 by 3 neighbourhood
            // reaches every anchor in range. With distance 10, an anchor at x 25 sits in cell 2
            // and an item at x 34 in cell 3; they are 9 apart, so the item joins. The clamp keeps
            // the cast to long in range, and at distance 0 every item starts its own cluster.
            long cellX = distance <= 0f ? 0L : (long)Math.Max(-1e12, Math.Min(1e12, Math.Floor(x(item) / Math.Max(distance, 1f))));
            long cellZ = distance <= 0f ? 0L : (long)Math.Max(-1e12, Math.Min(1e12, Math.Floor(z(item) / Math.Max(distance, 1f))));
            if (distance > 0f)
            {
                for (long candidateX = cellX - 1L; candidateX <= cellX + 1L; candidateX++)
                {
                    for (long candidateZ = cellZ - 1L; candidateZ <= cellZ + 1L; candidateZ++)
                    {
                        if (!grid.TryGetValue((candidateX, candidateZ), out List<int>? indexes))
                            continue;
                        foreach (int clusterIndex in indexes)
                        {
                            List<T> candidate = clusters[clusterIndex];
                            if (!sameKind(item, candidate[0]))
                                continue;
                            double dx = x(item) - x(candidate[0]);
                            double dz = z(item) - z(candidate[0]);
                            double squared = dx * dx + dz * dz;
                            if (squared > nearestDistance || (squared == nearestDistance && clusterIndex >= nearestIndex))
                                continue;
                            cluster = candidate;
                            nearestDistance = squared;
                            nearestIndex = clusterIndex;
                        }
                    }
                }
            }
            if (cluster == null)
            {
                if (!grid.TryGetValue((cellX, cellZ), out List<int>? indexes))
                    grid.Add((cellX, cellZ), indexes = new List<int>());
                indexes.Add(clusters.Count);
                clusters.Add(new List<T> { item });
            }
            else
            {
                cluster.Add(item);
            }
        }
        return clusters;
    }
}
