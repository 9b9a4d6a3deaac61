/*
 * Formats and writes diagnostic lines, and gates Debug output on whether players are on the
 * server. Info, Warning and Message levels are written as one plain line. Other levels become
 * pipe-delimited "feature: CATEGORY | message | elapsed_s=… | field=value" records. A shared
 * stopwatch supplies elapsed time: StartSession restarts it and resets activity tracking, and
 * ObservePlayers passes its reading to ServerDebugActivity. That class's Allowed flag lets Write
 * drop Debug lines once the server has been empty for 300 s. Helpers for cleanup steps and summary
 * timing also live here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;

namespace HeimKit.Shared;

public static class DiagnosticLog
{
	private static readonly Stopwatch Clock = Stopwatch.StartNew();
	public static ServerDebugActivity ServerActivity { get; } = new();
	public static void StartSession() { Clock.Restart(); ServerActivity.Reset(); }
	public static void ObservePlayers(bool? hasConnectedPlayers) => ServerActivity.Observe(Clock.Elapsed.TotalSeconds, hasConnectedPlayers);

	public static string Format(string feature, DiagnosticEvent category, string message,
		IEnumerable<(string Field, object? Value)>? fields = null, double? elapsedSeconds = null)
	{
		var line = $"{Escape(feature)}: {category.ToString().ToUpperInvariant()} | {Escape(message)} | elapsed_s=" +
			(elapsedSeconds ?? Clock.Elapsed.TotalSeconds).ToString("F1", CultureInfo.InvariantCulture);
		// elapsed_s is reserved up front, so a caller field with that name counts as a duplicate
		// and throws.
		HashSet<string> names = ["elapsed_s"];
		foreach (var field in fields ?? [])
		{
			// Rejects duplicate names, empty names and any character other than letters, digits or
			// underscore. The throw happens while the line is being built, so nothing is logged.
			if (!names.Add(field.Field) || field.Field.Length == 0 || !field.Field.All(c => char.IsLetterOrDigit(c) || c == '_'))
				throw new ArgumentException("Diagnostic field names must contain letters, digits or underscores.");
			line += $" | {field.Field}={Escape(Value(field.Value))}";
		}
		return line;
	}

	public static void Write(ManualLogSource logger, string feature, DiagnosticEvent category, string message,
		IEnumerable<(string Field, object? Value)>? fields = null, LogLevel level = LogLevel.Info)
	{
		if (level == LogLevel.Debug && !ServerActivity.Allowed) return;
		logger.Log(level, level == LogLevel.Info || level == LogLevel.Warning || level == LogLevel.Message ?
			$"{Plain(feature)}: {Plain(message)}" : Format(feature, category, message, fields));
	}
	private static string Plain(string value) => value.Replace("\r", " ").Replace("\n", " ");

	public static string Value(object? value) => value switch
	{
		null => "unknown",
		bool v => v ? "true" : "false",
		float v => v.ToString("R", CultureInfo.InvariantCulture),
		double v => v.ToString("R", CultureInfo.InvariantCulture),
		IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
		_ => value.ToString() ?? "unknown",
	};

	private static string Escape(string value) =>
		value.Replace("\\", "\\\\").Replace("|", "\\|").Replace("\r", "\\r").Replace("\n", "\\n");
}

public sealed class ServerDebugActivity
{
	public const double EmptyGraceSeconds = 300;
	/// <summary>
	/// Starting at 0 makes the grace period run from time zero until players are reported: with no
	/// report, an observation at 300 s sets Allowed to false.
	/// </summary>
	private double? _emptySince = 0;
	private double _lastObserved;
	public bool Allowed { get; private set; } = true;
	public void Observe(double now, bool? hasConnectedPlayers)
	{
		if (double.IsNaN(now) || double.IsInfinity(now)) return;
		// A reading earlier than the last one, such as after StartSession restarts the clock,
		// re-baselines the empty timer at the new reading.
		if (now < _lastObserved) Reset(now);
		_lastObserved = now;
		if (hasConnectedPlayers == true) { _emptySince = null; Allowed = true; }
		else if (hasConnectedPlayers == false && _emptySince == null) _emptySince = now;
		if (_emptySince != null) Allowed = now - _emptySince.Value < EmptyGraceSeconds;
	}
	public void Reset(double now = 0) { _emptySince = now; _lastObserved = now; Allowed = true; }
}

public static class ModuleCleanup
{
	public static bool Run(ManualLogSource logger, string name, params Action[] steps)
	{
		var clean = true;
		foreach (var step in steps)
		{
			// Every step runs even after an earlier one throws; the return value says whether all
			// of them succeeded.
			try { step(); }
			catch (Exception ex) { clean = false; DiagnosticLog.Write(logger, name, DiagnosticEvent.Lifecycle, "Cleanup failed; remaining cleanup continues: " + ex, level: LogLevel.Error); }
		}
		return clean;
	}
}

public sealed class SummaryCadence
{
	private string? _key;
	private float _poll = float.NegativeInfinity;
	private float _emitted = float.NegativeInfinity;
	public bool Changed { get; private set; }
	public bool CanPoll(float now)
	{
		// Allows at most one poll per 60 s; a time earlier than the last poll is treated as a
		// clock reset and let through.
		if (now >= _poll && now - _poll < 60f) return false;
		_poll = now;
		return true;
	}
	public bool ShouldEmit(float now, string key)
	{
		// An unchanged key is emitted at most once every 300 s; a different key emits at once and
		// sets Changed.
		if (key == _key && now >= _emitted && now - _emitted < 300f) return false;
		Changed = key != _key;
		_key = key;
		_emitted = now;
		return true;
	}
	/// <summary>
	/// Clearing only the key makes the next ShouldEmit emit and report Changed, whatever the
	/// timing.
	/// </summary>
	public void Reset() => _key = null;
}
