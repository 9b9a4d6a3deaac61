namespace HeimKit.Core.World
{
    /// <summary>What the local peer is in the current world session.</summary>
    internal enum WorldSessionRole
    {
        Unavailable,
        RemoteClient,
        DedicatedServer,
        /// <summary>A player hosting a world that others may join.</summary>
        NetworkHost,
        /// <summary>A player hosting a world for himself alone.</summary>
        PrivateLocalHost
    }
}
