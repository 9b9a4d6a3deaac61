/*
 * Warns when debug output is turned on but a loader log output would still drop Debug messages.
 * Report walks every registered log listener. A disk listener is checked through its displayed
 * level flags, and the console listener through a private static config entry read by reflection.
 * Each output that lacks the Debug flag adds its config key. Only when at least one key was
 * collected does it write a warning, followed by one guidance line per key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace HeimKit.Core.Diagnostics;

public static class DebugLoggingDelivery
{
    public static void Report(ManualLogSource logger, string feature)
    {
        var missing = new List<string>();

        foreach (ILogListener listener in Logger.Listeners)
        {
            if (listener is DiskLogListener disk)
            {
                if ((disk.DisplayedLogLevel & LogLevel.Debug) == 0)
                {
                    missing.Add("Logging.Disk.LogLevels");
                }

                continue;
            }

            if (listener is ConsoleLogListener)
            {
                // If the private field is absent, or is not a LogLevel config entry, level is null
                // and the console output is not reported.
                var level = typeof(ConsoleLogListener)
                    .GetField(
                        "ConfigConsoleDisplayedLevel",
                        BindingFlags.Static | BindingFlags.NonPublic)?
                    .GetValue(null) as ConfigEntry<LogLevel>;

                if (level is not null && (level.Value & LogLevel.Debug) == 0)
                {
                    missing.Add("Logging.Console.LogLevels");
                }
            }
        }

        // Nothing is logged when every inspected output already lets Debug through.
        if (missing.Count == 0)
        {
            return;
        }

        DiagnosticLog.Write(
            logger,
            feature,
            "Debug logging is enabled, but an active loader output filters out Debug. " +
            "Add Debug to " + string.Join(" and ", missing) +
            " in BepInEx.cfg and restart.",
            LogLevel.Warning);

        DiagnosticLog.Write(
            logger,
            feature,
            "HeimKit DebugMode enables diagnostic messages; BepInEx separately controls " +
            "which log levels reach each output.",
            LogLevel.Info);

        foreach (string entry in missing)
        {
            // Drops the last key segment to get the config section, e.g.
            // "Logging.Console.LogLevels" becomes "Logging.Console".
            string section = entry.Substring(0, entry.LastIndexOf('.'));

            DiagnosticLog.Write(
                logger,
                feature,
                "In BepInEx/config/BepInEx.cfg, add Debug to [" + section + "] LogLevels. " +
                "Example: LogLevels = Fatal, Error, Warning, Message, Info, Debug.",
                LogLevel.Info);
        }

        DiagnosticLog.Write(
            logger,
            feature,
            "Preserve the other enabled log levels and restart the server to apply the output filters. " +
            "Global HeimKit DebugMode can remain off when feature DebugMode is on.",
            LogLevel.Info);
    }
}
