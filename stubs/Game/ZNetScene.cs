// Stand-in for the game's ZNetScene: the prefab table and the live instances of ZDOs; each frame it creates instances for the ZDOs near the reference positions and removes those out of range.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>Prefabs known to the scene. Each needs a ZNetView; its name's stable hash is the ZDO prefab hash.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();
    /// <summary>Instances created per frame at most (near and distant together).</summary>
    public int m_maxCreatedPerFrame = 10;

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCreate = new List<ZDO>();
    private readonly List<ZDO> m_tempRemove = new List<ZDO>();
    private readonly HashSet<ZDO> m_tempKeep = new HashSet<ZDO>();
    private readonly HashSet<ZDO> m_tempSeen = new HashSet<ZDO>();
    private readonly List<Vector3> m_referencePositions = new List<Vector3>();
    private readonly HashSet<int> m_missingPrefabs = new HashSet<int>();
    private readonly List<ZNetView> m_newLocalInstances = new List<ZNetView>();
    private int m_referenceFrame = -1;

    static GameObject s_prefabRoot;

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        instance = this;
        ZRoutedRpc.ObjectRpcHandler = Deliver;
        GameLayers.Ensure();
        foreach (GameObject prefab in m_prefabs.ToArray()) AddPrefab(prefab);
        GameObject player = CreatePrefab("Player", typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZSyncTransform), typeof(Player));
        // A player's character lasts as long as his session.
        player.GetComponent<ZNetView>().m_persistent = false;
        AddPrefab(player);
        AddPrefab(CreatePrefab(TerrainComp.PrefabName, typeof(TerrainComp)));
        GameContent.Register(this);
    }

    void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZRoutedRpc.ObjectRpcHandler = null;
    }

    /// <summary>Hands a routed call aimed at an object to that object's instance, if it has one here.</summary>
    void Deliver(ZRoutedRpc.RoutedRPCData data)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        ZNetView view = zdo == null ? null : FindInstance(zdo);
        if (view != null) view.HandleRoutedRPC(data);
    }

    // ---- prefabs ----

    /// <summary>
    /// Makes a prefab: an object (under an inactive holder, so it never runs) with a ZNetView and then the given components,
    /// in that order. Set its fields, then AddPrefab it. Instances are copies made by the scene for ZDOs of its hash.
    /// </summary>
    public static GameObject CreatePrefab(string name, params Type[] components)
    {
        if (s_prefabRoot == null)
        {
            s_prefabRoot = new GameObject("_Prefabs");
            s_prefabRoot.SetActive(false);
        }
        var prefab = new GameObject(name);
        prefab.transform.SetParent(s_prefabRoot.transform, false);
        ZNetView view = prefab.AddComponent<ZNetView>();
        view.m_persistent = true;
        foreach (Type type in components) if (type != typeof(ZNetView)) prefab.AddComponent(type);
        if (prefab.GetComponent<Character>() != null) prefab.layer = GameLayers.Character;
        else if (prefab.GetComponent<Piece>() != null) prefab.layer = GameLayers.Piece;
        else if (prefab.GetComponent<ItemDrop>() != null) prefab.layer = GameLayers.Item;
        return prefab;
    }

    /// <summary>Registers a prefab under its name's stable hash (a later prefab of the same name replaces the earlier one).</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (prefab.transform.parent == null)
        {
            if (s_prefabRoot == null) { s_prefabRoot = new GameObject("_Prefabs"); s_prefabRoot.SetActive(false); }
            prefab.transform.SetParent(s_prefabRoot.transform, false);
        }
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        m_missingPrefabs.Remove(prefab.name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();

    public bool IsPrefabZDOValid(ZDO zdo) => GetPrefab(zdo.GetPrefab()) != null;

    // ---- instances ----

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public bool HaveInstance(ZDO zdo) => m_instances.ContainsKey(zdo);

    public int NrOfInstances() => m_instances.Count;

    /// <summary>Records the instance made for a ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
        zdo.Created = true;
    }

    /// <summary>Called by a view that is destroyed while still bound: the ZDO stays and may get a new instance later.</summary>
    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView bound) && ReferenceEquals(bound, nview))
        {
            m_instances.Remove(zdo);
            zdo.Created = false;
        }
        m_newLocalInstances.Remove(nview);
    }

    internal void AddNewLocalInstance(ZNetView nview) => m_newLocalInstances.Add(nview);

    /// <summary>Makes the instance of a ZDO from its prefab, at the ZDO's position and rotation. Null when the prefab is unknown.</summary>
    internal GameObject CreateObject(ZDO zdo)
    {
        int hash = zdo.GetPrefab();
        GameObject prefab = GetPrefab(hash);
        if (prefab == null)
        {
            if (m_missingPrefabs.Add(hash)) Debug.LogWarning("ZNetScene: no prefab for hash " + hash + " (ZDO " + zdo.m_uid + ")");
            return null;
        }
        ZNetView.m_initZDO = zdo;
        try
        {
            GameObject go = InstantiateAt(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() != zdo)
            {
                Debug.LogWarning("ZNetScene: prefab " + prefab.name + " made no view for ZDO " + zdo.m_uid);
                UnityEngine.Object.Destroy(go);
                return null;
            }
            return go;
        }
        finally { ZNetView.m_initZDO = null; }
    }

    /// <summary>
    /// Spawns a new networked object from a prefab at a position: its ZNetView makes a new ZDO owned by this session.
    /// (The components' Awake sees the final position.)
    /// </summary>
    public static GameObject SpawnObject(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject go = InstantiateAt(prefab, position, rotation);
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.GetZDO().SetPosition(position);
            view.GetZDO().SetRotation(rotation);
        }
        return go;
    }

    static GameObject InstantiateAt(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        // The engine copies the original's local placement before its components wake, so the copy is made from a prefab
        // placed at the target; the prefab's own placement is restored afterwards.
        Transform t = prefab.transform;
        Vector3 oldPosition = t.localPosition; Quaternion oldRotation = t.localRotation;
        t.localPosition = position; t.localRotation = rotation;
        try { return Instantiate(prefab, position, rotation); }
        finally { t.localPosition = oldPosition; t.localRotation = oldRotation; }
    }

    /// <summary>Destroys a networked object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            m_newLocalInstances.Remove(view);
            if (zdo.IsValid() && ZDOMan.instance != null)
            {
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        UnityEngine.Object.Destroy(go);
    }

    // ---- the active area ----

    /// <summary>The positions instances are kept around: this session's own (unless a dedicated server) and, on a server, every ready peer's.</summary>
    internal static void CollectReferencePositions(List<Vector3> positions)
    {
        positions.Clear();
        ZNet net = ZNet.instance;
        if (net == null) return;
        if (!net.IsDedicated()) positions.Add(net.GetReferencePosition());
        if (net.IsServer())
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer.IsReady()) positions.Add(peer.m_refPos);
    }

    List<Vector3> ReferencePositions()
    {
        if (m_referenceFrame != Time.frameCount)
        {
            CollectReferencePositions(m_referencePositions);
            m_referenceFrame = Time.frameCount;
        }
        return m_referencePositions;
    }

    static SimulationDistance ActiveDistance() => ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance() : new SimulationDistance(1, 0, true);

    /// <summary>Whether a point lies outside the near active area (the zones within the near simulation distance) of every reference position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OutsideActiveArea(Vector3 point)
    {
        SimulationDistance distance = ActiveDistance();
        Vector2s zone = ZoneSystem.GetZone(point);
        foreach (Vector3 reference in ReferencePositions())
            if (InArea(ZoneSystem.GetZone(reference), zone, distance.NearSimulationDistance, distance.IsClassic)) return false;
        return true;
    }

    static bool InArea(Vector2s origin, Vector2s zone, int radius, bool classic)
    {
        if (Math.Max(Math.Abs(zone.x - origin.x), Math.Abs(zone.y - origin.y)) > radius) return false;
        if (classic) return true;
        return ZoneSystem.instance != null
            ? ZoneSystem.instance.ZonesWithinRadius(origin, zone, radius)
            : (zone.x - origin.x) * (zone.x - origin.x) + (zone.y - origin.y) * (zone.y - origin.y) <= (radius + 0.5f) * (radius + 0.5f);
    }

    void Update()
    {
        FixNewLocalInstances();
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        CollectObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    /// <summary>A view spawned by game code was placed after it woke; its new ZDO takes the placement it ended up with.</summary>
    void FixNewLocalInstances()
    {
        foreach (ZNetView view in m_newLocalInstances)
        {
            if (view == null || !view.IsValid() || !view.GetZDO().IsOwner()) continue;
            view.GetZDO().SetPosition(view.transform.position);
            view.GetZDO().SetRotation(view.transform.rotation);
        }
        m_newLocalInstances.Clear();
    }

    /// <summary>The ZDOs around every reference position: near ones, and distant ones (Distant ZDOs in the outer ring).</summary>
    void CollectObjects(List<ZDO> near, List<ZDO> distant)
    {
        SimulationDistance distance = ActiveDistance();
        m_tempSeen.Clear();
        var allNear = new List<ZDO>();
        var allDistant = new List<ZDO>();
        foreach (Vector3 reference in ReferencePositions())
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(reference), distance, allNear, allDistant);
        // A ZDO near one reference position and distant from another counts as near.
        foreach (ZDO zdo in allNear) if (m_tempSeen.Add(zdo)) near.Add(zdo);
        foreach (ZDO zdo in allDistant) if (m_tempSeen.Add(zdo)) distant.Add(zdo);
        m_tempSeen.Clear();
    }

    /// <summary>Creates the missing instances of the current ZDOs: near ones nearest first, then distant ones.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int created = 0;
        CreateObjectsSorted(currentNearObjects, m_maxCreatedPerFrame, ref created);
        CreateDistantObjects(currentDistantObjects, m_maxCreatedPerFrame, ref created);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        m_tempCreate.Clear();
        foreach (ZDO zdo in currentNearObjects) if (zdo.IsValid() && !zdo.Created) m_tempCreate.Add(zdo);
        List<Vector3> references = ReferencePositions();
        m_tempCreate.Sort((a, b) => Nearest(a.GetPosition(), references).CompareTo(Nearest(b.GetPosition(), references)));
        foreach (ZDO zdo in m_tempCreate)
        {
            if (created >= maxCreatedPerFrame) break;
            if (zdo.IsValid() && !zdo.Created && CreateObject(zdo) != null) created++;
        }
        m_tempCreate.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        foreach (ZDO zdo in objects)
        {
            if (created >= maxCreatedPerFrame) break;
            if (zdo.IsValid() && !zdo.Created && CreateObject(zdo) != null) created++;
        }
    }

    static float Nearest(Vector3 point, List<Vector3> references)
    {
        float best = float.PositiveInfinity;
        foreach (Vector3 reference in references) best = Math.Min(best, (point - reference).sqrMagnitude);
        return best;
    }

    /// <summary>
    /// Removes the instances whose ZDO was destroyed, and those whose ZDO is in neither list and lies outside the active area
    /// (the ZDO stays; it gets a new instance when someone comes near again).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        m_tempKeep.Clear();
        foreach (ZDO zdo in currentNearObjects) m_tempKeep.Add(zdo);
        foreach (ZDO zdo in currentDistantObjects) m_tempKeep.Add(zdo);
        m_tempRemove.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> item in m_instances)
        {
            if (item.Value == null) continue;
            if (!item.Key.IsValid() || !m_tempKeep.Contains(item.Key) && OutsideActiveArea(item.Key.GetPosition())) m_tempRemove.Add(item.Key);
        }
        foreach (ZDO zdo in m_tempRemove)
        {
            ZNetView view = m_instances[zdo];
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsValid()) zdo.Created = false;
            UnityEngine.Object.Destroy(view.gameObject);
        }
        m_tempRemove.Clear();
        m_tempKeep.Clear();
    }
}
