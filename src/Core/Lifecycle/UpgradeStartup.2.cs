/*
 * Makes feature startup wait on a verified world backup when the game version policy asks for one,
 * and supplies the world identity used later for failure protection. When no backup is needed,
 * Ready is true from construction. Otherwise Initialize hooks the dedicated server's world load
 * with a prefix that runs BackupWorld once. Success sets Ready; any failure sets Failed and logs,
 * leaving features off while the vanilla load continues. PrepareFailureProtection then attaches a
 * ModuleFailureProtection with the same world, identity and backup, and Dispose removes the hook.
 */
using System;
using System.Collections.Generic;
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
    /// <summary>
    /// Static handle the parameterless Harmony prefix uses to reach this instance.
    /// </summary>
    static UpgradeStartup? _current;

    readonly ManualLogSource _logger;
    readonly Harmony _hooks = new("heimkit.startup-backup");

    bool _attempted, _hooked, _protectionAttached;
    WorldUpgradeBackup.Identity? _identity;
    WorldUpgradeBackup.Result? _backup;
    global::World? _selectedWorld;
    readonly string _configDirectory, _gameVersion;

    internal bool Ready { get; private set; }
    internal bool Failed { get; private set; }

    internal UpgradeStartup(
        GameVersionCompatibility policy,
        string version,
        string configDirectory,
        ManualLogSource logger)
    {
        _logger = logger;
        _configDirectory = configDirectory;
        _gameVersion = version;
        // True at construction when the policy needs no backup, which makes Initialize and Capture
        // return at once.
        Ready = !policy.NeedsStartupBackup(version);
    }

    internal void Initialize()
    {
        if (Ready)
        {
            return;
        }

        try
        {
            MethodInfo load = NativeAccess.Target(typeof(ZNet), "ServerLoadWorld");

            // The prefix takes no parameters and returns nothing, so only an instance method
            // returning void is accepted.
            if (load.IsStatic || load.ReturnType != typeof(void))
            {
                throw new MissingMethodException("Dedicated world-load entry point is incompatible.");
            }

            // Set before patching so the prefix can find the instance as soon as the hook is live.
            _current = this;
            _hooked = true;
            _hooks.Patch(
                load,
                prefix: new HarmonyMethod(typeof(UpgradeStartup), nameof(BeforeWorldLoad)));

            // The wording depends only on whether CompareToAudited yields a number for this
            // version.
            string ordering = GameVersionCompatibility.CompareToAudited(_gameVersion) is int
                ? "is newer than"
                : "cannot be ordered against";

            DiagnosticLog.Write(
                _logger,
                "HeimKit",
                "Valheim " + _gameVersion + " " + ordering + " the tested baseline 1.0.21; " +
                "checking the persistent world upgrade backup record before " +
                "enabling features.",
                LogLevel.Info);
        }
        catch (Exception error)
        {
            // Any setup error marks startup as failed and removes a hook that may already be in
            // place.
            Block(error);
            Dispose();
        }
    }

    static void BeforeWorldLoad()
    {
        UpgradeStartup? current = _current;

        if (current is not null)
        {
            current.Capture(current.BackupWorld);
        }
    }

    internal void Capture(Action backup)
    {
        // Runs the backup at most once per instance; a later world load neither retries after a
        // failure nor repeats after a success.
        if (Ready || _attempted || Failed)
        {
            return;
        }

        _attempted = true;

        try
        {
            backup();
            // Ready is set only when the backup action returns without throwing.
            Ready = true;
        }
        catch (Exception error)
        {
            Block(error);
        }
    }

    void Block(Exception error)
    {
        Ready = false;
        Failed = true;

        DiagnosticLog.Write(
            _logger,
            "HeimKit",
            CoreLogTopics.Lifecycle,
            "The required world upgrade backup or its persistent record could not be " +
            "verified; all HeimKit features remain inactive for this startup. Vanilla " +
            "server loading continues.",
            default(LogFields),
            LogLevel.Error,
            false,
            error);
    }

    void BackupWorld()
    {
        ZNet instance = ZNet.instance;
        global::World world = ZNet.World;

        // Throws unless this is a dedicated server with a selected world; Capture turns that into
        // Failed.
        if (instance == null || !instance.IsServer() || !instance.IsDedicated() || world is null)
        {
            throw new InvalidOperationException("No selected dedicated-server world is available for backup.");
        }

        if (world.m_fileSource != FileHelpers.FileSource.Local)
        {
            throw new NotSupportedException("Startup backup requires local dedicated-server world storage.");
        }

        WorldUpgradeBackup.Identity identity = Identify(world);

        string heimKitVersion = identity.HeimKitVersion;
        string backupDirectory = Path.Combine(_configDirectory, "HeimKit", "Backups");
        // The callback is how Ensure gets an archive built. Its request carries the reason,
        // whether an archive is being replaced, and the metadata, name and record step passed on
        // to StartupWorldBackup.Create.
        WorldUpgradeBackup.Result result = WorldUpgradeBackup.Ensure(
            backupDirectory,
            identity,
            request =>
            {
                DiagnosticLog.Write(
                    _logger,
                    "HeimKit",
                    request.Reason + " Creating the world checkpoint for world " +
                    identity.WorldUid + ", HeimKit " + heimKitVersion +
                    " and Valheim " + _gameVersion + ".",
                    request.Replacing ? LogLevel.Warning : LogLevel.Info);

                return CaptureWorldArchive(world, backupDirectory, request);
            });

        // Created takes precedence over Recovered; neither means an existing backup was only
        // verified.
        string outcome = result.Created
            ? "Created and verified a world backup for"
            : result.Recovered
                ? "Recovered the completed backup and finalized its record for"
                : "Verified the existing backup for";

        DiagnosticLog.Write(
            _logger,
            "HeimKit",
            outcome + " world " + identity.WorldUid + ", HeimKit " + heimKitVersion +
            " and Valheim " + _gameVersion + ". Captured UTC: " +
            result.CapturedUtc + ". Archive: " + result.ArchivePath +
            ". Record: " + result.RecordPath + "." +
            (result.Created ? "" : " No new world backup was created."),
            LogLevel.Info);

        // Stored only after Ensure returns, so PrepareFailureProtection attaches with the same
        // identity and backup.
        _identity = identity;
        _backup = result;
        _selectedWorld = world;
    }

    WorldUpgradeBackup.Identity Identify(global::World world)
    {
        if (world.m_fileSource != FileHelpers.FileSource.Local)
        {
            throw new NotSupportedException(
                "Persistent feature protection requires local dedicated-server world storage.");
        }

        // The assembly's informational version becomes the identity's HeimKit version, which a
        // loaded failure record must match.
        string? heimKitVersion = typeof(UpgradeStartup).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;

        if (heimKitVersion is null)
        {
            throw new InvalidOperationException("HeimKit build identity is unavailable for persistent feature protection.");
        }

        return new WorldUpgradeBackup.Identity(
            world.m_uid,
            world.GetSaveDirectory(FileHelpers.FileSource.Local),
            heimKitVersion,
            _gameVersion,
            "1.0.21");
    }

    internal bool PrepareFailureProtection(ModuleFailureProtection protection)
    {
        // Returns false while the backup is pending or failed, so no protection is attached.
        if (!Ready)
        {
            return false;
        }

        ZNet instance = ZNet.instance;
        global::World world = ZNet.World;

        if (instance == null || !instance.IsServer() || !instance.IsDedicated() || world is null)
        {
            return false;
        }

        // The world must be the same object the backup ran against.
        if (_selectedWorld is not null && !ReferenceEquals(_selectedWorld, world))
        {
            throw new InvalidOperationException("The selected world changed after startup protection was established.");
        }

        // Calls after a successful attach return true without attaching again.
        if (_protectionAttached)
        {
            return true;
        }

        _selectedWorld = world;
        // When no backup was needed, BackupWorld never ran, so the identity is computed here and
        // the backup stays null.
        _identity ??= Identify(world);

        protection.Attach(
            Path.Combine(_configDirectory, "HeimKit", "Backups"),
            _identity,
            _backup);

        _protectionAttached = true;
        return true;
    }

    string CaptureWorldArchive(
        global::World world,
        string directory,
        WorldUpgradeBackup.Request request)
    {
        List<string> saves = world.GetSavePaths();
        bool chunked = world.IsChunkedSave();

        // A chunked save must have exactly one path and any other save exactly two; anything else
        // is rejected.
        if (saves.Count != (chunked ? 1 : 2))
        {
            throw new InvalidDataException("Unrecognized native world save layout.");
        }

        if (chunked)
        {
            // Appending a separator makes the prefix test directory-exact: metadata under
            // "Worlds/Alpha10" does not pass for the directory "Worlds/Alpha".
            string parent = Path.GetFullPath(saves[0])
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            string metadata = Path.GetFullPath(world.GetSaveFWLPath());

            if (!metadata.StartsWith(parent, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(metadata))
            {
                throw new FileNotFoundException(
                    "The selected chunked world's metadata is missing or outside its save directory.");
            }
        }

        var sources = new List<StartupWorldBackup.Source>();

        foreach (string save in saves)
        {
            // Trailing separators are trimmed so GetFileName returns the last segment; a path with
            // no such segment, such as a root, gives an empty name and is rejected.
            string source = Path.GetFullPath(save)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string name = Path.GetFileName(source);

            if (name.Length == 0)
            {
                throw new InvalidDataException("World save path has no world-specific name.");
            }

            sources.Add(new StartupWorldBackup.Source(
                source, "world/" + name, recursive: chunked, optional: false));
        }

        // The main configuration file is required in the archive, while the two data folders below
        // are optional.
        sources.Add(new StartupWorldBackup.Source(
            Path.Combine(_configDirectory, "heimkit.cfg"),
            "configuration/heimkit.cfg", recursive: false, optional: false));

        foreach (string folder in new[] { "SharedMap", "ForestRenewal" })
        {
            sources.Add(new StartupWorldBackup.Source(
                Path.Combine(_configDirectory, "HeimKit", folder),
                "configuration/HeimKit/" + folder, recursive: true, optional: true));
        }

        return StartupWorldBackup.Create(
            directory, sources, request.Metadata, request.ArchiveName, request.RecordVerifiedArchive);
    }

    /// <summary>
    /// Clears the static handle only when it points here, and unpatches at most once.
    /// </summary>
    public void Dispose()
    {
        if (ReferenceEquals(_current, this))
        {
            _current = null;
        }

        if (_hooked)
        {
            _hooked = false;
            _hooks.UnpatchSelf();
        }
    }
}
