/*
 * Rate-limits recurring work, keyed by an owner object and a work name. The first check of each
 * key delays it by a small staggered phase, so keys created together do not all fire on the same
 * tick.
 */
using System;
using System.Collections.Generic;

namespace HeimKit.Core.Scheduling;

internal sealed class ModuleScheduler {
    internal static ModuleScheduler Current { get; } = new ModuleScheduler();
    private sealed class Schedule {
        internal float Next, Interval, Phase;
        internal bool Started;
    }
    private readonly Dictionary<(object Owner, string Work), Schedule> _work = new();
    private readonly List<(object Owner, string Work)> _remove = new();
    private int _phase;
    internal bool Due(object owner, string work, float now, float interval) {
        var key = (owner, work);
        if(!_work.TryGetValue(key, out Schedule schedule))
            _work.Add(key, schedule = new Schedule {
                Next = now, Interval = interval, Phase = ((_phase++ % 10) * 0.025f)
            });
        // The first call waits the phase, capped at 10% of the interval. For example, phase 0.2
        // with interval 1 waits 0.1; phase 0 is due at once.
        if(!schedule.Started) { schedule.Started = true; schedule.Next = now + Math.Min(schedule.Phase, interval * 0.1f); }
        // A changed interval restarts the wait for the full new interval.
        if(schedule.Interval != interval) { schedule.Interval = interval; schedule.Next = now + interval; }
        if(now < schedule.Next) return false;
        // The next run is measured from now, not from the missed Next, so late checks do not
        // trigger catch-up runs.
        schedule.Next = now + interval;
        return true;
    }
    internal void Forget(object owner) {
        // Keys are collected first because the dictionary cannot be modified while its keys are
        // enumerated.
        _remove.Clear();
        foreach((object Owner, string Work) key in _work.Keys) if(ReferenceEquals(key.Owner, owner)) _remove.Add(key);
        foreach((object Owner, string Work) key in _remove) _work.Remove(key);
        _remove.Clear();
    }
    internal void Clear() { _work.Clear(); _phase = 0; }
}
