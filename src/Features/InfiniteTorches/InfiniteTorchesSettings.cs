/*
 * Binds the Torches config section and decides which fire objects qualify for free refilling.
 * RejectionReason returns the first reason an object is refused, or null when it is allowed. The
 * settings class exposes fireplace choices both as a bit mask and as a check by name.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Features.InfiniteTorches
{
    internal static class InfiniteTorchesRefillRules
    {
        /// <summary>
        /// Exactly these three prefab names count as fireplaces; any other name, including the
        /// braziers, does not.
        /// </summary>
        internal static bool IsFireplace(string name) =>
            name is "fire_pit" or "hearth" or "bonfire";

        /// <summary>
        /// Checks run in order and the first match wins. Fireplaces are refused unless
        /// includeFireplaces is set. Wet flames are accepted only for the three named braziers and
        /// for fireplaces. For example, "hearth" with includeFireplaces true, refillable, finite
        /// fuel, no toggle, wet flames and a maximum of 10 returns null, but a NaN maximum returns
        /// "invalid maximum fuel".
        /// </summary>
        internal static string RejectionReason(string name, bool canRefill, bool infiniteFuel,
            bool canTurnOff, bool hasWetFlames, float maximumFuel, bool includeFireplaces = false) =>
            IsFireplace(name) && !includeFireplaces ? "fire type disabled by fireplace settings" :
            !canRefill ? "refilling not supported" :
            infiniteFuel ? "already has infinite fuel" :
            canTurnOff ? "toggle-off behavior is outside the supported light-source scope" :
            hasWetFlames && name != "piece_brazierceiling01" &&
            name != "piece_brazierfloor01" &&
            name != "piece_brazierfloor02" && !IsFireplace(name) ?
                "wet-flame behavior is outside the supported light-source scope" :
            maximumFuel <= 0f || float.IsNaN(maximumFuel) || float.IsInfinity(maximumFuel) ?
                "invalid maximum fuel" : null;
    }

    public sealed class InfiniteTorchesSettings
    {
        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<float> IntervalSeconds { get; }
        public ConfigEntry<int> MaxMessagesPerPass { get; }
        public ConfigEntry<string> Prefabs { get; }
        public ConfigEntry<bool> IncludeFireplaces { get; }
        public ConfigEntry<bool> Campfires { get; }
        public ConfigEntry<bool> Hearths { get; }
        public ConfigEntry<bool> Bonfires { get; }
        /// <summary>
        /// Bits are 1 for campfire, 2 for hearth and 4 for bonfire, and the mask is 0 when
        /// IncludeFireplaces is off. All three on gives 7, and hearths only gives 2.
        /// </summary>
        internal int FireplaceSelection => !IncludeFireplaces.Value ? 0 :
            (Campfires.Value ? 1 : 0) | (Hearths.Value ? 2 : 0) | (Bonfires.Value ? 4 : 0);
        /// <summary>
        /// Needs both the master switch and the flag for that one type, so a name listed in Prefabs
        /// is still refused when either is off.
        /// </summary>
        internal bool FireplaceEnabled(string name) => IncludeFireplaces.Value &&
            ((name == "fire_pit" && Campfires.Value) || (name == "hearth" && Hearths.Value) ||
             (name == "bonfire" && Bonfires.Value));
        public ConfigEntry<bool> DebugMode { get; }
        public ConfigEntry<bool> GlobalDebugMode { get; }
        public DebugLoggingPolicy DebugLogging { get; }

        public InfiniteTorchesSettings(ConfigFile config, ManualLogSource? logger = null)
        {
            Enabled = config.Bind("Torches", "Enabled", true,
                "Automatically refill eligible torches, braziers and configured fires for free. " +
                "File edits require a restart. HeimKit Settings applies changes live.");
            // Range is 2 to 60 seconds, and the HeimMender reload rejects values outside it.
            IntervalSeconds = config.Bind("Torches", "IntervalSeconds", 5f,
                new ConfigDescription("Seconds between refills. Large bases may take several passes.",
                new AcceptableValueRange<float>(2f, 60f)));
            // Caps refill messages per pass between 1 and 256.
            MaxMessagesPerPass = config.Bind("Torches", "MaxMessagesPerPass", 32,
                new ConfigDescription("Limits network traffic; processing rotates across candidates.",
                new AcceptableValueRange<int>(1, 256)));
            IncludeFireplaces = config.Bind("Torches", "IncludeFireplaces", false,
                "Enable fireplace refilling, controlled individually by Campfires, Hearths and Bonfires. " +
                "False excludes these fires even if listed in Prefabs. Native smoke, shelter and water behavior remains active. " +
                "File edits require a restart. HeimKit Settings applies changes live.");
            Campfires = config.Bind("Torches", "Campfires", true,
                "Refill campfires when IncludeFireplaces is true. False excludes " +
                "them even if listed in Prefabs. File edits require a restart. HeimKit Settings applies changes live.");
            Hearths = config.Bind("Torches", "Hearths", true,
                "Refill hearths when IncludeFireplaces is true. False excludes " +
                "them even if listed in Prefabs. File edits require a restart. HeimKit Settings applies changes live.");
            Bonfires = config.Bind("Torches", "Bonfires", true,
                "Refill bonfires when IncludeFireplaces is true. False excludes " +
                "them even if listed in Prefabs. File edits require a restart. HeimKit Settings applies changes live.");
            // Comma-separated exact names. The defaults include the three braziers that
            // RejectionReason exempts from the wet-flame rule.
            Prefabs = config.Bind("Torches", "Prefabs",
                "piece_groundtorch_wood,piece_groundtorch,piece_groundtorch_green,piece_groundtorch_blue," +
                "piece_walltorch,piece_brazierceiling01,piece_brazierfloor01,piece_brazierfloor02",
                "Exact prefab allowlist. Only refillable non-toggle lights qualify. Wet-flame objects " +
                "qualify only for the three default braziers and, with IncludeFireplaces and the corresponding " +
                "type enabled, campfires, hearths and bonfires.");
            // The global flag is bound before the per-feature flag, and both go into the resolved
            // debug-logging policy for the Torches section.
            GlobalDebugMode = DiagnosticsSettings.Bind(config);
            DebugMode = config.Bind("Torches", "DebugMode", false,
                "Enable diagnostics for this feature even when global DebugMode is off. " +
                "The hidden suppression override still takes precedence. Restart after edits.");
            DebugLogging = DebugLoggingResolver.Resolve(
                config, "Torches", GlobalDebugMode, logger, DebugMode);
        }
    }
}
