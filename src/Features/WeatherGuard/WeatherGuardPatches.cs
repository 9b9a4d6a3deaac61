/*
 * Installs Harmony hooks through which the active WeatherGuardController keeps weather wear off
 * protected building pieces and keeps those pieces owned by the server. Most hooks first read
 * WeatherGuardController.Active and step aside when it is null or not running. Every exception
 * caught inside a hook is passed to controller.Fail instead of being rethrown. During a wear
 * update, Wear sets thread-static state, the transpiled UpdateWear calls WeatherContribution at
 * the weather sum, and RestoreWear records any suppression in the current sweep's
 * WeatherGuardWearPass or reports it directly. Install runs once before use; Dispose unregisters
 * the packet handlers and removes all patches made under this Harmony id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Features.WeatherGuard.Models;
using UnityEngine;

namespace HeimKit.Features.WeatherGuard;

/// <summary>
/// Only the Harmony instance and the two packet registrations belong to an instance. All hook state
/// is static or [ThreadStatic], so it is shared by every instance.
/// </summary>
internal sealed class WeatherGuardPatches : IDisposable
{
    /// <summary>One pending wear pass per sweep owner.</summary>
    private static readonly Dictionary<WearNTearUpdater, WeatherGuardWearPass> PendingWearSweeps = [];
    private readonly Harmony _harmony = new("heimkit.weatherguard");
    private IDisposable? _data;
    private IDisposable? _routed;
    /// <summary>
    /// Reference to the updater's private m_index. EndWearPass treats a value of zero after a call
    /// as the end of a full sweep.
    /// </summary>
    private static readonly AccessTools.FieldRef<WearNTearUpdater, int> WearIndex = NativeAccess.Field<WearNTearUpdater, int>("m_index");
    /// <summary>
    /// Compared with a routed RPC's method hash to recognise destruction broadcasts that have no
    /// target ZDO.
    /// </summary>
    private static readonly int Destroyed = "DestroyZDO".GetStableHashCode();
    [ThreadStatic]
    private static int _protectedWearDepth;
    [ThreadStatic]
    private static WearObservation? _wearObservation;
    [ThreadStatic]
    private static bool _weatherSuppressed;
    [ThreadStatic]
    private static WeatherGuardWearPass? _wearPass;

    /// <summary>
    /// Stops with an exception at the first target that cannot be found. Patches and packet
    /// registrations made before that point stay in place until Dispose.
    /// </summary>
    public void Install()
    {
        Patch(typeof(ZoneSystem), nameof(ZoneSystem.Update), null, nameof(Terrain));
        Patch(typeof(ZNetScene), "CreateObjects", nameof(Instances), null);
        Patch(typeof(ZNetScene), "RemoveObjects", nameof(Instances), null);
        Patch(typeof(ZDO), nameof(ZDO.SetOwner), nameof(Owner), null);
        // DataPacket handles the packet; the other callbacks are handed to IncomingPackets and
        // read the active controller each time they are called.
        _data = IncomingPackets.RegisterData<byte>(
            DataPacket,
            retained: ProtectedId,
            failed: PacketFailed,
            filtering: DataRunning);
        _routed = IncomingPackets.RegisterRouted<byte>(
            RoutedPacket,
            failed: PacketFailed);
        // The null-forgiving operator only silences nullability analysis. The explicit check below
        // still rejects a missing method or a missing m_index field.
        MethodInfo wearSweep = AccessTools.Method(typeof(WearNTearUpdater), nameof(WearNTearUpdater.UpdateWearNTear), [typeof(float), typeof(float)])!;
        if (wearSweep is null || WearIndex is null)
        {
            throw new MissingMemberException("WearNTearUpdater wear-sweep APIs");
        }

        // The finalizer runs even when the sweep throws, so _wearPass is always restored.
        _harmony.Patch(wearSweep,
            prefix: Method(nameof(BeginWearPass)),
            finalizer: Method(nameof(EndWearPass)));
        MethodInfo update = AccessTools.Method(typeof(WearNTear), nameof(WearNTear.UpdateWear), [typeof(float)])!
            ?? throw new MissingMethodException($"{nameof(WearNTear)}.{nameof(WearNTear.UpdateWear)}");
        // Prefix, transpiler and finalizer work together: Wear sets the thread state, the
        // rewritten IL consults WeatherContribution, and RestoreWear unwinds the state and reports
        // the outcome.
        _harmony.Patch(update,
            prefix: Method(nameof(Wear)),
            transpiler: Method(nameof(WeatherDamage)),
            finalizer: Method(nameof(RestoreWear)));
        MethodInfo activeArea = AccessTools.Method(typeof(ZNetScene), "OutsideActiveArea", [typeof(Vector3)])!
            ?? throw new MissingMethodException($"{nameof(ZNetScene)}.OutsideActiveArea");
        // Prefix only; ActiveArea decides whether the native check runs at all.
        _harmony.Patch(activeArea, prefix: Method(nameof(ActiveArea)));
        Patch(typeof(WearNTear), nameof(WearNTear.UpdateSupport), null, nameof(Support));
        // One prefix/finalizer pair serves all three RPCs. Command tells them apart by the patched
        // method's name.
        foreach (string name in new[] { nameof(WearNTear.RPC_Damage), nameof(WearNTear.RPC_Repair), nameof(WearNTear.RPC_Remove) })
        {
            MethodInfo original = AccessTools.Method(typeof(WearNTear), name)
                ?? throw new MissingMethodException(name);
            _harmony.Patch(original,
                prefix: Method(nameof(Command)),
                finalizer: Method(nameof(CommandComplete)));
        }
    }

    private static HarmonyMethod Method(string name) => new(typeof(WeatherGuardPatches), name);
    /// <summary>
    /// A null prefix or postfix name means no patch of that kind is applied.
    /// </summary>
    private void Patch(Type type, string name, string? prefix, string? postfix = null)
    {
        MethodInfo original = AccessTools.Method(type, name)
            ?? throw new MissingMethodException($"{type.Name}.{name}");
        _harmony.Patch(original, prefix: prefix is null ? null : Method(prefix),
            postfix: postfix is null ? null : Method(postfix));
    }

    /// <summary>
    /// Postfix on ZoneSystem.Update, so terrain loading is attempted once per zone update while the
    /// controller runs.
    /// </summary>
    private static void Terrain()
    {
        WeatherGuardController? controller = WeatherGuardController.Active;
        if (controller is null || !controller.Running)
        {
            return;
        }

        try
        {
            controller.LoadTerrain();
        }
        catch (Exception error)
        {
            controller.Fail(error);
        }
    }
    /// <summary>
    /// Prefix on both CreateObjects and RemoveObjects. The parameter names must match the native
    /// ones for Harmony to inject the lists, which reach the controller before native code handles
    /// them.
    /// </summary>
    private static void Instances(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        WeatherGuardController? controller = WeatherGuardController.Active;
        if (controller is null || !controller.Running)
        {
            return;
        }

        try
        {
            controller.AddInstances(currentNearObjects, currentDistantObjects);
        }
        catch (Exception error)
        {
            controller.Fail(error);
        }
    }
    /// <summary>
    /// Prefix on ZDO.SetOwner. For a protected ZDO, a request to give ownership to uid 42 is
    /// reported with 42 and then rewritten by ref so ServerId becomes the owner. Requests that
    /// already name the server pass untouched.
    /// </summary>
    private static void Owner(ZDO __instance, ref long uid)
    {
        WeatherGuardController? controller = WeatherGuardController.Active;
        if (controller is null || !controller.Protects(__instance.m_uid) || uid == controller.ServerId)
        {
            return;
        }

        controller.OwnerBlocked(__instance, uid);
        uid = controller.ServerId;
    }

    private static bool DataRunning() => WeatherGuardController.Active?.Running ?? false;

    private static bool ProtectedId(ZDOID id) => WeatherGuardController.Active?.Protects(id) ?? false;

    private static void PacketFailed(Exception error) => WeatherGuardController.Active?.Fail(error);

    /// <summary>
    /// Always lets the packet continue except on failure. Filtering happens only when the sending
    /// peer is connected and IncomingPackets reports a data filter is needed.
    /// </summary>
    private static bool Data(ZRpc rpc, ref ZPackage pkg)
    {
        WeatherGuardController? controller = WeatherGuardController.Active;
        if (controller is null || !controller.Running)
        {
            return true;
        }
        if (!Connected(rpc) || !IncomingPackets.NeedsDataFilter)
        {
            return true;
        }

        try
        {
            ZPackage filtered = WeatherGuardNetworkFilter.FilterData(
                pkg, controller.Protects, out int blocked,
                controller.Reassert);
            // The package is replaced only when something was blocked, so unaffected packets keep
            // their original object and read position.
            if (blocked != 0)
            {
                pkg = filtered;
                controller.DataBlocked(blocked);
            }

            return true;
        }
        catch (Exception error)
        {
            controller.Fail(error);
            return false;
        }
    }
    private static bool DataPacket(IncomingPackets.Context context, ref ZPackage packet, out byte state)
    {
        // No per-packet state is needed, so state is always 0.
        state = 0;
        return Data(context.Rpc, ref packet);
    }

    private static bool RoutedPacket(IncomingPackets.Context context, ref ZPackage packet, out byte state)
    {
        state = 0;
        return Routed(context.Rpc, ref packet);
    }

    /// <summary>
    /// Returns false to drop a packet and true to let it continue, possibly with pkg replaced by a
    /// rewritten copy.
    /// </summary>
    private static bool Routed(ZRpc rpc, ref ZPackage pkg)
    {
        WeatherGuardController? controller = WeatherGuardController.Active;
        if (controller is null || !controller.Running)
        {
            return true;
        }

        // Saved so that a failure can rewind the package before it is dropped.
        int start = pkg.GetPos();
        try
        {
            // Cheap pre-check so irrelevant routed packets are not fully parsed.
            if (!WeatherGuardNetworkFilter.RelevantRouted(pkg, controller.Protects))
            {
                return true;
            }

            ZRoutedRpc.RoutedRPCData data = WeatherGuardNetworkFilter.ReadRouted(pkg);
            if (!Connected(rpc))
            {
                return true;
            }
            // The sender id written in the packet must equal the connected peer's uid. A mismatch
            // is dropped and counted as one blocked broadcast.
            if (!Connected(rpc, data.m_senderPeerID))
            {
                controller.BroadcastBlocked(1);
                return false;
            }

            bool packetChanged = false;
            // A destruction broadcast carries a nested package of ZDO ids in its parameters;
            // protected ids are removed from it.
            if (data.m_targetZDO.IsNone() && data.m_methodHash == Destroyed)
            {
                ZPackage parameters = WeatherGuardNetworkFilter.ReadPackage(data.m_parameters);
                // After the nested package is read, the outer parameters must be fully consumed.
                // Leftover bytes throw, and the catch turns that into a drop.
                if (data.m_parameters.GetPos() != data.m_parameters.Size())
                {
                    throw new InvalidDataException("Trailing destruction parameters.");
                }

                ZPackage filtered = WeatherGuardNetworkFilter.FilterDestroyed(
                    parameters, controller.Protects, out int blocked,
                    controller.Resend);
                if (blocked == 0)
                {
                    return true;
                }

                // Rewraps the filtered list in a fresh outer package, matching the nesting that
                // was read.
                data.m_parameters = new ZPackage();
                data.m_parameters.Write(filtered);
                controller.BroadcastBlocked(blocked);
                packetChanged = true;
            }
            else if (controller.Protects(data.m_targetZDO))
            {
                // RPCs aimed at a protected ZDO are dropped, forwarded, or retargeted to the
                // server.
                Routing route = WeatherGuardRules.Route(data.m_methodHash, data.m_targetPeerID, controller.ServerId);
                if (route == Routing.Drop)
                {
                    controller.BroadcastBlocked(1);
                    return false;
                }
                if (route == Routing.Server)
                {
                    data.m_targetPeerID = controller.ServerId;
                    controller.CommandRouted();
                    packetChanged = true;
                }
            }

            // Reserialised only when a field changed. The position is reset to 0 so the next
            // reader starts at the header.
            if (packetChanged)
            {
                ZPackage rewritten = new();
                data.Serialize(rewritten);
                rewritten.SetPos(0);
                pkg = rewritten;
            }

            return true;
        }
        catch (Exception error)
        {
            pkg.SetPos(start);
            controller.Fail(error);
            return false;
        }
    }

    /// <summary>
    /// Uses the peer cached by IncomingPackets when available and otherwise looks it up among ZNet
    /// peers. When a sender is given, that peer's uid must match it.
    /// </summary>
    private static bool Connected(ZRpc rpc, long? sender = null)
    {
        ZNetPeer? peer = IncomingPackets.TryPeer(rpc, out ZNetPeer? cycle)
            ? cycle
            : PlayerPeerLookup.Ready(ZNet.instance.GetPeers(), rpc);
        return peer is not null && (sender is null || peer.m_uid == sender.Value);
    }
    /// <summary>
    /// Requires exactly two m_noRoofWear loads, with the second followed by brfalse, preceded by a
    /// store to m_rainWet, and before the first UpdateSupport call. Anything else throws instead of
    /// patching.
    /// </summary>
    internal static IEnumerable<CodeInstruction> WeatherDamage(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        FieldInfo flag = typeof(WearNTear).GetField(nameof(WearNTear.m_noRoofWear))!;
        FieldInfo timer = typeof(WearNTear).GetField("m_rainTimer", BindingFlags.Instance | BindingFlags.NonPublic)!;
        int[] gate = code
            .Select((instruction, index) => (instruction, index))
            .Where(pair => pair.instruction.opcode == OpCodes.Ldfld && Equals(pair.instruction.operand, flag))
            .Select(pair => pair.index)
            .ToArray();
        // The first UpdateSupport call ends the search window for the timed term.
        int support = code.FindIndex(i => i.operand is MethodInfo method && method.Name == nameof(WearNTear.UpdateSupport));
        // Anchor the native weather sum and its distinct timed term. Native
        // m_noRoofWear gates m_rainWet; m_rainTimer adds five seconds only
        // when m_rainWet is true.
        if (gate.Length != 2 ||
            support <= gate[1] ||
            (code[gate[1] + 1].opcode != OpCodes.Brfalse && code[gate[1] + 1].opcode != OpCodes.Brfalse_S) ||
            !code.Take(gate[1]).Any(i => i.opcode == OpCodes.Stfld && Equals(i.operand, typeof(WearNTear).GetField("m_rainWet", BindingFlags.Instance | BindingFlags.NonPublic))))
        {
            throw new MissingMethodException("WeatherGuard weather contribution does not match audited UpdateWear IL.");
        }

        // Matches the sequence "stfld m_rainTimer; ldloc; ldc.r4 5; add; stloc" between the second
        // gate and UpdateSupport. The index recorded is that of the ldc.r4.
        int[] timed = Enumerable.Range(gate[1], support - gate[1])
            .Where(index => index >= 2 && index + 2 < code.Count &&
                code[index].opcode == OpCodes.Ldc_R4 && Equals(code[index].operand, 5f) &&
                code[index + 1].opcode == OpCodes.Add &&
                code[index - 2].opcode == OpCodes.Stfld && Equals(code[index - 2].operand, timer) &&
                code[index - 1].opcode.Name.StartsWith("ldloc") && code[index + 2].opcode.Name.StartsWith("stloc"))
            .ToArray();
        // Requires exactly one such match and a 60f constant somewhere between the second gate and
        // it.
        if (timed.Length != 1 || !code.Skip(gate[1]).Take(timed[0] - gate[1]).Any(i => i.opcode == OpCodes.Ldc_R4 && Equals(i.operand, 60f)))
        {
            throw new MissingMethodException("WeatherGuard timed weather addition does not match audited UpdateWear IL.");
        }

        // Inserts before the stloc that follows the add. The weather sum is still on the stack,
        // ldarg.0 pushes the WearNTear, and WeatherContribution's return value is what gets
        // stored.
        code.InsertRange(timed[0] + 2, [
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, typeof(WeatherGuardPatches).GetMethod(nameof(WeatherContribution), BindingFlags.Static | BindingFlags.NonPublic 
        ))]);
        return code;
    }

    /// <summary>
    /// Receives the native weather sum and returns the value UpdateWear stores. GateReached is set
    /// even for unprotected pieces, so the observation shows the weather code ran. The sum is
    /// zeroed only inside a protected wear update, on a valid, locally owned, protected piece, when
    /// the controller chooses suppression. On failure the native value is returned.
    /// </summary>
    private static float WeatherContribution(float native, WearNTear wear)
    {
        if (_wearObservation is not null)
        {
            _wearObservation.GateReached = true;
        }
        WeatherGuardController? controller = WeatherGuardController.Active;
        if (_protectedWearDepth == 0 || controller?.Running != true)
        {
            return native;
        }

        ZNetView view = wear.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() || !controller.Protects(view.GetZDO().m_uid))
        {
            return native;
        }

        try
        {
            bool suppress = controller.SuppressWeather(wear, wear.m_noRoofWear);
            controller.WeatherGate(wear, suppress, view.GetZDO());
            if (_wearObservation is not null)
            {
                _wearObservation.Suppressed = suppress;
            }

            // Suppression is recorded for reporting only when the controller says weather damage
            // could otherwise have applied.
            _weatherSuppressed = suppress && controller.WeatherDamageMayApply(wear);
            return suppress ? 0f : native;
        }
        catch (Exception error)
        {
            controller.Fail(error);
            return native;
        }
    }

    /// <summary>
    /// Keeps the outer pass in __state, then reuses this updater's pending pass or starts a new
    /// one. While the controller is stopped, _wearPass stays null for the call.
    /// </summary>
    private static void BeginWearPass(WearNTearUpdater __instance, out WeatherGuardWearPass? __state)
    {
        __state = _wearPass;
        _wearPass = null;
        if (WeatherGuardController.Active?.Running != true)
        {
            return;
        }

        if (!PendingWearSweeps.TryGetValue(__instance, out WeatherGuardWearPass? pass))
        {
            pass = new WeatherGuardWearPass();
            PendingWearSweeps.Add(__instance, pass);
        }

        _wearPass = pass;
    }

    /// <summary>
    /// Harmony finalizer: returning __exception rethrows it unchanged. The outer pass is restored
    /// before anything that could fail.
    /// </summary>
    private static Exception? EndWearPass(WearNTearUpdater __instance, WeatherGuardWearPass? __state, Exception? __exception)
    {
        WeatherGuardWearPass? pass = _wearPass;
        _wearPass = __state;
        WeatherGuardController? controller = WeatherGuardController.Active;
        try
        {
            if (pass is not null && controller?.Running == true)
            {
                // A thrown sweep also counts as complete, so its pending entry is dropped rather
                // than carried into the next call.
                bool complete = __exception is not null || WearIndex(__instance) == 0;
                pass.CompleteFrame(
                    __exception == null,
                    complete,
                    controller.ConfirmedPiece);
                if (complete)
                {
                    PendingWearSweeps.Remove(__instance);
                }
            }
            else
            {
                PendingWearSweeps.Remove(__instance);
            }
        }
        catch (Exception error)
        {
            controller?.Fail(error);
        }

        if (__exception is not null)
        {
            controller?.Fail(__exception);
        }

        return __exception;
    }

    /// <summary>
    /// Saves the outer thread state into __state and clears it so this update starts clean. A piece
    /// counts as protected only if this peer owns its ZDO and the controller protects it.
    /// </summary>
    private static void Wear(WearNTear __instance, float time, out WearProcessingState __state)
    {
        __state = default;
        __state.PreviousSuppression = _weatherSuppressed;
        _weatherSuppressed = false;
        __state.PreviousObservation = _wearObservation;
        _wearObservation = null;
        WeatherGuardController? controller = WeatherGuardController.Active;
        if (controller is null || !controller.Running)
        {
            return;
        }

        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return;
        }

        __state.Identity = view.GetZDO().m_uid;
        __state.Protected = view.IsOwner() && controller.Protects(view.GetZDO().m_uid);
        try
        {
            if (__state.Protected)
            {
                __state.Prefab = controller.PiecePrefab(view.GetZDO());
            }
            if (__state.Protected)
            {
                controller.WearConditions(__instance, time);
            }

            __state.Observation = controller.BeginWear(
                __instance, view, __state.Protected, time);
        }
        catch (Exception error)
        {
            controller.Fail(error);
            // Cleared on failure so RestoreWear does not decrement a depth that was never
            // incremented here.
            __state.Protected = false;
            return;
        }

        _wearObservation = __state.Observation;
        if (__state.Protected)
        {
            // Incremented only after all controller calls succeed, and paired with the decrement
            // in RestoreWear.
            _protectedWearDepth++;
            controller.WearPass();
        }
    }
    /// <summary>
    /// Unwinds in reverse: depth, then the saved suppression flag and observation. Suppression is
    /// reported only for a protected update that finished without an exception while running.
    /// EndWear is called for every update, protected or not.
    /// </summary>
    private static Exception? RestoreWear(WearNTear __instance,
        WearProcessingState __state, Exception? __exception)
    {
        if (__state.Protected)
        {
            // Floored at zero so an unbalanced count cannot go negative.
            _protectedWearDepth = Math.Max(0, _protectedWearDepth - 1);
        }
        // Captured before being overwritten by the restore on the next line.
        bool suppressed = _weatherSuppressed;
        _weatherSuppressed = __state.PreviousSuppression;
        _wearObservation = __state.PreviousObservation;
        try
        {
            if (__state.Protected && suppressed && __exception is null &&
                WeatherGuardController.Active?.Running == true)
            {
                // Inside a sweep the result goes into that sweep's pass; otherwise it goes
                // straight to the controller.
                if (_wearPass is not null)
                {
                    _wearPass.Record(__state.Identity, true, true,
                        __state.Prefab);
                }
                else
                {
                    WeatherGuardController.Active.WeatherDamageSuppressed(
                        __state.Identity, __state.Prefab);
                }
            }
        }
        catch (Exception error)
        {
            WeatherGuardController.Active?.Fail(error);
        }
        try
        {
            WeatherGuardController.Active?.EndWear(__instance,
                __state.Observation, __exception);
        }
        catch (Exception error)
        {
            WeatherGuardController.Active?.Fail(error);
        }
        if (__exception is not null)
        {
            WeatherGuardController.Active?.Fail(__exception);
        }
        return __exception;
    }
    /// <summary>Treats pieces as inside the active area while protected wear is being processed.</summary>
    private static bool ActiveArea(ref bool __result)
    {
        // Returning true runs the native check unchanged. Otherwise the native method is skipped
        // and reports the position as inside.
        if (_protectedWearDepth == 0 ||
            WeatherGuardController.Active?.Running != true)
        {
            return true;
        }

        __result = false;
        return false;
    }
    /// <summary>
    /// Postfix on UpdateSupport. It has no Running check, so SupportPass is called whenever a
    /// controller exists.
    /// </summary>
    private static void Support(WearNTear __instance)
    {
        try
        {
            WeatherGuardController.Active?.SupportPass(__instance);
        }
        catch (Exception error)
        {
            WeatherGuardController.Active?.Fail(error);
        }
    }

    /// <summary>
    /// The observation returned by BeginCommand travels in __state to CommandComplete. It stays
    /// null if the call fails.
    /// </summary>
    private static void Command(WearNTear __instance, MethodBase __originalMethod,
        out WearObservation? __state)
    {
        __state = null;
        try
        {
            __state = WeatherGuardController.Active?.BeginCommand(__instance,
                __originalMethod.Name);
        }
        catch (Exception error)
        {
            WeatherGuardController.Active?.Fail(error);
        }
    }

    /// <summary>
    /// EndCommand is called even when Command failed and __state is null.
    /// </summary>
    private static Exception? CommandComplete(WearNTear __instance,
        WearObservation? __state, Exception? __exception)
    {
        try
        {
            WeatherGuardController.Active?.EndCommand(__instance, __state,
                __exception);
        }
        catch (Exception error)
        {
            WeatherGuardController.Active?.Fail(error);
        }
        return __exception;
    }

    public void Dispose()
    {
        try
        {
            // The finally block disposes _routed even if disposing _data throws.
            _data?.Dispose();
        }
        finally
        {
            _data = null;
            _routed?.Dispose();
            _routed = null;
        }

        PendingWearSweeps.Clear();
        // _wearPass is thread-static, so only the calling thread's value is cleared.
        _wearPass = null;
        _harmony.UnpatchSelf();
    }
}
