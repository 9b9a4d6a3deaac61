/*
 * Binds every HeimMender option into one config section and keeps each entry in a list so callers
 * can enumerate them. Each description gains a note that it reloads during play, and ranges bound
 * the numeric values. Any float entry that is NaN or infinite at construction makes the
 * constructor throw. The debug policy is resolved last from the shared diagnostics settings, after
 * DebugMode exists.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Features.HeimMender;

/// <summary>All live settings for HeimMender, including damage-spread timing.</summary>
public sealed class HeimMenderSettings {
    /// <summary>
    /// Filled in binding order by the local Bind helper, so it holds every entry the properties
    /// below expose.
    /// </summary>
    public readonly List<ConfigEntryBase> Entries = new();
    public HeimMenderSettings(ConfigFile config, ManualLogSource logger) {
        ConfigEntry<T> Bind<T>(string key, T value, string description, AcceptableValueBase range = null) {
            var entry = config.Bind("HeimMender", key, value, new ConfigDescription(description + " Reloads during play.", range));
            Entries.Add(entry);
            return entry;
        }
        Enabled = Bind("Enabled", true, "Enable HeimMender. HeimKit Settings applies changes live.");
        DebugMode = Bind("DebugMode", false, "Enable shared-policy feature diagnostics.");
        AutomaticEnabled = Bind("AutomaticEnabled", true, "Enable gradual automatic repairs. HeimKit Settings applies changes live.");
        IntervalSeconds = Bind("IntervalSeconds", 300f, "Seconds between automatic repair cycles when no damaged piece is waiting.", new AcceptableValueRange<float>(10, 24 * 3600));
        // Example: with 15 here and 300 for IntervalSeconds, the next cycle comes after 15 s while
        // damaged pieces are waiting and after 300 s otherwise. A value of 0 always gives 300 s.
        CatchUpIntervalSeconds = Bind("CatchUpIntervalSeconds", 15f, "Seconds until the next automatic cycle while damaged pieces are still waiting; zero always uses IntervalSeconds.", new AcceptableValueRange<float>(0, 3600));
        RepairChancePercent = Bind("RepairChancePercent", 50f, "Independent chance per damaged candidate per cycle.", new AcceptableValueRange<float>(0, 100));
        MaxRepairsPerCycle = Bind("MaxRepairsPerCycle", 10, "Maximum automatic requests per cycle.", new AcceptableValueRange<int>(1, 200));
        ScanRangeMeters = Bind("ScanRangeMeters", 64f, "Nearby rotating-player scan radius.", new AcceptableValueRange<float>(16, 128));
        DamageQuietSeconds = Bind("DamageQuietSeconds", 60f, "Automatic deferral after observed health loss.", new AcceptableValueRange<float>(0, 3600));
        RepairSpreadSeconds = Bind("RepairSpreadSeconds", 1320f,
            "Automatic repairs are spread over this many seconds: each damaged piece waits its own random share of it after its last observed health loss. Zero disables.",
            new AcceptableValueRange<float>(0, 24 * 3600));
        HostileClearanceMeters = Bind("HostileClearanceMeters", 30f, "Automatic deferral around untamed MonsterAI; zero disables.", new AcceptableValueRange<float>(0, 64));
        AdminRadiusMeters = Bind("AdminRadiusMeters", 64f, "Default administrative repair radius.", new AcceptableValueRange<float>(1, 128));
        AdminMaxPieces = Bind("AdminMaxPieces", 200, "Maximum native requests per administrative batch.", new AcceptableValueRange<int>(1, 2000));
        // The range starts at zero and ends at int.MaxValue, so once the counter reaches the top
        // it cannot be raised again.
        RepairRequestId = Bind("RepairRequestId", 0, "Increase while running to request a batch. Startup never replays it.", new AcceptableValueRange<int>(0, int.MaxValue));
        RepairTarget = Bind("RepairTarget", "", "Exact ready player name or peer UID; empty requires one ready player.");
        // The finiteness check runs once, here. Values changed later are not checked by this
        // constructor.
        foreach (var entry in Entries)
            if (entry.BoxedValue is float number && (float.IsNaN(number) || float.IsInfinity(number))) throw new ArgumentException("HeimMender settings must be finite.");
        // Must follow the DebugMode binding, because the resolver receives that entry.
        DebugLogging = DebugLoggingResolver.Resolve(config, "HeimMender", DiagnosticsSettings.Bind(config), logger, DebugMode);
    }
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<bool> DebugMode { get; }
    public DebugLoggingPolicy DebugLogging { get; }
    public ConfigEntry<bool> AutomaticEnabled { get; }
    public ConfigEntry<float> IntervalSeconds { get; }
    public ConfigEntry<float> CatchUpIntervalSeconds { get; }
    public ConfigEntry<float> RepairChancePercent { get; }
    public ConfigEntry<int> MaxRepairsPerCycle { get; }
    public ConfigEntry<float> ScanRangeMeters { get; }
    public ConfigEntry<float> DamageQuietSeconds { get; }
    public ConfigEntry<float> RepairSpreadSeconds { get; }
    public ConfigEntry<float> HostileClearanceMeters { get; }
    public ConfigEntry<float> AdminRadiusMeters { get; }
    public ConfigEntry<int> AdminMaxPieces { get; }
    public ConfigEntry<int> RepairRequestId { get; }
    public ConfigEntry<string> RepairTarget { get; }
}
