/*
 * Harmony hooks on the portal and dungeon gateways tag a gateway while its call runs, so the
 * postfix on Player.TeleportTo can tell a gateway trip from other teleports. An accepted gateway
 * trip by the local player records the source, the target and up to 32 nearby living tamed animals
 * of the listed kinds. Tick then follows the trip: it reports where the player landed, samples the
 * floor at the destination, and reports each watched animal that shows up near the exit. The
 * static callbacks reach the instance through _active, which is set only while the hooks are
 * installed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using UnityEngine;

namespace HeimKit.Client;

/// <summary>
/// Records crossing observations on the client that made the travel request.
/// Sparse phase events distinguish native acceptance, loading, and delayed
/// animal possession without logging every frame.
/// </summary>
internal sealed class ClientTameTravelDiagnostics : IDisposable
{
    /// <summary>
    /// Prefab name hashes, compared with a ZDO's prefab hash. Only animals of these kinds are
    /// logged for commands or watched across a trip.
    /// </summary>
    private static readonly HashSet<int> Animals = new()
    {
        "Skeleton_Friendly".GetStableHashCode(),
        "Wolf".GetStableHashCode(),
        "Boar".GetStableHashCode(),
        "Lox".GetStableHashCode(),
        "Asksvin".GetStableHashCode(),
        "Hen".GetStableHashCode(),
        "Moose".GetStableHashCode(),
    };

    /// <summary>
    /// Harmony calls the static callbacks without an instance, so they find the tracing instance
    /// here. Null means tracing is off, and every callback then returns early.
    /// </summary>
    private static ClientTameTravelDiagnostics? _active;

    private readonly ConfigEntry<bool> _enabled;
    private readonly ManualLogSource _log;
    private readonly ClientTraceWriter _writer;
    private readonly DiagnosticBudget _budget = new();
    private readonly List<ZDOID> _watch = new();
    /// <summary>
    /// The layers that the floor and roof probes can hit. Colliders on other layers are passed
    /// through.
    /// </summary>
    private readonly int _surfaces = LayerMask.GetMask(
        "terrain",
        "piece",
        "static_solid",
        "Default",
        "Default_small",
        "vehicle");
    private Harmony? _hooks;
    /// <summary>
    /// Name of the gateway whose call is currently running, or null outside a gateway call or when
    /// someone other than the local player uses it.
    /// </summary>
    private string? _gateway;
    private Player? _player;
    private ZDOMan? _world;
    private ZDOID _character;
    private Vector3 _source;
    private Vector3 _exit;
    private float _deadline;
    private float _next;
    private bool _finished;
    private float? _settledSample;
    internal ClientTameTravelDiagnostics(
        ConfigEntry<bool> enabled,
        ManualLogSource log)
    {
        _enabled = enabled;
        _log = log;
        _writer = new(log, "HeimKit-tametravel.log");
        enabled.SettingChanged += Changed;
        Configure();
    }
    private void Changed(object sender, EventArgs args)
    {
        Configure();
    }
    private void Configure()
    {
        if (!_enabled.Value)
        {
            Stop();
            return;
        }
        // Installed hooks mean tracing is already on, so setting true again does not patch twice.
        if (_hooks != null) return;
        try
        {
            _hooks = new("heimkit.client.tametravel.trace");
            Gateway(typeof(TeleportWorld), "Teleport", nameof(Portal));
            Gateway(typeof(Teleport), "Interact", nameof(Dungeon));
            After(typeof(Player), "TeleportTo", nameof(Accepted));
            After(typeof(SpawnAbility), "Setup", nameof(Cast));
            After(typeof(Tameable), "RPC_Command", nameof(Command));
            // Set only after every patch has succeeded. A throwing patch goes to Fail, whose Stop
            // removes the patches already applied.
            _active = this;
            Write("enabled");
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    private static HarmonyMethod Hook(string name)
    {
        return new(typeof(ClientTameTravelDiagnostics), name);
    }

    private void Gateway(Type type, string method, string prefix)
    {
        // The prefix saves the previous gateway in __state, and the finalizer puts it back even
        // when the patched method throws. As a result, _gateway names a gateway only while that
        // call runs, and nested calls restore it correctly.
        _ = _hooks!.Patch(
            AccessTools.DeclaredMethod(type, method),
            prefix: Hook(prefix),
            finalizer: Hook(nameof(EndGateway)));
    }

    private void After(Type type, string method, string callback)
    {
        _ = _hooks!.Patch(
            AccessTools.DeclaredMethod(type, method),
            postfix: Hook(callback));
    }

    private static void Portal(Player player, out string? __state)
    {
        Enter(player, "portal", out __state);
    }

    private static void Dungeon(Humanoid character, out string? __state)
    {
        __state = _active?._gateway;
        var active = _active;
        if (active == null) return;
        try
        {
            // A character already inside an interior is leaving, so the gateway is tagged as an
            // exit. Otherwise it is tagged as an entry.
            Enter(
                character as Player,
                Character.InInterior(character.transform.position)
                    ? "dungeon_exit"
                    : "dungeon_entry",
                out __state);
        }
        catch (Exception error)
        {
            active.Fail(error);
        }
    }

    private static void Enter(Player player, string gate, out string? previous)
    {
        var active = _active;
        previous = active?._gateway;
        // Gateway use by any other player clears the tag, so their teleports are not taken for the
        // local player's trip.
        if (active != null)
            active._gateway =
                player == Player.m_localPlayer ? gate : null;
    }

    private static void EndGateway(string? __state)
    {
        if (_active is { } active)
            active._gateway = __state;
    }

    private static void Cast(
        SpawnAbility __instance,
        Character owner,
        ItemDrop.ItemData item)
    {
        var active = _active;
        if (active == null || owner != Player.m_localPlayer) return;
        try
        {
            if (item?.m_dropPrefab != null &&
                Utils.GetPrefabName(item.m_dropPrefab) == "StaffSkeleton" &&
                Utils.GetPrefabName(__instance.gameObject) == "staff_skeleton_spawn")
                active.Event("dead_raiser_cast", $"character={owner.GetZDOID()}");
        }
        catch (Exception error)
        {
            active.Fail(error);
        }
    }

    private static void Command(
        Tameable __instance,
        ZDOID characterID,
        bool message)
    {
        var active = _active;
        if (active == null) return;
        try
        {
            var z = __instance.GetComponent<ZNetView>()?.GetZDO();
            // Logged only on the client that owns the animal's ZDO, and only for listed prefabs.
            if (z != null && z.IsOwner() &&
                Animals.Contains(z.GetPrefab()))
                active.Event(
                    "native_command",
                    $"character={characterID} message={message} animal={z.m_uid} " +
                    $"prefab={Utils.GetPrefabName(__instance.gameObject)} " +
                    $"owner={z.GetOwner()} " +
                    $"follow='{z.GetString(ZDOVars.s_follow, "")}'");
        }
        catch (Exception error)
        {
            active.Fail(error);
        }
    }

    private static void Accepted(Player __instance, Vector3 pos, bool __result)
    {
        var active = _active;
        if (active == null || __instance != Player.m_localPlayer) return;
        try
        {
            // Any accepted teleport ends an earlier trip first, including a teleport not made
            // through a gateway.
            if (__result) active.ResetTrip();
            // Teleports made outside a portal or dungeon call carry no gateway tag and are not
            // traced.
            if (active._gateway == null) return;
            active.Event(
                __result ? "player_travel_accepted" : "player_travel_rejected",
                $"gateway={active._gateway} character={__instance.GetZDOID()} " +
                $"from={__instance.transform.position} target={pos}");
            if (!__result) return;
            active._world = ZDOMan.instance;
            active._player = __instance;
            active._character = __instance.GetZDOID();
            active._source = __instance.transform.position;
            active._exit = pos;
            // The trip gets 90 seconds of unscaled time to finish.
            active._deadline = Time.unscaledTime + 90f;
            foreach (var animal in Character.GetAllCharacters())
            {
                // 1024 is 32 squared, so only characters within 32 m of the departure point are
                // considered. At most 32 of them are watched.
                if (animal == null ||
                    (animal.transform.position - active._source)
                    .sqrMagnitude > 1024f) continue;
                var z = animal.GetComponent<ZNetView>()?.GetZDO();
                if (z == null || !Animals.Contains(z.GetPrefab()) ||
                    !animal.IsTamed() || animal.IsDead()) continue;
                    active._watch.Add(z.m_uid);
                    active.Animal("departure_scene", animal, z);
                    if (active._watch.Count == 32) break;
            }
        }
        catch (Exception error)
        {
            active.Fail(error);
        }
    }

    internal void Tick(float now)
    {
        if (_world == null) return;
        try
        {
            // The trip is dropped when the world manager was replaced, the local player changed or
            // died, or the player's ZDOID differs from the one recorded at acceptance.
            if (_world != ZDOMan.instance || _player == null ||
                _player != Player.m_localPlayer ||
                _player.GetZDOID() != _character || _player.IsDead())
            {
                ResetTrip();
                return;
            }
            if (now >= _deadline)
            {
                // Any animals still in the watch list at the deadline were never matched at the
                // destination.
                Event(
                    "observation_ended",
                    $"character={_character} " +
                    $"departure_animals_not_seen_at_destination=" +
                    $"{string.Join(",", _watch)} player_finished={_finished}");
                ResetTrip();
                return;
            }
            // Nothing is judged while the teleport is in progress, so the landing point is read
            // once, on the first tick after it ends.
            if (_player.IsTeleporting()) return;
            if (!_finished)
            {
                var feet = _player.transform.position;
                // 4 is 2 squared, so arriving means ending within 2 m of the target. For example,
                // landing 1.5 m away (2.25) counts, but landing 3 m away (9) does not, and that
                // case is then checked against the source in the same way.
                var arrived = (feet - _exit).sqrMagnitude <= 4f;
                var phase = arrived
                    ? "player_arrived"
                    : (feet - _source).sqrMagnitude <= 4f
                        ? "player_returned_to_source"
                        : "player_finished_elsewhere";
                Event(
                    phase,
                    $"character={_character} actual={feet} target={_exit}");
                if (!arrived)
                {
                    ResetTrip();
                    return;
                }
                _finished = true;
                // After arrival, the deadline restarts at 60 seconds from this tick to give the
                // animal search its own window.
                _deadline = now + 60f;
                if (_watch.Count > 0)
                {
                    ObserveFloor("arrival", feet);
                    // A second floor sample is taken 3 seconds after arrival, recording the
                    // support again once the player has settled.
                    _settledSample = now + 3f;
                }
            }
            if (_settledSample is { } due && now >= due)
            {
                ObserveFloor("settled", _player.transform.position);
                _settledSample = null;
            }
            if (now < _next) return;
            // The animal search runs at most once every 0.25 seconds.
            _next = now + .25f;
            // Walks backward because matched entries are removed with RemoveAt during the loop.
            for (var i = _watch.Count - 1; i >= 0; i--)
            {
                var instance = ZNetScene.instance.FindInstance(_watch[i]);
                if (instance == null) continue;
                if ((instance.transform.position - _exit).sqrMagnitude > 1024f)
                    continue;
                // An animal counts as arrived only when it is within 32 m of the exit and strictly
                // closer to the exit than to the source. For example, an animal 10 m from the exit
                // and 5 m from the source is skipped.
                if ((instance.transform.position - _exit).sqrMagnitude >=
                    (instance.transform.position - _source).sqrMagnitude) continue;
                    var animal = instance.GetComponent<Character>();
                    var z = instance.GetComponent<ZNetView>()?.GetZDO();
                    if (animal == null || z == null ||
                        z.m_uid != _watch[i] || !Animals.Contains(z.GetPrefab()))
                        continue;
                Animal("destination_scene", animal, z);
                _watch.RemoveAt(i);
            }
            // Once every watched animal has been reported, the trip ends before its deadline.
            if (_watch.Count == 0) ResetTrip();
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    private void ObserveFloor(string phase, Vector3 feet)
    {
        var fields =
            $"phase={phase} character={_character} target={_exit} " +
            $"sample_pos={feet} " +
            $"watched={string.Join(",", _watch)}";
        // Probes downward from 0.5 m above the feet for 3 m, so support up to 2.5 m below the feet
        // is found.
        if (!Physics.Raycast(
                feet + Vector3.up * .5f,
                Vector3.down,
                out var hit,
                3f,
                _surfaces,
                QueryTriggerInteraction.Ignore))
        {
            Event("destination_floor", fields + " support=unobserved");
            return;
        }
        // Height of the hit above the terrain heightmap at that point, in meters with two decimals
        // and invariant formatting. It reads "unknown" when the heightmap gives no height there.
        var terrain = Heightmap.GetHeight(hit.point, out var height)
            ? (hit.point.y - height).ToString(
                "F2",
                CultureInfo.InvariantCulture)
            : "unknown";
        // The upward probe starts 5 cm above the support and looks up to 12 m for something
        // overhead.
        var roof = Physics.Raycast(
            hit.point + Vector3.up * .05f,
            Vector3.up,
            out var overhead,
            12f,
            _surfaces,
            QueryTriggerInteraction.Ignore)
            ? $"overhead={SurfaceName(overhead.collider)} " +
              $"headroom_m={overhead.point.y - hit.point.y:F2}"
            : $"overhead=unobserved probe_range_m={12f}";
        Event(
            "destination_floor",
            $"{fields} support={SurfaceName(hit.collider)} " +
            $"support_pos={hit.point} above_terrain_m={terrain} {roof}");
    }

    private static string SurfaceName(Collider surface)
    {
        var view = surface.GetComponentInParent<ZNetView>();
        var z = view != null ? view.GetZDO() : null;
        var name = view != null
            ? Utils.GetPrefabName(view.gameObject)
            : surface.name;
        // Networked objects are named by their prefab plus ZDO id. Anything else is named by its
        // collider's object name.
        return z != null ? $"{name}@{z.m_uid}" : name;
    }

    private void Animal(string stage, Character animal, ZDO z)
    {
        Event(
            stage,
            $"character={_character} animal={z.m_uid} " +
            $"prefab={Utils.GetPrefabName(animal.gameObject)} owner={z.GetOwner()} " +
            $"follow='{z.GetString(ZDOVars.s_follow, "")}' " +
            $"health={animal.GetHealth()} level={animal.GetLevel()} " +
            $"pos={animal.transform.position} record_pos={z.GetPosition()}");
    }

    private void Event(string stage, string fields)
    {
        // The budget tracks each stage separately. When it refuses, the event is dropped without
        // any message.
        if (!_budget.Reserve(Time.realtimeSinceStartup, stage, 96)) return;
        Write(
            $"{stage} local_peer={ZDOMan.GetSessionID()} {fields}");
    }

    private void Write(string text)
    {
        _writer.Write(
            $"{DateTime.Now:HH:mm:ss.fff} [HeimKit] " +
            $"[TameTravel.client] {text}");
    }

    /// <summary>
    /// Clearing _world marks the trip as over. Tick returns at once while it is null, so the
    /// recorded positions and deadline need no reset.
    /// </summary>
    private void ResetTrip()
    {
        _watch.Clear();
        _world = null;
        _player = null;
        _finished = false;
        _next = 0f;
        _settledSample = null;
    }

    private void Fail(Exception error)
    {
        Stop();
        // Writing false raises SettingChanged, which runs Configure and therefore Stop a second
        // time. Stop clears the same fields again and has no further effect.
        _enabled.Value = false;
        _log.LogWarning($"Client TameTravel logging stopped: {error.Message}");
    }

    private void Stop()
    {
        // Clears the static slot only when it points to this instance.
        if (_active == this) _active = null;
        _hooks?.UnpatchSelf();
        _hooks = null;
        _gateway = null;
        ResetTrip();
        _budget.Reset();
        // Closes any fallback file. A later Write opens it again.
        _writer.Dispose();
    }

    public void Dispose()
    {
        _enabled.SettingChanged -= Changed;
        Stop();
    }
}
