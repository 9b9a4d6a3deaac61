/*
 * Two shared log topics, presence and afk, created once for callers of the diagnostic log.
 */
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Players
{
    public static class PlayerLogTopics
    {
        public static readonly LogTopic Presence = new LogTopic("presence");
        public static readonly LogTopic Afk = new LogTopic("afk");
    }
}
