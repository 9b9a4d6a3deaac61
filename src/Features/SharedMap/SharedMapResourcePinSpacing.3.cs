/*
 * Removes from a pin list each pin whose Owner is -9223372036854775807 and that lies within a
 * given X/Z distance of a pin held by a managed owner, and returns how many were removed. Managed
 * pins are first bucketed into a square grid, so each removal check scans only its own and the
 * eight surrounding cells.
 */
using HeimKit.Features.SharedMap.Models;
using System;
using System.Collections.Generic;

namespace HeimKit.Features.SharedMap;

public static class SharedMapResourcePinSpacing
{
    public static int Apply(List<MapPin> publications, float distance)
    {
        if (!SharedMapExploration.Finite(distance) || distance < 0 || distance > 100f) throw new ArgumentOutOfRangeException(nameof(distance));
        if (distance == 0) return 0;
        // Cells are at least as wide as the distance, so any pin in range sits in the same or an
        // adjacent cell. A distance of 0.5 still uses 1-wide cells, and a pin at X 2.3, Z 7.9
        // lands in cell (2, 7).
        double cellSize = Math.Max(1f, distance);
        var squared = (double)distance * distance;
        var cells = new Dictionary<(double X, double Z), List<MapPin>>();
        foreach (var pin in publications)
        {
            if (pin.Owner == -9223372036854775807L || !SharedMapTableData.ManagedOwner(pin.Owner)) continue;
            var key = (Math.Floor(pin.X / cellSize), Math.Floor(pin.Z / cellSize));
            if (!cells.TryGetValue(key, out var values))
            {
                values = new List<MapPin>();
                cells.Add(key, values);
            }
            values.Add(pin);
        }
        // With no managed pins nothing can be in range, so the removal pass is skipped.
        if (cells.Count == 0) return 0;
        bool Remove(MapPin pin)
        {
            if (pin.Owner != -9223372036854775807L) return false;
            var key = (Math.Floor(pin.X / cellSize), Math.Floor(pin.Z / cellSize));
            for (var xx = -1; xx <= 1; xx++)
            for (var zz = -1; zz <= 1; zz++)
            {
                if (!cells.TryGetValue((key.Item1 + xx, key.Item2 + zz), out var values)) continue;
                foreach (var publication in values)
                {
                    var dx = (double)pin.X - publication.X;
                    var dz = (double)pin.Z - publication.Z;
                    // Only X and Z count, and a pin at exactly the distance is removed.
                    if (dx * dx + dz * dz <= squared) return true;
                }
            }
            return false;
        }
        return publications.RemoveAll(Remove);
    }
}
