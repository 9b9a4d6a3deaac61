/*
 * Clears stale follow state from tamed animals as their records come in from disk, and keeps the
 * ownership markers current when the world saves. Construction puts the instance in a static slot
 * that the Harmony hooks read. It patches record loading only when not player-hosted, and in that
 * case also runs the load rule over adult tame records that are already loaded. The count of
 * cleared animals builds up across hook calls until Report logs and resets it; Dispose reports,
 * removes the hooks and empties the shared tracking table.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
namespace HeimKit.Features.TameTravel;
internal sealed class TameTravelFollowRecovery : IDisposable {
    static TameTravelFollowRecovery _current;
    readonly ManualLogSource _log;
    readonly Harmony _hooks = new("heimkit.tametravel.follow_recovery");
    readonly bool _playerHosted;
    readonly ZDOMan _localWorld;
    int _cleared;
    internal TameTravelFollowRecovery(ManualLogSource log, bool playerHosted = false) {
        _log = log;
        _playerHosted = playerHosted;
        _localWorld = playerHosted ? ZDOMan.instance : null;
        // Checked after the fields are set but outside the try, so a second instance fails without
        // clearing the slot held by the active one.
        if (_current is not null) throw new InvalidOperationException("Follow recovery is already active.");
        _current = this;
        try {
            if (!playerHosted) foreach (var method in new[] { "Load", "LoadOldFormat" })
                _hooks.Patch(AccessTools.Method(typeof(ZDO), method, new[] { typeof(ZPackage), typeof(Version.World) }) ?? throw new MissingMethodException(nameof(ZDO), method), postfix: new HarmonyMethod(typeof(TameTravelFollowRecovery), nameof(Loaded)));
            _hooks.Patch(AccessTools.Method(typeof(ZDOMan), "PrepareSave") ?? throw new MissingMethodException(nameof(ZDOMan), "PrepareSave"), prefix: new HarmonyMethod(typeof(TameTravelFollowRecovery), nameof(Saving)));
            // The Plugin starts the modules once the world is loaded: the records already loaded pass the same rule here.
            if (!playerHosted && ZDOMan.instance is { } world) foreach (var prefab in HeimKit.Core.Native.TameOrders.Adults) { var loaded = new List<ZDO>(); for (int sector = 0; !world.GetAllZDOsWithPrefabIterative(prefab, loaded, ref sector);) { } loaded.ForEach(Loaded); }
        } catch {
            _current = null;
            _hooks.UnpatchSelf();
            throw;
        }
    }
    /// <summary>
    /// When player-hosted, only saves of the world instance captured at construction refresh the
    /// markers; otherwise every save does.
    /// </summary>
    static void Saving(ZDOMan __instance) { var recovery = _current; if (recovery is not null && (!recovery._playerHosted || ReferenceEquals(recovery._localWorld, __instance))) TameTravelFollowState.PrepareSave(__instance); }
    static void Loaded(ZDO __instance) {
        var recovery = _current;
        // Only persistent, tamed, living records whose s_user value is zero are considered.
        if (recovery is null || !__instance.Persistent || !__instance.GetBool(ZDOVars.s_tamed) || __instance.GetBool(ZDOVars.s_dead) || __instance.GetLong(ZDOVars.s_user) != 0) return;
        if (!TameTravelFollowState.Recoverable(__instance.GetPrefab(), __instance.GetString(ZDOVars.s_follow), __instance.GetString(TameTravelFollowState.OwnerKey), __instance.GetString(TameTravelFollowState.SessionKey))) return;
        // A complete durable owner is unfinished spacing; cleanup here is ownerless.
        TameTravelFollowState.ClearSaved(__instance);
        Interlocked.Increment(ref recovery._cleared);
    }
    internal void Report() {
        // Exchange reads and resets the counter in one atomic step, so counts from concurrent
        // loads are neither lost nor reported twice.
        var cleared = Interlocked.Exchange(ref _cleared, 0);
        if (cleared > 0) DiagnosticLog.Write(_log, nameof(TameTravel), $"Cleared stale following on {cleared} animal(s) loaded from disk.", LogLevel.Info);
    }
    /// <summary>
    /// The finally block frees the static slot and empties tracking even if reporting or unpatching
    /// throws.
    /// </summary>
    public void Dispose() { try { Report(); _hooks.UnpatchSelf(); } finally { if (ReferenceEquals(_current, this)) _current = null; TameTravelFollowState.ResetTracking(); } }
}
