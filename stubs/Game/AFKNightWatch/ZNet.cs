// Stand-in for the game's ZNet: setting the server's clock (the skip to morning runs it forward; tests set the time of day).
public partial class ZNet
{
    public void SetNetTime(double time) => m_netTime = time;
}
