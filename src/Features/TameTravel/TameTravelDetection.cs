/*
 * Identifies who gave a tame command, and holds pure rules for interpreting orders.
 * TameTravelActor wraps either a remote peer, through the implicit conversion, or the local host
 * player captured together with its world identity. TameTravelCommandRules maps chat text and
 * emotes to orders, picks selection ranges, and decides whether a follow consent still holds.
 */
using System;
using HarmonyLib;
using HeimKit.Core.Players;
using HeimKit.Core.World;
using HeimKit.Features.TameTravel.Models;
using UnityEngine;
#pragma warning disable RCS1163, IDE0060

namespace HeimKit.Features.TameTravel;

internal readonly struct TameTravelActor
{
    private readonly ZNetPeer? _peer;
    private readonly Player? _player;
    private readonly WorldActor _host;

    internal ZNetPeer? Remote => _peer;
    internal Player? Local => _player;

    private TameTravelActor(ZNetPeer? peer)
    {
        _peer = peer;
        _player = null;
        _host = default;
    }

    private TameTravelActor(Player player, WorldActor host)
    {
        _peer = null;
        _player = player;
        _host = host;
    }

    internal bool IsLocal => _peer is null && _player is not null;

    /// <summary>
    /// A remote actor takes owner and character from the peer. A local actor uses the host identity
    /// captured when it was created.
    /// </summary>
    internal long Owner => _peer?.m_uid ?? _host.Owner;
    internal ZDOID Character => _peer?.m_characterID ?? _host.Character;

    /// <summary>
    /// The name is empty when the actor has neither a peer nor a player.
    /// </summary>
    internal string Name => _peer?.m_playerName ?? (_player == null ? "" : _player.GetPlayerName());

    internal Vector3 Position(ZDO record)
    {
        // For the local player, the live transform is used instead of the stored record position.
        return _player == null ? record.GetPosition() : _player.transform.position;
    }

    internal bool Matches(TameTravelActor other)
    {
        // Peer and player are compared by reference, and the owner must also agree.
        return ReferenceEquals(_peer, other._peer) &&
               ReferenceEquals(_player, other._player) &&
               Owner == other.Owner;
    }

    internal ZDO? ResolveLocal()
    {
        // This returns null unless the captured player is still the local player, its ZDOID still
        // equals the captured character, and the current host owner equals the captured one.
        return _player == null ||
               !ReferenceEquals(_player, Player.m_localPlayer) ||
               _player.GetZDOID() != Character ||
               !WorldActors.TryLocal(out var host) ||
               host.Owner != Owner
            ? null
            : WorldActors.Resolve(_host);
    }

    internal static bool TryLocal(Player? player, out TameTravelActor actor)
    {
        actor = default;
        if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || !WorldActors.TryLocal(out var host))
        {
            return false;
        }
        actor = new TameTravelActor(player, host);
        return true;
    }
    /// <summary>
    /// A null peer gives an actor with no peer and no player. Its IsLocal is false and its Owner
    /// comes from a default host.
    /// </summary>
    public static implicit operator TameTravelActor(ZNetPeer? peer) => new(peer);
}

internal static class TameTravelCommandRules
{
    internal static bool ExplicitNativeToggle(bool message, bool commandable)
    {
        return message && commandable;
    }

    internal static float SelectionRange(TameOrder order, float commandRange)
    {
        // Stay always uses a fixed range of 32, whatever the configured command range.
        return order == TameOrder.Stay ? 32 : commandRange;
    }

    internal static bool AwaitingEarlierFollow(bool pending, TameOrder previous, bool sent)
    {
        return pending && previous == TameOrder.Follow && sent;
    }
    public static bool StopAssociated(string following, string player, bool bound,
        string reclaimName = "", bool pending = false)
    {
        // The player name must not be empty. There is a match when the tame follows that player. A
        // bound tame also matches when it follows nobody, or when a reclaim is pending under a
        // non-empty name it follows. Example: following "", player "A", bound true gives true.
        return player.Length != 0 && (following == player ||
            bound && (following.Length == 0 || pending && reclaimName.Length != 0 && following == reclaimName));
    }
    public static bool Chat(string text, out TameOrder order)
    {
        // When the method returns false, order is left as Follow and must not be used.
        order = TameOrder.Follow;
        // Input is trimmed and lower-cased, so " !STAY " maps to Stay.
        switch (text.Trim().ToLowerInvariant())
        {
            case "!follow": order = TameOrder.Follow; return true;
            case "!stay": order = TameOrder.Stay; return true;
            case "!wait": order = TameOrder.Wait; return true;
            default: return false;
        }
    }
    public static bool Emote(string text, out TameOrder order)
    {
        order = TameOrder.Follow;
        // Emote names must match exactly; there is no trimming or case folding.
        switch (text)
        {
            case "comehere": order = TameOrder.Follow; return true;
            case "nonono": order = TameOrder.Stay; return true;
            case "wave": order = TameOrder.Wait; return true;
            default: return false;
        }
    }
    public static string ExpectedFollow(TameOrder order, string player) => order == TameOrder.Follow ? player : "";
    public static bool ConsentExpired(TameOrder order, float age, float lifetime)
    {
        // A non-finite or negative age always counts as expired. Follow never expires by age.
        // Other orders expire once age exceeds lifetime, so Wait with age 12 and lifetime 10 has
        // expired.
        return !PlayerWorldScope.Finite(age) || age < 0 || order != TameOrder.Follow && age > lifetime;
    }
    public static bool ConsentValid(TameOrder order, string follow, string player)
    {
        // Stay is never valid. Follow needs follow to equal the player name. Wait needs follow to
        // be empty. Comparison is ordinal.
        return order != TameOrder.Stay &&
            string.Equals(follow, ExpectedFollow(order, player), StringComparison.Ordinal);
    }
}
