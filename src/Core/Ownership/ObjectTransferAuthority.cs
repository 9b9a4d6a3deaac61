/*
 * Lets named actors take temporary server ownership of networked world records, fence them against
 * remote changes, and then hand them to a destination peer or give them back. Authorities share a
 * static registry: the first one installs the shared Harmony prefixes and packet filters, the
 * first static one installs the station hooks, and the last of each kind to dispose removes them.
 * A lease goes through Acquire (server owner, frozen body, source-state request with a ping
 * barrier), optional Handoff and RefreshDestination to a destination peer, and Release, which
 * restores the body and the owner. Meanwhile Data rewrites incoming record packets before native
 * deserialization and DataApplied records the accepted facts afterwards. Routed filters routed
 * RPCs, and the Owner, Pause, Pong and Instances prefixes stop native code from overriding a held
 * lease.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Scheduling;
using HeimKit.Core.Players;
using HeimKit.Core.World;
using HarmonyLib;
using UnityEngine;

namespace HeimKit.Core.Ownership;

/// <summary>
/// One instance per actor name. Its mutable maps are only touched through its own methods or the
/// static hook and packet handlers, which find it through the shared registry by record id and
/// current world.
/// </summary>
internal sealed class ObjectTransferAuthority : IDisposable {
    // One bounded scene pass and index serves every authority for the exact
    // frame/list being built.
    private static readonly List<ObjectTransferAuthority> Consumers = new();
    /// <summary>
    /// Shared prefixes patched by the first registered authority and unpatched by Dispose once the
    /// registry is empty.
    /// </summary>
    private static readonly Harmony Hooks = new("heimkit.object_transfer_authority");
    /// <summary>
    /// Station update prefixes, present while at least one static authority is registered.
    /// </summary>
    private static readonly Harmony StaticHooks = new("heimkit.static_transfer_authority");
    /// <summary>
    /// Barrier counter. Each barrier pre-increments it and uses its negation as the ping value, so
    /// the first barrier is -10,000,001. The 16,000,000 cap stays below 2^24, so every such value
    /// is an exact float and can be matched as a dictionary key.
    /// </summary>
    private static int _nonce = 10_000_000;
    /// <summary>
    /// Shared per-frame gate for Instances. Any disposing authority clears it.
    /// </summary>
    private static SceneListPass _scenePass;
    /// <summary>
    /// Packet filter registrations, shared by all authorities and disposed with the last one.
    /// </summary>
    private static IDisposable _data, _routed;
    private readonly string _name;
    /// <summary>
    /// Chooses station leases (true) or creature/follow leases (false). Acquire refuses any lease
    /// whose StaticControl differs.
    /// </summary>
    private readonly bool _staticObjects;
    private readonly IPlayerPresence _presence;
    private readonly Action<Exception> _failed;
    /// <summary>
    /// Exists only for static authorities. Every use goes through a null-conditional, so non-static
    /// authorities skip container handling.
    /// </summary>
    private readonly ContainerRequests _containerRequests;
    private bool _disposed;
    /// <summary>
    /// Captured at construction. Every world-sensitive path compares it with ZDOMan.instance, so
    /// leases left from a previous world are ignored by lookups and not touched by Release.
    /// </summary>
    private readonly ZDOMan _world = ZDOMan.instance;
    /// <summary>
    /// At most one lease per record across all authorities, because Acquire checks Retained. Each
    /// authority holds at most 64.
    /// </summary>
    private readonly Dictionary<ZDOID, OwnershipLease> _leases = new();
    /// <summary>
    /// Static records released while still draining, kept with their source peer so a later Acquire
    /// or Preflight on the same record instance reuses that peer.
    /// </summary>
    private readonly Dictionary<ZDOID, (ZDO Record, ZNetPeer Peer)> _sourceWaits = new();
    /// <summary>
    /// Pending ordering barriers keyed by negative nonce: target peer, send time and whether the
    /// peer echoed it. Entries older than 15 s are pruned.
    /// </summary>
    private readonly Dictionary<float, (ZNetPeer Peer, float LocalTime, bool Echo)> _barriers = new();
    /// <summary>
    /// Body settings as first seen before freezing, so RestoreBody and Dispose can put back what
    /// the body had.
    /// </summary>
    private readonly Dictionary<Rigidbody, (bool Kinematic, bool Gravity)> _bodies = new();
    /// <summary>
    /// Scratch set used only through Consumers[0] inside Instances. It is empty between calls.
    /// </summary>
    private readonly HashSet<ZDOID> _instanceIds = new();
    /// <summary>
    /// Reusable buffers that collect keys first, because a dictionary cannot be changed while it is
    /// enumerated.
    /// </summary>
    private readonly List<float> _expiredBarriers = new();
    private readonly List<ZDOID> _expiredSources = new();

    /// <summary>
    /// Checks compatibility, rejects a duplicate actor name, then installs whatever hooks are not
    /// yet present. If that installation fails, it undoes the patches and registrations this call
    /// made and rethrows without joining the registry.
    /// </summary>
    public ObjectTransferAuthority(IPlayerPresence presence,
                                   Action<Exception> failed,
                                   string name = "TameTravel",
                                   bool staticObjects = false,
                                   Action<ZDOID, long, int, string, float, float> containerRequestStatus = null) {
        // Fail before a bootstrap caller applies local side effects. Ownership
        // mutation has a second check at this public boundary because callers
        // may construct an authority independently of the canonical updater.
        ZdoReplication.CheckCompatibility();
        NativeConnection.CheckCompatibility();
        _presence = presence;
        _failed = failed;
        _name = name;
        _staticObjects = staticObjects;
        // Gets Retained so container handling can ask whether any authority leases a record.
        if (staticObjects) _containerRequests = new ContainerRequests(
            this, presence, Retained, containerRequestStatus);
        // One authority per actor; multiple same-mod actors share the process-wide
        // client peer set and packet filters. Only validate mutable world state;
        // a later failure must not erase a live authority registry.
        if (Consumers.Exists(c => c._name == name)) {
            throw new InvalidOperationException(name + " authority is already active.");
        }
        // Only the first static authority patches; later ones find the hooks already in place. A
        // partial patch failure unpatches every station hook before rethrowing.
        if (staticObjects && !Consumers.Exists(c => c._staticObjects)) {
            try {
                (Type Type, string Method)[] targets = [
                    (typeof(Smelter), "UpdateSmelter"),
                    (typeof(ShieldGenerator), "UpdateShield"),
                    (typeof(Fermenter), "SlowUpdate")
                ];
                foreach ((Type type, string method) in targets) {
                    StaticHooks.Patch(NativeAccess.Target(type, method),
                        prefix: new HarmonyMethod(typeof(ObjectTransferAuthority), nameof(Pause)));
                }
            } catch {
                StaticHooks.UnpatchSelf();
                throw;
            }
        }
        // Later authorities reuse the shared prefixes and packet registrations, and only join the
        // registry.
        if (Consumers.Count != 0) {
            Consumers.Add(this);
            return;
        }
        try {
            // SetOwner(long) prefix: Owner rewrites the requested owner of any leased record.
            Patch(typeof(ZDO), "SetOwner", nameof(Owner), typeof(long));
            // DataPacket rewrites packets before native handling and DataApplied runs after it.
            // The filtering predicate keeps the filter idle while no authority holds leases.
            _data = IncomingPackets.RegisterData<List<(OwnershipLease Lease, bool Source, uint Revision)>>(
                DataPacket, DataApplied, null, Retained, PacketFailed,
                affectsOriginal: true, filtering: HasDataLeases);
            _routed = IncomingPackets.RegisterRouted<byte>(
                RoutedPacket, null, failed: PacketFailed, affectsOriginal: true);
            // Pong swallows native handling of pongs that answer a pending barrier.
            Patch(typeof(Game), "RPC_Pong", nameof(Pong), typeof(long), typeof(float));
            // Instances runs before both CreateObjects and RemoveObjects, so leased records appear
            // in the near list in either pass.
            Patch(typeof(ZNetScene), "CreateObjects", nameof(Instances), typeof(List<ZDO>), typeof(List<ZDO>));
            Patch(typeof(ZNetScene), "RemoveObjects", nameof(Instances), typeof(List<ZDO>), typeof(List<ZDO>));
            // Pause returns false to skip these native updates while a lease keeps the object
            // frozen.
            Patch(typeof(Character), "CustomFixedUpdate", nameof(Pause), typeof(float));
            Patch(typeof(Humanoid), "CustomFixedUpdate", nameof(Pause), typeof(float));
            Patch(typeof(MonsterAI), "UpdateAI", nameof(Pause), typeof(float));
            Patch(typeof(Tameable), "Update", nameof(Pause));
            Patch(typeof(Tameable), "TamingUpdate", nameof(Pause));
            Patch(typeof(Procreation), "Procreate", nameof(Pause));
            Patch(typeof(ZSyncTransform), "CustomFixedUpdate", nameof(Pause), typeof(float));
            Patch(typeof(ZSyncTransform), "CustomLateUpdate", nameof(Pause), typeof(float));
            Patch(typeof(ZSyncTransform), "SyncNow", nameof(Pause));
            Consumers.Add(this);
        } catch {
            // Reached only when this constructor was the first consumer, so every shared hook and
            // registration was made here, including the station hooks when staticObjects is set.
            // The finally block still undoes _routed and the patches if disposing _data throws.
            try {
                _data?.Dispose();
            } finally {
                _data = null;
                _routed?.Dispose();
                _routed = null;
                Hooks.UnpatchSelf();
                if (staticObjects) StaticHooks.UnpatchSelf();
            }
            throw;
        }
    }

    /// <summary>
    /// Resolves the exact overload from the parameter types. A missing method throws
    /// MissingMethodException, which triggers the constructor's rollback. The prefix is looked up
    /// by name on this class.
    /// </summary>
    private void Patch(Type type, string method, string prefix,
                       params Type[] parameters) {
        Hooks.Patch(
            AccessTools.Method(type, method, parameters)
                ?? throw new MissingMethodException(type.Name, method),
            prefix: new HarmonyMethod(typeof(ObjectTransferAuthority), prefix));
    }

    /// <summary>
    /// Returns the authority holding a lease on id in the current world, or null. Acquire's
    /// Retained check keeps a record from being leased twice, so at most one authority can match.
    /// </summary>
    private static ObjectTransferAuthority For(ZDOID id) {
        foreach (ObjectTransferAuthority consumer in Consumers) {
            if (consumer._world == ZDOMan.instance
                && consumer._leases.ContainsKey(id)) return consumer;
        }
        return null;
    }

    /// <summary>
    /// True when any authority in the current world leases id. Used by Acquire, the packet filters
    /// and container requests.
    /// </summary>
    private static bool Retained(ZDOID id) => For(id) != null;

    /// <summary>
    /// Null counts leases of both kinds. True or false counts only static or only non-static
    /// authorities, so the station prefix and the creature prefixes each check just their own kind.
    /// </summary>
    private static bool HasLeases(bool? staticObjects = null) {
        foreach (ObjectTransferAuthority consumer in Consumers) {
            if ((!staticObjects.HasValue || consumer._staticObjects == staticObjects.Value)
                && consumer._world == ZDOMan.instance
                && consumer._leases.Count != 0) return true;
        }
        return false;
    }

    // Distant instancing is a second list: routing it into current near objects
    // would make normal NearUpdate adopt or miss the no-ZNetView entity.
    private static void Instances(List<ZDO> currentNearObjects,
                                  List<ZDO> currentDistantObjects) {
        if (!HasLeases()) return;
        // Continues only when the shared pass accepts this frame, list and world. Otherwise the
        // native lists are left untouched.
        if (!_scenePass.Enter(Time.frameCount, currentNearObjects, ZDOMan.instance)) return;
        // The set is cleared before use and again after the merge, so no ids carry over between
        // frames or lists.
        HashSet<ZDOID> represented = Consumers[0]._instanceIds;
        represented.Clear();
        foreach (ZDO zdo in currentNearObjects) represented.Add(zdo.m_uid);
        foreach (ObjectTransferAuthority consumer in Consumers) {
            if (consumer._world != ZDOMan.instance) continue;
            foreach (KeyValuePair<ZDOID, OwnershipLease> lease in consumer._leases) {
                // Skips leases whose record was invalidated or replaced under the same key. It
                // also skips leases that have not moved and have no scene instance, so only moved
                // or already instanced records are added.
                if (!lease.Value.Record.IsValid()
                    || lease.Value.Record.m_uid != lease.Key
                    || !(lease.Value.Moved
                         || ZNetScene.instance.FindInstance(lease.Value.Record)
                            != null)) continue;
                // The set removes duplicates both against records already near and between leases
                // of different authorities, so each record is appended at most once.
                if (represented.Add(lease.Key)) currentNearObjects.Add(lease.Value.Record);
            }
        }
        represented.Clear();
    }

    /// <summary>
    /// True with no leases and, for static authorities, no pending container requests.
    /// </summary>
    internal bool Idle => _leases.Count == 0 && (_containerRequests?.Idle ?? true);

    public bool Contains(ZDOID id)
        => _leases.ContainsKey(id);

    public bool RunningFollow(ZDOID id)
        => _leases.TryGetValue(id, out OwnershipLease lease) && lease.FollowControl
            && lease.Phase == OwnershipLease.FollowRunning;

    /// <summary>
    /// Compares by reference, so a newer lease object for the same id makes an older one report
    /// false.
    /// </summary>
    public bool Holds(OwnershipLease lease)
        => _leases.TryGetValue(lease.Id, out OwnershipLease owned) && ReferenceEquals(owned, lease);

    public bool Acquire(OwnershipLease transfer, float now,
                        bool allowDisconnectedOwner = false)
        => Acquire(transfer, now, out _, allowDisconnectedOwner);

    /// <summary>
    /// Runs cheap refusals first and stops at the first failure with its reason code. A lease is
    /// stored only after every check passes.
    /// </summary>
    public bool Acquire(OwnershipLease transfer, float now, out string reason,
                        bool allowDisconnectedOwner = false) {
        // Counted before any refusal, so the metric includes refused attempts.
        ServerPerformance.OwnershipAttempts.Add(0);
        reason = "ownership_acquired";
        if (_containerRequests?.Contains(transfer.Id) == true) {
            reason = "manual_container_request_pending";
            return false;
        }
        if (_disposed) {
            reason = "authority_disposed";
            return false;
        }
        if (transfer.StaticControl != _staticObjects) {
            reason = "authority_kind_mismatch";
            return false;
        }
        if (_world != ZDOMan.instance) {
            reason = "world_changed";
            return false;
        }
        // Refusing before source I/O keeps concurrent work bounded.
        if (_leases.Count >= 64) {
            reason = "ownership_lease_limit";
            return false;
        }
        // Checks all authorities, not only this one, so two actors never lease the same record.
        if (Retained(transfer.Id)) {
            reason = "object_already_leased";
            return false;
        }
        // The lease must carry the exact record instance that is currently in the table.
        if (_world.GetZDO(transfer.Id) != transfer.Record
            || !transfer.Record.IsValid()) {
            reason = "object_record_unavailable";
            return false;
        }
        ZDO record = transfer.Record;
        // Owner and position are captured before the server claims the record. Data later matches
        // source reports against Source.
        transfer.PreviousOwner = record.GetOwner();
        transfer.Source = record.GetPosition();
        // Throws when revisions are near exhaustion, before any ownership change.
        CheckRevisions(record.DataRevision, record.OwnerRevision);
        if (record.DataRevision == 0) {
            reason = "object_revision_unavailable";
            return false;
        }
        if (_staticObjects && !Preflight(record, out reason)) return false;
        // Static authorities cap waits plus leases at 256, but a record that is already waiting is
        // still admitted. With 200 waits and 56 leases, a new id is refused while a waiting id
        // passes.
        if (_staticObjects && _sourceWaits.Count + _leases.Count >= 256
                && !_sourceWaits.ContainsKey(transfer.Id)) {
            reason = "source_wait_limit";
            return false;
        }
        // Reconnect clears the native claim but leaves the private owner
        // evidence available; use it for exactly that native object instance.
        if (_staticObjects && _sourceWaits.TryGetValue(transfer.Id, out var waiting)) {
            transfer.PreviousPeer = waiting.Peer;
            transfer.PreviousOwner = waiting.Peer.m_uid;
        }
        // An unowned or server-owned record needs no source peer and goes straight to phase 1
        // below.
        if (transfer.PreviousOwner != 0
            && transfer.PreviousOwner != ZDOMan.GetSessionID()) {
            IReadOnlyList<ZNetPeer> currentPeers = _presence.Peers;
            for (int i = 0; i < currentPeers.Count; i++) {
                // Only a ready peer whose uid equals the previous owner counts.
                if (!currentPeers[i].IsReady()
                    || currentPeers[i].m_uid != transfer.PreviousOwner) continue;
                transfer.PreviousPeer = currentPeers[i];
                break;
            }
            // With allowDisconnectedOwner set and no ready peer, the lease proceeds with no source
            // peer and no source request.
            if (transfer.PreviousPeer == null && !allowDisconnectedOwner) {
                reason = "previous_owner_not_ready";
                return false;
            }
            if (transfer.PreviousPeer != null
                && !NativeConnection.CanSend(transfer.PreviousPeer)) {
                reason = "previous_owner_transport_unavailable";
                return false;
            }
        }
        // The lease is stored before SetOwner, so the Owner prefix finds it and keeps the server
        // session as owner, because the phase is still before Destination.
        _leases[transfer.Id] = transfer;
        record.SetOwner(ZDOMan.GetSessionID());
        _world.ForceSendZDO(transfer.Id);
        // Static leases never touch bodies.
        if (!transfer.StaticControl) Freeze(record);
        // With a source peer, the phase the lease arrived with is kept while source state is
        // requested. Without one, the lease jumps to phase 1.
        if (transfer.PreviousPeer != null) RequestSourceState(transfer, now);
        else transfer.Phase = 1;
        return true;
    }

    /// <summary>
    /// Returns the barrier nonce, or 0 when the peer cannot be sent to or 512 barriers are pending.
    /// Expired barriers are pruned first, so they do not count toward the limit.
    /// </summary>
    public float SendBarrier(ZNetPeer peer, ZDO z, float now) {
        if (!CanSend(peer)) return 0f;
        Prune(now);
        if (_barriers.Count >= 512) return 0f;
        // Throws once the counter reaches 16,000,000, keeping every issued nonce exactly
        // representable as a float.
        if (++_nonce >= 16_000_000) {
            throw new InvalidOperationException(
                "TameTravel ordering-barrier nonce exhausted.");
        }
        float nonce = -_nonce;
        _barriers.Add(nonce, (peer, now, false));
        // An optional record is queued to the same peer ahead of the ping, so an echo follows that
        // record on the connection.
        if (z != null) Send(peer, z);
        // The nonce travels as the ping time, and the pong carrying it is matched by Pong and
        // ObservePong.
        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "RPC_Ping", nonce);
        return nonce;
    }

    /// <summary>
    /// Does nothing without a sendable source peer. Bumping OwnerRevision and saving it as
    /// SourceOwnerRevision makes Data accept only source commits made at or after this request, and
    /// clearing the flags restarts source observation.
    /// </summary>
    public void RequestSourceState(OwnershipLease lease, float now) {
        if (lease.PreviousPeer == null || !CanSend(lease.PreviousPeer)) return;
        ServerPerformance.SourceRequests.Add(0);
        CheckRevisions(lease.Record.DataRevision, lease.Record.OwnerRevision);
        lease.Record.OwnerRevision++;
        lease.SourceOwnerRevision = lease.Record.OwnerRevision;
        lease.SourceStateObserved = false;
        lease.SourceEchoTime = 0f;
        Send(lease.PreviousPeer, lease.Record, 0);
        ZRoutedRpc.instance.InvokeRoutedRPC(lease.PreviousPeer.m_uid, "RequestZDO",
            lease.Id);
        // Every acquisition gets a backstop even when a client already cached
        // state. Its client echo, not its absence, is authoritative.
        lease.Barrier = SendBarrier(lease.PreviousPeer, null, now);
    }

    /// <summary>
    /// Echoes from any peer other than the barrier's target are ignored.
    /// </summary>
    public void ObservePong(ZNetPeer peer, float nonce) {
        if (!_barriers.TryGetValue(nonce, out var barrier) || peer != barrier.Peer) return;
        _barriers[nonce] = (barrier.Peer, barrier.LocalTime, true);
    }

    public void ForgetBarrier(float nonce)
        => _barriers.Remove(nonce);

    public bool Echoed(float nonce)
        => _barriers.TryGetValue(nonce, out var barrier) && barrier.Echo;

    /// <summary>
    /// Ticks container requests. At most every 5 s, as allowed by the scheduler, it drops source
    /// waits whose record became invalid or was replaced in the table.
    /// </summary>
    public void TickContainerRequests(float now) {
        _containerRequests?.Tick(now);
        if (_sourceWaits.Count == 0
            || !ModuleScheduler.Current.Due(this, "source_wait_prune", now, 5f)) return;
        _expiredSources.Clear();
        foreach (KeyValuePair<ZDOID, (ZDO Record, ZNetPeer Peer)> wait in _sourceWaits) {
            if (!wait.Value.Record.IsValid()
                || _world.GetZDO(wait.Key) != wait.Value.Record
                || wait.Value.Record.m_uid != wait.Key) {
                _expiredSources.Add(wait.Key);
            }
        }
        foreach (ZDOID id in _expiredSources) _sourceWaits.Remove(id);
        _expiredSources.Clear();
    }

    /// <summary>
    /// Requires the exact peer object to appear in the current presence list and to have native
    /// send capability.
    /// </summary>
    internal bool CanSend(ZNetPeer peer) {
        // A peer may be used only while presence lists it as current.
        IReadOnlyList<ZNetPeer> peers = _presence.Peers;
        for (int i = 0; i < peers.Count; i++) {
            if (peers[i] == peer) return NativeConnection.CanSend(peer);
        }
        return false;
    }

    /// <summary>
    /// Readiness check for static records, with the same reason codes as Acquire. It passes for
    /// unowned or server-owned records, or when the source peer is sendable.
    /// </summary>
    internal bool Preflight(ZDO record, out string reason) {
        reason = "native_state_ready";
        if (!record.IsValid() || _world.GetZDO(record.m_uid) != record) {
            reason = "object_record_unavailable";
            return false;
        }
        if (record.DataRevision == 0) {
            reason = "object_revision_unavailable";
            return false;
        }
        ZNetPeer currentConnection = OwnerConnection(record);
        // A waiting record is judged by the connection OwnerConnection resolves, which may be the
        // saved peer.
        if (_sourceWaits.ContainsKey(record.m_uid)) {
            // Reconnect waiting still has source-send authority, but not the
            // completed native peer object.
            if (currentConnection != null && CanSend(currentConnection)) return true;
            reason = "previous_source_transport_unavailable";
            return false;
        }
        long owner = record.GetOwner();
        if (owner == 0 || owner == ZDOMan.GetSessionID()) return true;
        IReadOnlyList<ZNetPeer> peers = _presence.Peers;
        // The first presence entry with the owner's uid decides the result. No such entry means
        // the owner is not ready.
        for (int i = 0; i < peers.Count; i++) {
            ZNetPeer peer = peers[i];
            if (peer.m_uid != owner) continue;
            if (CanSend(peer)) return true;
            reason = "previous_owner_transport_unavailable";
            return false;
        }
        reason = "previous_owner_not_ready";
        return false;
    }

    /// <summary>
    /// Prefers a saved source wait. The wait is discarded when the record instance changed, or when
    /// its peer left and someone other than the server now owns the record. Otherwise the first
    /// peer whose uid equals the owner is returned.
    /// </summary>
    internal ZNetPeer OwnerConnection(ZDO record) {
        long owner = record.GetOwner();
        IReadOnlyList<ZNetPeer> peers = _presence.Peers;
        if (_sourceWaits.TryGetValue(record.m_uid, out var saved)) {
            bool peerCurrent = false;
            for (int i = 0; i < peers.Count; i++) {
                if (peers[i] != saved.Peer) continue;
                peerCurrent = true;
                break;
            }
            // Example: saved peer disconnected and owner 0 gives peerCurrent false and an owner
            // test that fails, so the saved peer is still returned.
            if (!ReferenceEquals(saved.Record, record)
                || (!peerCurrent && owner != 0 && owner != ZDOMan.GetSessionID())) {
                _sourceWaits.Remove(record.m_uid);
            } else return saved.Peer;
        }
        for (int i = 0; i < peers.Count; i++)
            if (peers[i].m_uid == owner) return peers[i];
        return null;
    }

    public void FinishContainerRequests(OwnershipLease lease, bool safe, float now)
        => _containerRequests?.Finish(lease, safe, now);

    /// <summary>
    /// Allowed only while this authority holds the lease and the server owns the record. The
    /// client's cached copy is destroyed and the record resent, and the result is a barrier nonce,
    /// or 0 when no barrier could be sent.
    /// </summary>
    public float ResetClientInstance(ZNetPeer peer, OwnershipLease lease, float now) {
        // Reset must follow the completed handoff already owned by the server.
        if (!Holds(lease) || lease.Record.GetOwner() != ZDOMan.GetSessionID()) {
            throw new InvalidOperationException(
                "Client refresh requires fenced server ownership.");
        }
        ZdoReplication.ResetClientCache(
            lease.Id,
            packet => ZRoutedRpc.instance.InvokeRoutedRPC(
                peer.m_uid, "DestroyZDO", packet),
            () => Send(peer, lease.Record));
        return SendBarrier(peer, null, now);
    }

    /// <summary>
    /// A peer that cannot be sent to returns 0 before the ownership checks run. Otherwise both
    /// leases must be held and server-owned before the pair is reset and a barrier is sent.
    /// </summary>
    internal float RefreshClientPair(ZNetPeer peer, OwnershipLease station,
                                     OwnershipLease chest, bool preserveStation,
                                     float now) {
        if (!CanSend(peer)) return 0f;
        if (!Holds(station) || !Holds(chest)
            || station.Record.GetOwner() != ZDOMan.GetSessionID()
            || chest.Record.GetOwner() != ZDOMan.GetSessionID()) {
            throw new InvalidOperationException(
                "Client refresh requires both fenced originals.");
        }
        ServerPerformance.RefreshGroups.Add(0);
        ZdoReplication.ResetClientPair(
            station.Id, chest.Id, preserveStation,
            packet => ZRoutedRpc.instance.InvokeRoutedRPC(
                peer.m_uid, "DestroyZDO", packet),
            () => Send(peer, station.Record),
            () => Send(peer, chest.Record));
        return SendBarrier(peer, null, now);
    }

    /// <summary>
    /// Removes barriers sent more than 15 s before now, whether or not they were echoed.
    /// </summary>
    private void Prune(float now) {
        _expiredBarriers.Clear();
        foreach (KeyValuePair<float, (ZNetPeer Peer, float LocalTime, bool Echo)> pair in _barriers) {
            if (now - pair.Value.LocalTime > 15f) _expiredBarriers.Add(pair.Key);
        }
        foreach (float nonce in _expiredBarriers) _barriers.Remove(nonce);
        _expiredBarriers.Clear();
    }

    /// <summary>
    /// Refreezes every non-static lease not yet allowed to run: follow leases that are not running,
    /// and other leases before Destination. Freeze looks up the instance each time, so a body that
    /// appears after acquisition also gets frozen.
    /// </summary>
    public void Tick(float now) {
        Prune(now);
        foreach (OwnershipLease lease in _leases.Values) {
            if (lease.StaticControl) continue;
            if (lease.FollowControl ? lease.Phase != OwnershipLease.FollowRunning
                    : lease.Phase < OwnershipLease.Destination) Freeze(lease.Record);
        }
    }

    /// <summary>
    /// Throws unless this exact follow lease object is still held. Then it marks the lease running
    /// and restores its body.
    /// </summary>
    public void RunFollow(OwnershipLease lease) {
        if (!lease.FollowControl || !_leases.TryGetValue(lease.Id, out var owned)
            || !ReferenceEquals(lease, owned))
            throw new InvalidOperationException("Following lease is no longer held.");
        lease.Phase = OwnershipLease.FollowRunning;
        RestoreBody(lease.Record);
    }

    /// <summary>
    /// Silently ignores leases that are not follow leases or that are no longer held.
    /// </summary>
    public void PauseFollow(OwnershipLease lease) {
        if (!lease.FollowControl || !_leases.ContainsKey(lease.Id)) return;
        lease.Phase = OwnershipLease.FollowPaused;
        Freeze(lease.Record);
    }

    /// <summary>
    /// Does nothing when the record has no scene instance or no Rigidbody.
    /// </summary>
    private void Freeze(ZDO z) {
        ZNetView view = ZNetScene.instance.FindInstance(z);
        Rigidbody body = view == null ? null : view.GetComponent<Rigidbody>();
        if (body == null) return;
        // Remember only the first observed state so a later release returns
        // the body to its original settings.
        if (!_bodies.ContainsKey(body))
            _bodies.Add(body, (body.isKinematic, body.useGravity));
        // Velocities are zeroed only while the body is still dynamic, before it is switched to
        // kinematic.
        if (!body.isKinematic) {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
        body.isKinematic = true;
        body.useGravity = false;
    }

    /// <summary>
    /// The phase becomes Destination before SetOwner, so the Owner prefix passes the destination
    /// uid through for ordinary leases. For static or follow leases the prefix still rewrites the
    /// owner to the server session.
    /// </summary>
    public void Handoff(OwnershipLease lease) {
        CheckRevisions(lease.Record.DataRevision, lease.Record.OwnerRevision);
        lease.Phase = OwnershipLease.Destination;
        lease.Record.SetOwner(lease.DestinationPeer.m_uid);
        // This state was just assigned by the server, so callbacks caused by
        // that assignment are part of the baseline rather than destination
        // evidence. Require newer facts before terminal completion.
        lease.PublishedOwnerRevision = lease.Record.OwnerRevision;
        lease.PublishedRevision = lease.Record.DataRevision;
        RestoreBody(lease.Record);
        _world.ForceSendZDO(lease.Id);
        Send(lease.DestinationPeer, lease.Record);
    }

    /// <summary>
    /// Resends the record and re-requests it, at most 3 times and at least 2 s apart, until
    /// DataApplied marks the owner as observed.
    /// </summary>
    public void RefreshDestination(OwnershipLease lease, float now) {
        if (lease.Phase != OwnershipLease.Destination || lease.OwnerObserved
            || now < lease.NextDestinationSend || lease.DestinationRetries >= 3) return;
        lease.NextDestinationSend = now + 2f;
        lease.DestinationRetries++;
        Send(lease.DestinationPeer, lease.Record);
        ZRoutedRpc.instance.InvokeRoutedRPC(
            lease.DestinationPeer.m_uid, "RequestZDO", lease.Id);
    }

    /// <summary>
    /// Restores only bodies this authority froze, and forgets them, so a second call does nothing.
    /// </summary>
    private void RestoreBody(ZDO z) {
        Rigidbody body = ZNetScene.instance.FindInstance(z)?.GetComponent<Rigidbody>();
        if (body != null && _bodies.TryGetValue(body, out var state)) {
            _bodies.Remove(body);
            body.isKinematic = state.Kinematic;
            body.useGravity = state.Gravity;
        }
    }

    /// <summary>
    /// Removing the lease first stops the Owner prefix from rewriting the SetOwner below. A changed
    /// world or replaced record ends the call after removal, with no owner change or send.
    /// </summary>
    public void Release(ZDOID id, bool keepServerOwner = false,
                        bool resetDestination = false,
                        bool restoreUndrainedOwner = false) {
        if (!_leases.TryGetValue(id, out OwnershipLease transfer)) return;
        _leases.Remove(id);
        if (_world != ZDOMan.instance || _world.GetZDO(id) != transfer.Record
            || !transfer.Record.IsValid()) return;
        // Undrained means still draining, no source state observed yet, and a known source peer.
        bool preserveUndrained = transfer.Phase == OwnershipLease.Draining
            && !transfer.SourceStateObserved && transfer.PreviousPeer != null;
        // The wait must precede the no-owner native publication.
        if (_staticObjects && preserveUndrained)
            _sourceWaits[id] = (transfer.Record, transfer.PreviousPeer);
        else _sourceWaits.Remove(id);
        RestoreBody(transfer.Record);
        // keepServerOwner skips any owner change, but the record is still force-sent.
        if (!keepServerOwner && (transfer.Record.GetOwner() == ZDOMan.GetSessionID()
            // Renounce an already-moved object still owned by its destination
            // when a destination reset is requested.
            || (resetDestination && transfer.Moved && !transfer.FollowControl
                && transfer.Record.GetOwner() == transfer.DestinationPeer.m_uid)))
            transfer.Record.SetOwner((_staticObjects || restoreUndrainedOwner)
                && preserveUndrained ? transfer.PreviousOwner : 0);
        _world.ForceSendZDO(id);
    }

    public static void Send(ZNetPeer peer, ZDO z,
                            uint? wireRevision = null) {
        ZdoReplication.Send(peer, z, wireRevision);
    }

    /// <summary>
    /// The highest accepted revisions are uint.MaxValue - 32 for data and 65527 for owner, so an
    /// owner revision of 65528 throws.
    /// </summary>
    private static void CheckRevisions(uint data, ushort owner) {
        if (data > uint.MaxValue - 32 || owner > ushort.MaxValue - 8) {
            // Stop before normal increments would wrap or reject ZDOs.
            throw new InvalidOperationException(
                "TameTravel cannot safely advance exhausted native record revisions.");
        }
    }

    /// <summary>
    /// Prefix on ZDO.SetOwner. Ordinary leases at or past Destination get the destination peer's
    /// uid, and every other held lease gets the server session.
    /// </summary>
    private static void Owner(ZDO __instance, ref long uid) {
        ObjectTransferAuthority authority = For(__instance.m_uid);
        if (authority != null
            && authority._leases.TryGetValue(__instance.m_uid, out OwnershipLease lease)) {
            uid = !lease.StaticControl && !lease.FollowControl
                && lease.Phase >= OwnershipLease.Destination
                ? lease.DestinationPeer.m_uid : ZDOMan.GetSessionID();
        }
    }

    /// <summary>
    /// Returns false to skip the native update. Station components check only static authorities
    /// and everything else only non-static ones. Held static leases always skip, follow leases run
    /// only while running, and ordinary leases run from Destination on.
    /// </summary>
    private static bool Pause(Component __instance) {
        if (!HasLeases(__instance is Smelter or ShieldGenerator or Fermenter)) return true;
        ZDO record = __instance.GetComponent<ZNetView>()?.GetZDO();
        ObjectTransferAuthority authority = record == null ? null : For(record.m_uid);
        if (authority != null
            && authority._leases.TryGetValue(record.m_uid, out OwnershipLease lease))
            return !lease.StaticControl
                && (lease.FollowControl
                    ? lease.Phase == OwnershipLease.FollowRunning
                    : lease.Phase >= OwnershipLease.Destination);
        return true;
    }

    /// <summary>
    /// Skips native handling of a pong whose value matches a pending barrier from that sender.
    /// Recording the echo is ObservePong's job.
    /// </summary>
    private static bool Pong(long sender, float time) {
        foreach (ObjectTransferAuthority consumer in Consumers) {
            if (consumer._barriers.TryGetValue(time, out var barrier)
                && barrier.Peer.m_uid == sender) return false;
        }
        return true;
    }

    /// <summary>
    /// Ignores the world check and returns the first authority holding any lease. The packet
    /// handlers use it as the default owner of errors and presence.
    /// </summary>
    private static ObjectTransferAuthority FirstActive() {
        for (int i = 0; i < Consumers.Count; i++)
            if (Consumers[i]._leases.Count != 0) return Consumers[i];
        return null;
    }

    private static bool HasDataLeases() => FirstActive() != null;

    /// <summary>
    /// When no authority holds leases, the error is dropped.
    /// </summary>
    private static void PacketFailed(Exception error) => FirstActive()?._failed(error);

    private static bool DataPacket(IncomingPackets.Context context,
                                   ref ZPackage packet,
                                   out List<(OwnershipLease Lease, bool Source, uint Revision)> state) {
        return Data(context.Rpc, ref packet, out state);
    }

    private static bool RoutedPacket(IncomingPackets.Context context, ref ZPackage packet,
                                     out byte state) {
        state = 0;
        return Routed(context.Rpc, ref packet);
    }

    // Remove active remote absences and rewrite retained owner evidence before
    // native deserialization. Source states that permit strict release are
    // delayed until that deserialization finishes.
    private static bool Data(ZRpc rpc, ref ZPackage pkg,
            out List<(OwnershipLease Lease, bool Source, uint Revision)> __state) {
        // Default state is null, so DataApplied does nothing when the packet is passed through or
        // dropped.
        __state = null;
        ObjectTransferAuthority authority = FirstActive();
        if (authority == null) return true;
        // Only packets from a ready presence peer are filtered. Others pass untouched.
        ZNetPeer peer = PlayerPeerLookup.Ready(authority._presence.Peers, rpc);
        if (peer == null) return true;

        // The start position lets both the success and the failure path rewind the original
        // package.
        int start = pkg.GetPos();
        try {
            if (!IncomingPackets.NeedsDataFilter) return true;
            if (pkg.Size() > ZdoPackets.MaximumPacketBytes)
                throw new InvalidDataException("Oversized ZDO packet.");
            ZPackage filtered = new();
            List<ZDOID> absentSectors = new();
            // Retained ids are removed from the sector list. The count is bounded by
            // MaximumRecords, and a negative count throws.
            int sectors = pkg.ReadInt();
            if (sectors is < 0 or > ZdoPackets.MaximumRecords)
                throw new InvalidDataException("Invalid sector count.");
            for (int i = 0; i < sectors; i++) {
                ZDOID id = pkg.ReadZDOID();
                if (!Retained(id)) absentSectors.Add(id);
            }
            filtered.Write(absentSectors.Count);
            foreach (ZDOID id in absentSectors) filtered.Write(id);
            List<(OwnershipLease Lease, uint Revision, ushort OwnerRevision)>
                absent = new();
            List<(OwnershipLease Lease, ushort Revision)> advanced = new();
            List<(OwnershipLease Lease, bool Source, uint Revision)>
                committed = new();
            int records = 0;
            // Each record is id, owner revision, data revision, owner, position and a nested data
            // package. The list ends at ZDOID.None.
            while (true) {
                ZDOID id = pkg.ReadZDOID();
                if (id.IsNone()) break;
                if (++records > ZdoPackets.MaximumRecords)
                    throw new InvalidDataException("Too many ZDO records.");
                ushort ownerRevision = pkg.ReadUShort();
                uint updated = pkg.ReadUInt();
                long owner = pkg.ReadLong();
                Vector3 position = pkg.ReadVector3();
                ZPackage data = ZdoPackets.ReadPackage(pkg);
                ObjectTransferAuthority retained = For(id);
                if (retained != null
                    && retained._leases.TryGetValue(id, out OwnershipLease transfer)) {
                    // The record's own authority is kept so the absence handling below force-sends
                    // through it.
                    authority = retained;
                    // Native ZDOs are instance-specific. Owner/position matching
                    // cannot prove that a spoofed same-ID payload is ours.
                    if (retained._world.GetZDO(id) != transfer.Record
                        || transfer.Record.m_uid != id) continue;
                    // The source may report only its current ZDO's stale
                    // authority state within its asserted range.
                    bool sourceFact = transfer.Phase == OwnershipLease.Draining
                        && peer == transfer.PreviousPeer
                        && (owner == transfer.PreviousOwner
                            || owner == ZDOMan.GetSessionID())
                        && PlayerWorldScope.Finite(position)
                        && (position - transfer.Source).sqrMagnitude
                            <= (transfer.StaticControl ? 0.001f : 144f);
                    bool destinationFact = !transfer.StaticControl
                        && !transfer.FollowControl
                        && transfer.Phase >= OwnershipLease.Destination
                        && peer == transfer.DestinationPeer
                        && owner == peer.m_uid
                        && ownerRevision >= transfer.PublishedOwnerRevision
                        // An ordinary datagram may precede static publication.
                        && updated > transfer.PublishedRevision
                        && PlayerWorldScope.Finite(position)
                        && (position - transfer.Placement).sqrMagnitude <= 144f;
                    // A leased record that proves neither fact is left out of the rewritten packet
                    // and remembered as absent.
                    if (!sourceFact && !destinationFact) {
                        absent.Add((transfer, updated, ownerRevision));
                        continue;
                    }
                    if (sourceFact) {
                        // A source fact is forwarded as server-owned, with an owner revision above
                        // both sides. Example: sender 7, local 5 gives 8. It counts as committed
                        // only if the sender already saw server ownership from the current request
                        // on.
                        CheckRevisions(updated, ownerRevision);
                        // The committed fact carries the sender's view.
                        if (owner == ZDOMan.GetSessionID()
                            && ownerRevision >= transfer.SourceOwnerRevision)
                            committed.Add((transfer, true, updated));
                        ownerRevision = (ushort)Math.Max(
                            transfer.Record.OwnerRevision, ownerRevision + 1);
                        owner = ZDOMan.GetSessionID();
                        advanced.Add((transfer, ownerRevision));
                    } else if (updated > transfer.Record.DataRevision) {
                        committed.Add((transfer, false, updated));
                    }
                }
                filtered.Write(id);
                filtered.Write(ownerRevision);
                filtered.Write(updated);
                filtered.Write(owner);
                filtered.Write(position);
                filtered.Write(data);
            }
            if (pkg.GetPos() != pkg.Size())
                throw new InvalidDataException("Trailing ZDO bytes.");
            filtered.Write(ZDOID.None);
            filtered.SetPos(0);
            // Revisions change only after the whole packet has parsed, so a malformed packet
            // leaves every record untouched.
            foreach ((OwnershipLease lease, ushort revision) in advanced)
                lease.Record.OwnerRevision = revision;
            foreach ((OwnershipLease lease, uint revision, ushort ownerRevision)
                     in absent) {
                ZDO primary = lease.Record;
                // Outside draining, advance past a dropped remote state so this
                // server's record stays authoritative.
                if (lease.Phase != OwnershipLease.Draining) {
                    if (revision > primary.DataRevision
                        || ownerRevision > primary.OwnerRevision) {
                        CheckRevisions(
                            Math.Max(revision, primary.DataRevision),
                            Math.Max(ownerRevision,
                                primary.OwnerRevision));
                        primary.DataRevision = Math.Max(revision,
                            primary.DataRevision) + 1;
                        primary.OwnerRevision = (ushort)(Math.Max(ownerRevision,
                            primary.OwnerRevision) + 1);
                        authority._world.ForceSendZDO(primary.m_uid);
                    }
                }
            }
            // The original is rewound before the reference is swapped to the filtered package.
            pkg.SetPos(start);
            pkg = filtered;
            __state = committed;
            return true;
        } catch (Exception error) {
            pkg.SetPos(start);
            authority._failed(error);
            return false;
        }
    }

    // Satisfy relatively ordered source sends only after their complete
    // HeimKit/native packet has deserialized on a ready table.
    private static void DataApplied(List<(OwnershipLease Lease, bool Source, uint Revision)> committed) {
        // Runs after native deserialization. It skips records that became invalid or were
        // replaced.
        if (committed == null) return;
        foreach ((OwnershipLease lease, bool source, uint revision) in committed) {
            ZDO record = lease.Record;
            if (!record.IsValid() || record.m_uid != lease.Id) continue;
            if (source) {
                // An older source echo must not satisfy a newer request.
                if (lease.Phase == OwnershipLease.Draining
                    && record.GetOwner() == ZDOMan.GetSessionID()
                    && record.DataRevision >= revision)
                    lease.SourceStateObserved = true;
            } else if (record.GetOwner() == lease.DestinationPeer.m_uid
                       && record.DataRevision > lease.PublishedRevision
                       && (record.GetPosition() - lease.Placement).sqrMagnitude
                           <= 144f) {
                lease.OwnerObserved = true;
            }
        }
    }

    /// <summary>
    /// Passes packets that do not concern leased records, and drops packets whose sender field does
    /// not match the delivering peer.
    /// </summary>
    private static bool Routed(ZRpc rpc, ref ZPackage pkg) {
        ZNetPeer peer;
        ObjectTransferAuthority authority = FirstActive();
        if (authority == null) return true;
        peer = PlayerPeerLookup.Ready(authority._presence.Peers, rpc);
        if (peer == null) return true;
        try {
            if (!ZdoPackets.RelevantRouted(pkg, Retained)) return true;
            ZRoutedRpc.RoutedRPCData d = ZdoPackets.ReadRouted(pkg);
            if (peer.m_uid != d.m_senderPeerID) return false;
            if (!d.m_targetZDO.IsNone()) {
                authority = For(d.m_targetZDO);
                // A targeted RPC that reaches this point without a current lease is dropped.
                if (authority == null
                    || !authority._leases.TryGetValue(d.m_targetZDO, out OwnershipLease lease))
                    return false;
                // An interaction the lease yields to gives authority back to
                // native ownership and is delivered to that owner.
                if (lease.PreemptOnInteraction?.Invoke(d.m_methodHash) == true) {
                    long yielded = authority.YieldToNative(lease);
                    // For a broadcast call when ownership yields back to the sender, a copy
                    // addressed to the sender is sent back on its own connection, and the original
                    // still passes natively.
                    if (d.m_targetPeerID == 0 && yielded == peer.m_uid) {
                        d.m_targetPeerID = yielded;
                        ZPackage redirect = new();
                        d.Serialize(redirect);
                        peer.m_rpc.Invoke("RoutedRPC", redirect);
                    } else if (d.m_targetPeerID != 0 && d.m_targetPeerID != yielded) {
                        // Keep the peer sender, but point the exact target at
                        // the native owner.
                        d.m_targetPeerID = yielded;
                        ZPackage retarget = new();
                        d.Serialize(retarget);
                        retarget.SetPos(0);
                        pkg = retarget;
                    }
                    return true;
                }
                // Station RPCs are captured as container requests and withheld from native
                // handling.
                if (lease.StaticControl) {
                    authority._containerRequests?.Capture(
                        peer, lease, d, Time.unscaledTime);
                    return false;
                }
                // Targeted RPCs to follow leases pass only while running. Every other held lease
                // drops them.
                if (!lease.FollowControl
                    || lease.Phase != OwnershipLease.FollowRunning) return false;
                // RequestControl ends the lease while keeping server ownership, and the call is
                // then addressed to this server's session.
                if (d.m_methodHash == "RequestControl".GetStableHashCode())
                    authority.Release(lease.Id, true);
                d.m_targetPeerID = ZDOMan.GetSessionID();
                ZPackage current = new();
                d.Serialize(current);
                current.SetPos(0);
                pkg = current;
                return true;
            }
            // Untargeted packets reaching here carry one destruction package. Extra bytes after it
            // throw.
            ZPackage destruction = ZdoPackets.ReadPackage(d.m_parameters);
            if (d.m_parameters.GetPos() != d.m_parameters.Size())
                throw new InvalidDataException("Trailing destruction bytes.");
            List<(ObjectTransferAuthority Authority, OwnershipLease Lease)> relinquish = null;
            int filtered;
            ZPackage sanitized = ZdoPackets.FilterDestroyed(destruction,
                id => {
                    ObjectTransferAuthority retained = For(id);
                    if (retained == null
                        || !retained._leases.TryGetValue(id, out OwnershipLease lease))
                        return false;
                    // A still-travelling source peer may issue supported
                    // interactions. Once the destination holds native authority,
                    // only the destination's own trigger preempts.
                    if (lease.PreemptOnInteraction != null
                        && ((peer == lease.PreviousPeer && !lease.Moved)
                            || (lease.Phase >= OwnershipLease.Destination
                                && peer.m_uid == lease.Record.GetOwner()))) {
                        (relinquish ??= new List<(ObjectTransferAuthority,
                                         OwnershipLease)>()).Add((retained, lease));
                        return false;
                    }
                    return true;
                }, out filtered, null);
            // Releases happen after filtering finishes, not inside the callback.
            if (relinquish != null) {
                foreach ((ObjectTransferAuthority retained, OwnershipLease lease)
                         in relinquish) {
                    // A preceding handoff in this same batch may replace the
                    // enumerated lease with one that postdates this event.
                    if (retained.Holds(lease)) retained.Release(lease.Id, true);
                }
            }
            // With nothing marked, the original packet passes unchanged. Otherwise its parameters
            // are rebuilt from the sanitized list.
            if (filtered == 0) return true;

            d.m_parameters = new ZPackage();
            d.m_parameters.Write(sanitized);
            ZPackage replacement = new();
            d.Serialize(replacement);
            replacement.SetPos(0);
            pkg = replacement;
            return true;
        } catch (Exception error) {
            // Reports to the targeted record's authority when one was found, or else to the first
            // active one.
            if (authority != null) authority._failed(error);
            return false;
        }
    }

    // Yielding permanently restores normal native authority. Ownership returns
    // to the source peer only when it can still be relayed there.
    private long YieldToNative(OwnershipLease lease) {
        // Relaying needs an unmoved lease with a sendable source peer that is either still
        // draining or has no scene instance. Release runs first, so the Owner prefix no longer
        // rewrites the SetOwner below.
        long requester = lease.Record.GetOwner();
        ZNetPeer previous = lease.PreviousPeer;
        bool relay = !lease.Moved && previous != null && CanSend(previous)
            && (lease.Phase == OwnershipLease.Draining
                || ZNetScene.instance.FindInstance(lease.Record) == null);
        Release(lease.Id, true);
        if (relay) {
            lease.Record.SetOwner(previous.m_uid);
            // While draining the record goes out with wire revision 0, otherwise with the default
            // revision.
            Send(previous, lease.Record,
                lease.Phase == OwnershipLease.Draining ? 0u : null);
            _world.ForceSendZDO(lease.Id);
        }
        // Returns the uid that now holds native authority: the source peer when relayed, else the
        // owner seen at entry.
        return relay ? previous.m_uid : requester;
    }

    /// <summary>
    /// Idempotent. Each cleanup step runs even if earlier ones throw, and the collected errors are
    /// thrown together at the end.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        _scenePass.Clear();
        ModuleScheduler.Current.Forget(this);
        List<Exception> errors = new();
        try {
            _containerRequests?.Dispose();
        } catch (Exception error) {
            errors.Add(error);
        }

        // Copies the keys first because Release removes entries. Each lease gets the default owner
        // reset.
        foreach (ZDOID id in _leases.Keys.ToArray()) {
            try {
                Release(id);
            } catch (Exception error) {
                errors.Add(error);
            }
        }
        // Bodies still frozen, for example ones with no instance found during Release, are
        // restored directly. Unity's null check skips destroyed bodies.
        foreach (KeyValuePair<Rigidbody, (bool Kinematic, bool Gravity)> body in _bodies) {
            try {
                if (body.Key != null) {
                    body.Key.isKinematic = body.Value.Kinematic;
                    body.Key.useGravity = body.Value.Gravity;
                }
            } catch (Exception error) {
                errors.Add(error);
            }
        }
        _bodies.Clear();
        _barriers.Clear();
        _leases.Clear();
        _sourceWaits.Clear();
        Consumers.Remove(this);
        // The station hooks go only when no static authority remains.
        if (_staticObjects && !Consumers.Exists(c => c._staticObjects)) {
            try {
                StaticHooks.UnpatchSelf();
            } catch (Exception error) {
                errors.Add(error);
            }
        }
        // The last authority out removes the shared filters and prefixes. The static fields are
        // nulled even when disposal throws.
        if (Consumers.Count == 0) {
            try {
                _data?.Dispose();
            } catch (Exception error) {
                errors.Add(error);
            } finally {
                _data = null;
            }
            try {
                _routed?.Dispose();
            } catch (Exception error) {
                errors.Add(error);
            } finally {
                _routed = null;
            }
            try {
                Hooks.UnpatchSelf();
            } catch (Exception error) {
                errors.Add(error);
            }
        }
        if (errors.Count > 0) throw new AggregateException(_name + " authority cleanup failed.", errors);
    }
}
