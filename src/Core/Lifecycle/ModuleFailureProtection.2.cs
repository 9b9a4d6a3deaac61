/*
 * Keeps a per-process record of features that failed, blocks them from starting, and saves that
 * record as XML beside the world backups. Static MayStart and Record route to the single live
 * instance; with none, every feature may start and failures are dropped. Failures captured before
 * Attach stay in memory. Attach holds an exclusive lock file, loads and validates the existing
 * record for the same world and version identity, merges the early failures and saves. After a
 * capture or save error, every feature is refused and ThrowIfFailed throws for the rest of the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.World;

namespace HeimKit.Core.Lifecycle;

// A feature failure disables that feature for the exact saved world and
// HeimKit/Valheim version combination.
internal sealed class ModuleFailureProtection : IDisposable
{
    /// <summary>
    /// MaximumCharacters caps the XML document on read and the size checked before a write;
    /// MaximumModules caps the number of entries and, through ValidName, the length of a module
    /// name.
    /// </summary>
    const int MaximumCharacters = 1_048_576, MaximumModules = 64;
    /// <summary>
    /// The one live session; the constructor refuses a second one while this is set, and Dispose
    /// clears it.
    /// </summary>
    static ModuleFailureProtection? _current;
    readonly object _sync = new();
    readonly ManualLogSource _logger;
    /// <summary>
    /// Holds at most one entry per module name, the first failure; ordinal keys match the
    /// case-sensitive names stored in the record.
    /// </summary>
    readonly Dictionary<string, Failure> _failures = new(StringComparer.Ordinal);
    /// <summary>
    /// Modules already warned about, so the disabled warning is logged once per module per session.
    /// </summary>
    readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    WorldUpgradeBackup.Identity? _identity;
    WorldUpgradeBackup.Result? _backup;
    /// <summary>
    /// Lock file opened with FileShare.None while attached, so another session opening the same
    /// lock file fails.
    /// </summary>
    FileStream? _guard;
    /// <summary>
    /// First capture or save error; once set it is never cleared and blocks every module.
    /// </summary>
    Exception? _persistenceError;
    internal bool Attached => _identity is not null;
    /// <summary>
    /// Empty until Attach builds the path from the identity key.
    /// </summary>
    internal string RecordPath { get; private set; } = "";

    internal ModuleFailureProtection(ManualLogSource logger)
    {
        if (_current is not null)
        {
            throw new InvalidOperationException("A module failure protection session already exists.");
        }

        _logger = logger;
        _current = this;
    }

    internal static bool MayStart(string module) => _current?.Allows(module) ?? true;
    internal static void Record(string module, Exception error, string operation) =>
        _current?.Capture(module, error, operation);

    // Failures captured before a world is attached stay in memory and are merged
    // into that world's record here.
    internal void Attach(string directory, WorldUpgradeBackup.Identity identity, WorldUpgradeBackup.Result? backup)
    {
        lock (_sync)
        {
            ThrowIfFailed();

            // Attaching again for the same world key does nothing; a different key means the world
            // changed under a live session.
            if (_identity is not null)
            {
                if (_identity.Key != identity.Key)
                {
                    throw new InvalidOperationException("The selected world changed during module failure protection.");
                }

                return;
            }

            string absolute = Path.GetFullPath(directory);
            StartupWorldBackup.ValidatePath(absolute);
            Directory.CreateDirectory(absolute);
            RecordPath = Path.Combine(absolute, "upgrade-" + identity.Key + ".failures.xml");
            StartupWorldBackup.ValidatePath(RecordPath);
            StartupWorldBackup.ValidatePath(RecordPath + ".lock");
            // Held from before Read until Dispose, so the read, merge and later saves happen while
            // this session owns the lock.
            _guard = new FileStream(RecordPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

            try
            {
                // Copies the in-memory failures first, because the dictionary is cleared and
                // refilled from the file below.
                var early = new List<Failure>(_failures.Values);
                // Read returns an empty list when no record exists yet, and throws on a record
                // that is malformed or belongs to another world or version.
                List<Failure> loaded = Read(identity);
                _failures.Clear();
                foreach (Failure failure in loaded)
                {
                    _failures.Add(failure.Name, failure);
                }

                _identity = identity;
                _backup = backup;
                bool added = false;

                // A module already in the file keeps its stored entry, and an early failure only
                // fills a gap, linked to this attach's backup. For example, if the file has A and
                // memory has A and B, only B is added and saved.
                foreach (Failure failure in early)
                {
                    if (!_failures.ContainsKey(failure.Name))
                    {
                        LinkBackup(failure);
                        _failures.Add(failure.Name, failure);
                        added = true;
                    }
                }

                // Writes only when the merge added something, so a plain reload leaves the file
                // untouched.
                if (added)
                {
                    Save();
                }

                DiagnosticLog.Write(
                    _logger,
                    "HeimKit",
                    "Loaded persistent feature protection for world " + identity.WorldUid +
                    ", HeimKit " + identity.HeimKitVersion + ", Valheim " +
                    identity.ValheimVersion + "; disabled features: " + _failures.Count +
                    ". Record: " + RecordPath + ". World backup: " +
                    (backup?.ArchivePath ?? "no automatic upgrade backup required") + ".",
                    LogLevel.Info);
            }
            catch
            {
                // Releases the lock and clears identity and backup so the session stays unattached
                // after a failed attach; failures captured earlier remain in the dictionary.
                _guard.Dispose();
                _guard = null;
                _identity = null;
                _backup = null;
                throw;
            }
        }
    }

    internal void ThrowIfFailed()
    {
        lock (_sync)
        {
            if (_persistenceError is not null)
            {
                throw new IOException("Persistent feature protection could not save a disabling failure: " + RecordPath, _persistenceError);
            }
        }
    }

    bool Allows(string module)
    {
        lock (_sync)
        {
            // A failed save blocks every module, including ones that never failed.
            if (_persistenceError is not null)
            {
                return false;
            }

            if (!_failures.TryGetValue(module, out Failure? failure))
            {
                return true;
            }

            // HashSet.Add is true only the first time, so repeated start checks log one warning.
            if (_reported.Add(module))
            {
                DiagnosticLog.Write(
                    _logger,
                    module,
                    CoreLogTopics.Lifecycle,
                    "DISABLED by persistent feature protection; overrides Enabled=true without " +
                    "changing configuration. First failure UTC: " + failure.Utc + "; operation: " +
                    failure.Operation + "; HeimKit " + (_identity?.HeimKitVersion ??
                    "pending world selection") + "; Valheim " +
                    (_identity?.ValheimVersion ?? "pending world selection") + ". Record: " +
                    RecordPath + ". Look for the latest HeimKit release documented as compatible " +
                    "with this Valheim version; see docs/server-setup.md#persistent-feature-disables.",
                    default(LogFields),
                    LogLevel.Warning,
                    false,
                    null);
            }

            return false;
        }
    }

    void Capture(string module, Exception error, string operation)
    {
        lock (_sync)
        {
            try
            {
                // Only the first failure of a module is kept and saved; later ones return here.
                if (_failures.ContainsKey(module))
                {
                    return;
                }

                // This throw is caught below, so an invalid name or a 65th module becomes a
                // persistence error that blocks all modules.
                if (!ValidName(module) || _failures.Count >= MaximumModules)
                {
                    throw new InvalidDataException("Invalid or excessive disabled-module identity.");
                }

                // Type and message come from the innermost exception, while the stack trace comes
                // from the error as passed in. Each field is bounded to the same limit that Read
                // enforces.
                Exception actual = error.GetBaseException();
                var failure = new Failure
                {
                    Name = module,
                    Utc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    Operation = Bounded(operation, 256),
                    Type = Bounded(actual.GetType().FullName ?? actual.GetType().Name, 512),
                    Message = Bounded(actual.Message, 2048),
                    Stack = Bounded(error.StackTrace ?? "", 8192)
                };

                LinkBackup(failure);
                _failures.Add(module, failure);

                // Before Attach the failure stays in memory only; Attach merges and saves it.
                if (_identity is null)
                {
                    return;
                }

                Save();

                DiagnosticLog.Write(
                    _logger,
                    module,
                    CoreLogTopics.Lifecycle,
                    "Saved disabling failure for HeimKit " + _identity.HeimKitVersion + ", Valheim " +
                    _identity.ValheimVersion + "; this feature will remain disabled on future " +
                    "starts for this world/version combination, overriding Enabled=true. Record: " +
                    RecordPath + ". World backup: " + (_backup?.ArchivePath ??
                    "no automatic upgrade backup required") +
                    ". Look for the latest HeimKit release documented as compatible with this " +
                    "Valheim version.",
                    default(LogFields),
                    LogLevel.Error,
                    false,
                    null);
            }
            catch (Exception persistenceException)
            {
                // ??= keeps the first error, so ThrowIfFailed reports the original cause.
                _persistenceError ??= persistenceException;
                DiagnosticLog.Write(
                    _logger,
                    module,
                    CoreLogTopics.Lifecycle,
                    "Could not persist the disabling failure. The feature remains blocked in memory; " +
                    "shared HeimKit processing will stop. Record: " + RecordPath,
                    default(LogFields),
                    LogLevel.Error,
                    false,
                    persistenceException);
            }
        }
    }

    void LinkBackup(Failure failure)
    {
        // Empty strings when no upgrade backup exists, keeping both XML fields present for Read.
        failure.BackupRecord = _backup?.RecordPath ?? "";
        failure.BackupArchive = _backup?.ArchivePath ?? "";
    }

    List<Failure> Read(WorldUpgradeBackup.Identity identity)
    {
        var loaded = new List<Failure>();
        FileStream stream;

        try
        {
            // A missing file means the first start for this identity and yields no entries; other
            // open errors propagate to Attach.
            stream = new FileStream(RecordPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (FileNotFoundException)
        {
            return loaded;
        }

        // DTD processing is prohibited, external resolution is off, and the document is capped at
        // MaximumCharacters.
        using (stream)
        using (var input = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumCharacters
        }))
        {
            XElement root = XElement.Load(input);

            // The record must be format 1 and match every identity field; the save directory
            // compares without case, the others ordinally.
            if (root.Name != "HeimKitModuleFailures" || (string?)root.Attribute("format") != "1" ||
                Value(root, "WorldUid") != identity.WorldUid ||
                !string.Equals(Value(root, "WorldSaveDirectory"), identity.SaveDirectory, StringComparison.OrdinalIgnoreCase) ||
                Value(root, "HeimKitVersion") != identity.HeimKitVersion ||
                Value(root, "ValheimVersion") != identity.ValheimVersion)
            {
                throw new InvalidDataException("Module failure record does not match this world and version combination.");
            }

            var names = new HashSet<string>(StringComparer.Ordinal);

            foreach (XElement node in root.Elements("Module"))
            {
                var failure = new Failure
                {
                    Name = Value(node, "Name"),
                    Utc = Value(node, "FirstFailureUtc"),
                    Operation = Value(node, "Operation"),
                    Type = Value(node, "ExceptionType"),
                    Message = Value(node, "Message"),
                    Stack = Value(node, "StackTrace"),
                    BackupRecord = Value(node, "BackupRecord"),
                    BackupArchive = Value(node, "BackupArchive")
                };

                // Rejects the whole record on any bad entry: a bad or repeated name, more than
                // MaximumModules entries, a timestamp that does not round-trip as UTC, or a field
                // over the lengths Capture writes. A time written with the "O" format from UtcNow
                // ends in Z and parses with Kind Utc; the same text without the Z parses as
                // Unspecified and fails.
                if (!ValidName(failure.Name) || !names.Add(failure.Name) ||
                    loaded.Count >= MaximumModules ||
                    !DateTime.TryParse(failure.Utc, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out DateTime moment) ||
                    moment.Kind != DateTimeKind.Utc ||
                    failure.Operation.Length > 256 || failure.Type.Length > 512 ||
                    failure.Message.Length > 2048 || failure.Stack.Length > 8192 ||
                    failure.BackupRecord.Length > 32768 || failure.BackupArchive.Length > 32768)
                {
                    throw new InvalidDataException("Malformed or duplicate disabled-module entry.");
                }

                loaded.Add(failure);
            }

            // Any child element other than the four identity fields and Module entries rejects the
            // record.
            foreach (XElement node in root.Elements())
            {
                if (node.Name != "WorldUid" && node.Name != "WorldSaveDirectory" &&
                    node.Name != "HeimKitVersion" && node.Name != "ValheimVersion" &&
                    node.Name != "Module")
                {
                    throw new InvalidDataException("Unknown module failure record field.");
                }
            }
        }

        return loaded;
    }

    void Save()
    {
        // Reached only with an identity attached, since Capture returns before saving when none
        // is.
        WorldUpgradeBackup.Identity identity = _identity ?? throw new InvalidOperationException("No world identity is attached.");
        var root = new XElement("HeimKitModuleFailures",
            new XAttribute("format", "1"),
            new XElement("WorldUid", identity.WorldUid),
            new XElement("WorldSaveDirectory", identity.SaveDirectory),
            new XElement("HeimKitVersion", identity.HeimKitVersion),
            new XElement("ValheimVersion", identity.ValheimVersion));

        // Every save rewrites the whole record from memory.
        foreach (Failure failure in _failures.Values)
        {
            root.Add(new XElement("Module",
                new XElement("Name", failure.Name),
                new XElement("FirstFailureUtc", failure.Utc),
                new XElement("Operation", failure.Operation),
                new XElement("ExceptionType", failure.Type),
                new XElement("Message", failure.Message),
                new XElement("StackTrace", failure.Stack),
                new XElement("BackupRecord", failure.BackupRecord),
                new XElement("BackupArchive", failure.BackupArchive)));
        }

        // Refuses to write a record that the size cap in Read could not load back.
        if (root.ToString().Length + MaximumModules > MaximumCharacters)
        {
            throw new InvalidDataException("Module failure record is oversized.");
        }

        StartupWorldBackup.ValidatePath(RecordPath);
        // A unique temporary name beside the record keeps the rename on the same volume and avoids
        // clashing with a leftover file.
        string temporary = RecordPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            // CreateNew fails rather than overwrite an existing file.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                using (var output = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false }))
                {
                    root.Save(output);
                }

                // Flushes to disk before the temporary file takes the record's place.
                stream.Flush(true);
            }

            // File.Replace needs an existing destination, so the first save moves the file into
            // place instead.
            if (File.Exists(RecordPath))
            {
                File.Replace(temporary, RecordPath, null);
            }
            else
            {
                File.Move(temporary, RecordPath);
            }
        }
        finally
        {
            // Removes the temporary file when writing, replacing or moving failed before it was
            // consumed.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Returns the text of exactly one child with this name; a missing or repeated field throws,
    /// e.g. two Name elements in one Module.
    /// </summary>
    static string Value(XElement node, string name)
    {
        string? value = null;

        foreach (XElement child in node.Elements(name))
        {
            if (value is not null)
            {
                throw new InvalidDataException("Duplicate module failure field.");
            }

            value = child.Value;
        }

        return value ?? throw new InvalidDataException("Missing module failure field: " + name);
    }

    /// <summary>
    /// Accepts 1 to 64 ASCII letters and digits, so "ForestRenewal" passes while "Forest-Renewal"
    /// or an empty name fails.
    /// </summary>
    static bool ValidName(string value)
    {
        if (value.Length == 0 || value.Length > MaximumModules)
        {
            return false;
        }

        foreach (char character in value)
        {
            if (character is not (>= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Keeps at most maximum characters and replaces any character XML cannot hold with '?'; e.g.
    /// "a", U+0001, "bc" with maximum 3 becomes "a?b".
    /// </summary>
    static string Bounded(string value, int maximum)
    {
        var bounded = new StringBuilder(Math.Min(value.Length, maximum));

        for (int index = 0; index < value.Length && index < maximum; index++)
        {
            bounded.Append(XmlConvert.IsXmlChar(value[index]) ? value[index] : '?');
        }

        return bounded.ToString();
    }

    /// <summary>
    /// Clears the static session only if it is this one, and releases the lock; the lock file
    /// itself stays on disk.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (ReferenceEquals(_current, this))
            {
                _current = null;
            }

            _guard?.Dispose();
            _guard = null;
        }
    }

    /// <summary>
    /// Plain holder whose fields map one to one onto the Module child elements.
    /// </summary>
    sealed class Failure
    {
        internal string Name = "", Utc = "", Operation = "", Type = "", Message = "", Stack = "",
            BackupRecord = "", BackupArchive = "";
    }
}
