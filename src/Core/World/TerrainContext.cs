/*
 * Readies the terrain under a point. Prepare loads the local zones, then retains and instantiates
 * terrain-modifying records near the point and forces their TerrainComp to finish loading, or
 * records why it must wait. All live instances share Harmony prefixes on ZNetScene, which the
 * first constructor installs and the last Dispose removes. These prefixes append retained records
 * to the scene's near-object list. They also hold back uncreated TerrainComp records from creation
 * batches until their heightmap is usable.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using UnityEngine;

namespace HeimKit.Core.World;

internal sealed class TerrainContext : IDisposable
{
    /// <summary>
    /// Every live instance; the hooks stay installed while this list is non-empty.
    /// </summary>
    private static readonly List<TerrainContext> Consumers = new();
    private static readonly Harmony Hooks = new("heimkit.world_terrain_context");
    private static readonly HashSet<ZDOID> InstanceIds = new();
    private static SceneListPass _scenePass;
    /// <summary>
    /// Separate reused output buffers for the two creation filters.
    /// </summary>
    private static readonly List<ZDO> CreationNear = new();
    private static readonly List<ZDO> CreationDistant = new();
    private static readonly Func<ZDO, bool> CreationReady = CanCreate;
    /// <summary>
    /// First exception thrown by the creation filter; while set, every creation batch becomes an
    /// empty list, and only the last Dispose clears it.
    /// </summary>
    private static Exception? _creationFailure;
    /// <summary>
    /// Touching any field runs this class's initializer, which resolves every accessor at once.
    /// </summary>
    private static class Accessors
    {
        internal static readonly Func<ZoneSystem, Vector3, bool> PopulateZones =
            NativeAccess.Method<Func<ZoneSystem, Vector3, bool>>(typeof(ZoneSystem), "CreateLocalZones", typeof(Vector3));
        internal static readonly Func<ZNetScene, ZDO, GameObject?> CreateObject =
            NativeAccess.Method<Func<ZNetScene, ZDO, GameObject?>>(typeof(ZNetScene), "CreateObject", typeof(ZDO));
        internal static readonly Action<TerrainComp> CheckLoad =
            NativeAccess.Method<Action<TerrainComp>>(typeof(TerrainComp), "CheckLoad");
        internal static readonly Action<TerrainComp> CompilerAwake =
            NativeAccess.Method<Action<TerrainComp>>(typeof(TerrainComp), "Awake");
        internal static readonly AccessTools.FieldRef<TerrainComp, bool> Initialized =
            NativeAccess.Field<TerrainComp, bool>("m_initialized");
        internal static readonly AccessTools.FieldRef<TerrainComp, Heightmap?> CompilerMap =
            NativeAccess.Field<TerrainComp, Heightmap?>("m_hmap");
        internal static readonly AccessTools.FieldRef<TerrainComp, bool[]?> ModifiedHeight =
            NativeAccess.Field<TerrainComp, bool[]?>("m_modifiedHeight");
        internal static readonly AccessTools.FieldRef<TerrainComp, float[]?> LevelDelta =
            NativeAccess.Field<TerrainComp, float[]?>("m_levelDelta");
        internal static readonly AccessTools.FieldRef<TerrainComp, float[]?> SmoothDelta =
            NativeAccess.Field<TerrainComp, float[]?>("m_smoothDelta");
        internal static readonly AccessTools.FieldRef<TerrainComp, bool[]?> ModifiedPaint =
            NativeAccess.Field<TerrainComp, bool[]?>("m_modifiedPaint");
        internal static readonly AccessTools.FieldRef<TerrainComp, Color[]?> PaintMask =
            NativeAccess.Field<TerrainComp, Color[]?>("m_paintMask");
        internal static readonly MethodInfo CreateNear = NativeAccess.Target(
            typeof(ZNetScene), "CreateObjectsSorted", typeof(List<ZDO>), typeof(int), typeof(int).MakeByRefType());
        internal static readonly MethodInfo CreateDistant = NativeAccess.Target(
            typeof(ZNetScene), "CreateDistantObjects", typeof(List<ZDO>), typeof(int), typeof(int).MakeByRefType());
    }

    public string? WaitReason { get; private set; }
    public ZDOID WaitObject { get; private set; }
    /// <summary>
    /// Retained records by ID with the time they were last included; capped at 8192 and pruned
    /// after 10 seconds without inclusion.
    /// </summary>
    private readonly Dictionary<ZDOID, (ZDO Object, float LastSeen)> _retained = new();
    /// <summary>
    /// The hooks ignore consumers whose world is no longer the current ZDOMan instance.
    /// </summary>
    private readonly ZDOMan _world = ZDOMan.instance;
    private readonly PrefabCatalog<bool> _terrainDefinitions = PrefabRegistry.Current.Catalog<bool>("Terrain");
    private readonly List<ZDOID> _expired = new();
    private readonly System.IDisposable _sceneLease;
    private float _nextPrune;

    /// <summary>
    /// Failures are checked before patching, and patches exist before registration. A later failure
    /// undoes the registration and, for the only consumer, the patches.
    /// </summary>
    public TerrainContext()
    {
        CheckCompatibility();
        ThrowIfFailed();
        if (Consumers.Count == 0)
        {
            try
            {
                // Harmony binds prefix parameters by name, so both methods must take lists named
                // currentNearObjects and currentDistantObjects.
                foreach (string method in new[] { "CreateObjects", "RemoveObjects" })
                    Hooks.Patch(AccessTools.Method(typeof(ZNetScene), method), prefix: new HarmonyMethod(typeof(TerrainContext), nameof(Instances)));
                Hooks.Patch(Accessors.CreateNear, prefix: new HarmonyMethod(typeof(TerrainContext), nameof(FilterNear)));
                Hooks.Patch(Accessors.CreateDistant, prefix: new HarmonyMethod(typeof(TerrainContext), nameof(FilterDistant)));
            }
            catch
            {
                Hooks.UnpatchSelf();
                throw;
            }
        }
        Consumers.Add(this);
        try
        {
            _sceneLease = SceneInstances.Acquire(WorldObjectProvider.Current?.Logger);
        }
        catch
        {
            Consumers.Remove(this);
            if (Consumers.Count == 0)
                Hooks.UnpatchSelf();
            throw;
        }
    }

    private static void FilterNear(ref List<ZDO> currentNearObjects)
    {
        currentNearObjects = AdmitCreation(currentNearObjects, CreationNear);
    }

    private static void FilterDistant(ref List<ZDO> objects)
    {
        objects = AdmitCreation(objects, CreationDistant);
    }

    private static List<ZDO> AdmitCreation(List<ZDO> source, List<ZDO> buffer)
    {
        if (_creationFailure == null)
        {
            // The exception is not rethrown into the scene update; it resurfaces through
            // ThrowIfFailed.
            try { return FilterCreation(source, buffer, CreationReady); }
            catch (Exception exception) { _creationFailure = exception; }
        }
        buffer.Clear();
        return buffer;
    }

    internal static void ThrowIfFailed()
    {
        if (_creationFailure != null)
            throw new InvalidOperationException("Native terrain scene admission failed.", _creationFailure);
    }

    /// <summary>
    /// Returns the source untouched when each record is created or ready; the first rejection
    /// switches to copying. Example: for [A, B, C] with only B uncreated and unready, A is copied
    /// on reaching B, then C is appended, giving [A, C].
    /// </summary>
    internal static List<ZDO> FilterCreation(List<ZDO> source, List<ZDO> buffer, Func<ZDO, bool> ready)
    {
        buffer.Clear();
        bool filtering = false;
        for (int index = 0; index < source.Count; index++)
        {
            ZDO record = source[index];
            if (!record.Created && !ready(record))
            {
                if (!filtering)
                {
                    for (int copied = 0; copied < index; copied++)
                        buffer.Add(source[copied]);
                    filtering = true;
                }
                continue;
            }
            if (filtering)
                buffer.Add(record);
        }
        return filtering ? buffer : source;
    }

    /// <summary>
    /// Non-terrain or unknown prefabs are admitted. A TerrainComp record waits until its zone is
    /// loaded and its heightmap exists, has a paint mask and has no queued rebuild.
    /// </summary>
    private static bool CanCreate(ZDO record)
    {
        GameObject? prefab = PrefabRegistry.Current.Prefab(record.GetPrefab());
        if (prefab == null || PrefabRegistry.Component<TerrainComp>(prefab) == null)
            return true;
        Vector3 position = record.GetPosition();
        Heightmap? heightmap = Heightmap.FindHeightmap(position);
        return ZoneSystem.instance != null
            && ZoneSystem.instance.IsZoneLoaded(position)
            && heightmap != null
            && heightmap.GetPaintMask() != null
            && !heightmap.HaveQueuedRebuild();
    }

    /// <summary>
    /// Square test on X and Z only; with radius 12, a delta of (70, 5, -10) is inside because 70
    /// and 10 are both at most 76.
    /// </summary>
    internal static bool WithinTerrainArea(Vector3 delta, float radius) => Math.Abs(delta.x) <= 64f + radius && Math.Abs(delta.z) <= 64f + radius;

    internal static bool IsTerrainPrefab(GameObject prefab)
        => PrefabRegistry.Component<TerrainComp>(prefab) != null || PrefabRegistry.Component<TerrainModifier>(prefab) != null;

    /// <summary>
    /// A false return may carry WaitReason and WaitObject naming the blocking record; the final
    /// check requires no heightmap rebuild queued within radius.
    /// </summary>
    public bool Prepare(Vector3 point, IReadOnlyList<ZDO> scope, float now, float radius = 12f)
    {
        ThrowIfFailed();
        using var performance = ServerPerformance.MeasureNativeContext();
        using var interval = PerformanceStages.Measure("Core", "terrain_prepare", scope.Count);
        WaitReason = null;
        WaitObject = ZDOID.None;
        Prune(now);
        if (!ZoneSystem.instance.LocationsGenerated || Character.InInterior(point))
            return false;
        // Runs the zone system's local zone creation for this point before its heightmap is looked
        // up.
        Accessors.PopulateZones(ZoneSystem.instance, point);
        if (Heightmap.FindHeightmap(point) == null || !ZoneSystem.instance.IsZoneLoaded(point))
            return false;
        for (int index = 0; index < scope.Count; index++)
        {
            ZDO record = scope[index];
            Vector3 recordPoint = record.GetPosition();
            if (!WithinTerrainArea(recordPoint - point, radius))
                continue;
            int prefabHash = record.GetPrefab();
            // Unknown prefabs are skipped and not cached; the cache stops growing at 4096 entries.
            if (!_terrainDefinitions.TryGetValue(prefabHash, out bool isTerrain))
            {
                GameObject? prefabDefinition = PrefabRegistry.Current.Prefab(prefabHash);
                if (prefabDefinition == null)
                    continue;
                isTerrain = IsTerrainPrefab(prefabDefinition);
                if (_terrainDefinitions.Count < 4096)
                    _terrainDefinitions[prefabHash] = isTerrain;
            }
            if (!isTerrain)
                continue;
            Heightmap? heightmap = Heightmap.FindHeightmap(recordPoint);
            if (heightmap == null || heightmap.GetPaintMask() == null || heightmap.HaveQueuedRebuild())
                return Wait(record, "terrain_heightmap_unavailable");
            // Retaining the record makes the Instances hook add it to the scene's near-object list
            // in later passes.
            if (!Include(record, now))
                return false;
            ZNetView? instance = ZNetScene.instance.FindInstance(record);
            if (instance == null)
            {
                // Instantiates the record now instead of waiting for the scene's own creation
                // pass.
                Accessors.CreateObject(ZNetScene.instance, record);
                instance = ZNetScene.instance.FindInstance(record);
            }
            if (instance == null)
                return false;
            TerrainComp? compiler = instance.GetComponent<TerrainComp>();
            if (compiler != null)
            {
                if (!instance.IsValid() || instance.GetZDO() != record)
                    return Wait(record, "terrain_compiler_record_unavailable");
                // Awake is run by hand only when the compiler has neither initialized nor bound a
                // heightmap.
                if (!Accessors.Initialized(compiler) && Accessors.CompilerMap(compiler) == null)
                    Accessors.CompilerAwake(compiler);
                if (!CompilerInitialized(compiler))
                    return Wait(record, "terrain_compiler_uninitialized");
                // A compiler bound to a different heightmap than the one at the record's position
                // is not loaded.
                if (Accessors.CompilerMap(compiler) != heightmap)
                    return Wait(record, "terrain_compiler_heightmap_changed");
                Accessors.CheckLoad(compiler);
            }
        }
        return !Heightmap.HaveQueuedRebuild(point, radius);
    }

    /// <summary>
    /// Requires the initialized flag, a bound heightmap and all five modification arrays non-null
    /// and non-empty.
    /// </summary>
    internal static bool CompilerInitialized(TerrainComp compiler)
    {
        return Accessors.Initialized(compiler)
            && Accessors.CompilerMap(compiler) != null
            && Accessors.ModifiedHeight(compiler) is { Length: > 0 }
            && Accessors.LevelDelta(compiler) is { Length: > 0 }
            && Accessors.SmoothDelta(compiler) is { Length: > 0 }
            && Accessors.ModifiedPaint(compiler) is { Length: > 0 }
            && Accessors.PaintMask(compiler) is { Length: > 0 };
    }

    private bool Wait(ZDO record, string reason)
    {
        WaitObject = record.m_uid;
        WaitReason = reason;
        return false;
    }

    /// <summary>
    /// A new ID is refused once 8192 are retained; an already retained ID is refreshed to now.
    /// </summary>
    public bool Include(ZDO record, float now)
    {
        if (_retained.Count >= 8192 && !_retained.ContainsKey(record.m_uid))
            return false;
        _retained[record.m_uid] = (record, now);
        return true;
    }

    /// <summary>
    /// Prefix on CreateObjects and RemoveObjects. It runs only when the shared scene pass accepts
    /// this frame and list. It prunes consumers of the current world and appends their retained
    /// records that the list lacks.
    /// </summary>
    private static void Instances(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        if (!_scenePass.Enter(Time.frameCount, currentNearObjects, ZDOMan.instance))
            return;
        bool retained = false;
        foreach (TerrainContext consumer in Consumers)
        {
            if (!ReferenceEquals(consumer._world, ZDOMan.instance))
                continue;
            if (consumer._retained.Count > 0)
                consumer.Prune(Time.unscaledTime);
            retained |= consumer._retained.Count > 0;
        }
        if (!retained)
            return;
        HashSet<ZDOID> ids = InstanceIds;
        ids.Clear();
        foreach (ZDO createdRecord in currentNearObjects)
            ids.Add(createdRecord.m_uid);
        foreach (TerrainContext consumer in Consumers)
        {
            if (!ReferenceEquals(consumer._world, ZDOMan.instance))
                continue;
            foreach (KeyValuePair<ZDOID, (ZDO Object, float LastSeen)> entry in consumer._retained)
            {
                ZDO record = entry.Value.Object;
                // Skips a record whose m_uid no longer matches its key; ids.Add keeps a record
                // retained by two consumers from being added twice.
                if (record.IsValid() && record.m_uid == entry.Key && ids.Add(entry.Key))
                    currentNearObjects.Add(record);
            }
        }
        ids.Clear();
    }

    /// <summary>
    /// Runs at most once per second and drops entries unseen for over 10 seconds, invalid, or whose
    /// m_uid changed; removal goes through _expired because the dictionary cannot change during
    /// enumeration.
    /// </summary>
    private void Prune(float now)
    {
        if (now < _nextPrune)
            return;
        _nextPrune = now + 1f;
        _expired.Clear();
        foreach (var entry in _retained)
            if (now - entry.Value.LastSeen > 10f || !entry.Value.Object.IsValid() || entry.Value.Object.m_uid != entry.Key)
                _expired.Add(entry.Key);
        foreach (ZDOID expired in _expired)
            _retained.Remove(expired);
        _expired.Clear();
    }

    public void Clear()
    {
        _retained.Clear();
        _scenePass.Clear();
    }

    /// <summary>
    /// An unregistered instance returns early, so a second Dispose does nothing; the last consumer
    /// also resets the stored failure, letting a new instance be constructed.
    /// </summary>
    public void Dispose()
    {
        if (!Consumers.Remove(this))
            return;
        _scenePass.Clear();
        _sceneLease.Dispose();
        _retained.Clear();
        if (Consumers.Count == 0)
        {
            Hooks.UnpatchSelf();
            CreationNear.Clear();
            CreationDistant.Clear();
            _creationFailure = null;
        }
    }

    internal static void CheckCompatibility()
    {
        ValidateNative(() =>
        {
            _ = Accessors.PopulateZones;
            _ = Accessors.PaintMask;
        });
    }

    internal static void ValidateNative(System.Action resolve)
    {
        try
        {
            resolve();
        }
        catch (Exception exception)
        {
            throw new MissingMemberException("Native terrain context APIs.", exception);
        }
    }
}
