/*
 * Carries friendly skeleton summons along with a player through a portal. While a cast coroutine
 * runs inside ObserveCast, SpawnCommand stamps each new skeleton record with the caster's player
 * ID. When a teleport starts, Begin collects nearby stamped skeletons that follow the player and
 * records each one's ZDO, id and owner revision. DeferDistanceCheck and Expire use that list
 * during the teleport. Finish moves each still-valid follower to a free landing spot beside the
 * player at the exit and then clears all state.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

internal sealed class TameTravelSummons
{
    internal static readonly int Skeleton = "Skeleton_Friendly".GetStableHashCode();
        private static readonly int FloorLayers = LayerMask.GetMask(
            "terrain", "Default", "static_solid", "Default_small", "piece");
    /// <summary>
    /// The record key holding the summoning player's ID; 0 means the record is not stamped.
    /// </summary>
    internal static readonly int Summoner =
        "heimkit_deadraiser_summoner".GetStableHashCode();

    private readonly TameTravelSettings _settings;
    private Player _caster;
    private Player _traveller;
    private ZDOID _character;
    private Vector3 _from;
    private Vector3 _exit;
    private Quaternion _rotation;
    private readonly List<(ZDO, ZDOID, ushort)> _followers = [];
    private readonly List<Vector3> _landings = [];
    private Func<bool> _pairValid;
    private float _deadline;

    internal TameTravelSummons(TameTravelSettings settings) => _settings = settings;

    internal bool Pending => _followers.Count != 0;

    internal void SpawnCommand(Player player, ZDO record)
    {
        // Stamps only while ObserveCast has set this player as caster, only records this client
        // owns, and only unstamped skeletons, so the first stamp is kept.
        if (!_settings.SummonTravel.Value || player != _caster ||
            player.GetPlayerID() == 0 || record == null || !record.IsValid() ||
            !record.IsOwner() || record.GetPrefab() != Skeleton ||
            record.GetLong(Summoner, 0L) != 0L)
        {
            return;
        }

        record.Set(Summoner, player.GetPlayerID());
    }

    /// <summary>
    /// _caster holds the caster only for each single MoveNext step, so only spawns made inside the
    /// coroutine are stamped. The old value is restored even if the step throws. The wrapped
    /// coroutine is disposed when enumeration ends or is abandoned.
    /// </summary>
    internal IEnumerator ObserveCast(IEnumerator spawn, Player caster)
    {
        try
        {
            while (true)
            {
                Player oldCaster = _caster;
                _caster = caster;
                bool more;
                try { more = spawn.MoveNext(); }
                finally { _caster = oldCaster; }
                if (!more) { yield break; }
                yield return spawn.Current;
            }
        }
        finally { (spawn as IDisposable)?.Dispose(); }
    }

    internal void Begin(Player player, Vector3 from, TameTravelSummonGate gate) =>
        Begin(player, from, gate.Exit, gate.Rotation, gate.Valid);

    internal void Begin(Player player, Vector3 from, Vector3 exit,
        Quaternion rotation, Func<bool> pairValid)
    {
        // Clears any earlier traversal first, so a rejected Begin leaves nothing pending.
        Cancel();
        if (!_settings.SummonTravel.Value || player.IsDead() || !player.IsTeleporting() ||
            player.GetPlayerID() == 0 || !pairValid()) { return; }

        CandidateView view = TameTravelRules.Nearby(from,
            (record, _) => record.GetPrefab() == Skeleton);
        if (view is null) { return; }
        _traveller = player;
        _character = player.GetZDOID();
        _from = from;
        _exit = exit;
        _rotation = rotation;
        _pairValid = pairValid;
        // Unscaled time is used so the window is not affected by time scale. SamePlayer fails
        // after this deadline.
        _deadline = Time.unscaledTime + _settings.TravelWindowSeconds.Value;
        foreach (ZDO record in view)
        {
            if (!Eligible(record, player)) { continue; }
            ZNetView zdoView = ZNetScene.instance.FindInstance(record);
            if (zdoView == null ||
                zdoView.GetComponent<MonsterAI>()?.GetFollowTarget() != player.gameObject)
            { continue; }
            Character character = zdoView.GetComponent<Character>();
            if (character is null || character.IsDead()) { continue; }
            // The owner revision is saved so later checks can detect that ownership changed in the
            // meantime.
            _followers.Add((record, record.m_uid, record.OwnerRevision));
            if (_followers.Count == _settings.MaxFollowersPerTraversal.Value) { break; }
        }
        // Resets the traveller and gate check when no follower qualified.
        if (!Pending) { Cancel(); }
    }

    /// <summary>
    /// Checks range with squared distances. For example, a 10 m range accepts a squared distance up
    /// to 100.
    /// </summary>
    private bool Eligible(ZDO record, Player player) =>
        record.IsValid() && record.Persistent &&
        record.GetPrefab() == Skeleton && record.IsOwner() &&
        NativeCharacterHealth.IsAlive(record) &&
        record.GetLong(Summoner, 0L) == player.GetPlayerID() &&
        record.GetString(ZDOVars.s_follow, "") == player.GetPlayerName() &&
        (record.GetPosition() - _from).sqrMagnitude <=
            Mathf.Pow(_settings.FollowerRangeMeters.Value, 2f);

    internal void Forget(ZDO record)
    {
        if (record == null) { return; }
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = _followers.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(record, _followers[i].Item1))
            { _followers.RemoveAt(i); }
        }
        if (!Pending) { Cancel(); }
    }

    internal void Cancel()
    {
        _followers.Clear();
        _landings.Clear();
        _traveller = null;
        _pairValid = null;
    }

    /// <summary>
    /// Drops pending followers when the local player is no longer the tracked, living traveller
    /// inside the deadline, or has stopped teleporting.
    /// </summary>
    internal void Expire()
    {
        if (_traveller != null && Pending &&
            (!SamePlayer(Player.m_localPlayer) || !_traveller.IsTeleporting()))
        { Cancel(); return; }
        if (Pending && _traveller == null) { Cancel(); }
    }

    private bool SamePlayer(Player player) =>
        player != null && ReferenceEquals(player, _traveller) &&
        player.GetZDOID() == _character && !player.IsDead() &&
        Time.unscaledTime <= _deadline;

    /// <summary>
    /// True only during the tracked teleport, and only for a skeleton whose ZDO object, id and
    /// owner revision all still match an entry and which is still eligible.
    /// </summary>
    internal bool DeferDistanceCheck(Tameable tame)
    {
        if (!Pending || !SamePlayer(Player.m_localPlayer) ||
            !Player.m_localPlayer.IsTeleporting())
        { return false; }
        ZDO record = tame.GetComponent<ZNetView>()?.GetZDO();
        if (record == null || record.GetPrefab() != Skeleton) { return false; }
        foreach ((ZDO owned, ZDOID id, ushort revision) in _followers)
        {
            if (ReferenceEquals(record, owned) && record.m_uid == id &&
                record.OwnerRevision == revision &&
                Eligible(record, Player.m_localPlayer)) { return true; }
        }
        return false;
    }

    internal int Finish(Player player, Action<ZDOID, ZDOID, Vector3> relocated)
    {
        try
        {
            // Moves nothing until the teleport has finished, the portal pair is still valid, the
            // player is within 1 m of the exit (squared distance 1) and the exit area is loaded
            // with a floor.
            if (!Pending || !SamePlayer(player) || player.IsTeleporting() ||
                _pairValid?.Invoke() != true ||
                (player.transform.position - _exit).sqrMagnitude > 1f ||
                !ZNetScene.instance.IsAreaReady(_exit) ||
                !ZoneSystem.instance.FindFloor(_exit, out _))
            { return 0; }
            foreach ((ZDO record, ZDOID id, ushort revision) in _followers)
            {
                // Skips any record that was replaced in ZDOMan or changed owner since Begin.
                if (!ReferenceEquals(ZDOMan.instance.GetZDO(id), record) ||
                    record.m_uid != id || record.OwnerRevision != revision ||
                    !Eligible(record, player)) { continue; }
                ZNetView instance = ZNetScene.instance.FindInstance(record);
                // A follower with no loaded instance is checked only through its record data in
                // Eligible.
                if (instance != null)
                {
                    if (instance.GetComponent<MonsterAI>()
                        ?.GetFollowTarget() != player.gameObject) { continue; }
                    Character character = instance.GetComponent<Character>();
                    if (character is null || character.IsDead()) { continue; }
                }
                // Passing the landings already used keeps followers from being placed on top of
                // each other.
                if (!Landing(record, player.transform.position, _rotation,
                    _landings, out Vector3 targetLanding)) { continue; }
                TameTravelPlacement.Move(record, targetLanding, _rotation, _character,
                    waiting: false);
                ZDOMan.instance.ForceSendZDO(id);
                _landings.Add(targetLanding);
                relocated(_character, id, targetLanding);
            }
            // The count of followers moved. The finally block cancels in every case, so each Begin
            // supports one Finish.
            return _landings.Count;
        }
        finally { Cancel(); }
    }

    /// <summary>
    /// Finds a free spot on the ground for a skeleton's capsule near origin and returns the record
    /// position that puts the capsule there. It needs an upright (Y-axis) capsule. The radius
    /// scales by x, and the height by y with a minimum of one diameter; for example, radius 0.4 at
    /// scale 1 gives height at least 0.8.
    /// </summary>
    internal static bool Landing(ZDO record, Vector3 origin, Quaternion rotation,
        List<Vector3> landings, out Vector3 position)
    {
        position = default;
        CapsuleCollider capsule = PrefabRegistry.Component<CapsuleCollider>(
            PrefabRegistry.Current.Prefab(Skeleton));
        if (capsule == null || capsule.direction != 1 ||
            !TameTravelRules.Scale(record, out Vector3 scale)) { return false; }
        float radius = capsule.radius * scale.x;
        float height = Mathf.Max(2f * radius, capsule.height * scale.y);
        for (int i = 0; i < 16; i++)
        {
            // Tries 16 spots: indexes 0 to 7 on a 1.6 m ring and 8 to 15 on a 2.6 m ring, every 45
            // degrees.
            Vector3 offset = Quaternion.Euler(0f, i % 8 * 45f, 0f) *
                Vector3.forward * (i < 8 ? 1.6f : 2.6f);
            // The ray starts 1 m above the spot and reaches 2 m down. A spot is kept only if its
            // floor is fairly level (normal y at least 0.8), within 0.65 m of origin height, not
            // on a rigidbody and above water.
            if (!Physics.Raycast(origin + offset + Vector3.up, Vector3.down,
                    out RaycastHit floor, 2f, FloorLayers,
                    QueryTriggerInteraction.Ignore) || floor.normal.y < 0.8f ||
                Mathf.Abs(floor.point.y - origin.y) > 0.65f ||
                floor.rigidbody != null || floor.point.y <= ZoneSystem.instance.m_waterLevel)
            { continue; }
            // The lower sphere centre sits a radius plus 0.12 m above the floor, leaving a small
            // gap.
            Vector3 bottom = floor.point + Vector3.up * (radius + 0.12f);
            Vector3 top = bottom + Vector3.up * (height - 2f * radius);
            // The spot is rejected if the capsule overlaps anything there, or if a sweep of the
            // capsule from above origin out to the spot hits floor layers on the way.
            if (Physics.CheckCapsule(bottom, top, radius, ~0, QueryTriggerInteraction.Ignore) ||
                Physics.CapsuleCast(bottom - offset, top - offset, radius, offset.normalized,
                    offset.magnitude, FloorLayers, QueryTriggerInteraction.Ignore)) { continue; }
            // Converts the capsule's centre into the record position by subtracting the rotated,
            // scaled collider centre.
            position = (bottom + top) * 0.5f -
                rotation * Vector3.Scale(capsule.center, scale);
            bool occupied = false;
            foreach (Vector3 landing in landings)
            {
                // Spots must be apart by more than the square root of (2r)^2 + 0.25. For r = 0.4
                // that is the square root of 0.89, about 0.94 m.
                if ((landing - position).sqrMagnitude < 4f * radius * radius + 0.25f)
                { occupied = true; }
            }
            if (!occupied) { return true; }
        }
        return false;
    }
}
