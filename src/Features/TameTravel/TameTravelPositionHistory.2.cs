/*
 * A bounded first-in, first-out queue of position observations that accepts only strictly
 * increasing revisions. When it is full it empties itself and raises Overflowed, which stays set
 * until AcknowledgeOverflow is called.
 */
using System.Collections.Generic;
using HeimKit.Features.TameTravel.Models;

namespace HeimKit.Features.TameTravel;

internal sealed class TameTravelPositionHistory
{
    public const int Capacity = 32;
    private readonly Queue<PositionObservation> _positions = new();
    private uint _revision;
    public int Count => _positions.Count;
    public bool Overflowed { get; private set; }

    public void Add(PositionObservation observation)
    {
        // Duplicate and older revisions are ignored. _revision starts at 0, so revision 0 is never
        // accepted.
        if (observation.Revision <= _revision) return;
        _revision = observation.Revision;
        // At capacity the whole backlog is dropped, not just the oldest entry, and Overflowed
        // tells the consumer there is a gap.
        if (_positions.Count == Capacity) { _positions.Clear(); Overflowed = true; }
        _positions.Enqueue(observation);
    }

    public bool Take(out PositionObservation observation)
    {
        if (_positions.Count == 0) { observation = default; return false; }
        observation = _positions.Dequeue();
        return true;
    }

    public void AcknowledgeOverflow()
    {
        Overflowed = false;
    }
}
