/*
 * Resolves the peer behind an RPC, trying IncomingPackets' roster lookup first and then scanning
 * peers; a matching peer that is not ready, or no match at all, yields null.
 */
using System.Collections.Generic;
using HeimKit.Core.Ownership;

namespace HeimKit.Core.Players;

internal static class PlayerPeerLookup
{
    public static ZNetPeer Ready(IReadOnlyList<ZNetPeer> peers, ZRpc rpc)
    {
        if (IncomingPackets.TryRosterPeer(rpc, peers, out var peer)) return peer;

        for (var i = 0; i < peers.Count; i++)
        {
            if (peers[i].m_rpc != rpc) continue;
            // A matching peer that is not ready yet is refused.
            return peers[i].IsReady() ? peers[i] : null;
        }
        return null;
    }
}
