/*
 * Deduplicates dungeon map markers and decides whether a map pin is redundant beside them. The
 * constructor sorts markers into a fixed order. It drops any non-retired marker lying within 10 m
 * of one already accepted. It then indexes the kept markers, followed by every retired-family
 * marker, in a grid of 10 m cells. Near searches that grid, Family maps a label to a known dungeon
 * name, and Obsolete uses both to test a pin.
 */
namespace HeimKit.Features.SharedMap;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HeimKit.Features.SharedMap.Models;

public sealed class SharedMapDungeonPins
{
    /// <summary>
    /// This is both the suppression radius and the grid cell size; because they are equal, Near
    /// only has to scan the 3×3 neighbouring cells.
    /// </summary>
    public const float DuplicateDistanceMeters = 10f;

    public IReadOnlyList<MapMarker> Markers { get; }
    public int Suppressed { get; }
    readonly Dictionary<(int X, int Z), List<MapMarker>> _anchors = new();

    public SharedMapDungeonPins(IReadOnlyList<MapMarker> markers)
    {
        var accepted = new List<MapMarker>();
        var suppressed = 0;

        // Sorting by identity, then X, Z and name means the input order does not decide which of
        // two close markers survives; the first one in this order wins.
        foreach (var marker in markers.OrderBy(p => p.Identity, StringComparer.Ordinal).ThenBy(p => p.X).ThenBy(p => p.Z).ThenBy(p => p.Name, StringComparer.Ordinal))
        {
            if (Retired(marker))
            {
                continue;
            }

            Validate(marker);
            // At this point the grid holds only accepted markers, so each marker is compared with
            // earlier survivors and never with markers it suppressed.
            if (Near(marker.X, marker.Z).Any())
            {
                suppressed++;
                continue;
            }

            accepted.Add(marker);
            AddAnchor(marker);
        }

        // Retired family labels can neither suppress current dungeon rows
        // nor reappear when every remaining same-family anchor is gone.
        foreach (var marker in markers.Where(Retired))
        {
            Validate(marker);
            AddAnchor(marker);
        }

        Markers = accepted;
        Suppressed = suppressed;
    }

    static bool Retired(MapMarker marker) =>
        SharedMapDungeonPrefab.Retired(Family(marker.Name) ?? marker.Name);

    static void Validate(MapMarker marker)
    {
        if (!SharedMapExploration.Finite(marker.X) || !SharedMapExploration.Finite(marker.Y) || !SharedMapExploration.Finite(marker.Z))
        {
            throw new InvalidDataException("Invalid dungeon publication point.");
        }
    }

    void AddAnchor(MapMarker marker)
    {
        var key = Cell(marker.X, marker.Z);
        if (!_anchors.TryGetValue(key, out var bucket))
        {
            _anchors.Add(key, bucket = []);
        }
        bucket.Add(marker);
    }

    /// <summary>
    /// Floor rather than truncation keeps negatives right: x = -3 gives floor(-0.3) = -1, while x =
    /// 3 gives cell 0.
    /// </summary>
    static (int X, int Z) Cell(float x, float z) => ((int)Math.Floor(x / DuplicateDistanceMeters), (int)Math.Floor(z / DuplicateDistanceMeters));

    IEnumerable<MapMarker> Near(float x, float z)
    {
        var cell = Cell(x, z);
        for (var dx = -1; dx <= 1; dx++)
        {
            for (var dz = -1; dz <= 1; dz++)
            {
                if (!_anchors.TryGetValue((cell.X + dx, cell.Z + dz), out var bucket))
                {
                    continue;
                }
                foreach (var marker in bucket)
                {
                    var deltaX = (double)marker.X - x;
                    var deltaZ = (double)marker.Z - z;
                    if (deltaX * deltaX + deltaZ * deltaZ <= DuplicateDistanceMeters * DuplicateDistanceMeters)
                    {
                        yield return marker;
                    }
                }
            }
        }
    }

    public static string? Family(string label)
    {
        var name = label.Trim();
        var space = name.LastIndexOf(' ');
        // Strips a trailing space plus a 0–100 integer and percent sign, so "troll cave 45%"
        // becomes "troll cave". NumberStyles.None rejects signs, and "Troll Cave %" stays
        // unchanged.
        if (space > 0 && name.EndsWith("%", StringComparison.Ordinal) && int.TryParse(name.AsSpan(space + 1, name.Length - space - 2), NumberStyles.None, CultureInfo.InvariantCulture, out var percent) && percent is >= 0 and <= 100)
        {
            name = name[..space];
        }
        // Returns the canonical spelling from Labels, or else from RetiredLabels, so "troll cave"
        // yields "Troll Cave"; unknown names yield null.
        return SharedMapDungeonPrefab.Labels.Values.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ?? SharedMapDungeonPrefab.RetiredLabels.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
    }

    public bool Obsolete(MapPin pin)
    {
        if (pin.Icon != 2 || Family(pin.Name) is not { } family)
        {
            return false;
        }

        var nearby = Near(pin.X, pin.Z);
        // A retired-family pin is obsolete only beside a retired anchor of the same family, which
        // == can test because both strings come from the same lists. Any other pin is obsolete
        // beside any non-retired anchor.
        return SharedMapDungeonPrefab.Retired(family)
            ? nearby.Any(marker => Family(marker.Name) == family)
            : nearby.Any(marker => !Retired(marker));
    }
}
