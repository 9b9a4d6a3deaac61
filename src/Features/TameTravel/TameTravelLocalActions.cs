/*
 * Installs Harmony hooks on native player, tame, portal, dungeon and summon methods and sends each
 * hooked event to the shared controller and summon tracker. A hook only acts when this is the one
 * active instance and the world object it captured is still current. A world portal use is
 * recorded in the portal prefix, matched in TeleportTo against the computed exit position and
 * rotation, and then turned into a summon gate; an accepted dungeon dialogue builds a gate
 * directly. When the local player's teleport state goes from teleporting to not teleporting,
 * pending summons are finished or cancelled and the controller is told the trip ended. Exceptions
 * from hook work go to the fail callback instead of back into native code.
 */
using System;
using System.Collections;
using HarmonyLib;
using HeimKit.Core.Native;
using UnityEngine;
namespace HeimKit.Features.TameTravel {
    // Keep all patches active so transitions cannot race a setting toggle.
    internal sealed class TameTravelLocalActions : IDisposable {
        private readonly TameTravelController _controller;
        /// <summary>
        /// Receives every exception caught inside a hook, so the patched native method carries on
        /// as if unpatched.
        /// </summary>
        private readonly Action<Exception> _fail;
        private readonly Harmony _hooks = new Harmony("heimkit.tametravel.local");
        /// <summary>
        /// Captured at construction; Active compares it with the current ZDOMan instance so the
        /// hooks do nothing once a world change leaves this instance stale.
        /// </summary>
        private readonly ZDOMan _world = ZDOMan.instance;
        /// <summary>
        /// Set by BeforePortal and consumed by TeleportAccepted; null when no portal trip is
        /// waiting for its TeleportTo call.
        /// </summary>
        private PortalAttempt? _attempt;
        /// <summary>
        /// The single instance the static hooks reach; it is set only after every patch succeeds
        /// and cleared by Dispose.
        /// </summary>
        private static TameTravelLocalActions _active;
        internal TameTravelSummons Summons { get; }
        internal TameTravelLocalActions(TameTravelController controller, TameTravelSettings settings,
            Action<Exception> fail)
        {
            _controller = controller;
            Summons = new TameTravelSummons(settings);
            _fail = fail;
            // A second instance is rejected before any patching, so two adapters never handle the
            // same native call twice.
            if (_active != null) {
                throw new InvalidOperationException("Local tame travel hooks are already active.");
            }
            try {
                _hooks.Patch(NativeAccess.Target(typeof(Chat), nameof(Chat.SendText),
                    new[] { typeof(Talker.Type), typeof(string) }), postfix: Hook("ChatSent"));
                _hooks.Patch(NativeAccess.Target(typeof(Player), nameof(Player.StartEmote),
                    new[] { typeof(string), typeof(bool) }), postfix: Hook("EmoteStarted"));
                _hooks.Patch(NativeAccess.Target(typeof(Tameable), nameof(Tameable.Command),
                    new[] { typeof(Humanoid), typeof(bool) }), prefix: Hook("BeforeTameCommand"));
                // The finalizer runs even when Teleport throws, so the attempt saved by the prefix
                // is always put back.
                _hooks.Patch(NativeAccess.Target(typeof(TeleportWorld), nameof(TeleportWorld.Teleport),
                    new[] { typeof(Player) }), prefix: Hook("BeforePortal"), finalizer: Hook("AfterPortal"));
                _hooks.Patch(NativeAccess.Target(typeof(Player), nameof(Player.TeleportTo),
                    new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) }), postfix: Hook("TeleportAccepted"));
                // UpdateTeleport is patched on both sides so the teleporting state before and
                // after one update can be compared.
                _hooks.Patch(NativeAccess.Target(typeof(Player), "UpdateTeleport",
                    new[] { typeof(float) }), prefix: Hook("BeforeTeleportUpdate"),
                    postfix: Hook("AfterTeleportUpdate"));
                _hooks.Patch(NativeAccess.Target(typeof(SpawnAbility), "Spawn", Array.Empty<Type>()),
                    postfix: Hook("ObserveSpawn"));
                _hooks.Patch(NativeAccess.Target(typeof(ZNetScene), nameof(ZNetScene.Destroy),
                    new[] { typeof(GameObject) }), prefix: Hook("BeforeDestroy"));
                _hooks.Patch(NativeAccess.Target(typeof(Tameable), "RPC_Command",
                    new[] { typeof(long), typeof(ZDOID), typeof(bool) }), postfix: Hook("CommandApplied"));
                _hooks.Patch(NativeAccess.Target(typeof(Tameable), "UpdateSummon", Array.Empty<Type>()),
                    prefix: Hook("CheckSummonDistance"));
                _hooks.Patch(NativeAccess.Target(typeof(Teleport), "Interact",
                    new[] { typeof(Humanoid), typeof(bool), typeof(bool) }), postfix: Hook("DungeonAccepted"));
                _active = this;
            } catch {
                // Removes any patches that went in before the failure and then rethrows; _active
                // is still unset here, so Dispose leaves it alone.
                Dispose();
                throw;
            }
        }
        /// <summary>
        /// The string must match the name of one of the private static hook methods below.
        /// </summary>
        private static HarmonyMethod Hook(string method)
        {
            return new HarmonyMethod(typeof(TameTravelLocalActions), method);
        }
        private static TameTravelLocalActions Active
        {
            // Yields null when no instance is active or ZDOMan.instance has been replaced, and
            // every hook then returns early.
            get { return _active != null && ReferenceEquals(_active._world, ZDOMan.instance) ? _active : null; }
        }
        private static void ObserveSpawn(SpawnAbility __instance, Character ___m_owner,
            ItemDrop.ItemData ___m_weapon, ref IEnumerator __result)
        {
            TameTravelLocalActions adapter = Active;
            // Only the local player's skeleton staff casts that command on spawn are wrapped;
            // every other spawn keeps its original coroutine.
            if (adapter == null || !(___m_owner is Player owner) || owner != Player.m_localPlayer
                || ___m_weapon?.m_dropPrefab == null
                || Utils.GetPrefabName(___m_weapon.m_dropPrefab) != "StaffSkeleton"
                || !__instance.m_commandOnSpawn
                || Utils.GetPrefabName(__instance.gameObject) != "staff_skeleton_spawn") { return; }
            // Replacing __result hands the native coroutine to Summons.ObserveCast, and the
            // enumerator it returns runs in its place.
            __result = adapter.Summons.ObserveCast(__result, owner);
        }
        // Runs before the scene destroys the object, while its ZDO is still reachable.
        private static void BeforeDestroy(GameObject go)
        {
            TameTravelLocalActions adapter = Active;
            // The lookup is skipped unless summons are pending; an object without a ZNetView
            // passes null to Forget.
            if (adapter?.Summons.Pending != true || go == null) { return; }
            try { adapter.Summons.Forget(go.GetComponent<ZNetView>()?.GetZDO()); }
            catch (Exception ex) { adapter._fail(ex); }
        }
        private static void CommandApplied(Tameable __instance)
        {
            TameTravelLocalActions adapter = Active;
            if (adapter?.Summons.Pending != true) { return; }
            try {
                GameObject follow = __instance.GetComponent<MonsterAI>()?.GetFollowTarget();
                // After the command, a creature that follows anything other than the local player
                // is dropped from the pending summons.
                if (follow != Player.m_localPlayer?.gameObject) {
                    adapter.Summons.Forget(__instance.GetComponent<ZNetView>()?.GetZDO());
                }
            } catch (Exception ex) { adapter._fail(ex); }
        }
        private static bool CheckSummonDistance(Tameable __instance)
        {
            TameTravelLocalActions adapter = Active;
            if (adapter == null) { return true; }
            // Returning false skips the native UpdateSummon for this call; on any error the native
            // method runs as usual.
            try { return !adapter.Summons.DeferDistanceCheck(__instance); }
            catch (Exception ex) { adapter._fail(ex); return true; }
        }
        // Native code sets character.Dungeon when the dialogue is accepted and then calls TeleportTo.
        private static void DungeonAccepted(Teleport __instance, Humanoid character, bool __result)
        {
            TameTravelLocalActions adapter = Active;
            TameTravelActor host;
            // Only a successful interaction by the local player starts a gate, and only while the
            // controller accepts summons.
            if (!__result || adapter?._controller.AcceptSummons != true
                || !TameTravelActor.TryLocal(character as Player, out host)) { return; }
            try {
                if (!adapter._controller.SummonerReady(host)) { return; }
                Player player = host.Local;
                Vector3 from = player.transform.position;
                TameTravelSummonGate gate = TameTravelSummonGate.Dungeon(__instance, from, 8f);
                // No gate means no summon transfer for this dungeon trip.
                if (gate == null) { return; }
                adapter.Summons.Begin(player, from, gate);
                // Guests are given the same gate that governs the host's summons.
                adapter._controller.GuestSummons?.LocalAccepted(host, gate);
            } catch (Exception ex) { adapter._fail(ex); }
        }
        private static void ChatSent(string text)
        {
            TameTravelLocalActions adapter = Active;
            TameTravelActor owner;
            if (adapter == null || !TameTravelActor.TryLocal(Player.m_localPlayer, out owner)) { return; }
            try { adapter._controller.LocalCommand(owner, text, false); }
            catch (Exception ex) { adapter._fail(ex); }
        }
        private static void EmoteStarted(Player __instance, string emote, bool __result)
        {
            TameTravelLocalActions adapter = Active;
            TameTravelActor owner;
            // Emotes that did not start are ignored; chat text and emote names reach the same
            // LocalCommand, with the flag telling them apart.
            if (!__result || adapter == null || !TameTravelActor.TryLocal(__instance, out owner)) { return; }
            try { adapter._controller.LocalCommand(owner, emote, true); }
            catch (Exception ex) { adapter._fail(ex); }
        }
        private static void BeforeTameCommand(Tameable __instance, Humanoid user, bool message)
        {
            TameTravelLocalActions adapter = Active;
            TameTravelActor owner;
            if (adapter == null || !TameTravelActor.TryLocal(user as Player, out owner)) { return; }
            try {
                ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                // As a prefix, this runs before the native command is applied; the tracker sees
                // the command before the controller toggles, and both get the creature's ZDO,
                // which may be null.
                adapter.Summons.SpawnCommand(owner.Local, zdo);
                adapter._controller.LocalToggle(owner, zdo, message);
            } catch (Exception ex) { adapter._fail(ex); }
        }
        private static void BeforePortal(TeleportWorld __instance, Player player, out PortalAttempt? __state)
        {
            TameTravelLocalActions adapter = Active;
            // The previous attempt is saved in __state and restored by AfterPortal, so the new
            // attempt is visible only while Teleport runs, which is when it calls TeleportTo.
            __state = adapter?._attempt;
            if (adapter == null) { return; }
            adapter._attempt = null;
            TameTravelActor host;
            if (!TameTravelActor.TryLocal(player, out host)) { return; }
            try {
                ZDO source = __instance.GetComponent<ZNetView>()?.GetZDO();
                // The saved portal connection determines both the rotation and the native exit point.
                if (source == null || !source.IsValid()) { return; }
                ZDO destination = adapter._world.GetZDO(source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
                if (destination == null || !destination.IsValid()) { return; }
                Quaternion rotation = destination.GetRotation();
                // Exit is m_exitDistance ahead of the destination along its facing and raised one
                // unit; for example, facing +Z at (10,0,20) with exit distance 1 gives (10,1,21).
                Vector3 exit = destination.GetPosition() + rotation * Vector3.forward * __instance.m_exitDistance
                    + Vector3.up;
                adapter._attempt = new PortalAttempt(host, source, destination.m_uid,
                    player.transform.position, exit, rotation);
            } catch (Exception ex) { adapter._fail(ex); }
        }
        private static void AfterPortal(PortalAttempt? __state)
        {
            TameTravelLocalActions adapter = Active;
            if (adapter != null) { adapter._attempt = __state; }
        }
        private static void TeleportAccepted(Player __instance, Vector3 pos, Quaternion rot,
            bool distantTeleport, bool __result)
        {
            TameTravelLocalActions adapter = Active;
            // Any accepted teleport of the local player first cancels pending summons, so an
            // earlier gate never carries over into a new trip.
            if (__result && adapter != null && ReferenceEquals(__instance, Player.m_localPlayer)) {
                adapter.Summons.Cancel();
            }
            // The call counts as the recorded portal trip only for a distant teleport of the
            // recorded host to the computed exit, with position within 0.01 units (squared
            // distance 0.0001) and rotation within 0.01 degrees.
            if (!__result || !distantTeleport || adapter?._attempt is not PortalAttempt attempt
                || !ReferenceEquals(__instance, attempt.Host.Local)
                || (pos - attempt.Exit).sqrMagnitude > 0.0001f
                || Quaternion.Angle(rot, attempt.Rotation) > 0.01f) { return; }
            // Cleared before use so that one recorded attempt is consumed at most once.
            adapter._attempt = null;
            try {
                adapter._controller.LocalPortalAccepted(attempt.Host, attempt.Source, attempt.Destination,
                    attempt.From, pos);
                ZDOID sourceId = attempt.Source.m_uid;
                // The source id and tag are captured now so the gate check can later detect a
                // portal that was replaced, re-tagged or relinked.
                string tag = attempt.Source.GetString(ZDOVars.s_tag, "");
                if (adapter._controller.AcceptSummons && adapter._controller.SummonerReady(attempt.Host)) {
                    // The gate check passes only while the same source ZDO is still registered,
                    // still a portal and still carries its tag, still pairs with the original
                    // destination, and that destination's exit still lands on the arrival point.
                    TameTravelSummonGate gate = new(attempt.Source.GetPosition(), pos, rot, () => {
                        ZDO current = adapter._world.GetZDO(sourceId);
                        return ReferenceEquals(current, attempt.Source)
                            && TameTravelRules.Portal(attempt.Source) != null
                            && attempt.Source.GetString(ZDOVars.s_tag, "") == tag
                            && TameTravelController.PortalPairRejection(attempt.Source,
                                out ZDO resolved) == null
                            && resolved.m_uid == attempt.Destination
                            && (resolved.GetPosition() + resolved.GetRotation() * Vector3.forward
                                * TameTravelRules.Portal(attempt.Source).m_exitDistance + Vector3.up - pos)
                                    .sqrMagnitude < 0.0001f;
                    });
                    adapter.Summons.Begin(__instance, attempt.From, gate);
                    adapter._controller.GuestSummons?.LocalAccepted(attempt.Host, gate);
                }
            } catch (Exception ex) { adapter._fail(ex); }
        }
        // Record whether the local player was teleporting before this update.
        private static void BeforeTeleportUpdate(Player __instance, out bool __state)
        {
            __state = Active != null && ReferenceEquals(__instance, Player.m_localPlayer)
                && __instance.IsTeleporting();
        }
        private static void AfterTeleportUpdate(Player __instance, bool __state)
        {
            TameTravelLocalActions adapter = Active;
            TameTravelActor host;
            // Acts only on the update where teleporting changes from true to false for the local
            // player.
            if (!__state || __instance.IsTeleporting() || adapter == null
                || !TameTravelActor.TryLocal(__instance, out host)) { return; }
            try {
                // Pending summons are moved only while the summoner is still ready; otherwise they
                // are dropped.
                if (adapter.Summons.Pending && adapter._controller.SummonerReady(host)) {
                    // RecordSummonMove is passed to Finish as a callback, and the result is then
                    // reported to the controller as arrived.
                    var summon = adapter.Summons.Finish(__instance, adapter._controller.RecordSummonMove);
                    adapter._controller.SummonsArrived(summon, __instance);
                } else { adapter.Summons.Cancel(); }
                adapter._controller.GuestSummons?.LocalFinished(host, __instance.transform.position);
                // Follow only after the native transfer and avatar management have completed.
                adapter._controller.LocalPortalFinished(host, __instance.transform.position);
            } catch (Exception ex) { adapter._fail(ex); }
        }
        public void Dispose()
        {
            // The static slot is cleared only if it still points to this instance, so disposing
            // another instance leaves the active one in place.
            if (ReferenceEquals(_active, this)) { _active = null; }
            _attempt = null;
            Summons.Cancel();
            // Removes only the patches registered under this Harmony id.
            _hooks.UnpatchSelf();
        }
        /// <summary>
        /// A snapshot of one portal use taken before the native teleport; Exit and Rotation are the
        /// values TeleportTo must receive for the match.
        /// </summary>
        private readonly struct PortalAttempt {
            internal readonly TameTravelActor Host;
            internal readonly ZDO Source;
            internal readonly ZDOID Destination;
            internal readonly Vector3 From;
            internal readonly Vector3 Exit;
            internal readonly Quaternion Rotation;
            internal PortalAttempt(TameTravelActor host, ZDO source, ZDOID destination, Vector3 from,
                Vector3 exit, Quaternion rotation)
            {
                Host = host; Source = source; Destination = destination; From = from; Exit = exit;
                Rotation = rotation;
            }
        }
    }
}
