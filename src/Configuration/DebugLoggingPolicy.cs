/*
 * Decides whether debug logging is on for one feature from a global entry, an optional feature
 * entry and a suppression flag. At startup it logs why logging is on or suppressed.
 */
namespace HeimKit.Configuration;

using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Scheduling;

public sealed class DebugLoggingPolicy
{
	private readonly ConfigEntry<bool> _global;
	private readonly ConfigEntry<bool> _feature;
	public bool Suppressed { get; }
	/// <summary>
	/// Either entry turns logging on, and Suppressed overrides both. A null feature entry counts as
	/// off.
	/// </summary>
	public bool ConfiguredEnabled => (_global.Value || _feature?.Value == true) && !Suppressed;
	/// <summary>
	/// Live value: it also needs server activity to be allowed and no combat, so it can change
	/// while running.
	/// </summary>
	public bool Enabled => ConfiguredEnabled && DiagnosticLog.ServerActivity.Allowed
		&& !ModuleScheduler.Current.CombatActive;

	public void ReportStartup(ManualLogSource logger, string name,
		bool featureEnabled)
	{
		// Nothing is logged when neither entry is on and nothing is suppressed.
		if (!_global.Value && _feature?.Value != true && !Suppressed) return;
		if (ConfiguredEnabled) DebugLoggingDelivery.Report(logger, name);
		// For example, global false with feature true gives "feature", while suppression always
		// reports hidden_override.
		string source = Suppressed ? "hidden_override" : _global.Value
			? _feature?.Value == true ? "global_and_feature" : "global"
			: "feature";
		if (DiagnosticLog.DebugAvailable(logger, name, false, 1))
			DiagnosticLog.Write(logger, name, CoreLogTopics.Config, Suppressed
				? "Debug logging suppressed by DisableDebugLogging."
				: source == "feature" ? "Debug logging enabled by feature DebugMode."
				: source == "global" ? "Debug logging enabled by global DebugMode."
				: "Debug logging enabled by global and feature DebugMode.", new LogField[]
				{
					("source", (object)source),
					DiagnosticLog.FieldAlways("global_debug_mode", _global.Value),
					DiagnosticLog.FieldAlways("feature_debug_mode", _feature?.Value ?? false),
					DiagnosticLog.FieldAlways("disable_debug_logging", Suppressed),
					DiagnosticLog.FieldAlways("configured_debug_enabled", ConfiguredEnabled),
					DiagnosticLog.FieldAlways("feature_enabled", featureEnabled),
					("config_section", (object)_feature?.Definition.Section),
					("log_schema", (object)2)
				}, LogLevel.Debug, false, null);
	}

	public DebugLoggingPolicy(ConfigEntry<bool> global, bool suppressed, ConfigEntry<bool> feature = null)
	{
		_global = global;
		_feature = feature;
		Suppressed = suppressed;
	}
}
