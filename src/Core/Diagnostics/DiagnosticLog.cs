/*
 * Formats and gates the mod's log lines. Each line starts with a wall-clock HH:mm:ss stamp and the
 * feature name, and Debug, Error and Fatal lines also carry a topic and key=value fields.
 * Non-debug Write calls go straight to Deliver. Debug lines must pass DebugAvailable, which checks
 * server activity, combat, server performance, verbosity and a per-logger, per-feature
 * DiagnosticBudget, and then reserve an "optional" slot. Player context and arrival lines must fit
 * both the "optional" stream and their own stream of the shared "PlayerActivity" budget. Deliver
 * times formatting and the logger call for ServerPerformance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Scheduling;
using UnityEngine;

namespace HeimKit.Core.Diagnostics;

public static class DiagnosticLog
{
    /// <summary>
    /// Slot limit of every feature's "optional" stream, which all debug lines from Write,
    /// WriteContext and WriteArrival draw on.
    /// </summary>
    private const int OptionalInitialSlots = 60;
    /// <summary>
    /// Stream names and limits for player context and arrival lines; both streams live in the
    /// "PlayerActivity" budget beside its "optional" stream.
    /// </summary>
    private const string PlayerContextStream = "player_context";
    private const int PlayerContextInitialSlots = 24;
    private const string PlayerArrivalStream = "arrival";
    private const int PlayerArrivalInitialSlots = 12;
    /// <summary>
    /// Starting size of each thread's key array in Format; it doubles when a line has more distinct
    /// keys than this.
    /// </summary>
    private const int MaxFields = 64;
    /// <summary>
    /// Most caller fields shown on a non-verbose line; three of these give way to the error group
    /// when an exception is recorded.
    /// </summary>
    private const int NormalFieldLimit = 8;

    /// <summary>
    /// Monotonic session clock; its elapsed seconds, cast to float, are the time passed to every
    /// budget and to ServerActivity.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Supplies only the HH:mm:ss stamp at the start of each line, so replacing it, for example
    /// with a fixed time, leaves budget timing untouched.
    /// </summary>
    public static Func<DateTime> WallClock { get; set; } = () => DateTime.Now;
    /// <summary>
    /// Per-thread scratch state for Format, created lazily on first use because a ThreadStatic
    /// field initializer would run on one thread only.
    /// </summary>
    [ThreadStatic] private static StringBuilder _builder;
    [ThreadStatic] private static string[] _names;
    [ThreadStatic] private static Dictionary<object, string> _enums;
    /// <summary>
    /// Budgets per logger, then per feature name; the weak table lets an entry go when its logger
    /// is collected. It is not readonly because StartSession swaps in an empty table.
    /// </summary>
    private static ConditionalWeakTable<ManualLogSource, Dictionary<string, DiagnosticBudget>> _budgets =
        new();
    public static ServerDebugActivity ServerActivity { get; } = new();

    public static bool VerboseConfigured =>
        DiagnosticsSettings.Verbosity == DebugVerbosity.Verbose;

    /// <summary>
    /// Field values that Empty rejects are left out of the line; FieldAlways keeps zero, false,
    /// empty or "unknown" values, though null is still dropped.
    /// </summary>
    public static LogField Field(string key, object value) => new(key, value);

    public static LogField FieldAlways(string key, object value) => new(key, value, true);

    /// <summary>
    /// Wraps a value for use as a field value: Format unwraps the inner LogField and keeps the
    /// field even if empty. The empty key is never read because the outer key is used.
    /// </summary>
    public static object Kept(object value) => new LogField(string.Empty, value, true);

    /// <summary>
    /// Starts a fresh measurement period: the clock restarts at zero and every logger's budgets are
    /// dropped with it, so no budget keeps times from before the restart.
    /// </summary>
    public static void StartSession()
    {
        Clock.Restart();
        ServerActivity.Reset();
        _budgets = new ConditionalWeakTable<ManualLogSource, Dictionary<string, DiagnosticBudget>>();
        ServerPerformance.Reset();
    }

    /// <summary>
    /// Forwards the session time and the nullable player flag to ServerActivity, whose Allowed
    /// state gates all debug output here.
    /// </summary>
    public static void ObservePlayers(bool? hasConnectedPlayers) =>
        ServerActivity.Observe(Clock.Elapsed.TotalSeconds, hasConnectedPlayers);

    /// <summary>
    /// Finds or creates the budget for one logger and feature name; feature names are compared
    /// case-sensitively by the default string comparer.
    /// </summary>
    private static DiagnosticBudget Budget(ManualLogSource logger, string feature)
    {
        var streams = _budgets.GetOrCreateValue(logger);
        if (!streams.TryGetValue(feature, out var budget))
            streams.Add(feature, budget = new DiagnosticBudget());
        return budget;
    }

    public static bool DebugAvailable(ManualLogSource logger, string feature, bool verbose = false,
        int requiredSlots = 1)
    {
        // Each requested slot past the first lowers the limit passed to Available by one: one slot
        // checks against 60, two against 59. Verbose requests also need the Verbose setting, and
        // nothing is available while the scheduler reports combat.
        return ServerActivity.Allowed && !ModuleScheduler.Current.CombatActive &&
            ServerPerformance.OptionalOutputAvailable &&
            (!verbose || VerboseConfigured) && Budget(logger, feature)
                .Available((float)Clock.Elapsed.TotalSeconds, "optional", OptionalInitialSlots + 1 - Math.Max(1, requiredSlots));
    }

    public static void Write(ManualLogSource logger, string feature, string message,
        LogLevel level = LogLevel.Info) => Write(logger, feature, CoreLogTopics.Lifecycle, message,
            default, level);

    public static void Write(ManualLogSource logger, string feature, LogTopic topic, string message,
        LogFields fields = default, LogLevel level = LogLevel.Info, bool verbose = false, Exception? exception = null)
    {
        // Only Debug lines are gated and budgeted; every other level goes straight to Deliver. A
        // debug line that passes the check must still reserve an "optional" slot at limit 60.
        if (level == LogLevel.Debug && (!DebugAvailable(logger, feature, verbose) ||
                !Budget(logger, feature).Reserve((float)Clock.Elapsed.TotalSeconds, "optional",
                    OptionalInitialSlots, false)))
            return;
        Deliver(logger, feature, topic, message, fields, level, verbose, exception);
    }

    /// <summary>
    /// Unlike DebugAvailable, this reads the policy's configured flag and ignores combat and
    /// verbosity; it needs room in both the "optional" and "player_context" streams of the
    /// "PlayerActivity" budget.
    /// </summary>
    internal static bool ContextAvailable(ManualLogSource logger,
        DebugLoggingPolicy policy) => policy.ConfiguredEnabled && ServerActivity.Allowed &&
        ServerPerformance.OptionalOutputAvailable &&
        Budget(logger, "PlayerActivity").Available((float)Clock.Elapsed.TotalSeconds,
            "optional", OptionalInitialSlots) && Budget(logger, "PlayerActivity")
            .Available((float)Clock.Elapsed.TotalSeconds, PlayerContextStream,
                PlayerContextInitialSlots);

    internal static bool WriteContext(ManualLogSource logger,
        DebugLoggingPolicy policy, LogFields fields)
    {
        if (!ContextAvailable(logger, policy)) return false;
        var budget = Budget(logger, "PlayerActivity");
        var now = (float)Clock.Elapsed.TotalSeconds;
        // The "optional" slot is reserved first; the line is written only when both reservations
        // succeed, and the bool result tells the caller whether it was.
        if (!budget.Reserve(now, "optional", OptionalInitialSlots, false) ||
            !budget.Reserve(now, PlayerContextStream,
                PlayerContextInitialSlots, false))
            return false;
        Deliver(logger, "PlayerActivity", new LogTopic("player_context"),
            "Observed player performance context", fields, LogLevel.Debug, false, null);
        return true;
    }

    /// <summary>
    /// A feature's debug observation: written only while its policy is enabled, within the
    /// feature's debug budget like any other debug line.
    /// </summary>
    internal static void WriteObservation(ManualLogSource logger, string feature,
        DebugLoggingPolicy policy, LogTopic topic, string message)
    {
        if (policy.Enabled) Write(logger, feature, topic, message, default, LogLevel.Debug);
    }

    /// <summary>
    /// Same checks as ContextAvailable, with the "arrival" stream and its limit of 12 in place of
    /// the context stream.
    /// </summary>
    internal static bool ArrivalAvailable(ManualLogSource logger,
        DebugLoggingPolicy policy) => policy.ConfiguredEnabled && ServerActivity.Allowed &&
        ServerPerformance.OptionalOutputAvailable &&
        Budget(logger, "PlayerActivity").Available((float)Clock.Elapsed.TotalSeconds,
            "optional", OptionalInitialSlots) && Budget(logger, "PlayerActivity")
            .Available((float)Clock.Elapsed.TotalSeconds,
                PlayerArrivalStream, PlayerArrivalInitialSlots);

    internal static bool WriteArrival(ManualLogSource logger,
        DebugLoggingPolicy policy, string player, LogFields fields)
    {
        if (!ArrivalAvailable(logger, policy)) return false;
        var budget = Budget(logger, "PlayerActivity");
        var now = (float)Clock.Elapsed.TotalSeconds;
        if (!budget.Reserve(now, "optional", OptionalInitialSlots, false) ||
            !budget.Reserve(now, PlayerArrivalStream,
                PlayerArrivalInitialSlots, false))
            return false;
        // The player name goes into the message text, where Format replaces control characters
        // with spaces.
        Deliver(logger, "PlayerActivity", new LogTopic("arrival"),
            "Observed arrival work for " + player, fields,
            LogLevel.Debug, false, null);
        return true;
    }

    private static void Deliver(ManualLogSource logger, string feature, LogTopic topic, string message,
        LogFields fields, LogLevel level, bool verbose, Exception? error)
    {
        // Formatting and the logger call are timed separately in Stopwatch ticks and reported to
        // ServerPerformance.
        var start = Stopwatch.GetTimestamp();
        var formatted = Format(feature, topic, message, fields, level, verbose, error);
        var format = Stopwatch.GetTimestamp() - start;
        ServerPerformance.LogFormat.Add(format);
        start = Stopwatch.GetTimestamp();
        // The finally block records the listener time even when a log listener throws; the
        // exception still reaches the caller.
        try { logger.Log(level, formatted); }
        finally
        {
            var listener = Stopwatch.GetTimestamp() - start;
            // When LogListeners.Add returns true, this line's feature and topic go to
            // SlowestListener; a default topic is reported as lifecycle.
            if (ServerPerformance.LogListeners.Add(listener))
                ServerPerformance.SlowestListener(feature, topic.Name ?? "lifecycle");
            // Only debug lines charge their combined format and listener ticks to OptionalOutput.
            if (level == LogLevel.Debug)
                ServerPerformance.OptionalOutput(format + listener);
        }
    }

    /// <summary>
    /// Example: feature Portal, topic scope, message Opened, level Debug gives 12:30:05
    /// Portal.scope: Opened. followed by any fields; at level Info the same call gives 12:30:05
    /// Portal: Opened. with no topic.
    /// </summary>
    public static string Format(string feature, LogTopic topic, string message,
        LogFields fields = default, LogLevel level = LogLevel.Debug, bool verbose = false, Exception? error = null)
    {
        // Reuses one builder per thread; Clear keeps its grown capacity, and ToString copies the
        // result out before returning.
        var line = _builder ?? (_builder = new StringBuilder(1024));
        line.Clear();
        // Scratch space for the timestamp and for every number TryFormat writes; only the length
        // TryFormat reports is appended.
        Span<char> buffer = stackalloc char[512];
        WallClock().TryFormat(buffer, out var length, "HH:mm:ss", CultureInfo.InvariantCulture);
        line.Append(buffer[..length]).Append(' ');
        Plain(line, feature);
        // Only Debug, Error and Fatal lines get a topic and fields; other levels return right
        // after the message.
        var record = level == LogLevel.Debug || level == LogLevel.Error ||
            level == LogLevel.Fatal;
        if (record) line.Append('.').Append(topic.Name ?? CoreLogTopics.Lifecycle.Name);
        line.Append(": ");
        Plain(line, message);
        // Ends the message with a full stop unless it already ends in a full stop, exclamation
        // mark or question mark.
        if (line.Length > 0 && line[^1] is not ('.' or '!' or '?')) line.Append('.');
        if (!record) return line.ToString();

        var names = _names ?? (_names = new string[MaxFields]);
        var count = 0;
        var emitted = 0;
        var omitted = 0;
        // Verbose lines show every field; otherwise 8, or 5 when an exception is given. Example:
        // 10 distinct non-empty fields at Debug with no error emit 8 and end with
        // omitted_fields=2.
        var limit = verbose ? int.MaxValue :
            error == null ? NormalFieldLimit : NormalFieldLimit - 3;
        foreach (var raw in fields)
        {
            // That key is reserved for the omitted count appended at the end, so a caller's field
            // with it is dropped.
            if (raw.Key == "omitted_fields") continue;
            // A recorded exception supplies one deterministic diagnostic group.
            // Additional caller diagnostics would spend the bounded exception
            // slots and can overwrite the exact identity with concatenated text.
            if (error != null && (raw.Key == "error_type" || raw.Key == "error" || raw.Key == "stack"))
                continue;
            var key = raw.Key;
            var value = raw.Value;
            var preserve = raw.Always;
            // A value built by Kept is unwrapped here, and its Always flag is added to the outer
            // one.
            if (value is LogField nested)
            {
                value = nested.Value;
                preserve |= nested.Always;
            }
            // Keys must follow the topic rule (a lowercase letter, then lowercase letters, digits
            // or underscores); any other key is dropped without notice.
            if (!LogTopic.Valid(key)) continue;
            if (!preserve && Empty(value)) continue;
            // Null is dropped even for preserved fields, and of repeated keys only the first is
            // written.
            if (value == null || Duplicate(names, count, key)) continue;
            // Grows the thread's array by doubling and stores it back so later calls keep the
            // larger size.
            if (count == names.Length)
            {
                Array.Resize(ref names, names.Length * 2);
                _names = names;
            }
            // Keys are recorded even when the field is over the limit, so a repeated key is not
            // counted as omitted twice.
            names[count++] = key;
            if (emitted >= limit)
            {
                omitted++;
                continue;
            }
            AppendField(line, key, value, buffer);
            emitted++;
        }

        if (error != null)
        {
            const string TypeKey = "error_type";
            AppendField(line, TypeKey, error.GetType().FullName, buffer);
            const string DiagnosticKey = "error";
            AppendField(line, DiagnosticKey, error.Message, buffer);
            // With an inner exception, ToString is used, which includes the inner chain; otherwise
            // only this exception's stack trace is written, and none when it is null or empty, as
            // for an exception that was never thrown.
            var stack = error.InnerException == null ? error.StackTrace : error.ToString();
            if (!string.IsNullOrEmpty(stack))
                AppendField(line, "stack", stack, buffer);
        }
        // The omitted count comes after the error group, so when present it is the last field.
        if (omitted != 0)
        {
            line.Append(' ').Append("omitted_fields").Append('=');
            omitted.TryFormat(buffer, out length, default, CultureInfo.InvariantCulture);
            line.Append(buffer[..length]);
        }
        // Clears only the used entries, releasing the key strings held by the thread's array.
        Array.Clear(names, 0, count);
        return line.ToString();
    }

    private static bool Duplicate(string[] names, int count, string key)
    {
        for (var i = 0; i < count; i++)
            if (names[i] == key) return true;
        return false;
    }

    /// <summary>
    /// A value counts as empty when it is null, an empty string, the text "unknown" (what Value
    /// returns for null), false, zero of any listed numeric type or ZDOID.None. Any other string,
    /// an enum or a Vector3 never counts as empty.
    /// </summary>
    private static bool Empty(object value) =>
        value == null || (value is not string text ||
        !(text.Length == 0 || text == "unknown") ?
            value is bool flag && !flag || value is byte byteValue && byteValue == 0 ||
            value is sbyte signedByte && signedByte == 0 || value is short int16 && int16 == 0 ||
            value is ushort unsigned16 && unsigned16 == 0 || value is int int32 && int32 == 0 ||
            value is uint unsigned32 && unsigned32 == 0 || value is long int64 && int64 == 0 ||
            value is ulong unsigned64 && unsigned64 == 0 || value is float float32 && float32 == 0 ||
            value is double float64 && float64 == 0 || value is decimal number && number == 0 ||
            value is ZDOID id && id == ZDOID.None : true);

    /// <summary>
    /// Appends text with each control character replaced by a space, keeping feature and message on
    /// one line; null appends nothing.
    /// </summary>
    private static void Plain(StringBuilder builder, string value)
    {
        if (value == null) return;
        foreach (var character in value)
            builder.Append(char.IsControl(character) ? ' ' : character);
    }

    /// <summary>
    /// Appends a space and key=value. If formatting throws, the catch cuts the builder back to
    /// where the field began, so no partial field remains.
    /// </summary>
    private static void AppendField(StringBuilder builder, string key, object value,
        Span<char> buffer)
    {
        if (value == null) return;
        var start = builder.Length;
        try
        {
            builder.Append(' ').Append(key).Append('=');
            if (value is string text) Quoted(builder, text);
            else if (value is bool boolean) builder.Append(boolean ? "true" : "false");
            else
            {
                // The key suffix picks the format for float, double and decimal: _ms gives two
                // decimals, _m or _s one, anything else up to three without trailing zeros.
                // Example: delay_ms 3.14159 gives 3.14, range_m 12.345 gives 12.3, ratio 0.12345
                // gives 0.123.
                var format = key.EndsWith("_ms", StringComparison.Ordinal) ? "F2" :
                    key.EndsWith("_m", StringComparison.Ordinal) ||
                    key.EndsWith("_s", StringComparison.Ordinal) ? "F1" : "0.###";
                int length;
                // Vectors always use one decimal per axis whatever the key, as in 1.0,2.5,-3.0,
                // and are never quoted.
                if (value is Vector3 vector)
                {
                    vector.x.TryFormat(buffer, out length, "F1", CultureInfo.InvariantCulture);
                    builder.Append(buffer[..length]).Append(',');
                    vector.y.TryFormat(buffer, out length, "F1", CultureInfo.InvariantCulture);
                    builder.Append(buffer[..length]).Append(',');
                    vector.z.TryFormat(buffer, out length, "F1", CultureInfo.InvariantCulture);
                    builder.Append(buffer[..length]);
                    return;
                }
                // Written as UserID:ID; the shared append after the branches writes the ID part.
                if (value is ZDOID id)
                {
                    id.UserID.TryFormat(buffer, out length, default, CultureInfo.InvariantCulture);
                    builder.Append(buffer[..length]).Append(':');
                    id.ID.TryFormat(buffer, out length, default, CultureInfo.InvariantCulture);
                }
                else if (value is float float32) float32.TryFormat(buffer, out length, format, CultureInfo.InvariantCulture);
                else if (value is double float64) float64.TryFormat(buffer, out length, format, CultureInfo.InvariantCulture);
                else if (value is decimal number) number.TryFormat(buffer, out length, format, CultureInfo.InvariantCulture);
                else if (value is int int32) int32.TryFormat(buffer, out length, default, CultureInfo.InvariantCulture);
                else if (value is long int64) int64.TryFormat(buffer, out length, default, CultureInfo.InvariantCulture);
                else if (value is uint unsigned32) unsigned32.TryFormat(buffer, out length, default, CultureInfo.InvariantCulture);
                else if (value is ulong unsigned64) unsigned64.TryFormat(buffer, out length, default, CultureInfo.InvariantCulture);
                else if (value is short int16) int16.TryFormat(buffer, out length, default, CultureInfo.InvariantCulture);
                else if (value is ushort unsigned16) unsigned16.TryFormat(buffer, out length, default, CultureInfo.InvariantCulture);
                else if (value is byte unsigned8) unsigned8.TryFormat(buffer, out length, default, CultureInfo.InvariantCulture);
                else if (value is sbyte signed8) signed8.TryFormat(buffer, out length, default, CultureInfo.InvariantCulture);
                else if (value is Enum enumeration)
                {
                    // Each thread caches enum names keyed by the boxed value, so ToString runs
                    // once per distinct value of each enum type on that thread.
                    var dictionary = _enums ?? (_enums = new Dictionary<object, string>());
                    if (!dictionary.TryGetValue(enumeration, out var name))
                        dictionary.Add(enumeration, name = enumeration.ToString());
                    Quoted(builder, name);
                    return;
                }
                else { Quoted(builder, value.ToString() ?? ""); return; }
                builder.Append(buffer[..length]);
            }
        }
        catch
        {
            builder.Length = start;
        }
    }

    /// <summary>
    /// Writes the text bare unless it is empty or holds whitespace, a quote, =, a backslash or a
    /// control character; then it is quoted with escapes. Example: a b becomes "a b", and a tab
    /// becomes \t inside the quotes.
    /// </summary>
    private static void Quoted(StringBuilder builder, string value)
    {
        var needsQuotes = value.Length == 0;
        foreach (var character in value)
        {
            if (char.IsWhiteSpace(character) || character == '"' ||
                character is '=' or '\\' || char.IsControl(character))
            {
                needsQuotes = true;
                break;
            }
        }
        if (!needsQuotes) { builder.Append(value); return; }

        builder.Append('"');
        foreach (var escaped in value)
        {
            if (escaped == '"') builder.Append("\\\"");
            else if (escaped == '\n') builder.Append("\\n");
            else if (escaped == '\r') builder.Append("\\r");
            else if (escaped == '\t') builder.Append("\\t");
            else if (escaped == '\\') builder.Append("\\\\");
            else if (char.IsControl(escaped)) builder.Append("\\u").Append("0123456789abcdef"[
                (escaped >> 12) & 0xF]).Append("0123456789abcdef"[(escaped >> 8) & 0xF])
                .Append("0123456789abcdef"[(escaped >> 4) & 0xF]).Append("0123456789abcdef"[
                    escaped & 0xF]);
            else builder.Append(escaped);
        }
        builder.Append('"');
    }

    /// <summary>
    /// Text form of a value with invariant culture for numbers; null gives "unknown", which
    /// Format's Empty check treats as empty, so such fields are dropped unless kept.
    /// </summary>
    public static string Value(object? value) => value switch
    {
        null => "unknown",
        bool boolean => boolean ? "true" : "false",
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "unknown"
    };
}
