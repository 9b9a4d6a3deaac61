/*
 * Tracks per-peer activity snapshots between captures and queues each changed or departed peer for
 * later reporting. Capture runs at most once per half second of the supplied clock. It compares
 * each incoming view with the copy kept in _seen, counts transitions, and queues a copy in
 * _pending keyed by peer, so only the latest change per peer waits. Drain hands out up to a
 * requested number of pending views by priority and removes them. IntervalReported zeroes the two
 * interval counters, and a clock that goes backwards clears all state.
 */
using HeimKit.Core.Players.Models;
using System;
using System.Collections.Generic;

namespace HeimKit.Core.Players;
public sealed class ActivitySamples
{
    private readonly Dictionary<long, PlayerActivityView> _seen = new Dictionary<long, PlayerActivityView>();
    private readonly Dictionary<long, PlayerActivityView> _pending = new Dictionary<long, PlayerActivityView>();
    private readonly HashSet<long> _peers = new HashSet<long>();
    private readonly List<long> _departed = new List<long>();
    private readonly List<PlayerActivityView> _chosen = new List<PlayerActivityView>();
    private readonly List<PlayerActivityView> _ordered = new List<PlayerActivityView>();
    private float _last = float.NegativeInfinity;
    public long TransitionsInterval { get; private set; }
    public long ReplacedPendingInterval { get; private set; }
    public int Pending => _pending.Count;
    public void Capture(float now, IEnumerable<PlayerActivityView> players)
    {
        // Calls less than 0.5 apart are ignored: with _last 10.0, now 10.3 returns early and now
        // 10.5 proceeds. A now smaller than _last means the clock restarted, so everything is
        // reset first.
        if (now >= _last && now - _last < .5f) return; if (now < _last) Reset(); _last = now;
        var peers = _peers; peers.Clear(); int observed = 0;
        foreach (var p in players)
        {
            // At most 4096 views are read per capture. Later ones are never added to peers, so any
            // of them already in _seen are treated as departed below.
            if (observed++ >= 4096) break;
            peers.Add(p.Peer);
            if (!_seen.TryGetValue(p.Peer, out var old) || old.Session != p.Session || old.StateRevision != p.StateRevision)
            {
                // A new session counts as one transition; otherwise the revision gap counts, at
                // least 1, so revision 3 to 7 adds 4. A first sighting (old null) adds nothing but
                // is still queued.
                if (old != null) TransitionsInterval += old.Session != p.Session ? 1 : Math.Max(1, p.StateRevision - old.StateRevision);
                Queue(p);
            }
            _seen[p.Peer] = Copy(p, old);
        }
        // Departed peers are gathered into a separate list first, because _seen cannot be modified
        // while its keys are being enumerated.
        _departed.Clear(); foreach (var peer in _seen.Keys) if (!peers.Contains(peer)) _departed.Add(peer);
        foreach (var peer in _departed)
        {
            var departed = _seen[peer];
            departed.ObservedAt = now; departed.Known = false; departed.Alive = false; departed.Idle = false;
            departed.Reason = "disconnected_or_outside_observed_scope"; TransitionsInterval++; Queue(departed); _seen.Remove(peer);
        }
    }
    /// <summary>
    /// A second change for a peer that is already pending overwrites it and counts as replaced.
    /// Once 4096 peers are pending, a change for a new peer is dropped and also counted as
    /// replaced.
    /// </summary>
    private void Queue(PlayerActivityView current) { if (_pending.ContainsKey(current.Peer)) ReplacedPendingInterval++; if (_pending.Count < 4096 || _pending.ContainsKey(current.Peer)) _pending[current.Peer] = Copy(current); else ReplacedPendingInterval++; }
    public IReadOnlyList<PlayerActivityView> Drain(int maximum)
    {
        var chosen = _chosen; chosen.Clear();
        var ordered = _ordered; ordered.Clear();
        var pending = _pending;
        foreach (var p in pending.Values) ordered.Add(p);
        int limit = Math.Min(Math.Max(0, maximum), ordered.Count);
        // Priority is (Known ? 2 : 0) + (Idle ? 0 : 1): unknown idle 0, unknown active 1, known
        // idle 2, known active 3. Lower values are taken first, in dictionary order within a
        // level, until the limit is reached.
        for (int priority = 0; priority < 4 && chosen.Count < limit; priority++)
            foreach (var p in ordered) if ((p.Known ? 2 : 0)+(p.Idle ? 0 : 1) == priority) { chosen.Add(p); if (chosen.Count == limit) break; }
        // The returned list is the reused _chosen buffer, so the next Drain or Reset clears it;
        // callers must finish with it before then.
        foreach (var p in chosen) pending.Remove(p.Peer); return chosen;
    }
    public void IntervalReported() { TransitionsInterval = 0; ReplacedPendingInterval = 0; }
    public void Reset() { _seen.Clear(); _pending.Clear(); _ordered.Clear(); _chosen.Clear(); _last = float.NegativeInfinity; IntervalReported(); }
    private static PlayerActivityView Copy(PlayerActivityView p, PlayerActivityView output = null)
    {
        if (output == null) output = new PlayerActivityView(); output.Peer = p.Peer; output.Name = p.Name; output.Session = p.Session; output.StateRevision = p.StateRevision;
        output.Known = p.Known; output.Alive = p.Alive; output.InBed = p.InBed; output.Idle = p.Idle; output.ObservedAt = p.ObservedAt; output.Reason = p.Reason;
        output.LastSignal = p.LastSignal; output.LastActivityAt = p.LastActivityAt; output.Recovery = p.Recovery; output.GraceRemaining = p.GraceRemaining; output.IdleSeconds = p.IdleSeconds;
        return output;
    }
}
