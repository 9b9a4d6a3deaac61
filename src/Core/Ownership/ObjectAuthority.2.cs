/*
 * Keeps the local session as owner of selected networked world records and shields them from
 * remote changes through Harmony prefixes. Every instance joins a shared static consumer list; the
 * first one installs the patches, and the last one disposed removes them. Retain takes ownership
 * of a record and indexes it by a small position cell, and Release undoes both. The prefixes ask
 * every consumer bound to the current ZDOMan whether an id is protected. They then force ownership
 * back, filter or drop incoming data and routed calls, and keep retained records loaded and inside
 * the active area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players;
using HeimKit.Core.World;
using HarmonyLib;
using UnityEngine;

namespace HeimKit.Core.Ownership
{
    internal sealed class ObjectAuthority : IDisposable
    {
        /// <summary>
        /// Shared by all instances; whether it is empty decides when patches are installed or
        /// removed.
        /// </summary>
        private static readonly List<ObjectAuthority> Consumers = new();
        private static readonly Harmony Hooks = new("heimkit.server_object_authority");
        /// <summary>
        /// Scratch set reused by Instances and cleared before and after each use.
        /// </summary>
        private static readonly HashSet<ZDOID> InstanceIds = new();
        /// <summary>
        /// Per operation: the time before which further rejections are only counted, and how many
        /// were counted since the last log.
        /// </summary>
        private static readonly Dictionary<string, (float Next, int Suppressed)> PacketIncidents = new();
        /// <summary>
        /// Lets the prefixes skip work cheaply; consumers left over from an earlier ZDOMan do not
        /// count.
        /// </summary>
        private static bool HasRecords
        {
            get
            {
                foreach (var consumer in Consumers)
                    if (consumer._records.Count != 0 && ReferenceEquals(consumer._world, ZDOMan.instance))
                        return true;
                return false;
            }
        }
        private readonly HashSet<int> _commands;
        private readonly Action<Exception> _failed;
        private readonly IPlayerPresence _presence;
        private readonly Dictionary<ZDOID, ZDO> _records = new();
        /// <summary>
        /// Retained ids grouped by position cell, so ActiveArea can look up nearby records without
        /// scanning every record.
        /// </summary>
        private readonly Dictionary<(int X, int Y, int Z), HashSet<ZDOID>> _points = new();
        /// <summary>
        /// Reverse of _points, so Release finds the cell without rereading a position that may have
        /// changed since Retain.
        /// </summary>
        private readonly Dictionary<ZDOID, (int X, int Y, int Z)> _cells = new();
        private readonly ManualLogSource _log;
        /// <summary>
        /// Captured at construction and compared by reference later, so an authority from a
        /// previous world stops acting once ZDOMan.instance changes.
        /// </summary>
        private readonly ZDOMan _world = ZDOMan.instance;
        private readonly bool _instances;
        private bool _disposed;

        public bool Contains(ZDOID id) => _records.ContainsKey(id);

        public ObjectAuthority(Action<Exception> failed, ManualLogSource log,
            IPlayerPresence presence, bool instances, params string[] commands)
        {
            _log = log;
            _presence = presence;
            _failed = failed;
            _instances = instances;
            // Hashes are compared with routed method hashes; only these methods may target a
            // protected record.
            _commands = new HashSet<int>(commands.Select(s => s.GetStableHashCode()));
            // If any patch fails, every applied patch is removed before rethrowing, and the
            // instance is never added to Consumers.
            if (Consumers.Count == 0)
            {
                try
                {
                    foreach (var patch in NativePatches())
                        Hooks.Patch(patch.Method, prefix: new HarmonyMethod(typeof(ObjectAuthority), patch.Prefix));
                }
                catch
                {
                    Hooks.UnpatchSelf();
                    throw;
                }
            }
            Consumers.Add(this);
        }

        internal static (MethodInfo Method, string Prefix)[] NativePatches() => new[]
        {
            (I(typeof(ZDO), "SetOwner", typeof(long)), nameof(Owner)),
            (I(typeof(ZDOMan), "RPC_ZDOData", typeof(ZRpc), typeof(ZPackage)), nameof(Data)),
            (I(typeof(ZRoutedRpc), "RPC_RoutedRPC", typeof(ZRpc), typeof(ZPackage)), nameof(Routed)),
            (I(typeof(ZNetScene), "CreateObjects", typeof(List<ZDO>), typeof(List<ZDO>)), nameof(Instances)),
            (I(typeof(ZNetScene), "RemoveObjects", typeof(List<ZDO>), typeof(List<ZDO>)), nameof(Instances)),
            (I(typeof(ZNetScene), "OutsideActiveArea", typeof(Vector3)), nameof(ActiveArea))
        };

        /// <summary>
        /// At most 4096 distinct records; retaining an id already held is still allowed at
        /// capacity. The cell is recorded only on the first Retain, so later moves are not
        /// reindexed.
        /// </summary>
        public void Retain(ZDO zdo)
        {
            if (_disposed || !ReferenceEquals(_world, ZDOMan.instance))
                throw new InvalidOperationException("Authority belongs to another world.");
            if (_records.Count >= 4096 && !_records.ContainsKey(zdo.m_uid))
                throw new InvalidOperationException("Authority capacity exceeded.");
            _records[zdo.m_uid] = zdo;
            if (_instances && !_cells.ContainsKey(zdo.m_uid))
            {
                var cell = Cell(zdo.GetPosition());
                _cells[zdo.m_uid] = cell;
                if (!_points.TryGetValue(cell, out var ids)) _points[cell] = ids = new HashSet<ZDOID>();
                ids.Add(zdo.m_uid);
            }
            // Owner has already rewritten any SetOwner on this id to the session id, so the
            // session keeps ownership.
            zdo.SetOwner(ZDOMan.GetSessionID());
            _world.ForceSendZDO(zdo.m_uid);
        }

        public void Release(ZDOID id)
        {
            if (!_records.TryGetValue(id, out var zdo)) return;
            // The record must leave _records before SetOwner(0), otherwise the Owner prefix would
            // see it as protected and turn 0 back into the session id.
            _records.Remove(id);
            if (_cells.TryGetValue(id, out var cell))
            {
                _cells.Remove(id);
                if (_points.TryGetValue(cell, out var ids))
                {
                    ids.Remove(id);
                    if (ids.Count == 0) _points.Remove(cell);
                }
            }
            // Index cleanup above always runs; network changes are skipped for a stale world or a
            // record whose id no longer matches.
            if (!ReferenceEquals(_world, ZDOMan.instance) ||
                !zdo.IsValid() || zdo.m_uid != id) return;
            if (zdo.GetOwner() == ZDOMan.GetSessionID())
                zdo.SetOwner(0);
            _world.ForceSendZDO(id);
        }

        /// <summary>
        /// Still passes through the Owner prefix, so protected records end up owned by the session
        /// regardless of owner.
        /// </summary>
        internal static void Assign(ZDO record, long owner) => record.SetOwner(owner);

        /// <summary>
        /// Returns the first consumer in the current world holding a valid record whose m_uid still
        /// equals the requested id.
        /// </summary>
        private static ObjectAuthority? For(ZDOID id)
        {
            foreach (var consumer in Consumers)
                if (ReferenceEquals(consumer._world, ZDOMan.instance) &&
                    consumer._records.TryGetValue(id, out var zdo) &&
                    zdo.IsValid() && zdo.m_uid == id) return consumer;
            return null;
        }

        private static bool Protected(ZDOID id) => For(id) != null;

        private static void Owner(ZDO __instance, ref long uid)
        {
            if (Protected(__instance.m_uid)) uid = ZDOMan.GetSessionID();
        }

        /// <summary>
        /// Called from packet filtering when a remote update targets a protected record. Revisions
        /// are raised above both the local and incoming values, so peers accept the local copy:
        /// local 5 and incoming 9 give DataRevision 10.
        /// </summary>
        private static void Reassert(ZDOID id, uint data, ushort owner)
        {
            var consumer = For(id);
            if (consumer?._world.GetZDO(id) is not { } zdo) return;
            // A revision at its maximum cannot be raised; the failure goes to the consumer and the
            // throw makes Data reject the packet.
            if (Math.Max(zdo.DataRevision, data) == uint.MaxValue ||
                Math.Max(zdo.OwnerRevision, owner) == ushort.MaxValue)
            {
                var error = new InvalidOperationException("Network revision exhausted.");
                consumer._failed(error);
                throw error;
            }
            zdo.DataRevision = Math.Max(zdo.DataRevision, data) + 1;
            zdo.OwnerRevision = (ushort)(Math.Max(zdo.OwnerRevision, owner) + 1);
            consumer._world.ForceSendZDO(id);
        }

        /// <summary>
        /// Returning false skips the original handler, dropping the whole packet; packets from
        /// peers not ready are passed through untouched.
        /// </summary>
        private static bool Data(ZRpc rpc, ref ZPackage pkg)
        {
            if (!HasRecords || !Connected(rpc)) return true;
            try
            {
                pkg = ZdoPackets.FilterData(pkg, Protected, out _, Reassert);
                return true;
            }
            catch (Exception error)
            {
                RejectPacket("zdo_data", error);
                return false;
            }
        }

        /// <summary>
        /// Uses the first consumer whose presence reports rpc as a ready peer; with a sender, that
        /// peer's uid must also match it.
        /// </summary>
        private static bool Connected(ZRpc rpc, long? sender = null)
        {
            foreach (var consumer in Consumers)
            {
                if (PlayerPeerLookup.Ready(consumer._presence.Peers, rpc) is { } peer)
                    return !sender.HasValue || peer.m_uid == sender.Value;
            }
            return false;
        }

        /// <summary>
        /// Packets unrelated to protected records pass unchanged. A claimed sender that differs
        /// from the connection's peer drops the packet.
        /// </summary>
        private static bool Routed(ZRpc rpc, ref ZPackage pkg)
        {
            if (!HasRecords || !Connected(rpc)) return true;
            try
            {
                if (!ZdoPackets.RelevantRouted(pkg, Protected)) return true;
                var data = ZdoPackets.ReadRouted(pkg);
                if (!Connected(rpc, data.m_senderPeerID)) return false;
                // No target object means a destruction list; protected ids are filtered out, and
                // if none were removed the original packet continues as is.
                if (data.m_targetZDO.IsNone())
                {
                    var destruction = ZdoPackets.ReadPackage(data.m_parameters);
                    // Leftover bytes after the list make the packet malformed; the exception leads
                    // to rejection.
                    if (data.m_parameters.GetPos() != data.m_parameters.Size())
                        throw new InvalidDataException("Trailing destruction data.");
                    var filtered = ZdoPackets.FilterDestroyed(destruction, Protected, out int removed, null);
                    if (removed == 0) return true;
                    data.m_parameters = new ZPackage();
                    data.m_parameters.Write(filtered);
                }
                else
                {
                    var consumer = For(data.m_targetZDO);
                    if (consumer is null) return true;
                    // Calls to a protected record are limited to the consumer's allowed methods
                    // and redirected to this session.
                    if (!consumer._commands.Contains(data.m_methodHash)) return false;
                    data.m_targetPeerID = ZDOMan.GetSessionID();
                }
                var output = new ZPackage();
                data.Serialize(output);
                // Rewinds so the original handler reads the rebuilt packet from the start.
                output.SetPos(0);
                pkg = output;
                return true;
            }
            catch (Exception error)
            {
                RejectPacket("routed", error);
                return false;
            }
        }

        /// <summary>
        /// Reports a point as inside the active area when a retained record lies within about 0.03
        /// units of it (squared distance below 0.001). The 27 surrounding cells are searched
        /// because a nearby point can fall into a neighbouring cell.
        /// </summary>
        private static bool ActiveArea(Vector3 point, ref bool __result)
        {
            if (!PlayerWorldScope.Finite(point)) return true;
            var cell = Cell(point);
            foreach (var consumer in Consumers)
            {
                if (consumer._points.Count == 0 || !consumer._instances ||
                    !ReferenceEquals(consumer._world, ZDOMan.instance))
                    continue;
                for (int x = -1; x <= 1; x++)
                    for (int y = -1; y <= 1; y++)
                        for (int z = -1; z <= 1; z++)
                            if (consumer._points.TryGetValue((cell.X + x, cell.Y + y, cell.Z + z), out var ids))
                                foreach (var id in ids)
                                    if (consumer._records.TryGetValue(id, out var zdo) &&
                                        zdo.IsValid() && zdo.m_uid == id &&
                                        (zdo.GetPosition() - point).sqrMagnitude < 0.001f)
                                    {
                                        __result = false;
                                        return false;
                                    }
            }
            return true;
        }

        /// <summary>
        /// Cells are 0.125 units wide; Floor rounds negatives down, so x -0.01 gives -1 and x 0.2
        /// gives 1.
        /// </summary>
        private static (int X, int Y, int Z) Cell(Vector3 point) =>
            ((int)Math.Floor(point.x * 8f),
             (int)Math.Floor(point.y * 8f),
             (int)Math.Floor(point.z * 8f));

        /// <summary>
        /// Appends each valid retained record to the near list before the original runs, skipping
        /// ids already present.
        /// </summary>
        private static void Instances(List<ZDO> currentNearObjects,
            List<ZDO> currentDistantObjects)
        {
            if (!HasRecords) return;
            var ids = InstanceIds;
            ids.Clear();
            foreach (var zdo in currentNearObjects) ids.Add(zdo.m_uid);
            foreach (var consumer in Consumers)
            {
                if (!consumer._instances || !ReferenceEquals(consumer._world, ZDOMan.instance)) continue;
                foreach (var pair in consumer._records)
                {
                    if (pair.Value.IsValid() && pair.Value.m_uid == pair.Key && ids.Add(pair.Key))
                        currentNearObjects.Add(pair.Value);
                }
            }
            ids.Clear();
        }

        /// <summary>
        /// Logs at most once per 60 seconds per operation; only the first incident (Next still 0)
        /// includes the exception, and later logs carry the suppressed count.
        /// </summary>
        private static void RejectPacket(string operation, Exception error)
        {
            float now = Time.unscaledTime;
            PacketIncidents.TryGetValue(operation, out var incident);
            if (now < incident.Next)
            {
                PacketIncidents[operation] = (incident.Next, incident.Suppressed + 1);
                return;
            }

            var log = Consumers.FirstOrDefault()?._log;
            if (log is not null)
                DiagnosticLog.Write(log, "HeimKit",
                    CoreLogTopics.Lifecycle,
                    "Rejected protected-object network data; other packets remain active.",
                    (LogFields)new (string, object)[]
                    {
                        ("operation", operation), ("error_type", error.GetType().FullName),
                        ("repeats_suppressed", incident.Suppressed)
                    },
                    LogLevel.Error, false,
                    incident.Next == 0 ? error : null);
            PacketIncidents[operation] = (now + 60f, 0);
        }

        /// <summary>
        /// Releases over a copy of the keys because Release edits _records; failures are collected
        /// so cleanup and unpatching still run before the aggregate is thrown.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            var failures = new List<Exception>();
            foreach (var id in _records.Keys.ToArray())
            {
                try { Release(id); }
                catch (Exception error) { failures.Add(error); }
            }
            Consumers.Remove(this);
            if (Consumers.Count == 0)
            {
                PacketIncidents.Clear();
                try { Hooks.UnpatchSelf(); }
                catch (Exception error) { failures.Add(error); }
            }
            if (failures.Count > 0)
                throw new AggregateException("Authority cleanup failed.", failures);
        }

        /// <summary>
        /// Finds instance or static, public or non-public methods by exact parameter types.
        /// </summary>
        internal static MethodInfo I(Type type, string name, params Type[] parameters) =>
            type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.Static, null, parameters, null) ??
            throw new MissingMethodException(type.Name, name);
    }
}
