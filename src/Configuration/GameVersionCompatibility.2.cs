/*
 * Holds one version policy per ConfigFile, created on the first Resolve and kept in a
 * ConditionalWeakTable. The constructor reads the raw AllowUnverifiedVersions value before binding
 * it, forces strict mode when that value cannot be parsed or read, and removes the retired
 * SupportedValheimVersion entry. Supports always accepts the audited version. It accepts any other
 * well-formed version string only when unverified versions are allowed, and warns once per policy
 * when it does. NeedsStartupBackup and CompareToAudited compare the leading numeric part of a
 * version with the audited one.
 */
namespace HeimKit.Configuration;

using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HeimKit.Core.Diagnostics;

/// <summary>Weak per-config version policy without a process-lifetime catalogue.</summary>
public sealed class GameVersionCompatibility
{
    public const string AuditedVersion = "1.0.30";
    private static readonly ConditionalWeakTable<ConfigFile, GameVersionCompatibility>
        Policies = new();
    private const string Section = "Compatibility";
    private const string Key = "AllowUnverifiedVersions";
    private readonly BepInEx.Logging.ManualLogSource? _logger;
    /// <summary>
    /// Set after the first unverified-version warning so that Supports logs it at most once per
    /// policy.
    /// </summary>
    private bool _reportedUnverified;

    public string RequiredVersion => AuditedVersion;
    public bool AllowUnverifiedVersions { get; }
    private GameVersionCompatibility(
        ConfigFile config, BepInEx.Logging.ManualLogSource? logger)
    {
        _logger = logger;
        // Read any persisted value before registration can create or rewrite the entry.
        bool invalid = false;
        try
        {
            // Only a present value that bool.TryParse rejects, or a read failure, counts as
            // invalid; a missing value does not.
            string? configured = Read(config, Key);
            invalid = configured is not null && !bool.TryParse(configured, out _);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            invalid = true;
        }
        ConfigEntry<bool> setting = config.Bind(Section, Key, true,
            "Allow other Valheim versions. Newer versions require a recorded world upgrade backup once per world and HeimKit/Valheim version pair. Runtime feature checks remain active. False requires the audited game version. Restart after edits.");
        if (invalid)
        {
            // Overwrites the entry with false so that AllowUnverifiedVersions below reflects
            // strict mode.
            setting.Value = false;
            Warn("Invalid or unreadable Compatibility.AllowUnverifiedVersions; using strict audited-version mode.");
        }
        // Captured once, so later edits to the entry do not change this policy object.
        AllowUnverifiedVersions = setting.Value;
        // Older builds persisted an exact version here; the setting is now retired.
        string? legacy = config.Bind(Section, "SupportedValheimVersion", "",
            (ConfigDescription?)null).Value;
        // The old value is reported only when it is non-empty; the entry is removed in either
        // case.
        if (!string.IsNullOrEmpty(legacy))
        {
            DiagnosticLog.Write(
                logger, "HeimKit",
                "Removed the retired SupportedValheimVersion setting; " +
                "Compatibility.AllowUnverifiedVersions controls version policy.",
                BepInEx.Logging.LogLevel.Info);
        }
        config.Remove(new ConfigDefinition(Section, "SupportedValheimVersion"));
    }

    /// <summary>
    /// GetValue builds a policy only for a config it has not seen yet, so the logger from that
    /// first call is the one kept.
    /// </summary>
    public static GameVersionCompatibility Resolve(
        ConfigFile config, BepInEx.Logging.ManualLogSource logger) =>
        Policies.GetValue(config,
            current => new GameVersionCompatibility(current, logger));

    public bool Supports(string gameVersion)
    {
        // Empty, over-long, padded or control-character strings are rejected even in permissive
        // mode.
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
            Warn("AllowUnverifiedVersions permits Valheim "
                + gameVersion + "; audited baseline is "
                + AuditedVersion + ". Newer server versions require a recorded world upgrade backup; runtime feature checks remain active.");
        }
        return true;
    }

    /// <summary>
    /// True only in permissive mode, for a version newer than the audited one or one with no
    /// comparable numeric prefix. For example "1.0.31" compares as 1 and needs a backup, "1.0.29"
    /// compares as -1 and does not, and a non-numeric string such as "beta" does.
    /// </summary>
    public bool NeedsStartupBackup(string gameVersion) =>
        AllowUnverifiedVersions && HasObservedVersion(gameVersion)
        && (CompareToAudited(gameVersion) is > 0
            || (CompareToAudited(gameVersion) is null
                && gameVersion != AuditedVersion));

    /// <summary>Compares the numeric semantic prefix for informational UI status.</summary>
    public static int? CompareToAudited(string gameVersion)
    {
        if (!HasObservedVersion(gameVersion))
        {
            return null;
        }
        // Keeps the leading run of digits and dots, so "0.217.46-beta" becomes "0.217.46"; a
        // trailing dot is trimmed before parsing.
        int end = 0;
        while (end < gameVersion.Length && gameVersion[end] is (>= '0' and <= '9') or '.')
        {
            ++end;
        }
        // A bare number such as "1" does not parse as a Version, so the result is null.
        if (!Version.TryParse(gameVersion[..end].TrimEnd('.'), out Version? value)
            || value.Minor < 0)
        {
            return null;
        }
        Version audited = Version.Parse(AuditedVersion);
        Version Normalized(Version semantic) => new(
            semantic.Major, semantic.Minor,
            Math.Max(0, semantic.Build), Math.Max(0, semantic.Revision));
        return Normalized(value).CompareTo(Normalized(audited));
    }

    private static bool HasObservedVersion(string? value)
    {
        // Comparing the value with its trimmed form rejects any leading or trailing whitespace.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128
            || value != value.Trim())
        {
            return false;
        }
        foreach (char character in value)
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
        DiagnosticLog.Write(
            _logger, "HeimKit", message,
            BepInEx.Logging.LogLevel.Warning);
    }

    /// <summary>
    /// Works like DebugLoggingResolver.Read but is fixed to the Compatibility section, and it also
    /// trims a bound entry's serialized value.
    /// </summary>
    private static string? Read(ConfigFile config, string key)
    {
        ConfigDefinition setting = new(Section, key);
        if (config.ContainsKey(setting))
        {
            return config[setting].GetSerializedValue().Trim();
        }
        if (!File.Exists(config.ConfigFilePath))
        {
            return null;
        }
        string currentSection = "";
        string? value = null;
        foreach (string line in File.ReadLines(config.ConfigFilePath))
        {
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
            if (split >= 0 && currentSection == Section
                && trimmed[..split].Trim() == key)
            {
                value = trimmed[(split + 1)..].Trim();
            }
        }
        return value;
    }
}
