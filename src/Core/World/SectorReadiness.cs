/*
 * Decides whether every record chosen by a provider subscription around a sector passes the loaded
 * test, and caches the answer per sector. The cache is dropped whenever the subscription revision
 * or the scene binding revision changes. When the subscription is not indexed, the cache also
 * expires one second after its first entry. A negative binding revision disables caching entirely.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.Diagnostics;
using UnityEngine;

namespace HeimKit.Core.World;

/// <summary>Bounded, provider-backed visible/required readiness.</summary>
internal sealed class SectorReadiness : IDisposable
{
    private readonly CandidateSubscription _selection;
    private readonly List<ZDO> _records = new();
    private readonly Dictionary<Vector2s, bool> _ready = new();
    private readonly Func<ZDO, bool> _loaded;
    private readonly Func<long> _bindings;
    private readonly Func<float> _clock;
    private long _membership = -1, _binding = -1;
    private float _fallbackExpires;
    internal long Checks { get; private set; }
    internal long Reuses { get; private set; }

    internal SectorReadiness(WorldObjectProvider provider, string owner,
        Func<ZDO, bool> required, Func<ZDO, bool> loaded, Func<long> bindings = null,
        Func<float> clock = null)
    {
        _selection = provider.Subscribe(owner, required, ScanKind.Nearby);
        _loaded = loaded;
        // By default the binding revision comes from SceneInstances, which yields -1 without a
        // lease.
        _bindings = bindings ?? (() => SceneInstances.BindingRevision);
        _clock = clock ?? (() => Time.unscaledTime);
    }

    /// <summary>True when no requested record in the client's 3x3 sector set lacks a live view.</summary>
    internal bool Ready(Vector2s sector)
    {
        _selection.Refresh();
        var binding = _bindings();
        var indexed = _selection.Indexed;
        if (_membership != _selection.Revision || _binding != binding) Reset();
        // Without an index, membership changes are not tracked by revision, so cached answers are
        // trusted only for a short window.
        if (!indexed && _ready.Count > 0 && _clock() >= _fallbackExpires) _ready.Clear();
        if (binding >= 0 && _ready.TryGetValue(sector, out var cached)) { Reuses++; return cached; }
        using var _ = PerformanceStages.Measure(_selection.Owner, "context_readiness");
        Checks++;
        _records.Clear();
        _selection.Query(sector, new SimulationDistance(1, 0), _records);
        var ready = true;
        // A single invalid or unloaded record makes the sector not ready, and the scan stops
        // there.
        foreach (var record in _records) if (!record.IsValid() || !_loaded(record)) { ready = false; break; }
        // Revisions are read again after the query, so an answer is cached only under the
        // revisions current at the end; a change during the scan empties the cache first.
        binding = _bindings();
        if (_membership != _selection.Revision || _binding != binding) Reset();
        _membership = _selection.Revision; _binding = binding;
        if (binding >= 0)
        {
            // The cache is capped by clearing it completely once it reaches 1024 sectors.
            if (_ready.Count >= 1024) _ready.Clear();
            if (!_selection.Indexed && _ready.Count == 0) _fallbackExpires = _clock() + 1f;
            _ready[sector] = ready;
        }
        return ready;
    }

    internal void Reset() { _ready.Clear(); _membership = _binding = -1; }
    public void Dispose()
    {
        _selection.Dispose();
        _records.Clear();
        Reset();
    }
}
