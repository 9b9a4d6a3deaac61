/*
 * Builds the public dungeon marker set. Markers are sorted in a fixed order, and each one is kept
 * only if no marker kept before it lies within 10 m on the X/Z plane; kept markers are indexed in
 * a 10 m grid of anchors. Family strips a trailing percentage and matches what remains against the
 * known dungeon labels. Obsolete combines Family with the anchor grid to flag existing pins that
 * are now covered by a kept marker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap;

/// <summary>Prepares one public-pin projection from dungeon markers, dropping near duplicates.</summary>
public sealed class SharedMapDungeonPins
{
    public const float DuplicateDistanceMeters = 10f;

    /// <summary>Keeps the first marker of each neighbourhood in a deterministic order and counts the rest as suppressed.</summary>
    public SharedMapDungeonPins(IReadOnlyList<MapMarker> markers)
    {
        var selected = new List<MapMarker>();
        int suppressed = 0;
        // Because the sort is total, the same input set keeps the same markers whatever order it
        // arrives in.
        foreach (var marker in markers.OrderBy(m => m.Identity, StringComparer.Ordinal).ThenBy(m => m.X).ThenBy(m => m.Z).ThenBy(m => m.Name, StringComparer.Ordinal))
        {
            if (!SharedMapExploration.Finite(marker.X) || !SharedMapExploration.Finite(marker.Y) || !SharedMapExploration.Finite(marker.Z))
                throw new System.IO.InvalidDataException("Invalid dungeon publication point.");
            // Only markers already kept are anchors, so a marker near one that was suppressed can
            // still be kept.
            if (Near(marker.X, marker.Z).Any()) { suppressed++; continue; }
            selected.Add(marker);
            var cell = Cell(marker.X, marker.Z);
            if (!_anchors.TryGetValue(cell, out var cellAnchors)) _anchors.Add(cell, cellAnchors = new List<MapMarker>());
            cellAnchors.Add(marker);
        }
        Markers = selected;
        Suppressed = suppressed;
    }

    public IReadOnlyList<MapMarker> Markers { get; }
    public int Suppressed { get; }

    readonly Dictionary<(int X, int Z), List<MapMarker>> _anchors = new();

    /// <summary>
    /// A 10 m cell guarantees that any marker within 10 m lies in the same or an adjacent cell,
    /// which is why Near scans a 3x3 block.
    /// </summary>
    static (int X, int Z) Cell(float x, float z) => ((int)Math.Floor(x / DuplicateDistanceMeters), (int)Math.Floor(z / DuplicateDistanceMeters));

    IEnumerable<MapMarker> Near(float x, float z)
    {
        var cell = Cell(x, z);
        for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
        {
            if (!_anchors.TryGetValue((cell.X + dx, cell.Z + dz), out var cellAnchors)) continue;
            foreach (var anchor in cellAnchors)
            {
                double ex = anchor.X - x, ez = anchor.Z - z;
                // The distance is measured on X/Z only, and exactly 10 m still counts as near.
                if (ex * ex + ez * ez <= DuplicateDistanceMeters * DuplicateDistanceMeters) yield return anchor;
            }
        }
    }

    public static string? Family(string label)
    {
        // "Name 45%" parses "45" and leaves "Name". NumberStyles.None rejects signs and spaces,
        // and a value outside 0 to 100 keeps the whole label.
        var name = label.Trim(); var space = name.LastIndexOf(' ');
        // A trailing progress percentage is not part of the dungeon family label.
        if (space > 0 && name.EndsWith("%", StringComparison.Ordinal) &&
            int.TryParse(name.Substring(space + 1, name.Length - space - 2), NumberStyles.None, CultureInfo.InvariantCulture, out var progress) &&
            progress >= 0 && progress <= 100) name = name.Substring(0, space);
        // Returns the canonical label from Labels, matched without regard to case, or null when
        // none matches.
        return SharedMapDungeonPrefab.Labels.Values.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Pins with icon 2 whose name resolves to a known family and that lie within 10 m of a kept
    /// marker are obsolete.
    /// </summary>
    public bool Obsolete(MapPin pin) => pin.Icon == 2 && Family(pin.Name) != null && Near(pin.X, pin.Z).Any();
}
