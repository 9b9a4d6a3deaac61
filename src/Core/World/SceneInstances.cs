/*
 * Keeps the scene's private ZDO-to-view table consistent by retiring entries whose view is gone or
 * now reports a different record. The first lease installs Harmony hooks. View destruction, ZDO
 * reset and instance addition record the touched record in a bounded dirty set and bump a
 * revision. A prefix on the scene's create and remove passes reconciles the table before those
 * passes run, and a finalizer times them. Include reuses the reconciled table to add records in
 * active areas around given positions to a caller's near list. The last lease reconciles once
 * more, unpatches and flushes the repair log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using UnityEngine;

namespace HeimKit.Core.World;

/// <summary>Lease-tracked ownership of Valheim's private ZDO/view instance table.</summary>
internal sealed class SceneInstances : IDisposable
{
    /// <summary>
    /// Every hook is registered under this one Harmony id, so UnpatchSelf removes all of them
    /// together.
    /// </summary>
    private static readonly Harmony Hooks = new("heimkit.scene_instances");
    /// <summary>
    /// The instance the static hooks report to; it is null while no lease is held, and the hooks
    /// then do nothing.
    /// </summary>
    private static SceneInstances _current;
    /// <summary>
    /// Count of outstanding leases; only the transition from zero creates an instance, and only the
    /// return to zero disposes it.
    /// </summary>
    private static int _leases;
    private int _nearDistance = -1;
    private bool _classic;
    private float _zoneSize = -1f;
    private readonly ManualLogSource _log;
    private ZNetScene _scene = ZNetScene.instance;
    private ZDOMan _world = ZDOMan.instance;
    private bool _disposed;
    /// <summary>
    /// Bumped on every observed table mutation and every repair; BindingRevision exposes it, and
    /// Include compares it to decide whether its cached live set is still usable.
    /// </summary>
    private int _revision;
    /// <summary>
    /// The first exception raised inside a hook is stored here instead of being thrown into game
    /// code; ThrowIfFailed surfaces it, and Before then skips the original pass.
    /// </summary>
    private Exception _failure;
    private readonly Dictionary<ZDO, ZNetView> _dirty = new();
    private readonly List<ZDO> _remove = new();
    private readonly List<ZDO> _live = new();
    private readonly List<Vector3> _positions = new();
    private readonly List<ActiveSceneArea> _areas = new();
    /// <summary>
    /// Starts true, so the first reconcile scans the whole table rather than only the dirty set.
    /// </summary>
    private bool _audit = true;
    /// <summary>
    /// A value of -1 here and in _cachedRevision means there is no cached live set yet.
    /// </summary>
    private int _frame = -1;
    private int _cachedRevision = -1;
    private long _pendingRepairs;
    private ZDOID _example;
    private int _examplePrefab;
    private float _nextNotice;

    private SceneInstances(ManualLogSource log) => _log = log;

    /// <summary>
    /// Only the first lease creates and patches. If any patch throws, every patch under this id is
    /// removed and the exception is rethrown, so _leases stays at zero and _current stays unset.
    /// </summary>
    internal static IDisposable Acquire(ManualLogSource log = null)
    {
        if (_leases == 0)
        {
            var instance = new SceneInstances(log);
            try
            {
                // Reading Entries runs the accessor's static initializer now, so a failed field
                // lookup surfaces before any hook is installed.
                _ = Accessors.Entries;
                Hooks.Patch(NativeAccess.Target(typeof(ZNetView), "OnDestroy"),
                    prefix: new HarmonyMethod(typeof(SceneInstances), nameof(Changing)));
                Hooks.Patch(NativeAccess.Target(typeof(ZNetView), nameof(ZNetView.ResetZDO)),
                    prefix: new HarmonyMethod(typeof(SceneInstances), nameof(Changing)));
                Hooks.Patch(NativeAccess.Target(typeof(ZNetScene), nameof(ZNetScene.AddInstance),
                    typeof(ZDO), typeof(ZNetView)), postfix: new HarmonyMethod(typeof(SceneInstances), nameof(Added)));
                // Before runs at first priority, so the table is reconciled ahead of other
                // prefixes on these passes; Completed is a finalizer, so it also runs when the
                // pass throws.
                foreach (var name in new[] { "CreateObjects", "RemoveObjects" })
                    Hooks.Patch(NativeAccess.Target(typeof(ZNetScene), name, typeof(List<ZDO>), typeof(List<ZDO>)),
                        prefix: new HarmonyMethod(typeof(SceneInstances), nameof(Before)) { priority = Priority.First },
                        finalizer: new HarmonyMethod(typeof(SceneInstances), nameof(Completed)));
                // _current is assigned only after every patch succeeded; hooks that fire earlier
                // see null and return.
                _current = instance;
            }
            catch { Hooks.UnpatchSelf(); throw; }
        }
        _leases++;
        return new Lease();
    }

    private static class Accessors
    {
        internal static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Entries =
            NativeAccess.Field<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
    }

    /// <summary>
    /// True only while the bound scene and ZDO manager are still the live singletons and the
    /// instance is not disposed.
    /// </summary>
    private bool Current => !_disposed && _scene != null && _world != null &&
        ReferenceEquals(_scene, ZNetScene.instance) && ReferenceEquals(_world, ZDOMan.instance);
    /// <summary>
    /// Returns -1 when there is no usable binding; callers such as SectorReadiness treat a negative
    /// value as "do not cache".
    /// </summary>
    internal static long BindingRevision => _current?.Current == true ? _current._revision : -1;

    /// <summary>
    /// Prefix for OnDestroy and ResetZDO. It captures the view's ZDO before the view changes, so
    /// the next reconcile rechecks exactly that table entry.
    /// </summary>
    private static void Changing(ZNetView __instance)
    {
        var owner = _current;
        if (owner == null || !owner.Current) return;
        try
        {
            var record = __instance.GetZDO();
            if (record == null) return;
            // A 64K watermark bounds the dirty set; overflow falls back to one
            // full audit instead of adding unbounded retained work.
            if (owner._dirty.Count < 65536) owner._dirty[record] = __instance;
            else owner._audit = true;
            owner._revision++;
        }
        catch (Exception e) { owner._failure ??= e; }
    }

    /// <summary>
    /// Postfix for AddInstance. It marks the newly added pair for revalidation, with the same 64K
    /// cap as Changing.
    /// </summary>
    private static void Added(ZDO zdo, ZNetView nview)
    {
        var owner = _current;
        if (owner == null || !owner.Current) return;
        owner._revision++;
        if (owner._dirty.Count < 65536) owner._dirty[zdo] = nview;
        else owner._audit = true;
    }

    /// <summary>
    /// __state carries the start timestamp to Completed. Returning false skips the original create
    /// or remove pass, which happens once any hook or reconcile failure has been recorded.
    /// </summary>
    private static bool Before(out long __state)
    {
        __state = Stopwatch.GetTimestamp();
        var owner = _current;
        if (owner == null) return true;
        // A stale binding with both singletons present means a new world; with either singleton
        // absent, the pass runs without maintenance.
        if (!owner.Current)
        {
            if (ZNetScene.instance == null || ZDOMan.instance == null) return true;
            // The world was replaced; rebind to it and audit the whole table.
            owner._scene = ZNetScene.instance;
            owner._world = ZDOMan.instance;
            owner._dirty.Clear();
            owner._live.Clear();
            owner._audit = true;
            owner._frame = -1;
        }
        try { owner.Reconcile(); return owner._failure == null; }
        catch (Exception e) { owner._failure ??= e; return false; }
    }

    /// <summary>
    /// Returns the exception unchanged, so a failing pass still propagates; it also forces a full
    /// audit on the next reconcile.
    /// </summary>
    private static Exception Completed(Exception __exception, long __state)
    {
        if (__state != 0) ServerPerformance.ScenePass.Add(Stopwatch.GetTimestamp() - __state);
        if (__exception != null && _current != null) _current._audit = true;
        return __exception;
    }

    internal static void ThrowIfFailed()
    {
        if (_current?._failure is { } failure)
            throw new InvalidOperationException("Native scene binding maintenance failed.", failure);
    }

    /// <summary>
    /// A binding is valid only when the view is alive and reports this exact ZDO object, not merely
    /// an equal one.
    /// </summary>
    internal static bool BindingMatches(ZDO record, ZDO observed, bool alive)
        => alive && ReferenceEquals(observed, record);

    /// <summary>
    /// Uses Unity's overloaded null check, so a destroyed view counts as not alive.
    /// </summary>
    internal static bool BindingValid(ZDO record, ZNetView view)
        => BindingMatches(record, view?.GetZDO(), view != null);

    /// <summary>
    /// Removes the entry only if it is still invalid and the table still maps the record to the
    /// expected view. For example, if the game has already rebound the record to a new view,
    /// current differs from expected and nothing is removed.
    /// </summary>
    internal static bool RemoveBinding(Dictionary<ZDO, ZNetView> entries, ZDO record,
        ZNetView expected, bool valid)
    {
        if (valid || !entries.TryGetValue(record, out var current) || !ReferenceEquals(current, expected))
            return false;
        return entries.Remove(record);
    }


    // Revalidation is idempotent and derived solely from the authoritative table.
    private void Reconcile()
    {
        // With _audit set, every table entry is checked. Otherwise only dirty records are checked,
        // and only while the table still maps each one to the view seen at its hook. If an
        // exception escapes before the final clears, the dirty set and audit flag survive for the
        // next pass.
        using var _ = ServerPerformance.Measure(ServerPerformance.SceneMaintenance);
        var entries = Accessors.Entries(_scene);
        _remove.Clear();
        if (_audit)
        {
            foreach (var item in entries) if (!BindingValid(item.Key, item.Value)) _remove.Add(item.Key);
        }
        else foreach (var item in _dirty)
            if (entries.TryGetValue(item.Key, out var view) && ReferenceEquals(view, item.Value) &&
                !BindingValid(item.Key, view)) _remove.Add(item.Key);
        ZDO example = null;
        foreach (var record in _remove)
        {
            // Every record in _remove was read from entries in this same pass, so the indexer
            // finds it.
            var view = entries[record];
            // If Valheim already removed the exact binding, retain the count already
            // incremented at its mutation site.
            if (!RemoveBinding(entries, record, view, BindingValid(record, view))) continue;
            // Only the binding is stale; the authoritative record is kept and
            // marked as not created.
            if (record.IsValid() && _world.GetZDO(record.m_uid) == record) record.Created = false;
            // Keeps the first repaired record of the pass, which Report uses as its example.
            example ??= record;
            _pendingRepairs++;
            _revision++;
        }
        _dirty.Clear(); _remove.Clear(); _audit = false;
        if (example != null) { _example = example.m_uid; _examplePrefab = example.GetPrefab(); }
        Report(Time.unscaledTime);
    }

    /// <summary>
    /// Logs at most once per 60 seconds of unscaled time unless forced, and accumulates the count
    /// in between. For example, repairs logged at t=10 cannot be logged again before t=70.
    /// </summary>
    private void Report(float now, bool force = false)
    {
        if (_pendingRepairs == 0 || _log == null || (!force && now < _nextNotice)) return;
        var count = _pendingRepairs; _pendingRepairs = 0; _nextNotice = now + 60f;
        DiagnosticLog.Write(_log, "HeimKit", $"Retired {count} stale server scene binding(s); original world records were preserved. Example: {_example}, prefab hash {_examplePrefab}.", LogLevel.Warning);
    }

    /// <summary>
    /// Needs a live lease and throws without one. It reconciles first, so the live set holds only
    /// valid bindings. The set is rebuilt unless the frame, revision, near distance, classic flag,
    /// zone size and every position all match the previous call.
    /// </summary>
    internal static void Include(List<ZDO> near, IReadOnlyList<Vector3> positions, HashSet<ZDOID> seen)
    {
        using var _ = ServerPerformance.Measure(ServerPerformance.SceneRetention);
        var owner = _current ?? throw new InvalidOperationException(
            "Live scene retention requires a scene binding lease.");
        using var stage = PerformanceStages.Measure("HeimKit", "scene_retention",
            Accessors.Entries(owner._scene).Count);
        owner.Reconcile();
        var distance = ZNet.instance.GetSyncedSimulationDistance();
        var zoneSize = ZoneSystem.instance.m_zoneSize;
        // Callers may supply unchanged position values. Content equality avoids
        // rebuilding the live set in that case.
        var valid = owner._frame == Time.frameCount && owner._cachedRevision == owner._revision &&
            owner._positions.Count == positions.Count && owner._nearDistance == distance.NearSimulationDistance &&
            owner._classic == distance.IsClassic && owner._zoneSize == zoneSize;
        if (valid) for (var i = 0; i < positions.Count; i++)
            if (positions[i] != owner._positions[i]) { valid = false; break; }
        if (!valid)
        {
            owner._live.Clear(); owner._positions.Clear(); owner._areas.Clear();
            owner._nearDistance = distance.NearSimulationDistance;
            owner._classic = distance.IsClassic; owner._zoneSize = zoneSize;
            for (var i = 0; i < positions.Count; i++)
            {
                owner._positions.Add(positions[i]);
                // Each position becomes an area centred on its zone's position.
                owner._areas.Add(new ActiveSceneArea(ZoneSystem.GetZonePos(
                    ZoneSystem.GetZone(positions[i])), zoneSize, distance.NearSimulationDistance, distance.IsClassic));
            }
            foreach (var item in Accessors.Entries(owner._scene))
            {
                if (!item.Key.IsValid() || !BindingValid(item.Key, item.Value)) continue;
                var position = item.Key.GetPosition();
                for (var i = 0; i < owner._areas.Count; i++)
                    if (owner._areas[i].Contains(position)) { owner._live.Add(item.Key); break; }
            }
            owner._frame = Time.frameCount; owner._cachedRevision = owner._revision;
        }
        // Records are filtered again on every call, even from the cache. seen.Add rejects IDs
        // already collected, so a record is added to near at most once per seen set.
        foreach (var record in owner._live)
            if (record.IsValid() && record.Created && seen.Add(record.m_uid)) near.Add(record);
    }

    /// <summary>
    /// Reconciles only while still bound. The finally block guarantees unpatching even when
    /// reconcile throws, and setting _disposed first makes any hook that fires later see Current as
    /// false.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        try
        {
            if (Current) Reconcile();
        }
        finally
        {
            _disposed = true;
            Hooks.UnpatchSelf();
            try
            {
                // Flush any pending repair summary regardless of throttling.
                if (_pendingRepairs > 0 && _log != null) Report(Time.unscaledTime, force: true);
            }
            finally
            {
                _dirty.Clear();
                _remove.Clear();
                _live.Clear();
                _positions.Clear();
                _areas.Clear();
            }
        }

    }

    /// <summary>
    /// Each lease counts down once however often it is disposed; the last one disposes the instance
    /// and clears _current, so a later Acquire starts fresh.
    /// </summary>
    private sealed class Lease : IDisposable
    {
        private bool _done;
        public void Dispose()
        {
            if (_done) return; _done = true;
            if (--_leases == 0) { _current?.Dispose(); _current = null; }
        }
    }

}
