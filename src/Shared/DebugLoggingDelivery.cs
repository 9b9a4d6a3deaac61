/*
 * Inspects the loader's registered log listeners for outputs whose level filter drops Debug, and
 * if any are found writes a Warning naming the BepInEx.cfg settings to change, followed by Info
 * guidance lines. Disk listeners are checked through their displayed level. The console filter is
 * read by reflection from a non-public static config entry; if that field is absent or is not a
 * ConfigEntry<LogLevel>, the console is skipped.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace HeimKit.Shared;

/// <summary>
/// Detects BepInEx output levels that discard this plugin's Debug diagnostics.
/// </summary>
public static class DebugLoggingDelivery
{
	public static void Report(ManualLogSource logger, string feature)
	{
		List<string> output = [];
		foreach (var listener in Logger.Listeners)
		{
			if (listener is DiskLogListener disk)
			{
				// LogLevel is a flags enum, so this is a bit test: a filter of Fatal, Error and
				// Warning gives zero here.
				if ((disk.DisplayedLogLevel & LogLevel.Debug) == 0) output.Add("Logging.Disk.LogLevels");
			}
			else if (listener is ConsoleLogListener &&
				typeof(ConsoleLogListener).GetField("ConfigConsoleDisplayedLevel",
					System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) is ConfigEntry<LogLevel> level &&
				(level.Value & LogLevel.Debug) == 0)
			{
				output.Add("Logging.Console.LogLevels");
			}
		}
		// Nothing is written when every output already passes Debug.
		if (output.Count == 0) return;

		// Warning and the default Info level bypass Write's Debug gate, so this guidance appears
		// even though Debug lines themselves would be dropped.
		DiagnosticLog.Write(logger, feature, DiagnosticEvent.Lifecycle,
			"Debug logging is enabled, but an active loader output filters out Debug. Add Debug to " +
			string.Join(" and ", output) + " in BepInEx.cfg and restart.", level: LogLevel.Warning);
		DiagnosticLog.Write(logger, feature, DiagnosticEvent.Lifecycle,
			"HeimKit DebugMode enables diagnostic messages; BepInEx separately controls which log levels reach each output.");
		foreach (var key in output)
		{
			// Drops the last dotted segment, so "Logging.Disk.LogLevels" yields the section
			// "Logging.Disk".
			var section = key[..key.LastIndexOf('.')];
			DiagnosticLog.Write(logger, feature, DiagnosticEvent.Lifecycle,
				$"In BepInEx/config/BepInEx.cfg, add Debug to [{section}] LogLevels. Example: LogLevels = Fatal, Error, Warning, Message, Info, Debug.");
		}
		DiagnosticLog.Write(logger, feature, DiagnosticEvent.Lifecycle,
			"Preserve the other enabled log levels and restart the server to apply the output filters. Global HeimKit DebugMode can remain off when feature DebugMode is on.");
	}
}
