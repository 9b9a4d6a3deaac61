// Stand-in for the game's world level: pieces' health grows with it by the game's multiplier.
public partial class Game
{
    /// <summary>The world's difficulty level (0: none).</summary>
    public static int m_worldLevel;
    /// <summary>Each world level adds this share of a piece's base health.</summary>
    public float m_worldLevelPieceHPMultiplier = 1f;
}
