using System.Collections.Generic;
using System.Globalization;

namespace HeimKit.Core.Players;

/// <summary>
/// WeatherGuard's bookkeeping per zone for the player context and arrival lines. A scan cycle runs
/// from Begin to End and counts eligible candidates, managed pieces and acquisitions by zone; native
/// weather gates and confirmed preventions are counted by zone between two Ends. End publishes both
/// with the cycle's player zones, and Read reports the published figures for one zone. A cycle that
/// was not admitted publishes no figures, only that it was not admitted.
/// </summary>
internal sealed class PlayerWeatherContext
{
    /// <summary>
    /// Zones counted per cycle or per window; updates for further zones are dropped and counted.
    /// </summary>
    private const int ZoneLimit = 1024;
    private Dictionary<Vector2s, Counts> _cycle = new(), _native = new(), _shownCycle = new(), _shownNative = new();
    private readonly HashSet<Vector2s> _centres = new();
    private bool _open, _admitted, _rain, _water;
    private bool _shownAdmitted, _shownRain, _shownWater, _shownLimited;
    private int _omitted, _shownOmitted;
    private long _completed;
    private float _shownAt = float.NegativeInfinity;

    private struct Counts
    {
        internal int Candidates, Managed, Acquired, Gates, RainWet, Confirmed;
        internal float GateAt, ConfirmedAt;
    }

    internal void Begin(bool admitted, bool rain, bool water)
    {
        _open = true; _admitted = admitted; _rain = rain; _water = water;
        _cycle.Clear();
    }

    // Calls outside an admitted cycle, including those after Clear, are ignored.
    internal void Candidate(Vector2s zone, bool managed)
    {
        if (!_open || !_admitted || !Touch(_cycle, zone, out var counts)) return;
        counts.Candidates++;
        if (managed) counts.Managed++;
        _cycle[zone] = counts;
    }

    internal void Acquired(Vector2s zone)
    {
        if (!_open || !_admitted || !Touch(_cycle, zone, out var counts)) return;
        counts.Acquired++;
        _cycle[zone] = counts;
    }

    internal void Gate(float now, Vector2s zone, bool rainWet)
    {
        if (!Touch(_native, zone, out var counts)) return;
        counts.Gates++;
        if (rainWet) counts.RainWet++;
        counts.GateAt = now;
        _native[zone] = counts;
    }

    internal void Confirmed(float now, Vector2s zone)
    {
        if (!Touch(_native, zone, out var counts)) return;
        counts.Confirmed++;
        counts.ConfirmedAt = now;
        _native[zone] = counts;
    }

    /// <summary>
    /// The centres are copied, because the caller reuses its collection for the next cycle. An End
    /// with no Begin since the last End or Clear is ignored.
    /// </summary>
    internal void End(float now, IReadOnlyCollection<Vector2s> centres, bool limited)
    {
        if (!_open) return;
        _open = false;
        _completed++;
        _shownAt = now; _shownAdmitted = _admitted; _shownRain = _rain; _shownWater = _water;
        _shownLimited = limited; _shownOmitted = _omitted; _omitted = 0;
        // The published dictionaries are swapped with the working ones, which then start empty.
        (_shownCycle, _cycle) = (_cycle, _shownCycle);
        (_shownNative, _native) = (_native, _shownNative);
        _cycle.Clear(); _native.Clear(); _centres.Clear();
        if (!_admitted) { _shownCycle.Clear(); _shownNative.Clear(); return; }
        foreach (var centre in centres) _centres.Add(centre);
    }

    /// <summary>
    /// The admission token is short and stable, for the caller's repeat suppression: no_cycle,
    /// not_admitted, player_zone_scanned, scope_limited or outside_scope.
    /// </summary>
    internal string Read(float now, Vector2s zone, out string admission)
    {
        if (_completed == 0) { admission = "no_cycle"; return "coverage=no_completed_cycle"; }
        if (!_shownAdmitted)
        {
            admission = "not_admitted";
            return "coverage=not_admitted cycle_age_s=" + Age(now, _shownAt);
        }
        // A zone outside a limited scope may have been skipped for the limit rather than for
        // having no player in it.
        admission = _centres.Contains(zone) ? "player_zone_scanned" : _shownLimited ? "scope_limited" : "outside_scope";
        _shownCycle.TryGetValue(zone, out var cycle);
        _shownNative.TryGetValue(zone, out var native);
        return "coverage=" + admission + " cycle_age_s=" + Age(now, _shownAt) +
            " protect_rain=" + _shownRain + " protect_underwater=" + _shownWater +
            " scope_limited=" + _shownLimited + " player_zones=" + _centres.Count +
            " zone_candidates=" + cycle.Candidates + " zone_managed=" + cycle.Managed +
            " zone_acquired=" + cycle.Acquired + " zone_native_gates=" + native.Gates +
            " zone_rain_wet_gates=" + native.RainWet + " zone_confirmed_preventions=" + native.Confirmed +
            " last_gate_age_s=" + (native.Gates > 0 ? Age(now, native.GateAt) : "unknown") +
            " last_confirmed_age_s=" + (native.Confirmed > 0 ? Age(now, native.ConfirmedAt) : "unknown") +
            " omitted_zone_updates=" + _shownOmitted;
    }

    internal void Clear()
    {
        _open = _admitted = _rain = _water = false;
        _shownAdmitted = _shownRain = _shownWater = _shownLimited = false;
        _omitted = _shownOmitted = 0;
        _completed = 0;
        _shownAt = float.NegativeInfinity;
        _cycle.Clear(); _native.Clear(); _shownCycle.Clear(); _shownNative.Clear(); _centres.Clear();
    }

    /// <summary>
    /// Gives the zone's counts, or false when the zone is new and the limit is reached.
    /// </summary>
    private bool Touch(Dictionary<Vector2s, Counts> map, Vector2s zone, out Counts counts)
    {
        if (map.TryGetValue(zone, out counts)) return true;
        if (map.Count >= ZoneLimit) { _omitted++; return false; }
        return true;
    }

    /// <summary>
    /// One decimal in the invariant culture; unknown when the time is unset or later than now.
    /// </summary>
    private static string Age(float now, float at) =>
        !float.IsNegativeInfinity(at) && now >= at ? (now - at).ToString("F1", CultureInfo.InvariantCulture) : "unknown";
}
