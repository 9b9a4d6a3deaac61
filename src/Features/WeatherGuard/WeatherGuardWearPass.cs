/*
 * Collects the distinct pieces whose wear contribution was suppressed and whose native wear
 * succeeded during one pass, and reports them when the pass closes. The CompleteFrame overloads
 * keep collecting while a successful sweep is unfinished. Complete closes the pass at once.
 * Closing after a failure reports zero and discards what was collected. The out-parameter forms
 * also return the id and prefab when exactly one piece was recorded.
 */
using System;
using System.Collections.Generic;

namespace HeimKit.Features.WeatherGuard;

/// <summary>Native wear writes inside one broadcast-suppressed hull pass.</summary>
public sealed class WeatherGuardWearPass
{
    private readonly HashSet<ZDOID> _pieces = new();
    private ZDOID _firstId;
    private string? _firstPrefab;

    public void Record(ZDOID id, bool contributionSuppressed, bool nativeWearSucceeded, string? prefab = null)
    {
        // Duplicate ids are ignored. The prefab is captured only for the piece that makes the set
        // size 1.
        if (contributionSuppressed && nativeWearSucceeded && _pieces.Add(id) && _pieces.Count == 1)
        {
            _firstId = id;
            _firstPrefab = prefab;
        }
    }

    /// <summary>Finishes a frame slice; a finished sweep or a failure closes the pass.</summary>
    public int CompleteFrame(bool succeeded, bool sweepFinished, Action<ZDOID, string?> confirmed)
    {
        // A successful but unfinished sweep keeps every collected piece for later frames.
        if (succeeded && !sweepFinished)
        {
            return 0;
        }
        var count = succeeded ? _pieces.Count : 0;
        if (succeeded)
        {
            foreach (var id in _pieces)
            {
                // Only the first recorded piece is reported with its prefab; all others get null.
                confirmed(id, id == _firstId ? _firstPrefab : null);
            }
        }
        _pieces.Clear();
        _firstId = ZDOID.None;
        _firstPrefab = null;
        return count;
    }

    public int Complete(bool succeeded)
    {
        return Complete(succeeded, out _, out _);
    }

    public int CompleteFrame(bool succeeded, bool sweepFinished, out string? singleId, out string? singlePrefab)
    {
        if (succeeded && !sweepFinished)
        {
            singleId = null;
            singlePrefab = null;
            return 0;
        }
        return Complete(succeeded, out singleId, out singlePrefab);
    }

    public int Complete(bool succeeded, out string? singleId, out string? singlePrefab)
    {
        var count = succeeded ? _pieces.Count : 0;
        // Id and prefab are filled only when exactly one piece was confirmed. With zero or several
        // they stay null.
        singleId = count == 1 ? _firstId.ToString() : null;
        singlePrefab = count == 1 ? _firstPrefab : null;
        _pieces.Clear();
        _firstId = ZDOID.None;
        _firstPrefab = null;
        return count;
    }
}
