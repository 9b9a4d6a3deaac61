/*
 * Buffers position observations in arrival order and keeps only those with a revision newer than
 * the last accepted one. Take drains the oldest first. A 33rd pending entry discards the backlog
 * and sets Overflowed until AcknowledgeOverflow.
 */
using System.Collections.Generic;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Players;
using HeimKit.Core.World;
using HeimKit.Features.TameTravel.Models;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

internal sealed class TameTravelPositionHistory
{
	public const int Capacity = 32;
	private readonly Queue<PositionObservation> _positions = new();
	private uint _revision;
	public int Count => _positions.Count;
	public bool Overflowed { get; private set; }

	public void Add(PositionObservation observation) {
		// Since _revision starts at zero, revision 0 is never accepted.
		if (observation.Revision <= _revision) return;
		_revision = observation.Revision;
		if (_positions.Count == Capacity) { _positions.Clear(); Overflowed = true; }
		_positions.Enqueue(observation);
	}

	public bool Take(out PositionObservation observation) {
		if (_positions.Count == 0) { observation = default; return false; }
		observation = _positions.Dequeue(); return true;
	}
	public void AcknowledgeOverflow() => Overflowed = false;
}
