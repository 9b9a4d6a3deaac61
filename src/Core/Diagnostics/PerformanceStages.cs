/*
 * Collects process-wide timing statistics for named module and stage pairs and reports the slowest
 * ones. Callers wrap work in the disposable returned by Measure, or call Record directly. Each
 * sample updates a running count, total and worst case per key. While CaptureArrivals is on, each
 * sample also updates a second set of figures stamped with the current frame epoch.
 * EndArrivalFrame hands that frame's figures to a callback and advances the epoch, while Report
 * logs up to six slow keys and clears the running figures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Core.Diagnostics;

// Passive bounded process-global observations.
internal static class PerformanceStages
{
    /// <summary>
    /// Holds two sets of figures per key: running figures since the last Reset, and Arrival figures
    /// for a single frame epoch. Keeping them apart lets Report and EndArrivalFrame clear their own
    /// data without touching the other's.
    /// </summary>
    private sealed class Entry
    {
        internal long Calls, Items, Bytes;
        internal double Total, Maximum;
        internal int Collections;
        internal string Subject;
        /// <summary>
        /// Frame epochs start at 0 and only increase, so -1 never matches one. A fresh entry
        /// therefore has no current-frame figures until Record stamps it.
        /// </summary>
        internal long ArrivalEpoch = -1;
        internal long ArrivalCalls, ArrivalItems, ArrivalBytes;
        internal double ArrivalTotal, ArrivalMaximum;
        internal int ArrivalCollections;
        internal string ArrivalSubject;
        /// <summary>
        /// Clears only the running figures. The Arrival fields are reset by Record itself when it
        /// sees a new epoch.
        /// </summary>
        internal void Clear()
        {
            Calls = Items = Bytes = 0;
            Total = Maximum = 0;
            Collections = 0;
            Subject = null;
        }
    }

    /// <summary>
    /// Caps the number of distinct keys, and is also reused as the longest subject kept: longer
    /// subjects are cut to their first 96 characters.
    /// </summary>
    private const int Capacity = 96;
    private static readonly Dictionary<(string Module, string Stage), Entry> Entries = new();
    /// <summary>
    /// Keyed by work name, holding the stamp time, the pending count and an active flag.
    /// </summary>
    private static readonly Dictionary<string, (float Start, int Pending, bool Active)> Progress = new();
    private static long _arrivalEpoch;
    internal static bool CaptureArrivals { get; set; }

    /// <summary>
    /// A known work name is overwritten. A new name is accepted only while fewer than eight are
    /// stored, and nothing is stored while CaptureArrivals is off.
    /// </summary>
    internal static void ArrivalProgress(string work, float now, int pending, bool active)
    {
        if (CaptureArrivals && (Progress.Count < 8 || Progress.ContainsKey(work)))
            Progress[work] = (now, pending, active);
    }

    /// <summary>
    /// Age is clamped at zero when now precedes the stamp. For example, a start of 12.5 read at now
    /// 15 gives age_s=2.50.
    /// </summary>
    internal static string ArrivalProgress(float now)
    {
        var text = new StringBuilder("coverage=partial");
        foreach (var item in Progress)
        {
            var value = item.Value;
            text.Append(' ').Append(item.Key).Append("[age_s=")
                .Append(F(Math.Max(0, now - value.Start)))
                .Append(",pending=").Append(value.Pending)
                .Append(",active=").Append(value.Active ? "true" : "false")
                .Append(']');
        }
        return text.ToString();
    }

    internal static void ClearArrivalProgress() => Progress.Clear();

    internal readonly struct ArrivalSample
    {
        internal readonly string Module;
        internal readonly string Stage;
        internal readonly long Calls;
        internal readonly long Items;
        internal readonly long Bytes;
        internal readonly double Total;
        internal readonly double Maximum;
        internal readonly int Collections;
        internal readonly string Subject;
        internal ArrivalSample(string module, string stage, long calls, double total, double maximum,
            long items, long bytes, int collections, string subject)
        {
            Module = module; Stage = stage; Calls = calls; Total = total; Maximum = maximum;
            Items = items; Bytes = bytes; Collections = collections; Subject = subject;
        }
    }

    /// <summary>
    /// Reports each entry stamped with the current epoch that has at least one call. The epoch
    /// advances in finally, so the frame closes even when observe is null or throws.
    /// </summary>
    internal static void EndArrivalFrame(Action<ArrivalSample> observe)
    {
        try
        {
        if (observe != null)
            foreach (var item in Entries)
            {
                var value = item.Value;
                if (value.ArrivalEpoch == _arrivalEpoch && value.ArrivalCalls > 0)
                    observe(new ArrivalSample(item.Key.Module, item.Key.Stage, value.ArrivalCalls,
                        value.ArrivalTotal, value.ArrivalMaximum, value.ArrivalItems,
                        value.ArrivalBytes, value.ArrivalCollections, value.ArrivalSubject));
            }
        }
        finally { _arrivalEpoch++; }
    }

    internal static Scope Measure(string module, string stage, long items = -1, long bytes = -1,
        string subject = null) =>
        new Scope(module, stage, items, bytes, subject);

    internal struct Scope : IDisposable
    {
        private readonly string _module, _stage;
        private readonly long _started;
        private readonly long _items, _bytes;
        private readonly int _collections;
        private readonly string _subject;
        private bool _done;

        internal Scope(string module, string stage, long items, long bytes, string subject)
        {
            _module = module; _stage = stage; _items = items; _bytes = bytes;
            _subject = subject; _collections = GC.CollectionCount(0);
            _started = Stopwatch.GetTimestamp();
            _done = false;
        }

        public void Dispose()
        {
            // A default Scope has a zero start stamp, so disposing it records nothing. _done stops
            // a second Dispose of the same value from recording twice.
            if (_done || _started == 0) return;
            _done = true;
            Record(_module, _stage,
                ServerPerformance.Milliseconds(Stopwatch.GetTimestamp() - _started),
                _items, _bytes, GC.CollectionCount(0) - _collections, _subject);
        }
    }

    internal static void Record(string module, string stage, double milliseconds,
        long items = -1, long bytes = -1, int collections = -1, string subject = null)
    {
        var key = (module, stage);
        if (!Entries.TryGetValue(key, out var value))
        {
            // Once 96 keys exist, samples for new keys are dropped while existing keys keep
            // updating.
            if (Entries.Count >= Capacity) return;
            Entries.Add(key, value = new Entry());
        }
        value.Calls++;
        value.Total += milliseconds;
        if (CaptureArrivals)
        {
            // The first sample in a new epoch replaces the previous frame's count, total and
            // maximum instead of adding to them.
            if (value.ArrivalEpoch != _arrivalEpoch)
            {
                value.ArrivalEpoch = _arrivalEpoch;
                value.ArrivalCalls = 0;
                value.ArrivalTotal = value.ArrivalMaximum = 0;
            }
            value.ArrivalCalls++;
            value.ArrivalTotal += milliseconds;
            // Uses >= so that on a tie the latest sample's items, bytes and subject win.
            if (milliseconds >= value.ArrivalMaximum)
            {
                value.ArrivalMaximum = milliseconds;
                value.ArrivalItems = items;
                value.ArrivalBytes = bytes;
                value.ArrivalCollections = collections;
                value.ArrivalSubject = subject == null ? null :
                    subject.Length <= Capacity ? subject : subject[..Capacity];
            }
        }
        // The running maximum needs a strictly larger value, so on a tie the earlier sample's
        // details stay.
        if (milliseconds <= value.Maximum) return;
        value.Maximum = milliseconds;
        value.Items = items;
        value.Bytes = bytes;
        value.Collections = collections;
        value.Subject = subject == null ? null : subject.Length <= Capacity ? subject : subject[..Capacity];
    }

    internal static void Reset()
    {
        foreach (var value in Entries.Values) value.Clear();
    }

    internal static void Report(ManualLogSource log)
    {
        // When output is off, the figures are still cleared so they don't carry into the next
        // report.
        if (!DiagnosticsSettings.VerboseEnabled || !DiagnosticLog.DebugAvailable(log, "HeimKit", true))
        {
            Reset();
            return;
        }
        var text = new StringBuilder();
        // Each pass picks the entry with the largest maximum of at least 16 ms, with ties keeping
        // the first one found. For example, maxima of 40, 25 and 10 give two parts, 40 then 25.
        // Calls is positive for a picked entry, so the average divides safely.
        for (var i = 0; i < 6; i++)
        {
            (string Module, string Stage) key = default;
            Entry value = null;
            foreach (var item in Entries)
                if (item.Value.Maximum >= 16 &&
                    (value == null || item.Value.Maximum > value.Maximum))
                { key = item.Key; value = item.Value; }
            if (value == null) break;
            if (text.Length > 0) text.Append("; ");
            text.Append(key.Module).Append('.').Append(key.Stage)
                .Append(" calls=").Append(value.Calls)
                .Append(" avg/max_ms=").Append(F(value.Total / value.Calls)).Append('/')
                .Append(F(value.Maximum));
            if (value.Items >= 0) text.Append(" max_sample_items=").Append(value.Items);
            if (value.Bytes >= 0) text.Append(" max_sample_bytes=").Append(value.Bytes);
            if (value.Collections >= 0) text.Append(" max_sample_gc0=").Append(value.Collections);
            if (value.Subject != null) text.Append(" subject=").Append(value.Subject);
            // Zeroing the maximum takes this entry out of the next selection pass.
            value.Maximum = 0;
        }
        if (text.Length > 0)
            DiagnosticLog.Write(log, "HeimKit", CoreLogTopics.Timing,
                "Slow work stages (elapsed scopes may overlap): " + text + ".",
                default, LogLevel.Debug, true);
        Reset();
    }

    /// <summary>
    /// Formats with two decimals in invariant culture, so 2.5 prints as 2.50 under any locale.
    /// </summary>
    private static string F(double n) => n.ToString("F2", CultureInfo.InvariantCulture);
}
