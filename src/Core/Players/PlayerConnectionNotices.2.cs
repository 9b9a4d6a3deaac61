/*
 * Writes a log line when a player's session starts or ends, based on repeated snapshots of the
 * connected peers and the peers counted as joined. Observe first ends the session of each tracked
 * peer that is missing from the connected list. It then opens or renames sessions for the joined
 * peers. Each session keeps the peer id, a cleaned name and the raw name it came from.
 * PlayerEquipment, in the same file, turns a character's nine equipped item values into one cached
 * colon-joined string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Players
{
    public sealed class PlayerConnectionNotices
    {
        private readonly ManualLogSource _logger;
        /// <summary>
        /// Maps each tracked peer to its logged id, its cleaned name and the raw name last seen.
        /// The raw name lets an unchanged peer be skipped with a single comparison.
        /// </summary>
        private readonly Dictionary<ZNetPeer, (long id, string name, string original)> _sessions = new Dictionary<ZNetPeer, (long id, string name, string original)>();
        private readonly HashSet<ZNetPeer> _present = new HashSet<ZNetPeer>();
        private readonly List<ZNetPeer> _departed = new List<ZNetPeer>();

        public PlayerConnectionNotices(ManualLogSource logger) { _logger = logger; }

        public void Observe(IReadOnlyList<ZNetPeer> connected, IEnumerable<ZNetPeer> joined)
        {
            _present.Clear();
            foreach (var peer in connected) { _present.Add(peer); }
            _departed.Clear();
            // Departures are collected in a list first, because removing entries from a dictionary
            // while enumerating it throws.
            foreach (var entry in _sessions) { if (!_present.Contains(entry.Key)) { _departed.Add(entry.Key); } }
            foreach (var peer in _departed)
            {
                var (id, name, _) = _sessions[peer];
                _sessions.Remove(peer);
                Write(id, name, "disconnected");
            }
            // Only joined peers open a session, so a peer that is connected but not in the joined
            // set is not logged as connected yet.
            foreach (var peer in joined)
            {
                var known = _sessions.TryGetValue(peer, out var session);
                // A known peer with an unchanged raw name needs no work. A known peer with a new
                // name is updated without writing a second connected line.
                if (known && session.original == peer.m_playerName) { continue; }
                var name = CleanName(peer.m_playerName);
                // An empty cleaned name keeps the name already known for this peer.
                if (known && name.Length == 0) { name = session.name; }
                // The id is fixed at the first join, so after a rename the logs keep the uid the
                // peer had at that first join.
                var id = known ? session.id : peer.m_uid;
                _sessions[peer] = (id, name, peer.m_playerName);
                if (!known) { Write(id, name, "connected"); }
            }
        }

        private static string CleanName(string name)
        {
            // Keeps at most 128 characters, turns control characters into spaces and trims the
            // result. For example, a tab, then Ana, then a newline becomes Ana. A null name
            // becomes empty.
            return new string((name ?? "").Take(128).Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        }

        private void Write(long id, string name, string action)
        {
            // An empty name logs as Peer 42 connected. Otherwise the line reads Player "Ana" (peer
            // 42) connected., with any quote inside the name escaped by a backslash.
            var identity = name.Length == 0 ? "Peer " + id : "Player \"" + name.Replace("\"", "\\\"") + "\" (peer " + id + ")";
            DiagnosticLog.Write(_logger, "PlayerPresence", identity + " " + action + ".", LogLevel.Info);
        }

        public void Clear() { _sessions.Clear(); _present.Clear(); _departed.Clear(); }
    }

    internal sealed class PlayerEquipment
    {
        private (int, int, int, int, int, int, int, (int, int)) _items;
        private ZDOID _character;
        private string _text;

        internal string Read(ZDO actor)
        {
            var items = (actor.GetInt(ZDOVars.s_rightItem), actor.GetInt(ZDOVars.s_leftItem),
                actor.GetInt(ZDOVars.s_chestItem), actor.GetInt(ZDOVars.s_helmetItem),
                actor.GetInt(ZDOVars.s_legItem), actor.GetInt(ZDOVars.s_shoulderItem),
                actor.GetInt(ZDOVars.s_utilityItem), (actor.GetInt(ZDOVars.s_rightBackItem), actor.GetInt(ZDOVars.s_leftBackItem)));
            // The text is rebuilt only when nothing is cached yet, the character changed, or any
            // of the nine values differs. Otherwise the same cached string instance is returned.
            if (_text == null || _character != actor.m_uid || !_items.Equals(items))
            {
                _items = items; _character = actor.m_uid;
                _text = string.Format("{0}:{1}:{2}:{3}:{4}:{5}:{6}:{7}:{8}",
                    items.Item1, items.Item2, items.Item3, items.Item4, items.Item5,
                    items.Item6, items.Item7, items.Item8.Item1, items.Item8.Item2);
            }
            return _text;
        }
    }
}
