/*
 * Loads heimkit.cfg through BepInEx, binds the shared Compatibility, Diagnostics and
 * PlayerActivity settings, and keeps those three sections at the top of the file.
 * ConfigurationLoader opens the ConfigFile with saving deferred and lets the caller bind
 * everything. It then saves once, reorders the sections with ConfigurationLayout, and reorders
 * again after every later saved setting change. DebugLoggingResolver and GameVersionCompatibility
 * each cache one result per ConfigFile, and both read raw file text for values that must be
 * checked before or without binding. DebugLoggingPolicy combines the global DebugMode, an optional
 * feature DebugMode and a hidden per-section override into one enabled flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players.Models;

namespace HeimKit.Configuration;

/// <summary>
/// Reorders an INI-style file so the shared sections come first. Each block runs from its header
/// line up to the next header, so comment and blank lines just before a header move with the
/// section above it.
/// </summary>
public static class ConfigurationLayout
{
    // Shared sections are written ahead of per-feature sections; every
    // section keeps its complete existing text.
    private static readonly HashSet<string> SharedSections =
        new(StringComparer.Ordinal)
        {
            "Compatibility",
            "Diagnostics",
            "PlayerActivity"
        };

    /// <summary>
    /// Runs after each save. A file with no header lines is left as it is.
    /// </summary>
    public static void Apply(string path)
    {
        var text = File.ReadAllText(path);
        // Multiline anchors match whole header lines, and \r? lets CRLF files match. The capture
        // excludes the brackets, so "[Diagnostics]" yields Diagnostics.
        var matches = Regex.Matches(text, @"^\[([^\r\n]+)\]\r?$", RegexOptions.Multiline);
        if (matches.Count == 0)
        {
            return;
        }

        var sections = new List<(bool Priority, string Text)>();
        for (var index = 0; index < matches.Count; ++index)
        {
            var start = matches[index].Index;
            // The last section runs to the end of the file.
            var end = index + 1 < matches.Count
                ? matches[index + 1].Index
                : text.Length;
            sections.Add((
                SharedSections.Contains(matches[index].Groups[1].Value),
                text.Substring(start, end - start)));
        }

        // Text before the first header stays at the top.
        var prefix = text.Substring(0, matches[0].Index);
        // OrderBy is a stable sort on !Priority, so shared sections keep their relative order
        // ahead of the rest, which keep theirs. For example, [Feature][Diagnostics][Compatibility]
        // becomes [Diagnostics][Compatibility][Feature].
        var reorganized = prefix +
            string.Concat(sections.OrderBy(section => !section.Priority)
                .Select(section => section.Text));

        // Leave the file untouched when the order is already correct.
        if (!string.Equals(text, reorganized, StringComparison.Ordinal))
        {
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(path, reorganized, new UTF8Encoding(false));
        }
    }
}

public static class ConfigurationLoader
{
    /// <summary>
    /// Opens heimkit.cfg in configDirectory and lets bindSettings bind every entry. It writes the
    /// file once in the shared-first layout and returns what bindSettings built; any failure is
    /// logged and rethrown.
    /// </summary>
    public static T Load<T>(
        string configDirectory,
        ManualLogSource logger,
        Func<ConfigFile, T> bindSettings)
    {
        var path = Path.Combine(configDirectory, "heimkit.cfg");
        // Only decides whether the startup message says loaded or created.
        var existed = File.Exists(path);
        try
        {
            // Saving on each Set is off while binding, so the file is written once after all
            // entries exist.
            var config = new ConfigFile(path, false)
            {
                SaveOnConfigSet = false
            };
            var settings = bindSettings(config);
            config.Save();
            // Save writes the file in the ConfigFile's own order, so the layout has to be applied
            // after it.
            ConfigurationLayout.Apply(path);
            // From here on, setting changes are saved, and the handler below restores the layout
            // each time.
            config.SaveOnConfigSet = true;
            config.SettingChanged += (_, _) =>
            {
                // Skips reordering whenever saving on set has been turned off again.
                if (!config.SaveOnConfigSet)
                {
                    return;
                }

                // A reorder failure is logged, not thrown, so the setting change itself still
                // stands.
                try
                {
                    ConfigurationLayout.Apply(path);
                }
                catch (Exception exception)
                {
                    DiagnosticLog.Write(
                        logger,
                        "HeimKit",
                        CoreLogTopics.Config,
                        "Could not organize saved configuration sections.",
                        level: LogLevel.Error,
                        exception: exception);
                }
            };
            DiagnosticLog.Write(
                logger,
                "HeimKit",
                existed
                    ? $"Loaded configuration: {path}."
                    : $"Created default configuration: {path}.",
                LogLevel.Info);
            return settings;
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write(
                logger,
                "HeimKit",
                CoreLogTopics.Config,
                $"Could not load or create configuration at {path}.",
                level: LogLevel.Error,
                exception: exception);
            // Callers get the original exception after it is logged.
            throw;
        }
    }
}

/// <summary>
/// Decides whether a feature logs debug output, using a global switch, an optional feature switch
/// and a suppression flag fixed at construction.
/// </summary>
public sealed class DebugLoggingPolicy
{
    private readonly ConfigEntry<bool> _global;
    private readonly ConfigEntry<bool>? _feature;

    public DebugLoggingPolicy(
        ConfigEntry<bool> global,
        bool suppressed,
        ConfigEntry<bool>? feature = null)
    {
        _global = global;
        _feature = feature;
        Suppressed = suppressed;
    }

    public bool Suppressed { get; }
    /// <summary>
    /// Either switch turns debugging on, and suppression always wins. Global false, feature true
    /// and not suppressed gives true; any suppressed case gives false.
    /// </summary>
    public bool ConfiguredEnabled =>
        (_global.Value || _feature?.Value == true) && !Suppressed;
    /// <summary>
    /// Adds the runtime gate from DiagnosticLog.ServerActivity on top of the configured result.
    /// </summary>
    public bool Enabled => ConfiguredEnabled &&
        DiagnosticLog.ServerActivity.Allowed;

    public void ReportStartup(
        ManualLogSource logger,
        string name,
        bool featureEnabled)
    {
        // Nothing is reported when both switches are off and the feature is not suppressed. A
        // suppressed feature is still reported, so the override shows in the log.
        if (!_global.Value && _feature?.Value != true && !Suppressed)
        {
            return;
        }

        // Delivery is reported only when the configuration actually enables debugging.
        if (ConfiguredEnabled)
        {
            DebugLoggingDelivery.Report(logger, name);
        }

        // Label precedence is suppression first, then both switches, then the feature switch
        // alone, then global. For example, global true with feature false gives global.
        var source = Suppressed
            ? "hidden_override"
            : _global.Value && _feature?.Value == true
                ? "global_and_feature"
                : _feature?.Value == true
                    ? "feature"
                    : "global";
        // The detailed record is written only when DiagnosticLog reports debug output available
        // for this name at level 1.
        if (DiagnosticLog.DebugAvailable(logger, name, level: 1))
        {
            DiagnosticLog.Write(logger, name, CoreLogTopics.Config,
                Suppressed
                    ? "Debug logging suppressed by DisableDebugLogging."
                    : source == "feature"
                        ? "Debug logging enabled by feature DebugMode."
                        : source == "global"
                            ? "Debug logging enabled by global DebugMode."
                            : "Debug logging enabled by global and feature DebugMode.",
                new[]
                {
                    new LogField("source", source),
                    DiagnosticLog.FieldAlways("global_debug_mode", _global.Value),
                    DiagnosticLog.FieldAlways("feature_debug_mode", _feature?.Value == true),
                    DiagnosticLog.FieldAlways("disable_debug_logging", Suppressed),
                    DiagnosticLog.FieldAlways(
                        "configured_debug_enabled",
                        ConfiguredEnabled),
                    DiagnosticLog.FieldAlways("feature_enabled", featureEnabled),
                    new LogField("config_section", _feature?.Definition.Section),
                    new LogField("log_schema", 2)
                },
                LogLevel.Debug);
        }
    }
}

/// <summary>
/// Reads the per-section DisableDebugLogging override once per ConfigFile and section, then builds
/// policies from it.
/// </summary>
public static class DebugLoggingResolver
{
    public const string Key = "DisableDebugLogging";

    /// <summary>
    /// Keyed weakly by ConfigFile, so cached states live only as long as that ConfigFile does.
    /// </summary>
    private static readonly ConditionalWeakTable<ConfigFile, Dictionary<string, OverrideState>> Cache = new();

    /// <summary>
    /// Suppressed holds the effective override, and Invalid marks an unparseable or unreadable
    /// value. Warned limits the warning to one per section.
    /// </summary>
    private sealed class OverrideState
    {
        public bool Suppressed;
        public bool Invalid;
        public bool Warned;
    }

    public static DebugLoggingPolicy Resolve(ConfigFile config, string section, ConfigEntry<bool> global, ManualLogSource? logger = null, ConfigEntry<bool>? feature = null)
    {
        // Locks the per-file dictionary so that concurrent callers create each section's state
        // only once.
        var sections = Cache.GetOrCreateValue(config);
        lock (sections)
        {
            // The state is computed on the first call for a section and reused afterwards, so file
            // edits take effect only after a restart.
            if (!sections.TryGetValue(section, out var state))
            {
                state = new OverrideState();
                try
                {
                    var value = Read(config, section);
                    // A missing key leaves debugging unsuppressed.
                    if (value is not null)
                    {
                        // bool.TryParse accepts true or false in any letter case. Anything else,
                        // such as yes, suppresses debugging and flags the value invalid; a read
                        // failure does the same.
                        if (bool.TryParse(value, out var parsed)) { state.Suppressed = parsed; }
                        else { state.Suppressed = true; state.Invalid = true; }
                    }
                }
                catch (IOException) { state.Suppressed = true; state.Invalid = true; }
                catch (UnauthorizedAccessException) { state.Suppressed = true; state.Invalid = true; }
                sections.Add(section, state);
            }
            // Warns once, on the first call that supplies a logger, even if earlier calls passed
            // none.
            if (state.Invalid && !state.Warned && logger is not null)
            {
                state.Warned = true;
                DiagnosticLog.Write(logger, "HeimKit", "Invalid or unreadable feature debug override; feature diagnostics suppressed until corrected and restarted", LogLevel.Warning);
            }
            // Each call returns a new policy. It shares the cached suppression but uses the
            // caller's global and feature entries.
            return new DebugLoggingPolicy(global, state.Suppressed, feature);
        }
    }

    /// <summary>
    /// Returns the bound entry's serialized value when the key is bound; otherwise it scans the
    /// file text without binding the key.
    /// </summary>
    private static string? Read(ConfigFile config, string section)
    {
        var definition = new ConfigDefinition(section, Key);
        if (config.ContainsKey(definition)) { return config[definition].GetSerializedValue(); }
        if (!File.Exists(config.ConfigFilePath)) { return null; }

        var current = "";
        string? value = null;
        // Skips comment lines, tracks the current [section] header and keeps the last matching Key
        // = value in the wanted section. A second DisableDebugLogging line therefore overrides the
        // first.
        foreach (var row in File.ReadLines(config.ConfigFilePath))
        {
            var line = row.Trim();
            if (line.StartsWith("#"))
            {
                continue;
            }
            if (line.StartsWith("[") && line.EndsWith("]")) { current = line.Substring(1, line.Length - 2); continue; }
            var index = line.IndexOf('=');
            if (index >= 0 && current == section && line.Substring(0, index).Trim() == Key) { value = line.Substring(index + 1).Trim(); }
        }
        return value;
    }
}

/// <summary>
/// Binds the Diagnostics section and keeps the verbosity entry in static state for Verbosity to
/// read.
/// </summary>
public static class DiagnosticsSettings
{
    private static ConfigEntry<DebugVerbosity>? _verbosity;
    /// <summary>
    /// Reads Normal until Bind has run.
    /// </summary>
    public static DebugVerbosity Verbosity => _verbosity?.Value ?? DebugVerbosity.Normal;

    /// <summary>
    /// Returns the global DebugMode entry, which feature policies combine with their own switch.
    /// </summary>
    public static ConfigEntry<bool> Bind(ConfigFile config)
    {
        _verbosity = config.Bind("Diagnostics", "DebugVerbosity", DebugVerbosity.Normal,
            "Normal shows concise diagnostics; Verbose adds detailed evidence when effective feature debugging is enabled. Restart after edits.");
        var debug = config.Bind("Diagnostics", "DebugMode", false,
            "Enable diagnostics for all features unless their hidden feature override suppresses them. When false, feature DebugMode settings can enable individual diagnostics. Restart after edits.");
        // Remove retired settings from the file.
        foreach (var retired in new[] { "LogStatus", "StatusIntervalSeconds",
            "LogRefillDetails", "LogRefillRequests" })
        {
            // Binding first brings any stored value for the retired key into the config's entries.
            // Remove can then drop it, and later saves leave it out.
            config.Bind("Diagnostics", retired, "", (ConfigDescription?)null);
            config.Remove(new ConfigDefinition("Diagnostics", retired));
        }
        return debug;
    }
}

/// <summary>
/// Decides which game versions are accepted, with one instance per ConfigFile, from the audited
/// version and the AllowUnverifiedVersions setting.
/// </summary>
public sealed class GameVersionCompatibility
{
    public const string AuditedVersion = "1.0.21";
    private const string Section = "Compatibility";
    private const string Key = "AllowUnverifiedVersions";

    /// <summary>
    /// Holds one policy per ConfigFile; the logger from the first Resolve call is the one kept.
    /// </summary>
    private static readonly ConditionalWeakTable<ConfigFile, GameVersionCompatibility> Policies = new();

    private readonly ManualLogSource _logger;
    /// <summary>
    /// Lets the unverified-version warning in Supports appear once per instance.
    /// </summary>
    private bool _reportedUnverified;

    public string RequiredVersion => AuditedVersion;
    public bool AllowUnverifiedVersions { get; }

    private GameVersionCompatibility(
        ConfigFile config,
        ManualLogSource logger)
    {
        _logger = logger;
        var invalid = false;
        try
        {
            // Checked on the raw text before Bind, so an unparseable stored value can be detected.
            // A read failure also counts as invalid.
            invalid = Read(config, Key) is { } raw &&
                !bool.TryParse(raw, out _);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            invalid = true;
        }
        var value = config.Bind(Section, Key, true,
            "Allow other Valheim versions. Newer versions require a recorded world upgrade backup once per world and HeimKit/Valheim version pair. Runtime feature checks remain active. False requires the audited game version. Restart after edits.");
        if (invalid)
        {
            // A stored value that cannot be trusted falls back to strict mode.
            value.Value = false;
            Warn("Invalid or unreadable Compatibility.AllowUnverifiedVersions; using strict audited-version mode.");
        }
        // Captured once, so later edits to the entry do not change this policy.
        AllowUnverifiedVersions = value.Value;
        var retired = config.Bind(Section, "SupportedValheimVersion", "",
            (ConfigDescription?)null);
        // Logs only when the retired key held a value; the key is removed either way.
        if (!string.IsNullOrEmpty(retired.Value))
        {
            DiagnosticLog.Write(logger, "HeimKit",
                "Removed the retired SupportedValheimVersion setting; Compatibility.AllowUnverifiedVersions controls version policy.",
                LogLevel.Info);
        }
        config.Remove(new ConfigDefinition(Section, "SupportedValheimVersion"));
    }

    public static GameVersionCompatibility Resolve(
        ConfigFile config,
        ManualLogSource logger) =>
        Policies.GetValue(config, current => new GameVersionCompatibility(current, logger));

    /// <summary>
    /// Malformed strings are rejected, and the exact audited string is accepted. Any other string,
    /// older versions included, is accepted only when unverified versions are allowed.
    /// </summary>
    public bool Supports(string gameVersion)
    {
        if (!HasObservedVersion(gameVersion))
        {
            return false;
        }
        if (gameVersion == AuditedVersion)
        {
            return true;
        }
        if (!AllowUnverifiedVersions)
        {
            return false;
        }
        if (!_reportedUnverified)
        {
            _reportedUnverified = true;
            Warn(
                $"AllowUnverifiedVersions permits Valheim {gameVersion}; audited baseline is {AuditedVersion}. Newer server versions require a recorded world upgrade backup; runtime feature checks remain active.");
        }
        return true;
    }

    /// <summary>
    /// Requires AllowUnverifiedVersions, and when the version is comparable only newer ones need a
    /// backup: 1.0.22 gives true, 0.9.0 gives false. A version that cannot be compared, such as
    /// beta, needs one unless it equals the audited string.
    /// </summary>
    public bool NeedsStartupBackup(string gameVersion) =>
        AllowUnverifiedVersions && HasObservedVersion(gameVersion) &&
        (CompareToAudited(gameVersion) is { } comparison
            ? comparison > 0
            : gameVersion != AuditedVersion);

    /// <summary>
    /// Compares the leading numeric part of a version with the audited version and returns null
    /// when that part cannot be parsed.
    /// </summary>
    public static int? CompareToAudited(string gameVersion)
    {
        if (!HasObservedVersion(gameVersion))
        {
            return null;
        }
        var boundary = 0;
        // Stops at the first character that is neither a digit nor a dot, so 1.0.22-preview
        // compares as 1.0.22 and returns 1.
        while (boundary < gameVersion.Length &&
               ((gameVersion[boundary] >= '0' &&
                 gameVersion[boundary] <= '9') ||
                gameVersion[boundary] == '.'))
        {
            ++boundary;
        }
        // Version.TryParse needs at least major.minor, so a bare 1 yields null.
        if (!Version.TryParse(
                gameVersion[..boundary].TrimEnd('.'),
                out var observed) ||
            observed.Minor < 0)
        {
            return null;
        }
        var baseline = Version.Parse(AuditedVersion);
        return NormalizeComparableVersion(observed)
            .CompareTo(NormalizeComparableVersion(baseline));
    }

    private static Version NormalizeComparableVersion(Version value) =>
        new(value.Major, value.Minor, Math.Max(0, value.Build),
            Math.Max(0, value.Revision));

    /// <summary>
    /// Accepts a non-blank string of at most 128 characters with no surrounding whitespace and no
    /// control characters.
    /// </summary>
    private static bool HasObservedVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > 128 ||
            value != value.Trim())
        {
            return false;
        }
        foreach (var character in value)
        {
            if (char.IsControl(character))
            {
                return false;
            }
        }
        return true;
    }

    private void Warn(string message)
    {
        DiagnosticLog.Write(_logger, "HeimKit", message, LogLevel.Warning);
    }

    /// <summary>
    /// Scans raw text the same way as DebugLoggingResolver.Read, but in the Compatibility section
    /// and with the bound value trimmed.
    /// </summary>
    private static string? Read(ConfigFile config, string key)
    {
        var definition = new ConfigDefinition(Section, key);
        if (config.ContainsKey(definition))
        {
            return config[definition].GetSerializedValue().Trim();
        }
        if (!File.Exists(config.ConfigFilePath))
        {
            return null;
        }

        var current = "";
        string? value = null;
        foreach (var row in File.ReadLines(config.ConfigFilePath))
        {
            var line = row.Trim();
            if (line.StartsWith("#"))
            {
                continue;
            }
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                current = line.Substring(1, line.Length - 2);
                continue;
            }
            var index = line.IndexOf('=');
            if (index >= 0 && current == Section && line.Substring(0, index).Trim() == key)
            {
                value = line.Substring(index + 1).Trim();
            }
        }
        return value;
    }
}

/// <summary>
/// Binds the PlayerActivity section and resolves its debug policy from the global and section
/// DebugMode entries plus the hidden override.
/// </summary>
public sealed class PlayerActivitySettings
{
    public PlayerActivitySettings(
        ConfigFile config,
        ManualLogSource? logger = null)
    {
        DebugMode = config.Bind("PlayerActivity", "DebugMode", false,
            "Enable shared player activity diagnostics even when global and AFK feature DebugMode settings are off. Requires an active AFK tracking consumer; does not enable tracking or change AFK notices. Hidden suppression takes precedence. Restart after edits.");
        // DiagnosticsSettings.Bind supplies the global DebugMode entry here.
        DebugLogging = DebugLoggingResolver.Resolve(
            config,
            "PlayerActivity",
            DiagnosticsSettings.Bind(config),
            logger,
            DebugMode);
        // AcceptableValueRange bounds each numeric entry; for example, IdleTimeoutSeconds stays
        // between 30 and 3600.
        IdleTimeoutSeconds = config.Bind("PlayerActivity", "IdleTimeoutSeconds", 300f,
            new ConfigDescription(
                "How long a player must go without activity the server can detect before HeimKit considers them idle. Default: 300 seconds (5 minutes). Lower values mark players idle sooner; higher values wait longer. The join/recovery grace must also have ended. Restart after edits.",
                new AcceptableValueRange<float>(30f, 3600f)));
        JoinGraceSeconds = config.Bind("PlayerActivity", "JoinGraceSeconds", 60f,
            new ConfigDescription(
                "Minimum time a player is kept active after joining or recovering from loading, death or unreliable player information. Default: 60 seconds (1 minute). Both this grace period and the idle timeout must have passed before the player can be considered idle; the two times are not added together. Restart after edits.",
                new AcceptableValueRange<float>(0f, 600f)));
        MovementThresholdMeters = config.Bind("PlayerActivity",
            "MovementThresholdMeters", 0.5f,
            new ConfigDescription(
                "How far a player position must change from the last activity position to count as movement. Default: 0.5 meters. Small position changes can build up to this threshold. Lower values detect smaller movements; higher values ignore more small movements. Being carried or moved by the world also counts. Restart after edits.",
                new AcceptableValueRange<float>(0.1f, 5f)));
        LookThresholdDegrees = config.Bind("PlayerActivity", "LookThresholdDegrees", 10f,
            new ConfigDescription(
                "How much a player character must turn for the server to count it as activity. Default: 10 degrees. Lower values detect smaller turns; higher values require larger turns. This checks character direction reported to the server, so moving only the camera may not count. Restart after edits.",
                new AcceptableValueRange<float>(1f, 90f)));
        SampleIntervalSeconds = config.Bind("PlayerActivity",
            "SampleIntervalSeconds", 1f,
            new ConfigDescription(
                "How often HeimKit checks player state for activity, in seconds. Default: 1 second. Lower values check more often and use more server processing; higher values check less often and may delay detecting changes. Checks run whenever an enabled feature needs idle detection, including during the day. Restart after edits.",
                new AcceptableValueRange<float>(0.2f, 5f)));
    }

    public ConfigEntry<bool> DebugMode { get; }
    public ConfigEntry<float> IdleTimeoutSeconds { get; }
    public ConfigEntry<float> JoinGraceSeconds { get; }
    public ConfigEntry<float> MovementThresholdMeters { get; }
    public ConfigEntry<float> LookThresholdDegrees { get; }
    public ConfigEntry<float> SampleIntervalSeconds { get; }
    public DebugLoggingPolicy DebugLogging { get; }

    /// <summary>
    /// Copies the current entry values, so later edits affect only snapshots taken after them.
    /// </summary>
    public PlayerActivityOptions Options() => new(
        IdleTimeoutSeconds.Value, JoinGraceSeconds.Value,
        MovementThresholdMeters.Value, LookThresholdDegrees.Value,
        SampleIntervalSeconds.Value);
}

/// <summary>
/// Selects concise or detailed diagnostics; DiagnosticsSettings falls back to Normal.
/// </summary>
public enum DebugVerbosity
{
    Normal,
    Verbose
}
