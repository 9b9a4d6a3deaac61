/*
 * Binds the shared Diagnostics settings and keeps the verbosity and DebugMode entries in static
 * fields. Until Bind has run, these read as off and Normal.
 */
namespace HeimKit.Configuration;

using BepInEx.Configuration;
using BepInEx.Logging;

public static class DiagnosticsSettings
{
	private static ConfigEntry<DebugVerbosity> _verbosity;
	private static ConfigEntry<bool> _debugMode;

	/// <summary>
	/// Verbose detail needs both global DebugMode and Verbose verbosity.
	/// </summary>
	internal static bool VerboseEnabled =>
		_debugMode?.Value == true && Verbosity == DebugVerbosity.Verbose;

	public static DebugVerbosity Verbosity => _verbosity?.Value ?? DebugVerbosity.Normal;

	internal static DebugLoggingPolicy ObjectInteractionsPolicy(
		ConfigFile config, ManualLogSource logger)
	{
		var objectDebug = config.Bind("Diagnostics", "TraceObjectInteractions", false,
			"Trace sampled routed container requests and replies independently of feature debugging. " +
			"Restart after edits.");
		// Suppression comes from the Diagnostics section's own DisableDebugLogging override.
		return DebugLoggingResolver.Resolve(config, "Diagnostics", objectDebug, logger);
	}

	public static ConfigEntry<bool> Bind(ConfigFile config)
	{
		_verbosity = config.Bind("Diagnostics", "DebugVerbosity", DebugVerbosity.Normal,
			"Normal shows concise diagnostics; Verbose adds detailed evidence when effective feature debugging is enabled. Restart after edits.");
		_debugMode = config.Bind("Diagnostics", "DebugMode", false,
			"Enable diagnostics for all features unless their hidden feature override suppresses them. " +
			"When false, feature DebugMode settings can enable individual diagnostics. Restart after edits.");
		// Each retired key is bound and then removed, which drops it from the config so later
		// saves no longer write it.
		foreach (string key in new[] { "LogStatus", "StatusIntervalSeconds", "LogRefillDetails", "LogRefillRequests" })
		{
			config.Bind("Diagnostics", key, "");
			config.Remove(new ConfigDefinition("Diagnostics", key));
		}
		return _debugMode;
	}
}
