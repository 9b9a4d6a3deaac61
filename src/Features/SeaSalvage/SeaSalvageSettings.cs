/*
 * Binds the SeaSalvage configuration entries in one section, each with its default and allowed
 * range, and exposes them as properties. After binding, it checks that every float tuning value is
 * finite, then resolves the feature's debug logging policy. Construction either completes with all
 * entries bound or throws.
 */
namespace HeimKit.Features.SeaSalvage;

using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;

public sealed class SeaSalvageSettings
{
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<bool> DebugMode { get; }
    public DebugLoggingPolicy DebugLogging { get; }
    public ConfigEntry<float> MinimumDepthMeters { get; }
    public ConfigEntry<float> MaximumDepthMeters { get; }
    public ConfigEntry<float> DelaySeconds { get; }
    public ConfigEntry<float> ScanRangeMeters { get; }
    public ConfigEntry<float> GroupRadiusMeters { get; }
    public ConfigEntry<int> SlotsPerCrate { get; }
    public ConfigEntry<int> MaxItemsPerPass { get; }
    public ConfigEntry<float> IntervalSeconds { get; }

    public SeaSalvageSettings(ConfigFile config, ManualLogSource logger)
    {
        Enabled = config.Bind("SeaSalvage", "Enabled", true, "Enable SeaSalvage. File edits require a restart. HeimKit Settings applies changes live.");
        DebugMode = config.Bind("SeaSalvage", "DebugMode", false, "Enable feature diagnostics through the shared debug policy.");
        MinimumDepthMeters = config.Bind("SeaSalvage", "MinimumDepthMeters", 4.0f, new ConfigDescription("Minimum item depth beneath native water. Restart after edits.", new AcceptableValueRange<float>(3.0f, 100.0f)));
        MaximumDepthMeters = config.Bind("SeaSalvage", "MaximumDepthMeters", 50.0f, new ConfigDescription("Maximum salvage depth. Restart after edits.", new AcceptableValueRange<float>(4.0f, 500.0f)));
        DelaySeconds = config.Bind("SeaSalvage", "DelaySeconds", 30.0f, new ConfigDescription("Continuous unchanged source settling interval. Restart after edits.", new AcceptableValueRange<float>(10.0f, 3600.0f)));
        ScanRangeMeters = config.Bind("SeaSalvage", "ScanRangeMeters", 128.0f, new ConfigDescription("Range around a rotating ready player. Restart after edits.", new AcceptableValueRange<float>(32.0f, 512.0f)));
        // A radius of 0.0 is allowed by its range and, per its description, gives one drop per
        // crate.
        GroupRadiusMeters = config.Bind("SeaSalvage", "GroupRadiusMeters", 4.0f, new ConfigDescription("Maximum horizontal distance from first grouped drop; zero means one per crate. Restart after edits.", new AcceptableValueRange<float>(0.0f, 10.0f)));
        // The range 1 to 4 matches the four-source limit enforced when inventory payloads are
        // packed.
        SlotsPerCrate = config.Bind("SeaSalvage", "SlotsPerCrate", 4, new ConfigDescription("Whole drops per native four-slot crate. Restart after edits.", new AcceptableValueRange<int>(1, 4)));
        MaxItemsPerPass = config.Bind("SeaSalvage", "MaxItemsPerPass", 16, new ConfigDescription("Maximum whole item drops transferred per pass. Restart after edits.", new AcceptableValueRange<int>(1, 32)));
        IntervalSeconds = config.Bind("SeaSalvage", "IntervalSeconds", 2.0f, new ConfigDescription("Processing interval. Restart after edits.", new AcceptableValueRange<float>(1.0f, 30.0f)));

        // Only the float entries are gathered here. The two integer settings are not part of this
        // check.
        float[] tuning = [MinimumDepthMeters.Value, MaximumDepthMeters.Value, DelaySeconds.Value,
            ScanRangeMeters.Value, GroupRadiusMeters.Value, IntervalSeconds.Value];
        foreach (float value in tuning)
        {
            // A single NaN or infinite value throws and aborts construction, so no instance exists
            // with non-finite tuning.
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new ArgumentException("SeaSalvage settings must be finite.");
        }

        // Resolved last, from the DebugMode entry together with the shared diagnostics settings
        // bound from the same config file.
        DebugLogging = DebugLoggingResolver.Resolve(config, "SeaSalvage", DiagnosticsSettings.Bind(config), logger, DebugMode);
    }
}
