/*
 * Caches per-prefab info keyed by the stable hash of the prefab name, and maps every GameObject in
 * a known prefab hierarchy to that shared info. Component lookups on those objects then go through
 * the PrefabInfo caches, while any other object falls back to plain Unity calls. Entries are
 * resolved lazily from ZNetScene, and the whole cache is discarded whenever the scene instance
 * changes. Solidity and collision bounds are computed once per prefab and kept.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeimKit.Core.Prefabs;

internal sealed class PrefabRegistry {
    internal static PrefabRegistry Current { get; } = new();
    /// <summary>
    /// Upper limit on hash entries. Both TryGet and Entry throw when it is reached.
    /// </summary>
    internal const int Capacity = 65536;
    private readonly Dictionary<int, PrefabInfo> _prefabs = new();
    private readonly Dictionary<GameObject, PrefabInfo> _objects = new();
    private ZNetScene _scene;
    internal PrefabCatalog<T> Catalog<T>(string name) => new(this, name);
    internal GameObject Prefab(int hash) => TryGet(hash, out var info) ? info.Prefab : null;
    /// <summary>
    /// Hashes the name with GetStableHashCode, the same key Observe uses.
    /// </summary>
    internal GameObject Prefab(string name) => Prefab(name.GetStableHashCode());
    internal PrefabInfo Get(int hash) {
        return TryGet(hash, out var info)
            ? info
            : throw new InvalidOperationException("Native prefab is unavailable: " + hash);
    }
    internal bool TryGet(int hash, out PrefabInfo info) {
        // A different scene instance, including a null one, empties both maps first. With a null
        // scene the lookup below yields no prefab and TryGet returns false.
        if(!ReferenceEquals(_scene, ZNetScene.instance)) { Clear(); _scene = ZNetScene.instance; }
        // A cached entry counts only while its prefab is non-null. Destroyed Unity objects compare
        // equal to null, so stale entries are re-resolved from the scene.
        if(_prefabs.TryGetValue(hash, out info) && info.Prefab != null) return true;
        GameObject prefab = _scene?.GetPrefab(hash);
        if(prefab == null) { info = null; return false; }
        if(_prefabs.Count >= Capacity)
            throw new InvalidOperationException("Shared prefab classification capacity exceeded.");
        info = Entry(hash); info.Prefab = prefab; Register(prefab, info); return true;
    }
    internal PrefabInfo Entry(int hash) {
        if(!_prefabs.TryGetValue(hash, out var info)) {
            if(_prefabs.Count >= Capacity)
                throw new InvalidOperationException("Shared prefab classification capacity exceeded.");
            // An entry can exist before its prefab is known; TryGet or Observe assigns the prefab
            // later.
            _prefabs.Add(hash, info = new(null));
        }
        return info;
    }
    internal void Observe(GameObject prefab) {
        // The check is per object, so an object already registered, for example as a child of
        // another prefab, keeps its earlier info.
        if(_objects.ContainsKey(prefab)) return;
        PrefabInfo info = Entry(prefab.name.GetStableHashCode());
        info.Prefab = prefab; Register(prefab, info);
    }
    private void Register(GameObject obj, PrefabInfo info) {
        _objects[obj] = info;
        // Every descendant is registered under the same info, so lookups on child objects also hit
        // the prefab's cache.
        foreach(Transform child in obj.transform) Register(child.gameObject, info);
    }
    internal static T Component<T>(GameObject obj) where T : Component {
        if(obj == null) return null;
        return Current._objects.TryGetValue(obj, out var info)
            ? info.Component<T>(obj)
            : obj.GetComponent<T>();
    }
    internal static T Component<T>(Component obj) where T : Component =>
        Component<T>(obj == null ? null : obj.gameObject);
    internal static T[] Children<T>(GameObject obj, bool inactive = false) where T : Component =>
        Current._objects.TryGetValue(obj, out var info)
            ? info.Children<T>(obj, inactive)
            : obj.GetComponentsInChildren<T>(inactive);
    internal static T[] Children<T>(Component obj, bool inactive = false) where T : Component =>
        Children<T>(obj.gameObject, inactive);
    internal static T[] Components<T>(Component obj) where T : Component {
        GameObject root = obj.gameObject;
        return Current._objects.TryGetValue(root, out var info)
            ? info.Components<T>(root)
            : root.GetComponents<T>();
    }
    /// <summary>
    /// Get throws when the hash cannot be resolved. The result is true if any enabled non-trigger
    /// collider exists, inactive children included. SolidRead is set before the scan, so the answer
    /// is fixed after the first call.
    /// </summary>
    internal bool Solid(int hash) {
        PrefabInfo info = Get(hash);
        if(!info.SolidRead) {
            info.SolidRead = true;
            foreach(var collider in info.Children<Collider>(info.Prefab, true))
                if(collider.enabled && !collider.isTrigger) { info.Solid = true; break; }
        }
        return info.Solid;
    }
    /// <summary>
    /// The cache key is the object's name hash, so obj must carry a resolvable prefab name. A null
    /// result is cached too, because BoundsRead is set either way.
    /// </summary>
    internal Bounds? Bounds(GameObject obj) {
        PrefabInfo info = Get(obj.name.GetStableHashCode());
        if(!info.BoundsRead) { info.BoundsRead = true; info.Bounds = PrefabCollisionBounds.Read(obj); }
        return info.Bounds;
    }
    internal void Clear() { _prefabs.Clear(); _objects.Clear(); _scene = null; }
}
