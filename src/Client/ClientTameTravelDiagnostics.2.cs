/*
 * Traces, for the local player only, what happens to nearby tamed animals when the player travels
 * through a portal or a dungeon entrance. Harmony prefixes on the gateway methods mark which
 * gateway is running. A postfix on Player.TeleportTo then snapshots up to 32 tamed animals near
 * the departure point. Tick polls until the player lands and those animals appear near the exit,
 * or until time runs out. Static callbacks reach the instance through _active, and lines pass a
 * DiagnosticBudget before ClientTraceWriter stores them; any exception switches the feature off
 * through its config entry.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeimKit.Client
{
    internal sealed class ClientTameTravelDiagnostics: IDisposable
    {
        /// <summary>
        /// Single live instance used by the static Harmony callbacks; it is null while tracing is
        /// off, so every callback checks it first and otherwise does nothing.
        /// </summary>
        private static ClientTameTravelDiagnostics? _active;
        private readonly ConfigEntry<bool> _enabled;
        private readonly ManualLogSource _log;
        private readonly ClientTraceWriter _writer;
        private readonly DiagnosticBudget _budget = new DiagnosticBudget();
        private readonly List<ZDOID> _watch = new List<ZDOID>();
        private Harmony? _hooks;
        /// <summary>
        /// Name of the gateway whose patched method is running for the local player, or null;
        /// Accepted traces a trip only while this is set.
        /// </summary>
        private string? _gateway;
        private Player? _player;
        /// <summary>
        /// Trip snapshot filled by Accepted; _world also serves as the trip-in-progress flag, since
        /// Tick returns at once while it is null.
        /// </summary>
        private ZDOMan? _world;
        private ZDOID _character;
        private Vector3 _source;
        private Vector3 _exit;
        /// <summary>
        /// Deadline on the unscaled clock: 90 s after departure, replaced by 60 s after arrival.
        /// </summary>
        private float _deadline;
        /// <summary>
        /// Throttles the destination scan to once every 0.25 s; ResetTrip zeroes it so a new trip
        /// scans on its first eligible tick.
        /// </summary>
        private float _next;
        private bool _finished;

        /// <summary>
        /// Prefab hashes compared with ZDO.GetPrefab(), so only these prefabs count as tracked
        /// animals in Command, Accepted and Tick.
        /// </summary>
        private static readonly HashSet<int> Animals = new HashSet<int> { "Skeleton_Friendly".GetStableHashCode(),
            "Wolf".GetStableHashCode(), "Boar".GetStableHashCode(), "Lox".GetStableHashCode(),
            "Asksvin".GetStableHashCode(), "Hen".GetStableHashCode(), "Moose".GetStableHashCode() };

        internal ClientTameTravelDiagnostics(ConfigEntry<bool> enabled, ManualLogSource log)
        {
            _enabled = enabled;
            _log = log;
            _writer = new ClientTraceWriter(log, "HeimKit-tametravel.log");
            // Toggling the setting at runtime patches or unpatches through Configure; Dispose
            // removes this handler.
            enabled.SettingChanged += Changed;
            Configure();
        }

        private void Changed(object? sender, EventArgs args) { Configure(); }

        private void Configure()
        {
            if (!_enabled.Value) { Stop(); return; }
            // Already patched, so returning here avoids applying every hook a second time.
            if (_hooks != null) return;
            try
            {
                _hooks = new Harmony("heimkit.client.tametravel.trace");
                Gateway(typeof(TeleportWorld), "Teleport", "Portal");
                Gateway(typeof(Teleport), "Interact", "Dungeon");
                After(typeof(Player), "TeleportTo", "Accepted");
                After(typeof(SpawnAbility), "Setup", "Cast");
                After(typeof(Tameable), "RPC_Command", "Command");
                // Published only after all five patches succeed; if one throws, Fail calls
                // UnpatchSelf, which removes the patches already applied.
                _active = this;
                Write("enabled");
            }
            catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// The callback is looked up by name among this class's methods, so renaming a callback
        /// breaks its patch.
        /// </summary>
        private static HarmonyMethod Hook(string name) => new HarmonyMethod(typeof(ClientTameTravelDiagnostics), name);
        /// <summary>
        /// The prefix sets _gateway and saves the old value in __state. The finalizer EndGateway
        /// restores that value whether the original returns or throws, so a TeleportTo called
        /// inside the gateway method sees the gateway name.
        /// </summary>
        private void Gateway(Type type, string method, string prefix)
        {
            _hooks!.Patch(AccessTools.DeclaredMethod(type, method), prefix: Hook(prefix), finalizer: Hook("EndGateway"));
        }

        private void After(Type type, string method, string callback)
        {
            _hooks!.Patch(AccessTools.DeclaredMethod(type, method), postfix: Hook(callback));
        }

        private static void Portal(Player player, out string? __state) => Enter(player, "portal", out __state);
        /// <summary>
        /// __state defaults to the current gateway so that, with no instance or a failing Enter,
        /// the finalizer writes back the same value. A character already inside an interior is
        /// leaving it, hence dungeon_exit.
        /// </summary>
        private static void Dungeon(Humanoid character, out string? __state)
        {
            __state = _active?._gateway;
            ClientTameTravelDiagnostics? self = _active;
            if (self == null) return;
            try { Enter(character as Player, Character.InInterior(character.transform.position) ? "dungeon_exit" : "dungeon_entry",
                out __state); } catch (Exception ex) { self.Fail(ex); }
        }

        /// <summary>Mark only gateway effects executed by the local player while preserving nesting.</summary>
        private static void Enter(Player? player, string gate, out string? previous)
        {
            ClientTameTravelDiagnostics? self = _active;
            previous = self?._gateway;
            // A null or non-local player sets null instead of keeping the outer value, so someone
            // else's teleport is never attributed to a gateway.
            if (self != null) self._gateway = ReferenceEquals(player, Player.m_localPlayer) ? gate : null;
        }
        /// <summary>
        /// Finalizer shared by both gateway prefixes; restoring the saved value unwinds nested
        /// gateway calls in order.
        /// </summary>
        private static void EndGateway(string? __state) { ClientTameTravelDiagnostics? self = _active; if (self != null) self._gateway = __state; }

        private static void Cast(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
        {
            ClientTameTravelDiagnostics? self = _active;
            if (self == null || owner != Player.m_localPlayer) return;
            try
            {
                // Logs only when both the staff's drop prefab and the spawned ability object match
                // these names; other spawn abilities are ignored.
                if (item?.m_dropPrefab != null && Utils.GetPrefabName(item.m_dropPrefab) == "StaffSkeleton" && Utils.GetPrefabName(__instance.gameObject) == "staff_skeleton_spawn")
                    self.Event("dead_raiser_cast", $"character={owner.GetZDOID()}");
            }
            catch (Exception ex) { self.Fail(ex); }
        }

        private static void Command(Tameable __instance, ZDOID characterID, bool message)
        {
            ClientTameTravelDiagnostics? self = _active;
            if (self == null) return;
            try
            {
                ZDO? z = __instance.GetComponent<ZNetView>()?.GetZDO();
                // Being a postfix, the follow value read here is the one left after the command
                // ran.
                if (z != null && z.IsOwner() && Animals.Contains(z.GetPrefab()))
                    self.Event("native_command", $"character={characterID} message={message} animal={z.m_uid} " +
                        $"prefab={Utils.GetPrefabName(__instance.gameObject)} owner={z.GetOwner()} follow='{z.GetString(ZDOVars.s_follow, "")}'");
            }
            catch (Exception ex) { self.Fail(ex); }
        }

        private static void Accepted(Player __instance, Vector3 pos, bool __result)
        {
            ClientTameTravelDiagnostics? self = _active;
            if (self == null || __instance != Player.m_localPlayer) return;
            try
            {
                // Any accepted teleport of the local player discards the previous trip, even one
                // outside a gateway; a rejected one leaves it running.
                if (__result) self.ResetTrip();
                // Teleports outside a patched gateway method are not traced.
                if (self._gateway == null) return;
                self.Event(__result ? "player_travel_accepted" : "player_travel_rejected",
                    $"gateway={self._gateway} character={__instance.GetZDOID()} from={__instance.transform.position} target={pos}");
                if (!__result) return;
                self._world = ZDOMan.instance;
                self._player = __instance;
                self._character = __instance.GetZDOID();
                self._source = __instance.transform.position;
                self._exit = pos;
                // Tick compares its argument with this value, so callers must pass times from
                // Time.unscaledTime.
                self._deadline = Time.unscaledTime + 90f;
                // Collect up to 32 tamed animals within 32 m of the departure point.
                foreach (Character c in Character.GetAllCharacters())
                {
                    // 1024 is 32 squared, so the radius is 32 m: an animal 30 m away gives 900 and
                    // is kept, one 33 m away gives 1089 and is skipped.
                    if (c == null || (c.transform.position - self._source).sqrMagnitude > 1024f) continue;
                    ZDO? z = c.GetComponent<ZNetView>()?.GetZDO();
                    if (z != null && Animals.Contains(z.GetPrefab()) && c.IsTamed() && !c.IsDead())
                    { self._watch.Add(z.m_uid); self.Animal("departure_scene", c, z); if (self._watch.Count == 32) break; }
                }
            }
            catch (Exception ex) { self.Fail(ex); }
        }

        /// <summary>
        /// Stages: drop the trip if the session, player or character changed; end it at the
        /// deadline; wait while teleporting; classify the landing once; then scan for watched
        /// animals every 0.25 s.
        /// </summary>
        internal void Tick(float now)
        {
            if (_world == null) return;
            try
            {
                // Switching worlds, a new player object or death invalidates the snapshot, so the
                // trip is dropped without an observation_ended line.
                if (!ReferenceEquals(_world, ZDOMan.instance) || _player == null || _player != Player.m_localPlayer
                    || _player.GetZDOID() != _character || _player.IsDead()) { ResetTrip(); return; }
                if (now >= _deadline)
                { Event("observation_ended", $"character={_character} departure_animals_not_seen_at_destination={string.Join(",", _watch)} player_finished={_finished}"); ResetTrip(); return; }
                if (_player.IsTeleporting()) return;
                if (!_finished)
                {
                    Vector3 p = _player.transform.position;
                    // 4 is 2 squared: landing 1.5 m from the exit gives 2.25 and counts as
                    // arrived, while 3 m gives 9 and does not.
                    bool arrived = (p - _exit).sqrMagnitude <= 4f;
                    string key = arrived ? "player_arrived" : (p - _source).sqrMagnitude <= 4f ? "player_returned_to_source" : "player_finished_elsewhere";
                    Event(key, $"character={_character} actual={p} target={_exit}");
                    if (!arrived) { ResetTrip(); return; }
                    // After arrival the window restarts, giving the animals 60 s from now to
                    // appear.
                    _finished = true; _deadline = now + 60f;
                }
                if (now < _next) return;
                _next = now + 0.25f;
                // Walks backwards so RemoveAt does not shift entries still to be visited.
                for (int i = _watch.Count - 1; i >= 0; i--)
                {
                    if (!(ZNetScene.instance.FindInstance(_watch[i]) is GameObject g) || g == null) continue;
                    // Besides the 32 m radius, the animal must be strictly closer to the exit than
                    // to the departure point, so one left behind near the source does not count
                    // when the two points lie close together.
                    if ((g.transform.position - _exit).sqrMagnitude > 1024f || (g.transform.position - _exit).sqrMagnitude >= (g.transform.position - _source).sqrMagnitude) continue;
                    Character? c = g.GetComponent<Character>(); ZDO? z = g.GetComponent<ZNetView>()?.GetZDO();
                    // The uid check rejects an object whose ZDO no longer matches the watched id.
                    if (c == null || z == null || z.m_uid != _watch[i] || !Animals.Contains(z.GetPrefab())) continue;
                    // Found animals leave the list, so _watch ends up holding only the missing
                    // ones, which observation_ended lists.
                    Animal("destination_scene", c, z); _watch.RemoveAt(i);
                }
                // Every animal was found, so the trip ends without an observation_ended line.
                if (_watch.Count == 0) ResetTrip();
            }
            catch (Exception ex) { Fail(ex); }
        }

        private void Animal(string stage, Character animal, ZDO z)
        {
            // pos is the object's transform and record_pos is the ZDO's stored position, so the
            // two can be compared on one line.
            Event(stage, $"character={_character} animal={z.m_uid} prefab={Utils.GetPrefabName(animal.gameObject)} " +
                $"owner={z.GetOwner()} follow='{z.GetString(ZDOVars.s_follow, "")}' health={animal.GetHealth()} " +
                $"level={animal.GetLevel()} pos={animal.transform.position} record_pos={z.GetPosition()}");
        }

        private void Event(string stage, string fields)
        {
            // The line is written only when the budget reserves room for this stage; otherwise the
            // event is dropped.
            if (_budget.Reserve(Time.realtimeSinceStartup, stage, 96, false))
                Write($"{stage} local_peer={ZDOMan.GetSessionID()} {fields}");
        }

        private void Write(string text)
        {
            _writer.Write($"{DateTime.Now:HH:mm:ss.fff} [HeimKit] [TameTravel.client] {text}");
        }

        /// <summary>
        /// Clears trip state only; _deadline, _source and _exit keep stale values but go unused
        /// until Accepted sets _world again.
        /// </summary>
        private void ResetTrip() { _watch.Clear(); _world = null; _player = null; _finished = false; _next = 0f; }

        private void Fail(Exception error)
        {
            Stop();
            // Turns the setting off, which through SettingChanged runs Configure and so Stop a
            // second time; a repeated Stop finds nothing left to undo.
            _enabled.Value = false;
            _log.LogWarning("Client TameTravel logging stopped: " + error.Message);
        }

        private void Stop()
        {
            if (ReferenceEquals(_active, this)) _active = null;
            _hooks?.UnpatchSelf();
            _hooks = null;
            _gateway = null;
            ResetTrip();
            _budget.Reset();
            // Only closes the fallback file; a later Write reopens it, so the writer still works
            // after tracing is re-enabled.
            _writer.Dispose();
        }

        public void Dispose()
        {
            _enabled.SettingChanged -= Changed;
            Stop();
        }
    }

    /// <summary>
    /// Writes each trace line at debug level through the plugin log, and gets it into a file even
    /// when BepInEx's disk log filters debug out.
    /// </summary>
    internal sealed class ClientTraceWriter: IDisposable
    {
        private readonly ManualLogSource _log;
        private readonly string _file;
        private System.IO.StreamWriter? _fallback;

        internal ClientTraceWriter(ManualLogSource log, string file) { _log = log; _file = file; }

        internal void Write(string message)
        {
            LogEventArgs args = new LogEventArgs(message, LogLevel.Debug, _log);
            bool file = false;
            foreach (ILogListener listener in BepInEx.Logging.Logger.Listeners)
            {
                if (listener is DiskLogListener disk)
                {
                    file = true;
                    // When the disk log hides debug, the line goes straight into its file; when
                    // debug is shown, LogDebug below puts it there, so the file gets it once
                    // either way.
                    if ((disk.DisplayedLogLevel & LogLevel.Debug) == LogLevel.None) disk.LogWriter.WriteLine(args.ToString());
                }
            }
            if (!file)
            {
                // With no disk listener, lines are appended to this file under the BepInEx root,
                // opened on first use with AutoFlush so each line reaches the file immediately.
                if (_fallback == null) _fallback = new System.IO.StreamWriter(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, _file), true) { AutoFlush = true };
                _fallback.WriteLine(args.ToString());
            }
            _log.LogDebug(message);
        }

        public void Dispose() { _fallback?.Dispose(); _fallback = null; }
    }
}
