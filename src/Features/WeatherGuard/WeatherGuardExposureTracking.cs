/*
 * Keeps a short-lived sample of roof, underwater, biome and management results per world object
 * and turns it into diagnostic counters. Callers record probe results with Observe and prune with
 * Retain against the current eligible and managed id sets. Counts then reads the sample. Only
 * entries at most thirty seconds old are counted, so the figures describe what was recently
 * probed, not the whole world.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HeimKit.Features.WeatherGuard
{
    /// <summary>Observes only recently probed loaded candidates; never makes a world-size item set.</summary>
    public sealed class WeatherGuardExposureTracking
    {
        /// <summary>
        /// Entries older than this many seconds, or stamped later than the query time, are left out
        /// of Counts. They stay stored until Retain finds them ineligible.
        /// </summary>
        public const int MaximumObservationAgeSeconds = 30;
        public const int ProbeLimitPerScan = 12;
        /// <summary>
        /// Holds one latest result per object, and Observe overwrites it, so a new probe replaces
        /// the earlier sample and keeps its own timestamp.
        /// </summary>
        private readonly Dictionary<ZDOID, (bool Roof, bool Underwater, bool Managed, bool CachedRoof, string Biome, float At)> _observed = [];
        private readonly List<ZDOID> _remove = [];

        public void Retain(HashSet<ZDOID> eligible, HashSet<ZDOID> managed)
        {
            // Keys are copied into the reusable list first because the dictionary is changed
            // inside the loop.
            _remove.Clear();
            foreach (var item in _observed) _remove.Add(item.Key);
            foreach (var id in _remove)
            {
                if (!eligible.Contains(id))
                {
                    _observed.Remove(id);
                }
                else
                {
                    // Eligible entries keep their probe data and timestamp, and only the managed
                    // flag is refreshed from the current set.
                    var value = _observed[id];
                    value.Managed = managed.Contains(id);
                    _observed[id] = value;
                }
            }
        }

        public void Observe(ZDOID id, bool roof, bool underwater, bool managed, bool cachedRoof, string biome, float now)
            => _observed[id] = (roof, underwater, managed, cachedRoof, biome, now);

        public Dictionary<string, object?> Counts(int eligible, float now)
        {
            // An entry stamped at 100 is fresh for now values 100 through 130, but not at 131 or
            // at 99.
            var fresh = _observed.Values.Where(item => now >= item.At && now - item.At <= MaximumObservationAgeSeconds).ToArray();
            return new Dictionary<string, object?>
            {
                ["roof_sample_size"] = fresh.Length,
                ["roof_unchecked_or_stale"] = Math.Max(0, eligible - fresh.Length),
                ["roof_sample_covered"] = fresh.Count(item => item.Roof),
                ["roof_sample_exposed"] = fresh.Count(item => !item.Roof),
                ["roof_sample_exposed_managed"] = fresh.Count(item => !item.Roof && item.Managed),
                ["roof_sample_exposed_waiting"] = fresh.Count(item => !item.Roof && !item.Managed),
                ["roof_sample_underwater"] = fresh.Count(item => item.Underwater),
                ["roof_sample_cache_disagreements"] = fresh.Count(item => item.Roof != item.CachedRoof),
                ["roof_sample_biomes"] = string.Join(",", fresh.GroupBy(item => item.Biome).OrderBy(group => group.Key).Select(group => group.Key + ":" + group.Count())),
                ["roof_sample_oldest_check_age_s"] = fresh.Length == 0 ? null : fresh.Max(item => now - item.At)
            };
        }
    }
}
