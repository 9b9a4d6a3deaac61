/*
 * Removes pins whose owner is long.MinValue + 1 when they lie within distance of a pin from a
 * managed owner. Returns how many were removed.
 */
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap;

public static class SharedMapResourcePinSpacing
{
    public static int Apply(List<MapPin> publications, float distance)
    {
        // Distance must be finite and between 0 and 100, and zero removes nothing.
        if (!SharedMapExploration.Finite(distance) || distance < 0 || distance > 100) throw new ArgumentOutOfRangeException(nameof(distance));
        if (distance == 0) return 0;
        var cells = new Dictionary<(double, double), List<MapPin>>();
        // Cells are never narrower than distance, so any pin within range sits in the same or an
        // adjacent cell, and the 3x3 scan below finds it.
        var cellSize = Math.Max(1, distance);
        var squared = (double)distance * distance;
        static (double, double) Cell(MapPin pin, double size) => (Math.Floor(pin.X / size), Math.Floor(pin.Z / size));
        foreach (var pin in publications.Where(p => p.Owner != long.MinValue + 1 && SharedMapTableData.ManagedOwner(p.Owner)))
        {
            var key = Cell(pin, cellSize);
            if (!cells.TryGetValue(key, out var entries)) cells.Add(key, entries = []);
            entries.Add(pin);
        }
        if (cells.Count == 0) return 0;
        return publications.RemoveAll(pin =>
        {
            if (pin.Owner != long.MinValue + 1) return false;
            var (cellX, cellZ) = Cell(pin, cellSize);
            for (var x = -1; x <= 1; x++)
                for (var z = -1; z <= 1; z++)
                    if (cells.TryGetValue((cellX + x, cellZ + z), out var nearby))
                        foreach (var owner in nearby)
                        {
                            var dx = (double)pin.X - owner.X; var dz = (double)pin.Z - owner.Z;
                            // Comparing squared distances in double avoids a square root, and a
                            // pin exactly at distance is removed.
                            if (dx * dx + dz * dz <= squared) return true;
                        }
            return false;
        });
    }
}
