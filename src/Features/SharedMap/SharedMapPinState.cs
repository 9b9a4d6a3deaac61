/*
 * Keeps per-world checkmark state for shared map pins, keyed by identity strings, and persists it
 * to a checksummed binary file. Accept folds pins received from others into that state: first it
 * adopts unmanaged pins that take the place of a single vanished managed pin, then it records
 * fresh checkmark transitions. Publish maps a local pin to its state record and returns the pin to
 * send, moving it through a ring of offsets when the shared check flag changes. Load rebuilds
 * records, index and adoptions from disk, while SaveIfDue and Save write snapshots, with Revision
 * counting changes and _savedRevision tracking what is on disk.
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

namespace HeimKit.Features.SharedMap;

/// <summary>World-durable checkmark state for shared map pins.</summary>
public sealed class SharedMapPinState
{
    /// <summary>
    /// One stored record: the source pin as last published, the desired checkmark in Target, and
    /// Slot, an index into Slots.
    /// </summary>
    private sealed class State
    {
        public MapPin Source;
        public bool Target;
        public int Slot;
        public State(MapPin source, bool target, int slot = 0)
        {
            Source = source;
            Target = target;
            Slot = slot;
        }
        /// <summary>
        /// Source position plus the slot offset, keeping Source.Checked; a source at (10,20) with
        /// slot 2 publishes at (12,22).
        /// </summary>
        public MapPin Published
        {
            get
            {
                return Copy(
                    Source,
                    Source.X + Slots[Slot].X,
                    Source.Z + Slots[Slot].Z,
                    Source.Checked);
            }
        }
    }
    /// <summary>
    /// Slot 0 applies no offset; slots 1 to 8 circle it at 2 units on each axis.
    /// </summary>
    private static readonly (float X, float Z)[] Slots = new[]
    {
        (0f,0f), (2f,0f), (2f,2f), (0f,2f), (-2f,2f),
        (-2f,0f), (-2f,-2f), (0f,-2f), (2f,-2f)
    };
    /// <summary>
    /// Caps state records and adoptions in memory and the record counts Load accepts.
    /// </summary>
    private const int Maximum = 32768;
    private const uint Magic = 0x53504B48;
    private readonly long _world;
    /// <summary>
    /// Keys are 64-character hex identity strings, which Snapshot parses back into 32 bytes.
    /// </summary>
    private readonly Dictionary<string, State> _states = new Dictionary<string, State>(StringComparer.Ordinal);
    /// <summary>
    /// Reverse index from a pin identity, source or published, to the state keys that produced it;
    /// only Index changes it.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _issued = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
    /// <summary>
    /// Maps the identity of an unmanaged pin to the state key of the managed pin it replaced.
    /// </summary>
    private readonly Dictionary<string, string> _adopted = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// The Revision value last written or loaded; Clean and the save methods compare against it.
    /// </summary>
    private long _savedRevision;
    private SnapshotFile? _snapshotFile;
    private readonly ScheduleToken _nextSave = new ScheduleToken();
    /// <summary>
    /// Called with the state key, the pin and a reason string on each adoption, accepted transition
    /// and publication.
    /// </summary>
    private readonly Action<string, MapPin, string>? _changed;
    public long Revision { get; private set; } = 0;
    public string FilePath { get; }
    public SharedMapPinState(string directory, long world, Action<string, MapPin, string>? changed = null)
    {
        _world = world;
        _changed = changed;
        // The world id is written as 16 uppercase hex digits, so world 255 gives
        // "world-00000000000000FF.pin-state".
        FilePath = Path.Combine(directory, "world-" + world.ToString("X16", CultureInfo.InvariantCulture) + ".pin-state");
    }
    private static bool Managed(long owner) => SharedMapTableData.ManagedOwner(owner);
    private static MapPin Copy(MapPin p, float x, float z, bool check)
        => new MapPin(p.Owner, p.Name, x, p.Y, z, p.Icon, check, p.Author);
    /// <summary>
    /// Builds the identity of a synthetic pin carrying only owner and name, so marker pins keep one
    /// key wherever they move.
    /// </summary>
    public static string MarkerKey(long owner, string identity)
    {
        return SharedMapPinRemovals.Identity(
            new MapPin(owner, identity, 0f, 0f, 0f, 0, false, ""));
    }
    /// <summary>
    /// Adds or removes the key under both identities; Distinct stops a double add or remove when
    /// the two are equal, as at slot 0. Callers remove before changing Source or Slot and re-add
    /// after, or stale identities stay indexed.
    /// </summary>
    private void Index(string key, State state, bool add)
    {
        foreach (var id in new[]
                 {
                     SharedMapPinRemovals.Identity(state.Source),
                     SharedMapPinRemovals.Identity(state.Published)
                 }.Distinct(StringComparer.Ordinal))
        {
            if (add)
            {
                if (!_issued.TryGetValue(id, out HashSet<string>? keys))
                    _issued[id] = keys = new HashSet<string>();
                keys.Add(key);
            }
            else if (_issued.TryGetValue(id, out HashSet<string>? keys))
            {
                keys.Remove(key);
                if (keys.Count == 0) _issued.Remove(id);
            }
        }
    }
    /// <summary>
    /// The state keys issued for pins with this identity (source or published); none when unknown.
    /// </summary>
    public IEnumerable<string> IssuedKeys(string rule)
        => _issued.TryGetValue(rule, out HashSet<string>? keys) ? keys : Enumerable.Empty<string>();
    /// <summary>
    /// Precedence is adoption, then a unique issued key; an identity issued to several keys is
    /// ambiguous and gives null, and an unknown managed pin also gives null while an unknown
    /// unmanaged pin keys by its own identity.
    /// </summary>
    private string? Resolve(MapPin pin)
    {
        string id = SharedMapPinRemovals.Identity(pin);
        if (_adopted.TryGetValue(id, out string? adopted)) return adopted;
        if (_issued.TryGetValue(id, out HashSet<string>? keys))
            return keys.Count == 1 ? keys.First() : null;
        return Managed(pin.Owner) ? null : id;
    }
    /// <summary>Adopt uniquely matching accepted pins; apply only fresh checkmark transitions.</summary>
    public int Accept(IReadOnlyList<MapPin> incoming,
                      IReadOnlyList<MapPin> previous,
                      bool enabled)
    {
        // Identity with owner, check flag and author cleared, so a pin that reappears under
        // another owner at the same name, place and icon matches.
        string Shape(MapPin p)
        {
            return SharedMapPinRemovals.Identity(
                new MapPin(0L, p.Name, p.X, p.Y, p.Z, p.Icon, false, ""));
        }
        var incomingIds = new HashSet<string>(
            incoming.Select(SharedMapPinRemovals.Identity),
            StringComparer.Ordinal);
        var previousIds = new HashSet<string>(
            previous.Select(SharedMapPinRemovals.Identity),
            StringComparer.Ordinal);
        // Managed pins present before but absent now, grouped by shape, each with the distinct
        // state keys they resolve to.
        var missingManaged = previous
            .Where(p => Managed(p.Owner)
                        && !incomingIds.Contains(
                            SharedMapPinRemovals.Identity(p)))
            .GroupBy(Shape)
            .ToDictionary(g => g.Key, g => g.Select(Resolve)
                                              .Where(k => k != null)
                                              .Distinct()
                                              .ToArray());
        foreach (MapPin pin in incoming.Where(p => !Managed(p.Owner)))
        {
            string id = SharedMapPinRemovals.Identity(pin);
            // Adopts only a new identity that was not in the previous list and whose shape matches
            // exactly one vanished key; two candidate keys leave the pin unadopted.
            if (!_adopted.ContainsKey(id) && !previousIds.Contains(id)
                && missingManaged.TryGetValue(Shape(pin), out string[] keys)
                && keys.Length == 1)
            {
                if (_adopted.Count >= Maximum)
                    throw new InvalidDataException("Shared adopted-pin limit exceeded.");
                _adopted.Add(id, keys[0]);
                Revision++;
                _changed?.Invoke(keys[0], pin, "accepted_pin_adoption");
            }
        }
        // Adoption runs even when disabled; only checkmark transitions depend on the flag.
        if (!enabled) return 0;
        // For each key, the distinct check values seen in the previous list.
        var previousByKey = previous.Select(p => (Key: Resolve(p), Pin: p))
            .Where(p => p.Key != null)
            .GroupBy(p => p.Key!)
            .ToDictionary(g => g.Key,
                          g => g.Select(p => p.Pin.Checked).Distinct().ToArray());
        int changed = 0;
        foreach (var group in incoming.Select(p => (Key: Resolve(p), Pin: p))
                     .Where(p => p.Key != null)
                     .GroupBy(p => p.Key!))
        {
            bool[] values = group.Select(p => p.Pin.Checked).Distinct().ToArray();
            // Pins resolving to one key but disagreeing on the check flag are ignored.
            if (values.Length != 1) continue;
            MapPin pin = group.First().Pin;
            // Skips when the earlier value was ambiguous or equal to the new one, so only a clear
            // flip counts.
            if (previousByKey.TryGetValue(group.Key, out bool[] old)
                    && (old.Length != 1 || old[0] == pin.Checked))
                continue;
            // A key absent before counts only when it arrives checked.
            if (!previousByKey.ContainsKey(group.Key) && !pin.Checked) continue;
            if (!_states.TryGetValue(group.Key, out State? state))
            {
                // State for managed pins is never created here, only updated.
                if (Managed(pin.Owner)) continue;
                // A name longer than Load accepts is not stored, so the saved file stays readable.
                if (Encoding.UTF8.GetByteCount(pin.Name) > 4096) continue;
                if (_states.Count >= Maximum)
                    throw new InvalidDataException("Shared pin-state limit exceeded.");
                // The source is stored unchecked; the received check lives in Target until Publish
                // shares it.
                state = new State(Copy(pin, pin.X, pin.Z, false), false);
                _states.Add(group.Key, state);
                Index(group.Key, state, true);
            }
            // A transition already recorded, for example Target already true, changes nothing and
            // is not counted.
            if (state.Target == pin.Checked) continue;
            state.Target = pin.Checked;
            Revision++;
            changed++;
            _changed?.Invoke(group.Key, pin, "accepted_checkmark");
        }
        return changed;
    }
    public bool Adopted(MapPin pin) => _adopted.ContainsKey(SharedMapPinRemovals.Identity(pin));
    public MapPin Publish(MapPin pin, string? markerIdentity, bool shareChecks)
    {
        // A marker identity keys by owner and marker name; otherwise the pin is resolved through
        // adoptions and the index.
        string? key = markerIdentity == null
            ? Resolve(pin)
            : MarkerKey(pin.Owner, markerIdentity);
        // Pins that cannot be resolved are sent unchecked and leave no state.
        if (key == null) return Copy(pin, pin.X, pin.Z, false);
        if (!_states.TryGetValue(key, out State? state))
        {
            // A resolved pin with no state and no check sharing, or with a name longer than Load
            // accepts, is passed through unchecked, and no state is recorded.
            if (markerIdentity == null && !shareChecks || Encoding.UTF8.GetByteCount(pin.Name) > 4096)
                return Copy(pin, pin.X, pin.Z, false);
            if (_states.Count >= Maximum)
                throw new InvalidDataException("Shared pin-state limit exceeded.");
            state = new State(Copy(pin, pin.X, pin.Z, false), false);
            _states.Add(key, state);
            Index(key, state, true);
            Revision++;
        }
        // Without a marker the stored name and position are kept, so only the check flag can
        // differ from the source; with a marker the pin's own values may replace them.
        var semantic = markerIdentity != null ? pin : new MapPin(
            pin.Owner, state.Source.Name,
            state.Source.X, state.Source.Y, state.Source.Z,
            pin.Icon, false, pin.Author);
        // A check is published only when sharing is on and the stored target is set.
        bool checkedToPublish = shareChecks && state.Target;
        if (semantic.Name != state.Source.Name || semantic.X != state.Source.X
                || semantic.Y != state.Source.Y || semantic.Z != state.Source.Z
                || checkedToPublish != state.Source.Checked)
        {
            // Capture the old spot and drop old index entries before Source and Slot change.
            MapPin oldPublished = state.Published;
            Index(key, state, false);
            // The slot advances only when the published check flag flips or the owner is the
            // dungeon owner. It stops at the first offset whose spot lies more than 1.1 units (1.21
            // squared) from the old published spot. Old spot (100,50) at slot 0 with an unchanged
            // source gives slot 1 at (102,50): 2² = 4 > 1.21, so one step is enough. The loop
            // tries at most the nine slots.
            for (int attempts = 0;
                 attempts < SharedMapPinState.Slots.Length
                     && (checkedToPublish != state.Source.Checked
                         || semantic.Owner == SharedMapTableData.DungeonOwner);
                 attempts++)
            {
                state.Slot = (state.Slot + 1) % SharedMapPinState.Slots.Length;
                double ddx = semantic.X
                    + SharedMapPinState.Slots[state.Slot].X - oldPublished.X;
                double ddz = semantic.Z
                    + SharedMapPinState.Slots[state.Slot].Z - oldPublished.Z;
                if (ddx * ddx + ddz * ddz > 1.21) break;
            }
            // The new source records the check flag just published, so the next call sees no
            // difference unless something changes again.
            state.Source = Copy(semantic, semantic.X, semantic.Z, checkedToPublish);
            Index(key, state, true);
            Revision++;
            _changed?.Invoke(key, state.Published, "pin_publication");
        }
        MapPin published = state.Published;
        // The caller's name, height, icon and author are kept; only X, Z and the check flag come
        // from the state.
        return new MapPin(
            pin.Owner,
            pin.Name,
            published.X,
            pin.Y,
            published.Z,
            pin.Icon,
            checkedToPublish,
            pin.Author);
    }
    /// <summary>
    /// Every part of the file is validated into local collections first; in-memory state is
    /// replaced only after the whole file parses, so a throw leaves it as it was.
    /// </summary>
    public void Load()
    {
        if (!File.Exists(FilePath))
        {
            // A backup without the main file is treated as damage rather than a fresh world.
            if (File.Exists(FilePath + ".bak"))
                throw new InvalidDataException("Shared pin state missing beside backup.");
            return;
        }
        using var storage = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // 52 bytes is the empty file: magic 4, version 4, world 8 and count 4 make 20, plus the
        // 32-byte digest.
        if (storage.Length < 52
            || storage.Length > 150L * 1024 * 1024)
        {
            throw new InvalidDataException("Invalid shared pin-state length.");
        }
        using var reader = new BinaryReader(storage);
        // The last 32 bytes are a SHA-256 of everything before them.
        byte[] body = reader.ReadBytes((int)storage.Length - 32);
        using SHA256 digest = SHA256.Create();
        byte[] expected = digest.ComputeHash(body);
        byte[] actual = reader.ReadBytes(32);
        if (!expected.SequenceEqual(actual))
            throw new InvalidDataException("Shared pin-state checksum mismatch.");
        // The throwing UTF-8 decoder rejects invalid byte sequences in names.
        using var input = new BinaryReader(new MemoryStream(body, false), new UTF8Encoding(false, true));
        if (input.ReadUInt32() != Magic) throw new InvalidDataException("Shared pin-state format/world mismatch.");
        int version = input.ReadInt32();
        // Version 1 files end after the records; version 2 adds the adoption section.
        if ((version != 1 && version != 2) || input.ReadInt64() != _world)
            throw new InvalidDataException("Shared pin-state format/world mismatch.");
        int count = input.ReadInt32();
        if (count < 0 || count > Maximum) throw new InvalidDataException("Shared pin-state count invalid.");
        var decoded = new Dictionary<string, State>();
        for (int i = 0; i < count; i++)
        {
            byte[] key = input.ReadBytes(32);
            if (key.Length != 32) throw new EndOfStreamException();
            // Keys become 64 lowercase hex characters, the form Snapshot parses back.
            string identity = BitConverter.ToString(key).Replace("-", "").ToLowerInvariant();
            long owner = input.ReadInt64();
            ushort length = input.ReadUInt16();
            if (length > 4096)
                throw new InvalidDataException("Shared pin-state label too long.");
            byte[] nameBytes = input.ReadBytes(length);
            if (nameBytes.Length != length) throw new EndOfStreamException();
            string symbolicName = new UTF8Encoding(false, true).GetString(nameBytes);
            var source = new MapPin(owner, symbolicName, input.ReadSingle(),
                input.ReadSingle(), input.ReadSingle(), input.ReadInt32(),
                input.ReadBoolean(), "");
            bool target = input.ReadBoolean();
            int slot = input.ReadByte();
            SharedMapPinRemovals.Identity(source);
            // A slot past the ring or a repeated key rejects the whole file.
            if (slot >= SharedMapPinState.Slots.Length || decoded.ContainsKey(identity))
                throw new InvalidDataException("Invalid shared pin-state record.");
            decoded.Add(identity, new State(source, target, slot));
        }
        var mappings = new Dictionary<string, string>();
        if (version >= 2)
        {
            int adopted = input.ReadInt32();
            if (adopted < 0 || adopted > Maximum)
                throw new InvalidDataException("Invalid adopted pin count.");
            for (int i = 0; i < adopted; i++)
            {
                byte[] source = input.ReadBytes(32);
                byte[] marker = input.ReadBytes(32);
                if (source.Length != 32
                    || marker.Length != 32)
                    throw new EndOfStreamException();
                string sourceId = BitConverter.ToString(source).Replace("-", "").ToLowerInvariant();
                string markerId = BitConverter.ToString(marker).Replace("-", "").ToLowerInvariant();
                // Each adoption must point at a decoded record, and a source identity may appear
                // only once.
                if (!decoded.ContainsKey(markerId) || mappings.ContainsKey(sourceId))
                    throw new InvalidDataException("Invalid adopted pin mapping.");
                mappings.Add(sourceId, markerId);
            }
        }
        // Bytes left after the last section mean a size mismatch and are rejected.
        if (input.BaseStream.Position != input.BaseStream.Length)
            throw new InvalidDataException("Trailing shared pin-state bytes.");
        _states.Clear();
        _issued.Clear();
        foreach (var pair in decoded)
        {
            _states.Add(pair.Key, pair.Value);
            Index(pair.Key, pair.Value, true);
        }
        // Marks the loaded state as already saved.
        _savedRevision = Revision;
        _adopted.Clear();
        foreach (var pair in mappings) _adopted.Add(pair.Key, pair.Value);
    }
    /// <summary>
    /// Created on first use, so Load and construction touch no writer.
    /// </summary>
    private SnapshotFile Persistence => _snapshotFile
        ?? (_snapshotFile = new SnapshotFile(FilePath));
    /// <summary>
    /// True when no change since the last save and no write is still in flight.
    /// </summary>
    internal bool Clean => Revision == _savedRevision
        && _snapshotFile?.Pending != true;
    internal SnapshotPreparation? Preparation { get; set; }
    /// <summary>
    /// Polls the background write, adopting its generation as saved when it finishes; while a write
    /// is pending nothing new is queued. Returns whether a write completed during this call.
    /// </summary>
    public bool SaveIfDue(float now, float interval)
    {
        bool completed = Persistence.Poll();
        if (completed) _savedRevision = Persistence.CompletedGeneration;
        if (Persistence.Pending) return completed;
        // Preparation decides when present; otherwise a non-positive interval makes every call
        // due.
        bool due = Preparation?.Ready(_nextSave, now, interval,
                !Revision.Equals(_savedRevision))
            ?? (interval <= 0f || _nextSave.Ready(now));
        if (!due) return completed;
        // The timer is pushed back even when nothing is dirty, so an idle state does not recheck
        // every call.
        _nextSave.Postpone(now, interval);
        if (!Revision.Equals(_savedRevision))
            SnapshotPreparation.Queue(Preparation, now, Persistence, Snapshot,
                Revision);
        return completed;
    }
    /// <summary>
    /// Forces completion of any pending write, then writes directly if changes remain; returns true
    /// whenever something was written or completed.
    /// </summary>
    public bool Save()
    {
        bool completed = Persistence.Poll(true);
        if (completed) _savedRevision = Persistence.CompletedGeneration;
        if (Revision.Equals(_savedRevision)) return completed;
        // The generation is taken before the snapshot so the saved marker matches the data
        // written.
        long generation = Revision;
        Persistence.Write(Snapshot());
        _savedRevision = generation;
        return true;
    }
    /// <summary>
    /// Records and adoptions are written in ordinal key order, so equal state always gives equal
    /// bytes, and always in version 2 layout.
    /// </summary>
    private byte[] Snapshot()
    {
        using var output = new MemoryStream();
        using (var writer = new BinaryWriter(output, Encoding.UTF8, true))
        {
            writer.Write(Magic); writer.Write(2); writer.Write(_world);
            writer.Write(_states.Count);
            foreach (var pair in _states.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // Turns the 64 hex characters back into the 32 raw key bytes.
                for (int i = 0; i < 64; i += 2)
                    writer.Write(byte.Parse(pair.Key.Substring(i, 2),
                        NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                MapPin source = pair.Value.Source;
                writer.Write(source.Owner);
                byte[] nameBytes = Encoding.UTF8.GetBytes(source.Name);
                // The length fits a ushort because Accept and Publish refuse names over 4096 UTF-8
                // bytes.
                writer.Write((ushort)nameBytes.Length);
                writer.Write(nameBytes);
                writer.Write(source.X); writer.Write(source.Y); writer.Write(source.Z);
                writer.Write(source.Icon); writer.Write(source.Checked);
                writer.Write(pair.Value.Target);
                writer.Write((byte)pair.Value.Slot);
            }
            // Each adoption is written as the source key bytes followed by the marker key bytes.
            writer.Write(_adopted.Count);
            foreach (var pair in _adopted.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                foreach (string identity in new[] { pair.Key, pair.Value })
                    for (int i = 0; i < 64; i += 2)
                        writer.Write(byte.Parse(identity.Substring(i, 2),
                            NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            }
        }
        return output.ToArray();
    }
}
