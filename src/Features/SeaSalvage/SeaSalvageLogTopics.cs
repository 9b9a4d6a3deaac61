/*
 * Declares the log topic that SeaSalvage diagnostics are written under.
 */
namespace HeimKit.Features.SeaSalvage;

using HeimKit.Core.Diagnostics;

public static class SeaSalvageLogTopics
{
    public static readonly LogTopic Salvage = new("salvage");
}
