/*
 * Holds players' open, stack and take-all requests for containers under a manual-access lease
 * until control can be handed over, then replays or refuses them. Capture accepts a well-formed
 * request from a live player standing near the container. It keeps at most one request per
 * container and at most 64 in all. Finish, called when the lease ends, either releases the request
 * or refuses it at once. Tick rechecks every queued request at most every 0.1 s: it refuses
 * requests whose player, object or world is gone or that are older than 15 s, and replays released
 * requests to whoever now owns the object. Every outcome goes to the reported callback.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HeimKit.Core.Players;
using HeimKit.Core.Native;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Core.Ownership
{
    internal sealed class ContainerRequests : IDisposable
    {
        /// <summary>
        /// Only these three method hashes count as container requests; Open also selects the
        /// already-open shortcut in Tick and the response name in Deny.
        /// </summary>
        private static readonly int Open = StringExtensionMethods.GetStableHashCode("RPC_RequestOpen");
        private static readonly int Stack = StringExtensionMethods.GetStableHashCode("RPC_RequestStack");
        private static readonly int Take = StringExtensionMethods.GetStableHashCode("RPC_RequestTakeAll");
        private readonly ObjectTransferAuthority _authority;
        private readonly IPlayerPresence _presence;
        private readonly Func<ZDOID, bool> _retained;
        /// <summary>
        /// Receives the container id, requester uid, method hash, status text, current time and
        /// elapsed seconds.
        /// </summary>
        private readonly Action<ZDOID, long, int, string, float, float> _reported;
        /// <summary>
        /// Captured at construction; Tick and Deny compare it with the live instance, so requests
        /// left over from a previous world are refused rather than replayed.
        /// </summary>
        private readonly ZDOMan _world = ZDOMan.instance;
        /// <summary>
        /// Keyed by container id, so a second request for a container that already has one waiting
        /// is absorbed instead of queued.
        /// </summary>
        private readonly Dictionary<ZDOID, Request> _pending = new Dictionary<ZDOID, Request>();
        /// <summary>
        /// Reused snapshot of the queue; Tick walks this copy so it can remove entries from
        /// _pending during the pass without breaking an enumerator.
        /// </summary>
        private readonly List<Request> _work = new List<Request>();
        /// <summary>
        /// Re-entrancy guard, because replaying or reporting can run code that calls Tick again.
        /// </summary>
        private bool _servicing;
        /// <summary>
        /// Last time Tick saw; a smaller later value means the clock restarted, and the scheduler
        /// slot is then reset.
        /// </summary>
        private float _lastTick = float.NegativeInfinity;
        internal ContainerRequests(ObjectTransferAuthority authority, IPlayerPresence presence, Func<ZDOID, bool> retained,
            Action<ZDOID, long, int, string, float, float> reported)
        {
            _authority = authority;
            _presence = presence;
            _retained = retained;
            _reported = reported;
        }

        internal bool Idle => _pending.Count == 0;
        internal bool Contains(ZDOID id) => _pending.ContainsKey(id);

        internal static bool IsOpen(int method) => method == Open;

        internal static bool IsRequest(int method) => method == Open || method == Stack || method == Take;

        /// <summary>
        /// Accepts only when the lease allows manual access, the claimed sender id equals the peer
        /// the message arrived from, the target is this lease's object and the payload holds
        /// exactly 8 parameters.
        /// </summary>
        internal static bool Shape(ZRoutedRpc.RoutedRPCData data, ZNetPeer peer, OwnershipLease lease) =>
            lease.StaticControl && lease.ManualContainerAccess &&
            IsRequest(data.m_methodHash) && data.m_senderPeerID == peer.m_uid && data.m_targetZDO == lease.Id && !lease.Id.IsNone() &&
            data.m_parameters != null && data.m_parameters.Size() == 8;

        /// <summary>
        /// True only for a ready peer whose own living character is within 10 units of the
        /// container; the squared distance is compared with 100, so an offset of (6, 0, 8) gives 36
        /// + 64 = 100 and still passes.
        /// </summary>
        internal static bool Nearby(ZNetPeer peer, ZDO container)
        {
            if (!peer.IsReady() || peer.m_characterID.IsNone() || !container.IsValid()) { return false; }
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null || !character.IsValid() || character.GetOwner() != peer.m_uid ||
                !NativeCharacterHealth.IsAlive(character)) { return false; }
            Vector3 position = character.GetPosition();
            Vector3 target = container.GetPosition();
            return PlayerWorldScope.Finite(position) && PlayerWorldScope.Finite(target) &&
                (position - target).sqrMagnitude <= 100;
        }

        /// <summary>
        /// Returns true when the request is queued or a request for the same container is already
        /// waiting, and false when the checks fail or 64 requests wait. The lease is flagged as
        /// manually requested even when the queue is full.
        /// </summary>
        internal bool Capture(ZNetPeer peer, OwnershipLease lease, ZRoutedRpc.RoutedRPCData data, float now)
        {
            if (!PlayerWorldScope.Finite(now) || !Shape(data, peer, lease) || !Nearby(peer, lease.Record)) { return false; }
            lease.ManualInteractionRequested = true;
            if (_pending.ContainsKey(lease.Id)) { return true; }
            if (_pending.Count >= 64) { return false; }
            Request pending = new Request { Lease = lease, Peer = peer, Data = data, Started = now };
            _pending.Add(lease.Id, pending);
            Report(pending, "queued", now);
            return true;
        }

        /// <summary>
        /// Acts only for the exact request made under this lease, so a stale lease with the same id
        /// changes nothing. A safe end just releases the request for the next Tick to replay; an
        /// unsafe end removes it and refuses it now.
        /// </summary>
        internal void Finish(OwnershipLease lease, bool safe, float now)
        {
            if (!_pending.TryGetValue(lease.Id, out Request request) || !ReferenceEquals(request.Lease, lease)) { return; }
            if (safe) { request.Released = true; return; }
            _pending.Remove(lease.Id);
            Forget(request);
            Deny(request);
            Report(request, "unsafe", now);
        }

        /// <summary>
        /// Compares object identity against the current roster, so a peer object from an old
        /// connection fails even if the same uid has reconnected.
        /// </summary>
        private bool Connected(ZNetPeer peer)
        {
            IReadOnlyList<ZNetPeer> peers = _presence.Peers;
            for (int i = 0; i < peers.Count; i++)
                if (ReferenceEquals(peers[i], peer)) { return peer.IsReady(); }
            return false;
        }

        /// <summary>
        /// Returns the ready peer with this uid, or null when that owner is absent or not ready.
        /// </summary>
        private ZNetPeer Owner(long uid)
        {
            IReadOnlyList<ZNetPeer> peers = _presence.Peers;
            for (int i = 0; i < peers.Count; i++) { if (peers[i].m_uid == uid && peers[i].IsReady()) { return peers[i]; } }
            return null;
        }

        internal void Tick(float now)
        {
            if (_servicing || _pending.Count == 0 || !PlayerWorldScope.Finite(now)) { return; }
            // Time moved backwards; otherwise the due time stored by the scheduler would hold
            // servicing back.
            if (now < _lastTick) { ModuleScheduler.Current.Forget(this); }
            _lastTick = now;
            if (!ModuleScheduler.Current.Due(this, "container_requests", now, 0.1f)) { return; }
            _servicing = true;
            _work.Clear();
            foreach (Request request in _pending.Values) { _work.Add(request); }
            try
            {
                for (int i = 0; i < _work.Count; i++)
                {
                    Request request = _work[i];
                    ZDOID id = request.Lease.Id;
                    ZDO record = request.Lease.Record;
                    // Skips entries already removed or replaced earlier in this pass.
                    if (!_pending.TryGetValue(id, out Request current) || !ReferenceEquals(current, request)) { continue; }
                    // Losing any prerequisite refuses the request: a different world manager, a
                    // disconnected requester, a record no longer registered under this id, or a
                    // player who moved away or died.
                    if (!ReferenceEquals(_world, ZDOMan.instance) || !Connected(request.Peer) || !record.IsValid() || record.m_uid != id || !ReferenceEquals(_world.GetZDO(id), record) ||
                        !Nearby(request.Peer, record))
                    {
                        _pending.Remove(id);
                        Forget(request);
                        Deny(request);
                        Report(request, "unavailable", now);
                        continue;
                    }
                    // Started lies after now only after a clock reset; otherwise a request lives
                    // at most 15 s, so one queued at 100.0 and still waiting at 115.1 expires.
                    if (now < request.Started || now - request.Started > 15)
                    {
                        _pending.Remove(id);
                        Forget(request);
                        Deny(request);
                        Report(request, "expired", now);
                        continue;
                    }
                    // Waits until Finish has released the request and the retained callback no
                    // longer holds the id.
                    if (!request.Released || _retained(id)) { continue; }
                    long owner = record.GetOwner();
                    if (owner == 0) { continue; }
                    // The requester already owns the container and it is marked in use, so the
                    // open already happened; the request is dropped without any response.
                    if (request.Data.m_methodHash == Open && record.GetInt(ZDOVars.s_inUse, 0) != 0 && owner == request.Peer.m_uid)
                    {
                        _pending.Remove(id);
                        Forget(request);
                        Report(request, "already_open", now);
                        continue;
                    }
                    ZNetView local = null;
                    ZNetPeer remote = null;
                    // The server itself owns the object: the replay goes through the local view,
                    // and waits while no view is instantiated.
                    if (owner == ZDOMan.GetSessionID())
                    {
                        local = ZNetScene.instance.FindInstance(record);
                        if (local == null) { continue; }
                    }
                    else
                    {
                        remote = Owner(owner);
                        if (remote == null) { continue; }
                        // Ownership moved to another peer, so any barrier sent to the previous
                        // owner is discarded and a new one is sent.
                        if (request.Owner != owner || !ReferenceEquals(request.OwnerPeer, remote))
                        {
                            Forget(request);
                            request.Owner = owner;
                            request.OwnerPeer = remote;
                        }
                        // A remote owner first receives a barrier, and the replay waits, polling
                        // on later ticks, until the authority reports that barrier echoed.
                        if (request.Barrier == 0)
                        {
                            request.Barrier = _authority.SendBarrier(remote, record, now);
                            continue;
                        }
                        if (!_authority.Echoed(request.Barrier)) { continue; }
                    }
                    _pending.Remove(id);
                    Forget(request);
                    // The message is retargeted to the current owner, and the parameter package is
                    // rewound so the receiving handler reads it from the start.
                    request.Data.m_targetPeerID = owner;
                    request.Data.m_parameters.SetPos(0);
                    if (local != null) { local.HandleRoutedRPC(request.Data); }
                    else
                    {
                        // The message is serialised into a fresh package and sent as a RoutedRPC
                        // message over the owner's own connection.
                        ZPackage package = new ZPackage();
                        request.Data.Serialize(package);
                        remote.m_rpc.Invoke("RoutedRPC", package);
                    }
                    Report(request, "replayed", now);
                }
            }
            finally
            {
                // Runs even when a replay throws; otherwise _servicing would stay set and Tick
                // would never run again.
                _work.Clear();
                _servicing = false;
            }
        }

        /// <summary>
        /// Releases the barrier held with the authority; 0 means none was sent.
        /// </summary>
        private void Forget(Request request)
        {
            if (request.Barrier != 0) { _authority.ForgetBarrier(request.Barrier); }
            request.Barrier = 0;
        }

        /// <summary>
        /// Sends the matching response carrying false to the requester, but only while the same
        /// world and connection still exist.
        /// </summary>
        private void Deny(Request request)
        {
            if (!ReferenceEquals(_world, ZDOMan.instance) || !Connected(request.Peer)) { return; }
            string method = request.Data.m_methodHash == Open ? "RPC_OpenResponse" :
                request.Data.m_methodHash == Stack ? "RPC_StackResponse" : "RPC_TakeAllResponse";
            ZRoutedRpc.instance.InvokeRoutedRPC(request.Peer.m_uid, request.Lease.Id, method, false);
        }

        private void Report(Request request, string status, float now)
        {
            // Elapsed time is clamped at 0 in case the clock was reset.
            _reported?.Invoke(request.Lease.Id, request.Peer.m_uid, request.Data.m_methodHash, status, now, Math.Max(0, now - request.Started));
        }

        /// <summary>
        /// Drops the scheduler slot and every barrier without sending refusals to the waiting
        /// players.
        /// </summary>
        public void Dispose()
        {
            ModuleScheduler.Current.Forget(this);
            foreach (Request request in _pending.Values) { Forget(request); }
            _pending.Clear();
            _work.Clear();
        }

        /// <summary>
        /// Barrier 0 means no barrier was sent; Owner and OwnerPeer record which owner received the
        /// current barrier; Released is set by a safe Finish.
        /// </summary>
        private sealed class Request
        {
            internal OwnershipLease Lease;
            internal ZNetPeer Peer;
            internal ZRoutedRpc.RoutedRPCData Data;
            internal float Started;
            internal float Barrier;
            internal long Owner;
            internal ZNetPeer OwnerPeer;
            internal bool Released;
        }
    }
}
