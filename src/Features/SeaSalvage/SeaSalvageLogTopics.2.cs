using HeimKit.Core.Diagnostics;

namespace HeimKit.Features.SeaSalvage;

/// <summary>SeaSalvage logging topics exposed through the shared module-prefixed diagnostics facade.</summary>
public static class SeaSalvageLogTopics
{
    /// <summary>Sea-salvage lifecycle, settling, cargo recording, and source destruction.</summary>
    public static readonly LogTopic Salvage = new("salvage");
}
