/*
 * Reports player presence as nullable connected, ready and joined counts and flags, with peers,
 * Refresh and Clear.
 */
using System.Collections.Generic;

namespace HeimKit.Core.Players;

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
