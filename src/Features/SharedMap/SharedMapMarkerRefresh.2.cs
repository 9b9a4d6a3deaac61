/*
 * Turns live map markers into published pin positions, placing each at one of nine offsets around
 * its true spot and remembering the chosen slot per identity so that every refresh returns the
 * same coordinates. Apply swaps in a new state map only when something moved, bumps a revision and
 * reports moves and removals through the optional callbacks. AvoidObsoletePin shifts remembered
 * pins off a stale pin. Load reads a versioned binary file with a SHA-256 trailer, and SaveIfDue
 * or Save hand Snapshot bytes to the writer whenever the revision has passed the last saved one.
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
using HeimKit.Features.SharedMap.Services;

namespace HeimKit.Features.SharedMap;

public sealed class SharedMapMarkerRefresh
{
    private readonly uint _magic;
    /// <summary>
    /// Slot 0 is the marker's own position; slots 1 to 8 circle it 2 units away on each axis, so a
    /// diagonal slot lies about 2.83 away.
    /// </summary>
    private static readonly (float X, float Z)[] Slots =
    {
        (0f, 0f), (2f, 0f), (2f, 2f), (0f, 2f), (-2f, 2f),
        (-2f, 0f), (-2f, -2f), (0f, -2f), (2f, -2f)
    };
    private readonly long _world;
    private readonly ScheduleToken _nextSave = new();
    private readonly Action<MapMarker, MapMarker, MapMarker, int>? _published;
    private readonly Action<string, string>? _removed;
    private Dictionary<string, MarkerPublicationState> _states = new(StringComparer.Ordinal);
    private long _revision;
    private long _savedRevision;
    private SnapshotFile? _snapshotFile;

    public string FilePath { get; }
    public int Count => _states.Count;
    public long Revision => _revision;

    private SnapshotFile Persistence => _snapshotFile ??= new SnapshotFile(FilePath);
    internal bool Clean => _revision == _savedRevision && _snapshotFile?.Pending != true;
    internal SnapshotPreparation? Preparation { get; set; }

    public SharedMapMarkerRefresh(string directory, long world, Action<MapMarker, MapMarker, MapMarker, int>? published = null, Action<string, string>? removed = null, bool resourcePins = false)
    {
        _world = world;
        _published = published;
        _removed = removed;
        _magic = resourcePins ? 0x52524B48u : 0x52504B48u; // HKRR / HKPR.
        FilePath = Path.Combine(directory, "world-" + world.ToString("X16", CultureInfo.InvariantCulture) + (resourcePins ? ".resource-pins" : ".portal-pins"));
    }

    public IReadOnlyList<MapMarker> Apply(IReadOnlyList<MapMarker> markers)
    {
        if (markers.Count > 4096) throw new InvalidDataException("Too many marker publications.");
        var candidates = new Dictionary<string, MarkerPublicationState>(StringComparer.Ordinal);
        var result = new List<MapMarker>();
        bool changed = _states.Count != markers.Count;
        var migrated = new HashSet<string>(StringComparer.Ordinal);
        foreach (var marker in markers)
        {
            // Identity and name limits are counted in UTF-8 bytes, matching the checks in
            // ReadString; a repeated identity within one call is caught through candidates.
            if (string.IsNullOrEmpty(marker.Identity) || Encoding.UTF8.GetByteCount(marker.Identity) > 256 || Encoding.UTF8.GetByteCount(marker.Name) > 4096 || !SharedMapExploration.Finite(marker.X) || !SharedMapExploration.Finite(marker.Y) || !SharedMapExploration.Finite(marker.Z) || candidates.ContainsKey(marker.Identity)) throw new InvalidDataException("Invalid marker publication identity, label or position.");
            _states.TryGetValue(marker.Identity, out var state);
            if (state == null && _magic == 0x52504B48u && marker.Identity.StartsWith("portal:", StringComparison.Ordinal)) {
                // An older portal key matches when its base position (the stored coordinate minus
                // its slot offset) lies within 0.5 units of the new marker; Take(2) is enough to
                // tell a unique match from an ambiguous one.
                var matches = _states.Where(p => !migrated.Contains(p.Key) && LegacyPortalKey(p.Key) && DistanceSquared(marker.X, marker.Z, p.Value.X - Slots[p.Value.Slot].X, p.Value.Z - Slots[p.Value.Slot].Z) <= 0.25).Take(2).ToArray();
                // Only a unique match is adopted, and its key is marked so no later marker claims
                // it; that key is absent from candidates and so reaches _removed.
                if (matches.Length == 1) { state = matches[0].Value; migrated.Add(matches[0].Key); changed = true; }
            }
            int slot = state?.Slot ?? 0;
            // A renamed marker must not sit where its old label was drawn, so the slot advances
            // until the new spot is more than 1.1 units from the old one. Example: old slot 0 at
            // (10, 10) with the marker still there; slot 1 gives (12, 10), distance squared 4,
            // above 1.21, so it is accepted.
            if (state != null && state.Name != marker.Name)
            {
                for (int tries = 0; tries < Slots.Length; tries++)
                {
                    slot = (slot + 1) % Slots.Length;
                    double dx = marker.X + Slots[slot].X - state.X, dz = marker.Z + Slots[slot].Z - state.Z;
                    if (dx * dx + dz * dz > 1.21) break;
                    // After nine slots fail to clear 1.1 units, the whole call fails and no state
                    // changes.
                    if (tries == Slots.Length - 1) throw new InvalidDataException("No separated marker publication position available.");
                }
            }
            float x = marker.X + Slots[slot].X, z = marker.Z + Slots[slot].Z;
            if (!SharedMapExploration.Finite(x) || !SharedMapExploration.Finite(z)) throw new InvalidDataException("Invalid published marker position.");
            candidates.Add(marker.Identity, new MarkerPublicationState(marker.Name, slot, x, z)); result.Add(new MapMarker(marker.Name, x, marker.Y, z, marker.Identity));
            changed |= state == null || state.Name != marker.Name || state.Slot != slot || state.X != x || state.Z != z;
        }
        // The visible PinData stores only coordinates and display names. Keep
        // everything untouched while a live marker's own label and coordinate
        // cycle are unchanged, so a status refresh cannot move a marker across
        // duplicate-name neighbours or combat clusters.
        if (!changed) return result;
        // The swap comes only after every marker is validated, so any earlier throw leaves states
        // and revision untouched.
        var previous = _states;
        _states = candidates;
        _revision++;
        if (_removed != null) foreach (var old in previous) if (!candidates.ContainsKey(old.Key)) _removed(old.Key, old.Value.Name);
        if (_published != null)
            for (int i = 0; i < markers.Count; i++)
            {
                var raw = markers[i]; var adjusted = result[i]; previous.TryGetValue(raw.Identity, out var old);
                // Only name or position changes for an identity are reported; the old marker
                // carries the new raw Y because Y is not stored.
                if (old == null || old.Name != raw.Name || old.X != adjusted.X || old.Z != adjusted.Z) _published(old == null ? null : new MapMarker(old.Name, old.X, raw.Y, old.Z, raw.Identity), raw, adjusted, candidates[raw.Identity].Slot);
            }
        return result;
    }
    private static double DistanceSquared(float x, float z, float otherX, float otherZ) { double dx = x - otherX, dz = z - otherZ; return dx * dx + dz * dz; }
    /// <summary>
    /// Keys of the form long:uint qualify; keys that start with "portal:" fail because their prefix
    /// is not a number.
    /// </summary>
    private static bool LegacyPortalKey(string key) { int colon = key.IndexOf(':'); return colon > 0 && long.TryParse(key.AsSpan(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out _) && uint.TryParse(key.AsSpan(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out _); }

    /// <summary>
    /// Moves each remembered pin whose name matches case-insensitively and lies within 1 unit of
    /// the stale pin to the next slot around its base that is more than 1.1 and at most 3 units
    /// from it. Example: base (0, 0) with the stale pin at (0, 0.5); slot 1 at (2, 0) gives 4.25,
    /// which falls inside the band.
    /// </summary>
    public bool AvoidObsoletePin(string name, float x, float z)
    {
        bool changed = false;
        foreach (string identity in _states.Keys.ToArray())
        {
            var state = _states[identity];
            double dx = state.X - x, dz = state.Z - z;
            if (!string.Equals(state.Name, name, StringComparison.OrdinalIgnoreCase) || dx * dx + dz * dz >= 1d) continue;
            float baseX = state.X - Slots[state.Slot].X, baseZ = state.Z - Slots[state.Slot].Z;
            for (int offset = 1; offset < Slots.Length; offset++)
            {
                int slot = (state.Slot + offset) % Slots.Length;
                float candidateX = baseX + Slots[slot].X, candidateZ = baseZ + Slots[slot].Z;
                dx = candidateX - x; dz = candidateZ - z;
                if (dx * dx + dz * dz <= 1.21d || dx * dx + dz * dz > 9d) continue;
                // Each move bumps the revision so the next save writes it; Y is reported as 0
                // because only X and Z are stored.
                _states[identity] = new MarkerPublicationState(state.Name, slot, candidateX, candidateZ); _revision++; changed = true;
                _published?.Invoke(new MapMarker(state.Name, state.X, 0f, state.Z, identity), new MapMarker(state.Name, baseX, 0f, baseZ, identity), new MapMarker(state.Name, candidateX, 0f, candidateZ, identity), slot);
                break;
            }
        }
        return changed;
    }

    public bool Load()
    {
        // A missing file with a surviving backup is treated as damage, not as an empty world.
        if (!File.Exists(FilePath)) { if (File.Exists(FilePath + ".bak")) throw new InvalidDataException("Marker refresh state is missing but its backup exists: " + FilePath); return false; }
        Dictionary<string, MarkerPublicationState> states;
        using (var file = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // 52 bytes is the smallest valid file: a 20-byte header of magic, version, world and
            // count plus the 32-byte SHA-256 trailer.
            if (file.Length < 52 || file.Length > 20971520) throw new InvalidDataException("Invalid marker refresh state length.");
            using var read = new BinaryReader(file); var body = read.ReadBytes((int)file.Length - 32);
            var checksum = read.ReadBytes(32); using var digest = SHA256.Create(); if (!digest.ComputeHash(body).SequenceEqual(checksum)) throw new InvalidDataException("Marker refresh state checksum mismatch.");
            using var reader = new BinaryReader(new MemoryStream(body, false), new UTF8Encoding(false, true));
            if (reader.ReadUInt32() != _magic || reader.ReadInt32() != 1 || reader.ReadInt64() != _world) throw new InvalidDataException("Unsupported marker refresh state format or world.");
            int count = reader.ReadInt32(); if (count < 0 || count > 4096) throw new InvalidDataException("Invalid marker refresh state count.");
            states = new Dictionary<string, MarkerPublicationState>(StringComparer.Ordinal);
            // The rules from Apply are checked again, so a file cannot bring in empty or duplicate
            // keys, an out-of-range slot or non-finite coordinates.
            for (int i = 0; i < count; i++) { string id = ReadString(reader, 256), name = ReadString(reader, 4096); int slot = reader.ReadInt32(); float x = reader.ReadSingle(), z = reader.ReadSingle(); if (id.Length == 0 || states.ContainsKey(id) || slot < 0 || slot >= Slots.Length || !SharedMapExploration.Finite(x) || !SharedMapExploration.Finite(z)) throw new InvalidDataException("Invalid marker refresh record."); states.Add(id, new MarkerPublicationState(name, slot, x, z)); }
            if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing marker refresh data.");
        }
        // The map is assigned only after the whole file has parsed, so a failed Load keeps the
        // current map.
        _states = states;
        _revision = _savedRevision = 0;
        return true;
    }

    /// <summary>
    /// Decodes the 7-bit length prefix that BinaryWriter puts before strings, low bits first, in at
    /// most five bytes; a fifth byte above 7 ends in the length error. Example: bytes 0x85 0x01
    /// give 5 + 128 = 133 bytes, which must fit both maximum and the remaining body.
    /// </summary>
    private static string ReadString(BinaryReader reader, int maximum) { uint n = 0; for (int s = 0; s <= 28; s += 7) { byte b = reader.ReadByte(); if (s == 28 && b > 7) break; n |= (uint)(b & 0x7f) << s; if ((b & 0x80) == 0) { if (n > maximum || n > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Oversized or truncated marker refresh string."); return new UTF8Encoding(false, true).GetString(reader.ReadBytes((int)n)); } } throw new InvalidDataException("Invalid marker refresh string length."); }

    public bool SaveIfDue(float now, float interval)
    {
        bool saved = Persistence.Poll();
        if (saved) _savedRevision = Persistence.CompletedGeneration;
        // The snapshot writer is asynchronous. A due or failed previous
        // write must suppress the next snapshot instead of serializing every
        // frame or queueing multiple writers for the same final file.
        if (Persistence.Pending) return saved;
        // A coordinator, when set, decides when this store may snapshot and is told whether one is
        // owed; otherwise a non-positive interval is always due.
        bool allowed = Preparation is { } coordinator ? coordinator.Ready(_nextSave, now, interval, _revision != _savedRevision) : interval <= 0f || _nextSave.Ready(now);
        if (!allowed) return saved;
        // The timer moves on even when nothing is dirty, so clean stores are rechecked only once
        // per interval.
        _nextSave.Postpone(now, interval);
        if (_revision != _savedRevision)
            SnapshotPreparation.Queue(Preparation, now, Persistence, Snapshot, _revision);
        return saved;
    }

    public bool Save()
    {
        bool saved = Persistence.Poll(true);
        if (saved) _savedRevision = Persistence.CompletedGeneration;
        if (_revision == _savedRevision) return saved;
        long generation = _revision; Persistence.Write(Snapshot()); _savedRevision = generation; return true;
    }

    private byte[] Snapshot()
    {
        // Records are sorted by ordinal key so equal state gives equal bytes; leaveOpen keeps the
        // stream usable after disposing the writer flushes it, and strings get the length prefixes
        // that ReadString reads.
        using var stream = new MemoryStream(); using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true), true)) { writer.Write(_magic); writer.Write(1); writer.Write(_world); writer.Write(_states.Count); foreach (var pair in _states.OrderBy(p => p.Key, StringComparer.Ordinal)) { writer.Write(pair.Key); writer.Write(pair.Value.Name); writer.Write(pair.Value.Slot); writer.Write(pair.Value.X); writer.Write(pair.Value.Z); } }
        return stream.ToArray();
    }
}
