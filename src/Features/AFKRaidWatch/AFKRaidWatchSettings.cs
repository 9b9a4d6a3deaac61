/*
 * Binds the AFKRaidWatch enable and debug entries, and builds the feature's debug logging policy
 * from its own DebugMode combined with the shared diagnostics settings.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Features.AFKRaidWatch
{
    public sealed class AFKRaidWatchSettings
    {
        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<bool> DebugMode { get; }
        public DebugLoggingPolicy DebugLogging { get; }

        public AFKRaidWatchSettings(ConfigFile config, ManualLogSource logger)
        {
            Enabled = config.Bind("AFKRaidWatch", "Enabled", true,
                "Protect inferred-idle-only locations from new normal automatic random raids. " +
                "File edits require a restart. HeimKit Settings applies changes live.");
            DebugMode = config.Bind("AFKRaidWatch", "DebugMode", false,
                "Enable raid diagnostics; hidden suppression takes precedence. Restart after edits.");
            // DebugMode is passed in so the resolved policy can take the feature's own switch into
            // account along with the shared diagnostics entries.
            DebugLogging = DebugLoggingResolver.Resolve(config, "AFKRaidWatch",
                HeimKit.Configuration.DiagnosticsSettings.Bind(config), logger, DebugMode);
        }
    }
}
