/*
 * Keeps the server as owner of chosen world objects (ZDOs) and filters client network traffic that
 * would alter them. All instances share static state: the Consumers list, one pair of packet
 * registrations and one set of Harmony prefixes, installed by the first constructor and removed
 * when the last instance is disposed. Retain records a ZDO, claims it for the session and forces a
 * send. The prefixes then keep that owner, strip protected objects from incoming data and
 * destruction lists, and allow only listed routed commands. With the instances flag set, leased
 * objects are also kept in the scene and treated as inside the active area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Players;
using HeimKit.Core.World;
using UnityEngine;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Ownership;

// Leases bound to one world. Dispose releases each.
internal sealed class ObjectAuthority : IDisposable {
  /// <summary>
  /// Static prefixes search this list in insertion order, and the first matching authority wins.
  /// </summary>
  private static readonly List<ObjectAuthority> Consumers = [];
  private static IDisposable _data, _routed;
  private static readonly Harmony Hooks = new("heimkit.server_object_authority");
  /// <summary>
  /// Scratch set reused by Instances to avoid adding an object twice; it is cleared before and
  /// after each pass.
  /// </summary>
  private static readonly HashSet<ZDOID> InstanceIds = [];
  /// <summary>
  /// Searches every binding kind with exact parameter types and throws instead of returning null,
  /// so a missing game method fails construction.
  /// </summary>
  internal static MethodInfo FindMethod(Type type, string name, params Type[] parameters) =>
    type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, parameters, null) ??
    throw new MissingMethodException(type.Name, name);
  /// <summary>
  /// Each prefix name refers to a static method on this class, and both scene-list methods share
  /// Instances.
  /// </summary>
  internal static (MethodInfo Method, string Prefix)[] NativePatches() => [
    (FindMethod(typeof(ZDO), nameof(ZDO.SetOwner), [typeof(long)]), nameof(Owner)),
    (FindMethod(typeof(ZNetScene), "CreateObjects", [typeof(List<ZDO>), typeof(List<ZDO>)]), nameof(Instances)),
    (FindMethod(typeof(ZNetScene), "RemoveObjects", [typeof(List<ZDO>), typeof(List<ZDO>)]), nameof(Instances)),
    (FindMethod(typeof(ZNetScene), nameof(ZNetScene.OutsideActiveArea), [typeof(Vector3)]), nameof(ActiveArea))
  ];
  /// <summary>
  /// The stored ZDO is checked against its key before use, so an object whose m_uid no longer
  /// matches is ignored.
  /// </summary>
  private readonly Dictionary<ZDOID, ZDO> _records = [];
  /// <summary>
  /// Spatial index in 1/8-unit cells, filled only when _instances is set; _cells is the reverse
  /// map, so Release can find a cell without reading a position.
  /// </summary>
  private readonly Dictionary<(int, int, int), HashSet<ZDOID>> _points = [];
  private readonly Dictionary<ZDOID, (int, int, int)> _cells = [];
  /// <summary>
  /// Captured at construction; every path compares it with ZDOMan.instance, so leases from an
  /// earlier world become inert.
  /// </summary>
  private readonly ZDOMan _world = ZDOMan.instance;
  private readonly HashSet<int> _commands;
  private readonly Action<Exception> _failed;
  private readonly IPlayerPresence _presence;
  private readonly ManualLogSource _log;
  private readonly bool _instances;
  private static SceneListPass _scenePass;
  private bool _disposed;
  /// <summary>
  /// Gates all packet filtering: true only if some authority of the current world holds a lease.
  /// </summary>
  private static bool HasRecords {
    get {
      foreach (ObjectAuthority owner in Consumers)
        if (owner._records.Count != 0 && owner._world == ZDOMan.instance) return true;
      return false;
    }
  }
  /// <summary>
  /// Only the first instance installs the shared hooks; if that fails they are rolled back and the
  /// exception rethrown, and this instance is never added to Consumers.
  /// </summary>
  public ObjectAuthority(Action<Exception> failed, ManualLogSource log, IPlayerPresence presence, bool instances, params string[] commands) {
    _log = log; _presence = presence; _failed = failed; _instances = instances;
    _commands = [.. commands.Select(s => s.GetStableHashCode())];
    if (Consumers.Count == 0) {
      try {
        _data = IncomingPackets.RegisterData<byte>(DataPacket, retained: Protected, failed: DataFailed, affectsOriginal: true, filtering: HasDataRecords);
        _routed = IncomingPackets.RegisterRouted<byte>(RoutedPacket, failed: RoutedFailed, affectsOriginal: true);
        foreach (var patch in NativePatches()) Hooks.Patch(patch.Method, new(typeof(ObjectAuthority), patch.Prefix));
      } catch {
        try { _data?.Dispose(); } finally { _data = null; _routed?.Dispose(); _routed = null; Hooks.UnpatchSelf(); }
        throw;
      }
    }
    Consumers.Add(this);
  }
  public void Retain(ZDO zdo) {
    if (_disposed || _world != ZDOMan.instance) throw new InvalidOperationException("Authority belongs to another world.");
    // At most 4096 distinct ids; retaining an id already held replaces the object and reasserts
    // ownership without counting again.
    if (_records.Count >= 4096 && !_records.ContainsKey(zdo.m_uid)) throw new InvalidOperationException("Authority capacity exceeded.");
    _records[zdo.m_uid] = zdo;
    // The cell is taken at the first Retain only, so a later Retain of the same id does not move
    // it in the index.
    if (_instances && !_cells.ContainsKey(zdo.m_uid)) {
      var cell = Cell(zdo.GetPosition());
      _cells[zdo.m_uid] = cell;
      if (!_points.TryGetValue(cell, out var ids)) _points[cell] = ids = [];
      ids.Add(zdo.m_uid);
    }
    // This call passes through the Owner prefix, which already forces the session ID for a
    // protected id.
    zdo.SetOwner(ZDOMan.GetSessionID());
    _world.ForceSendZDO(zdo.m_uid);
  }
  public bool Contains(ZDOID id) => _records.ContainsKey(id);
  /// <summary>
  /// Index entries are removed before the world check, so stale leases still clear; ownership is
  /// given up (set to 0) only if the server still holds it.
  /// </summary>
  public void Release(ZDOID id) {
    if (!_records.TryGetValue(id, out var zdo)) return;
    _records.Remove(id);
    if (_cells.TryGetValue(id, out var cell)) {
      _cells.Remove(id);
      if (_points.TryGetValue(cell, out var ids)) { ids.Remove(id); if (ids.Count == 0) _points.Remove(cell); }
    }
    if (_world != ZDOMan.instance || !zdo.IsValid() || zdo.m_uid != id) return;
    if (zdo.GetOwner() == ZDOMan.GetSessionID()) zdo.SetOwner(0L);
    _world.ForceSendZDO(id);
  }
  /// <summary>
  /// Goes through SetOwner, so the Owner prefix still overrides the value for a protected record.
  /// </summary>
  internal static void Assign(ZDO record, long owner) => record.SetOwner(owner);
  private static ObjectAuthority For(ZDOID id) {
    foreach (var owner in Consumers)
      if (owner._world == ZDOMan.instance && owner._records.TryGetValue(id, out var zdo) && zdo.IsValid() && zdo.m_uid == id) return owner;
    return null;
  }
  private static bool Protected(ZDOID id) => For(id) != null;
  /// <summary>
  /// Rewrites the argument rather than skipping the original, so SetOwner still runs with the
  /// session ID.
  /// </summary>
  private static void Owner(ZDO __instance, ref long uid) {
    if (Protected(__instance.m_uid)) uid = ZDOMan.GetSessionID();
  }
  /// <summary>
  /// Lifts both revisions past the larger of the local and incoming values so the server copy wins,
  /// e.g. local data revision 5 against incoming 7 becomes 8. Instead of wrapping at the maximum it
  /// reports through _failed and throws.
  /// </summary>
  private static void Reassert(ZDOID id, uint data, ushort owner) {
    var auth = For(id);
    var z = auth?._world.GetZDO(id);
    if (z == null) return;
    uint dataMax = Math.Max(z.DataRevision, data);
    ushort ownerMax = Math.Max(z.OwnerRevision, owner);
    if (dataMax == uint.MaxValue || ownerMax == ushort.MaxValue) {
      Exception error = new InvalidOperationException("Network revision exhausted."); auth._failed(error); throw error;
    }
    z.DataRevision = dataMax + 1;
    z.OwnerRevision = (ushort)(ownerMax + 1); auth._world.ForceSendZDO(id);
  }
  /// <summary>
  /// Per operation: the earliest time the next log is allowed, and how many rejections were skipped
  /// since.
  /// </summary>
  private static readonly Dictionary<string, (float Next, int Suppressed)> PacketIncidents = [];
  private static bool HasDataRecords() => HasRecords;
  private static void DataFailed(Exception error) => RejectPacket("zdo_data", error);
  private static void RoutedFailed(Exception error) => RejectPacket("routed", error);
  private static bool DataPacket(IncomingPackets.Context context, ref ZPackage packet, out byte state) {
    state = 0; return Data(context.Rpc, ref packet);
  }
  private static bool RoutedPacket(IncomingPackets.Context context, ref ZPackage packet, out byte state) {
    state = 0; return Routed(context.Rpc, ref packet);
  }
  /// <summary>
  /// True lets the possibly replaced packet through and false drops it; any filtering error drops
  /// only this packet.
  /// </summary>
  private static bool Data(ZRpc rpc, ref ZPackage pkg) {
    if (!HasRecords || !Connected(rpc) || !IncomingPackets.NeedsDataFilter) return true;
    try {
      pkg = ZdoPackets.FilterData(pkg, Protected, out var removed, Reassert);
      return true;
    } catch (Exception error) { RejectPacket("zdo_data", error); return false; }
  }
  /// <summary>
  /// The first authority whose presence knows this rpc decides; with a claimed sender, the peer's
  /// uid must match, e.g. claim 42 from peer 17 gives false.
  /// </summary>
  private static bool Connected(ZRpc rpc, long? sender = null) {
    foreach (var owner in Consumers) {
      var peer = PlayerPeerLookup.Ready(owner._presence.Peers, rpc);
      if (peer != null) return sender is not { } id || peer.m_uid == id;
    }
    return false;
  }
  private static bool Routed(ZRpc rpc, ref ZPackage pkg) {
    if (!HasRecords || !Connected(rpc)) return true;
    try {
      if (!ZdoPackets.RelevantRouted(pkg, Protected)) return true;
      var data = ZdoPackets.ReadRouted(pkg);
      if (!Connected(rpc, data.m_senderPeerID)) return false;
      // A call with no target ZDO is read as a destruction list; trailing bytes are rejected, and
      // protected ids are removed from it.
      if (data.m_targetZDO.IsNone()) {
        ZPackage unsafePackage = ZdoPackets.ReadPackage(data.m_parameters);
        if (data.m_parameters.GetPos() != data.m_parameters.Size()) throw new InvalidDataException("Trailing destruction data.");
        ZPackage safe = ZdoPackets.FilterDestroyed(unsafePackage, Protected, out var removed);
        // Nothing protected was listed, so the original packet passes untouched.
        if (removed == 0) return true;
        data.m_parameters = new(); data.m_parameters.Write(safe);
      } else {
        // Calls aimed at a protected object pass only for whitelisted method hashes and are
        // retargeted to the server's session.
        var auth = For(data.m_targetZDO); if (auth == null) return true;
        if (!auth._commands.Contains(data.m_methodHash)) return false;
        data.m_targetPeerID = ZDOMan.GetSessionID();
      }
      // Reserialized and rewound so later readers start at the beginning.
      ZPackage routed = new(); data.Serialize(routed); routed.SetPos(0); pkg = routed; return true;
    } catch (Exception error) { RejectPacket("routed", error); return false; }
  }
  /// <summary>
  /// Returning false skips the original and reports the point as inside the active area when it
  /// lies within about 0.03 units of a leased object's current position. The 27 neighbour cells
  /// catch objects near cell edges or slightly moved since indexing.
  /// </summary>
  private static bool ActiveArea(Vector3 point, ref bool __result) {
    if (!PlayerWorldScope.Finite(point)) return true;
    var cell = Cell(point);
    foreach (var owner in Consumers) {
      if (owner._points.Count == 0 || !owner._instances || owner._world != ZDOMan.instance) continue;
      for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) for (int z = -1; z <= 1; z++)
        if (owner._points.TryGetValue((cell.Item1 + x, cell.Item2 + y, cell.Item3 + z), out var ids))
          foreach (var id in ids)
            if (owner._records.TryGetValue(id, out var zdo) && zdo.IsValid() && zdo.m_uid == id && (zdo.GetPosition() - point).sqrMagnitude < 0.001f) {
              __result = false; return false;
            }
    }
    return true;
  }
  /// <summary>
  /// Floor sends negatives downward: x = -0.05 gives -0.4, cell -1, while x = 0.2 gives 1.6, cell
  /// 1.
  /// </summary>
  private static (int, int, int) Cell(Vector3 point) =>
    ((int)Math.Floor(point.x * 8f), (int)Math.Floor(point.y * 8f), (int)Math.Floor(point.z * 8f));

  /// <summary>
  /// When _scenePass admits this call, appends valid leased objects of the current world to the
  /// near list, skipping ones already present.
  /// </summary>
  private static void Instances(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects) {
    if (!HasRecords || !_scenePass.Enter(Time.frameCount, currentNearObjects, ZDOMan.instance)) return;
    var ids = InstanceIds; ids.Clear(); foreach (var z in currentNearObjects) ids.Add(z.m_uid);
    foreach (var owner in Consumers) {
      if (!owner._instances || owner._world != ZDOMan.instance) continue;
      foreach (var e in owner._records)
        if (e.Value.IsValid() && e.Value.m_uid == e.Key && ids.Add(e.Key)) currentNearObjects.Add(e.Value);
    }
    ids.Clear();
  }
  /// <summary>
  /// Logs at most once per 60 seconds per operation, with the skipped count; the exception itself
  /// is attached only when no earlier incident set a window. Without consumers nothing is logged,
  /// but the window still starts.
  /// </summary>
  private static void RejectPacket(string operation, Exception error) {
    float now = Time.unscaledTime;
    PacketIncidents.TryGetValue(operation, out var incident);
    if (now < incident.Next) { PacketIncidents[operation] = (incident.Next, incident.Suppressed + 1); return; }
    var log = Consumers.Count == 0 ? null : Consumers[0]._log;
    if (log != null) DiagnosticLog.Write(log, "HeimKit", CoreLogTopics.Lifecycle,
      "Rejected protected-object network data; other packets remain active.",
      new (string, object)[] { ("operation", operation), ("error_type", error.GetType().FullName),
      ("repeats_suppressed", incident.Suppressed) }, LogLevel.Error, false,
      incident.Next == 0 ? error : null);
    PacketIncidents[operation] = (now + 60f, 0);
  }
  /// <summary>
  /// Repeated calls do nothing. Every lease is released and, for the last instance, each shared
  /// hook is torn down even when an earlier step throws; all errors are raised together at the end.
  /// </summary>
  public void Dispose() {
    if (_disposed) return; _disposed = true; _scenePass.Clear();
    List<Exception> errors = [];
    // Dispose all leases even after one fails.
    foreach (var id in _records.Keys.ToArray()) {
      try { Release(id); } catch (Exception error) { errors.Add(error); }
    }
    Consumers.Remove(this);
    if (Consumers.Count == 0) {
      PacketIncidents.Clear();
      try { _data?.Dispose(); }
      catch (Exception error) { errors.Add(error); }
      finally { _data = null; }
      try { _routed?.Dispose(); }
      catch (Exception error) { errors.Add(error); }
      finally { _routed = null; }
      try { Hooks.UnpatchSelf(); } catch (Exception error) { errors.Add(error); }
    }
    if (errors.Count > 0) throw new AggregateException("Authority cleanup failed.", errors);
  }
}
