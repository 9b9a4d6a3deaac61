/*
 * Holds the mutable per-animal state of one portal transfer, on top of the ownership lease it
 * extends: the journey, phase timing, placement search progress and timings. The dictionaries
 * count rejection, wait, surface and overlap reasons by string key. SummonWait starts at
 * "source_ownership".
 */
using System;
using System.Collections.Generic;

using HeimKit.Core.Ownership;
using UnityEngine;

namespace HeimKit.Features.TameTravel.Models;

internal sealed class AnimalTransfer : OwnershipLease
{
    /// <summary>
    /// The lease targets the traveller's remote peer. A traveller with no remote peer (a local
    /// arrival) makes this property throw.
    /// </summary>
    public override ZNetPeer DestinationPeer => Journey.Traveller.Remote
        ?? throw new InvalidOperationException("Local arrival has no destination peer.");
    public PortalJourney Journey;
    public float Started;
    public float PhaseTime;
    public int PlacementCursor;
    public Vector3? PlacementAnchor;
    public int PlacementAttempts;
    public int PlacementCandidates;
    public Vector3? PlacementLastProbe;
    public float? PlacementSupportHeight;
    public float? PlacementAccessWarmupUntil;
    public double PlacementContextMilliseconds;
    public double PlacementSearchMilliseconds;
    public Vector3? PlacementTraveller;
    public bool Waiting;
    public bool PlacementStarted;
    public bool FollowContinues;
    public readonly Dictionary<string, int> PlacementRejections = [];
    public readonly Dictionary<string, int> PlacementWalkoutRejections = [];
    public readonly Dictionary<string, int> PlacementWaitReasons = [];
    public readonly Dictionary<string, int> PlacementSurfaceBlocks = [];
    public readonly Dictionary<string, int> PlacementOverlapHits = [];
    public string SummonWait = "source_ownership";
}
