/*
 * Turns repeated presence snapshots into logged connect, disconnect and client-confirmation
 * notices, keeping one session per peer and forwarding joins and departures to an optional join
 * history. Observe needs the full connected list each time, because any tracked peer missing from
 * it is treated as departed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Players;

public sealed class PlayerConnectionNotices(ManualLogSource logger) {
  private readonly ManualLogSource _logger = logger;
  /// <summary>
  /// Identity is the peer's uid at first join; Baseline is the raw player name, compared to detect
  /// a changed character.
  /// </summary>
  private readonly Dictionary<ZNetPeer, (long Identity, string Name, string Baseline)> _sessions = [];
  /// <summary>
  /// Claims can arrive before the join is observed; Observe keeps them while the peer is present or
  /// has a session.
  /// </summary>
  private readonly Dictionary<ZNetPeer, string> _confirmedClients = [];
  private readonly HashSet<ZNetPeer> _present = [];
  private readonly List<ZNetPeer> _departed = [];
  internal bool ClientDetectionAvailable { get; set; }
  internal PlayerJoinHistory? History { get; set; }

  public void Observe(IReadOnlyList<ZNetPeer> connected, IEnumerable<ZNetPeer> joined) {
    _present.Clear();
    foreach (var peer in connected) _present.Add(peer);
    _departed.Clear();
    foreach (var peer in _confirmedClients.Keys)
      if (!_present.Contains(peer) && !_sessions.ContainsKey(peer)) _departed.Add(peer);
    foreach (var peer in _departed) _confirmedClients.Remove(peer);
    _departed.Clear();
    foreach (var session in _sessions)
      if (!_present.Contains(session.Key)) _departed.Add(session.Key);
    foreach (var peer in _departed) {
      var previous = _sessions[peer];
      _sessions.Remove(peer);
      _confirmedClients.Remove(peer);
      History?.Depart(peer);
      Write(previous.Identity, previous.Name, "disconnected");
    }
    // A repeated join with an unchanged raw name is ignored. A changed name refreshes the session
    // but keeps the first identity, and keeps the old name if the new one cleans to empty.
    foreach (var peer in joined) {
      bool existed = _sessions.TryGetValue(peer, out var previous);
      // `/play` can briefly leave a character for menu scene work. A changed character, not the
      // transient presence flag alone, identifies another session that hook order missed.
      if (existed && previous.Baseline == peer.m_playerName) continue;
      string name = CleanName(peer.m_playerName);
      if (existed && name.Length == 0) name = previous.Name;
      long id = existed ? previous.Identity : peer.m_uid;
      _sessions[peer] = (id, name, peer.m_playerName);
      History?.Observe(peer, peer.m_socket?.GetHostName(), name);
      // Only a first join is logged, naming any client claim confirmed earlier.
      if (!existed) Write(id, name, "connected (" +
        (_confirmedClients.TryGetValue(peer, out string claim) ? claim :
          ClientDetectionAvailable ? "vanilla client" : "client detection unavailable") + ")");
    }
  }

  internal void ConfirmHeimKit(ZNetPeer peer, string version, bool compatible) {
    // Only the first claim per peer is kept; it is logged now if a session exists, otherwise it
    // appears in the later connected notice.
    if (_confirmedClients.ContainsKey(peer)) return;
    string mismatch = compatible ? "" : ", protocol mismatch";
    string claim = "HeimKit client " + CleanName(version) + mismatch;
    _confirmedClients.Add(peer, claim);
    if (_sessions.TryGetValue(peer, out var session)) Write(session.Identity, session.Name, "confirmed " + claim);
  }

  /// <summary>
  /// Keeps at most 128 characters, turns control characters into spaces and trims, so null gives an
  /// empty name.
  /// </summary>
  internal static string CleanName(string? name) =>
    new string((name ?? "").Take(128).Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();

  private void Write(long id, string name, string action) {
    // Quotes in names are escaped, and empty names are logged by peer id only.
    string identity = name.Length == 0 ? "Peer " + id : "Player \"" + name.Replace("\"", "\\\"") + "\" (peer " + id + ")";
    DiagnosticLog.Write(_logger, "PlayerPresence", identity + " " + action + ".", LogLevel.Info);
  }

  public void Clear() {
    History?.ClearOnline();
    _sessions.Clear();
    _present.Clear();
    _departed.Clear();
    _confirmedClients.Clear();
  }
}
