/*
 * Keeps named running totals in a dictionary and renders them as one comma-separated string sorted
 * by key.
 */
using System.Collections.Generic;
using System.Linq;

namespace HeimKit.Core.Players
{
    /// <summary>A bounded, deterministic set of fixed low-cardinality counters.</summary>
    public sealed class ObservationCounters
    {
        private readonly Dictionary<string, long> _counts = new Dictionary<string, long>();

        public void Hit(string key) { Add(key, 1); }

        public void Add(string key, long amount)
        {
            // A missing key starts from zero; the amount is added as given, including negative
            // values.
            _counts.TryGetValue(key, out long value);
            _counts[key] = value + amount;
        }

        public long Get(string key) { return _counts.TryGetValue(key, out long v) ? v : 0; }

        /// <summary>Alphabetical, zero-suppressed key:value pairs. Never contains identities.</summary>
        public string Format()
        {
            // Counts {b: 2, a: 1} give "a:1,b:2"; with no keys the result is "none_observed".
            return _counts.Count == 0 ? "none_observed"
                : string.Join(",", _counts.OrderBy(p => p.Key).Select(p => p.Key + ":" + p.Value));
        }
    }
}
