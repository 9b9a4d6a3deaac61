/*
 * Keeps the resource deposits discovered in one world and saves them to a per-world binary file.
 * Deposits sit in one list in discovery order, and every kind except Flametal pillars is also
 * indexed by floored X/Z grid cell, so proximity lookups only scan nearby cells. Observe, Retire
 * and the internal pillar and skull methods change deposits and raise a revision counter once for
 * each change. Load replaces the whole state from a checksummed file of format versions 1 to 6,
 * while SaveIfDue and Save write a Snapshot only when the revision differs from the last one known
 * to be saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Scheduling;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap {
    public sealed class SharedMapResourceStore {
        /// <summary>
        /// Format marker written as the first four bytes and required by Load.
        /// </summary>
        const uint Magic = 0x44524B48;
        /// <summary>
        /// Caps both new discoveries and the record count accepted by Load.
        /// </summary>
        public const int MaximumDeposits = 65536;
        readonly List<ResourceDeposit> _deposits = new List<ResourceDeposit>();
        /// <summary>
        /// Non-pillar deposits bucketed by (floor(X), floor(Z)); the scan in Find depends on this
        /// one-unit cell size.
        /// </summary>
        readonly Dictionary<(int X, int Z), List<ResourceDeposit>> _cells =
            new Dictionary<(int X, int Z), List<ResourceDeposit>>();
        /// <summary>
        /// Pillars live only here and in _deposits, never in _cells, so Find, Observe and Retire
        /// cannot reach them.
        /// </summary>
        readonly List<ResourceDeposit> _pillars = new List<ResourceDeposit>();
        readonly long _world;
        /// <summary>
        /// _revision rises on every change; _savedRevision is the revision last known to be
        /// written, and the two being equal means there is nothing to save.
        /// </summary>
        long _revision, _savedRevision;
        SnapshotFile _snapshotFile;
        readonly ScheduleToken _nextSave = new ScheduleToken();
        public string FilePath { get; }
        public long Revision => _revision;
        public IReadOnlyList<ResourceDeposit> Deposits => _deposits;
        internal IReadOnlyList<ResourceDeposit> Pillars => _pillars;

        public SharedMapResourceStore(string directory, long world) {
            _world = world;
            // The world id becomes 16 upper-case hex digits with invariant culture, so world 255
            // maps to "world-00000000000000FF.resources" regardless of locale.
            FilePath = Path.Combine(directory, "world-" +
                world.ToString("X16", CultureInfo.InvariantCulture) + ".resources");
        }
        void Add(ResourceDeposit deposit) {
            _deposits.Add(deposit);
            if (deposit.Kind == ResourceKind.FlametalPillar) { _pillars.Add(deposit); return; }
            // Floor rather than truncation, so X = -0.3 falls in cell -1, not 0, matching the
            // cells Find computes.
            var key = (
                (int)Math.Floor(deposit.X),
                (int)Math.Floor(deposit.Z));
            if (!_cells.TryGetValue(key, out var cell))
                _cells.Add(key, cell = new List<ResourceDeposit>());
            cell.Add(deposit);
        }
        /// <summary>
        /// Returns the one deposit of this kind within 0.5 units in 3D, or null; if two or more
        /// qualify, it sets ambiguous and returns null instead of picking one. An invalid position
        /// returns null with ambiguous left false.
        /// </summary>
        public ResourceDeposit Find(ResourceKind kind, float x, float y, float z, out bool ambiguous) {
            ambiguous = false;
            ResourceDeposit match = null;
            if (!ValidPosition(x, y, z)) return null;
            int baseX = (int)Math.Floor(x), baseZ = (int)Math.Floor(z);
            // The match radius of 0.5 is under one cell, so the 3x3 block of cells around the
            // point covers every possible match.
            for (int cx = baseX - 1; cx <= baseX + 1; cx++)
                for (int cz = baseZ - 1; cz <= baseZ + 1; cz++) {
                    if (!_cells.TryGetValue((cx, cz), out var cell)) continue;
                    foreach (var d in cell) {
                        double dx = (double)d.X - x, dy = (double)d.Y - y, dz = (double)d.Z - z;
                        // 0.25 is the squared radius, which avoids a square root; the differences
                        // are taken in double.
                        if (d.Kind != kind || dx * dx + dy * dy + dz * dz > 0.25d) continue;
                        if (match != null) { ambiguous = true; return null; }
                        match = d;
                    }
                }
            return match;
        }
        /// <summary>
        /// Validates the observation, finds or creates the deposit, applies each reported fact,
        /// then reconciles depletion with progress. It returns null when the observation is ignored
        /// and throws when an argument is malformed.
        /// </summary>
        public ResourceDeposit Observe(ResourceKind kind, float x, float y, float z,
            bool? depleted, bool allowNew, MiningProgress? progress = null,
            bool silverDiscovered = false, int? sapPercent = null) {
            // Pillars must go through AddPillar; undefined kinds and bad positions are ignored
            // rather than thrown.
            if (kind == ResourceKind.FlametalPillar ||
                !Enum.IsDefined(typeof(ResourceKind), kind) || !ValidPosition(x, y, z)) return null;
            // Progress is accepted only for kinds that track it, with 1 to 8192 total sections,
            // remaining within 0..total, and zero remaining exactly when a reported depleted flag
            // is true.
            if (progress.HasValue && (!SharedMapResourceHealth.TracksProgress(kind) ||
                progress.Value.TotalSections < 1 || progress.Value.TotalSections > 8192 ||
                progress.Value.RemainingSections < 0 ||
                progress.Value.RemainingSections > progress.Value.TotalSections ||
                (depleted.HasValue && depleted.Value != (progress.Value.RemainingSections == 0))))
                throw new ArgumentException("Invalid observed resource progress.", nameof(progress));
            if (sapPercent.HasValue && (kind != ResourceKind.AncientRoot ||
                sapPercent.Value < 0 || sapPercent.Value > 100))
                throw new ArgumentException("Invalid observed root sap percentage.", nameof(sapPercent));
            var existing = Find(kind, x, y, z, out bool ambiguous);
            // A Silver deposit is only tracked once discovered, either by this call or by earlier
            // evidence on the existing deposit; an ambiguous position is never updated.
            if (ambiguous || (kind == ResourceKind.Silver && !silverDiscovered &&
                existing?.SilverDiscovered != true)) return null;
            if (existing == null) {
                // A new deposit needs allowNew and an explicit depleted == false; a null or true
                // flag never creates one.
                if (!allowNew || depleted != false) return null;
                if (_deposits.Count >= MaximumDeposits)
                    throw new InvalidOperationException(
                        "Resource discovery storage limit exceeded; existing discoveries were retained.");
                // Identities run 1, 2, 3... in list order, which Load checks as id == index + 1.
                existing = new ResourceDeposit(_deposits.Count + 1, kind, x, y, z, false, null);
                Add(existing); _revision++;
            } else if (depleted.HasValue && existing.Depleted != depleted.Value) {
                existing.Depleted = depleted.Value; _revision++;
            }
            if (kind == ResourceKind.Silver && silverDiscovered && !existing.SilverDiscovered) {
                existing.SilverDiscovered = true; _revision++;
            }
            if (progress.HasValue && (existing.Progress?.TotalSections != progress.Value.TotalSections ||
                existing.Progress?.RemainingSections != progress.Value.RemainingSections)) {
                existing.Progress = progress; _revision++;
            }
            if (sapPercent.HasValue && existing.SapPercent != sapPercent) {
                existing.SapPercent = sapPercent; _revision++;
            }
            // Depleted means zero sections remaining: if a depleted deposit still has progress (3
            // of 10), it becomes (0 of 10).
            if (existing.Depleted && existing.Progress.HasValue && existing.Progress.Value.RemainingSections != 0) {
                existing.Progress = new MiningProgress(0, existing.Progress.Value.TotalSections);
                _revision++;
            }
            // The same rule in reverse: zero sections remaining means depleted. A deposit seen as
            // not depleted drops its stale progress; otherwise the zero progress marks it depleted.
            if (!existing.Depleted && existing.Progress.HasValue && existing.Progress.Value.RemainingSections == 0) {
                if (depleted == false) existing.Progress = null; else existing.Depleted = true;
                _revision++;
            }
            return existing;
        }
        /// <summary>
        /// Unlike Observe, bad input here throws instead of returning null, and no proximity check
        /// against existing pillars is made.
        /// </summary>
        internal ResourceDeposit AddPillar(float x, float y, float z) {
            if (!ValidPosition(x, y, z) || _deposits.Count >= MaximumDeposits)
                throw new InvalidOperationException("Invalid or excess Flametal pillar discovery.");
            var d = new ResourceDeposit(_deposits.Count + 1, ResourceKind.FlametalPillar, x, y, z, false, null); Add(d); _revision++; return d;
        }
        internal void RetirePillar(ResourceDeposit deposit) {
            // Already retired pillars leave the revision unchanged, so repeat calls create no
            // save.
            if (deposit.Depleted) return;
            deposit.Depleted = true; _revision++;
        }
        internal void RecordSkull(ResourceDeposit deposit, SkullBounds bounds) {
            // Bumps the revision even when the bounds are unchanged.
            deposit.Skull = bounds; _revision++;
        }
        /// <summary>
        /// Returns false when nothing unique is found or the deposit is already depleted; an
        /// ambiguous match counts as not found.
        /// </summary>
        public bool Retire(ResourceKind kind, float x, float y, float z) {
            var deposit = Find(kind, x, y, z, out bool ambiguous);
            if (deposit == null || deposit.Depleted) return false;
            deposit.Depleted = true;
            // Remaining drops to zero so the stored state keeps the rule that depleted equals zero
            // sections remaining.
            if (deposit.Progress.HasValue)
                deposit.Progress = new MiningProgress(0,
                    deposit.Progress.Value.TotalSections);
            _revision++; return true;
        }
        /// <summary>
        /// Coordinates must be finite and within 100000 units of the origin on each axis.
        /// </summary>
        static bool ValidPosition(float x, float y, float z) =>
            SharedMapExploration.Finite(x) && SharedMapExploration.Finite(y) && SharedMapExploration.Finite(z) &&
            Math.Abs(x) <= 100000f && Math.Abs(y) <= 100000f && Math.Abs(z) <= 100000f;

        public bool Load() {
            if (!File.Exists(FilePath)) {
                // A lone backup means data existed, so this throws rather than reporting that
                // there is nothing to load.
                if (File.Exists(FilePath + ".bak"))
                    throw new InvalidDataException(
                        "Resource discoveries are missing but their backup exists: " + FilePath);
                return false;
            }
            using (var file = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // The file is at least a 20-byte header plus a 32-byte SHA-256 digest; the
                // maximum, 65536 records of 59 bytes plus those 52 bytes, is 3866676.
                if (file.Length < 52 || file.Length > 3866676)
                    throw new InvalidDataException("Invalid resource discovery file length.");
                using (var reader = new BinaryReader(file)) {
                    // Everything except the last 32 bytes is hashed and compared with those
                    // trailing bytes.
                    var data = reader.ReadBytes((int)file.Length - 32);
                    var digest = reader.ReadBytes(32);
                    using (var sha = SHA256.Create())
                        if (!sha.ComputeHash(data).SequenceEqual(digest))
                            throw new InvalidDataException("Resource discovery checksum mismatch.");
                    using (var body = new BinaryReader(new MemoryStream(data, false))) {
                        uint magic = body.ReadUInt32();
                        int version = body.ReadInt32();
                        long world = body.ReadInt64();
                        if (magic != Magic || version < 1 || version > 6 || world != _world)
                            throw new InvalidDataException("Unsupported resource discovery format or world.");
                        int count = body.ReadInt32();
                        // Record sizes by version: 21 bytes for v1, 29 with progress in v2, 30
                        // with the Silver flag in v3, 34 with sap in v4, and 59 with the skull
                        // state and six bounds in v5 and v6; the body must be exactly size * count
                        // + 20.
                        if (count < 0 || count > MaximumDeposits ||
                            body.BaseStream.Length !=
                            (version == 4 ? 34L : version == 3 ? 30L : version == 2 ? 29L : version == 1 ? 21L : 59L) * count + 20)
                            throw new InvalidDataException("Invalid resource discovery count or length.");
                        var loaded = new List<ResourceDeposit>();
                        for (int i = 0; i < count; i++) {
                            int id = body.ReadInt32();
                            int kind = body.ReadInt32();
                            float x = body.ReadSingle(), y = body.ReadSingle(), z = body.ReadSingle();
                            byte depleted = body.ReadByte();
                            // Fields absent from older versions take the same "none" values that
                            // Snapshot writes: remaining -1, total 0, no Silver flag, sap -1.
                            int remaining = version >= 2 ? body.ReadInt32() : -1;
                            int total = version >= 2 ? body.ReadInt32() : 0;
                            byte silver = version >= 3 ? body.ReadByte() : (byte)0;
                            int sap = version >= 4 ? body.ReadInt32() : -1;
                            if (sap < -1 || sap > 100 || (kind != (int)ResourceKind.AncientRoot && sap != -1))
                                throw new InvalidDataException("Invalid root sap percentage.");
                            if (silver > 1 || (kind != (int)ResourceKind.Silver && silver != 0))
                                throw new InvalidDataException("Invalid Silver discovery evidence.");
                            // Pillars are accepted only from version 6, and identities must be
                            // sequential from 1.
                            if ((version < 6 && kind == (int)ResourceKind.FlametalPillar) || id != i + 1 || !Enum.IsDefined(typeof(ResourceKind), kind) ||
                                !ValidPosition(x, y, z) || depleted > 1)
                                throw new InvalidDataException("Invalid resource discovery record.");
                            // Remaining -1 with total 0 means no progress; anything else must pass
                            // the same checks Observe applies.
                            if (remaining != -1 || total != 0) {
                                if (!SharedMapResourceHealth.TracksProgress((ResourceKind)kind) ||
                                    total < 1 || total > 8192 || remaining < 0 || remaining > total ||
                                    ((depleted != 0) != (remaining == 0)))
                                    throw new InvalidDataException("Invalid resource discovery progress.");
                            }
                            var d = new ResourceDeposit(id, (ResourceKind)kind, x, y, z, depleted != 0,
                                total > 0 ? new MiningProgress(remaining, total) : (MiningProgress?)null,
                                silver != 0, sap >= 0 ? sap : (int?)null);
                            if (version >= 5) {
                                // The skull state byte and six floats are always present from v5;
                                // bounds are kept only for Black Marble with state 1 and valid
                                // bounds.
                                byte skullState = body.ReadByte();
                                var bounds = new SkullBounds(body.ReadSingle(), body.ReadSingle(), body.ReadSingle(),
                                    body.ReadSingle(), body.ReadSingle(), body.ReadSingle());
                                if (skullState > 1 || (skullState == 1 && (d.Kind != ResourceKind.BlackMarble || !bounds.Valid)))
                                    throw new InvalidDataException("Invalid skull placement.");
                                if (skullState == 1) d.Skull = bounds;
                            }
                            loaded.Add(d);
                        }
                        // Current state is replaced only after every record has parsed, so a throw
                        // anywhere above leaves the store as it was.
                        _deposits.Clear();
                        _cells.Clear();
                        _pillars.Clear();
                        foreach (var deposit in loaded) Add(deposit);
                        // Loaded data counts as saved, so nothing is written until the next
                        // change.
                        _revision = _savedRevision = 0;
                        return true;
                    }
                }
            }
        }
        /// <summary>
        /// Created on first use for the store's file path.
        /// </summary>
        SnapshotFile Persistence => _snapshotFile ?? (_snapshotFile =
            new SnapshotFile(FilePath, null));
        /// <summary>
        /// True when no change is unsaved and no write is still pending.
        /// </summary>
        internal bool Clean => _revision == _savedRevision && _snapshotFile?.Pending != true;
        internal SnapshotPreparation Preparation { get; set; }
        /// <summary>
        /// Collects any finished write first, then queues at most one new write when it is due and
        /// changes are unsaved. It returns whether a write finished during this call.
        /// </summary>
        public bool SaveIfDue(float now, float interval) {
            bool completed = Persistence.Poll(false);
            if (completed) _savedRevision = Persistence.CompletedGeneration;
            // A write still in progress blocks queuing another.
            if (Persistence.Pending) return completed;
            // Without a Preparation, a zero or negative interval makes every call due; otherwise
            // the Preparation decides.
            bool due = Preparation == null
                ? interval <= 0f || _nextSave.Ready(now)
                : Preparation.Ready(_nextSave, now, interval, _revision != _savedRevision);
            if (!due) return completed;
            // The next save is pushed back even when nothing is unsaved.
            _nextSave.Postpone(now, interval);
            if (_revision != _savedRevision)
                SnapshotPreparation.Queue(Preparation, now, Persistence, Snapshot, _revision);
            return completed;
        }
        public bool Save() {
            bool completed = Persistence.Poll(true);
            if (completed) _savedRevision = Persistence.CompletedGeneration;
            if (_revision == _savedRevision) return completed;
            // The revision is captured before writing so it becomes the saved revision once Write
            // returns.
            long saving = _revision;
            Persistence.Write(Snapshot());
            _savedRevision = saving;
            return true;
        }
        /// <summary>
        /// Builds the file body, choosing the lowest version that can hold the data: 6 when pillars
        /// exist, 5 for skull bounds or any SoftTissue deposit, 4 for Ancient Roots, otherwise 3.
        /// </summary>
        byte[] Snapshot() {
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
                    bool hasRoots = _deposits.Any(d => d.Kind == ResourceKind.AncientRoot);
                    bool pillars = _pillars.Count > 0;
                    bool skulls = pillars || _deposits.Any(d => d.Skull.HasValue || d.Kind == ResourceKind.SoftTissue);
                    writer.Write(Magic);
                    writer.Write(pillars ? 6 : skulls ? 5 : hasRoots ? 4 : 3);
                    writer.Write(_world);
                    writer.Write(_deposits.Count);
                    foreach (var d in _deposits) {
                        writer.Write(d.Identity);
                        writer.Write((int)d.Kind);
                        writer.Write(d.X);
                        writer.Write(d.Y);
                        writer.Write(d.Z);
                        // Booleans are written as one byte, matching the byte reads and 0/1 checks
                        // in Load.
                        writer.Write(d.Depleted);
                        writer.Write(d.Progress?.RemainingSections ?? -1);
                        writer.Write(d.Progress?.TotalSections ?? 0);
                        writer.Write(d.SilverDiscovered);
                        // Versions 5 and 6 include the sap field, so it is written for skulls even
                        // when no roots exist.
                        if (hasRoots || skulls) writer.Write(d.SapPercent ?? -1);
                        if (skulls) {
                            // Deposits without a skull still write a false flag and default bounds
                            // so every record keeps the fixed 59-byte size Load expects.
                            writer.Write(d.Skull.HasValue);
                            var b = d.Skull.GetValueOrDefault();
                            writer.Write(b.MinX); writer.Write(b.MinY); writer.Write(b.MinZ);
                            writer.Write(b.MaxX); writer.Write(b.MaxY); writer.Write(b.MaxZ);
                        }
                    }
                    return stream.ToArray();
                }
        }
    }
}
