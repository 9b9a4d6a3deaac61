/*
 * Rate-limits named recurring work for each owner, and within a frame admits cooperative work only
 * while that frame's time budget lasts. Work that does not fit joins a first-in, first-out queue
 * in which only the head may run. BeginFrame must be called each frame to open the budget window
 * and age the queue; outside a frame cooperative work is not limited by budget. Combat blocks
 * cooperative work entirely, and one owner can be set to recover gradually, with at most one
 * admission per frame.
 */
using System.Diagnostics;

namespace HeimKit.Core.Scheduling;

internal sealed class ModuleScheduler
{
    internal static ModuleScheduler Current { get; } = new ModuleScheduler();
    internal const double DedicatedFrameBudgetMilliseconds = 4;
    /// <summary>
    /// One schedule per owner and work name, compared with the tuple's default equality.
    /// </summary>
    private readonly Dictionary<(object Owner, string Work), Schedule> _work = [];
    private readonly List<(object Owner, string Work)> _remove = [];
    /// <summary>
    /// Only one owner can recover at a time; setting another one replaces it.
    /// </summary>
    private object? _recoveringOwner;
    private float _recoveryUntil;
    private long _recoveryAdmission = -1;
    private readonly Queue<Schedule> _waiting = [];
    private int _phase;
    private readonly Func<long> _clock;
    private long _frame;
    private long _frameStart;
    private bool _inFrame;
    private float _lastAdmission = float.NegativeInfinity;
    private float _now;
    private bool _forced;
    internal BattlePause Battle { get; } = new();
    internal CombatWindow Combat { get; } = new();
    internal void ResumeGradually(object owner, float until) { _recoveringOwner = owner; _recoveryUntil = until; }
    internal bool CombatActive => Combat.Active(_now);
    internal double FrameBudgetMilliseconds { get; set; } = DedicatedFrameBudgetMilliseconds;
    internal long CombatDeferrals { get; private set; }
    internal long Deferrals { get; private set; }
    internal void ObserveTime(float now) => _now = now;
    /// <summary>
    /// Phase staggers first runs; Waiting marks queue membership, and LastFrame is the last frame
    /// in which the work asked.
    /// </summary>
    private sealed class Schedule
    {
        public float Next, Interval, Phase; public bool Started, Waiting, Cancelled; public long LastFrame;
    }

    internal ModuleScheduler(Func<long>? clock = null) => _clock = clock ?? Stopwatch.GetTimestamp;
    private long _earlySnapshotFrame = -1;
    /// <summary>
    /// True at most once per frame, because ReserveEarlySnapshot stamps the current frame, and only
    /// while budget remains.
    /// </summary>
    internal bool EarlySnapshotAvailable => _earlySnapshotFrame != _frame && HasBudget;
    internal void ReserveEarlySnapshot() => _earlySnapshotFrame = _frame;
    internal long Timestamp => _clock();
    internal long Frame => _frame;
    /// <summary>
    /// Elapsed ticks become milliseconds through Stopwatch.Frequency; outside a frame the budget is
    /// infinite.
    /// </summary>
    internal double RemainingMilliseconds => _inFrame ? FrameBudgetMilliseconds - (_clock() - _frameStart) * 1000.0 / Stopwatch.Frequency : double.PositiveInfinity;
    internal bool HasBudget => !CombatActive && (!_inFrame || (_clock() - _frameStart) * 1000.0 / Stopwatch.Frequency < FrameBudgetMilliseconds);

    internal void BeginFrame(float now = 0)
    {
        // The starvation clock is reset only when no frame was open, that is, on the first frame
        // after Clear.
        if (!_inFrame) _lastAdmission = now;
        _now = now;
        _forced = false;
        _inFrame = true;
        _frame++;
        _frameStart = _clock();
        PruneWaiting();
    }

    /// <summary>
    /// Only the head is checked, so cancelled or stale entries further back stay until they reach
    /// the front; stale means not asking for more than 2 frames.
    /// </summary>
    private void PruneWaiting()
    {
        while (_waiting.Count > 0 && (_waiting.Peek().Cancelled || _frame - _waiting.Peek().LastFrame > 2))
            _waiting.Dequeue().Waiting = false;
    }

    /// <summary>
    /// Returns true when the work should run now, and then sets the next due time one interval
    /// later.
    /// </summary>
    internal bool Due(object owner, string work, float now, float interval, bool cooperative = false, double estimate = 0)
    {
        var key = (owner, work);
        // New keys get phases of 0, 0.025 … 0.225 seconds, wrapping after ten keys.
        if (!_work.TryGetValue(key, out var schedule)) _work.Add(key, schedule = new() { Next = now, Interval = interval, Phase = _phase++ % 10 * .025f });
        // First use is delayed by the phase, capped at a tenth of the interval: phase 0.1 with
        // interval 1 waits 0.1 s, and with interval 0.5 waits 0.05 s.
        if (!schedule.Started) { schedule.Started = true; schedule.Next = now + Math.Min(schedule.Phase, interval * .10f); }
        // A changed interval restarts the wait for a full new interval.
        if (schedule.Interval != interval) { schedule.Interval = interval; schedule.Next = now + interval; }
        if (now < schedule.Next) return false;
        // Combat deferral is counted but not queued.
        if (cooperative && Combat.Active(now)) { Deferrals++; CombatDeferrals++; return false; }
        if (cooperative && _inFrame)
        {
            // A recovering owner gets at most one admission per frame until its deadline.
            var recovering = owner == _recoveringOwner && now < _recoveryUntil;
            if (recovering && _recoveryAdmission == _frame) { Deferrals++; return false; }
            _now = now; schedule.LastFrame = _frame;
            PruneWaiting();
            // Only the queue head, or anyone when the queue is empty, may be admitted.
            var first = _waiting.Count == 0 || ReferenceEquals(_waiting.Peek(), schedule);
            // The head is starved when 0.25 s has passed since the last admission, or the clock
            // went back; it may then run over budget, once per frame.
            var starved = first && !_forced && (now < _lastAdmission || now - _lastAdmission >= .25f);
            var fits = RemainingMilliseconds > estimate;
            if (!first || (!fits && !starved))
            {
                if (!schedule.Waiting) { schedule.Waiting = true; _waiting.Enqueue(schedule); }
                Deferrals++;
                return false;
            }
            // Marks the frame's single over-budget admission as used.
            if (!fits) _forced = true;
            if (recovering) _recoveryAdmission = _frame;
            _lastAdmission = now;
            if (schedule.Waiting) { _waiting.Dequeue(); schedule.Waiting = false; }
        }
        schedule.Next = now + interval;
        return true;
    }

    internal void Postpone(object owner, string work, float now, float interval)
    {
        if (_work.TryGetValue((owner, work), out var schedule)) schedule.Next = now + interval;
    }

    /// <summary>
    /// Cancelled schedules are left in the queue for PruneWaiting to drop when they reach the
    /// front.
    /// </summary>
    internal void Forget(object owner)
    {
        if (ReferenceEquals(owner, _recoveringOwner)) _recoveringOwner = null;
        _remove.Clear();
        foreach (var key in _work.Keys) if (ReferenceEquals(key.Owner, owner)) _remove.Add(key);
        foreach (var key in _remove) { _work[key].Cancelled = true; _work.Remove(key); }
        _remove.Clear();
        PruneWaiting();
    }

    internal void Clear()
    {
        _recoveringOwner = null;
        _recoveryAdmission = -1;
        _work.Clear(); _waiting.Clear(); _phase = 0;
        _frame = Deferrals = CombatDeferrals = _frameStart = 0;
        _inFrame = false; _forced = false; _lastAdmission = float.NegativeInfinity;
        _earlySnapshotFrame = -1;
        Combat.Clear();
        Battle.Reset(); FrameBudgetMilliseconds = DedicatedFrameBudgetMilliseconds;
    }
}

/// <summary>
/// Standalone due-time tracker; its due time starts at zero, so it is ready at once for any
/// non-negative time.
/// </summary>
internal sealed class ScheduleToken
{
    private float _next;
    internal bool Ready(float now) => now >= _next;
    internal void Postpone(float now, float interval) => _next = now + interval;
    /// <summary>
    /// Only ever brings the due time earlier, never later.
    /// </summary>
    internal void Hasten(float now, float interval) { if (now + interval < _next) _next = now + interval; }
}
