using System.Collections.Generic;
using UnityEngine;

namespace HeimKit.Core.Players;

/// <summary>
/// A player in the world: the peer (or the local host) that owns a character, and that
/// character's id.
/// </summary>
internal readonly struct WorldActor
{
    public WorldActor(long owner, ZDOID character)
    {
        Owner = owner;
        Character = character;
    }

    public long Owner { get; }
    public ZDOID Character { get; }
}

/// <summary>
/// Reads the players in the world from the ready peers and, on a player-hosted world, the local
/// host, whose player has no peer.
/// </summary>
internal static class WorldActors
{
    /// <summary>The local host's player; false on a dedicated server or before the player spawns.</summary>
    public static bool TryLocal(out WorldActor actor)
    {
        actor = default;
        var net = ZNet.instance;
        var player = Player.m_localPlayer;
        if (net == null || net.IsDedicated() || !net.IsServer() || player == null) return false;
        var character = player.GetZDOID();
        if (character.IsNone()) return false;
        actor = new WorldActor(ZDOMan.GetSessionID(), character);
        return true;
    }

    /// <summary>The actor's character record, or null when it is missing or owned by someone else.</summary>
    public static ZDO Resolve(WorldActor actor)
    {
        if (actor.Character.IsNone()) return null;
        var record = ZDOMan.instance?.GetZDO(actor.Character);
        return record != null && record.IsValid() && record.GetOwner() == actor.Owner ? record : null;
    }

    /// <summary>The local host first, then every ready peer.</summary>
    public static void Read(IPlayerPresence presence, List<WorldActor> result)
    {
        result.Clear();
        if (TryLocal(out var local)) result.Add(local);
        var peers = presence.Peers;
        for (var i = 0; i < peers.Count; i++)
            if (peers[i].IsReady()) result.Add(new WorldActor(peers[i].m_uid, peers[i].m_characterID));
    }

    /// <summary>True while the same owner is still in the world with the same character.</summary>
    public static bool IsCurrent(IPlayerPresence presence, WorldActor actor)
    {
        if (TryLocal(out var local) && local.Owner == actor.Owner) return local.Character == actor.Character;
        var peers = presence.Peers;
        for (var i = 0; i < peers.Count; i++)
            if (peers[i].m_uid == actor.Owner)
                return peers[i].IsReady() && peers[i].m_characterID == actor.Character;
        return false;
    }

    /// <summary>
    /// Each player whose character resolves, by owner: the character's position and the near
    /// simulation area around it.
    /// </summary>
    public static void ReadSimulationOwners(IPlayerPresence presence,
        Dictionary<long, (Vector3 Position, int Area, bool Classic)> result)
    {
        result.Clear();
        var net = ZNet.instance;
        if (net == null) return;
        var distance = net.GetSyncedSimulationDistance();
        var actors = new List<WorldActor>();
        Read(presence, actors);
        foreach (var actor in actors)
        {
            var record = Resolve(actor);
            if (record != null)
                result[actor.Owner] = (record.GetPosition(), distance.NearSimulationDistance, distance.IsClassic);
        }
    }
}
