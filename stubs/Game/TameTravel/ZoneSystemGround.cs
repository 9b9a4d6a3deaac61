// Stand-in for the game's ZoneSystem ground queries: the ground (height, normal, heightmap) under a point, the floor found by a downward ray, and the lava on the ground (Heightmap.GetLava).
using UnityEngine;

public partial class ZoneSystem
{
    static readonly string[] s_floorLayers = { "Default", "static_solid", "Default_small", "piece", "terrain" };

    /// <summary>Puts the point on the terrain and gives the terrain's normal, biome and heightmap there.</summary>
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        hmap = Heightmap.FindHeightmap(p);
        biome = GetBiome(p);
        biomeArea = Heightmap.BiomeArea.Median;
        p.y = GetGroundHeight(p);
        const float step = 0.5f;
        float east = GetGroundHeight(p + Vector3.right * step) - GetGroundHeight(p - Vector3.right * step);
        float north = GetGroundHeight(p + Vector3.forward * step) - GetGroundHeight(p - Vector3.forward * step);
        normal = new Vector3(-east, 2f * step, -north).normalized;
    }

    /// <summary>The height of the first solid surface below the point (from a metre above it).</summary>
    public bool FindFloor(Vector3 p, out float height)
    {
        height = 0f;
        if (!Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit hit, 1000f, LayerMask.GetMask(s_floorLayers), QueryTriggerInteraction.Ignore)) return false;
        height = hit.point.y;
        return true;
    }
}

public partial class Heightmap
{
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    /// <summary>How much of the ground at the point is lava (0 to 1): the paint mask's lava channel there.</summary>
    public float GetLava(Vector3 worldPos) => GetPaintMask(worldPos).a;
}
