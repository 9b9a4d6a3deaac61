// Stand-in for the game's ZoneSystem: 64 m zones, sector indexing, and loaded zones (a Heightmap each) around the reference positions.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    /// <summary>Edge of a zone (and of a ZDO sector) in metres. Zone (0,0) spans -32..32 on x and z.</summary>
    public const float c_ZoneSize = 64f;
    /// <summary>Sectors per world edge; sector coordinates run from -c_SectorsPerSide/2 to c_SectorsPerSide/2-1.</summary>
    public const int c_SectorsPerSide = 512;
    /// <summary>Number of sector indexes (the length of a per-sector table such as ZDOMan's).</summary>
    public const int c_SectorCount = c_SectorsPerSide * c_SectorsPerSide;
    /// <summary>Interiors (dungeons) are built above this height.</summary>
    public const float c_InteriorHeight = 3000f;

    public static ZoneSystem instance;

    public float m_zoneSize = c_ZoneSize;
    /// <summary>Zones kept loaded around each reference position (a square of this many rings).</summary>
    public int m_activeArea = 2;
    /// <summary>Seconds a zone outside every active area stays loaded.</summary>
    public float m_zoneTTL = 4f;
    public float m_waterLevel = WorldGenerator.WaterLevel;

    public bool LocationsGenerated { get; private set; }

    sealed partial class Zone { public GameObject Root; public Heightmap Heightmap; public float LastUsed; }
    readonly Dictionary<Vector2s, Zone> m_zones = new Dictionary<Vector2s, Zone>();
    readonly List<Vector3> m_tempPositions = new List<Vector3>();
    readonly List<Vector2s> m_tempExpired = new List<Vector2s>();

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        instance = this;
        GameLayers.Ensure();
    }

    void Start()
    {
        if (WorldGenerator.instance == null) WorldGenerator.Initialize(0);
        // This stand-in places no locations, so generation is complete once the world generator exists.
        LocationsGenerated = true;
    }

    void OnDestroy()
    {
        foreach (Zone zone in m_zones.Values) if (zone.Root != null) Destroy(zone.Root);
        m_zones.Clear();
        if (instance == this) instance = null;
    }

    public void Update()
    {
        if (WorldGenerator.instance == null) return;
        ZNetScene.CollectReferencePositions(m_tempPositions);
        foreach (Vector3 position in m_tempPositions) CreateLocalZones(position);
        // Zones nobody has needed for a while are unloaded.
        float now = Time.time;
        m_tempExpired.Clear();
        foreach (KeyValuePair<Vector2s, Zone> zone in m_zones)
            if (now - zone.Value.LastUsed > m_zoneTTL) m_tempExpired.Add(zone.Key);
        foreach (Vector2s id in m_tempExpired)
        {
            if (m_zones[id].Root != null) Destroy(m_zones[id].Root);
            m_zones.Remove(id);
        }
    }

    /// <summary>Loads every zone of the active area around the point. Returns true when a zone was created by this call.</summary>
    private bool CreateLocalZones(Vector3 refPoint)
    {
        if (WorldGenerator.instance == null) return false;
        Vector2s center = GetZone(refPoint);
        bool created = false;
        float now = Time.time;
        for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
            for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
            {
                var id = new Vector2s(x, y);
                if (!m_zones.TryGetValue(id, out Zone zone) || zone.Root == null)
                {
                    m_zones[id] = zone = SpawnZone(id);
                    created = true;
                }
                zone.LastUsed = now;
            }
        return created;
    }

    Zone SpawnZone(Vector2s id)
    {
        var root = new GameObject("Zone" + id);
        root.layer = GameLayers.Terrain;
        root.transform.position = GetZonePos(id);
        Heightmap heightmap = root.AddComponent<Heightmap>();
        return new Zone { Root = root, Heightmap = heightmap, LastUsed = Time.time };
    }

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.TryGetValue(zoneID, out Zone zone) && zone.Root != null;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    /// <summary>Centre of a zone at height 0.</summary>
    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    /// <summary>Index of a sector in per-sector tables (row-major from the world's south-west corner); uint.MaxValue outside the world.</summary>
    public static (uint Sector, bool Inside) SectorToIndex(Vector2s sector)
    {
        int x = sector.x + c_SectorsPerSide / 2, y = sector.y + c_SectorsPerSide / 2;
        bool inside = x >= 0 && y >= 0 && x < c_SectorsPerSide && y < c_SectorsPerSide;
        return (inside ? (uint)(y * c_SectorsPerSide + x) : uint.MaxValue, inside);
    }

    /// <summary>
    /// Whether a zone lies within a circular radius (in zones) of another. The near test takes the zone's centre; the distant
    /// test (distant = true) takes the zone's nearest point, so it admits the zones the circle touches.
    /// </summary>
    public bool ZonesWithinRadius(Vector2s origin, Vector2s zone, int radius, bool distant = false)
    {
        float dx = Math.Abs(zone.x - origin.x), dy = Math.Abs(zone.y - origin.y);
        if (distant) { dx = Math.Max(dx - 0.5f, 0f); dy = Math.Max(dy - 0.5f, 0f); }
        float limit = radius + 0.5f;
        return dx * dx + dy * dy <= limit * limit;
    }

    /// <summary>Ground height at a point: the loaded heightmap's surface, or the world generator's where no zone is loaded.</summary>
    public float GetGroundHeight(Vector3 point)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(point);
        if (heightmap != null && heightmap.GetWorldHeight(point, out float height)) return height;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(point.x, point.z) : 0f;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Heightmap.Biome.None;
}
