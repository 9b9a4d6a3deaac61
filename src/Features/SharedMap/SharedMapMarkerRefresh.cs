/*
 * Turns the host's markers into published pins placed at stable slot offsets, remembering each
 * identity's name, slot and position so pins keep their place across runs. Apply compares each
 * marker with its stored state, moves a renamed marker to a slot clear of its old pin, carries old
 * numeric portal keys over to new identities by position, and reports removals and moves through
 * optional callbacks. AvoidObsoletePin moves stored pins away from a given point. The state is
 * written to a SHA-256-checked binary file, queued by SaveIfDue or written directly by Save, and
 * read back by Load.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.IO;
using System;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Scheduling;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap
{
    /// <summary>Durable marker identity and slots for deliberate client pin regeneration.</summary>
    public sealed class SharedMapMarkerRefresh
    {
        /// <summary>
        /// File header value; it depends on resourcePins, so portal and resource files reject each
        /// other in Load.
        /// </summary>
        private readonly uint _magic;
        private readonly long _world;
        /// <summary>
        /// Receives (previous pin or null, source marker, new published pin, slot) whenever a
        /// marker's published name or position changes.
        /// </summary>
        private readonly Action<MapMarker, MapMarker, MapMarker, int> _published;
        /// <summary>
        /// Receives identity and last name for each identity Apply drops.
        /// </summary>
        private readonly Action<string, string> _removed;
        /// <summary>
        /// Offsets added to a marker's own X/Z: slot 0 adds nothing, and the other eight form a
        /// ring two units out. Indices are what gets saved, so reordering entries would move every
        /// stored pin.
        /// </summary>
        private static readonly (float X, float Z)[] Slots =
        {
            (0f, 0f), (2f, 0f), (2f, 2f), (0f, 2f),
            (-2f, 2f), (-2f, 0f), (-2f, -2f), (0f, -2f), (2f, -2f)
        };

        /// <summary>
        /// Per identity: last name, slot, and the published X/Z with the offset already added.
        /// </summary>
        private Dictionary<string, MarkerPublicationState> _states =
            new Dictionary<string, MarkerPublicationState>(StringComparer.Ordinal);
        /// <summary>
        /// _revision rises on every change; _savedRevision is the last revision written, so they
        /// differ while changes are unsaved.
        /// </summary>
        private long _revision, _savedRevision;
        private readonly ScheduleToken _nextSave = new ScheduleToken();
        private SnapshotFile _snapshotFile;
        public string FilePath { get; }
        public int Count => _states.Count;
        public long Revision => _revision;

        /// <summary>
        /// The file name is derived from the world id in hex: world 255 gives
        /// "world-00000000000000FF.portal-pins".
        /// </summary>
        public SharedMapMarkerRefresh(string directory, long world,
            Action<MapMarker, MapMarker, MapMarker, int> published = null,
            Action<string, string> removed = null, bool resourcePins = false)
        {
            _world = world;
            _published = published;
            _removed = removed;
            _magic = resourcePins ? 0x52524B48u : 0x52504B48u;
            FilePath = Path.Combine(directory, "world-" + world.ToString("X16", CultureInfo.InvariantCulture)
                + (resourcePins ? ".resource-pins" : ".portal-pins"));
        }

        /// <summary>
        /// The result holds one pin per marker at the same index, which the callback loop depends
        /// on. A bad or duplicate identity, an oversized label, a non-finite coordinate or more
        /// than 4096 markers throws before any state changes.
        /// </summary>
        public IReadOnlyList<MapMarker> Apply(IReadOnlyList<MapMarker> markers)
        {
            if (markers.Count > 4096)
                throw new InvalidDataException("Too many marker publications.");

            var next = new Dictionary<string, MarkerPublicationState>(StringComparer.Ordinal);
            var published = new List<MapMarker>();
            // A count difference alone marks a change, catching removals the loop never sees.
            bool changed = _states.Count != markers.Count;
            // Old keys already claimed by a migration in this call, so one old state cannot move
            // to two identities.
            var migrated = new HashSet<string>(StringComparer.Ordinal);
            foreach (var marker in markers)
            {
                if (string.IsNullOrEmpty(marker.Identity)
                    || Encoding.UTF8.GetByteCount(marker.Identity) > 256
                    || Encoding.UTF8.GetByteCount(marker.Name) > 4096
                    || !SharedMapExploration.Finite(marker.X)
                    || !SharedMapExploration.Finite(marker.Y)
                    || !SharedMapExploration.Finite(marker.Z) || next.ContainsKey(marker.Identity))
                    throw new InvalidDataException("Invalid marker publication identity, label or position.");
                _states.TryGetValue(marker.Identity, out var previous);
                // In portal files only, a new "portal:" identity with no stored state may take
                // over an old numeric key whose base position, published point minus slot offset,
                // lies within 0.5 units.
                if (previous == null && _magic == 0x52504B48u && marker.Identity.StartsWith("portal:", StringComparison.Ordinal))
                {
                    // Take(2) is enough to tell one match from several; an ambiguous match
                    // migrates nothing, and the marker starts fresh at slot 0.
                    var candidates = _states.Where(p => !migrated.Contains(p.Key) && LegacyPortalKey(p.Key)
                        && DistanceSquared(marker.X, marker.Z,
                            p.Value.X - Slots[p.Value.Slot].X,
                            p.Value.Z - Slots[p.Value.Slot].Z) <= 0.25).Take(2).ToArray();
                    if (candidates.Length == 1)
                    {
                        previous = candidates[0].Value;
                        migrated.Add(candidates[0].Key);
                        changed = true;
                    }
                }
                // New markers start at slot 0; unrenamed ones keep their slot.
                var firstSlot = previous?.Slot ?? 0;
                // After a rename, slots are tried in order after the current one and the first
                // more than 1.1 units from the old published point is taken, so the new label is
                // not drawn on the old spot. Example: marker at (100, 50), old pin at slot 0 on
                // (100, 50); slot 1 lands on (102, 50), 4 > 1.21, so slot 1.
                if (previous != null && previous.Name != marker.Name)
                {
                    for (var attempt = 0; attempt < Slots.Length; attempt++)
                    {
                        firstSlot = (firstSlot + 1) % Slots.Length;
                        double dx = marker.X + Slots[firstSlot].X - previous.X;
                        double dz = marker.Z + Slots[firstSlot].Z - previous.Z;
                        if (dx * dx + dz * dz > 1.21)
                            break;
                        // Throwing here also leaves all stored state unchanged.
                        if (attempt == Slots.Length - 1)
                            throw new InvalidDataException("No separated marker publication position available.");
                    }
                }
                var x = marker.X + Slots[firstSlot].X;
                var z = marker.Z + Slots[firstSlot].Z;
                // Checked again because adding an offset to a huge finite float can overflow to
                // infinity.
                if (!SharedMapExploration.Finite(x) || !SharedMapExploration.Finite(z))
                    throw new InvalidDataException("Invalid published marker position.");
                next.Add(marker.Identity, new MarkerPublicationState(marker.Name, firstSlot, x, z));
                published.Add(new MapMarker(marker.Name, x, marker.Y, z, marker.Identity, marker.UnconnectedPortal));
                // Any change of name, slot or published position counts, as does a first-seen
                // identity.
                changed |= previous == null || previous.Name != marker.Name || previous.Slot != firstSlot
                    || previous.X != x || previous.Z != z;
            }

            // With no change, revision and state stay as they are and no callbacks run.
            if (!changed)
                return published;
            // Kept so removals and moves are judged against the state before this call.
            var obsolete = _states;
            _states = next;
            _revision++;
            if (_removed != null)
                foreach (var stale in obsolete)
                    if (!next.ContainsKey(stale.Key))
                        _removed(stale.Key, stale.Value.Name);
            if (_published != null)
                for (var i = 0; i < markers.Count; i++)
                {
                    var source = markers[i];
                    var target = published[i];
                    // A migrated marker has no entry under its new identity here, so it is
                    // reported with a null previous pin.
                    obsolete.TryGetValue(source.Identity, out var previous);
                    if (previous == null || previous.Name != source.Name || previous.X != target.X || previous.Z != target.Z)
                        _published(previous == null ? null : new MapMarker(
                            previous.Name, previous.X, source.Y, previous.Z, source.Identity, false), source, target,
                            next[source.Identity].Slot);
                }
            return published;
        }

        private static double DistanceSquared(float x, float z, float otherX, float otherZ)
        {
            // Doubles keep the differences of large floats exact.
            var dx = (double)x - otherX;
            var dz = (double)z - otherZ;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// True for keys like "123:45": a signed integer, a colon, then an unsigned integer; a
        /// second colon makes the last parse fail.
        /// </summary>
        private static bool LegacyPortalKey(string key)
        {
            var split = key.IndexOf(':');
            return split > 0
                && long.TryParse(key.Substring(0, split), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                && uint.TryParse(key.Substring(split + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// Each stored pin with the same name (ignoring case) within 1 unit of the point moves to
        /// the first later slot that lands more than 1.1 and at most 3 units from it, with a
        /// revision bump and a callback; pins with no such slot stay. Example: pin at slot 0 on
        /// (10, 10) and point (10, 10): slot 1 gives (12, 10), distance squared 4, so it moves.
        /// </summary>
        public bool AvoidObsoletePin(string name, float x, float z)
        {
            var changed = false;
            // Keys are copied because entries are replaced inside the loop.
            foreach (var identity in _states.Keys.ToArray())
            {
                var state = _states[identity];
                var dx = (double)state.X - x;
                var dz = (double)state.Z - z;
                if (!string.Equals(state.Name, name, StringComparison.OrdinalIgnoreCase) || dx * dx + dz * dz >= 1.0)
                    continue;
                var baseX = state.X - Slots[state.Slot].X;
                var baseZ = state.Z - Slots[state.Slot].Z;
                for (var step = 1; step < Slots.Length; step++)
                {
                    var slot = (state.Slot + step) % Slots.Length;
                    var candidateX = baseX + Slots[slot].X;
                    var candidateZ = baseZ + Slots[slot].Z;
                    dx = (double)candidateX - x;
                    dz = (double)candidateZ - z;
                    if (dx * dx + dz * dz <= 1.21 || dx * dx + dz * dz > 9.0) continue;
                    _states[identity] = new MarkerPublicationState(state.Name, slot, candidateX, candidateZ);
                    _revision++;
                    changed = true;
                    // Y is not stored, so all three reported pins use 0.
                    _published?.Invoke(new MapMarker(state.Name, state.X, 0f, state.Z, identity, false),
                        new MapMarker(state.Name, baseX, 0f, baseZ, identity, false),
                        new MapMarker(state.Name, candidateX, 0f, candidateZ, identity, false), slot);
                    break;
                }
            }
            return changed;
        }

        /// <summary>
        /// Returns false only when neither the file nor its backup exists; a backup alone throws
        /// rather than starting empty. Any length, checksum, header, world, count or record problem
        /// throws and leaves the current state untouched.
        /// </summary>
        public bool Load()
        {
            if (!File.Exists(FilePath))
            {
                if (File.Exists(FilePath + ".bak"))
                    throw new InvalidDataException("Marker refresh state is missing but its backup exists: " + FilePath);
                return false;
            }
            using (var source = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // 52 bytes is the smallest valid file: a 20-byte header (magic, version, world,
                // count) plus a 32-byte hash.
                if (source.Length < 52 || source.Length > 20971520)
                    throw new InvalidDataException("Invalid marker refresh state length.");
                using (var reader = new BinaryReader(source))
                {
                    // The last 32 bytes are the SHA-256 of everything before them.
                    var payload = reader.ReadBytes((int)source.Length - 32);
                    var hash = reader.ReadBytes(32);
                    using (var sha = SHA256.Create())
                        if (!sha.ComputeHash(payload).SequenceEqual(hash))
                            throw new InvalidDataException("Marker refresh state checksum mismatch.");
                    using (var memory = new MemoryStream(payload, false))
                    using (var input = new BinaryReader(memory, new UTF8Encoding(false, true)))
                    {
                        // The version must be 1 and the world must match the constructor's.
                        if (input.ReadUInt32() != _magic || input.ReadInt32() != 1 || input.ReadInt64() != _world)
                            throw new InvalidDataException("Unsupported marker refresh state format or world.");
                        var count = input.ReadInt32();
                        if (count < 0 || count > 4096)
                            throw new InvalidDataException("Invalid marker refresh state count.");
                        var loaded = new Dictionary<string, MarkerPublicationState>(StringComparer.Ordinal);
                        for (var i = 0; i < count; i++)
                        {
                            var key = ReadString(input, 256);
                            var name = ReadString(input, 4096);
                            var slot = input.ReadInt32();
                            var x = input.ReadSingle();
                            var z = input.ReadSingle();
                            if (key.Length == 0 || loaded.ContainsKey(key) || slot < 0 || slot >= Slots.Length
                                || !SharedMapExploration.Finite(x) || !SharedMapExploration.Finite(z))
                                throw new InvalidDataException("Invalid marker refresh record.");
                            loaded.Add(key, new MarkerPublicationState(name, slot, x, z));
                        }
                        // Trailing bytes are rejected, so the checked payload must hold exactly
                        // the records.
                        if (input.BaseStream.Position != input.BaseStream.Length)
                            throw new InvalidDataException("Trailing marker refresh data.");
                        _states = loaded;
                        // Loaded state counts as saved, so nothing is rewritten until a later
                        // change.
                        _revision = _savedRevision = 0;
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the 7-bit length prefix that BinaryWriter.Write(string) emits, then that many
        /// UTF-8 bytes; limits are in bytes, like Apply's checks. At most five prefix bytes, and
        /// the fifth may only use its low three bits, keeping the length within 32 bits. Example:
        /// 0x85 0x01 gives 5 + (1 &lt;&lt; 7) = 133.
        /// </summary>
        private static string ReadString(BinaryReader reader, int maximum)
        {
            uint length = 0;
            for (int shift = 0, count = 0; ; shift += 7)
            {
                if (++count > 5) throw new InvalidDataException("Invalid marker refresh string length.");
                var value = reader.ReadByte();
                if (shift == 28 && value > 7) throw new InvalidDataException("Invalid marker refresh string length.");
                length |= (uint)(value & 0x7f) << shift;
                if ((value & 0x80) == 0) break;
            }
            // A length past the end of the stream throws instead of giving a short read.
            if (length > maximum || length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("Oversized or truncated marker refresh string.");
            // The throwing decoder rejects invalid UTF-8 instead of substituting characters.
            return new UTF8Encoding(false, true).GetString(reader.ReadBytes((int)length));
        }

        private SnapshotFile Persistence => _snapshotFile ?? (_snapshotFile = new SnapshotFile(FilePath));

        /// <summary>
        /// True when every revision has been written and no write is in flight.
        /// </summary>
        internal bool Clean => _revision == _savedRevision && _snapshotFile?.Pending != true;
        internal SnapshotPreparation Preparation { get; set; }

        /// <summary>
        /// Polls any queued write first and records the generation it finished; while a write is
        /// still pending nothing new is queued. When the interval, or Preparation if set, says a
        /// save is due, the timer moves on even with nothing unsaved; interval &lt;= 0 without
        /// Preparation makes every call due. Returns whether an earlier write finished during this
        /// call.
        /// </summary>
        public bool SaveIfDue(float now, float interval)
        {
            var completed = Persistence.Poll(false);
            if (completed) _savedRevision = Persistence.CompletedGeneration;
            if (Persistence.Pending)
                return completed;
            var preparation = Preparation;
            var due = preparation == null
                ? (interval <= 0f || _nextSave.Ready(now))
                : preparation.Ready(_nextSave, now, interval, _revision != _savedRevision);
            if (!due)
                return completed;
            _nextSave.Postpone(now, interval);
            if (_revision != _savedRevision)
                SnapshotPreparation.Queue(preparation, now, Persistence, Snapshot, _revision);
            return completed;
        }

        /// <summary>
        /// Polls any queued write, then writes the current state directly if it is unsaved.
        /// </summary>
        public bool Save()
        {
            var completed = Persistence.Poll(true);
            if (completed)
                _savedRevision = Persistence.CompletedGeneration;
            if (_revision == _savedRevision)
                return completed;
            // Captured first; _savedRevision takes it only after Write returns, so a throw leaves
            // the state marked unsaved.
            var revision = _revision;
            Persistence.Write(Snapshot());
            _savedRevision = revision;
            return true;
        }

        /// <summary>
        /// Builds the payload Load expects before its trailing hash; sorting by key means the same
        /// state always gives the same bytes.
        /// </summary>
        private byte[] Snapshot()
        {
            using (var memory = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable for ToArray after the writer is
                // disposed and flushed.
                using (var writer = new BinaryWriter(memory, new UTF8Encoding(false, true), true))
                {
                    writer.Write(_magic);
                    writer.Write(1);
                    writer.Write(_world);
                    writer.Write(_states.Count);
                    foreach (var pair in _states.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        // Write(string) emits the length prefix that ReadString parses.
                        writer.Write(pair.Key);
                        writer.Write(pair.Value.Name);
                        writer.Write(pair.Value.Slot);
                        writer.Write(pair.Value.X);
                        writer.Write(pair.Value.Z);
                    }
                }
                return memory.ToArray();
            }
        }
    }
}
