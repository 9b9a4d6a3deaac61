/*
 * Writes a trace line for sampled container interactions on this client while a config switch is
 * on. It does this by patching container and inventory-screen methods with Harmony. The
 * constructor subscribes to the switch and calls Configure at once: turning the switch on installs
 * the patches, and turning it off calls Stop, which removes them. Every static callback passes
 * into Record, which reaches the live instance through the shared static field. Record checks a
 * per-stage budget and writes one invariant-formatted line. A failure while starting or while
 * recording turns the switch off and logs a warning.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Client;

/// <summary>Client-owned trace for sampled container interactions.</summary>
[SuppressMessage("Maintainability", "CC0091:Design For Testability", Justification = "Engine hooks use static callbacks; lifecycle and logging remain in focused methods.")]
internal sealed class ClientInteractionDiagnostics : IDisposable
{
    /// <summary>
    /// Static bridge from the Harmony callbacks to the instance. While it is null, Record drops
    /// every event.
    /// </summary>
    private static ClientInteractionDiagnostics _active;
    private readonly ConfigEntry<bool> _enabled;
    private readonly ManualLogSource _log;
    private Harmony _hooks;
    private readonly ClientTraceWriter _writer;
    private readonly DiagnosticBudget _budget = new();

    internal ClientInteractionDiagnostics(ConfigEntry<bool> enabled, ManualLogSource log)
    {
        _enabled = enabled;
        _log = log;
        _writer = new ClientTraceWriter(log, "HeimKit-interactions.log");
        _enabled.SettingChanged += Changed;
        Configure();
    }

    private void Changed(object sender, EventArgs args) => Configure();

    private void Configure()
    {
        if (!_enabled.Value) { Stop(); return; }
        // Patches already exist, so a repeated enable does not patch the same methods twice.
        if (_hooks != null) return;
        // If any patch fails, the catch undoes the partial patches. It then turns the switch off,
        // which runs Configure and Stop again through SettingChanged, and logs a warning.
        try
        {
            _hooks = new Harmony("heimkit.client.interactions");
            Patch(typeof(Container), nameof(Container.Interact), nameof(Interact));
            Patch(typeof(Container), nameof(Container.RPC_RequestOpen), nameof(Request));
            // RPC_RequestOpen is patched twice: the prefix logs the request arriving and the
            // postfix logs the handler finishing.
            Patch(typeof(Container), nameof(Container.RPC_RequestOpen), nameof(RequestHandled), true);
            Patch(typeof(Container), nameof(Container.RPC_OpenResponse), nameof(Response));
            Patch(typeof(InventoryGui), nameof(InventoryGui.Show), nameof(Shown), true);
            Patch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer), nameof(Closing));
            _writer.Write(
                $"{DateTime.Now:HH:mm:ss.fff} [HeimKit] [interaction] Client object interaction logging enabled.");
            // Set only after every patch and the opening line succeed, so hooks record nothing
            // during setup.
            _active = this;
        }
        catch (Exception error) { Stop(); _enabled.Value = false; _log.LogWarning("Client interaction logging could not start: " + error.Message); }
    }

    /// <summary>
    /// Attaches the named static callback as a prefix, or as a postfix when after is true.
    /// AccessTools.DeclaredMethod looks only at methods declared on the given type itself.
    /// </summary>
    private void Patch(System.Type type, string method, string callback, bool after = false)
    {
        HarmonyMethod marker = new(typeof(ClientInteractionDiagnostics), callback);
        _hooks.Patch(original: AccessTools.DeclaredMethod(type, method), prefix: after ? null : marker, postfix: after ? marker : null);
    }
    /// <summary>
    /// Records only when the second argument is false and the humanoid is the local player.
    /// </summary>
    private static void Interact(Container __instance, Humanoid __0, bool __1)
    { if (!__1 && __0 == Player.m_localPlayer) Record(__instance, "interact"); }
    private static void Request(Container __instance, long __0) => Record(__instance, "request_received", __0);
    private static void RequestHandled(Container __instance, long __0) => Record(__instance, "request_handler_finished", __0);
    /// <summary>
    /// The second argument picks granted or denied. The id goes to responder, so requester falls
    /// back to the local session ID in Record.
    /// </summary>
    private static void Response(Container __instance, long __0, bool __1) => Record(__instance, __1 ? "granted" : "denied", responder: __0);
    /// <summary>
    /// Harmony injects the GUI's private current-container field. The postfix logs only when the
    /// shown container is the one the GUI now holds.
    /// </summary>
    private static void Shown(Container __0, Container ___m_currentContainer)
    { if (__0 != null && __0 == ___m_currentContainer) Record(__0, "inventory_open"); }
    /// <summary>
    /// Record ignores a null container, so closing with none open writes nothing.
    /// </summary>
    private static void Closing(Container ___m_currentContainer) => Record(___m_currentContainer, "inventory_closing");

    private static void Record(
        Container container,
        string stage,
        long? requester = null,
        long? responder = null)
    {
        // Read once into a local so the catch can still reach this instance after _active is
        // cleared.
        ClientInteractionDiagnostics active = _active;
        if (active == null || container == null) return;
        try
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Both budget calls use the same stage and limit of 24. Available is checked before
            // the component lookup, and Reserve consumes a slot only once the view is valid.
            if (!active._budget.Available(now, stage, 24)) return;
            ZNetView view = container.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !active._budget.Reserve(now, stage, 24))
                return;
            ZDO zdo = view.GetZDO(); long local = ZDOMan.GetSessionID();
            // The requester defaults to the local session ID. local_ms truncates realtime seconds,
            // so 12.3456 s becomes 12345.
            active._writer.Write(FormattableString.Invariant(
                $"{DateTime.Now:HH:mm:ss.fff} [HeimKit] [interaction] client {stage} object={zdo.m_uid} requester={requester ?? local} local_peer={local} responder={responder} owner={zdo.GetOwner()} in_use={zdo.GetInt(ZDOVars.s_inUse, 0)} local_ms={(long)(now * 1000)}"));
        }
        catch (Exception error)
        {
            // Clearing _active stops further records at once. Setting the switch false then
            // reaches Stop through SettingChanged, which unpatches.
            _active = null; active._enabled.Value = false;
            active._log.LogWarning("Client interaction logging stopped: " + error.Message);
        }
    }

    /// <summary>
    /// Clears _active only when it points at this instance. The null-conditional unpatch lets Stop
    /// run even if patching never started.
    /// </summary>
    private void Stop()
    {
        if (_active == this) _active = null;
        _hooks?.UnpatchSelf();
        _hooks = null;
        _writer.Dispose();
        _budget.Reset();
    }
    /// <summary>
    /// Unsubscribing first means no later setting change can reinstall the patches after Stop.
    /// </summary>
    public void Dispose()
    {
        _enabled.SettingChanged -= Changed;
        Stop();
    }
}
