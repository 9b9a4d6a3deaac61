/*
 * Turns pickaxe activity by connected players into map impact points that are passed to the impact
 * callback. After Install subscribes to routed client messages, pickaxe attack triggers are
 * remembered per peer for three seconds. Terrain dig operations and pickaxe hits near the sender's
 * character report impacts directly. AcceptedTerrain and AcceptedSilver are called after terrain
 * or ore state changes, and they report only when exactly one recently swinging pickaxe holder
 * stands within eight units. Dispose ends the subscription and clears the remembered swings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

namespace HeimKit.Features.SharedMap {
  // Released weapon swings, digging operations and packed client pick hits supply evidence.
  internal sealed class SharedMapSilverDiscovery : IDisposable {
    /// <summary>
    /// Prefab hash of the terrain compiler object; RPC_ApplyOperation targets and terrain ZDOs
    /// passed to AcceptedTerrain must match it.
    /// </summary>
    internal static readonly int TerrainPrefab = "_TerrainCompiler".GetStableHashCode();
    private readonly ZDOMan _world;
    private readonly IPlayerPresence _presence;
    private readonly PlayerRoutedMessages _messages;
    private readonly Action<Vector3, ZDOID> _impact;
    private readonly Action<Exception> _failed;
    /// <summary>
    /// Last accepted attack trigger per peer uid, stored with the character id and unscaled time;
    /// entries count as fresh for three seconds, and new peers are capped at 4096 entries.
    /// </summary>
    private readonly Dictionary<long, (ZDOID actor, float time)> _recent = new();
    private IDisposable _subscription;
    /// <summary>
    /// Number of AcceptedTerrain calls counted in the one-second window that starts at
    /// _terrainWindow.
    /// </summary>
    private int _terrainBudget;
    private float _terrainWindow;

    public SharedMapSilverDiscovery(
        ZDOMan world,
        IPlayerPresence presence,
        PlayerRoutedMessages messages,
        Action<Vector3, ZDOID> impact,
        Action<Exception> failed) {
      _world = world;
      _presence = presence;
      _messages = messages;
      _impact = impact;
      _failed = failed;
    }

    public void Install() {
      // Install fails when the terrain prefab has no TerrainComp, so no subscription exists
      // without it.
      if (PrefabRegistry.Component<TerrainComp>(
              PrefabRegistry.Current.Prefab(TerrainPrefab)) == null)
        throw new InvalidOperationException("Native terrain compiler is unavailable for Silver discovery.");
      _subscription = _messages.Subscribe(Observe, _failed);
    }

    /// <summary>
    /// Succeeds only for a ready peer whose character ZDO is valid, owned by that peer, not dead,
    /// with finite positive health, outside interiors, and holding a right-hand item with the
    /// Pickaxes skill and a non-empty attack animation; that animation name is returned.
    /// </summary>
    private bool Actor(
        ZNetPeer peer,
        out ZDO actor,
        out Vector3 position,
        out string animation) {
      actor = null;
      position = default;
      animation = "";
      if (!peer.IsReady() ||
          peer.m_characterID.IsNone() ||
          (actor = _world.GetZDO(peer.m_characterID))
              is not { } zdo ||
          !zdo.IsValid() ||
          zdo.GetOwner() != peer.m_uid ||
          zdo.GetBool(ZDOVars.s_dead, false) ||
          !SharedMapExploration.Finite(
              zdo.GetFloat(ZDOVars.s_health, float.NaN)) ||
          zdo.GetFloat(ZDOVars.s_health, float.NaN) <= 0f)
        return false;
      position = zdo.GetPosition();
      if (!Finite(position) || Character.InInterior(position) || PrefabRegistry.Component<ItemDrop>(
              PrefabRegistry.Current.Prefab(zdo.GetInt(ZDOVars.s_rightItem, 0))) is not { } item ||
          item == null ||
          item.m_itemData.m_shared.m_skillType != Skills.SkillType.Pickaxes ||
          (animation = item.m_itemData.m_shared.m_attack?.m_attackAnimation ?? "").Length == 0)
        return false;
      return true;
    }

    private static bool Finite(Vector3 point) =>
        SharedMapExploration.Finite(point.x) &&
        SharedMapExploration.Finite(point.y) &&
        SharedMapExploration.Finite(point.z);

    /// <summary>
    /// 64 is a squared distance, so a point counts as near within 8 units.
    /// </summary>
    private static bool Near(Vector3 actor, Vector3 point) => Finite(point) &&
        (actor - point).sqrMagnitude <= 64f;

    /// <summary>
    /// Accepts the animation name itself or the name followed by one or two digits; for example,
    /// with "swing" it accepts "swing2" and "swing12" but rejects "swing123" and "swingA".
    /// </summary>
    private static bool AttackTrigger(string trigger, string animation) {
      if (trigger == animation) return true;
      if (!trigger.StartsWith(animation, StringComparison.Ordinal) ||
          trigger.Length > animation.Length + 2) return false;
      var suffix = trigger[animation.Length..];
      return suffix.Length > 0 && suffix.All(c => c is >= '0' and <= '9');
    }

    private void Observe(ZRpc rpc, ZPackage packet) {
      if (_presence.HasJoinedPlayers != true)
        return;
      // Maps the RPC connection back to a ready peer; messages from any other connection are
      // ignored.
      if (_presence.Peers.FirstOrDefault(p => p.IsReady() && p.m_rpc == rpc)
          is not { } peer)
        return;
      // Only four method hashes are inspected, and the sender must currently qualify as a pickaxe
      // actor before the parameters are read.
      if (!RoutedActivityReader.TryRead(
              packet,
              peer.m_uid,
              out ZDOID _,
              out int method) ||
          (method != "SetTrigger".GetStableHashCode() &&
           method != "RPC_ApplyOperation".GetStableHashCode() &&
           method != "RPC_Damage".GetStableHashCode() &&
           method != "Hit".GetStableHashCode()) ||
          !Actor(peer, out ZDO actor, out Vector3 actorPosition,
              out string animation))
        return;
      if (!RoutedActivityReader.TryReadParameters(
              packet,
              peer.m_uid,
              out ZDOID target,
              out int trusted,
              out ZPackage parameters) ||
          parameters == null)
        return;
      // Malformed packets that throw these read or format exceptions are dropped silently; other
      // exceptions propagate to the subscription.
      try {
        if (method == "SetTrigger".GetStableHashCode()) {
          var trigger = parameters.ReadString();
          // A trigger counts only if it targets the sender's own character, consumes the
          // parameters exactly and matches the held tool's attack animation.
          if (target != peer.m_characterID || trigger.Length > 128 ||
              parameters.GetPos() != parameters.Size() ||
              !AttackTrigger(trigger, animation))
            return;
          // When the map is full, stale entries, meaning older than three seconds or stamped in
          // the future, are purged first.
          if (_recent.Count >= 4096) {
            foreach (var key in _recent
                         .Where(p => Time.unscaledTime < p.Value.time ||
                                     Time.unscaledTime - p.Value.time > 3f)
                         .Select(p => p.Key).ToArray())
              _recent.Remove(key);
          }
          // A new peer is dropped if the map is still full after purging, but an existing peer's
          // entry is always refreshed.
          if (_recent.Count < 4096 || _recent.ContainsKey(peer.m_uid))
            _recent[peer.m_uid] = (peer.m_characterID, Time.unscaledTime);
          return;
        }
        var component = _world.GetZDO(target);
        if (component == null ||
            !component.IsValid()) return;
        if (method == "RPC_ApplyOperation".GetStableHashCode()) {
          if (component.GetPrefab() != TerrainPrefab)
            return;
          // Reads the length prefix, requires 17 to 64 bytes that exactly span the rest, then
          // rewinds so ReadPackage reads the prefix and bytes as a nested package.
          var payload = parameters.GetPos();
          var length = parameters.ReadInt();
          if (length is < 17 or > 64 ||
              parameters.Size() - parameters.GetPos() != length)
            return;
          parameters.SetPos(payload);
          var operation = parameters.ReadPackage();
          var point = operation.ReadVector3();
          // Shape 0 has no second vector, and shape 1 carries one extra vector that must be
          // finite; any other shape is rejected.
          var shape = operation.ReadByte();
          if (shape > 1 || (shape != 0 && !Finite(operation.ReadVector3())))
            return;
          var name = operation.ReadInt();
          // The operation must end right after the name, the name must be the digg_v3 hash, and
          // the point must lie within 8 units of the actor.
          if (operation.GetPos() != operation.Size() ||
              name != "digg_v3".GetStableHashCode() || !Near(actorPosition, point))
            return;
          // Terrain impacts carry a default ZDOID because no specific object was struck.
          _impact(point, default);
          return;
        }
        var hit = new HitData();
        hit.Deserialize(ref parameters);
        // After the HitData, only nothing or a single non-negative int may remain.
        var remaining = parameters.Size() - parameters.GetPos();
        if (remaining == sizeof(int)) {
          if (parameters.ReadInt() < 0) return;
        }
        else if (remaining != 0) return;
        if (hit.m_attacker != peer.m_characterID ||
            hit.m_skill != Skills.SkillType.Pickaxes ||
            !SharedMapExploration.Finite(hit.m_damage.m_pickaxe) ||
            hit.m_damage.m_pickaxe <= 0f || !Near(actorPosition, hit.m_point))
          return;
        // Reports the hit point together with the id of the struck object.
        _impact(hit.m_point, target);
      }
      catch (Exception ex) when (ex is IOException or InvalidDataException or
                                       ArgumentException or FormatException) { }
    }

    /// <summary>
    /// True only when exactly one peer has a fresh trigger for its current character, still
    /// qualifies as a pickaxe actor and stands within 8 units; zero matches or two or more matches
    /// give false.
    /// </summary>
    private bool RecentNear(Vector3 point) {
      var now = Time.unscaledTime;
      var count = 0;
      for (var i = 0; i < _presence.Peers.Count; ++i) {
        var peer = _presence.Peers[i];
        if (!_recent.TryGetValue(peer.m_uid, out var recent) ||
            recent.actor != peer.m_characterID || now < recent.time ||
            now - recent.time > 3f || !Actor(peer, out _, out var actorPosition, out _) ||
            !Near(actorPosition, point)) continue;
        if (++count > 1) return false;
      }
      return count == 1;
    }

    // Accepted terrain evidence is deliberately bounded under impact floods.
    public void AcceptedTerrain(ZDO zdo, byte[] previous) {
      if (_recent.Count == 0 || zdo.GetPrefab() != TerrainPrefab ||
          previous == null)
        return;
      var now = Time.unscaledTime;
      // Starts a new window when a second has passed or the clock has gone backwards.
      if (now < _terrainWindow || now - _terrainWindow >= 1f) {
        _terrainWindow = now;
        _terrainBudget = 0;
      }
      // Because of the post-increment, calls 1 to 32 in a window proceed and the 33rd and later
      // calls return early.
      if (_terrainBudget++ >= 32) return;
      var after = SharedMapTerrainData.Read(zdo.GetByteArray(ZDOVars.s_TCData));
      if (after == null) return;
      var point = new Vector3(after.X, after.Y, after.Z);
      // Requires a single recent swinger near the terrain's recorded position and terrain data
      // that has been lowered compared with the previous bytes.
      if (!RecentNear(point) || !SharedMapTerrainData.Lowered(SharedMapTerrainData.Read(previous), after)) return;
      _impact(point, default);
    }

    // A Silver health change requires a fresh matching tool/actor event.
    public void AcceptedSilver(ZDO zdo, MapReplicationSnapshot before) {
      // A prefab change since the snapshot is not treated as mining.
      if (before.PreviousPrefab != zdo.GetPrefab()) return;
      var health = zdo.GetString(ZDOVars.s_health, "");
      var numeric = zdo.GetFloat(ZDOVars.s_health, float.NaN);
      // A changed health string, or a drop in finite numeric health such as 50 to 40, counts only
      // when one recent swinger is nearby.
      if ((health != before.MiningString ||
           (SharedMapExploration.Finite(numeric) &&
            SharedMapExploration.Finite(before.MiningHealth) &&
            numeric < before.MiningHealth)) &&
          RecentNear(zdo.GetPosition())) {
        _impact(zdo.GetPosition(), zdo.m_uid);
      }
    }

    public void Dispose() {
      // Clearing the field first means a repeated Dispose does nothing; _recent is cleared even if
      // disposal throws.
      var subscription = _subscription;
      _subscription = null;
      try { subscription?.Dispose(); }
      finally { _recent.Clear(); }
    }
  }
}
