/*
 * Plain data holders for following. FollowBinding ties a traveller, character and animal to a
 * follow request and its order. FollowingSession tracks an AnimalTransfer lease while following. A
 * value of -1 marks StopRequested and UnreadySince as unset, and negative infinity makes the first
 * context refresh due at once.
 */
using UnityEngine;

namespace HeimKit.Features.TameTravel.Models;

internal sealed class FollowBinding
{
    public TameTravelActor Traveller;
    public ZDOID Character;
    public ZDOID Animal;
    public string Name = "";
    public float Consent;
    public float Requested;
    public bool Pending;
    public bool AwaitingEarlierFollow;
    public bool CommandSent = true;
    public bool FromPet;
    public TameOrder Order;
    public Vector3 WaitPosition;
    public string ReclaimName = "";
}

internal sealed class FollowingSession
{
    public AnimalTransfer Lease;
    public bool Acquired;
    public bool Started;
    public bool Stopped;
    public float Requested;
    public float NextContext;
    public float StopRequested = -1f;
    public float StopDistance;
    public float ResumeDistance;
    public Vector3 ContextPosition;
    public float ContextAt = float.NegativeInfinity;
    public float UnreadySince = -1f;
}
