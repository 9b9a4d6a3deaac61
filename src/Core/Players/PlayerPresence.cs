using System;
using System.Collections.Generic;
using System.Linq;
using Splatform;
using HeimKit.Core.World;

namespace HeimKit.Core.Players;

/// <summary>
/// Presents the complete arrived Valheim character set, deliberately
/// independent of user authentication and server privilege. Initial connection
/// and chosen identity are lifecycle stages, not alternate presences.
/// </summary>
public sealed class PlayerPresence : IPlayerPresence
{
    private readonly Func<IReadOnlyList<ZNetPeer>> _read;
    /// <summary>
    /// Set once the host's own character is recorded in history for the current world.
    /// </summary>
    private bool _localJoined;
    private ZDOMan _world;
    private readonly bool _playerHosted;
    /// <summary>
    /// Kept across refreshes; a peer leaves only when it drops out of the list or stops being
    /// ready.
    /// </summary>
    private readonly HashSet<ZNetPeer> _joined = new HashSet<ZNetPeer>();
    private readonly List<ZNetPeer> _departed = new List<ZNetPeer>();
    /// <summary>
    /// A fixed key, so the host's history session stays the same across refreshes.
    /// </summary>
    private readonly object _localSession = new object();

    public IReadOnlyList<ZNetPeer> Peers { get; private set; } = Array.Empty<ZNetPeer>();
    /// <summary>
    /// These counts are null when unknown, which is distinct from zero.
    /// </summary>
    public int? ConnectedCount { get; private set; }
    public int? ReadyCount { get; private set; }
    public int? JoinedCount { get; private set; }
    public bool? HasConnectedPlayers => ConnectedCount.HasValue ? ConnectedCount.Value > 0 : null;
    public bool? HasJoinedPlayers => JoinedCount.HasValue ? JoinedCount.Value > 0 : null;
    private readonly PlayerConnectionNotices _connections;

    public PlayerPresence(Func<IReadOnlyList<ZNetPeer>> read = null,
        PlayerConnectionNotices connections = null, bool playerHosted = false)
    {
        _read = read ?? ReadPeers;
        _connections = connections;
        _playerHosted = playerHosted;
    }

    private IReadOnlyList<ZNetPeer> ReadPeers()
    {
        // Null makes Refresh report unknown rather than an empty world.
        if (ZNet.instance == null) return null;
        var source = ZNet.instance.GetPeers();
        // Avoid reallocating an unchanged peer list while keeping a private
        // snapshot immune to Valheim replacing its own list instance.
        if (source.Count == Peers.Count)
        {
            bool same = true;
            for (int i = 0; i < source.Count; ++i)
            {
                if (!ReferenceEquals(source[i], Peers[i])) { same = false; break; }
            }
            // Returning the same instance lets callers tell by reference that the list did not
            // change.
            if (same) return Peers;
        }
        return source.ToArray();
    }

    public void Refresh()
    {
        try
        {
            int local = 0;
            // Only a player-hosted world counts the host's own character; otherwise local stays 0.
            if (_playerHosted)
            {
                var identity = WorldSession.Identify(ZNet.instance);
                if (!WorldSession.IsPlayerHosted(identity)) {
                    Unavailable();
                    return;
                }
                var localPlayer = Player.m_localPlayer;
                // Prefab template views return None, while a live local
                // player has a valid server-issued ID.
                local = localPlayer != null && !localPlayer.GetZDOID().IsNone() ? 1 : 0;
            }
            var peers = _read();
            if (peers == null) { Unavailable(); return; }

            // Character IDs belong to a ZDOMan instance. Older retained peer
            // handles from a previous map must not look like current players.
            if (!ReferenceEquals(_world, ZDOMan.instance))
            {
                _joined.Clear();
                _connections?.Clear();
                _localJoined = false;
                _world = ZDOMan.instance;
            }

            // Recorded once per world; without a history it is retried on every refresh.
            if (local == 1 && !_localJoined)
            {
                if (_connections?.History is { } history)
                {
                    var userId = PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID;
                    history.Observe(_localSession, userId?.ToString(),
                        PlayerConnectionNotices.CleanName(Player.m_localPlayer.GetPlayerName()));
                    _localJoined = true;
                }
            }

            _departed.Clear();
            foreach (var peer in _joined)
            {
                // ZNetPeer.IsReady is true for incomplete clients once the prefab
                // is available; character presence must not confuse the two.
                // A connection without an arrived character has no world role.
                if (!peers.Contains(peer) || !peer.IsReady()) _departed.Add(peer);
            }
            // Removed after the loop because a HashSet cannot change while being enumerated.
            foreach (var peer in _departed) _joined.Remove(peer);
            int ready = 0;
            foreach (var peer in peers)
            {
                if (!peer.IsReady()) continue;
                ++ready;
                // A ready peer with a character ID has an arrived character.
                if (!peer.m_characterID.IsNone()) _joined.Add(peer);
            }
            Peers = peers;
            // For example, 3 peers plus the host's character gives ConnectedCount 4.
            ConnectedCount = peers.Count + local;
            ReadyCount = ready + local;
            JoinedCount = _joined.Count + local;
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
        _localJoined = false;
        // Null makes the next Refresh treat whatever world exists as new.
        _world = null;
    }

    // An observation failure means "unknown", not "empty".
    private void Unavailable()
    {
        Peers = Array.Empty<ZNetPeer>();
        ConnectedCount = null;
        ReadyCount = null;
        JoinedCount = null;
    }
}
