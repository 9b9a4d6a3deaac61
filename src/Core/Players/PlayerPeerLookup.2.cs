/*
 * Finds the first peer whose connection is the given rpc, compared by reference. It returns that
 * peer only if it is ready, and returns null otherwise or when no peer matches.
 */
using System.Collections.Generic;

namespace HeimKit.Core.Players
{
    internal static class PlayerPeerLookup
    {
        public static ZNetPeer Ready(IReadOnlyList<ZNetPeer> peers, ZRpc rpc)
        {
            for (var index = 0; index < peers.Count; index++)
            {
                if (!ReferenceEquals(peers[index].m_rpc, rpc)) { continue; }
                return peers[index].IsReady() ? peers[index] : null;
            }
            return null;
        }
    }
}
