/*
 * Declares shared command, follow and travel log topics for tame travel diagnostics.
 */
using HeimKit.Core.Diagnostics;

namespace HeimKit.Features.TameTravel {
    public static class TameTravelLogTopics {
        public static readonly LogTopic Command = new LogTopic("command");
        public static readonly LogTopic Follow = new LogTopic("follow");
        public static readonly LogTopic Travel = new LogTopic("travel");
    }
}
