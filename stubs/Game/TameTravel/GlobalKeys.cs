// Stand-in for the game's GlobalKeys and ZoneSystem's world keys: world-wide switches (such as portals being disabled) kept by the zone system.
using System.Collections.Generic;

public enum GlobalKeys { NoPortals }

public partial class ZoneSystem
{
    readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);

    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key);
}
