// Stand-in for the game's Heightmap: one zone's terrain grid (heights, paint mask, collision mesh), rebuilt from the world generator, terrain compilers and terrain modifiers.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32, AshLands = 64, DeepNorth = 128, Ocean = 256 }

    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    /// <summary>Grid cells per edge; the grid has (m_width + 1)² vertices.</summary>
    public int m_width = 64;
    /// <summary>Metres per grid cell.</summary>
    public float m_scale = 1f;

    float[] m_heights;
    Color[] m_paintMask;
    bool m_queuedRebuild;
    Mesh m_collisionMesh;
    MeshCollider m_collider;

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        s_heightmaps.Add(this);
        m_collisionMesh = new Mesh { name = "terrain" };
        m_collider = gameObject.AddComponent<MeshCollider>();
        m_collider.sharedMesh = m_collisionMesh;
        // The terrain is built on this heightmap's first update.
        m_queuedRebuild = true;
    }

    void OnDestroy() => s_heightmaps.Remove(this);

    void Update()
    {
        if (m_queuedRebuild) Regenerate();
    }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    /// <summary>The heightmap whose square contains the point (on x and z), or null.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap != null && heightmap.IsPointInside(point)) return heightmap;
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap != null && heightmap.IsPointInside(point, radius)) heightmaps.Add(heightmap);
    }

    /// <summary>Whether any heightmap touching the circle waits for a rebuild.</summary>
    public static bool HaveQueuedRebuild(Vector3 point, float radius)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap != null && heightmap.m_queuedRebuild && heightmap.IsPointInside(point, radius)) return true;
        return false;
    }

    public bool HaveQueuedRebuild() => m_queuedRebuild;

    /// <summary>The terrain paint (one colour a vertex), or null until the terrain has been built.</summary>
    public Color[] GetPaintMask() => m_paintMask;

    public float HalfSize => m_width * m_scale * 0.5f;

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        Vector3 c = transform.position; float h = HalfSize + radius;
        return point.x >= c.x - h && point.x <= c.x + h && point.z >= c.z - h && point.z <= c.z + h;
    }

    /// <summary>Marks the terrain for a rebuild: at the next update when delayed, else at once.</summary>
    public void Poke(bool delayed)
    {
        if (delayed) m_queuedRebuild = true;
        else Regenerate();
    }

    /// <summary>Surface height at the point (bilinear between grid vertices). False outside this heightmap or before it is built.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights == null || !IsPointInside(worldPos)) return false;
        Vector3 c = transform.position;
        float fx = Mathf.Clamp((worldPos.x - (c.x - HalfSize)) / m_scale, 0f, m_width), fz = Mathf.Clamp((worldPos.z - (c.z - HalfSize)) / m_scale, 0f, m_width);
        int x0 = Math.Min((int)fx, m_width - 1), z0 = Math.Min((int)fz, m_width - 1);
        float tx = fx - x0, tz = fz - z0;
        float a = GetHeight(x0, z0), b = GetHeight(x0 + 1, z0), d = GetHeight(x0, z0 + 1), e = GetHeight(x0 + 1, z0 + 1);
        height = Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(d, e, tx), tz);
        return true;
    }

    public float GetHeight(int x, int y) => m_heights == null ? 0f : m_heights[y * (m_width + 1) + x];

    public Biome GetBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;

    /// <summary>World position of grid vertex (x, y) at height 0.</summary>
    public Vector3 VertexPosition(int x, int y)
    {
        Vector3 c = transform.position;
        return new Vector3(c.x - HalfSize + x * m_scale, 0f, c.z - HalfSize + y * m_scale);
    }

    /// <summary>The generator's height at grid vertex (x, y), before any terrain edit.</summary>
    public float GetBaseHeight(int x, int y)
    {
        Vector3 p = VertexPosition(x, y);
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    }

    void Regenerate()
    {
        m_queuedRebuild = false;
        int n = m_width + 1;
        var heights = new float[n * n];
        var paint = new Color[n * n];
        TerrainComp compiler = TerrainComp.FindTerrainCompilerFor(this);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                int i = y * n + x;
                float h = GetBaseHeight(x, y);
                Color p = Color.clear;
                if (compiler != null) compiler.ApplyToVertex(i, ref h, ref p);
                heights[i] = h;
                paint[i] = p;
            }
        foreach (TerrainModifier modifier in TerrainModifier.GetAllInstances())
            if (modifier != null && modifier.m_level && IsPointInside(modifier.transform.position, modifier.m_levelRadius))
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        if (Utils.DistanceXZ(VertexPosition(x, y), modifier.transform.position) <= modifier.m_levelRadius)
                            heights[y * n + x] = modifier.transform.position.y + modifier.m_levelOffset;
        m_heights = heights;
        m_paintMask = paint;
        BuildCollisionMesh();
    }

    void BuildCollisionMesh()
    {
        int n = m_width + 1;
        var vertices = new Vector3[n * n];
        Vector3 c = transform.position;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                vertices[y * n + x] = new Vector3(-HalfSize + x * m_scale, m_heights[y * n + x] - c.y, -HalfSize + y * m_scale);
        var triangles = new int[m_width * m_width * 6];
        int t = 0;
        for (int y = 0; y < m_width; y++)
            for (int x = 0; x < m_width; x++)
            {
                int i = y * n + x;
                triangles[t++] = i; triangles[t++] = i + n; triangles[t++] = i + 1;
                triangles[t++] = i + 1; triangles[t++] = i + n; triangles[t++] = i + n + 1;
            }
        m_collisionMesh.vertices = vertices;
        m_collisionMesh.triangles = triangles;
    }
}
