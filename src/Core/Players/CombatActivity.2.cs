/*
 * Decides when a battle pause should be active from three kinds of evidence: damage messages sent
 * by players, monster AI that targets or is near a player, and native raid events. Observe only
 * records damage messages into a small set. The next Tick checks them against world state and
 * always empties the set. Tick then samples AI at most every half second while a battle is
 * requested, falls back to replicated hostile sampling, and hands the chosen reason to the
 * scheduler's battle state, logging starts and ends. A failure in one source turns off only that
 * source.
 */
namespace HeimKit.Core.Players;

using System;
using BepInEx.Logging;
using System.Collections.Generic;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Ownership;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;

internal sealed class CombatActivity : IDisposable
{
    /// <summary>
    /// Stable hash of the damage method name, compared with the hash read from each routed message.
    /// </summary>
    private static readonly int Damage = "RPC_Damage".GetStableHashCode();
    /// <summary>
    /// Used as a set keyed by the sending peer, its character at receipt and the damaged object;
    /// the byte value is unused.
    /// </summary>
    private readonly Dictionary<(ZNetPeer, ZDOID, ZDOID), byte> _pending = new();
    private readonly IPlayerPresence _presence;
    private readonly PlayerRoutedMessages _messages;
    private IDisposable? _lease;
    private readonly ManualLogSource? _log;
    private ZDOMan? _world;
    /// <summary>
    /// Each flag switches off one evidence source after its first exception.
    /// </summary>
    private bool _failed, _targetSamplingFailed, _replicatedFailed;
    /// <summary>
    /// Round-robin index into the AI instance list, carried across samples.
    /// </summary>
    private int _aiCursor;
    private float _nextTargetSample, _lastTick;
    private readonly ReplicatedBattleTargets _replicated = new();
    private readonly PlayerContextDiagnostics? _context;

    internal CombatActivity(IPlayerPresence presence, PlayerRoutedMessages messages, ManualLogSource? log, PlayerContextDiagnostics? context = null) { _presence = presence; _messages = messages; _log = log; _context = context; }
    private void Observe(ZRpc rpc, ZPackage packet)
    {
        var peer = PlayerPeerLookup.Ready(_presence.Peers, rpc);
        // At most 64 distinct damage records wait per tick. Later ones are dropped until Tick
        // empties the set.
        if (peer is null || peer.m_characterID.IsNone() || _pending.Count >= 64) return;
        if (!RoutedActivityReader.TryRead(packet, peer.m_uid, out var receiver, out var hash) || hash != Damage || receiver.IsNone()) return;
        _pending[(peer, peer.m_characterID, receiver)] = 0;
    }

    /// <summary>
    /// Both points must be finite and no more than 128 units apart, compared as a squared length
    /// against 16384.
    /// </summary>
    internal static bool Nearby(UnityEngine.Vector3 actor, UnityEngine.Vector3 target) => PlayerWorldScope.Finite(actor) && PlayerWorldScope.Finite(target) && (actor - target).sqrMagnitude <= 128f * 128f;

    internal void Tick(float now)
    {
        ModuleScheduler.Current.ObserveTime(now);
        // A different ZDOMan means a new world, so state is reset and damage observation may be
        // tried again.
        if (!ReferenceEquals(_world, ZDOMan.instance)) { Dispose(); _world = ZDOMan.instance; _failed = false; }
        if (_presence.HasJoinedPlayers != true || !WorldServices.World) { Dispose(); return; }
        ModuleScheduler.Current.Combat.Active(now);
        var randomEvent = RandEventSystem.instance;
        ModuleScheduler.Current.Combat.SetRaid(randomEvent != null && randomEvent.GetCurrentRandomEvent() is not null);
        bool observedDamage = false;
        if (!_failed)
        {
            try
            {
                // Subscribes lazily. Dispose drops the lease, so a later healthy tick subscribes
                // again.
                _lease ??= _messages.Subscribe(Observe, Failed);
                var players = _presence.Peers;
                foreach (var pending in _pending.Keys)
                {
                    bool ready = false;
                    for (int i = 0; i < players.Count; i++) if (ReferenceEquals(players[i], pending.Item1)) { ready = players[i].IsReady(); break; }
                    // The peer must still be present and ready, and must still control the same
                    // character it had when the message arrived.
                    if (!ready || pending.Item1.m_characterID != pending.Item2) continue;
                    var attacker = _world.GetZDO(pending.Item2);
                    var receiver = _world.GetZDO(pending.Item3);
                    // The attacker object must be valid, owned by the sending peer and alive, and
                    // both objects must lie within 128 units of each other.
                    if (attacker is null || receiver is null || !attacker.IsValid() || !receiver.IsValid() || attacker.GetOwner() != pending.Item1.m_uid || !NativeCharacterHealth.IsAlive(attacker) || !Nearby(attacker.GetPosition(), receiver.GetPosition())) continue;
                    // Only receivers whose prefab carries a Character component count, and the
                    // boss flag comes from that prefab component.
                    var character = PrefabRegistry.Component<Character>(PrefabRegistry.Current.Prefab(receiver.GetPrefab()));
                    if (character == null) continue;
                    ModuleScheduler.Current.Combat.Observe(now, character.m_boss); observedDamage = true;
                    _context?.Damage(now, pending.Item1, receiver, character is Player, character.m_boss, attacker.GetPosition());
                }
            }
            catch (Exception error) { Failed(error); }
            finally { _pending.Clear(); }
        }

        var battle = ModuleScheduler.Current.Battle;
        bool wasActive = battle.Active;
        int sampled = 0, matched = 0;
        string? reason = null, replicatedMatch = null;
        // Targets are sampled every 0.5 seconds while a battle is requested. A clock lower than
        // the last tick forces an immediate sample.
        if (battle.Requested && (now >= _nextTargetSample || now < _lastTick))
        {
            _nextTargetSample = now + 0.5f;
            try { if (!_targetSamplingFailed) reason = SampleTargets(out sampled, out matched); }
            catch (Exception error) { _targetSamplingFailed = true; DiagnosticLog.Write(_log, "HeimKit", "Battle target sampling unavailable: " + error.GetType().Name, LogLevel.Warning); }
            // Replicated sampling runs only when AI sampling found nothing, no damage was
            // confirmed this tick, no raid is active and that sampler has not failed.
            if (reason is null && !observedDamage && !ModuleScheduler.Current.Combat.Raid && !_replicatedFailed)
            {
                try
                {
                    // The match description is kept only when the battle is not yet active, so it
                    // can be added to the start log.
                    if (_replicated.Sample(_presence, _world, out var match)) { reason = "replicated_hostile_near_player"; matched = 1; if (!wasActive) replicatedMatch = match.Describe(); }
                }
                catch (Exception error) { _replicatedFailed = true; DiagnosticLog.Write(_log, "HeimKit", "Replicated battle sampling unavailable: " + error.GetType().Name, LogLevel.Warning); }
            }
        }
        _lastTick = now;
        // A raid outranks any sampled reason, and a sampled reason outranks confirmed damage. A
        // null reason means there was no evidence this tick.
        if (ModuleScheduler.Current.Combat.Raid) reason = "native_raid";
        else if (reason is null && observedDamage) reason = "observed_character_damage";
        battle.Update(now, reason, matched);
        if (wasActive != battle.Active)
        {
            if (battle.Active) DiagnosticLog.Write(_log, "HeimKit", $"Battle pause started. reason={reason} sampled_live_ai={sampled} matching_ai={matched} quiet_seconds=30{replicatedMatch}.", LogLevel.Info);
            else LogEnd(now, battle.Requested ? "quiet" : "features_disabled");
        }
    }

    private string? SampleTargets(out int inspected, out int matched)
    {
        inspected = matched = 0;
        var instances = BaseAI.GetAllInstances();
        var players = Player.GetAllPlayers();
        // At most 32 instances are checked per call. With 80 instances, successive calls cover
        // 0–31, then 32–63, then 64–79 followed by a wrap to 0–15.
        int count = Math.Min(32, instances.Count);
        if (count == 0 || players.Count == 0) return null;
        bool targetingPlayer = false;
        for (int n = 0; n < count; n++)
        {
            if (_aiCursor >= instances.Count) _aiCursor = 0;
            var ai = instances[_aiCursor++] as MonsterAI;
            inspected++;
            // AI that is not a monster still counts as inspected.
            if (!ai) continue;
            var attacher = ai.GetComponent<ZNetView>();
            if (!attacher || !attacher.IsValid() || !ai.HaveTarget()) continue;
            var npc = ai.GetComponent<Character>();
            if (!npc || npc.IsDead() || npc.IsTamed()) continue;
            var target = ai.GetTargetCreature();
            // Monsters aimed at another creature are skipped. A monster that has a target but no
            // target creature is checked against every player.
            if (target && target is not Player) continue;
            var npcPosition = npc.transform.position;
            for (int p = 0; p < players.Count && p < 64; p++)
            {
                var player = players[p];
                if (!player || player.IsDead()) continue;
                if (target && target != player) continue;
                var delta = player.transform.position - npcPosition;
                // A monster aimed at the player counts within 128 units. One with no target
                // creature must be within 32 units. In both cases the monster must treat the
                // player as an enemy.
                float range = target ? 128 : 32;
                if (delta.sqrMagnitude > range * range) continue;
                if (!ai.IsEnemy(player)) continue;
                matched++;
                // Each monster adds at most one match. A match against a targeted player makes the
                // result monster_targeting_player.
                if (!target) break;
                targetingPlayer = true;
                break;
            }
        }
        return targetingPlayer ? "monster_targeting_player" : matched > 0 ? "engaged_monster_near_player" : null;
    }

    private void LogEnd(float now, string reason)
    {
        var battle = ModuleScheduler.Current.Battle;
        DiagnosticLog.Write(_log, "HeimKit", $"Battle pause ended. reason={reason} last_evidence={battle.Reason} duration_s={Math.Max(0f, now - battle.Started):F1} peak_matching_ai_sample={battle.PeakSample}.", LogLevel.Info);
    }

    private void Failed(Exception error)
    {
        bool raid = ModuleScheduler.Current.Combat.Raid;
        // The raid flag is read and written back so that native raid pauses continue after damage
        // observation stops. _failed stays set until Tick sees a new world instance.
        _lease?.Dispose(); _lease = null; _pending.Clear(); _failed = true; ModuleScheduler.Current.Combat.SetRaid(raid);
        DiagnosticLog.Write(_log, "HeimKit", $"Damage-based battle observation is unavailable; native raid pauses remain active. Cause: {error.GetType().Name}.", LogLevel.Warning);
    }
    public void Dispose()
    {
        var scheduler = ModuleScheduler.Current;
        // An active battle is logged as ended at the last tick time before its state is reset.
        if (scheduler.Battle.Active) LogEnd(_lastTick, "session_ended");
        // _failed is not cleared here, so only a world change in Tick re-enables damage
        // observation.
        scheduler.Battle.Reset(); _lease?.Dispose(); _lease = null; _pending.Clear(); scheduler.Combat.Clear(); _replicated.Reset(); _replicatedFailed = false; _nextTargetSample = 0; _aiCursor = 0; _targetSamplingFailed = false;
    }
}
