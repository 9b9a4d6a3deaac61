/*
 * Keeps the latest roof, underwater, managed, cached-roof and biome observation for each object
 * id, and summarizes the recent ones as a dictionary of counts. Observe overwrites an id's entry
 * together with its timestamp. Retain drops ids that are no longer eligible and refreshes the
 * Managed flag on the rest. Counts includes only entries stamped no later than now and at most 30
 * seconds old.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HeimKit.Features.WeatherGuard;

public sealed class WeatherGuardExposureTracking
{
    public const int MaximumObservationAgeSeconds = 30;
    public const int ProbeLimitPerScan = 12;
    private readonly Dictionary<ZDOID, (bool Roof, bool Underwater, bool Managed, bool CachedRoof, string Biome, float Time)>
        _observed = new();

    /// <summary>
    /// Reusable buffer of keys, so that Retain can remove entries from _observed without changing
    /// the dictionary while it enumerates it.
    /// </summary>
    private readonly List<ZDOID> _remove = new();

    public void Retain(HashSet<ZDOID> eligible, HashSet<ZDOID> managed)
    {
        _remove.Clear();
        foreach (var (id, _) in _observed)
        {
            _remove.Add(id);
        }

        foreach (var id in _remove)
        {
            if (!eligible.Contains(id))
            {
                _observed.Remove(id);
                continue;
            }

            // The entry is a value tuple, so the changed copy has to be written back or the new
            // Managed flag is lost.
            var item = _observed[id];
            item.Managed = managed.Contains(id);
            _observed[id] = item;
        }
    }

    public void Observe(ZDOID id, bool roof, bool underwater, bool managed, bool cachedRoof, string biome, float now)
    {
        _observed[id] = (roof, underwater, managed, cachedRoof, biome, now);
    }

    public Dictionary<string, object?> Counts(int eligible, float now)
    {
        // With now = 100, an entry stamped at 70 is kept (age exactly 30), while entries stamped
        // at 69.9 or at 101 are left out.
        var sample = _observed.Values.Where(item => now >= item.Time &&
                                                    now - item.Time <= MaximumObservationAgeSeconds).ToArray();
        // roof_unchecked_or_stale is clamped at zero for when the sample holds more entries than
        // the eligible count passed in. The biome string lists sorted "key:count" pairs, such as
        // "A:2,B:1", and is empty for an empty sample. The oldest age is null when nothing
        // qualifies.
        var result = new Dictionary<string, object?>
        {
            ["roof_sample_size"] = sample.Length,
            ["roof_unchecked_or_stale"] = Math.Max(0, eligible - sample.Length),
            ["roof_sample_covered"] = sample.Count(item => item.Roof),
            ["roof_sample_exposed"] = sample.Count(item => !item.Roof),
            ["roof_sample_exposed_managed"] = sample.Count(item => !item.Roof && item.Managed),
            ["roof_sample_exposed_waiting"] = sample.Count(item => !item.Roof && !item.Managed),
            ["roof_sample_underwater"] = sample.Count(item => item.Underwater),
            ["roof_sample_cache_disagreements"] = sample.Count(item => item.Roof != item.CachedRoof),
            ["roof_sample_biomes"] = string.Join(",", sample.GroupBy(item => item.Biome).OrderBy(group => group.Key)
                .Select(group => group.Key + ":" + group.Count())),
            ["roof_sample_oldest_check_age_s"] = sample.Length == 0
                ? null
                : sample.Max(item => now - item.Time)
        };
        return result;
    }
}
