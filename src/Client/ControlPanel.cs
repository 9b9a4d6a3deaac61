/*
 * Drives a settings panel that opens and closes on a hotkey. Each frame, Tick first applies any
 * queued refresh. It then checks the close conditions if the panel is open, or watches for the
 * menu key if it is closed. Opening installs Harmony patches once; their static prefixes read the
 * shared static _open flag to swallow player input, keep the cursor free, zero the camera scroll
 * wheel and hold back the pause menu. Refresh rebuilds labels and feature rows from the link's
 * snapshot and local settings for the ControlPanelView, whose callbacks write back to settings or
 * send changes through the link. Dispose undoes every subscription, removes the patches and
 * destroys the view.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Control;
using HeimKit.Core.Control.Models;
using HeimKit.Core.Diagnostics;
using Reflection = System.Reflection;
using UnityEngine;
using UI = UnityEngine.UI;

namespace HeimKit.Client;

internal sealed class ControlPanel : System.IDisposable
{
    /// <summary>
    /// Static so the static Harmony patch methods can read it. It is true from a successful open
    /// until Close.
    /// </summary>
    private static bool _open;
    /// <summary>
    /// Holds the frame on which Escape was pressed while the panel was open, or -1. PauseMenu uses
    /// it so the same Escape does not also open the game's pause menu once the panel has closed.
    /// </summary>
    private static int _escapeFrame = -1;

    private readonly ClientSettings _settings;
    private readonly ClientLink _link;
    private readonly ManualLogSource _log;
    private readonly string _version;
    private readonly ControlPanelView _view;
    /// <summary>
    /// Stays null until the first successful Install. It is then kept so patches are applied once
    /// and removed in Dispose.
    /// </summary>
    private Harmony _hooks;
    /// <summary>
    /// Points to the Hud whose crosshairs are currently hidden. The two flags below hold their
    /// enabled states from before hiding, so RestoreReticle can put them back.
    /// </summary>
    private Hud _hiddenReticleHud;
    private bool _crosshairEnabled;
    private bool _bowCrosshairEnabled;
    /// <summary>
    /// Set when opening throws. From then on the menu key is ignored for the rest of this
    /// instance's life.
    /// </summary>
    private bool _patchFailed;
    /// <summary>
    /// Set by QueueRefresh and consumed at the start of the next Tick, so several events in one
    /// frame cause a single rebuild.
    /// </summary>
    private bool _refreshPending;

    internal ControlPanel(
        GameObject owner,
        ClientSettings settings,
        ClientLink link,
        string version,
        ManualLogSource log)
    {
        _settings = settings;
        _link = link;
        _version = version;
        _log = log;
        // The view is a component on the owner object and is destroyed in Dispose.
        _view = owner.AddComponent<ControlPanelView>();
        _view.Preferences = settings;
        _view.RefreshPreferences = QueueRefresh;
        _view.Moderate = _link.Moderate;
        _link.ModerationCleared += _view.ClearModeration;
        // Switch clicks and number edits pass unscaled time, so the timestamp keeps advancing even
        // when game time is scaled or paused.
        _view.Click = entry => _link.Set(entry, Time.unscaledTime);
        // Personal options write straight to their config entries. The resulting SettingChanged
        // events queue the refresh that redraws the panel.
        _view.SetMapMarkers = value => _settings.PersonalMarkers.Value = value;
        _view.SetHeimDefenderTrace = value => _settings.TraceHeimDefender.Value = value;
        _view.SetMapTrace = value => _settings.TraceSharedMap.Value = value;
        _view.SetInteractionTrace = value => _settings.TraceObjectInteractions.Value = value;
        _view.SetTameTravelTrace = value => _settings.TraceTameTravel.Value = value;
        _view.ApplyNumber = (entry, value) => _link.Set(entry, value, Time.unscaledTime);
        // A menu key change refreshes immediately through SettingChanged, while the personal
        // options below only queue a refresh.
        _settings.MenuKey.SettingChanged += SettingChanged;
        _settings.PersonalMarkers.SettingChanged += TraceSettingChanged;
        _settings.TraceHeimDefender.SettingChanged += TraceSettingChanged;
        _settings.TraceSharedMap.SettingChanged += TraceSettingChanged;
        _settings.TraceObjectInteractions.SettingChanged += TraceSettingChanged;
        _settings.TraceTameTravel.SettingChanged += TraceSettingChanged;
        _link.Changed += QueueRefresh;
    }

    /// <summary>
    /// Called by the owner each frame with the current time. The time is only used for the link
    /// refresh when the panel opens.
    /// </summary>
    internal void Tick(float now)
    {
        if (_refreshPending)
        {
            _refreshPending = false;
            Refresh();
        }
        KeyCode key = _settings.MenuKey.Value;
        if (_open)
        {
            // While the view waits for an attack key, Escape cancels the choice and any listed
            // shortcut key is stored as the attack key. Both cases return at once, so the same key
            // press cannot also close the panel.
            if (_view.ChoosingAttackKey)
            {
                if (ZInput.GetKeyDown(KeyCode.Escape, false))
                {
                    _view.ChoosingAttackKey = false;
                    QueueRefresh();
                    return;
                }
                foreach (var shortcutKey in Features.TameControls.TameControlsClient.ShortcutKeys)
                {
                    if (!ZInput.GetKeyDown(shortcutKey, false))
                        continue;
                    _settings.AttackKey.Value = shortcutKey;
                    _view.ChoosingAttackKey = false;
                    QueueRefresh();
                    return;
                }
            }
            // Recording the frame lets the PauseMenu prefix skip Menu.Update for the rest of this
            // frame after Close clears _open.
            bool escape = ZInput.GetKeyDown(KeyCode.Escape, false);
            if (escape)
                _escapeFrame = Time.frameCount;
            // Closes when the link drops to client-only, the local player is gone, a game UI
            // opens, Escape is pressed, or the menu key is pressed again, which makes the key a
            // toggle.
            if (_link.State == LinkState.ClientOnly || Player.m_localPlayer == null
                || NativeUiOpen() || escape
                || key != KeyCode.None && ZInput.GetKeyDown(key, false))
            {
                Close();
                return;
            }
            // Runs every open frame because HideReticle notices a new Hud instance and hides its
            // crosshairs as well.
            HideReticle();
            _view.UpdateSliderPointer();
            _view.ScrollUnderPointer();
            return;
        }
        // A menu key of None turns the shortcut off entirely.
        if (key == KeyCode.None || !ZInput.GetKeyDown(key, false) || _patchFailed)
            return;
        // Opening needs a running game, network and local player, a link that is not client-only,
        // and no other game UI on screen.
        if (_link.State == LinkState.ClientOnly || Game.instance == null
            || ZNet.instance == null || Player.m_localPlayer == null
            || NativeUiOpen())
            return;
        try
        {
            // Patches go in before the view opens. If either step throws, the panel stays closed
            // and is never offered again.
            Install();
            // A false return leaves the panel closed without marking failure, so the next key
            // press tries again.
            if (!_view.Open(Close))
                return;
        }
        catch (System.Exception exception)
        {
            _patchFailed = true;
            DiagnosticLog.Write(_log, "HeimKit", CoreLogTopics.Control,
                "HeimKit Settings could not open.",
                default, LogLevel.Error, exception: exception);
            return;
        }
        // State changes only after a successful open. The link is asked for fresh data and the
        // panel is drawn at once from what is already known.
        _open = true;
        HideReticle();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        _link.Refresh(now);
        Refresh();
    }

    /// <summary>
    /// True while the panel or any native input UI is open, for callers that must hold back
    /// gameplay actions.
    /// </summary>
    internal static bool GameplayBlocked => _open || NativeUiOpen();

    private static bool NativeUiOpen()
        => Console.IsVisible() || TextInput.IsVisible()
            || Minimap.InTextInput() || Minimap.IsOpen()
            || InventoryGui.IsVisible() || Menu.IsVisible() || Menu.IsActive()
            || Hud.IsPieceSelectionVisible()
            || Chat.instance != null && Chat.instance.HasFocus();

    /// <summary>
    /// Returns at once if the hooks already exist. It patches both TakeInput methods, mouse
    /// capture, the menu update and the camera update. If any patch fails, the patches already
    /// applied are removed and the exception is rethrown to Tick.
    /// </summary>
    private void Install()
    {
        if (_hooks != null)
            return;

        var hooks = new Harmony("heimkit.client.control");
        try
        {
            var input = new HarmonyMethod(typeof(ControlPanel), nameof(Input));
            hooks.Patch(
                AccessTools.Method(typeof(PlayerController), nameof(PlayerController.TakeInput), new[] { typeof(bool) }),
                prefix: input);
            hooks.Patch(
                AccessTools.Method(typeof(Player), nameof(Player.TakeInput), System.Type.EmptyTypes),
                prefix: input);
            hooks.Patch(
                AccessTools.Method(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture)),
                prefix: new HarmonyMethod(typeof(ControlPanel), nameof(Mouse)));
            hooks.Patch(
                AccessTools.Method(typeof(Menu), nameof(Menu.Update)),
                prefix: new HarmonyMethod(typeof(ControlPanel), nameof(PauseMenu)));
            hooks.Patch(
                AccessTools.Method(typeof(GameCamera), nameof(GameCamera.UpdateCamera),
                    new[] { typeof(float) }),
                transpiler: new HarmonyMethod(typeof(ControlPanel), nameof(CameraScroll)));
            _hooks = hooks;
        }
        catch
        {
            hooks.UnpatchSelf();
            throw;
        }
    }

    /// <summary>
    /// Transpiler for GameCamera.UpdateCamera that redirects each call to
    /// ZInput.GetMouseScrollWheel to CameraWheel. Scrolling inside the panel therefore does not
    /// zoom the camera, and all other instructions pass through unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> CameraScroll(
        IEnumerable<CodeInstruction> instructions)
    {
        var native = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
        var guarded = AccessTools.Method(
            typeof(ControlPanel), nameof(CameraWheel));
        foreach (var instruction in instructions)
        {
            // Only plain call instructions whose operand is that exact method are rewritten.
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Call
                && Equals(instruction.operand, native))
                instruction.operand = guarded;
            yield return instruction;
        }
    }

    private static float CameraWheel() => _open ? 0f : ZInput.GetMouseScrollWheel();

    /// <summary>
    /// Prefix for both TakeInput methods. While the panel is open it reports false and skips the
    /// original, so the player takes no input; otherwise the original runs.
    /// </summary>
    private static bool Input(ref bool __result)
    {
        if (!_open)
            return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// Prefix for UpdateMouseCapture. While the panel is open it keeps the cursor unlocked and
    /// visible and skips the game's capture logic.
    /// </summary>
    private static bool Mouse()
    {
        if (!_open)
            return true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        return false;
    }

    /// <summary>
    /// Prefix for Menu.Update that skips it while the panel is open and on the frame whose Escape
    /// closed the panel. Example: Escape on frame 100 sets _escapeFrame to 100 and closes;
    /// Menu.Update on frame 100 is skipped, and the first call on a later frame resets it to -1 and
    /// runs.
    /// </summary>
    private static bool PauseMenu()
        => !_open && (_escapeFrame < 0 || ClearConsumedEscape());

    private static bool ClearConsumedEscape()
    {
        if (_escapeFrame == Time.frameCount)
            return false;
        _escapeFrame = -1;
        return true;
    }

    /// <summary>
    /// Hides both crosshairs of the current Hud once and remembers their prior states. If the Hud
    /// instance has changed since the last hide, the old one is restored first. Nothing is hidden
    /// when the Hud or either crosshair is missing.
    /// </summary>
    private void HideReticle()
    {
        var hud = Hud.instance;
        if (hud == _hiddenReticleHud)
            return;

        RestoreReticle();
        if (hud == null || hud.m_crosshair == null || hud.m_crosshairBow == null)
            return;

        _hiddenReticleHud = hud;
        _crosshairEnabled = hud.m_crosshair.enabled;
        _bowCrosshairEnabled = hud.m_crosshairBow.enabled;
        hud.m_crosshair.enabled = hud.m_crosshairBow.enabled = false;
    }

    /// <summary>
    /// Clears the stored Hud before restoring, so a second call does nothing. Crosshairs that have
    /// been destroyed are skipped.
    /// </summary>
    private void RestoreReticle()
    {
        var hud = _hiddenReticleHud;
        _hiddenReticleHud = null;
        if (hud == null)
            return;
        if (hud.m_crosshair != null) hud.m_crosshair.enabled = _crosshairEnabled;
        if (hud.m_crosshairBow != null) hud.m_crosshairBow.enabled = _bowCrosshairEnabled;
    }

    /// <summary>
    /// Also passed to the view as its close callback. It works when the panel is already closed,
    /// and it cancels any pending attack key choice and brings the crosshairs back.
    /// </summary>
    private void Close()
    {
        _view.ChoosingAttackKey = false;
        _open = false;
        RestoreReticle();
        _view.Close();
    }

    /// <summary>
    /// Runs when the menu key setting changes. Clearing the key closes an open panel, and the
    /// immediate refresh updates the shortcut shown.
    /// </summary>
    private void SettingChanged(object sender, System.EventArgs args)
    {
        if (_open && _settings.MenuKey.Value == KeyCode.None)
            Close();
        Refresh();
    }

    private void TraceSettingChanged(object sender, System.EventArgs args)
        => QueueRefresh();

    private void QueueRefresh() => _refreshPending = true;

    /// <summary>
    /// Rebuilds everything the view shows. A client-only link always closes the panel and clears
    /// rows, even when it is closed; otherwise nothing happens unless the panel is open.
    /// </summary>
    private void Refresh()
    {
        if (_link.State == LinkState.ClientOnly)
        {
            Close();
            _view.ResetRows();
            return;
        }
        if (!_open)
            return;
        var snapshot = _link.Snapshot;
        bool local = _link.State == LinkState.LocalHostedWorld;
        // Remote servers are labelled Server. A local world is labelled by whether this session is
        // the network host.
        _view.ConnectionType = !local
            ? "Server"
            : Core.World.WorldSession.Identify(ZNet.instance)
                == Core.World.WorldSessionRole.NetworkHost
                    ? "Hosted world" : "Local world";
        _view.ConnectionStatus = _link.State switch
        {
            LinkState.Connected or LinkState.LocalHostedWorld => "Connected",
            LinkState.Checking => "Checking…",
            _ => "Not connected",
        };
        // Admin access needs both admin status and a server that allows admin changes. CanEdit
        // further requires that no change is in flight.
        bool admin = snapshot?.IsAdmin == true && snapshot.AdminChangesAllowed;
        _view.Moderation = _link.Moderation;
        _view.Access = admin ? "Admin" : "Read-only";
        // Falls back to the version reported when the server disabled client support, then to
        // Unknown.
        string serverVersion = snapshot?.ServerVersion
            ?? _link.DisabledServerVersion ?? "Unknown";
        _view.Footer = local
            ? "Client version: " + _version
            : $"Client version: {_version}   |   Server version: {serverVersion}";
        _view.SettingsSource = _link.State switch
        {
            LinkState.Connected => "Server config",
            LinkState.ServerDisabled => "Client support disabled",
            LinkState.Checking => "Awaiting server",
            LinkState.VersionMismatch => "Protocol mismatch",
            LinkState.LocalHostedWorld => snapshot == null
                ? string.IsNullOrEmpty(_link.LocalStatus)
                    ? "Starting local runtime" : _link.LocalStatus
                : "Local config",
            _ => "Unavailable",
        };
        _view.MenuShortcut = _settings.MenuKey.Value == KeyCode.None
            ? "None"
            : _settings.MenuKey.Value.ToString();
        _view.TraceTameTravel = _settings.TraceTameTravel.Value;
        _view.MapMarkers = _settings.PersonalMarkers.Value;
        _view.HeimDefenderTrace = _settings.TraceHeimDefender.Value;
        _view.MapTrace = _settings.TraceSharedMap.Value;
        _view.TraceInteractions = _settings.TraceObjectInteractions.Value;
        _view.LocalConfigHelp = $"Change [Client] MenuKey and restart Valheim.\n\n{_settings.ConfigPath}";
        _view.AdminMessage = snapshot?.IsAdmin == true && !snapshot.AdminChangesAllowed
            ? "Admin changes are turned off in the server configuration."
            : "";
        _view.CanEdit = admin && !_link.Waiting;

        var rows = new List<ControlPanelView.Row>();
        // Without a snapshot (client-only, server disabled, or a local world still starting), each
        // known module gets a placeholder row stating the reason.
        if (_link.State is LinkState.ClientOnly or LinkState.ServerDisabled
            || local && snapshot == null)
        {
            foreach (string module in ControlProtocol.ModuleNames)
                rows.Add(new ControlPanelView.Row(module,
                    _link.State switch
                    {
                        LinkState.ServerDisabled => "Server settings unavailable while client support is disabled",
                        LinkState.LocalHostedWorld => _link.LocalStatus,
                        _ => "Needs HeimKit on the server"
                    }));
        }
        // Rows are built in switch order. A module switch starts a row, and later option switches
        // join it only while the module name matches; otherwise they are dropped. Diagnostics
        // entries gather into a row of their own that has no module switch.
        if (_link.State is LinkState.Connected or LinkState.LocalHostedWorld && snapshot != null)
        {
            ControlPanelView.Row current = null;
            foreach (var entry in snapshot.Switches)
            {
                string feedback = Feedback(entry);
                if (entry.Definition.Module == "Server Diagnostics")
                {
                    if (current?.Name != "Server Diagnostics")
                    {
                        current = new ControlPanelView.Row(
                            "Server Diagnostics", "");
                        rows.Add(current);
                    }
                    current.Options.Add(new ControlPanelView.Option(entry, feedback));
                }
                else if (entry.Definition.IsModuleSwitch)
                {
                    current = new ControlPanelView.Row(entry.Definition.Module, Status(entry))
                        { Entry = entry, Feedback = feedback };
                    rows.Add(current);
                }
                else if (current != null && current.Name == entry.Definition.Module)
                {
                    current.Options.Add(new ControlPanelView.Option(entry, feedback));
                }
            }
            // Numbers attach to the first row with the same module name. Numbers for a module with
            // no row are not shown.
            foreach (var entry in snapshot.Numbers)
            {
                var row = rows.Find(candidate => candidate.Name == entry.Module);
                if (row != null)
                    row.Numbers.Add((entry, Feedback(
                        entry.Module, entry.Key)));
            }
        }
        // In a local world, rows follow ControlProtocol.ModuleNames and modules with no row get an
        // unavailable placeholder. Rows for other names are dropped, and the diagnostics row, if
        // any, goes last.
        if (local && snapshot != null)
        {
            var ordered = new List<ControlPanelView.Row>();
            var diagnostics = rows.Find(row => row.Name == "Server Diagnostics");
            foreach (string name in ControlProtocol.ModuleNames)
                ordered.Add(rows.Find(row => row.Name == name)
                    ?? new ControlPanelView.Row(name, "This feature is unavailable in player-hosted worlds."));
            if (diagnostics != null)
                ordered.Add(diagnostics);
            rows = ordered;
        }
        _view.Rows = rows;
        _view.Refresh();
    }

    /// <summary>
    /// A switch counts as transient when it carries a pending value.
    /// </summary>
    private string Feedback(SwitchState entry)
        => Feedback(entry.Definition.Module, entry.Definition.Key,
            entry.PendingValue.HasValue);

    /// <summary>
    /// Request results apply only to the setting the link's current request targets; other settings
    /// show the wait message only when transient. Example: a Busy result for module A, key k shows
    /// the busy text on that row, while every other row shows nothing or the wait message.
    /// </summary>
    private string Feedback(string module, string key,
        bool hasTransientValue = false)
    {
        if (_link.RequestModule != module || _link.RequestKey != key)
            return hasTransientValue ? "Waiting for current work to finish…" : "";
        if (_link.TimedOut)
            return "Couldn’t confirm the change.";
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
            _ => hasTransientValue ? "Waiting for current work to finish…"
                : _link.Waiting ? "Applying…" : ""
        };
    }

    /// <summary>
    /// Explains why a module switch is unavailable. The failure protection text depends on whether
    /// the host is this game or a server.
    /// </summary>
    private string Status(SwitchState entry)
        => entry.Reason switch
        {
            UnavailableReason.UnsupportedGameVersion
                => "The host is running an unsupported game version.",
            UnavailableReason.StoppedAfterError
                => "The feature stopped. See the host's HeimKit log for the error.",
            UnavailableReason.FailureProtection
                => _link.State == LinkState.LocalHostedWorld
                    ? "Disabled for this world session. See your game's HeimKit log for the error."
                    : "Server failure protection is holding this feature off. See the server's HeimKit log for the error.",
            _ => ""
        };

    /// <summary>
    /// Closes first so the crosshairs come back, then clears the shared escape frame, detaches
    /// every handler added in the constructor and removes the patches. The view is destroyed even
    /// if unpatching throws.
    /// </summary>
    public void Dispose()
    {
        Close();
        _escapeFrame = -1;
        _link.Changed -= QueueRefresh;
        _link.ModerationCleared -= _view.ClearModeration;
        _settings.MenuKey.SettingChanged -= SettingChanged;
        _settings.PersonalMarkers.SettingChanged -= TraceSettingChanged;
        _settings.TraceHeimDefender.SettingChanged -= TraceSettingChanged;
        _settings.TraceSharedMap.SettingChanged -= TraceSettingChanged;
        _settings.TraceObjectInteractions.SettingChanged -= TraceSettingChanged;
        _settings.TraceTameTravel.SettingChanged -= TraceSettingChanged;
        try
        {
            _hooks?.UnpatchSelf();
        }
        finally
        {
            UnityEngine.Object.Destroy(_view);
        }
    }
}
