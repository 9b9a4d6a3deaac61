/*
 * Decides whether the server is in a battle or a raid and passes that to the shared
 * ModuleScheduler so scheduled work can pause. Tick drives everything: it resets when the ZDOMan
 * instance changes, subscribes Observe to routed messages so damage calls collect in _pending, and
 * on the next Tick checks each entry against live peers and world objects before reporting combat.
 * While the battle policy is requested, it also samples monster AI every half second, with
 * replicated hostiles as a fallback, and feeds the chosen evidence to battle.Update, logging start
 * and end. ObserveRaid samples raid state on its own, and Failed and Dispose tear down the
 * subscription without dropping a held raid.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Core.Players
{
    // Bounded world, AI and damage observers behind one documented battle policy.
    internal sealed class CombatActivity : System.IDisposable
    {
        /// <summary>
        /// Resolved on first use by RaidOccupied; the delegate takes the event system, the event
        /// and a position, and answers whether that position lies in the event's area.
        /// </summary>
        private static readonly Lazy<Func<RandEventSystem, RandomEvent, Vector3, bool>>
            InsideRaid = new(() => NativeAccess.Method<Func<RandEventSystem, RandomEvent, Vector3, bool>>(
                typeof(RandEventSystem), "IsInsideRandomEventArea",
                typeof(RandomEvent), typeof(Vector3)));

        /// <summary>
        /// Damage sightings queued by Observe between ticks, keyed by peer, that peer's character
        /// id at receipt, and the target; the byte value is unused, so repeated hits on one target
        /// collapse to one entry, and Tick clears the queue in its finally block.
        /// </summary>
        private readonly Dictionary<(ZNetPeer Peer, ZDOID Character, ZDOID Target), byte> _pending =
            new Dictionary<(ZNetPeer, ZDOID, ZDOID), byte>();
        private readonly ReplicatedBattleTargets _replicated = new ReplicatedBattleTargets();
        private readonly IPlayerPresence _presence;
        private readonly PlayerRoutedMessages _messages;
        private readonly ManualLogSource _log;
        private readonly PlayerContextDiagnostics _context;
        private readonly RaidPause _raid = new RaidPause();
        /// <summary>
        /// Routed-message subscription created lazily in Tick; Failed and ResetObservers dispose it
        /// and set it back to null so the next eligible Tick subscribes again.
        /// </summary>
        private System.IDisposable _lease;
        /// <summary>
        /// World the tracked state belongs to; Tick treats a different ZDOMan instance as a new
        /// world and resets everything.
        /// </summary>
        private ZDOMan _world;
        /// <summary>
        /// _failed stops damage observation until the world changes; the two sampling flags stop
        /// only their own sampler and are cleared by ResetObservers.
        /// </summary>
        private bool _failed, _targetSamplingFailed, _replicatedFailed;
        /// <summary>
        /// Round-robin position in BaseAI.GetAllInstances, so successive samples of at most 32
        /// monsters move through the whole list instead of rechecking the first ones.
        /// </summary>
        private int _aiCursor;
        // Immediate, bounded sweeps; cost does not scale with tracked objects.
        private float _nextTargetSample, _lastTick, _nextRaidSample;
        /// <summary>
        /// Compared with the routed method in Observe so that only damage calls are queued.
        /// </summary>
        private static readonly int Damage = "RPC_Damage".GetStableHashCode();

        internal CombatActivity(IPlayerPresence presence, PlayerRoutedMessages messages,
            ManualLogSource log, PlayerContextDiagnostics context = null)
        {
            _presence = presence;
            _messages = messages;
            _log = log;
            _context = context;
        }

        // Server-only observation of confirmed human damage. Reads no objects.
        private void Observe(ZRpc rpc, ZPackage packet)
        {
            // Drops the message unless the rpc maps to a ready peer with a spawned character,
            // fewer than 64 entries are queued, and the packet reads as a damage call on a real
            // target; the peer's uid is given to the reader with the packet.
            var peer = PlayerPeerLookup.Ready(_presence.Peers, rpc);
            if (peer == null || peer.m_characterID.IsNone() || _pending.Count >= 64 ||
                !RoutedActivityReader.TryRead(packet, peer.m_uid, out var target,
                    out var method) || method != Damage || target.IsNone()) return;
            // Stores the character id as of now, so Tick can discard the entry if the peer's
            // character has changed before it is validated.
            _pending[(peer, peer.m_characterID, target)] = 0;
        }

        /// <summary>
        /// Compares squared distances to avoid a square root: actor at (0,0,0) and target at
        /// (100,0,80) give 10000 + 6400 = 16400, just over 16384, so they are not nearby; any
        /// non-finite coordinate also gives false.
        /// </summary>
        internal static bool Nearby(Vector3 actor, Vector3 target) => actor.Finite() &&
            target.Finite() && (actor - target).sqrMagnitude <= 128f * 128f;

        internal void Tick(float now)
        {
            ModuleScheduler.Current.ObserveTime(now);
            // Dispose releases raid and battle state from the old world before the new instance is
            // adopted; clearing _failed lets damage observation try again there.
            if (!ReferenceEquals(_world, ZDOMan.instance))
            {
                Dispose();
                _world = ZDOMan.instance;
                _failed = false;
            }
            if (!global::HeimKit.Core.World.WorldServices.World) { Dispose(); return; }
            // HasJoinedPlayers is nullable, so an unknown count is treated like no players:
            // observers are reset on every tick, raid sampling continues, and Combat.Active is
            // never reached.
            if (_presence.HasJoinedPlayers != true)
            {
                ResetObservers();
                ObserveRaid(now);
                return;
            }
            ModuleScheduler.Current.Combat.Active(now);
            ObserveRaid(now);
            bool observed = false;
            if (!_failed)
            {
                try
                {
                    // Subscribes only once; from then on Observe fills _pending between ticks.
                    _lease ??= _messages.Subscribe(Observe, Failed);
                    var peers = _presence.Peers;
                    // The loop only reads _pending; clearing waits for the finally block, so the
                    // enumeration never sees a change, and a throw still empties the queue.
                    foreach (var item in _pending.Keys)
                    {
                        bool live = false;
                        // Matches by reference against the current peer list; a peer that left or
                        // is not ready leaves live false, and the entry is skipped.
                        for (int i = 0; i < peers.Count; i++)
                            if (ReferenceEquals(peers[i], item.Peer)) { live = peers[i].IsReady(); break; }
                        if (!live || item.Peer.m_characterID != item.Character) continue;
                        var attacker = _world.GetZDO(item.Character);
                        var victim = _world.GetZDO(item.Target);
                        // Counts the hit only if the attacker object exists, is owned by the same
                        // peer, is alive, and is within 128 units of a valid victim.
                        if (attacker == null || victim == null || !attacker.IsValid() ||
                            !victim.IsValid() || attacker.GetOwner() != item.Peer.m_uid ||
                            !NativeCharacterHealth.IsAlive(attacker) ||
                            !Nearby(attacker.GetPosition(), victim.GetPosition())) continue;
                        // Only victims whose prefab carries a Character count; its boss flag is
                        // passed to the scheduler.
                        var prefab = PrefabRegistry.Current.Prefab(victim.GetPrefab());
                        var target = PrefabRegistry.Component<Character>(prefab);
                        if (target == null) continue;
                        ModuleScheduler.Current.Combat.Observe(now, target.m_boss);
                        observed = true;
                        _context?.Damage(now, item.Peer, victim, target is Player, target.m_boss,
                            attacker.GetPosition());
                    }
                }
                catch (Exception exception) { Failed(exception); }
                finally { _pending.Clear(); }
            }
            var battle = ModuleScheduler.Current.Battle;
            bool wasActive = battle.Active;
            int inspected = 0, matched = 0;
            string sampled = null;
            string replicatedDetail = null;
            // Samples at most every 0.5 s; now < _lastTick catches a clock that went backwards,
            // e.g. next sample due at 100.5 but now reads 3, which would otherwise block sampling
            // for about 97 s.
            if (battle.Requested && (now >= _nextTargetSample || now < _lastTick))
            {
                _nextTargetSample = now + 0.5f;
                try
                {
                    if (!_targetSamplingFailed) sampled = SampleTargets(out inspected, out matched);
                }
                catch (Exception exception)
                {
                    _targetSamplingFailed = true;
                    DiagnosticLog.Write(_log, "HeimKit",
                        "Battle target sampling unavailable: " + exception.GetType().Name,
                        LogLevel.Warning);
                }
                // The replicated-hostile check is a fallback, used only when AI sampling found
                // nothing, no damage was confirmed this tick and no raid is held.
                if (sampled == null && !observed && !ModuleScheduler.Current.Combat.Raid &&
                    !_replicatedFailed)
                {
                    try
                    {
                        if (_replicated.Sample(_presence, _world, out var match))
                        {
                            sampled = "replicated_hostile_near_player";
                            matched = 1;
                            // The extra detail is built only when a battle is about to start,
                            // because only the start log uses it.
                            if (!wasActive) replicatedDetail = match.Describe();
                        }
                    }
                    catch (Exception exception)
                    {
                        _replicatedFailed = true;
                        DiagnosticLog.Write(_log, "HeimKit",
                            "Replicated battle sampling unavailable: " +
                            exception.GetType().Name, LogLevel.Warning);
                    }
                }
            }
            // Stored after sampling so the next tick's backward-clock check compares against this
            // tick's time.
            _lastTick = now;
            // Evidence from AI or replicated sampling takes priority over the observed-damage
            // reason.
            if (sampled == null && observed) sampled = "observed_character_damage";
            bool raid = ModuleScheduler.Current.Combat.Raid;
            battle.Update(now, sampled, matched, raid);
            // Replaces the reason only for the start log below; battle.Update has already received
            // the sampled reason and the raid flag on their own.
            if (raid) sampled = "native_raid";
            // Logs only on a change of state; an end is reported as quiet while the policy is
            // still requested, otherwise as features_disabled.
            if (wasActive != battle.Active)
            {
                if (battle.Active)
                {
                    DiagnosticLog.Write(_log, "HeimKit",
                        "Battle pause started. reason=" + sampled + " sampled_live_ai=" +
                        inspected + " matching_ai=" + matched + " quiet_seconds=30" +
                        replicatedDetail + ".",
                        LogLevel.Info);
                }
                else LogEnd(now, battle.Requested ? "quiet" : "features_disabled");
            }
        }

        // Ownership-confirmed fact; zones and timers remain client/network hints.
        private void ObserveRaid(float now)
        {
            var events = RandEventSystem.instance;
            var active = events != null ? events.GetCurrentRandomEvent() : null;
            bool current = ReferenceEquals(active, _raid.Event);
            // Fast path while the same event stays current: inside the present 0.5 s window the
            // held state is reused. The lower bound rejects a clock that went backwards, e.g. next
            // sample at 10.5 reuses for now = 10.2 but resamples for now = 3.
            if (active != null && current && now < _nextRaidSample &&
                now >= _nextRaidSample - 0.5f)
            {
                ModuleScheduler.Current.Combat.SetRaid(_raid.Held);
                return;
            }
            _nextRaidSample = now + 0.5f;
            bool wasHeld = _raid.Held;
            // Occupancy is asked only when an event exists; with no event, _raid.Update gets null
            // for both the event and the occupancy.
            bool? occupied = active != null ? RaidOccupied(events, active) : null;
            bool held = _raid.Update(active, now, active != null ? active.m_duration : 0f, occupied);
            ModuleScheduler.Current.Combat.SetRaid(held);
            // Logs only when the held state flips while the same event continues; a new event or
            // the end of an event goes unlogged here.
            if (active != null && current && held != wasHeld)
                DiagnosticLog.Write(_log, "HeimKit",
                    $"Raid scheduling pause {(held ? "resumed" : "released")}. event={active.m_name} " +
                    $"reason={(occupied == true ? "player_in_zone" : occupied == false ? "zone_empty" : "position_unknown")} " +
                    $"native_duration_s={active.m_duration:F1}.",
                    LogLevel.Info);
        }

        private bool? RaidOccupied(RandEventSystem events, RandomEvent raid)
        {
            // Unknown, not false, when the player count is unavailable, the event position is not
            // finite, or the range is not positive (the negated comparison also catches NaN).
            if (_presence.ConnectedCount == null || !raid.m_pos.Finite() ||
                !(raid.m_eventRange > 0f)) return null;
            bool unobserved = false;
            // On a non-dedicated host the local player is checked too; a missing or non-finite
            // local position makes the answer unknown rather than false.
            if (!ZNet.instance.IsDedicated())
            {
                var local = Player.m_localPlayer;
                if (local == null || !local.transform.position.Finite()) unobserved = true;
                else if (InsideRaid.Value(events, raid, local.transform.position)) return true;
            }
            // Returns true as soon as any player is inside; a player whose owned, finite position
            // cannot be confirmed marks the result unknown instead of counting as outside.
            foreach (var peer in _presence.Peers)
            {
                var character = peer.IsReady() && !peer.m_characterID.IsNone()
                    ? _world?.GetZDO(peer.m_characterID) : null;
                if (character == null || !character.IsValid() ||
                    character.GetOwner() != peer.m_uid || !character.GetPosition().Finite())
                    unobserved = true;
                else if (InsideRaid.Value(events, raid, character.GetPosition())) return true;
            }
            // False only when every player was located and none was inside the area.
            return unobserved ? (bool?)null : false;
        }

        private string SampleTargets(out int inspected, out int matched)
        {
            matched = inspected = 0;
            var monsters = BaseAI.GetAllInstances();
            var players = Player.GetAllPlayers();
            // At most 32 monsters per sample, however many exist; none at all, or no players,
            // returns null at once.
            int budget = Math.Min(32, monsters.Count);
            if (budget == 0 || players.Count == 0) return null;
            bool targeted = false;
            for (int i = 0; i < budget; i++)
            {
                if (_aiCursor >= monsters.Count) _aiCursor = 0;
                var instance = monsters[_aiCursor++] as MonsterAI;
                inspected++;
                if (!instance) continue;
                var view = instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || !instance.HaveTarget()) continue;
                var monster = instance.GetComponent<Character>();
                if (!monster || monster.IsDead() || monster.IsTamed()) continue;
                var exact = instance.GetTargetCreature();
                // A monster whose resolved target is not a player is skipped; one with a target
                // that did not resolve to a creature is tested against any nearby player.
                if (exact && !(exact is Player)) continue;
                for (int p = 0; p < players.Count && p < 64; p++)
                {
                    var player = players[p];
                    if (!player || player.IsDead() || exact && !ReferenceEquals(exact, player)) continue;
                    var delta = player.transform.position - monster.transform.position;
                    // A monster aimed at a specific player counts up to 128 units away; one
                    // without a resolved target counts only within 32 units of some hostile
                    // player.
                    float limit = exact ? 128f : 32f;
                    if (delta.sqrMagnitude > limit * limit || !instance.IsEnemy(player)) continue;
                    matched++;
                    if (exact) { targeted = true; break; }
                    break;
                }
            }
            // Targeting a player outranks mere engagement near one; no match at all returns null,
            // so no evidence is given.
            if (!targeted) return matched > 0 ? "engaged_monster_near_player" : null;
            return "monster_targeting_player";
        }

        private void LogEnd(float now, string reason)
        {
            var battle = ModuleScheduler.Current.Battle;
            // Duration is clamped at zero in case the clock went backwards since the battle
            // started.
            DiagnosticLog.Write(_log, "HeimKit",
                $"Battle pause ended. reason={reason} last_evidence={battle.Reason} " +
                $"duration_s={Math.Max(0f, now - battle.Started):F1} peak_matching_ai_sample={battle.PeakSample}.",
                LogLevel.Info);
        }

        private void Failed(Exception error)
        {
            // The raid flag is read before teardown and written back afterwards, so losing damage
            // observation leaves the raid pause as it was.
            bool raidRemains = ModuleScheduler.Current.Combat.Raid;
            _lease?.Dispose();
            _lease = null;
            _pending.Clear();
            _failed = true;
            ModuleScheduler.Current.Combat.SetRaid(raidRemains);
            DiagnosticLog.Write(_log, "HeimKit",
                "Damage-based battle observation is unavailable; native raid pauses remain active. " +
                "Cause: " + error.GetType().Name + ".",
                LogLevel.Warning);
        }

        public void Dispose()
        {
            // A null event releases any held raid, and zeroing the next sample time forces a full
            // raid sample on the next ObserveRaid.
            _raid.Update(null, 0f, 0f, null);
            _nextRaidSample = 0f;
            ResetObservers();
        }

        private void ResetObservers()
        {
            var scheduler = ModuleScheduler.Current;
            // No current time is available here, so the end log uses the last tick's time.
            if (scheduler.Battle.Active) LogEnd(_lastTick, "session_ended");
            scheduler.Battle.Reset();
            // The field is cleared before disposing, so a nested ResetObservers during disposal
            // will not dispose the lease again.
            var lease = _lease;
            _lease = null;
            lease?.Dispose();
            _pending.Clear();
            scheduler.Combat.Clear();
            _replicated.Reset();
            // Clearing the failure flags lets both samplers run again after a reset.
            _replicatedFailed = false;
            _nextTargetSample = 0f;
            _aiCursor = 0;
            _targetSamplingFailed = false;
        }
    }
}
