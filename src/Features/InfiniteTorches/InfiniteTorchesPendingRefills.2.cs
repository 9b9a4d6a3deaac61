/*
 * Tracks refill requests by object id, recording owner, starting fuel, target and send time, up to
 * Capacity entries. The controller calls TryTrack before sending and Remove when sending throws;
 * Reconcile runs at the start of every pass and, using a caller-supplied observation, retires each
 * request whose object is gone, whose owner changed, whose fuel rose enough, or which is older
 * than TimeoutSeconds. It returns how many were retired for a fuel increase.
 */
using System;
using System.Collections.Generic;
using HeimKit.Features.InfiniteTorches.Models;

namespace HeimKit.Features.InfiniteTorches
{
    public sealed class InfiniteTorchesPendingRefills
    {
        public const float TimeoutSeconds = 30f;
        public const int Capacity = 2048;

        private readonly Dictionary<ZDOID, RefillRequest> _requests = new Dictionary<ZDOID, RefillRequest>();
        private readonly List<ZDOID> _completed = new List<ZDOID>();

        public int Count => _requests.Count;
        public bool Contains(ZDOID id) => _requests.ContainsKey(id);

        public bool TryTrack(ZDOID id, long owner, float before, float target, float now)
        {
            // Refuses an id that is already tracked, and refuses everything once Capacity is
            // reached, so the caller skips sending.
            if (_requests.ContainsKey(id) || _requests.Count >= Capacity) return false;
            _requests.Add(id, new RefillRequest(owner, before, target, now));
            return true;
        }

        public void Remove(ZDOID id) => _requests.Remove(id);

        public int Reconcile(float now,
            Func<ZDOID, RefillObservation?> observe,
            Action<RefillResult> report)
        {
            _completed.Clear();
            var completed = 0;
            foreach (var request in _requests)
            {
                var id = request.Key;
                var tracked = request.Value;
                var observation = observe(id);
                string outcome = null;
                // Checks run in order and the first match wins. With before 2 and target 10, a
                // fuel of 7.5 settles as fuel_increase, while 6 stays pending until 30 seconds
                // pass and then times out.
                if (!observation.HasValue) outcome = "object_missing";
                else if (observation.Value.Owner != tracked.Owner) outcome = "owner_changed";
                else if (!float.IsNaN(observation.Value.Fuel)
                         && !float.IsInfinity(observation.Value.Fuel)
                         && observation.Value.Fuel > tracked.Before + 0.001f
                         && observation.Value.Fuel >= tracked.Target * 0.75f) outcome = "fuel_increase";
                else if (now - tracked.SentAt >= TimeoutSeconds) outcome = "timeout";
                if (outcome == null) continue;
                // Removal is deferred until after the loop, because the dictionary cannot be
                // changed while it is being enumerated.
                _completed.Add(id);
                if (outcome == "fuel_increase") completed++;
                report?.Invoke(new RefillResult
                {
                    Object = id.ToString(),
                    Outcome = outcome,
                    RequestedOwner = tracked.Owner,
                    ObservedOwner = observation?.Owner,
                    Fuel = observation?.Fuel,
                    Before = tracked.Before,
                    Target = tracked.Target,
                    WaitSeconds = now - tracked.SentAt
                });
            }
            foreach (var id in _completed) _requests.Remove(id);
            _completed.Clear();
            return completed;
        }

        public void Clear()
        {
            _requests.Clear();
            _completed.Clear();
        }
    }
}
