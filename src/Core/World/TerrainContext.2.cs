/*
 * Keeps terrain-bearing world records resident around a point so that automation only proceeds
 * once their height and paint changes are loaded. Prepare filters a caller-supplied record list to
 * a square around the point and classifies each prefab as terrain when it has a TerrainComp or
 * TerrainModifier, caching the answer. It then retains the record with a timestamp, makes sure an
 * instance exists and checks that its compiler is initialized on the right heightmap, reporting a
 * wait reason when it is not. A Harmony prefix on ZNetScene's CreateObjects and RemoveObjects,
 * installed by the first consumer and removed by the last, appends every live consumer's retained
 * records to the near-object list. Retained records expire ten seconds after their last Include,
 * with expiry checked at most once per second.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using UnityEngine;

namespace HeimKit.Core.World;

/// <summary>Complete patched terrain stream available to automation.</summary>
internal sealed class TerrainContext : IDisposable
{
    /// <summary>
    /// Every undisposed instance; the hooks exist exactly while this list is non-empty.
    /// </summary>
    private static readonly List<TerrainContext> Consumers = new();
    private static readonly Harmony Hooks = new("heimkit.world_terrain_context");
    /// <summary>
    /// Shared scratch set for Instances, cleared before and after use so it holds nothing between
    /// calls.
    /// </summary>
    private static readonly HashSet<ZDOID> InstanceIds = new();
    /// <summary>
    /// Reading two accessor fields forces the static initializer of Accessors, which binds every
    /// native member at once; any binding failure then surfaces wrapped by ValidateNative.
    /// </summary>
    internal static void CheckCompatibility()
    {
        ValidateNative(() => { _ = Accessors.PopulateZones; _ = Accessors.PaintMask; });
    }
    internal static void ValidateNative(Action resolve)
    {
        try { resolve(); }
        catch (Exception exception) { throw new MissingMemberException("Native terrain context APIs.", exception); }
    }
    public string WaitReason { get; private set; }
    public ZDOID WaitObject { get; private set; }
    /// <summary>
    /// Records kept alive by id, paired with the time they were last included; Include caps this at
    /// 8192 entries.
    /// </summary>
    private readonly Dictionary<ZDOID, (ZDO Record, float Seen)> _retained = new();
    private readonly ZDOMan _world = ZDOMan.instance;
    /// <summary>
    /// Per-prefab answer to whether it carries terrain components; Prepare adds entries only while
    /// it holds fewer than 4096.
    /// </summary>
    private readonly PrefabCatalog<bool> _terrainDefinitions = PrefabRegistry.Current.Catalog<bool>("Terrain");
    /// <summary>
    /// Earliest time Prune scans again; it starts at zero, so the first call always scans.
    /// </summary>
    private float _nextPrune;
    /// <summary>
    /// Buffer for ids to drop, since entries cannot be removed from _retained while enumerating it.
    /// </summary>
    private readonly List<ZDOID> _expired = new();
    public TerrainContext()
    {
        CheckCompatibility();
        // Only the first consumer patches; on failure every patch under this Harmony id is undone
        // and the exception propagates before this instance is registered.
        if (Consumers.Count == 0)
        {
            try
            {
                foreach (string method in new[] { "CreateObjects", "RemoveObjects" })
                    Hooks.Patch(AccessTools.Method(typeof(ZNetScene), method), new HarmonyMethod(typeof(TerrainContext), nameof(Instances)));
            }
            catch { Hooks.UnpatchSelf(); throw; }
        }
        Consumers.Add(this);
    }
    /// <summary>Creates resident terrain stream and rejects an incomplete paint/modifier update.</summary>
    public bool Prepare(Vector3 point, IReadOnlyList<ZDO> scope, float now, float radius = 12f)
    {
        // Reset first so an early false without a Wait call leaves no stale reason from a previous
        // call.
        WaitReason = null;
        WaitObject = ZDOID.None;
        Prune(now);
        // These early returns give false with no wait reason set.
        if (!ZoneSystem.instance.LocationsGenerated || Character.InInterior(point)) return false;
        // Creates the local zones around the point before the heightmap and zone-loaded checks,
        // which would otherwise fail for zones not yet built.
        Accessors.PopulateZones(ZoneSystem.instance, point);
        if (Heightmap.FindHeightmap(point) == null || !ZoneSystem.instance.IsZoneLoaded(point)) return false;
        for (int i = 0; i < scope.Count; i++)
        {
            var record = scope[i];
            var position = record.GetPosition();
            // Square filter of half-width 64 plus radius: with the default 12, a record 70 units
            // away on x is kept and one 77 units away is skipped.
            if (Math.Abs(position.x - point.x) > 64f + radius || Math.Abs(position.z - point.z) > 64f + radius) continue;
            int prefab = record.GetPrefab();
            // On a cache miss the prefab is resolved; prefabs the registry cannot resolve are
            // skipped and not cached.
            if (!_terrainDefinitions.TryGetValue(prefab, out bool terrain))
            {
                var definition = PrefabRegistry.Current.Prefab(prefab);
                if (definition == null) continue;
                terrain = PrefabRegistry.Component<TerrainComp>(definition) != null || PrefabRegistry.Component<TerrainModifier>(definition) != null;
                // Past 4096 cached prefabs the answer is still used, just not stored.
                if (_terrainDefinitions.Count < 4096) _terrainDefinitions[prefab] = terrain;
            }
            if (!terrain) continue;
            var touchedMap = Heightmap.FindHeightmap(position);
            // A single terrain record whose heightmap is missing, lacks a paint mask or has a
            // queued rebuild aborts the whole scan.
            if (touchedMap == null || touchedMap.GetPaintMask() == null || touchedMap.HaveQueuedRebuild()) return Wait(record, "terrain_heightmap_unavailable");
            // A full retention set returns false without a wait reason.
            if (!Include(record, now)) return false;
            var instance = ZNetScene.instance.FindInstance(record);
            // The instance is created directly when the scene has not spawned it yet; if that
            // still yields nothing, Prepare fails without a reason.
            if (instance == null) { Accessors.CreateObject(ZNetScene.instance, record); instance = ZNetScene.instance.FindInstance(record); }
            if (instance == null) return false;
            var compiler = instance.GetComponent<TerrainComp>();
            if (compiler != null)
            {
                if (!instance.IsValid() || instance.GetZDO() != record) return Wait(record, "terrain_compiler_record_unavailable");
                // Awake is invoked only when the compiler is neither initialized nor bound to a
                // heightmap, so it is not run on a half-set-up compiler twice.
                if (!Accessors.Initialized(compiler) && Accessors.CompilerMap(compiler) is null) Accessors.CompilerAwake(compiler);
                if (!CompilerInitialized(compiler)) return Wait(record, "terrain_compiler_uninitialized");
                // The compiler must be bound to the same heightmap object found at the record's
                // position.
                if (!ReferenceEquals(Accessors.CompilerMap(compiler), touchedMap)) return Wait(record, "terrain_compiler_heightmap_changed");
                Accessors.CheckLoad(compiler);
            }
        }
        // Every record passed, so the result depends only on no rebuild being queued within radius
        // of the point.
        return !Heightmap.HaveQueuedRebuild(point, radius);
    }
    /// <summary>
    /// True only when the initialized flag is set, a heightmap is bound and all five data arrays
    /// are non-null and non-empty.
    /// </summary>
    internal static bool CompilerInitialized(TerrainComp compiler)
    {
        return Accessors.Initialized(compiler) && Accessors.CompilerMap(compiler) is not null
            && Accessors.ModifiedHeight(compiler)?.Length > 0 && Accessors.LevelDelta(compiler)?.Length > 0
            && Accessors.SmoothDelta(compiler)?.Length > 0 && Accessors.ModifiedPaint(compiler)?.Length > 0
            && Accessors.PaintMask(compiler)?.Length > 0;
    }
    /// <summary>
    /// Returns false so callers can write return Wait(...) and leave the blocking record and reason
    /// for inspection.
    /// </summary>
    private bool Wait(ZDO record, string reason)
    {
        WaitObject = record.m_uid;
        WaitReason = reason;
        return false;
    }
    /// <summary>Retains an impact record while capacity allows.</summary>
    public bool Include(ZDO record, float now)
    {
        // New ids are refused at 8192 entries; ids already retained just get their timestamp
        // refreshed.
        if (_retained.Count >= 8192 && !_retained.ContainsKey(record.m_uid)) return false;
        _retained[record.m_uid] = (record, now);
        return true;
    }
    /// <summary>
    /// Runs before the scene's own handling and appends retained records to the near list it
    /// receives.
    /// </summary>
    private static void Instances(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        bool active = false;
        // Only consumers tied to the current ZDOMan with retained records count, and each is
        // pruned first so expired records are not re-added.
        foreach (var consumer in Consumers)
            if (ReferenceEquals(consumer._world, ZDOMan.instance) && consumer._retained.Count > 0)
            { consumer.Prune(Time.unscaledTime); active |= consumer._retained.Count > 0; }
        if (!active) return;
        // Seeded with the ids already present, so retained records are appended only once even
        // when several consumers hold them.
        var ids = InstanceIds; ids.Clear();
        foreach (var record in currentNearObjects) ids.Add(record.m_uid);
        foreach (var consumer in Consumers)
            if (ReferenceEquals(consumer._world, ZDOMan.instance))
                foreach (var entry in consumer._retained)
                    if (entry.Value.Record.IsValid() && entry.Value.Record.m_uid == entry.Key && ids.Add(entry.Key))
                        currentNearObjects.Add(entry.Value.Record);
        ids.Clear();
    }
    private void Prune(float now)
    {
        if (now < _nextPrune) return;
        _nextPrune = now + 1f;
        _expired.Clear();
        foreach (var entry in _retained)
            if (now - entry.Value.Seen > 10f || !entry.Value.Record.IsValid() || entry.Value.Record.m_uid != entry.Key) _expired.Add(entry.Key);
        foreach (var id in _expired) _retained.Remove(id);
        _expired.Clear();
    }
    /// <summary>
    /// Drops retained records but keeps this consumer registered and the hooks installed.
    /// </summary>
    public void Clear() => _retained.Clear();
    public void Dispose()
    {
        Consumers.Remove(this);
        _retained.Clear();
        if (Consumers.Count == 0) Hooks.UnpatchSelf();
    }
    private static class Accessors
    {
        internal static readonly Func<ZoneSystem, Vector3, bool> PopulateZones =
            NativeAccess.Method<Func<ZoneSystem, Vector3, bool>>(typeof(ZoneSystem), "CreateLocalZones", typeof(Vector3));
        internal static readonly Func<ZNetScene, ZDO, GameObject> CreateObject =
            NativeAccess.Method<Func<ZNetScene, ZDO, GameObject>>(typeof(ZNetScene), "CreateObject", typeof(ZDO));
        internal static readonly Action<TerrainComp> CheckLoad = NativeAccess.Method<Action<TerrainComp>>(typeof(TerrainComp), "CheckLoad");
        internal static readonly Action<TerrainComp> CompilerAwake = NativeAccess.Method<Action<TerrainComp>>(typeof(TerrainComp), "Awake");
        internal static readonly AccessTools.FieldRef<TerrainComp, bool> Initialized =
            NativeAccess.Field<TerrainComp, bool>("m_initialized");
        internal static readonly AccessTools.FieldRef<TerrainComp, Heightmap> CompilerMap =
            NativeAccess.Field<TerrainComp, Heightmap>("m_hmap");
        internal static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight =
            NativeAccess.Field<TerrainComp, bool[]>("m_modifiedHeight");
        internal static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta = NativeAccess.Field<TerrainComp, float[]>("m_levelDelta");
        internal static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta = NativeAccess.Field<TerrainComp, float[]>("m_smoothDelta");
        internal static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint =
            NativeAccess.Field<TerrainComp, bool[]>("m_modifiedPaint");
        internal static readonly AccessTools.FieldRef<TerrainComp, Color[]> PaintMask =
            NativeAccess.Field<TerrainComp, Color[]>("m_paintMask");
    }
}
