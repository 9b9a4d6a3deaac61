/*
 * Builds delegates that reach fields, methods and constructors of game types whatever their
 * visibility. Field and method lookups walk from the given type up its base chain and take the
 * first declared match. Field-ref and object-field getters share one cache keyed by owner, name
 * and delegate shape, and method delegates use another. The static-field, peer-getter and
 * peer-info builders compile anew on each call.
 */
namespace HeimKit.Core.Native;

using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

internal static class NativeAccess
{
    /// <summary>
    /// Picks the field-ref strategy below: Harmony's helper on Mono, an emitted dynamic method
    /// elsewhere.
    /// </summary>
    private static readonly bool IsMono = Type.GetType("Mono.Runtime") is not null;
    private static readonly Dictionary<(Type Owner, string Name, Type Shape), object> Fields = new();
    private static readonly Dictionary<(Type Owner, string Name, Type Shape), Delegate> Methods = new();

    internal static AccessTools.FieldRef<T, V> Field<T, V>(string name)
    {
        var key = (typeof(T), name, typeof(V));
        if (!Fields.TryGetValue(key, out var value))
        {
            FieldInfo field = ResolveField(typeof(T), name);
            // The field type must equal V exactly; a base or derived type is rejected.
            if (field.FieldType != typeof(V)) throw new MissingFieldException(typeof(T).FullName, name + " has an incompatible type");
            if (IsMono)
                value = AccessTools.FieldRefAccess<T, V>(field);
            else
            {
                // The emitted body loads the instance, takes the field's address and returns it as
                // a ref V; the final argument lets it skip visibility checks.
                var method = new DynamicMethod("fieldref_" + name, typeof(V).MakeByRefType(), new[] { typeof(T) }, typeof(NativeAccess).Module, true);
                ILGenerator generator = method.GetILGenerator();
                generator.Emit(OpCodes.Ldarg_0);
                generator.Emit(OpCodes.Ldflda, field);
                generator.Emit(OpCodes.Ret);
                value = method.CreateDelegate(typeof(AccessTools.FieldRef<T, V>));
            }
            Fields[key] = value;
        }
        return (AccessTools.FieldRef<T, V>)value;
    }

    internal static T Method<T>(Type owner, string name, params Type[] parameters) where T : Delegate
    {
        var key = (owner, name, typeof(T));
        // Parameter types are not in the key, so a later call with the same owner, name and
        // delegate type reuses the first delegate.
        if (!Methods.TryGetValue(key, out Delegate? value)) Methods[key] = value = Target(owner, name, parameters).CreateDelegate(typeof(T));
        return (T)value;
    }

    internal static MethodInfo Target(Type owner, string name, params Type[] parameters)
    {
        // DeclaredOnly plus the base-type walk makes the most-derived declaration with exactly
        // these parameter types win, static or instance, public or not.
        for (Type? type = owner; type != null; type = type.BaseType) if (type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly, null, parameters, null) is { } method) return method;
        throw new MissingMethodException(owner.FullName, name);
    }

    private static FieldInfo ResolveField(Type owner, string name)
    {
        for (Type? type = owner; type != null; type = type.BaseType)
            if (type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly) is { } field) return field;
        throw new MissingFieldException(owner.FullName, name);
    }

    internal static Func<V> StaticField<V>(Type owner, string name)
    {
        FieldInfo field = ResolveField(owner, name);
        // Converting inside the expression lets V differ from the field type wherever a conversion
        // exists.
        return Expression.Lambda<Func<V>>(Expression.Convert(Expression.Field(null, field), typeof(V))).Compile();
    }

    internal static Func<object, V> ObjectField<V>(Type owner, string name)
    {
        var key = (owner, name, typeof(Func<object, V>));
        if (!Fields.TryGetValue(key, out var value))
        {
            ParameterExpression instance = Expression.Parameter(typeof(object));
            FieldInfo field = ResolveField(owner, name);
            // The argument is cast to owner first, so an instance of an unrelated type throws
            // InvalidCastException.
            Fields[key] = value = Expression.Lambda<Func<object, V>>(Expression.Convert(Expression.Field(Expression.Convert(instance, owner), field), typeof(V)), instance).Compile();
        }
        return (Func<object, V>)value;
    }

    /// <summary>Reads the manager's peer record by its peer ID.</summary>
    internal static Func<ZDOMan, long, object?> PeerGetter()
    {
        var manager = Expression.Parameter(typeof(ZDOMan));
        var peer = Expression.Parameter(typeof(long));
        // The result is converted to object so callers can hold the peer record without naming its
        // type.
        return Expression.Lambda<Func<ZDOMan, long, object?>>(Expression.Convert(Expression.Call(manager, Target(typeof(ZDOMan), "GetPeer", typeof(long)), peer), typeof(object)), manager, peer).Compile();
    }

    internal static Func<uint, ushort, float, object> PeerInfo(Type type)
    {
        var data = Expression.Parameter(typeof(uint));
        var owner = Expression.Parameter(typeof(ushort));
        var now = Expression.Parameter(typeof(float));
        Type[] signature = { typeof(uint), typeof(ushort), typeof(float) };
        // Only a public constructor taking exactly (uint, ushort, float) in that order is
        // accepted.
        var constructor = type.GetConstructor(signature) ?? throw new MissingMethodException(type.FullName, ".ctor");
        return Expression.Lambda<Func<uint, ushort, float, object>>(Expression.Convert(Expression.New(constructor, data, owner, now), typeof(object)), data, owner, now).Compile();
    }
}
