// Stand-in for the game's Tameable (TameControls' part): a tame that takes commands through its own menu instead of petting.
public partial class Tameable
{
    public bool m_commandable;
}
