using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Features.TameTravel;

/// <summary>Public configuration for follow spacing and validated portal travel.</summary>
public sealed class TameTravelSettings
{
    /// <summary>Enables validated explicit-follow portal travel.</summary>
    public ConfigEntry<bool> Enabled { get; }
    /// <summary>Brings following Dead Raiser summons through linked portals and dungeon doors.</summary>
    public ConfigEntry<bool> SummonTravel { get; }
    /// <summary>Enables detailed feature diagnostics.</summary>
    public ConfigEntry<bool> DebugMode { get; }
    /// <summary>Resolved policy shared by loader, feature, and builder.</summary>
    public DebugLoggingPolicy DebugLogging { get; }
    /// <summary>Target selection range in metres.</summary>
    public ConfigEntry<float> CommandRangeMeters { get; }
    /// <summary>Enables bounded follow spacing after explicit follow selection.</summary>
    public ConfigEntry<bool> FollowSpacingEnabled { get; }
    /// <summary>Horizontal distance at which native following is suppressed.</summary>
    public ConfigEntry<float> FollowStopDistanceMeters { get; }
    /// <summary>Horizontal distance at which native following resumes once suppressed.</summary>
    public ConfigEntry<float> FollowResumeDistanceMeters { get; }
    /// <summary>Global cap on server-controlled followers.</summary>
    public ConfigEntry<int> MaxControlledFollowers { get; }
    /// <summary>Maximum follower distance from the player and source portal.</summary>
    public ConfigEntry<float> FollowerRangeMeters { get; }
    /// <summary>Combined lifetime of optional waiting consent.</summary>
    public ConfigEntry<float> FollowConsentSeconds { get; }
    /// <summary>Maximum observation window for a travel destination.</summary>
    public ConfigEntry<float> TravelWindowSeconds { get; }
    /// <summary>Maximum tames included in one traversal.</summary>
    public ConfigEntry<int> MaxFollowersPerTraversal { get; }
    /// <summary>Binds finite, clamped travel and follow-control settings.</summary>
    public TameTravelSettings(ConfigFile config, ManualLogSource logger)
    {
        // Enabled and FollowSpacingEnabled are read wherever the feature checks them, so a live
        // toggle takes effect without rebuilding these settings.
        Enabled = config.Bind("TameTravel", "Enabled", true,
            "Enable validated portal travel for explicitly following tames. File edits require a restart. HeimKit Settings applies changes live.");
        SummonTravel = config.Bind("TameTravel", "SummonTravel", true,
            "Bring following Dead Raiser summons through linked portals and native dungeon entrances and exits.");
        DebugMode = config.Bind("TameTravel", "DebugMode", false,
            "Enable feature diagnostics through the shared debug policy.");
        // Clamped to 2–12 metres. The 32-metre figure in the description is a separate Stay radius
        // that this entry does not control.
        CommandRangeMeters = config.Bind("TameTravel", "CommandRangeMeters", 8f,
            new ConfigDescription("Maximum follow/wait selection distance. Stay addresses your associated animals within 32 metres.", new AcceptableValueRange<float>(2f, 12f)));
        FollowSpacingEnabled = config.Bind("TameTravel", "FollowSpacingEnabled", true,
            "Use bounded server ownership to apply follow spacing after an explicit follow command. File edits require a restart. HeimKit Settings applies changes live.");
        // The stop and resume ranges overlap (3–12 and 4–16), so this binding alone does not keep
        // resume above stop.
        FollowStopDistanceMeters = config.Bind("TameTravel", "FollowStopDistanceMeters", 4f,
            new ConfigDescription("Horizontal follow stopping distance; enlarged when needed for animal and player clearance.", new AcceptableValueRange<float>(3f, 12f)));
        FollowResumeDistanceMeters = config.Bind("TameTravel", "FollowResumeDistanceMeters", 5f,
            new ConfigDescription("Horizontal distance to resume following; effective value is at least the stop distance plus one metre.", new AcceptableValueRange<float>(4f, 16f)));
        // This is a global count of server-controlled followers. MaxFollowersPerTraversal
        // separately caps a single trip.
        MaxControlledFollowers = config.Bind("TameTravel", "MaxControlledFollowers", 8,
            new ConfigDescription("Global cap on server-controlled followers; native following remains when capacity is unavailable.", new AcceptableValueRange<int>(1, 16)));
        FollowerRangeMeters = config.Bind("TameTravel", "FollowerRangeMeters", 20f,
            new ConfigDescription("Maximum follower distance from player and source portal at entry.", new AcceptableValueRange<float>(5f, 32f)));
        // Clamped to 30 seconds–30 minutes. Only the optional waiting consent expires this way.
        FollowConsentSeconds = config.Bind("TameTravel", "FollowConsentSeconds", 300f,
            new ConfigDescription("Optional portal-wait consent lifetime; one traversal consumes it. Active follow permission lasts for the current player session until stopped or invalidated.", new AcceptableValueRange<float>(30f, 1800f)));
        TravelWindowSeconds = config.Bind("TameTravel", "TravelWindowSeconds", 30f,
            new ConfigDescription("Maximum time to observe corresponding portal arrival.", new AcceptableValueRange<float>(15f, 60f)));
        MaxFollowersPerTraversal = config.Bind("TameTravel", "MaxFollowersPerTraversal", 8,
            new ConfigDescription("Maximum tames reserved for one traversal.", new AcceptableValueRange<int>(1, 16)));
        // Integer entries are left out because they cannot be non-finite. Every float entry is
        // listed here.
        float[] ranges = { CommandRangeMeters.Value, FollowStopDistanceMeters.Value, FollowResumeDistanceMeters.Value, FollowerRangeMeters.Value,
            FollowConsentSeconds.Value, TravelWindowSeconds.Value };
        // A NaN or infinite value makes the constructor throw, so no settings object with such a
        // value is ever created.
        foreach (float value in ranges) if (float.IsNaN(value) || float.IsInfinity(value)) throw new System.ArgumentException("TameTravel settings must be finite.");
        // Debug policy is resolved only after validation has passed.
        DebugLogging = DebugLoggingResolver.Resolve(config, "TameTravel", DiagnosticsSettings.Bind(config), logger, DebugMode);
    }
}
