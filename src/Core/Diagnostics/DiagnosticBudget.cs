/*
 * Limits named streams to a caller-given number of reservations per 60-second window of a
 * caller-supplied clock. It also counts rejected reservations per stream until TakeOmitted reports
 * and clears them. Available only checks, while Reserve checks and consumes.
 */
using System.Collections.Generic;
using System.Linq;

namespace HeimKit.Core.Diagnostics
{
    /// <summary>
    /// Shared 60-second limits for diagnostic output.
    /// </summary>
    public sealed class DiagnosticBudget
    {
        /// <summary>
        /// Window start time and slots used, per stream. A time earlier than the start, as after a
        /// clock restart, counts as an expired window.
        /// </summary>
        private readonly Dictionary<string, (float Start, int Used)> _windows = new Dictionary<string, (float, int)>();
        private readonly Dictionary<string, long> _omitted = new Dictionary<string, long>();

        public bool Available(float now, string stream, int limit) =>
            !_windows.TryGetValue(stream, out var window) || now < window.Start || now - window.Start >= 60f || window.Used < limit;

        public bool Reserve(float now, string stream, int limit, bool countOmitted = true)
        {
            if (!_windows.TryGetValue(stream, out var window) || now < window.Start || now - window.Start >= 60f)
                window = (now, 0);
            // Example with limit 3: reservations at 0, 10 and 20 s succeed, one at 30 s fails, and
            // one at 60 s opens a fresh window.
            if (window.Used >= limit)
            {
                if (countOmitted) { _omitted.TryGetValue(stream, out var omitted); _omitted[stream] = omitted + 1; }
                return false;
            }
            _windows[stream] = (window.Start, window.Used + 1);
            return true;
        }

        public string TakeOmitted()
        {
            if (_omitted.Count == 0) return "";
            // Streams are sorted by name, e.g. a:2,b:5.
            var text = string.Join(",", _omitted.OrderBy(p => p.Key).Select(p => $"{p.Key}:{p.Value}"));
            _omitted.Clear();
            return text;
        }

        public void Reset()
        {
            _windows.Clear();
            _omitted.Clear();
        }
    }
}
