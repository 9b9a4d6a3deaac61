/*
 * Simple time gate that is ready from time zero until Postpone pushes it forward.
 */
namespace HeimKit.Core.Scheduling;

internal sealed class ScheduleToken {
    private float _next;
    internal bool Ready(float now) => now >= _next;
    internal void Postpone(float now, float interval) => _next = now + interval;
}
