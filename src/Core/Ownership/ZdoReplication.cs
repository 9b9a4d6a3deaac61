/*
 * Sends single ZDO records to a peer in the ZDOData layout that ZdoPackets parses: sector count 0,
 * one record, then a None terminator. It also updates that peer's replication bookkeeping through
 * reflected accessors. Send checks that the native peer still wraps the given connection, then
 * hands the package to Transmit. Transmit runs the send callback first and only then changes the
 * bookkeeping. The reset helpers build a removal package, pass it to a callback, and then ask for
 * fresh snapshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HeimKit.Core.Native;
using UnityEngine;

namespace HeimKit.Core.Ownership;

// Owns game-specific ZDO send preparation and receive-side write recovery.
static class ZdoReplication
{
    /// <summary>
    /// Reading these fields forces the Accessors initializers to run, so any failure to resolve
    /// them appears here, wrapped.
    /// </summary>
    internal static void CheckCompatibility()
    {
        try { _ = Accessors.GetPeer; _ = Accessors.Info; }
        catch (Exception error) { throw new InvalidOperationException("Native object replication peer bookkeeping is unavailable.", error); }
    }

    internal static void ResetClientCache(ZDOID id, Action<ZPackage> removeRemoteCache, Action sendSnapshot)
    {
        if (id.IsNone()) throw new ArgumentException("A client cache reset requires an original record ID.", nameof(id));
        // Writes a list with one ID. Removal runs before the snapshot.
        ZPackage package = new(); package.Write(1); package.Write(id);
        removeRemoteCache(package); sendSnapshot();
    }

    internal static void ResetClientPair(ZDOID station, ZDOID chest, bool preserveStation,
        Action<ZPackage> removeRemoteCache, Action stationSnapshot, Action chestSnapshot)
    {
        if (station.IsNone() || chest.IsNone() || station == chest) throw new ArgumentException("Cache refresh requires distinct original records.");
        // Preserving the station sends only the chest; otherwise both are sent, station first.
        // Only the station write depends on the flag.
        ZPackage package = new(); package.Write(preserveStation ? 1 : 2);
        if (!preserveStation) package.Write(station); package.Write(chest);
        removeRemoteCache(package); stationSnapshot(); chestSnapshot();
    }

    internal static void Send(ZNetPeer peer, ZDO record, uint? wireRevision = null)
    {
        var native = Accessors.GetPeer(ZDOMan.instance, peer.m_uid);

        // A peer may exist after its connection has been closed.
        if (native == null || Accessors.Peer(native) != peer)
            throw new InvalidOperationException("Animal replication peer is no longer the joined connection.");

        // When a wire revision is given, it replaces the data revision in both the packet and the
        // recorded peer info.
        var revision = wireRevision ?? record.DataRevision;
        ZPackage package = new();
        package.Write(0);
        package.Write(record.m_uid);
        package.Write(record.OwnerRevision);
        package.Write(revision);
        package.Write(record.GetOwner());
        package.Write(record.GetPosition());

        ZPackage serialized = new();
        record.Serialize(serialized);
        package.Write(serialized);
        package.Write(ZDOID.None);
        Transmit(native, record.m_uid, revision, record.OwnerRevision, Time.time, package,
            p => peer.m_rpc.Invoke("ZDOData", p));
    }

    internal static void Transmit(object native, ZDOID id, uint data, ushort owner, float now, ZPackage packet,
        Action<ZPackage> send)
    {
        // All accessors are read before sending, so a failure there throws before anything goes
        // out.
        var invalid = Accessors.Invalid(native);
        var forced = Accessors.Forced(native);
        var known = Accessors.Known(native);
        var info = Accessors.Info(data, owner, now);

        send(packet);
        // Bookkeeping changes only after send returns; if send throws, the sets and the map stay
        // as they were.
        invalid.Remove(id);
        forced.Remove(id);
        known[id] = info;
    }

    static class Accessors
    {
        /// <summary>
        /// The peer type is taken from GetPeer's return type, so the field lookups below follow
        /// whatever type that method returns.
        /// </summary>
        internal static readonly Type PeerType =
            NativeAccess.Target(typeof(ZDOMan), "GetPeer", typeof(long)).ReturnType;
        internal static readonly Func<ZDOMan, long, object> GetPeer = NativeAccess.PeerGetter();
        internal static readonly Func<object, ZNetPeer> Peer =
            NativeAccess.ObjectField<ZNetPeer>(PeerType, "m_peer");
        internal static readonly Func<object, HashSet<ZDOID>> Invalid =
            NativeAccess.ObjectField<HashSet<ZDOID>>(PeerType, "m_invalidSector");
        internal static readonly Func<object, HashSet<ZDOID>> Forced =
            NativeAccess.ObjectField<HashSet<ZDOID>>(PeerType, "m_forceSend");
        internal static readonly Func<object, IDictionary> Known =
            NativeAccess.ObjectField<IDictionary>(PeerType, "m_zdos");
        /// <summary>
        /// PeerZDOInfo is found as a nested type of the peer type, public or not.
        /// </summary>
        internal static readonly Type InfoType =
            PeerType.GetNestedType("PeerZDOInfo", BindingFlags.NonPublic | BindingFlags.Public);
        internal static readonly Func<uint, ushort, float, object> Info = NativeAccess.PeerInfo(InfoType);
    }
}
