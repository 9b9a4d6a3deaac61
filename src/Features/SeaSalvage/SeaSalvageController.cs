/*
 * Finds persistent item drops lying underwater near players, waits until each has stayed unchanged
 * for a delay, and moves groups of them into a newly spawned floating cargo crate. Tick drives the
 * stages in order: a candidate scan enumerator fills _ids, the Evaluate enumerator filters those
 * into _ready, and TransferNext drains _ready one crate at a time. Each stage is paced by its own
 * AdaptiveOperation. _settling carries per-record observations between passes so the delay can
 * span several passes, and _held tracks records retained through ObjectAuthority until their ZDO
 * disappears. Transfer rechecks every condition before writing and undoes crate and source changes
 * if it throws before the sources are emptied.
 */
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Features.SeaSalvage.Models;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HeimKit.Features.SeaSalvage;

internal sealed class SeaSalvageController : System.IDisposable
{
    /// <summary>
    /// Key of a flag set on a source record once its item has been emptied into a crate; evaluation
    /// and transfer skip records carrying it, and rollback clears it.
    /// </summary>
    private static readonly int Consumed = "heimkit_seasalvage_consumed".GetStableHashCode();
    private readonly SeaSalvageSettings _settings; private readonly ManualLogSource _log; private readonly SeaSalvageDiagnostics _diagnostics; private readonly PrefabCatalog<ItemDrop> _definitions = PrefabRegistry.Current.Catalog<ItemDrop>("SeaSalvageController._definitions"); private readonly ZDOMan _world = ZDOMan.instance; private readonly PlayerWorldScope _scope; private readonly ObjectAuthority _authority; private readonly TerrainContext _terrain; private readonly GameObject _crate; private readonly Container _container;
    /// <summary>
    /// _scanCursor is where the next Evaluate starts, so a pass that stops early resumes at the
    /// following record instead of rescanning from the beginning.
    /// </summary>
    private int _scanCursor; private readonly AdaptiveOperation _discovery; private readonly AdaptiveOperation _evaluation; private readonly AdaptiveOperation _cargo;
    /// <summary>
    /// _visited removes duplicate ids within one pass; _now is the latest Tick time, read by
    /// Evaluate across its yields.
    /// </summary>
    private IEnumerator<bool>? _scan; private IEnumerator<bool>? _pass; private readonly List<ZDOID> _ids = new(); private readonly List<ZDOID> _settlingKeys = new(); private readonly HashSet<ZDOID> _visited = new(); private float _now;
    /// <summary>
    /// Per-record observation of owner, data revision, position and first/last seen times, used to
    /// require an unchanged record for DelaySeconds before salvage.
    /// </summary>
    private readonly Dictionary<ZDOID, SettlingObservation> _settling = new();
    internal bool HoldNewWork { get; set; }
    /// <summary>
    /// True only when no records are held; a pending scan or queued transfers do not count.
    /// </summary>
    internal bool Idle => _held.Count == 0;
    public SeaSalvageController(SeaSalvage module, SeaSalvageSettings settings, ManualLogSource log, PlayerServices players, string directory)
    {
        _settings = settings; _log = log; _scope = WorldObjectProvider.Current.CreateScope("SeaSalvage"); _diagnostics = new(log, settings.DebugLogging); _discovery = new AdaptiveOperation(log, settings.DebugLogging, "SeaSalvage", "discovery_cells", 32); _evaluation = new AdaptiveOperation(log, settings.DebugLogging, "SeaSalvage", "drop_evaluation", 128); _cargo = new AdaptiveOperation(log, settings.DebugLogging, "SeaSalvage", "crate_transfer", 1);
        // Equal bounds are rejected too, for example 5 and 5.
        if (settings.MinimumDepthMeters.Value >= settings.MaximumDepthMeters.Value)
            throw new System.InvalidOperationException("SeaSalvage depth bounds must be ordered.");
        _crate = PrefabRegistry.Current.Prefab("CargoCrate"); _container = PrefabRegistry.Component<Container>(_crate);
        // Transfer builds a 2x2 inventory and writes it straight into the crate, so the prefab
        // must match that layout, float, persist and have no default drops.
        if (_crate == null || _container == null || _container.m_width != 2 || _container.m_height != 2 || PrefabRegistry.Component<Floating>(_crate) == null || PrefabRegistry.Component<ZNetView>(_crate)?.m_persistent != true || _container.m_defaultItems.m_drops.Count != 0)
            throw new System.InvalidOperationException("Native floating four-slot CargoCrate is unavailable.");
        // If the ObjectAuthority constructor throws, the terrain context is disposed here because
        // Dispose cannot run with _authority unset.
        _terrain = new TerrainContext(); try { _authority = new ObjectAuthority(module.Fail, log, players.Presence, false); } catch { _terrain.Dispose(); throw; }
        // Limits the scope's index to records whose prefab passes Definition; on failure Dispose
        // tears down everything built so far.
        try { _scope.Index(z => Definition(z.GetPrefab()) != null); } catch { Dispose(); throw; }
    }
    /// <summary>
    /// Returns the prefab's ItemDrop only for persistent prefabs that are not floating, fish,
    /// characters, pieces, containers or tombstones. Results, including null, are cached while the
    /// cache holds fewer than 4096 entries; after that, uncached hashes are recomputed on every
    /// call.
    /// </summary>
    private ItemDrop? Definition(int hash)
    {
        if (_definitions.TryGetValue(hash, out var item)) return item;
        var prefab = PrefabRegistry.Current.Prefab(hash); item = PrefabRegistry.Component<ItemDrop>(prefab);
        if (prefab == null || PrefabRegistry.Component<ZNetView>(prefab)?.m_persistent != true || PrefabRegistry.Component<Floating>(prefab) != null || PrefabRegistry.Component<Fish>(prefab) != null || PrefabRegistry.Component<Character>(prefab) != null || PrefabRegistry.Component<Piece>(prefab) != null || PrefabRegistry.Component<Container>(prefab) != null || PrefabRegistry.Component<TombStone>(prefab) != null)
            item = null;
        if (_definitions.Count < 4096) _definitions[hash] = item;
        return item;
    }
    private readonly List<ZDOID> _remove = new(); private readonly List<SalvageSource> _ready = new(), _group = new(); private readonly HashSet<ZDOID> _held = new(); private long _transferred; private int _passTransferred;
    public void Tick(float now)
    {
        // Releases held records whose ZDO no longer exists; removals are collected first so the
        // set is not modified while being enumerated.
        _remove.Clear(); foreach (var id in _held) if (_world.GetZDO(id) == null) _remove.Add(id); foreach (var id in _remove) { _authority.Release(id); _ = _held.Remove(id); } _now = now;
        // While work is held or the world is not ready, any pass in progress is discarded; records
        // already held stay held.
        if (HoldNewWork || !WorldObjectProvider.Current.Ready) { CancelPass(); return; }
        // Once evaluation has filled _ready, ticks only transfer, one crate per due cargo slot,
        // and no new scan starts until the queue is empty.
        if (_ready.Count > 0 && _pass == null) { if (_cargo.Due(this, now)) TransferNext(now); return; }
        if (_scan == null && _pass == null)
        {
            if (!ModuleScheduler.Current.Due(this, "processing", now, _settings.IntervalSeconds.Value)) return;
            // A failed scan start clears the settling and terrain caches as well, so stale
            // observations do not carry over.
            _ids.Clear(); _visited.Clear(); if (!_scope.BeginCandidateScan(_settings.ScanRangeMeters.Value, _ids, out _scan)) { _settling.Clear(); _terrain.Clear(); return; }
        }
        if (_scan != null)
        {
            if (!_discovery.Due(this, now)) return;
            using AdaptiveOperation operation = _discovery.Begin(now);
            bool complete = WorkSlice.Advance(_scan, 2d, 64, adaptive: operation);
            // More than 8192 ids aborts the whole pass and clears the caches instead of evaluating
            // an oversized set.
            if (_ids.Count > 8192) { CancelPass(); _settling.Clear(); _terrain.Clear(); return; }
            if (!complete) return;
            _scan.Dispose(); _scan = null; _pass = Evaluate().GetEnumerator();
        }
        else
        {
            if (!_evaluation.Due(this, now)) return;
            // Player positions are refreshed before every evaluation slice; if that fails the pass
            // is dropped.
            if (!_scope.ReadActors()) { CancelPass(); _settling.Clear(); _terrain.Clear(); return; }
            using (_diagnostics.OptionalEnabled ? _diagnostics.Measure(now, () => _ids.Count) : null)
            {
                using AdaptiveOperation operation = _evaluation.Begin(now);
                // The next processing run is scheduled a full interval after evaluation finishes,
                // not after it started.
                if (WorkSlice.Advance(_pass!, 2d, 64, adaptive: operation)) { _pass!.Dispose(); _pass = null; ModuleScheduler.Current.Postpone(this, "processing", now, _settings.IntervalSeconds.Value); }
            }
        }
    }
    private void TransferNext(float now)
    {
        using AdaptiveOperation operation = _cargo.Begin(now);
        if (!_scope.ReadActors()) { CancelPass(); return; }
        // Takes the oldest ready source, then moves later ready sources within GroupRadiusMeters
        // (XZ distance) into the same group until it reaches SlotsPerCrate. With a radius of 0,
        // every crate holds exactly one source.
        var first = _ready[0]; _ready.RemoveAt(0); _group.Clear(); _group.Add(first);
        if (_settings.GroupRadiusMeters.Value > 0f)
        {
            for (int i = 0; i < _ready.Count && _group.Count < _settings.SlotsPerCrate.Value;)
            {
                if (Utils.DistanceXZ(first.Position, _ready[i].Position) <= _settings.GroupRadiusMeters.Value) { _group.Add(_ready[i]); _ready.RemoveAt(i); }
                else i++;
            }
        }
        // Total source payload size is reported to the cargo operation along with one unit of
        // work.
        int bytes = 0; foreach (var source in _group) bytes += source.Original.Length;
        operation.Count(1, bytes);
        int count = Transfer(_group); _transferred += count; _passTransferred += count;
        // Totals are logged once the queue is drained, giving one report per pass.
        if (_ready.Count == 0) ReportTransfers(now);
    }
    private void ReportTransfers(float now)
    {
        if (_passTransferred > 0) DiagnosticLog.Write(_log, "SeaSalvage", _passTransferred == 1 ? "Transferred one item drop into floating cargo." : $"Transferred {_passTransferred} item drops into floating cargo.", LogLevel.Info);
        _diagnostics.Result(now, _passTransferred, _transferred, _settling.Count); _passTransferred = 0;
    }
    /// <summary>
    /// Reports any transfers made so far before the pass state is discarded.
    /// </summary>
    private void CancelPass() { if (_passTransferred > 0) ReportTransfers(_now); _scan?.Dispose(); _scan = null; _pass?.Dispose(); _pass = null; _ready.Clear(); _group.Clear(); _ids.Clear(); _visited.Clear(); }
    private System.Collections.Generic.IEnumerable<bool> Evaluate()
    {
        // Prunes observations unseen for more than 120 s, stamped later than the current time, or
        // whose ZDO is gone. Iterates a copy of the keys because entries are removed, yielding
        // every 16 entries to spread the work.
        float now = _now; _settlingKeys.Clear(); _settlingKeys.AddRange(_settling.Keys); for (int outer = 0; outer < _settlingKeys.Count; outer++) { if (outer % 16 == 0) yield return true; var id = _settlingKeys[outer]; var o = _settling[id]; if (_now - o.Seen > 120f || _now < o.Since || _world.GetZDO(id) == null) _settling.Remove(id); }
        // found is _ready itself, so Tick sees the results directly; it is cleared before
        // refilling.
        var found = _ready; found.Clear(); int prepared = 0, candidates = 0, shared = 0, players = 0, settling = 0, terrain = 0, depth = 0, invalid = 0;
        // For example, 10 ids with cursor 13 start at index 3 and visit 3..9 and then 0..2.
        int start = _ids.Count == 0 ? 0 : _scanCursor % _ids.Count;
        for (int offset = 0; offset < _ids.Count; offset++)
        {
            if (offset % 16 == 0) yield return true; now = _now;
            int index = (start + offset) % _ids.Count; var id = _ids[index]; _scanCursor = (index + 1) % _ids.Count;
            if (!_visited.Add(id)) continue; var z = _world.GetZDO(id); if (z == null || z.m_uid != id) continue;
            // Stops when the per-pass item limit is reached or 256 records are held, the same cap
            // Transfer enforces.
            if (found.Count >= _settings.MaxItemsPerPass.Value || _held.Count >= 256) break;
            if (!z.IsValid() || z.GetBool(Consumed, false) || z.GetBool(ZDOVars.s_piece, false) || !_scope.InRange(z.GetPosition(), _settings.ScanRangeMeters.Value)) continue;
            var item = Definition(z.GetPrefab()); if (item == null) continue;
            candidates++;
            var position = z.GetPosition(); long owner = z.GetOwner();
            // A record owned by another peer loses its observation, so the delay restarts once
            // ownership changes back.
            if (owner != 0 && owner != ZDOMan.GetSessionID()) { shared++; _settling.Remove(z.m_uid); continue; }
            if (Character.InInterior(position) || _scope.PlayerNear(position, 10f)) { players++; _settling.Remove(z.m_uid); continue; }
            // A height-only depth test runs before any terrain work. The payload must be 10 to
            // 262144 bytes and begin with the same leading byte that the emptied payload is
            // written with.
            if (position.y > 30f - _settings.MinimumDepthMeters.Value) { depth++; continue; } byte[] data = z.GetByteArray(ZDOVars.s_itemData); if (data == null || data.Length < 10 || data.Length > 262144 || data[0] != 110) { invalid++; continue; }
            // Any change of owner, revision or position beyond 0.1 m (squared distance 0.01)
            // restarts the observation. New entries are added only while fewer than 4096 exist,
            // but existing entries are always updated.
            if (!_settling.TryGetValue(z.m_uid, out var observation) || observation.Owner != owner || observation.Revision != z.DataRevision || (observation.Position - position).sqrMagnitude > 0.01f)
            { if (_settling.Count < 4096 || _settling.ContainsKey(z.m_uid)) _settling[z.m_uid] = new() { Owner = owner, Revision = z.DataRevision, Position = position, Since = now, Seen = now }; continue; }
            // With DelaySeconds 5, an observation from time 100 still counts as settling at time
            // 103.
            observation.Seen = now; if (now - observation.Since < _settings.DelaySeconds.Value) { settling++; continue; }
            // At most four sources reach the costly terrain and decode steps per pass; the fifth
            // rewinds the cursor to its own index so the next pass starts with it.
            if (++prepared > 4) { _scanCursor = index; break; }
            using (PerformanceStages.Measure("SeaSalvage", "depth_context"))
                if (!_scope.ContextReady() || !_terrain.Prepare(position, _scope.Context!, now)) { terrain++; continue; }
            var heightmap = Heightmap.FindHeightmap(position); if (heightmap == null || heightmap.IsLava(position)) continue;
            // Submersion is water level minus item height: water 30 and item at 26 give 4 m, which
            // must lie within the configured depth bounds.
            float liquid = Floating.GetLiquidLevel(position); float submersion = liquid - position.y;
            if (!PlayerWorldScope.Finite(liquid) || liquid <= -9999f || submersion < _settings.MinimumDepthMeters.Value || submersion > _settings.MaximumDepthMeters.Value) { depth++; continue; }
            // Decodes into a clone of the prefab's item data. IO or argument exceptions, a
            // different prefab, trailing bytes, or bit 0x40 of byte 8 being clear all reject the
            // record.
            ItemDrop.ItemData decoded; using (PerformanceStages.Measure("SeaSalvage", "item_decode", 1L, data.Length)) { decoded = item.m_itemData.Clone(); var read = new ZPackage(data); var version = (Version.Item)read.ReadByte(); int prefab; try { prefab = ItemDrop.ItemData.Load(read, decoded, version); } catch (System.IO.IOException) { invalid++; continue; } catch (System.ArgumentException) { invalid++; continue; } if (prefab != z.GetPrefab() || read.GetPos() != read.Size() || (data[8] & 0x40) == 0) continue; }
            decoded.m_dropPrefab = item.gameObject; if (decoded.m_stack <= 0 || decoded.m_stack > decoded.m_shared.m_maxStackSize || decoded.m_quality < 1 || !PlayerWorldScope.Finite(decoded.m_durability)) continue;
            // Builds the payload written to the source on transfer: the same item with a stack of
            // 0.
            var empty = decoded.Clone(); empty.m_stack = 0; var package = new ZPackage(); package.Write((byte)110); empty.Save(package);
            // Original is copied so Transfer can compare it byte for byte and restore it on
            // rollback.
            found.Add(new() { Record = z, Identity = z.m_uid, Position = position, Revision = z.DataRevision, Owner = owner, Original = (byte[])data.Clone(), Empty = package.GetArray() });
        }
        // Result is reported here when nothing was found, because TransferNext will not run and
        // report.
        _diagnostics.Scan(now, _ids.Count, candidates, shared, players, settling, terrain, depth, invalid); if (found.Count == 0) _diagnostics.Result(now, 0, _transferred, _settling.Count);
    }
    /// <summary>
    /// Returns the number of sources moved, or 0 with nothing changed when any check fails; a
    /// rejected group's records remain and can be found again by a later pass.
    /// </summary>
    private int Transfer(List<SalvageSource> group)
    {
        if (_held.Count + group.Count > 256) return 0;
        // Each record must still be the same ZDO object the evaluation saw.
        foreach (var source in group) if (_world.GetZDO(source.Identity) != source.Record || !source.Record.IsValid() || source.Record.m_uid != source.Identity) return 0;
        foreach (var source in group)
        {
            var position = source.Record.GetPosition();
            // Every evaluation condition is rechecked against current data, and one failing source
            // abandons the whole group.
            if (!_settling.TryGetValue(source.Identity, out var observation) || _now - observation.Since < _settings.DelaySeconds.Value || source.Record.DataRevision != source.Revision || source.Record.GetOwner() != source.Owner || source.Record.GetBool(Consumed, false) ||
            !source.Original.SequenceEqual(source.Record.GetByteArray(ZDOVars.s_itemData) ?? System.Array.Empty<byte>()) || (position - source.Position).sqrMagnitude > 0.01f || !_scope.Positions.Any(player => (player - position).sqrMagnitude <= _settings.ScanRangeMeters.Value * _settings.ScanRangeMeters.Value) ||
            _scope.PlayerNear(position, 10f) || Character.InInterior(position)) return 0;
            var heightmap = Heightmap.FindHeightmap(position); float liquid = Floating.GetLiquidLevel(position);
            if (heightmap == null || heightmap.IsLava(position) || !PlayerWorldScope.Finite(liquid) || liquid <= -9999f || liquid - position.y < _settings.MinimumDepthMeters.Value || liquid - position.y > _settings.MaximumDepthMeters.Value) return 0;
        }
        var first = group[0].Position; float water = Floating.GetLiquidLevel(first);
        if (!PlayerWorldScope.Finite(water) || water <= -9999f || water < first.y + _settings.MinimumDepthMeters.Value) return 0;
        // The crate spawns at the first source's XZ, half a metre above the water: water 30 gives
        // y 30.5.
        first.y = water + 0.5f; var itemData = SeaSalvageInventory.Pack(group);
        // The rollback payload is an empty 2x2 inventory, written over the crate's items before it
        // is destroyed on failure.
        var inventory = new Inventory(_container.m_name, _container.m_bkg, 2, 2); var rollback = new ZPackage(); inventory.Save(rollback);
        ZDO? cargo = null; bool handed = false;
        try
        {
            // Sources are retained and recorded as held before any write, so ownership cannot move
            // mid-transfer.
            foreach (var source in group) { _authority.Retain(source.Record); _held.Add(source.Identity); }
            cargo = NativeWorldObject.Create(_crate, first, Quaternion.identity);
            cargo.Set(ZDOVars.s_addedDefaultItems, true); cargo.Set(ZDOVars.s_items, itemData);
            // Sources are emptied and flagged before destruction, so an item is never left both in
            // the crate and on a live source.
            foreach (var source in group) { source.Record.Set(ZDOVars.s_itemData, source.Empty); source.Record.Set(Consumed, true); }
            // From here an exception propagates without rollback, because the crate already holds
            // the items and the sources are empty.
            handed = true;
            foreach (var source in group) _diagnostics.Transfer(Time.unscaledTime, source.Identity, cargo.m_uid);
            ObjectAuthority.Assign(cargo, 0L); _world.ForceSendZDO(cargo.m_uid);
            foreach (var source in group)
            {
                // Destroys the loaded instance if one exists; otherwise the ZDO is destroyed
                // directly.
                var view = ZNetScene.instance.FindInstance(source.Record);
                if (view != null) ZNetScene.instance.Destroy(view.gameObject);
                else _world.DestroyZDO(source.Record);
                _ = _settling.Remove(source.Identity);
            }
            return group.Count;
        }
        catch
        {
            if (!handed)
            {
                // On an early failure the crate's inventory is emptied before it is destroyed, and
                // each still-valid source gets its original payload back and is released.
                if (cargo?.IsValid() == true) { cargo.Set(ZDOVars.s_items, rollback.GetArray()); _world.DestroyZDO(cargo); }
                foreach (var source in group) { if (source.Record.IsValid() && source.Record.m_uid == source.Identity) { source.Record.Set(ZDOVars.s_itemData, source.Original); source.Record.Set(Consumed, false); } _authority.Release(source.Identity); _ = _held.Remove(source.Identity); }
            }
            throw;
        }
    }
    public void Dispose()
    {
        // Nested finally blocks ensure the scope and terrain context are disposed even if an
        // earlier Dispose throws.
        CancelPass();
        try
        {
            _authority.Dispose();
        }
        finally
        {
            try
            {
                _scope.Dispose();
            }
            finally
            {
                _terrain.Dispose();
                _settling.Clear();
                _held.Clear();
            }
        }
    }
}
