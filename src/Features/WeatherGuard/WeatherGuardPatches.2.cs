/*
 * Uses Harmony to hook the game's zone, network and structure-wear methods, so the active
 * WeatherGuardController can watch loading, keep ownership of protected pieces, filter incoming
 * data and routed RPCs, and zero the weather part of wear on protected pieces. Most hooks return
 * at once when no controller is running, and exceptions from controller calls go to Fail instead
 * of escaping. Wear handling is nested: BeginWearPass and EndWearPass bracket a sweep, Wear and
 * RestoreWear bracket each UpdateWear, and the inserted WeatherContribution call reads the
 * thread-static state those brackets save and restore. Dispose clears sweep state and removes
 * every patch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;
using HeimKit.Core.Native;
using HeimKit.Features.WeatherGuard.Models;

namespace HeimKit.Features.WeatherGuard;

internal sealed class WeatherGuardPatches : IDisposable
{
    /// <summary>
    /// Count of protected UpdateWear calls running on this thread; while it is nonzero,
    /// WeatherContribution may suppress and ActiveArea reports pieces as inside the active area.
    /// </summary>
    [ThreadStatic] static int _protectedWearDepth;
    [ThreadStatic] static WearObservation? _wearObservation;
    /// <summary>
    /// Set by WeatherContribution when it suppressed weather that could have caused damage;
    /// RestoreWear reads it to record the piece.
    /// </summary>
    [ThreadStatic] static bool _weatherSuppressed;
    /// <summary>
    /// Pass for the wear sweep currently running on this thread, or null outside a sweep or when
    /// the controller is not running.
    /// </summary>
    [ThreadStatic] static WeatherGuardWearPass? _wearPass;
    readonly Harmony _harmony = new("heimkit.weatherguard");

    public void Install()
    {
        Patch(typeof(ZoneSystem), "Update", null, nameof(Terrain));
        Patch(typeof(ZNetScene), "CreateObjects", nameof(Instances));
        Patch(typeof(ZNetScene), "RemoveObjects", nameof(Instances));
        Patch(typeof(ZDO), "SetOwner", nameof(Owner));
        Patch(typeof(ZDOMan), "RPC_ZDOData", nameof(Data));
        Patch(typeof(ZRoutedRpc), "RPC_RoutedRPC", nameof(Routed));
        // The m_index accessor is checked together with the sweep method because EndWearPass reads
        // it to tell when a sweep has wrapped around.
        var wearSweep = AccessTools.Method(typeof(WearNTearUpdater), "UpdateWearNTear",
                                            new Type[] { typeof(float), typeof(float) });
        if (wearSweep == null || WearIndex == null)
            throw new MissingMemberException("WearNTearUpdater wear-sweep APIs");
        // A finalizer runs even when the sweep throws, so the thread's pass is always restored.
        _harmony.Patch(wearSweep, prefix: Method(nameof(BeginWearPass)), finalizer: Method(nameof(EndWearPass)));
        var updateWear = AccessTools.Method(typeof(WearNTear), "UpdateWear",
                                            new Type[] { typeof(float) });
        if (updateWear == null)
            throw new MissingMethodException("WearNTear.UpdateWear");
        // The prefix sets thread state, the transpiler inserts the WeatherContribution call, and
        // the finalizer restores state and reports results.
        _harmony.Patch(updateWear, prefix: Method(nameof(Wear)),
                       transpiler: Method(nameof(WeatherDamage)), finalizer: Method(nameof(RestoreWear)));
        var outside = AccessTools.Method(typeof(ZNetScene), "OutsideActiveArea", new[] { typeof(Vector3) })
            ?? throw new MissingMethodException("ZNetScene.OutsideActiveArea");
        _harmony.Patch(outside, prefix: Method(nameof(ActiveArea)));
        Patch(typeof(WearNTear), "UpdateSupport", null, nameof(Support));
        // All three command handlers share one prefix and finalizer pair; Command tells them apart
        // through the patched method's name.
        foreach (var name in new[] { "RPC_Damage", "RPC_Repair", "RPC_Remove" })
        {
            var method = AccessTools.Method(typeof(WearNTear), name) ?? throw new MissingMethodException(name);
            _harmony.Patch(method, prefix: Method(nameof(Command)), finalizer: Method(nameof(CommandComplete)));
        }
    }

    static HarmonyMethod Method(string name) => new(typeof(WeatherGuardPatches), name);

    /// <summary>
    /// Throws when the target method is absent, so Install stops before patching anything later in
    /// its sequence.
    /// </summary>
    void Patch(Type type, string name, string prefix, string postfix = null)
    {
        var method = AccessTools.Method(type, name);
        if (method == null)
            throw new MissingMethodException(type.Name + "." + name);
        _harmony.Patch(method, prefix == null ? null : Method(prefix),
                       postfix == null ? null : Method(postfix));
    }

    static void Terrain()
    {
        var controller = WeatherGuardController.Active;
        if (controller == null || !controller.Running) return;
        try { controller.LoadTerrain(); }
        catch (Exception exception) { controller.Fail(exception); }
    }

    /// <summary>
    /// Harmony injects these lists by parameter name, so the names must match those of
    /// CreateObjects and RemoveObjects.
    /// </summary>
    static void Instances(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var controller = WeatherGuardController.Active;
        if (controller == null || !controller.Running) return;
        try { controller.AddInstances(currentNearObjects, currentDistantObjects); }
        catch (Exception exception) { controller.Fail(exception); }
    }

    /// <summary>
    /// Redirects any ownership change on a protected ZDO to the server id and reports it. For
    /// example, SetOwner(42) with ServerId 1 logs the block and stores 1. This check does not
    /// depend on Running.
    /// </summary>
    static void Owner(ZDO __instance, ref long uid)
    {
        var controller = WeatherGuardController.Active;
        if (controller == null || !controller.Protects(__instance.m_uid) || uid == controller.ServerId) return;
        controller.OwnerBlocked(__instance, uid);
        uid = controller.ServerId;
    }

    /// <summary>
    /// Data from peers that are unknown or not ready passes through unfiltered. The package is
    /// swapped only when at least one entry was rejected. If filtering throws, the RPC handler is
    /// skipped.
    /// </summary>
    static bool Data(ZRpc rpc, ref ZPackage pkg)
    {
        var controller = WeatherGuardController.Active;
        if (controller == null || !controller.Running) return true;
        if (!Connected(rpc)) return true;
        try
        {
            var filtered = WeatherGuardNetworkFilter.FilterData(pkg, controller.Protects,
                out int rejected, controller.Reassert);
            if (rejected != 0)
            {
                pkg = filtered;
                controller.DataBlocked(rejected);
            }
            return true;
        }
        catch (Exception exception) { controller.Fail(exception); return false; }
    }

    /// <summary>
    /// Finds the peer by reference to its RPC object; when a sender is given, the peer's uid must
    /// also match, so a routed RPC that claims another sender fails.
    /// </summary>
    static bool Connected(ZRpc rpc, long? sender = null)
    {
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (!ReferenceEquals(peer.m_rpc, rpc)) continue;
            return peer.IsReady() && (!sender.HasValue || peer.m_uid == sender.Value);
        }
        return false;
    }

    static bool Routed(ZRpc rpc, ref ZPackage pkg)
    {
        var controller = WeatherGuardController.Active;
        if (controller == null || !controller.Running) return true;
        // Read position saved so the package can be rewound if parsing fails.
        int original = pkg.GetPos();
        try
        {
            if (!WeatherGuardNetworkFilter.RelevantRouted(pkg, controller.Protects)) return true;
            var data = WeatherGuardNetworkFilter.ReadRouted(pkg);
            if (!Connected(rpc)) return true;
            // A sender id that does not match the connection drops the RPC and counts one blocked
            // broadcast.
            if (!Connected(rpc, data.m_senderPeerID)) { controller.BroadcastBlocked(1); return false; }
            bool changed = false;
            // An untargeted DestroyZDO carries a list of ids; only protected entries are filtered
            // out, and a list with nothing to remove leaves the package untouched.
            if (data.m_targetZDO.IsNone() && data.m_methodHash == Destroyed)
            {
                var names = WeatherGuardNetworkFilter.ReadPackage(data.m_parameters);
                // Trailing bytes throw, which the catch turns into a rewind, a Fail call and a
                // dropped RPC.
                if (data.m_parameters.GetPos() != data.m_parameters.Size())
                    throw new InvalidDataException("Trailing destruction parameters.");
                var safe = WeatherGuardNetworkFilter.FilterDestroyed(
                    names, controller.Protects, out int count, controller.Resend);
                if (count == 0) return true;
                data.m_parameters = new ZPackage(); data.m_parameters.Write(safe);
                controller.BroadcastBlocked(count); changed = true;
            }
            else if (controller.Protects(data.m_targetZDO))
            {
                // A targeted RPC for a protected ZDO is dropped, redirected to the server, or
                // forwarded unchanged, as WeatherGuardRules.Route decides.
                var route = WeatherGuardRules.Route(data.m_methodHash, data.m_targetPeerID, controller.ServerId);
                if (route == Routing.Drop)
                {
                    controller.BroadcastBlocked(1); return false;
                }
                if (route == Routing.Server)
                {
                    data.m_targetPeerID = controller.ServerId;
                    controller.CommandRouted(); changed = true;
                }
            }
            // The package is rebuilt only after a change, and its position is reset to 0 so the
            // handler reads it from the start.
            if (changed)
            {
                var replacement = new ZPackage();
                data.Serialize(replacement);
                replacement.SetPos(0);
                pkg = replacement;
            }
            return true;
        }
        catch (Exception exception) { pkg.SetPos(original); controller.Fail(exception); return false; }
    }

    /// <summary>
    /// Checks that UpdateWear has the expected shape before changing it: exactly two m_noRoofWear
    /// loads, the second followed by brfalse, a store to m_rainWet before it, and an UpdateSupport
    /// call after it. It then looks between these for exactly one "stfld m_rainTimer; ldloc; ldc.r4
    /// 5; add; stloc" run with a 60f constant before it. Any mismatch throws, so Install fails
    /// instead of patching unknown IL.
    /// </summary>
    internal static IEnumerable<CodeInstruction> WeatherDamage(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var flag = typeof(WearNTear).GetField("m_noRoofWear");
        var timer = typeof(WearNTear).GetField("m_rainTimer", BindingFlags.Instance | BindingFlags.NonPublic);
        var starts = code.Select((instruction, index) => (instruction, index))
                         .Where(pair => pair.instruction.opcode == OpCodes.Ldfld &&
                                        object.Equals(pair.instruction.operand, flag))
                         .Select(pair => pair.index).ToArray();
        int support = code.FindIndex(i => i.operand is MethodInfo method && method.Name == "UpdateSupport");
        // && binds tighter than ||, so the branch test reads as "neither Brfalse nor Brfalse_S".
        if (starts.Length != 2 || support <= starts[1] || code[starts[1] + 1].opcode != OpCodes.Brfalse &&
            code[starts[1] + 1].opcode != OpCodes.Brfalse_S || !code.Take(starts[1]).Any(i =>
                i.opcode == OpCodes.Stfld && object.Equals(i.operand,
                    typeof(WearNTear).GetField("m_rainWet", BindingFlags.Instance | BindingFlags.NonPublic))))
            throw new MissingMethodException("WeatherGuard weather contribution does not match audited UpdateWear IL.");
        var additions = Enumerable.Range(starts[1], support - starts[1])
                                  .Where(index => index >= 2 && index + 2 < code.Count &&
                                      code[index].opcode == OpCodes.Ldc_R4 &&
                                      object.Equals(code[index].operand, 5f) &&
                                      code[index + 1].opcode == OpCodes.Add &&
                                      code[index - 2].opcode == OpCodes.Stfld &&
                                      object.Equals(code[index - 2].operand, timer) &&
                                      code[index - 1].opcode.Name.StartsWith("ldloc", StringComparison.Ordinal) &&
                                      code[index + 2].opcode.Name.StartsWith("stloc", StringComparison.Ordinal))
                                  .ToArray();
        if (additions.Length != 1 || !code.Skip(starts[1]).Take(additions[0] - starts[1])
            .Any(i => i.opcode == OpCodes.Ldc_R4 && object.Equals(i.operand, 60f)))
            throw new MissingMethodException("WeatherGuard timed weather addition does not match audited UpdateWear IL.");
        // Inserted after the add and before the stloc: the stack holds the computed sum, ldarg.0
        // pushes the WearNTear, and WeatherContribution's return value is what gets stored. For
        // example, local + 5 becomes 0 when suppressed.
        code.InsertRange(additions[0] + 2, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, typeof(WeatherGuardPatches)
                .GetMethod(nameof(WeatherContribution), BindingFlags.NonPublic | BindingFlags.Static))
        });
        return code;
    }

    /// <summary>
    /// Marks GateReached for every observed piece, but only replaces the value inside protected
    /// wear, with a running controller and a valid, owned, protected view. On failure it returns
    /// the computed value, so wear proceeds as usual.
    /// </summary>
    static float WeatherContribution(float native, WearNTear wear)
    {
        if (_wearObservation != null) _wearObservation.GateReached = true;
        var controller = WeatherGuardController.Active;
        if (_protectedWearDepth == 0 || controller?.Running != true) return native;
        var view = wear.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() || !controller.Protects(view.GetZDO().m_uid))
            return native;
        try
        {
            var suppressed = controller.SuppressWeather(wear, wear.m_noRoofWear);
            controller.WeatherGate(wear, suppressed);
            if (_wearObservation != null) _wearObservation.Suppressed = suppressed;
            // Set only when suppression happened and the controller says weather damage could have
            // applied, so RestoreWear records only pieces where suppression mattered.
            _weatherSuppressed = suppressed && controller.WeatherDamageMayApply(wear);
            return suppressed ? 0f : native;
        }
        catch (Exception exception)
        {
            controller.Fail(exception);
            return native;
        }
    }

    /// <summary>
    /// Keyed by updater because one sweep can span several frames; its pass lives here until the
    /// sweep finishes.
    /// </summary>
    static readonly Dictionary<WearNTearUpdater, WeatherGuardWearPass> PendingWearSweeps =
        new Dictionary<WearNTearUpdater, WeatherGuardWearPass>();
    static readonly AccessTools.FieldRef<WearNTearUpdater, int> WearIndex =
        NativeAccess.Field<WearNTearUpdater, int>("m_index");
    static readonly int Destroyed = "DestroyZDO".GetStableHashCode();

    /// <summary>
    /// The outer thread pass is saved into __state so EndWearPass can restore it even when passes
    /// nest.
    /// </summary>
    static void BeginWearPass(WearNTearUpdater __instance, out WeatherGuardWearPass __state)
    {
        __state = _wearPass;
        _wearPass = null;
        if (WeatherGuardController.Active?.Running != true) return;
        if (!PendingWearSweeps.TryGetValue(__instance, out var pass))
        {
            pass = new WeatherGuardWearPass();
            PendingWearSweeps.Add(__instance, pass);
        }
        _wearPass = pass;
    }

    static Exception EndWearPass(WearNTearUpdater __instance, WeatherGuardWearPass __state, Exception __exception)
    {
        var pass = _wearPass;
        _wearPass = __state;
        var controller = WeatherGuardController.Active;
        try
        {
            if (pass != null && controller?.Running == true)
            {
                // A sweep ends when it throws or when m_index is back at 0. A failed frame
                // completes the pass without confirming any piece.
                bool finished = __exception != null || WearIndex(__instance) == 0;
                pass.CompleteFrame(__exception == null, finished, controller.ConfirmedPiece);
                if (finished) PendingWearSweeps.Remove(__instance);
            }
            else PendingWearSweeps.Remove(__instance);
        }
        catch (Exception exception) { controller?.Fail(exception); }
        // After cleanup the sweep's own exception is reported, and returning it rethrows it.
        if (__exception != null) controller?.Fail(__exception);
        return __exception;
    }

    /// <summary>
    /// Previous thread state is saved before any early return, so RestoreWear restores it correctly
    /// even when the controller is inactive.
    /// </summary>
    static void Wear(WearNTear __instance, float time, out WearProcessingState __state)
    {
        __state = default;
        __state.PreviousSuppression = _weatherSuppressed;
        _weatherSuppressed = false;
        __state.PreviousObservation = _wearObservation;
        _wearObservation = null;
        var controller = WeatherGuardController.Active;
        if (controller == null || !controller.Running) return;
        var view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        __state.Identity = view.GetZDO().m_uid;
        __state.Protected = view.IsOwner() && controller.Protects(view.GetZDO().m_uid);
        try
        {
            if (__state.Protected) __state.Prefab = controller.PiecePrefab(view.GetZDO());
            if (__state.Protected) controller.WearConditions(__instance, time);
            __state.Observation = controller.BeginWear(__instance, view, __state.Protected, time);
        }
        catch (Exception exception)
        {
            controller.Fail(exception);
            // On failure the piece is treated as unprotected, so the depth is not raised and
            // RestoreWear's matching decrement is skipped.
            __state.Protected = false;
            return;
        }
        _wearObservation = __state.Observation;
        if (__state.Protected)
        {
            _protectedWearDepth++;
            controller.WearPass();
        }
    }

    static Exception RestoreWear(WearNTear __instance, WearProcessingState __state, Exception __exception)
    {
        // Decremented only for pieces that incremented it, and clamped at zero.
        if (__state.Protected) _protectedWearDepth = Math.Max(0, _protectedWearDepth - 1);
        bool suppressed = _weatherSuppressed;
        _weatherSuppressed = __state.PreviousSuppression;
        _wearObservation = __state.PreviousObservation;
        try
        {
            if (__state.Protected && suppressed && __exception == null &&
                WeatherGuardController.Active?.Running == true)
            {
                // Inside a sweep, the suppression is held on the pass and confirmed when the sweep
                // ends. Outside a sweep, it is reported right away.
                if (_wearPass != null)
                    _wearPass.Record(__state.Identity, true, true, __state.Prefab);
                else
                    WeatherGuardController.Active.WeatherDamageSuppressed(__state.Identity, __state.Prefab);
            }
        }
        catch (Exception exception) { WeatherGuardController.Active?.Fail(exception); }
        try { WeatherGuardController.Active?.EndWear(__instance, __state.Observation, __exception); }
        catch (Exception exception) { WeatherGuardController.Active?.Fail(exception); }
        if (__exception != null) WeatherGuardController.Active?.Fail(__exception);
        return __exception;
    }

    /// <summary>
    /// During protected wear, OutsideActiveArea is forced to false and the game's method is
    /// skipped.
    /// </summary>
    static bool ActiveArea(ref bool __result)
    {
        if (_protectedWearDepth == 0 || WeatherGuardController.Active?.Running != true) return true;
        __result = false;
        return false;
    }

    static void Support(WearNTear __instance)
    {
        try { WeatherGuardController.Active?.SupportPass(__instance); }
        catch (Exception exception) { WeatherGuardController.Active?.Fail(exception); }
    }

    /// <summary>
    /// __state carries the controller's observation to CommandComplete and stays null when no
    /// controller exists or BeginCommand throws.
    /// </summary>
    static void Command(WearNTear __instance, MethodBase __originalMethod, out WearObservation __state)
    {
        __state = null;
        try { __state = WeatherGuardController.Active?.BeginCommand(__instance, __originalMethod.Name); }
        catch (Exception exception) { WeatherGuardController.Active?.Fail(exception); }
    }

    static Exception CommandComplete(WearNTear __instance, WearObservation __state, Exception __exception)
    {
        try { WeatherGuardController.Active?.EndCommand(__instance, __state, __exception); }
        catch (Exception exception) { WeatherGuardController.Active?.Fail(exception); }
        return __exception;
    }

    public void Dispose()
    {
        PendingWearSweeps.Clear(); _wearPass = null;
        _harmony.UnpatchSelf();
    }
}
