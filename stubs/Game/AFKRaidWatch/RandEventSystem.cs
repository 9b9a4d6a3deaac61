// Stand-in for the game's automatic random-event (raid) scheduling: on the server a timer rolls for an event now and then, and an event starts at a valid point around a player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class RandomEvent
{
    /// <summary>Whether the automatic schedule may pick this event.</summary>
    public bool m_random = true;
    /// <summary>Seconds between this event's own runs when it keeps a schedule of its own (0: none).</summary>
    public float m_standaloneInterval;
    /// <summary>The biomes the event may happen in.</summary>
    public Heightmap.Biome m_biome = (Heightmap.Biome)(-1);
    /// <summary>Whether the event only happens where the player has built.</summary>
    public bool m_nearBaseOnly;
}

public partial class Game
{
    /// <summary>How fast the event timer runs (1 normal, 0 never).</summary>
    public static float m_eventRate = 1f;
}

public partial class RandEventSystem
{
    /// <summary>A player the schedule may start an event around.</summary>
    public partial class PlayerEventData
    {
        public Vector3 position;
        /// <summary>Player-built pieces within <see cref="BaseRange"/> of the player.</summary>
        public int baseValue;
    }

    public const float BaseRange = 20f;

    /// <summary>Minutes between rolls for an automatic event.</summary>
    public float m_eventIntervalMin = 1f;
    /// <summary>Percent chance that a roll starts an event.</summary>
    public float m_eventChance = 25f;

    private float m_eventTimer;

    void FixedUpdate()
    {
        if (ZNet.instance != null && ZNet.instance.IsServer()) UpdateRandomEvent(Time.deltaTime);
    }

    /// <summary>Runs the timer while no event is running; each full interval rolls the chance and, on success, starts an event.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRandomEvent(float dt)
    {
        if (GetCurrentRandomEvent() != null) return;
        m_eventTimer += dt * Game.m_eventRate;
        if (m_eventTimer < m_eventIntervalMin * 60f) return;
        m_eventTimer = 0f;
        if (Random.Range(0f, 100f) < m_eventChance) StartRandomEvent();
    }

    /// <summary>Picks one of the possible (event, point) pairs at random and starts it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartRandomEvent()
    {
        List<KeyValuePair<RandomEvent, Vector3>> possible = GetPossibleRandomEvents();
        if (possible.Count == 0) return;
        KeyValuePair<RandomEvent, Vector3> chosen = possible[Random.Range(0, possible.Count)];
        SetRandomEvent(chosen.Key.Clone(), chosen.Value);
    }

    /// <summary>Every enabled automatic event the world allows, with each valid point for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<KeyValuePair<RandomEvent, Vector3>> GetPossibleRandomEvents()
    {
        var result = new List<KeyValuePair<RandomEvent, Vector3>>();
        List<PlayerEventData> characters = GetPlayerEventData();
        foreach (RandomEvent ev in m_events)
        {
            if (!ev.m_enabled || !ev.m_random || !HaveGlobalKeys(ev)) continue;
            foreach (Vector3 point in GetValidEventPoints(ev, characters)) result.Add(new KeyValuePair<RandomEvent, Vector3>(ev, point));
        }
        return result;
    }

    /// <summary>The players' positions where the event may happen (its biome, and a base when it needs one).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<Vector3> GetValidEventPoints(RandomEvent ev, List<PlayerEventData> characters)
    {
        var points = new List<Vector3>();
        foreach (PlayerEventData character in characters)
            if (InValidBiome(ev, character.position) && CheckBase(ev, character)) points.Add(character.position);
        return points;
    }

    /// <summary>Whether the world allows the event (this stand-in world keeps no progress keys, so an enabled event is allowed).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveGlobalKeys(RandomEvent ev) => ev.m_enabled;

    /// <summary>Whether the point's biome is one of the event's (anywhere when the world has no biomes).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InValidBiome(RandomEvent ev, Vector3 point)
    {
        Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Heightmap.Biome.None;
        return biome == Heightmap.Biome.None || (ev.m_biome & biome) != 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckBase(RandomEvent ev, PlayerEventData player) => !ev.m_nearBaseOnly || player.baseValue > 0;

    /// <summary>The joined players' characters (on the server, from each peer's character record).</summary>
    private List<PlayerEventData> GetPlayerEventData()
    {
        var result = new List<PlayerEventData>();
        if (ZNet.instance == null || ZDOMan.instance == null) return result;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            ZDO character = peer.IsReady() ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (character == null) continue;
            var data = new PlayerEventData { position = character.GetPosition() };
            foreach (Piece piece in Piece.GetAllPieces())
                if (piece != null && piece.IsPlacedByPlayer() && Vector3.Distance(piece.transform.position, data.position) <= BaseRange) data.baseValue++;
            result.Add(data);
        }
        return result;
    }
}
