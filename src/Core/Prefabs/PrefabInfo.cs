/*
 * Caches, per prefab, the component lookups made on it or on its child objects. Entries are keyed
 * by object and component type, and child lists also by the inactive flag. It also holds the
 * metadata dictionary that PrefabCatalog stores values in. Each lookup runs once per key, and
 * later calls return the stored result.
 */
namespace HeimKit.Core.Prefabs;

using System;
using System.Collections.Generic;

/// <summary>Finished, lifetime cache for one registered original prefab.</summary>
internal sealed class PrefabInfo
{
    internal PrefabInfo(UnityEngine.GameObject prefab) { Prefab = prefab; }
    internal UnityEngine.GameObject Prefab;
    internal bool BoundsRead, SolidRead, Solid;
    internal UnityEngine.Bounds? Bounds;
    internal string Name => Prefab.name;
    internal readonly Dictionary<(string, Type), object> Metadata = new();
    private readonly Dictionary<(UnityEngine.GameObject, Type), object> _components = new();
    private readonly Dictionary<(UnityEngine.GameObject, Type, bool), object> _children = new();
    private readonly Dictionary<(UnityEngine.GameObject, Type), object> _all = new();

    internal T Component<T>(UnityEngine.GameObject obj) where T : UnityEngine.Component
    {
        var key = (obj, typeof(T));
        // A missing component is stored as null and is not looked up again.
        if (!_components.TryGetValue(key, out var value)) _components[key] = value = obj.GetComponent<T>();
        return (T)value!;
    }

    internal T[] Children<T>(UnityEngine.GameObject obj, bool inactive) where T : UnityEngine.Component
    {
        var key = (obj, typeof(T), inactive);
        // The same array instance is returned on every call, so a change made to it is seen by
        // every later caller.
        if (!_children.TryGetValue(key, out var value)) _children[key] = value = obj.GetComponentsInChildren<T>(inactive);
        return (T[])value;
    }

    /// <summary>Returns the cached root component. Treat the result as read-only.</summary>
    internal T Component<T>() where T : UnityEngine.Component => Component<T>(Prefab);

    internal T[] Components<T>(UnityEngine.GameObject obj) where T : UnityEngine.Component
    {
        var key = (obj, typeof(T));
        // Like Children, this returns one shared array per key.
        if (!_all.TryGetValue(key, out var value)) _all[key] = value = obj.GetComponents<T>();
        return (T[])value;
    }
}
