/*
 * Builds the player-facing components for one config location, wires them together and drives them
 * from a single per-frame Tick. Join history is stored beside the config file and shared with the
 * connection notices that presence refreshes feed. Activity, context, arrival, combat and the
 * optional object-interaction diagnostics all read the same presence and routed-message stream.
 * Tick refreshes presence before anything reads it, and Dispose saves history before tearing the
 * components down.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Players;
/// <summary>
/// World player presence and platform activity. It owns no workload, room,
/// character, combat, or movement policy.
/// </summary>
public sealed class PlayerServices : IDisposable
{
    private readonly DebugLoggingPolicy _debug;
    private readonly ManualLogSource _logger;
    /// <summary>
    /// Set on the first Tick, so the startup debug report runs only once and reads
    /// Activity.Consumers at that point.
    /// </summary>
    private bool _debugReported;
    private readonly CombatActivity _combat;
    private readonly ObjectInteractionDiagnostics _interactions;
    internal bool PlayerHosted { get; }
    public IPlayerPresence Presence { get; }
    internal PlayerConnectionNotices Connections { get; }
    internal PlayerJoinHistory History { get; }
    public PlayerPresenceEvents Events { get; }
    public PlayerActivityService Activity { get; }
    public static bool Ready => PlayerActivityService.Ready;
    public PlayerRoutedMessages RoutedMessages { get; } = new PlayerRoutedMessages();
    internal PlayerContextDiagnostics Context { get; }
    internal PlayerArrivalDiagnostics Arrivals { get; }

    public PlayerServices(ConfigFile config, ManualLogSource logger, bool playerHosted = false)
    {
        PlayerHosted = playerHosted;
        History = new PlayerJoinHistory(Path.GetDirectoryName(config.ConfigFilePath), logger);
        Connections = new PlayerConnectionNotices(logger) { History = History };
        Presence = new PlayerPresence(connections: Connections, playerHosted: playerHosted);
        Events = new PlayerPresenceEvents(logger);
        var settings = new PlayerActivitySettings(config, logger);
        _debug = settings.DebugLogging;
        _logger = logger;
        Activity = new PlayerActivityService(settings.Options(), logger,
            Presence, null, null, null, _debug, RoutedMessages);
        Context = new PlayerContextDiagnostics(Presence, RoutedMessages, _debug, logger);
        Arrivals = new PlayerArrivalDiagnostics(Presence, _debug, logger,
            Context.Weather, null);
        _combat = new CombatActivity(Presence, RoutedMessages, logger, Context);
        // Object-interaction diagnostics exist only when enabled in config; the null-conditional
        // calls in Tick and Dispose cover the case where they are absent.
        if (DiagnosticsSettings.ObjectInteractionsEnabled(config, logger))
        {
            DebugLoggingDelivery.Report(logger, "HeimKit");
            _interactions = new ObjectInteractionDiagnostics(Presence, RoutedMessages,
                logger);
        }
    }

    public void Tick(float now)
    {
        if (!_debugReported)
        {
            _debugReported = true;
            _debug.ReportStartup(_logger, "PlayerActivity",
                Activity.Consumers > 0);
        }
        // Refresh comes first so history, logging, diagnostics and events in this Tick all see the
        // same fresh counts.
        Presence.Refresh();
        // Flush follows Refresh so joins recorded during the refresh can be written this tick,
        // subject to the history's one-minute retry delay.
        History.Flush(now);
        // Logging is gated on connected players, while presence events use joined characters, so a
        // connection without an arrived character counts only here.
        DiagnosticLog.ObservePlayers(Presence.HasConnectedPlayers);
        _interactions?.Tick(now);
        Arrivals.Observe(now);
        _combat.Tick(now);
        Events.Observe(Presence.HasJoinedPlayers);
        Activity.Tick(now);
    }

    public void Dispose()
    {
        try
        {
            // float.MaxValue gets past any pending retry delay, so a final save is attempted even
            // shortly after a failure.
            History.Flush(float.MaxValue);
            _interactions?.Dispose();
        }
        finally { DisposePlayerServices(); }
    }

    /// <summary>
    /// Each nested finally makes the next disposal run even if an earlier one throws, and presence
    /// is cleared last, after every component that reads it.
    /// </summary>
    private void DisposePlayerServices()
    {
        try { Arrivals.Dispose(); }
        finally
        {
            try { Context.Dispose(); }
            finally
            {
                try { _combat.Dispose(); }
                finally
                {
                    try { Events.Dispose(); }
                    finally
                    {
                        try { Activity.Dispose(); }
                        finally
                        {
                            try { RoutedMessages.Dispose(); }
                            finally { Presence.Clear(); }
                        }
                    }
                }
            }
        }
    }
}
