/*
 * Builds the player services from config and a logger: presence with connection notices, presence
 * events, and activity tracking that also reads routed messages. It drives them once per Tick.
 * Tick refreshes presence first, so the diagnostic log, the events and activity all read the same
 * sample. Dispose tears the services down in a fixed order and runs each step even if an earlier
 * one throws.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Players
{
    public sealed class PlayerServices : IDisposable
    {
        public IPlayerPresence Presence { get; }
        public PlayerRoutedMessages RoutedMessages { get; } = new PlayerRoutedMessages();
        public PlayerPresenceEvents Events { get; }
        public PlayerActivityService Activity { get; }
        private readonly DebugLoggingPolicy _debug;
        private readonly ManualLogSource _logger;
        private bool _debugReported;

        public PlayerServices(ConfigFile config, ManualLogSource logger)
        {
            Presence = new PlayerPresence(null, new PlayerConnectionNotices(logger));
            Events = new PlayerPresenceEvents(logger);
            var settings = new PlayerActivitySettings(config, logger);
            _debug = settings.DebugLogging;
            _logger = logger;
            Activity = new PlayerActivityService(settings.Options(), logger, Presence, null, null, null, _debug, RoutedMessages);
        }

        public static bool Ready => PlayerActivityService.Ready;

        public void Tick(float now)
        {
            // The debug setting is reported once, on the first Tick rather than in the
            // constructor, together with whether activity has any consumers at that point.
            if (!_debugReported) { _debugReported = true; _debug.ReportStartup(_logger, "PlayerActivity", Activity.Consumers > 0); }
            Presence.Refresh();
            DiagnosticLog.ObservePlayers(Presence.HasConnectedPlayers);
            Events.Observe(Presence.HasJoinedPlayers);
            Activity.Tick(now);
        }

        public void Dispose()
        {
            try { Events.Dispose(); } finally { try { Activity.Dispose(); } finally { try { RoutedMessages.Dispose(); } finally { Presence.Clear(); } } }
        }
    }
}
