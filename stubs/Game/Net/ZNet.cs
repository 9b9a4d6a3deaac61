// Stand-in for the game's ZNet and ZNetPeer: this process's network session (a server or a client).
//
// A session is a component on a "_ZNet" object, so the engine's frame loop (Engine.Frame) runs
// its Update: receive every connection's calls, tend the peers, then let ZDOMan send.
//
// Connection: the server makes a ZNetPeer for each new connection and calls OnNewConnection. The
// client sends "PeerInfo" (long session id, string version, Vector3 reference position, string
// player name); its host name (account id) comes with the connection (see ISocket.GetHostName).
// The server refuses another version, a banned host name or a session id already in use with
// "Error" (int ConnectionStatus), otherwise the peer is ready (IsReady) and the server answers
// "PeerInfo" (its id, version, a zero position, the host player's name, then the world name and
// uid, the network time and the synced simulation distance as int near, int distant, bool classic).
// The client then names its character ("CharacterID", ZDOID) and reports its position ("RefPos",
// Vector3, bool public); the server sends "NetTime" (double) and "PlayerList" once a second.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

public partial class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    /// <summary>The peer's session id; 0 until the handshake is done.</summary>
    public long m_uid;
    /// <summary>True for the server (on a client).</summary>
    public bool m_server;
    public Vector3 m_refPos;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public SimulationDistance m_simulationDistance = new SimulationDistance(2, 2);

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    /// <summary>True once the handshake is done (whether or not a character has arrived yet).</summary>
    public bool IsReady() => m_uid != 0L;

    public void Dispose() => m_rpc.Dispose();
}

public partial class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorBanned, ErrorAlreadyConnected, ErrorDisconnected }

    public partial struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance { get; private set; }

    private static World m_world;
    private static bool m_openServer = true;

    /// <summary>The world of this session (on a client: the server's world, by name and uid).</summary>
    public static World World => m_world;
    /// <summary>A player-hosted world that others may join.</summary>
    public static bool IsOpenServer() => m_openServer;
    public static long GetUID() => ZDOMan.GetSessionID();

    /// <summary>Seconds between automatic saves on a server (0: none). A host option.</summary>
    public static float AutoSaveInterval { get; set; }

    private bool m_isServer;
    private bool m_isDedicated;
    private long m_sessionID;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private SyncedList m_adminList;
    private SyncedList m_bannedList;
    private double m_netTime;
    private Vector3 m_referencePosition;
    private bool m_publicReferencePosition;
    private SimulationDistance m_syncedSimulationDistance = new SimulationDistance(2, 2);
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private ZDOID m_characterID = ZDOID.None;
    private string m_playerName = "";
    private TcpLoopbackListener m_listener;
    private readonly List<LoopbackClient> m_loopbackClients = new List<LoopbackClient>();
    private ConnectionStatus m_connectionStatus;
    private Task m_saveTask;
    private float m_secondTimer;
    private float m_refPosTimer;
    private float m_autoSaveTimer;

    // ---- starting a session (the host's and the tests' entry points) ----

    /// <summary>
    /// Starts a server on the world <paramref name="worldName"/> (loaded from World.SaveRoot when it
    /// exists). A port of 0 or more listens for TCP on 127.0.0.1 (0 picks a free one, see
    /// <see cref="GetListenPort"/>); a negative port takes in-memory connections only
    /// (<see cref="ConnectLocal"/>). A server that is not dedicated has a local player named
    /// <paramref name="hostPlayerName"/>.
    /// </summary>
    public static ZNet StartServer(string worldName, bool dedicated = true, int port = -1, bool openServer = true,
        string hostPlayerName = "", bool chunkedSave = false, long sessionID = 0L)
    {
        if (instance != null) throw new InvalidOperationException("A network session is already running.");
        m_world = World.LoadOrCreate(worldName, chunkedSave);
        m_openServer = openServer;
        ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
        net.InitServer(dedicated, port, hostPlayerName ?? "", sessionID);
        return net;
    }

    /// <summary>Connects a client to a server on 127.0.0.1:<paramref name="port"/>, as account <paramref name="hostName"/>.</summary>
    public static ZNet ConnectClient(int port, string playerName, string hostName, long sessionID = 0L) =>
        ConnectClient(TcpLoopbackSocket.Connect(port, hostName), playerName, sessionID);

    /// <summary>Connects a client over an open socket.</summary>
    public static ZNet ConnectClient(ISocket socket, string playerName, long sessionID = 0L)
    {
        if (instance != null) throw new InvalidOperationException("A network session is already running.");
        m_world = null;
        ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
        net.InitClient(socket, playerName ?? "", sessionID);
        return net;
    }

    /// <summary>
    /// Connects an in-memory client peer to this server: a lightweight client (its own records and
    /// routed calls, no scene) that tests drive directly. It is pumped by this session's Update.
    /// </summary>
    public LoopbackClient ConnectLocal(string playerName, string hostName, long sessionID = 0L)
    {
        if (!m_isServer) throw new InvalidOperationException("Only a server takes local connections.");
        (LoopbackSocket client, LoopbackSocket server) = LoopbackSocket.CreatePair(hostName, "server");
        OnNewConnection(new ZNetPeer(server, false));
        var loopback = new LoopbackClient(client, playerName ?? "", hostName ?? "", sessionID != 0L ? sessionID : NewSessionID());
        m_loopbackClients.Add(loopback);
        return loopback;
    }

    /// <summary>Ends the session (its object is destroyed).</summary>
    public void Shutdown() => Destroy(gameObject);

    internal static long NewSessionID()
    {
        long id;
        do { id = World.NewUid() & 0x7FFFFFFFFFFFL; } while (id == 0L);
        return id;
    }

    private void Awake()
    {
        if (instance != null && instance != this) throw new InvalidOperationException("A network session is already running.");
        instance = this;
    }

    private void InitServer(bool dedicated, int port, string hostPlayerName, long sessionID)
    {
        m_isServer = true;
        m_isDedicated = dedicated;
        m_playerName = hostPlayerName;
        m_sessionID = sessionID != 0L ? sessionID : NewSessionID();
        m_routedRpc = new ZRoutedRpc(true);
        m_routedRpc.SetUID(m_sessionID);
        m_zdoMan = new ZDOMan(m_sessionID, true, m_routedRpc);
        m_zdoMan.m_localPlayerOwnership = !dedicated;
        m_zdoMan.m_simulationDistance = m_syncedSimulationDistance;
        m_adminList = new SyncedList(Path.Combine(World.SaveRoot, "adminlist.txt"), "Admin account ids, one per line");
        m_bannedList = new SyncedList(Path.Combine(World.SaveRoot, "bannedlist.txt"), "Banned account ids, one per line");
        ServerLoadWorld();
        if (port >= 0) m_listener = new TcpLoopbackListener(port);
        m_connectionStatus = ConnectionStatus.Connected;
    }

    private void InitClient(ISocket socket, string playerName, long sessionID)
    {
        m_isServer = false;
        m_playerName = playerName;
        m_sessionID = sessionID != 0L ? sessionID : NewSessionID();
        m_routedRpc = new ZRoutedRpc(false);
        m_routedRpc.SetUID(m_sessionID);
        m_zdoMan = new ZDOMan(m_sessionID, false, m_routedRpc);
        m_connectionStatus = ConnectionStatus.Connecting;
        OnNewConnection(new ZNetPeer(socket, true));
    }

    private void OnDestroy()
    {
        // A server that is stopped saves its world first.
        if (m_isServer && m_world != null && m_zdoMan != null) SaveWorld(true);
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        foreach (LoopbackClient client in m_loopbackClients.ToArray()) client.Dispose();
        m_loopbackClients.Clear();
        m_listener?.Dispose();
        m_listener = null;
        try { m_saveTask?.Wait(); } catch (Exception) { }
        m_zdoMan?.Release();
        m_routedRpc?.Release();
        if (ReferenceEquals(instance, this)) { instance = null; m_world = null; }
    }

    // ---- queries ----

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;
    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_uid == uid) return peer;
        return null;
    }

    private ZNetPeer FindPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers) if (ReferenceEquals(peer.m_rpc, rpc)) return peer;
        return null;
    }

    /// <summary>On a client: the server's peer; on a server: null.</summary>
    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer peer in m_peers) if (peer.m_server) return peer;
        return null;
    }

    public ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public int GetListenPort() => m_listener != null ? m_listener.Port : -1;

    /// <summary>Network time in seconds: counted by the server, carried to clients.</summary>
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public List<PlayerInfo> GetPlayerList() => m_players;
    public SimulationDistance GetSyncedSimulationDistance() => m_syncedSimulationDistance;

    /// <summary>Server: the simulation distance every peer is given.</summary>
    public void SetSyncedSimulationDistance(SimulationDistance distance)
    {
        m_syncedSimulationDistance = distance;
        m_zdoMan.m_simulationDistance = distance;
        foreach (ZNetPeer peer in m_peers) peer.m_simulationDistance = distance;
    }

    public Vector3 GetReferencePosition() => m_referencePosition;
    /// <summary>This process's player position: the centre of what a client sends and receives.</summary>
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;

    // ---- admins and bans ----

    public bool IsAdmin(string hostName) => m_adminList != null && !string.IsNullOrEmpty(hostName) && m_adminList.Contains(hostName);
    /// <summary>Server: adds an account id to the admin list (kept in World.SaveRoot/adminlist.txt).</summary>
    public void AddAdmin(string hostName) => m_adminList?.Add(hostName);
    public void RemoveAdmin(string hostName) => m_adminList?.Remove(hostName);
    /// <summary>The banned account ids (World.SaveRoot/bannedlist.txt).</summary>
    public List<string> Banned => m_bannedList != null ? m_bannedList.GetList() : new List<string>();
    public void Unban(string user) => m_bannedList?.Remove(user);

    // ---- connections ----

    /// <summary>A new connection on either side: its calls are registered; a client introduces itself.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        if (m_isServer)
        {
            peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
            peer.m_rpc.Register<Vector3, bool>("RefPos", RPC_RefPos);
            peer.m_rpc.Register("Save", RPC_Save);
        }
        else
        {
            peer.m_rpc.Register<int>("Error", RPC_Error);
            peer.m_rpc.Register<double>("NetTime", RPC_NetTime);
            peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
            peer.m_rpc.Invoke("PeerInfo", WriteClientInfo(m_sessionID, m_referencePosition, m_playerName));
        }
    }

    internal static ZPackage WriteClientInfo(long uid, Vector3 refPos, string playerName)
    {
        var pkg = new ZPackage();
        pkg.Write(uid);
        pkg.Write(Version.CurrentVersion.ToString());
        pkg.Write(refPos);
        pkg.Write(playerName ?? "");
        return pkg;
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = FindPeer(rpc);
        if (peer == null || peer.IsReady()) return;
        long uid = pkg.ReadLong();
        string version = pkg.ReadString();
        Vector3 refPos = pkg.ReadVector3();
        string playerName = pkg.ReadString();
        if (m_isServer)
        {
            ConnectionStatus refusal = ConnectionStatus.None;
            if (version != Version.CurrentVersion.ToString()) refusal = ConnectionStatus.ErrorVersion;
            else if (m_bannedList.Contains(peer.m_socket.GetHostName())) refusal = ConnectionStatus.ErrorBanned;
            else if (uid == 0L || uid == m_sessionID || GetPeer(uid) != null) refusal = ConnectionStatus.ErrorAlreadyConnected;
            if (refusal != ConnectionStatus.None) { Refuse(peer, refusal); return; }
            peer.m_refPos = refPos;
            peer.m_playerName = playerName;
            peer.m_simulationDistance = m_syncedSimulationDistance;
            peer.m_uid = uid;
            peer.m_rpc.Invoke("PeerInfo", WriteServerInfo(m_sessionID, m_playerName, m_world, m_netTime, m_syncedSimulationDistance));
            m_zdoMan.AddPeer(peer);
            m_routedRpc.AddPeer(peer);
            SendPlayerList();
        }
        else
        {
            ReadServerInfo(pkg, out string worldName, out long worldUid, out double netTime, out SimulationDistance distance);
            peer.m_uid = uid;
            peer.m_playerName = playerName;
            peer.m_simulationDistance = distance;
            m_syncedSimulationDistance = distance;
            m_zdoMan.m_simulationDistance = distance;
            m_world = new World(worldName, worldUid);
            m_netTime = netTime;
            m_zdoMan.AddPeer(peer);
            m_routedRpc.AddPeer(peer);
            m_connectionStatus = ConnectionStatus.Connected;
        }
    }

    /// <summary>The server's answer to a client's info: its own info, then the world and the synced simulation distance.</summary>
    internal static ZPackage WriteServerInfo(long uid, string playerName, World world, double netTime, SimulationDistance distance)
    {
        ZPackage pkg = WriteClientInfo(uid, Vector3.zero, playerName);
        pkg.Write(world.m_name);
        pkg.Write(world.m_uid);
        pkg.Write(netTime);
        pkg.Write(distance.NearSimulationDistance);
        pkg.Write(distance.DistantSimulationDistance);
        pkg.Write(distance.IsClassic);
        return pkg;
    }

    internal static void ReadServerInfo(ZPackage pkg, out string worldName, out long worldUid, out double netTime, out SimulationDistance distance)
    {
        worldName = pkg.ReadString();
        worldUid = pkg.ReadLong();
        netTime = pkg.ReadDouble();
        int near = pkg.ReadInt(), distant = pkg.ReadInt();
        distance = new SimulationDistance(near, distant, pkg.ReadBool());
    }

    private void Refuse(ZNetPeer peer, ConnectionStatus reason)
    {
        peer.m_rpc.Invoke("Error", (int)reason);
        Disconnect(peer);
    }

    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = FindPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        ZNetPeer peer = FindPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    private void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = FindPeer(rpc);
        if (peer != null && peer.IsReady()) peer.m_characterID = characterID;
    }

    private void RPC_RefPos(ZRpc rpc, Vector3 pos, bool publicRefPos)
    {
        ZNetPeer peer = FindPeer(rpc);
        if (peer == null || !peer.IsReady()) return;
        peer.m_refPos = pos;
        peer.m_publicRefPos = publicRefPos;
    }

    private void RPC_NetTime(ZRpc rpc, double time) => m_netTime = time;

    private void RPC_PlayerList(ZRpc rpc, ZPackage pkg) => ReadPlayerList(pkg, m_players);

    internal static void ReadPlayerList(ZPackage pkg, List<PlayerInfo> players)
    {
        players.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
            players.Add(new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_publicPosition = pkg.ReadBool(), m_position = pkg.ReadVector3() });
    }

    /// <summary>Closes a connection and forgets its peer.</summary>
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_zdoMan.RemovePeer(peer);
        m_routedRpc.RemovePeer(peer);
        peer.m_rpc.Invoke("Disconnect");
        peer.Dispose();
        if (m_isServer) SendPlayerList();
        else
        {
            if (m_connectionStatus == ConnectionStatus.Connected || m_connectionStatus == ConnectionStatus.Connecting) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        }
    }

    /// <summary>Names this process's character; a client tells the server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        if (m_isServer) return;
        GetServerPeer()?.m_rpc.Invoke("CharacterID", id);
    }

    // ---- world load and save ----

    /// <summary>Server start: reads the world's save (the network time and the records), if there is one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerLoadWorld()
    {
        byte[] data = m_world.ReadSave();
        if (data == null) return;
        var pkg = new ZPackage(data);
        int format = pkg.ReadInt();
        if (format != 1) throw new InvalidDataException("Unknown world save format " + format + ".");
        m_netTime = pkg.ReadDouble();
        m_zdoMan.Load(pkg.ReadPackage());
    }

    /// <summary>True while an earlier save is still being written (a new one waits).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HardSaveBlock() => m_saveTask != null && !m_saveTask.IsCompleted;

    /// <summary>A peer's request to save the world; only an admin's is granted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Save(ZRpc rpc)
    {
        ZNetPeer peer = FindPeer(rpc);
        if (peer == null || !peer.IsReady() || !IsAdmin(peer.m_socket.GetHostName())) return;
        SaveWorld(false);
    }

    /// <summary>
    /// Server: saves the world (int format, double network time, the records as a package) to its
    /// save files, at once when <paramref name="sync"/>, otherwise in the background.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        if (!m_isServer || m_world == null) return;
        if (HardSaveBlock() && !sync) return;
        // Writes never overlap: a save waits for the one still being written.
        try { m_saveTask?.Wait(); } catch (AggregateException error) { Debug.LogError("World save failed: " + error.GetBaseException()); }
        m_saveTask = null;
        m_zdoMan.PrepareSave();
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_netTime);
        pkg.Write(new ZPackage(m_zdoMan.TakeSaveData()));
        byte[] data = pkg.GetArray();
        World world = m_world;
        if (sync) world.WriteSave(data);
        else m_saveTask = Task.Run(() => world.WriteSave(data));
    }

    // ---- frame ----

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_listener != null)
        {
            ISocket socket;
            while ((socket = m_listener.Accept()) != null) OnNewConnection(new ZNetPeer(socket, false));
        }
        foreach (ZNetPeer peer in m_peers.ToArray()) if (m_peers.Contains(peer)) peer.m_rpc.Update(dt);
        foreach (LoopbackClient client in m_loopbackClients.ToArray())
        {
            client.Update(dt);
            if (client.Closed) m_loopbackClients.Remove(client);
        }
        foreach (ZNetPeer peer in m_peers.ToArray()) if (!peer.m_rpc.IsConnected()) Disconnect(peer);

        m_netTime += dt;
        m_secondTimer += dt;
        bool second = m_secondTimer >= 1f;
        if (second) m_secondTimer = 0f;
        if (m_isServer)
        {
            if (second)
            {
                foreach (ZNetPeer peer in m_peers.ToArray())
                {
                    if (!peer.IsReady()) continue;
                    if (m_bannedList.Contains(peer.m_socket.GetHostName())) { Refuse(peer, ConnectionStatus.ErrorBanned); continue; }
                    peer.m_rpc.Invoke("NetTime", m_netTime);
                }
                SendPlayerList();
            }
            if (AutoSaveInterval > 0f && (m_autoSaveTimer += dt) >= AutoSaveInterval) { m_autoSaveTimer = 0f; SaveWorld(false); }
            if (m_saveTask != null && m_saveTask.IsFaulted) { Debug.LogError("World save failed: " + m_saveTask.Exception?.GetBaseException()); m_saveTask = null; }
        }
        else if ((m_refPosTimer += dt) >= 0.25f)
        {
            m_refPosTimer = 0f;
            ZNetPeer server = GetServerPeer();
            if (server != null && server.IsReady()) server.m_rpc.Invoke("RefPos", m_referencePosition, m_publicReferencePosition);
        }
        m_zdoMan.m_referencePosition = m_referencePosition;
        m_zdoMan.Update(dt);
    }

    private void SendPlayerList()
    {
        m_players.Clear();
        if (!m_isDedicated)
            m_players.Add(new PlayerInfo { m_name = m_playerName, m_host = "", m_characterID = m_characterID, m_publicPosition = m_publicReferencePosition, m_position = m_referencePosition });
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady())
                m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket.GetHostName(), m_characterID = peer.m_characterID, m_publicPosition = peer.m_publicRefPos, m_position = peer.m_refPos });
        var pkg = new ZPackage();
        pkg.Write(m_players.Count);
        foreach (PlayerInfo player in m_players)
        {
            pkg.Write(player.m_name ?? ""); pkg.Write(player.m_host ?? ""); pkg.Write(player.m_characterID);
            pkg.Write(player.m_publicPosition); pkg.Write(player.m_publicPosition ? player.m_position : Vector3.zero);
        }
        foreach (ZNetPeer peer in m_peers) if (peer.IsReady()) peer.m_rpc.Invoke("PlayerList", pkg);
    }
}
