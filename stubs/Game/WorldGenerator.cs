// Stand-in for the game's WorldGenerator: a seeded, deterministic terrain height and biome function.
using System;
using UnityEngine;

public partial class WorldGenerator
{
    public const float WaterLevel = 30f;
    public const float WorldRadius = 10000f;

    public static WorldGenerator instance { get; private set; }

    readonly int m_seed;
    readonly float m_offsetX, m_offsetZ, m_angle;

    WorldGenerator(int seed)
    {
        m_seed = seed;
        var random = new System.Random(seed);
        m_offsetX = (float)random.NextDouble() * 1000f;
        m_offsetZ = (float)random.NextDouble() * 1000f;
        m_angle = (float)(random.NextDouble() * Math.PI * 2);
    }

    public static void Initialize(int seed) => instance = new WorldGenerator(seed);
    public static void Deinitialize() => instance = null;
    public int GetSeed() => m_seed;

    /// <summary>Ground height at a world position: rolling hills above the water, falling to sea beyond the world's edge.</summary>
    public float GetHeight(float wx, float wz)
    {
        float x = wx + m_offsetX, z = wz + m_offsetZ;
        // Heights here are a fixed sine sum; the game's generator uses noise per biome, so no real
        // world matches.
        float hills = 6f * Mathf.Sin(x / 97f) * Mathf.Cos(z / 113f) + 3f * Mathf.Sin((x + z) / 41f) + 1.5f * Mathf.Cos((x - z) / 23f);
        float mountains = 55f * Mathf.Max(0f, Mathf.Sin(x / 1733f) * Mathf.Sin(z / 1511f) - 0.6f) / 0.4f;
        float edge = Mathf.Clamp01((Mathf.Sqrt(wx * wx + wz * wz) - WorldRadius) / 500f);
        return WaterLevel + 12f + hills + mountains - edge * 60f;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wz)
    {
        float height = GetHeight(wx, wz);
        if (height < WaterLevel) return Heightmap.Biome.Ocean;
        if (height > WaterLevel + 50f) return Heightmap.Biome.Mountain;
        float distance = Mathf.Sqrt(wx * wx + wz * wz);
        float angle = Mathf.Atan2(wz, wx) + m_angle;
        bool east = Mathf.Sin(angle) > 0f;
        // Biomes here are plain distance rings halved by a seed-rotated line, unlike the game's
        // noise-shaped layout.
        if (distance < 1500f) return Heightmap.Biome.Meadows;
        if (distance < 3000f) return east ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        if (distance < 5000f) return east ? Heightmap.Biome.Swamp : Heightmap.Biome.Plains;
        if (distance < 7000f) return east ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
        return east ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }
}
