/*
 * Stops a tame's native following in stages and reports success only after the stop has settled.
 * TryStop registers a Stop that holds an ownership lease, either handed over by
 * TameTravelFollowing or newly acquired. Tick then waits for the previous owner to drain, clears
 * the follow state, resets each ready remote client's instance and waits for their barrier echoes
 * before marking the stop complete. Callers poll TryStop, and QueueCleanup keeps retrying from
 * Tick until a stop completes. ClearPendingForShutdown forces the final state for anything still
 * pending.
 */
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using System.Collections.Generic;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

/// <summary>Waits for the previous owner to settle, releases follow ownership, and accepts a fresh client state before reporting success.</summary>
internal sealed class TameTravelStops
{
   /// <summary>
   /// The lease's destination peer is the peer that owned the animal before acquisition.
   /// </summary>
   private sealed class StopLease : OwnershipLease { public override ZNetPeer DestinationPeer => PreviousPeer; }
   private sealed class Stop
   {
      internal OwnershipLease Lease;
      internal float Started, ResetAt;
      /// <summary>
      /// Reset is set once the follow state is cleared and client resets are sent, and Complete
      /// once echoes settle. ResetAt holds the time of whichever happened last, which drives the
      /// 0.5 s echo delay and the 15 s expiry.
      /// </summary>
      internal bool Reset, Complete;
      internal string Name = "";
      /// <summary>
      /// Holds one barrier per remote peer that was reset; peers that have since disconnected are
      /// skipped when echoes are checked.
      /// </summary>
      internal readonly List<(ZNetPeer Peer, float Barrier)> Echoes = new List<(ZNetPeer, float)>();
   }
   private readonly ObjectTransferAuthority _authority;
   private readonly TameTravelFollowing _following;
   private readonly IPlayerPresence _presence;
   private readonly ManualLogSource _log;
   private readonly Dictionary<ZDOID, Stop> _stops = new();
   /// <summary>
   /// Animals whose stop must be retried from Tick until it completes, capped at 512 distinct ids.
   /// </summary>
   private readonly Dictionary<ZDOID, (ZDO Record, string Name)> _cleanup = new();
   /// <summary>
   /// Scratch list reused by both removal passes in Tick, because the dictionaries cannot change
   /// while they are enumerated.
   /// </summary>
   private readonly List<ZDOID> _expired = new();
   internal TameTravelStops(ObjectTransferAuthority authority, TameTravelFollowing following, IPlayerPresence presence, ManualLogSource log)
   {
      _authority = authority; _following = following; _presence = presence; _log = log;
   }
   internal bool Contains(ZDOID id) => _stops.ContainsKey(id);
   internal void QueueCleanup(ZDO animal, string name, float now)
   {
      // A full queue drops new animals but still refreshes entries that are already queued.
      if (_cleanup.Count >= 512 && !_cleanup.ContainsKey(animal.m_uid)) return;
      _cleanup[animal.m_uid] = (animal, name); TryStop(animal, name, now);
   }
   /// <summary>
   /// Returns true only when it finds a completed stop with the same name, removing it; any call
   /// that starts a stop or finds an unfinished one returns false.
   /// </summary>
   internal bool TryStop(ZDO animal, string name, float now)
   {
      if (_stops.TryGetValue(animal.m_uid, out Stop existing))
      {
         // A different name also returns false, so one caller cannot consume another caller's
         // stop.
         if (existing.Name != name || !existing.Complete) return false;
         _stops.Remove(animal.m_uid); return true;
      }
      string follow = animal.GetString(ZDOVars.s_follow, "");
      // Animals following someone else are left untouched, and at most 64 stops run at once.
      if ((follow.Length != 0 && follow != name) || _stops.Count >= 64) return false;
      // Uses the lease the following feature already holds, otherwise acquires a fresh one unless
      // the authority already tracks this animal.
      OwnershipLease? lease = _following.TakeForStop(animal.m_uid);
      if (lease == null)
      {
         if (_authority.Contains(animal.m_uid)) return false;
         lease = new StopLease { Id = animal.m_uid, Record = animal, FollowControl = true };
         if (!_authority.Acquire(lease, now, true)) return false;
      }
      // Draining is kept so Tick drains the previous owner before clearing follow
      // state.
      if (lease.Phase != OwnershipLease.Draining) lease.Phase = 1;
      _stops.Add(animal.m_uid, new Stop { Lease = lease, Name = name, Started = now });
      return false;
   }
   internal void Tick(float now)
   {
      _expired.Clear();
      foreach (KeyValuePair<ZDOID, Stop> row in _stops)
      {
         Stop stop = row.Value; OwnershipLease lease = stop.Lease;
         // Completed entries remain for 15 s after completion so a polling caller can still
         // collect the result.
         if (stop.Complete) { if (now - stop.ResetAt > 15f) _expired.Add(row.Key); continue; }
         // The record was destroyed or replaced under the same id, so the lease is dropped.
         if (!lease.Record.IsValid() || ZDOMan.instance.GetZDO(row.Key) != lease.Record) { _authority.Release(row.Key); _expired.Add(row.Key); continue; }
         // If either stage runs longer than 12 s after TryStop, the stop is abandoned with a
         // warning and ownership is released.
         if (now - stop.Started > 12f) { DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Command, "Stay for " + stop.Name + " could not be confirmed; client refresh or ownership drain timed out.", new (string, object)[] { ("animal", row.Key), ("stage", stop.Reset ? "client_refresh" : "owner_drain") }, LogLevel.Warning, false, null); _authority.Release(row.Key); _expired.Add(row.Key); continue; }
         // While the previous owner is connected, waits for its barrier echo, then 2 s more, then
         // requests its state each tick until it is observed. A departed owner skips draining.
         if (lease.Phase == OwnershipLease.Draining)
         {
            bool previousPeerReady = false;
            foreach (ZNetPeer peer in _presence.Peers) if (peer == lease.PreviousPeer && peer.IsReady()) { previousPeerReady = true; break; }
            if (previousPeerReady && (!_authority.Echoed(lease.Barrier) || !lease.SourceStateObserved))
            {
               if (!_authority.Echoed(lease.Barrier)) continue;
               if (lease.SourceEchoTime == 0f) lease.SourceEchoTime = now;
               if (now - lease.SourceEchoTime < 2f) continue;
               _authority.RequestSourceState(lease, now); continue;
            }
            lease.Phase = 1;
         }
         if (!stop.Reset)
         {
            string follow = lease.Record.GetString(ZDOVars.s_follow, "");
            if (follow.Length != 0 && follow != stop.Name)
            {
               _authority.Release(row.Key);
               _expired.Add(row.Key);
               continue;
            }
            // A failed ClearLive leaves Reset false, so the clear is retried on the next tick.
            if (!TameTravelFollowState.ClearLive(lease.Record, false)) continue;
            // The host's own session is excluded, and each remote reset returns a barrier whose
            // echo confirms that client refreshed.
            foreach (ZNetPeer peer in _presence.Peers)
               if (peer.IsReady() && peer.m_uid != ZDOMan.GetSessionID())
                  stop.Echoes.Add((peer, _authority.ResetClientInstance(peer, lease, now)));
            stop.Reset = true; stop.ResetAt = now;
         }
         // Example: with a reset at 10.0 s, a check at 10.3 s fails regardless of echoes; at 10.6
         // s it passes if every still-ready peer has echoed.
         bool echoed = now - stop.ResetAt >= 0.5f;
         foreach ((ZNetPeer peer, float barrier) in stop.Echoes)
         {
            bool live = false;
            foreach (ZNetPeer current in _presence.Peers) if (current == peer && current.IsReady()) { live = true; break; }
            if (live && !_authority.Echoed(barrier)) { echoed = false; break; }
         }
         // Completion also requires an empty follow string, so a follow set again after clearing
         // keeps the stop waiting until the 12 s timeout.
         if (echoed && lease.Record.GetString(ZDOVars.s_follow, "").Length == 0)
         {
            TameTravelFollowState.Forget(lease.Record); _authority.Release(row.Key); stop.Complete = true; stop.ResetAt = now;
            DiagnosticLog.Write(_log, "TameTravel", TameTravelLogTopics.Command, "Cleared native following for " + stop.Name + ".", new (string, object)[] { ("animal", row.Key), ("client_caches", stop.Echoes.Count) }, LogLevel.Info, false, null);
         }
      }
      foreach (ZDOID id in _expired) _stops.Remove(id);
      _expired.Clear();
      // Queued entries are dropped when their record is gone, when they now follow someone else or
      // when TryStop reports completion. This call also starts stops that were refused earlier,
      // for example while 64 were running.
      foreach (KeyValuePair<ZDOID, (ZDO Record, string Name)> row in _cleanup)
      {
         ZDO record = row.Value.Record;
         if (!record.IsValid() || ZDOMan.instance.GetZDO(row.Key) != record
            || (record.GetString(ZDOVars.s_follow, "").Length != 0 && record.GetString(ZDOVars.s_follow, "") != row.Value.Name)
            || TryStop(record, row.Value.Name, now)) _expired.Add(row.Key);
      }
      foreach (ZDOID id in _expired) _cleanup.Remove(id);
   }
   /// <summary>
   /// Only unfinished stops are forced, since completed ones have already cleared following.
   /// </summary>
   internal void ClearPendingForShutdown()
   {
      foreach (Stop stop in _stops.Values) if (!stop.Complete) ClearForShutdown(stop.Lease.Record, stop.Name);
      foreach ((ZDO Record, string Name) in _cleanup.Values) ClearForShutdown(Record, Name);
      _stops.Clear(); _cleanup.Clear();
   }
   internal void ClearForShutdown(ZDO animal, string name)
   {
      if (!animal.IsValid() || ZDOMan.instance.GetZDO(animal.m_uid) != animal) return;
      string follow = animal.GetString(ZDOVars.s_follow, "");
      if (follow.Length != 0 && follow != name) return;
      _following.Stop(animal.m_uid, "session_ended", false); _authority.Release(animal.m_uid);
      // This session takes ownership before the forced clear; after the record is sent, ownership
      // is set to no owner.
      animal.SetOwner(ZDOMan.GetSessionID()); TameTravelFollowState.ClearLive(animal, true);
      StopLease shutdown = new() { Id = animal.m_uid, Record = animal, FollowControl = true };
      // The temporary lease only carries the client resets; if it cannot be acquired, the cleared
      // record is still sent.
      if (_authority.Acquire(shutdown, Time.unscaledTime, true))
      {
         foreach (ZNetPeer peer in _presence.Peers) if (peer.IsReady() && peer.m_uid != ZDOMan.GetSessionID()) _authority.ResetClientInstance(peer, shutdown, Time.unscaledTime);
         _authority.Release(animal.m_uid);
      }
      ZDOMan.instance.ForceSendZDO(animal.m_uid); animal.SetOwner(0);
   }
}
