/*
 * Keeps the markers that tie a tamed animal's saved follow target to the follow spacing that set
 * it, and decides at load time whether saved following is stale. Mark and PrepareSave write the
 * owner name and this process's session id onto tracked records. Recoverable compares those
 * markers against the current session, so markers written by an earlier run identify leftovers.
 * ClearSaved and ClearLive put the animal back on patrol at its current position, and Forget drops
 * tracking. The tracking table is static and shared by every caller until ResetTracking.
 */
using System;
using System.Collections.Generic;
namespace HeimKit.Features.TameTravel;
internal static class TameTravelFollowState {
    // Legitimate follow spacing is active animal in memory. Rescue registers a
    // saved record; ownership proves we created that idle following state.
    internal static readonly int OwnerKey = StringExtensionMethods.GetStableHashCode("heimkit_tametravel_follow_owner");
    internal static readonly int SessionKey = StringExtensionMethods.GetStableHashCode("heimkit_tametravel_follow_session");
    /// <summary>
    /// Generated once per type load, so any session value that differs from it was written by an
    /// earlier process.
    /// </summary>
    internal static readonly string Session = Guid.NewGuid().ToString("N");
    static readonly Dictionary<ZDOID, (ZDO Record, string Owner)> Tracked = [];
    static readonly int Wolf = StringExtensionMethods.GetStableHashCode("Wolf");
    static readonly int[] Legacy = [StringExtensionMethods.GetStableHashCode("Boar"), StringExtensionMethods.GetStableHashCode("Lox"), StringExtensionMethods.GetStableHashCode("Asksvin"), StringExtensionMethods.GetStableHashCode("Hen"), StringExtensionMethods.GetStableHashCode("Moose")];
    internal static void Untrack(ZDOID id) => Tracked.Remove(id);
    internal static void ResetTracking() => Tracked.Clear();
    internal static void Mark(ZDO animal, string name) {
        Tracked[animal.m_uid] = (animal, name);
        animal.Set(OwnerKey, name);
        animal.Set(SessionKey, Session);
    }
    internal static void PrepareSave(ZDOMan world) {
        foreach (var entry in Tracked) {
            var animal = entry.Value.Record;
            // Skips entries whose record is no longer the object the world holds under that id.
            if (!animal.IsValid() || animal.m_uid != entry.Key || !ReferenceEquals(world.GetZDO(entry.Key), animal)) continue;
            var saved = animal.GetString(ZDOVars.s_follow);
            // Native pickup may have already promoted the animal to home;
            // preserve that state and merely register the marker for later.
            if (saved.Length > 0 && saved != entry.Value.Owner) continue;
            animal.Set(OwnerKey, entry.Value.Owner);
            animal.Set(SessionKey, Session);
        }
    }
    /// <summary>
    /// Writing the current session with an empty owner makes Recoverable reject this record on the
    /// next load.
    /// </summary>
    internal static void Forget(ZDO animal) { Tracked.Remove(animal.m_uid); animal.Set(OwnerKey, ""); animal.Set(SessionKey, Session); }
    internal static bool Recoverable(int prefab, string follow, string owner, string session) {
        var supportedPrefab = prefab == Wolf;
        foreach (var value in Legacy) supportedPrefab |= value == prefab;
        if (!supportedPrefab) return false;
        // For marked records, recovery happens only when another session did the marking and the
        // saved follow is empty or still names the marking owner.
        if (owner.Length > 0) return session != Session && (follow.Length == 0 || follow == owner);
        // For unmarked records, only legacy prefabs with a saved follow target and no session
        // marker are recovered; wolves never are.
        if (session.Length > 0 || follow.Length == 0 || prefab == Wolf) return false;
        foreach (var value in Legacy) if (value == prefab) return true;
        return false;
    }
    internal static void ClearSaved(ZDO animal, bool forget = true) {
        animal.Set(ZDOVars.s_follow, "");
        animal.Set(ZDOVars.s_patrolPoint, animal.GetPosition());
        animal.Set(ZDOVars.s_patrol, true);
        if (forget) Forget(animal);
    }
    internal static bool ClearLive(ZDO animal, bool forget = true) {
        var component = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(animal);
        var control = component == null ? null : component.GetComponent<MonsterAI>();
        if (control != null) { control.SetFollowTarget(null); control.SetPatrolPoint(); control.StopMoving(); }
        ClearSaved(animal, forget);
        // True when no live AI exists or its follow target is now cleared.
        return control == null || control.GetFollowTarget() == null;
    }
}
