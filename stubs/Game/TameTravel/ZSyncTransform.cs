// Stand-in for the game's ZSyncTransform (travel part): whether the object rides along with a character it stands on.
public partial class ZSyncTransform
{
    public bool m_characterParentSync;
}
