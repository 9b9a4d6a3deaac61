// Stand-in for the game's RPC parameter packing: each parameter is written with the ZPackage writer of its type, in order.
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class RpcParameters
{
    internal static void Write(ZPackage pkg, object value)
    {
        switch (value)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ulong v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case null: throw new ArgumentNullException(nameof(value), "RPC parameters cannot be null");
            default: throw new NotSupportedException("RPC parameter type " + value.GetType().Name);
        }
    }

    internal static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        throw new NotSupportedException("RPC parameter type " + type.Name);
    }

    internal static object[] Read(ZPackage pkg, IReadOnlyList<Type> types)
    {
        var values = new object[types.Count];
        for (int i = 0; i < values.Length; i++) values[i] = Read(pkg, types[i]);
        return values;
    }

    internal static ZPackage Pack(object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object parameter in parameters) Write(pkg, parameter);
        return pkg;
    }
}
