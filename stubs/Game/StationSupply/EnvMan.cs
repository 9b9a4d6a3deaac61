// Stand-in for the game's sleep time skip: whether the world clock is being skipped forward to morning.
public partial class EnvMan
{
    private bool m_skipTime;

    public bool IsTimeSkipping() => m_skipTime;
}
