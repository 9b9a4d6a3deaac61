using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Features.SeaSalvage;

/// <summary>Valid and restart-safe settings for SeaSalvage.</summary>
public sealed class SeaSalvageSettings
{
    /// <summary>Gets whether the module is enabled.</summary>
    public ConfigEntry<bool> Enabled { get; }
    /// <summary>Gets the module diagnostics switch consumed by DEBUG_LOG.</summary>
    public ConfigEntry<bool> DebugMode { get; }
    /// <summary>Gets the shared DEBUG / DEBUG_LOG policy.</summary>
    public DebugLoggingPolicy DebugLogging { get; }
    /// <summary>Gets the minimum required water-to-item depth.</summary>
    public ConfigEntry<float> MinimumDepthMeters { get; }
    /// <summary>Gets the maximum water-to-item depth.</summary>
    public ConfigEntry<float> MaximumDepthMeters { get; }
    /// <summary>Gets the required unchanged source settling duration.</summary>
    public ConfigEntry<float> DelaySeconds { get; }
    /// <summary>Gets the rotating player-centered candidate range.</summary>
    public ConfigEntry<float> ScanRangeMeters { get; }
    /// <summary>Gets the maximum horizontal distance per crate group; zero disables grouping.</summary>
    public ConfigEntry<float> GroupRadiusMeters { get; }
    /// <summary>Gets safe slots per one-to-four-slot crate.</summary>
    public ConfigEntry<int> SlotsPerCrate { get; }
    /// <summary>Gets the maximum whole source transfers per pass.</summary>
    public ConfigEntry<int> MaxItemsPerPass { get; }
    /// <summary>Gets the processing interval in seconds.</summary>
    public ConfigEntry<float> IntervalSeconds { get; }

    /// <summary>Binds and validates SeaSalvage configuration.</summary>
    public SeaSalvageSettings(ConfigFile config, ManualLogSource logger)
    {
        // Every setting here notes that a restart is needed after edits, except DebugMode.
        const string section = "SeaSalvage";
        Enabled = config.Bind(section, nameof(Enabled), true, "Enable SeaSalvage. Restart after edits.");
        DebugMode = config.Bind(section, nameof(DebugMode), false, "Enable feature diagnostics through the shared debug policy.");
        // The depth ranges overlap, so a minimum of 100 with a maximum of 4 passes range checks;
        // nothing here requires minimum below maximum.
        MinimumDepthMeters = config.Bind(section, nameof(MinimumDepthMeters), 4f,
            new ConfigDescription("Minimum item depth beneath native water. Restart after edits.", new AcceptableValueRange<float>(3, 100)));
        MaximumDepthMeters = config.Bind(section, nameof(MaximumDepthMeters), 50f,
            new ConfigDescription("Maximum salvage depth. Restart after edits.", new AcceptableValueRange<float>(4, 500)));
        DelaySeconds = config.Bind(section, nameof(DelaySeconds), 30f, new ConfigDescription(
            "Continuous unchanged source settling interval. Restart after edits.", new AcceptableValueRange<float>(10, 3600)));
        ScanRangeMeters = config.Bind(section, nameof(ScanRangeMeters), 128f, new ConfigDescription(
            "Range around a rotating ready player. Restart after edits.", new AcceptableValueRange<float>(32, 512)));
        // Zero puts each drop in its own crate; larger values measure from the first drop of the
        // group, not between neighbours.
        GroupRadiusMeters = config.Bind(section, nameof(GroupRadiusMeters), 4f, new ConfigDescription(
            "Maximum horizontal distance from first grouped drop; zero means one per crate. Restart after edits.", new AcceptableValueRange<float>(0, 10)));
        // Capped at four because a native crate has four slots and packing rejects more than four
        // sources.
        SlotsPerCrate = config.Bind(section, nameof(SlotsPerCrate), 4, new ConfigDescription(
            "Whole drops per native four-slot crate. Restart after edits.", new AcceptableValueRange<int>(1, 4)));
        MaxItemsPerPass = config.Bind(section, nameof(MaxItemsPerPass), 16, new ConfigDescription(
            "Maximum whole item drops transferred per pass. Restart after edits.", new AcceptableValueRange<int>(1, 32)));
        IntervalSeconds = config.Bind(section, nameof(IntervalSeconds), 2f, new ConfigDescription(
            "Processing interval. Restart after edits.", new AcceptableValueRange<float>(1, 30)));
        // Range checks alone may not catch NaN or infinity, so non-finite floats stop construction
        // with an exception.
        foreach (var value in new[] { MinimumDepthMeters.Value, MaximumDepthMeters.Value, DelaySeconds.Value, ScanRangeMeters.Value,
            GroupRadiusMeters.Value, IntervalSeconds.Value })
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new System.ArgumentException("SeaSalvage settings must be finite.");
        // Resolved last so the shared debug policy sees the already bound DebugMode entry.
        DebugLogging = DebugLoggingResolver.Resolve(config, section, DiagnosticsSettings.Bind(config), logger, DebugMode);
    }
}
