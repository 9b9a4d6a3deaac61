/*
 * Tracks player activity views between captures and queues a copy of a view whenever its session
 * or state revision changes or its peer disappears, so that a bounded drain can pick it up.
 * Capture keeps the last view per peer in one map. Changes go into a pending map keyed by peer, so
 * only a peer's latest change waits. Drain takes pending views in priority order and removes them.
 * The interval counters accumulate until IntervalReported clears them.
 */
namespace HeimKit.Core.Players;

using System;
using System.Collections.Generic;
using HeimKit.Core.Players.Models;

/// <summary>Bounded player activity transition transport.</summary>
public sealed class ActivitySamples
{
    private readonly Dictionary<long, PlayerActivityView> _seen = new();
    private readonly Dictionary<long, PlayerActivityView> _pending = new();
    private readonly HashSet<long> _peers = new();
    private readonly List<long> _departed = new();
    private readonly List<PlayerActivityView> _chosen = new();
    private readonly List<PlayerActivityView> _ordered = new();
    /// <summary>
    /// Negative infinity lets the first Capture pass the half-second throttle, and Reset puts it
    /// back.
    /// </summary>
    private float _last = float.NegativeInfinity;
    /// <summary>Transitions since last report.</summary>
    public long TransitionsInterval { get; private set; }
    /// <summary>Transitions replacing a still-pending peer.</summary>
    public long ReplacedPendingInterval { get; private set; }
    /// <summary>Current pending count.</summary>
    public int Pending => _pending.Count;

    public void Capture(float now, IEnumerable<PlayerActivityView> players)
    {
        // Captures closer than 0.5 seconds apart are ignored. A clock that went backwards clears
        // all state instead, so old views are never compared against a new timeline.
        if (now >= _last && now - _last < 0.5f) return;
        if (now < _last) Reset();
        _last = now; _peers.Clear();
        int scanned = 0;
        foreach (var p in players)
        {
            // At most 4096 players are read per capture. Any beyond that are missing from _peers,
            // so peers already seen among them are treated as departed below.
            if (scanned++ >= 4096) break;
            _peers.Add(p.Peer);
            PlayerActivityView old;
            if (!_seen.TryGetValue(p.Peer, out old) || old.Session != p.Session || old.StateRevision != p.StateRevision)
            {
                // A new peer is queued but not counted. A session change counts one transition. A
                // revision change counts the gap, with a minimum of one: revision 5 to 8 adds 3.
                if (old != null) TransitionsInterval += old.Session != p.Session ? 1 : Math.Max(1, p.StateRevision - old.StateRevision);
                Queue(p);
            }
            // Reuses the stored view object when one exists.
            _seen[p.Peer] = Copy(p, old);
        }
        _departed.Clear();
        // Departed peers are gathered first because _seen cannot change while its keys are
        // enumerated.
        foreach (var peer in _seen.Keys) if (!_peers.Contains(peer)) _departed.Add(peer);
        foreach (var peer in _departed)
        {
            var left = _seen[peer];
            left.ObservedAt = now; left.Known = false; left.Alive = false; left.Idle = false; left.Reason = "disconnected_or_outside_observed_scope";
            TransitionsInterval++; Queue(left); _seen.Remove(peer);
        }
    }

    private void Queue(PlayerActivityView current)
    {
        if (_pending.ContainsKey(current.Peer)) ReplacedPendingInterval++;
        // A full queue still accepts updates for peers already in it. A new peer arriving then is
        // dropped and counted as replaced.
        if (_pending.Count < 4096 || _pending.ContainsKey(current.Peer)) _pending[current.Peer] = Copy(current);
        else ReplacedPendingInterval++;
    }

    /// <summary>Bounded priority drain. The list and retained views are reused.</summary>
    public IReadOnlyList<PlayerActivityView> Drain(int maximum)
    {
        var chosen = _chosen; chosen.Clear(); _ordered.Clear();
        foreach (var v in _pending.Values) _ordered.Add(v);
        // A negative maximum drains nothing.
        int count = Math.Min(Math.Max(0, maximum), _ordered.Count);
        for (int phase = 0; phase < 4 && chosen.Count < count; phase++)
            foreach (var v in _ordered)
            {
                // Scores run from 0 to 3: unknown idle, unknown active, known idle, known active,
                // and lower scores are taken first. Departed peers score 1. With maximum 2 and
                // pending views that are known active, departed and known idle, the departed and
                // the known idle views are returned.
                int score = (v.Known ? 2 : 0) + (v.Idle ? 0 : 1);
                if (score == phase) { chosen.Add(v); if (chosen.Count == count) break; }
            }
        // Chosen views leave the pending map but stay in the returned list until the next Drain or
        // Reset clears it.
        foreach (var chosenView in chosen) _pending.Remove(chosenView.Peer);
        return chosen;
    }
    public void IntervalReported() { TransitionsInterval = 0; ReplacedPendingInterval = 0; }
    public void Reset() { _seen.Clear(); _pending.Clear(); _ordered.Clear(); _chosen.Clear(); _last = float.NegativeInfinity; IntervalReported(); }
    private static PlayerActivityView Copy(PlayerActivityView p, PlayerActivityView? output = null)
    {
        output ??= new PlayerActivityView();
        output.Peer = p.Peer; output.Name = p.Name; output.Session = p.Session; output.StateRevision = p.StateRevision; output.Known = p.Known;
        output.Alive = p.Alive; output.InBed = p.InBed; output.Idle = p.Idle; output.ObservedAt = p.ObservedAt; output.Reason = p.Reason;
        output.LastSignal = p.LastSignal; output.LastActivityAt = p.LastActivityAt; output.Recovery = p.Recovery; output.GraceRemaining = p.GraceRemaining;
        output.IdleSeconds = p.IdleSeconds;
        return output;
    }
}
