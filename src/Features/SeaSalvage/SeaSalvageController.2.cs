/*
 * Moves item drops resting underwater into newly created floating cargo crates. On each due pass
 * it scans the scope's records from a rotating cursor and keeps persistent item drops that are
 * free or locally owned, away from players and interiors, within the depth bounds, carrying
 * well-formed item data, and unchanged for DelaySeconds. The kept sources are grouped by
 * horizontal distance, up to SlotsPerCrate per group. Transfer then creates one crate per group,
 * writes the packed items into it, empties the sources, marks them consumed and destroys them,
 * rolling back on failure before commit. _settling carries observations from pass to pass; _held
 * tracks sources retained through _authority until their records disappear.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using UnityEngine;
using HeimKit.Features.SeaSalvage.Models;
using BepInEx.Logging;

namespace HeimKit.Features.SeaSalvage
{
    internal sealed class SeaSalvageController : System.IDisposable
    {
        private readonly SeaSalvageSettings _settings;
        private readonly ManualLogSource _log;
        private readonly SeaSalvageDiagnostics _diagnostics;
        private readonly PlayerWorldScope _scope;
        private readonly ObjectAuthority _authority;
        private readonly TerrainContext _terrain;
        private readonly GameObject _crate;
        private readonly Container _container;
        /// <summary>
        /// ZDO key that marks a record already emptied into a crate; both the scan and Transfer
        /// skip records carrying it.
        /// </summary>
        private readonly static int Consumed = "heimkit_seasalvage_consumed".GetStableHashCode();
        /// <summary>
        /// Index where the next pass resumes, so a large scope is covered over several passes.
        /// </summary>
        private int _scanCursor;
        /// <summary>
        /// Running total of transferred drops since construction, passed to diagnostics.
        /// </summary>
        private long _transferred;
        /// <summary>
        /// Owner, data revision, position and first/last-seen times per drop; any change restarts
        /// the settling delay.
        /// </summary>
        private readonly Dictionary<ZDOID, SettlingObservation> _settling = new Dictionary<ZDOID, SettlingObservation>();
        private readonly PrefabCatalog<ItemDrop> _definitions = PrefabRegistry.Current.Catalog<ItemDrop>("SeaSalvageController._definitions");
        private readonly ZDOMan _world = ZDOMan.instance;
        private readonly List<ZDOID> _remove = new List<ZDOID>();
        private readonly List<SalvageSource> _ready = new List<SalvageSource>();
        private readonly List<SalvageSource> _group = new List<SalvageSource>();
        /// <summary>
        /// Sources retained in Transfer; each is released only once its ZDO no longer exists, or on
        /// rollback. The scan stops gathering when 256 are held.
        /// </summary>
        private readonly HashSet<ZDOID> _held = new HashSet<ZDOID>();

        public SeaSalvageController(SeaSalvage module, SeaSalvageSettings settings, ManualLogSource log, PlayerServices players, string directory)
        {
            _settings = settings;
            _log = log;
            _scope = WorldObjectProvider.Current.CreateScope("SeaSalvage");
            _diagnostics = new SeaSalvageDiagnostics(log, settings.DebugLogging);
            // Equal bounds are rejected too; for example a minimum of 5 and a maximum of 5 throws.
            if (settings.MinimumDepthMeters.Value >= settings.MaximumDepthMeters.Value)
                throw new InvalidOperationException("SeaSalvage depth bounds must be ordered.");
            _crate = PrefabRegistry.Current.Prefab("CargoCrate");
            _container = PrefabRegistry.Component<Container>(_crate);
            // Requires a 2x2, floating, persistent crate with no default drops, so its four slots
            // hold only what Pack writes.
            if (_crate == null || _container == null ||
                _container.m_width != 2 || _container.m_height != 2 ||
                PrefabRegistry.Component<Floating>(_crate) == null ||
                PrefabRegistry.Component<ZNetView>(_crate)?.m_persistent != true ||
                _container.m_defaultItems.m_drops.Count != 0)
            {
                throw new InvalidOperationException("Native floating four-slot CargoCrate is unavailable.");
            }
            _terrain = new();
            try { _authority = new(ex => module.Fail(ex), log, players.Presence, false, Array.Empty<string>()); }
            catch { _terrain.Dispose(); throw; }
            try { _scope.Index(z => Definition(z.GetPrefab()) != null); }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Rejected prefabs are cached as null, so they are not looked up again; the cache stops
        /// growing at 4096 entries, after which uncached hashes are evaluated on each call.
        /// </summary>
        private ItemDrop Definition(int hash)
        {
            if (_definitions.TryGetValue(hash, out ItemDrop cached))
                return cached;
            GameObject p = PrefabRegistry.Current.Prefab(hash);
            ItemDrop item = PrefabRegistry.Component<ItemDrop>(p);
            // Only persistent, non-floating ItemDrop prefabs are accepted, excluding fish,
            // characters, pieces, containers and tombstones; a prefab with no ItemDrop yields null
            // anyway.
            if (p == null || PrefabRegistry.Component<ZNetView>(p)?.m_persistent != true || PrefabRegistry.Component<Floating>(p) != null ||
                PrefabRegistry.Component<Fish>(p) != null || PrefabRegistry.Component<Character>(p) != null ||
                PrefabRegistry.Component<Piece>(p) != null || PrefabRegistry.Component<Container>(p) != null ||
                PrefabRegistry.Component<TombStone>(p) != null)
            {
                item = null;
            }
            if (_definitions.Count < 4096) _definitions[hash] = item;
            return item;
        }

        public void Tick(float now)
        {
            // Gated per controller instance by the scheduler, so a pass runs at most once every
            // IntervalSeconds.
            if (!ModuleScheduler.Current.Due(this, "processing", now, _settings.IntervalSeconds.Value)) return;
            using IDisposable instrumentation = _diagnostics.OptionalEnabled ? _diagnostics.Measure(now, () => _scope.Records.Count) : null;
            _remove.Clear();
            // Stale ids are collected first and removed afterwards, because _held cannot change
            // while it is being enumerated.
            foreach (ZDOID id in _held)
                if (_world.GetZDO(id) == null) _remove.Add(id);
            foreach (ZDOID id in _remove) { _authority.Release(id); _held.Remove(id); }
            if (!_scope.Refresh(_settings.ScanRangeMeters.Value))
            {
                // When the scope cannot refresh, all settling observations are dropped, so every
                // drop must settle again from the start.
                _settling.Clear();
                _terrain.Clear();
                return;
            }
            _remove.Clear();
            foreach (var pair in _settling)
                if (now - pair.Value.Seen > 120 || now < pair.Value.Since || _world.GetZDO(pair.Key) == null)
                    _remove.Add(pair.Key);
            foreach (ZDOID id in _remove) _settling.Remove(id);

            List<SalvageSource> groups = _ready;
            groups.Clear();
            int materialized = 0, candidates = 0, outside = 0, active = 0, settling = 0, unsafeState = 0, closed = 0, invalidData = 0;
            // For example, with 10 records and a cursor of 13, the scan visits 3 through 9, then 0
            // through 2.
            int start = _scope.Records.Count == 0 ? 0 : _scanCursor % _scope.Records.Count;
            for (int offset = 0; offset < _scope.Records.Count; offset++)
            {
                int i = (start + offset) % _scope.Records.Count;
                ZDO z = _scope.Records[i];
                // The cursor moves past each visited record, so a break leaves the next pass
                // starting after the last one seen.
                _scanCursor = (i + 1) % _scope.Records.Count;
                if (groups.Count >= _settings.MaxItemsPerPass.Value || _held.Count >= 256) break;
                if (!z.IsValid() || z.GetBool(Consumed, false) || z.GetBool(ZDOVars.s_piece, false) ||
                    !_scope.InRange(z.GetPosition(), _settings.ScanRangeMeters.Value))
                {
                    continue;
                }
                ItemDrop handle = Definition(z.GetPrefab());
                if (handle == null) continue;
                candidates++;
                Vector3 z0 = z.GetPosition();
                long siblingOwner = z.GetOwner();
                // A drop owned by another session is left alone, and its observation is discarded
                // so it must settle anew.
                if (siblingOwner != 0 && siblingOwner != ZDOMan.GetSessionID()) { unsafeState++; _settling.Remove(z.m_uid); continue; }
                if (Character.InInterior(z0) || _scope.PlayerNear(z0, 10f)) { active++; _settling.Remove(z.m_uid); continue; }
                // Quick height filter that runs before the liquid query; for example, with a
                // minimum depth of 2, any y above 28 is skipped.
                if (z0.y > 30f - _settings.MinimumDepthMeters.Value) { outside++; continue; }
                byte[] raw = z.GetByteArray(ZDOVars.s_itemData, (byte[])null);
                // Rejects missing data, data shorter than 10 bytes or longer than 262144 bytes,
                // and data whose first byte is not 110, the same byte written at 307.
                if (raw == null || raw.Length < 10 || raw.Length > 262144 || raw[0] != 110) { invalidData++; continue; }
                // A new drop, or one whose owner, revision or position changed (more than 0.1 m,
                // since 0.01 is squared), restarts its timer and is not transferred this pass.
                if (!_settling.TryGetValue(z.m_uid, out SettlingObservation observation) ||
                    observation.Owner != siblingOwner ||
                    observation.Revision != z.DataRevision ||
                    (observation.Position - z0).sqrMagnitude > 0.01f)
                {
                    // New drops are tracked only while fewer than 4096 are held; existing entries
                    // are always refreshed.
                    if (_settling.Count < 4096 || _settling.ContainsKey(z.m_uid))
                        _settling[z.m_uid] = new SettlingObservation { Owner = siblingOwner, Revision = z.DataRevision, Position = z0, Since = now, Seen = now };
                    continue;
                }
                observation.Seen = now;
                if (now - observation.Since < _settings.DelaySeconds.Value) { settling++; continue; }
                // At most four candidates per pass reach the terrain and water checks; the fifth
                // stops the scan and keeps the cursor on itself, so it comes first next pass.
                if (++materialized > 4) { _scanCursor = i; break; }
                if (!_scope.ContextReady() || !_terrain.Prepare(z0, _scope.Context, now, 12)) { closed++; continue; }

                Heightmap h = Heightmap.FindHeightmap(z0);
                // Drops with no heightmap or inside lava are skipped without being counted.
                if (h == null || h.IsLava(z0, 0.6f)) continue;
                float level = Floating.GetLiquidLevel(z0, 0f, LiquidType.Water);
                // Depth is the water level minus the drop's height; for example, level 30 and y 22
                // give 8, which is kept only if within the minimum and maximum.
                float depth = level - z0.y;
                if (!PlayerWorldScope.Finite(level) || level <= -9999f || depth < _settings.MinimumDepthMeters.Value || depth > _settings.MaximumDepthMeters.Value) { outside++; continue; }

                ItemDrop.ItemData source = handle.m_itemData.Clone();
                ZPackage package = new ZPackage(raw);
                Version.Item version = (Version.Item)package.ReadByte();
                int prefab;
                // Decodes the stored bytes onto a clone of the prefab's item; a decode error
                // counts as invalid data.
                try { prefab = ItemDrop.ItemData.Load(package, source, version); }
                catch (IOException) { invalidData++; continue; }
                catch (ArgumentException) { invalidData++; continue; }
                // The decoded prefab must match the record, every byte must be consumed, and bit
                // 64 of byte 8 must be set.
                if (prefab != z.GetPrefab() || package.GetPos() != package.Size() || (raw[8] & 64) == 0) continue;
                source.m_dropPrefab = handle.gameObject;
                if (source.m_stack <= 0 || source.m_stack > source.m_shared.m_maxStackSize ||
                    source.m_quality < 1 || !PlayerWorldScope.Finite(source.m_durability))
                    continue;
                // Prebuilds replacement data for the same item with a stack of 0, written into the
                // source at commit.
                ItemDrop.ItemData emptySource = source.Clone(); emptySource.m_stack = 0;
                ZPackage empty = new ZPackage(); empty.Write((byte)110); emptySource.Save(empty);
                // The original bytes are copied, so Transfer can compare them with the current
                // data and restore them on rollback.
                groups.Add(new SalvageSource { Record = z, Identity = z.m_uid, Position = z0, Revision = z.DataRevision, Owner = siblingOwner, Original = (byte[])raw.Clone(), Empty = empty.GetArray() });
            }

            int transferred = 0;
            // Groups greedily; for example, with sources A(0,0), B(3,0) and C(10,0), radius 5 and
            // 4 slots, the crates are {A,B} and {C}. A radius of 0 gives one source per crate.
            while (groups.Count > 0)
            {
                SalvageSource primary = groups[0];
                groups.RemoveAt(0);
                List<SalvageSource> owned = _group;
                owned.Clear();
                owned.Add(primary);
                if (_settings.GroupRadiusMeters.Value > 0)
                {
                    for (int i = 0; i < groups.Count && owned.Count < _settings.SlotsPerCrate.Value;)
                    {
                        if (Utils.DistanceXZ(primary.Position, groups[i].Position) <= _settings.GroupRadiusMeters.Value) { owned.Add(groups[i]); groups.RemoveAt(i); }
                        else i++;
                    }
                }
                // A stale group returns 0 without throwing; exceptions from Transfer propagate out
                // of Tick.
                transferred += Transfer(owned);
            }
            _transferred += transferred;
            _diagnostics.Scan(now, _scope.Records.Count, candidates, unsafeState, active, settling, closed, outside, invalidData);
            if (transferred > 0)
                DiagnosticLog.Write(_log, nameof(SeaSalvage), transferred == 1
                    ? "Transferred one item drop into floating cargo."
                    : "Transferred " + transferred + " item drops into floating cargo.", LogLevel.Info);
            _diagnostics.Result(now, transferred, _transferred, _settling.Count);
        }

        /// <summary>
        /// Every source is revalidated first, and any change aborts the whole group with 0, so no
        /// crate is ever built from part of a group.
        /// </summary>
        private int Transfer(List<SalvageSource> group)
        {
            foreach (SalvageSource s in group)
            {
                if (!s.Record.IsValid() || s.Record.m_uid != s.Identity ||
                    s.Record.DataRevision != s.Revision || s.Record.GetOwner() != s.Owner ||
                    s.Record.GetBool(Consumed, false))
                {
                    return 0;
                }
                byte[] current = s.Record.GetByteArray(ZDOVars.s_itemData, (byte[])null) ?? System.Array.Empty<byte>();
                if (!s.Original.AsSpan().SequenceEqual(current) || _scope.PlayerNear(s.Position, 10f))
                    return 0;
            }
            Vector3 plane = group[0].Position;
            float level = Floating.GetLiquidLevel(plane, 0f, LiquidType.Water);
            // The first source must lie at least MinimumDepth below the water level at its
            // position.
            if (!PlayerWorldScope.Finite(level) || level <= -9999f || level < plane.y + _settings.MinimumDepthMeters.Value)
                return 0;
            // The crate spawns above the first source's XZ position, 0.5 above the water.
            plane.y = level + 0.5f;
            byte[] payload = SeaSalvageInventory.Pack(group);
            Inventory probe = new Inventory(_container.m_name, _container.m_bkg, 2, 2);
            // Serialized empty 2x2 inventory, used on rollback to clear the crate before
            // destroying it.
            var package = new ZPackage(); probe.Save(package);
            ZDO container = null;
            // Becomes true only once every source is emptied and marked consumed; after that an
            // exception is rethrown without rollback, because the crate already holds the items.
            bool committed = false;

            try
            {
                foreach (SalvageSource source in group)
                {
                    // Each source is retained before any write and remembered in _held, so it is
                    // released only after its ZDO is gone.
                    _authority.Retain(source.Record);
                    _held.Add(source.Identity);
                }
                container = global::HeimKit.Core.World.NativeWorldObject.Create(_crate, plane, Quaternion.identity);
                container.Set(ZDOVars.s_addedDefaultItems, true);
                container.Set(ZDOVars.s_items, payload);
                foreach (SalvageSource source in group)
                {
                    source.Record.Set(ZDOVars.s_itemData, source.Empty);
                    source.Record.Set(Consumed, true);
                }
                committed = true;
                foreach (SalvageSource source in group)
                    _diagnostics.Transfer(Time.unscaledTime, source.Identity, container.m_uid);
                ObjectAuthority.Assign(container, 0L);
                _world.ForceSendZDO(container.m_uid);
                foreach (SalvageSource source in group)
                {
                    // A live instance is destroyed through the scene so its GameObject goes too;
                    // otherwise only the ZDO is destroyed.
                    ZNetView instance = ZNetScene.instance.FindInstance(source.Record);
                    if (instance != null) ZNetScene.instance.Destroy(instance.gameObject);
                    else _world.DestroyZDO(source.Record);
                    _settling.Remove(source.Identity);
                }
                return group.Count;
            }
            catch
            {
                if (!committed)
                {
                    // Rollback empties the crate before destroying it, restores original data and
                    // Consumed=false on sources that are still the same record, and releases every
                    // retained source.
                    if (container != null && container.IsValid())
                    {
                        container.Set(ZDOVars.s_items, package.GetArray());
                        _world.DestroyZDO(container);
                    }
                    foreach (SalvageSource source in group)
                    {
                        if (source.Record.IsValid() && source.Record.m_uid == source.Identity)
                        {
                            source.Record.Set(ZDOVars.s_itemData, source.Original);
                            source.Record.Set(Consumed, false);
                        }
                        _authority.Release(source.Identity);
                        _held.Remove(source.Identity);
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Nested finally blocks run each disposal step even if an earlier one throws: authority,
        /// then scope, then terrain and the tracking collections.
        /// </summary>
        public void Dispose()
        {
            try { _authority.Dispose(); }
            finally
            {
                try { _scope.Dispose(); }
                finally
                {
                    _terrain.Dispose();
                    _settling.Clear();
                    _held.Clear();
                }
            }
        }
    }
}
