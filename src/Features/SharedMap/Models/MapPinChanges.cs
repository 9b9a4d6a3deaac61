/*
 * Collects pin differences as added, removed and updated pairs of previous and current; Any is
 * true when at least one list is non-empty.
 */
namespace HeimKit.Features.SharedMap.Models;

public sealed class MapPinChanges
{
    public bool Any => Added.Count > 0 || Removed.Count > 0 || Updated.Count > 0;

    public System.Collections.Generic.List<MapPin> Added { get; } = new();

    public System.Collections.Generic.List<MapPin> Removed { get; } = new();

    public System.Collections.Generic.List<(MapPin Previous, MapPin Current)> Updated { get; } = new();
}
