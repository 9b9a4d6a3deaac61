// Stand-in for the game's ZRpc: remote calls over one socket, dispatched to registered handlers.
// Invoke writes a frame (int hash of the method name, then each argument) and sends it; Update
// takes the received frames and calls the handler registered under that hash with the arguments
// read back by type.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class ZRpc : IDisposable
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Handler> m_functions = new Dictionary<int, Handler>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => Add(name, f, Type.EmptyTypes);
    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, f, new[] { typeof(T) });
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => Add(name, f, new[] { typeof(T), typeof(U) });
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => Add(name, f, new[] { typeof(T), typeof(U), typeof(V) });
    public void Register<T, U, V, B>(string name, Action<ZRpc, T, U, V, B> f) => Add(name, f, new[] { typeof(T), typeof(U), typeof(V), typeof(B) });

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    private void Add(string name, Delegate f, Type[] types)
    {
        if (f == null) throw new ArgumentNullException(nameof(f));
        m_functions[name.GetStableHashCode()] = new Handler(name, f, types);
    }

    /// <summary>Sends a call of <paramref name="method"/>; nothing is sent on a closed connection.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, ref pkg);
        m_socket.Send(pkg);
    }

    /// <summary>Handles every frame received so far; false once the connection is closed.</summary>
    public bool Update(float dt)
    {
        if (m_socket == null) return false;
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null) HandlePackage(pkg);
        return m_socket.IsConnected();
    }

    private void HandlePackage(ZPackage pkg)
    {
        int hash = pkg.ReadInt();
        if (!m_functions.TryGetValue(hash, out Handler handler)) return;
        object[] args;
        try { args = Deserialize(this, handler.Types, pkg); }
        catch (Exception error) { Debug.LogWarning("Malformed call of " + handler.Name + ": " + error.Message); return; }
        try { handler.Function.DynamicInvoke(args); }
        catch (TargetInvocationException error) { Debug.LogException(error.InnerException ?? error); }
    }

    public void Dispose() => m_socket?.Dispose();

    private sealed partial class Handler
    {
        internal readonly string Name; internal readonly Delegate Function; internal readonly Type[] Types;
        internal Handler(string name, Delegate function, Type[] types) { Name = name; Function = function; Types = types; }
    }

    // ---- argument encoding, shared with ZRoutedRpc ----

    /// <summary>Writes each argument by its type (see <see cref="Read"/> for the list of types).</summary>
    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        if (parameters == null) return;
        foreach (object value in parameters) Write(pkg, value);
    }

    /// <summary><paramref name="first"/> followed by the arguments read for <paramref name="types"/>.</summary>
    public static object[] Deserialize(object first, Type[] types, ZPackage pkg)
    {
        var args = new object[types.Length + 1];
        args[0] = first;
        for (int i = 0; i < types.Length; i++) args[i + 1] = Read(pkg, types[i]);
        return args;
    }

    private static void Write(ZPackage pkg, object value)
    {
        switch (value)
        {
            case null: throw new ArgumentNullException(nameof(value), "A remote call argument is null.");
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ushort v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case Enum v: pkg.Write(Convert.ToInt32(v)); break;
            case IList<string> v: pkg.Write(v.Count); foreach (string s in v) pkg.Write(s); break;
            default:
                MethodInfo serialize = value.GetType().GetMethod("Serialize", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(ZPackage) }, null)
                    ?? throw new NotSupportedException("A remote call cannot carry " + value.GetType().Name + ".");
                serialize.Invoke(value, new object[] { pkg });
                break;
        }
    }

    /// <summary>
    /// Reads one argument of <paramref name="type"/>: int, uint, long, ushort, byte, bool, float,
    /// double, string, byte[], ZPackage, Vector3, Quaternion, ZDOID, enums (as int), a list or array
    /// of strings, and any type with a public Serialize(ZPackage) and either a
    /// public static T Deserialize(ZPackage) or a parameterless constructor and a public instance
    /// Deserialize(ZPackage).
    /// </summary>
    public static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ushort)) return pkg.ReadUShort();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type.IsEnum) return Enum.ToObject(type, pkg.ReadInt());
        if (type == typeof(List<string>) || type == typeof(string[]))
        {
            int n = ReadCount(pkg); var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(pkg.ReadString());
            return type.IsArray ? (object)list.ToArray() : list;
        }
        MethodInfo factory = type.GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ZPackage) }, null);
        if (factory != null && type.IsAssignableFrom(factory.ReturnType)) return factory.Invoke(null, new object[] { pkg });
        MethodInfo reader = type.GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(ZPackage) }, null);
        if (reader == null) throw new NotSupportedException("A remote call cannot carry " + type.Name + ".");
        object value = Activator.CreateInstance(type, true);
        reader.Invoke(value, new object[] { pkg });
        return value;
    }

    private static int ReadCount(ZPackage pkg)
    {
        int n = pkg.ReadInt();
        if (n < 0 || n > pkg.Size() - pkg.GetPos()) throw new System.IO.InvalidDataException("Invalid list length.");
        return n;
    }
}
