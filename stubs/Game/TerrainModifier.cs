// Stand-in for the game's TerrainModifier: a placed object that levels the terrain around it while it exists.
using System.Collections.Generic;
using UnityEngine;

public partial class TerrainModifier : MonoBehaviour
{
    static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public bool m_level = true;
    public float m_levelRadius = 2f;
    public float m_levelOffset;

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        s_instances.Add(this);
    }

    void Start() => PokeHeightmaps();

    void OnDestroy()
    {
        if (s_instances.Remove(this)) PokeHeightmaps();
    }

    public static List<TerrainModifier> GetAllInstances() => s_instances;

    void PokeHeightmaps()
    {
        var heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_levelRadius, heightmaps);
        foreach (Heightmap heightmap in heightmaps) heightmap.Poke(true);
    }
}
