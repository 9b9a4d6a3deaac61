// Stand-in for the game's cleared and cultivated ground queries (the paint mask's r and g channels).
using UnityEngine;

public partial class Heightmap
{
    /// <summary>Whether the ground at the point is cleared (dirt) ground.</summary>
    public bool IsCleared(Vector3 worldPos) => GetPaintMask(worldPos).r > 0.5f;

    /// <summary>Whether the ground at the point is cultivated.</summary>
    public bool IsCultivated(Vector3 worldPos) => GetPaintMask(worldPos).g > 0.5f;
}
