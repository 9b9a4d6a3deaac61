/*
 * Declares the three log topics that TameTravel entries are grouped under.
 */
using HeimKit.Core.Diagnostics;

namespace HeimKit.Features.TameTravel;

public static class TameTravelLogTopics
{
    public static readonly LogTopic Command = new("command"), Follow = new("follow"), Travel = new("travel");
}
