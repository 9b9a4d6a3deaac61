/*
 * Keeps a per-world set of discovered dungeon entrances, each with pickup progress and a visited
 * flag, and persists it to a binary file with a checksum. Discover and its variants gated by
 * radius or exploration add entries. Visit, VisitFromPickups, ShareVisits and Progress only
 * annotate entries that are already discovered. Every mutating method except Load bumps _revision
 * and drops the cached marker list, so Read rebuilds labels lazily and Save writes only when
 * _revision differs from the last saved or loaded value. Load replaces all state at once, and only
 * after the whole file validates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HeimKit.Core.Scheduling;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap {
    public sealed class SharedMapDungeonStore {
        /// <summary>
        /// Written as the first header field; Load requires it before reading the version.
        /// </summary>
        private const uint Magic = 0x47444B48;
        /// <summary>
        /// MaximumDiscoveries caps both the stored entries and any pickup total; Read refuses to
        /// build a marker list above MaximumMarkers.
        /// </summary>
        public const int MaximumDiscoveries = 65536, MaximumMarkers = 4096;
        private readonly long _world;
        /// <summary>
        /// Keyed by marker identity; it is not readonly because Load swaps in a freshly parsed
        /// dictionary.
        /// </summary>
        private Dictionary<string, MapMarker> _discoveries = new Dictionary<string, MapMarker>(StringComparer.Ordinal);
        /// <summary>
        /// A Picked of -1 means the pickup count is unknown, and ProgressLabel then shows the bare
        /// name.
        /// </summary>
        private readonly Dictionary<string, (int Total, int Picked)> _progress = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        private readonly HashSet<string> _visited = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Save compares these two; equal values mean nothing changed since the last Load or
        /// successful Save.
        /// </summary>
        private long _revision, _savedRevision;
        private readonly ScheduleToken _nextSave = new ScheduleToken();
        /// <summary>
        /// Cached labelled list for Read(true); set to null whenever discoveries, progress or
        /// visits change.
        /// </summary>
        private IReadOnlyList<MapMarker> _markers;
        public string FilePath { get; }
        public int Count => _discoveries.Count;
        public SharedMapDungeonStore(string directory, long world) {
            _world = world;
            // The world seed is written as 16 uppercase hex digits, so each world gets its own
            // file; Save creates .tmp and .bak siblings next to it.
            FilePath = Path.Combine(directory, "world-" + world.ToString("X16", CultureInfo.InvariantCulture) + ".entrances");
        }
        public bool Contains(string identity) => _discoveries.ContainsKey(identity);
        public bool Visited(string identity) => _visited.Contains(identity);
        /// <summary>
        /// Returns false for an undiscovered identity or one already visited, leaving the revision
        /// untouched so no save is triggered.
        /// </summary>
        public bool Visit(string identity) {
            if (!_discoveries.ContainsKey(identity) || !_visited.Add(identity)) return false;
            _revision++;
            _markers = null;
            return true;
        }
        /// <summary>
        /// Visits only when the reported counts match the stored progress exactly and at least one
        /// pickup is taken. For example, stored (10, 3) with a report of (10, 3) visits, while (10,
        /// 0) or a stale (9, 3) does not.
        /// </summary>
        public bool VisitFromPickups(string identity, int total, int picked) {
            var progress = ProgressState(identity);
            return total > 0 && picked > 0 && picked <= total && progress.Total == total && progress.Picked == picked && Visit(identity);
        }
        /// <summary>
        /// If any gateway in the list is already visited, every discovered gateway in it is marked
        /// visited. Only newly visited ones are counted, so a list with nothing visited, or one
        /// already fully visited, returns 0.
        /// </summary>
        public int ShareVisits(IReadOnlyList<string> locationGateways) {
            bool hasVisit = false;
            for (int i = 0; i < locationGateways.Count; i++) {
                if (Visited(locationGateways[i])) {
                    hasVisit = true;
                    break;
                }
            }
            if (!hasVisit) return 0;
            int changed = 0;
            for (int i = 0; i < locationGateways.Count; i++) if (Visit(locationGateways[i])) changed++;
            return changed;
        }
        /// <summary>
        /// Unrecorded identities read as total 0 with picked -1, meaning unknown.
        /// </summary>
        public (int Total, int Picked) ProgressState(string identity) => _progress.TryGetValue(identity, out var progress) ? progress : (0, -1);
        /// <summary>
        /// The name must be 1 to 128 UTF-8 bytes so it fits Save's ushort length. X and Z must be
        /// within ±100000, Y strictly under 4000 in magnitude, and all three finite.
        /// </summary>
        private static bool Valid(MapMarker marker) =>
            SharedMapPinRemovals.ValidId(marker.Identity) && marker.Name.Length > 0 && Encoding.UTF8.GetByteCount(marker.Name) <= 128
            && SharedMapExploration.Finite(marker.X) && SharedMapExploration.Finite(marker.Y) && SharedMapExploration.Finite(marker.Z)
            && Math.Abs(marker.X) <= 100000 && Math.Abs(marker.Z) <= 100000 && Math.Abs(marker.Y) < 4000;
        /// <summary>
        /// Invalid markers throw, but a known identity is a quiet no-op; the first marker for an
        /// identity wins and is never replaced.
        /// </summary>
        public bool Discover(MapMarker marker) {
            if (!Valid(marker)) throw new InvalidDataException("Invalid dungeon discovery.");
            if (_discoveries.ContainsKey(marker.Identity)) return false;
            // The limit is checked only for new identities, so re-reporting a known one at the cap
            // still returns false rather than throwing.
            if (Count >= MaximumDiscoveries) throw new InvalidOperationException("Dungeon discovery storage limit exceeded; existing discoveries were retained.");
            _discoveries.Add(marker.Identity, marker);
            _revision++;
            _markers = null;
            return true;
        }
        public bool DiscoverNearby(MapMarker marker, float playerX, float playerZ, float radius) {
            // Distance is compared squared, in double, on the X/Z plane only, so height is
            // ignored. With radius 50, a marker 30 east and 40 north of the player is exactly 50
            // away and is accepted.
            if (!SharedMapExploration.Finite(playerX) || !SharedMapExploration.Finite(playerZ) || !SharedMapExploration.Finite(radius) || radius <= 0) return false;
            double dx = marker.X - playerX, dz = marker.Z - playerZ;
            return dx * dx + dz * dz <= (double)radius * radius && Discover(marker);
        }
        /// <summary>
        /// Discovers only when the marker's X/Z position is already explored on the given map.
        /// </summary>
        public bool DiscoverExplored(MapMarker marker, SharedMapExploration map) => map.IsExplored(marker.X, marker.Z) && Discover(marker);
        public bool Progress(string identity, int total, int picked, bool verifiedEmpty = false) {
            if (!_discoveries.ContainsKey(identity) || total < 0 || total > MaximumDiscoveries || picked < 0 || picked > total) return false;
            var old = _progress.TryGetValue(identity, out var previous);
            // A shrinking total, or a zero total not confirmed by verifiedEmpty, keeps the
            // previous total and marks picked as unknown. For example, stored (10, 3) followed by
            // a report of (8, 2) stores (10, -1); with nothing stored, a report of (0, 0) stores
            // (0, -1).
            var value = total < previous.Total || (total == 0 && !verifiedEmpty) ? (previous.Total, -1) : (total, picked);
            // Only an existing, identical entry is a no-op; a first report always stores and bumps
            // the revision.
            if (old && value == previous) return false;
            _progress[identity] = value;
            _revision++;
            _markers = null;
            return true;
        }
        /// <summary>
        /// Appends the rounded-up percentage still unpicked: total 3 with picked 1 gives
        /// ceil(66.67) = 67%, and total 0 gives 0%. An unknown picked (-1) or inconsistent counts
        /// return the name unchanged.
        /// </summary>
        public static string ProgressLabel(string name, int total, int picked) => total < 0 || picked < 0 || picked > total ? name : name + " " + (total == 0 ? 0 : (int)Math.Ceiling(100d * (total - picked) / total)).ToString(CultureInfo.InvariantCulture) + "%";
        public IReadOnlyList<MapMarker> Read(bool progress = true) {
            // Throws before building anything, so the caller's previous marker table is left as it
            // is.
            if (Count > MaximumMarkers) throw new InvalidOperationException("Dungeon marker limit exceeded; prior table data must be retained.");
            // Returns raw names, uncached, in ordinal key order.
            if (!progress) return _discoveries.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value).ToArray();
            return _markers ?? (_markers = _discoveries.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => {
                var marker = p.Value;
                var state = ProgressState(p.Key);
                // Only visited entries get the progress suffix; unvisited ones keep the plain
                // name.
                return new MapMarker((Visited(p.Key) ? ProgressLabel(marker.Name, state.Total, state.Picked) : marker.Name), marker.X, marker.Y, marker.Z, marker.Identity);
            }).ToArray());
        }
        public bool Load() {
            if (!File.Exists(FilePath)) {
                // When the file is missing but a .bak exists, this throws instead of silently
                // starting empty while a backup remains.
                if (File.Exists(FilePath + ".bak")) throw new InvalidDataException("Dungeon discoveries are missing but their backup exists.");
                return false;
            }
            using (var input = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var raw = new BinaryReader(input)) {
                // The minimum of 52 is a 20-byte header plus the 32-byte digest. The maximum is 20
                // + 65536 records of at most 183 bytes (32 id, 2 length, 128 name, 12 coordinates,
                // 8 progress, 1 flag) + 32 = 11993140.
                if (input.Length < 52 || input.Length > 11993140L) throw new InvalidDataException("Invalid dungeon discovery file length.");
                // The last 32 bytes hold the SHA-256 of everything before them, matching how Save
                // appends the digest.
                var payload = raw.ReadBytes((int)input.Length - 32);
                var expected = raw.ReadBytes(32);
                using (var sha = SHA256.Create()) if (!sha.ComputeHash(payload).SequenceEqual(expected)) throw new InvalidDataException("Dungeon discovery checksum mismatch.");
                // Parsing runs over the verified payload only.
                using (var reader = new BinaryReader(new MemoryStream(payload, false), new UTF8Encoding(false, true), false)) {
                    if (reader.ReadUInt32() != Magic) throw new InvalidDataException("Unsupported dungeon discovery format or world.");
                    var version = reader.ReadInt32();
                    // Only versions 1 to 3 are read, and a file for another world seed is
                    // rejected.
                    if ((version != 1 && version != 2 && version != 3) || reader.ReadInt64() != _world) throw new InvalidDataException("Unsupported dungeon discovery format or world.");
                    var count = reader.ReadInt32();
                    if (count < 0 || count > MaximumDiscoveries) throw new InvalidDataException("Invalid dungeon discovery count.");
                    var loaded = new Dictionary<string, MapMarker>(StringComparer.Ordinal);
                    // Everything is parsed into locals first, so any exception leaves the current
                    // state unchanged.
                    var progress = new Dictionary<string, (int Total, int Picked)>();
                    var visited = new HashSet<string>(StringComparer.Ordinal);
                    for (int i = 0; i < count; i++) {
                        var raw_id = reader.ReadBytes(32);
                        if (raw_id.Length != 32) throw new InvalidDataException("Truncated dungeon identity.");
                        var length = reader.ReadUInt16();
                        if (length < 1 || length > 128) throw new InvalidDataException("Invalid dungeon label length.");
                        var raw_name = reader.ReadBytes(length);
                        if (raw_name.Length != length) throw new InvalidDataException("Truncated dungeon label.");
                        // The identity is rebuilt as 64 lowercase hex characters from the 32 raw
                        // bytes; the strict UTF-8 decoder throws on invalid name bytes.
                        var marker = new MapMarker(new UTF8Encoding(false, true).GetString(raw_name), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), BitConverter.ToString(raw_id).Replace("-", "").ToLowerInvariant());
                        if (!Valid(marker) || loaded.ContainsKey(marker.Identity)) throw new InvalidDataException("Invalid or duplicate dungeon discovery.");
                        loaded.Add(marker.Identity, marker);
                        // Version 1 records stop after the coordinates and get no progress entry.
                        if (version >= 2) {
                            var total = reader.ReadInt32();
                            var picked = reader.ReadInt32();
                            if (total < 0 || total > MaximumDiscoveries || picked < -1 || picked > total) throw new InvalidDataException("Invalid dungeon pickup progress.");
                            // A version 2 zero total is downgraded to unknown, matching what
                            // Progress stores without verifiedEmpty.
                            if (version == 2 && total == 0) picked = -1;
                            progress[marker.Identity] = (total, picked);
                        }
                        // Only version 3 carries a visited byte, and it must be 0 or 1.
                        if (version >= 3) {
                            var flag = reader.ReadByte();
                            if (flag > 1) throw new InvalidDataException("Invalid dungeon visit state.");
                            if (flag == 1) visited.Add(marker.Identity);
                        }
                    }
                    // Rejects any bytes left after the declared record count.
                    if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing dungeon discovery data.");
                    _discoveries = loaded;
                    _progress.Clear();
                    foreach (var item in progress) _progress.Add(item.Key, item.Value);
                    _visited.Clear();
                    foreach (var item in visited) _visited.Add(item);
                    // Zeroing both counters means freshly loaded data is not written back until
                    // something changes.
                    _revision = _savedRevision = 0;
                    _markers = null;
                    return true;
                }
            }
        }
        /// <summary>
        /// The token is postponed before Save runs, so the next attempt waits a full interval even
        /// when Save returns false or throws.
        /// </summary>
        public bool SaveIfDue(float now, float interval) { if (!_nextSave.Ready(now)) return false; _nextSave.Postpone(now, interval); return Save(); }
        public bool Save() {
            if (_revision == _savedRevision) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // A unique temporary name plus FileMode.CreateNew keeps concurrent saves from writing
            // into the same file.
            var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally block removes the temporary file when writing or the swap fails; after a
            // successful swap it is already gone.
            try {
                using (var body = new MemoryStream()) {
                    using (var writer = new BinaryWriter(body, Encoding.UTF8, true)) {
                        // Always writes version 3, whatever version was loaded.
                        writer.Write(Magic); writer.Write(3); writer.Write(_world); writer.Write(Count);
                        // Ordinal order makes identical contents produce identical bytes.
                        foreach (var item in _discoveries.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value)) {
                            // Converts the 64-character hex identity back into the 32 raw bytes
                            // that Load reads.
                            for (int i = 0; i < 64; i += 2) writer.Write(byte.Parse(item.Identity.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            var name = Encoding.UTF8.GetBytes(item.Name);
                            writer.Write((ushort)name.Length); writer.Write(name);
                            writer.Write(item.X); writer.Write(item.Y); writer.Write(item.Z);
                            var progress = ProgressState(item.Identity);
                            // Unrecorded progress is written as (0, -1), which Load accepts.
                            writer.Write(progress.Total); writer.Write(progress.Picked); writer.Write((byte)(Visited(item.Identity) ? 1 : 0));
                        }
                    }
                    var payload = body.ToArray();
                    using (var sha = SHA256.Create()) {
                        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            output.Write(payload, 0, payload.Length);
                            var digest = sha.ComputeHash(payload);
                            output.Write(digest, 0, digest.Length);
                            // Flushes to disk before the swap so the new file is fully persisted.
                            output.Flush(true);
                        }
                    }
                }
                // Replace keeps the previous file as .bak, which is why Load refuses to continue
                // when only the backup exists.
                if (File.Exists(FilePath)) File.Replace(temporary, FilePath, FilePath + ".bak");
                else File.Move(temporary, FilePath);
                // The store is marked saved only after the swap succeeds, so a failure leaves the
                // change pending for the next call.
                _savedRevision = _revision;
                return true;
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
