/*
 * Leases game-world records (ZDOs) to the server session while their ownership moves between
 * peers, and hooks networking and simulation code so leased objects stay frozen and consistent
 * until a destination peer takes them. Acquire takes ownership and freezes the body.
 * RequestSourceState asks the previous owner for its latest state and fences the request with a
 * ping barrier. Handoff gives ownership to the destination, and Release returns or clears
 * ownership. Harmony prefixes read the static _current instance: Data and Routed rewrite incoming
 * packets that touch leased ids, Owner redirects SetOwner, Pause suppresses updates and Pong
 * swallows barrier pings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using HeimKit.Core.Players;
using HeimKit.Core.World;

namespace HeimKit.Core.Ownership;

/// <summary>
/// Per-object transfer state held by the authority; subclasses supply the peer that should end up
/// owning the record.
/// </summary>
internal abstract class OwnershipLease
{
    public ZDO Record = null!;
    public ZDOID Id;
    public long PreviousOwner;
    public ZNetPeer? PreviousPeer;
    /// <summary>
    /// Compared against ObjectTransferPhase values by order, so Handoff and any later phase count
    /// as released to the destination.
    /// </summary>
    public int Phase;
    /// <summary>
    /// Negative ping nonce from SendBarrier, or 0 when the barrier table was full.
    /// </summary>
    public float Barrier;
    public UnityEngine.Vector3 Source;
    /// <summary>
    /// Destination packets more than 12 units from this point (squared distance 144) are not
    /// accepted as the destination's state.
    /// </summary>
    public UnityEngine.Vector3 Placement;
    public uint PublishedRevision;
    public ushort PublishedOwnerRevision;
    /// <summary>
    /// Owner revision raised by RequestSourceState; a source reply is recorded as an observation
    /// only if its owner revision reaches this value.
    /// </summary>
    public ushort SourceOwnerRevision;
    public float SourceEchoTime;
    public bool SourceStateObserved;
    public bool Moved;
    public bool OwnerObserved;
    public float NextDestinationSend;
    public int DestinationRetries;
    /// <summary>
    /// When set, the server keeps ownership and the lease switches between Following and
    /// PauseFollow instead of handing off.
    /// </summary>
    public bool FollowControl;
    public abstract ZNetPeer DestinationPeer { get; }
}

internal sealed class ObjectTransferAuthority : IDisposable
{
    /// <summary>
    /// The one active instance that every static Harmony prefix consults; set by the constructor
    /// and cleared by Dispose or by a failed patch.
    /// </summary>
    private static ObjectTransferAuthority? _current;
    /// <summary>
    /// SendBarrier refuses to go past 16,000,000, which is below 2^24, so every negated nonce is
    /// exact as a float dictionary key.
    /// </summary>
    private static int _nonce = 10_000_000;
    private readonly IPlayerPresence _presence;
    private readonly Action<Exception> _failed;
    private readonly Func<ZDOID, bool> _contains;
    private readonly Harmony _hooks = new("heimkit.tametravel.authority");
    private readonly ZDOMan _world = ZDOMan.instance;
    private readonly Dictionary<ZDOID, OwnershipLease> _leases = [];
    /// <summary>
    /// Keyed by negated nonce: the pinged peer, the send time, and whether its pong has arrived.
    /// </summary>
    private readonly Dictionary<float, (ZNetPeer, float, bool)> _barriers = [];
    /// <summary>
    /// Original isKinematic and useGravity of each frozen rigidbody, restored by RestoreBody or
    /// Dispose.
    /// </summary>
    private readonly Dictionary<Rigidbody, (bool, bool)> _bodies = [];
    private readonly HashSet<ZDOID> _instanceIds = [];
    private readonly List<float> _expiredBarriers = [];
    private bool _disposed;

    public ObjectTransferAuthority(IPlayerPresence presence, Action<Exception> failed)
    {
        ZdoReplication.CheckCompatibility();
        _presence = presence;
        _failed = failed;
        // Stored once and passed to the packet helpers as the test for leased ids.
        _contains = Contains;
        if (_current != null) throw new InvalidOperationException("TameTravel authority is already active.");
        _current = this;
        // If any patch fails, everything already patched is removed and _current is cleared before
        // rethrowing, so a failed constructor leaves no hooks active.
        try
        {
            Patch(typeof(ZDO), nameof(ZDO.SetOwner), nameof(Owner), typeof(long));
            // RPC_ZDOData gets a prefix that filters the packet and a postfix that receives the
            // prefix's __state after the game has applied the data.
            _hooks.Patch(
                AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData), [typeof(ZRpc), typeof(ZPackage)]),
                new HarmonyMethod(typeof(ObjectTransferAuthority), nameof(Data)),
                new HarmonyMethod(typeof(ObjectTransferAuthority), nameof(DataApplied)));
            Patch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RPC_RoutedRPC), nameof(Routed), typeof(ZRpc), typeof(ZPackage));
            Patch(typeof(Game), nameof(Game.RPC_Pong), nameof(Pong), typeof(long), typeof(float));
            Patch(typeof(ZNetScene), nameof(ZNetScene.CreateObjects), nameof(Instances), typeof(List<ZDO>), typeof(List<ZDO>));
            Patch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects), nameof(Instances), typeof(List<ZDO>), typeof(List<ZDO>));
            // Each of these calls Pause, which skips the original method for leased objects that
            // must not simulate.
            Patch(typeof(Character), nameof(Character.CustomFixedUpdate), nameof(Pause), typeof(float));
            Patch(typeof(Humanoid), nameof(Humanoid.CustomFixedUpdate), nameof(Pause), typeof(float));
            Patch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI), nameof(Pause), typeof(float));
            Patch(typeof(Tameable), "Update", nameof(Pause), []);
            Patch(typeof(Tameable), "TamingUpdate", nameof(Pause), []);
            Patch(typeof(Procreation), nameof(Procreation.Procreate), nameof(Pause), []);
            Patch(typeof(ZSyncTransform), nameof(ZSyncTransform.CustomFixedUpdate), nameof(Pause), typeof(float));
            Patch(typeof(ZSyncTransform), nameof(ZSyncTransform.CustomLateUpdate), nameof(Pause), typeof(float));
            Patch(typeof(ZSyncTransform), nameof(ZSyncTransform.SyncNow), nameof(Pause), []);
        }
        catch
        {
            try { _hooks.UnpatchSelf(); }
            finally { _current = null; }
            throw;
        }
    }

    /// <summary>
    /// AccessTools returns null for a missing method; throwing here makes the constructor roll
    /// back.
    /// </summary>
    private void Patch(Type type, string method, string prefix, params Type[] parameters) =>
        _hooks.Patch(AccessTools.Method(type, method, parameters) ?? throw new MissingMethodException(type.Name, method), new HarmonyMethod(typeof(ObjectTransferAuthority), prefix));

    /// <summary>
    /// Prefix for CreateObjects and RemoveObjects that appends leased records to the near list. A
    /// record is added only if it is valid with the same id, is not already listed, and has moved
    /// or already has an instance. The id set prevents duplicates and is emptied afterward.
    /// </summary>
    private static void Instances(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var authority = _current;
        if (authority == null || authority._leases.Count == 0 || !ReferenceEquals(authority._world, ZDOMan.instance)) return;
        var ids = authority._instanceIds;
        ids.Clear();
        foreach (var z in currentNearObjects) ids.Add(z.m_uid);
        foreach (var t in authority._leases)
        {
            if (!t.Value.Record.IsValid() || t.Value.Record.m_uid != t.Key) continue;
            if (!t.Value.Moved && ZNetScene.instance.FindInstance(t.Value.Record) == null) continue;
            if (ids.Add(t.Key)) currentNearObjects.Add(t.Value.Record);
        }
        ids.Clear();
    }

    public bool Contains(ZDOID id) => _leases.ContainsKey(id);
    public bool RunningFollow(ZDOID id) => _leases.TryGetValue(id, out var t) && t.FollowControl && t.Phase == ObjectTransferPhase.Following;

    /// <summary>
    /// True only for the exact lease object stored, not just any lease with the same id.
    /// </summary>
    public bool Holds(OwnershipLease t) => _leases.TryGetValue(t.Id, out var held) && ReferenceEquals(held, t);

    /// <summary>
    /// Fails when 64 leases are held, the id is already leased, the record is stale or invalid, or
    /// its DataRevision is 0. A remote previous owner must be a ready peer unless
    /// allowDisconnectedOwner is set. CheckRevisions may throw before anything is stored.
    /// </summary>
    public bool Acquire(OwnershipLease transfer, float now, bool allowDisconnectedOwner = false)
    {
        if (_leases.Count >= 64 || Contains(transfer.Id) || _world.GetZDO(transfer.Id) != transfer.Record || !transfer.Record.IsValid()) return false;
        var z = transfer.Record; transfer.PreviousOwner = z.GetOwner(); transfer.Source = z.GetPosition(); CheckRevisions(z.DataRevision, z.OwnerRevision);
        if (z.DataRevision == 0) return false;
        if (transfer.PreviousOwner != 0 && transfer.PreviousOwner != ZDOMan.GetSessionID())
        {
            transfer.PreviousPeer = _presence.Peers.FirstOrDefault(p => p.IsReady() && p.m_uid == transfer.PreviousOwner);
            if (transfer.PreviousPeer == null && !allowDisconnectedOwner) return false;
        }
        // The lease is stored before SetOwner, so the Owner prefix picks the new owner from this
        // lease's phase.
        _leases.Add(transfer.Id, transfer); z.SetOwner(ZDOMan.GetSessionID()); _world.ForceSendZDO(transfer.Id); Freeze(z);
        if (transfer.PreviousPeer != null) RequestSourceState(transfer, now); else transfer.Phase = ObjectTransferPhase.WaitHandoff;
        return true;
    }

    /// <summary>
    /// Returns 0 when 512 barriers are still pending after pruning. Otherwise it records the
    /// negated nonce, sends the record first if one is given, and routes RPC_Ping with the nonce;
    /// callers pass the result to Echoed. Example: with _nonce at 10,000,000 the first call returns
    /// -10,000,001.
    /// </summary>
    public float SendBarrier(ZNetPeer peer, ZDO? z, float now)
    {
        Prune(now);
        if (_barriers.Count >= 512) return 0;
        if (++_nonce >= 16_000_000) throw new InvalidOperationException("TameTravel ordering-barrier nonce exhausted.");
        float n = -_nonce; _barriers.Add(n, (peer, now, false)); if (z != null) Send(peer, z); ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "RPC_Ping", new object[] { n }); return n;
    }

    public void RequestSourceState(OwnershipLease t, float now)
    {
        // Raising the owner revision lets the previous owner's reply be told apart from older
        // packets, and the observation flags are reset for that reply.
        CheckRevisions(t.Record.DataRevision, t.Record.OwnerRevision); ++t.Record.OwnerRevision; t.SourceOwnerRevision = t.Record.OwnerRevision; t.SourceStateObserved = false; t.SourceEchoTime = 0;
        Send(t.PreviousPeer!, t.Record, 0); ZRoutedRpc.instance.InvokeRoutedRPC(t.PreviousPeer!.m_uid, "RequestZDO", new object[] { t.Id }); t.Barrier = SendBarrier(t.PreviousPeer, null, now);
    }

    /// <summary>
    /// A pong counts only if it comes from the same peer the ping was sent to.
    /// </summary>
    public void ObservePong(ZNetPeer peer, float nonce) { if (_barriers.TryGetValue(nonce, out var b) && ReferenceEquals(peer, b.Item1)) _barriers[nonce] = (b.Item1, b.Item2, true); }
    public bool Echoed(float nonce) => _barriers.TryGetValue(nonce, out var b) && b.Item3;

    /// <summary>
    /// Requires this exact lease to be held and owned by the server session. ResetClientCache gets
    /// one callback that routes DestroyZDO to the peer and one that resends the record; the
    /// returned barrier nonce can then be awaited.
    /// </summary>
    public float ResetClientInstance(ZNetPeer peer, OwnershipLease lease, float now)
    {
        if (!Holds(lease) || lease.Record.GetOwner() != ZDOMan.GetSessionID()) throw new InvalidOperationException("Client refresh requires fenced server ownership.");
        ZdoReplication.ResetClientCache(lease.Id, packet => ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "DestroyZDO", new object[] { packet }), () => Send(peer, lease.Record));
        return SendBarrier(peer, null, now);
    }

    private void Prune(float now)
    {
        // Expired keys are gathered first because a dictionary cannot be changed while it is being
        // enumerated; barriers older than 15 seconds are dropped.
        _expiredBarriers.Clear(); foreach (var b in _barriers) if (now - b.Value.Item2 > 15) _expiredBarriers.Add(b.Key); foreach (var k in _expiredBarriers) _barriers.Remove(k); _expiredBarriers.Clear();
    }

    public void Tick(float now)
    {
        // Re-freezes follow leases outside Following and other leases before Handoff. Freeze does
        // nothing when no instance exists, so repeating it here catches instances created later.
        Prune(now); foreach (var t in _leases.Values) if (t.FollowControl ? t.Phase != ObjectTransferPhase.Following : t.Phase < ObjectTransferPhase.Handoff) Freeze(t.Record);
    }
    /// <summary>
    /// Throws unless this exact follow lease is still held; otherwise the body's saved physics
    /// flags are restored.
    /// </summary>
    public void RunFollow(OwnershipLease t) { if (!t.FollowControl || !_leases.TryGetValue(t.Id, out var held) || !ReferenceEquals(t, held)) throw new InvalidOperationException("Following lease is no longer held."); t.Phase = ObjectTransferPhase.Following; RestoreBody(t.Record); }
    public void PauseFollow(OwnershipLease t) { if (t.FollowControl && _leases.ContainsKey(t.Id)) { t.Phase = ObjectTransferPhase.PauseFollow; Freeze(t.Record); } }
    /// <summary>
    /// The original flags are saved only on the first freeze, so later freezes cannot overwrite
    /// them with frozen values. Velocity is zeroed only on bodies that are not kinematic.
    /// </summary>
    private void Freeze(ZDO z) { var n = ZNetScene.instance.FindInstance(z); var r = n == null ? null : n.GetComponent<Rigidbody>(); if (r == null) return; if (!_bodies.ContainsKey(r)) _bodies.Add(r, (r.isKinematic, r.useGravity)); if (!r.isKinematic) { r.linearVelocity = Vector3.zero; r.angularVelocity = Vector3.zero; } r.isKinematic = true; r.useGravity = false; }

    /// <summary>
    /// Phase is set before SetOwner so the Owner prefix lets the destination's id through. The
    /// revisions published afterward are the baseline that destination packets must exceed.
    /// </summary>
    public void Handoff(OwnershipLease t) { CheckRevisions(t.Record.DataRevision, t.Record.OwnerRevision); t.Phase = ObjectTransferPhase.Handoff; t.Record.SetOwner(t.DestinationPeer.m_uid); t.PublishedOwnerRevision = t.Record.OwnerRevision; t.PublishedRevision = t.Record.DataRevision; RestoreBody(t.Record); _world.ForceSendZDO(t.Id); Send(t.DestinationPeer, t.Record); }
    /// <summary>
    /// Resends the record and requests it at most three times, two seconds apart, until the
    /// destination's ownership has been observed.
    /// </summary>
    public void RefreshDestination(OwnershipLease t, float now) { if (t.Phase != ObjectTransferPhase.Handoff || t.OwnerObserved || now < t.NextDestinationSend || t.DestinationRetries >= 3) return; t.NextDestinationSend = now + 2; ++t.DestinationRetries; Send(t.DestinationPeer, t.Record); ZRoutedRpc.instance.InvokeRoutedRPC(t.DestinationPeer.m_uid, "RequestZDO", new object[] { t.Id }); }
    private void RestoreBody(ZDO z) { var r = ZNetScene.instance.FindInstance(z)?.GetComponent<Rigidbody>(); if (r != null && _bodies.TryGetValue(r, out var b)) { _bodies.Remove(r); r.isKinematic = b.Item1; r.useGravity = b.Item2; } }

    public void Release(ZDOID id, bool keepServerOwner = false, bool resetDestination = false)
    {
        // The lease is removed first, so the Owner prefix stops intercepting the SetOwner below.
        if (!_leases.TryGetValue(id, out var t)) return; _leases.Remove(id);
        if (!ReferenceEquals(_world, ZDOMan.instance) || _world.GetZDO(id) != t.Record || !t.Record.IsValid()) return;
        RestoreBody(t.Record);
        // Clears ownership to 0 when the server still owns the record, or, with resetDestination,
        // when a moved non-follow lease is already owned by the destination; keepServerOwner skips
        // this.
        if (!keepServerOwner && (t.Record.GetOwner() == ZDOMan.GetSessionID() || resetDestination && t.Moved && !t.FollowControl && t.Record.GetOwner() == t.DestinationPeer.m_uid)) t.Record.SetOwner(0);
        _world.ForceSendZDO(id);
    }

    public static void Send(ZNetPeer peer, ZDO z, uint? wireRevision = null) => ZdoReplication.Send(peer, z, wireRevision);

    /// <summary>
    /// Leaves headroom of 32 below uint.MaxValue and 8 below ushort.MaxValue, so the increments
    /// made after this check cannot wrap.
    /// </summary>
    private static void CheckRevisions(uint data, ushort owner)
    {
        if (data > 4_294_967_263u || owner > 65_527) throw new InvalidOperationException("TameTravel cannot safely advance exhausted native record revisions.");
    }
    /// <summary>
    /// SetOwner prefix for leased records: the owner becomes the destination for a non-follow lease
    /// at or past Handoff, and this session otherwise. Unleased records are unchanged.
    /// </summary>
    private static void Owner(ZDO __instance, ref long uid) { var authority = _current; if (authority != null && authority._leases.TryGetValue(__instance.m_uid, out var t)) uid = !t.FollowControl && t.Phase >= ObjectTransferPhase.Handoff ? t.DestinationPeer.m_uid : ZDOMan.GetSessionID(); }

    /// <summary>
    /// Returns false, which skips the patched update, for follow leases outside Following and for
    /// other leases before Handoff.
    /// </summary>
    private static bool Pause(Component __instance)
    {
        if (_current == null || _current._leases.Count == 0) return true;
        var z = __instance.GetComponent<ZNetView>()?.GetZDO();
        if (z != null && _current != null && _current._leases.TryGetValue(z.m_uid, out var t)) return t.FollowControl ? t.Phase == ObjectTransferPhase.Following : t.Phase >= ObjectTransferPhase.Handoff;
        return true;
    }

    /// <summary>
    /// Returns false, which skips the game's pong handling, for a pending barrier nonce answered by
    /// the peer it was sent to.
    /// </summary>
    private static bool Pong(long sender, float time) => _current == null || !_current._barriers.TryGetValue(time, out var b) || b.Item1.m_uid != sender;

    /// <summary>
    /// Acts only on packets from a ready peer that mention a leased id. Builds a filtered copy:
    /// leased ids are removed from the destroyed list, and leased records are kept only if they are
    /// valid source or destination state. Any error goes to _failed and the original handler is
    /// skipped.
    /// </summary>
    private static bool Data(ZRpc rpc, ref ZPackage pkg, out List<(OwnershipLease, bool, uint)>? __state)
    {
        __state = null; var authority = _current; if (authority == null || authority._leases.Count == 0) return true;
        var peer = PlayerPeerLookup.Ready(authority._presence.Peers, rpc); if (peer == null) return true;
        var start = pkg.GetPos();
        try
        {
            if (!ZdoPackets.ContainsData(pkg, authority._contains)) return true;
            if (pkg.Size() > 2_097_152) throw new InvalidDataException("Oversized ZDO packet.");
            var filtered = new ZPackage(); var destroyed = new List<ZDOID>(); var sectors = pkg.ReadInt();
            // Checks the count before the loop so a corrupt value cannot drive an oversized read.
            if (sectors is < 0 or > 32_768) throw new InvalidDataException("Invalid sector count.");
            for (var i = 0; i < sectors; ++i) { var s = pkg.ReadZDOID(); if (!authority.Contains(s)) destroyed.Add(s); }
            filtered.Write(destroyed.Count); foreach (var d in destroyed) filtered.Write(d);
            var sourceLeases = new List<(OwnershipLease, uint, ushort)>(); var local = new List<(OwnershipLease, ushort)>(); var observations = new List<(OwnershipLease, bool, uint)>(); var records = 0;
            while (true)
            {
                var id = pkg.ReadZDOID(); if (id.IsNone()) break; if (++records > 32_768) throw new InvalidDataException("Too many ZDO records.");
                var inputOwnerRevision = pkg.ReadUShort(); var dataRevision = pkg.ReadUInt(); var ownerNumber = pkg.ReadLong(); var position = pkg.ReadVector3(); var data = ZdoPackets.ReadPackage(pkg);
                if (authority._leases.TryGetValue(id, out var transfer))
                {
                    if (!ReferenceEquals(authority._world.GetZDO(id), transfer.Record) || transfer.Record.m_uid != id) continue;
                    // Valid source state means the lease is waiting for it, the packet comes from
                    // the previous peer, the owner is the previous owner or this session, and the
                    // position is within 12 units of where the object was acquired.
                    var source = transfer.Phase == ObjectTransferPhase.WaitSourceState && ReferenceEquals(peer, transfer.PreviousPeer)
                        && (ownerNumber == transfer.PreviousOwner || ownerNumber == ZDOMan.GetSessionID()) && PlayerWorldScope.Finite(position) && (position - transfer.Source).sqrMagnitude <= 144;
                    // Valid destination state means a handed-off non-follow lease, the destination
                    // peer claiming ownership, an owner revision not older than published, newer
                    // data, and a position near Placement.
                    var destination = !transfer.FollowControl && transfer.Phase >= ObjectTransferPhase.Handoff && ReferenceEquals(peer, transfer.DestinationPeer)
                        && ownerNumber == peer.m_uid && inputOwnerRevision >= transfer.PublishedOwnerRevision && dataRevision > transfer.PublishedRevision
                        && PlayerWorldScope.Finite(position) && (position - transfer.Placement).sqrMagnitude <= 144;
                    // Records that are neither kind are left out of the filtered packet and queued
                    // so the server copy can be raised above them.
                    if (!source && !destination) { sourceLeases.Add((transfer, dataRevision, inputOwnerRevision)); continue; }
                    if (source)
                    {
                        CheckRevisions(dataRevision, inputOwnerRevision);
                        if (ownerNumber == ZDOMan.GetSessionID() && inputOwnerRevision >= transfer.SourceOwnerRevision) observations.Add((transfer, true, dataRevision));
                        // Example: with a record owner revision of 7, an incoming 5 gives 7 and an
                        // incoming 9 gives 10. The record is then rewritten as server-owned, so
                        // applying it does not give the object back.
                        inputOwnerRevision = (ushort)Math.Max(transfer.Record.OwnerRevision, inputOwnerRevision + 1);
                        ownerNumber = ZDOMan.GetSessionID(); local.Add((transfer, inputOwnerRevision));
                    }
                    else if (dataRevision > transfer.Record.DataRevision) observations.Add((transfer, false, dataRevision));
                }
                filtered.Write(id); filtered.Write(inputOwnerRevision); filtered.Write(dataRevision); filtered.Write(ownerNumber); filtered.Write(position); filtered.Write(data);
            }
            if (pkg.GetPos() != pkg.Size()) throw new InvalidDataException("Trailing ZDO bytes.");
            filtered.Write(ZDOID.None); filtered.SetPos(0);
            // Owner revisions change only after the whole packet has parsed without error.
            foreach (var (transfer, revision) in local) transfer.Record.OwnerRevision = revision;
            foreach (var (transfer, dataRevision, inputOwnerRevision) in sourceLeases)
            {
                var record = transfer.Record;
                // Example: dropped data revision 12 against a server copy at 10 sets the copy to
                // 13 and forces a resend, so the peer receives the server version as the newer
                // one.
                if (transfer.Phase != ObjectTransferPhase.WaitSourceState && (dataRevision > record.DataRevision || inputOwnerRevision > record.OwnerRevision))
                {
                    CheckRevisions(Math.Max(dataRevision, record.DataRevision), (ushort)Math.Max(inputOwnerRevision, record.OwnerRevision));
                    record.DataRevision = Math.Max(dataRevision, record.DataRevision) + 1;
                    record.OwnerRevision = (ushort)(Math.Max(inputOwnerRevision, record.OwnerRevision) + 1);
                    authority._world.ForceSendZDO(record.m_uid);
                }
            }
            // Rewinds the original package, substitutes the filtered copy, and hands the
            // observations to DataApplied through __state.
            pkg.SetPos(start); pkg = filtered; __state = observations; return true;
        }
        catch (Exception e)
        {
            pkg.SetPos(start); authority._failed(e); return false;
        }
    }

    /// <summary>
    /// Source state counts once the server owns the record with at least the reported data
    /// revision. Destination ownership counts once the destination owns a revision newer than
    /// published, near Placement.
    /// </summary>
    private static void DataApplied(List<(OwnershipLease, bool, uint)>? __state)
    {
        if (__state == null) return;
        foreach (var (transfer, sourceState, dataRevision) in __state)
        {
            var record = transfer.Record;
            if (!record.IsValid() || record.m_uid != transfer.Id) continue;
            if (sourceState)
            {
                if (transfer.Phase == ObjectTransferPhase.WaitSourceState && record.GetOwner() == ZDOMan.GetSessionID() && record.DataRevision >= dataRevision) transfer.SourceStateObserved = true;
            }
            else if (record.GetOwner() == transfer.DestinationPeer.m_uid && record.DataRevision > transfer.PublishedRevision && (record.GetPosition() - transfer.Placement).sqrMagnitude <= 144)
                transfer.OwnerObserved = true;
        }
    }

    /// <summary>
    /// Acts only on routed calls that touch leased ids, and drops a call whose claimed sender
    /// differs from the connection it arrived on.
    /// </summary>
    private static bool Routed(ZRpc rpc, ref ZPackage pkg)
    {
        var authority = _current; if (authority == null || authority._leases.Count == 0) return true;
        var peer = PlayerPeerLookup.Ready(authority._presence.Peers, rpc); if (peer == null) return true;
        try
        {
            if (!ZdoPackets.RelevantRouted(pkg, authority._contains)) return true;
            var routed = ZdoPackets.ReadRouted(pkg); if (peer.m_uid != routed.m_senderPeerID) return false;
            if (!routed.m_targetZDO.IsNone())
            {
                // A call aimed at a leased object passes only while its follow lease is Following.
                // It is retargeted to the server, and RequestControl releases the lease while
                // keeping server ownership.
                if (!authority._leases.TryGetValue(routed.m_targetZDO, out var t) || !t.FollowControl || t.Phase != ObjectTransferPhase.Following) return false;
                if (routed.m_methodHash == "RequestControl".GetStableHashCode()) authority.Release(t.Id, true);
                routed.m_targetPeerID = ZDOMan.GetSessionID(); var rewrite = new ZPackage(); routed.Serialize(rewrite); rewrite.SetPos(0); pkg = rewrite; return true;
            }
            // Any other relevant call carries a list of destroyed ids; leased ids are removed from
            // it, and the call is reserialized only if something was removed.
            var ids = ZdoPackets.ReadPackage(routed.m_parameters);
            if (routed.m_parameters.GetPos() != routed.m_parameters.Size()) throw new InvalidDataException("Trailing destruction bytes.");
            var filtered = ZdoPackets.FilterDestroyed(ids, authority._contains, out var removed); if (removed == 0) return true;
            routed.m_parameters = new ZPackage(); routed.m_parameters.Write(filtered);
            var reserialized = new ZPackage(); routed.Serialize(reserialized); reserialized.SetPos(0); pkg = reserialized;
            return true;
        }
        catch (Exception e) { authority._failed(e); return false; }
    }

    public void Dispose()
    {
        // Runs only once. Each cleanup step's exception is collected instead of stopping cleanup,
        // and all are thrown together at the end; _current is cleared only if it still points at
        // this instance.
        if (_disposed) return; _disposed = true; List<Exception> failures = [];
        foreach (var id in _leases.Keys.ToArray()) try { Release(id); } catch (Exception e) { failures.Add(e); }
        foreach (var b in _bodies) try { if (b.Key != null) { b.Key.isKinematic = b.Value.Item1; b.Key.useGravity = b.Value.Item2; } } catch (Exception e) { failures.Add(e); }
        _bodies.Clear(); _barriers.Clear(); _leases.Clear();
        try { _hooks.UnpatchSelf(); } catch (Exception e) { failures.Add(e); } if (ReferenceEquals(_current, this)) _current = null;
        if (failures.Count > 0) throw new AggregateException("TameTravel authority cleanup failed.", failures);
    }
}
