/*
 * Detects when BepInEx outputs drop Debug messages and tells the operator how to change the loader
 * configuration, and separately rate-limits diagnostic streams in 60-second windows. Report walks
 * the loader's listeners and collects the config key of each output whose level mask lacks Debug.
 * It then logs one warning and per-section instructions through DiagnosticLog. DiagnosticBudget
 * keeps per-stream window state plus a tally of refused messages, which TakeOmitted drains as one
 * summary string.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HeimKit.Core.Diagnostics;

public static class DebugLoggingDelivery
{
    public static void Report(ManualLogSource logger, string feature)
    {
        var hidden = new List<string>();
        foreach (var listener in Logger.Listeners)
        {
            if (listener is DiskLogListener disk)
            {
                // The disk listener exposes its mask directly; each disk listener lacking Debug
                // adds the key once.
                if ((disk.DisplayedLogLevel & LogLevel.Debug) == LogLevel.None) hidden.Add("Logging.Disk.LogLevels");
                continue;
            }
            if (listener is not ConsoleLogListener) continue;
            // The console mask is read by reflection from a non-public static field; if the field
            // is absent or not a ConfigEntry<LogLevel>, config is null and the console is not
            // reported.
            var config = typeof(ConsoleLogListener).GetField("ConfigConsoleDisplayedLevel", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as ConfigEntry<LogLevel>;
            if (config != null && (config.Value & LogLevel.Debug) == LogLevel.None) hidden.Add("Logging.Console.LogLevels");
        }
        // Nothing is logged when every inspected output passes Debug.
        if (hidden.Count == 0) return;
        DiagnosticLog.Write(logger, feature, "Debug logging is enabled, but an active loader output filters out Debug. Add Debug to " + string.Join(" and ", hidden) + " in BepInEx.cfg and restart.", LogLevel.Warning);
        DiagnosticLog.Write(logger, feature, "HeimKit DebugMode enables diagnostic messages; BepInEx separately controls which log levels reach each output.", LogLevel.Info);
        foreach (var item in hidden)
        {
            // The section is the key minus its last segment, e.g. "Logging.Disk.LogLevels" gives
            // "Logging.Disk".
            var section = item[..item.LastIndexOf('.')];
            DiagnosticLog.Write(logger, feature, "In BepInEx/config/BepInEx.cfg, add Debug to [" + section + "] LogLevels. Example: LogLevels = Fatal, Error, Warning, Message, Info, Debug.", LogLevel.Info);
        }
        DiagnosticLog.Write(logger, feature, "Preserve the other enabled log levels and restart the server to apply the output filters. Global HeimKit DebugMode can remain off when feature DebugMode is on.", LogLevel.Info);
    }
}

public sealed class DiagnosticBudget
{
    private readonly Dictionary<string, (float Start, int Count)> _windows = new();
    private readonly Dictionary<string, long> _omitted = new();
    /// <summary>
    /// Read-only check: true when the stream has no window, the clock went backwards, the window
    /// has expired, or the count is still below the limit.
    /// </summary>
    public bool Available(float now, string stream, int limit) => !_windows.TryGetValue(stream, out var w) || now < w.Start || now - w.Start >= 60f || w.Count < limit;
    public bool Reserve(float now, string stream, int limit, bool countOmitted = true)
    {
        // A fresh window starting at now is used when none exists or the old one is stale, e.g.
        // start 10 and now 75 gives 65 >= 60.
        if (!_windows.TryGetValue(stream, out var w) || now < w.Start || now - w.Start >= 60f) w = (now, 0);
        // On refusal the window is not written back, and the omitted tally grows unless
        // countOmitted is false; with a limit of 0 every call refuses.
        if (w.Count >= limit) { if (countOmitted) { _omitted.TryGetValue(stream, out var omitted); _omitted[stream] = omitted + 1; } return false; }
        _windows[stream] = (w.Start, w.Count + 1); return true;
    }
    public string TakeOmitted()
    {
        if (_omitted.Count == 0) return "";
        // Pairs are sorted by stream name and joined as "name:count", e.g. "a:2,b:5".
        var text = string.Join(",", _omitted.OrderBy(p => p.Key).Select(p => $"{p.Key}:{p.Value}"));
        // Cleared so each refusal is reported only once.
        _omitted.Clear();
        return text;
    }
    public void Reset() { _windows.Clear(); _omitted.Clear(); }
}
