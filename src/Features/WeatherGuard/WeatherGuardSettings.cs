/*
 * Binds WeatherGuard's BepInEx configuration entries when constructed and resolves a debug logging
 * policy from them. GlobalDebugMode and DebugMode are bound before DebugLoggingResolver.Resolve is
 * called, because both are passed to it.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Features.WeatherGuard.Models;

namespace HeimKit.Features.WeatherGuard;

public sealed class WeatherGuardSettings
{
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<bool> ProtectRain { get; }
    public ConfigEntry<bool> ProtectUnderwater { get; }
    public ConfigEntry<string> ExcludedPrefabs { get; }
    public ConfigEntry<bool> ReuseSceneLists { get; }
    public ConfigEntry<bool> DebugMode { get; }
    public ConfigEntry<bool> GlobalDebugMode { get; }
    /// <summary>
    /// A resolved policy rather than a config entry. It is computed once in the constructor.
    /// </summary>
    public DebugLoggingPolicy DebugLogging { get; }
    public ConfigEntry<DebugLogLevel> DebugLogLevel { get; }
    public ConfigEntry<bool> LogWorldCreatedItems { get; }

    /// <summary>
    /// The logger is optional and is passed only to the debug logging resolver.
    /// </summary>
    public WeatherGuardSettings(ConfigFile config, ManualLogSource? logger = null)
    {
        Enabled = config.Bind("WeatherGuard", "Enabled", true,
            "Enable automatic rain/water-wear protection for player-built structures using server processing. Preserve creators. World-created repair claims are inactive. File edits require a restart. HeimKit Settings applies changes live.");
        ProtectRain = config.Bind("WeatherGuard", "ProtectRain", true,
            "Prevent rain wear on eligible structures. File edits require a restart. HeimKit Settings applies changes live.");
        ProtectUnderwater = config.Bind("WeatherGuard", "ProtectUnderwater", true,
            "Prevent underwater wetness wear on eligible structures. File edits require a restart. HeimKit Settings applies changes live.");
        ExcludedPrefabs = config.Bind("WeatherGuard", "ExcludedPrefabs", "",
            "Comma-separated exact case-sensitive prefab identifiers to leave under native processing; no wildcards. Restart after edits.");
        ReuseSceneLists = config.Bind("WeatherGuard", "ReuseSceneLists", true,
            "Reuse the extra scene-object list between frames while nothing relevant has changed. Set false to rebuild it every frame. Restart after edits.");
        // Bound by the shared DiagnosticsSettings helper rather than directly in the WeatherGuard
        // section.
        GlobalDebugMode = DiagnosticsSettings.Bind(config);
        DebugMode = config.Bind("WeatherGuard", "DebugMode", false,
            "Enable diagnostics for this feature even when global DebugMode is off. The hidden suppression override still takes precedence. Restart after edits.");
        DebugLogging = DebugLoggingResolver.Resolve(
            config, "WeatherGuard", GlobalDebugMode, logger, DebugMode);
        // Accepted values are limited by WeatherGuardDebugLogLevelValues. The default is Detailed.
        DebugLogLevel = config.Bind("WeatherGuard", "DebugLogLevel",
            Models.DebugLogLevel.Detailed, new ConfigDescription(
                "DebugMode output: Medium reports the grouped prevention path; Detailed adds native-condition, health-anomaly, loading, ownership and support evidence. Restart after edits.",
                new WeatherGuardDebugLogLevelValues()));
        LogWorldCreatedItems = config.Bind("WeatherGuard", "LogWorldCreatedItems",
            false,
            "Include otherwise qualifying world-created structures in debug logs. Logging only; these structures remain unprotected. Restart after edits.");
    }
}
