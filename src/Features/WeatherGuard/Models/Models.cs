/*
 * Holds WeatherGuard diagnostic models. CoverageSnapshot sorts each scanned candidate into
 * skipped, protected or waiting counts and keeps reason histograms for the skipped and waiting
 * ones. RainEvidence builds up per-structure wet streaks, health loss, and owner and protection
 * changes from repeated gate and state observations. The other classes are plain property bags for
 * observation and status output.
 */
using System.Collections.Generic;

namespace HeimKit.Features.WeatherGuard.Models;

/// <summary>One bounded-scan progress observation.</summary>
public sealed class CoverageSnapshot
{
    private static void Count(Dictionary<string, int> counts, string reason)
    {
        // A missing reason starts at zero, so the first occurrence stores 1.
        counts.TryGetValue(reason, out var count);
        counts[reason] = count + 1;
    }
    public bool Observed { get; set; }
    public string State { get; set; } = "not_observed";
    public float? ScanAge { get; set; }
    public int NearbyRecords { get; set; }
    public int DistantRecords { get; set; }
    public int Regions { get; set; }
    public bool Limited { get; set; }
    public bool RainEnabled { get; set; }
    public bool UnderwaterEnabled { get; set; }
    /// <summary>Gets eligible candidates.</summary>
    public int Eligible { get; private set; }
    /// <summary>Gets native-managed loaded candidates.</summary>
    public int Protected { get; private set; }
    /// <summary>Gets ineligible metadata candidates.</summary>
    public int Skipped { get; private set; }
    /// <summary>Gets the waiting remainder.</summary>
    public int Waiting { get; private set; }
    /// <summary>Gets the internal waiting-instance subset.</summary>
    public int UnloadedEligible { get; private set; }
    public Dictionary<string, int> SkipReasons { get; } = new();
    public Dictionary<string, int> WaitReasons { get; } = new();
    /// <summary>
    /// Eligible always equals Protected plus Waiting, and Skipped equals the sum of SkipReasons.
    /// Example: an eligible, managed but unloaded candidate raises Eligible, Waiting and
    /// UnloadedEligible, and is counted under "waiting_instance". In that case the waitReason
    /// argument is ignored.
    /// </summary>
    public void Add(string eligibility, bool managed, bool loaded, string waitReason)
    {
        if (eligibility != "eligible")
        {
            Skipped++;
            Count(SkipReasons, eligibility);
            return;
        }
        Eligible++;
        // A managed candidate counts as protected only when it is also loaded. Otherwise it falls
        // through to waiting.
        if (managed && loaded)
        {
            Protected++;
            return;
        }
        Waiting++;
        if (!loaded)
        {
            UnloadedEligible++;
        }
        Count(WaitReasons, loaded ? waitReason : "waiting_instance");
    }
}

/// <summary>Outcome of applying native vanilla ownership to one eligible structure.</summary>
public sealed class ProtectionObservation
{
    public bool Protected { get; set; }
    public bool RainProtection { get; set; } = true;
    public bool UnderwaterProtection { get; set; } = true;
    public Dictionary<string, object> Identity { get; set; } = new();
    public string Reason { get; set; } = "";
    public string Origin { get; set; } = "player_built";
}

/// <summary>Log-only wetting outcome for one raining structure.</summary>
public sealed class RainEvidence
{
    /// <summary>
    /// Null means freshness was never determined.
    /// </summary>
    public bool? FreshRoof { get; set; }
    public float FreshRoofAt { get; set; }
    public float Started { get; set; }
    public float FirstHealth { get; set; }
    public float MaximumHealth { get; set; }
    public float Health { get; set; }
    public float MinimumHealth { get; set; }
    public float WetSeconds { get; set; }
    public float LongestWetSeconds { get; set; }
    public long Gates { get; set; }
    public long WetGates { get; set; }
    public long WeatherBypasses { get; set; }
    public float HealthLost { get; set; }
    public long HealthLossObservations { get; set; }
    public long Owner { get; set; }
    public int OwnerChanges { get; set; }
    public int ProtectionChanges { get; set; }
    public bool Protected { get; set; }
    public bool CreatorChanged { get; set; }
    public long Creator { get; set; }
    public Dictionary<string, object> Fields { get; set; } = new();
    public Dictionary<string, object> Identity { get; set; } = new();
    public string Eligibility { get; set; } = "";
    /// <summary>
    /// -1 means there is no earlier wet gate for the streak to continue from.
    /// </summary>
    public float LastGateTime { get; set; } = -1f;
    public string ProtectionReason { get; set; } = "not_observed";

    public void ObserveGate(float time, bool wet, bool branchBypassed = false)
    {
        Gates++;
        if (branchBypassed)
        {
            WeatherBypasses++;
        }
        if (wet)
        {
            WetGates++;
        }
        // A streak grows only between wet gates no more than 10 seconds apart. Example: wet gates
        // at 100, 104 and 108 give 0, 4 and 8. A wet gate at 120 has a gap of 12, so the streak
        // restarts at 0 while LongestWetSeconds stays 8. A dry gate, a negative gap or no earlier
        // gate also reset it.
        var gap = time - LastGateTime;
        if (!wet)
        {
            WetSeconds = 0f;
        }
        else if (LastGateTime < 0f || gap < 0f || gap > 10f)
        {
            WetSeconds = 0f;
        }
        else
        {
            WetSeconds += gap;
        }
        // After a dry gate, the next wet gate starts a new streak.
        LastGateTime = wet ? time : -1f;
        if (WetSeconds > LongestWetSeconds)
        {
            LongestWetSeconds = WetSeconds;
        }
    }

    public void ObserveState(float health, long owner, bool protectedPiece, long creator)
    {
        // Only drops are accumulated. Health going from 100 to 92 adds 8; rises add nothing.
        if (health < Health)
        {
            HealthLost += Health - health;
            HealthLossObservations++;
        }
        Health = health;
        if (health < MinimumHealth)
        {
            MinimumHealth = health;
        }
        // A change of owner or of protection breaks the wet streak, so streaks never span such a
        // change.
        if (Owner != owner)
        {
            OwnerChanges++;
            WetSeconds = 0f;
            LastGateTime = -1f;
        }
        if (Protected != protectedPiece)
        {
            ProtectionChanges++;
            WetSeconds = 0f;
            LastGateTime = -1f;
        }
        // Once set, CreatorChanged stays true. Creator is not assigned here, so every call
        // compares against the same stored value.
        CreatorChanged |= Creator != creator;
        Owner = owner;
        Protected = protectedPiece;
    }
}

/// <summary>Native outcome of one nearby wear observation.</summary>
public sealed class WearObservation
{
    public Dictionary<string, object> Fields { get; set; } = new();
    public Dictionary<string, object> Identity { get; set; } = new();
    public bool Protected { get; set; }
    public bool Owner { get; set; }
    public bool Warmup { get; set; }
    public bool GateReached { get; set; }
    public bool Suppressed { get; set; }
    public float Before { get; set; }
}

/// <summary>Diagnostic telemetry without a scanned structure identifier list.</summary>
public sealed class WeatherGuardStatus
{
    public float CycleSeconds { get; set; }
    public int CycleSlices { get; set; }
    public long CompletedCycles { get; set; }
    public long ContextChecks { get; set; }
    public long ContextReuses { get; set; }
    public long SceneListBuilds { get; set; }
    public long SceneListReuses { get; set; }
    public int SceneCandidates { get; set; }
    public bool ProbePending { get; set; }
    public int Protected { get; set; }
    public int Eligible { get; set; }
    public int Waiting { get; set; }
    public int WaitingTerrain { get; set; }
    public int WaitingInstance { get; set; }
    public int WaitingObjects { get; set; }
    public int Regions { get; set; }
    public int Nearby { get; set; }
    public int Distant { get; set; }
    public long Acquired { get; set; }
    public long Released { get; set; }
    public long BlockedData { get; set; }
    public long BlockedOwner { get; set; }
    public long BlockedBroadcast { get; set; }
    public Dictionary<string, int> ReleaseTotals { get; set; } = new();
    public Dictionary<string, int> Exclusions { get; set; } = new();
    public Dictionary<string, int> ReleaseReasons { get; set; } = new();
    public long Commands { get; set; }
    public long WearPasses { get; set; }
    public bool Limited { get; set; }
    /// <summary>
    /// Both protections default to enabled until a status says otherwise.
    /// </summary>
    public bool RainProtection { get; set; } = true;
    public bool UnderwaterProtection { get; set; } = true;
    public int Peers { get; set; }
    public int ReadyPeers { get; set; }
    public int CharacterWaits { get; set; }
    public long OwnerLosses { get; set; }
    public Dictionary<string, long> Decisions { get; set; } = new();
    public long WeatherGates { get; set; }
    public long WeatherSuppressed { get; set; }
    public long ConfirmedPreventions { get; set; }
    public long WetOpportunities { get; set; }
    public long NativeCommands { get; set; }
    public long SupportPasses { get; set; }
}
