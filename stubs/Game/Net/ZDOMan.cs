// Stand-in for the game's ZDOMan: world records by id and sector, their replication to peers, their saving.
//
// Replication: for every peer the manager remembers which revisions the peer has (m_zdos). Every
// send interval it sends the peer, in one "ZDOData" call, the records within the peer's area whose
// data or owner revision is newer than that, plus the records forced for it. The frame is: int
// count and that many ZDOIDs (records that left the peer's area; a client lets go of them), then
// per record ZDOID, ushort owner revision, uint data revision, long owner, Vector3 position, int
// length and the record's serialized data, ended by ZDOID.None. RPC_ZDOData applies a received
// record only when its revision is newer than the local one. Destroyed records are announced with
// the routed call "DestroyZDO" (a package of int count and ZDOIDs) to everybody.
//
// Sectors are the zones of ZoneSystem (64 m squares centred on multiples of 64; sector 0,0 spans
// -32..32); the sectors of the world are held in m_objectsBySector at ZoneSystem's
// SectorToIndex(sector), the rest by coordinate.
//
// On the server the manager also hands out ownership once a second: a record in the near area of a
// player that has no valid owner (none, a peer that left, or, on a dedicated server, the server
// itself) is given to the nearest player whose near area holds it, and a record owned by a player
// that moved away goes to another player in range or back to nobody.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDOMan
{
    private const float SendInterval = 0.05f;
    private const float AreaInterval = 1f;
    private const int SaveFormat = 2;
    private const int MaxSendBytes = 1024 * 1024;

    public static ZDOMan instance { get; private set; }

    internal readonly long m_sessionID;
    private readonly bool m_isServer;
    private readonly bool m_isInstance;
    private readonly ZRoutedRpc m_routedRpc;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.c_SectorCount];
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2s, List<ZDO>>();
    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private readonly Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    private readonly List<ZDO> m_tempNear = new List<ZDO>();
    private readonly List<ZDO> m_tempDistant = new List<ZDO>();
    private float m_sendTimer;
    private float m_areaTimer;
    private bool m_changed;
    private byte[] m_saveData;

    /// <summary>Raised with each record just before it is removed as destroyed.</summary>
    public Action<ZDO> m_onZDODestroyed;

    /// <summary>The centre of this process's own area: its player (a client sends what lies around it).</summary>
    internal Vector3 m_referencePosition;
    internal SimulationDistance m_simulationDistance = new SimulationDistance(2, 2);
    /// <summary>On a server with a local player (not dedicated): the server takes part in ownership.</summary>
    internal bool m_localPlayerOwnership;

    public ZDOMan(long sessionID, bool isServer, ZRoutedRpc routedRpc) : this(sessionID, isServer, routedRpc, true) { }

    internal ZDOMan(long sessionID, bool isServer, ZRoutedRpc routedRpc, bool isInstance)
    {
        m_sessionID = sessionID; m_isServer = isServer; m_routedRpc = routedRpc; m_isInstance = isInstance;
        if (isInstance) instance = this;
        routedRpc.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
        routedRpc.Register<ZDOID>("RequestZDO", RPC_RequestZDO);
    }

    internal void Release() { if (ReferenceEquals(instance, this)) instance = null; }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public int NrOfObjects() => m_objectsByID.Count;

    // ---- sectors ----

    public static Vector2s GetSector(Vector3 point) => ZoneSystem.GetZone(point);

    /// <summary>The index into m_objectsBySector, or -1 for a sector outside the indexed square.</summary>
    public static int SectorToIndex(Vector2s sector)
        => ZoneSystem.SectorToIndex(sector) is (var index, true) ? (int)index : -1;

    /// <summary>True when the centre of <paramref name="sector"/> lies within radius + ½ sectors of the centre of <paramref name="center"/>.</summary>
    public static bool SectorsWithinRadius(Vector2s center, Vector2s sector, int radius)
    {
        long dx = sector.x - center.x, dy = sector.y - center.y;
        return (dx * dx + dy * dy) * 4 <= (2L * radius + 1) * (2L * radius + 1);
    }

    /// <summary>Whether <paramref name="sector"/> is in the near area (or else the distant ring) around <paramref name="center"/>.</summary>
    private static bool InArea(Vector2s center, SimulationDistance distance, Vector2s sector, out bool near)
    {
        int offset = Math.Max(Math.Abs(sector.x - center.x), Math.Abs(sector.y - center.y));
        near = distance.IsClassic ? offset <= distance.NearSimulationDistance : offset <= distance.NearSimulationDistance && SectorsWithinRadius(center, sector, distance.NearSimulationDistance);
        if (near) return true;
        return distance.IsClassic ? offset <= distance.TotalSimulationDistance : offset <= distance.TotalSimulationDistance && SectorsWithinRadius(center, sector, distance.TotalSimulationDistance);
    }

    private List<ZDO> SectorList(Vector2s sector, bool create)
    {
        int index = SectorToIndex(sector);
        if (index >= 0)
        {
            if (m_objectsBySector[index] == null && create) m_objectsBySector[index] = new List<ZDO>();
            return m_objectsBySector[index];
        }
        if (!m_objectsByOutsideSector.TryGetValue(sector, out List<ZDO> list) && create) m_objectsByOutsideSector[sector] = list = new List<ZDO>();
        return list;
    }

    private void AddToSector(ZDO zdo, Vector2s sector) => SectorList(sector, true).Add(zdo);

    private void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        List<ZDO> list = SectorList(sector, false);
        if (list == null) return;
        list.Remove(zdo);
        if (list.Count == 0 && SectorToIndex(sector) < 0) m_objectsByOutsideSector.Remove(sector);
    }

    /// <summary>
    /// Every record in the near area around <paramref name="sector"/> goes to
    /// <paramref name="sectorObjects"/>; distant records in the ring beyond, out to the total
    /// distance, go to <paramref name="distantSectorObjects"/> (or to the first list when it is null).
    /// </summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int total = simulationDistance.TotalSimulationDistance;
        for (int y = sector.y - total; y <= sector.y + total; y++)
            for (int x = sector.x - total; x <= sector.x + total; x++)
            {
                var cell = new Vector2s(x, y);
                if (!InArea(sector, simulationDistance, cell, out bool near)) continue;
                List<ZDO> list = SectorList(cell, false);
                if (list == null) continue;
                if (near) sectorObjects.AddRange(list);
                else foreach (ZDO zdo in list) if (zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
            }
    }

    /// <summary>
    /// Adds the records of prefab <paramref name="prefab"/> in the next sectors, starting at
    /// sector index <paramref name="index"/>; true once every sector (and those outside the indexed
    /// square) has been passed.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        const int perCall = 400;
        int end = Math.Min(index + perCall, m_objectsBySector.Length);
        for (; index < end; index++)
        {
            List<ZDO> list = m_objectsBySector[index];
            if (list == null) continue;
            foreach (ZDO zdo in list) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        }
        if (index < m_objectsBySector.Length) return false;
        if (index == m_objectsBySector.Length)
        {
            foreach (List<ZDO> list in m_objectsByOutsideSector.Values)
                foreach (ZDO zdo in list) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
            index++;
        }
        return true;
    }

    /// <summary>The prefabs that count as portals for <see cref="GetPortalList"/>.</summary>
    public static readonly HashSet<int> PortalPrefabs = new HashSet<int> { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode() };

    public List<ZDO> GetPortalList()
    {
        var portals = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values) if (PortalPrefabs.Contains(zdo.GetPrefab())) portals.Add(zdo);
        return portals;
    }

    // ---- records ----

    /// <summary>A new record of this session, owned by it, at <paramref name="position"/>.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id;
        do { id = new ZDOID(m_sessionID, m_nextUid++); } while (m_objectsByID.ContainsKey(id) || m_deadZDOs.ContainsKey(id));
        ZDO zdo = CreateNewZDO(id, position, prefabHash);
        zdo.SetOwnerInternal(m_sessionID);
        return zdo;
    }

    /// <summary>Adds a record with a given id (also used for records first received from a peer).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        if (m_objectsByID.ContainsKey(uid)) throw new InvalidOperationException("ZDO id already exists: " + uid);
        var zdo = new ZDO(this, uid, position);
        if (prefabHashIn != 0) zdo.SetPrefabInternal(prefabHashIn);
        m_objectsByID.Add(uid, zdo);
        AddToSector(zdo, zdo.GetSector());
        m_changed = true;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Destroys a record this session owns and tells everybody.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid() || zdo.m_zdoMan != this || !zdo.IsOwner()) return;
        m_destroySendList.Add(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (uid.IsNone()) return;
        if (uid.UserID == m_sessionID && uid.ID >= m_nextUid) m_nextUid = uid.ID + 1;
        m_deadZDOs[uid] = DateTime.UtcNow.Ticks;
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        m_onZDODestroyed?.Invoke(zdo);
        RemoveZDO(zdo);
    }

    private void RemoveZDO(ZDO zdo)
    {
        ZDOID id = zdo.m_uid;
        RemoveFromSector(zdo, zdo.GetSector());
        m_objectsByID.Remove(id);
        foreach (ZDOPeer peer in m_peers) peer.Forget(id);
        zdo.Invalidate();
    }

    private void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        if (count < 0 || count * 12 > pkg.Size() - pkg.GetPos()) throw new System.IO.InvalidDataException("Invalid destroyed-object list.");
        for (int i = 0; i < count; i++) HandleDestroyedZDO(pkg.ReadZDOID());
    }

    private void SendDestroyed()
    {
        if (m_destroySendList.Count == 0) return;
        var pkg = new ZPackage();
        pkg.Write(m_destroySendList.Count);
        foreach (ZDOID id in m_destroySendList) pkg.Write(id);
        m_destroySendList.Clear();
        m_routedRpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DestroyZDO", pkg);
    }

    /// <summary>A peer asks for one record: it is sent to that peer on the next pass.</summary>
    private void RPC_RequestZDO(long sender, ZDOID id)
    {
        ZDOPeer peer = GetPeer(sender);
        if (peer != null && GetZDO(id) != null) peer.m_forceSend.Add(id);
    }

    /// <summary>Sends the record to every peer on the next pass, whatever they have and wherever they are.</summary>
    public void ForceSendZDO(ZDOID id)
    {
        if (GetZDO(id) == null) return;
        foreach (ZDOPeer peer in m_peers) peer.m_forceSend.Add(id);
        m_changed = true;
    }

    /// <summary>Marks a record whose revision was raised directly, so the next pass goes out at once.</summary>
    public void SetDirtySector(ZDO zdo) { if (zdo != null) ZDOChanged(zdo); }

    internal void ZDOChanged(ZDO zdo) => m_changed = true;

    internal void ZDOSectorChanged(ZDO zdo, Vector2s oldSector)
    {
        if (!m_objectsByID.TryGetValue(zdo.m_uid, out ZDO held) || !ReferenceEquals(held, zdo)) return;
        RemoveFromSector(zdo, oldSector);
        AddToSector(zdo, zdo.GetSector());
        if (!m_isServer) return;
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_zdos.ContainsKey(zdo.m_uid) && !InArea(GetSector(peer.m_peer.m_refPos), peer.m_peer.m_simulationDistance, zdo.GetSector(), out bool near) )
                peer.m_invalidSector.Add(zdo.m_uid);
    }

    // ---- peers ----

    public void AddPeer(ZNetPeer netPeer)
    {
        if (FindPeer(netPeer.m_rpc) != null) return;
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        if (m_isInstance) netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        else netPeer.m_rpc.Register<ZPackage>("ZDOData", ReceiveZDOData);
    }

    /// <summary>
    /// Forgets a peer that left. On the server its records go with it: those not persistent are
    /// destroyed, the others lose their owner.
    /// </summary>
    public void RemovePeer(ZNetPeer netPeer)
    {
        ZDOPeer peer = FindPeer(netPeer.m_rpc);
        if (peer == null) return;
        m_peers.Remove(peer);
        if (!m_isServer || netPeer.m_uid == 0L) return;
        foreach (ZDO zdo in new List<ZDO>(m_objectsByID.Values))
        {
            if (zdo.GetOwner() != netPeer.m_uid) continue;
            if (zdo.Persistent) zdo.SetOwner(0L);
            else { m_destroySendList.Add(zdo.m_uid); HandleDestroyedZDO(zdo.m_uid); }
        }
    }

    private ZDOPeer GetPeer(long uid)
    {
        foreach (ZDOPeer peer in m_peers) if (peer.m_peer.m_uid == uid) return peer;
        return null;
    }

    private ZDOPeer FindPeer(ZRpc rpc)
    {
        foreach (ZDOPeer peer in m_peers) if (ReferenceEquals(peer.m_peer.m_rpc, rpc)) return peer;
        return null;
    }

    private sealed partial class ZDOPeer
    {
        public ZNetPeer m_peer;
        /// <summary>The revisions this peer has of each record it has been sent or has sent.</summary>
        public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        /// <summary>Records to send on the next pass whatever the peer has.</summary>
        public HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
        /// <summary>Records the peer has that left its area; listed in the next frame.</summary>
        public HashSet<ZDOID> m_invalidSector = new HashSet<ZDOID>();

        public void Forget(ZDOID id) { m_zdos.Remove(id); m_forceSend.Remove(id); m_invalidSector.Remove(id); }

        public bool ShouldSend(ZDO zdo) =>
            !m_zdos.TryGetValue(zdo.m_uid, out PeerZDOInfo info) || zdo.DataRevision > info.m_dataRevision || zdo.OwnerRevision > info.m_ownerRevision;

        public partial struct PeerZDOInfo
        {
            public PeerZDOInfo(uint dataRevision, ushort ownerRevision, float syncTime)
            {
                m_dataRevision = dataRevision; m_ownerRevision = ownerRevision; m_syncTime = syncTime;
            }
            public uint m_dataRevision;
            public ushort m_ownerRevision;
            public float m_syncTime;
        }
    }

    // ---- receive ----

    /// <summary>Applies the records a peer sent (see the frame layout at the top of the file).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg) => ReceiveZDOData(rpc, pkg);

    private void ReceiveZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOPeer peer = FindPeer(rpc);
        if (peer == null) return;
        float time = Time.time;
        int leftCount = pkg.ReadInt();
        if (leftCount < 0 || leftCount * 12 > pkg.Size() - pkg.GetPos()) throw new System.IO.InvalidDataException("Invalid sector count.");
        for (int i = 0; i < leftCount; i++)
        {
            ZDO left = GetZDO(pkg.ReadZDOID());
            // Only a client lets go of records; the server keeps the world.
            if (!m_isServer && left != null && !left.IsOwner()) { peer.Forget(left.m_uid); RemoveZDO(left); }
        }
        while (true)
        {
            ZDOID id = pkg.ReadZDOID();
            if (id.IsNone()) break;
            ushort ownerRevision = pkg.ReadUShort();
            uint dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            Vector3 position = pkg.ReadVector3();
            ZPackage data = pkg.ReadPackage();
            peer.m_zdos[id] = new ZDOPeer.PeerZDOInfo(dataRevision, ownerRevision, time);
            // A client takes a record the server sends after a destroy (the server keeps the world).
            if (!m_isServer) m_deadZDOs.Remove(id);
            if (m_deadZDOs.ContainsKey(id))
            {
                // The sender still has a record that is gone: tell everybody again.
                if (!m_destroySendList.Contains(id)) m_destroySendList.Add(id);
                continue;
            }
            ZDO zdo = GetZDO(id);
            if (zdo == null)
            {
                zdo = CreateNewZDO(id, position);
                zdo.SetOwnerInternal(owner);
                zdo.OwnerRevision = ownerRevision;
            }
            else
            {
                bool ownerNewer = ownerRevision > zdo.OwnerRevision;
                if (ownerNewer) { zdo.SetOwnerInternal(owner); zdo.OwnerRevision = ownerRevision; }
                if (dataRevision <= zdo.DataRevision) { if (ownerNewer) m_changed = true; continue; }
            }
            zdo.InternalSetPosition(position);
            zdo.DataRevision = dataRevision;
            zdo.Deserialize(data);
            m_changed = true;
        }
    }

    // ---- send ----

    /// <summary>One frame of work: sends destroyed records and changed records, and (once a second) tends areas and ownership.</summary>
    public void Update(float dt)
    {
        SendDestroyed();
        m_areaTimer += dt;
        if (m_areaTimer >= AreaInterval)
        {
            m_areaTimer = 0f;
            if (m_isServer) { ForgetOutOfArea(); DistributeOwnership(); }
            else ReleaseOutOfArea();
        }
        m_sendTimer += dt;
        if (m_sendTimer < SendInterval && !m_changed) return;
        m_sendTimer = 0f;
        m_changed = false;
        float time = Time.time;
        foreach (ZDOPeer peer in m_peers.ToArray()) SendZDOs(peer, time);
    }

    private Vector3 AreaCenter(ZDOPeer peer) => m_isServer ? peer.m_peer.m_refPos : m_referencePosition;

    private void SendZDOs(ZDOPeer peer, float time)
    {
        ZNetPeer netPeer = peer.m_peer;
        if (!netPeer.IsReady() || netPeer.m_rpc == null || !netPeer.m_rpc.IsConnected()) return;
        m_tempNear.Clear(); m_tempDistant.Clear();
        FindSectorObjects(GetSector(AreaCenter(peer)), netPeer.m_simulationDistance, m_tempNear, m_tempDistant);

        var pkg = new ZPackage();
        pkg.Write(peer.m_invalidSector.Count);
        foreach (ZDOID id in peer.m_invalidSector) { pkg.Write(id); peer.m_zdos.Remove(id); }
        bool any = peer.m_invalidSector.Count > 0;
        peer.m_invalidSector.Clear();

        foreach (ZDOID id in new List<ZDOID>(peer.m_forceSend))
        {
            ZDO zdo = GetZDO(id);
            peer.m_forceSend.Remove(id);
            if (zdo == null) continue;
            WriteRecord(pkg, peer, zdo, time);
            any = true;
            if (pkg.Size() > MaxSendBytes) break;
        }
        foreach (List<ZDO> list in new[] { m_tempNear, m_tempDistant })
            foreach (ZDO zdo in list)
            {
                if (pkg.Size() > MaxSendBytes) break;
                if (!peer.ShouldSend(zdo)) continue;
                WriteRecord(pkg, peer, zdo, time);
                any = true;
            }
        if (!any) return;
        pkg.Write(ZDOID.None);
        netPeer.m_rpc.Invoke("ZDOData", pkg);
    }

    private static void WriteRecord(ZPackage pkg, ZDOPeer peer, ZDO zdo, float time)
    {
        pkg.Write(zdo.m_uid);
        pkg.Write(zdo.OwnerRevision);
        pkg.Write(zdo.DataRevision);
        pkg.Write(zdo.GetOwner());
        pkg.Write(zdo.GetPosition());
        var data = new ZPackage();
        zdo.Serialize(data);
        pkg.Write(data);
        peer.m_zdos[zdo.m_uid] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision, time);
    }

    /// <summary>Server: forgets what each peer had outside its area (a client lets go of it), so it is sent again on return.</summary>
    private void ForgetOutOfArea()
    {
        var gone = new List<ZDOID>();
        foreach (ZDOPeer peer in m_peers)
        {
            Vector2s center = GetSector(peer.m_peer.m_refPos);
            gone.Clear();
            foreach (ZDOID id in peer.m_zdos.Keys)
            {
                ZDO zdo = GetZDO(id);
                if (zdo == null || peer.m_forceSend.Contains(id)) continue;
                if (!InArea(center, peer.m_peer.m_simulationDistance, zdo.GetSector(), out bool near) || !near && !zdo.Distant) gone.Add(id);
            }
            foreach (ZDOID id in gone) peer.m_zdos.Remove(id);
        }
    }

    /// <summary>Client: lets go of records it does not own that are outside its own area.</summary>
    private void ReleaseOutOfArea()
    {
        Vector2s center = GetSector(m_referencePosition);
        var gone = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (!zdo.IsOwner() && (!InArea(center, m_simulationDistance, zdo.GetSector(), out bool near) || !near && !zdo.Distant)) gone.Add(zdo);
        foreach (ZDO zdo in gone) { foreach (ZDOPeer peer in m_peers) peer.Forget(zdo.m_uid); RemoveZDO(zdo); }
    }

    private partial struct Candidate { public long Uid; public Vector3 Position; public SimulationDistance Distance; }

    private void DistributeOwnership()
    {
        var candidates = new List<Candidate>();
        var valid = new HashSet<long>();
        if (m_localPlayerOwnership)
        {
            candidates.Add(new Candidate { Uid = m_sessionID, Position = m_referencePosition, Distance = m_simulationDistance });
            valid.Add(m_sessionID);
        }
        foreach (ZDOPeer peer in m_peers)
        {
            if (!peer.m_peer.IsReady()) continue;
            valid.Add(peer.m_peer.m_uid);
            if (!peer.m_peer.m_characterID.IsNone())
                candidates.Add(new Candidate { Uid = peer.m_peer.m_uid, Position = peer.m_peer.m_refPos, Distance = peer.m_peer.m_simulationDistance });
        }
        var seen = new HashSet<ZDOID>();
        foreach (Candidate candidate in candidates)
        {
            m_tempNear.Clear();
            FindSectorObjects(GetSector(candidate.Position), new SimulationDistance(candidate.Distance.NearSimulationDistance, 0, candidate.Distance.IsClassic), m_tempNear);
            foreach (ZDO zdo in m_tempNear.ToArray())
            {
                if (!seen.Add(zdo.m_uid) || !zdo.IsValid()) continue;
                long owner = zdo.GetOwner();
                // A valid owner keeps the record while near it; a peer without a character yet keeps what it has.
                if (owner != 0L && valid.Contains(owner) && (owner == m_sessionID || !IsCandidate(candidates, owner) || NearOf(candidates, owner, zdo))) continue;
                long best = Nearest(candidates, zdo);
                if (best != owner) zdo.SetOwner(best);
            }
        }
        // Records still owned by a player who moved away from them, with nobody else in range.
        foreach (ZDO zdo in new List<ZDO>(m_objectsByID.Values))
        {
            long owner = zdo.GetOwner();
            if (owner == 0L || owner == m_sessionID || seen.Contains(zdo.m_uid) || !IsCandidate(candidates, owner)) continue;
            if (!NearOf(candidates, owner, zdo)) zdo.SetOwner(0L);
        }
    }

    private static bool InNearArea(Candidate candidate, ZDO zdo) =>
        InArea(GetSector(candidate.Position), new SimulationDistance(candidate.Distance.NearSimulationDistance, 0, candidate.Distance.IsClassic), zdo.GetSector(), out bool near) && near;

    private static bool IsCandidate(List<Candidate> candidates, long uid)
    {
        foreach (Candidate candidate in candidates) if (candidate.Uid == uid) return true;
        return false;
    }

    private static bool NearOf(List<Candidate> candidates, long uid, ZDO zdo)
    {
        foreach (Candidate candidate in candidates) if (candidate.Uid == uid && InNearArea(candidate, zdo)) return true;
        return false;
    }

    private static long Nearest(List<Candidate> candidates, ZDO zdo)
    {
        long best = 0L; float bestDistance = float.MaxValue;
        foreach (Candidate candidate in candidates)
        {
            if (!InNearArea(candidate, zdo)) continue;
            float d = (candidate.Position - zdo.GetPosition()).sqrMagnitude;
            if (d < bestDistance) { bestDistance = d; best = candidate.Uid; }
        }
        return best;
    }

    // ---- save ----

    /// <summary>
    /// Captures the persistent records for a save: int format, int count, per record ZDOID and a
    /// package of <see cref="ZDO.Save"/>, then int count and the ids of destroyed records.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        var pkg = new ZPackage();
        pkg.Write(SaveFormat);
        var persistent = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.Persistent) persistent.Add(zdo);
        pkg.Write(persistent.Count);
        foreach (ZDO zdo in persistent)
        {
            pkg.Write(zdo.m_uid);
            var record = new ZPackage();
            zdo.Save(record);
            pkg.Write(record);
        }
        pkg.Write(m_deadZDOs.Count);
        foreach (ZDOID id in m_deadZDOs.Keys) pkg.Write(id);
        m_saveData = pkg.GetArray();
    }

    /// <summary>The data captured by the last <see cref="PrepareSave"/> (taken once).</summary>
    internal byte[] TakeSaveData() { byte[] data = m_saveData; m_saveData = null; return data; }

    /// <summary>Reads records saved by <see cref="PrepareSave"/>; they come back without owner and at revision 0.</summary>
    internal void Load(ZPackage pkg)
    {
        int format = pkg.ReadInt();
        if (format < 1 || format > SaveFormat) throw new System.IO.InvalidDataException("Unknown world data format " + format + ".");
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            ZPackage record = pkg.ReadPackage();
            var zdo = new ZDO(null, id, Vector3.zero);
            if (format < SaveFormat) zdo.LoadOldFormat(record, (Version.World)format);
            else zdo.Load(record, (Version.World)format);
            if (m_objectsByID.ContainsKey(id)) continue;
            zdo.m_zdoMan = this;
            m_objectsByID.Add(id, zdo);
            AddToSector(zdo, zdo.GetSector());
            if (id.UserID == m_sessionID && id.ID >= m_nextUid) m_nextUid = id.ID + 1;
        }
        int dead = pkg.ReadInt();
        for (int i = 0; i < dead; i++) m_deadZDOs[pkg.ReadZDOID()] = DateTime.UtcNow.Ticks;
    }
}
