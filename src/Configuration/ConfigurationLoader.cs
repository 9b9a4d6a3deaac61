/*
 * Opens or creates heimkit.cfg and lets the caller bind its settings. It then writes the file
 * once, orders its sections, turns auto-save on and keeps reordering after later changes. Any
 * failure is logged and rethrown.
 */
namespace HeimKit.Configuration;

using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

public static class ConfigurationLoader
{
	public static T Load<T>(string configDirectory, ManualLogSource logger, Func<ConfigFile, T> bindSettings)
	{
		var file = Path.Combine(configDirectory, "heimkit.cfg");
		// Checked before the ConfigFile is built, since the save below creates the file.
		bool existed = File.Exists(file);
		try
		{
			// Auto-save stays off while binding, so the file is written once, after every entry
			// exists.
			var config = new ConfigFile(file, false) { SaveOnConfigSet = false };
			var settings = bindSettings(config);
			config.Save();
			ConfigurationLayout.Apply(file);
			config.SaveOnConfigSet = true;
			config.SettingChanged += (_, __) =>
			{
				// With auto-save off, the code changing the value saves and orders the file
				// itself, as ServerDiagnosticsControls.Set does.
				if (!config.SaveOnConfigSet) return;
				try { ConfigurationLayout.Apply(file); }
				catch (Exception exception)
				{
					DiagnosticLog.Write(logger, "HeimKit",
						CoreLogTopics.Config, "Could not organize saved configuration sections.",
						null, LogLevel.Error, false, exception);
				}
			};
			DiagnosticLog.Write(logger, "HeimKit",
				existed ? $"Loaded configuration: {file}." : $"Created default configuration: {file}.",
				LogLevel.Info);
			return settings;
		}
		catch (Exception exception)
		{
			DiagnosticLog.Write(logger, "HeimKit", CoreLogTopics.Config,
				$"Could not load or create configuration at {file}.",
				null, LogLevel.Error, false, exception);
			throw;
		}
	}
}
