/*
 * Binds DoorKeeper's config entries under one section and resolves its debug-logging policy. The
 * float entries declare their allowed ranges, and NaN or infinite values read at construction make
 * the constructor throw, so the module itself is never built with them.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Features.DoorKeeper;

public sealed class DoorKeeperSettings
{
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<bool> DebugMode { get; }
    public DebugLoggingPolicy DebugLogging { get; }
    public ConfigEntry<float> CloseDelaySeconds { get; }
    public ConfigEntry<float> ClearanceMeters { get; }
    public ConfigEntry<float> ScanRangeMeters { get; }
    public ConfigEntry<float> IntervalSeconds { get; }
    public DoorKeeperSettings(ConfigFile config, ManualLogSource logger)
    {
        Enabled = config.Bind("DoorKeeper", "Enabled", true, "Enable DoorKeeper. Restart after edits.");
        DebugMode = config.Bind("DoorKeeper", "DebugMode", false,
            "Enable feature diagnostics through the shared debug policy.");
        // Compared in the controller against the time since a door was first seen in its current
        // open state.
        CloseDelaySeconds = config.Bind("DoorKeeper", "CloseDelaySeconds", 5f,
            new ConfigDescription("Continuous observed open time before closing. Restart after edits.",
                new AcceptableValueRange<float>(1f, 300f)));
        // Used as the lower bound of the clearance sphere radius.
        ClearanceMeters = config.Bind("DoorKeeper", "ClearanceMeters", 3f,
            new ConfigDescription("Minimum occupancy sphere radius; native door geometry plus player allowance can enlarge it. Restart after edits.",
                new AcceptableValueRange<float>(2f, 10f)));
        ScanRangeMeters = config.Bind("DoorKeeper", "ScanRangeMeters", 64f,
            new ConfigDescription("Range around a rotating ready player. Restart after edits.",
                new AcceptableValueRange<float>(16f, 128f)));
        IntervalSeconds = config.Bind("DoorKeeper", "IntervalSeconds", 2f,
            new ConfigDescription("Processing interval. Restart after edits.",
                new AcceptableValueRange<float>(0.5f, 10f)));
        // Only the values read here are checked; edits made later aren't rechecked by this class.
        foreach (float value in new[] { CloseDelaySeconds.Value, ClearanceMeters.Value, ScanRangeMeters.Value, IntervalSeconds.Value })
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new ArgumentException("DoorKeeper settings must be finite.");
        // Resolved last, after validation, from the shared diagnostics settings and this feature's
        // DebugMode entry.
        DebugLogging = DebugLoggingResolver.Resolve(config, nameof(DoorKeeper),
            DiagnosticsSettings.Bind(config), logger, DebugMode);
    }
}
