/*
 * Refresh recomputes four layered availability flags from the live game singletons. Each flag
 * requires the one before it, so Terrain implies World, World implies Network, and Activity also
 * implies Network.
 */
using BepInEx.Bootstrap;

namespace HeimKit.Core.World
{
    /// <summary>Process-wide access to each optional world layer for the global scheduler phase.</summary>
    internal static class WorldServices
    {
        internal static bool Network{get;private set;}
        internal static bool Activity{get;private set;}
        internal static bool World{get;private set;}
        internal static bool Terrain{get;private set;}
        internal static void Refresh(bool playerHosted=false)
        {
            var session=WorldSession.Identify(ZNet.instance);
            // By default only a dedicated server qualifies; passing true accepts a private or
            // network host instead.
            Network=(playerHosted?WorldSession.IsPlayerHosted(session):session==WorldSessionRole.DedicatedServer)&&
                ZDOMan.instance!=null;
            Activity=Network&&Game.instance!=null;
            World=Network&&ZNetScene.instance!=null&&ZRoutedRpc.instance!=null;
            Terrain=World&&ZoneSystem.instance!=null;
        }
    }
}
