// Stand-in for a server that this process's game client connects to in memory (a test helper of the network stand-in, not a game type).
// It speaks the server side of the handshake in ZNet.cs over a LoopbackSocket and receives the
// client's routed calls with its own ZRoutedRpc (not the process's singleton, so one process can
// hold the client's ZNet and this server). A test registers handlers on Rpc and RoutedRpc,
// answers, and calls Update each frame.
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class LoopbackServer : IDisposable
{
    public LoopbackServer(string worldName, string clientHostName, string hostPlayerName = "")
    {
        UID = ZNet.NewSessionID();
        World = new World(worldName, World.NewUid());
        HostPlayerName = hostPlayerName ?? "";
        (LoopbackSocket client, LoopbackSocket server) = LoopbackSocket.CreatePair(clientHostName, "server");
        ClientSocket = client;
        Peer = new ZNetPeer(server, false);
        RoutedRpc = new ZRoutedRpc(true, false);
        RoutedRpc.SetUID(UID);
        RoutedRpc.Handled += data => ReceivedRouted.Add(data);
        Rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        Rpc.Register<ZDOID>("CharacterID", (rpc, id) => Peer.m_characterID = id);
        Rpc.Register<Vector3, bool>("RefPos", (rpc, pos, pub) => { Peer.m_refPos = pos; Peer.m_publicRefPos = pub; });
        Rpc.Register("Disconnect", rpc => Peer.Dispose());
    }

    /// <summary>This server's session id (the target of the client's routed calls to the server).</summary>
    public long UID { get; }
    public World World { get; }
    public string HostPlayerName { get; }
    /// <summary>The client's end of the connection: hand it to <see cref="ZNet.ConnectClient(ISocket, string, long)"/>.</summary>
    public ISocket ClientSocket { get; }
    /// <summary>The client as this server sees it; ready once the handshake is done.</summary>
    public ZNetPeer Peer { get; }
    public ZRpc Rpc => Peer.m_rpc;
    /// <summary>Routed calls from the client: register handlers here.</summary>
    public ZRoutedRpc RoutedRpc { get; }
    /// <summary>Every routed call that reached this server.</summary>
    public readonly List<ZRoutedRpc.RoutedRPCData> ReceivedRouted = new List<ZRoutedRpc.RoutedRPCData>();
    public bool IsReady => Peer.IsReady() && Rpc.IsConnected();

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        if (Peer.IsReady()) return;
        long uid = pkg.ReadLong();
        string version = pkg.ReadString();
        Peer.m_refPos = pkg.ReadVector3();
        Peer.m_playerName = pkg.ReadString();
        if (version != Version.CurrentVersion.ToString() || uid == 0L || uid == UID)
        {
            Rpc.Invoke("Error", (int)(version != Version.CurrentVersion.ToString() ? ZNet.ConnectionStatus.ErrorVersion : ZNet.ConnectionStatus.ErrorAlreadyConnected));
            return;
        }
        Peer.m_uid = uid;
        Rpc.Invoke("PeerInfo", ZNet.WriteServerInfo(UID, HostPlayerName, World, 0d, Peer.m_simulationDistance));
        RoutedRpc.AddPeer(Peer);
    }

    /// <summary>Handles what the client sent so far.</summary>
    public void Update(float dt) => Rpc.Update(dt);

    public void Dispose()
    {
        Rpc.Invoke("Disconnect");
        Peer.Dispose();
    }
}
