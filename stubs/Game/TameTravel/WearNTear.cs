// Stand-in for the game's WearNTear and Piece comfort: a building piece's structure (static or not, carrying others or not) and the comfort furniture gives.
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    /// <summary>The piece never moves once built.</summary>
    public bool m_staticPosition = true;
    /// <summary>Other pieces may rest on this one.</summary>
    public bool m_supports = true;
}

public partial class Piece
{
    /// <summary>Comfort given to a resting player (furniture); 0 for structure.</summary>
    public int m_comfort;
}
