/*
 * Holds HeimKit features inactive at startup until a world upgrade backup is verified, when the
 * policy says the running Valheim version needs one. Initialize patches ZNet.ServerLoadWorld with
 * a Harmony prefix that reaches this instance through the static _current and calls Capture.
 * Capture runs BackupWorld at most once: success sets Ready, and failure sets Failed and logs an
 * error while vanilla loading continues. BackupWorld identifies the local world and asks
 * WorldUpgradeBackup.Ensure for a verified backup, archiving saves and HeimKit configuration when
 * needed. It keeps the identity, result and world for PrepareFailureProtection. Dispose clears
 * _current and removes the patch.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using HeimKit.Configuration;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Native;
using HeimKit.Core.World;

namespace HeimKit.Core.Lifecycle;

internal sealed class UpgradeStartup : IDisposable
{
    private readonly ManualLogSource _logger;
    private readonly string _configDirectory;
    private readonly string _gameVersion;
    /// <summary>
    /// This Harmony id lets UnpatchSelf in Dispose remove only this class's patches.
    /// </summary>
    private readonly Harmony _hooks = new("heimkit.startup-backup");
    /// <summary>
    /// Static because the Harmony prefix is static; Dispose clears it only while it still points at
    /// this instance.
    /// </summary>
    private static UpgradeStartup _current;
    /// <summary>
    /// Makes the backup run at most once per instance, even if world loading is entered again.
    /// </summary>
    private bool _attempted;
    private bool _hooked;
    private bool _protectionAttached;
    internal bool Ready { get; private set; }
    internal bool Failed { get; private set; }

    internal UpgradeStartup(GameVersionCompatibility policy, string version, string configDirectory, ManualLogSource logger)
    { _logger = logger; _configDirectory = configDirectory; _gameVersion = version; Ready = !policy.NeedsStartupBackup(version); }

    internal void Initialize()
    {
        if (Ready) return;
        try
        {
            var load = NativeAccess.Target(typeof(ZNet), "ServerLoadWorld", Array.Empty<Type>());
            // The prefix takes no instance or return arguments, so only a non-static void target
            // is accepted.
            if (load.IsStatic || load.ReturnType != typeof(void)) throw new MissingMethodException("Dedicated world-load entry point is incompatible.");
            // _hooked is set before Patch so that, if Patch throws, Dispose still calls
            // UnpatchSelf.
            _current = this; _hooked = true;
            _hooks.Patch(load, prefix: new HarmonyMethod(typeof(UpgradeStartup), nameof(BeforeWorldLoad)));
            // Any integer comparison result is worded "is newer than"; a null result is worded
            // "cannot be ordered against".
            var order = GameVersionCompatibility.CompareToAudited(_gameVersion) is int ? "is newer than" : "cannot be ordered against";
            DiagnosticLog.Write(_logger, "HeimKit", $"Valheim {_gameVersion} {order} the tested baseline {GameVersionCompatibility.AuditedVersion}; checking the persistent world upgrade backup record before enabling features.", LogLevel.Info);
        }
        catch (Exception error) { Block(error); Dispose(); }
    }

    private static void BeforeWorldLoad()
    {
        var attempt = _current;
        // After Dispose, _current is null and the prefix does nothing, so vanilla loading proceeds
        // unchanged.
        if (attempt != null) attempt.Capture(attempt.BackupWorld);
    }

    internal void Capture(Action backup)
    {
        if (Ready || _attempted || Failed) return;
        _attempted = true;
        // Ready is set only after the backup returns without throwing.
        try { backup(); Ready = true; }
        catch (Exception error) { Block(error); }
    }

    private void Block(Exception error)
    {
        // Failed stays set, so Capture never retries within this startup.
        Ready = false; Failed = true;
        DiagnosticLog.Write(_logger, "HeimKit", Diagnostics.CoreLogTopics.Lifecycle, "The required world upgrade backup or its persistent record could not be verified; all HeimKit features remain inactive for this startup. Vanilla server loading continues.", default, LogLevel.Error, false, error);
    }

    private void BackupWorld()
    {
        var net = ZNet.instance;
        var world = ZNet.World;
        // A backup is made only for a dedicated server with a selected world; anything else throws
        // and blocks features.
        if (net == null || !net.IsServer() || !net.IsDedicated() || world == null) throw new InvalidOperationException("No selected dedicated-server world is available for backup.");
        if (world.m_fileSource != FileHelpers.FileSource.Local) throw new NotSupportedException("Startup backup requires local dedicated-server world storage.");
        var identity = Identify(world);
        var version = identity.HeimKitVersion;
        var directory = Path.Combine(_configDirectory, "HeimKit", "Backups");
        // The callback logs at Warning when the request replaces an existing archive, then builds
        // the archive and returns its path.
        var outcome = WorldUpgradeBackup.Ensure(
            directory,
            identity,
            request =>
            {
                DiagnosticLog.Write(_logger, "HeimKit", $"{request.Reason} Creating the world checkpoint for world {identity.WorldUid}, HeimKit {version} and Valheim {_gameVersion}.", request.Replacing ? LogLevel.Warning : LogLevel.Info);
                return CaptureWorldArchive(world, directory, request);
            });
        // The log wording follows the outcome: created, recovered from a completed archive, or
        // verified as already present.
        var action = outcome.Created ? "Created and verified a world backup for" : outcome.Recovered ? "Recovered the completed backup and finalized its record for" : "Verified the existing backup for";
        DiagnosticLog.Write(
            _logger, "HeimKit",
            $"{action} world {identity.WorldUid}, HeimKit {version} and Valheim {_gameVersion}. Captured UTC: {outcome.CapturedUtc}. Archive: {outcome.ArchivePath}. Record: {outcome.RecordPath}.{(outcome.Created ? "" : " No new world backup was created.")}",
            LogLevel.Info);
        // These are stored only after Ensure succeeds; PrepareFailureProtection reuses them.
        _identity = identity;
        _backup = outcome;
        _selectedWorld = world;
    }

    private WorldUpgradeBackup.Identity _identity;
    private WorldUpgradeBackup.Result _backup;
    private global::World _selectedWorld;

    private WorldUpgradeBackup.Identity Identify(global::World world)
    {
        if (world.m_fileSource != FileHelpers.FileSource.Local) throw new NotSupportedException("Persistent feature protection requires local dedicated-server world storage.");
        // The build identity comes from the assembly's informational version; if it is missing,
        // the method throws, which blocks features.
        var build = typeof(UpgradeStartup).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (build == null) throw new InvalidOperationException("HeimKit build identity is unavailable for persistent feature protection.");
        return new WorldUpgradeBackup.Identity(world.m_uid, world.GetSaveDirectory(FileHelpers.FileSource.Local), build, _gameVersion, GameVersionCompatibility.AuditedVersion);
    }

    internal bool PrepareFailureProtection(ModuleFailureProtection protection)
    {
        // Returns false without attaching until startup is Ready and a dedicated server world
        // exists.
        if (!Ready) return false;
        var net = ZNet.instance;
        var world = ZNet.World;
        if (net == null || !net.IsServer() || !net.IsDedicated() || world == null) return false;
        // Protection must attach to the same world that was backed up; a different World instance
        // throws.
        if (_selectedWorld != null && !ReferenceEquals(_selectedWorld, world)) throw new InvalidOperationException("The selected world changed after startup protection was established.");
        if (_protectionAttached) return true;
        _selectedWorld = world;
        // The identity is computed here when Ready came from the policy alone, in which case
        // _backup was never assigned.
        _identity ??= Identify(world);
        protection.Attach(Path.Combine(_configDirectory, "HeimKit", "Backups"), _identity, _backup);
        _protectionAttached = true;
        return true;
    }

    private string CaptureWorldArchive(global::World world, string directory, WorldUpgradeBackup.Request request)
    {
        var saves = world.GetSavePaths();
        var chunked = world.IsChunkedSave();
        // A chunked save must have exactly one path, the world directory; a legacy save must have
        // exactly two.
        if (saves.Count != (chunked ? 1 : 2)) throw new InvalidDataException("Unrecognized native world save layout.");
        if (chunked) RequireChunkedMetadata(saves[0], world.SaveNumber());
        var sources = new System.Collections.Generic.List<StartupWorldBackup.Source>();
        foreach (var raw in saves)
        {
            // Trailing separators are trimmed so GetFileName returns the directory name, e.g.
            // ".../worlds/Midgard/" gives "Midgard".
            var item = Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var name = Path.GetFileName(item);
            if (name.Length == 0) throw new InvalidDataException("World save path has no world-specific name.");
            sources.Add(new StartupWorldBackup.Source(item, "world/" + name, chunked, false));
        }
        // The archive also holds heimkit.cfg and the SharedMap and ForestRenewal directories, all
        // under the configuration/ prefix.
        sources.Add(new StartupWorldBackup.Source(Path.Combine(_configDirectory, "heimkit.cfg"), "configuration/heimkit.cfg", false, false));
        foreach (var area in new[] { "SharedMap", "ForestRenewal" })
            sources.Add(new StartupWorldBackup.Source(Path.Combine(_configDirectory, "HeimKit", area), "configuration/HeimKit/" + area, true, true));
        return StartupWorldBackup.Create(directory, sources, request.Metadata, request.ArchiveName, request.RecordVerifiedArchive);
    }

    internal static void RequireChunkedMetadata(string worldDirectory, uint saveNumber)
    {
        // With invariant culture the number is written as plain digits, e.g. save number 3 gives
        // "_main.3.fwl2".
        var metadata = "_main." + saveNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".fwl2";
        var file = Path.Combine(Path.GetFullPath(worldDirectory), metadata);
        if (!File.Exists(file)) throw new FileNotFoundException("Missing metadata for the selected chunked world: " + file, file);
    }

    public void Dispose()
    {
        // Checks identity first so a newer instance's registration is not cleared.
        if (ReferenceEquals(_current, this)) _current = null;
        if (!_hooked) return;
        // _hooked is reset first so a repeated Dispose does not unpatch again.
        _hooked = false; _hooks.UnpatchSelf();
    }
}
