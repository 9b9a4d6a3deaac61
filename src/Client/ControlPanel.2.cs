/*
 * Drives an in-game settings panel. Tick, called with the current time, opens the panel on the
 * configured key when a server link and a local player exist and no game UI is open. It closes the
 * panel on Escape, on the same key, when the link is client-only, when the local player is gone or
 * when another game UI opens. The Harmony hooks installed on first open are all static and read
 * the shared static _open flag to block player input, mouse capture, the pause menu and camera
 * scroll. Link changes and trace-setting changes only queue a refresh, which Tick then runs to
 * rebuild the view's rows from the link's state and snapshot.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using HeimKit.Core.Control;
using HeimKit.Core.Control.Models;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.World;

namespace HeimKit.Client;

internal sealed class ControlPanel : IDisposable
{
    /// <summary>
    /// Static because the static Harmony patch methods below read it to decide whether to let the
    /// game's own code run.
    /// </summary>
    static bool _open;
    readonly ClientSettings _settings;
    readonly ClientLink _link;
    readonly ManualLogSource _log;
    readonly string _version;
    readonly ControlPanelView _view;
    Harmony _hooks;
    Hud _hiddenReticleHud;
    /// <summary>
    /// The two crosshair flags keep the HUD's enabled state from before hiding so it can be
    /// restored. _patchFailed blocks every later open after a failure, and _refreshPending defers
    /// Refresh to the next Tick.
    /// </summary>
    bool _crosshairEnabled, _bowCrosshairEnabled, _patchFailed, _refreshPending;

    internal ControlPanel(GameObject owner, ClientSettings settings, ClientLink link, string version, ManualLogSource log)
    {
        _settings = settings;
        _link = link;
        _version = version;
        _log = log;
        _view = owner.AddComponent<ControlPanelView>();
        _view.Moderate = _link.Moderate;
        _link.ModerationCleared += _view.ClearModeration;
        // Both the toggle and the number callbacks pass Time.unscaledTime, so the request time
        // does not depend on the game's time scale.
        _view.Click = entry => _link.Set(entry, Time.unscaledTime);
        _view.SetInteractionTrace = value =>
        {
            _settings.TraceObjectInteractions.Value = value;
        };
        _view.SetTameTravelTrace = value =>
        {
            _settings.TraceTameTravel.Value = value;
        };
        _view.ApplyNumber = (entry, value) => _link.Set(entry, value, Time.unscaledTime);
        // A menu key change refreshes at once and may close the panel, while trace and link
        // changes only queue a refresh.
        _settings.MenuKey.SettingChanged += SettingChanged;
        _settings.TraceObjectInteractions.SettingChanged += TraceSettingChanged;
        _settings.TraceTameTravel.SettingChanged += TraceSettingChanged;
        _link.Changed += QueueRefresh;
    }

    internal void Tick(float now)
    {
        // The flag is cleared before Refresh runs, so a change raised during Refresh queues
        // another pass instead of being lost.
        if (_refreshPending) { _refreshPending = false; Refresh(); }
        var key = _settings.MenuKey.Value;
        if (_open)
        {
            var escape = ZInput.GetKeyDown(KeyCode.Escape);
            // Recording the frame lets PauseMenu skip the game menu's Update on that same frame,
            // so the Escape that closes the panel does not also open the pause menu.
            if (escape) _escapeFrame = Time.frameCount;
            if (_link.State == LinkState.ClientOnly || Player.m_localPlayer == null || NativeUiOpen() || escape || (key != KeyCode.None && ZInput.GetKeyDown(key))) Close();
            else
            {
                // These steps are reapplied every open frame; HideReticle returns early unless the
                // HUD instance has changed.
                HideReticle(); _view.UpdateSliderPointer(); _view.ScrollUnderPointer();
            }
            return;
        }
        // With KeyCode.None the key does nothing, and after one failed open the key stays inert
        // for the life of this object.
        if (key == KeyCode.None || !ZInput.GetKeyDown(key) || _patchFailed) return;
        if (_link.State == LinkState.ClientOnly || Game.instance == null || ZNet.instance == null || Player.m_localPlayer == null || NativeUiOpen()) return;
        try
        {
            // Patches are installed before the view opens. If Open returns false, the panel stays
            // closed without counting as a failure, and the installed hooks stay inert because
            // _open is false.
            Install();
            if (!_view.Open(Close)) return;
        }
        catch (Exception error)
        {
            // Any exception from patching or from opening the view lands here and is logged as an
            // error.
            _patchFailed = true;
            DiagnosticLog.Write(_log, "HeimKit", CoreLogTopics.Control, "HeimKit Settings could not open.", default, LogLevel.Error, false, error);
            return;
        }
        _open = true;
        HideReticle();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // The link is asked to refresh its data, then the view is filled at once from whatever the
        // link currently holds.
        _link.Refresh(now);
        Refresh();
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so chat counts only when its instance exists and has
    /// focus.
    /// </summary>
    static bool NativeUiOpen() => Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || Minimap.IsOpen() || InventoryGui.IsVisible() || Menu.IsVisible() || Menu.IsActive() || Hud.IsPieceSelectionVisible() || Chat.instance != null && Chat.instance.HasFocus();

    void Install()
    {
        if (_hooks != null) return;
        var harmony = new Harmony("heimkit.client.control");
        // _hooks is assigned only after all five patches succeed. On any failure, every patch made
        // under this Harmony id is removed and the exception goes back to Tick.
        try
        {
            var input = new HarmonyMethod(typeof(ControlPanel), nameof(Input));
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "TakeInput", new[] { typeof(bool) }), prefix: input);
            harmony.Patch(AccessTools.Method(typeof(Player), "TakeInput", Type.EmptyTypes), prefix: input);
            harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"), prefix: new HarmonyMethod(typeof(ControlPanel), nameof(Mouse)));
            harmony.Patch(AccessTools.Method(typeof(Menu), "Update"), prefix: new HarmonyMethod(typeof(ControlPanel), nameof(PauseMenu)));
            harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateCamera", new[] { typeof(float) }), transpiler: new HarmonyMethod(typeof(ControlPanel), nameof(CameraScroll)));
            _hooks = harmony;
        }
        catch { harmony.UnpatchSelf(); throw; }
    }
    /// <summary>
    /// Swaps every direct call to ZInput.GetMouseScrollWheel inside UpdateCamera for CameraWheel,
    /// so the wheel reads 0 while the panel is open. Only plain Call instructions are matched.
    /// </summary>
    static IEnumerable<CodeInstruction> CameraScroll(IEnumerable<CodeInstruction> instructions)
    {
        var native = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
        var guarded = AccessTools.Method(typeof(ControlPanel), nameof(CameraWheel));
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Call && Equals(instruction.operand, native)) instruction.operand = guarded;
            yield return instruction;
        }
    }
    static float CameraWheel() { return _open ? 0f : ZInput.GetMouseScrollWheel(); }
    /// <summary>
    /// Prefix shared by both TakeInput methods. Returning false skips the original method, and
    /// __result = false reports that no input was taken.
    /// </summary>
    static bool Input(ref bool __result)
    {
        if (!_open) return true;
        __result = false;
        return false;
    }
    /// <summary>
    /// Skips the camera's mouse capture while the panel is open and keeps the cursor free.
    /// </summary>
    static bool Mouse()
    {
        if (!_open) return true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        return false;
    }
    static int _escapeFrame = -1;
    /// <summary>
    /// Example: Escape on frame 100 closes the panel and sets _escapeFrame to 100, so Menu.Update
    /// is skipped on frame 100. On frame 101 the value is reset to -1 and the menu updates
    /// normally.
    /// </summary>
    static bool PauseMenu()
    {
        return !_open && (_escapeFrame < 0 || ClearConsumedEscape());
    }
    static bool ClearConsumedEscape()
    {
        if (_escapeFrame == Time.frameCount) return false;
        _escapeFrame = -1;
        return true;
    }
    /// <summary>
    /// If the HUD instance has changed, the old one is restored first. If either crosshair is
    /// missing, nothing is stored, so the next frame tries again.
    /// </summary>
    void HideReticle()
    {
        var hud = Hud.instance;
        if (hud == _hiddenReticleHud) return;
        RestoreReticle();
        if (hud == null || hud.m_crosshair == null || hud.m_crosshairBow == null) return;
        _hiddenReticleHud = hud;
        _crosshairEnabled = hud.m_crosshair.enabled;
        _bowCrosshairEnabled = hud.m_crosshairBow.enabled;
        hud.m_crosshair.enabled = hud.m_crosshairBow.enabled = false;
    }
    void RestoreReticle()
    {
        // The reference is cleared first, so a second call does nothing. Crosshairs that Unity has
        // already destroyed are skipped.
        var hud = _hiddenReticleHud;
        _hiddenReticleHud = null;
        if (hud == null) return;
        if (hud.m_crosshair != null) hud.m_crosshair.enabled = _crosshairEnabled;
        if (hud.m_crosshairBow != null) hud.m_crosshairBow.enabled = _bowCrosshairEnabled;
    }
    void Close() { _open = false; RestoreReticle(); _view.Close(); }
    void SettingChanged(object sender, EventArgs args)
    {
        // Clearing the menu key while the panel is open closes it.
        if (_open && _settings.MenuKey.Value == KeyCode.None) Close();
        Refresh();
    }
    void TraceSettingChanged(object sender, EventArgs args) { QueueRefresh(); }
    void QueueRefresh() { _refreshPending = true; }
    void Refresh()
    {
        // This runs even while the panel is closed, so losing the server resets the rows as well.
        if (_link.State == LinkState.ClientOnly) { Close(); _view.ResetRows(); return; }
        if (!_open) return;
        var snapshot = _link.Snapshot;
        var playerHosted = _link.State == LinkState.LocalHostedWorld;
        _view.ConnectionType = !playerHosted ? "Server" : WorldSession.Identify(ZNet.instance) == WorldSessionRole.NetworkHost ? "Hosted world" : "Local world";
        _view.ConnectionStatus = _link.State == LinkState.Connected || _link.State == LinkState.LocalHostedWorld ? "Connected" : _link.State == LinkState.Checking ? "Checking…" : "Not connected";
        // Editing needs both admin rights and server permission; CanEdit below also requires that
        // the link is not waiting.
        var canEdit = snapshot != null && snapshot.IsAdmin && snapshot.AdminChangesAllowed;
        _view.Moderation = _link.Moderation;
        _view.Access = canEdit ? "Admin" : "Read-only";
        var server = snapshot?.ServerVersion ?? _link.DisabledServerVersion ?? "Unknown";
        _view.Footer = playerHosted ? $"Client version: {_version}" : $"Client version: {_version}   |   Server version: {server}";
        _view.SettingsSource = _link.State == LinkState.Connected ? "Server config" : _link.State == LinkState.ServerDisabled ? "Client support disabled" : _link.State == LinkState.Checking ? "Awaiting server" : _link.State == LinkState.VersionMismatch ? "Protocol mismatch" : _link.State == LinkState.LocalHostedWorld ? (snapshot != null ? "Local config" : string.IsNullOrEmpty(_link.LocalStatus) ? "Starting local runtime" : _link.LocalStatus) : "Unavailable";
        _view.MenuShortcut = _settings.MenuKey.Value.ToString();
        _view.TraceTameTravel = _settings.TraceTameTravel.Value;
        _view.TraceInteractions = _settings.TraceObjectInteractions.Value;
        _view.LocalConfigHelp = "Change [Client] MenuKey and restart Valheim.\n\n" + _settings.ConfigPath;
        _view.AdminMessage = snapshot != null && snapshot.IsAdmin && !snapshot.AdminChangesAllowed ? "Admin changes are turned off in the server configuration." : "";
        _view.CanEdit = canEdit && !_link.Waiting;
        var rows = new List<ControlPanelView.Row>();
        // Without server data, each module gets a placeholder row that carries only a reason.
        if (_link.State == LinkState.ClientOnly || _link.State == LinkState.ServerDisabled || playerHosted && snapshot == null)
            foreach (var age in ControlProtocol.ModuleNames)
                rows.Add(new ControlPanelView.Row(age, _link.State == LinkState.ServerDisabled ? "Server settings unavailable while client support is disabled" : _link.State == LinkState.LocalHostedWorld ? _link.LocalStatus : "Needs HeimKit on the server"));
        // A module switch starts a row, and the option switches after it attach to that row only
        // when their module matches. This relies on the snapshot listing each module switch before
        // its options.
        if (_link.State == LinkState.Connected && snapshot != null || playerHosted && snapshot != null)
        {
            ControlPanelView.Row currentRow = null;
            foreach (var entry in snapshot.Switches)
            {
                var feedback = Feedback(entry);
                if (entry.Definition.IsModuleSwitch)
                {
                    currentRow = new ControlPanelView.Row(entry.Definition.Module, Status(entry)) { Entry = entry, Feedback = feedback };
                    rows.Add(currentRow);
                }
                else if (currentRow != null && currentRow.Name == entry.Definition.Module) currentRow.Options.Add(new ControlPanelView.Option(entry, feedback));
            }
            foreach (var entry in snapshot.Numbers)
            {
                // Numbers are matched to rows by module name; a number whose module has no row is
                // not shown.
                var row = rows.Find(candidate => candidate.Name == entry.Module);
                if (row != null) row.Numbers.Add((entry, Feedback(entry.Module, entry.Key)));
            }
        }
        // For player-hosted worlds, rows follow ControlProtocol.ModuleNames order. Missing modules
        // get an "unavailable" row, and rows for names not in that list are dropped.
        if (playerHosted && snapshot != null)
        {
            var ordered = new List<ControlPanelView.Row>();
            foreach (var name in ControlProtocol.ModuleNames) ordered.Add(rows.Find(row => row.Name == name) ?? new ControlPanelView.Row(name, "This feature is unavailable in player-hosted worlds."));
            rows = ordered;
        }
        _view.Rows = rows;
        _view.Refresh();
    }
    string Feedback(SwitchState entry)
    {
        return Feedback(entry.Definition.Module, entry.Definition.Key, entry.PendingValue != null);
    }
    /// <summary>
    /// Only the setting named by the link's last request gets a result message, and a timeout takes
    /// precedence over the result. Any other setting shows a waiting message only while it has a
    /// pending value.
    /// </summary>
    string Feedback(string module, string key, bool hasPending = false)
    {
        if (_link.RequestModule != module || _link.RequestKey != key)
            return hasPending ? "Waiting for current work to finish…" : "";
        if (_link.TimedOut) return "Couldn’t confirm the change.";
        return _link.Result switch
        {
            SetResult.Pending => "Waiting for current work to finish…",
            SetResult.Busy => "The feature was busy. Try again.",
            SetResult.NotAdmin => "Only server admins can change this setting.",
            SetResult.AdminChangesDisabled => "Admin changes are turned off in the server configuration.",
            SetResult.UnknownSwitch => "That setting is unavailable on this server.",
            SetResult.RateLimited => "Too many requests. Try again shortly.",
            SetResult.Unavailable => "The feature is unavailable on the server.",
            SetResult.Failed => "The server could not apply the setting.",
            SetResult.InvalidValue => "The server rejected this value. Check the allowed range.",
            _ => hasPending ? "Waiting for current work to finish…" : _link.Waiting ? "Applying…" : ""
        };
    }
    string Status(SwitchState entry)
    {
        // A switch gets a status message only when it reports a known unavailable reason;
        // otherwise the status is empty.
        return entry.Reason switch
        {
            UnavailableReason.UnsupportedGameVersion => "The host is running an unsupported game version.",
            UnavailableReason.StoppedAfterError => "The feature stopped. See the host's HeimKit log for the error.",
            UnavailableReason.FailureProtection => _link.State == LinkState.LocalHostedWorld ? "Disabled for this world session. See your game's HeimKit log for the error." : "Server failure protection is holding this feature off. See the server's HeimKit log for the error.",
            _ => ""
        };
    }
    public void Dispose()
    {
        // Close runs first to restore the reticle and the view. The static escape frame is reset
        // because static state outlives this instance. The view is destroyed even if unpatching
        // throws.
        Close();
        _escapeFrame = -1;
        _link.Changed -= QueueRefresh;
        _link.ModerationCleared -= _view.ClearModeration;
        _settings.MenuKey.SettingChanged -= SettingChanged;
        _settings.TraceObjectInteractions.SettingChanged -= TraceSettingChanged;
        _settings.TraceTameTravel.SettingChanged -= TraceSettingChanged;
        try { if (_hooks != null) _hooks.UnpatchSelf(); }
        finally { UnityEngine.Object.Destroy(_view); }
    }
}
