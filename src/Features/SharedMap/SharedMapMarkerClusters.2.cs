/*
 * Groups points into clusters in input order. Each point joins the nearest same-kind cluster whose
 * first point lies within the distance, or else starts a new cluster. A grid keyed by each
 * cluster's first-point cell limits the search to the nine surrounding cells.
 */
namespace HeimKit.Features.SharedMap;

public static class SharedMapMarkerClusters
{
    public static IReadOnlyList<List<T>> Group<T>(IEnumerable<T> ordered, float distance, Func<T, float> x, Func<T, float> z, Func<T, T, bool> sameKind)
    {
        if (!SharedMapExploration.Finite(distance) || distance is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(distance));
        List<List<T>> clusters = []; var cells = new Dictionary<(long X, long Z), List<int>>();
        foreach (T value in ordered)
        {
            List<T>? nearest = null;
            var nearestDistance = (double)distance * distance;
            var nearestIndex = int.MaxValue;
            // Cells are at least 1 wide and never narrower than the distance, so any first point
            // within reach lies in an adjacent cell. For example, distance 10 and x 25 give cell
            // 2, so cells 1 to 3 are searched. Clamping keeps the long conversion in range.
            long cellX = distance == 0f ? 0 : (long)Math.Max(-1e12d, Math.Min(1e12d, Math.Floor((double)x(value) / Math.Max(distance, 1f))));
            long cellZ = distance == 0f ? 0 : (long)Math.Max(-1e12d, Math.Min(1e12d, Math.Floor((double)z(value) / Math.Max(distance, 1f))));
            if (distance > 0f)
                for (long incrementalX = cellX - 1; incrementalX <= cellX + 1; ++incrementalX)
                    for (long incrementalZ = cellZ - 1; incrementalZ <= cellZ + 1; ++incrementalZ)
                        if (cells.TryGetValue((incrementalX, incrementalZ), out List<int>? candidates))
                            foreach (var candidate in candidates)
                            {
                                List<T> cluster = clusters[candidate];
                                if (!sameKind(value, cluster[0])) continue;
                                double dx = (double)x(value) - x(cluster[0]), dz = (double)z(value) - z(cluster[0]);
                                var d = dx * dx + dz * dz;
                                // A point at exactly the distance is still within reach, and on
                                // equal distances the earlier cluster wins.
                                if (d > nearestDistance || d == nearestDistance && candidate >= nearestIndex) continue;
                                nearest = cluster; nearestDistance = d; nearestIndex = candidate;
                            }
            // With distance 0 no search runs, so every point starts its own cluster.
            if (nearest == null)
            {
                if (!cells.TryGetValue((cellX, cellZ), out List<int>? owned)) cells.Add((cellX, cellZ), owned = []);
                owned.Add(clusters.Count);
                clusters.Add([value]);
            }
            else nearest.Add(value);
        }
        return clusters;
    }
}
