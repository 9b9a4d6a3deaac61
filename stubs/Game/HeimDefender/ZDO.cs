// Stand-in for the game's ZDO (HeimDefender's part): a bool read that tells whether the value is set.
public partial class ZDO
{
    public bool GetBool(int hash, out bool value) { bool found = GetInt(hash, out int number); value = number != 0; return found; }
}
