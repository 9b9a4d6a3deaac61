/*
 * Reports player pickaxe strikes to the impact callback as a point plus the struck ZDO, or
 * ZDOID.None for terrain digs. Install subscribes Observe to routed peer packets. A remote attack
 * trigger is only remembered in _recent, while digs and hits are validated against the sender's
 * character and reported at once. Accepted terrain and Silver changes are reported only when
 * RecentNear finds exactly one recently triggering peer nearby. Local strikes are queued by
 * ObserveLocal and drained by ProcessLocal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using HeimKit.Core.Native;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

internal sealed class SharedMapSilverDiscovery : IDisposable {
    private ZDOMan _world;
    private IPlayerPresence _presence;
    private PlayerRoutedMessages _messages;
    private Action<Vector3, ZDOID> _impact;
    private Action<Exception> _failed;
    private System.IDisposable _subscription;
    private int _terrainBudget;
    private float _terrainWindow;
    /// <summary>
    /// Stable hash of the terrain compiler prefab name; digs and accepted terrain changes count
    /// only on ZDOs of this prefab.
    /// </summary>
    internal static readonly int TerrainPrefab = StringExtensionMethods.GetStableHashCode("_TerrainCompiler");
    /// <summary>
    /// Per peer: the character the last attack trigger was routed for and its Time.unscaledTime. An
    /// entry counts for three seconds, and the map is capped at 4096 peers.
    /// </summary>
    private readonly Dictionary<long, (ZDOID RoutedActor, float Seen)> _recent = new();
    private readonly Queue<(ZDOID Actor, Vector3 Point, ZDOID Target, float Seen)> _localImpacts = new();
    public SharedMapSilverDiscovery(ZDOMan world, IPlayerPresence presence,
        PlayerRoutedMessages messages, Action<Vector3, ZDOID> impact, Action<Exception> failed) {
        _world = world; _presence = presence; _messages = messages;
        _impact = impact; _failed = failed;
    }
    /// <summary>
    /// Fails before subscribing if the terrain prefab has no TerrainComp. Errors raised inside the
    /// subscription go to the failed callback.
    /// </summary>
    public void Install() {
        if (PrefabRegistry.Component<TerrainComp>(PrefabRegistry.Current.Prefab(TerrainPrefab)) == null)
            throw new InvalidOperationException("Native terrain compiler is unavailable for Silver discovery.");
        _subscription = _messages.Subscribe(Observe, _failed);
    }

    /// <summary>
    /// Accepts a peer whose character ZDO is valid, owned by that peer, alive with finite positive
    /// health, at a finite position outside interiors, and holding a pickaxe. Health defaults to
    /// NaN, so a missing value fails the finite check.
    /// </summary>
    private bool Actor(ZNetPeer peer, out ZDO actor, out Vector3 position, out string animation) {
        actor = null; position = default; animation = "";
        if (!peer.IsReady() || peer.m_characterID.IsNone()) return false;
        actor = _world.GetZDO(peer.m_characterID);
        if (actor == null || !actor.IsValid() || actor.GetOwner() != peer.m_uid || actor.GetBool(ZDOVars.s_dead)) return false;
        float health = actor.GetFloat(ZDOVars.s_health, float.NaN);
        position = actor.GetPosition();
        if (!SharedMapExploration.Finite(health) || health <= 0f || !Finite(position) || Character.InInterior(position)) return false;
        return Pickaxe(actor, out animation);
    }

    /// <summary>
    /// The attack animation name is required because AttackTrigger compares routed triggers against
    /// it.
    /// </summary>
    private static bool Pickaxe(ZDO actor, out string animation) {
        animation = "";
        ItemDrop item = PrefabRegistry.Component<ItemDrop>(PrefabRegistry.Current.Prefab(actor.GetInt(ZDOVars.s_rightItem)));
        if (item == null || item.m_itemData.m_shared.m_skillType != Skills.SkillType.Pickaxes) return false;
        animation = item.m_itemData.m_shared.m_attack?.m_attackAnimation ?? "";
        return animation.Length > 0;
    }

    private static bool Finite(Vector3 point) => SharedMapExploration.Finite(point.x) && SharedMapExploration.Finite(point.y) && SharedMapExploration.Finite(point.z);
    /// <summary>
    /// Squared 3D distance against 64: a point 8 m away is near, one 8.01 m away is not.
    /// </summary>
    private static bool Near(Vector3 actor, Vector3 point) => Finite(point) && (actor - point).sqrMagnitude <= 8f * 8f;
    /// <summary>
    /// Accepts the animation itself or the animation plus one or two digits. With animation "atk",
    /// both "atk" and "atk12" pass, while "atk123" and "atkx" fail.
    /// </summary>
    private static bool AttackTrigger(string trigger, string animation) {
        if (trigger == animation) return true;
        if (!trigger.StartsWith(animation, StringComparison.Ordinal) || trigger.Length > animation.Length + 2) return false;
        string suffix = trigger.Substring(animation.Length);
        return suffix.Length > 0 && suffix.All(c => c >= '0' && c <= '9');
    }

    private void Observe(ZRpc rpc, ZPackage packet) {
        if (ModuleScheduler.Current.Battle.Active || _presence.HasJoinedPlayers != true) return;
        ZNetPeer peer = _presence.Peers.FirstOrDefault(p => p.IsReady() && ReferenceEquals(p.m_rpc, rpc));
        if (peer == null) return;
        if (!RoutedActivityReader.TryRead(packet, peer.m_uid, out var target, out int method)) return;
        if (method != StringExtensionMethods.GetStableHashCode("SetTrigger")
            && method != StringExtensionMethods.GetStableHashCode("RPC_ApplyOperation")
            && method != StringExtensionMethods.GetStableHashCode("RPC_Damage")
            && method != StringExtensionMethods.GetStableHashCode("Hit")) return;
        if (!Actor(peer, out ZDO actor, out Vector3 position, out string animation)) return;
        if (!RoutedActivityReader.TryReadParameters(packet, peer.m_uid, out ZDOID targetId, out _, out ZPackage parameters) || parameters == null) return;

        // Reads that throw on malformed data are swallowed by the filtered catch below, dropping
        // the packet.
        try {
        if (method == StringExtensionMethods.GetStableHashCode("SetTrigger")) {
            string trigger = parameters.ReadString();
            // The trigger must target the sender's own character and consume the whole package, so
            // any trailing field rejects it.
            if (targetId != peer.m_characterID || trigger.Length > 128 || parameters.GetPos() != parameters.Size()
                || !AttackTrigger(trigger, animation)) return;
            // At the cap, entries older than three seconds or stamped in the future are purged
            // first. A new peer is refused if the map stays full, but a peer already present is
            // always refreshed. A trigger alone never reports an impact.
            if (_recent.Count >= 4096) {
                foreach (var key in _recent.Where(p => Time.unscaledTime < p.Value.Seen || Time.unscaledTime - p.Value.Seen > 3f).Select(p => p.Key).ToArray())
                    _recent.Remove(key);
            }
            if (_recent.Count < 4096 || _recent.ContainsKey(peer.m_uid))
                _recent[peer.m_uid] = (peer.m_characterID, Time.unscaledTime);
            return;
        }
        ZDO terrain = _world.GetZDO(targetId);
        if (terrain == null || !terrain.IsValid()) { return; }
        if (method == StringExtensionMethods.GetStableHashCode("RPC_ApplyOperation")) {
            if (terrain.GetPrefab() != TerrainPrefab) return;
            // The length prefix must lie between 17 and 64 and equal the bytes left. The position
            // is then rewound so ReadPackage reads that same prefix and body.
            int operationStart = parameters.GetPos();
            int byteCount = parameters.ReadInt();
            if (byteCount < 17 || byteCount > 64 || parameters.Size() - parameters.GetPos() != byteCount) return;
            parameters.SetPos(operationStart);
            if (DigPoint(parameters.ReadPackage(), position, out Vector3 point))
                _impact(point, ZDOID.None);
            return;
        }
        // Damage parameters are a HitData optionally followed by one non-negative int; any other
        // trailing byte count drops the packet.
        var hit = new HitData();
        hit.Deserialize(ref parameters);
        int remainingBytes = parameters.Size() - parameters.GetPos();
        if (remainingBytes == 4) { if (parameters.ReadInt() < 0) return; }
        else if (remainingBytes != 0) { return; }
        if (MiningHit(hit, peer.m_characterID, position))
            _impact(hit.m_point, targetId);
        } catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or FormatException) {
        }
    }

    private static bool MiningHit(HitData hit, ZDOID actor, Vector3 position)
        => hit.m_attacker == actor && hit.m_skill == Skills.SkillType.Pickaxes
            && SharedMapExploration.Finite(hit.m_damage.m_pickaxe) && hit.m_damage.m_pickaxe > 0f
            && Near(position, hit.m_point);

    /// <summary>
    /// Layout: a point, a target byte of 0 or 1, a second finite point only when that byte is 1,
    /// then the operation hash. That gives 12 + 1 + 4 = 17 bytes for 0 and 12 + 1 + 12 + 4 = 29
    /// bytes for 1. Any leftover byte, or a point more than 8 m from the actor, fails.
    /// </summary>
    private static bool DigPoint(ZPackage operation, Vector3 position, out Vector3 point) {
        point = operation.ReadVector3();
        byte target = operation.ReadByte();
        if (target > 1 || target == 1 && !Finite(operation.ReadVector3())) return false;
        return operation.ReadInt() == StringExtensionMethods.GetStableHashCode("digg_v3")
            && operation.GetPos() == operation.Size() && Near(position, point);
    }

    /// <summary>
    /// Local strikes need no trigger evidence; they are checked against the local character, and
    /// only the first parameter is examined. The queue holds at most 32 entries.
    /// </summary>
    internal void ObserveLocal(ZDOID target, string method, object[] parameters) {
        if (ModuleScheduler.Current.Battle.Active || _localImpacts.Count >= 32 || parameters.Length == 0) return;
        if (!WorldActors.TryLocal(out WorldActor actor)) return;
        ZDO localZdo = WorldActors.Resolve(actor);
        if (localZdo == null || !NativeCharacterHealth.IsAlive(localZdo) || !Pickaxe(localZdo, out string animation)) return;
        ZDO terrain = _world.GetZDO(target);
        if (terrain == null || !terrain.IsValid()) return;
        Vector3 position = Player.m_localPlayer.transform.position;
        if (!Finite(position) || Character.InInterior(position)) return;

        Vector3 point;
        if (method == "RPC_ApplyOperation") {
            if (terrain.GetPrefab() != TerrainPrefab
                || parameters[0] is not ZPackage original || original.Size() is < 17 or > 64) return;
            // Reading from a new ZPackage over the same bytes leaves the caller's package at its
            // own read position.
            try { if (!DigPoint(new ZPackage(original.GetArray()), position, out point)) return; } catch (IOException) { return; }
            target = ZDOID.None;
        } else if (parameters[0] is not HitData hit || !MiningHit(hit, actor.Character, position)) { return; }
        else point = hit.m_point;
        _localImpacts.Enqueue((actor.Character, point, target, Time.unscaledTime));
    }

    internal bool HasLocalImpacts => _localImpacts.Count > 0;

    /// <summary>
    /// Clears the queue if there is no local actor; otherwise it handles at most four entries per
    /// call, and skipped entries still use up that budget. Six queued strikes take two calls, four
    /// then two.
    /// </summary>
    internal void ProcessLocal(float now) {
        if (_localImpacts.Count == 0) return;
        if (!WorldActors.TryLocal(out WorldActor actor)) { _localImpacts.Clear(); return; }
        for (int budget = 4; budget > 0 && _localImpacts.Count > 0; budget--) {
            var observed = _localImpacts.Dequeue();
            if (observed.Actor != actor.Character || now < observed.Seen || now - observed.Seen > 3f) continue;
            _impact(observed.Point, observed.Target);
        }
    }

    /// <summary>
    /// Returns true only for exactly one peer whose trigger, routed within three seconds for its
    /// current character, comes from a character that still passes Actor within 8 m of the point.
    /// Two such peers make the change unattributable.
    /// </summary>
    private bool RecentNear(Vector3 point) {
        float now = Time.unscaledTime;
        int unique = 0;
        for (int i = 0; i < _presence.Peers.Count; i++) {
            ZNetPeer peer = _presence.Peers[i];
            if (_recent.TryGetValue(peer.m_uid, out var recent) && recent.RoutedActor == peer.m_characterID
                && now >= recent.Seen && now - recent.Seen <= 3f && Actor(peer, out _, out Vector3 actorPosition, out _) && Near(actorPosition, point)
                && ++unique > 1) return false;
        }
        return unique == 1;
    }

    /// <summary>
    /// Terrain writes are checked at most 32 times per one-second window; the window restarts after
    /// a second or when the clock reads earlier than its start. The snapshot point must also have
    /// been lowered against the previous bytes.
    /// </summary>
    public void AcceptedTerrain(ZDO zdo, byte[] previous) {
        if (_recent.Count == 0 || zdo.GetPrefab() != TerrainPrefab || previous == null) return;
        float now = Time.unscaledTime;
        if (now < _terrainWindow || now - _terrainWindow >= 1f) { _terrainWindow = now; _terrainBudget = 0; }
        if (_terrainBudget++ >= 32) return;
        Models.TerrainSnapshot after = SharedMapTerrainData.Read(zdo.GetByteArray(ZDOVars.s_TCData));
        if (after == null) return;
        Vector3 point = new(after.X, after.Y, after.Z);
        if (!RecentNear(point) || !SharedMapTerrainData.Lowered(SharedMapTerrainData.Read(previous), after))
            return;
        _impact(point, ZDOID.None);
    }

    /// <summary>
    /// The same health key is read as both a string and a float. A changed string or a finite drop
    /// in health counts as mining, and the Silver ZDO becomes the reported target.
    /// </summary>
    public void AcceptedSilver(ZDO zdo, Models.MapReplicationSnapshot before) {
        if (before.PreviousPrefab != zdo.GetPrefab())
            return;
        string miningString = zdo.GetString(ZDOVars.s_health, "");
        float miningHealth = zdo.GetFloat(ZDOVars.s_health, float.NaN);
        if ((miningString != before.MiningString || SharedMapExploration.Finite(miningHealth) && SharedMapExploration.Finite(before.MiningHealth) && miningHealth < before.MiningHealth)
            && RecentNear(zdo.GetPosition()))
            _impact(zdo.GetPosition(), zdo.m_uid);
    }

    /// <summary>
    /// Clearing the field first makes a second Dispose skip the unsubscription. Both stores are
    /// emptied even if the unsubscription throws.
    /// </summary>
    public void Dispose() {
        IDisposable subscription = _subscription;
        _subscription = null;
        try { subscription?.Dispose(); } finally { _recent.Clear(); _localImpacts.Clear(); }
    }
}
