/*
 * Reads each section's hidden DisableDebugLogging override once per config file and caches it.
 * Every policy for that section is built from the cached value, so later edits to the override are
 * not seen.
 */
namespace HeimKit.Configuration;

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

public static class DebugLoggingResolver
{
	public const string Key = "DisableDebugLogging";
	/// <summary>
	/// Keyed weakly by ConfigFile, so each cache goes away with its config. The inner dictionary
	/// also serves as the lock.
	/// </summary>
	private static readonly ConditionalWeakTable<ConfigFile, Dictionary<string, OverrideState>> Cache = new();

	public static DebugLoggingPolicy Resolve(ConfigFile config, string section,
		ConfigEntry<bool> global, ManualLogSource logger = null,
		ConfigEntry<bool> feature = null)
	{
		var cache = Cache.GetOrCreateValue(config);
		lock (cache)
		{
			if (!cache.TryGetValue(section, out var state))
			{
				state = new();
				try
				{
					string raw = Read(config, section);
					// A missing key leaves the feature unsuppressed. Text that is not a boolean,
					// or a file that cannot be read, suppresses it and marks it invalid.
					if (raw != null)
					{
						if (bool.TryParse(raw, out bool suppressed)) state.Suppressed = suppressed;
						else { state.Suppressed = true; state.Invalid = true; }
					}
				}
				catch (System.IO.IOException) { state.Suppressed = true; state.Invalid = true; }
				catch (System.UnauthorizedAccessException) { state.Suppressed = true; state.Invalid = true; }
				cache.Add(section, state);
			}
			// Warns once per section. A call without a logger leaves the warning for a later call
			// that has one.
			if (state.Invalid && !state.Warned && logger != null)
			{
				state.Warned = true;
				DiagnosticLog.Write(logger, "HeimKit", "Invalid or unreadable feature debug override; feature diagnostics suppressed until corrected and restarted", LogLevel.Warning);
			}
			return new DebugLoggingPolicy(global, state.Suppressed, feature);
		}
	}
	private static string Read(ConfigFile config, string section)
	{
		var definition = new ConfigDefinition(section, Key);
		if (config.ContainsKey(definition))
			return config[definition].GetSerializedValue();
		// When the key is not bound, it is read straight from the file. Comment lines are skipped,
		// and the last matching line in the section wins.
		if (!System.IO.File.Exists(config.ConfigFilePath)) return null;
		string current = "", raw = null;
		foreach (string line in System.IO.File.ReadLines(config.ConfigFilePath))
		{
			string text = line.Trim();
			if (text.StartsWith("#")) continue;
			if (text.StartsWith("[") && text.EndsWith("]"))
			{ current = text.Substring(1, text.Length - 2); continue; }
			int split = text.IndexOf('=');
			if (split >= 0 && current == section && text.Substring(0, split).Trim() == Key)
				raw = text.Substring(split + 1).Trim();
		}
		return raw;
	}
	private sealed class OverrideState { public bool Suppressed, Invalid, Warned; }
}
