// Stand-in for the game's ZNetView: binds a scene object to its ZDO and dispatches the routed RPCs aimed at that ZDO to the handlers registered on it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    /// <summary>While true, waking views stay unbound (used when building objects that are not world objects).</summary>
    public static bool m_forceDisableInit;
    /// <summary>The ZDO the next waking view binds to; set by the scene while it makes an instance.</summary>
    internal static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    private ZDO m_zdo;
    private Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    void Awake()
    {
        // Each copy gets its own handler table (the engine copies field values from the original).
        m_functions = new Dictionary<int, RoutedMethod>();
        m_zdo = null;
        if (m_forceDisableInit || !gameObject.activeInHierarchy) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_syncInitialScale) transform.localScale = InitialScale(m_zdo, transform.localScale);
            ZNetScene.instance.AddInstance(m_zdo, this);
            return;
        }
        // Made by game code rather than by the scene: a new ZDO owned by this session.
        if (ZDOMan.instance == null || ZNetScene.instance == null) return;
        int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab);
        if (m_zdo.GetOwner() == 0) m_zdo.SetOwner(ZDOMan.GetSessionID());
        m_zdo.SetPrefab(prefab);
        m_zdo.SetRotation(transform.rotation);
        m_zdo.Persistent = m_persistent;
        m_zdo.Type = m_type;
        m_zdo.Distant = m_distant;
        if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        ZNetScene.instance.AddInstance(m_zdo, this);
        ZNetScene.instance.AddNewLocalInstance(this);
    }

    static Vector3 InitialScale(ZDO zdo, Vector3 current)
    {
        Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        if (scale != Vector3.zero) return scale;
        float scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, 0f);
        return scalar > 0f ? Vector3.one * scalar : current;
    }

    /// <summary>A destroyed view that is still bound gives up its place in the scene; its ZDO stays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZDO zdo = m_zdo;
        m_zdo = null;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(zdo, this);
    }

    /// <summary>Unbinds the view from its ZDO (the scene does this before it removes an instance).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetZDO() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public bool HasOwner() => IsValid() && m_zdo.GetOwner() != 0;

    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void SetPersistent(bool persistent) { if (IsValid()) m_zdo.Persistent = persistent; }

    // ---- RPC ----

    public void Register(string name, Action<long> f) => Add(name, new RoutedMethod(f.Method.Name, f, Type.EmptyTypes, (s, a) => f(s)));
    public void Register<T>(string name, Action<long, T> f) => Add(name, new RoutedMethod(f.Method.Name, f, new[] { typeof(T) }, (s, a) => f(s, (T)a[0])));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, new RoutedMethod(f.Method.Name, f, new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1])));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, new RoutedMethod(f.Method.Name, f, new[] { typeof(T), typeof(U), typeof(V) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2])));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, new RoutedMethod(f.Method.Name, f, new[] { typeof(T), typeof(U), typeof(V), typeof(B) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (B)a[3])));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    void Add(string name, RoutedMethod method) => m_functions[name.GetStableHashCode()] = method;

    public bool HasRPC(string name) => m_functions.ContainsKey(name.GetStableHashCode());

    /// <summary>Calls a registered handler of this object on the ZDO's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) { Debug.LogWarning("ZNetView: " + method + " on an unbound view"); return; }
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    /// <summary>Calls a registered handler of this object on one peer (ZRoutedRpc.Everybody for all).</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) { Debug.LogWarning("ZNetView: " + method + " on an unbound view"); return; }
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    /// <summary>Runs the handler registered for a routed call aimed at this object, with the call's parameters.</summary>
    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (!m_functions.TryGetValue(rpcData.m_methodHash, out RoutedMethod method))
        {
            Debug.LogWarning("ZNetView: no handler " + rpcData.m_methodHash + " on " + name);
            return;
        }
        object[] arguments;
        try { arguments = Array.ConvertAll(method.Parameters, type => ZRpc.Read(rpcData.m_parameters, type)); }
        catch (Exception e) { Debug.LogWarning("ZNetView: bad parameters for " + method.Name + " on " + name + ": " + e.Message); return; }
        method.Invoke(rpcData.m_senderPeerID, arguments);
    }

    sealed partial class RoutedMethod
    {
        public readonly string Name;
        public readonly Delegate Target;
        public readonly Type[] Parameters;
        readonly Action<long, object[]> m_invoke;
        public RoutedMethod(string name, Delegate target, Type[] parameters, Action<long, object[]> invoke) { Name = name; Target = target; Parameters = parameters; m_invoke = invoke; }
        public void Invoke(long sender, object[] arguments) => m_invoke(sender, arguments);
    }
}
