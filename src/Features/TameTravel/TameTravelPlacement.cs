/*
 * Finds a ground position near a journey's exit where a travelling tamed creature can be set down,
 * then moves its world record and any live instance there. Find times FindPosition, which gathers
 * the nearby records into the terrain context and the lists of creatures, players and
 * already-moved transfers. It then copies the creature's scaled capsule into the _probe fields
 * that ProbeLanding, Crowded, ProbeGround and ProbeClear read while candidates from
 * TameTravelPlacementRules pass landing, escape-route and reachability checks. The transfer's
 * stored cursor lets a later call resume the candidate sequence where this one stopped. With
 * evidence on, Note, Name, Reject and Count tally the reasons on the transfer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Native;
using HeimKit.Core.Players;
using HeimKit.Core.World;
using HeimKit.Features.TameTravel.Models;
using UnityEngine;

namespace HeimKit.Features.TameTravel
{
    internal sealed class TameTravelPlacement : IDisposable
    {
        /// <summary>
        /// These delegates and field references are bound by member name through NativeAccess; Move
        /// uses them to clear a moved character's fall and path state.
        /// </summary>
        private static readonly Action<Character> ResetGround = NativeAccess.Method<Action<Character>>(typeof(Character), "ResetGroundContact", Array.Empty<Type>());
        private static readonly AccessTools.FieldRef<Character, float> MaxAltitude = NativeAccess.Field<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, float> LastGroundTouch = NativeAccess.Field<Character, float>("m_lastGroundTouch");
        private static readonly AccessTools.FieldRef<Character, float> FallTimer = NativeAccess.Field<Character, float>("m_fallTimer");
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> Path = NativeAccess.Field<BaseAI, List<Vector3>>("m_path");
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> SpawnPoint = NativeAccess.Field<BaseAI, Vector3>("m_spawnPoint");

        /// <summary>
        /// Centre plus four axis and four diagonal unit directions (0.7071 is 1/√2), so scaling by
        /// _probeHorizontalExtent samples the centre and eight points on a circle of that radius.
        /// </summary>
        private static readonly Vector3[] FootprintOffsets =
        {
            Vector3.zero, Vector3.right, -Vector3.right, Vector3.forward, -Vector3.forward,
            new Vector3(0.70710677f, 0f, 0.70710677f), new Vector3(-0.70710677f, 0f, 0.70710677f),
            new Vector3(0.70710677f, 0f, -0.70710677f), new Vector3(-0.70710677f, 0f, -0.70710677f)
        };

        private readonly TameTravelRules _rules;
        /// <summary>
        /// Layers for body-overlap and walkout sweeps; unlike _obstacles below, these include
        /// terrain and the character layers.
        /// </summary>
        private readonly int _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost");
        /// <summary>
        /// Shared by Crowded and Overlapping; each entry is nulled after reading so no collider
        /// reference is kept.
        /// </summary>
        private readonly Collider[] _overlaps = new Collider[32];
        private CapsuleCollider _padding;
        /// <summary>
        /// Method-group delegates are created once here so HasEscape does not get a fresh delegate
        /// allocation on every candidate.
        /// </summary>
        private readonly Func<Vector3, Vector3?> _groundProbe;
        private readonly Func<Vector3, Vector3, bool> _clearProbe;
        private readonly int _building = LayerMask.GetMask("piece");
        /// <summary>
        /// Used for padding pushes and the Lox box; terrain and characters are left out, so only
        /// placed objects push a candidate aside.
        /// </summary>
        private readonly int _obstacles = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
        private readonly RaycastHit[] _roofs = new RaycastHit[32];
        private readonly TerrainContext _context = new TerrainContext();
        private readonly TameTravelPlacementSurfaces _surfaces = new TameTravelPlacementSurfaces();
        private readonly TameTravelPlacementAccess _access = new TameTravelPlacementAccess();
        /// <summary>
        /// Other characters near the exit with a clearance radius from BodyClearance, rebuilt on
        /// each FindPosition call.
        /// </summary>
        private readonly List<(Vector3 Position, float Clear)> _creatures = new List<(Vector3, float)>();
        private readonly List<Vector3> _players = new List<Vector3>();
        /// <summary>
        /// Placements of other transfers that have already moved, so followers do not land on top
        /// of one another.
        /// </summary>
        private readonly List<Vector3> _placements = new List<Vector3>();
        private readonly TameTravelDungeonFit _body = new TameTravelDungeonFit();
        /// <summary>
        /// The _probe fields are written by FindPosition before its candidate loop and read by the
        /// probe callbacks; _probeWalkout is true only while HasEscape runs, which routes Note to
        /// walkout tallies and silences Name.
        /// </summary>
        private AnimalTransfer _probeTransfer;
        private bool _probeEvidence;
        private bool _probeWalkout;
        private string _candidateReason;
        private Vector3 _probeCenterOffset;
        private Vector3 _probeAxis;
        private Quaternion _probeRotation;
        private int _probeDirection;
        private float _probeExtent;
        private float _probeHorizontalExtent;
        private float _probeHalfLine;
        private float _probeRadius;

        /// <summary>
        /// "placed" after success, otherwise the reason for the last failure seen in FindPosition.
        /// </summary>
        public string WaitReason { get; private set; } = "no_safe_ground_position";
        public ZDOID? BlockingObject { get; private set; }

        public TameTravelPlacement(TameTravelRules rules)
        {
            _rules = rules;
            _groundProbe = ProbeGround;
            _clearProbe = ProbeClear;
        }

        public void WarmAccess(Vector3 traveller, Vector3 exit) => _access.Warm(traveller, exit);

        /// <summary>
        /// The search time excludes context preparation: if the whole call takes 10 ms and the
        /// context time grows from 2 to 5 ms, 7 ms is added. The finally block runs on every exit
        /// path, so attempts are counted whether placement succeeded or not.
        /// </summary>
        public bool Find(AnimalTransfer t, Dictionary<ZDOID, AnimalTransfer>.ValueCollection transfers, IReadOnlyList<ZNetPeer> peers, float now, bool evidence, out Vector3 position)
        {
            long start = evidence ? Stopwatch.GetTimestamp() : 0;
            double context = t.PlacementContextMilliseconds;
            try { return FindPosition(t, transfers, peers, now, evidence, out position); }
            finally
            {
                if (evidence)
                {
                    t.PlacementAttempts++;
                    t.PlacementSearchMilliseconds += (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency - (t.PlacementContextMilliseconds - context);
                    if (WaitReason != "placed") Count(t.PlacementWaitReasons, WaitReason);
                }
            }
        }

        /// <summary>
        /// Filter for the second Nearby lookup: keeps records with unknown prefabs, terrain prefabs
        /// within the context radius, and characters or solid prefabs whose reach covers the exit;
        /// other non-solid prefabs are dropped. Without bounds or scale the record is kept.
        /// </summary>
        private static bool OutdoorContextRecord(ZDO record, Vector3 exit)
        {
            PrefabRegistry registry = PrefabRegistry.Current;
            int stableHash = record.GetPrefab();
            GameObject prefab = registry.Prefab(stableHash);
            if (!prefab) return true;
            Vector3 horizontal = record.GetPosition() - exit;
            if (TerrainContext.WithinTerrainArea(horizontal, TameTravelPlacementRules.ContextRadius) && TerrainContext.IsTerrainPrefab(prefab)) return true;
            if (!PrefabRegistry.Component<Character>(prefab) && !registry.Solid(stableHash)) return false;
            Bounds? bounds = registry.Bounds(prefab);
            if (!bounds.HasValue || !TameTravelRules.Scale(record, out Vector3 scale)) return true;
            // Reach is the context radius plus the bounds' farthest corner from the pivot: with
            // center magnitude 1, extents magnitude 2 and scale 1.5 it is ContextRadius + 4.5.
            // Only the horizontal distance is compared.
            float range = TameTravelPlacementRules.ContextRadius + (bounds.Value.center.magnitude + bounds.Value.extents.magnitude) * scale.x;
            return horizontal.x * horizontal.x + horizontal.z * horizontal.z <= range * range;
        }

        private bool FindPosition(AnimalTransfer t, Dictionary<ZDOID, AnimalTransfer>.ValueCollection transfers, IReadOnlyList<ZNetPeer> peers, float now, bool evidence, out Vector3 position)
        {
            position = default;
            WaitReason = "no_safe_ground_position";
            BlockingObject = null;
            long contextStart = evidence ? Stopwatch.GetTimestamp() : 0;
            try
            {
                // The unfiltered lookup is tried first; the filtered one only when it returns
                // null, and a null from both is reported as over capacity.
                CandidateView index = TameTravelRules.Nearby(t.Journey.Exit);
                index ??= TameTravelRules.Nearby(t.Journey.Exit, OutdoorContextRecord);
                if (index is null) { WaitReason = "destination_scope_over_capacity"; return false; }
                if (!_context.Prepare(t.Journey.Exit, index, now, TameTravelPlacementRules.ContextRadius))
                {
                    WaitReason = _context.WaitReason ?? "destination_terrain_unready";
                    BlockingObject = _context.WaitObject;
                    return false;
                }
                bool instanced = true;
                List<(Vector3 Position, float Clear)> creatures = _creatures;
                creatures.Clear();
                _players.Clear();
                _placements.Clear();
                // Characters only feed the clearance list; every other record must enter the
                // context. A solid prefab without a live instance would be missing from physics
                // queries, so the loop flags it and keeps scanning, leaving the last such record
                // as BlockingObject.
                foreach (ZDO z in index)
                {
                    if (z.m_uid == t.Id) continue;
                    GameObject prefab = PrefabRegistry.Current.Prefab(z.GetPrefab());
                    if (!prefab) { WaitReason = "destination_prefab_unavailable"; BlockingObject = z.m_uid; return false; }
                    if (PrefabRegistry.Component<Character>(prefab)) { creatures.Add((z.GetPosition(), BodyClearance(z))); continue; }
                    if (!_context.Include(z, now)) { WaitReason = "destination_context_capacity"; BlockingObject = z.m_uid; return false; }
                    if (PrefabRegistry.Current.Solid(z.GetPrefab()) && !ZNetScene.instance.FindInstance(z)) { instanced = false; BlockingObject = z.m_uid; }
                }
                if (!instanced) { WaitReason = "destination_collision_instances_unready"; return false; }
                // Pushes pending transform changes to physics so the casts below see current
                // collider positions.
                Physics.SyncTransforms();
            }
            finally { if (evidence) t.PlacementContextMilliseconds += (Stopwatch.GetTimestamp() - contextStart) * 1000.0 / Stopwatch.Frequency; }
            // A failed scale read leaves WaitReason at "no_safe_ground_position".
            if (!TameTravelRules.Scale(t.Record, out Vector3 scale)) return false;
            CapsuleCollider body = PrefabRegistry.Component<CapsuleCollider>(_rules.Prefab(t.Record));
            // Capsule geometry: half is the half-length of the segment between the end spheres,
            // clamped at zero. Radius 0.5, height 3, scale 1 gives half 1. Upright, alongAxis is
            // 1.5 and horizontalReach 0.5; lying along z they swap.
            float radius = body.radius * scale.x;
            float half = Mathf.Max(0f, body.height * scale.x * 0.5f - radius);
            Vector3 axis = body.direction == 0 ? Vector3.right : body.direction == 1 ? Vector3.up : Vector3.forward;
            axis = t.Journey.DestinationRotation * axis;
            Vector3 localCenterOffset = t.Journey.DestinationRotation * (body.center * scale.x);
            float alongAxis = radius + half * Math.Abs(axis.y);
            float horizontalReach = radius + half * new Vector2(axis.x, axis.z).magnitude;
            Vector3 facing = t.Journey.DestinationRotation * Vector3.forward;
            facing.y = 0f;
            // A rotation pointing nearly straight up or down leaves no horizontal heading to order
            // candidates by.
            if (facing.sqrMagnitude < 0.001f) { WaitReason = "destination_facing_unsupported"; return false; }
            facing = facing.normalized;
            _probeTransfer = t;
            _probeEvidence = evidence;
            _probeExtent = alongAxis;
            _probeCenterOffset = localCenterOffset;
            _probeHorizontalExtent = horizontalReach;
            _probeAxis = axis;
            _probeHalfLine = half;
            _probeRadius = radius;
            _probeRotation = t.Journey.DestinationRotation;
            _probeDirection = body.direction;
            // Positions come from ready peers' character records, plus the local player when one
            // exists.
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (!peer.IsReady()) continue;
                ZDO z = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (z != null) _players.Add(z.GetPosition());
            }
            if (WorldActors.TryLocal(out _) && Player.m_localPlayer) _players.Add(Player.m_localPlayer.transform.position);
            foreach (AnimalTransfer other in transfers)
                if (!ReferenceEquals(other, t) && other.Moved) _placements.Add(other.Placement);
            Func<Vector3, Vector3?> probeGround = _groundProbe;
            Func<Vector3, Vector3, bool> clearPath = _clearProbe;
            int walkout = 0;
            int walkoutAttempts = 0;
            ZDO travellerRecord = ZDOMan.instance.GetZDO(t.Journey.Character);
            if (travellerRecord is null) { WaitReason = "traveller_unavailable"; return false; }
            Vector3 traveller = t.Journey.Traveller.Position(travellerRecord);
            // Moving the traveller more than one unit re-anchors the search and restarts the
            // candidate sequence around the new spot.
            if (!t.PlacementAnchor.HasValue || (traveller - t.PlacementAnchor.Value).sqrMagnitude > 1f)
            {
                t.PlacementAnchor = traveller;
                t.PlacementCursor = 0;
            }
            Vector3 receiving = t.PlacementAnchor.Value;
            // A Lox with a player-built piece above its destination skips the access path check
            // and uses the box test below instead.
            bool lox = t.Record.GetPrefab() == "Lox".GetStableHashCode() && Roof(t.Journey.DestinationPosition + Vector3.up * 0.1f, true) != null;
            int candidates = TameTravelPlacementRules.CandidateCount(horizontalReach);
            // The cursor is stored as the next index, so with 10 candidates and cursor 8 this pass
            // tries 8, 9, 0, 1 and so on, up to the per-pass cap.
            int start = t.PlacementCursor % candidates;
            for (int step = 0; step < TameTravelPlacementRules.MaximumCandidatesPerPass; step++)
            {
                int candidateIndex = (start + step) % candidates;
                t.PlacementCursor = (candidateIndex + 1) % candidates;
                if (evidence) t.PlacementCandidates++;
                Vector3 horizontal = TameTravelPlacementRules.Candidate(candidateIndex, horizontalReach, t.Journey.Exit, receiving, facing);
                if (evidence) { t.PlacementLastProbe = horizontal; t.PlacementSupportHeight = null; }
                _candidateReason = null;
                // ProbeLanding reports its last rejection through Note into _candidateReason.
                Vector3? ground = ProbeLanding(horizontal);
                if (!ground.HasValue) { if (evidence) Reject(t, _candidateReason ?? "no_safe_ground_position"); continue; }
                // Escape search heads away from the anchor; a candidate sitting on the anchor
                // falls back to the destination facing.
                Vector3 direction = ground.Value - receiving;
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.001f) direction = facing;
                // ground is the capsule root set in ProbeGround as groundY + extent -
                // centerOffset.y + 0.15, so this expression gives back the probed ground height.
                if (evidence) t.PlacementSupportHeight = ground.Value.y - alongAxis + localCenterOffset.y - 0.15f;
                int startedWalkoutFrame = walkout;
                bool escapes;
                _probeWalkout = true;
                // walkout counts escape-search work across candidates in this pass; EscapeDeferred
                // compares it with its value before this candidate.
                try { escapes = TameTravelPlacementRules.HasEscape(ground.Value, direction, Math.Max(3f, horizontalReach + 2f), probeGround, clearPath, ref walkout); }
                finally { _probeWalkout = false; }
                if (!escapes)
                {
                    bool deferred = TameTravelPlacementRules.EscapeDeferred(startedWalkoutFrame, walkout);
                    WaitReason = deferred ? "destination_escape_search_deferred" : "destination_escape_route_blocked";
                    if (evidence) Reject(t, WaitReason);
                    // A deferred search holds the cursor on this candidate so the next call
                    // retries it.
                    if (deferred) { t.PlacementCursor = candidateIndex; return false; }
                    continue;
                }
                walkoutAttempts++;
                // Same inversion as the support height: the reachability target is the ground
                // point under the creature, not the capsule root.
                Vector3 placement = ground.Value - Vector3.up * (alongAxis - localCenterOffset.y + 0.15f);
                string route;
                // The warm-up deadline is set once per transfer and kept across calls, giving the
                // access path four seconds to become ready.
                t.PlacementAccessWarmupUntil ??= now + 4f;
                route = "";
                if (lox)
                {
                    // The Lox box is the body's bounds, placed at the root with the destination
                    // rotation and tested against _obstacles.
                    if (!_body.Body(t.Record, out Bounds placementBody)) { WaitReason = "lox_body_unavailable"; return false; }
                    if (Physics.CheckBox(ground.Value + t.Journey.DestinationRotation * placementBody.center, placementBody.extents, t.Journey.DestinationRotation, _obstacles, QueryTriggerInteraction.Ignore))
                    { if (!evidence) continue; Reject(t, "lox_body_obstructed"); continue; }
                }
                if (lox || _access.Reachable(travellerRecord.GetPosition(), placement, out route))
                {
                    // The capsule root is returned, not the ground point used for reachability.
                    position = ground.Value;
                    t.PlacementTraveller = travellerRecord.GetPosition();
                    WaitReason = "placed";
                    return true;
                }
                if (evidence) Reject(t, route);
                WaitReason = route;
                // Within the warm-up window an unready access path holds the cursor here and waits
                // rather than moving on.
                if (route == "access_path_unready_or_blocked" && now < t.PlacementAccessWarmupUntil.Value) { t.PlacementCursor = candidateIndex; return false; }
                // Four candidates that passed the escape check end the pass even if the per-pass
                // cap is not reached.
                if (walkoutAttempts >= 4) return false;
            }
            return false;
        }

        /// <summary>
        /// Up to four tries: each crowded landing is pushed out by the summed penetration plus
        /// 0.05, so a push of (0.3, 0, 0.4) moves the candidate 0.55 along that direction. A fourth
        /// crowded try, or a zero push, gives no landing.
        /// </summary>
        private Vector3? ProbeLanding(Vector3 candidate)
        {
            for (int attempt = 0; attempt < 4; attempt++)
            {
                Vector3 exit = candidate - _probeTransfer.Journey.Exit;
                // Horizontal limit of 48 from the exit; ProbeGround separately caps the full
                // distance at 56.
                if (exit.x * exit.x + exit.z * exit.z > 48f * 48f) { Note("landing_range"); return null; }
                Vector3? ground = ProbeGround(candidate);
                if (!ground.HasValue) return null;
                if (!Crowded(ground.Value, out Vector3 away)) return ground;
                Note("obstacle_padding");
                if (attempt == 3 || away.sqrMagnitude < 0.0001f) return null;
                candidate = ground.Value + away.normalized * (away.magnitude + 0.05f);
                if (_probeEvidence) _probeTransfer.PlacementLastProbe = candidate;
            }
            return null;
        }

        /// <summary>
        /// Tests a capsule 0.75 wider than the body, lifted 0.7 so it stays clear of the ground,
        /// against _obstacles. A full buffer counts as crowded with a zero push, since hits may
        /// have been dropped; ProbeLanding then gives up. The push is flattened to horizontal.
        /// </summary>
        private bool Crowded(Vector3 root, out Vector3 away)
        {
            away = Vector3.zero;
            const float pad = 0.75f;
            float outer = _probeRadius + pad;
            Vector3 center = root + _probeCenterOffset + Vector3.up * (pad - 0.05f);
            int count = Physics.OverlapCapsuleNonAlloc(center + _probeAxis * _probeHalfLine, center - _probeAxis * _probeHalfLine, outer, _overlaps, _obstacles, QueryTriggerInteraction.Ignore);
            if (count == 0) return false;
            if (count == _overlaps.Length) return true;
            CapsuleCollider padding = PaddingProbe();
            padding.radius = outer;
            // Total length of a capsule with radius outer and segment half-length _probeHalfLine,
            // matching the overlap query above.
            padding.height = 2f * (_probeHalfLine + outer);
            padding.direction = _probeDirection;
            // Enabled only for the penetration queries and disabled again in finally, even if a
            // query throws.
            padding.enabled = true;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    Collider collider = _overlaps[i];
                    _overlaps[i] = null;
                    if (collider && Physics.ComputePenetration(padding, center, _probeRotation, collider, collider.transform.position, collider.transform.rotation, out Vector3 direction, out float distance))
                        away += direction * distance;
                }
            }
            finally { padding.enabled = false; }
            away.y = 0f;
            return true;
        }

        /// <summary>
        /// Lazily creates one hidden trigger object on layer 2, Unity's Ignore Raycast layer, and
        /// keeps it disabled between uses; Dispose destroys it.
        /// </summary>
        private CapsuleCollider PaddingProbe()
        {
            if (_padding) return _padding;
            var probe = new GameObject("HeimKit TameTravel padding probe") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
            _padding = probe.AddComponent<CapsuleCollider>();
            _padding.isTrigger = true;
            _padding.enabled = false;
            _padding.center = Vector3.zero;
            return _padding;
        }

        /// <summary>
        /// Checks in order: surface support, vertical range of 24 from the exit, roof overhead,
        /// distance of 56, nine-point footprint support, clearances, then a body overlap. Success
        /// returns the capsule root with its bottom 0.15 above the ground.
        /// </summary>
        private Vector3? ProbeGround(Vector3 p)
        {
            Vector3? Rejected(string reason) { Note(reason); return null; }
            if (!_surfaces.Probe(p, out float groundY, out Vector3 unsupported, out string reason))
            {
                if (_surfaces.Unsupported is string probed) Name(_probeTransfer.PlacementSurfaceBlocks, probed);
                return Rejected(reason);
            }
            if (Math.Abs(groundY - _probeTransfer.Journey.Exit.y) > 24f) return Rejected("vertical_range");
            p.y = groundY + _probeExtent - _probeCenterOffset.y + 0.15f;
            // Any piece overhead rejects here; the placedPiecesOnly form is used only for the Lox
            // test.
            string overhead = Roof(new Vector3(p.x, groundY + 0.1f, p.z));
            if (overhead != null) { Name(_probeTransfer.PlacementSurfaceBlocks, overhead + ":building_overhead"); return Rejected("building_overhead"); }
            Vector3 offset;
            Vector3 walkout = p - _probeTransfer.Journey.Exit;
            if (walkout.sqrMagnitude > 56f * 56f) return Rejected("walkout_range");
            foreach (Vector3 q in FootprintOffsets)
            {
                if (!_surfaces.Probe(p + q * _probeHorizontalExtent, out float height, out walkout, out reason) || !TameTravelPlacementRules.SupportedFootprint(groundY, height, q * _probeHorizontalExtent, unsupported)) return Rejected("footprint_support");
            }
            // Clearances use full 3D distance. With horizontal extent 1.5 the radii are 3 for
            // players, 7.5 for placed followers and 1.5 plus the creature's own clearance for
            // others.
            foreach (Vector3 player in _players)
            {
                offset = player - p;
                if (offset.sqrMagnitude < (_probeHorizontalExtent + 1.5f) * (_probeHorizontalExtent + 1.5f)) return Rejected("player_clearance");
            }
            foreach (Vector3 placed in _placements)
            {
                offset = placed - p;
                if (offset.sqrMagnitude < (_probeHorizontalExtent + 6f) * (_probeHorizontalExtent + 6f)) return Rejected("follower_clearance");
            }
            foreach ((Vector3 position, float clear) in _creatures)
            {
                offset = position - p;
                if (offset.sqrMagnitude < (_probeHorizontalExtent + clear) * (_probeHorizontalExtent + clear)) return Rejected("creature_clearance");
            }
            Vector3 center = p + _probeCenterOffset;
            // A 0.05 margin around the body; only the overlap name is recorded, and only outside
            // the escape search.
            if (!Physics.CheckCapsule(center + _probeAxis * _probeHalfLine, center - _probeAxis * _probeHalfLine, _probeRadius + 0.05f, _solid, QueryTriggerInteraction.Ignore)) return p;
            if (_probeEvidence && !_probeWalkout) Name(_probeTransfer.PlacementOverlapHits, Overlapping(center));
            return Rejected("solid_overlap");
        }

        /// <summary>
        /// Casts up 64 units on the piece layer and returns the first qualifying hit's name. In
        /// default mode a full buffer, a hit without a networked record, or a piece with a nonzero
        /// creator all count; with placedPiecesOnly, only a nonzero creator does. The loop
        /// continues past a match to clear the buffer.
        /// </summary>
        private string Roof(Vector3 point, bool placedPiecesOnly = false)
        {
            int count = Physics.RaycastNonAlloc(point, Vector3.up, _roofs, 64f, _building, QueryTriggerInteraction.Ignore);
            string ceiling = !placedPiecesOnly && count == _roofs.Length ? "roof_probe_capacity" : null;
            for (int i = 0; i < count; i++)
            {
                Collider hit = _roofs[i].collider;
                _roofs[i] = default;
                if (ceiling is null && hit)
                {
                    ZNetView view = hit.GetComponentInParent<ZNetView>();
                    ZDO owner = view ? view.GetZDO() : null;
                    if (owner is null && !placedPiecesOnly || owner != null && owner.GetLong(ZDOVars.s_creator, 0L) != 0L)
                        ceiling = view ? Utils.GetPrefabName(view.gameObject) : hit.name;
                }
            }
            return ceiling;
        }

        /// First non-terrain overlap, with terrain kept only as a fallback.
        private string Overlapping(Vector3 center)
        {
            // The loop keeps running after a match only to null the remaining buffer entries.
            int count = Physics.OverlapCapsuleNonAlloc(center + _probeAxis * _probeHalfLine, center - _probeAxis * _probeHalfLine, _probeRadius + 0.05f, _overlaps, _solid, QueryTriggerInteraction.Ignore);
            string fallback = null, terrain = null;
            for (int i = 0; i < count; i++)
            {
                Collider collider = _overlaps[i];
                _overlaps[i] = null;
                if (!collider || fallback != null) continue;
                ZNetView view = collider.GetComponentInParent<ZNetView>();
                string layer = LayerMask.LayerToName(collider.gameObject.layer), name = layer + ":" + (view ? Utils.GetPrefabName(view.gameObject) : collider.name);
                if (layer == "terrain") terrain ??= name; else fallback = name;
            }
            return fallback ?? terrain ?? "unknown";
        }

        /// <summary>
        /// Caps each tally at 16 distinct keys; any further new key is counted under "other".
        /// </summary>
        private void Name(Dictionary<string, int> counts, string key)
        {
            if (!_probeEvidence || _probeWalkout) return;
            Count(counts, counts.Count >= 16 && !counts.ContainsKey(key) ? "other" : key);
        }

        /// <summary>
        /// Sweeps the body capsule with the same 0.05 margin from one walkout step to the next
        /// against _solid.
        /// </summary>
        private bool ProbeClear(Vector3 before, Vector3 after)
        {
            Vector3 center = before + _probeCenterOffset;
            Vector3 delta = after - before;
            bool clear = !Physics.CapsuleCast(center + _probeAxis * _probeHalfLine, center - _probeAxis * _probeHalfLine, _probeRadius + 0.05f, delta.normalized, out _, delta.magnitude, _solid, QueryTriggerInteraction.Ignore);
            if (!clear) Note("walkout_collision");
            return clear;
        }

        /// <summary>
        /// During the escape search reasons are tallied; otherwise only the latest is kept as the
        /// candidate's rejection reason.
        /// </summary>
        private void Note(string reason)
        {
            if (!_probeEvidence) return;
            if (_probeWalkout) Count(_probeTransfer.PlacementWalkoutRejections, reason);
            else _candidateReason = reason;
        }

        private static void Reject(AnimalTransfer t, string reason) => Count(t.PlacementRejections, reason);

        private static void Count(Dictionary<string, int> counts, string reason) => counts[reason] = counts.TryGetValue(reason, out int value) ? value + 1 : 1;

        public static void Move(AnimalTransfer t, Vector3 position)
        {
            Move(t.Record, position, t.Journey.DestinationRotation, t.Journey.Character, t.Waiting);
        }

        /// <summary>
        /// Spawn and patrol points shift by the same delta, keeping their offset from the creature.
        /// An unset spawn point defaults to the old position, so moving from (10,0,10) to (50,0,50)
        /// sets it to (50,0,50).
        /// </summary>
        internal static void Move(ZDO z, Vector3 position, Quaternion rotation, ZDOID characterId, bool waiting)
        {
            Vector3 delta = position - z.GetPosition();
            z.Set(ZDOVars.s_spawnPoint, z.GetVec3(ZDOVars.s_spawnPoint, z.GetPosition()) + delta);
            if (z.GetBool(ZDOVars.s_patrol, false)) z.Set(ZDOVars.s_patrolPoint, z.GetVec3(ZDOVars.s_patrolPoint, z.GetPosition()) + delta);
            z.SetPosition(position);
            z.SetRotation(rotation);
            z.Set(ZDOVars.s_velHash, Vector3.zero);
            z.Set(ZDOVars.s_bodyVelHash, Vector3.zero);
            z.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);
            // Stamps the move with the network time in ticks.
            z.Set("heimkit_tametravel_stamp", ZNet.instance.GetTime().Ticks);
            ZNetView view = ZNetScene.instance.FindInstance(z);
            if (view)
            {
                view.transform.SetPositionAndRotation(position, rotation);
                Rigidbody body = view.GetComponent<Rigidbody>();
                if (body) { body.position = position; body.rotation = rotation; if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; } }
                var character = view.GetComponent<Character>();
                // Resets ground contact and sets the highest air altitude to the new height, so
                // the jump is not measured as a fall.
                if (character) { ResetGround(character); MaxAltitude(character) = position.y; LastGroundTouch(character) = 1f; FallTimer(character) = 0f; }
                var monster = view.GetComponent<MonsterAI>();
                if (monster)
                {
                    Path(monster)?.Clear();
                    SpawnPoint(monster) = z.GetVec3(ZDOVars.s_spawnPoint, position);
                    var target = ZNetScene.instance.FindInstance(characterId);
                    // A waiting creature drops its follow target and patrols where it lands;
                    // otherwise it follows the traveller, but only when that character's instance
                    // is loaded.
                    if (waiting) { monster.SetFollowTarget(null); monster.SetPatrolPoint(); }
                    else if (target) monster.SetFollowTarget(target);
                }
            }
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Clearance is the radius, plus half the height unless the capsule is upright, scaled,
        /// plus 1: radius 0.5, height 2, lying, scale 1 gives 2.5. An unreadable body falls back to
        /// 32.
        /// </summary>
        private static float BodyClearance(ZDO z)
        {
            CapsuleCollider body = PrefabRegistry.Component<CapsuleCollider>(PrefabRegistry.Current.Prefab(z.GetPrefab()));
            if (!body || !TameTravelRules.Scale(z, out Vector3 scale)) return 32f;
            return (body.radius + (body.direction == 1 ? 0f : body.height * 0.5f)) * scale.x + 1f;
        }

        /// <summary>
        /// Releases the terrain context and the padding probe object.
        /// </summary>
        public void Dispose()
        {
            _context.Dispose();
            if (_padding) { UnityEngine.Object.Destroy(_padding.gameObject); _padding = null; }
        }
    }
}
