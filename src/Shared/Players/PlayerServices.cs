/*
 * Builds the presence reader, occupancy events, activity service and routed-message hub from the
 * config and logger, and drives them each server tick. Tick refreshes presence first. That way the
 * connected flag and joined-players occupancy both read the refreshed snapshot before
 * Activity.Tick runs.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Shared.Players;

/// <summary>
/// Owns the player-domain services and the shared presence provider a
/// hosting mod accesses.
/// </summary>
public sealed class PlayerServices : IDisposable
{
    public IPlayerPresence Presence { get; }
    public PlayerPresenceEvents Events { get; }
    public PlayerActivityService Activity { get; }
    public PlayerRoutedMessages RoutedMessages { get; } = new();
    private readonly DebugLoggingPolicy _debug;
    private readonly ManualLogSource _logger;
    private bool _debugReported;
    public static bool Ready => PlayerActivityService.Ready;

    public PlayerServices(ConfigFile config, ManualLogSource logger)
    {
        Presence = new PlayerPresence(connections: new PlayerConnectionNotices(logger));
        Events = new PlayerPresenceEvents(logger);
        var decoding = new PlayerActivitySettings(config, logger);
        _debug = decoding.DebugLogging;
        _logger = logger;
        Activity = new PlayerActivityService(decoding.Options(), logger, Presence,
            null, null, null, _debug, RoutedMessages);
    }

    public void Tick(float now)
    {
        // Reported once, on the first Tick rather than in the constructor, with whether Activity
        // has any consumers by then.
        if (!_debugReported) { _debugReported = true; _debug.ReportStartup(_logger, "PlayerActivity", Activity.Consumers > 0); }
        Presence.Refresh();
        DiagnosticLog.ObservePlayers(Presence.HasConnectedPlayers);
        // Occupancy drives every subscriber's pause; subscribers pause
        // processing on empty and resume on join.
        Events.Observe(Presence.HasJoinedPlayers);
        Activity.Tick(now);
    }

    public void Dispose()
    {
        // Nested finally blocks dispose each service and clear presence even if an earlier Dispose
        // throws.
        try { Events.Dispose(); }
        finally { try { Activity.Dispose(); } finally { try { RoutedMessages.Dispose(); } finally { Presence.Clear(); } } }
    }
}
