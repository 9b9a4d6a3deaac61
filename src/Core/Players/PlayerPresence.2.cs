/*
 * Samples the server's peer list on each Refresh and publishes it together with counts of
 * connected, ready and joined peers. A peer becomes joined once it is ready and has a character.
 * It stays joined until it leaves the list or stops being ready. The counts are null, not zero,
 * while the server model is unavailable or reading throws, and the Has flags pass that null
 * through. Each successful refresh also hands the connected list and the joined set to the
 * optional connection notices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HeimKit.Core.Players
{
    public sealed class PlayerPresence : IPlayerPresence
    {
        private readonly Func<IReadOnlyList<ZNetPeer>> _read;
        /// <summary>
        /// Persists across refreshes, so a peer already joined stays counted even if its character
        /// id later reads as none, as long as it stays listed and ready.
        /// </summary>
        private readonly HashSet<ZNetPeer> _joined = new HashSet<ZNetPeer>();
        private readonly List<ZNetPeer> _departed = new List<ZNetPeer>();
        private ZDOMan _world;
        private readonly PlayerConnectionNotices _connections;

        /// <summary>
        /// Starts as an empty array rather than null, so the first comparison in ReadPeers has a
        /// list to check against.
        /// </summary>
        public IReadOnlyList<ZNetPeer> Peers { get; private set; } = Array.Empty<ZNetPeer>();
        public int? ConnectedCount { get; private set; }
        public int? ReadyCount { get; private set; }
        public int? JoinedCount { get; private set; }
        public bool? HasConnectedPlayers => ConnectedCount.HasValue ? ConnectedCount.Value > 0 : (bool?)null;
        public bool? HasJoinedPlayers => JoinedCount.HasValue ? JoinedCount.Value > 0 : (bool?)null;

        public PlayerPresence(Func<IReadOnlyList<ZNetPeer>> read = null, PlayerConnectionNotices connections = null)
        {
            _read = read ?? ReadPeers;
            _connections = connections;
        }

        private IReadOnlyList<ZNetPeer> ReadPeers()
        {
            if (ZNet.instance == null) { return null; }
            // Reuse the previous snapshot while the peer list holds the same peers in the same order.
            var peers = ZNet.instance.GetPeers();
            if (peers.Count == Peers.Count)
            {
                var unchanged = true;
                for (var index = 0; index < peers.Count; index++)
                {
                    if (ReferenceEquals(peers[index], Peers[index])) { continue; }
                    unchanged = false;
                    break;
                }
                if (unchanged) { return Peers; }
            }
            // ToArray makes a copy, so the published snapshot does not shift when the live list
            // changes.
            return peers.ToArray();
        }

        public void Refresh()
        {
            try
            {
                var peers = _read();
                // Null peers mean the server model is unavailable.
                if (peers == null) { Unavailable(); return; }
                // A different ZDOMan instance means a different world; forget what was joined before.
                if (!ReferenceEquals(_world, ZDOMan.instance))
                {
                    _joined.Clear();
                    _connections?.Clear();
                    _world = ZDOMan.instance;
                }

                _departed.Clear();
                foreach (var peer in _joined)
                {
                    // A peer is dropped when it is gone from the list or no longer ready, even if
                    // it still has a character.
                    if (!peers.Contains(peer) || !peer.IsReady()) { _departed.Add(peer); }
                }
                foreach (var peer in _departed)
                {
                    _joined.Remove(peer);
                }

                var ready = 0;
                foreach (var peer in peers)
                {
                    if (!peer.IsReady()) { continue; }
                    ready++;
                    // A ready peer counts as joined only once it has a character.
                    if (!peer.m_characterID.IsNone()) { _joined.Add(peer); }
                }

                // Peers and all counts are set together at the end. A throw earlier in the method
                // reaches the catch, which sets them all to the unavailable state instead of
                // leaving them half-updated.
                Peers = peers;
                ConnectedCount = peers.Count;
                ReadyCount = ready;
                JoinedCount = _joined.Count;
                _connections?.Observe(peers, _joined);
            }
            catch
            {
                Unavailable();
            }
        }

        public void Clear()
        {
            Unavailable();
            _joined.Clear();
            _departed.Clear();
            _connections?.Clear();
            // Setting the world to null makes the next Refresh treat whatever world is loaded as
            // new, which clears the joined set and the notices again.
            _world = null;
        }

        private void Unavailable()
        {
            Peers = Array.Empty<ZNetPeer>();
            ConnectedCount = null;
            ReadyCount = null;
            JoinedCount = null;
        }
    }
}
