// Stand-in for the game's BaseAI (HeimDefender's part): whether a creature has been provoked (a tame turned on its players).
public partial class BaseAI
{
    public bool m_aggravated;

    public bool IsAggravated() => m_aggravated;
}
