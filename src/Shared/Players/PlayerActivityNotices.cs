/*
 * Writes Info-level notices when a player becomes AFK or stops being AFK, keyed by peer. Each
 * Observe call first checks every tracked AFK peer, with its session, against the latest view of
 * that peer. Departures are announced with a reason before any new AFK players. Reset announces
 * every tracked peer as leaving, with a reason chosen by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HeimKit.Shared.Players.Models;

namespace HeimKit.Shared.Players;

public sealed class PlayerActivityNotices
{
	private readonly ManualLogSource _logger;
	private readonly Dictionary<long, (long Session, string Name)> _idle = [];

	public PlayerActivityNotices(ManualLogSource logger) => _logger = logger;

	public void Observe(IReadOnlyList<PlayerActivityView> players, int? joinedCount)
	{
		var latest = new Dictionary<long, PlayerActivityView>();
		foreach (var player in players.Take(4096))
			if (!latest.ContainsKey(player.Peer)) latest.Add(player.Peer, player);
		// The count is taken before both loops, so every notice from one call reports the same
		// total.
		var count = latest.Values.Count(player => player.Known && player.Alive && player.Idle);
		foreach (var entry in _idle.ToArray())
		{
			latest.TryGetValue(entry.Key, out var current);
			if (current is not null && current.Session == entry.Value.Session && current.Known && current.Alive && current.Idle)
				continue;
			_idle.Remove(entry.Key);
			// The first matching condition picks the reason, so a dead player in a bed reports
			// "player died".
			var reason =
				current is null ? "disconnected or no longer observed" :
				current.Session != entry.Value.Session ? "player session changed" :
				!current.Known ? "player data unavailable" :
				!current.Alive ? "player died" :
				current.InBed ? "entered a bed" :
				current.Reason == "join_or_observation_grace" ? "activity tracking restarted" :
				"activity detected";
			Write(entry.Key, entry.Value.Name, $"left AFK status ({reason})", count, joinedCount);
		}
		foreach (var current in latest.Values)
		{
			if (!current.Known || !current.Alive || !current.Idle) continue;
			var changed = !_idle.ContainsKey(current.Peer);
			// The stored session is refreshed on every call, but only a peer that was not tracked
			// yet produces "became AFK".
			_idle[current.Peer] = (current.Session, current.Name);
			if (changed) Write(current.Peer, current.Name, "became AFK", count, joinedCount);
		}
	}

	public void Reset(string reason, int? joinedCount)
	{
		var states = _idle.ToArray();
		_idle.Clear();
		// The count is 0 when joinedCount is 0 and null otherwise, which prints "unavailable
		// (tracking stopped)".
		foreach (var state in states) Write(state.Key, state.Value.Name, $"left AFK status ({reason})", joinedCount == 0 ? 0 : null, joinedCount);
	}

	private void Write(long peer, string name, string transition, int? count, int? joinedCount)
	{
		// Keeps at most 128 characters, turns control characters into spaces and trims; an empty
		// result falls back to "Peer <id>".
		name = new string((name ?? "").Take(128).Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
		var actor = name.Length == 0 ? "Peer " + peer : "Player \"" + name.Replace("\"", "\\\"") + "\" (peer " + peer + ")";
		var detail = count is null
			? "unavailable (tracking stopped)"
			: count + (joinedCount is null ? "; joined count unavailable" : " of " + joinedCount + " joined");
		DiagnosticLog.Write(_logger, "PlayerActivity", DiagnosticEvent.Lifecycle,
			actor + " " + transition + ". Current AFK players: " + detail + ".");
	}
}
