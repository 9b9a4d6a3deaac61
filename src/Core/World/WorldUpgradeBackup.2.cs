/*
 * Keeps one verified backup archive for each world, save directory, HeimKit version and Valheim
 * version, tracked by an XML record in the backup directory. Ensure holds an exclusive lock file
 * and then does one of three things: returns an existing record whose archive passes checksum and
 * content checks, recovers an interrupted capture whose recorded .partial archive still verifies,
 * or starts a fresh capture through the caller's callback. A fresh capture writes an InProgress
 * record first, stores the archive digest when the callback reports the .partial file, then
 * verifies the final archive and marks the record Complete. Records are replaced atomically
 * through a temporary file.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace HeimKit.Core.World;

internal static class WorldUpgradeBackup {
    internal sealed class Identity {
        internal readonly string WorldUid, SaveDirectory;
        internal readonly string HeimKitVersion, ValheimVersion, AuditedVersion;
        internal Identity(long worldUid, string saveDirectory,
            string heimKitVersion, string valheimVersion, string auditedVersion) {
            // Sixteen uppercase hex digits; for example, uid 255 becomes 00000000000000FF.
            WorldUid = worldUid.ToString("X16", CultureInfo.InvariantCulture);
            // Trailing separators are trimmed so paths with and without a final slash give the
            // same identity.
            SaveDirectory = Path.GetFullPath(saveDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            HeimKitVersion = heimKitVersion; ValheimVersion = valheimVersion;
            AuditedVersion = auditedVersion;
        }
        /// <summary>
        /// SHA-256 hex of the uid, the uppercased directory and both versions, joined with NUL.
        /// Uppercasing keeps the key stable across directory case, matching the case-insensitive
        /// comparison in Read. AuditedVersion is not part of the key but must still match in Read.
        /// </summary>
        internal string Key => Digest(Encoding.UTF8.GetBytes(WorldUid + "\0"
            + SaveDirectory.ToUpperInvariant() + "\0" + HeimKitVersion + "\0" + ValheimVersion));
    }
    internal sealed class Request {
        internal string ArchiveName = "", Metadata = "", Reason = "";
        internal bool Replacing;
        internal Action<string> RecordVerifiedArchive;
    }
    internal sealed class Result { internal string ArchivePath = "", RecordPath = "", CapturedUtc = ""; internal bool Created, Recovered; }
    private sealed class Record {
        internal string State = "", CaptureId = "", StartedUtc = "", ArchiveName = "";
        internal string Checksum = "", SaveDirectory = ""; internal long Length;
    }
    internal static Result Ensure(string directory, Identity identity, Func<Request, string> capture) {
        directory = Path.GetFullPath(directory);
        StartupWorldBackup.ValidatePath(directory);
        Directory.CreateDirectory(directory);
        string recordPath = Path.Combine(directory, "upgrade-" + identity.Key + ".xml");
        StartupWorldBackup.ValidatePath(recordPath);
        string guard = recordPath + ".lock";
        StartupWorldBackup.ValidatePath(guard);
        // FileShare.None makes a second concurrent Ensure for the same identity fail with an
        // IOException instead of waiting. The lock file is not deleted afterwards.
        using (new FileStream(guard, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None)) {
            const int maximumRecordCharacters = 1048576;
            string reason = "No completed world upgrade backup is recorded for this world "
                + "and HeimKit/Valheim version pair.";
            bool replacing = false;

            if (File.Exists(recordPath)) {
                Record existing = null;
                try {
                    existing = Read(recordPath, identity);
                    string existingArchive = Path.Combine(directory, existing.ArchiveName);
                    // Handles a crash after the digest was recorded but before the archive was
                    // renamed. The .partial file must still match the recorded length and hash
                    // before it is moved into place.
                    if (existing.State == "InProgress"
                        && !File.Exists(existingArchive)
                        && File.Exists(existingArchive + ".partial")) {
                        Verify(existingArchive + ".partial", existing, identity);
                        File.Move(existingArchive + ".partial", existingArchive);
                    } else Verify(existingArchive, existing, identity);
                } catch(Exception error)
                    when(error is FileNotFoundException || error is DirectoryNotFoundException
                        || error is InvalidDataException || error is OverflowException
                        || error is XmlException || error is FormatException
                        || error is InvalidOperationException || error is ArgumentException) {
                    existing = null; replacing = true;
                    reason = "The earlier world upgrade backup record or its archive is missing, "
                        + "incomplete or invalid; a replacement checkpoint of the current world is required.";
                }
                if (existing != null) {
                    // An InProgress record whose archive now verifies, whether through the rename
                    // above or because the final file already existed, is promoted to Complete.
                    bool recovered = existing.State == "InProgress";
                    if (recovered) {
                        existing.State = "Complete";
                        Write(recordPath, existing, identity);
                    }
                    return new Result {
                        ArchivePath = Path.Combine(directory, existing.ArchiveName),
                        RecordPath = recordPath, CapturedUtc = existing.StartedUtc,
                        Recovered = recovered,
                    };
                }
            }

            // Length stays 0 and Checksum empty until RecordVerifiedArchive runs.
            Record record = new() {
                State = "InProgress", CaptureId = Guid.NewGuid().ToString("N"),
                StartedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                SaveDirectory = identity.SaveDirectory,
            };
            // The name embeds the identity key and capture id; Read rejects a record whose name
            // differs from this pattern.
            record.ArchiveName = "upgrade-" + identity.Key + "-" + record.CaptureId + ".zip";
            string metadata = Metadata(record, identity);
            if(Encoding.UTF8.GetByteCount(metadata) > maximumRecordCharacters)
                throw new InvalidDataException("World backup identity is oversized.");
            // Writing the InProgress record before capture leaves a trace if the process stops
            // mid-capture.
            Write(recordPath, record, identity);

            string expected = Path.Combine(directory, record.ArchiveName);
            // The callback must return exactly the expected path, compared without case. It must
            // also report the matching .partial file through RecordVerifiedArchive; otherwise
            // Length stays 0 and Verify below throws.
            if (!string.Equals(Path.GetFullPath(capture(new Request {
                ArchiveName = record.ArchiveName, Metadata = metadata,
                Reason = reason, Replacing = replacing,
                RecordVerifiedArchive = delegate(string partial) {
                    if (!string.Equals(Path.GetFullPath(partial), expected + ".partial",
                        StringComparison.OrdinalIgnoreCase))
                        throw new IOException("World backup verification returned an unexpected temporary archive.");
                    RecordArchiveDigest(record, partial);
                    Write(recordPath, record, identity);
                },
            })), expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException("World backup capture returned an unexpected archive path.");
            Verify(expected, record, identity);
            record.State = "Complete"; Write(recordPath, record, identity);
            return new Result {
                ArchivePath = expected, RecordPath = recordPath,
                CapturedUtc = record.StartedUtc, Created = true,
            };
        }
    }

    /// <summary>
    /// This exact text is compared with backup-info.txt inside the archive. The capture id and
    /// start time make an archive from any other capture fail that comparison.
    /// </summary>
    private static string Metadata(Record record, Identity identity) => "HeimKit world upgrade backup\n"
        + "initiated_by=HeimKit\ncapture_id=" + record.CaptureId + "\n"
        + "UTC=" + record.StartedUtc + "\nworld_uid=" + identity.WorldUid + "\n"
        + "world_save_directory=" + record.SaveDirectory + "\n"
        + "heimkit_version=" + identity.HeimKitVersion + "\n"
        + "valheim_version=" + identity.ValheimVersion + "\n"
        + "audited_valheim_version=" + identity.AuditedVersion + "\n";

    private static void Verify(string path, Record record, Identity identity) {
        StartupWorldBackup.ValidatePath(path);
        using FileStream source = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The cheap length comparison runs before the full-file hash; an unset Length or a
        // malformed checksum fails immediately.
        if(record.Length <= 0L || !HexDigest(record.Checksum)
            || source.Length != record.Length || Hash(source) != record.Checksum)
            throw new InvalidDataException("The recorded world upgrade archive has changed.");
        // Hashing read the stream to its end, so it is rewound before zip parsing.
        source.Position = 0L;
        using ZipArchive archive = new(source, ZipArchiveMode.Read, true);
        if(archive.Entries.Count > 100001) throw new InvalidDataException("World backup archive inventory is oversized.");
        ZipArchiveEntry identityEntry = archive.GetEntry("backup-info.txt")
            ?? throw new InvalidDataException("World backup identity is missing.");
        // Length is the entry's declared uncompressed size, checked before the text is read into
        // memory.
        if(identityEntry.Length > 1048576L) throw new InvalidDataException("World backup identity is oversized.");
        using(StreamReader reader = new(identityEntry.Open()))
            if(reader.ReadToEnd() != Metadata(record, identity))
                throw new InvalidDataException("World backup belongs to another capture or version pair.");
        bool hasWorldFile = false;
        // At least one file entry under world/ is required; directory entries ending in a slash do
        // not count.
        foreach(ZipArchiveEntry entry in archive.Entries)
            if(entry.FullName.StartsWith("world/", StringComparison.Ordinal)
                && !entry.FullName.EndsWith("/", StringComparison.Ordinal)) hasWorldFile = true;
        if(!hasWorldFile) throw new InvalidDataException("The recorded archive contains no world save files.");
    }

    private static void RecordArchiveDigest(Record record, string archivePath) {
        using var source = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        record.Length = source.Length; record.Checksum = Hash(source);
    }

    private static Record Read(string path, Identity identity) {
        string value = path;
        // DTD processing is refused, no external resolver is used, and the document is capped at
        // 1048576 characters.
        XmlReaderSettings readerSettings = new() {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
            MaxCharactersInDocument = 1048576L };
        using XmlReader reader = XmlReader.Create(value, readerSettings);
        XElement xml = XElement.Load(reader);
        // Every identity field must equal the current identity; only the save directory is
        // compared without case.
        if(xml.Name != "HeimKitWorldUpgradeBackup" || (string)xml.Attribute("format") != "1"
            || Value(xml, "InitiatedBy") != "HeimKit" || Value(xml, "WorldUid") != identity.WorldUid
            || !string.Equals(Value(xml, "WorldSaveDirectory"), identity.SaveDirectory, StringComparison.OrdinalIgnoreCase)
            || Value(xml, "HeimKitVersion") != identity.HeimKitVersion
            || Value(xml, "ValheimVersion") != identity.ValheimVersion
            || Value(xml, "AuditedValheimVersion") != identity.AuditedVersion)
            throw new InvalidDataException("World upgrade backup record does not match this world and version pair.");
        Record record = new() {
            State = Value(xml, "State"), CaptureId = Value(xml, "CaptureId"),
            StartedUtc = Value(xml, "StartedUtc"), ArchiveName = Value(xml, "ArchiveName"),
            Checksum = Value(xml, "Sha256"), Length = long.Parse(Value(xml, "ArchiveBytes"), CultureInfo.InvariantCulture),
            SaveDirectory = Value(xml, "WorldSaveDirectory"),
        };
        // State must be Complete or InProgress, StartedUtc must parse back as UTC, a Complete
        // record needs a positive length, a positive length needs a 64-character lowercase hex
        // checksum, and a zero length needs an empty checksum.
        if((record.State != "Complete" && record.State != "InProgress")
            || !Guid.TryParseExact(record.CaptureId, "N", out _)
            || record.ArchiveName != "upgrade-" + identity.Key + "-" + record.CaptureId + ".zip"
            || !DateTime.TryParse(record.StartedUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out DateTime started) || started.Kind != DateTimeKind.Utc
            || record.Length < 0L || (record.State == "Complete" && record.Length == 0L)
            || (record.Length > 0L && !HexDigest(record.Checksum))
            || (record.Length == 0L && record.Checksum.Length != 0))
            throw new InvalidDataException("World upgrade backup record is incomplete or malformed.");
        return record;
    }
    /// <summary>
    /// Each field must appear exactly once; a duplicate or missing element throws
    /// InvalidDataException, which Ensure treats as an invalid record.
    /// </summary>
    private static string Value(XElement xml, string name) {
        string value = null;
        foreach(XElement child in xml.Elements(name)) {
            if(value != null) throw new InvalidDataException("Duplicate backup record field.");
            value = child.Value;
        }
        return value ?? throw new InvalidDataException("Missing backup record field: " + name);
    }

    private static void Write(string path, Record record, Identity identity) {
        XElement xml = new("HeimKitWorldUpgradeBackup", new XAttribute("format", "1"),
            new XElement("InitiatedBy", "HeimKit"), new XElement("State", record.State),
            new XElement("CaptureId", record.CaptureId), new XElement("StartedUtc", record.StartedUtc),
            new XElement("WorldUid", identity.WorldUid), new XElement("WorldSaveDirectory", record.SaveDirectory),
            new XElement("HeimKitVersion", identity.HeimKitVersion),
            new XElement("ValheimVersion", identity.ValheimVersion),
            new XElement("AuditedValheimVersion", identity.AuditedVersion),
            new XElement("ArchiveName", record.ArchiveName), new XElement("ArchiveBytes", record.Length.ToString(CultureInfo.InvariantCulture)),
            new XElement("Sha256", record.Checksum));
        // Measured in characters, with 64 extra allowed for the XML declaration.
        if(xml.ToString().Length + 64 > 1048576) throw new InvalidDataException("World backup record is oversized.");
        // The unique temp name together with CreateNew keeps this write from colliding with any
        // other file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using(FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                XmlWriterSettings writerSettings = new() { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false };
                using(XmlWriter writer = XmlWriter.Create(stream, writerSettings)) xml.Save(writer);
                // Checkpoint-only durability before using the record as a recovery guard.
                stream.Flush(true);
            }
            // An existing record is swapped in one step with File.Replace, without keeping a
            // backup copy; otherwise the temp file is moved into place.
            if(File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        } finally {
            // After a successful replace or move the temp file no longer exists; this only removes
            // leftovers from a failed write.
            if(File.Exists(temp)) File.Delete(temp);
        }
    }

    private static string Hash(Stream stream) {
        using SHA256 sha = SHA256.Create();
        return Hex(sha.ComputeHash(stream));
    }

    private static string Digest(byte[] value) {
        using SHA256 sha = SHA256.Create();
        return Hex(sha.ComputeHash(value));
    }
    /// <summary>
    /// Lowercase hex with no separators, 64 characters for a SHA-256 digest.
    /// </summary>
    private static string Hex(byte[] value) =>
        BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
    /// <summary>
    /// Accepts only 64 lowercase hex characters; uppercase digests are rejected, matching what Hex
    /// produces.
    /// </summary>
    private static bool HexDigest(string value) {
        if(value.Length != 64) return false;
        foreach(char c in value) if((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
        return true;
    }
}
