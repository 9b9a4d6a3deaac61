// Stand-in for the game's PlayerProfile: the local player's saved profile (his name and player id); Game hands it out.
using UnityEngine;

public partial class PlayerProfile
{
    readonly string m_playerName;

    public PlayerProfile(string name) => m_playerName = name;

    public string GetName() => m_playerName;

    /// <summary>The profile's player id (a stable number for the name; never 0).</summary>
    public long GetPlayerID() => ((long)(uint)m_playerName.GetStableHashCode() << 1) | 1L;
}

public partial class Game
{
    PlayerProfile m_playerProfile;

    /// <summary>The local player's profile (named after <see cref="m_playerName"/>).</summary>
    public PlayerProfile GetPlayerProfile()
    {
        if (m_playerProfile == null || m_playerProfile.GetName() != m_playerName) m_playerProfile = new PlayerProfile(m_playerName);
        return m_playerProfile;
    }
}
