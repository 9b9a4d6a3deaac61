// Stand-in for the game's platform layer (Splatform): the distribution platform and its local user.
// A host option; null where no platform is available (a dedicated server by default).
namespace Splatform
{
    public static partial class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; set; }
    }

    public sealed partial class DistributionPlatform
    {
        public DistributionPlatform(LocalUser localUser) { LocalUser = localUser; }
        public LocalUser LocalUser { get; }
    }

    public sealed partial class LocalUser
    {
        public LocalUser(PlatformUserID platformUserID) { PlatformUserID = platformUserID; }
        public PlatformUserID PlatformUserID { get; }
    }

    /// <summary>An account id on a platform, written "Platform_id" (for example "Steam_76561190000000001").</summary>
    public readonly partial struct PlatformUserID : System.IEquatable<PlatformUserID>
    {
        public PlatformUserID(string platform, string userID) { m_platform = platform ?? ""; m_userID = userID ?? ""; }
        public readonly string m_platform;
        public readonly string m_userID;
        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => (m_platform ?? "").GetHashCode() ^ (m_userID ?? "").GetHashCode();
        public override string ToString() => m_platform + "_" + m_userID;
    }
}
