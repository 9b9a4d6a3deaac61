/*
 * Removes pins owned by a fixed sentinel owner when they lie within distance of a pin whose owner
 * SharedMapTableData.ManagedOwner accepts, and returns how many were removed. Managed pins are
 * first bucketed into a square grid, so each sentinel pin checks only the 3×3 cells around its
 * own. The list is edited in place.
 */
using System;
using System.Collections.Generic;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap;

/// <summary>Removes sentinel-owned pins that lie within a distance of a managed pin.</summary>
public static class SharedMapResourcePinSpacing
{
    /// <summary>
    /// Only pins with this owner are ever removed, and they are never bucketed as managed pins even
    /// if ManagedOwner would accept them.
    /// </summary>
    private const long CompatibleSentinelOwner = SharedMapTableData.ResourceOwner;

    public static int Apply(List<MapPin> publications, float distance)
    {
        // Distance must be finite and between 0 and 100; anything else throws before the list is
        // touched.
        if (!SharedMapExploration.Finite(distance) || distance is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(distance));
        }
        // Zero spacing removes nothing.
        if (distance == 0)
        {
            return 0;
        }
        // Cells are at least as wide as distance, so any managed pin in reach lies in the same or
        // an adjacent cell. The minimum of 1 keeps very small distances from producing huge cell
        // indexes.
        double cellSize = Math.Max(1, distance), squared = (double)distance * distance;
        var cells = new Dictionary<(double X, double Z), List<MapPin>>();
        (double X, double Z) Cell(MapPin pin) =>
            (Math.Floor(pin.X / cellSize), Math.Floor(pin.Z / cellSize));
        foreach (MapPin pin in publications)
        {
            if (pin.Owner != CompatibleSentinelOwner &&
                SharedMapTableData.ManagedOwner(pin.Owner))
            {
                (double X, double Z) key = Cell(pin);
                if (!cells.TryGetValue(key, out var bucket))
                {
                    cells.Add(key, bucket = new());
                }
                bucket.Add(pin);
            }
        }
        // Without managed pins no sentinel pin can be close, so the list scan is skipped.
        return cells.Count == 0 ? 0 : publications.RemoveAll(pin =>
        {
            if (pin.Owner != CompatibleSentinelOwner)
            {
                return false;
            }
            (double x, double z) = Cell(pin);
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (cells.TryGetValue((x + dx, z + dz), out var bucket))
                    {
                        foreach (MapPin other in bucket)
                        {
                            double deltaX = (double)pin.X - other.X, deltaZ = (double)pin.Z - other.Z;
                            // The test is inclusive, so a pin exactly distance away is removed;
                            // e.g. distance 5 with offsets 3 and 4 gives 25 <= 25.
                            if (deltaX * deltaX + deltaZ * deltaZ <= squared)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        });
    }
}
