// Stand-in for the game's ZRoutedRpc: calls to a peer or to everybody, routed through the server.
// A call is addressed to a peer id (or to everybody), optionally to one world object. A client
// sends every call to the server; the server handles calls addressed to itself or to everybody
// and forwards the rest (a call to everybody goes to every peer but the sender). On the wire a
// call is the ZRpc call "RoutedRPC" carrying a package of RoutedRPCData, received by
// RPC_RoutedRPC.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance { get; private set; }

    /// <summary>
    /// Delivers a call addressed to a world object (m_targetZDO set) on this process's instance. The
    /// scene (ZNetScene/ZNetView) sets it; with none set, such calls are dropped.
    /// </summary>
    public static Action<RoutedRPCData> ObjectRpcHandler;

    /// <summary>Per-instance object delivery, used instead of <see cref="ObjectRpcHandler"/> when set (test clients).</summary>
    public Action<RoutedRPCData> m_objectRpcHandler;

    /// <summary>Raised for every call this instance handles (after the handler ran).</summary>
    public event Action<RoutedRPCData> Handled;

    private readonly bool m_server;
    private readonly bool m_isInstance;
    private long m_id;
    private int m_rpcMsgID = 1;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Method> m_functions = new Dictionary<int, Method>();

    public ZRoutedRpc(bool server) : this(server, true) { }

    internal ZRoutedRpc(bool server, bool isInstance)
    {
        m_server = server; m_isInstance = isInstance;
        if (isInstance) instance = this;
    }

    internal void Release() { if (ReferenceEquals(instance, this)) instance = null; }

    public void SetUID(long uid) => m_id = uid;
    public long GetUID() => m_id;

    /// <summary>The id of the server peer (on the server: its own).</summary>
    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        foreach (ZNetPeer peer in m_peers) if (peer.m_server) return peer.m_uid;
        return 0L;
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        if (m_isInstance) peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
        else peer.m_rpc.Register<ZPackage>("RoutedRPC", Receive);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> f) => Add(name, f, Type.EmptyTypes);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, new[] { typeof(T) });
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, new[] { typeof(T), typeof(U) });
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f, new[] { typeof(T), typeof(U), typeof(V) });
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f, new[] { typeof(T), typeof(U), typeof(V), typeof(B) });
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    private void Add(string name, Delegate f, Type[] types)
    {
        m_functions[name.GetStableHashCode()] = new Method(name, f, types);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>Sends a call; one addressed to this peer or to everybody is also handled here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID != m_id) RouteRPC(data);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    /// <summary>The receive path of a routed call arriving on <paramref name="rpc"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) => Receive(rpc, pkg);

    private void Receive(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (m_server)
        {
            if (data.m_targetPeerID != m_id) RouteRPC(data);
            if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        }
        else if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody)
        {
            HandleRoutedRPC(data);
        }
    }

    private void RouteRPC(RoutedRPCData data)
    {
        var pkg = new ZPackage();
        data.Serialize(pkg);
        if (m_server)
        {
            foreach (ZNetPeer peer in m_peers.ToArray())
            {
                if (!peer.IsReady() || peer.m_uid == data.m_senderPeerID) continue;
                if (data.m_targetPeerID == Everybody || data.m_targetPeerID == peer.m_uid) peer.m_rpc.Invoke("RoutedRPC", pkg);
            }
        }
        else
        {
            foreach (ZNetPeer peer in m_peers.ToArray())
                if (peer.m_server && peer.IsReady()) peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            // A handler's exception (or a malformed argument) leaves through the receive method,
            // as it would from the game's; ZRpc logs it and goes on with the next call.
            if (m_functions.TryGetValue(data.m_methodHash, out Method method))
            {
                data.m_parameters.SetPos(0);
                object[] args = ZRpc.Deserialize(data.m_senderPeerID, method.Types, data.m_parameters);
                try { method.Function.DynamicInvoke(args); }
                catch (TargetInvocationException error) when (error.InnerException != null) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
            }
        }
        else
        {
            Action<RoutedRPCData> deliver = m_objectRpcHandler ?? (m_isInstance ? ObjectRpcHandler : null);
            if (deliver != null)
            {
                data.m_parameters.SetPos(0);
                deliver(data);
            }
        }
        data.m_parameters.SetPos(0);
        Handled?.Invoke(data);
    }

    private sealed partial class Method
    {
        internal readonly string Name; internal readonly Delegate Function; internal readonly Type[] Types;
        internal Method(string name, Delegate function, Type[] types) { Name = name; Function = function; Types = types; }
    }

    /// <summary>
    /// One routed call: long message id, long sender, long target peer, ZDOID target object, int
    /// method hash, then the arguments as a nested package (int length and bytes).
    /// </summary>
    public partial class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }
}
