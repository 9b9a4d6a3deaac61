// Stand-in for the game's TerrainComp (terrain compiler): one zone's terrain edits (level and paint per vertex), kept in its ZDO and applied to the zone's heightmap.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class TerrainComp : MonoBehaviour
{
    public const string PrefabName = "_TerrainCompiler";
    static readonly int s_dataHash = "TCData".GetStableHashCode();
    const int DataVersion = 1;

    static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    private bool m_initialized;
    private Heightmap m_hmap;
    private ZNetView m_nview;
    private int m_width;
    private bool[] m_modifiedHeight;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedPaint;
    private Color[] m_paintMask;
    private uint m_lastDataRevision = uint.MaxValue;
    private int m_operations;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (!s_instances.Contains(this)) s_instances.Add(this);
        if (m_initialized) return;
        m_nview.Register<ZPackage>("ApplyOperation", RPC_ApplyOperation);
        // Without a heightmap at its position yet, the compiler stays uninitialized and retries in Update.
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null) return;
        m_width = m_hmap.m_width;
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n];
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n];
        m_paintMask = new Color[n];
        m_initialized = true;
        m_lastDataRevision = uint.MaxValue;
        CheckLoad();
    }

    void OnDestroy()
    {
        s_instances.Remove(this);
        if (m_hmap != null) m_hmap.Poke(true);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!m_initialized) { Awake(); return; }
        CheckLoad();
    }

    /// <summary>Reloads the edits when the ZDO's data changed since the last load, and queues the heightmap's rebuild.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckLoad()
    {
        if (!m_initialized || m_nview == null || !m_nview.IsValid()) return;
        uint revision = m_nview.GetZDO().DataRevision;
        if (revision == m_lastDataRevision) return;
        m_lastDataRevision = revision;
        Load();
        m_hmap.Poke(true);
    }

    public static List<TerrainComp> GetAllInstances() => s_instances;

    /// <summary>The compiler of the zone that contains the point, or null.</summary>
    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        foreach (TerrainComp compiler in s_instances)
            if (compiler != null && compiler.m_nview != null && compiler.m_nview.IsValid() && ZoneSystem.GetZone(compiler.transform.position) == zone) return compiler;
        return null;
    }

    internal static TerrainComp FindTerrainCompilerFor(Heightmap heightmap)
    {
        foreach (TerrainComp compiler in s_instances)
            if (compiler != null && compiler.m_initialized && compiler.m_hmap == heightmap) return compiler;
        return null;
    }

    /// <summary>The zone's compiler, made (with its ZDO, at the zone's centre) when there is none yet.</summary>
    public static TerrainComp GetOrCreate(Vector3 point)
    {
        TerrainComp existing = FindTerrainCompiler(point);
        if (existing != null) return existing;
        if (ZNetScene.instance == null || ZDOMan.instance == null) return null;
        GameObject prefab = ZNetScene.instance.GetPrefab(PrefabName);
        if (prefab == null) return null;
        Vector3 center = ZoneSystem.GetZonePos(ZoneSystem.GetZone(point));
        if (ZoneSystem.instance != null) center.y = ZoneSystem.instance.GetGroundHeight(center);
        GameObject made = ZNetScene.SpawnObject(prefab, center, Quaternion.identity);
        return made.GetComponent<TerrainComp>();
    }

    internal void ApplyToVertex(int index, ref float height, ref Color paint)
    {
        if (m_modifiedHeight[index]) height += m_levelDelta[index] + m_smoothDelta[index];
        if (m_modifiedPaint[index]) paint = m_paintMask[index];
    }

    /// <summary>Sets the ground within radius of the centre to the given height (on the owner; others ask the owner).</summary>
    public void ApplyLevel(Vector3 center, float radius, float height) => Operation(0, center, radius, height, default);

    /// <summary>Paints the ground within radius of the centre (on the owner; others ask the owner).</summary>
    public void ApplyPaint(Vector3 center, float radius, Color color) => Operation(1, center, radius, 0f, color);

    /// <summary>
    /// Only two kinds exist here, 0 for level and 1 for paint, and any other kind paints; the
    /// game's terrain compiler can also raise and smooth ground, which this stub cannot.
    /// </summary>
    void Operation(byte kind, Vector3 center, float radius, float height, Color color)
    {
        var op = new ZPackage();
        op.Write(kind); op.Write(center); op.Write(radius); op.Write(height);
        op.Write(color.r); op.Write(color.g); op.Write(color.b); op.Write(color.a);
        if (m_nview.IsOwner()) { op.SetPos(0); RPC_ApplyOperation(ZDOMan.GetSessionID(), op); }
        else m_nview.InvokeRPC("ApplyOperation", op);
    }

    void RPC_ApplyOperation(long sender, ZPackage op)
    {
        if (!m_initialized || !m_nview.IsOwner()) return;
        byte kind = op.ReadByte();
        Vector3 center = op.ReadVector3();
        float radius = op.ReadSingle(), height = op.ReadSingle();
        var color = new Color(op.ReadSingle(), op.ReadSingle(), op.ReadSingle(), op.ReadSingle());
        int n = m_width + 1;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                if (Utils.DistanceXZ(m_hmap.VertexPosition(x, y), center) > radius) continue;
                int i = y * n + x;
                if (kind == 0) { m_modifiedHeight[i] = true; m_levelDelta[i] = height - m_hmap.GetBaseHeight(x, y); m_smoothDelta[i] = 0f; }
                else { m_modifiedPaint[i] = true; m_paintMask[i] = color; }
            }
        m_operations++;
        Save();
        m_hmap.Poke(true);
    }

    void Save()
    {
        var pkg = new ZPackage();
        pkg.Write(DataVersion);
        pkg.Write(m_operations);
        int heights = 0, paints = 0;
        for (int i = 0; i < m_modifiedHeight.Length; i++) { if (m_modifiedHeight[i]) heights++; if (m_modifiedPaint[i]) paints++; }
        pkg.Write(heights);
        for (int i = 0; i < m_modifiedHeight.Length; i++)
            if (m_modifiedHeight[i]) { pkg.Write(i); pkg.Write(m_levelDelta[i]); pkg.Write(m_smoothDelta[i]); }
        pkg.Write(paints);
        for (int i = 0; i < m_modifiedPaint.Length; i++)
            if (m_modifiedPaint[i]) { Color c = m_paintMask[i]; pkg.Write(i); pkg.Write(c.r); pkg.Write(c.g); pkg.Write(c.b); pkg.Write(c.a); }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_dataHash, pkg.GetArray());
        m_lastDataRevision = zdo.DataRevision;
    }

    void Load()
    {
        System.Array.Clear(m_modifiedHeight, 0, m_modifiedHeight.Length);
        System.Array.Clear(m_levelDelta, 0, m_levelDelta.Length);
        System.Array.Clear(m_smoothDelta, 0, m_smoothDelta.Length);
        System.Array.Clear(m_modifiedPaint, 0, m_modifiedPaint.Length);
        System.Array.Clear(m_paintMask, 0, m_paintMask.Length);
        m_operations = 0;
        byte[] data = m_nview.GetZDO().GetByteArray(s_dataHash, null);
        if (data == null || data.Length == 0) return;
        var pkg = new ZPackage(data);
        if (pkg.ReadInt() != DataVersion) return;
        m_operations = pkg.ReadInt();
        int heights = pkg.ReadInt();
        for (int k = 0; k < heights; k++)
        {
            int i = pkg.ReadInt();
            float level = pkg.ReadSingle(), smooth = pkg.ReadSingle();
            if (i < 0 || i >= m_modifiedHeight.Length) continue;
            m_modifiedHeight[i] = true; m_levelDelta[i] = level; m_smoothDelta[i] = smooth;
        }
        int paints = pkg.ReadInt();
        for (int k = 0; k < paints; k++)
        {
            int i = pkg.ReadInt();
            var c = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            if (i < 0 || i >= m_modifiedPaint.Length) continue;
            m_modifiedPaint[i] = true; m_paintMask[i] = c;
        }
    }
}
