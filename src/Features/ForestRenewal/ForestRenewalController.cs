/*
 * Turns native tree stumps near observed players back into matching saplings, keeping every
 * decision in a ledger saved to disk. Stumps enter the ledger in two ways: through the world's
 * destroy callback, when a stump is removed, and through a per-tick scan of scoped records, when a
 * stump is still standing. Each record then waits for its delay and passes a chance roll. On each
 * scheduled tick the controller refreshes the player scope, indexes new stumps and finishes any
 * staged placement. Otherwise it stages one due record after checking structures, terrain, nearby
 * plants, cooldown and water. Ledger writes run asynchronously and are tracked by revision
 * numbers, and the readiness check for a staged commit is given the last revision known to be
 * written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.ForestRenewal
{
    /// <summary>
    /// Owns the ledger, the world hook, the scope and the terrain and replacement helpers; Dispose
    /// releases all of them and must run once the module stops.
    /// </summary>
    internal sealed class ForestRenewalController : IDisposable
    {
        /// <summary>
        /// Record states. Pending and StandingPosted both count as pending work. StandingPosted
        /// means the record was registered while its stump still stood, and it drops back to
        /// Pending if that stump is later destroyed.
        /// </summary>
        private const byte StatePending = 0;
        private const byte StateSkipped = 1;
        private const byte StatePlanted = 2;
        private const byte StateStandingPosted = 3;

        private readonly ForestRenewal _module;
        private readonly ForestRenewalSettings _settings;
        private readonly ManualLogSource _log;
        private readonly ForestRenewalDiagnostics _diagnostics;
        private readonly PlayerWorldScope _scope;
        /// <summary>
        /// Captured once so that Destroyed can ignore callbacks arriving after ZDOMan.instance has
        /// been replaced by another world.
        /// </summary>
        private readonly ZDOMan _world = ZDOMan.instance;
        private readonly ForestRenewalStore _store;
        private readonly TerrainContext _terrain;
        private readonly ForestRenewalStructures _structures = new ForestRenewalStructures();
        private readonly ForestRenewalReplacement _replacement;
        /// <summary>
        /// Keyed by the stable hash of the sapling name, giving the sapling prefab to plant.
        /// </summary>
        private readonly PrefabCatalog<GameObject> _saplings = PrefabRegistry.Current.Catalog<GameObject>("ForestRenewalController._saplings");
        /// <summary>
        /// Maps a stump prefab hash to the sapling hash that regrows it; a ZDO counts as a
        /// renewable stump only if its prefab is a key here.
        /// </summary>
        private readonly PrefabCatalog<int> _mappings = PrefabRegistry.Current.Catalog<int>("ForestRenewalController._mappings");
        /// <summary>
        /// Records currently in a pending state; each tick scans it to find the due ones.
        /// </summary>
        private readonly HashSet<Models.RenewalRecord> _pending = new HashSet<Models.RenewalRecord>();
        /// <summary>
        /// Buffer reused every tick, so collecting due records does not allocate a new list.
        /// </summary>
        private readonly List<Models.RenewalRecord> _due = new List<Models.RenewalRecord>();
        /// <summary>
        /// Planted records bucketed by 5 m grid cell (see CooldownCell), which lets CoolingDown
        /// look only at nearby plantings.
        /// </summary>
        private readonly Dictionary<(int X, int Z), HashSet<Models.RenewalRecord>> _cooldowns = new Dictionary<(int X, int Z), HashSet<Models.RenewalRecord>>();
        /// <summary>
        /// Cache of prefab lookups by hash, shared by ContextKnown and Excluded.
        /// </summary>
        private readonly PrefabCatalog<(GameObject Prefab, Plant Plant, bool Tree)> _vegetation = PrefabRegistry.Current.Catalog<(GameObject Prefab, Plant Plant, bool Tree)>("ForestRenewalController._vegetation");
        private long _placed;
        /// <summary>
        /// Round-robin position into the due list, so one record that keeps failing cannot starve
        /// the others.
        /// </summary>
        private int _pendingCursor;
        /// <summary>
        /// Number of records in a pending state; together with a staged placement it is compared
        /// against MaxPending.
        /// </summary>
        private int _pendingCount;
        /// <summary>
        /// Stumps registered by Destroyed since the last tick; capped at 32 and reset at the start
        /// of each processing tick.
        /// </summary>
        private int _destroyedIntake;
        private bool _disposed;
        private bool _capacityWarning;
        private bool _dirty;
        /// <summary>
        /// _revision rises on every ledger change. _writingRevision is the value captured when a
        /// write starts, and _durableRevision becomes that value once the write completes.
        /// </summary>
        private long _revision;
        private long _writingRevision;
        private long _durableRevision;
        private Task<double> _write;
        private Models.RenewalPlacement _placement;
        /// <summary>
        /// Time of the last scope refresh that succeeded. It starts far in the past, so destroy
        /// events are ignored until the first such refresh.
        /// </summary>
        private float _scopeAt = -1000f;

        /// <summary>While held, no new standing stump is registered and no due record is staged; a staged placement and a ledger write still finish.</summary>
        internal bool HoldNewWork { get; set; }
        /// <summary>Idle when no placement is staged and no ledger write is in flight.</summary>
        internal bool Idle => _placement == null && _write == null;

        public ForestRenewalController(ForestRenewal module, ForestRenewalSettings settings, ManualLogSource log, PlayerServices players, string directory)
        {
            _module = module;
            _settings = settings;
            _log = log;
            _diagnostics = new ForestRenewalDiagnostics(log, settings.DebugLogging);
            _scope = WorldObjectProvider.Current.CreateScope(nameof(ForestRenewal));
            // Native sapling prefabs eligible for renewal. A name is used only if it resolves to a
            // persistent plant whose grown trees all leave destructible stumps.
            string[] names = { "Beech_Sapling", "Birch_Sapling", "Oak_Sapling", "FirTree_Sapling", "PineTree_Sapling", "FirTree_big_Sapling" };
            foreach (string name in names)
            {
                GameObject prefab = PrefabRegistry.Current.Prefab(name);
                Plant plant = PrefabRegistry.Component<Plant>(prefab);
                if (plant == null) continue;
                ZNetView view = PrefabRegistry.Component<ZNetView>(prefab);
                if (view?.m_persistent != true) continue;
                // Every grown prefab must yield a stump; if any tree lacks a TreeBase stump or the
                // stump lacks a Destructible, the whole sapling is skipped.
                GameObject[] stumps = plant.m_grownPrefabs.Select(p => PrefabRegistry.Component<TreeBase>(p)?.m_stubPrefab).ToArray();
                if (stumps.Length == 0 || stumps.Any(s => s == null || PrefabRegistry.Component<Destructible>(s) == null)) continue;
                int sapling = name.GetStableHashCode();
                _saplings.Add(sapling, prefab);
                // Two saplings claiming the same stump prefab would make renewal ambiguous, so
                // construction fails instead of choosing one.
                foreach (GameObject tree in stumps.Distinct())
                {
                    int hash = tree.name.GetStableHashCode();
                    if (_mappings.TryGetValue(hash, out int previous) && previous != sapling)
                    {
                        throw new InvalidOperationException("Ambiguous native tree-to-sapling mapping.");
                    }
                    _mappings[hash] = sapling;
                }
            }
            if (_mappings.Count == 0) throw new InvalidOperationException("No supported native saplings are available.");
            _store = new ForestRenewalStore(directory, ZNet.instance.GetWorldUID());
            // Pending count and planted-cooldown index are rebuilt from the loaded ledger, because
            // they are not stored in it.
            _pendingCount = _store.Records.Values.Count(Pending);
            foreach (Models.RenewalRecord record in _store.Records.Values)
            {
                if (Pending(record)) _pending.Add(record);
                if (record.State == StatePlanted) IndexCooldown(record, true);
            }
            _terrain = new TerrainContext();
            // Dispose is not yet safe to call here, so only the terrain context built so far is
            // released if the replacement helper fails.
            try { _replacement = new ForestRenewalReplacement(module.Fail, log, players.Presence); }
            catch { _terrain.Dispose(); throw; }
            // The hook is attached before indexing; if indexing throws, Dispose detaches it and
            // releases every helper.
            _world.m_onZDODestroyed += Destroyed;
            try { _scope.Index(z => _mappings.ContainsKey(z.GetPrefab())); }
            catch { Dispose(); throw; }
        }

        /// <summary>Registers a renewal for a native stump removed near an observed player.</summary>
        private void Destroyed(ZDO source)
        {
            // Ignores callbacks after disposal, while the module is inactive, or from a world
            // other than the captured one.
            if (_disposed || !_module.IsActive || !ReferenceEquals(_world, ZDOMan.instance)) return;
            try
            {
                if (!_mappings.TryGetValue(source.GetPrefab(), out int sapling)) return;
                // A known stump is never registered twice. If it is the stump of the staged
                // placement, the placement forgets it and a retry restores the record as Pending
                // instead of StandingPosted.
                if (_store.Records.TryGetValue(source.m_uid, out Models.RenewalRecord existing))
                {
                    if (_placement?.Decision == existing && ReferenceEquals(_placement.Stump, source))
                    {
                        _placement.Stump = null;
                        _placement.PendingState = StatePending;
                    }
                    if (existing.State == StateStandingPosted)
                    {
                        // Only the state changes; both states count as pending, so the set and the
                        // count stay the same.
                        existing.State = StatePending;
                        MarkDirty();
                    }
                    return;
                }
                // Accepts destroy events only within two processing intervals of the last
                // successful refresh; with a 5 s interval a stump destroyed 11 s after that
                // refresh is ignored.
                if (Time.unscaledTime - _scopeAt > 2f * _settings.IntervalSeconds.Value) return;
                Vector3 point = source.GetPosition();
                if (!PlayerWorldScope.Finite(point) || Character.InInterior(point) || !NearObservedPlayer(point)) return;
                // Registered with standing=false, so a passing roll yields Pending. The per-tick
                // cap of 32 bounds ledger growth from mass destruction.
                if (_destroyedIntake < 32 && Register(source, sapling, false))
                {
                    _destroyedIntake++;
                    MarkDirty();
                }
            }
            catch (Exception exception) { _module.Fail(exception); }
        }

        private bool NearObservedPlayer(Vector3 position)
        {
            // Compares squared distances to avoid square roots; a 40 m range becomes 1600.
            float range = _settings.ScanRangeMeters.Value * _settings.ScanRangeMeters.Value;
            foreach (Vector3 player in _scope.Positions)
            {
                if ((player - position).sqrMagnitude <= range) return true;
            }
            return false;
        }

        public void Tick(float now)
        {
            if (!ModuleScheduler.Current.Due(this, "processing", now, _settings.IntervalSeconds.Value)) return;
            using (_diagnostics.OptionalEnabled ? _diagnostics.Measure(now, () => _scope.Records.Count) : null)
            {
            // Collects a finished ledger write first, so the commit check later in this tick sees
            // the newest durable revision.
            PollSave(now);
            _destroyedIntake = 0;
            long refreshStart = _diagnostics.BeginStage();
            bool extended;
            try { extended = _scope.Refresh(_settings.ScanRangeMeters.Value); }
            finally { _diagnostics.EndStage(now, "scope_refresh", refreshStart); }
            // Without an extended scope, destroy intake is shut off and cached terrain is dropped,
            // but changes already made are still flushed.
            if (!extended) { _scopeAt = -1000f; _terrain.Clear(); Flush(); return; }
            _scopeAt = now;
            long ticks = ZNet.instance.GetTime().Ticks;
            int placedThisTick = 0;
            int placementAttempts = 0;
            int indexed = 0;
            // Registers up to 32 standing stumps per tick. It stops early when Register refuses at
            // capacity or when new work is held.
            foreach (ZDO zdo in _scope.Records)
            {
                if (HoldNewWork) break;
                if (!zdo.IsValid()) continue;
                if (!_mappings.TryGetValue(zdo.GetPrefab(), out int sapling)) continue;
                if (_store.Records.ContainsKey(zdo.m_uid)) continue;
                if (!_scope.InRange(zdo.GetPosition(), _settings.ScanRangeMeters.Value) || Character.InInterior(zdo.GetPosition())) continue;
                if (!Register(zdo, sapling, true)) break;
                if (++indexed >= 32) break;
            }
            if (indexed > 0) MarkDirty();
            // While a placement is staged, no other record is staged in this tick, even if the
            // commit succeeds below.
            bool committing = _placement != null;
            if (committing)
            {
                placedThisTick += CompletePlacement(now, ticks);
            }
            var due = _due;
            due.Clear();
            if (!committing && !HoldNewWork) foreach (Models.RenewalRecord record in _pending) if (record.DueTicks <= ticks) due.Add(record);
            // Continues from where the last tick stopped: a cursor of 7 with 5 due records starts
            // at index 2.
            int start = due.Count == 0 ? 0 : _pendingCursor % due.Count;
            for (int attempt = 0; !committing && attempt < due.Count; attempt++)
            {
                int index = (start + attempt) % due.Count;
                Models.RenewalRecord record = due[index];
                _pendingCursor = (index + 1) % due.Count;
                if (!_scope.InRange(record.Position, _settings.ScanRangeMeters.Value)) continue;
                ZDO stump = _world.GetZDO(record.Source);
                // A standing-posted record whose stump is gone waits for the destroy callback to
                // turn it into Pending. A stump that changed prefab or moved more than 0.1 m (0.01
                // squared) is also passed over.
                if (record.State == StateStandingPosted && stump == null) continue;
                if (stump != null && (!stump.IsValid() || !_mappings.TryGetValue(stump.GetPrefab(), out int sapling) || sapling != record.Sapling || (stump.GetPosition() - record.Position).sqrMagnitude > .01f)) continue;
                // Only one record per tick reaches the expensive checks. The second candidate
                // found becomes the cursor, so it is tried first next tick.
                if (++placementAttempts > 1) { _pendingCursor = index; break; }
                if (!_saplings.TryGetValue(record.Sapling, out GameObject prefab)) { Consume(record, ticks, StateSkipped); continue; }
                // An unknown structure context leaves the record pending, to be tried again later;
                // only a confirmed block skips it.
                if (!StructureKnown(record, now, out bool blocked)) continue;
                if (blocked) { _diagnostics.Decision(now, record.Source, "structure_buffer", null, null); Consume(record, ticks, StateSkipped); continue; }
                if (!PrepareTerrain(record.Position, now)) continue;
                if (!ContextKnown(record, prefab)) continue;
                if (Excluded(record, ticks, prefab)) { _diagnostics.Decision(now, record.Source, "plant_tree_terrain_or_cooldown", null, null); Consume(record, ticks, StateSkipped); continue; }
                Vector3 plantPosition = record.Position;
                if (!ZoneSystem.instance.GetGroundHeight(plantPosition, out float groundY) || !PlayerWorldScope.Finite(groundY)) continue;
                plantPosition.y = groundY;
                // Ground under water or another liquid is skipped for good rather than retried.
                if (Floating.GetLiquidLevel(plantPosition, 0f, LiquidType.All) > plantPosition.y) { Consume(record, ticks, StateSkipped); continue; }
                // The record is consumed as Planted before the world changes, and its prior state
                // and decision time are kept so RetryPlacement can undo this. RequiredRevision is
                // read after Consume has raised _revision, so it names the revision that contains
                // the Planted state.
                var stateBeforeGeneration = record.State;
                var decisionBeforeGeneration = record.DecisionTicks;
                Consume(record, ticks, StatePlanted);
                _placement = new Models.RenewalPlacement { Decision = record, Stump = stump, Prefab = prefab, Position = plantPosition, RequiredRevision = _revision, Created = now, PendingState = stateBeforeGeneration, PreviousDecisionTicks = decisionBeforeGeneration };
                break;
            }
            Flush();
            if (placedThisTick > 0) DiagnosticLog.Write(_log, nameof(ForestRenewal), placedThisTick == 1 ? "Placed one tree sapling." : $"Placed {placedThisTick} tree saplings.", LogLevel.Info);
            // The capacity warning is re-armed only when both the ledger size and pending work are
            // below their limits again.
            if (_capacityWarning && _store.Records.Count < ForestRenewalStore.Capacity && PendingWork < _settings.MaxPending.Value)
            {
                _capacityWarning = false;
                DiagnosticLog.Write(_log, nameof(ForestRenewal), "Pending renewal capacity is available again.", LogLevel.Info);
            }
            _diagnostics.Result(now, placedThisTick, _placed, PendingWork);
            }
        }

        private static bool Pending(Models.RenewalRecord record) => record.State == StatePending || record.State == StateStandingPosted;
        /// <summary>
        /// A staged placement still counts as work, because Consume has already taken its record
        /// out of the pending states.
        /// </summary>
        private int PendingWork => _pendingCount + (_placement == null ? 0 : 1);

        private bool Register(ZDO source, int sapling, bool standing)
        {
            // Refuses when the ledger is full or pending work has reached MaxPending; the warning
            // is logged once until capacity returns.
            if (_store.Records.Count >= ForestRenewalStore.Capacity || PendingWork >= _settings.MaxPending.Value)
            {
                if (!_capacityWarning)
                {
                    _capacityWarning = true;
                    DiagnosticLog.Write(_log, nameof(ForestRenewal), "Renewal ledger capacity reached; new stumps will be skipped.", LogLevel.Warning);
                }
                return false;
            }
            // Due time is game time plus the delay; a 600 s delay adds 6,000,000,000 ticks
            // (10,000,000 per second).
            long now = ZNet.instance.GetTime().Ticks;
            Models.RenewalRecord record = new Models.RenewalRecord
            {
                Source = source.m_uid,
                Position = source.GetPosition(),
                Sapling = sapling,
                DueTicks = now + TimeSpan.FromSeconds(_settings.DelaySeconds.Value).Ticks,
                DecisionTicks = now,
                State = UnityEngine.Random.Range(0, 100) < _settings.ChancePercent.Value
                    ? (standing ? StateStandingPosted : StatePending)
                    : StateSkipped
            };
            // Dictionary.Add throws on a duplicate key; both callers check the ledger for the uid
            // first.
            _store.Records.Add(record.Source, record);
            if (Pending(record))
            {
                _pendingCount++;
                _pending.Add(record);
            }
            return true;
        }

        private void MarkDirty()
        {
            _dirty = true;
            _revision++;
        }

        private void Flush()
        {
            // Only one write is in flight at a time. Changes made while it runs set _dirty again
            // and are written on a later tick.
            if (!_dirty || _write != null) return;
            _writingRevision = _revision;
            long start = _diagnostics.BeginStage();
            try
            {
                _write = _store.SaveAsync();
                _dirty = false;
            }
            finally { _diagnostics.EndStage(Time.unscaledTime, "ledger_snapshot", start); }
        }

        private void PollSave(float now)
        {
            // GetResult rethrows the exception of a faulted write into the tick.
            if (_write == null || !_write.IsCompleted) return;
            var write = _write;
            _write = null;
            double milliseconds = write.GetAwaiter().GetResult();
            _durableRevision = _writingRevision;
            _diagnostics.LedgerWrite(now, milliseconds);
        }

        /// <summary>
        /// Keeps the cooldown index, the pending set and the pending count in step with one state
        /// change, and stamps the decision time that CoolingDown measures its cooldown from.
        /// </summary>
        private void Consume(Models.RenewalRecord record, long ticks, byte state)
        {
            bool wasPending = Pending(record);
            if (record.State == StatePlanted) IndexCooldown(record, false);
            record.State = state;
            if (record.State == StatePlanted) IndexCooldown(record, true);
            if (Pending(record)) _pending.Add(record); else _pending.Remove(record);
            if (wasPending && !Pending(record)) _pendingCount--; else if (!wasPending && Pending(record)) _pendingCount++;
            record.DecisionTicks = ticks;
            MarkDirty();
        }

        private int CompletePlacement(float now, long ticks)
        {
            var placement = _placement;
            var record = placement.Decision;
            // A placement staged more than 60 s ago is rolled back to pending instead of being
            // kept waiting.
            if (now - placement.Created > 60)
            {
                RetryPlacement(now, "placement_context_retry");
                return 0;
            }
            if (!ForestRenewalCommitRules.Ready(placement, _durableRevision) || !_scope.InRange(record.Position, _settings.ScanRangeMeters.Value)) return 0;
            ZDO stump = _world.GetZDO(record.Source);
            // The stump found now must be the same object that was staged, still valid, with the
            // same uid and mapped sapling, and within 0.1 m of the recorded position; otherwise
            // the record goes back to pending.
            if (!ReferenceEquals(stump, placement.Stump) || (stump != null && (!stump.IsValid() || stump.m_uid != record.Source || !_mappings.TryGetValue(stump.GetPrefab(), out int sapling) || sapling != record.Sapling || (stump.GetPosition() - record.Position).sqrMagnitude > .01f)))
            {
                RetryPlacement(now, "placement_source_retry");
                return 0;
            }
            // The checks from staging are repeated because the surroundings may have changed while
            // the ledger write was pending.
            if (!StructureKnown(record, now, out bool blocked)) return 0;
            if (blocked)
            {
                _diagnostics.Decision(now, record.Source, "placement_structure_buffer", null, null);
                Consume(record, ticks, StateSkipped);
                _placement = null;
                return 0;
            }
            if (!PrepareTerrain(record.Position, now) || !ContextKnown(record, placement.Prefab))
            {
                return 0;
            }
            if (Excluded(record, ticks, placement.Prefab))
            {
                _diagnostics.Decision(now, record.Source, "placement_exclusion_changed", null, null);
                Consume(record, ticks, StateSkipped);
                _placement = null;
                return 0;
            }
            Vector3 position = placement.Position;
            if (!ZoneSystem.instance.GetGroundHeight(position, out float y) || !PlayerWorldScope.Finite(y)) return 0;
            position.y = y;
            if (Floating.GetLiquidLevel(position, 0f, LiquidType.All) > position.y)
            {
                _diagnostics.Decision(now, record.Source, "placement_submerged", null, null);
                Consume(record, ticks, StateSkipped);
                _placement = null;
                return 0;
            }
            long mutationStart = _diagnostics.BeginStage();
            // Set before Place, so Dispose never rolls back a record whose world change may
            // already have begun.
            placement.MutationStarted = true;
            try { _replacement.Place(stump, placement.Prefab, position, ticks); }
            finally { _diagnostics.EndStage(now, "world_mutation", mutationStart); }
            _placement = null;
            _placed++;
            _diagnostics.Decision(now, record.Source, stump == null ? "cleared_position_planted" : "standing_stump_replaced", null, null);
            return 1;
        }

        private void RetryPlacement(float now, string reason)
        {
            var placement = _placement;
            // The record was indexed as Planted when it was staged, so it leaves the cooldown
            // index before its earlier state is restored.
            IndexCooldown(placement.Decision, false);
            ForestRenewalCommitRules.RestorePending(placement);
            _pending.Add(placement.Decision);
            _pendingCount++;
            MarkDirty();
            _placement = null;
            _diagnostics.Decision(now, placement.Decision.Source, reason, null, null);
        }

        private bool PrepareTerrain(Vector3 position, float now)
        {
            long start = _diagnostics.BeginStage();
            // Prepares terrain 2 m beyond the exclusion radius; false while the scope context is
            // not ready.
            try { return _scope.ContextReady() && _terrain.Prepare(position, _scope.Context, now, _settings.ExclusionRadiusMeters.Value + 2f); }
            finally { _diagnostics.EndStage(now, "terrain_context", start); }
        }

        private bool StructureKnown(Models.RenewalRecord record, float now, out bool blocked)
        {
            long start = _diagnostics.BeginStage();
            try
            {
                // With no context, the method reports unknown and not blocked, so callers retry
                // later instead of skipping.
                if (!_scope.ContextReady()) { blocked = false; return false; }
                bool known = _structures.TryExcluded(_scope.Context, record.Position, _settings.StructureExclusionMeters.Value, out blocked, out ZDO failed, out string reason);
                if (!known) _diagnostics.Decision(now, record.Source, "structure_context_unknown", failed, reason);
                return known;
            }
            finally { _diagnostics.EndStage(now, "structure_exclusion", start); }
        }

        private bool ContextKnown(Models.RenewalRecord record, GameObject sapling)
        {
            float radius = PrefabRegistry.Component<Plant>(sapling).m_growRadius;
            float clearance = _settings.ExclusionRadiusMeters.Value;
            // Samples heightmaps on a 1 m grid across the clearance square. A clearance of 3 gives
            // -3 to 3 on each axis, so 49 points. Any missing or rebuilding map means the context
            // is not known yet.
            for (float x = -clearance; x <= clearance; x++)
            {
                for (float z = -clearance; z <= clearance; z++)
                {
                    Heightmap map = Heightmap.FindHeightmap(record.Position + new Vector3(x, 0, z));
                    if (map == null || map.HaveQueuedRebuild()) return false;
                }
            }
            foreach (ZDO zdo in _scope.Context)
            {
                if (!zdo.IsValid()) continue;
                var identity = Vegetation(zdo.GetPrefab());
                // Any nearby object whose prefab cannot be resolved, within the largest of the
                // grow radius and the two exclusion distances, leaves the context unknown.
                if (Utils.DistanceXZ(zdo.GetPosition(), record.Position) <= Math.Max(radius, Math.Max(_settings.PlantExclusionMeters.Value, _settings.StructureExclusionMeters.Value)) && identity.Prefab == null) return false;
                Plant generated = identity.Plant;
                if (generated != null)
                {
                    // A plant whose radius or scale cannot be trusted also leaves the context
                    // unknown, so Excluded does not have to judge it.
                    if (!PlayerWorldScope.Finite(generated.m_growRadius) || !PlantScale(zdo, generated.gameObject, out float largest)) return false;
                }
            }
            return true;
        }

        private bool Excluded(Models.RenewalRecord record, long ticks, GameObject sapling)
        {
            // A planting within 5 m that is younger than the location cooldown excludes this spot.
            if (CoolingDown(record, ticks, TimeSpan.FromHours(_settings.LocationCooldownHours.Value).Ticks)) return true;
            float radius = PrefabRegistry.Component<Plant>(sapling).m_growRadius;
            foreach (ZDO zdo in _scope.Context)
            {
                if (zdo.IsValid() && zdo.m_uid != record.Source)
                {
                    var identity = Vegetation(zdo.GetPrefab());
                    GameObject prefab = identity.Prefab;
                    if (prefab == null) continue;
                    float distance = Utils.DistanceXZ(zdo.GetPosition(), record.Position);
                    Plant plant = identity.Plant;
                    if (plant != null)
                    {
                        if (!PlantScale(zdo, prefab, out float largest)) return true;
                        // The distance allowed is the largest of the plant exclusion, this
                        // sapling's radius, and the neighbour's radius times its largest scale.
                        // With values 2, 1.5 and 1 at scale 3, the result is 3 m.
                        float allowed = Math.Max(_settings.PlantExclusionMeters.Value, Math.Max(radius, plant.m_growRadius * largest));
                        if (distance <= allowed) return true;
                    }
                    // Trees and renewable stumps closer than 2 m exclude the spot, even when they
                    // are not plants.
                    if (distance <= 2 && (identity.Tree || _mappings.ContainsKey(zdo.GetPrefab()))) return true;
                }
            }
            if (!_settings.ExcludeClearedGround.Value) return false;
            float clearance = _settings.ExclusionRadiusMeters.Value;
            for (float x = -clearance; x <= clearance; x++)
            {
                for (float z = -clearance; z <= clearance; z++)
                {
                    Vector3 point = record.Position + new Vector3(x, 0, z);
                    Heightmap map = Heightmap.FindHeightmap(point);
                    // At this stage a missing or rebuilding heightmap counts as excluded, not as
                    // unknown.
                    if (map == null || map.HaveQueuedRebuild()) return true;
                    if (map.IsCleared(point) || map.IsCultivated(point)) return true;
                }
            }
            return false;
        }

        private bool CoolingDown(Models.RenewalRecord record, long ticks, long cooldown)
        {
            // The radius is 5 m and the cell is 5 m wide, so the 3x3 block of cells around the
            // record holds every planting that can be in range.
            var cell = CooldownCell(record.Position);
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    if (!_cooldowns.TryGetValue((cell.X + x, cell.Z + z), out HashSet<Models.RenewalRecord> records)) continue;
                    foreach (Models.RenewalRecord old in records)
                    {
                        // The record itself and plantings older than the cooldown are ignored.
                        if (old.Source == record.Source || ticks - old.DecisionTicks >= cooldown) continue;
                        Vector3 delta = old.Position - record.Position;
                        if (delta.x * delta.x + delta.z * delta.z < 25f) return true;
                    }
                }
            }
            return false;
        }

        private (GameObject Prefab, Plant Plant, bool Tree) Vegetation(int hash)
        {
            // Prefabs that cannot be resolved return empty without being cached; resolved entries
            // are cached up to 4096.
            if (_vegetation.TryGetValue(hash, out (GameObject Prefab, Plant Plant, bool Tree) result)) return result;
            GameObject prefab = PrefabRegistry.Current.Prefab(hash);
            if (prefab == null) return (null, null, false);
            result = (prefab, PrefabRegistry.Component<Plant>(prefab), PrefabRegistry.Component<global::TreeBase>(prefab) != null);
            if (_vegetation.Count < 4096) _vegetation[hash] = result;
            return result;
        }

        private static (int X, int Z) CooldownCell(Vector3 point)
        {
            // Floor keeps negative coordinates in the correct cell: x = -0.1 falls in cell -1, not
            // 0.
            return ((int)Math.Floor(point.x / 5f), (int)Math.Floor(point.z / 5f));
        }

        private void IndexCooldown(Models.RenewalRecord record, bool add)
        {
            var cell = CooldownCell(record.Position);
            if (add)
            {
                if (!_cooldowns.TryGetValue(cell, out HashSet<Models.RenewalRecord> records)) _cooldowns[cell] = records = new HashSet<Models.RenewalRecord>();
                records.Add(record);
            }
            else if (_cooldowns.TryGetValue(cell, out HashSet<Models.RenewalRecord> records))
            {
                records.Remove(record);
                if (records.Count == 0) _cooldowns.Remove(cell);
            }
        }

        private static bool PlantScale(ZDO record, GameObject prefab, out float maximum)
        {
            // A vector scale of zero means none is set, so the code falls back to the scalar scale
            // and then to the prefab's own scale. The result is valid only when finite, positive
            // on every axis, and at most 16.
            Vector3 scale = record.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (scale == Vector3.zero)
            {
                float scalar = record.GetFloat(ZDOVars.s_scaleScalarHash, float.NaN);
                scale = float.IsNaN(scalar) ? prefab.transform.localScale : Vector3.one * scalar;
            }
            maximum = Math.Max(scale.x, Math.Max(scale.y, scale.z));
            return PlayerWorldScope.Finite(scale) && scale.x > 0 && scale.y > 0 && scale.z > 0 && maximum <= 16;
        }

        public void Dispose()
        {
            // Safe to call more than once; only the first call does the work.
            if (_disposed) return;
            _disposed = true;
            _world.m_onZDODestroyed -= Destroyed;
            try
            {
                // A placement that never reached the world is returned to pending before the final
                // save, so it is not lost.
                if (_placement is { MutationStarted: false }) RetryPlacement(Time.unscaledTime, "placement_paused_before_mutation");
                // Waits for any write in flight, then saves the remaining changes synchronously.
                if (_write != null) { _write.GetAwaiter().GetResult(); _write = null; }
                if (_dirty) { _store.Save(); _dirty = false; }
                _placement = null;
            }
            finally
            {
                // The nested finally blocks make each helper's disposal run even if an earlier one
                // throws.
                try { _replacement.Dispose(); }
                finally { try { _scope.Dispose(); } finally { _terrain.Dispose(); } }
            }
        }
    }
}
