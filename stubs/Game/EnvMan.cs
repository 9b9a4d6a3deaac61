// Stand-in for the game's EnvMan and EnvSetup: the weather at the reference position, changing every m_environmentDuration seconds among its biome's environments.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_alwaysDark;
    public Heightmap.Biome m_biomes = Heightmap.Biome.None;

    public EnvSetup(string name, Heightmap.Biome biomes, bool wet = false, bool freezing = false, bool dark = false)
    {
        m_name = name; m_biomes = biomes; m_isWet = wet; m_isFreezing = freezing; m_alwaysDark = dark;
    }
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    /// <summary>Seconds between weather changes.</summary>
    public float m_environmentDuration = 600f;
    /// <summary>The environments; each lists the biomes where it can occur.</summary>
    public List<EnvSetup> m_environments;
    /// <summary>A forced environment's name (empty for the natural weather).</summary>
    public string m_forceEnv = "";

    EnvSetup m_currentEnv;
    long m_period = -1;
    Heightmap.Biome m_currentBiome = Heightmap.Biome.None;

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        instance = this;
        var all = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.Plains
            | Heightmap.Biome.Mistlands | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean;
        m_environments = m_environments != null ? new List<EnvSetup>(m_environments) : new List<EnvSetup>
        {
            new EnvSetup("Clear", all & ~Heightmap.Biome.Mistlands & ~Heightmap.Biome.AshLands),
            new EnvSetup("Rain", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Ocean, wet: true),
            new EnvSetup("Misty", Heightmap.Biome.BlackForest | Heightmap.Biome.Swamp | Heightmap.Biome.Mistlands),
            new EnvSetup("SwampRain", Heightmap.Biome.Swamp, wet: true),
            new EnvSetup("Snow", Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth, freezing: true),
            new EnvSetup("Ashrain", Heightmap.Biome.AshLands, dark: true),
        };
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update() => UpdateEnvironment();

    void UpdateEnvironment()
    {
        if (m_forceEnv.Length > 0)
        {
            m_currentEnv = GetEnv(m_forceEnv) ?? m_currentEnv;
            return;
        }
        Vector3 reference = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position
            : ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(reference) : Heightmap.Biome.Meadows;
        // Periods here count from the local Time.time, while the game counts them from the shared
        // network time.
        long period = (long)Math.Floor(Time.time / Math.Max(1f, m_environmentDuration));
        if (period == m_period && biome == m_currentBiome && m_currentEnv != null) return;
        m_period = period;
        m_currentBiome = biome;
        var candidates = new List<EnvSetup>();
        foreach (EnvSetup env in m_environments) if ((env.m_biomes & biome) != 0) candidates.Add(env);
        if (candidates.Count == 0) { m_currentEnv = null; return; }
        // The same period and biome always give the same weather (seeded by the world).
        int seed = (WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0) ^ (int)period * 7919 ^ (int)biome;
        // The pick is uniform among the environments that list the biome, seeded by world, period
        // and biome, whereas the game draws each biome's environments by their weights.
        m_currentEnv = candidates[new System.Random(seed).Next(candidates.Count)];
    }

    public EnvSetup GetEnv(string name)
    {
        foreach (EnvSetup env in m_environments) if (env.m_name == name) return env;
        return null;
    }

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
        m_period = -1;
        UpdateEnvironment();
    }

    public EnvSetup GetCurrentEnvironment()
    {
        if (m_currentEnv == null) UpdateEnvironment();
        return m_currentEnv;
    }

    public static bool IsWet() => instance != null && instance.GetCurrentEnvironment() is EnvSetup env && env.m_isWet;

    public static bool IsFreezing() => instance != null && instance.GetCurrentEnvironment() is EnvSetup env && env.m_isFreezing;
}
