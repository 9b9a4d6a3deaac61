/*
 * Binds the TameTravel configuration section to typed BepInEx entries, each with a default and,
 * for numeric values, an accepted range. Once every entry is bound, the constructor rejects
 * non-finite float values and resolves the feature's debug logging policy from the DebugMode entry
 * and a shared diagnostics binding. The entries are exposed as get-only properties holding the
 * ConfigEntry objects themselves rather than copies of their values.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Features.TameTravel;

public sealed class TameTravelSettings
{
    public TameTravelSettings(ConfigFile config, ManualLogSource logger)
    {
        Enabled = config.Bind("TameTravel", "Enabled", true,
            "Enable validated portal travel for explicitly following tames. Restart after edits.");
        DebugMode = config.Bind("TameTravel", "DebugMode", false,
            "Enable feature diagnostics through the shared debug policy.");
        // Accepted range is 2 to 12 metres with a default of 8; the 32 metre figure in the
        // description is text only and is not bound here.
        CommandRangeMeters = config.Bind("TameTravel", "CommandRangeMeters", 8f,
            new ConfigDescription("Maximum follow/wait selection distance. Stay addresses your associated animals within 32 metres.",
                new AcceptableValueRange<float>(2f, 12f)));
        FollowSpacingEnabled = config.Bind("TameTravel", "FollowSpacingEnabled", true,
            "Use bounded server ownership to apply follow spacing after an explicit follow command. Restart after edits.");
        // Stop distance accepts 3 to 12 metres and resume distance 4 to 16; the description's "at
        // least stop plus one metre" rule is not applied in this constructor.
        FollowStopDistanceMeters = config.Bind("TameTravel", "FollowStopDistanceMeters", 4f,
            new ConfigDescription("Horizontal follow stopping distance; enlarged when needed for animal and player clearance.",
                new AcceptableValueRange<float>(3f, 12f)));
        FollowResumeDistanceMeters = config.Bind("TameTravel", "FollowResumeDistanceMeters", 5f,
            new ConfigDescription("Horizontal distance to resume following; effective value is at least the stop distance plus one metre.",
                new AcceptableValueRange<float>(4f, 16f)));
        // Both follower caps are integers in 1 to 16 with a default of 8.
        MaxControlledFollowers = config.Bind("TameTravel", "MaxControlledFollowers", 8,
            new ConfigDescription("Global cap on server-controlled followers; native following remains when capacity is unavailable.",
                new AcceptableValueRange<int>(1, 16)));
        FollowerRangeMeters = config.Bind("TameTravel", "FollowerRangeMeters", 20f,
            new ConfigDescription("Maximum follower distance from player and source portal at entry.",
                new AcceptableValueRange<float>(5f, 32f)));
        FollowConsentSeconds = config.Bind("TameTravel", "FollowConsentSeconds", 300f,
            new ConfigDescription("Optional portal-wait consent lifetime; one traversal consumes it. Active follow permission lasts for the current player session until stopped or invalidated.",
                new AcceptableValueRange<float>(30f, 1800f)));
        TravelWindowSeconds = config.Bind("TameTravel", "TravelWindowSeconds", 30f,
            new ConfigDescription("Maximum time to observe corresponding portal arrival.",
                new AcceptableValueRange<float>(15f, 60f)));
        MaxFollowersPerTraversal = config.Bind("TameTravel", "MaxFollowersPerTraversal", 8,
            new ConfigDescription("Maximum tames reserved for one traversal.",
                new AcceptableValueRange<int>(1, 16)));
        // Only the six float entries are checked, because the two int entries cannot hold NaN or
        // infinity. The check runs after every Bind call, so a non-finite value makes the
        // constructor throw ArgumentException and no settings object is produced.
        foreach (var value in new[]
        {
            CommandRangeMeters.Value, FollowStopDistanceMeters.Value, FollowResumeDistanceMeters.Value,
            FollowerRangeMeters.Value, FollowConsentSeconds.Value, TravelWindowSeconds.Value
        })
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new ArgumentException("TameTravel settings must be finite.");
        // Resolved last because it takes the DebugMode entry bound above along with a separately
        // bound diagnostics section.
        DebugLogging = DebugLoggingResolver.Resolve(config, "TameTravel", DiagnosticsSettings.Bind(config),
            logger, DebugMode);
    }

    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<bool> DebugMode { get; }
    /// <summary>
    /// Unlike the other properties this is a policy object computed once during construction, not a
    /// ConfigEntry.
    /// </summary>
    public DebugLoggingPolicy DebugLogging { get; }
    public ConfigEntry<float> CommandRangeMeters { get; }
    public ConfigEntry<bool> FollowSpacingEnabled { get; }
    public ConfigEntry<float> FollowStopDistanceMeters { get; }
    public ConfigEntry<float> FollowResumeDistanceMeters { get; }
    public ConfigEntry<int> MaxControlledFollowers { get; }
    public ConfigEntry<float> FollowerRangeMeters { get; }
    public ConfigEntry<float> FollowConsentSeconds { get; }
    public ConfigEntry<float> TravelWindowSeconds { get; }
    public ConfigEntry<int> MaxFollowersPerTraversal { get; }
}
