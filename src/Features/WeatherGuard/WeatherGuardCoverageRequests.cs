using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Scheduling;
using System;
using System.IO;

namespace HeimKit.Features.WeatherGuard;

/// <summary>One-file request mailbox for weather coverage reports.</summary>
public sealed class WeatherGuardCoverageRequests {
  public const string FileName = "heimkit-weatherguard-coverage.request";
  private readonly string _path;
  private readonly ManualLogSource _logger;
  private bool _warned;
  private readonly ScheduleToken _nextPoll = new();

  public WeatherGuardCoverageRequests(string configDirectory, ManualLogSource logger) {
    _path = Path.Combine(configDirectory, FileName);
    _logger = logger;
  }

  /// <summary>
  /// Consume one pending request file, at most once per second, and run the report for it.
  /// </summary>
  public void Poll(float now, Action report) {
    if (!_nextPoll.Ready(now)) return;
    // Postpone before touching the file so that a failing check or delete is retried at most once
    // a second.
    _nextPoll.Postpone(now, 1f);
    try {
      if (!File.Exists(_path)) return;
      // Delete before reporting so that each request file yields one report, even if the report
      // throws.
      File.Delete(_path);
      // A successful consume lets the next access failure warn again.
      _warned = false;
    } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
      // Warn once until the file can be consumed again.
      if (!_warned) {
        _warned = true;
        DiagnosticLog.Write(_logger, "WeatherGuard", "Could not consume coverage request; correct file access to retry", LogLevel.Warning);
      }
      return;
    }
    // A report failure is logged every time and does not restore the request file.
    try { report(); } catch (Exception e) { DiagnosticLog.Write(_logger, "WeatherGuard", CoreLogTopics.Lifecycle, "Coverage request consumed but report failed; processing state unchanged", fields: default, level: LogLevel.Error, exception: e); }
  }
}
