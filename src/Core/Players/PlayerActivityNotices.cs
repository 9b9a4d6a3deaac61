/*
 * Announces at Info level when players enter or leave AFK status. Observe compares the current
 * player list against _idle, which remembers each AFK peer's session and name. Entries that no
 * longer qualify are removed with a reason, then newly qualifying players are added and announced.
 * Reset announces every remembered player as leaving, with a reason given by the caller, and
 * forgets them all.
 */
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HeimKit.Core.Players;
public sealed class PlayerActivityNotices
{
    private readonly ManualLogSource _logger; private readonly Dictionary<long,(long Session,string Name)> _idle = new Dictionary<long,(long,string)>();
    public PlayerActivityNotices(ManualLogSource logger) { _logger=logger; }
    private readonly Dictionary<long,PlayerActivityView> _current = new Dictionary<long,PlayerActivityView>();
    private readonly List<KeyValuePair<long,(long Session,string Name)>> _prior = new List<KeyValuePair<long,(long,string)>>();
    public void Observe(IReadOnlyList<PlayerActivityView> players, int? joinedCount)
    {
        var current = _current; current.Clear(); int observed = Math.Min(4096, players.Count);
        // Only the first 4096 views are used, and the first view for a duplicated peer wins.
        for (int i=0;i<observed;i++) { var p=players[i]; if (!current.ContainsKey(p.Peer)) current.Add(p.Peer,p); }
        int afk=0; foreach (var p in current.Values) if (p.Known && p.Alive && p.Idle) afk++;
        // _idle is copied into _prior because entries are removed from _idle inside the loop.
        var prior=_prior; prior.Clear(); foreach (var old in _idle) prior.Add(old);
        foreach (var old in prior)
        {
            current.TryGetValue(old.Key,out var view); if (view != null && view.Session==old.Value.Session && view.Known && view.Alive && view.Idle) continue; _idle.Remove(old.Key);
            // The conditions are checked in order, so the first match gives the reason; a dead
            // player in bed reports "player died".
            var why = view == null ? "disconnected or no longer observed" : view.Session != old.Value.Session ? "player session changed" : !view.Known ? "player data unavailable" : !view.Alive ? "player died" : view.InBed ? "entered a bed" : view.Reason == "join_or_observation_grace" ? "activity tracking restarted" : "activity detected";
            Write(old.Key, old.Value.Name, "left AFK status (" + why + ")", afk, joinedCount);
        }
        // The stored session and name are refreshed on every pass, but only peers that were not
        // already tracked get a "became AFK" notice.
        foreach (var p in current.Values) if (p.Known && p.Alive && p.Idle) { bool first=!_idle.ContainsKey(p.Peer); _idle[p.Peer]=(p.Session,p.Name); if (first) Write(p.Peer,p.Name,"became AFK",afk,joinedCount); }
    }
    public void Reset(string reason, int? joinedCount)
    {
        var prior = _prior; prior.Clear(); foreach (var old in _idle) prior.Add(old);
        // A joined count of 0 reports zero current AFK players; any other value, including null,
        // makes Write show the count as unavailable.
        _idle.Clear(); foreach (var old in prior) Write(old.Key, old.Value.Name, "left AFK status (" + reason + ")", joinedCount == 0 ? 0 : (int?)null, joinedCount);
    }
    private void Write(long peer, string name, string transition, int? count, int? joinedCount)
    {
        // Names are cut to 128 characters and control characters become spaces; quotes are escaped
        // on the next line, and an empty result falls back to the peer number.
        name = new string((name ?? "").Take(128).Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        var actor = name.Length == 0 ? "Peer " + peer : "Player \"" + name.Replace("\"", "\\\"") + "\" (peer " + peer + ")";
        var currently = count.HasValue ? count.Value + (joinedCount.HasValue ? " of " + joinedCount.Value + " joined" : "; joined count unavailable") : "unavailable (tracking stopped)";
        DiagnosticLog.Write(_logger, "PlayerActivity", actor + " " + transition + ". Current AFK players: " + currently + ".", LogLevel.Info);
    }
}
