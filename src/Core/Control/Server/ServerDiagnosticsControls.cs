/*
 * Exposes three host diagnostics settings as on/off switches. It reports their current state and
 * writes an admin's change to the config file, rolling back if the save fails and reordering
 * sections afterwards. DebugVerbosity appears as a switch, where Verbose means on and Normal means
 * off.
 */
namespace HeimKit.Core.Control.Server;

using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Control.Models;
using System.Collections.Generic;

internal sealed class ServerDiagnosticsControls
{
	/// <summary>
	/// Pairs each switch description with its bound entry. Each entry is either bool or
	/// DebugVerbosity, and the casts below rely on that.
	/// </summary>
	private readonly (SwitchDefinition Definition, ConfigEntryBase Entry)[] _controls;

	internal ServerDiagnosticsControls(ConfigFile config) => _controls =
	[
		Control(config, "DebugMode", "Global debug logging",
			"Enable host debug logging across features."),
		Control(config, "DebugVerbosity", "Log detail",
			"Verbose includes detailed evidence for enabled diagnostics."),
		Control(config, "TraceObjectInteractions", "Object interaction tracing",
			"Sample container requests and replies on the host.")
	];

	internal void AddSnapshot(List<SwitchState> switches)
	{
		foreach ((SwitchDefinition definition, ConfigEntryBase entry) in _controls)
		{
			bool enabled = entry is ConfigEntry<DebugVerbosity> verbosity
				? verbosity.Value == DebugVerbosity.Verbose
				: ((ConfigEntry<bool>)entry).Value;
			switches.Add(new SwitchState(definition, enabled, null,
				enabled ? SwitchStatus.On : SwitchStatus.Off,
				UnavailableReason.None));
		}
	}

	internal SetResult Set(string key, bool enabled, string actor,
		ManualLogSource log)
	{
		foreach ((SwitchDefinition definition, ConfigEntryBase entry) in _controls)
		{
			if (definition.Key != key) continue;
			// Maps the switch onto the entry's type. For example, enabled=true gives Verbose for
			// DebugVerbosity and true for the bool entries.
			object target = entry is ConfigEntry<DebugVerbosity>
				? enabled ? DebugVerbosity.Verbose : DebugVerbosity.Normal
				: enabled;
			object previous = entry.BoxedValue;
			// An unchanged value counts as applied, and the file is not touched.
			if (Equals(target, previous)) return SetResult.Applied;
			var file = entry.ConfigFile;
			bool save = file.SaveOnConfigSet;
			try
			{
				// Auto-save is off while the value is set, so the explicit Save is the only write
				// and a rollback in the catch is not written either. The finally restores the
				// caller's flag only after the catch has run.
				file.SaveOnConfigSet = false;
				entry.BoxedValue = target;
				file.Save();
			}
			catch (Exception exception)
			{
				entry.BoxedValue = previous;
				DiagnosticLog.Write(log, "HeimKit",
					CoreLogTopics.Control,
					$"{actor} could not save Diagnostics.{key}.", default,
					LogLevel.Error, false, exception);
				return SetResult.Failed;
			}
			finally { file.SaveOnConfigSet = save; }
			// Sorting sections is best effort: a failure only logs a warning, because the value is
			// already saved.
			try { ConfigurationLayout.Apply(file.ConfigFilePath); }
			catch (Exception exception)
			{
				DiagnosticLog.Write(log, "HeimKit", CoreLogTopics.Config,
					"Could not organize saved configuration sections.", default,
					LogLevel.Warning, false, exception);
			}
			DiagnosticLog.Write(log, "HeimKit", CoreLogTopics.Control,
				$"{actor} set Diagnostics.{key} to {entry.BoxedValue}.", default,
				LogLevel.Info, false, null);
			return SetResult.Applied;
		}
		return SetResult.UnknownSwitch;
	}

	/// <summary>
	/// The indexer only looks up an entry under Diagnostics. Nothing is bound here, so these keys
	/// must already be bound on the config.
	/// </summary>
	private static (SwitchDefinition Definition, ConfigEntryBase Entry)
		Control(ConfigFile config, string key, string label, string help) =>
		new(new("Server Diagnostics", key, label, help, false),
			config[new ConfigDefinition("Diagnostics", key)]);
}
