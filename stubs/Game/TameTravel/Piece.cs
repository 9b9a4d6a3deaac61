// Stand-in for the game's Piece (travel part): the comfort a piece of furniture gives.
public partial class Piece
{
    /// <summary>Comfort given to a resting player (furniture); 0 for structure.</summary>
    public int m_comfort;
}
