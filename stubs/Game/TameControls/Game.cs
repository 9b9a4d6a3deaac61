// Stand-in for the game's Game and PlayerProfile (TameControls' part): the local player's profile and its name.
public partial class Game
{
    public PlayerProfile GetPlayerProfile() => new PlayerProfile(m_playerName);
}

public partial class PlayerProfile
{
    readonly string m_playerName;

    public PlayerProfile(string name) { m_playerName = name; }

    public string GetName() => m_playerName;
}
