// Stand-in for the game's generated places as the map reads them: ZoneSystem's location list (each with its prefab as a soft reference) and location-proxy prefab, Location (a place's root, with an optional interior), LocationProxy, DungeonGenerator and its saved rooms (DungeonDB), Teleport's hover text (which marks an entrance or an exit), and the marker-worthy parts of places: RuneStone, Vegvisir, spawners (SpawnArea, CreatureSpawner), Pickable, Fish, and the placement behaviours that move parts at random (RandomSpawn, RandomObject, SnapToGround) or only draw them (LodFadeInOut, StaticPhysics).
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

public partial class ZoneSystem
{
    [Serializable]
    public partial class ZoneLocation
    {
        public string m_name = "";
        public bool m_enable = true;
        /// <summary>The place's prefab, loaded on demand.</summary>
        public SoftReference<GameObject> m_prefab;
    }

    /// <summary>The kinds of generated places in the world.</summary>
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    /// <summary>The networked object that stands for a generated place (its ZDO's s_location is the place's name hash).</summary>
    public GameObject m_locationProxyPrefab = LocationProxyPrefab();

    /// <summary>The scene's "LocationProxy" prefab (persistent), made and registered once per scene.</summary>
    static GameObject LocationProxyPrefab()
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("LocationProxy") : null;
        if (prefab != null) return prefab;
        prefab = ZNetScene.CreatePrefab("LocationProxy", typeof(LocationProxy));
        if (ZNetScene.instance != null) ZNetScene.instance.AddPrefab(prefab);
        return prefab;
    }
}

public partial class Location : MonoBehaviour
{
    public bool m_hasInterior;
    public bool m_useCustomInteriorTransform;
    public Transform m_interiorTransform;
    public DungeonGenerator m_generator;
}

public partial class LocationProxy : MonoBehaviour { }

public partial class DungeonGenerator : MonoBehaviour { }

/// <summary>The rooms a dungeon generator places, by prefab hash.</summary>
public partial class DungeonDB : MonoBehaviour
{
    [Serializable]
    public partial class RoomData
    {
        public SoftReference<GameObject> m_prefab;
    }

    public static DungeonDB instance;

    readonly Dictionary<int, RoomData> m_rooms = new Dictionary<int, RoomData>();

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Makes a room known under its prefab name's hash.</summary>
    public void AddRoom(string name, SoftReference<GameObject> prefab) => m_rooms[name.GetStableHashCode()] = new RoomData { m_prefab = prefab };

    public RoomData GetRoom(int hash) => m_rooms.TryGetValue(hash, out RoomData room) ? room : null;
}

public partial class Teleport
{
    public string m_hoverText = "";
}

public partial class RuneStone : MonoBehaviour
{
    public string m_name = "";
}

public partial class Vegvisir : MonoBehaviour { }

public partial class LodFadeInOut : MonoBehaviour { }

public partial class StaticPhysics : MonoBehaviour { }

public partial class RandomSpawn : MonoBehaviour { }

public partial class RandomObject : MonoBehaviour { }

public partial class SnapToGround : MonoBehaviour { }

public partial class Fish : MonoBehaviour { }

public partial class SpawnArea : MonoBehaviour
{
    [Serializable]
    public partial class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_spawnIntervalSec = 30f;
    public int m_maxNear = 3;
    public int m_maxTotal = 20;
}

public partial class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f;
}

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public bool m_defaultPicked;
    /// <summary>What is hidden once picked.</summary>
    public GameObject m_hideWhenPicked;
    /// <summary>Zero: it never grows back.</summary>
    public float m_respawnTimeMinutes;
}
