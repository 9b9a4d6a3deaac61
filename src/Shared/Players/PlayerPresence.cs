/*
 * Keeps a snapshot of the server's peers and counts of connected, ready and joined peers, updated
 * by each Refresh. A peer joins once it is ready with a character ID set. It stays joined until it
 * leaves the list or stops being ready, so clearing its character alone does not unjoin it. A null
 * read or any exception empties the list and makes every count null, but the joined set survives
 * until the world instance changes or Clear runs. After each successful read, the list and joined
 * set are passed to the optional connection notices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HeimKit.Shared.Players;

/// <summary>
/// An observed snapshot of this server's ZNetPeers with explicit "unknown"
/// counts: every count is null while the peer list cannot be read.
/// </summary>
public sealed class PlayerPresence : IPlayerPresence
{
    private readonly Func<IReadOnlyList<ZNetPeer>?> _read;
    private ZDOMan? _world;
    private readonly PlayerConnectionNotices? _connections;
    public int? ConnectedCount { get; private set; }
    public int? ReadyCount { get; private set; }
    public int? JoinedCount { get; private set; }
    public bool? HasConnectedPlayers => ConnectedCount is null ? null : ConnectedCount > 0;
    public bool? HasJoinedPlayers => JoinedCount is null ? null : JoinedCount > 0;

    /// <summary>Peers that reported Ready while owning a player character.</summary>
    private readonly HashSet<ZNetPeer> _joined = new();
    /// <summary>
    /// Scratch list so departed peers are removed after enumerating the HashSet; removing during
    /// enumeration would throw.
    /// </summary>
    private readonly List<ZNetPeer> _departed = new();

    public IReadOnlyList<ZNetPeer> Peers { get; private set; } = Array.Empty<ZNetPeer>();

    /// <param name="read">Optional peer source; null reads ZNet.GetPeers. Its
    /// exceptions mark the presence as unavailable.</param>
    public PlayerPresence(Func<IReadOnlyList<ZNetPeer>?>? read = null,
        PlayerConnectionNotices? connections = null)
    {
        _read = read ?? ReadPeers;
        _connections = connections;
    }

    /// <summary>
    /// Returns the existing Peers instance when ZNet lists the same peer objects in the same order,
    /// keeping its reference. Otherwise it copies into a new array so later changes to ZNet's list
    /// cannot alter the snapshot.
    /// </summary>
    private IReadOnlyList<ZNetPeer>? ReadPeers()
    {
        if (ZNet.instance == null) return null;
        var peers = ZNet.instance.GetPeers();
        if (peers.Count == Peers.Count)
        {
            var same = true;
            for (var i = 0; i < peers.Count; i++)
                if (!ReferenceEquals(peers[i], Peers[i])) { same = false; break; }
            if (same) return Peers;
        }
        return peers.ToArray();
    }

    public void Refresh()
    {
        try
        {
            var peers = _read();
            if (peers is null) { Unavailable(); return; }
            // A world replacement forgets the peers joined to the old world.
            if (!ReferenceEquals(_world, ZDOMan.instance)) { _joined.Clear(); _connections?.Clear(); _world = ZDOMan.instance; }
            // A peer still listed but no longer ready loses joined status here and must be ready
            // with a character again to rejoin.
            _departed.Clear();
            foreach (var joined in _joined)
                if (!peers.Contains(joined) || !joined.IsReady()) _departed.Add(joined);
            foreach (var departed in _departed) _joined.Remove(departed);
            var ready = 0;
            foreach (var peer in peers)
            {
                if (!peer.IsReady()) continue;
                ready++;
                // Example: A (ready, character set), B (ready, no character) and C (not ready),
                // with nothing joined before, give connected 3, ready 2, joined 1.
                if (!peer.m_characterID.IsNone()) _joined.Add(peer);
            }
            Peers = peers;
            ConnectedCount = peers.Count;
            ReadyCount = ready;
            JoinedCount = _joined.Count;
            _connections?.Observe(peers, _joined);
        }
        catch { Unavailable(); }
    }

    public void Clear()
    {
        // Unlike Unavailable, this also forgets joined peers and the remembered world, so the next
        // Refresh treats the world as new and clears the connection notices again.
        Unavailable(); _joined.Clear(); _departed.Clear(); _connections?.Clear(); _world = null;
    }

    private void Unavailable()
    {
        Peers = Array.Empty<ZNetPeer>();
        ConnectedCount = null; ReadyCount = null; JoinedCount = null;
    }
}
