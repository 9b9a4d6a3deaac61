// Stand-in for the game's world-wide keys (ZoneSystem's global keys): switches set for the whole world.
using System.Collections.Generic;

public enum GlobalKeys { NoBuildingFall }

public partial class ZoneSystem
{
    readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);

    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key);
}
