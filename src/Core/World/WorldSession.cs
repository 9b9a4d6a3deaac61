/*
 * Classifies the local peer from ZNet. No instance is Unavailable and a non-server is a
 * RemoteClient; a server is dedicated, an open network host, or otherwise a private local host.
 */
namespace HeimKit.Core.World
{
    /// <summary>Proven authority of the local Valheim peer.</summary>
    internal static class WorldSession
    {
        internal static bool IsPlayerHosted(WorldSessionRole role)
            =>role==WorldSessionRole.PrivateLocalHost||role==WorldSessionRole.NetworkHost;

        internal static WorldSessionRole Identify(ZNet net)
        {
            if(net==null)return WorldSessionRole.Unavailable;
            if(!net.IsServer())return WorldSessionRole.RemoteClient;
            if(net.IsDedicated())return WorldSessionRole.DedicatedServer;
            return ZNet.IsOpenServer()?WorldSessionRole.NetworkHost:WorldSessionRole.PrivateLocalHost;
        }
    }
}
