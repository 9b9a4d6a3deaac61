/*
 * Clears an animal's native follow target under a temporary ownership lease and confirms the
 * result with every ready client. TryStop opens a stop by taking the lease from
 * TameTravelFollowing or acquiring a new StopLease. Tick then waits for the previous owner to
 * drain, clears the live follow state, resets each remote client's copy of the animal, and
 * releases the lease once those resets are echoed. Completed stops stay in the table for 15
 * seconds so that a later TryStop can consume them. QueueCleanup adds a retry list that Tick keeps
 * driving through TryStop, and the shutdown methods clear everything synchronously.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core.Components;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Execution;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Features.TameTravel.Models;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

internal sealed class TameTravelStops
{
    readonly ObjectTransferAuthority _authority;
    /// <summary>
    /// In-flight and recently completed stops, capped at 64 entries by TryStop.
    /// </summary>
    readonly Dictionary<ZDOID, Stop> _stops = new();
    /// <summary>
    /// Retry list of animals still to be stopped, capped at 512 entries; each entry keeps the
    /// record and the follow name it may clear.
    /// </summary>
    readonly Dictionary<ZDOID, (ZDO record, string name)> _cleanup = new();
    /// <summary>
    /// Shared scratch list, so that dictionary entries are removed only after enumeration has
    /// finished.
    /// </summary>
    readonly List<ZDOID> _expired = new();
    readonly TameTravelFollowing _following;
    readonly IPlayerPresence _presence;
    readonly ManualLogSource _log;

    internal TameTravelStops(ObjectTransferAuthority authority, TameTravelFollowing following,
        IPlayerPresence presence, ManualLogSource log)
    {
        _authority = authority;
        _following = following;
        _presence = presence;
        _log = log;
    }

    /// <summary>
    /// Reports the peer that held the record before the lease as its destination.
    /// </summary>
    sealed class StopLease : OwnershipLease
    {
        public override ZNetPeer DestinationPeer => PreviousPeer;
    }

    sealed class Stop
    {
        internal OwnershipLease Lease = null!;
        internal float Started, ResetAt;
        internal bool Reset, Complete;
        internal string Name = "";
        /// <summary>
        /// One entry per remote peer asked to reset its client instance, paired with the expiry
        /// value the authority returned for that request.
        /// </summary>
        internal readonly List<(ZNetPeer peer, float expiry)> Echoes = new();
    }

    internal bool Contains(ZDOID id) => _stops.ContainsKey(id);

    /// <summary>
    /// When the list is full, new animals are silently dropped, but an animal already queued may
    /// still be updated with a new name.
    /// </summary>
    internal void QueueCleanup(ZDO animal, string name, float now)
    {
        if (_cleanup.Count >= 512 && !_cleanup.ContainsKey(animal.m_uid)) return;
        _cleanup[animal.m_uid] = (animal, name);
        TryStop(animal, name, now);
    }

    /// <summary>
    /// Returns true only when a stop already exists for the animal, carries the same name and has
    /// completed; that call also removes it. Starting a stop returns false, so callers must call
    /// again after Tick finishes. Example: the first call adds a Stop and returns false, Tick later
    /// marks it Complete, and the next call with the same name returns true.
    /// </summary>
    internal bool TryStop(ZDO animal, string name, float now)
    {
        if (_stops.TryGetValue(animal.m_uid, out var existing))
        {
            if (existing.Name != name) return false;
            if (!existing.Complete) return false;
            _stops.Remove(animal.m_uid);
            return true;
        }
        var follow = animal.GetString(ZDOVars.s_follow, "");
        // Refuses when the animal follows someone else (an empty follow value counts as ours) or
        // when 64 stops are already tracked.
        if (follow.Length != 0 && follow != name || _stops.Count >= 64) return false;
        var lease = _following.TakeForStop(animal.m_uid);
        if (lease is null)
        {
            // Without a handed-over lease, refuses if the authority already holds this animal,
            // which keeps two leases off one record.
            if (_authority.Contains(animal.m_uid)) return false;
            lease = new StopLease { Id = animal.m_uid, Record = animal, FollowControl = true };
            if (!_authority.Acquire(lease, now, true)) return false;
        }
        // A lease still draining its previous owner keeps that phase; Tick moves it to Checking
        // once the drain finishes.
        if (lease.Phase != OwnershipPhase.Draining) lease.Phase = OwnershipPhase.Checking;
        _stops.Add(animal.m_uid, new Stop { Lease = lease, Name = name, Started = now });
        return false;
    }

    internal void Tick(float now)
    {
        _expired.Clear();
        foreach (var pair in _stops)
        {
            var stop = pair.Value;
            var lease = stop.Lease;
            if (stop.Complete)
            {
                // Completed stops are kept 15 seconds after completion so that TryStop can report
                // them, and are then dropped.
                if (now - stop.ResetAt > 15f) _expired.Add(pair.Key);
                continue;
            }
            // A record that is no longer valid, or has been replaced under the same id, ends the
            // stop without restoring the owner.
            if (!lease.Record.IsValid() || ZDOMan.instance.GetZDO(pair.Key) != lease.Record)
            {
                _authority.Release(pair.Key, restoreOwner: false, fullSync: false);
                _expired.Add(pair.Key);
                continue;
            }
            // Twelve seconds after the start, measured from Started rather than from the reset,
            // the stop is abandoned whatever stage it reached.
            if (now - stop.Started > 12f)
            {
                DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Command,
                    "Stay for " + stop.Name + " could not be confirmed; client refresh or ownership drain timed out.",
                    ("animal", pair.Key), ("stage", stop.Reset ? "client_refresh" : "owner_drain"),
                    level: LogLevel.Warning);
                _authority.Release(pair.Key, restoreOwner: false, fullSync: false);
                _expired.Add(pair.Key);
                continue;
            }
            if (lease.Phase == OwnershipPhase.Draining)
            {
                // The drain is waited for only while the previous owner is still among the ready
                // peers; if that peer has gone, the lease moves straight to Checking.
                bool peerReady = false;
                foreach (var peer in _presence.Peers)
                    if (ReferenceEquals(peer, lease.PreviousPeer) && peer.IsReady()) { peerReady = true; break; }
                if (peerReady && (!_authority.Echoed(lease.Barrier) || !lease.SourceStateObserved))
                {
                    if (!_authority.Echoed(lease.Barrier)) continue;
                    // A zero SourceEchoTime is treated as unset; after the barrier echo, source
                    // state is requested on every tick once two seconds have passed, until
                    // SourceStateObserved is set.
                    if (lease.SourceEchoTime == 0f) lease.SourceEchoTime = now;
                    if (now - lease.SourceEchoTime < 2f) continue;
                    _authority.RequestSourceState(lease, now);
                    continue;
                }
                lease.Phase = OwnershipPhase.Checking;
            }
            if (!stop.Reset)
            {
                var currentFollow = lease.Record.GetString(ZDOVars.s_follow, "");
                // If the animal has meanwhile started following another name, the stop is given up
                // rather than clearing that player's follow.
                if (currentFollow.Length != 0 && currentFollow != stop.Name)
                {
                    _authority.Release(pair.Key, restoreOwner: false, fullSync: false);
                    _expired.Add(pair.Key);
                    continue;
                }
                // When ClearLive returns false, the clear is tried again on the next tick.
                if (!TameTravelFollowState.ClearLive(lease.Record)) continue;
                // Every ready peer except the server's own session is asked to reset its copy, and
                // the returned expiry is stored for the echo check below.
                foreach (var peer in _presence.Peers)
                    if (peer.IsReady() && peer.m_uid != ZDOMan.GetSessionID())
                        stop.Echoes.Add((peer, _authority.ResetClientInstance(peer, lease, now)));
                stop.Reset = true;
                stop.ResetAt = now;
            }
            // Completion needs at least half a second since the reset, plus an echo from every
            // peer that is still ready; peers that have left are skipped.
            bool complete = now - stop.ResetAt >= 0.5f;
            foreach (var echo in stop.Echoes)
            {
                bool peerReady = false;
                foreach (var peer in _presence.Peers)
                    if (ReferenceEquals(peer, echo.peer) && peer.IsReady()) { peerReady = true; break; }
                if (!peerReady || _authority.Echoed(echo.expiry)) continue;
                complete = false;
                break;
            }
            // The follow value must also still be empty, so a follow set again after the reset
            // keeps the stop open until it is cleared or the 12 second timeout hits.
            if (complete && lease.Record.GetString(ZDOVars.s_follow, "").Length == 0)
            {
                TameTravelFollowState.Forget(lease.Record);
                _authority.Release(pair.Key, restoreOwner: false, fullSync: false);
                stop.Complete = true;
                // ResetAt is reset here so the 15 second retention counts from completion.
                stop.ResetAt = now;
                DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Command,
                    "Cleared native following for " + stop.Name + ".", ("animal", pair.Key),
                    ("client_caches", stop.Echoes.Count), level: LogLevel.Info);
            }
        }
        // Removal waits until after the loop, because a Dictionary cannot be changed while it is
        // being enumerated.
        foreach (var expired in _expired) _stops.Remove(expired);
        _expired.Clear();
        // A cleanup entry is dropped when its record is gone or replaced, when the animal now
        // follows a different name, or when TryStop reports a completed stop. Otherwise TryStop
        // either starts a stop or keeps waiting on the current one.
        foreach (var pair in _cleanup)
        {
            var animal = pair.Value.record;
            if (!animal.IsValid() || ZDOMan.instance.GetZDO(pair.Key) != animal ||
                animal.GetString(ZDOVars.s_follow, "").Length != 0 &&
                animal.GetString(ZDOVars.s_follow, "") != pair.Value.name ||
                TryStop(animal, pair.Value.name, now)) _expired.Add(pair.Key);
        }
        foreach (var expired in _expired) _cleanup.Remove(expired);
    }

    /// <summary>
    /// Forces a clear on every unfinished stop and every queued cleanup, then empties both tables;
    /// completed stops need no further work.
    /// </summary>
    internal void ClearPendingForShutdown()
    {
        foreach (var stop in _stops.Values)
            if (!stop.Complete) ClearForShutdown(stop.Lease.Record, stop.Name);
        foreach (var cleanup in _cleanup.Values) ClearForShutdown(cleanup.record, cleanup.name);
        _stops.Clear();
        _cleanup.Clear();
    }

    /// <summary>
    /// Clears synchronously with no echo wait: it stops server-side following, drops any lease,
    /// takes ownership for the server session and clears the live state immediately. It then
    /// briefly acquires a fresh lease only to send client resets, force-sends the record, and
    /// finally sets the owner to 0. A record that was replaced, or that now follows another name,
    /// is left untouched.
    /// </summary>
    internal void ClearForShutdown(ZDO animal, string name)
    {
        if (!animal.IsValid() || ZDOMan.instance.GetZDO(animal.m_uid) != animal) return;
        var follow = animal.GetString(ZDOVars.s_follow, "");
        if (follow.Length != 0 && follow != name) return;
        _following.Stop(animal.m_uid, "session_ended", false);
        _authority.Release(animal.m_uid, restoreOwner: false, fullSync: false);
        animal.SetOwner(ZDOMan.GetSessionID());
        TameTravelFollowState.ClearLive(animal, immediate: true);
        var lease = new StopLease { Id = animal.m_uid, Record = animal, FollowControl = true };
        if (_authority.Acquire(lease, Time.unscaledTime, true))
        {
            foreach (var peer in _presence.Peers)
                if (peer.IsReady() && peer.m_uid != ZDOMan.GetSessionID())
                    _authority.ResetClientInstance(peer, lease, Time.unscaledTime);
            _authority.Release(animal.m_uid, restoreOwner: false, fullSync: false);
        }
        ZDOMan.instance.ForceSendZDO(animal.m_uid);
        animal.SetOwner(0);
    }
}
