using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Players;

/// <summary>
/// Well-known topics the player source writes under, public only so feature
/// assemblies can enable or suppress them by their stable name.
/// </summary>
public static class PlayerLogTopics
{
    /// <summary>
    /// The string is the lookup key; changing it changes which settings select this topic.
    /// </summary>
    public static readonly LogTopic Presence = new LogTopic("presence");
    public static readonly LogTopic Afk = new LogTopic("afk");
}
