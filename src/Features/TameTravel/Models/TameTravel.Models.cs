/*
 * Plain mutable records for the portal tame-travel feature: per-player tracking samples, an
 * in-progress portal journey with its follower queue, timestamped position observations, an animal
 * transfer lease, follow sessions and bindings, a transfer snapshot and a portal witness. They
 * carry public fields and no behaviour beyond their initial values, except AnimalTransfer, which
 * derives from OwnershipLease and reports its journey's peer as its destination.
 */
using System.Collections.Generic;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using UnityEngine;

namespace HeimKit.Features.TameTravel.Models;

internal sealed class PlayerSample
{
    public ZNetPeer Peer = null!;
    public ZDOID Character;
    public Vector3 Position;
    public float Time;
    public bool PlayerDataObserved;
    public int Emote;
    public readonly TameTravelPositionHistory Positions = new();
    public float BlockedUntil;
    public PortalJourney? Journey;
    public ZDOID ReentryPortal;
    public PortalWitness? PendingPortal;
    /// <summary>
    /// Starts at -10f, ten seconds before time zero, instead of the default 0f.
    /// </summary>
    public float CommandTime = -10f;
}

internal sealed class PortalJourney
{
    public ZNetPeer Peer = null!;
    public ZDOID Character;
    public ZDOID Source, Destination;
    public Vector3 SourcePosition, DestinationPosition, Exit;
    public Quaternion SourceRotation, DestinationRotation;
    public string Name = "";
    public string Tag = "";
    public float Entered, Barrier;
    /// <summary>
    /// Followers is a first-in, first-out queue of animal ids, while Waiting is a set, so an id can
    /// appear in it at most once.
    /// </summary>
    public readonly Queue<ZDOID> Followers = new();
    public readonly HashSet<ZDOID> Waiting = new();
    public int Moved, Confirmed;
    public bool Ready;
    public float Arrived = -1f;
    /// <summary>
    /// Negative infinity compares as earlier than any finite time, so no finite timestamp is ever
    /// below this starting value.
    /// </summary>
    public float PathWarmed = float.NegativeInfinity;
    public string? EndReason;
}

/// <summary>
/// Immutable value type: all three fields are readonly and can only be set through the constructor.
/// </summary>
internal readonly struct PositionObservation
{
    public PositionObservation(Vector3 position, float time, uint revision)
    {
        Position = position;
        Time = time;
        Revision = revision;
    }

    public readonly Vector3 Position;
    public readonly float Time;
    /// <summary>
    /// Unsigned, so it cannot be negative.
    /// </summary>
    public readonly uint Revision;
}

internal sealed class AnimalTransfer : OwnershipLease
{
    /// <summary>
    /// Must be assigned before DestinationPeer is read, because that property dereferences it and
    /// would throw on the null-forgiven default.
    /// </summary>
    public PortalJourney Journey = null!;
    public float Started, PhaseTime;
    public int PlacementCursor;
    public Vector3? PlacementAnchor;
    public int PlacementAttempts, PlacementCandidates;
    /// <summary>
    /// Each dictionary counts occurrences keyed by a reason string.
    /// </summary>
    public readonly Dictionary<string, int> PlacementRejections = new();
    public readonly Dictionary<string, int> PlacementWalkoutRejections = new();
    public readonly Dictionary<string, int> PlacementWaitReasons = new();
    public readonly Dictionary<string, int> PlacementSurfaceBlocks = new();
    public readonly Dictionary<string, int> PlacementOverlapHits = new();
    public Vector3? PlacementLastProbe;
    public float? PlacementSupportHeight, PlacementAccessWarmupUntil;
    public double PlacementContextMilliseconds, PlacementSearchMilliseconds;
    public Vector3? PlacementTraveller;
    public bool Waiting, PlacementStarted;
    public bool FollowContinues;

    /// <summary>
    /// Routes the lease's destination to whichever peer the journey belongs to, so it follows any
    /// reassignment of Journey.
    /// </summary>
    public override ZNetPeer DestinationPeer => Journey.Peer;
}

internal sealed class FollowingSession
{
    public AnimalTransfer? Lease;
    public bool Acquired, Started, Stopped;
    public float Requested, NextContext, StopDistance, ResumeDistance;
    public Vector3 ContextPosition;
    public float StopRequested = -1f;
    public float ContextAt = float.NegativeInfinity;
    public float UnreadySince = -1f;
}

internal sealed class FollowBinding
{
    public ZNetPeer Peer = null!;
    public ZDOID Character, Animal;
    public float Consent, Requested;
    public bool Pending, AwaitingEarlierFollow;
    public TameOrder Order;
    public Vector3 WaitPosition;
    public string Name = "";
    public bool CommandSent = true;
    public string ReclaimName = "";
}

internal sealed class TransferSnapshot
{
    public bool SameRecord;
    public long? Owner, Rider;
    public uint? DataRevision;
    public ushort? OwnerRevision;
    public Vector3? Position;
    /// <summary>
    /// Starts null despite its non-nullable type, so it must be assigned before it is read.
    /// </summary>
    public string Follow = null!;
    public float? Health;
    public bool? HealthSaved, Tamed;
    public string Reason = "";
    public float PhaseAge;
    public bool BarrierEchoed;
}

internal sealed class PortalWitness
{
    public ZDO Source = null!;
    public ZDOID SourceId, Destination;
    public Vector3 Position;
    public Quaternion Rotation;
    public string Tag = "";
    public PositionObservation Observation;
}
