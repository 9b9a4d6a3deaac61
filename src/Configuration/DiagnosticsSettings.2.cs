namespace HeimKit.Configuration;

using BepInEx.Configuration;

/// <summary>Shared diagnostic controls; both feature and diagnostics flags are required.</summary>
public static class DiagnosticsSettings
{
    /// <summary>
    /// Set by Bind, and the last call wins. Before Bind, Verbosity is Normal and VerboseEnabled is
    /// false.
    /// </summary>
    private static ConfigEntry<DebugVerbosity>? _verbosity;
    private static ConfigEntry<bool>? _debugMode;

    /// <summary>True when global DebugMode and Verbose are both enabled.</summary>
    internal static bool VerboseEnabled =>
        (_debugMode?.Value ?? false) && Verbosity == DebugVerbosity.Verbose;
    /// <summary>Preferred verbosity; defaults to normal when unavailable.</summary>
    public static DebugVerbosity Verbosity => _verbosity?.Value ?? DebugVerbosity.Normal;

    /// <summary>Shared opt-in flag for high-volume object request and reply evidence.</summary>
    internal static bool ObjectInteractionsEnabled(
        ConfigFile config, BepInEx.Logging.ManualLogSource logger)
    {
        ConfigEntry<bool> setting = config.Bind(
            "Diagnostics", "TraceObjectInteractions", false,
            "Trace sampled routed container requests and replies independently of feature debugging. Restart after edits.");
        // Resolved against the Diagnostics override, and uses ConfiguredEnabled, so tracing is not
        // paused by combat or server activity.
        DebugLoggingPolicy policy = DebugLoggingResolver.Resolve(config, "Diagnostics", setting, logger);
        return policy.ConfiguredEnabled;
    }

    /// <summary>Binds shared diagnostics settings and removes retired tuning keys.</summary>
    public static ConfigEntry<bool> Bind(ConfigFile config)
    {
        _verbosity = config.Bind("Diagnostics", "DebugVerbosity",
            DebugVerbosity.Normal,
            "Normal shows concise diagnostics; Verbose adds detailed evidence when effective feature debugging is enabled. Restart after edits.");
        _debugMode = config.Bind("Diagnostics", "DebugMode",
            false,
            "Enable diagnostics for all features unless their hidden feature override suppresses them. When false, feature DebugMode settings can enable individual diagnostics. Restart after edits.");
        foreach (string retired in new[]
        {
            "LogStatus", "StatusIntervalSeconds",
            "LogRefillDetails", "LogRefillRequests",
        })
        {
            // Binding first takes over any value loaded from the file, so Remove drops the key and
            // the next save omits it.
            config.Bind("Diagnostics", retired, "");
            config.Remove(new ConfigDefinition("Diagnostics", retired));
        }
        // Returned as the global DebugMode that feature debug policies combine with their own
        // flag.
        return _debugMode;
    }
}
