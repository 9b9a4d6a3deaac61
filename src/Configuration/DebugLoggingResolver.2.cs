/*
 * Decides whether a feature's debug diagnostics may be written. DebugLoggingResolver reads a
 * hidden DisableDebugLogging value for a config section once and caches the result per ConfigFile
 * and section. It wraps that result, together with the global DebugMode entry and an optional
 * feature DebugMode entry, in a DebugLoggingPolicy. The policy re-reads both entries on every
 * access, and the cached suppression always overrides them. Enabled also requires DiagnosticLog
 * server activity to be allowed and combat to be inactive. ReportStartup logs which source turned
 * debugging on, or that debugging was suppressed.
 */
namespace HeimKit.Configuration;

using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Scheduling;

/// <summary>Resolved debug logging policy for a feature, including its hidden override.</summary>
public sealed class DebugLoggingPolicy
{
    private readonly ConfigEntry<bool> _global;
    /// <summary>
    /// Null when a section has no DebugMode of its own, in which case only the global entry counts.
    /// </summary>
    private readonly ConfigEntry<bool>? _feature;

    /// <summary>True when a valid override, or any unreadable/malformed override, suppresses diagnostics.</summary>
    public bool Suppressed { get; }
    /// <summary>Global or feature debug setting before the feature override.</summary>
    public bool ConfiguredEnabled =>
        (_global.Value || (_feature?.Value ?? false)) && !Suppressed;
    /// <summary>True only when configured diagnostics are permitted now.</summary>
    public bool Enabled =>
        ConfiguredEnabled && DiagnosticLog.ServerActivity.Allowed
        && !ModuleScheduler.Current.CombatActive;

    public void ReportStartup(
        ManualLogSource logger, string name, bool featureEnabled)
    {
        // Returns silently when neither switch is on and nothing is suppressed; a suppression is
        // still reported even though it turns logging off.
        if (!_global.Value && _feature?.Value != true && !Suppressed)
        {
            return;
        }
        // Delivery is reported only when the configured switches actually enable debugging, not in
        // suppression-only cases.
        if (ConfiguredEnabled)
        {
            DebugLoggingDelivery.Report(logger, name);
        }
        // Suppression takes priority in the label; for example global true with no feature entry
        // gives "global", global false with feature true gives "feature", and both true gives
        // "global_and_feature".
        string source = Suppressed ? "hidden_override"
            : _global.Value && _feature?.Value == true ? "global_and_feature"
            : _feature?.Value == true ? "feature" : "global";
        // The detailed record is written only if DiagnosticLog reports debug output as available
        // for this logger and name.
        if (DiagnosticLog.DebugAvailable(logger, name))
        {
            DiagnosticLog.Write(logger, name, CoreLogTopics.Config,
                Suppressed ? "Debug logging suppressed by DisableDebugLogging."
                    : source == "feature" ? "Debug logging enabled by feature DebugMode."
                    : source == "global" ? "Debug logging enabled by global DebugMode."
                    : "Debug logging enabled by global and feature DebugMode.",
                new LogField[]
                {
                    ("source", source),
                    DiagnosticLog.FieldAlways("global_debug_mode", _global.Value),
                    DiagnosticLog.FieldAlways("feature_debug_mode", _feature?.Value == true),
                    DiagnosticLog.FieldAlways("disable_debug_logging", Suppressed),
                    DiagnosticLog.FieldAlways("configured_debug_enabled", ConfiguredEnabled),
                    DiagnosticLog.FieldAlways("feature_enabled", featureEnabled),
                    ("config_section", _feature?.Definition.Section),
                    ("log_schema", 2),
                },
                LogLevel.Debug);
        }
    }

    public DebugLoggingPolicy(
        ConfigEntry<bool> global, bool suppressed,
        ConfigEntry<bool>? feature = null) =>
        (_global, _feature, Suppressed) = (global, feature, suppressed);
}

/// <summary>Hidden feature-scoped diagnostics suppression independent of server authority.</summary>
/// <remarks>
/// The override is read once per configuration file and section. A malformed or
/// unreadable value suppresses diagnostics for that section.
/// </remarks>
public static class DebugLoggingResolver
{
    public const string Key = "DisableDebugLogging";
    /// <summary>
    /// ConditionalWeakTable ties each per-section cache to its ConfigFile, so the cache is released
    /// together with the config object.
    /// </summary>
    private static readonly ConditionalWeakTable<ConfigFile,
        Dictionary<string, OverrideState>> Cache = new();

    public static DebugLoggingPolicy Resolve(
        ConfigFile config, string section,
        ConfigEntry<bool> global, ManualLogSource? logger = null,
        ConfigEntry<bool>? feature = null)
    {
        var sections = Cache.GetOrCreateValue(config);
        // The lock ensures that concurrent resolves for one file read the override once and share
        // the same state object.
        lock (sections)
        {
            // Only the first resolve for a section reads the override; later calls reuse the
            // cached state, so edits take effect only after a restart.
            if (!sections.TryGetValue(section, out OverrideState state))
            {
                state = new OverrideState();
                try
                {
                    string? text = Read(config, section);
                    // A missing value leaves the default state, which is neither suppressed nor
                    // invalid.
                    if (text is not null)
                    {
                        if (bool.TryParse(text, out bool disabled))
                        {
                            state.Suppressed = disabled;
                        }
                        else
                        {
                            // Any text that bool.TryParse rejects, such as "yes", suppresses
                            // diagnostics and is flagged as invalid.
                            state.Suppressed = true;
                            state.Invalid = true;
                        }
                    }
                }
                catch (Exception exception)
                    when (exception is IOException
                        or UnauthorizedAccessException)
                {
                    // Only IO and access errors are caught here; any other exception propagates
                    // before a state is cached, so the next call tries again.
                    state.Suppressed = true;
                    state.Invalid = true;
                }
                sections.Add(section, state);
            }
            // The warning is logged at most once per section and only when a logger is supplied; a
            // later call with a logger still warns if earlier calls had none.
            if (state.Invalid && !state.Warned && logger is not null)
            {
                state.Warned = true;
                DiagnosticLog.Write(
                    logger, "HeimKit",
                    "Invalid or unreadable feature debug override; feature diagnostics suppressed until corrected and restarted",
                    LogLevel.Warning);
            }
            return new DebugLoggingPolicy(global, state.Suppressed, feature);
        }
    }

    private sealed class OverrideState
    {
        public bool Suppressed;
        public bool Invalid;
        public bool Warned;
    }

    /// <summary>
    /// Prefers a bound entry's serialized value; otherwise the file is scanned directly, so an
    /// unbound hidden key is still honored.
    /// </summary>
    private static string? Read(ConfigFile config, string section)
    {
        ConfigDefinition setting = new(section, Key);
        if (config.ContainsKey(setting))
        {
            return config[setting].GetSerializedValue();
        }
        if (!File.Exists(config.ConfigFilePath))
        {
            return null;
        }
        string currentSection = "";
        string? value = null;
        foreach (string line in File.ReadLines(config.ConfigFilePath))
        {
            // Lines are trimmed, comment lines are skipped, and [name] lines switch the current
            // section; the last matching key in the section wins, so lines reading false and then
            // true yield "true".
            string trimmed = line.Trim();
            if (trimmed.StartsWith("#"))
            {
                continue;
            }
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                currentSection = trimmed[1..^1];
                continue;
            }
            int split = trimmed.IndexOf('=');
            if (split >= 0 && currentSection == section
                && trimmed[..split].Trim() == Key)
            {
                value = trimmed[(split + 1)..].Trim();
            }
        }
        return value;
    }
}
