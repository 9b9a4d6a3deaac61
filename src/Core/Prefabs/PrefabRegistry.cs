/*
 * Keeps one shared record per prefab, keyed by the stable hash of the prefab name, and maps the
 * prefab GameObject and each of its descendants to that record so component lookups can go through
 * it. Prefabs come lazily from the current ZNetScene. Most lookups first call EnsureScene, which
 * empties both maps when ZNetScene.instance becomes a different object, so records never outlive
 * the scene that supplied them. PrefabAssetRequest drives one soft-referenced asset load across
 * repeated polls and holds the reference until Dispose releases it. PrefabCollisionBounds merges
 * non-trigger colliders into one box in the prefab's local space, and Bounds caches that box per
 * record.
 */
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using UnityEngine;

namespace HeimKit.Core.Prefabs;

using ClassificationMap = Dictionary<int, PrefabInfo>;
using ObjectMap = Dictionary<GameObject, PrefabInfo>;

internal sealed class PrefabRegistry
{
    /// <summary>
    /// Upper limit on hash records; TryGet and Entry throw InvalidOperationException once this many
    /// exist rather than growing the table.
    /// </summary>
    internal const int Capacity = 65_536;
    /// <summary>
    /// Single shared instance; the static Component, Children and Components helpers read its
    /// object map directly, without calling EnsureScene.
    /// </summary>
    internal static PrefabRegistry Current { get; } = new();
    /// <summary>
    /// An entry here may still have a null Prefab when Entry created it; TryKnown and TryGet treat
    /// such a placeholder as absent.
    /// </summary>
    private readonly ClassificationMap _prefabs = [];
    /// <summary>
    /// Holds the prefab root and every descendant, all pointing at the root's record.
    /// </summary>
    private readonly ObjectMap _objects = [];
    private ZNetScene? _scene;
    /// <summary>
    /// Compared by reference so Unity's overloaded equality plays no part; any change of instance,
    /// including to null, clears both maps before the new instance is stored.
    /// </summary>
    private void EnsureScene() { if (!ReferenceEquals(_scene, ZNetScene.instance)) { Clear(); _scene = ZNetScene.instance; } }

    /// <summary>
    /// Builds a new catalog bound to this registry on every call; nothing is cached here.
    /// </summary>
    internal PrefabCatalog<T> Catalog<T>(string name) => new(this, name);
    internal GameObject? Prefab(int hash) => TryGet(hash, out var info) ? info.Prefab : null;
    /// <summary>
    /// The name is hashed with GetStableHashCode and then follows the hash path, so an unknown name
    /// gives null rather than an exception.
    /// </summary>
    internal GameObject? Prefab(string name) => Prefab(name.GetStableHashCode());
    /// <summary>
    /// Reads only the cache and never asks the scene, so a prefab not yet resolved by TryGet or
    /// Observe reports false; a destroyed prefab also counts as absent through Unity's null check.
    /// </summary>
    internal bool TryKnown(int hash, out PrefabInfo info)
    {
        EnsureScene();
        return _prefabs.TryGetValue(hash, out info!) && info.Prefab != null;
    }
    /// <summary>
    /// Throwing form of TryGet for callers that need the prefab to exist.
    /// </summary>
    internal PrefabInfo Get(int hash)
    {
        if (TryGet(hash, out var info)) return info;
        throw new InvalidOperationException("Native prefab is unavailable: " + hash);
    }
    /// <summary>
    /// A cached record with a live prefab is returned at once; otherwise the scene is asked. On
    /// success it reuses any placeholder that Entry made for the hash, so metadata attached before
    /// resolution stays. For example, Entry(h) followed by TryGet(h) fills in the Prefab of that
    /// same record and registers its hierarchy.
    /// </summary>
    internal bool TryGet(int hash, out PrefabInfo info)
    {
        EnsureScene();
        if (_prefabs.TryGetValue(hash, out info!) && info.Prefab != null) return true;
        var prefab = _scene?.GetPrefab(hash);
        if (prefab == null) { info = null!; return false; }
        // Resolution stops with an exception once Capacity records exist.
        if (_prefabs.Count >= Capacity)
            throw new InvalidOperationException("Shared prefab classification capacity exceeded.");
        info = Entry(hash);
        info.Prefab = prefab;
        Register(prefab, info);
        return true;
    }
    /// <summary>
    /// Returns the record for a hash whether or not its prefab is resolved, creating an empty
    /// placeholder when none exists.
    /// </summary>
    internal PrefabInfo Entry(int hash)
    {
        EnsureScene();
        if (!_prefabs.TryGetValue(hash, out var info))
        {
            if (_prefabs.Count >= Capacity)
                throw new InvalidOperationException("Shared prefab classification capacity exceeded.");
            _prefabs.Add(hash, info = new(null));
        }
        return info;
    }
    /// <summary>
    /// Registers a prefab passed in directly, under its name hash; an object already in the object
    /// map is skipped, so observing it again changes nothing.
    /// </summary>
    internal void Observe(GameObject prefab)
    {
        EnsureScene();
        if (_objects.ContainsKey(prefab)) return;
        var info = Entry(prefab.name.GetStableHashCode());
        info.Prefab = prefab;
        Register(prefab, info);
    }
    /// <summary>
    /// Metadata is keyed by name and requested type together, so one name stored under two types
    /// gives two separate values; the prefab is never resolved here.
    /// </summary>
    internal bool TryMetadata<T>(string name, int hash, out T value)
    {
        EnsureScene();
        if (_prefabs.TryGetValue(hash, out var info) &&
            info.Metadata.TryGetValue((name, typeof(T)), out var raw))
        {
            value = (T)raw;
            return true;
        }
        value = default!;
        return false;
    }
    /// <summary>
    /// Recursive walk over transform children, so every descendant maps to the same record; an
    /// object registered again takes the newer record.
    /// </summary>
    private void Register(GameObject obj, PrefabInfo info)
    {
        _objects[obj] = info;
        foreach (Transform child in obj.transform) Register(child.gameObject, info);
    }
    /// <summary>
    /// Registered objects go through their record's component lookup; unregistered ones fall back
    /// to GetComponent, and null or destroyed objects return null.
    /// </summary>
    internal static T? Component<T>(GameObject? obj) where T : UnityEngine.Component
    {
        if (obj == null) return null;
        return Current._objects.TryGetValue(obj, out var info) ? info.Component<T>(obj) : obj.GetComponent<T>();
    }
    internal static T? Component<T>(UnityEngine.Component? obj) where T : UnityEngine.Component
        => Component<T>(obj == null ? null : obj.gameObject);
    /// <summary>
    /// Registered objects use their record's lookup; anything else calls GetComponentsInChildren
    /// with the same inactive flag.
    /// </summary>
    internal static T[] Children<T>(GameObject obj, bool inactive = false) where T : UnityEngine.Component
        => Current._objects.TryGetValue(obj, out var info) ? info.Children<T>(obj, inactive) : obj.GetComponentsInChildren<T>(inactive);
    internal static T[] Children<T>(UnityEngine.Component obj, bool inactive = false) where T : UnityEngine.Component
        => Children<T>(obj.gameObject, inactive);
    internal static T[] Components<T>(UnityEngine.Component obj) where T : UnityEngine.Component
    {
        var go = obj.gameObject;
        return Current._objects.TryGetValue(go, out var info) ? info.Components<T>(go) : go.GetComponents<T>();
    }
    /// <summary>
    /// Worked out once per record and cached through SolidRead: true when any enabled, non-trigger
    /// collider exists anywhere in the hierarchy, inactive children included. Get throws when the
    /// prefab cannot be resolved.
    /// </summary>
    internal bool Solid(int hash)
    {
        var info = Get(hash);
        if (!info.SolidRead)
        {
            info.SolidRead = true;
            foreach (var collider in info.Children<Collider>(info.Prefab!, true))
                if (collider.enabled && !collider.isTrigger) { info.Solid = true; break; }
        }
        return info.Solid;
    }
    /// <summary>
    /// Looks up the record by the object's name hash and caches the first result of
    /// PrefabCollisionBounds.Read, even a null result, which is then never recomputed.
    /// </summary>
    internal Bounds? Bounds(GameObject obj)
    {
        var info = Get(obj.name.GetStableHashCode());
        if (!info.BoundsRead) { info.BoundsRead = true; info.Bounds = PrefabCollisionBounds.Read(obj); }
        return info.Bounds;
    }
    internal void Clear() { _prefabs.Clear(); _objects.Clear(); _scene = null; }
}

/// <summary>
/// Handles one soft-reference load at a time. TryGet returns false while waiting and true once
/// settled, with LastOutcome giving the reason. The optional delegates replace the reference's own
/// IsValid, LoadAsync, IsLoaded, IsLoading, Asset and Release.
/// </summary>
internal sealed class PrefabAssetRequest : IDisposable
{
    private SoftReferenceableAssets.SoftReference<GameObject> _reference;
    private bool _held;
    private float _started;
    internal string LastOutcome { get; private set; } = "none";
    private readonly Func<SoftReferenceableAssets.SoftReference<GameObject>, bool>? _valid, _loaded, _loading;
    private readonly Action<SoftReferenceableAssets.SoftReference<GameObject>>? _start, _release;
    private readonly Func<SoftReferenceableAssets.SoftReference<GameObject>, GameObject?>? _read;
    internal static string AssetName(ref SoftReferenceableAssets.SoftReference<GameObject> reference) => NameAccessor.Read(ref reference);
    private static class NameAccessor { internal static readonly NativeAccess.AssetNameGetter Read = NativeAccess.AssetNameGetterForGame(); }
    internal PrefabAssetRequest() { }
    internal PrefabAssetRequest(Func<SoftReferenceableAssets.SoftReference<GameObject>, bool> valid, Action<SoftReferenceableAssets.SoftReference<GameObject>> start,
        Func<SoftReferenceableAssets.SoftReference<GameObject>, bool> loaded, Func<SoftReferenceableAssets.SoftReference<GameObject>, bool> loading,
        Func<SoftReferenceableAssets.SoftReference<GameObject>, GameObject?> read, Action<SoftReferenceableAssets.SoftReference<GameObject>> release)
        => (_valid, _start, _loaded, _loading, _read, _release) = (valid, start, loaded, loading, read, release);
    /// <summary>
    /// True from the start of a load until Dispose releases it; a finished load stays held.
    /// </summary>
    internal bool Pending => _held;
    internal float LastWaitSeconds { get; private set; }
    /// <summary>
    /// Polled with the same reference until it returns true. A settled result leaves a loaded
    /// reference held, so a later call with that reference returns the asset again, and the caller
    /// must Dispose to release it.
    /// </summary>
    internal bool TryGet(SoftReferenceableAssets.SoftReference<GameObject> reference, float now, out GameObject? asset, string? subject = null)
    {
        asset = null;
        // Asking for a different reference releases the held load first, so only one load is ever
        // held.
        if (_held && !_reference.Equals(reference)) Dispose();
        if (!_held)
        {
            LastWaitSeconds = 0;
            // An invalid reference counts as settled, with a null asset and no load started.
            if (!(_valid?.Invoke(reference) ?? reference.IsValid)) { LastOutcome = "unavailable"; return true; }
            _reference = reference; _started = now;
            using (PerformanceStages.Measure("HeimKit", "asset_async_start", subject: subject))
            {
                // Marked held before starting, so Dispose in the catch releases a start that
                // threw; the exception is then rethrown.
                _held = true;
                try { if (_start == null) _reference.LoadAsync(); else _start(_reference); }
                catch { Dispose(); throw; }
            }
            LastWaitSeconds = 0; LastOutcome = "loading";
            return false;
        }
        // Clamped at zero; for example, starting at 10 and polling at 25 gives 15 seconds.
        LastWaitSeconds = Math.Max(0, now - _started);
        if (_loaded?.Invoke(_reference) ?? _reference.IsLoaded)
        {
            asset = _read == null ? _reference.Asset : _read(_reference);
            LastOutcome = asset != null ? "ready" : "empty";
            return true;
        }
        // Keeps waiting only while still loading, the clock has not gone backwards, and under 120
        // seconds have passed.
        if ((_loading?.Invoke(_reference) ?? _reference.IsLoading) && now >= _started && LastWaitSeconds < 120) return false;
        // For example, starting at 50 and polling at 5 gives clock_reset; a load that stopped
        // loading without finishing gives failed.
        LastOutcome = now < _started ? "clock_reset" : LastWaitSeconds >= 120 ? "timeout" : "failed";
        return true;
    }
    /// <summary>
    /// Does nothing when nothing is held. The flag clears before release, and the reference is
    /// reset in the finally, so a throwing release still leaves the request empty.
    /// </summary>
    public void Dispose()
    {
        if (!_held) return;
        _held = false;
        try { if (_release == null) _reference.Release(); else _release(_reference); }
        finally { _reference = default; }
    }
}

/// <summary>
/// Works out a prefab-space box for solid colliders; an unsupported collider kind makes the whole
/// result null.
/// </summary>
internal static class PrefabCollisionBounds
{
    public static Bounds? Read(GameObject prefab)
    {
        // Starting from a zero-size box at the origin means the result always contains the
        // prefab's own origin.
        var result = new Bounds(Vector3.zero, Vector3.zero);
        // Inactive objects and disabled colliders are included; only triggers are skipped.
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            if (collider.isTrigger) continue;
            Bounds local;
            switch (collider)
            {
                case BoxCollider box: local = new(box.center, box.size); break;
                case SphereCollider sphere: local = new(sphere.center, Vector3.one * sphere.radius * 2); break;
                case CapsuleCollider capsule:
                    // Every axis starts at the diameter, then the capsule's axis (0 x, 1 y, 2 z)
                    // takes the height, never less than the diameter: radius 0.5 with height 3 on
                    // y gives (1, 3, 1), and height 0.6 gives (1, 1, 1).
                    var size = Vector3.one * capsule.radius * 2;
                    size[capsule.direction] = Math.Max(capsule.height, capsule.radius * 2); local = new(capsule.center, size); break;
                case MeshCollider meshCollider when meshCollider.sharedMesh != null: local = meshCollider.sharedMesh.bounds; break;
                // Any other collider type, or a mesh collider without a mesh, gives null for the
                // whole prefab.
                default: return null;
            }
            // Each of the eight corners goes from collider space to world space and back into
            // prefab space, so rotation and scale are applied and the result stays axis-aligned in
            // the prefab's frame.
            Corners(local, corner => result.Encapsulate(prefab.transform.InverseTransformPoint(collider.transform.TransformPoint(corner))));
        }
        return result;
    }
    public static void Corners(Bounds bounds, Action<Vector3> visit) { for (var i = 0; i < 8; i++) visit(Corner(bounds, i)); }
    /// <summary>
    /// Bits 0, 1 and 2 of i choose max over min for x, y and z; i = 5 (binary 101) gives (max.x,
    /// min.y, max.z).
    /// </summary>
    public static Vector3 Corner(Bounds bounds, int i) => new((i & 1) == 0 ? bounds.min.x : bounds.max.x,
        (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z);
}
