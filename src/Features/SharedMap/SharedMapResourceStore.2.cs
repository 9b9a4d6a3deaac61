/*
 * Keeps a per-world list of discovered resource deposits in memory and persists it to a binary
 * file that ends in a SHA-256 checksum. Each deposit is also indexed by its floored X/Z unit cell,
 * so Find scans only the nine cells around a query point. Observe and Retire look deposits up
 * through Find, edit them in place and increment a revision counter. Save writes only when that
 * counter differs from the value recorded at the last successful save or load, and SaveIfDue
 * throttles Save through a schedule token. Load replaces the in-memory set only after every record
 * in the file has passed validation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using HeimKit.Core.Scheduling;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap
{
    public sealed class SharedMapResourceStore
    {
        /// <summary>
        /// Header marker written first in every file; Load rejects any payload whose first four
        /// bytes differ from it.
        /// </summary>
        private const uint Magic = 0x44524B48;
        /// <summary>
        /// Observe throws rather than grow past this cap, and Load rejects larger counts. It also
        /// sets the largest file length Load accepts.
        /// </summary>
        public const int MaximumDeposits = 65536;
        /// <summary>
        /// Written into every saved file and compared on load, so a file belonging to another world
        /// is refused even if it is renamed.
        /// </summary>
        private readonly long _world;
        private readonly List<ResourceDeposit> _deposits = new List<ResourceDeposit>();
        /// <summary>
        /// Spatial index keyed by floored (X, Z). Each deposit sits in exactly one cell list as the
        /// same object held in _deposits, so in-place edits show through both collections.
        /// </summary>
        private readonly Dictionary<(int, int), List<ResourceDeposit>> _cells = new Dictionary<(int, int), List<ResourceDeposit>>();
        private readonly ScheduleToken _nextSave = new ScheduleToken();
        /// <summary>
        /// _revision counts in-memory changes, and _savedRevision holds its value at the last
        /// successful save or load. When they are equal there is nothing to write.
        /// </summary>
        private long _revision, _savedRevision;
        public string FilePath { get; }
        public long Revision => _revision;
        public IReadOnlyList<ResourceDeposit> Deposits => _deposits;

        public SharedMapResourceStore(string directory, long world)
        {
            _world = world;
            // Example: world 255 gives "world-00000000000000FF.resources". InvariantCulture and
            // the fixed 16-digit width keep the name stable across locales.
            FilePath = Path.Combine(directory,
                "world-" + world.ToString("X16", CultureInfo.InvariantCulture) + ".resources");
        }

        /// <summary>
        /// Adds to the list and the cell index together. Load clears both before re-adding so they
        /// stay in step. Example: X=-0.2, Z=3.9 goes to cell (-1, 3), because Floor rounds toward
        /// negative infinity.
        /// </summary>
        private void Add(ResourceDeposit deposit)
        {
            _deposits.Add(deposit);
            var key = ((int)Math.Floor(deposit.X), (int)Math.Floor(deposit.Z));
            if (!_cells.TryGetValue(key, out var cell))
                _cells.Add(key, cell = new List<ResourceDeposit>());
            cell.Add(deposit);
        }

        /// <summary>
        /// Returns the one same-kind deposit within 0.5 units in 3D (squared distance 0.25), or
        /// null. Cells are one unit wide and the radius is half a unit, so any match lies in the
        /// floored cell or a neighbour, and a 3x3 scan suffices. When two deposits qualify,
        /// ambiguous is set and null is returned, so callers can tell "none" from "too many".
        /// </summary>
        public ResourceDeposit Find(ResourceKind kind, float x, float y, float z,
            out bool ambiguous)
        {
            ambiguous = false;
            ResourceDeposit match = null;
            if (!ValidPosition(x, y, z))
                return null;
            // Example: x=10.3, z=-4.6 gives px=10 and pz=-5, so cells X 9..11 and Z -6..-4 are
            // scanned.
            int px = (int)Math.Floor(x), pz = (int)Math.Floor(z);
            for (int cellX = px - 1; cellX <= px + 1; cellX++)
                for (int cellZ = pz - 1; cellZ <= pz + 1; cellZ++)
                {
                    if (!_cells.TryGetValue((cellX, cellZ), out var cell))
                        continue;
                    foreach (var stored in cell)
                    {
                        double dx = stored.X - x, dy = stored.Y - y, dz = stored.Z - z;
                        // Compares squared distances, so no square root is needed. A deposit 0.4
                        // away gives 0.16, which is at most 0.25 and matches.
                        if (stored.Kind != kind || dx * dx + dy * dy + dz * dz > 0.25)
                            continue;
                        if (match != null)
                        {
                            ambiguous = true;
                            return null;
                        }
                        match = stored;
                    }
                }
            return match;
        }

        /// <summary>
        /// Applies one observation and returns the matching or newly created deposit, or null when
        /// nothing should be tracked. A null depleted means "unknown" and leaves the stored state
        /// alone. Each field change increments _revision, so one call can raise it several times;
        /// Save cares only that it differs from _savedRevision.
        /// </summary>
        public ResourceDeposit Observe(ResourceKind kind, float x, float y, float z,
            bool? depleted, bool allowNew, MiningProgress? progress = null,
            bool silverDiscovered = false)
        {
            if (!Enum.IsDefined(typeof(ResourceKind), kind) || !ValidPosition(x, y, z))
                return null;
            // Progress is allowed only for Obsidian and Silver, with 1..8192 total sections and
            // 0..total remaining. If depleted is given, it must equal remaining == 0. These are
            // the same rules Load enforces, so saved state always reloads. Breaking them throws,
            // whereas a bad kind or position returns null.
            if (progress.HasValue && ((kind != ResourceKind.Obsidian &&
                kind != ResourceKind.Silver) ||
                progress.Value.TotalSections < 1 || progress.Value.TotalSections > 8192 ||
                progress.Value.RemainingSections < 0 ||
                progress.Value.RemainingSections > progress.Value.TotalSections ||
                (depleted.HasValue && depleted.Value !=
                    (progress.Value.RemainingSections == 0))))
                throw new ArgumentException("Invalid observed resource progress.", nameof(progress));
            var deposit = Find(kind, x, y, z, out bool ambiguous);
            // Silver is tracked only with discovery evidence, either passed now or already stored
            // on the match. An ambiguous position yields null for every kind.
            if (ambiguous || (kind == ResourceKind.Silver && !silverDiscovered &&
                deposit?.SilverDiscovered != true))
                return null;
            if (deposit == null)
            {
                // Creating a deposit needs allowNew and an explicit depleted == false. An unknown
                // (null) or depleted observation never adds one.
                if (!allowNew || depleted != false)
                    return null;
                if (_deposits.Count >= MaximumDeposits)
                    throw new InvalidOperationException(
                        "Resource discovery storage limit exceeded; existing discoveries were retained.");
                // Identity is the 1-based position in _deposits, and Load requires identity ==
                // index + 1, so deposits may only be appended. The new deposit starts with no
                // progress and no Silver flag; the steps below apply them.
                deposit = new ResourceDeposit(_deposits.Count + 1, kind, x, y, z, false, null, false);
                Add(deposit);
                _revision++;
            }
            else if (depleted.HasValue && deposit.Depleted != depleted.Value)
            {
                deposit.Depleted = depleted.Value;
                // A previously depleted deposit holds zero remaining sections. Keeping that on an
                // undepleted deposit would give a combination Load rejects.
                if (!depleted.Value && !progress.HasValue)
                    deposit.Progress = null;
                _revision++;
            }
            if (kind == ResourceKind.Silver && silverDiscovered && !deposit.SilverDiscovered)
            {
                deposit.SilverDiscovered = true;
                _revision++;
            }
            if (progress.HasValue &&
                (!deposit.Progress.HasValue || deposit.Progress.Value.TotalSections !=
                    progress.Value.TotalSections ||
                 deposit.Progress.Value.RemainingSections != progress.Value.RemainingSections))
            {
                deposit.Progress = progress;
                _revision++;
            }
            // Keeps Load's rule that a depleted deposit with progress has zero remaining. Example:
            // already depleted, depleted null, progress 3/8 is stored and then becomes 0/8.
            if (deposit.Depleted && deposit.Progress.HasValue &&
                deposit.Progress.Value.RemainingSections != 0)
            {
                deposit.Progress = new MiningProgress(0, deposit.Progress.Value.TotalSections);
                _revision++;
            }
            return deposit;
        }

        /// <summary>
        /// Returns false, leaving _revision unchanged, when there is no unique match or the deposit
        /// is already depleted. Otherwise it marks the deposit depleted and zeroes its remaining
        /// sections while keeping the total. An ambiguous position finds nothing, so close
        /// same-kind pairs are never retired.
        /// </summary>
        public bool Retire(ResourceKind kind, float x, float y, float z)
        {
            var deposit = Find(kind, x, y, z, out _);
            if (deposit == null || deposit.Depleted)
                return false;
            deposit.Depleted = true;
            if (deposit.Progress.HasValue)
                deposit.Progress = new MiningProgress(0, deposit.Progress.Value.TotalSections);
            _revision++;
            return true;
        }

        /// <summary>
        /// Every axis must pass the Finite check and lie within ±100000. This applies to queries,
        /// new deposits and loaded records alike.
        /// </summary>
        private static bool ValidPosition(float x, float y, float z) =>
            SharedMapExploration.Finite(x) && SharedMapExploration.Finite(y) &&
            SharedMapExploration.Finite(z) && Math.Abs(x) <= 100000f &&
            Math.Abs(y) <= 100000f && Math.Abs(z) <= 100000f;

        /// <summary>
        /// Returns false only when neither the file nor its backup exists; every other problem
        /// throws. If the main file is missing but a .bak exists, the method throws rather than
        /// silently starting empty.
        /// </summary>
        public bool Load()
        {
            if (!File.Exists(FilePath))
            {
                if (File.Exists(FilePath + ".bak"))
                    throw new InvalidDataException(
                        "Resource discoveries are missing but their backup exists: " + FilePath);
                return false;
            }
            using (var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
                FileShare.Read))
            {
                // Example: a 20-byte header plus a 32-byte hash gives 52 for zero records. The
                // largest schema-3 file is 20 + 65536 × 30 + 32 = 1966132 bytes.
                if (stream.Length < 52 || stream.Length > 1966132)
                    throw new InvalidDataException("Invalid resource discovery file length.");
                using (var reader = new BinaryReader(stream))
                {
                    // The last 32 bytes hash everything before them, and the hash is checked
                    // before any field is parsed.
                    var payload = reader.ReadBytes((int)stream.Length - 32);
                    var expected = reader.ReadBytes(32);
                    using (var hasher = SHA256.Create())
                        if (!hasher.ComputeHash(payload).AsSpan().SequenceEqual(expected))
                            throw new InvalidDataException("Resource discovery checksum mismatch.");
                    using (var input = new BinaryReader(new MemoryStream(payload, false)))
                    {
                        var loadedMagic = input.ReadUInt32();
                        int schema = input.ReadInt32();
                        long world = input.ReadInt64();
                        if (loadedMagic != Magic || schema < 1 || schema > 3 || world != _world)
                            throw new InvalidDataException(
                                "Unsupported resource discovery format or world.");
                        int count = input.ReadInt32();
                        // Identity, kind, three floats and a flag byte make 21 bytes. Schema 2
                        // adds two progress ints (29 bytes), and schema 3 adds the Silver byte (30
                        // bytes).
                        int recordBytes = schema >= 3 ? 30 : (schema == 2 ? 29 : 21);
                        // The length must match exactly, so extra or truncated data fails even
                        // when the hash matches.
                        if (count < 0 || count > MaximumDeposits ||
                            input.BaseStream.Length != 20 + (long)count * recordBytes)
                            throw new InvalidDataException(
                                "Invalid resource discovery count or length.");
                        var loaded = new List<ResourceDeposit>();
                        for (int i = 0; i < count; i++)
                        {
                            int identity = input.ReadInt32();
                            int rawKind = input.ReadInt32();
                            float x = input.ReadSingle(), y = input.ReadSingle(),
                                z = input.ReadSingle();
                            byte flag = input.ReadByte();
                            // Absent progress is encoded as remaining -1 and total 0, which is
                            // what Save writes. Schema 1 records get these values by default.
                            int remaining = schema >= 2 ? input.ReadInt32() : -1;
                            int total = schema >= 2 ? input.ReadInt32() : 0;
                            byte silverDiscovered = schema >= 3 ? input.ReadByte() : (byte)0;
                            if (silverDiscovered > 1 ||
                                ((rawKind != (int)ResourceKind.Silver) &&
                                    silverDiscovered != 0))
                                throw new InvalidDataException(
                                    "Invalid Silver discovery evidence.");
                            if (identity != i + 1 || !Enum.IsDefined(typeof(ResourceKind), rawKind) ||
                                !ValidPosition(x, y, z) || flag > 1)
                                throw new InvalidDataException("Invalid resource discovery record.");
                            // Stored progress must also satisfy the depletion rule: the flag is 1
                            // exactly when remaining is 0.
                            if ((remaining != -1 || total != 0) &&
                                ((rawKind != (int)ResourceKind.Obsidian &&
                                  rawKind != (int)ResourceKind.Silver) ||
                                 total < 1 || total > 8192 ||
                                 remaining < 0 || remaining > total ||
                                 (flag != 0) != (remaining == 0)))
                                throw new InvalidDataException("Invalid resource discovery progress.");
                            loaded.Add(new ResourceDeposit(identity, (ResourceKind)rawKind, x, y, z,
                                flag != 0, total > 0 ? (MiningProgress?)new MiningProgress(
                                    remaining, total) : null, silverDiscovered != 0));
                        }
                        // Cleared only after every record has parsed, so an exception above leaves
                        // the previous state intact.
                        _deposits.Clear();
                        _cells.Clear();
                        foreach (var deposit in loaded)
                            Add(deposit);
                        // Freshly loaded data counts as already saved.
                        _revision = _savedRevision = 0;
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// The schedule is postponed before Save runs, so it advances even when nothing is written
        /// or Save throws.
        /// </summary>
        public bool SaveIfDue(float now, float interval)
        {
            if (!_nextSave.Ready(now))
                return false;
            _nextSave.Postpone(now, interval);
            return Save();
        }

        /// <summary>
        /// The payload and its hash go to a uniquely named temporary file, which is flushed to disk
        /// and then swapped in. File.Replace keeps the old file as .bak, and File.Move handles the
        /// first save. _savedRevision advances only after the swap, so a failure leaves the store
        /// dirty.
        /// </summary>
        public bool Save()
        {
            if (_revision == _savedRevision)
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            string temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var memory = new MemoryStream())
                {
                    // leaveOpen keeps the MemoryStream usable, and disposing the writer flushes it
                    // before ToArray runs.
                    using (var writer = new BinaryWriter(memory, System.Text.Encoding.UTF8, true))
                    {
                        writer.Write(Magic);
                        // Always writes schema 3; Write(bool) emits one byte, giving 30-byte
                        // records.
                        writer.Write(3);
                        writer.Write(_world);
                        writer.Write(_deposits.Count);
                        foreach (var deposit in _deposits)
                        {
                            writer.Write(deposit.Identity);
                            writer.Write((int)deposit.Kind);
                            writer.Write(deposit.X);
                            writer.Write(deposit.Y);
                            writer.Write(deposit.Z);
                            writer.Write(deposit.Depleted);
                            writer.Write(deposit.Progress.HasValue
                                ? deposit.Progress.Value.RemainingSections
                                : -1);
                            writer.Write(deposit.Progress.HasValue
                                ? deposit.Progress.Value.TotalSections : 0);
                            writer.Write(deposit.SilverDiscovered);
                        }
                    }
                    var payload = memory.ToArray();
                    using (var hasher = SHA256.Create())
                    {
                        // CreateNew fails rather than overwrite an existing file with the same
                        // name.
                        using (var stream = new FileStream(temporary, FileMode.CreateNew,
                            FileAccess.Write, FileShare.None))
                        {
                            stream.Write(payload, 0, payload.Length);
                            var hash = hasher.ComputeHash(payload);
                            stream.Write(hash, 0, hash.Length);
                            stream.Flush(true);
                        }
                        if (File.Exists(FilePath))
                            File.Replace(temporary, FilePath, FilePath + ".bak");
                        else
                            File.Move(temporary, FilePath);
                    }
                }
                _savedRevision = _revision;
                return true;
            }
            finally
            {
                // Deletes the temporary file when the swap did not consume it, for example after
                // an exception.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }
    }
}
