/*
 * Buffers position observations in arrival order, accepting only strictly increasing revisions.
 * Add drops stale or repeated revisions. At Capacity it discards the whole queue and raises
 * Overflowed, which stays set until AcknowledgeOverflow. Take removes the oldest entry first.
 */
using System.Collections.Generic;
using HeimKit.Core.World;
using UnityEngine;
using HeimKit.Features.TameTravel.Models;

namespace HeimKit.Features.TameTravel;

/// <summary>Retains monotonic ownership writes without collapsing distinct motion samples.</summary>
internal sealed class TameTravelPositionHistory
{
    public const int Capacity=32;
    private readonly Queue<PositionObservation> _positions=new Queue<PositionObservation>();
    private uint _revision;
    public int Count=>_positions.Count;
    public bool Overflowed{get;private set;}
    public void Add(PositionObservation observation)
    {
        // `_revision` starts at 0, so an observation with revision 0 is never accepted.
        if(observation.Revision<=_revision)return;
        _revision=observation.Revision;
        // The entire backlog is dropped, not only the oldest entry. The new observation is still
        // queued, leaving Count at 1.
        if(_positions.Count==Capacity)
        {
            _positions.Clear();
            Overflowed=true;
        }
        _positions.Enqueue(observation);
    }
    public bool Take(out PositionObservation observation)
    {
        if(_positions.Count==0){observation=default;return false;}
        observation=_positions.Dequeue();
        return true;
    }
    public void AcknowledgeOverflow() => Overflowed=false;
}
