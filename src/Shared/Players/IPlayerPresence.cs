/*
 * Connected, ready and joined peer counts, with null meaning unknown, and a peer list that Refresh
 * rereads and Clear resets.
 */
using System.Collections.Generic;

namespace HeimKit.Shared.Players;

public interface IPlayerPresence
{
    bool? HasConnectedPlayers { get; }
    int? ConnectedCount { get; }
    int? ReadyCount { get; }
    int? JoinedCount { get; }
    bool? HasJoinedPlayers { get; }
    IReadOnlyList<ZNetPeer> Peers { get; }
    void Refresh();
    void Clear();
}
