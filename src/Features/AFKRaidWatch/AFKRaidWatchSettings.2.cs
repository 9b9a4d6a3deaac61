/*
 * Binds the feature's Enabled and DebugMode entries in the AFKRaidWatch section. It then resolves
 * the debug logging policy from the shared diagnostics settings together with DebugMode.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Features.AFKRaidWatch
{
    /// <summary>Configuration entries of the raid watch feature.</summary>
    public sealed class AFKRaidWatchSettings
    {
        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<bool> DebugMode { get; }
        public DebugLoggingPolicy DebugLogging { get; }

        public AFKRaidWatchSettings(ConfigFile config, ManualLogSource logger)
        {
            Enabled = config.Bind("AFKRaidWatch", "Enabled", true,
                "Protect inferred-idle-only locations from new normal automatic random raids. Restart after edits.");
            DebugMode = config.Bind("AFKRaidWatch", "DebugMode", false,
                "Enable raid diagnostics; hidden suppression takes precedence. Restart after edits.");
            // DebugMode is passed to the resolver, so the resulting DebugLogging policy, rather
            // than the raw entry, is what should be checked.
            DebugLogging = DebugLoggingResolver.Resolve(config, "AFKRaidWatch",
                DiagnosticsSettings.Bind(config), logger, DebugMode);
        }
    }
}
