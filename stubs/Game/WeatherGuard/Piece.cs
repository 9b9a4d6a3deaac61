// Stand-in for the game's Piece: its build category, and the builder as the live piece knows him (the world record keeps him as "creator").
public partial class Piece
{
    public enum PieceCategory { Misc, BuildingWorkbench, BuildingStonecutter, Feasts }

    public PieceCategory m_category = PieceCategory.Misc;

    long m_creator;
    int m_creatorPlatformUserIDIndex = -1;
}
