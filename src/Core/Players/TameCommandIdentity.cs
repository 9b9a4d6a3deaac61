using HeimKit.Core.Native;
using HeimKit.Core.World;

namespace HeimKit.Core.Players;

/// <summary>
/// Decides whether the player who asks for a tame command is who he says he is. Each check
/// returns null when it passes, or the reason it failed.
/// </summary>
internal static class TameCommandIdentity
{
    internal static string? Remote(IPlayerPresence presence, ZNetPeer peer, out ZDO? actor, bool allowInterior)
    {
        actor = null;
        var matched = false;
        var matching = 0;
        var peers = presence.Peers;
        // Confirms in one pass that the peer is still listed and counts ready peers with the same
        // name.
        for (int i = 0; i < peers.Count; i++)
        {
            if (ReferenceEquals(peers[i], peer)) matched = true;
            if (peers[i].IsReady() && string.Equals(peers[i].m_playerName, peer.m_playerName, StringComparison.Ordinal)) matching++;
        }
        if (!peer.IsReady() || !matched) return "peer_not_ready";
        if (peer.m_characterID.IsNone()) return "character_not_ready";
        var z = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (z == null || !z.IsValid()) return "character_missing";
        // The character record must still be owned by this peer.
        if (z.GetOwner() != peer.m_uid) return "character_owner_changed";
        if (!NativeCharacterHealth.IsAlive(z)) return "character_not_alive";
        if (!PlayerWorldScope.Finite(z.GetPosition())) return "character_position_invalid";
        if (!allowInterior && Character.InInterior(z.GetPosition())) return "character_interior";
        if (string.IsNullOrEmpty(peer.m_playerName)) return "player_name_unavailable";
        // Exactly one ready peer may carry the name, and it must not equal the host's local player
        // name.
        if (matching != 1 || LocalName() == peer.m_playerName) return "player_name_ambiguous";
        if (z.GetString(ZDOVars.s_playerName) != peer.m_playerName) return "character_name_mismatch";
        actor = z;
        return null;
    }

    internal static string? Local(IPlayerPresence presence, Player local, ZDO? record, bool allowInterior)
    {
        if (record == null) return "character_not_ready";
        if (!NativeCharacterHealth.IsAlive(record) || local.IsDead()) return "character_not_alive";
        if (!PlayerWorldScope.Finite(local.transform.position)) return "character_position_invalid";
        if (!allowInterior && Character.InInterior(local.transform.position)) return "character_interior";
        var name = local.GetPlayerName();
        if (name.Length == 0 || record.GetString(ZDOVars.s_playerName) != name) return "character_name_mismatch";
        // A local name shared with any ready peer is ambiguous.
        foreach (var peer in presence.Peers)
            if (peer.IsReady() && peer.m_playerName == name) return "player_name_ambiguous";
        return null;
    }

    /// <summary>
    /// Yields null outside a player-hosted session, so no local name ever matches.
    /// </summary>
    internal static string? LocalName()
    {
        if (!WorldSession.IsPlayerHosted(WorldSession.Identify(ZNet.instance))) return null;
        return Game.instance?.GetPlayerProfile()?.GetName();
    }
}
