/*
 * Holds back new module work while a setting change waits for the gate to go idle. The change is
 * applied once the gate is idle, refused after 60 seconds or when unavailable, and the hold is
 * released exactly once.
 */
namespace HeimKit.Core.Control.Server;

using System;
using HeimKit.Core.Control.Models;
using HeimKit.Core.Scheduling;

internal sealed class PendingChange : IDisposable
{
	private IModuleIdle _gate;
	private readonly float _deadline;

	internal PendingChange(IModuleIdle gate, float now)
	{
		_gate = gate;
		_deadline = now + 60f;
		// If placing the hold throws, Dispose still asks the gate to lift it before the exception
		// propagates.
		try { gate.HoldNewWork(true); }
		catch { Dispose(); throw; }
	}

	internal SetResult Poll(float now, bool available,
		Func<SetResult> apply)
	{
		if (_gate is null) return SetResult.Unavailable;
		// Poll keeps waiting only while all three conditions hold; any other outcome ends the
		// change and releases the hold.
		if (available && now < _deadline && !_gate.Idle)
			return SetResult.Pending;
		try
		{
			if (!available) return SetResult.Unavailable;
			return now >= _deadline ? SetResult.Busy : apply();
		}
		finally { Dispose(); }
	}

	public void Dispose()
	{
		var gate = _gate;
		_gate = null;
		gate?.HoldNewWork(false);
	}
}
