/*
 * Sorts scanned pieces into coverage counters: each Add call puts one piece into exactly one of
 * the skipped, protected or waiting buckets and keeps per-reason counts for the skipped and
 * waiting ones. The settable properties describe the scan that produced these tallies.
 */
using System.Collections.Generic;

namespace HeimKit.Features.WeatherGuard.Models;

public sealed class CoverageSnapshot
{
    public string State { get; set; } = "not_observed";
    public bool Observed { get; set; }
    public float? ScanAge { get; set; }
    public int NearbyRecords { get; set; }
    public int DistantRecords { get; set; }
    public int Regions { get; set; }
    public bool Limited { get; set; }
    public bool RainEnabled { get; set; }
    public bool UnderwaterEnabled { get; set; }
    public int Eligible { get; private set; }
    public int Protected { get; private set; }
    public int Skipped { get; private set; }
    public int Waiting { get; private set; }
    public int UnloadedEligible { get; private set; }
    public Dictionary<string, int> SkipReasons { get; } = new Dictionary<string, int>();
    public Dictionary<string, int> WaitReasons { get; } = new Dictionary<string, int>();

    /// <summary>
    /// Only the exact string "eligible" counts as eligible, and a piece must be both managed and
    /// loaded to count as protected. An unloaded eligible piece is filed under "waiting_instance"
    /// and its waitReason is ignored, so Add("eligible", true, false, "x") raises Waiting and
    /// UnloadedEligible.
    /// </summary>
    public void Add(string eligibility, bool managed, bool loaded, string waitReason)
    {
        void Count(Dictionary<string, int> counts, string reason)
        { counts.TryGetValue(reason, out var count); counts[reason] = count + 1; }

        if (eligibility != "eligible") { Skipped++; Count(SkipReasons, eligibility); return; }
        Eligible++;
        if (managed && loaded) { Protected++; return; }
        Waiting++;
        if (!loaded) UnloadedEligible++;
        Count(WaitReasons, !loaded ? "waiting_instance" : waitReason);
    }
}
