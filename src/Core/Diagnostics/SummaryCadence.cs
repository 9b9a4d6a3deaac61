using System.Diagnostics.CodeAnalysis;

namespace HeimKit.Core.Diagnostics;

/// <summary>
///     Suppresses duplicate status summaries while allowing significant changes and a periodic keepalive.
/// </summary>
[SuppressMessage("Performance", "CA1822", Justification = "Cadence is a per-module stateful diagnostic helper; calls do not require object identity.")]
public sealed class SummaryCadence
{
    float _poll = float.NegativeInfinity, _emitted = float.NegativeInfinity;
    string? _key;
    /// <summary>
    /// Uses the same test as CanPoll but does not start a new window. A now earlier than the last
    /// poll counts as ready.
    /// </summary>
    public bool PollReady(float now) => !(now >= _poll && now - _poll < 60f);

    /// <summary>
    ///     Allows one inexpensive state comparison per sixty-second cadence window.
    /// </summary>
    public bool CanPoll(float now)
    {
        if (now >= _poll && now - _poll < 60f) return false;
        _poll = now;
        return true;
    }

    public bool Changed { get; private set; }

    public bool ShouldEmit(float now, string key)
    {
        // The same key is held back for 300 after its last emission. A new key is emitted at once
        // and sets Changed.
        if (key == _key && now >= _emitted && now - _emitted < 300f) return false;
        Changed = key != _key;
        _key = key;
        _emitted = now;
        return true;
    }

    /// <summary>
    ///     Clears the remembered summary, so the next one is not suppressed as a duplicate.
    /// </summary>
    public void Reset() => _key = null;
}
