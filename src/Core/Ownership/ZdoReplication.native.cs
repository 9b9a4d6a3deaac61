/*
 * Sends one ZDO straight to one peer, then updates that peer's private sync bookkeeping: the ID
 * leaves the invalid and force-send sets, and its revisions and send time are recorded. Accessors
 * reaches the nested peer type and its fields through compiled reflection delegates.
 * CheckCompatibility builds them early so a missing member surfaces as one
 * InvalidOperationException.
 */
namespace HeimKit.Core.Ownership;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HeimKit.Core.Native;

internal static class ZdoReplication
{
    internal static void CheckCompatibility()
    {
        // Reading these fields runs the nested class's static initializer; a failure there
        // surfaces as TypeInitializationException and is wrapped here.
        try { _ = Accessors.GetPeer; _ = Accessors.Info; }
        catch (Exception exception) { throw new InvalidOperationException("Native animal replication peer bookkeeping is unavailable.", exception); }
    }

    internal static void ResetClientCache(ZDOID id, Action<ZPackage> removeRemoteCache, Action sendSnapshot)
    {
        if (id.IsNone()) throw new ArgumentException("A client cache reset requires an original record ID.", nameof(id));
        // Builds a one-entry list (count, then ID), the layout FilterDestroyed reads; the cache
        // removal runs before the snapshot is requested.
        var change = new ZPackage();
        change.Write(1);
        change.Write(id);
        removeRemoteCache(change);
        sendSnapshot();
    }

    internal static void Send(ZNetPeer peer, ZDO record, uint? wireRevision = null)
    {
        object? state = Accessors.GetPeer(ZDOMan.instance, peer.m_uid);
        // A missing peer state, or one now tied to a different connection, stops the send before
        // any bookkeeping is written.
        if (state is null || !ReferenceEquals(Accessors.Peer(state), peer))
            throw new InvalidOperationException("Animal replication peer is no longer the joined connection.");
        uint revision = wireRevision ?? record.DataRevision;
        // Lays out one record in the order ZdoPackets parses: owner revision, data revision,
        // owner, position, embedded data.
        var packet = new ZPackage();
        packet.Write(0); // No sectors.
        packet.Write(record.m_uid);
        packet.Write(record.OwnerRevision);
        packet.Write(revision);
        packet.Write(record.GetOwner());
        packet.Write(record.GetPosition());
        var embedded = new ZPackage();
        record.Serialize(embedded);
        packet.Write(embedded);
        packet.Write(ZDOID.None); // End of records.
        Transmit(state, record.m_uid, revision, record.OwnerRevision, UnityEngine.Time.time, packet, p => peer.m_rpc.Invoke("ZDOData", p));
    }

    internal static void Transmit(object native, ZDOID id, uint data, ushort owner, float now, ZPackage packet, Action<ZPackage> send)
    {
        HashSet<ZDOID> invalid = Accessors.Invalid(native);
        HashSet<ZDOID> forced = Accessors.Forced(native);
        IDictionary known = Accessors.Known(native);
        object info = Accessors.Info(data, owner, now);
        // All accessors run before sending and the bookkeeping changes after it, so a throwing
        // send leaves the peer state untouched.
        send(packet);
        invalid.Remove(id);
        forced.Remove(id);
        // Overwrites any earlier entry for the ID with the new revisions and time.
        known[id] = info;
    }

    private static class Accessors
    {
        internal static readonly Type PeerType = typeof(ZDOMan).GetNestedType("ZDOPeer", BindingFlags.NonPublic)!;
        internal static readonly Func<ZDOMan, long, object?> GetPeer = NativeAccess.PeerGetter();
        internal static readonly Func<object, ZNetPeer> Peer = NativeAccess.ObjectField<ZNetPeer>(PeerType, "m_peer");
        internal static readonly Func<object, HashSet<ZDOID>> Invalid = NativeAccess.ObjectField<HashSet<ZDOID>>(PeerType, "m_invalidSector");
        internal static readonly Func<object, HashSet<ZDOID>> Forced = NativeAccess.ObjectField<HashSet<ZDOID>>(PeerType, "m_forceSend");
        internal static readonly Func<object, IDictionary> Known = NativeAccess.ObjectField<IDictionary>(PeerType, "m_zdos");
        internal static readonly Type InfoType = PeerType.GetNestedType("PeerZDOInfo", BindingFlags.NonPublic | BindingFlags.Public)!;
        internal static readonly Func<uint, ushort, float, object> Info = NativeAccess.PeerInfo(InfoType);
    }
}
