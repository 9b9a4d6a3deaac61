/*
 * Resolves game fields, methods, enum members and constructors by name through reflection and
 * turns them into compiled delegates. Field and method lookups walk from the owner type up its
 * base chain. Field, ObjectField and Method keep their delegates in static dictionaries keyed by
 * owner, name and type, so each pair is resolved once. StaticField, EnumFieldValue,
 * AssetNameGetterForGame, PeerGetter and PeerInfo build a new delegate on every call. A member
 * that is missing or has the wrong shape raises a Missing*Exception.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace HeimKit.Core.Native;

// Resolves one explicit game/library surface interface into typed accessors.
static class NativeAccess
{
    /// <summary>
    /// On Mono, Harmony's FieldRefAccess builds the field reference; elsewhere Field emits its own
    /// IL.
    /// </summary>
    static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
    /// <summary>
    /// Field and ObjectField share this cache. The third key slot holds V for Field and
    /// Func&lt;object, V&gt; for ObjectField, so the two kinds of entry cannot share a key.
    /// </summary>
    static readonly Dictionary<(Type Owner, string Name, Type Value), object> Fields = new();
    static readonly Dictionary<(Type Owner, string Name, Type Type), Delegate> Methods = new();

    // Caches native field accessors after validating their exact compile-time type.
    internal static AccessTools.FieldRef<T, V> Field<T, V>(string name)
    {
        if (!Fields.TryGetValue((typeof(T), name, typeof(V)), out var cached))
        {
            var field = ResolveField(typeof(T), name);
            // Requires an exact type match, so a field declared as a base type or an interface of
            // V is rejected.
            if (field.FieldType != typeof(V))
                throw new MissingFieldException(typeof(T).FullName, name + " has an incompatible type");
            if (IsMono)
                cached = AccessTools.FieldRefAccess<T, V>(field);
            else
            {
                // The method takes a T and returns a ref V. Passing true skips visibility checks,
                // which lets non-public fields be read.
                var access = new DynamicMethod("fieldref_" + name, typeof(V).MakeByRefType(),
                    new[] { typeof(T) }, typeof(NativeAccess).Module, true);
                var il = access.GetILGenerator();
                // Loads the instance, takes the field's address and returns it, so writes through
                // the ref change the object's own field.
                il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                il.Emit(System.Reflection.Emit.OpCodes.Ldflda, field);
                il.Emit(System.Reflection.Emit.OpCodes.Ret);
                cached = access.CreateDelegate(typeof(AccessTools.FieldRef<T, V>));
            }
            Fields[(typeof(T), name, typeof(V))] = cached;
        }
        return (AccessTools.FieldRef<T, V>)cached;
    }

    /// <summary>
    /// The cache key is owner, name and delegate type; the parameter types only steer the first
    /// lookup.
    /// </summary>
    internal static T Method<T>(Type owner, string name, params Type[] parameters) where T : Delegate
    {
        if (!Methods.TryGetValue((owner, name, typeof(T)), out var method))
            Methods[(owner, name, typeof(T))] = method = Target(owner, name, parameters).CreateDelegate(typeof(T));
        return (T)method;
    }

    internal static MethodInfo Target(Type owner, string name, params Type[] parameters)
    {
        // Each level is searched with DeclaredOnly, so the nearest declaring type wins. If no
        // level matches, MissingMethodException is thrown.
        for (var type = owner; type != null; type = type.BaseType)
        {
            var value = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public
                | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
            if (value != null)
                return value;
        }
        throw new MissingMethodException(owner.FullName, name);
    }

    /// <summary>
    /// Walks the base chain the same way as Target. If no level declares the field,
    /// MissingFieldException is thrown.
    /// </summary>
    static FieldInfo ResolveField(Type owner, string name)
    {
        for (var type = owner; type != null; type = type.BaseType)
        {
            var value = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public
                | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (value != null)
                return value;
        }
        throw new MissingFieldException(owner.FullName, name);
    }

    /// <summary>
    /// Compiles a lambda that reads the static field and converts it to V.
    /// </summary>
    internal static Func<V> StaticField<V>(Type owner, string name)
    {
        var field = ResolveField(owner, name);
        return Expression.Lambda<Func<V>>(Expression.Convert(Expression.Field(null, field),
            typeof(V))).Compile();
    }

    /// <summary>
    /// Requires the field's type to be an enum with a member of this exact name, then returns that
    /// member's value as an int.
    /// </summary>
    internal static int EnumFieldValue(Type owner, string fieldName, string value)
    {
        var type = ResolveField(owner, fieldName).FieldType;
        if (!type.IsEnum || !Enum.IsDefined(type, value))
            throw new MissingFieldException(owner.FullName, fieldName + "." + value);
        return Convert.ToInt32(Enum.Parse(type, value));
    }

    /// <summary>
    /// The compiled lambda casts the object to owner before reading the field, so passing an
    /// instance of another type throws.
    /// </summary>
    internal static Func<object, V> ObjectField<V>(Type owner, string name)
    {
        if (!Fields.TryGetValue((owner, name, typeof(Func<object, V>)), out var cached))
        {
            var instance = Expression.Parameter(typeof(object));
            var field = ResolveField(owner, name);
            Fields[(owner, name, typeof(Func<object, V>))] = cached = Expression.Lambda<Func<object, V>>(
                Expression.Convert(Expression.Field(Expression.Convert(instance, owner), field), typeof(V)),
                instance).Compile();
        }
        return (Func<object, V>)cached;
    }

    /// <summary>
    /// Tries a lowercase name property first, then Name, and throws if neither exists.
    /// </summary>
    internal static AssetNameGetter AssetNameGetterForGame()
    {
        var type = typeof(SoftReferenceableAssets.SoftReference<UnityEngine.GameObject>);
        var getter = type.GetProperty("name")?.GetMethod ?? type.GetProperty("Name")?.GetMethod
            ?? throw new MissingMemberException(type.FullName, "name/Name");
        // Binds the getter as an open delegate, so each call supplies the reference it reads.
        return (AssetNameGetter)getter.CreateDelegate(typeof(AssetNameGetter));
    }

    /// <summary>
    /// The peer comes back as object, so callers never have to name the type GetPeer returns.
    /// </summary>
    internal static Func<ZDOMan, long, object> PeerGetter()
    {
        var manager = Expression.Parameter(typeof(ZDOMan));
        var peer = Expression.Parameter(typeof(long));
        var method = Target(typeof(ZDOMan), "GetPeer", typeof(long));
        return Expression.Lambda<Func<ZDOMan, long, object>>(
            Expression.Convert(Expression.Call(manager, method, peer), typeof(object)), manager, peer).Compile();
    }

    /// <summary>
    /// Looks up the (uint, ushort, float) constructor of the given type; each call of the delegate
    /// builds a new boxed instance.
    /// </summary>
    internal static Func<uint, ushort, float, object> PeerInfo(Type type)
    {
        var data = Expression.Parameter(typeof(uint));
        var owner = Expression.Parameter(typeof(ushort));
        var time = Expression.Parameter(typeof(float));
        var constructor = type.GetConstructor(new[] { typeof(uint), typeof(ushort), typeof(float) })
            ?? throw new MissingMethodException(type.FullName, ".ctor");
        return Expression.Lambda<Func<uint, ushort, float, object>>(
            Expression.Convert(Expression.New(constructor, data, owner, time), typeof(object)), data, owner, time)
            .Compile();
    }

    internal delegate string AssetNameGetter(ref SoftReferenceableAssets.SoftReference<UnityEngine.GameObject> reference);
}
