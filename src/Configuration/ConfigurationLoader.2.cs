/*
 * Opens heimkit.cfg in the given directory and lets the caller bind every setting while autosave
 * is off. It then saves once, reorders the sections, and turns autosave back on. A SettingChanged
 * handler re-runs the layout after later changes while autosave is on, and it logs layout errors
 * instead of propagating them. Any failure during loading is logged and rethrown to the caller.
 */
namespace HeimKit.Configuration;

using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

/// <summary>Loads and creates the deployment configuration immediately after startup.</summary>
public static class ConfigurationLoader
{
    /// <summary>Binds settings, writes missing defaults, and retains the loaded configuration.</summary>
    public static T Load<T>(
        string configDirectory,
        ManualLogSource logger,
        Func<ConfigFile, T> bindSettings)
    {
        string path = Path.Combine(configDirectory, "heimkit.cfg");
        bool existed = File.Exists(path);
        try
        {
            // The false argument skips saving on construction, and autosave stays off while
            // bindSettings runs so the file is written once after all entries exist.
            ConfigFile config = new(path, false)
            {
                SaveOnConfigSet = false,
            };
            T settings = bindSettings(config);
            // Write the complete file before organizing its sections.
            config.Save();
            ConfigurationLayout.Apply(path);
            config.SaveOnConfigSet = true;
            config.SettingChanged += (_, _) =>
            {
                // The layout runs only while autosave is on; if SaveOnConfigSet is later turned
                // off, changed settings are no longer reorganized.
                if (!config.SaveOnConfigSet)
                {
                    return;
                }
                try
                {
                    ConfigurationLayout.Apply(path);
                }
                catch (Exception exception)
                {
                    DiagnosticLog.Write(
                        logger, "HeimKit", CoreLogTopics.Config,
                        "Could not organize saved configuration sections.", default,
                        LogLevel.Error, exception: exception);
                }
            };
            DiagnosticLog.Write(
                logger, "HeimKit",
                existed ? $"Loaded configuration: {path}." : $"Created default configuration: {path}.",
                LogLevel.Info);
            return settings;
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write(
                logger, "HeimKit", CoreLogTopics.Config,
                $"Could not load or create configuration at {path}.",
                default, LogLevel.Error, exception: exception);
            throw;
        }
    }
}
