/*
 * Writes one log line when an unseen peer appears in the joined list, and one when a recorded peer
 * is missing from the connected list. Entries are keyed by peer reference. A known peer whose raw
 * name changes gets its stored name updated without a new log line, and its id stays the one
 * captured at first sight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace HeimKit.Shared.Players;

/// <summary>Incrementally announces joins and departures.</summary>
public sealed class PlayerConnectionNotices
{
    private readonly ManualLogSource _logger;
    /// <summary>
    /// Ready holds the raw name last seen, so a peer whose name is unchanged is skipped cheaply.
    /// </summary>
    private readonly Dictionary<ZNetPeer, (long Id,string Name,string Ready)> _sessions=new();
    private readonly HashSet<ZNetPeer> _present=new();
    private readonly List<ZNetPeer> _departed=new();
    public PlayerConnectionNotices(ManualLogSource logger) => _logger=logger;

    public void Observe(IReadOnlyList<ZNetPeer> connected, IEnumerable<ZNetPeer> joined)
    {
        _present.Clear(); foreach(ZNetPeer peer in connected) _present.Add(peer);
        _departed.Clear();
        foreach(var session in _sessions)
            if(!_present.Contains(session.Key)) _departed.Add(session.Key);
        // Departures are logged and removed before joins are processed, so a peer missing from the
        // connected list is dropped first.
        foreach(ZNetPeer peer in _departed)
        {
            var old=_sessions[peer]; _sessions.Remove(peer);
            Write(old.Id,old.Name,"disconnected");
        }
        foreach(ZNetPeer peer in joined)
        {
            bool known=_sessions.TryGetValue(peer,out var old);
            if(known && old.Ready==peer.m_playerName) continue;
            string name=CleanName(peer.m_playerName);
            // A name that cleans to empty keeps the earlier stored name.
            if(known && name.Length==0) name=old.Name;
            long id=known ? old.Id : peer.m_uid;
            _sessions[peer]=(id,name,peer.m_playerName);
            if(!known) Write(id,name,"connected");
        }
    }

    private static string CleanName(string name)
    {
        // Keeps at most 128 characters, replaces control characters with spaces, then trims.
        string value=new string((name??"").Take(128).Select(c => char.IsControl(c)?' ':c).ToArray()).Trim();
        return value.Length==0 ? "" : value;
    }

    private void Write(long id,string name,string action)
    {
        // An empty name falls back to the peer id. Quotes inside names are escaped with a
        // backslash.
        string identity=name.Length==0 ? "Peer "+id : "Player \""+name.Replace("\"","\\\"")+"\" (peer "+id+")";
        DiagnosticLog.Write(_logger,"PlayerPresence",DiagnosticEvent.Lifecycle,identity+" "+action+".",
            level:LogLevel.Info);
    }
    public void Clear() { _sessions.Clear();_present.Clear();_departed.Clear(); }
}
