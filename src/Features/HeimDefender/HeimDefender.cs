/*
 * Runs the ballista module on the server. It starts only on a supported game version, follows
 * player presence, and drives a controller while players are present and world objects are ready.
 * A per-world marker file records that a world was ever managed, so the controller still runs
 * there after the module is switched off. HeimDefenderBallistaPolicy holds the per-turret record
 * rules for eligibility, field overrides, refill timing and restoring fields. Any failure records
 * a module failure and shuts everything down until Initialize runs again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using HeimKit.Configuration;

namespace HeimKit.Features.HeimDefender;

internal sealed class HeimDefender : IServerModule, IModuleSwitches, IModuleNumericSettings {
    private readonly HeimDefenderSettings _settings;
    private readonly ManualLogSource _log;
    private readonly PlayerServices _players;
    private readonly GameVersionCompatibility _compatibility;
    private readonly PlayerProcessingNotices _notices;
    private InitialStaticRevision _ownershipHook;
    private IDisposable _subscription;
    private HeimDefenderController _controller;
    private ZDOMan _world;
    private bool _occupied;
    private bool _eligible;
    private bool _restore;
    public string Name => "HeimDefender";
    public bool IsActive => _eligible && _settings.Enabled.Value;
    public IReadOnlyList<SwitchBinding> Switches { get; }
    public IReadOnlyList<NumericSettingBinding> NumericSettings { get; }
    public SwitchApplyMode ApplyMode => SwitchApplyMode.SelfReconciling;
    internal HeimDefender(ConfigFile file, ManualLogSource log, PlayerServices players) {
        _settings = new HeimDefenderSettings(file, log); _log = log; _players = players;
        _compatibility = GameVersionCompatibility.Resolve(file, log);
        _notices = new PlayerProcessingNotices(log, Name, () => _settings.Debug.Enabled);
        NumericSettings = new NumericSettingBinding[] {
            NumericSettingBinding.Create("Bolt type", _settings.BoltType, _settings.BoltType.Description.Description, () => "Applies to the next reload."),
            NumericSettingBinding.Create("Bolts per reload", _settings.BoltsPerReload, "Target bolt count after a free refill (1 to 40), capped by magazine capacity.", () => "Applies to the next reload.")
        };
        Switches = new SwitchBinding[] { new("Enabled", _settings.Enabled, false), new("Free bolts", _settings.FreeWoodBolts, false), new("Debug logging", _settings.DebugMode, true) };
    }
    /// <summary>
    /// Calling Shutdown first means a repeat initialization starts with no leftover hook,
    /// subscription or controller.
    /// </summary>
    public void Initialize(string gameVersion) {
        Shutdown();
        _eligible = _compatibility.Supports(gameVersion) && ModuleFailureProtection.MayStart(Name);
        DiagnosticLog.Write(_log, Name, !_eligible ? "Disabled for this game version or failure state." : IsActive ? "Enabled." : "Disabled.", LogLevel.Info);
        _settings.Debug.ReportStartup(_log, Name, IsActive);
        if (!_eligible) return;
        try {
            _ownershipHook = new InitialStaticRevision(HeimDefenderBallistaPolicy.Eligible);
            // An exception from the hook or the subscription goes through Fail, which disables the
            // module.
            _subscription = _players.Events.Subscribe(Presence, Fail, () => _notices.IsEmptyPaused,
                () => _notices.IsRunning, () => _notices.IsServerReady);
        } catch (Exception error) { Fail(error); }
    }
    /// <summary>
    /// A null value means presence could not be determined, and false means no players are present.
    /// Both stop the controller and report a matching pause notice.
    /// </summary>
    private void Presence(bool? occupied) {
        _occupied = occupied == true;
        if (_occupied) return;
        Stop();
        if (occupied.HasValue) _notices.EmptyPaused(); else _notices.Unavailable("player presence unavailable");
    }
    public void Tick(float now) {
        if (!_eligible) return;
        if (WorldServices.World) _notices.ServerReady();
        if (!_occupied || !WorldObjectProvider.Current.Ready) { Stop(); return; }
        // A new world object resets the controller and re-reads the marker. Stop also clears
        // _world, so any stop triggers this re-read on the next tick.
        if (!ReferenceEquals(_world, ZDOMan.instance)) { Stop(); _world = ZDOMan.instance; _restore = File.Exists(MarkerPath()); }
        if (!IsActive && !_restore) return;
        // The marker is written the first time the module runs in a world. From then on, ticks
        // with the module disabled still create and tick the controller.
        if (IsActive && !_restore) { Directory.CreateDirectory(_settings.Directory); File.WriteAllText(MarkerPath(), "1"); _restore = true; }
        // The controller is created lazily and lives until Stop. It receives Fail, so its errors
        // also shut the module down.
        if (_controller == null) _controller = new HeimDefenderController(_players, _settings, _log, Fail);
        _notices.Ready(); _controller.Tick(now);
    }
    private string MarkerPath() => Path.Combine(_settings.Directory, $"world-{ZNet.instance.GetWorldUID()}.managed");
    /// <summary>
    /// Shutdown clears _eligible, so Tick does nothing until Initialize runs again.
    /// </summary>
    private void Fail(Exception error) {
        ModuleFailureProtection.Record(Name, error, "applying HeimDefender settings");
        DiagnosticLog.Write(_log, Name, CoreLogTopics.Lifecycle, "HeimDefender processing stopped.", default, LogLevel.Error, false, error);
        Shutdown();
    }
    private void Stop() { var value = _controller; _controller = null; _world = null; value?.Dispose(); }
    public void Shutdown() { _eligible = _occupied = false; _ownershipHook?.Dispose(); _ownershipHook = null; _subscription?.Dispose(); _subscription = null; Stop(); _notices.Reset(); }
}

internal static class HeimDefenderBallistaPolicy {
    internal const string Wood = "TurretBoltWood";
    internal static readonly int Prefab = "piece_turret".GetStableHashCode();
    private static readonly int Backup = "heimkit.ballista.original".GetStableHashCode();
    private static readonly int Free = "heimkit.ballista.free".GetStableHashCode();
    private static readonly int Maximum = "Turret.m_maxAmmo".GetStableHashCode();
    private static readonly int DefaultAmmo = "Turret.m_defaultAmmo".GetStableHashCode();
    private static readonly int[] Fields = { "Turret.m_targetPlayers".GetStableHashCode(), "Turret.m_targetTamed".GetStableHashCode(), "Turret.m_targetTamedConfig".GetStableHashCode() };
    private static readonly int NextRefill = "heimkit.ballista.nextRefill".GetStableHashCode();
    private static readonly int Cooldown = "Turret.m_attackCooldown".GetStableHashCode();
    /// <summary>
    /// Only persistent ballistas with a nonzero creator qualify.
    /// </summary>
    internal static bool Eligible(ZDO z) => z.IsValid() && z.Persistent && z.GetPrefab() == Prefab && z.GetLong(ZDOVars.s_creator, 0) != 0;
    /// <summary>
    /// A backup key must exist exactly when the module is enabled, because GetInt's success flag is
    /// compared with the setting. While enabled, both override markers must be set and every
    /// targeting field must be present and false. A leftover free-bolt marker always needs changes.
    /// </summary>
    internal static bool FieldChangesNeeded(ZDO z, HeimDefenderSettings settings) {
        if (z.GetBool(Free)) return true;
        if (settings.Enabled.Value != z.GetInt(Backup, out _)) return true;
        if (settings.Enabled.Value && (!z.GetBool("HasFields") || !z.GetBool("HasFieldsTurret"))) return true;
        return settings.Enabled.Value && Array.Exists(Fields, key => !z.GetBool(key, out bool original) || original);
    }
    /// <summary>
    /// The out values are set before any check, so callers get them even when refilling is off.
    /// Example: BoltsPerReload 10, capacity 20 and a 2 s cooldown give a batch of 10 and an
    /// interval of 9 × 2 = 18 s. A batch of 1 still waits one cooldown.
    /// </summary>
    internal static string RefillStatus(ZDO z, HeimDefenderSettings settings, Turret prefab, out int capacity, out int batch, out double interval) {
        capacity = z.GetInt(Maximum, prefab.m_maxAmmo);
        batch = Math.Min(settings.BoltsPerReload.Value, capacity);
        interval = (double)Math.Max(1, batch - 1) * z.GetFloat(Cooldown, prefab.m_attackCooldown);
        if (!settings.Enabled.Value || !settings.FreeWoodBolts.Value) return "disabled";
        // The !(interval > 0) form also rejects NaN.
        if (capacity <= 0 || !(interval > 0) || double.IsInfinity(interval)) return "invalid_magazine";
        if (prefab.m_defaultAmmo != null || z.GetString(DefaultAmmo).Length > 0) return "fixed_ammo_type";
        int stock = z.GetInt(ZDOVars.s_ammo);
        if (stock < 0) return "invalid_stock";
        // Cooldown is tested before stock, so a turret inside its refill wait reports cooldown
        // even when it is below target.
        if (ZNet.instance.GetTime().Ticks < z.GetLong(NextRefill)) return "cooldown";
        if (stock >= batch) return "at_target";
        string ammo = settings.SelectedAmmo;
        // A partly loaded turret is topped up only if it already holds the selected ammo. An empty
        // turret can take any allowed type.
        if (stock > 0 && z.GetString(ZDOVars.s_ammoType) != ammo) return "different_ammo_loaded";
        return prefab.m_allowedAmmo.Exists(entry => entry.m_ammo != null && entry.m_ammo.name == ammo) ? "due" : "unsupported_ammo_type";
    }
    internal static void Fill(ZDO z, string ammo, int batch, double interval) {
        long now = ZNet.instance.GetTime().Ticks;
        double ticks = Math.Ceiling(interval * TimeSpan.TicksPerSecond);
        // Example: an 18 s interval adds 180,000,000 ticks. A sum that would pass long.MaxValue is
        // clamped to it.
        long next = ticks >= long.MaxValue - now ? long.MaxValue : now + (long)ticks;
        // Stock is replaced with batch rather than added to. The ammo type is rewritten only when
        // the turret is empty.
        if (z.GetInt(ZDOVars.s_ammo) == 0) z.Set(ZDOVars.s_ammoType, ammo);
        z.Set(ZDOVars.s_ammo, batch); z.Set(NextRefill, next);
    }
    /// <summary>
    /// Enabling saves the original targeting flags once and forces them false. Disabling restores
    /// them from the backup and deletes it. In both cases the record is marked changed and any live
    /// turret is reset from the prefab.
    /// </summary>
    internal static void ApplyFields(ZDO z, HeimDefenderSettings settings) {
        bool okBackup = z.GetInt(Backup, out int backup);
        if (settings.Enabled.Value) {
            if (!okBackup) {
                // Two bits per field: 0 means absent, 1 means false, 2 means true. Example: player
                // true, tamed absent and tamed-config false give 2 + 0 + (1 << 4) = 18.
                for (int i = 0; i < Fields.Length; i++) if (z.GetBool(Fields[i], out bool value)) backup |= (value ? 2 : 1) << (2 * i);
                z.Set(Backup, backup);
            }
            z.Set("HasFields", true); z.Set("HasFieldsTurret", true);
            foreach (int key in Fields) z.Set(key, false);
        } else if (okBackup) {
            // Only fields that are still false are restored, so a field that became true while the
            // module was enabled keeps that value.
            for (int i = 0; i < Fields.Length; i++) if (z.GetBool(Fields[i], out bool value) && !value) {
                int choice = (backup >> (2 * i)) & 3;
                if (choice == 0) z.RemoveBool(Fields[i]);
                else z.Set(Fields[i], choice == 2);
            }
            z.RemoveInt(Backup);
        }
        // Clearing the free-bolt marker also removes a zero magazine override and a wood
        // default-ammo override.
        if (z.GetBool(Free)) {
            if (z.GetInt(Maximum, -1) == 0) z.RemoveInt(Maximum);
            if (z.GetString(DefaultAmmo) == Wood) z.RemoveString(DefaultAmmo);
            z.RemoveBool(Free);
        }
        // Bumping the revision and dirtying the sector marks the record as changed for
        // replication.
        z.DataRevision++; ZDOMan.instance.SetDirtySector(z);
        ZNetView view = ZNetScene.instance.FindInstance(z);
        if (view != null && view.IsValid()) {
            Turret turret = view.GetComponent<Turret>();
            if (turret != null && PrefabRegistry.Current.TryGet(Prefab, out PrefabInfo info)) {
                Turret prefab = PrefabRegistry.Component<Turret>(info.Prefab);
                if (prefab != null) {
                    turret.m_targetPlayers = prefab.m_targetPlayers; turret.m_targetTamed = prefab.m_targetTamed;
                    turret.m_targetTamedConfig = prefab.m_targetTamedConfig; turret.m_maxAmmo = prefab.m_maxAmmo;
                    // The live turret gets the prefab's targeting, magazine and default ammo
                    // before LoadFields runs on its view.
                    turret.m_defaultAmmo = prefab.m_defaultAmmo; view.LoadFields();
                }
            }
        }
    }
}
