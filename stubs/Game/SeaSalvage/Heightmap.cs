// Stand-in for the game's terrain paint queries: the paint mask's channels are cleared ground (r), cultivated ground (g) and lava (a).
using UnityEngine;

public partial class Heightmap
{
    /// <summary>The paint at the grid vertex nearest the point (clear outside this heightmap or before it is built).</summary>
    public Color GetPaintMask(Vector3 point)
    {
        Color[] paint = GetPaintMask();
        if (paint == null || !IsPointInside(point)) return Color.clear;
        Vector3 c = transform.position;
        int x = Mathf.Clamp(Mathf.RoundToInt((point.x - (c.x - HalfSize)) / m_scale), 0, m_width);
        int y = Mathf.Clamp(Mathf.RoundToInt((point.z - (c.z - HalfSize)) / m_scale), 0, m_width);
        return paint[y * (m_width + 1) + x];
    }

    /// <summary>Whether the ground at the point is lava (its lava paint above the given strength).</summary>
    public bool IsLava(Vector3 worldPos, float lavaValue = 0.6f) => GetPaintMask(worldPos).a > lavaValue;
}
