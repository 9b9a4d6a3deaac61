/*
 * Binds every HeimMender option under the HeimMender config section through a local Bind helper,
 * which appends a reload note to each description and records the entry in Entries. Once all
 * options are bound, a float value that is NaN or infinite stops construction with an
 * ArgumentException. The debug logging policy is then resolved from the shared diagnostics
 * settings and DebugMode.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using DiagnosticsSettings = HeimKit.Configuration.DiagnosticsSettings;
using HeimKit.Configuration;
using System.Collections.Generic;

namespace HeimKit.Features.HeimMender
{
    public sealed class HeimMenderSettings
    {
        /// <summary>
        /// Bind fills this list in declaration order, and the finite check below walks it, so every
        /// option must be created through Bind.
        /// </summary>
        public readonly List<ConfigEntryBase> Entries = new();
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

        public HeimMenderSettings(ConfigFile config, ManualLogSource logger)
        {
            Enabled = Bind("Enabled", true, "Enable HeimMender. HeimKit Settings applies changes live.");
            DebugMode = Bind("DebugMode", false, "Enable shared-policy feature diagnostics.");
            AutomaticEnabled = Bind("AutomaticEnabled", true, "Enable gradual automatic repairs. HeimKit Settings applies changes live.");
            // BepInEx clamps values outside each AcceptableValueRange; for example,
            // MaxRepairsPerCycle stays between 1 and 200.
            IntervalSeconds = Bind("IntervalSeconds", 300f, "Seconds between automatic repair cycles when no damaged piece is waiting.", new AcceptableValueRange<float>(10, 86400));
            CatchUpIntervalSeconds = Bind("CatchUpIntervalSeconds", 15f, "Seconds until the next automatic cycle while damaged pieces are still waiting; zero always uses IntervalSeconds.", new AcceptableValueRange<float>(0, 3600));
            RepairChancePercent = Bind("RepairChancePercent", 50f, "Independent chance per damaged candidate per cycle.", new AcceptableValueRange<float>(0, 100));
            MaxRepairsPerCycle = Bind("MaxRepairsPerCycle", 10, "Maximum automatic requests per cycle.", new AcceptableValueRange<int>(1, 200));
            ScanRangeMeters = Bind("ScanRangeMeters", 64f, "Nearby rotating-player scan radius.", new AcceptableValueRange<float>(16, 128));
            DamageQuietSeconds = Bind("DamageQuietSeconds", 60f, "Automatic deferral after observed health loss.", new AcceptableValueRange<float>(0, 3600));
            RepairSpreadSeconds = Bind("RepairSpreadSeconds", 1320f, "Automatic repairs are spread over this many seconds: each damaged piece waits its own random share of it after its last observed health loss. Zero disables.", new AcceptableValueRange<float>(0, 86400));
            HostileClearanceMeters = Bind("HostileClearanceMeters", 30f, "Automatic deferral around untamed MonsterAI; zero disables.", new AcceptableValueRange<float>(0, 64));
            AdminRadiusMeters = Bind("AdminRadiusMeters", 64f, "Default administrative repair radius.", new AcceptableValueRange<float>(1, 128));
            AdminMaxPieces = Bind("AdminMaxPieces", 200, "Maximum native requests per administrative batch.", new AcceptableValueRange<int>(1, 2000));
            RepairRequestId = Bind("RepairRequestId", 0, "Increase while running to request a batch. Startup never replays it.", new AcceptableValueRange<int>(0, int.MaxValue));
            RepairTarget = Bind("RepairTarget", "", "Exact ready player name or peer UID; empty requires one ready player.");
            // Runs after all binds so the loop sees every entry; only float entries are checked,
            // and a single bad value prevents the settings object from being built.
            foreach (ConfigEntryBase entry in Entries)
                if (entry.BoxedValue is float number && (float.IsNaN(number) || float.IsInfinity(number)))
                    throw new ArgumentException("HeimMender settings must be finite.");
            // Resolved last, after the finite check, with DebugMode passed in as this feature's
            // own switch.
            DebugLogging = DebugLoggingResolver.Resolve(config, "HeimMender", DiagnosticsSettings.Bind(config), logger, DebugMode);

            ConfigEntry<T> Bind<T>(string key, T value, string description, AcceptableValueBase range = null)
            {
                // Example: IntervalSeconds is stored with its range and the description "Seconds
                // between automatic repair cycles when no damaged piece is waiting. Reloads during
                // play."
                ConfigEntry<T> entry = config.Bind("HeimMender", key, value, new ConfigDescription(
                    $"{description} Reloads during play.", range));
                Entries.Add(entry);
                return entry;
            }
        }
    }
}
