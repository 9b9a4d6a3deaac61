using System.Collections.Generic;
using UnityEngine;

namespace HeimKit.Core.Prefabs;

// Bundles a prefab with cached facts about it: its name, whether it is solid, and its bounds.
internal sealed class PrefabInfo
{
    /// <summary>
    /// Prefab must be non-null for Name and the parameterless Component overload, which both read
    /// it directly.
    /// </summary>
    internal GameObject Prefab;
    internal string Name { get { return Prefab.name; } }

    /// <summary>
    /// BoundsRead and SolidRead record whether Bounds and Solid have been computed, so a false
    /// Solid or null Bounds is not mistaken for "not yet read".
    /// </summary>
    internal bool BoundsRead, SolidRead, Solid;
    internal Bounds? Bounds;

    // Arbitrary per-prefab data, keyed by name and type.
    internal readonly Dictionary<(string Key, System.Type Type), object> Metadata = new Dictionary<(string, System.Type), object>();

    // Component lookups traverse the hierarchy, so results are memoized per (object, type)
    // and reused by later calls.
    private readonly Dictionary<(GameObject, System.Type), object> _components =
        new Dictionary<(GameObject, System.Type), object>();
    /// <summary>
    /// The inactive flag is part of the key because including inactive children can return a
    /// different set for the same object and type.
    /// </summary>
    private readonly Dictionary<(GameObject, System.Type, bool), object> _children =
        new Dictionary<(GameObject, System.Type, bool), object>();
    private readonly Dictionary<(GameObject, System.Type), object> _all =
        new Dictionary<(GameObject, System.Type), object>();

    internal PrefabInfo(GameObject prefab) { Prefab = prefab; }

    internal T Component<T>(GameObject obj) where T : Component
    {
        var key = (obj, typeof(T));
        // A null result is cached too, so a missing component is looked up only once per object
        // and type.
        if (!_components.TryGetValue(key, out var cached)) _components[key] = cached = obj.GetComponent<T>();
        return (T)cached;
    }
    internal T[] Children<T>(GameObject obj, bool inactive) where T : Component
    {
        var key = (obj, typeof(T), inactive);
        // The cached array is returned as is, so a caller that changes it changes what later calls
        // see.
        if (!_children.TryGetValue(key, out var cached)) _children[key] = cached = obj.GetComponentsInChildren<T>(inactive);
        return (T[])cached;
    }
    internal T Component<T>() where T : Component { return Component<T>(Prefab); }
    internal T[] Components<T>(GameObject obj) where T : Component
    {
        var key = (obj, typeof(T));
        if (!_all.TryGetValue(key, out var cached)) _all[key] = cached = obj.GetComponents<T>();
        return (T[])cached;
    }
}
