/*
 * Runs the HeimMender server module. Initialize resets state, checks the game version and starts
 * the configuration reloader. Each Tick then decides whether the module should be active, creates
 * the terminal command once world services are up, and drives a repair controller only while a
 * player is present and the world is available. A presence subscription sets the occupied flag,
 * and the controller is rebuilt whenever the world instance or UID changes. Any exception goes to
 * Fail, which keeps the module off until the next Initialize.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Native;
using HeimKit.Core.Players;
using HeimKit.Core.Scheduling;
using HeimKit.Core.World;
using System.IO;
using System.Threading;
using UnityEngine;

namespace HeimKit.Features.HeimMender;

public sealed class HeimMender : IServerModule
{
    public string Name => "HeimMender";
    public bool IsActive { get; private set; }

    private readonly ConfigFile _config;
    private readonly HeimMenderSettings _settings;
    private readonly ManualLogSource _logger;
    private readonly GameVersionCompatibility _compatibility;
    private readonly PlayerServices _players;
    private readonly PlayerProcessingNotices _processing;
    private HeimMenderController? _controller;
    private HeimMenderConfiguration? _configuration;
    private HeimMenderAdministration? _administration;
    private IDisposable? _presenceRegistration;
    /// <summary>
    /// True only when the presence callback last reported true; an unknown (null) report counts as
    /// unoccupied.
    /// </summary>
    private bool _occupied;
    private bool _compatible;
    private bool _failed;
    /// <summary>
    /// Last RepairRequestId value already handled. Only a larger configured value starts a repair.
    /// </summary>
    private int _requestId;
    /// <summary>
    /// Together with _worldUid, identifies the world the current controller was built for; a
    /// mismatch forces the controller to be rebuilt.
    /// </summary>
    private ZDOMan? _world;
    private long _worldUid;

    public HeimMender(ConfigFile config, ManualLogSource? logger, PlayerServices players)
    {
        _config = config;
        _logger = logger;
        _players = players;
        _compatibility = GameVersionCompatibility.Resolve(config, logger);
        _settings = new HeimMenderSettings(config, logger);
        // The lambda reads the debug policy on each call, so later setting changes apply without
        // rebuilding the notices.
        _processing = new PlayerProcessingNotices(logger, Name, () => _settings.DebugLogging.Enabled);
    }

    public void Initialize(string gameVersion)
    {
        // Shutdown first releases any previous registration, controller and reloader, so
        // Initialize can run again. Clearing _failed here is the only place a failure latch is
        // reset.
        Shutdown(); _failed = false; _compatible = _compatibility.Supports(gameVersion);
        // Seeding from the current setting means a request id already in the config at startup
        // does not trigger a repair.
        _requestId = _settings.RepairRequestId.Value;
        Log(_settings.Enabled.Value ? "Enabled." : "Disabled.");
        _settings.DebugLogging.ReportStartup(_logger, Name, _settings.Enabled.Value);
        if (!ModuleFailureProtection.MayStart(Name)) return;
        if (!_compatible)
        {
            // The version warning is logged only when the user has enabled the module; a disabled
            // module stays silent.
            if (_settings.Enabled.Value)
                Log("DISABLED: unsupported game version " + gameVersion +
                    "; required version " + _compatibility.RequiredVersion, LogLevel.Warning);
            return;
        }
        // The reloader is created only for a supported version; ApplyEnabled then subscribes to
        // presence if the setting is on.
        _configuration = new HeimMenderConfiguration(_config, _settings, _logger);
        ApplyEnabled();
    }

    private void ApplyEnabled()
    {
        // Recomputed on every Tick, so an Enabled change picked up by the reloader takes effect
        // without a restart.
        var want = _settings.Enabled.Value && _compatible && !_failed && ModuleFailureProtection.MayStart(Name);
        // Returns early when nothing changed, so presence is subscribed only once per activation.
        if (want == IsActive) return;
        if (!want)
        {
            IsActive = false;
            _occupied = false;
            StopController();
            _presenceRegistration?.Dispose();
            _presenceRegistration = null;
            _processing.Paused("disabled by configuration");
            Log("Disabled.");
        }
        else
        {
            // IsActive is set before subscribing because Fail can run during Subscribe, either as
            // the error callback or through the catch, and clears IsActive.
            IsActive = true;
            try
            {
                _presenceRegistration = _players.Events.Subscribe(
                    PresenceChanged, Fail,
                    () => _processing.IsEmptyPaused,
                    () => _processing.IsRunning,
                    () => _processing.IsServerReady);
            }
            catch (Exception error) { Fail(error); }
            // If Fail ran inside Subscribe before the registration was assigned, Fail saw a null
            // registration. This disposes the registration that was assigned afterwards.
            if (!IsActive) { _presenceRegistration?.Dispose(); _presenceRegistration = null; }
        }
    }

    public void Tick(float now)
    {
        // The reload runs first so a setting changed this tick already affects ApplyEnabled below.
        _configuration?.Tick(now);
        ApplyEnabled();
        try
        {
            // The command is created once both world services are available and the module has not
            // failed, independent of IsActive. When inactive, Request rejects commands. Only Fail
            // and Shutdown dispose it.
            if ((_compatible && !_failed && ModuleFailureProtection.MayStart(Name)) &&
                WorldServices.Activity && WorldServices.Terrain && _administration == null)
            _administration = new HeimMenderAdministration(Request,
                () => _controller?.Status ?? "HeimMender: no active repair scope.");
        if (IsActive && WorldServices.Activity && WorldServices.Terrain) _processing.ServerReady();
        // Any missing condition (inactive, no player, no activity or terrain service) tears down
        // the controller; StopController accepts a null controller.
        if (!IsActive || !_occupied || !WorldServices.Activity || !WorldServices.Terrain)
        {
            StopController();
            // The "world services unavailable" pause is reported only when services are the sole
            // reason; disabling and empty servers report through other paths.
            if (IsActive && _occupied && !(WorldServices.Activity && WorldServices.Terrain))
                _processing.Paused("world services unavailable");
        }
        else
        {
            var uid = ZNet.instance.GetWorldUID();
            // A new ZDOMan instance or world UID means another world was loaded, so the old
            // controller is dropped before building a fresh one.
            if (!ReferenceEquals(_world, ZDOMan.instance) || _worldUid != uid)
            {
                StopController();
                _world = ZDOMan.instance;
                _worldUid = uid;
            }
            // The controller is created lazily on the first tick where all conditions hold, and
            // the processing notice reports ready at that moment.
            if (_controller == null)
            {
                _controller = new HeimMenderController(_settings, _logger, _players, Fail);
                _processing.Ready();
            }
            _controller.Tick(now);
        }
        var request = _settings.RepairRequestId.Value;
        // Example: handled id 3, config set to 4, so RepairTarget is repaired with the
        // controller's default radius (null) and 4 is remembered. Setting it back to 2, or 4
        // again, does nothing until a value above 4 appears.
        if (request > _requestId) { _requestId = request; Request(_settings.RepairTarget.Value, null); }
        }
        catch (Exception error) { Fail(error); }
    }

    /// <summary>
    /// Shared by the terminal command and the config request counter. It is rejected while inactive
    /// or while no controller exists (no present player or no world services). The target is
    /// trimmed and stamped with unscaled time.
    /// </summary>
    private void Request(string target, float? radius)
    {
        try
        {
            if (!IsActive || _controller == null)
                Log("Repair request rejected: enabled gameplay and a ready joined player are required.", LogLevel.Warning);
            else _controller.Request(target.Trim(), radius, Time.unscaledTime);
        }
        catch (Exception error) { Fail(error); }
    }

    private void PresenceChanged(bool? occupied)
    {
        // A report of false means the server is empty and gets EmptyPaused. A null report means
        // presence is unknown and is reported as unavailable. Both stop the controller.
        _occupied = occupied == true;
        if (!IsActive || _occupied) return;
        StopController();
        if (occupied == false) _processing.EmptyPaused();
        else _processing.Unavailable("player presence unavailable");
    }

    /// <summary>
    /// The field is cleared before disposal so a reentrant call sees no controller. The scheduler
    /// forgets it first, and world objects owned under the module name are released even if Dispose
    /// throws.
    /// </summary>
    private void StopController()
    {
        var controller = _controller;
        _controller = null;
        if (controller != null) ModuleScheduler.Current.Forget(controller);
        try { controller?.Dispose(); }
        finally { Core.World.WorldObjectProvider.Current?.ReleaseOwner(Name); }
    }

    /// <summary>
    /// Returns at once after the first failure. It turns the module off, records the failure, and
    /// cleans up the presence registration, the controller and the terminal command. The
    /// configuration reloader keeps running.
    /// </summary>
    internal void Fail(Exception error)
    {
        if (_failed) return;
        _failed = true;
        ModuleFailureProtection.Record(Name, error, "controller/native callback or runtime processing");
        DiagnosticLog.Write(_logger, Name, CoreLogTopics.Lifecycle,
            "Disabled after a runtime failure.", default, LogLevel.Error, false, error);
        IsActive = false; _occupied = false;
        // The registration is detached from the field before cleanup so a nested call cannot
        // dispose it twice through the field.
        var registration = _presenceRegistration; _presenceRegistration = null;
        ModuleCleanup.Run(_logger, Name,
            () => registration?.Dispose(),
            StopController,
            () => _administration?.Dispose());
        _administration = null;
    }

    private void Log(string message, LogLevel level = LogLevel.Info)
        => DiagnosticLog.Write(_logger, Name, message, level);

    /// <summary>
    /// Unlike Fail, this also disposes the reloader and forgets the world identity. _compatible is
    /// cleared, so Initialize must recompute it.
    /// </summary>
    public void Shutdown()
    {
        IsActive = false; _compatible = false; _occupied = false; _processing.Reset();
        var registration = _presenceRegistration; _presenceRegistration = null;
        ModuleCleanup.Run(_logger, Name,
            () => registration?.Dispose(),
            StopController,
            () => _configuration?.Dispose(),
            () => _administration?.Dispose());
        _configuration = null;
        _administration = null;
        _world = null;
    }
}

/// <summary>Dedicated-server terminal interface for immediate repairs.</summary>
internal sealed class HeimMenderAdministration : IDisposable
{
    private readonly System.Collections.Generic.Dictionary<string, Terminal.ConsoleCommand> _commands;
    private readonly Terminal.ConsoleCommand _command;

    /// <summary>
    /// InitTerminal is invoked so the static commands table is populated before it is read. If the
    /// name is already registered this throws; Tick passes that exception to Fail.
    /// </summary>
    public HeimMenderAdministration(System.Action<string, float?> request, System.Func<string> status)
    {
        NativeAccess.Method<Action>(typeof(Terminal), "InitTerminal", Type.EmptyTypes)();
        _commands = NativeAccess.StaticField<System.Collections.Generic.Dictionary<string, Terminal.ConsoleCommand>>(typeof(Terminal), "commands")();
        if (_commands.ContainsKey("heimmender"))
            throw new InvalidOperationException("Another provider registered heimmender.");
        // args[0] is the command name, so "heimmender status" has length 2. "heimmender repair
        // 12345 30" forwards target "12345" with radius 30. A missing radius forwards null.
        _command = new Terminal.ConsoleCommand("heimmender", "status | repair <peerUID-or-name> [radius] (dedicated-server terminal)", args =>
        {
            if (args.Length == 2 && args[1] == "status") { args.Context?.AddString(status()); return; }
            if (args.Length is < 3 or > 4 || args[1] != "repair")
            {
                args.Context?.AddString("Usage: heimmender repair <peerUID-or-name> [radius]");
                return;
            }
            float? radius = null;
            if (args.Length == 4)
            {
                // The radius is parsed with the invariant culture, so "2.5" is accepted and "2,5"
                // is rejected as invalid.
                if (!float.TryParse(args[3], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                {
                    args.Context?.AddString("Invalid radius.");
                    return;
                }
                radius = parsed;
            }
            request(args[2], radius);
        }, false, false, true, false, false, null, false, false, false);
    }

    public void Dispose()
    {
        // The entry is removed only if it is still this instance, so a command another provider
        // registered under the same name stays.
        if (_commands.TryGetValue("heimmender", out var c) && ReferenceEquals(c, _command))
            _commands.Remove("heimmender");
    }
}

/// <summary>Reloads external edits of the `.cfg` file's HeimMender section for preregistered keys.</summary>
internal sealed class HeimMenderConfiguration : IDisposable
{
    private readonly ConfigFile _config;
    private readonly HeimMenderSettings _settings;
    private readonly ManualLogSource _log;
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// UTC ticks of the latest change signal, with 0 meaning none pending. Watcher events write it
    /// from other threads, hence the Interlocked access.
    /// </summary>
    private long _changed;
    private DateTime _stamp;
    private readonly ScheduleToken _nextPoll = new();
    private string _lastError = "";
    public HeimMenderConfiguration(ConfigFile config, HeimMenderSettings settings, ManualLogSource log)
    {
        // Recording the current write time means the first poll does not treat the existing file
        // as changed.
        _config = config; _settings = settings; _log = log; _stamp = File.GetLastWriteTimeUtc(config.ConfigFilePath);
        try
        {
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(config.ConfigFilePath)!,
                Path.GetFileName(config.ConfigFilePath));
            _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
            _watcher.Changed += Changed;
            _watcher.Created += Changed;
            _watcher.Renamed += Renamed;
            // A watcher error also marks a change, forcing a re-read in case events were lost.
            _watcher.Error += (_, _) => Interlocked.Exchange(ref _changed, DateTime.UtcNow.Ticks);
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception exception)
        {
            // Without a watcher, changes are still found by the timestamp comparison in Tick.
            _watcher?.Dispose(); _watcher = null;
            Report("File watcher unavailable; timestamp polling remains active: " + exception.Message);
        }
    }

    private void Changed(object? sender, FileSystemEventArgs args)
        => Interlocked.Exchange(ref _changed, DateTime.UtcNow.Ticks);
    private void Renamed(object? sender, RenamedEventArgs args) => Changed(sender, args);

    /// <summary>
    /// Work runs at most once per second. A new timestamp only marks a change and returns; a later
    /// poll reads the file once the mark is at least a second old. Newer marks restart that wait.
    /// </summary>
    public void Tick(float now)
    {
        if (!_nextPoll.Ready(now)) return;
        _nextPoll.Postpone(now, 1f);
        try
        {
            var stamp = File.GetLastWriteTimeUtc(_config.ConfigFilePath);
            if (stamp != _stamp) { _stamp = stamp; Interlocked.Exchange(ref _changed, DateTime.UtcNow.Ticks); return; }
            var changed = Interlocked.Read(ref _changed);
            if (changed == 0 || DateTime.UtcNow.Ticks - changed < TimeSpan.TicksPerSecond) return;
            // Claims the pending change only if no watcher event replaced it meanwhile; otherwise
            // the newer mark waits its own second.
            if (Interlocked.CompareExchange(ref _changed, 0, changed) != changed) return;
            var file = new FileInfo(_config.ConfigFilePath);
            // A missing or oversized file throws, and the catch reports it while keeping the
            // current settings.
            if (!file.Exists || file.Length > 1048576) throw new InvalidDataException("Config missing or exceeds 1 MiB.");
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            var inside = false;
            foreach (var raw in File.ReadAllLines(file.FullName))
            {
                var line = raw.Trim();
                // Any section header ends the previous section, so only lines under exactly
                // [HeimMender] are read. Blank and '#' lines are skipped.
                if (line.StartsWith("[")) { inside = line == "[HeimMender]"; continue; }
                if (!inside || line.Length == 0 || line.StartsWith("#")) continue;
                // A line without '=', or starting with '=', rejects the whole reload rather than
                // skipping that line.
                var split = line.IndexOf('='); if (split <= 0) throw new InvalidDataException("Malformed HeimMender setting.");
                var key = line[..split].Trim();
                if (values.ContainsKey(key)) throw new InvalidDataException("Duplicate setting: " + key);
                values.Add(key, line[(split + 1)..].Trim());
            }
            var parsed = new System.Collections.Generic.List<(ConfigEntryBase Entry, object Value)>();
            // Only registered entries are considered: unknown keys in the section are ignored, and
            // absent keys keep their current values.
            foreach (var entry in _settings.Entries)
            {
                if (!values.TryGetValue(entry.Definition.Key, out var value)) continue;
                object typed;
                // Booleans, ints and floats are parsed with the invariant culture where a culture
                // applies, and floats must be finite. Any other setting type receives the raw
                // string.
                if (entry.SettingType == typeof(bool)) typed = bool.Parse(value);
                else if (entry.SettingType == typeof(int)) typed = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                else if (entry.SettingType == typeof(float))
                {
                    var number = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                    if (!PlayerWorldScope.Finite(number)) throw new FormatException("Nonfinite " + entry.Definition.Key);
                    typed = number;
                }
                else typed = value;
                // A parse or range failure throws before anything is applied, so a reload changes
                // all collected values or none.
                if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(typed))
                    throw new FormatException("Out of range: " + entry.Definition.Key);
                // Only values that differ from the current ones are collected, so the logged count
                // reflects real changes.
                if (!Equals(typed, entry.BoxedValue)) parsed.Add((entry, typed));
            }
            // Apply the fully parsed external edit without immediately rewriting
            // the file.
            var saveOnConfigSet = _config.SaveOnConfigSet;
            try { _config.SaveOnConfigSet = false; foreach (var item in parsed) item.Entry.BoxedValue = item.Value; }
            finally { _config.SaveOnConfigSet = saveOnConfigSet; }
            if (parsed.Count > 0) DiagnosticLog.Write(_log, "HeimMender", "Reloaded " + parsed.Count + " settings.", LogLevel.Info);
            // Clearing the last error lets the same message be reported again if it recurs after a
            // successful reload.
            _lastError = "";
        }
        catch (Exception exception) { Report("Configuration reload rejected; keeping current settings: " + exception.Message); }
    }

    private void Report(string message)
    {
        // Identical consecutive messages are logged once, so a file that stays broken does not
        // warn every second.
        if (message == _lastError) return;
        _lastError = message; DiagnosticLog.Write(_log, "HeimMender", message, LogLevel.Warning);
    }
    /// <summary>
    /// Disposing stops only the watcher; polling ends because the owner stops calling Tick.
    /// </summary>
    public void Dispose() { _watcher?.Dispose(); _watcher = null; }
}
