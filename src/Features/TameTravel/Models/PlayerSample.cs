/*
 * Data records for portal tracking. PlayerSample is the latest known state of a player, with
 * position history and journey. PortalWitness captures a portal the player was seen at, and
 * PortalJourney follows one traversal with its queued and waiting followers. TransferSnapshot
 * holds nullable fields so that values not yet observed stay distinct from defaults.
 */
using System.Collections.Generic;

using UnityEngine;

namespace HeimKit.Features.TameTravel.Models;

/// <summary>
/// A position tagged with the time it was seen and the data revision it came from, so older samples
/// can be told apart.
/// </summary>
internal readonly struct PositionObservation(Vector3 position, float time, uint revision)
{
    public readonly Vector3 Position = position;
    public readonly float Time = time;
    public readonly uint Revision = revision;
}

internal sealed class PlayerSample
{
    public TameTravelActor Traveller;
    public ZDOID Character;
    public Vector3 Position;
    public float Time;
    public float BlockedUntil;
    public int Emote;
    public bool PlayerDataObserved;
    public readonly TameTravelPositionHistory Positions = new();
    public PortalJourney Journey;
    public ZDOID ReentryPortal;
    public PortalWitness PendingPortal;
    /// <summary>
    /// Starts at -10 so that the first command is not inside any recent-command window measured
    /// from zero.
    /// </summary>
    public float CommandTime = -10f;
}

internal sealed class PortalWitness
{
    public ZDO Source;
    public ZDOID SourceId;
    public string Tag = "";
    public ZDOID Destination;
    public Vector3 Position;
    public Quaternion Rotation;
    public PositionObservation Observation;
}

internal sealed class PortalJourney
{
    public TameTravelActor Traveller;
    public ZDOID Character;
    public ZDOID Source;
    public ZDOID Destination;
    public Vector3 SourcePosition;
    public Vector3 DestinationPosition;
    public Vector3 Exit;
    public Quaternion SourceRotation;
    public Quaternion DestinationRotation;
    public string Name = "";
    public string Tag = "";
    public float Entered;
    public float Barrier;
    /// <summary>
    /// -1 marks no arrival yet, and negative infinity marks a path that was never warmed.
    /// </summary>
    public float Arrived = -1f;
    public float PathWarmed = float.NegativeInfinity;
    public bool Ready;
    public string EndReason;
    public int Moved;
    public int Confirmed;
    /// <summary>
    /// Followers keeps the order animals are handled in, while Waiting gives quick membership
    /// checks for those still pending.
    /// </summary>
    public readonly Queue<ZDOID> Followers = [];
    public readonly HashSet<ZDOID> Waiting = [];
}

internal sealed class TransferSnapshot
{
    public bool SameRecord;
    public string Reason = "";
    public long? Owner;
    public uint? DataRevision;
    public ushort? OwnerRevision;
    public Vector3? Position;
    public string Follow;
    public float? Health;
    public bool? HealthSaved;
    public bool? Tamed;
    public long? Rider;
    public float PhaseAge;
    public bool BarrierEchoed;
}
