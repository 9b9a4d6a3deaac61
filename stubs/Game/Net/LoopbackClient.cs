// Stand-in for a game client connected in memory (a test helper of the network stand-in, not a game type).
// It speaks the client side of the protocol in ZNet.cs over a LoopbackSocket - the handshake,
// "CharacterID", "RefPos", ZDO data both ways and routed calls - with its own ZDOMan and
// ZRoutedRpc that are not the process's singletons (so the server's hooks on the receive methods
// do not see its traffic).
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class LoopbackClient : IDisposable
{
    private Vector3 m_lastSentPosition = new Vector3(float.NaN, 0f, 0f);
    private float m_refPosTimer;

    internal LoopbackClient(ISocket socket, string playerName, string hostName, long uid)
    {
        UID = uid; PlayerName = playerName; HostName = hostName;
        ServerPeer = new ZNetPeer(socket, true);
        RoutedRpc = new ZRoutedRpc(false, false);
        RoutedRpc.SetUID(uid);
        RoutedRpc.Handled += data => { if (data.m_senderPeerID != UID) ReceivedRouted.Add(data); };
        ZDOMan = new ZDOMan(uid, false, RoutedRpc, false);
        ZRpc rpc = ServerPeer.m_rpc;
        rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        rpc.Register<int>("Error", (r, error) => { Status = (ZNet.ConnectionStatus)error; Close(); });
        rpc.Register("Disconnect", r => Close());
        rpc.Register<double>("NetTime", (r, time) => NetTime = time);
        rpc.Register<ZPackage>("PlayerList", (r, pkg) => ZNet.ReadPlayerList(pkg, Players));
        Status = ZNet.ConnectionStatus.Connecting;
        rpc.Invoke("PeerInfo", ZNet.WriteClientInfo(uid, Position, playerName));
    }

    public long UID { get; }
    public string PlayerName { get; }
    /// <summary>The account id the server sees (ISocket.GetHostName on its side).</summary>
    public string HostName { get; }
    /// <summary>The server as this client sees it; ready once the handshake is done.</summary>
    public ZNetPeer ServerPeer { get; }
    public ZRpc Rpc => ServerPeer.m_rpc;
    /// <summary>This client's own records (what it made and what the server sent it).</summary>
    public ZDOMan ZDOMan { get; }
    /// <summary>This client's routed calls: register handlers here; calls with a target object go to <see cref="ZRoutedRpc.m_objectRpcHandler"/>.</summary>
    public ZRoutedRpc RoutedRpc { get; }
    /// <summary>Every routed call from another peer that reached this client.</summary>
    public readonly List<ZRoutedRpc.RoutedRPCData> ReceivedRouted = new List<ZRoutedRpc.RoutedRPCData>();
    public readonly List<ZNet.PlayerInfo> Players = new List<ZNet.PlayerInfo>();
    public ZNet.ConnectionStatus Status { get; private set; }
    public double NetTime { get; private set; }
    public string WorldName { get; private set; }
    public long WorldUID { get; private set; }
    public bool IsReady => ServerPeer.IsReady() && !Closed;
    public bool Closed { get; private set; }
    /// <summary>The player's position (sent to the server as "RefPos").</summary>
    public Vector3 Position { get; set; }
    public bool PublicPosition { get; set; }
    public ZDOID CharacterID { get; private set; } = ZDOID.None;

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        if (ServerPeer.IsReady()) return;
        long uid = pkg.ReadLong();
        pkg.ReadString();
        pkg.ReadVector3();
        string name = pkg.ReadString();
        ZNet.ReadServerInfo(pkg, out string worldName, out long worldUid, out double netTime, out SimulationDistance distance);
        ServerPeer.m_uid = uid;
        ServerPeer.m_playerName = name;
        ServerPeer.m_simulationDistance = distance;
        ZDOMan.m_simulationDistance = distance;
        WorldName = worldName; WorldUID = worldUid; NetTime = netTime;
        ZDOMan.AddPeer(ServerPeer);
        RoutedRpc.AddPeer(ServerPeer);
        Status = ZNet.ConnectionStatus.Connected;
    }

    /// <summary>A new record of this client (it owns it); sent to the server on the next pass.</summary>
    public ZDO CreateZDO(Vector3 position, int prefab)
    {
        return ZDOMan.CreateNewZDO(position, prefab);
    }

    public ZDO GetZDO(ZDOID id) => ZDOMan.GetZDO(id);

    /// <summary>Names this client's character (the record of its player).</summary>
    public void SetCharacterID(ZDOID id)
    {
        CharacterID = id;
        Rpc.Invoke("CharacterID", id);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        RoutedRpc.InvokeRoutedRPC(targetPeerID, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters) =>
        RoutedRpc.InvokeRoutedRPC(targetPeerID, targetZDO, methodName, parameters);

    public void RequestSave() => Rpc.Invoke("Save");

    /// <summary>One frame: handles what arrived, reports the position, sends changed records.</summary>
    internal void Update(float dt)
    {
        if (Closed) return;
        Rpc.Update(dt);
        if (!Rpc.IsConnected()) { if (Status == ZNet.ConnectionStatus.Connected || Status == ZNet.ConnectionStatus.Connecting) Status = ZNet.ConnectionStatus.ErrorDisconnected; Close(); return; }
        if (!ServerPeer.IsReady()) return;
        m_refPosTimer += dt;
        if (Position != m_lastSentPosition || m_refPosTimer >= 1f)
        {
            m_refPosTimer = 0f;
            m_lastSentPosition = Position;
            Rpc.Invoke("RefPos", Position, PublicPosition);
        }
        ZDOMan.m_referencePosition = Position;
        ZDOMan.Update(dt);
    }

    /// <summary>Leaves the server.</summary>
    public void Disconnect()
    {
        if (Closed) return;
        Rpc.Invoke("Disconnect");
        Close();
    }

    private void Close()
    {
        if (Closed) return;
        Closed = true;
        ZDOMan.RemovePeer(ServerPeer);
        RoutedRpc.RemovePeer(ServerPeer);
        ServerPeer.Dispose();
    }

    public void Dispose() => Disconnect();
}
