/*
 * Tracks where each portal's map pin is published. Each pin sits at one of nine offset slots
 * around the portal's real position, and a rename or a nearby obsolete pin moves it to another
 * slot so the new pin is kept apart from the old one. Apply takes the full current portal list,
 * validates it, works out published positions and reports changes through two optional callbacks.
 * AvoidObsoletePin moves stored entries away from a given pin. Both raise a revision counter, and
 * Save or SaveIfDue write a per-world checksummed file only when that counter has moved; Load
 * reads the file back.
 */
using HeimKit.Features.SharedMap.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace HeimKit.Features.SharedMap;
/// <summary>
/// published receives (previous published marker or null, raw input, new published marker, slot);
/// removed receives the identity and label of each portal that disappeared.
/// </summary>
public sealed class SharedMapPortalRefresh(string directory, long world, Action<PortalMarker, PortalMarker, PortalMarker, int>? published = null, Action<string, string>? removed = null)
{
    /// <summary>
    /// Leading header value that Save writes and Load requires.
    /// </summary>
    private const uint Magic = 0x52504B48;
    private readonly long _world = world;
    private readonly Action<PortalMarker, PortalMarker, PortalMarker, int>? _published = published;
    private readonly Action<string, string>? _removed = removed;
    /// <summary>
    /// Save writes only while these differ; Apply and AvoidObsoletePin raise _revision, and a
    /// successful Save or Load brings the two into line.
    /// </summary>
    private long _revision, _savedRevision;
    /// <summary>
    /// Earliest time SaveIfDue will try again; it starts at 0, so the first call with a
    /// non-negative time attempts a save.
    /// </summary>
    private float _nextSave;
    /// <summary>
    /// Keyed by portal identity with ordinal comparison, matching the keys Load accepts and the
    /// order Save writes.
    /// </summary>
    private Dictionary<string, PortalRefreshState> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// The world id becomes 16 hex digits, so world 255 gives "world-00000000000000FF.portal-pins"
    /// and -1 gives all F's.
    /// </summary>
    public string FilePath { get; } = Path.Combine(directory, "world-" + world.ToString("X16", CultureInfo.InvariantCulture) + ".portal-pins");
    public int Count => _states.Count;

    /// <summary>
    /// Treats markers as the complete current set, so any stored identity missing from it is
    /// removed. It returns published markers in input order, and any exception leaves the stored
    /// state untouched because _states is swapped only at the end.
    /// </summary>
    public IReadOnlyList<PortalMarker> Apply(IReadOnlyList<PortalMarker> markers)
    {
        // This is the same limit Load puts on the record count, so any set accepted here can be
        // read back.
        if (markers.Count > 4096) throw new InvalidDataException("Too many portal publications.");
        var states = new Dictionary<string, PortalRefreshState>(StringComparer.Ordinal);
        var effective = new List<PortalMarker>();
        // A count difference alone marks a change, so a removal is caught even when every
        // remaining input matches its stored state.
        var changed = _states.Count != markers.Count;
        foreach (var input in markers)
        {
            // The byte limits equal the maximums ReadString enforces on load, and a repeated
            // identity within one call is rejected.
            if (string.IsNullOrEmpty(input.Identity) || Encoding.UTF8.GetByteCount(input.Identity) > 256
                || Encoding.UTF8.GetByteCount(input.Name) > 4096 || !SharedMapExploration.Finite(input.X)
                || !SharedMapExploration.Finite(input.Y) || !SharedMapExploration.Finite(input.Z)
                || states.ContainsKey(input.Identity)) throw new InvalidDataException("Invalid portal publication identity, label or position.");
            _states.TryGetValue(input.Identity, out var previous);
            // A new identity starts at slot 0 (no offset); an identity whose label is unchanged
            // keeps its slot even if the portal moved.
            var slot = previous?.Slot ?? 0;
            // On rename, step to later slots until the pin is more than 1.1 units from the old
            // pin. With an old pin at (10,5), slot 0, and an unmoved portal, slot 1 gives (12,5),
            // a squared distance of 4 > 1.21.
            if (previous != null && previous.Name != input.Name)
                for (var tries = 0; tries < Slots.Length; tries++)
                {
                    slot = (slot + 1) % Slots.Length;
                    double dx = input.X + Slots[slot].x - previous.X;
                    double dz = input.Z + Slots[slot].z - previous.Z;
                    if (dx * dx + dz * dz > 1.21d) break;
                    // The ninth step wraps back to the starting slot, so failing there means every
                    // slot was too close.
                    if (tries == Slots.Length - 1) throw new InvalidDataException("No separated portal publication position available.");
                }
            var x = input.X + Slots[slot].x;
            var z = input.Z + Slots[slot].z;
            // Adding the offset can overflow a very large coordinate to infinity.
            if (!SharedMapExploration.Finite(x) || !SharedMapExploration.Finite(z))
                throw new InvalidDataException("Invalid published portal position.");
            states.Add(input.Identity, new PortalRefreshState(input.Name, slot, x, z));
            effective.Add(new PortalMarker(input.Name, x, input.Y, z, input.Identity));
            changed |= previous == null || previous.Name != input.Name || previous.Slot != slot || previous.X != x || previous.Z != z;
        }
        // Nothing differs: no revision bump and no callbacks.
        if (!changed) return effective;
        var previousStates = _states;
        // States are swapped before the callbacks run, so a callback reading Count sees the new
        // set.
        _states = states; _revision++;
        if (_removed != null) foreach (var past in previousStates) if (!states.ContainsKey(past.Key)) _removed(past.Key, past.Value.Name);
        if (_published != null) for (var index = 0; index < markers.Count; index++)
            {
                var input = markers[index]; var next = effective[index]; previousStates.TryGetValue(input.Identity, out var previous);
                // Changes only to Y or only to the slot are not reported. The previous marker
                // takes the input's Y because state stores none, and it is null for a new
                // identity.
                if (previous == null || previous.Name != input.Name || previous.X != next.X || previous.Z != next.Z)
                    _published(previous == null ? null! : new PortalMarker(previous.Name, previous.X, input.Y, previous.Z, input.Identity), input, next, states[input.Identity].Slot);
            }
        return effective;
    }

    /// <summary>
    /// For each entry whose label matches ignoring case and whose pin lies within 1 unit of (x, z),
    /// moves it to a slot 1.1 to 3 units from that point. Returns whether any entry moved.
    /// </summary>
    public bool AvoidObsoletePin(string name, float x, float z)
    {
        var changed = false;
        // The loop runs over a copy of the keys because entries are replaced inside it.
        foreach (var identity in _states.Keys.ToArray())
        {
            var state = _states[identity];
            var dx = (double)state.X - x;
            var dz = (double)state.Z - z;
            if (!string.Equals(state.Name, name, StringComparison.OrdinalIgnoreCase) || dx * dx + dz * dz >= 1.0) continue;
            // Removing the current slot's offset recovers the portal's base position.
            var baseX = state.X - Slots[state.Slot].x;
            var baseZ = state.Z - Slots[state.Slot].z;
            // Steps start at 1, so the current slot is never chosen again.
            for (var step = 1; step < Slots.Length; step++)
            {
                var next = (state.Slot + step) % Slots.Length;
                var nx = baseX + Slots[next].x;
                var nz = baseZ + Slots[next].z;
                dx = (double)nx - x; dz = (double)nz - z;
                // With the obsolete pin at (0,0) and the entry at slot 0 on (0,0), slot 1 at (2,0)
                // has a squared distance of 4, inside (1.21, 9], and is taken.
                if (dx * dx + dz * dz <= 1.21d || dx * dx + dz * dz > 9.0d) continue;
                _states[identity] = new PortalRefreshState(state.Name, next, nx, nz); _revision++; changed = true;
                _published?.Invoke(new PortalMarker(state.Name, state.X, 0, state.Z, identity), new PortalMarker(state.Name, baseX, 0, baseZ, identity), new PortalMarker(state.Name, nx, 0, nz, identity), next);
                // Only the first fitting slot is used; if none fits, the entry is left as it was.
                break;
            }
        }
        return changed;
    }
    /// <summary>
    /// Returns false when there is no file to read. It throws on any invalid file and replaces the
    /// current state only after every check passes.
    /// </summary>
    public bool Load()
    {
        // A backup without a main file means a save was interrupted, so loading empty state would
        // lose data.
        if (!File.Exists(FilePath)) return File.Exists(FilePath + ".bak") ? throw new InvalidDataException("Portal refresh state is missing but its backup exists: " + FilePath) : false;
        using var file = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read); using var r = new BinaryReader(file);
        // 52 bytes is the smallest valid file: a 20-byte header with zero records plus the 32-byte
        // SHA-256 trailer.
        if (file.Length < 52 || file.Length > 20971520) throw new InvalidDataException("Invalid portal refresh state length.");
        var data = r.ReadBytes((int)file.Length - 32); var checksum = r.ReadBytes(32);
        using var sha = SHA256.Create(); if (!sha.ComputeHash(data).SequenceEqual(checksum)) throw new InvalidDataException("Portal refresh state checksum mismatch.");
        using var reader = new BinaryReader(new MemoryStream(data, false), new UTF8Encoding(false, true));
        // Only format version 1 is accepted, and the file must belong to this world.
        if (reader.ReadUInt32() != Magic || reader.ReadInt32() != 1 || reader.ReadInt64() != _world) throw new InvalidDataException("Unsupported portal refresh state format or world.");
        var count = reader.ReadInt32(); if (count < 0 || count > 4096) throw new InvalidDataException("Invalid portal refresh state count.");
        var states = new Dictionary<string, PortalRefreshState>(StringComparer.Ordinal);
        // Records use the same limits as Apply. A record cut short raises EndOfStreamException
        // from the reader, not InvalidDataException.
        for (var i = 0; i < count; i++) { var id = ReadString(reader, 256); var name = ReadString(reader, 4096); var slot = reader.ReadInt32(); var x = reader.ReadSingle(); var z = reader.ReadSingle(); if (id.Length == 0 || states.ContainsKey(id) || slot < 0 || slot >= Slots.Length || !SharedMapExploration.Finite(x) || !SharedMapExploration.Finite(z)) throw new InvalidDataException("Invalid portal refresh record."); states.Add(id, new PortalRefreshState(name, slot, x, z)); }
        // Both revisions reset to 0, so freshly loaded state is not written again until it
        // changes.
        if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing portal refresh data."); _states = states; _revision = _savedRevision = 0; return true;
    }
    /// <summary>
    /// Reads the 7-bit length prefix that BinaryWriter.Write(string) emits, low bits first with the
    /// high bit as a continuation flag; for example 0xAC 0x02 is 44 + 2·128 = 300.
    /// </summary>
    private static string ReadString(BinaryReader reader, int maximum)
    {
        uint length = 0;
        for (var shift = 0; shift <= 28; shift += 7) {
            // A fifth byte may hold only 3 bits, which keeps the length within 31 bits.
            var b = reader.ReadByte(); if (shift == 28 && b > 7) throw new InvalidDataException("Invalid portal refresh string length.");
            // The length counts bytes and must fit both the maximum and the data left. The strict
            // decoder throws on invalid UTF-8.
            length |= (uint)(b & 0x7F) << shift; if ((b & 0x80) == 0) { if (length > maximum || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Oversized or truncated portal refresh string."); return new UTF8Encoding(false, true).GetString(reader.ReadBytes((int)length)); }
        }
        throw new InvalidDataException("Invalid portal refresh string length.");
    }
    /// <summary>
    /// The next attempt time moves forward even when Save finds nothing to write.
    /// </summary>
    public bool SaveIfDue(float now, float interval) { if (now < _nextSave) return false; _nextSave = now + interval; return Save(); }
    public bool Save()
    {
        // Returns false when nothing changed since the last save or load.
        if (_revision == _savedRevision) return false; Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The unique temporary file sits beside the target so the later replace or move stays in
        // one directory.
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally block removes the temporary file whenever it was not moved into place, such
        // as after a failed write or replace.
        try
        {
            // Records are sorted by identity so the same state always produces the same bytes. The
            // writer leaves payload open so ToArray still works after disposal flushes it.
            using var payload = new MemoryStream(); using (var writer = new BinaryWriter(payload, new UTF8Encoding(false, true), true)) { writer.Write(Magic); writer.Write(1); writer.Write(_world); writer.Write(_states.Count); foreach (var state in _states.OrderBy(p => p.Key, StringComparer.Ordinal)) { writer.Write(state.Key); writer.Write(state.Value.Name); writer.Write(state.Value.Slot); writer.Write(state.Value.X); writer.Write(state.Value.Z); } }
            var data = payload.ToArray(); using var sha = SHA256.Create(); var checksum = sha.ComputeHash(data);
            // CreateNew refuses to overwrite an existing file, and Flush(true) pushes the bytes to
            // disk before the swap.
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(data, 0, data.Length); file.Write(checksum, 0, checksum.Length); file.Flush(true); }
            // Replacing keeps the previous file as ".bak", which Load checks for when the main
            // file is missing.
            if (File.Exists(FilePath)) File.Replace(temporary, FilePath, FilePath + ".bak"); else File.Move(temporary, FilePath);
            // Marked as saved only after the file is in place, so a failed save is retried on the
            // next call.
            _savedRevision = _revision; return true;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// The centre and a ring of eight offsets 2 units apart. Any two slots are at least 2 units
    /// apart, so an unmoved renamed portal always clears 1.1 units on its first step.
    /// </summary>
    private static readonly (float x, float z)[] Slots = [(0, 0), (2, 0), (2, 2), (0, 2), (-2, 2), (-2, 0), (-2, -2), (0, -2), (2, -2)];
}
