/*
 * Hooks game methods through Harmony so that local-player chat, emotes, tame commands, portal and
 * dungeon teleports, skeleton-staff spawns and summon distance checks reach the tame-travel
 * controller and its summons tracker. Only one instance may be active at a time, and it is held in
 * a static field. The hooks find it through Active, which ignores it once the world's ZDOMan
 * instance has been replaced. A portal use is captured before the game's teleport into a
 * PortalAttempt and matched against the later TeleportTo call to begin summons, which finish or
 * cancel when the player stops teleporting. Most hooks catch exceptions and hand them to the fail
 * callback instead of letting them escape into the game method.
 */
using System;
using System.Collections;
using HarmonyLib;
using HeimKit.Core.Native;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

internal sealed class TameTravelLocalActions : IDisposable
{
    private readonly TameTravelController _controller;
    private readonly Action<Exception> _fail;
    /// <summary>
    /// Dispose calls UnpatchSelf, which removes the patches registered under this Harmony id.
    /// </summary>
    private readonly Harmony _hooks = new("heimkit.tametravel.local");
    /// <summary>
    /// Captured at construction so that Active can detect a replaced world manager and turn every
    /// hook into a no-op.
    /// </summary>
    private readonly ZDOMan _world = ZDOMan.instance;
    /// <summary>
    /// Set by BeforePortal during a portal's Teleport call and consumed once by TeleportAccepted.
    /// </summary>
    private PortalAttempt? _attempt;
    private static TameTravelLocalActions _active;

    internal TameTravelSummons Summons { get; }

    internal TameTravelLocalActions(
             TameTravelController controller,
             TameTravelSettings settings,
             Action<Exception> fail)
    {
        _controller = controller;
        Summons = new TameTravelSummons(settings);
        _fail = fail;
        // A second instance throws before patching anything, so the first instance's hooks are
        // never doubled.
        if (_active != null)
            throw new InvalidOperationException("Local tame travel hooks are already active.");
        try
        {
            _hooks.Patch(NativeAccess.Target(typeof(Chat), "SendText",
                         typeof(Talker.Type), typeof(string)),
                         postfix: Hook(nameof(ChatSent)));
            _hooks.Patch(NativeAccess.Target(typeof(Player), "StartEmote",
                         typeof(string), typeof(bool)),
                         postfix: Hook(nameof(EmoteStarted)));
            _hooks.Patch(NativeAccess.Target(typeof(Tameable), "Command",
                         typeof(Humanoid), typeof(bool)),
                         prefix: Hook(nameof(BeforeTameCommand)));
            _hooks.Patch(NativeAccess.Target(typeof(TeleportWorld), "Teleport",
                         typeof(Player)),
                         prefix: Hook(nameof(BeforePortal)),
                         finalizer: Hook(nameof(AfterPortal)));
            _hooks.Patch(NativeAccess.Target(typeof(Player), "TeleportTo",
                         typeof(Vector3), typeof(Quaternion), typeof(bool)),
                         postfix: Hook(nameof(TeleportAccepted)));
            _hooks.Patch(NativeAccess.Target(typeof(Player), "UpdateTeleport", typeof(float)),
                         prefix: Hook(nameof(BeforeTeleportUpdate)),
                         postfix: Hook(nameof(AfterTeleportUpdate)));
            _hooks.Patch(NativeAccess.Target(typeof(SpawnAbility), "Spawn"),
                         postfix: Hook(nameof(ObserveSpawn)));
            _hooks.Patch(NativeAccess.Target(typeof(ZNetScene), nameof(ZNetScene.Destroy),
                         typeof(GameObject)),
                         prefix: Hook(nameof(BeforeDestroy)));
            _hooks.Patch(NativeAccess.Target(typeof(Tameable), "RPC_Command",
                         typeof(long), typeof(ZDOID), typeof(bool)),
                         postfix: Hook(nameof(CommandApplied)));
            _hooks.Patch(NativeAccess.Target(typeof(Tameable), "UpdateSummon"),
                         prefix: Hook(nameof(CheckSummonDistance)));
            _hooks.Patch(NativeAccess.Target(typeof(Teleport), nameof(Teleport.Interact),
                         typeof(Humanoid), typeof(bool), typeof(bool)),
                         postfix: Hook(nameof(DungeonAccepted)));
            // Published only after every patch succeeds, so a failed constructor leaves no active
            // instance.
            _active = this;
        }
        catch
        {
            // Removes whatever patches were applied before the failure, then rethrows the original
            // exception.
            Dispose();
            throw;
        }
    }

    private static HarmonyMethod Hook(string method)
    {
        return new HarmonyMethod(typeof(TameTravelLocalActions), method);
    }

    /// <summary>
    /// Yields null when nothing is active or the ZDOMan in use differs from the one captured, for
    /// example after a new world has loaded.
    /// </summary>
    private static TameTravelLocalActions Active => _active != null && _active._world ==
        ZDOMan.instance ? _active : null;

    /// <summary>
    /// Only the local player's cast with the StaffSkeleton weapon, a staff_skeleton_spawn ability
    /// and command-on-spawn set is handled; replacing __result wraps the spawn coroutine so Summons
    /// can watch it.
    /// </summary>
    private static void ObserveSpawn(SpawnAbility __instance, Character ___m_owner,
                 ItemDrop.ItemData ___m_weapon, ref IEnumerator __result)
    {
        var adapter = Active;
        if (adapter == null || ___m_owner is not Player player ||
            player != Player.m_localPlayer ||
            ___m_weapon?.m_dropPrefab == null ||
            Utils.GetPrefabName(___m_weapon.m_dropPrefab) != "StaffSkeleton" ||
            !__instance.m_commandOnSpawn ||
            Utils.GetPrefabName(__instance.gameObject) != "staff_skeleton_spawn")
            return;
        __result = adapter.Summons.ObserveCast(__result, player);
    }

    private static void BeforeDestroy(GameObject go)
    {
        var adapter = Active;
        // Destruction matters only while summons are pending; the object is dropped from them by
        // its ZDO, which may be null.
        if (adapter?.Summons.Pending != true || go == null) return;
        try
        {
            adapter.Summons.Forget(go.GetComponent<ZNetView>()?.GetZDO());
        }
        catch (Exception error)
        {
            adapter._fail(error);
        }
    }

    private static void CommandApplied(Tameable __instance)
    {
        var adapter = Active;
        if (adapter?.Summons.Pending != true) return;
        try
        {
            // After a command takes effect, a creature that no longer follows the local player is
            // removed from pending summons.
            if (__instance.GetComponent<MonsterAI>()?.GetFollowTarget() !=
                Player.m_localPlayer?.gameObject)
                adapter.Summons.Forget(__instance.GetComponent<ZNetView>()?.GetZDO());
        }
        catch (Exception error)
        {
            adapter._fail(error);
        }
    }

    /// <summary>
    /// As a Harmony prefix, returning false skips the game's UpdateSummon; with no adapter or on
    /// error it returns true so the original still runs.
    /// </summary>
    private static bool CheckSummonDistance(Tameable __instance)
    {
        var adapter = Active;
        if (adapter == null) return true;
        try
        {
            return !adapter.Summons.DeferDistanceCheck(__instance);
        }
        catch (Exception error)
        {
            adapter._fail(error);
            return true;
        }
    }

    private static void DungeonAccepted(Teleport __instance, Humanoid character,
                 bool __result)
    {
        var adapter = Active;
        // Proceeds only when the game accepted the interaction, summons are enabled and the
        // character is the local player.
        if (!__result || adapter == null || !adapter._controller.AcceptSummons ||
            !TameTravelActor.TryLocal(character as Player, out var host)) return;
        try
        {
            if (!adapter._controller.SummonerReady(host)) return;
            var player = host.Local;
            var from = player.transform.position;
            // A null gate means no usable dungeon exit; the gate's Valid check is later used to
            // confirm the summons can still complete.
            var gate = TameTravelSummonGate.Dungeon(__instance, from);
            if (gate == null) return;
            adapter.Summons.Begin(player, from, gate.Exit, gate.Rotation, gate.Valid);
            adapter._controller.GuestSummons?.LocalAccepted(host, gate);
        }
        catch (Exception error)
        {
            adapter._fail(error);
        }
    }

    private static void ChatSent(string text)
    {
        var adapter = Active;
        if (adapter == null || !TameTravelActor.TryLocal(Player.m_localPlayer, out var host))
            return;
        try
        {
            // The false flag marks typed chat, as opposed to the emote path below, which passes
            // true.
            adapter._controller.LocalCommand(host, text, false);
        }
        catch (Exception error)
        {
            adapter._fail(error);
        }
    }

    private static void EmoteStarted(Player __instance, string emote, bool __result)
    {
        var adapter = Active;
        if (!__result || adapter == null || !TameTravelActor.TryLocal(__instance, out var host))
            return;
        try
        {
            adapter._controller.LocalCommand(host, emote, true);
        }
        catch (Exception error)
        {
            adapter._fail(error);
        }
    }

    private static void BeforeTameCommand(Tameable __instance, Humanoid user, bool message)
    {
        var adapter = Active;
        if (adapter == null || !TameTravelActor.TryLocal(user as Player, out var host)) return;
        try
        {
            // Resolved once and shared by both calls, which may receive null when the creature has
            // no ZNetView.
            var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            adapter.Summons.SpawnCommand(host.Local, zdo);
            adapter._controller.LocalToggle(host, zdo, message);
        }
        catch (Exception error)
        {
            adapter._fail(error);
        }
    }

    /// <summary>
    /// Prefix stores the previous attempt in __state and clears it, so only an attempt built during
    /// this Teleport call is visible to TeleportAccepted; the finalizer restores the previous value
    /// afterwards, even if Teleport throws.
    /// </summary>
    private static void BeforePortal(TeleportWorld __instance, Player player,
                 out PortalAttempt? __state)
    {
        var adapter = Active;
        __state = adapter?._attempt;
        if (adapter == null) return;
        adapter._attempt = null;
        if (!TameTravelActor.TryLocal(player, out var host)) return;
        try
        {
            var source = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (source == null || !source.IsValid()) return;
            var destination = adapter._world.GetZDO(
                     source.GetConnectionZDOID(global::ZDOExtraData.ConnectionType.Portal));
            if (destination == null || !destination.IsValid()) return;
            var rotation = destination.GetRotation();
            // Exit point is the destination position moved m_exitDistance along its forward and
            // one unit up; facing +z at the origin with distance 1 it is (0, 1, 1).
            var translation = destination.GetPosition()
                + rotation * Vector3.forward * __instance.m_exitDistance + Vector3.up;
            adapter._attempt = new PortalAttempt(host, source, destination.m_uid,
                   player.transform.position, translation, rotation);
        }
        catch (Exception error)
        {
            adapter._fail(error);
        }
    }

    private static void AfterPortal(PortalAttempt? __state)
    {
        var adapter = Active;
        if (adapter != null) adapter._attempt = __state;
    }

    private static void TeleportAccepted(Player __instance, Vector3 pos,
                 Quaternion rot, bool distantTeleport, bool __result)
    {
        var adapter = Active;
        // Any accepted teleport of the local player first drops pending summons, so a new portal
        // use cannot inherit an older one.
        if (__result && adapter != null && __instance == Player.m_localPlayer)
            adapter.Summons.Cancel();
        if (!__result || !distantTeleport || adapter == null) return;
        // The call must be for the same player and land within 0.01 units (squared 0.0001) and
        // 0.01 degrees of the expected exit.
        if (adapter._attempt is not { } attempt || !ReferenceEquals(__instance, attempt.Host.Local) ||
            (pos - attempt.Exit).sqrMagnitude > 0.0001f || Quaternion.Angle(rot, attempt.Rotation) > 0.01f) return;
        // Cleared before use so one portal attempt can start summons only once.
        adapter._attempt = null;
        try
        {
            adapter._controller.LocalPortalAccepted(attempt.Host, attempt.Source,
                                attempt.Destination, attempt.From, pos);
            var sourceId = attempt.Source.m_uid;
            var tag = attempt.Source.GetString(ZDOVars.s_tag, "");
            // Rechecked later: the source ZDO is still registered under the same id, is still a
            // portal with the same tag, is still paired with the same destination, and its
            // recomputed exit still lies within 0.01 units of the arrival point.
            bool Continuation()
            {
                var world = adapter._world;
                return world.GetZDO(sourceId) == attempt.Source &&
                                    TameTravelRules.Portal(attempt.Source) != null &&
                                    attempt.Source.GetString(ZDOVars.s_tag, "") == tag &&
                                    TameTravelController.PortalPairRejection(attempt.Source,
                                                              out var destination) ==
                                        null && destination!.m_uid == attempt.Destination &&
                                    (destination.GetPosition() + destination.GetRotation() *
                                     Vector3.forward *
                                     TameTravelRules.Portal(attempt.Source).m_exitDistance +
                                     Vector3.up - pos).sqrMagnitude < 0.0001f;
            }
            if (adapter._controller.AcceptSummons &&
                adapter._controller.SummonerReady(attempt.Host))
            {
                adapter.Summons.Begin(__instance, attempt.From, pos, rot, Continuation);
                adapter._controller.GuestSummons?.LocalAccepted(attempt.Host,
                    new TameTravelSummonGate(attempt.From, pos, rot, Continuation));
            }
        }
        catch (Exception error)
        {
            adapter._fail(error);
        }
    }

    private static void BeforeTeleportUpdate(Player __instance, out bool __state)
    {
        // Records whether the local player was teleporting before the game's update runs.
        __state = Active != null && ReferenceEquals(__instance, Player.m_localPlayer) &&
            __instance.IsTeleporting();
    }

    private static void AfterTeleportUpdate(Player __instance, bool __state)
    {
        var adapter = Active;
        // Continues only on the transition from teleporting to no longer teleporting during this
        // update.
        if (!__state || __instance.IsTeleporting() || adapter == null ||
            !TameTravelActor.TryLocal(__instance, out var host)) return;
        try
        {
            if (adapter.Summons.Pending && adapter._controller.SummonerReady(host))
            {
                // Finish receives RecordSummonMove as a callback, and its result is passed to
                // SummonsArrived together with the player.
                adapter._controller.SummonsArrived(
                    adapter.Summons.Finish(__instance,
                                      adapter._controller.RecordSummonMove),
                    __instance);
            }
            else
            {
                adapter.Summons.Cancel();
            }
            // Guest summons and the portal state both receive the final position, whether the
            // summons finished or were cancelled.
            adapter._controller.GuestSummons?.LocalFinished(host,
                __instance.transform.position);
            adapter._controller.LocalPortalFinished(host, __instance.transform.position);
        }
        catch (Exception error)
        {
            adapter._fail(error);
        }
    }

    public void Dispose()
    {
        // Also called from the failing constructor, so the static is cleared only when it refers
        // to this instance.
        if (_active == this) _active = null;
        _attempt = null;
        Summons.Cancel();
        _hooks.UnpatchSelf();
    }

    /// <summary>
    /// Snapshot of one portal use: acting player, source portal ZDO, destination id, starting
    /// position and the expected exit position and rotation.
    /// </summary>
    private readonly struct PortalAttempt
    {
        internal readonly TameTravelActor Host;
        internal readonly ZDO Source;
        internal readonly ZDOID Destination;
        internal readonly Vector3 From;
        internal readonly Vector3 Exit;
        internal readonly Quaternion Rotation;

        internal PortalAttempt(TameTravelActor host, ZDO source, ZDOID destination,
                   Vector3 from, Vector3 exit, Quaternion rotation)
        {
            Host = host;
            Source = source;
            Destination = destination;
            From = from;
            Exit = exit;
            Rotation = rotation;
        }
    }
}
