namespace HeimKit.Features.SharedMap.Models;

/// <summary>
/// Immutable named marker; Identity defaults to empty when the caller supplies none.
/// </summary>
public sealed class MapMarker
{
    public string Name { get; }

    public float X { get; }

    public float Y { get; }

    public float Z { get; }

    public string Identity { get; }

    /// <summary>
    /// True for a portal marker whose portal has no link.
    /// </summary>
    public bool UnconnectedPortal { get; }

    public MapMarker(string name, float x, float y, float z, string identity = "", bool unconnectedPortal = false)
    {
        Name = name;
        X = x;
        Y = y;
        Z = z;
        Identity = identity;
        UnconnectedPortal = unconnectedPortal;
    }
}
