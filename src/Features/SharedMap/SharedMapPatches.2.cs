/*
 * Hooks game methods with Harmony so the active SharedMapController learns of incoming map-table
 * and resource records, local table reads and writes, explorations and mining calls. It also runs
 * a file-driven pin administration scan and a pin-list diff. Each incoming packet opens a
 * per-thread scope that records the sending peer. The Deserialize and Set prefixes capture a
 * snapshot, and their postfixes pass it to the controller only while it is still running. Writes
 * made through Write raise a thread-static counter so the Set hook leaves them alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Scheduling;
using HeimKit.Features.SharedMap.Models;
using Object = System.Object;

namespace HeimKit.Features.SharedMap;

/// <summary>
/// Owns one Harmony instance and one packet registration. Install applies both, and Dispose removes
/// both.
/// </summary>
internal sealed class SharedMapPatches : IDisposable
{
    readonly Harmony _harmony = new("heimkit.sharedmap");
    IDisposable? _packets;
    /// <summary>
    /// Set only while this thread handles a packet from a peer that ReadyPeer accepted. EndPacket
    /// restores the outer value, so nested packets unwind correctly.
    /// </summary>
    [ThreadStatic] static SharedMapController? _receiving;
    /// <summary>
    /// Counter rather than bool, so nested Write calls keep the Set hook bypassed until the
    /// outermost call returns.
    /// </summary>
    [ThreadStatic] static int _internalWrite;
    [ThreadStatic] static ZNetPeer? _receivingPeer;

    static MethodInfo Target(Type type, string name, params Type[] parameters) => NativeAccess.Target(type, name, parameters);

    static HarmonyMethod Hook(string name) => new(typeof(SharedMapPatches), name);

    /// <summary>
    /// Resolves every signature the patches depend on before anything is patched. The table,
    /// minimap and routed-RPC targets are resolved only for a player-hosted session.
    /// </summary>
    public static void CheckCompatibility(bool playerHosted = false)
    {
        Target(typeof(ZDOMan), nameof(ZDOMan.GetAllZDOsWithPrefabIterative), typeof(string), typeof(List<ZDO>), typeof(int).MakeByRefType());
        Target(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData), typeof(ZRpc), typeof(ZPackage));
        Target(typeof(ZDOMan), nameof(ZDOMan.GetPortalList));
        Target(typeof(ZDO), nameof(ZDO.Deserialize), typeof(ZPackage));
        Target(typeof(ZDO), nameof(ZDO.Set), typeof(int), typeof(byte[]));
        Target(typeof(ZDO), nameof(ZDO.SetPrefab), typeof(int));
        if (playerHosted)
        {
            ReadTarget(); WriteTarget(); Target(typeof(MapTable), "RPC_MapData", typeof(long), typeof(ZPackage));
            Target(typeof(Minimap), nameof(Minimap.AddSharedMapData), typeof(byte[]));
            ExploreTarget(); RoutedSendTarget();
        }
    }
    static MethodInfo ReadTarget() => Target(typeof(MapTable), nameof(MapTable.OnRead), typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool));
    static MethodInfo WriteTarget() => Target(typeof(MapTable), nameof(MapTable.OnWrite), typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData));
    static MethodInfo ExploreTarget() => Target(typeof(Minimap), nameof(Minimap.Explore), typeof(Vector3), typeof(float));
    static MethodInfo RoutedSendTarget() => Target(typeof(ZRoutedRpc), nameof(ZRoutedRpc.InvokeRoutedRPC), typeof(long), typeof(ZDOID), typeof(string), typeof(Object[]));

    /// <summary>
    /// If registration or any patch throws, Dispose unregisters packets and unpatches whatever was
    /// already applied before the error is rethrown.
    /// </summary>
    public void Install(bool playerHosted)
    {
        CheckCompatibility(playerHosted);
        try
        {
            // BeginData and EndPacket bracket each incoming data packet with a MapPacketScope.
            // PacketFailed forwards packet errors to the active controller.
            _packets = IncomingPackets.RegisterData<MapPacketScope>(BeginData, null, EndPacket, null, PacketFailed, true);
            _harmony.Patch(Target(typeof(ZDO), nameof(ZDO.Deserialize), typeof(ZPackage)), prefix: Hook(nameof(BeforeDeserialize)), postfix: Hook(nameof(AfterDeserialize)));
            // Positional arguments: BeforeSet is the prefix and AfterSet the postfix.
            _harmony.Patch(Target(typeof(ZDO), nameof(ZDO.Set), typeof(int), typeof(byte[])), Hook(nameof(BeforeSet)), Hook(nameof(AfterSet)));
            _harmony.Patch(Target(typeof(ZDO), nameof(ZDO.SetPrefab), typeof(int)), postfix: Hook(nameof(PrefabAssigned)));
            _harmony.Patch(Target(typeof(Leviathan), nameof(Leviathan.Leave)), postfix: Hook(nameof(AfterLeviathanLeave)));
            if (playerHosted)
            {
                _harmony.Patch(ReadTarget(), prefix: Hook(nameof(BeforeLocalRead)));
                _harmony.Patch(WriteTarget(), prefix: Hook(nameof(BeforeLocalWrite)));
                _harmony.Patch(ExploreTarget(), postfix: Hook(nameof(AfterLocalExplore)));
                _harmony.Patch(RoutedSendTarget(), prefix: Hook(nameof(BeforeLocalRoutedSend)));
            }
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Only the instance whose network view owns the record reports the pillar as leaving. Errors
    /// go to the controller's Fail instead of escaping the game method.
    /// </summary>
    static void AfterLeviathanLeave(Leviathan __instance)
    {
        SharedMapController? controller = SharedMapController.Active;
        if (controller?.Running != true) return;
        try
        {
            ZNetView? view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner()) controller.PillarLeaving(view.GetZDO());
        }
        catch (Exception error) { controller.Fail(error); }
    }

    /// <summary>
    /// Explorations on any Minimap other than the global instance are ignored.
    /// </summary>
    static void AfterLocalExplore(Minimap __instance, Vector3 p, float radius)
    {
        SharedMapController? controller = SharedMapController.Active;
        if (controller?.Running != true || !ReferenceEquals(__instance, Minimap.instance)) return;
        try { controller.NativeExploration(p, radius); }
        catch (Exception error) { controller.Fail(error); }
    }

    /// <summary>
    /// Only the three named routed calls are forwarded. A non-null _receivingPeer means this thread
    /// is processing a peer's packet, so the call is not reported as a local mining action.
    /// </summary>
    static void BeforeLocalRoutedSend(ZDOID targetZDO, string methodName, object[] parameters)
    {
        if (methodName is not ("RPC_ApplyOperation" or "RPC_Damage" or "Hit")) return;
        SharedMapController? controller = SharedMapController.Active;
        if (controller?.Running != true || _receivingPeer is not null) return;
        try { controller.NativeMiningAction(targetZDO, methodName, parameters); }
        catch (Exception error) { controller.Fail(error); }
    }

    /// <summary>
    /// Returning false from a Harmony prefix skips OnRead. Reads with an item, or with showMessage
    /// false, always run unchanged; only the plain read is routed through PrepareLocalInteraction.
    /// </summary>
    static bool BeforeLocalRead(MapTable __instance, Humanoid user, ItemDrop.ItemData? item, bool showMessage) =>
        !showMessage || item is not null || PrepareLocalInteraction(__instance, user, false);
    static bool BeforeLocalWrite(MapTable __instance, Humanoid user, ItemDrop.ItemData? item) =>
        item is not null || PrepareLocalInteraction(__instance, user, true);
    /// <summary>
    /// Returns true, letting the original run, when no running player-hosted controller exists or
    /// the user is not the local player. Otherwise the original runs only if Reconcile of the
    /// table's record with rebuild succeeds. A missing view, a missing record or an exception
    /// blocks it.
    /// </summary>
    static bool PrepareLocalInteraction(MapTable table, Humanoid user, bool write)
    {
        SharedMapController? controller = SharedMapController.Active;
        if (controller?.Running != true || !controller.PlayerHosted || user != Player.m_localPlayer) return true;
        try
        {
            // A disallowed write is refused here with an on-screen message, before any reconcile.
            if (write && !controller.AllowsPlayerWrites) { user.Message(MessageHud.MessageType.Center, "SharedMap: Map writes are disabled."); return false; }
            ZNetView? view = table.GetComponent<ZNetView>();
            ZDO? record = view != null && view.IsValid() ? view.GetZDO() : null;
            return record is not null && controller.Reconcile(record, write ? "host_table_write" : "host_table_read", rebuild: true);
        }
        catch (Exception error) { controller.Fail(error); return false; }
    }

    static void PacketFailed(Exception error) => SharedMapController.Active?.Fail(error);

    /// <summary>
    /// Always accepts the packet and leaves it unchanged.
    /// </summary>
    static bool BeginData(IncomingPackets.Context context, ref ZPackage packet, out MapPacketScope state)
    {
        BeginPacket(context.Rpc, out state);
        return true;
    }

    /// <summary>
    /// The saved values are cleared first, so a packet from a peer that is not ready never inherits
    /// an outer packet's sender. Current is set only when a batch was opened, which tells EndPacket
    /// whose batch to close.
    /// </summary>
    static void BeginPacket(ZRpc rpc, out MapPacketScope __state)
    {
        __state = new(_receiving, _receivingPeer);
        _receiving = null; _receivingPeer = null;
        SharedMapController? controller = SharedMapController.Active;
        if (controller?.Running != true) return;
        ZNetPeer? peer = controller.ReadyPeer(rpc);
        if (peer is null) return;
        _receivingPeer = peer; _receiving = controller; __state.Current = controller; controller.BeginBatch();
    }

    /// <summary>
    /// Restores the outer thread-static values and closes the batch. The original exception is
    /// returned unchanged, while EndBatch failures go to Fail instead.
    /// </summary>
    static Exception? EndPacket(Exception? __exception, MapPacketScope __state)
    {
        if (__state is null) return __exception;
        SharedMapController? controller = __state.Current;
        _receiving = __state.Previous; _receivingPeer = __state.PreviousPeer;
        try { controller?.EndBatch(); }
        catch (Exception error) { controller?.Fail(error); }
        return __exception;
    }

    /// <summary>
    /// Peeks at the record header without consuming it. The finally block rewinds to start, so the
    /// original Deserialize reads from the same position. The snapshot holds the pre-update state
    /// that AfterDeserialize compares against.
    /// </summary>
    static void BeforeDeserialize(ZDO __instance, ZPackage pkg, out MapReplicationSnapshot? __state)
    {
        __state = null;
        SharedMapController? current = _receiving;
        if (current is null || !current.Running) return;
        int start = pkg.GetPos();
        try
        {
            // Six bytes are the 2-byte ushort plus the 4-byte prefab int that are read next.
            if (pkg.Size() - start < 6) return;
            pkg.ReadUShort();
            int prefab = pkg.ReadInt();
            if (prefab == SharedMapController.TablePrefab)
            {
                // Table records keep the old data bytes along with the sender's id and name; the
                // name is empty when no peer is set.
                __state = new(current) { Table = new(current, __instance.GetByteArray(ZDOVars.s_data)) { SenderPeer = _receivingPeer?.m_uid, SenderName = _receivingPeer?.m_playerName ?? "" } };
                return;
            }
            // The pillar case applies only to a known pillar whose current owner is the sending
            // peer. AfterDeserialize then reports it as leaving.
            if (prefab == SharedMapFlametalPillars.Prefab && current.KnownPillar(__instance.m_uid) && _receivingPeer?.m_uid == __instance.GetOwner())
            {
                __state = new(current) { PreviousPrefab = SharedMapFlametalPillars.Prefab };
                return;
            }
            // Resource records keep the previous prefab, terrain bytes, health string and health
            // baseline, so the controller can judge the change afterwards.
            if (current.ObservesResourceRecord(prefab))
                __state = new(current) { PreviousPrefab = __instance.GetPrefab(), Terrain = __instance.GetByteArray(ZDOVars.s_TCData), MiningString = __instance.GetString(ZDOVars.s_health, ""), MiningHealth = current.ResourceHealthBaseline(__instance) };
        }
        finally { pkg.SetPos(start); }
    }

    /// <summary>
    /// Dispatches by which snapshot field was filled: table data, then pillar, then resource
    /// record.
    /// </summary>
    static void AfterDeserialize(ZDO __instance, MapReplicationSnapshot? __state)
    {
        if (__state is null || !__state.Controller.Running) return;
        try
        {
            if (__state.Table is not null) __state.Controller.Incoming(__instance, __state.Table);
            else if (__state.PreviousPrefab == SharedMapFlametalPillars.Prefab) __state.Controller.PillarLeaving(__instance);
            else __state.Controller.AcceptedResourceRecord(__instance, __state);
        }
        catch (Exception error) { __state.Controller.Fail(error); }
    }

    /// <summary>
    /// Intercepts only data writes to table records that come from outside Write. Returning false
    /// cancels the Set; this happens when Normalize yields null or an error occurs. Otherwise bytes
    /// is replaced through the ref by the normalized array.
    /// </summary>
    static bool BeforeSet(ZDO __instance, int hash, ref byte[]? bytes, out TableMapSnapshot? __state)
    {
        __state = null;
        SharedMapController? controller = SharedMapController.Active;
        if (_internalWrite != 0 || controller?.Running != true || hash != ZDOVars.s_data || __instance.GetPrefab() != SharedMapController.TablePrefab) return true;
        try
        {
            byte[]? current = __instance.GetByteArray(hash);
            if (controller.PlayerHosted && SharedMapController.Equal(bytes, current)) return true; // Authoritative host must survive Rebuild replacement.
            byte[]? normalized = controller.Normalize(bytes, current, out int deaths);
            if (normalized is null) return false;
            // A snapshot is made only if normalization differs from the stored or the incoming
            // value. For example, incoming bytes that Normalize returns unchanged and that equal
            // current produce no snapshot.
            if (!SharedMapController.Equal(current, normalized) || !SharedMapController.Equal(bytes, normalized))
                __state = new(controller, current) { RemovedDeaths = deaths, Received = bytes, Expected = normalized, SenderPeer = _receivingPeer?.m_uid, SenderName = _receivingPeer?.m_playerName ?? "" };
            bytes = normalized;
            return true;
        }
        catch (Exception error) { controller.Fail(error); return false; }
    }

    /// <summary>
    /// Acceptance needs the stored value to equal Expected after the original Set has run.
    /// </summary>
    static void AfterSet(ZDO __instance, TableMapSnapshot? __state)
    {
        if (__state is null || !__state.Controller.Running) return;
        byte[]? final = __instance.GetByteArray(ZDOVars.s_data);
        if (!SharedMapController.Equal(__state.Expected, final)) return; // Another prefix changed it after validation.
        try { __state.Controller.AcceptedServerWrite(__instance, __state); }
        catch (Exception error) { __state.Controller.Fail(error); }
    }

    /// <summary>
    /// Skipped while a battle is active, and during packet handling where the deserialize hooks
    /// cover tables. Reconciles without rebuild.
    /// </summary>
    static void PrefabAssigned(ZDO __instance)
    {
        if (ModuleScheduler.Current.Battle.Active) return;
        SharedMapController? controller = SharedMapController.Active;
        if (_receiving is not null || controller?.Running != true || __instance.GetPrefab() != SharedMapController.TablePrefab) return;
        try { controller.Reconcile(__instance, "table_prefab_assigned", rebuild: false); }
        catch (Exception error) { controller.Fail(error); }
    }

    /// <summary>
    /// Null data removes the array; on removal, the revision and dirty sector are updated here by
    /// hand. The record is force-sent in both cases.
    /// </summary>
    internal static void Write(ZDO table, byte[]? data)
    {
        _internalWrite++;
        try
        {
            if (data is not null) table.Set(ZDOVars.s_data, data);
            else if (table.RemoveByteArray(ZDOVars.s_data)) { table.DataRevision++; ZDOMan.instance.SetDirtySector(table); }
            ZDOMan.instance.ForceSendZDO(table.m_uid);
        }
        finally { _internalWrite--; }
    }

    /// <summary>
    /// Unpatching runs even if disposing the packet registration throws.
    /// </summary>
    public void Dispose()
    {
        try { _packets?.Dispose(); }
        finally { _packets = null; _harmony.UnpatchSelf(); }
    }
}

// The scan cursor persists across short calls so a large world iteration never buys table work in one block.
internal sealed class SharedMapPinAdministration : IDisposable
{
    readonly ZDOMan _world;
    readonly int _size;
    readonly ManualLogSource _logger;
    readonly Func<int> _budget;
    readonly Action<ZDO> _reconcile;
    readonly string _request;
    /// <summary>
    /// Holds the current chunk from the iterative query. _cursor indexes into it, _sector is the
    /// query's resume point, and _lastChunk records that the query reported its final chunk.
    /// </summary>
    readonly List<ZDO> _tables = new();
    /// <summary>
    /// Deduplicates lookup results by pin identity and caps them at 64.
    /// </summary>
    readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    readonly ScheduleToken _nextPoll = new();
    int _sector;
    int _cursor, _examined, _invalid;
    bool _lastChunk, _sweep;
    bool _warned;
    /// <summary>
    /// A non-null _find means a lookup is running, and _sweep means a reconcile pass after a remove
    /// rule. Request polling is paused while either is active.
    /// </summary>
    string? _find;
    public SharedMapPinRemovals Removals { get; }

    /// <summary>
    /// Removal rules load at construction. The request path embeds the world id as 16 hex digits;
    /// for example, 255 gives world-00000000000000FF.pin-admin.request.
    /// </summary>
    public SharedMapPinAdministration(ZDOMan world, int size, string directory, long worldId, ManualLogSource logger, Func<int> budget, Action<ZDO> reconcile)
    {
        _world = world;
        _size = size;
        _logger = logger;
        _budget = budget;
        _reconcile = reconcile;
        Removals = new(directory, worldId);
        Removals.Load();
        _request = Path.Combine(directory, $"world-{worldId.ToString("X16", CultureInfo.InvariantCulture)}.pin-admin.request");
    }

    /// <summary>
    /// While idle, polls the request file once per second. A failing request logs one warning until
    /// a request is processed without error. While a scan runs, each tick examines up to _budget()
    /// tables and fetches the next chunk only when the current one is used up.
    /// </summary>
    public void Tick(float now)
    {
        if (_find is null && !_sweep && _nextPoll.Ready(now))
        {
            _nextPoll.Postpone(now, 1f);
            try { ReadRequest(); _warned = false; } catch (Exception error) { if (!_warned) Write("Could not process pin-administration request: " + error.Message, LogLevel.Warning); _warned = true; }
        }
        if (_find is null && !_sweep) return;
        try
        {
            if (_cursor >= _tables.Count)
            {
                if (_lastChunk) { Complete(); return; }
                _tables.Clear(); _cursor = 0; _lastChunk = _world.GetAllZDOsWithPrefabIterative("piece_cartographytable", _tables, ref _sector);
                // The exception is caught below and resets the scan; saved removal rules are kept.
                if (_tables.Count > 65_536) throw new InvalidDataException("Cartography scan candidate limit exceeded.");
            }
            // _budget() is evaluated again on every slice, so the per-tick limit can change
            // mid-loop.
            for (int slice = 0; slice < _budget() && _cursor < _tables.Count; slice++)
            {
                ZDO table = _tables[_cursor++]; if (!table.IsValid() || table.GetPrefab() != SharedMapController.TablePrefab) continue;
                _examined++;
                try
                {
                    // Pins are parsed even during a sweep, so a malformed table is counted as
                    // invalid and never reconciled.
                    IReadOnlyList<MapPin> pins = SharedMapTableData.ReadPins(_size, table.GetByteArray(ZDOVars.s_data), false);
                    if (_sweep) { _reconcile(table); continue; }
                    foreach (MapPin pin in pins)
                    {
                        if (!string.Equals(pin.Name, _find, StringComparison.Ordinal)) continue;
                        string id = SharedMapPinRemovals.Identity(pin);
                        if (_reported.Add(id))
                        {
                            // The 65th distinct identity ends the lookup. Complete then reports
                            // Math.Min(64, 65) = 64 matches.
                            if (_reported.Count > 64) { Write("Pin lookup stopped after 64 distinct results; additional matches exist.", LogLevel.Info); Complete(); return; }
                            Write($"Table pin {id}: {Display(pin.Name)}; icon {pin.Icon}; XYZ {pin.X.ToString("R", CultureInfo.InvariantCulture)}, {pin.Y.ToString("R", CultureInfo.InvariantCulture)}, {pin.Z.ToString("R", CultureInfo.InvariantCulture)}; owner {pin.Owner.ToString(CultureInfo.InvariantCulture)}.", LogLevel.Info);
                        }
                    }
                }
                catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException) { _invalid++; }
            }
            // Finishes in the same tick as the last table instead of waiting for an empty fetch.
            if (_lastChunk && _cursor >= _tables.Count) Complete();
        }
        catch (Exception error) { DiagnosticLog.Write(_logger, "SharedMap", SharedMapLogTopics.Tables, "Pin administration stopped; saved removal rules are retained.", level: LogLevel.Error, exception: error); Reset(); }
    }

    /// <summary>
    /// The request must be 1 to 4096 bytes of strict UTF-8 on one line, in the form command, space,
    /// argument. For example, "find Old camp" gives the command find and the argument Old camp. The
    /// file is deleted only after validation, so an invalid request stays on disk and keeps failing
    /// quietly.
    /// </summary>
    void ReadRequest()
    {
        if (!File.Exists(_request)) return;
        string text; using (FileStream input = new(_request, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (input.Length is < 1 or > 4096) throw new InvalidDataException("Request must contain one command of at most 4096 bytes."); using StreamReader reader = new(input, new System.Text.UTF8Encoding(false, true)); text = reader.ReadToEnd().Trim(); }
        // After Trim, separator is -1 when no space exists; that case and a newline are both
        // rejected.
        int separator = text.IndexOf(' '); if (separator < 1 || text.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new InvalidDataException("Use find <exact label>, remove <pin ID>, or allow <pin ID>.");
        string command = text[..separator], argument = text[(separator + 1)..].Trim(); bool find = command == "find", remove = command == "remove", allow = command == "allow";
        // Fails on an empty argument, an unknown command, or a remove or allow whose argument is
        // not a valid pin ID.
        if (argument.Length == 0 || !find && (!(remove || allow) || !SharedMapPinRemovals.ValidId(argument))) throw new InvalidDataException("Use find <exact label>, remove <pin ID>, or allow <pin ID>.");
        File.Delete(_request); Reset();
        if (find) { _find = argument; Write($"Looking up table pins named {Display(argument)}.", LogLevel.Info); return; }
        // Set returns false when the rule was already in that state. A new remove starts a sweep
        // so that every table is reconciled against it.
        bool changed = Removals.Set(argument, remove); Write((remove ? "Removal rule enabled for pin " : "Future uploads allowed for pin ") + argument + (changed ? "." : " (already configured)."), LogLevel.Info);
        if (remove) _sweep = true;
    }

    // Nickname is remote input; bound and neutralize it before it enters the server log.
    static string Display(string value) => "\"" + new string(value.Take(128).Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Replace("\"", "\\\"") + "\"";

    void Complete()
    {
        Write($"{(_sweep ? "Selected-pin cleanup sweep completed" : $"Pin lookup completed with {Math.Min(64, _reported.Count)} distinct matches")}; examined {_examined} table records{(_invalid == 0 ? "." : $"; skipped {_invalid} malformed tables.")}", LogLevel.Info); Reset();
    }
    void Write(string message, LogLevel level = LogLevel.Info) => DiagnosticLog.Write(_logger, "SharedMap", message, level);
    /// <summary>
    /// Clears scan state only; the removal rules, poll timer and warning flag are kept.
    /// </summary>
    void Reset() { _tables.Clear(); _reported.Clear(); _find = null; _sweep = _lastChunk = false; _sector = _cursor = _examined = _invalid = 0; }
    public void Dispose() => Reset();
}

/// <summary>
/// Diffs two pin lists into Added, Updated and Removed while keeping duplicates one-to-one.
/// </summary>
public static class SharedMapPinChanges
{
    /// <summary>
    /// Pins equal in identity, Checked and Author cancel out as unchanged. A leftover new pin pairs
    /// with a leftover old pin of the same identity as an update, and the rest are added or
    /// removed. For example, before [A unchecked] and after [A checked, A unchecked] pair the
    /// unchecked pins, so A checked is Added.
    /// </summary>
    public static MapPinChanges Compare(IReadOnlyList<MapPin> before, IReadOnlyList<MapPin> after)
    {
        Dictionary<(string, bool, string), Queue<MapPin>> old = new();
        foreach (MapPin pin in before)
        {
            var key = (SharedMapPinRemovals.Identity(pin), pin.Checked, pin.Author);
            if (!old.TryGetValue(key, out Queue<MapPin>? exact)) old.Add(key, exact = new()); exact.Enqueue(pin);
        }
        // Preserve the exact publication order on server and client, including duplicate identities.
        List<(string Id, MapPin Pin)> fresh = new();
        foreach (MapPin pin in after)
        {
            string id = SharedMapPinRemovals.Identity(pin);
            // Count is checked because earlier duplicates may already have emptied the queue.
            if (old.TryGetValue((id, pin.Checked, pin.Author), out Queue<MapPin>? exact) && exact.Count > 0) exact.Dequeue();
            else fresh.Add((id, pin));
        }
        Dictionary<string, Queue<MapPin>> remaining = new(StringComparer.Ordinal);
        // Leftover old pins are regrouped by identity alone, so a change in Checked or Author is
        // matched as an update.
        foreach (KeyValuePair<(string, bool, string), Queue<MapPin>> pair in old) if (pair.Value.Count != 0) { if (!remaining.TryGetValue(pair.Key.Item1, out Queue<MapPin>? pool)) remaining.Add(pair.Key.Item1, pool = new()); foreach (MapPin pin in pair.Value) pool.Enqueue(pin); }
        MapPinChanges changes = new();
        foreach ((string id, MapPin pin) in fresh)
            if (remaining.TryGetValue(id, out Queue<MapPin>? pool) && pool.Count > 0) changes.Updated.Add((pool.Dequeue(), pin));
            else changes.Added.Add(pin);
        foreach (Queue<MapPin> pool in remaining.Values) changes.Removed.AddRange(pool);
        return changes;
    }
}
