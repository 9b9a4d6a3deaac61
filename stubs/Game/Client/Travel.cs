// Stand-in for the game's terrain height at a point (Heightmap.GetHeight) and a creature's level, as the client's travel trace reads them.
using UnityEngine;

public partial class Heightmap
{
    /// <summary>The terrain height at a point, from the heightmap there.</summary>
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        Heightmap heightmap = FindHeightmap(worldPos);
        return heightmap != null && heightmap.GetWorldHeight(worldPos, out height);
    }
}

public partial class Character
{
    /// <summary>The creature's level (its stars plus one), kept in its record.</summary>
    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;
}
