/*
 * Keeps each outstanding refill request by object id, with its owner, fuel before, target and send
 * time, and later resolves it against fresh observations. The controller calls TryTrack before
 * sending and calls Reconcile on a schedule. Each resolved entry is reported through the callback
 * and removed. Capacity bounds how many entries are held, and TimeoutSeconds ends any request that
 * nothing else resolves.
 */
using System;
using System.Collections.Generic;
using HeimKit.Features.InfiniteTorches.Models;

namespace HeimKit.Features.InfiniteTorches;

/// <summary>
/// Tracks refill requests by persistent ZDO identity.
/// </summary>
public sealed class InfiniteTorchesPendingRefills
{
    public const float TimeoutSeconds = 30f;
    public const int Capacity = 2048;

    private readonly Dictionary<ZDOID, RefillRequest> _requests = new();
    private readonly List<ZDOID> _completed = new();

    public int Count => _requests.Count;
    public bool Contains(ZDOID id) => _requests.ContainsKey(id);

    /// <summary>
    /// Refuses duplicates, and refuses new entries once Capacity are held, leaving the caller to
    /// count the skip.
    /// </summary>
    public bool TryTrack(ZDOID id, long owner, float before, float target, float now)
    {
        if (_requests.ContainsKey(id) || _requests.Count >= Capacity)
        {
            return false;
        }

        _requests.Add(id, new RefillRequest(owner, before, target, now));
        return true;
    }

    public void Remove(ZDOID id)
    {
        _requests.Remove(id);
    }

    public int Reconcile(
        float now,
        Func<ZDOID, RefillObservation?> observe,
        Action<RefillResult> report)
    {
        _completed.Clear();
        var gained = 0;
        foreach (var pair in _requests)
        {
            var request = pair.Value;
            var observed = observe(pair.Key);
            string outcome = null;
            // Checks run in order (missing object, changed owner, confirmed increase, timeout),
            // and the first match resolves the request; an increase needs fuel more than 0.001
            // above before and at least three quarters of target, so with before 1 and target 4,
            // 3.0 confirms while 2.9 waits until 30 seconds pass.
            if (observed == null)
            {
                outcome = "object_missing";
            }
            else if (observed.Value.Owner != request.Owner)
            {
                outcome = "owner_changed";
            }
            else if (!float.IsNaN(observed.Value.Fuel) && !float.IsInfinity(observed.Value.Fuel) &&
                     observed.Value.Fuel > request.Before + 0.001f &&
                     observed.Value.Fuel >= request.Target * 0.75f)
            {
                outcome = "fuel_increase";
            }
            else if (now - request.SentAt >= TimeoutSeconds)
            {
                outcome = "timeout";
            }

            if (outcome != null)
            {
                // Ids are removed after the loop, because removing from the dictionary while
                // enumerating it would throw.
                _completed.Add(pair.Key);
                if (outcome == "fuel_increase")
                {
                    gained++;
                }

                report?.Invoke(new RefillResult
                {
                    Object = pair.Key.ToString(),
                    Outcome = outcome,
                    RequestedOwner = request.Owner,
                    ObservedOwner = observed?.Owner,
                    Fuel = observed?.Fuel,
                    Before = request.Before,
                    Target = request.Target,
                    WaitSeconds = now - request.SentAt
                });
            }
        }

        foreach (var id in _completed)
        {
            _requests.Remove(id);
        }

        _completed.Clear();
        return gained;
    }

    public void Clear()
    {
        _requests.Clear();
        _completed.Clear();
    }
}
