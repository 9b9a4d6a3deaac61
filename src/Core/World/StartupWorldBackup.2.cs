/*
 * Writes a zip backup of a set of source files and directories, checks it, and publishes it by
 * renaming a ".partial" file. Create rejects reparse points and any overlap between the
 * destination and the sources, then takes an inventory. It opens every file with read-only
 * sharing, checks that each still matches its inventory entry, and writes the entries plus a
 * metadata entry. It reads the archive back to compare the entry count, the metadata and each
 * file's SHA-256. A second inventory must match the first before beforePublish runs and the rename
 * happens; on any failure the partial file is deleted.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.IO.Compression;
using System.Security.Cryptography;

namespace HeimKit.Core.World
{
    internal static class StartupWorldBackup
    {
        /// <summary>
        /// Counts directory records as well as files.
        /// </summary>
        internal const int MaximumFiles = 100_000;

        internal static string Create(
            string destination,
            IReadOnlyList<Source> sources,
            string metadata,
            string? archiveName = null,
            Action<string>? beforePublish = null
        )
        {
            // Made absolute before the overlap and path checks.
            destination = Path.GetFullPath(destination);
            ValidatePath(destination);
            foreach (Source source in sources)
            {
                ValidatePath(source.Path);
                // Fails if a source is the destination or lies under it, or if the destination
                // lies under a directory source: source /w with destination /w/backups throws.
                if (Within(source.Path, destination)
                    || (source.Directory && Within(destination, source.Path)))
                {
                    throw new IOException(
                        "Backup destination overlaps a source path."
                    );
                }
            }

            var inventory = Inventory(sources);
            // Directories alone are not enough; at least one file is required.
            if (!inventory.Exists(static record => !record.Directory))
            {
                throw new IOException("No world backup files were available.");
            }

            Directory.CreateDirectory(destination);
            // UTC timestamp with seven fractional digits plus a GUID, so default names sort by
            // time and do not collide.
            archiveName ??= DateTime.UtcNow.ToString(
                "yyyyMMddTHHmmssfffffffZ",
                CultureInfo.InvariantCulture
            ) + "-" + Guid.NewGuid().ToString("N") + ".zip";

            // The name must be a bare file name ending in ".zip", so the archive cannot be placed
            // outside the destination.
            if (Path.GetFileName(archiveName) != archiveName
                || archiveName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                || !archiveName.EndsWith(".zip", StringComparison.Ordinal))
            {
                throw new IOException("Invalid world backup archive filename.");
            }

            var path = Path.Combine(destination, archiveName);
            if (File.Exists(path))
            {
                throw new IOException(
                    "A completed world backup must not be overwritten."
                );
            }

            string partial = path + ".partial";
            var locked = new List<FileStream>();
            var inputs = new List<Record>();
            bool published = false;
            try
            {
                // Read sharing blocks writers while the stream is held. The length and time check
                // after opening catches changes made between the inventory and the lock.
                foreach (var record in inventory)
                {
                    if (record.Directory) continue;
                    var stream = new FileStream(
                        record.Path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read
                    );
                    locked.Add(stream);
                    inputs.Add(record);
                    if (stream.Length != record.Length
                        || File.GetLastWriteTimeUtc(record.Path).Ticks != record.Modified)
                    {
                        throw new IOException(
                            "A backup source changed before it could be locked."
                        );
                    }
                }

                // CreateNew fails if a partial file of the same name already exists rather than
                // reusing it.
                using (var output = new FileStream(
                    partial,
                    FileMode.CreateNew,
                    FileAccess.ReadWrite,
                    FileShare.None
                ))
                {
                    // leaveOpen keeps the output stream usable, so the archive can be read back
                    // below.
                    using (var zip = new ZipArchive(
                        output,
                        ZipArchiveMode.Create,
                        leaveOpen: true
                    ))
                    {
                        foreach (var record in inventory)
                        {
                            // Directory entries get a trailing slash; they are counted in the
                            // entry check below.
                            if (record.Directory) zip.CreateEntry(record.Entry + "/");
                        }
                        // locked and inputs are filled together, so index i refers to the same
                        // file in both.
                        for (int i = 0; i < locked.Count; i++)
                        {
                            using Stream entryStream = zip.CreateEntry(
                                inputs[i].Entry,
                                CompressionLevel.Fastest
                            ).Open();
                            locked[i].CopyTo(entryStream);
                        }
                        // UTF-8 without a BOM, so the text read back must equal metadata exactly.
                        using var info = new StreamWriter(
                            zip.CreateEntry("backup-info.txt").Open(),
                            new UTF8Encoding(false)
                        );
                        info.Write(metadata);
                    }

                    // Flushed to disk before verification, so the check reads what was actually
                    // written.
                    output.Flush(flushToDisk: true);
                    output.Position = 0;
                    using (var zip = new ZipArchive(
                        output,
                        ZipArchiveMode.Read,
                        leaveOpen: true
                    ))
                    {
                        // Expected count: every inventory record, directories included, plus the
                        // metadata entry.
                        if (zip.Entries.Count != inventory.Count + 1)
                        {
                            throw new InvalidDataException(
                                "The archive inventory is incomplete."
                            );
                        }
                        using var identity = new StreamReader(
                            (zip.GetEntry("backup-info.txt")
                                ?? throw new InvalidDataException(
                                    "Backup identity is missing."
                                )).Open()
                        );
                        if (identity.ReadToEnd() != metadata)
                        {
                            throw new InvalidDataException(
                                "Backup identity verification failed."
                            );
                        }
                        using var hasher = SHA256.Create();
                        for (int i = 0; i < locked.Count; i++)
                        {
                            var entry = zip.GetEntry(inputs[i].Entry);
                            if (entry == null)
                            {
                                throw new InvalidDataException(
                                    "An archive entry is missing."
                                );
                            }
                            if (entry.Length != locked[i].Length)
                            {
                                throw new InvalidDataException(
                                    "An archive entry has the wrong length."
                                );
                            }
                            // Rewound because copying into the archive left the stream at its end.
                            locked[i].Position = 0;
                            byte[] expected = hasher.ComputeHash(locked[i]);
                            using Stream actual = entry.Open();
                            byte[] observed = hasher.ComputeHash(actual);
                            for (int j = 0; j < expected.Length; j++)
                            {
                                if (expected[j] != observed[j])
                                {
                                    throw new InvalidDataException(
                                        "Archive verification failed."
                                    );
                                }
                            }
                        }
                    }
                }

                // Both inventories are sorted by entry, so they are compared position by position;
                // an added or removed file changes the count.
                var after = Inventory(sources);
                if (after.Count != inventory.Count)
                {
                    throw new IOException(
                        "The backup source inventory changed during capture."
                    );
                }
                for (int i = 0; i < after.Count; i++)
                {
                    if (after[i].Entry != inventory[i].Entry
                        || after[i].Length != inventory[i].Length
                        || after[i].Modified != inventory[i].Modified)
                    {
                        throw new IOException(
                            "A backup source changed during capture."
                        );
                    }
                }

                // The callback sees the partial path before the rename; if it throws, nothing is
                // published and the partial file is deleted.
                beforePublish?.Invoke(partial);
                File.Move(partial, path);
                published = true;
                return path;
            }
            finally
            {
                // Only IO and access errors during cleanup are swallowed, so the original
                // exception still propagates.
                foreach (var stream in locked) stream.Dispose();
                if (!published)
                {
                    try { if (File.Exists(partial)) File.Delete(partial); }
                    catch (Exception error)
                        when (error is IOException or UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Walks each source depth-first with a stack. Missing optional sources are skipped,
        /// missing required ones throw, and a file/directory mismatch with the Source flag throws.
        /// The result is sorted by entry name.
        /// </summary>
        private static List<Record> Inventory(IReadOnlyList<Source> sources)
        {
            var records = new List<Record>();
            // Seeded with the metadata name, so no source can produce an entry that collides with
            // it.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "backup-info.txt",
            };

            foreach (Source source in sources)
            {
                bool fileExists = File.Exists(source.Path);
                bool directoryExists = Directory.Exists(source.Path);
                if (!fileExists && !directoryExists)
                {
                    if (source.Optional) continue;
                    throw new FileNotFoundException(
                        "A required world backup source is missing.",
                        source.Path
                    );
                }
                if (source.Directory != directoryExists)
                {
                    throw new IOException("Unexpected backup source type.");
                }

                var pending = new Stack<string>();
                pending.Push(source.Path);
                while (pending.Count != 0)
                {
                    string current = pending.Pop();
                    ValidatePath(current);
                    // With source.Path /w, current /w/db/a.fwl and Entry "worlds", relative is
                    // "db/a.fwl" and the entry is "worlds/db/a.fwl"; the root itself maps to
                    // Entry.
                    string relative = current == source.Path
                        ? ""
                        : Path.GetRelativePath(source.Path, current)
                            .Replace('\\', '/');
                    string entry = source.Entry
                        + (relative.Length == 0 ? "" : "/" + relative);
                    if (entry.StartsWith("/")
                        || entry.IndexOf(':') >= 0
                        || entry.IndexOf('\\') >= 0)
                    {
                        throw new IOException("Invalid backup archive path.");
                    }
                    // Empty, "." or ".." components are rejected, which also rules out an empty
                    // source Entry and doubled slashes.
                    foreach (string component in entry.Split('/'))
                    {
                        if (component.Length == 0
                            || component == "."
                            || component == "..")
                        {
                            throw new IOException("Invalid backup archive path.");
                        }
                    }
                    // Uniqueness ignores case, even though the final sort is ordinal.
                    if (!names.Add(entry))
                    {
                        throw new IOException("Duplicate backup archive entry.");
                    }

                    bool directory = Directory.Exists(current);
                    var record = new Record
                    {
                        Path = current,
                        Entry = entry,
                        Directory = directory,
                    };
                    // Only files record a length and modification time; they are compared at lock
                    // time and in the second inventory.
                    if (!directory)
                    {
                        FileInfo file = new(current);
                        record.Length = file.Length;
                        record.Modified = file.LastWriteTimeUtc.Ticks;
                    }
                    records.Add(record);
                    if (records.Count > MaximumFiles)
                    {
                        throw new IOException("World backup file-count limit exceeded.");
                    }
                    if (directory)
                    {
                        foreach (string child in Directory.EnumerateFileSystemEntries(
                            current
                        ))
                        {
                            pending.Push(child);
                        }
                    }
                }
            }
            records.Sort(static (a, b) => string.CompareOrdinal(a.Entry, b.Entry));
            return records;
        }

        /// <summary>
        /// Case-insensitive, with trailing separators trimmed; the appended separator stops /w2
        /// from counting as inside /w.
        /// </summary>
        private static bool Within(string path, string root)
        {
            return path.TrimEnd(Path.DirectorySeparatorChar).Equals(
                    root.TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(
                    root.TrimEnd(Path.DirectorySeparatorChar)
                        + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase
                );
        }

        /// <summary>
        /// Checks the path and each of its ancestors up to the root; any existing one marked as a
        /// reparse point throws.
        /// </summary>
        internal static void ValidatePath(string path)
        {
            string? full = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(full))
            {
                if ((File.Exists(full) || Directory.Exists(full))
                    && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException(
                        "Reparse points are not permitted in startup backup paths."
                    );
                }
                full = Path.GetDirectoryName(full);
            }
        }

        /// <summary>
        /// Describes one backup root: its path (made absolute here), the archive entry name it maps
        /// to, whether it must be a directory, and whether it may be absent.
        /// </summary>
        internal readonly struct Source
        {
            internal readonly string Path;
            internal readonly string Entry;
            internal readonly bool Directory;
            internal readonly bool Optional;

            internal Source(
                string path,
                string entry,
                bool directory,
                bool optional = false
            )
            {
                Path = System.IO.Path.GetFullPath(path);
                Entry = entry;
                Directory = directory;
                Optional = optional;
            }
        }

        /// <summary>
        /// Modified holds UTC ticks of the last write time; Length and Modified stay zero for
        /// directories.
        /// </summary>
        private sealed class Record
        {
            internal string Path = "";
            internal string Entry = "";
            internal bool Directory;
            internal long Length;
            internal long Modified;
        }
    }
}
