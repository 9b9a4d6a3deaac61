/*
 * Mutable models for weather protection. Most are plain property bags of flags, counters and
 * identity fields. RainEvidence also accumulates per-piece wet-gate timing and health, owner and
 * protection changes through its two Observe methods.
 */
using System.Collections.Generic;

namespace HeimKit.Features.WeatherGuard.Models;

public sealed class ProtectionObservation
{
    public bool Protected { get; set; }

    public Dictionary<string, object?> Identity { get; set; } = new();

    /// <summary>
    /// Both protections default to on.
    /// </summary>
    public bool RainProtection { get; set; } = true;

    public bool UnderwaterProtection { get; set; } = true;
    public string Reason { get; set; } = "";
    public string Origin { get; set; } = "player_built";
}


public sealed class RainEvidence
{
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
    /// <summary>
    /// -1 marks that no wet gate came before, so the next wet gate starts a new streak.
    /// </summary>
    public float LastGateTime { get; set; } = -1f;
    public float HealthLost { get; set; }
    public long HealthLossObservations { get; set; }
    public long Owner { get; set; }
    public int OwnerChanges { get; set; }
    public int ProtectionChanges { get; set; }
    public bool Protected { get; set; }
    public bool CreatorChanged { get; set; }
    public long Creator { get; set; }
    public string ProtectionReason { get; set; } = "not_observed";
    public Dictionary<string, object?> Fields { get; set; } = new();
    public Dictionary<string, object?> Identity { get; set; } = new();
    public string Eligibility { get; set; } = "";

    /// <summary>
    /// Wet streaks add the time between consecutive wet gates. For example, wet at 5 and then wet
    /// at 8 gives WetSeconds 3. A dry gate, or a gap that is negative or over 10 seconds, resets
    /// the streak to 0.
    /// </summary>
    public void ObserveGate(float time, bool wet, bool branchBypassed = false)
    {
        Gates++;
        if (branchBypassed) WeatherBypasses++;
        if (wet) WetGates++;
        var duration = time - LastGateTime;
        if (!wet) WetSeconds = 0;
        else if (LastGateTime < 0 || duration < 0 || duration > 10f)
            WetSeconds = 0;
        else WetSeconds += duration;
        // A dry gate stores -1, so a wet gate that follows cannot add time across the dry one.
        LastGateTime = wet ? time : -1;
        // LongestWetSeconds keeps the largest streak seen so far.
        if (WetSeconds > LongestWetSeconds) LongestWetSeconds = WetSeconds;
    }
    public void ObserveState(float health, long owner, bool protectedPiece, long creator)
    {
        // Only drops are counted, e.g. Health 100 then 80 adds 20 to HealthLost and one
        // observation. Rises only update Health.
        if (health < Health)
        {
            HealthLost += Health - health;
            HealthLossObservations++;
        }
        Health = health;
        if (health < MinimumHealth) MinimumHealth = health;
        // An owner change or a protection change restarts the wet streak, so the timing never
        // spans either change.
        if (Owner != owner)
        {
            OwnerChanges++;
            WetSeconds = 0;
            LastGateTime = -1;
        }
        if (Protected != protectedPiece)
        {
            ProtectionChanges++;
            WetSeconds = 0;
            LastGateTime = -1;
        }
        // CreatorChanged stays set once true. Creator itself is not updated here, so each call
        // compares against the value the caller stored.
        CreatorChanged |= Creator != creator;
        Owner = owner;
        Protected = protectedPiece;
    }
}


public sealed class WearObservation
{
    public bool Protected { get; set; }
    public bool Owner { get; set; }
    public bool Warmup { get; set; }
    public bool GateReached { get; set; }
    public bool Suppressed { get; set; }
    public float Before { get; set; }
    public Dictionary<string, object?> Fields { get; set; } = new();
    public Dictionary<string, object?> Identity { get; set; } = new();
}

public sealed class WeatherGuardStatus
{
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
    public long Commands { get; set; }
    public long WearPasses { get; set; }
    public bool Limited { get; set; }
    public int Peers { get; set; }
    public int ReadyPeers { get; set; }
    public int CharacterWaits { get; set; }
    public long OwnerLosses { get; set; }
    /// <summary>
    /// Both protections default to on, as in ProtectionObservation.
    /// </summary>
    public bool RainProtection { get; set; } = true;
    public bool UnderwaterProtection { get; set; } = true;
    public long WeatherGates { get; set; }
    public long WeatherSuppressed { get; set; }
    public long ConfirmedPreventions { get; set; }
    public long WetOpportunities { get; set; }
    public long NativeCommands { get; set; }
    public long SupportPasses { get; set; }
    public Dictionary<string, int> ReleaseTotals { get; set; } = new();
    public Dictionary<string, int> Exclusions { get; set; } = new();
    public Dictionary<string, int> ReleaseReasons { get; set; } = new();
    public Dictionary<string, long> Decisions { get; set; } = new();
}
