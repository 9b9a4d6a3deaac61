/*
 * Tracks attack orders for tamed companions and bends the creature AI's targeting toward the
 * ordered enemy. Start checks an order and stores it under the companion's MonsterAI. A postfix on
 * BaseAI.FindEnemy then returns the ordered enemy whenever that AI picks a target. A transpiler on
 * MonsterAI.UpdateTarget routes the second alert-range read through FollowRange, so an ordered
 * companion keeps chasing out to CommandRange. Touch refreshes or recalls an order, and Tick must
 * run regularly to expire orders and old cancellations; every ending goes through End, which
 * remembers the order number so a stale repeat is refused.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HeimKit.Core.Native;
using UnityEngine;
using static HeimKit.Core.Native.TameOrders;

namespace HeimKit.Features.TameControls;

internal sealed class TameControlsCombat : IDisposable
{
    /// <summary>
    /// One accepted order. The ZDOIDs identify the parties across the network, while AI, Player and
    /// Enemy are the resolved scene objects. Number ranks successive orders from one actor for one
    /// animal. Selected is set once the FindEnemy postfix has first returned the enemy.
    /// AssignedByUs records that the AI had not already picked this enemy itself.
    /// </summary>
    internal sealed class Order
    {
        internal ZDOID Actor;
        internal ZDOID Animal;
        internal ZDOID Target;
        internal int Number;
        internal MonsterAI AI;
        internal Player Player;
        internal Character Enemy;
        internal bool Selected, AssignedByUs, ReachedWeaponRange;
        internal float Deadline;
        /// <summary>
        /// Stays empty while the order is live; Tick fills it to mark orders for ending after its
        /// loop.
        /// </summary>
        internal string EndReason = "";
    }

    internal const float CommandRange = 50;
    /// <summary>
    /// Hash of the prefab name, compared with the prefab stored in a companion's ZDO in
    /// FollowRange.
    /// </summary>
    private static readonly int Asksvin = "Asksvin".GetStableHashCode();
    /// <summary>
    /// Layers that block sight in CanDesignate; the linecast ignores triggers.
    /// </summary>
    private static readonly int Blockers = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain", "vehicle");

    /// <summary>
    /// Lets the static patch methods reach the live instance; set only after both patches succeed.
    /// </summary>
    private static TameControlsCombat _current;
    private readonly Action<System.Exception> _failed;
    private readonly Func<bool> _enabled;
    private readonly Func<Player, bool> _defenseAllowed;
    private readonly Action<Order, string> _trace;
    private readonly Action<Order> _ended;
    private readonly AccessTools.FieldRef<MonsterAI, Vector3> _lastPosition = NativeAccess.Field<MonsterAI, Vector3>("m_lastKnownTargetPos");
    private readonly AccessTools.FieldRef<MonsterAI, bool> _reachedPosition = NativeAccess.Field<MonsterAI, bool>("m_beenAtLastPos");
    private readonly AccessTools.FieldRef<MonsterAI, float> _sinceSensed = NativeAccess.Field<MonsterAI, float>("m_timeSinceSensedTargetCreature");
    private readonly Dictionary<MonsterAI, Order> _orders = [];
    private readonly List<Order> _ending = [];
    /// <summary>
    /// Ended or cancelled order numbers per actor and animal, each held for 10 seconds and capped
    /// at 512 keys.
    /// </summary>
    private readonly Dictionary<(ZDOID Actor, ZDOID Animal), (int Number, float Until)> _closed = [];
    /// <summary>
    /// Scratch lists reused by Tick so entries are removed only after each dictionary has been
    /// enumerated.
    /// </summary>
    private readonly List<(ZDOID Actor, ZDOID Animal)> _expired = [];
    private readonly Harmony _hooks = new("heimkit.tamecontrols.combat");
    private readonly Func<BaseAI, Vector3, bool> _path = NativeAccess.Method<Func<BaseAI, Vector3, bool>>(typeof(BaseAI), "HavePath", typeof(Vector3));
    private readonly AccessTools.FieldRef<MonsterAI, Character> _target = NativeAccess.Field<MonsterAI, Character>("m_targetCreature");

    internal TameControlsCombat(
        Action<Order> ended,
        Action<System.Exception> failed,
        Func<bool> enabled,
        Func<Player, bool> defenseAllowed,
        Action<Order, string> trace)
    {
        _ended = ended; _failed = failed; _enabled = enabled; _defenseAllowed = defenseAllowed; _trace = trace;
        // If the second patch fails, the first is removed before rethrowing, so a failed
        // construction leaves no hooks and _current untouched.
        try
        {
            _hooks.Patch(
                NativeAccess.Target(typeof(MonsterAI), "UpdateTarget", typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType()),
                transpiler: new(typeof(TameControlsCombat), nameof(PatchFollowRange)));
            _hooks.Patch(
                NativeAccess.Target(typeof(BaseAI), "FindEnemy", []),
                postfix: new(typeof(TameControlsCombat), nameof(PreferOrderedEnemy)));
        }
        catch
        {
            _hooks.UnpatchSelf();
            throw;
        }
        _current = this;
    }

    /// <summary>
    /// The field load already has the MonsterAI on the stack, so a static call taking that AI
    /// consumes the same value and leaves a float, exactly as the load did. Any count other than
    /// two throws once enumeration ends, so a changed method fails the patch instead of swapping
    /// the wrong read.
    /// </summary>
    private static IEnumerable<CodeInstruction> PatchFollowRange(IEnumerable<CodeInstruction> instructions)
    {
        var range = AccessTools.Field(typeof(MonsterAI), nameof(MonsterAI.m_alertRange));
        var reads = 0;
        foreach (var x in instructions)
        {
            if (x.LoadsField(range) && ++reads == 2)
            {
                x.opcode = System.Reflection.Emit.OpCodes.Call;
                x.operand = AccessTools.Method(typeof(TameControlsCombat), nameof(FollowRange));
            }
            yield return x;
        }
        if (reads != 2) throw new InvalidOperationException("Unexpected MonsterAI.UpdateTarget follow range checks.");
    }

    /// <summary>
    /// Widens the range in two cases. The first is a live order whose enemy the AI is targeting
    /// while it still follows the ordering player. The second is a tamed, locally owned Asksvin
    /// with s_user of 0 that follows a player for whom _defenseAllowed holds. Otherwise, or when
    /// disabled or without an instance, the creature keeps its own alert range.
    /// </summary>
    private static float FollowRange(MonsterAI ai)
    {
        var combat = _current;
        if (combat is null || !combat._enabled()) return ai.m_alertRange;
        if (combat._orders.TryGetValue(ai, out var order) &&
            ai.GetTargetCreature() == order.Enemy &&
            ai.GetFollowTarget() == order.Player?.gameObject) return CommandRange;
        var zdo = ai.GetComponent<ZNetView>()?.GetZDO();
        if (zdo is not null && zdo.GetPrefab() == Asksvin && zdo.IsOwner() && zdo.GetBool(ZDOVars.s_tamed) && zdo.GetLong(ZDOVars.s_user) == 0 &&
            ai.GetFollowTarget()?.GetComponent<Player>() is { } player && combat._defenseAllowed(player)) return CommandRange;
        return ai.m_alertRange;
    }

    /// <summary>
    /// Requires a living, awake, untamed, non-player AI creature that is hostile both ways and
    /// within 50 units. It must also be seen from the player's eye with no mist or blocking layer
    /// in between.
    /// </summary>
    internal static bool CanDesignate(Player player, Character enemy) => enemy != null && enemy.GetBaseAI() != null && !enemy.IsDead() &&
        !enemy.IsPlayer() && !enemy.IsTamed() && !enemy.m_aiSkipTarget && !enemy.GetBaseAI().IsSleeping() &&
        BaseAI.IsEnemy(player, enemy) && BaseAI.IsEnemy(enemy, player) &&
        Vector3.Distance(player.transform.position, enemy.transform.position) <= CommandRange &&
        !ParticleMist.IsMistBlocked(player.GetCenterPoint(), enemy.GetCenterPoint()) &&
        !UnityEngine.Physics.Linecast(player.m_eye.position, enemy.GetCenterPoint(), Blockers, QueryTriggerInteraction.Ignore);

    internal bool Start(ZDOID actor, int number, ZDOID animal, ZDOID target)
    {
        // A number at or below one ended within the last 10 seconds is refused. For example, after
        // order 3 ends, Start with 3 fails but 4 proceeds.
        if (_closed.TryGetValue((actor, animal), out var closed) && closed.Number >= number && Time.unscaledTime <= closed.Until) return false;
        var scene = ZNetScene.instance; var ai = scene?.FindInstance(animal)?.GetComponent<MonsterAI>(); var player = scene?.FindInstance(actor)?.GetComponent<Player>(); var enemy = scene?.FindInstance(target)?.GetComponent<Character>();
        // An AI holds one order; an identical repeat returns true without re-adding, and any other
        // order for it is refused.
        if (ai != null && _orders.TryGetValue(ai, out var current)) return current.Actor == actor && current.Number == number && current.Target == target;
        // Besides the designation checks, the companion must be within 20 units of the player and
        // no more than 128 orders may be live.
        if (ai == null || player == null || enemy == null || _orders.Count >= 128 || Vector3.Distance(player.transform.position, ai.transform.position) > 20 || !CanDesignate(player, enemy)) return false;
        // Orders live 8 seconds unless Touch extends them by another 8.
        var order = new Order { Actor = actor, Animal = animal, Target = target, Number = number, AI = ai, Player = player, Enemy = enemy, Deadline = Time.unscaledTime + 8 };
        var humanoid = ai.GetComponent<Humanoid>();
        // The companion must carry an enemy-targeting item with an attack animation.
        if (humanoid == null || !humanoid.GetInventory().GetAllItems().Exists(item => item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy && item.m_shared.m_attack is not null && !string.IsNullOrEmpty(item.m_shared.m_attack.m_attackAnimation))) return false;
        if (!Valid(order) || !_path(ai, enemy.transform.position)) return false;
        _orders.Add(ai, order); _trace(order, "approach_accepted"); return true;
    }

    /// <summary>
    /// Rechecked on every FindEnemy call and every Tick. It requires local ownership of the
    /// companion's ZDO, Fighter, a follow name matching the player and a false TravelBusy. The
    /// enemy must still lie within CommandRange and be either sensed by the AI or designatable by
    /// the player.
    /// </summary>
    private static bool Valid(Order order)
    {
        var ai = order.AI; var enemy = order.Enemy; var player = order.Player;
        if (ai == null || player == null || player.IsDead() || player.IsTeleporting() || enemy == null || enemy.IsDead() || enemy.IsTamed() || enemy.IsPlayer() ||
            enemy.m_aiSkipTarget || enemy.GetBaseAI() == null || enemy.GetBaseAI().IsSleeping() || ai.IsSleeping() ||
            ai.GetFollowTarget() != player.gameObject || TravelBusy?.Invoke(order.Animal) == true) return false;
        var zdo = ai.GetComponent<ZNetView>()?.GetZDO();
        return zdo is not null && zdo.IsOwner() && Fighter(zdo) && zdo.GetString(ZDOVars.s_follow) == player.GetPlayerName() &&
               !ai.GetComponent<Humanoid>().m_aiCannotTargetOthers && BaseAI.IsEnemy(player, enemy) && BaseAI.IsEnemy(enemy, player) && ai.IsEnemy(enemy) &&
               Vector3.Distance(enemy.transform.position, player.transform.position) <= CommandRange && (ai.CanSenseTarget(enemy) || CanDesignate(player, enemy));
    }

    private static void PreferOrderedEnemy(BaseAI __instance, ref Character __result)
    {
        // Returns without change for AIs that hold no order.
        var combat = _current; if (combat is null || combat._orders.Count == 0 || __instance is not MonsterAI ai || !combat._orders.TryGetValue(ai, out var order)) return;
        try
        {
            // Once selected, if the AI's own target drifts away from the enemy, the order ends.
            if ((order.Selected && ai.GetTargetCreature() != order.Enemy) || !Valid(order)) { combat.End(order, "target_or_follower_ineligible"); return; }
            if (!combat._path(ai, order.Enemy.transform.position)) { combat.End(order, "path_unavailable"); return; }
            if (!order.Selected)
            {
                // On first selection, zeroing the sensed timer makes the AI treat the enemy as
                // just sensed.
                order.AssignedByUs = __result != order.Enemy && ai.GetTargetCreature() != order.Enemy;
                combat._sinceSensed(ai) = 0;
            }
            // An unseen enemy's position becomes the last-known target position, with the reached
            // flag cleared, so the AI heads there.
            if (!ai.CanSenseTarget(order.Enemy)) { combat._lastPosition(ai) = order.Enemy.transform.position; combat._reachedPosition(ai) = false; }
            order.Selected = true; __result = order.Enemy;
        }
        catch (System.Exception error) { combat._failed(error); }
    }

    internal bool Touch(ZDOID actor, int number, ZDOID animal, bool cancel)
    {
        // A cancel is remembered even when no live order matches, so a later Start with that
        // number is refused.
        if (cancel) Remember(actor, animal, number);
        foreach (var order in _orders.Values)
            if (order.Actor == actor && order.Number == number && order.Animal == animal)
            {
                // Returning right after End avoids continuing to enumerate _orders once End has
                // removed an entry from it.
                if (cancel) End(order, "recalled");
                else order.Deadline = Time.unscaledTime + 8;
                return true;
            }
        return false;
    }

    internal void Tick(float now)
    {
        _expired.Clear();
        foreach (var pair in _closed) if (now > pair.Value.Until) _expired.Add(pair.Key);
        foreach (var key in _expired) _closed.Remove(key);
        _ending.Clear();
        foreach (var order in _orders.Values)
        {
            // Timeout wins over ineligibility, which wins over target loss.
            if (now >= order.Deadline) order.EndReason = "owner_timeout";
            else if (!Valid(order)) order.EndReason = "target_or_follower_ineligible";
            else if (order.Selected && order.AI.GetTargetCreature() != order.Enemy) order.EndReason = "native_target_lost";
            if (order.EndReason.Length > 0) _ending.Add(order);
            else if (order.Selected && !order.ReachedWeaponRange && order.AI.GetComponent<Humanoid>().GetCurrentWeapon() is { } weapon &&
                Vector3.Distance(order.AI.transform.position, order.Enemy.transform.position) - order.Enemy.GetRadius() < weapon.m_shared.m_aiAttackRange)
            {
                order.ReachedWeaponRange = true; _trace(order, "within_weapon_range");
            }
        }
        foreach (var order in _ending) End(order, order.EndReason);
    }

    private void Remember(ZDOID actor, ZDOID animal, int number)
    {
        var key = (actor, animal);
        // Never lowers a stored number. A new key is dropped at 512 entries, but an existing key
        // is still refreshed for 10 seconds.
        if (_closed.TryGetValue(key, out var closed) && closed.Number > number) return;
        if (_closed.Count >= 512 && !_closed.ContainsKey(key)) return;
        _closed[key] = (number, Time.unscaledTime + 10);
    }

    private void End(Order order, string reason)
    {
        Remember(order.Actor, order.Animal, order.Number);
        _orders.Remove(order.AI);
        // The target is cleared only if this code assigned it, the AI is owned here and it still
        // targets the enemy, so a target the AI chose itself is kept.
        if (order.AssignedByUs && order.AI != null && order.AI.GetComponent<ZNetView>()?.IsOwner() == true && order.AI.GetTargetCreature() == order.Enemy) _target(order.AI) = null;
        _trace(order, reason); _ended(order);
    }

    public void Dispose()
    {
        // Copies the orders first because End removes from _orders. The hooks and _current are
        // cleared even if an End throws, and _current only when it is this instance.
        try { foreach (var order in new List<Order>(_orders.Values)) End(order, "owner_shutdown"); }
        finally { _hooks.UnpatchSelf(); if (ReferenceEquals(_current, this)) _current = null; }
    }
}
