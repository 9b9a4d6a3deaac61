/*
 * Installs Harmony hooks that let the active SharedMapController observe and correct map-table
 * data and related world records. Incoming packets open a per-thread batch: BeginPacket records
 * the controller and sending peer in thread-static fields, the ZDO deserialize hooks read them to
 * snapshot tables, pillars and resource records before an update and report them after it, and
 * EndPacket restores the previous values and closes the batch. ZDO.Set hooks normalize every
 * external write to a table's data field, and Write bypasses them through a counter. On
 * player-hosted games, further hooks pass local map reads and writes, exploration and mining calls
 * to the controller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using UnityEngine;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap;

internal sealed class SharedMapPatches : IDisposable
{
    private readonly Harmony _harmony = new Harmony("heimkit.sharedmap");
    private IDisposable? _packets;
    /// <summary>
    /// Set only while an incoming packet from a ready peer is being handled on this thread, so the
    /// hooks can tell replicated changes from local ones.
    /// </summary>
    [ThreadStatic] private static SharedMapController? _receiving;
    /// <summary>
    /// Nesting counter raised by Write; while it is nonzero BeforeSet lets table writes through
    /// unchanged, so the mod's own corrected data is not normalized again.
    /// </summary>
    [ThreadStatic] private static int _internalWrite;
    [ThreadStatic] private static ZNetPeer? _receivingPeer;

    private static MethodInfo Target(Type type, string name, params Type[] parameters) => NativeAccess.Target(type, name, parameters);
    private static HarmonyMethod Hook(string name) => new HarmonyMethod(typeof(SharedMapPatches), name);

    /// <summary>
    /// Resolves each method that Install patches, plus a few others, and discards the results; the
    /// player-hosted targets are resolved only when playerHosted is true.
    /// </summary>
    public static void CheckCompatibility(bool playerHosted = false)
    {
        Target(typeof(ZDOMan), "GetAllZDOsWithPrefabIterative", typeof(string), typeof(List<ZDO>), typeof(int).MakeByRefType());
        Target(typeof(ZDOMan), "RPC_ZDOData", typeof(ZRpc), typeof(ZPackage));
        Target(typeof(ZDOMan), "GetPortalList");
        Target(typeof(ZDO), "Deserialize", typeof(ZPackage));
        Target(typeof(ZDO), "Set", typeof(int), typeof(byte[]));
        Target(typeof(ZDO), "SetPrefab", typeof(int));
        if (playerHosted)
        {
            ReadTarget();
            WriteTarget();
            Target(typeof(MapTable), "RPC_MapData", typeof(long), typeof(ZPackage));
            Target(typeof(Minimap), "AddSharedMapData", typeof(byte[]));
            ExploreTarget();
            RoutedSendTarget();
        }
    }

    private static MethodInfo ReadTarget() => Target(typeof(MapTable), "OnRead", typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool));
    private static MethodInfo WriteTarget() => Target(typeof(MapTable), "OnWrite", typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData));
    private static MethodInfo ExploreTarget() => Target(typeof(Minimap), "Explore", typeof(Vector3), typeof(float));
    private static MethodInfo RoutedSendTarget() => Target(typeof(ZRoutedRpc), "InvokeRoutedRPC", typeof(long), typeof(ZDOID), typeof(string), typeof(object[]));

    public void Install(bool playerHosted)
    {
        CheckCompatibility(playerHosted);
        // If any registration or patch fails, Dispose removes the packet hook and every patch
        // applied so far before the error is rethrown.
        try
        {
            _packets = IncomingPackets.RegisterData<MapPacketScope>(BeginData, null, EndPacket, null, PacketFailed, true);
            _harmony.Patch(Target(typeof(ZDO), "Deserialize", typeof(ZPackage)), prefix: Hook(nameof(BeforeDeserialize)), finalizer: Hook(nameof(AfterDeserialize)));
            _harmony.Patch(Target(typeof(ZDO), "Set", typeof(int), typeof(byte[])), prefix: Hook(nameof(BeforeSet)), postfix: Hook(nameof(AfterSet)));
            _harmony.Patch(Target(typeof(ZDO), "SetPrefab", typeof(int)), postfix: Hook(nameof(PrefabAssigned)));
            _harmony.Patch(Target(typeof(Leviathan), "Leave"), postfix: Hook(nameof(AfterLeviathanLeave)));
            if (playerHosted)
            {
                _harmony.Patch(ReadTarget(), prefix: Hook(nameof(BeforeLocalRead)));
                _harmony.Patch(WriteTarget(), prefix: Hook(nameof(BeforeLocalWrite)));
                _harmony.Patch(ExploreTarget(), postfix: Hook(nameof(AfterLocalExplore)));
                _harmony.Patch(RoutedSendTarget(), prefix: Hook(nameof(BeforeLocalRoutedSend)));
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private static void AfterLeviathanLeave(Leviathan __instance)
    {
        var controller = SharedMapController.Active;
        if (controller?.Running != true) return;
        // Only the owner of the pillar's ZDO reports it, so a pillar leaving is reported once and
        // not by every client that has it loaded.
        try
        {
            var view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner()) controller.PillarLeaving(view.GetZDO());
        }
        catch (Exception e) { controller.Fail(e); }
    }

    private static void AfterLocalExplore(Minimap __instance, Vector3 p, float radius)
    {
        var controller = SharedMapController.Active;
        // Exploration is reported only for the game's main minimap instance.
        if (controller?.Running != true || !object.ReferenceEquals(__instance, Minimap.instance)) return;
        try { controller.NativeExploration(p, radius); }
        catch (Exception e) { controller.Fail(e); }
    }

    private static void BeforeLocalRoutedSend(ZDOID targetZDO, string methodName, object[] parameters)
    {
        // Only these three routed calls count as mining actions; any other method name returns
        // before the controller is looked up.
        if (methodName != "RPC_ApplyOperation" && methodName != "RPC_Damage" && methodName != "Hit") return;
        var controller = SharedMapController.Active;
        // A send made while an incoming packet is being handled on this thread is skipped, so only
        // sends made outside packet handling are passed on.
        if (controller?.Running != true || _receivingPeer != null) return;
        try { controller.NativeMiningAction(targetZDO, methodName, parameters); }
        catch (Exception e) { controller.Fail(e); }
    }

    /// <summary>
    /// Returning false skips the game's read; reads with an item, or without a message, always go
    /// ahead unchanged.
    /// </summary>
    private static bool BeforeLocalRead(MapTable __instance, Humanoid user, ItemDrop.ItemData? item, bool showMessage) =>
        !showMessage || item != null || PrepareLocalInteraction(__instance, user, false);

    private static bool BeforeLocalWrite(MapTable __instance, Humanoid user, ItemDrop.ItemData? item) =>
        item != null || PrepareLocalInteraction(__instance, user, true);

    /// <summary>
    /// Returns true, leaving the original interaction to run, unless the controller is running, the
    /// game is player-hosted and the user is the local player. In that case the interaction runs
    /// only when the table has a valid ZDO and Reconcile accepts it, and a write is refused with a
    /// message when player writes are disabled.
    /// </summary>
    private static bool PrepareLocalInteraction(MapTable table, Humanoid user, bool write)
    {
        var controller = SharedMapController.Active;
        if (controller?.Running != true || !controller.PlayerHosted || !object.ReferenceEquals(user, Player.m_localPlayer)) return true;
        try
        {
            if (write && !controller.AllowsPlayerWrites)
            {
                user.Message(MessageHud.MessageType.Center, "SharedMap: Map writes are disabled.");
                return false;
            }
            var view = table.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && controller.Reconcile(zdo, write ? "host_table_write" : "host_table_read", true);
        }
        catch (Exception e)
        {
            controller.Fail(e);
            // Any controller error blocks the interaction after it has been reported.
            return false;
        }
    }

    private static void PacketFailed(Exception error) => SharedMapController.Active?.Fail(error);

    /// <summary>
    /// Always returns true after opening the scope; the scope object carries the previous thread
    /// state to EndPacket.
    /// </summary>
    private static bool BeginData(IncomingPackets.Context context, ref ZPackage packet, out MapPacketScope state)
    {
        BeginPacket(context.Rpc, out state);
        return true;
    }

    private static void BeginPacket(ZRpc rpc, out MapPacketScope __state)
    {
        // The outer values are saved before they are cleared, so a packet handled inside another
        // restores the outer sender in EndPacket.
        __state = new MapPacketScope(_receiving, _receivingPeer);
        _receiving = null;
        _receivingPeer = null;
        var controller = SharedMapController.Active;
        if (controller == null || !controller.Running) return;
        var peer = controller.ReadyPeer(rpc);
        if (peer == null) return;
        _receivingPeer = peer;
        _receiving = controller;
        __state.Current = controller;
        controller.BeginBatch();
    }

    /// <summary>
    /// Restores the saved thread state before ending the batch, so a failing EndBatch cannot leave
    /// a stale sender behind. An error from EndBatch goes to Fail, and the packet's own exception
    /// is returned unchanged.
    /// </summary>
    private static Exception? EndPacket(Exception? __exception, MapPacketScope? __state)
    {
        if (__state == null) return __exception;
        var controller = __state.Current;
        _receiving = __state.Previous;
        _receivingPeer = __state.PreviousPeer;
        try { controller?.EndBatch(); }
        catch (Exception e) { controller?.Fail(e); }
        return __exception;
    }

    /// <summary>
    /// Peeks at the header of the incoming record to choose what to snapshot before the game
    /// overwrites it. The package position is always restored in the finally block, so the original
    /// Deserialize still reads from the start.
    /// </summary>
    private static void BeforeDeserialize(ZDO __instance, ZPackage pkg, out MapReplicationSnapshot? __state)
    {
        __state = null;
        var controller = _receiving;
        if (controller == null || !controller.Running) return;
        int pos = pkg.GetPos();
        try
        {
            // The peek needs a ushort and an int, 2 + 4 = 6 bytes; a shorter remainder yields no
            // snapshot.
            if (pkg.Size() - pos < 6) return;
            pkg.ReadUShort();
            int prefab = pkg.ReadInt();
            if (prefab == SharedMapController.TablePrefab)
            {
                __state = new MapReplicationSnapshot(controller)
                {
                    Table = new TableMapSnapshot(controller, __instance.GetByteArray(ZDOVars.s_data))
                    {
                        PreviousKeys = __instance.GetByteArray(SharedMapTableKeys.Field),
                        SenderPeer = _receivingPeer?.m_uid,
                        SenderName = _receivingPeer?.m_playerName ?? ""
                    }
                };
                return;
            }
            // A pillar update is tracked only for a pillar the controller already knows, and only
            // when the sender is the record's owner before the update is applied.
            if (prefab == SharedMapFlametalPillars.Prefab && controller.KnownPillar(__instance.m_uid) && _receivingPeer?.m_uid == __instance.GetOwner())
            {
                __state = new MapReplicationSnapshot(controller) { PreviousPrefab = prefab };
                return;
            }
            // Keeps the record's previous prefab, terrain bytes and health values so the
            // controller can compare them with the state after the update.
            if (controller.ObservesResourceRecord(prefab))
            {
                __state = new MapReplicationSnapshot(controller)
                {
                    PreviousPrefab = __instance.GetPrefab(),
                    Terrain = __instance.GetByteArray(ZDOVars.s_TCData),
                    MiningString = __instance.GetString(ZDOVars.s_health, ""),
                    MiningHealth = controller.ResourceHealthBaseline(__instance)
                };
            }
        }
        finally
        {
            pkg.SetPos(pos);
        }
    }

    private static void AfterDeserialize(ZDO __instance, MapReplicationSnapshot? __state)
    {
        // The snapshot type picks the handler: table data goes to Incoming, a pillar update is
        // reported as the pillar leaving, and anything else is treated as a resource record.
        if (__state == null || !__state.Controller.Running) return;
        try
        {
            if (__state.Table != null) __state.Controller.Incoming(__instance, __state.Table);
            else if (__state.PreviousPrefab == SharedMapFlametalPillars.Prefab) __state.Controller.PillarLeaving(__instance);
            else __state.Controller.AcceptedResourceRecord(__instance, __state);
        }
        catch (Exception e) { __state.Controller.Fail(e); }
    }

    /// <summary>
    /// Only writes to the data field of a table ZDO are inspected, and only outside Write.
    /// Returning false drops the write entirely; otherwise bytes is replaced by the normalized
    /// data.
    /// </summary>
    private static bool BeforeSet(ZDO __instance, int hash, ref byte[] bytes, out TableMapSnapshot? __state)
    {
        __state = null;
        var controller = SharedMapController.Active;
        if (_internalWrite != 0 || controller == null || !controller.Running || hash != ZDOVars.s_data || __instance.GetPrefab() != SharedMapController.TablePrefab) return true;
        try
        {
            var previous = __instance.GetByteArray(hash);
            // On player-hosted games, rewriting identical bytes is let through without
            // normalization.
            if (controller.PlayerHosted && SharedMapController.Equal(bytes, previous)) return true;
            byte[]? keys = null;
            byte[]? accepted = controller.NormalizeWithKeys(bytes, previous, out int removed, value => keys = value.SourceKeys);
            // A null result from normalization means the write is rejected and the stored data
            // stays as it was.
            if (accepted == null) return false;
            // A snapshot is kept only when normalization changed something compared with the
            // stored data or the received bytes; unchanged writes are never reported.
            if (!SharedMapController.Equal(previous, accepted) || !SharedMapController.Equal(bytes, accepted))
            {
                __state = new TableMapSnapshot(controller, previous)
                {
                    RemovedDeaths = removed,
                    Received = bytes,
                    Expected = accepted,
                    SourceKeys = keys,
                    SenderPeer = _receivingPeer?.m_uid,
                    SenderName = _receivingPeer?.m_playerName ?? ""
                };
            }
            bytes = accepted;
            return true;
        }
        catch (Exception e)
        {
            controller.Fail(e);
            return false;
        }
    }

    private static void AfterSet(ZDO __instance, TableMapSnapshot? __state)
    {
        if (__state == null || !__state.Controller.Running) return;
        var actual = __instance.GetByteArray(ZDOVars.s_data);
        // The write is reported only if the stored data now matches the normalized result, so a
        // write that did not take effect is ignored.
        if (!SharedMapController.Equal(__state.Expected, actual)) return;
        try { __state.Controller.AcceptedServerWrite(__instance, __state); }
        catch (Exception e) { __state.Controller.Fail(e); }
    }

    private static void PrefabAssigned(ZDO __instance)
    {
        var controller = SharedMapController.Active;
        // Tables whose prefab is assigned during a battle or while an incoming packet is handled
        // on this thread are not reconciled here.
        if (HeimKit.Core.Scheduling.ModuleScheduler.Current.Battle.Active || _receiving != null || controller == null || !controller.Running || __instance.GetPrefab() != SharedMapController.TablePrefab) return;
        try { controller.Reconcile(__instance, "table_prefab_assigned", false); }
        catch (Exception e) { controller.Fail(e); }
    }

    /// <summary>
    /// Writes the table's map data without passing through BeforeSet's normalization, then forces
    /// the ZDO to be sent.
    /// </summary>
    internal static void Write(ZDO table, byte[]? data)
    {
        _internalWrite++;
        try
        {
            if (data != null) table.Set(ZDOVars.s_data, data);
            else if (table.RemoveByteArray(ZDOVars.s_data)) { table.DataRevision++; ZDOMan.instance.SetDirtySector(table); }
            ZDOMan.instance.ForceSendZDO(table.m_uid);
        }
        finally { _internalWrite--; }
    }

    public void Dispose()
    {
        // The finally block unpatches every hook even if releasing the packet registration throws.
        try { _packets?.Dispose(); }
        finally { _packets = null; _harmony.UnpatchSelf(); }
    }
}
