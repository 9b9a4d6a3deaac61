/*
 * Renders diagnostic messages as single log lines of timestamp, feature, topic, message and
 * key=value fields, and meters optional debug output. Write gates Debug lines on server activity
 * and on a shared per-logger, per-feature allowance of 60 lines per minute of a session clock.
 * Format then builds the line from a LogFields view over the caller's array, list, dictionary or
 * LogField array, filtering, capping and escaping fields and appending exception details.
 * ProcessingTiming sends once-a-minute timing summaries through the same path, and SummaryCadence
 * paces polling and repeated summaries. FeatureDiagnostics joins a feature's own enable check with
 * that shared allowance and keeps its own DiagnosticBudget for summaries and per-stream records.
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
using UnityEngine;

namespace HeimKit.Core.Diagnostics
{
    /// <summary>
    /// A named field value. Always keeps the field in Format even when its value counts as empty
    /// (zero, false, an empty string or "unknown"). Tuples convert with Always off.
    /// </summary>
    public readonly struct LogField
    {
        public LogField(string key, object value, bool always = false) { Key = key; Value = value; Always = always; }
        public static implicit operator LogField((string Key, object Value) field) => new LogField(field.Key, field.Value, false);
        public string Key { get; }
        public object Value { get; }
        public bool Always { get; }
    }
    /// <summary>
    /// Allocation-light view over one of four field collections, each held by reference. At most
    /// one backing reference is set, and a default instance holds none and yields no fields. Skip
    /// and Take only adjust the window applied while enumerating.
    /// </summary>
    public readonly struct LogFields
    {
        private readonly (string Key, object Value)[] _array;
        private readonly System.Collections.Generic.List<(string Key, object Value)> _list;
        private readonly System.Collections.Generic.Dictionary<string, object> _dictionary;
        private readonly LogField[] _fields;
        /// <summary>
        /// Number of items to skip first and most items to yield after that; a limit of 0 means
        /// unbounded.
        /// </summary>
        private readonly int _skip, _limit;
        private LogFields((string, object)[] value) { _array = value; _list = null; _dictionary = null; _fields = null; _skip = _limit = 0; }
        private LogFields(System.Collections.Generic.List<(string, object)> value) { _array = null; _list = value; _dictionary = null; _fields = null; _skip = _limit = 0; }
        private LogFields(System.Collections.Generic.Dictionary<string, object> value) { _array = null; _list = null; _dictionary = value; _fields = null; _skip = _limit = 0; }
        private LogFields(LogField[] value) { _array = null; _list = null; _dictionary = null; _fields = value; _skip = _limit = 0; }
        private LogFields(LogFields owner, int skip, int limit) { _array = owner._array; _list = owner._list; _dictionary = owner._dictionary; _fields = owner._fields; _skip = skip; _limit = limit; }
        /// <summary>
        /// Keeps the current skip, so Take(3).Skip(2) yields items 2 through 4 of the source: three
        /// items after skipping two.
        /// </summary>
        public LogFields Take(int count) => new LogFields(this, _skip, count);
        public LogFields Skip(int count) => new LogFields(this, _skip + count, _limit);
        public static implicit operator LogFields((string, object)[] value) => value == null ? default : new LogFields(value);
        public static implicit operator LogFields(System.Collections.Generic.List<(string, object)> value) => value == null ? default : new LogFields(value);
        /// <summary>
        /// Dictionary entries enumerate in the dictionary's own order, each with Always off.
        /// </summary>
        public static implicit operator LogFields(System.Collections.Generic.Dictionary<string, object> value) => value == null ? default : new LogFields(value);
        public static implicit operator LogFields(LogField[] value) => value == null ? default : new LogFields(value);
        /// <summary>
        /// Returns the struct enumerator, which foreach uses directly without boxing.
        /// </summary>
        public Enumerator GetEnumerator() => new Enumerator(this);
        public struct Enumerator
        {
            private readonly LogFields _owner;
            private System.Collections.Generic.Dictionary<string, object>.Enumerator _dictionary;
            private int _index, _skip, _remaining;
            public LogField Current { get; private set; }
            internal Enumerator(LogFields owner) { _owner = owner; _dictionary = owner._dictionary?.GetEnumerator() ?? default; _index = -1; _skip = owner._skip; _remaining = owner._limit == 0 ? int.MaxValue : owner._limit; Current = default; }
            public bool MoveNext()
            {
                // Skipped items are consumed one by one. A source shorter than the skip count ends
                // enumeration with nothing yielded.
                while (_skip > 0) { if (!Next()) return false; _skip--; }
                if (_remaining <= 0 || !Next()) return false; _remaining--; return true;
            }
            private bool Next()
            {
                // Only the one non-null backing collection is read. Array, list and LogField items
                // share one index, and tuples convert to fields with Always off.
                if (_owner._dictionary != null) { if (!_dictionary.MoveNext()) return false; Current = new LogField(_dictionary.Current.Key, _dictionary.Current.Value); return true; }
                _index++;
                if (_owner._array != null && _index < _owner._array.Length) { Current = _owner._array[_index]; return true; }
                if (_owner._list != null && _index < _owner._list.Count) { Current = _owner._list[_index]; return true; }
                if (_owner._fields != null && _index < _owner._fields.Length) { Current = _owner._fields[_index]; return true; }
                return false;
            }
            public void Dispose() => _dictionary.Dispose();
        }
    }
    /// <summary>
    /// Paces a feature's polling to once per 60 s, and its summary output to once per 300 s unless
    /// the summary key changes. Both timestamps start at negative infinity, so the first poll and
    /// the first emit pass.
    /// </summary>
    public sealed class SummaryCadence
    {
        private float _poll = float.NegativeInfinity, _emitted = float.NegativeInfinity;
        private string _key;
        /// <summary>
        /// Checks without recording. It is also true when now is earlier than the last poll, as
        /// after a clock restart, because the first comparison then fails.
        /// </summary>
        public bool PollReady(float now) => !(now >= _poll) || !(now - _poll < 60f);
        public bool CanPoll(float now)
        {
            // Same test as PollReady, but a passing call records now as the new poll time.
            if (now >= _poll && now - _poll < 60f) return false;
            _poll = now; return true;
        }
        /// <summary>
        /// Whether the last emitting ShouldEmit call saw a new key; suppressed calls leave it
        /// unchanged.
        /// </summary>
        public bool Changed { get; private set; }
        public bool ShouldEmit(float now, string key)
        {
            // Example: key a at 0 s emits with Changed true, a at 100 s is suppressed, a at 300 s
            // emits with Changed false, and b at 301 s emits with Changed true.
            if (key == _key && now >= _emitted && now - _emitted < 300f) return false;
            Changed = key != _key; _key = key; _emitted = now; return true;
        }
        /// <summary>
        /// Forgets only the key, so the next ShouldEmit with any non-null key emits and sets
        /// Changed.
        /// </summary>
        public void Reset() => _key = null;
    }
    /// <summary>
    /// Topic name printed after the feature on diagnostic lines. A default instance has a null Name
    /// and prints as lifecycle.
    /// </summary>
    public readonly struct LogTopic
    {
        public LogTopic(string name) { if (!Valid(name)) throw new ArgumentException("A log topic must match [a-z][a-z0-9_]*.", nameof(name)); Name = name; }
        /// <summary>
        /// Format reuses this rule to accept field keys: a lowercase letter followed by lowercase
        /// letters, digits or underscores. Null or empty fails.
        /// </summary>
        internal static bool Valid(string name)
        {
            if (string.IsNullOrEmpty(name) || name[0] < 'a' || name[0] > 'z') return false;
            for (var i = 1; i < name.Length; i++) if ((name[i] < 'a' || name[i] > 'z') && (name[i] < '0' || name[i] > '9') && name[i] != '_') return false;
            return true;
        }
        public string Name { get; }
        public override string ToString() => Name ?? "lifecycle";
    }
    public static class CoreLogTopics
    {
        public static readonly LogTopic Lifecycle = new LogTopic("lifecycle"), Config = new LogTopic("config"), Scope = new LogTopic("scope"), Timing = new LogTopic("timing");
    }
    /// <summary>
    /// Collects the durations of measured passes for one feature. It writes a debug summary with
    /// pass count, average and maximum at most once per 60 s of the caller's clock.
    /// </summary>
    internal sealed class ProcessingTiming
    {
        private readonly ManualLogSource _log;
        private readonly string _name;
        private readonly DebugLoggingPolicy _policy;
        private float _next;
        private int _passes;
        private double _total, _maximum;
        public ProcessingTiming(ManualLogSource log, string name, DebugLoggingPolicy policy) { _log = log; _name = name; _policy = policy; }
        /// <summary>
        /// Disposing the returned object completes the measurement. The time is taken at the start,
        /// while scope is read at dispose.
        /// </summary>
        public IDisposable Measure(float now, Func<int> scope) => new Measurement(this, now, scope);
        private void Complete(float now, int scope, double duration)
        {
            // With the policy off nothing accumulates, so a report after re-enabling covers only
            // passes made since then.
            if (!_policy.Enabled) return;
            _passes++; _total += duration; _maximum = Math.Max(_maximum, duration);
            // _next starts at 0, so the first completed pass at a non-negative time reports at
            // once. Example: if passes of 1, 2 and 3 ms complete and the third reaches the due
            // time, the line reads 3 passes, avg 2.00 ms, max 3.00 ms.
            if (now < _next) return;
            _next = now + 60f;
            // A scope of zero or less, or an exhausted budget, drops the report, but the totals
            // still reset below.
            if (scope > 0 && DiagnosticLog.DebugAvailable(_log, _name))
                DiagnosticLog.Write(_log, _name, CoreLogTopics.Timing, $"{_passes} passes in the last minute, avg {(_total / _passes).ToString("F2", CultureInfo.InvariantCulture)} ms, max {_maximum.ToString("F2", CultureInfo.InvariantCulture)} ms.",
                    new (string, object)[] { ("scope", scope) }, LogLevel.Debug);
            _passes = 0; _total = _maximum = 0;
        }
        private sealed class Measurement : System.IDisposable
        {
            private readonly ProcessingTiming _owner;
            private readonly float _now;
            private readonly Func<int> _scope;
            /// <summary>
            /// Stopwatch ticks at construction. Dispose converts the difference to milliseconds,
            /// e.g. 25,000 ticks at a frequency of 10,000,000 give 2.5 ms.
            /// </summary>
            private readonly long _started = Stopwatch.GetTimestamp();
            private bool _done;
            public Measurement(ProcessingTiming owner, float now, Func<int> scope) { _owner = owner; _now = now; _scope = scope; }
            public void Dispose()
            {
                // Guards against repeated Dispose, so each measurement is counted once.
                if (_done) return;
                _done = true;
                var elapsed = (Stopwatch.GetTimestamp() - _started) * 1000d / Stopwatch.Frequency;
                _owner.Complete(_now, _scope(), elapsed);
            }
        }
    }
    public static class DiagnosticLog
    {
        /// <summary>
        /// Session clock in seconds for every budget check; restarted by StartSession.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Per-thread scratch objects, created lazily on each thread because a thread-static
        /// initializer would run only on the first thread. Reuse works because Format returns a
        /// copied string.
        /// </summary>
        [ThreadStatic] private static StringBuilder _builder;
        [ThreadStatic] private static string[] _names;
        [ThreadStatic] private static Dictionary<object, string> _enums;
        /// <summary>
        /// Budgets per logger and feature name. The weak table does not keep loggers alive, and
        /// StartSession replaces it to drop all windows.
        /// </summary>
        private static ConditionalWeakTable<ManualLogSource, Dictionary<string, DiagnosticBudget>> _budgets = new ConditionalWeakTable<ManualLogSource, Dictionary<string, DiagnosticBudget>>();

        public static bool VerboseConfigured => DiagnosticsSettings.Verbosity == DebugVerbosity.Verbose;
        public static LogField Field(string key, object value) => new LogField(key, value, false);
        public static LogField FieldAlways(string key, object value) => new LogField(key, value, true);
        /// <summary>
        /// Wraps a value as an always-kept field to pass as a tuple's value. Format unwraps it, so
        /// ("count", Kept(0)) is written as count=0 instead of being dropped. The inner key is
        /// ignored.
        /// </summary>
        public static object Kept(object value) => new LogField("", value, true);
        /// <summary>
        /// Source of the HH:mm:ss prefix in Format; replacing it changes the printed time.
        /// </summary>
        public static Func<System.DateTime> WallClock { get; set; } = () => System.DateTime.Now;
        /// <summary>
        /// Restarts the clock before resetting server activity at time 0, so both share the new
        /// origin, then discards all budgets.
        /// </summary>
        public static void StartSession() { Clock.Restart(); ServerActivity.Reset(0); _budgets = new ConditionalWeakTable<ManualLogSource, Dictionary<string, DiagnosticBudget>>(); }
        public static ServerDebugActivity ServerActivity { get; } = new ServerDebugActivity();
        public static void ObservePlayers(bool? hasConnectedPlayers) => ServerActivity.Observe(Clock.Elapsed.TotalSeconds, hasConnectedPlayers);
        private static DiagnosticBudget Budget(ManualLogSource logger, string feature)
        {
            // GetOrCreateValue adds an empty feature map the first time a logger is seen.
            var features = _budgets.GetOrCreateValue(logger);
            if (!features.TryGetValue(feature, out var budget)) features.Add(feature, budget = new DiagnosticBudget());
            return budget;
        }
        /// <summary>
        /// Checks, without consuming, that the feature's shared optional stream can still take
        /// requiredSlots more of the 60 lines Write may reserve per minute.
        /// </summary>
        public static bool DebugAvailable(ManualLogSource logger, string feature, bool verbose = false, int requiredSlots = 1)
        {
            // The limit is 61 minus the slots, so 1 slot needs fewer than 60 used and 2 slots need
            // fewer than 59, leaving room for both lines. Values below 1 count as 1.
            return ServerActivity.Allowed && (!verbose || VerboseConfigured)
                && Budget(logger, feature).Available((float)Clock.Elapsed.TotalSeconds, "optional", 61 - Math.Max(1, requiredSlots));
        }
        public static void Write(ManualLogSource logger, string feature, string message, LogLevel level = LogLevel.Info)
        {
            Write(logger, feature, CoreLogTopics.Lifecycle, message, level: level);
        }
        /// <summary>
        /// Only Debug lines are gated and use budget; other levels are always logged. Format writes
        /// fields and errors only for Debug, Error and Fatal.
        /// </summary>
        public static void Write(ManualLogSource logger, string feature, LogTopic topic, string message, LogFields fields = default, LogLevel level = LogLevel.Info, bool verbose = false, Exception error = null)
        {
            // The reservation does not count drops, so rejected debug lines never show up in
            // omitted counts.
            if (level == LogLevel.Debug && (!DebugAvailable(logger, feature, verbose) || !Budget(logger, feature).Reserve((float)Clock.Elapsed.TotalSeconds, "optional", 60, false))) return;
            logger.Log(level, Format(feature, topic, message, fields, level, verbose, error));
        }
        public static string Format(string feature, LogTopic topic, string message, LogFields fields = default, LogLevel level = LogLevel.Debug, bool verbose = false, Exception error = null)
        {
            // A reused per-thread builder and a stack buffer for culture-invariant number
            // formatting keep the common path allocation-light. Only the final string is
            // allocated.
            var builder = _builder ?? (_builder = new StringBuilder(1024));
            builder.Clear();
            Span<char> number = stackalloc char[512];
            WallClock().TryFormat(number, out var length, "HH:mm:ss", CultureInfo.InvariantCulture);
            builder.Append(number.Slice(0, length)).Append(' ');
            // Control characters in feature and message become spaces, so each entry stays on one
            // line.
            Plain(builder, feature);
            var diagnostic = level == LogLevel.Debug || level == LogLevel.Error || level == LogLevel.Fatal;
            if (diagnostic) builder.Append('.').Append(topic.Name ?? "lifecycle");
            builder.Append(": "); Plain(builder, message);
            // Ends the message with a period unless it already ends with a period, exclamation
            // mark or question mark. An empty message leaves a lone period after the colon.
            if (builder.Length > 0 && builder[builder.Length - 1] != '.' && builder[builder.Length - 1] != '!' && builder[builder.Length - 1] != '?') builder.Append('.');
            // Info, Message and Warning lines stop here, e.g. 12:00:05 Pickup: Ready., and their
            // fields and error are discarded.
            if (!diagnostic) return builder.ToString();

            // Keys already accepted in this call, used for first-wins duplicate filtering.
            var names = _names ?? (_names = new string[64]);
            var seen = 0;
            var written = 0; int omitted = 0;
            // Field cap: unlimited when verbose, otherwise 8, or 5 when an exception adds its own
            // three fields. Example: 10 valid fields without an error write 8 and end with
            // omitted_fields=2.
            var limit = verbose ? int.MaxValue : error == null ? 8 : 5;
            foreach (var item in fields)
            {
                // Reserved keys are dropped from caller fields, so they appear only where Format
                // writes them itself.
                if (item.Key == "omitted_fields" || error != null && (item.Key == "error_type" || item.Key == "error" || item.Key == "stack")) continue;
                var value = item.Value; var always = item.Always; if (value is LogField nested) { value = nested.Value; always |= nested.Always; }
                // Drops keys that break the topic-name rule, empty values unless kept, null values
                // even when kept, and repeated keys. Only the fields that remain count toward the
                // cap or the omission count.
                if (!LogTopic.Valid(item.Key) || !always && Empty(value) || value == null || Duplicate(names, seen, item.Key)) continue;
                // The doubled array is stored back, so the larger array is reused on this thread.
                if (seen == names.Length) { Array.Resize(ref names, names.Length * 2); _names = names; }
                names[seen++] = item.Key;
                if (written >= limit) { omitted++; continue; } AppendField(builder, item.Key, value, number); written++;
            }
            // Exception fields come after the capped fields and are not limited by the cap.
            if (error != null)
            {
                AppendField(builder, "error_type", error.GetType().FullName, number);
                AppendField(builder, "error", error.Message, number);
                // Uses StackTrace alone when there is no inner exception; otherwise ToString,
                // which also includes the inner exception chain.
                var stack = error.InnerException == null ? error.StackTrace : error.ToString();
                if (!string.IsNullOrEmpty(stack)) AppendField(builder, "stack", stack, number);
            }
            if (omitted > 0) { builder.Append(" omitted_fields="); omitted.TryFormat(number, out length, default, CultureInfo.InvariantCulture); builder.Append(number.Slice(0, length)); }
            // Releases the key strings held by the thread-static array.
            System.Array.Clear(names, 0, seen);
            return builder.ToString();
        }
        private static bool Duplicate(string[] names, int count, string key) { for (var i = 0; i < count; i++) if (names[i] == key) return true; return false; }
        /// <summary>
        /// Values treated as empty: null, an empty or "unknown" string, false, a zero of any listed
        /// numeric type, and ZDOID.None. Non-zero values of these types, and any other type, are
        /// not empty.
        /// </summary>
        private static bool Empty(object value)
        {
            if (value != null && ((!(value is string text) || (text.Length != 0 && text != "unknown")) && !(value is bool yes && !yes)
                && !(value is byte zero && zero == 0) && !(value is sbyte last && last == 0) && !(value is short s && s == 0) && !(value is ushort ss && ss == 0)
                && !(value is int i && i == 0) && !(value is uint j && j == 0) && !(value is long l && l == 0) && !(value is ulong ll && ll == 0)
                && !(value is float f && f == 0f) && !(value is double d && d == 0) && !(value is decimal m && m == 0m))) return value is ZDOID id && id == ZDOID.None;
            return true;
        }
        private static void Plain(StringBuilder builder, string value)
        {
            if (value == null) return;
            foreach (var c in value) builder.Append(char.IsControl(c) ? ' ' : c);
        }
        /// <summary>
        /// Appends a space and key=value. If formatting throws, the builder is cut back to its
        /// earlier length, so no partial field is left.
        /// </summary>
        private static void AppendField(StringBuilder builder, string key, object value, Span<char> buffer)
        {
            if (value == null) return;
            var length = builder.Length;
            try
            {
                builder.Append(' ').Append(key).Append('=');
                if (value is string text) { Quoted(builder, text); return; }
                if (value is bool truth) { builder.Append(truth ? "true" : "false"); return; }
                // Fractional formats follow the key suffix: delay_ms 1.23456 gives 1.23, range_m
                // 12.345 gives 12.3, and ratio 0.12345 gives 0.123. Integer types ignore it.
                var format = key.EndsWith("_ms", StringComparison.Ordinal) ? "F2" : key.EndsWith("_m", StringComparison.Ordinal) || key.EndsWith("_s", StringComparison.Ordinal) ? "F1" : "0.###";
                int written;
                // Vectors print one decimal per axis joined by commas, e.g. 1.0,2.5,-3.0; ZDOIDs
                // print as UserID:ID.
                if (value is Vector3 point)
                {
                    point.x.TryFormat(buffer, out written, "F1", CultureInfo.InvariantCulture); builder.Append(buffer.Slice(0, written)).Append(',');
                    point.y.TryFormat(buffer, out written, "F1", CultureInfo.InvariantCulture); builder.Append(buffer.Slice(0, written)).Append(',');
                    point.z.TryFormat(buffer, out written, "F1", CultureInfo.InvariantCulture); builder.Append(buffer.Slice(0, written)); return;
                }
                if (value is ZDOID id) { id.UserID.TryFormat(buffer, out written, default, CultureInfo.InvariantCulture); builder.Append(buffer.Slice(0, written)).Append(':'); id.ID.TryFormat(buffer, out written, default, CultureInfo.InvariantCulture); builder.Append(buffer.Slice(0, written)); return; }
                if (value is float number32) number32.TryFormat(buffer, out written, format, CultureInfo.InvariantCulture);
                else if (value is double number64) number64.TryFormat(buffer, out written, format, CultureInfo.InvariantCulture);
                else if (value is decimal number) number.TryFormat(buffer, out written, format, CultureInfo.InvariantCulture);
                else if (value is int i32) i32.TryFormat(buffer, out written, default, CultureInfo.InvariantCulture);
                else if (value is long i64) i64.TryFormat(buffer, out written, default, CultureInfo.InvariantCulture);
                else if (value is uint u32) u32.TryFormat(buffer, out written, default, CultureInfo.InvariantCulture);
                else if (value is ulong u64) u64.TryFormat(buffer, out written, default, CultureInfo.InvariantCulture);
                else if (value is short i16) i16.TryFormat(buffer, out written, default, CultureInfo.InvariantCulture);
                else if (value is ushort u16) u16.TryFormat(buffer, out written, default, CultureInfo.InvariantCulture);
                else if (value is byte u8) u8.TryFormat(buffer, out written, default, CultureInfo.InvariantCulture);
                else if (value is sbyte n8) n8.TryFormat(buffer, out written, default, CultureInfo.InvariantCulture);
                else if (value is Enum nameValue)
                {
                    // Enum names are cached per boxed value on this thread, then quoted only if
                    // needed.
                    var enums = _enums ?? (_enums = new Dictionary<object, string>());
                    if (!enums.TryGetValue(nameValue, out var name)) enums.Add(nameValue, name = nameValue.ToString());
                    Quoted(builder, name);
                    return;
                }
                else { Quoted(builder, value.ToString() ?? ""); return; }
                builder.Append(buffer.Slice(0, written));
            }
            catch { builder.Length = length; }
        }

        /// <summary>
        /// Writes the value raw when it is non-empty and has no whitespace, quote, equals sign,
        /// backslash or control character. Otherwise it wraps the value in quotes with escapes, so
        /// a b and an empty string are quoted and abc is not.
        /// </summary>
        private static void Quoted(StringBuilder builder, string value)
        {
            var simple = value.Length == 0;
            foreach (var c in value) if (char.IsWhiteSpace(c) || c == '"' || c == '=' || c == '\\' || char.IsControl(c)) { simple = true; break; }
            if (!simple) { builder.Append(value); return; }
            builder.Append('"');
            foreach (var c in value)
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\t': builder.Append("\\t"); break;
                    case '\\': builder.Append("\\\\"); break;
                    default:
                        // Other control characters become a backslash-u escape with four lowercase
                        // hex digits, one per 4-bit group from the top, e.g. 0x1B gives u001b
                        // after the backslash.
                        if (char.IsControl(c)) builder.Append("\\u").Append("0123456789abcdef"[c >> 12 & 15]).Append("0123456789abcdef"[c >> 8 & 15]).Append("0123456789abcdef"[c >> 4 & 15]).Append("0123456789abcdef"[c & 15]);
                        else builder.Append(c);
                        break;
                }
            builder.Append('"');
        }
        /// <summary>
        /// Converts a value to text: lowercase booleans, culture-invariant IFormattable values, and
        /// unknown for null.
        /// </summary>
        public static string Value(object value)
        {
            switch (value)
            {
                case bool flag: return flag ? "true" : "false";
                case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "unknown";
            }
        }
    }

    /// <summary>
    /// Base for optional feature diagnostics, gated by an enable check, server activity and per-minute budgets.
    /// </summary>
    public abstract class FeatureDiagnostics
    {
        /// <summary>
        /// Defaults to off, so every gate stays closed until ConfigureDiagnostics runs.
        /// </summary>
        private System.Func<bool> _enabled = () => false;
        private ManualLogSource _logger;
        private string _name = "";
        /// <summary>
        /// With no logger, only the enable check and server activity gate output. With a logger,
        /// the named feature's shared optional budget is also checked.
        /// </summary>
        protected void ConfigureDiagnostics(System.Func<bool> enabled, ManualLogSource logger = null, string name = "") { _enabled = enabled; _logger = logger; _name = name; }
        protected bool DiagnosticsEnabled => _enabled() && DiagnosticLog.ServerActivity.Allowed && (_logger == null || DiagnosticLog.DebugAvailable(_logger, _name));
        public bool VerboseEnabled => DiagnosticsEnabled && DiagnosticLog.VerboseConfigured;
        /// <summary>Verbose output that needs two free slots in the shared optional budget.</summary>
        public bool VerboseAfterNormalEnabled => VerboseEnabled && (_logger == null || DiagnosticLog.DebugAvailable(_logger, _name, true, 2));
        /// <summary>Normal diagnostic output.</summary>
        public bool OptionalEnabled => DiagnosticsEnabled;
        /// <summary>
        /// Per-instance budget, separate from the shared per-logger budgets. RecordDue drops are
        /// counted here and can be read with TakeOmitted.
        /// </summary>
        protected readonly DiagnosticBudget _budget = new DiagnosticBudget();
        /// <summary>
        /// Checks, without consuming, whether the once-per-60-s summary slot is free.
        /// </summary>
        public bool SummaryReady(float now) => DiagnosticsEnabled && _budget.Available(now, "summary", 1);

        /// <summary>Reserves the single summary slot of the current minute.</summary>
        protected bool SummaryDue(float now) => DiagnosticsEnabled && _budget.Reserve(now, "summary", 1, countOmitted: false);
        /// <summary>Reserves one slot of the stream's per-minute limit.</summary>
        protected bool RecordDue(float now, string stream, int limit) => DiagnosticsEnabled && _budget.Reserve(now, stream, limit);
    }
}
