/*
 * Writes a client-side trace line each time a ballista's target is set, but only while the
 * configured switch is on. The constructor subscribes to the setting and applies its current value
 * at once. Each change removes the Harmony postfix and adds it back only while the setting is
 * true, so toggling never stacks patches. The static postfix reaches the live instance through
 * _active, which is cleared on disable, on failure or on disposal.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Client;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;

namespace HeimKit.Features.HeimDefender;

internal sealed class HeimDefenderClientDiagnostics : IDisposable
{
    private readonly ConfigEntry<bool> _setting;
    private readonly ClientTraceWriter _trace;
    private readonly ManualLogSource _log;
    private readonly Harmony _patch = new("heimkit.heimdefender.client_trace");
    private readonly DiagnosticBudget _budget = new();
    private static HeimDefenderClientDiagnostics _active;
    internal HeimDefenderClientDiagnostics(ConfigEntry<bool> setting, ManualLogSource log)
    {
        _setting = setting; _log = log; _trace = new ClientTraceWriter(log, "HeimKit-HeimDefender-client.log");
        setting.SettingChanged += Change; Change(this, EventArgs.Empty);
    }
    private void Change(object sender, EventArgs args)
    {
        // Unpatching and clearing _active first means both the off path and a failed patch leave
        // no trace hook running.
        _patch.UnpatchSelf(); _active = null;
        if (!_setting.Value) return;
        try
        {
            _patch.Patch(NativeAccess.Target(typeof(Turret), nameof(Turret.RPC_SetTarget), typeof(long), typeof(ZDOID)),
                postfix: new HarmonyMethod(typeof(HeimDefenderClientDiagnostics), nameof(Observe)));
            _active = this; _budget.Reset();
        }
        catch (Exception exception) { _log.LogWarning("HeimDefender client target trace unavailable: " + exception.Message); }
    }
    private static void Observe(Turret __instance, long sender, ZDOID character)
    {
        // Only the budget check happens here, without reserving. The slot is reserved below, after
        // the ballista passes Eligible, so only eligible ballistas count against the "target" key.
        var trace = _active; if (trace == null || Player.m_localPlayer == null || !trace._budget.Available(UnityEngine.Time.unscaledTime, "target", 24)) return;
        // Any exception clears _active, which stops all tracing until Change runs again, although
        // the Harmony patch itself stays installed.
        try
        {
            var view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !HeimDefenderBallistaPolicy.Eligible(view.GetZDO())) return;
            trace._budget.Reserve(UnityEngine.Time.unscaledTime, "target", 24);
            var text = HeimDefenderDiagnostics.Target(view.GetZDO(), character, view.IsOwner() ? "client_owner" : "client_observer");
            trace._trace.Write(string.Format("{0:HH:mm:ss.fff} HeimDefender.target: {1} sender={2} target_players={3} target_tames={4} trophy_tames={5} stock={6} capacity={7} ammo_type={8}",
                DateTime.Now, text, sender, __instance.m_targetPlayers, __instance.m_targetTamed, __instance.m_targetTamedConfig,
                view.GetZDO().GetInt(ZDOVars.s_ammo), __instance.m_maxAmmo, __instance.GetAmmoType()));
        }
        catch (Exception exception) { _active = null; trace._log.LogWarning("HeimDefender client target trace stopped: " + exception.Message); }
    }
    /// <summary>
    /// The handler is unsubscribed before unpatching, so a late setting change cannot re-patch. The
    /// trace writer is closed last.
    /// </summary>
    public void Dispose() { _setting.SettingChanged -= Change; _active = null; _patch.UnpatchSelf(); _trace.Dispose(); }
}
