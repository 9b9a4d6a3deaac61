/*
 * Keeps one version policy per config file. It reads Compatibility.AllowUnverifiedVersions, where
 * invalid or unreadable text forces strict mode, and removes the retired SupportedValheimVersion
 * setting. Supports always accepts the exact audited version and accepts other well-formed strings
 * only when unverified versions are allowed, warning once. NeedsStartupBackup and CompareToAudited
 * compare the leading numeric part of a version with the audited one.
 */
namespace HeimKit.Configuration;

using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

public sealed class GameVersionCompatibility
{
	public const string AuditedVersion = "1.0.32";
	private const string Section = "Compatibility";
	private const string Key = "AllowUnverifiedVersions";
	/// <summary>
	/// Weakly keyed by ConfigFile. GetValue builds the policy on first use, so the first caller's
	/// logger is the one kept.
	/// </summary>
	private static readonly ConditionalWeakTable<ConfigFile, GameVersionCompatibility> Policies = new();
	private readonly ManualLogSource _logger;
	private bool _reportedUnverified;

	public string RequiredVersion => AuditedVersion;
	public bool AllowUnverifiedVersions { get; }

	private GameVersionCompatibility(ConfigFile config, ManualLogSource logger)
	{
		_logger = logger;
		bool invalid = false;
		try
		{
			// The raw text is read before Bind so that an unparseable value can be told apart from
			// a valid one.
			string raw = Read(config, Key);
			invalid = raw != null && !bool.TryParse(raw, out _);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { invalid = true; }
		var setting = config.Bind(Section, Key, true,
			"Allow other Valheim versions. Newer versions require a recorded world upgrade backup " +
			"once per world and HeimKit/Valheim version pair. Runtime feature checks remain active. " +
			"False requires the audited game version. Restart after edits.");
		if (invalid)
		{
			// Sets the entry itself to false, which AllowUnverifiedVersions then copies.
			setting.Value = false;
			Warn("Invalid or unreadable Compatibility.AllowUnverifiedVersions; using strict audited-version mode.");
		}
		// Captured once here; later changes to the entry are not seen by this policy.
		AllowUnverifiedVersions = setting.Value;
		// Binding picks up any leftover value of the retired key so it can be reported, and the
		// Remove below drops it.
		string obsolete = config.Bind(Section, "SupportedValheimVersion", "").Value;
		if (!string.IsNullOrEmpty(obsolete))
			DiagnosticLog.Write(logger, "HeimKit", "Removed the retired SupportedValheimVersion setting; Compatibility.AllowUnverifiedVersions controls version policy.", LogLevel.Info);
		config.Remove(new ConfigDefinition(Section, "SupportedValheimVersion"));
	}

	public static GameVersionCompatibility Resolve(ConfigFile config, ManualLogSource logger) =>
		Policies.GetValue(config, current => new(current, logger));

	public bool Supports(string gameVersion)
	{
		// Blank or padded strings, strings over 128 characters and strings with control characters
		// are never supported.
		if (!HasObservedVersion(gameVersion)) return false;
		if (gameVersion == AuditedVersion) return true;
		if (!AllowUnverifiedVersions) return false;
		if (!_reportedUnverified)
		{
			_reportedUnverified = true;
			Warn($"AllowUnverifiedVersions permits Valheim {gameVersion}; audited baseline is {AuditedVersion}. Newer server versions require a recorded world upgrade backup; runtime feature checks remain active.");
		}
		return true;
	}

	public bool NeedsStartupBackup(string gameVersion) =>
		AllowUnverifiedVersions && HasObservedVersion(gameVersion)
		&& (CompareToAudited(gameVersion) is { } comparison
			? comparison > 0 : gameVersion != AuditedVersion);

	public static int? CompareToAudited(string gameVersion)
	{
		if (!HasObservedVersion(gameVersion)) return null;
		int i = 0;
		while (i < gameVersion.Length
			&& (gameVersion[i] >= '0' && gameVersion[i] <= '9' || gameVersion[i] == '.')) i++;
		if (!Version.TryParse(gameVersion[..i].TrimEnd('.'), out var version)
			|| version.Minor < 0) return null;
		var audited = Version.Parse(AuditedVersion);
		return new Version(version.Major, version.Minor,
			Math.Max(0, version.Build), Math.Max(0, version.Revision)).CompareTo(
			new Version(audited.Major, audited.Minor,
				Math.Max(0, audited.Build), Math.Max(0, audited.Revision)));
	}

	private static bool HasObservedVersion(string value)
	{
		if (string.IsNullOrWhiteSpace(value) || value.Length > 128
			|| value != value.Trim()) return false;
		foreach (char ch in value)
			if (char.IsControl(ch)) return false;
		return true;
	}

	private void Warn(string message)
	{
		DiagnosticLog.Write(_logger, "HeimKit", message, LogLevel.Warning);
	}

	private static string Read(ConfigFile config, string key)
	{
		var definition = new ConfigDefinition(Section, key);
		// A bound entry gives its trimmed serialized value; otherwise the last matching line of
		// the section in the file is used.
		if (config.ContainsKey(definition)) return config[definition].GetSerializedValue().Trim();
		if (!File.Exists(config.ConfigFilePath)) return null;
		string section = "", raw = null;
		foreach (string line in File.ReadLines(config.ConfigFilePath))
		{
			string text = line.Trim();
			if (text.StartsWith("#")) continue;
			if (text.StartsWith("[") && text.EndsWith("]")) { section = text[1..^1]; continue; }
			int split = text.IndexOf('=');
			if (split >= 0 && section == Section && text[..split].Trim() == key)
				raw = text[(split + 1)..].Trim();
		}
		return raw;
	}
}
