/*
 * Finds a safe landing point near a journey's exit for a tamed creature, then moves the creature's
 * record and any live instance there. Find times FindPosition, which loads terrain and collision
 * context from nearby objects and collects creatures, ready players and other transfers'
 * placements. It then takes the body's size from the prefab's capsule and stores it in the _probe
 * fields, which the probe methods read, so those fields must be set before any probe runs. Each
 * candidate must pass ProbeLanding, an escape walk through the cached ground and clear delegates,
 * and an access check. WaitReason, BlockingObject and each transfer's cursor carry the outcome
 * over to the next call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using HeimKit.Features.TameTravel.Models;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

sealed class TameTravelPlacement : IDisposable
{
    private readonly TameTravelRules _rules;
    readonly TerrainContext _context = new();
    readonly TameTravelPlacementSurfaces _surfaces = new();
    readonly TameTravelPlacementAccess _access = new();
    /// <summary>
    /// Other characters in scope, each with a keep-away radius from BodyClearance; this list is
    /// rebuilt on every search.
    /// </summary>
    readonly List<(Vector3 position, float clearance)> _creatures = new();
    readonly List<Vector3> _players = new();
    /// <summary>
    /// Landing points already used by other transfers that have moved, so followers are kept at
    /// least 6 m apart.
    /// </summary>
    readonly List<Vector3> _placements = new();
    private CapsuleCollider _padding;
    public string WaitReason { get; private set; } = "no_safe_ground_position";
    public ZDOID? BlockingObject { get; private set; }
    /// <summary>
    /// The probe delegates are created once in the constructor, so passing them to HasEscape does
    /// not allocate a new delegate on each call.
    /// </summary>
    readonly Func<Vector3, Vector3?> _groundProbe;
    readonly Func<Vector3, Vector3, bool> _clearProbe;
    /// <summary>
    /// _solid includes terrain and character layers for the overlap tests. _obstacles leaves those
    /// out, so the padding push only moves away from structures and objects. _building holds only
    /// pieces, for the roof test.
    /// </summary>
    readonly int _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost");
    readonly int _building = LayerMask.GetMask("piece");
    readonly int _obstacles = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
    /// <summary>
    /// The centre, four axis directions and four diagonals, all of unit length (0.7071 is 1/√2).
    /// Each is scaled by the body's horizontal extent to sample the ground around its footprint.
    /// </summary>
    static readonly Vector3[] FootprintOffsets = [
        Vector3.zero, Vector3.right, -Vector3.right, Vector3.forward, -Vector3.forward,
        new Vector3(.70710677f, 0f, .70710677f), new Vector3(-.70710677f, 0f, .70710677f),
        new Vector3(.70710677f, 0f, -.70710677f), new Vector3(-.70710677f, 0f, -.70710677f)
    ];
    /// <summary>
    /// Shared query buffers. Each slot is cleared after it is read, so no collider references stay
    /// in them.
    /// </summary>
    readonly Collider[] _overlaps = new Collider[32];
    readonly RaycastHit[] _roofs = new RaycastHit[32];
    /// <summary>
    /// Reflection handles to private game members, used by Move to reset the creature's ground and
    /// fall state and its AI path.
    /// </summary>
    static readonly Action<Character> ResetGround = NativeAccess.Method<Action<Character>>(typeof(Character), "ResetGroundContact");
    static readonly AccessTools.FieldRef<Character, float> MaxAltitude = NativeAccess.Field<Character, float>("m_maxAirAltitude");
    static readonly AccessTools.FieldRef<Character, float> LastGroundTouch = NativeAccess.Field<Character, float>("m_lastGroundTouch");
    static readonly AccessTools.FieldRef<Character, float> FallTimer = NativeAccess.Field<Character, float>("m_fallTimer");
    static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> Path = NativeAccess.Field<BaseAI, List<Vector3>>("m_path");
    static readonly AccessTools.FieldRef<BaseAI, Vector3> SpawnPoint = NativeAccess.Field<BaseAI, Vector3>("m_spawnPoint");
    /// <summary>
    /// Geometry and flags for the current search. FindPosition copies them here because the probe
    /// delegates only receive positions.
    /// </summary>
    AnimalTransfer _probeTransfer;
    bool _probeEvidence;
    Vector3 _probeCenterOffset;
    Vector3 _probeAxis;
    Quaternion _probeRotation;
    int _probeDirection;
    float _probeExtent;
    float _probeHorizontalExtent;
    float _probeHalfLine;
    float _probeRadius;
    public TameTravelPlacement(TameTravelRules rules)
    {
        _rules = rules;
        _groundProbe = ProbeGround;
        _clearProbe = ProbeClear;
    }

    public void WarmAccess(Vector3 traveller, Vector3 exit) => _access.Warm(traveller, exit);

    /// <summary>
    /// With evidence on, search time excludes terrain-context time, which FindPosition adds on its
    /// own. For example, 10 ms in total with the context growing by 3 ms adds 7 ms of search time.
    /// Every outcome other than "placed" is counted as a wait reason.
    /// </summary>
    public bool Find(AnimalTransfer t, Dictionary<ZDOID, AnimalTransfer>.ValueCollection transfers, IReadOnlyList<ZNetPeer> peers, float now, bool evidence, out Vector3 position)
    {
        var total = evidence ? Stopwatch.GetTimestamp() : 0L;
        var before = t.PlacementContextMilliseconds;
        try { return FindPosition(t, transfers, peers, now, evidence, out position); }
        finally
        {
            if (evidence)
            {
                t.PlacementAttempts++;
                t.PlacementSearchMilliseconds += (Stopwatch.GetTimestamp() - total) * 1000d / Stopwatch.Frequency - (t.PlacementContextMilliseconds - before);
                if (WaitReason != "placed") Count(t.PlacementWaitReasons, WaitReason);
            }
        }
    }
    private bool FindPosition(AnimalTransfer t, Dictionary<ZDOID, AnimalTransfer>.ValueCollection transfers, IReadOnlyList<ZNetPeer> peers, float now, bool evidence, out Vector3 position)
    {
        position = default;
        WaitReason = "no_safe_ground_position";
        BlockingObject = null;
        var contextStarted = evidence ? Stopwatch.GetTimestamp() : 0L;
        try
        {
        // A null scope means the area around the exit holds too many objects, so the search waits
        // instead of placing.
        var scope = TameTravelRules.Nearby(t.Journey.Exit);
        if (scope == null) { WaitReason = "destination_scope_over_capacity"; return false; }
        if (!_context.Prepare(t.Journey.Exit, scope, now, 56f))
        {
            WaitReason = _context.WaitReason ?? "destination_terrain_unready"; BlockingObject = _context.WaitObject; return false;
        }
        var solids = true;
        var creatures = _creatures; creatures.Clear(); _players.Clear(); _placements.Clear();
        foreach (var z in scope)
        {
            // The transfer's own record is skipped so it does not block itself.
            if (z.m_uid == t.Id) continue;
            var p = PrefabRegistry.Current.Prefab(z.GetPrefab());
            if (p == null) { WaitReason = "destination_prefab_unavailable"; BlockingObject = z.m_uid; return false; }
            // Characters only become clearance circles and are kept out of the terrain context.
            if (PrefabRegistry.Component<Character>(p) != null) { creatures.Add((z.GetPosition(), BodyClearance(z))); continue; }
            if (!_context.Include(z, now)) { WaitReason = "destination_context_capacity"; BlockingObject = z.m_uid; return false; }
            // A solid prefab with no loaded instance has no colliders in physics yet. The loop
            // keeps going to report the last such object, then fails after the loop.
            if (PrefabRegistry.Current.Solid(z.GetPrefab()) && ZNetScene.instance.FindInstance(z) == null) { solids = false; BlockingObject = z.m_uid; }
        }
        if (!solids) { WaitReason = "destination_collision_instances_unready"; return false; }
        // Syncs transforms so the physics queries below see the colliders that were just prepared.
        Physics.SyncTransforms();
        }
        finally { if (evidence) t.PlacementContextMilliseconds += (Stopwatch.GetTimestamp() - contextStarted) * 1000d / Stopwatch.Frequency; }
        if (!TameTravelRules.Scale(t.Record, out var scale)) return false;
        var capsule = PrefabRegistry.Component<CapsuleCollider>(_rules.Prefab(t.Record));
        // Capsule sizes use the x scale. half is the length from the centre to each hemisphere
        // centre; for example, radius 0.5 and height 2 give half 0.5.
        var radius = capsule.radius * scale.x;
        var half = Mathf.Max(0f, capsule.height * scale.x * .5f - radius);
        var axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward;
        axis = t.Journey.DestinationRotation * axis;
        var offset = t.Journey.DestinationRotation * (capsule.center * scale.x);
        // extent and horizontal are the vertical and horizontal half-sizes of the capsule once
        // rotated. For an upright capsule with radius 0.5 and half 0.5, extent is 1 and horizontal
        // is 0.5.
        var extent = radius + half * Math.Abs(axis.y);
        var horizontal = radius + half * new Vector2(axis.x, axis.z).magnitude;
        // Facing is flattened to the ground plane; a forward that points almost straight up or
        // down has no usable heading.
        var facing = t.Journey.DestinationRotation * Vector3.forward; facing.y = 0;
        if (facing.sqrMagnitude < .001f) { WaitReason = "destination_facing_unsupported"; return false; }
        facing = facing.normalized;
        _probeTransfer = t; _probeEvidence = evidence; _probeExtent = extent; _probeCenterOffset = offset; _probeHorizontalExtent = horizontal;
        _probeAxis = axis; _probeHalfLine = half; _probeRadius = radius; _probeRotation = t.Journey.DestinationRotation; _probeDirection = capsule.direction;
        for (var i = 0; i < peers.Count; i++) { var p = peers[i]; if (!p.IsReady()) continue; var pz = ZDOMan.instance.GetZDO(p.m_characterID); if (pz != null) _players.Add(pz.GetPosition()); }
        foreach (var other in transfers) if (!ReferenceEquals(other, t) && other.Moved) _placements.Add(other.Placement);
        Func<Vector3, Vector3?> ground = _groundProbe;
        Func<Vector3, Vector3, bool> clear = _clearProbe;
        var walkClock = 0; var accessProbes = 0;
        var traveller = ZDOMan.instance.GetZDO(t.Journey.Character);
        if (traveller == null) { WaitReason = "traveller_unavailable"; return false; }
        var travellerPoint = traveller.GetPosition();
        // If the traveller has moved more than 1 m (squared distance above 1), the anchor is reset
        // and the cursor goes back to 0. Otherwise the search resumes where the last call stopped.
        if (!t.PlacementAnchor.HasValue || (travellerPoint - t.PlacementAnchor.Value).sqrMagnitude > 1f) { t.PlacementAnchor = travellerPoint; t.PlacementCursor = 0; }
        var anchor = t.PlacementAnchor.Value;
        var count = TameTravelPlacementRules.CandidateCount(horizontal);
        var start = t.PlacementCursor % count;
        // At most 64 candidates are tried per call. The index wraps modulo the candidate count.
        for (var step = 0; step < 64; step++)
        {
        var offset2 = (start + step) % count;
        // The cursor moves past this candidate first, unless a retry path below sets it back to
        // offset2.
        t.PlacementCursor = (offset2 + 1) % count;
        if (evidence) t.PlacementCandidates++;
        var probe = TameTravelPlacementRules.Candidate(offset2, horizontal, t.Journey.Exit, anchor, facing);
        if (evidence) { t.PlacementLastProbe = probe; t.PlacementSupportHeight = null; }
        _candidateReason = null;
        var candidate = ProbeLanding(probe);
        if (candidate == null) { if (evidence) Reject(t, _candidateReason ?? "no_safe_ground_position"); continue; }
        // The escape walk heads outward from the anchor. If the candidate sits on the anchor, it
        // uses the facing direction instead.
        var outward = candidate.Value - anchor; outward.y = 0;
        if (outward.sqrMagnitude < .001f) outward = facing;
        // Recorded support height is the capsule's bottom, minus the 0.15 m lift that ProbeGround
        // adds.
        if (evidence) t.PlacementSupportHeight = candidate.Value.y - extent + offset.y - .15f;
        bool found;
        // _probeWalkout is set while HasEscape runs, so probe failures there are counted as
        // walkout rejections and do not replace the candidate's reason. The finally block clears
        // it even on an exception.
        var before = walkClock; _probeWalkout = true;
        try { found = TameTravelPlacementRules.HasEscape(candidate.Value, outward, Math.Max(3f, horizontal + 2f), ground, clear, ref walkClock); }
        finally { _probeWalkout = false; }
        if (found)
        {
            accessProbes++;
            // Turns the lifted capsule centre back into a ground-level point for the path check.
            var pathPoint = candidate.Value - Vector3.up * (extent - offset.y + .15f);
            // The warmup deadline is set once per transfer, 4 s after the first candidate that has
            // an escape.
            var until = t.PlacementAccessWarmupUntil ??= now + 4f;
            if (_access.Reachable(traveller.GetPosition(), pathPoint, out var reason))
            {
                position = candidate.Value;
                t.PlacementTraveller = traveller.GetPosition();
                WaitReason = "placed";
                return true;
            }
            if (evidence) Reject(t, reason);
            WaitReason = reason;
            // While still inside the warmup window, an access path that is not ready keeps this
            // same candidate for the next call.
            if (reason == "access_path_unready_or_blocked" && now < until)
            {
                t.PlacementCursor = offset2; return false;
            }
            // At most four reachability checks are made per call.
            if (accessProbes >= 4) return false;
        }
        else
        {
            // EscapeDeferred reads how much the walk clock moved. A deferred search retries the
            // same candidate next call; a blocked route moves on.
            var deferred = TameTravelPlacementRules.EscapeDeferred(before, walkClock);
            WaitReason = deferred ? "destination_escape_search_deferred" : "destination_escape_route_blocked";
            if (evidence) Reject(t, WaitReason);
            if (deferred)
            {
                t.PlacementCursor = offset2; return false;
            }
        }
        }
        // All 64 steps were used up; WaitReason keeps the last rejection.
        return false;
    }
    /// <summary>
    /// Makes up to four passes. Each pass grounds the point, and if padding overlaps, pushes it out
    /// by the summed penetration plus 5 cm and tries again. For example, a push of (0.3, 0, 0.4)
    /// has length 0.5, so the point moves 0.55 m that way.
    /// </summary>
    Vector3? ProbeLanding(Vector3 candidate)
    {
        for (var pass = 0; pass < 4; pass++)
        {
            var local = candidate - _probeTransfer.Journey.Exit;
            if (local.x * local.x + local.z * local.z > 48f * 48f) { Note("landing_range"); return null; }
            var support = ProbeGround(candidate);
            if (support == null) return null;
            if (!Crowded(support.Value, out var away)) return support;
            Note("obstacle_padding");
            // Gives up on the last pass, or when the overlaps cancel out and leave no direction to
            // push.
            if (pass == 3 || away.sqrMagnitude < .0001f) return null;
            candidate = support.Value + away.normalized * (away.magnitude + .05f);
            if (_probeEvidence) _probeTransfer.PlacementLastProbe = candidate;
        }
        return null;
    }
    /// <summary>
    /// Tests a capsule widened by a 0.75 m keepout. Its centre is raised by 0.7, so its bottom sits
    /// only 0.05 m below the body's bottom instead of 0.75 m. A full buffer counts as crowded with
    /// a zero push, which makes ProbeLanding give up.
    /// </summary>
    bool Crowded(Vector3 root, out Vector3 away)
    {
        away = Vector3.zero;
        const float Keepout = .75f;
        var radius = _probeRadius + Keepout;
        var center = root + _probeCenterOffset + Vector3.up * (Keepout - .05f);
        var count = Physics.OverlapCapsuleNonAlloc(center + _probeAxis * _probeHalfLine, center - _probeAxis * _probeHalfLine, radius, _overlaps, _obstacles, QueryTriggerInteraction.Ignore);
        if (count == 0) return false; if (count == _overlaps.Length) return true;
        var padding = PaddingProbe();
        padding.radius = radius; padding.height = 2f * (_probeHalfLine + radius); padding.direction = _probeDirection; padding.enabled = true;
        try { for (var i = 0; i < count; i++) { var other = _overlaps[i]; _overlaps[i] = null; if (other != null && Physics.ComputePenetration(padding, center, _probeRotation, other, other.transform.position, other.transform.rotation, out var direction, out var distance)) away += direction * distance; } }
        finally { padding.enabled = false; }
        // The push is kept horizontal so the point is then grounded again.
        away.y = 0; return true;
    }
    /// <summary>
    /// A hidden trigger capsule on layer 2, created once and enabled only while penetration is
    /// computed. Dispose destroys it.
    /// </summary>
    CapsuleCollider PaddingProbe()
    {
        if (_padding != null) return _padding;
        var probe = new GameObject("HeimKit TameTravel padding probe") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
        _padding = probe.AddComponent<CapsuleCollider>(); _padding.isTrigger = true; _padding.enabled = false; _padding.center = Vector3.zero;
        return _padding;
    }
    Vector3? ProbeGround(Vector3 p)
    {
        Vector3? Rejected(string reason) { Note(reason); return null; }
        if (!_surfaces.Probe(p, out var ground, out var up, out var reason))
        {
            if (_surfaces.Unsupported != null) Name(_probeTransfer.PlacementSurfaceBlocks, _surfaces.Unsupported);
            return Rejected(reason);
        }
        if (Math.Abs(ground - _probeTransfer.Journey.Exit.y) > 24f) return Rejected("vertical_range");
        // Lifts the point so the capsule's bottom sits 0.15 m above the ground. For example,
        // ground 10, extent 1 and offset.y 1 give p.y 10.15.
        p.y = ground + _probeExtent - _probeCenterOffset.y + .15f;
        // The roof ray starts 0.1 m above the ground so it does not hit the surface it stands on.
        var roof = Roof(new Vector3(p.x, ground + .1f, p.z));
        if (roof != null) { Name(_probeTransfer.PlacementSurfaceBlocks, roof + ":building_overhead"); return Rejected("building_overhead"); }
        var local = p - _probeTransfer.Journey.Exit;
        // This limit is 56 m measured in 3D, while ProbeLanding uses 48 m measured horizontally.
        if (local.sqrMagnitude > 56f * 56f) return Rejected("walkout_range");
        var footprint = FootprintOffsets;
        // All nine footprint samples must find ground that SupportedFootprint accepts, measured
        // against the centre height and surface normal.
        for (var i = 0; i < footprint.Length; i++) if (!_surfaces.Probe(p + footprint[i] * _probeHorizontalExtent, out var side, out local, out reason) || !TameTravelPlacementRules.SupportedFootprint(ground, side, footprint[i] * _probeHorizontalExtent, up)) return Rejected("footprint_support");
        // Keeps 1.5 m from players, 6 m from other placements and each creature's own clearance,
        // all added to the body's horizontal extent.
        for (var i = 0; i < _players.Count; i++) { local = _players[i] - p; if (local.sqrMagnitude < (_probeHorizontalExtent + 1.5f) * (_probeHorizontalExtent + 1.5f)) return Rejected("player_clearance"); }
        for (var i = 0; i < _placements.Count; i++) { local = _placements[i] - p; if (local.sqrMagnitude < (_probeHorizontalExtent + 6f) * (_probeHorizontalExtent + 6f)) return Rejected("follower_clearance"); }
        for (var i = 0; i < _creatures.Count; i++) { local = _creatures[i].position - p; if (local.sqrMagnitude < (_probeHorizontalExtent + _creatures[i].clearance) * (_probeHorizontalExtent + _creatures[i].clearance)) return Rejected("creature_clearance"); }
        var center = p + _probeCenterOffset;
        // Uses a 5 cm margin around the body. On a clear test it returns the lifted point.
        if (!Physics.CheckCapsule(center + _probeAxis * _probeHalfLine, center - _probeAxis * _probeHalfLine, _probeRadius + .05f, _solid, QueryTriggerInteraction.Ignore)) return p;
        if (_probeEvidence && !_probeWalkout) Name(_probeTransfer.PlacementOverlapHits, Overlapping(center));
        return Rejected("solid_overlap");
    }
    /// <summary>
    /// Casts up to 64 m against pieces. Hits whose object has a zero creator are ignored. The first
    /// hit with no object data or with a creator is returned by name. A full buffer reports a
    /// capacity problem instead.
    /// </summary>
    string Roof(Vector3 point)
    {
        var count = Physics.RaycastNonAlloc(point, Vector3.up, _roofs, 64f, _building, QueryTriggerInteraction.Ignore);
        string residual = count == _roofs.Length ? "roof_probe_capacity" : null;
        for (var i = 0; i < count; i++)
        {
            var collider = _roofs[i].collider; _roofs[i] = default;
            if (residual != null || collider == null) continue;
            var view = collider.GetComponentInParent<ZNetView>(); var zdo = view != null ? view.GetZDO() : null;
            if (zdo == null || zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) residual = view != null ? Utils.GetPrefabName(view.gameObject) : collider.name;
        }
        return residual;
    }
    /// <summary>
    /// Returns the first non-terrain hit as "layer:name", otherwise the first terrain hit,
    /// otherwise "unknown".
    /// </summary>
    string Overlapping(Vector3 center)
    {
        var count = Physics.OverlapCapsuleNonAlloc(center + _probeAxis * _probeHalfLine, center - _probeAxis * _probeHalfLine,
            _probeRadius + .05f, _overlaps, _solid, QueryTriggerInteraction.Ignore);
        string name = null;
        string terrain = null;
        for (var i = 0; i < count; i++)
        {
            var collider = _overlaps[i]; _overlaps[i] = null;
            if (collider == null || name != null) continue;
            var layer = LayerMask.LayerToName(collider.gameObject.layer);
            var view = collider.GetComponentInParent<ZNetView>();
            var found = layer + ":" + (view != null ? Utils.GetPrefabName(view.gameObject) : collider.name);
            if (layer == "terrain") terrain ??= found;
            else name = found;
        }
        return name ?? terrain ?? "unknown";
    }
    /// <summary>
    /// Caps each table at 16 distinct keys; later new keys are counted under "other". Nothing is
    /// recorded during the walkout.
    /// </summary>
    void Name(Dictionary<string, int> counts, string key)
    {
        if (!_probeEvidence || _probeWalkout) return;
        Count(counts, counts.Count >= 16 && !counts.ContainsKey(key) ? "other" : key);
    }
    /// <summary>
    /// Sweeps the body capsule, with a 5 cm margin, along the step from before to after.
    /// </summary>
    bool ProbeClear(Vector3 before, Vector3 after)
    {
        var center = before + _probeCenterOffset; var delta = after - before;
        var clear = !Physics.CapsuleCast(center + _probeAxis * _probeHalfLine, center - _probeAxis * _probeHalfLine,
            _probeRadius + .05f, delta.normalized, out _, delta.magnitude, _solid, QueryTriggerInteraction.Ignore);
        if (!clear) Note("walkout_collision");
        return clear;
    }
    bool _probeWalkout;
    string _candidateReason;
    /// <summary>
    /// During the walkout, reasons are counted per transfer. Otherwise only the latest reason for
    /// the candidate is kept.
    /// </summary>
    void Note(string reason)
    {
        if (!_probeEvidence) return;
        if (_probeWalkout) Count(_probeTransfer.PlacementWalkoutRejections, reason);
        else _candidateReason = reason;
    }
    private static void Reject(AnimalTransfer t, string reason) => Count(t.PlacementRejections, reason);
    private static void Count(Dictionary<string, int> counts, string reason) => counts[reason] = counts.TryGetValue(reason, out var count) ? count + 1 : 1;
    /// <summary>
    /// Shifts the spawn and patrol points by the same delta as the body, so they keep their
    /// offsets. For example, a body at the origin with spawn at (5,0,0), moved to (100,0,0), gets
    /// spawn (105,0,0).
    /// </summary>
    public static void Move(AnimalTransfer t, Vector3 position)
    {
        var z = t.Record; var from = position - z.GetPosition();
        z.Set(ZDOVars.s_spawnPoint, z.GetVec3(ZDOVars.s_spawnPoint, z.GetPosition()) + from);
        if (z.GetBool(ZDOVars.s_patrol, false)) z.Set(ZDOVars.s_patrolPoint, z.GetVec3(ZDOVars.s_patrolPoint, z.GetPosition()) + from);
        z.SetPosition(position); z.SetRotation(t.Journey.DestinationRotation);
        z.Set(ZDOVars.s_velHash, Vector3.zero); z.Set(ZDOVars.s_bodyVelHash, Vector3.zero); z.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);
        // Stamps the record with the current network time in ticks.
        z.Set("heimkit_tametravel_stamp", ZNet.instance.GetTime().Ticks);
        var view = ZNetScene.instance.FindInstance(z);
        if (view != null)
        {
            view.transform.SetPositionAndRotation(position, t.Journey.DestinationRotation);
            if (view.GetComponent<Rigidbody>() is { } body) { body.position = position; body.rotation = t.Journey.DestinationRotation; if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; } }
            // Resets ground contact, sets the tracked air altitude to the new height and clears
            // the fall timer.
            if (view.GetComponent<Character>() is { } creature) { ResetGround(creature); MaxAltitude(creature) = position.y; LastGroundTouch(creature) = 1f; FallTimer(creature) = 0f; }
            if (view.GetComponent<MonsterAI>() is { } ai)
            {
                Path(ai)?.Clear(); SpawnPoint(ai) = z.GetVec3(ZDOVars.s_spawnPoint, position);
                var follow = ZNetScene.instance.FindInstance(t.Journey.Character);
                // A waiting creature drops its follow target and takes a patrol point. Otherwise
                // it follows the traveller if the traveller is loaded.
                if (t.Waiting) { ai.SetFollowTarget(null); ai.SetPatrolPoint(); }
                else if (follow != null) ai.SetFollowTarget(follow);
            }
        }
        // Syncs transforms so later placement queries see the moved body.
        Physics.SyncTransforms();
    }
    /// <summary>
    /// With no capsule or scale it returns 32 m. Upright capsules use the radius only; others add
    /// half the height. For example, radius 0.5, height 3, direction 2 and scale 1 give 2 + 1 = 3.
    /// </summary>
    static float BodyClearance(ZDO z)
    {
        var capsule = PrefabRegistry.Component<CapsuleCollider>(PrefabRegistry.Current.Prefab(z.GetPrefab()));
        if (capsule == null || !TameTravelRules.Scale(z, out var scale)) return 32f;
        return (capsule.radius + (capsule.direction == 1 ? 0 : capsule.height * .5f)) * scale.x + 1f;
    }
    public void Dispose() { _context.Dispose(); if (_padding != null) { UnityEngine.Object.Destroy(_padding.gameObject); _padding = null; } }
}
