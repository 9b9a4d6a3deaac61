/*
 * Keeps named running totals. A missing key reads as zero, and Format renders the totals as
 * key:value pairs sorted by key, or as none_observed when there are none.
 */
using System.Collections.Generic;
using System.Linq;

namespace HeimKit.Core.Players;
public sealed class ObservationCounters
{
    private readonly Dictionary<string, long> _counts = new Dictionary<string, long>();
    public void Hit(string key) { Add(key, 1); }
    public void Add(string key, long amount) { _counts.TryGetValue(key, out var value); _counts[key] = value + amount; }
    public long Get(string key) { return _counts.TryGetValue(key, out var value) ? value : 0; }
    public string Format() { return _counts.Count==0?"none_observed":string.Join(",",_counts.OrderBy(p=>p.Key).Select(p=>p.Key+":"+p.Value)); }
}
