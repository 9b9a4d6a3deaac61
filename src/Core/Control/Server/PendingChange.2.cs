/*
 * Keeps a module's new-work gate closed from construction until a requested change is applied,
 * rejected or timed out. The caller polls with the current time. Poll returns Pending while the
 * module is available, still busy and within 60 seconds; otherwise it produces one final result
 * and releases the gate, and every later Poll returns Unavailable.
 */
namespace HeimKit.Core.Control.Server;

using HeimKit.Core.Control.Models;
using HeimKit.Core.Scheduling;

/// <summary>Keeps module-owning work closed while a requested change shuts down.</summary>
internal sealed class PendingChange : IDisposable
{
    private IModuleIdle? _gate;
    private readonly float _deadline;

    internal PendingChange(IModuleIdle gate, float now)
    {
        _gate = gate;
        // The deadline uses the same clock the caller later passes to Poll.
        _deadline = now + 60f;
        try
        {
            // If closing the gate throws, Dispose reopens it before the exception is rethrown.
            gate.HoldNewWork(true);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>Applies when every protected lifecycle finishes, or reports the safety timeout.</summary>
    internal SetResult Poll(float now, bool available, Func<SetResult> apply)
    {
        if (_gate is null)
        {
            return SetResult.Unavailable;
        }
        if (available && now < _deadline && !_gate.Idle)
        {
            return SetResult.Pending;
        }
        try
        {
            if (!available)
            {
                return SetResult.Unavailable;
            }
            // The timeout wins over apply: once now reaches the deadline the result is Busy, even
            // if the gate has just become idle.
            return now >= _deadline ? SetResult.Busy : apply();
        }
        finally
        {
            Dispose();
        }
    }

    public void Dispose()
    {
        // Clearing _gate first makes Dispose idempotent, so repeated calls release the gate only
        // once.
        IModuleIdle? gate = _gate;
        _gate = null;
        gate?.HoldNewWork(false);
    }
}
