/*
 * Shared rules and hooks for ordering tamed animals to follow a player. They decide which saved
 * animals may take an order, halt the game's own follow movement once the animal is close to its
 * player, send the follow command to the animal's owner, and limit how often each actor may start
 * an order. TamePetCommands registers itself in PetCommands and uses TravelPet, TravelBusy and
 * Send from Toggle.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HeimKit.Core.World;

namespace HeimKit.Core.Native;

internal static class TameOrders
{
    /// <summary>
    /// Prefab names of the adult animals that accept orders; AdultIds matches them by stable hash.
    /// </summary>
    internal static readonly string[] Adults = { "Wolf", "Boar", "Lox", "Asksvin", "Hen", "Moose" };
    internal static TamePetCommands PetCommands;
    internal static System.Func<Player, ZNetPeer, ZDO, bool> TravelPet;
    internal static System.Func<ZDOID, bool> TravelBusy;
    internal static System.Func<ZDOID, ZDOID, bool> TravelFollower;
    internal static readonly int Wolf = StringExtensionMethods.GetStableHashCode("Wolf");
    private static readonly int FriendlySkeleton = StringExtensionMethods.GetStableHashCode("Skeleton_Friendly");
    private static readonly HashSet<int> AdultIds = new(System.Array.ConvertAll(Adults, s => s.GetStableHashCode()));
    private static readonly ConditionalWeakTable<ZDOMan, Dictionary<ZDOID, float>> Budgets = new();

    /// <summary>
    /// Returns the first reason an animal cannot take an order, checked in this fixed order, or
    /// null when every check passes; a non-zero user value counts as the animal being ridden.
    /// </summary>
    internal static string AnimalRejection(ZDO animal)
    {
        if (animal == null) return "animal_missing";
        if (!animal.IsValid()) return "animal_invalid";
        if (!animal.Persistent) return "animal_not_persistent";
        if (!Adult(animal)) return "animal_prefab_changed";
        if (!animal.GetBool(ZDOVars.s_tamed, false)) return "animal_not_tamed";
        if (animal.GetBool(ZDOVars.s_dead, false)) return "animal_dead";
        if (animal.GetLong(ZDOVars.s_user, 0L) != 0L) return "animal_ridden";
        if (!PlayerWorldScope.Finite(animal.GetPosition())) return "animal_position_invalid";
        return null;
    }

    /// <summary>
    /// Eligible also requires the health check to report the animal as alive.
    /// </summary>
    internal static bool Eligible(ZDO animal) => AnimalRejection(animal) is null && NativeCharacterHealth.IsAlive(animal);
    internal static bool Adult(ZDO animal) => AdultIds.Contains(animal.GetPrefab());
    internal static bool Fighter(ZDO animal) => Eligible(animal) && animal.GetPrefab() != StringExtensionMethods.GetStableHashCode("Boar") && animal.GetPrefab() != StringExtensionMethods.GetStableHashCode("Hen");
    internal static float HostFollowStopMeters { get; set; }

    /// <summary>
    /// Returns true to let normal follow movement run. It stops the animal and returns false only
    /// when this peer owns it, it is unridden, it follows a player and is already within
    /// stopMeters, and it is either the friendly skeleton or a tamed adult. Distances are compared
    /// as squares, and a stopMeters of zero or less disables the stop.
    /// </summary>
    internal static bool AllowNativeFollow(BaseAI ai, UnityEngine.GameObject target, float stopMeters)
    {
        if (stopMeters <= 0f || target == null || ai is not MonsterAI monster ||
            monster.GetFollowTarget() != target ||
            (target.transform.position - ai.transform.position).sqrMagnitude > stopMeters * stopMeters ||
            target.GetComponent<Player>() == null)
            return true;
        var animal = ai.GetComponent<ZNetView>()?.GetZDO();
        if (animal == null || !animal.IsOwner() || animal.GetLong(ZDOVars.s_user, 0L) != 0L ||
            animal.GetPrefab() != FriendlySkeleton &&
            (!Adult(animal) || !animal.GetBool(ZDOVars.s_tamed, false)))
            return true;
        ai.StopMoving();
        return false;
    }

    /// <summary>
    /// Routes the game's Command RPC to the peer that owns the animal, naming the actor who gives
    /// the order.
    /// </summary>
    internal static void Send(long owner, ZDOID animal, ZDOID actor) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(owner, animal, "Command", actor, false);

    /// <summary>
    /// Allows each actor one start per second, tracked per ZDOMan instance. Example: a start at
    /// 10.0 blocks a retry at 10.5 and allows one at 11.0. At most 128 actors are tracked; when the
    /// table is full, entries older than a second are pruned, and a new actor is refused if none
    /// expire.
    /// </summary>
    internal static bool TryStart(ZDOID actor, float now)
    {
        if (ZDOMan.instance == null) return false;
        var budget = Budgets.GetOrCreateValue(ZDOMan.instance);
        if (budget.TryGetValue(actor, out float previous) && now - previous < 1f) return false;
        if (budget.Count >= 128)
        {
            foreach (var id in new List<ZDOID>(budget.Keys)) if (now - budget[id] >= 1f) budget.Remove(id);
            if (budget.Count >= 128) return false;
        }
        budget[actor] = now;
        return true;
    }
}
