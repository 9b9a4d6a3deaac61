/*
 * Builds a zip snapshot of world files. It rejects reparse points and overlapping destinations,
 * then inventories the sources sorted by entry name. Every file is opened with read-only sharing
 * to hold off writers, and the archive is written to a .partial file. The archive is read back to
 * check the entry count, the metadata text and each entry's SHA-256 against its locked source.
 * Sources are then inventoried again to confirm nothing changed, and only then is the file renamed
 * to its final name. On any failure the streams are closed and the partial file is deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace HeimKit.Core.World;

/// <summary>Builds one locked, fully read-back world snapshot archive.</summary>
internal static class StartupWorldBackup
{
    /// <summary>
    /// Counts directories as well as files, because both become inventory records.
    /// </summary>
    internal const int MaximumFiles = 100_000;

    internal readonly struct Source
    {
        /// <summary>
        /// Path is stored as a full path, so the overlap and prefix checks compare absolute paths.
        /// </summary>
        internal readonly string Path, Entry;
        internal readonly bool Directory, Optional;
        internal Source(string path, string entry, bool directory, bool optional = false)
        { Path = System.IO.Path.GetFullPath(path); Entry = entry; Directory = directory; Optional = optional; }
    }

    /// <summary>Writes a .partial archive, publishes it only after read-back verification, and returns the archive path.</summary>
    internal static string Create(string destination, IReadOnlyList<Source> sources, string metadata,
        string archiveName = null, Action<string> beforePublish = null)
    {
        destination = System.IO.Path.GetFullPath(destination);
        ValidatePath(destination);
        foreach (var source in sources)
        {
            ValidatePath(source.Path);
            // Rejects a source inside the destination, and also a destination inside a directory
            // source, so the archive can never capture itself.
            if (Within(source.Path, destination) || (source.Directory && Within(destination, source.Path)))
                throw new IOException("Backup destination overlaps a source path.");
        }
        var inventory = Inventory(sources);
        // Requires at least one file; directories alone do not make a backup.
        if (!inventory.Exists(static record => !record.Directory)) throw new IOException("No world backup files were available.");
        Directory.CreateDirectory(destination);
        archiveName ??= DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffffZ", CultureInfo.InvariantCulture) + "-" +
            Guid.NewGuid().ToString("N") + ".zip";
        // Rejects any name with directory parts or separators, so the archive always lands
        // directly in the destination.
        if (Path.GetFileName(archiveName) != archiveName || archiveName.IndexOfAny(['/', '\\', ':']) >= 0 ||
            !archiveName.EndsWith(".zip", StringComparison.Ordinal)) throw new IOException("Invalid world backup archive filename.");
        var path = Path.Combine(destination, archiveName);
        if (File.Exists(path)) throw new IOException("A completed world backup must not be overwritten.");
        var partial = path + ".partial";

        var streams = new List<FileStream>();
        var locked = new List<Record>();
        var publish = false;
        try
        {
            // Hold a read lock from enumeration until verification is complete,
            // then require the published inventory to match that exact snapshot.
            foreach (var record in inventory)
            {
                if (record.Directory) continue;
                // FileShare.Read lets other readers in but blocks writers until these streams are
                // disposed in the finally block.
                var stream = new FileStream(record.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                streams.Add(stream); locked.Add(record);
                // Compares against the enumeration snapshot, so a change between inventory and
                // locking aborts the backup.
                if (stream.Length != record.Length || File.GetLastWriteTimeUtc(record.Path).Ticks != record.Modified)
                    throw new IOException("A backup source changed before it could be locked.");
            }
            using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                // leaveOpen is true, so disposing the archive writes its directory while the file
                // stays open for read-back.
                using (var zip = new ZipArchive(file, ZipArchiveMode.Create, true))
                {
                    // Directories become entries with a trailing slash, so empty directories
                    // survive in the archive.
                    foreach (var record in inventory) if (record.Directory) zip.CreateEntry(record.Entry + "/");
                    for (var i = 0; i < streams.Count; i++)
                    {
                        using var part = zip.CreateEntry(locked[i].Entry, CompressionLevel.Fastest).Open();
                        streams[i].CopyTo(part);
                    }
                    using var meta = new StreamWriter(zip.CreateEntry("backup-info.txt").Open(), new UTF8Encoding(false));
                    meta.Write(metadata);
                }
                file.Flush(true); file.Position = 0L;
                using var verifyZip = new ZipArchive(file, ZipArchiveMode.Read, true);
                // The expected count is every inventory record, files and directories, plus the
                // one metadata entry.
                if (verifyZip.Entries.Count != inventory.Count + 1) throw new InvalidDataException("The archive inventory is incomplete.");
                using (var identity = new StreamReader((verifyZip.GetEntry("backup-info.txt") ?? throw new InvalidDataException("Backup identity is missing.")).Open()))
                    if (identity.ReadToEnd() != metadata) throw new InvalidDataException("Backup identity verification failed.");
                // One hash object serves every comparison; ComputeHash starts fresh on each call.
                using var hash = SHA256.Create();
                for (var i = 0; i < streams.Count; i++)
                {
                    var entry = verifyZip.GetEntry(locked[i].Entry) ?? throw new InvalidDataException("An archive entry is missing.");
                    if (entry.Length != streams[i].Length) throw new InvalidDataException("An archive entry has the wrong length.");
                    // The copy left each source stream at its end, so it is rewound before
                    // hashing.
                    streams[i].Position = 0L;
                    var expected = hash.ComputeHash(streams[i]);
                    using var actual = entry.Open();
                    if (!hash.ComputeHash(actual).AsSpan().SequenceEqual(expected))
                        throw new InvalidDataException("Archive verification failed.");
                }
                // The second inventory is sorted the same way, so the lists compare index by
                // index.
                var final = Inventory(sources);
                if (final.Count != inventory.Count) throw new IOException("The backup source inventory changed during capture.");
                for (var i = 0; i < final.Count; i++)
                    if (final[i].Entry != inventory[i].Entry || final[i].Length != inventory[i].Length ||
                        final[i].Modified != inventory[i].Modified)
                        throw new IOException("A backup source changed during capture.");
            }
            // Runs against the verified partial file before it is renamed.
            beforePublish?.Invoke(partial);
            File.Move(partial, path); publish = true;
            return path;
        }
        finally
        {
            foreach (var stream in streams) stream.Dispose();
            // Cleanup ignores only IO and access errors, so the original exception still
            // propagates.
            if (!publish) { try { if (File.Exists(partial)) File.Delete(partial); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
        }
    }

    /// <summary>
    /// Modified holds last-write time in UTC ticks; Length and Modified stay zero for directories.
    /// </summary>
    private sealed class Record { internal long Length, Modified; internal bool Directory; internal string Path = "", Entry = ""; }

    /// <summary>
    /// Walks each source depth-first with an explicit stack and builds entry names from the
    /// source's Entry plus a forward-slash relative path. For example, entry "worlds" with file
    /// a\b.db below the source path gives "worlds/a/b.db". Empty, "." and ".." segments, colons and
    /// backslashes are rejected. Duplicates are caught case-insensitively, with backup-info.txt
    /// reserved for metadata. Missing optional sources are skipped, and the result is sorted
    /// ordinally by entry.
    /// </summary>
    private static List<Record> Inventory(IReadOnlyList<Source> sources)
    {
        var records = new List<Record>();
        var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "backup-info.txt" };
        foreach (var source in sources)
        {
            var sourceExists = File.Exists(source.Path) || Directory.Exists(source.Path);
            if (!sourceExists) { if (!source.Optional) throw new FileNotFoundException("A required world backup source is missing.", source.Path); continue; }
            if (source.Directory != Directory.Exists(source.Path)) throw new IOException("Unexpected backup source type.");
            var pending = new Stack<string>();
            pending.Push(source.Path);
            while (pending.Count > 0)
            {
                var path = pending.Pop();
                ValidatePath(path);
                var relative = path == source.Path ? "" : Path.GetRelativePath(source.Path, path).Replace('\\', '/');
                var entry = source.Entry + (relative.Length == 0 ? "" : "/" + relative);
                if (entry.StartsWith("/") || entry.IndexOf(':') >= 0 || entry.IndexOf('\\') >= 0)
                    throw new IOException("Invalid backup archive path.");
                foreach (var part in entry.Split('/')) if (part.Length == 0 || part == "." || part == "..") throw new IOException("Invalid backup archive path.");
                if (!entries.Add(entry)) throw new IOException("Duplicate backup archive entry.");
                var directory = Directory.Exists(path);
                var record = new Record { Path = path, Entry = entry, Directory = directory };
                if (!directory) { var info = new FileInfo(path); record.Length = info.Length; record.Modified = info.LastWriteTimeUtc.Ticks; }
                records.Add(record);
                if (records.Count > MaximumFiles) throw new IOException("World backup file-count limit exceeded.");
                if (directory) foreach (var child in Directory.EnumerateFileSystemEntries(path)) pending.Push(child);
            }
        }
        records.Sort((a, b) => string.CompareOrdinal(a.Entry, b.Entry));
        return records;
    }

    /// <summary>
    /// Case-insensitive; true when the two paths are equal or path lies under root followed by a
    /// separator. For example, root C:\a does not contain C:\ab.
    /// </summary>
    private static bool Within(string path, string root)
        => string.Equals(path.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ||
           path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks from the full path up through every parent until GetDirectoryName returns null at the
    /// root, and throws if any existing element carries the ReparsePoint attribute.
    /// </summary>
    internal static void ValidatePath(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Reparse points are not permitted in startup backup paths.");
        }
    }
}
