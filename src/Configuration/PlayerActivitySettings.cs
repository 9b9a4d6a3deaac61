/*
 * Binds the PlayerActivity section: a feature DebugMode, five range-limited activity thresholds,
 * and a debug policy that also binds the shared Diagnostics settings. Options copies the current
 * values of the five thresholds into a PlayerActivityOptions.
 */
namespace HeimKit.Configuration;

using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Players.Models;

/// <summary>Bindable player-activity settings.</summary>
public sealed class PlayerActivitySettings
{
    public ConfigEntry<bool> DebugMode { get; }
    public DebugLoggingPolicy DebugLogging { get; }
    public ConfigEntry<float> IdleTimeoutSeconds { get; }
    public ConfigEntry<float> JoinGraceSeconds { get; }
    public ConfigEntry<float> MovementThresholdMeters { get; }
    public ConfigEntry<float> LookThresholdDegrees { get; }
    public ConfigEntry<float> SampleIntervalSeconds { get; }

    public PlayerActivitySettings(ConfigFile config, ManualLogSource? logger = null)
    {
        DebugMode = config.Bind(
            "PlayerActivity", "DebugMode", false,
            "Enable shared player activity, bounded player performance-context and arrival diagnostics even when global DebugMode is off. AFK activity reports require a tracking consumer; player context does not enable AFK tracking or change gameplay. Hidden suppression takes precedence. Restart after edits.");
        // DiagnosticsSettings.Bind registers the shared Diagnostics entries and returns the global
        // DebugMode entry, which the resolver pairs with this section's DebugMode and its hidden
        // override.
        DebugLogging = DebugLoggingResolver.Resolve(
            config, "PlayerActivity", DiagnosticsSettings.Bind(config), logger,
            DebugMode);
        // AcceptableValueRange makes BepInEx clamp out-of-range values into the range; for
        // example, an idle timeout of 10 is read as 30.
        IdleTimeoutSeconds = config.Bind(
            "PlayerActivity", "IdleTimeoutSeconds", 300f, new ConfigDescription(
            "How long a player must go without activity the server can detect before HeimKit considers them idle. Default: 300 seconds (5 minutes). Lower values mark players idle sooner; higher values wait longer. The join/recovery grace must also have ended. Restart after edits.",
            new AcceptableValueRange<float>(30f, 3_600f)));
        // The grace period may be zero, while the other four thresholds all have positive
        // minimums.
        JoinGraceSeconds = config.Bind(
            "PlayerActivity", "JoinGraceSeconds", 60f, new ConfigDescription(
            "Minimum time a player is kept active after joining or recovering from loading, death or unreliable player information. Default: 60 seconds (1 minute). Both this grace period and the idle timeout must have passed before the player can be considered idle; the two times are not added together. Restart after edits.",
            new AcceptableValueRange<float>(0f, 600f)));
        MovementThresholdMeters = config.Bind(
            "PlayerActivity", "MovementThresholdMeters", 0.5f,
            new ConfigDescription(
            "How far a player position must change from the last activity position to count as movement. Default: 0.5 meters. Small position changes can build up to this threshold. Lower values detect smaller movements; higher values ignore more small movements. Being carried or moved by the world also counts. Restart after edits.",
            new AcceptableValueRange<float>(0.1f, 5f)));
        LookThresholdDegrees = config.Bind(
            "PlayerActivity", "LookThresholdDegrees", 10f, new ConfigDescription(
            "How much a player character must turn for the server to count it as activity. Default: 10 degrees. Lower values detect smaller turns; higher values require larger turns. This checks character direction reported to the server, so moving only the camera may not count. Restart after edits.",
            new AcceptableValueRange<float>(1f, 90f)));
        SampleIntervalSeconds = config.Bind(
            "PlayerActivity", "SampleIntervalSeconds", 1f,
            new ConfigDescription(
            "How often HeimKit checks player state for activity, in seconds. Default: 1 second. Lower values check more often and use more server processing; higher values check less often and may delay detecting changes. Checks run whenever an enabled feature needs idle detection, including during the day. Restart after edits.",
            new AcceptableValueRange<float>(0.2f, 5f)));
    }

    /// <summary>
    /// Values are read at call time, so each call reflects the entries' current values; they are
    /// passed positionally as idle timeout, join grace, movement, look, then sample interval.
    /// </summary>
    public PlayerActivityOptions Options() => new(
        IdleTimeoutSeconds.Value, JoinGraceSeconds.Value,
        MovementThresholdMeters.Value, LookThresholdDegrees.Value,
        SampleIntervalSeconds.Value);
}
