/*
 * Drives the client side of tame orders. Each Tick rebuilds state when the world, server peer or
 * character changes, probes for a host and keeps a time-limited rule policy. It installs or
 * removes the pet and follow-spacing hooks to match that policy and turns the attack key into an
 * order. With a host, orders and pet toggles go out as wire messages and replies come back into
 * Handle; when this process is the server, Send hands them to the local controller instead.
 * Without a host, and only on the verified game version, it commands up to eight of the player's
 * own followers through TameControlsCombat. Any exception disables the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Client;
using HeimKit.Core.Native;
using HeimKit.Core.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace HeimKit.Features.TameControls;

internal sealed class TameControlsClient : IDisposable
{
    private const string ReplyRpc = "HeimKit_TameControls_Reply1";
    private const string HostRpc = "HeimKit_GameplayHost1";
    private const string ProbeRpc = "HeimKit_GameplayProbe1";
    private const string RequestRpc = "HeimKit_TameControls_Request1";
    private const string VerifiedGameVersion = "1.0.32";
    /// <summary>
    /// Policy bits: 1 allows pet toggling and 2 allows attack orders, so 3 allows both.
    /// </summary>
    private const int TamePolicy = 1;
    private const int FightPolicy = 2;

    /// <summary>
    /// Resolved on first use and cached; the attack key is ignored whenever this returns false for
    /// the local player.
    /// </summary>
    private static readonly Lazy<Func<Player, bool>> TakesInput =
        new(() => NativeAccess.Method<Func<Player, bool>>(typeof(Player), "TakeInput"));

    /// <summary>
    /// The player's interaction layer mask, reused as the raycast mask in AimedCreature.
    /// </summary>
    private static readonly Lazy<AccessTools.FieldRef<Player, int>> AimMask =
        new(() => NativeAccess.Field<Player, int>("m_interactMask"));

    /// <summary>
    /// Only letters, F1 to F12 and the top-row digits are accepted as shortcut keys.
    /// </summary>
    internal static readonly KeyCode[] ShortcutKeys = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Where(static k =>
        k is >= KeyCode.A and <= KeyCode.Z or >= KeyCode.F1 and <= KeyCode.F12 or >= KeyCode.Alpha0 and <= KeyCode.Alpha9).ToArray();

    private readonly ClientSettings _settings;
    private readonly ClientLink _link;
    private readonly ManualLogSource _log;
    private readonly ClientTraceWriter _writer;
    private bool _requestedSnapshot;
    private bool _advertisedAttack;
    /// <summary>
    /// Static handle that the Harmony callbacks and LocalReply use, since they have no instance of
    /// their own.
    /// </summary>
    private static TameControlsClient? _current;
    private readonly RaycastHit[] _aimHits = new RaycastHit[64];
    private readonly DiagnosticBudget _budget = new();
    /// <summary>
    /// Players the host reports as wanting defense; filled by DefensePreference messages and
    /// emptied when a new snapshot starts.
    /// </summary>
    private readonly HashSet<ZDOID> _defensePlayers = [];
    private readonly Harmony _hooks = new("heimkit.tamecontrols.pet");
    private readonly Harmony _spacingHooks = new("heimkit.tametravel.ownerfollow");
    private readonly Collider[] _hits = new Collider[64];
    /// <summary>
    /// Followers commanded directly in standalone mode, at most eight.
    /// </summary>
    private readonly HashSet<ZDOID> _ownedGroup = [];
    private float _hostStopMeters;
    /// <summary>
    /// Distance in force for the follow hook; above zero means the hook is installed.
    /// </summary>
    private float _stopMeters;
    private TameControlsCombat? _combat;
    private ZRpc? _rpc;
    private ZDOMan? _world;
    private ZDOID _character;
    /// <summary>
    /// _sequence numbers every attack or pet request; _active is the running attack order, 0
    /// meaning none.
    /// </summary>
    private int _sequence, _active, _policy;
    private float _hello, _policyUntil, _next, _pendingUntil;
    /// <summary>
    /// _identified means a host answered; _audited means the running game version equals
    /// VerifiedGameVersion; _failed stops every later tick and reply.
    /// </summary>
    private bool _identified, _installed, _failed, _cancelSent, _audited;

    internal TameControlsClient(ClientSettings settings, ClientLink link, ManualLogSource log)
    {
        _settings = settings; _link = link; _log = log; _writer = new(log, "HeimKit-tamecontrols.log"); _current = this;
    }

    private bool Local => ZNet.instance != null && ZNet.instance.IsServer();

    private bool Standalone => !Local && !_identified && _link.State == LinkState.ClientOnly;

    /// <summary>
    /// A host policy counts only for 8 seconds after its last Policy message, so a silent host
    /// withdraws permission; standalone grants both bits only on the verified version.
    /// </summary>
    private int Policy
    {
        get
        {
            if (Local) return TameControlsController.Current?.Policy ?? 0;
            if (_link.State is LinkState.ServerDisabled or LinkState.VersionMismatch) return 0;
            if (Standalone) return _audited ? 3 : 0;
            return Time.unscaledTime < _policyUntil ? _policy : 0;
        }
    }

    internal static bool LocalDefense(Player player)
    {
        TameControlsClient? state = _current;
        return player == Player.m_localPlayer && state is { _failed: false } && state._settings.Attack.Value;
    }

    /// <summary>
    /// Other players qualify only if the host listed them; the local player also needs the attack
    /// setting on. In standalone mode only the local player can qualify.
    /// </summary>
    private bool DefenseAllowed(Player player)
    {
        return (player != Player.m_localPlayer || _settings.Attack.Value) && (Standalone ? LocalDefense(player) :
            _defensePlayers.Contains(player.GetZDOID()));
    }

    internal void Tick(float now)
    { if (_failed) return; try { Update(now); } catch (Exception ex) { Fail(ex); } }

    private void Update(float now)
    {
        Player? player = Player.m_localPlayer; ZNet? net = ZNet.instance; ZRpc? rpc = net != null && !net.IsServer() ? net.GetServerPeer()?.m_rpc : null;
        ZDOID character = player?.GetZDOID() ?? ZDOID.None;
        // A new world, server peer or character resets all session state and re-registers the
        // reply handlers; the identified flag survives only when the peer object is the same.
        if (!ReferenceEquals(_world, ZDOMan.instance) || !ReferenceEquals(_rpc, rpc) || character != _character)
        {
            bool identified = ReferenceEquals(_rpc, rpc) && _identified; Reset(); _identified = identified;
            _world = ZDOMan.instance; _audited = _world is { } && Version.CurrentVersion.ToString() == VerifiedGameVersion; _rpc = rpc; _character = character;
            _rpc?.Register<ZPackage>(ReplyRpc, Receive); _rpc?.Register<ZPackage>(HostRpc, HostPresent);
        }
        if (player == null || _world is null || character.IsNone() || net == null || ZNetScene.instance == null) return;
        if (!Local)
        {
            // Hellos go every 3 seconds with a host, or every 45 in standalone mode, and also at
            // once when the attack setting changes after a host answered.
            if (_rpc?.IsConnected() == true && (now >= _hello || (_identified && _advertisedAttack != _settings.Attack.Value)))
            {
                _hello = now + (Standalone ? 45f : 3f);
                if (!_identified)
                    _rpc.Invoke(ProbeRpc, new ZPackage());
                // The hello asks for a defense snapshot (1) until one has arrived; its last value
                // tells the host whether this player's attack setting is on.
                if (_identified || _link.State == LinkState.Connected)
                { _advertisedAttack = _settings.Attack.Value; Send(new TameControlsWire(TameMessage.Hello, _requestedSnapshot ? 0 : 1, character, ZDOID.None, ZDOID.None, _advertisedAttack ? 1 : 0)); }
            }
        }
        int policy = Policy;
        // The stop distance is 6 m in standalone mode on the verified version, the host's value
        // while its policy is fresh, and 0 otherwise, which leaves the native follow alone.
        float stopMeters = Local ? 0f : Standalone && _audited ? 6f :
            _identified && Time.unscaledTime < _policyUntil && _link.State is not LinkState.ServerDisabled and not LinkState.VersionMismatch ? _hostStopMeters : 0f;
        // The follow hook is patched on the change from zero to a positive distance and removed on
        // the change back.
        if (_stopMeters == 0f && stopMeters > 0f) _spacingHooks.Patch(NativeAccess.Target(typeof(BaseAI), "Follow", typeof(GameObject), typeof(float)), prefix: new HarmonyMethod(typeof(TameControlsClient), nameof(OwnerFollow)));
        if (_stopMeters > 0f && stopMeters == 0f) _spacingHooks.UnpatchSelf(); _stopMeters = stopMeters;
        if ((policy & TamePolicy) != 0 && _settings.Pet.Value && !_installed)
        { _hooks.Patch(NativeAccess.Target(typeof(Tameable), nameof(Tameable.Interact), typeof(Humanoid), typeof(bool), typeof(bool)),
            new HarmonyMethod(typeof(TameControlsClient), nameof(BeforePet)), new HarmonyMethod(typeof(TameControlsClient), nameof(AfterPet))); _installed = true; }
        if (_installed && ((policy & TamePolicy) == 0 || !_settings.Pet.Value)) { _hooks.UnpatchSelf(); _installed = false; }
        // Combat runs only on a remote client with the fight bit; its gate re-reads Policy, so an
        // expired policy also stops a fight in progress.
        if (!Local && (policy & FightPolicy) != 0)
        {
            _combat ??= new(Ended, Fail, () => (Policy & FightPolicy) != 0, DefenseAllowed, TraceCombat);
        }
        else if (_combat is not null) { _combat.Dispose(); _combat = null; }
        if (_active != 0 && ((policy & FightPolicy) == 0 || !_settings.Attack.Value || player.IsDead() || player.IsTeleporting())) Cancel();
        // Twice a second, each standalone follower's order is refreshed and combat ticks. A hosted
        // order still unconfirmed 8 seconds after it was sent or cancelled is dropped: one sent at
        // 100.0 is given up at the first pass at or after 108.0.
        if (now >= _next) { _next = now + .5f; foreach (ZDOID animal in _ownedGroup) _combat?.Touch(character, _active, animal, cancel: false); _combat?.Tick(now);
            if (_active != 0 && _pendingUntil > 0 && now >= _pendingUntil) { Cancel(); _active = 0; _pendingUntil = 0; Notice("Attack order unconfirmed."); } }
        KeyCode key = _settings.AttackKey.Value;
        // The key acts only on a fresh press while the player can take input and the key collides
        // with no other binding.
        if ((policy & FightPolicy) == 0 || !_settings.Attack.Value || key == KeyCode.None || !ZInput.GetKeyDown(key, false) || ControlPanel.GameplayBlocked ||
            player.IsDead() || Hud.instance == null || !TakesInput.Value(player) || player.InPlaceMode() || player.IsTeleporting() || KeyConflict(key, _settings.MenuKey.Value) is not null) return;
        // A second press while an order runs cancels it rather than starting a new one.
        if (_active != 0) { Cancel(); return; }
        Character? enemy = AimedCreature(player);
        if (enemy == null || !TameControlsCombat.CanDesignate(player, enemy)) { Notice("Aim at a visible hostile creature."); return; }
        Trace("attack", _sequence + 1, enemy.GetZDOID()); _active = ++_sequence; _cancelSent = false;
        if (Standalone) { StartOwned(player, enemy); return; }
        _pendingUntil = now + 8f;
        // The request expires 5 seconds ahead on the network clock; the client waits up to 8
        // seconds for the host's result.
        Send(new TameControlsWire(TameMessage.Designate, _active, _character, ZDOID.None, enemy.GetZDOID(), 0, ZNet.instance.GetTimeSeconds() + 5d));
    }

    private Character? AimedCreature(Player player)
    {
        GameCamera? camera = GameCamera.instance; if (camera == null) return null;
        // The ray reaches 50 m past the player, measured from the camera, so zooming the camera
        // out does not shorten the aim.
        Vector3 origin = camera.transform.position; float distance = 50f + Vector3.Distance(origin, player.transform.position);
        int count = Physics.RaycastNonAlloc(origin, camera.transform.forward, _aimHits, distance, AimMask.Value(player));
        // A full buffer may have dropped the nearest hit, so no target is chosen rather than a
        // wrong one.
        if (count == _aimHits.Length) return null;
        Character? character = null; float nearest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = _aimHits[i]; Rigidbody? body = hit.collider.attachedRigidbody;
            // Hits on the player's own body are skipped. The nearest other hit wins even when it
            // is not a creature, so terrain in front of the target yields null.
            if (hit.distance >= nearest || body != null && body.gameObject == player.gameObject) continue;
            nearest = hit.distance;
            character = body != null ? body.GetComponent<Character>() : hit.collider.GetComponent<Character>();
        }
        return character;
    }

    /// <summary>
    /// Prefix on BaseAI.Follow; its bool result decides whether the game's own follow runs, using
    /// the stop distance in force.
    /// </summary>
    private static bool OwnerFollow(BaseAI __instance, GameObject go) =>
        TameOrders.AllowNativeFollow(__instance, go, _current?._stopMeters ?? 0f);

    /// <summary>
    /// Saves the last pet time before Interact so AfterPet can tell whether this call really
    /// petted.
    /// </summary>
    private static void BeforePet(float ___m_lastPetTime, out float __state) => __state = ___m_lastPetTime;

    private static void AfterPet(Tameable __instance, Humanoid user, bool hold, bool alt, bool __result, float __state, float ___m_lastPetTime)
    {
        TameControlsClient? state = _current;
        // Acts only on a successful plain interaction by the local player that changed the pet
        // time, on a non-commandable tame, while pet toggling is allowed.
        if (state is null || !__result || hold || alt || __state == ___m_lastPetTime || __instance.m_commandable || user != Player.m_localPlayer || (state.Policy & TamePolicy) == 0 || !state._settings.Pet.Value) return;
        try
        {
            ZDO? zdo = __instance.GetComponent<ZNetView>()?.GetZDO(); if (!TameOrders.Eligible(zdo) || zdo!.GetPrefab() == TameOrders.Wolf) return;
            state.Trace("pet", state._sequence + 1, zdo.m_uid);
            // With a host, the toggle is only requested; the host's PetConfirmed reply reports the
            // outcome.
            if (!state.Standalone) { state.Send(new TameControlsWire(TameMessage.PetRequest, ++state._sequence, user.GetZDOID(), zdo.m_uid, ZDOID.None, 0,
                ZNet.instance.GetTimeSeconds() + 5d)); return; }
            Player player = Player.m_localPlayer;
            // A standalone toggle needs ownership of the animal, a player name nobody else on the
            // server shares, and TryStart allowing a new command now.
            if (!zdo.IsOwner() || player.IsDead() || !UniqueLocalName(player) || !TameOrders.TryStart(player.GetZDOID(), Time.unscaledTime)) return;
            MonsterAI? ai = __instance.GetComponent<MonsterAI>();
            if (ai == null) return; GameObject? follow = ai.GetFollowTarget(); string name = zdo.GetString(ZDOVars.s_follow, "");
            // The animal toggles only if it follows nobody, or follows this player by both object
            // and stored name; one following someone else is left alone.
            if ((follow != null || name.Length > 0) && (follow != player.gameObject || name != player.GetPlayerName())) return;
            __instance.Command(player, message: true);
        }
        catch (Exception ex) { state.Fail(ex); }
    }

    private static bool UniqueLocalName(Player player) =>
        ZNet.instance.GetPlayerList().Count(p => p.m_name == player.GetPlayerName()) == 1;

    /// <summary>
    /// Followers within 20 m qualify if this client owns them, they can fight and they follow this
    /// player. They are tried nearest first, ties broken by ID, until eight accept. Followers at 3
    /// m and 5 m are tried in that order, and a refusal does not count toward the eight.
    /// </summary>
    private void StartOwned(Player player, Character enemy)
    {
        if (_combat is null || !UniqueLocalName(player) || !TameOrders.TryStart(_character, Time.unscaledTime)) { _active = 0; return; }
        int count = Physics.OverlapSphereNonAlloc(player.transform.position, 20f, _hits, LayerMask.GetMask("character", "character_net"));
        Dictionary<ZDOID, float> candidates = [];
        for (int i = 0; i < count; i++)
        {
            MonsterAI? ai = _hits[i].GetComponentInParent<MonsterAI>(); ZDO? zdo = ai?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo is not null && zdo.IsOwner() && TameOrders.Fighter(zdo) && ai!.GetFollowTarget() == player.gameObject)
                candidates[zdo.m_uid] = (ai.transform.position - player.transform.position).sqrMagnitude;
        }
        foreach (KeyValuePair<ZDOID, float> candidate in candidates.OrderBy(p => p.Value)
            .ThenBy(p => p.Key, Comparer<ZDOID>.Create(NativeIdentity.Compare)))
        {
            if (_combat.Start(_character, _active, candidate.Key, enemy.GetZDOID())) _ownedGroup.Add(candidate.Key);
            if (_ownedGroup.Count == 8) break;
        }
        // With no acceptances the order number returns to 0, so the next key press can start a new
        // order.
        if (_ownedGroup.Count == 0) { _active = 0; Notice("No eligible followers accepted the order."); return; }
        Notice($"{_ownedGroup.Count} follower(s) accepted the attack order.");
    }

    private void Cancel()
    {
        // Runs at most once per order, because _cancelSent is cleared only when a new order
        // starts.
        if (_cancelSent || _active == 0) return;
        Trace("cancel", _active, ZDOID.None); _cancelSent = true;
        // Iterates a copy of the set, so removals during the recalls cannot disturb the loop.
        if (Standalone) { foreach (ZDOID animal in _ownedGroup.ToArray()) _combat?.Touch(_character, _active, animal, cancel: true); _active = 0; Notice("Attack order cancelled."); return; }
        // A hosted cancel restarts the 8-second wait for the host's result.
        _pendingUntil = Time.unscaledTime + 8f;
        Send(new TameControlsWire(TameMessage.Cancel, _active, _character, ZDOID.None, ZDOID.None));
    }

    private void Ended(TameControlsCombat.Order order)
    {
        // A standalone follower leaves the group, and the order clears when the last one leaves; a
        // host-assigned order is reported back instead.
        if (_ownedGroup.Remove(order.Animal)) { if (_ownedGroup.Count == 0) _active = 0; return; }
        Send(new TameControlsWire(TameMessage.OwnerSkipped, order.Number, order.Actor, order.Animal));
    }

    private void HostPresent(ZRpc rpc, ZPackage payload)
    {
        // A host announces itself with an empty payload on the current peer; any standalone orders
        // are cancelled before switching to host mode.
        if (!ReferenceEquals(rpc, _rpc) || payload.Size() != 0) return;
        if (!_identified && _ownedGroup.Count != 0) Cancel();
        _identified = true;
    }

    private void Receive(ZRpc rpc, ZPackage payload)
    { if (_failed || !ReferenceEquals(rpc, _rpc) || Local || !TameControlsWire.Read(payload, out TameControlsWire message)) return;
        try { Handle(message); }
        catch (Exception ex) { Fail(ex); } }

    internal static void LocalReply(TameControlsWire message) => _current?.Handle(message);

    private void Handle(TameControlsWire message)
    {
        if (message.Kind == TameMessage.Policy)
        {
            if (!_identified && _ownedGroup.Count != 0) Cancel();
            // Stop distances arrive in hundredths of a metre, and only 300 to 1200 are kept: 450
            // becomes 4.5 m and 1500 becomes 0. The policy keeps only the two known bits.
            _identified = true; _hostStopMeters = message.Number is >= 300 and <= 1200 ? message.Number / 100f : 0; _policy = message.Value & 3;
            _policyUntil = Time.unscaledTime + 8f; return;
        }
        // An empty actor starts a new defense snapshot, after which hellos stop asking for one.
        if (message.Kind == TameMessage.DefensePreference && _identified && message.Actor.IsNone())
        { _defensePlayers.Clear(); _requestedSnapshot = true; return; }
        if (message.Kind == TameMessage.DefensePreference && _identified && !message.Actor.IsNone())
        { if (message.Value == 1) _defensePlayers.Add(message.Actor); else _defensePlayers.Remove(message.Actor); return; }
        if (message.Kind == TameMessage.PetRequest && message.Actor == _character)
        { Tameable? pet = ZNetScene.instance?.FindInstance(message.Animal)?.GetComponent<Tameable>();
            string name = pet != null ? pet.GetHoverName() : "Animal";
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, name + (message.Value == 1 ? " $hud_tamefollow" : " $hud_tamestay"));
            return; }
        if (message.Kind == TameMessage.Result && message.Number == _active)
        {
            // Value 2 confirms an order without ending it; after a cancel it is ignored, so the
            // wait for the final result keeps running.
            if (message.Value == 2 && _cancelSent)
                return;
            _pendingUntil = 0; if (message.Value == 2) return;
            // 3 means the order was withdrawn after an owner timeout, 1 that it ended, anything
            // else that no follower accepted; a sent cancel takes priority over 1 and 0.
            Notice(message.Value == 3 ? "Order withdrawn. Owner confirmation timed out."
                : _cancelSent ? "Attack order cancelled."
                : message.Value == 1 ? "Attack order ended." : "No eligible followers accepted the order.");
            _active = 0; return;
        }
        if (message.Kind == TameMessage.Assign)
        {
            // Accepted only if unexpired on the network clock, fighting is allowed and combat
            // starts the order; either way the host gets an answer.
            bool accepted = message.Expires >= ZNet.instance.GetTimeSeconds() && (Policy & FightPolicy) != 0 &&
                _combat?.Start(message.Actor, message.Number, message.Animal, message.Target) == true;
            Trace(accepted ? "owner_accepted" : "owner_skipped", message.Number, message.Animal);
            Send(new TameControlsWire(accepted ? TameMessage.OwnerAccepted : TameMessage.OwnerSkipped, message.Number, message.Actor, message.Animal));
        }
        // Expired renewals are ignored and recalls always apply. A renewal is always answered, a
        // recall only when its order was not found.
        if ((message.Kind == TameMessage.Renew && message.Expires >= ZNet.instance.GetTimeSeconds()) || message.Kind == TameMessage.Recall)
        {
            bool found = _combat?.Touch(message.Actor, message.Number, message.Animal, cancel: message.Kind == TameMessage.Recall) == true;
            if (message.Kind == TameMessage.Renew || !found) Send(new TameControlsWire(found ? TameMessage.OwnerAccepted : TameMessage.OwnerSkipped, message.Number, message.Actor, message.Animal));
        }
    }

    private void Send(TameControlsWire message)
    {
        if (Local)
        {
            TameControlsController.Current?.Local(message);
            return;
        }
        if (_rpc?.IsConnected() == true)
            _rpc.Invoke(RequestRpc, message.Pack());
    }

    /// <summary>
    /// Returns what the key collides with, or null when it is free; None is always free.
    /// </summary>
    internal static string? KeyConflict(KeyCode key, KeyCode menu)
    {
        if (key == KeyCode.None) return null; if (key == menu) return "HeimKit Settings";
        if (ZInput.instance is null) return null;
        Dictionary<string, ZInput.ButtonDef> buttons = NativeAccess.Field<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons")(ZInput.instance);
        if (Array.IndexOf(ShortcutKeys, key) < 0) return "unsupported keyboard key";
        // Builds the binding path: Alpha5 becomes <Keyboard>/5 and F3 becomes <Keyboard>/F3. It is
        // compared case-insensitively with rebindable and hotbar buttons.
        string raw = key.ToString(); string path = "<Keyboard>/" + (raw.StartsWith("Alpha", StringComparison.Ordinal) ? raw[5..] : raw);
        foreach (ZInput.ButtonDef button in buttons.Values)
            if ((button.Rebindable || button.Name.StartsWith("Hotbar", StringComparison.Ordinal)) && button.ButtonAction is not null &&
                button.ButtonAction.bindings.Count > 0 && string.Equals(button.GetActionPath(true), path, StringComparison.OrdinalIgnoreCase)) return button.Name;
        return null;
    }

    private static void Notice(string text) => Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);

    /// <summary>
    /// Writes only with the trace setting on, throttled through the shared budget under the orders
    /// key.
    /// </summary>
    private void Trace(string action, int request, ZDOID animal)
    { if (_settings.TraceControls.Value && _budget.Reserve(Time.unscaledTime, "orders", 60, countOmitted: true))
        _writer.Write($"[TameControls.client] {action} request={request} actor={_character} animal={animal}"); }

    /// <summary>
    /// Combat stages are throttled under a separate combat key of the same budget.
    /// </summary>
    private void TraceCombat(TameControlsCombat.Order order, string stage)
    { if (_settings.TraceControls.Value && _budget.Reserve(Time.unscaledTime, "combat", 60, countOmitted: true))
        _writer.Write($"[TameControls.client] {stage} request={order.Number} actor={order.Actor} animal={order.Animal} target={order.Target}"); }

    /// <summary>
    /// The client stays off after this; Reset still tries to withdraw a running order.
    /// </summary>
    private void Fail(Exception error) { _failed = true; DiagnosticLog.Write(_log, "TameControls", CoreLogTopics.Lifecycle, "Client controls disabled after failure.", default(LogFields), LogLevel.Error, false, error); Reset(); }

    private void Reset()
    {
        // Cancel runs first, while the peer and mode flags are still set, so a running order can
        // still be withdrawn.
        if (_active != 0) Cancel(); _combat?.Dispose(); _combat = null; _ownedGroup.Clear(); _defensePlayers.Clear(); _requestedSnapshot = false;
        // The spacing hooks are always removed, whatever distance was in force.
        if (_installed) _hooks.UnpatchSelf(); _installed = false; _spacingHooks.UnpatchSelf(); _stopMeters = _hostStopMeters = 0;
        _rpc?.Unregister(ReplyRpc); _rpc?.Unregister(HostRpc); _active = 0; _identified = false; _policy = 0; _pendingUntil = _policyUntil = _hello = 0; _rpc = null;
    }

    /// <summary>
    /// Clears _current only if it still points here, so a newer client keeps its registration.
    /// </summary>
    public void Dispose() { Reset(); _writer.Dispose(); if (ReferenceEquals(_current, this)) _current = null; }
}
