/*
 * Tracks a per-peer snapshot of player activity and turns changes into a bounded queue of samples
 * for Debug logging. Capture runs at most once per 0.5 s. It compares each peer with its stored
 * copy by session and state revision, queues changed or vanished peers, and counts transitions.
 * Drain hands out a limited number of queued samples. PlayerActivityDiagnostics writes at most one
 * summary per 60-second budget window, followed by per-actor detail lines. Stored and queued views
 * are new objects built by Copy, separate from the instances the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeimKit.Shared.Players.Models;

namespace HeimKit.Shared.Players;

public sealed class ActivitySamples
{
	private readonly Dictionary<long, PlayerActivityView> _seen = [];
	private readonly Dictionary<long, PlayerActivityView> _pending = [];
	private float _last = float.NegativeInfinity;
	public long TransitionsInterval { get; private set; }
	public long ReplacedPendingInterval { get; private set; }
	public int Pending => _pending.Count;

	public void Capture(float now, IEnumerable<PlayerActivityView> players)
	{
		// Calls within 0.5 s of the last accepted one are ignored; an earlier time means the clock
		// restarted, so all state is dropped first.
		if (now >= _last && now - _last < 0.5f) return;
		if (now < _last) Reset();
		_last = now;
		HashSet<long> peers = [];
		foreach (var current in players.Take(4096))
		{
			peers.Add(current.Peer);
			if (!_seen.TryGetValue(current.Peer, out var prior) || prior.Session != current.Session || prior.StateRevision != current.StateRevision)
			{
				// A new session counts as one transition; otherwise the revision gap counts, at
				// least 1, so revision 3 to 7 adds 4. A first sighting adds nothing but is still
				// queued.
				if (prior is not null) TransitionsInterval += prior.Session != current.Session ? 1 : Math.Max(1, current.StateRevision - prior.StateRevision);
				Queue(current);
			}
			_seen[current.Peer] = Copy(current);
		}
		// ToArray is needed because _seen is modified inside the loop.
		foreach (var peer in _seen.Keys.Where(peer => !peers.Contains(peer)).ToArray())
		{
			var prior = _seen[peer];
			// This changes the stored copy, not a caller object, turning it into a disconnect
			// sample before it is removed.
			prior.ObservedAt = now; prior.Known = false; prior.Alive = false; prior.Idle = false;
			prior.Reason = "disconnected_or_outside_observed_scope";
			TransitionsInterval++; Queue(prior); _seen.Remove(peer);
		}
	}

	private void Queue(PlayerActivityView current)
	{
		// A newer state for an already queued peer overwrites the old one and is counted as
		// replaced.
		if (_pending.ContainsKey(current.Peer)) ReplacedPendingInterval++;
		if (_pending.Count < 4096 || _pending.ContainsKey(current.Peer)) { _pending[current.Peer] = Copy(current); return; }
		// When the queue holds 4096 entries and this peer is not among them, the state is
		// discarded but still counted in the replaced counter.
		ReplacedPendingInterval++;
	}

	public IReadOnlyList<PlayerActivityView> Drain(int maximum)
	{
		var selected = _pending.Values
			.OrderBy(p => p.Known).ThenByDescending(p => p.Idle)
			.Take(maximum).ToList();
		foreach (var item in selected) _pending.Remove(item.Peer);
		return selected;
	}

	public void IntervalReported() { TransitionsInterval = 0; ReplacedPendingInterval = 0; }
	public void Reset() { _seen.Clear(); _pending.Clear(); _last = float.NegativeInfinity; IntervalReported(); }
	private static PlayerActivityView Copy(PlayerActivityView p) => new() { Peer = p.Peer, Name = p.Name,
		Session = p.Session, StateRevision = p.StateRevision, Known = p.Known, Alive = p.Alive, InBed = p.InBed, Idle = p.Idle,
		ObservedAt = p.ObservedAt, Reason = p.Reason, LastSignal = p.LastSignal, LastActivityAt = p.LastActivityAt, Recovery = p.Recovery,
		GraceRemaining = p.GraceRemaining, IdleSeconds = p.IdleSeconds };
}

public sealed class ObservationCounters
{
	private readonly Dictionary<string, long> _counts = [];
	public void Hit(string key) => Add(key, 1);
	public void Add(string key, long amount) { _counts.TryGetValue(key, out var value); _counts[key] = value + amount; }
	public long Get(string key) => _counts.TryGetValue(key, out var value) ? value : 0;
	public string Format() => _counts.Count == 0 ? "none_observed" : string.Join(",", _counts.OrderBy(p => p.Key).Select(p => p.Key + ":" + p.Value));
}

public sealed class PlayerActivityDiagnostics
{
	private readonly BepInEx.Logging.ManualLogSource _log;
	private readonly Func<bool> _enabled;
	private readonly ActivitySamples _samples = new();
	private readonly DiagnosticBudget _budget = new();
	public PlayerActivityDiagnostics(BepInEx.Logging.ManualLogSource log, Func<bool> enabled)
	{ _log = log; _enabled = enabled; }
	public void Players(float now, IEnumerable<PlayerActivityView> players)
	{
		// When disabled or gated by server inactivity, all samples are cleared so old transitions
		// are not reported once logging resumes.
		if (!_enabled() || !DiagnosticLog.ServerActivity.Allowed) { Reset(); return; }
		_samples.Capture(now, players);
		// At most one summary per 60 s, and refused attempts are not counted as omitted; Capture
		// has already run, so state keeps being tracked between reports.
		if (!_budget.Reserve(now, "PLAYERS", 1, countOmitted: false)) return;
		var actors = _samples.Drain(6);
		// With nothing queued no summary is written, though this window's budget slot is already
		// used.
		if (actors.Count == 0) return;
		DiagnosticLog.Write(_log, "PlayerActivity", DiagnosticEvent.Summary, "Player activity observations changed", [
			("transitions_interval", _samples.TransitionsInterval),
			("pending_states_replaced_interval", _samples.ReplacedPendingInterval),
			("pending_states_now", _samples.Pending),
			("actor_samples_interval", actors.Count)], level: BepInEx.Logging.LogLevel.Debug);
		// Counters are zeroed only after a summary has reported them.
		_samples.IntervalReported();
		// Summary values are interval-scoped; per-actor lines identify the transition.
		foreach (var actor in actors)
			DiagnosticLog.Write(_log, "PlayerActivity", DiagnosticEvent.Detail, actor.Reason, [
				("peer", actor.Peer), ("session", actor.Session), ("state_revision", actor.StateRevision),
				("known", actor.Known), ("alive", actor.Alive), ("in_bed", actor.InBed), ("inferred_idle", actor.Idle),
				("idle_observed_s", actor.IdleSeconds), ("last_observed_signal", actor.LastSignal), ("grace_remaining_s_at_sample", actor.GraceRemaining),
				("state_sample_age_s", Math.Max(0, now - actor.ObservedAt)), ("recovery", actor.Recovery)], level: BepInEx.Logging.LogLevel.Debug);
	}
	public void Reset() => _samples.Reset();
}
