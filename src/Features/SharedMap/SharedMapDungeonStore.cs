/*
 * Keeps a per-world set of dungeon entrance markers keyed by identity, along with pickup progress
 * and visited flags, and persists them as a binary payload followed by its SHA-256. Discoveries,
 * progress and visits are kept apart, and only discovered identities can gain progress or visits.
 * Every change increments _revision and clears the cached marker list that Read rebuilds. Saving
 * compares _revision with _savedRevision, and Load replaces all state only after the whole file
 * has validated. SharedMapExploration holds a square grid of explored minimap pixels that
 * DiscoverExplored consults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Scheduling;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap;

public sealed class SharedMapDungeonStore
{
    /// <summary>
    /// First field of every payload; Load rejects any file that does not start with it.
    /// </summary>
    private const uint Magic = 0x47444B48; // HKDG
    private readonly long _world;
    /// <summary>
    /// _revision counts changes since the last load, and _savedRevision is the revision most
    /// recently handed to persistence; any difference means there are unsaved changes.
    /// </summary>
    private long _revision, _savedRevision;
    private Dictionary<string, MapMarker> _discoveries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (int Total, int Picked)> _progress = new(StringComparer.Ordinal);
    private readonly HashSet<string> _visited = new(StringComparer.Ordinal);
    private readonly ScheduleToken _nextSave = new();
    /// <summary>
    /// Labeled marker list cached by Read; each mutation sets it to null so the next Read rebuilds
    /// it.
    /// </summary>
    private IReadOnlyList<MapMarker>? _markers;
    private SnapshotFile? _snapshotFile;
    public const int MaximumDiscoveries = 65536, MaximumMarkers = 4096;
    public string FilePath { get; }
    public int Count => _discoveries.Count;
    public SharedMapDungeonStore(string directory, long world)
    { _world = world; FilePath = Path.Combine(directory, "world-" + world.ToString("X16", CultureInfo.InvariantCulture) + ".entrances"); }
    public bool Contains(string identity) => _discoveries.ContainsKey(identity);
    public bool Visited(string identity) => _visited.Contains(identity);
    public bool Visit(string identity)
    {
        // Only discovered identities can be visited; unknown or already visited ones return false
        // and leave the revision unchanged.
        if (!_discoveries.ContainsKey(identity) || !_visited.Add(identity)) return false;
        _revision++; _markers = null; return true;
    }
    public bool VisitFromPickups(string identity, int total, int picked)
    {
        var progress = ProgressState(identity);
        // Succeeds only when the reported counts equal the stored progress exactly. An identity
        // with no progress yields (0, -1), so total > 0 rejects it.
        return total > 0 && picked > 0 && picked <= total && progress.Total == total && progress.Picked == picked && Visit(identity);
    }

    /// <summary>
    /// If any listed gateway is already visited, every discovered gateway in the list is marked
    /// visited; the first loop stops at the first visited one, and the return value counts only
    /// newly marked entries.
    /// </summary>
    public int ShareVisits(IReadOnlyList<string> locationGateways)
    {
        bool any = false;
        for (int i = 0; i < locationGateways.Count && !any; i++) any = Visited(locationGateways[i]);
        if (!any) return 0;
        int changed = 0;
        for (int i = 0; i < locationGateways.Count; i++) if (Visit(locationGateways[i])) changed++;
        return changed;
    }

    /// <summary>
    /// (0, -1) is the sentinel for no recorded progress; -1 also marks a picked count that is
    /// unknown.
    /// </summary>
    public (int Total, int Picked) ProgressState(string identity)
    { return _progress.TryGetValue(identity, out var progress) ? progress : (0, -1); }

    private static bool Valid(MapMarker m)
    {
        // Names are limited to 128 UTF-8 bytes, the same bound Load enforces on the stored label
        // length. Coordinates must be finite, within ±100000 on X and Z, and strictly under 4000
        // in absolute Y.
        return SharedMapPinRemovals.ValidId(m.Identity) && m.Name.Length > 0 &&
               System.Text.Encoding.UTF8.GetByteCount(m.Name) <= 128 &&
               SharedMapExploration.Finite(m.X) && SharedMapExploration.Finite(m.Y) && SharedMapExploration.Finite(m.Z) &&
               Math.Abs(m.X) <= 100000f && Math.Abs(m.Z) <= 100000f && Math.Abs(m.Y) < 4000f;
    }
    public bool Discover(MapMarker marker)
    {
        // Malformed markers throw, but a duplicate returns false before the limit check, so
        // rediscovering a known marker at the cap does not throw.
        if (!Valid(marker)) throw new InvalidDataException("Invalid dungeon discovery.");
        if (_discoveries.ContainsKey(marker.Identity)) return false;
        if (Count >= MaximumDiscoveries) throw new InvalidOperationException("Dungeon discovery storage limit exceeded; existing discoveries were retained.");
        _discoveries.Add(marker.Identity, marker);
        _revision++; _markers = null; return true;
    }
    public bool DiscoverNearby(MapMarker marker, float playerX, float playerZ, float radius)
    {
        if (!SharedMapExploration.Finite(playerX) || !SharedMapExploration.Finite(playerZ) || !SharedMapExploration.Finite(radius) || radius <= 0f) return false;
        double dx = marker.X - playerX, dz = marker.Z - playerZ;
        // Squared distance on the XZ plane in double: a marker at X 3, Z 4 with the player at the
        // origin and radius 5 gives 25 <= 25, so it is accepted.
        return dx * dx + dz * dz <= (double)radius * radius && Discover(marker);
    }
    public bool DiscoverExplored(MapMarker marker, SharedMapExploration map)
    { return map.IsExplored(marker.X, marker.Z) && Discover(marker); }
    public bool Progress(string identity, int total, int picked, bool verifiedEmpty = false)
    {
        // Progress is kept only for discovered identities, with 0 <= picked <= total.
        if (!_discoveries.ContainsKey(identity) || total < 0 || total > MaximumDiscoveries || picked < 0 || picked > total) return false;
        bool had = _progress.TryGetValue(identity, out var old);
        // A shrinking total or an unverified zero total keeps the old total and sets picked to -1.
        // Stored (10, 3) reported as total 8 becomes (10, -1). With no entry, old is (0, 0), so an
        // unverified zero gives (0, -1).
        var next = total < old.Total || (total == 0 && !verifiedEmpty) ? (old.Total, -1) : (total, picked);
        // An unchanged value returns false without touching the revision.
        if (had && next == old) return false;
        _progress[identity] = next; _revision++; _markers = null; return true;
    }
    public static string ProgressLabel(string name, int total, int picked)
    {
        if (total < 0 || picked < 0 || picked > total) return name;
        // Shows the remaining share rounded up: total 3, picked 1 gives ceil(66.67) = 67, so the
        // label is "Name 67%". A picked value of -1 leaves the plain name, and total 0 gives 0%.
        int percent = total == 0 ? 0 : (int)Math.Ceiling(100.0 * (total - picked) / total);
        return name + " " + percent.ToString(CultureInfo.InvariantCulture) + "%";
    }
    public IReadOnlyList<MapMarker> Read(bool progress = true)
    {
        // Throws above MaximumMarkers even though discoveries may grow to MaximumDiscoveries.
        if (Count > MaximumMarkers)
            throw new InvalidOperationException("Dungeon marker limit exceeded; prior table data must be retained.");
        // Without progress, a fresh uncached array of the stored markers is returned in ordinal
        // key order.
        if (!progress) return _discoveries.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value).ToArray();
        return _markers ??= _discoveries.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p =>
            {
                var m = p.Value; var progress = ProgressState(p.Key);
                // Only visited markers get a percentage appended to their name.
                return new MapMarker(Visited(p.Key) ? ProgressLabel(m.Name, progress.Total, progress.Picked) : m.Name,
                    m.X, m.Y, m.Z, m.Identity);
            }).ToArray();
    }
    public bool Load()
    {
        if (!File.Exists(FilePath))
        {
            // A backup with no main file throws instead of starting empty, so an absent file is
            // never mistaken for an empty store.
            if (File.Exists(FilePath + ".bak")) throw new InvalidDataException("Dungeon discoveries are missing but their backup exists.");
            return false;
        }
        using var file = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Bound the file length before allocating a payload-sized byte array.
        if (file.Length < 52 || file.Length > 11993140) throw new InvalidDataException("Invalid dungeon discovery file length.");
        using var reader = new BinaryReader(file);
        // The layout is the payload followed by a 32-byte SHA-256 of that payload, which is
        // checked before any field is parsed.
        var payload = reader.ReadBytes((int)file.Length - 32);
        var hash = reader.ReadBytes(32);
        using var sha = SHA256.Create();
        if (!sha.ComputeHash(payload).SequenceEqual(hash)) throw new InvalidDataException("Dungeon discovery checksum mismatch.");
        // The strict UTF-8 decoder throws on invalid byte sequences instead of substituting
        // characters.
        using var payloadReader = new BinaryReader(new MemoryStream(payload, false), new System.Text.UTF8Encoding(false, true));
        if (payloadReader.ReadUInt32() != Magic) throw new InvalidDataException("Unsupported dungeon discovery format or world.");
        int format = payloadReader.ReadInt32();
        // Formats 1 to 3 are accepted, and the world id must match this store's world.
        if ((format != 1 && format != 2 && format != 3) || payloadReader.ReadInt64() != _world) throw new InvalidDataException("Unsupported dungeon discovery format or world.");
        int count = payloadReader.ReadInt32();
        if (count < 0 || count > MaximumDiscoveries) throw new InvalidDataException("Invalid dungeon discovery count.");
        // Parsing fills locals, so any exception leaves the current state untouched.
        var discoveries = new Dictionary<string, MapMarker>(StringComparer.Ordinal);
        var progress = new Dictionary<string, (int Total, int Picked)>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            var hashBytes = payloadReader.ReadBytes(32);
            if (hashBytes.Length != 32) throw new InvalidDataException("Truncated dungeon identity.");
            int nameBytes = payloadReader.ReadUInt16(); if (nameBytes < 1 || nameBytes > 128) throw new InvalidDataException("Invalid dungeon label length.");
            var encoded = payloadReader.ReadBytes(nameBytes);
            if (encoded.Length != nameBytes) throw new InvalidDataException("Truncated dungeon label.");
            // Identities are stored as 32 raw bytes and rebuilt as 64 lowercase hex characters;
            // the coordinates are read in X, Y, Z order.
            var marker = new MapMarker(new System.Text.UTF8Encoding(false, true).GetString(encoded), payloadReader.ReadSingle(), payloadReader.ReadSingle(), payloadReader.ReadSingle(),
                BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant());
            if (!Valid(marker) || discoveries.ContainsKey(marker.Identity)) throw new InvalidDataException("Invalid or duplicate dungeon discovery.");
            discoveries.Add(marker.Identity, marker);
            if (format >= 2)
            {
                int total = payloadReader.ReadInt32(), picked = payloadReader.ReadInt32();
                if (total < 0 || total > MaximumDiscoveries || picked < -1 || picked > total) throw new InvalidDataException("Invalid dungeon pickup progress.");
                // A format 2 entry with total 0 gets picked -1, the same as an unverified empty
                // result in Progress.
                if (format == 2 && total == 0) picked = -1;
                progress[marker.Identity] = (total, picked);
            }
            // Format 3 appends one explicit visit byte.
            if (format >= 3)
            {
                byte visit = payloadReader.ReadByte();
                if (visit > 1) throw new InvalidDataException("Invalid dungeon visit state.");
                if (visit == 1) visited.Add(marker.Identity);
            }
        }
        // Any bytes left after the declared count make the file invalid.
        if (payloadReader.BaseStream.Position != payloadReader.BaseStream.Length) throw new InvalidDataException("Trailing dungeon discovery data.");
        // _progress and _visited are readonly, so their contents are replaced rather than the
        // collections.
        _discoveries = discoveries; _progress.Clear();
        foreach (var pair in progress) _progress.Add(pair.Key, pair.Value);
        _visited.Clear(); foreach (string visitIdentity in visited) _visited.Add(visitIdentity);
        // A freshly loaded state counts as saved.
        _revision = _savedRevision = 0; _markers = null; return true;
    }
    private SnapshotFile Persistence => _snapshotFile ??= new SnapshotFile(FilePath, null);
    /// <summary>
    /// Clean requires no unsaved revisions and no write still pending.
    /// </summary>
    internal bool Clean => _revision == _savedRevision && _snapshotFile?.Pending != true;
    internal SnapshotPreparation? Preparation { get; set; }
    public bool SaveIfDue(float now, float interval)
    {
        // Non-blocking poll; a finished write advances _savedRevision to the generation it
        // carried.
        bool completed = Persistence.Poll(false);
        if (completed) _savedRevision = Persistence.CompletedGeneration;
        // While a write is in flight, no further write is queued.
        if (Persistence.Pending) return completed;
        // Without a Preparation, an interval of zero or less makes every call due.
        bool due = Preparation is { } preparation ? preparation.Ready(_nextSave, now, interval, _revision != _savedRevision) :
            interval <= 0f || _nextSave.Ready(now);
        if (!due) return completed;
        // The timer is re-armed even when nothing changed; a snapshot is queued only if the state
        // is dirty.
        _nextSave.Postpone(now, interval);
        if (_revision != _savedRevision) SnapshotPreparation.Queue(Preparation, now, Persistence, Snapshot, _revision);
        return completed;
    }
    public bool Save()
    {
        // Blocks on any pending write, then writes synchronously and records the revision captured
        // before the snapshot was taken.
        bool completed = Persistence.Poll(true);
        if (completed) _savedRevision = Persistence.CompletedGeneration;
        if (_revision == _savedRevision) return completed;
        long generation = _revision;
        Persistence.Write(Snapshot());
        _savedRevision = generation; return true;
    }
    private byte[] Snapshot()
    {
        using var ms = new MemoryStream();
        using (var writer = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
        {
            // Always writes format 3, with the header mirroring what Load checks.
            writer.Write(Magic); writer.Write(3); writer.Write(_world); writer.Write(Count);
            foreach (var marker in _discoveries.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value))
            {
                // Turns the 64 hex characters of the identity back into 32 bytes, the inverse of
                // the conversion in Load.
                for (int i = 0; i < 64; i += 2) writer.Write(byte.Parse(marker.Identity.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                var encoded = System.Text.Encoding.UTF8.GetBytes(marker.Name); writer.Write((ushort)encoded.Length); writer.Write(encoded);
                writer.Write(marker.X); writer.Write(marker.Y); writer.Write(marker.Z);
                // Markers without progress are written as (0, -1).
                var progress = ProgressState(marker.Identity); writer.Write(progress.Total); writer.Write(progress.Picked);
                writer.Write((byte)(Visited(marker.Identity) ? 1 : 0));
            }
        }
        return ms.ToArray();
    }
}

public sealed class SharedMapExploration
{
    public int Size { get; }
    public float PixelSize { get; }
    public float Radius { get; }
    public float Interval { get; }
    public int ExploredPixels { get; private set; }
    /// <summary>
    /// One byte per pixel in row-major order at y * Size + x; nonzero means explored, and every
    /// writer stores 1.
    /// </summary>
    internal byte[] Pixels { get; }
    public SharedMapExploration(int size, float pixelSize, float radius, float interval)
    {
        // (size & (size - 1)) is zero only for powers of two, so 1000 is rejected and 1024
        // accepted.
        if (size is < 16 or > 4096 || (size & (size - 1)) != 0 ||
            !Finite(pixelSize) || pixelSize < 1 || pixelSize > 128 || !Finite(radius) || radius <= 0f || radius > 1000f ||
            !Finite(interval) || interval is < 0.1f or > 60f)
            throw new ArgumentOutOfRangeException(nameof(size), "Unsupported native minimap geometry.");
        Size = size; PixelSize = pixelSize; Radius = radius; Interval = interval; Pixels = new byte[size * size];
    }
    public bool Matches(int size, float pixelSize, float radius, float interval)
    { return Size == size && PixelSize == pixelSize && Radius == radius && Interval == interval; }
    public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private bool TryPixel(float x, float z, out int px, out int py)
    {
        px = py = 0; if (!Finite(x) || !Finite(z)) return false;
        // The grid is centered on the origin: Size 256 with PixelSize 12 covers [-1536, 1536) on
        // both axes.
        float extent = (Size / 2) * PixelSize;
        if (x < -extent || x >= extent || z < -extent || z >= extent) return false;
        // Rounding near the upper edge can reach Size, for example x = 1535 gives 127.92 + 128,
        // which rounds to 256; the check below rejects it.
        px = Utils.RoundToInt(x / PixelSize + Size / 2); py = Utils.RoundToInt(z / PixelSize + Size / 2);
        return px is >= 0 && px < Size && py is >= 0 && py < Size;
    }
    public bool IsExplored(float x, float z) => TryPixel(x, z, out int px, out int py) && Pixels[py * Size + px] != 0;
    public bool IsExploredPixel(int x, int y) => x >= 0 && x < Size && y >= 0 && y < Size && Pixels[y * Size + x] != 0;
    internal int Import(byte[] source, int offset)
    {
        if (offset < 0 || source.Length - offset < Pixels.Length) throw new ArgumentException("Invalid terrain array.");
        return ImportRange(source, offset, 0, Pixels.Length);
    }

    internal int ImportRange(byte[] source, int offset, int start, int length)
    {
        // Writing the bound as start > Pixels.Length - length keeps start + length from
        // overflowing.
        if (offset < 0 || start < 0 || length < 0 || start > Pixels.Length - length || source.Length - offset < start + length)
            throw new ArgumentException("Invalid terrain range.");
        int added = 0;
        // Only newly set pixels are counted, so ExploredPixels stays equal to the number of set
        // pixels.
        for (int i = start; i < start + length; i++) if (source[offset + i] != 0 && Pixels[i] == 0) { Pixels[i] = 1; added++; }
        ExploredPixels += added;
        return added;
    }

    public byte[] ExportPacked()
    {
        // One bit per pixel, least significant bit first, so pixel i goes to bit i % 8 of byte i /
        // 8.
        var packed = new byte[(Pixels.Length + 7) / 8];
        for (int i = 0; i < Pixels.Length; i++) if (Pixels[i] != 0) packed[i / 8] |= (byte)(1 << i % 8);
        return packed;
    }
    public void ImportPacked(byte[] packed)
    {
        if (packed.Length != (Pixels.Length + 7) / 8) throw new ArgumentException("Invalid packed terrain length.");
        int added = 0;
        // Merges set bits and never clears a pixel.
        for (int i = 0; i < Pixels.Length; i++) if ((packed[i / 8] & (1 << i % 8)) != 0 && Pixels[i] == 0) { Pixels[i] = 1; added++; }
        ExploredPixels += added;
    }
    public int Reveal(float x, float z)
    {
        if (!TryPixel(x, z, out int cx, out int cy)) return 0;
        // The radius in pixels is rounded up: Radius 50 with PixelSize 12 gives ceil(4.17) = 5.
        int radius = (int)Math.Ceiling(Radius / PixelSize);
        int added = 0;
        int minY = Math.Max(0, cy - radius), maxY = Math.Min(Size - 1, cy + radius);
        int minX = Math.Max(0, cx - radius), maxX = Math.Min(Size - 1, cx + radius);
        for (int py = minY; py <= maxY; py++)
            for (int px = minX; px <= maxX; px++)
            {
                int dx = px - cx, dy = py - cy;
                // Keeps only pixels inside the disc, measured in pixel units.
                if (dx * dx + dy * dy > radius * radius) continue;
                int index = py * Size + px;
                if (Pixels[index] != 0) continue;
                Pixels[index] = 1; added++;
            }
        ExploredPixels += added; return added;
    }
}
