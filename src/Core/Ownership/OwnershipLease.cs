/*
 * Holds the mutable state of one temporary animal lease as public fields that other code reads and
 * writes. Its only behaviour is DestinationPeer, which each subclass supplies.
 */
using System;
using UnityEngine;

namespace HeimKit.Core.Ownership;

// Mutable authoritative state for one temporary animal lease.
abstract class OwnershipLease
{
    public ZDO Record;
    public ZDOID Id;
    public long PreviousOwner;
    public ZNetPeer PreviousPeer;

    /// <summary>
    /// Named Phase values; the numbers are not contiguous.
    /// </summary>
    public const int Draining = 0, Destination = 3, FollowRunning = 5, FollowPaused = 6;
    public int Phase;
    public float Barrier;

    public Vector3 Source;
    public Vector3 Placement;
    public uint PublishedRevision;
    public ushort PublishedOwnerRevision;
    public ushort SourceOwnerRevision;
    public float SourceEchoTime;
    public bool SourceStateObserved;
    public bool Moved;
    public bool OwnerObserved;
    public float NextDestinationSend;
    public int DestinationRetries;
    public Func<int, bool> PreemptOnInteraction;
    public bool FollowControl;
    public bool StaticControl;
    public bool ManualContainerAccess;
    public bool ManualInteractionRequested;

    public abstract ZNetPeer DestinationPeer { get; }
}
