/*
 * Clears follow state left on tamed animals saved in an earlier run. A postfix on ZDO loading
 * checks each animal's owner and session marks, and a prefix on ZDOMan.PrepareSave rewrites the
 * marks of tracked animals before each save. The session mark is a random value generated once per
 * process, so marks that differ from it come from another run. Cleared animals are set to patrol
 * at their current position, and Report logs how many were cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HarmonyLib;

namespace HeimKit.Features.TameTravel;

internal sealed class TameTravelFollowRecovery : IDisposable
{
    private static TameTravelFollowRecovery? _current;
    private readonly ManualLogSource _log;
    private int _cleared;
    private readonly Harmony _hooks = new("heimkit.tametravel.follow_recovery");

    internal TameTravelFollowRecovery(ManualLogSource log)
    {
        _log = log;
        // The compare-exchange makes a second instance throw; if patching then fails, the catch
        // clears _current and the hooks.
        if (Interlocked.CompareExchange(ref _current, this, null) is not null) throw new InvalidOperationException("Follow recovery is already active.");
        try
        {
            foreach (var name in new[] { "Load", "LoadOldFormat" })
            {
                // Registered as a postfix, so the loaded record's values are available to Loaded.
                _hooks.Patch(AccessTools.Method(typeof(ZDO), name, [typeof(ZPackage), typeof(Version.World)]) ?? throw new MissingMethodException(nameof(ZDO), name),
                    null, new HarmonyMethod(typeof(TameTravelFollowRecovery), nameof(Loaded)));
            }
            // Registered as a prefix, so the marks are refreshed before the save is prepared.
            _hooks.Patch(AccessTools.Method(typeof(ZDOMan), "PrepareSave") ?? throw new MissingMethodException(nameof(ZDOMan), "PrepareSave"),
                new HarmonyMethod(typeof(TameTravelFollowRecovery), nameof(Saving)));
        }
        catch
        {
            _current = null;
            _hooks.UnpatchSelf();
            throw;
        }
    }

    private static void Saving(ZDOMan __instance)
    {
        TameTravelFollowState.PrepareSave(__instance);
    }

    private static void Loaded(ZDO __instance)
    {
        var recovery = _current;
        // Only persistent, tamed, living records with no user id set are considered.
        if (recovery is null || !__instance.Persistent || !__instance.GetBool(ZDOVars.s_tamed) || __instance.GetBool(ZDOVars.s_dead) || __instance.GetLong(ZDOVars.s_user, 0) != 0) return;
        if (!TameTravelFollowState.Recoverable(__instance.GetPrefab(), __instance.GetString(ZDOVars.s_follow, ""),
                __instance.GetString(TameTravelFollowState.OwnerKey, ""), __instance.GetString(TameTravelFollowState.SessionKey, ""))) return;
        TameTravelFollowState.ClearSaved(__instance);
        Interlocked.Increment(ref recovery._cleared);
    }

    internal void Report()
    {
        // Reads and zeroes the count in one step, so each clear is reported once.
        var cleared = Interlocked.Exchange(ref _cleared, 0);
        if (cleared > 0) DiagnosticLog.Write(_log, "TameTravel", $"Cleared stale following on {cleared} animal(s) loaded from disk.", LogLevel.Info);
    }

    public void Dispose()
    {
        try
        {
            // _current is cleared only if it is still this instance, and tracking is reset even if
            // unpatching throws.
            Report();
            _hooks.UnpatchSelf();
        }
        finally { Interlocked.CompareExchange(ref _current, null, this); TameTravelFollowState.ResetTracking(); }
    }
}

internal static class TameTravelFollowState
{
    internal static readonly int OwnerKey = "heimkit_tametravel_follow_owner".GetStableHashCode();
    internal static readonly int SessionKey = "heimkit_tametravel_follow_session".GetStableHashCode();
    /// <summary>
    /// Random per process, so a saved session mark that differs from it must come from an earlier
    /// run.
    /// </summary>
    internal static readonly string Session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Animals marked this run, with the player name they were marked for; PrepareSave re-stamps
    /// these.
    /// </summary>
    private static readonly Dictionary<ZDOID, (ZDO Animal, string Owner)> Tracked = [];
    private static readonly int Wolf = "Wolf".GetStableHashCode();
    private static readonly int[] Legacy = new[] { "Boar", "Lox", "Asksvin", "Hen", "Moose" }.Select(value => value.GetStableHashCode()).ToArray();

    internal static void Untrack(ZDOID id)
    {
        Tracked.Remove(id);
    }

    internal static void ResetTracking()
    {
        Tracked.Clear();
    }

    internal static void Mark(ZDO animal, string name)
    {
        Tracked[animal.m_uid] = (animal, name);
        animal.Set(OwnerKey, name);
        animal.Set(SessionKey, Session);
    }

    internal static void PrepareSave(ZDOMan world)
    {
        foreach (var item in Tracked)
        {
            var animal = item.Value.Animal;
            // Skips entries whose record is invalid, renumbered, or no longer the world's record
            // for that id.
            if (!animal.IsValid() || animal.m_uid != item.Key || !ReferenceEquals(world.GetZDO(item.Key), animal)) continue;
            var follow = animal.GetString(ZDOVars.s_follow, "");
            // An animal now following someone else keeps its marks unchanged.
            if (follow.Length != 0 && follow != item.Value.Owner) continue;
            animal.Set(OwnerKey, item.Value.Owner);
            animal.Set(SessionKey, Session);
        }
    }

    internal static void Forget(ZDO animal)
    {
        Tracked.Remove(animal.m_uid);
        animal.Set(OwnerKey, "");
        animal.Set(SessionKey, Session);
    }

    /// <summary>
    /// Only Wolf and the listed prefabs qualify. With an owner mark, the animal is recoverable when
    /// it came from another run and follows nobody or the owner. Without one, only a listed
    /// non-Wolf prefab with a follow value and no session mark is recoverable: a Boar with follow
    /// "X" and no marks returns true, while a Wolf returns false.
    /// </summary>
    internal static bool Recoverable(int prefab, string follow, string owner, string session)
    {
        var stableWolf = prefab == Wolf;
        foreach (var legacy in Legacy) stableWolf |= legacy == prefab;
        if (!stableWolf) return false;
        if (owner.Length > 0) return session != Session && (follow.Length == 0 || follow == owner);
        if (session.Length > 0 || follow.Length == 0 || prefab == Wolf) return false;
        foreach (var legacy in Legacy) if (legacy == prefab) return true;
        return false;
    }

    internal static void ClearSaved(ZDO animal, bool forget = true)
    {
        animal.Set(ZDOVars.s_follow, "");
        // Anchors patrol at the animal's current position, so it stays where it was loaded.
        animal.Set(ZDOVars.s_patrolPoint, animal.GetPosition());
        animal.Set(ZDOVars.s_patrol, true);
        if (forget) Forget(animal);
    }

    internal static bool ClearLive(ZDO animal, bool forget = true)
    {
        var instance = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(animal);
        var ai = instance == null ? null : instance.GetComponent<MonsterAI>();
        if (ai != null)
        {
            ai.SetFollowTarget(null);
            ai.SetPatrolPoint();
            ai.StopMoving();
        }
        ClearSaved(animal, forget);
        // Returns true when no live AI was found or its follow target is now cleared.
        return ai == null || ai.GetFollowTarget() == null;
    }
}
