/*
 * Keeps the landmark markers discovered in one world, either spawners or runestones, keyed by a
 * 64-character hex identity. Discover and Retire change the in-memory set and bump a revision
 * counter. Read builds sorted, filtered lists that stay cached until the next change. Load
 * replaces the whole set from a checksummed binary file, so changes made before it are discarded.
 * SaveIfDue and Save serialize the set through Snapshot whenever the revision differs from the
 * last saved one.
 */
namespace HeimKit.Features.SharedMap;

using System.Security.Cryptography;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Scheduling;
using HeimKit.Features.SharedMap.Models;

public sealed class SharedMapLandmarkStore
{
    /// <summary>
    /// Caps on stored records and on one published list; Load checks its record count against the
    /// first, and Read throws above the second.
    /// </summary>
    public const int MaximumDiscoveries = 65536, MaximumMarkers = 4096;
    const uint Magic = 0x4C4D4B48;
    readonly long _world;
    readonly bool _spawners;
    readonly byte _kind;
    readonly Func<string, bool>? _publish;
    /// <summary>
    /// _revision counts changes and _savedRevision holds the revision last written, so the store is
    /// dirty whenever they differ.
    /// </summary>
    long _revision, _savedRevision;
    /// <summary>
    /// Cached Read results with and without retired spawners; each is set to null whenever the
    /// records it was built from change.
    /// </summary>
    IReadOnlyList<MapMarker>? _activeMarkers, _historicalMarkers;
    Dictionary<string, MapMarker> _records = new(StringComparer.Ordinal);
    HashSet<string> _retired = new(StringComparer.Ordinal);
    readonly ScheduleToken _nextSave = new();
    public string FilePath { get; }
    public int Count => _records.Count;

    public SharedMapLandmarkStore(string directory, long world, bool spawners) : this(directory, world,
        spawners ? ".spawners" : ".runestones", spawners ? (byte)1 : (byte)0) { }
    /// <summary>
    /// Kind 1 marks a spawner store, and only spawner stores allow retiring. The file name holds
    /// the world as 16 hex digits, so world 255 with extension .spawners gives
    /// world-00000000000000FF.spawners.
    /// </summary>
    public SharedMapLandmarkStore(string directory, long world, string extension, byte kind, Func<string, bool>? publish = null)
    {
        _world = world; _spawners = kind == 1; _kind = kind; _publish = publish;
        FilePath = Path.Combine(directory, $"world-{world:X16}{extension}");
    }
    public bool Contains(string identity) => _records.ContainsKey(identity);
    /// <summary>
    /// Spawner identities are built with height 0, so one spawner keeps the same identity at any
    /// height, though the height must still be finite.
    /// </summary>
    public static string SourceIdentity(string prefab, float x, float y, float z, string path, bool spawner)
    {
        if (!SharedMapExploration.Finite(y)) throw new ArgumentException("Invalid source height.");
        return SharedMapDungeonIdentity.Create(prefab, x, spawner ? 0 : y, z, path);
    }
    public bool Retired(string identity) => _retired.Contains(identity);
    /// <summary>
    /// The identities of retired spawners.
    /// </summary>
    public IReadOnlyCollection<string> RetiredIds => _retired;
    /// <summary>
    /// Applied to every discovery and every loaded record: a name of 1 to 128 UTF-8 bytes without
    /// '$', finite coordinates, |X| and |Z| at most 100000, and |Y| below 4000.
    /// </summary>
    static bool Valid(MapMarker marker) => SharedMapPinRemovals.ValidId(marker.Identity) && marker.Name.Length > 0 &&
        System.Text.Encoding.UTF8.GetByteCount(marker.Name) <= 128 && !marker.Name.Contains("$") && SharedMapExploration.Finite(marker.X) &&
        SharedMapExploration.Finite(marker.Y) && SharedMapExploration.Finite(marker.Z) && Math.Abs(marker.X) <= 100000 && Math.Abs(marker.Z) <= 100000 && Math.Abs(marker.Y) < 4000;
    public bool Discover(MapMarker marker, float? playerX, float? playerZ, float radius, SharedMapExploration map, bool retrospective)
    {
        if (!Valid(marker)) throw new InvalidDataException("Invalid landmark discovery.");
        // Distance is compared squared in double, and a marker exactly on the radius counts as
        // inside. For example, a player at (0,0) with radius 5 and a marker at (3,4) gives 25 <=
        // 25. A missing or nonfinite position or radius counts as outside.
        bool inside = playerX.HasValue && playerZ.HasValue && SharedMapExploration.Finite(playerX.Value) && SharedMapExploration.Finite(playerZ.Value) &&
            SharedMapExploration.Finite(radius) && radius > 0 && Math.Pow((double)marker.X - playerX!.Value, 2) + Math.Pow((double)marker.Z - playerZ!.Value, 2) <= (double)radius * radius;
        // Outside the radius, a marker is still taken in retrospective mode if the map has its
        // spot explored.
        if (!inside && !(retrospective && map.IsExplored(marker.X, marker.Z))) return false;
        if (_records.TryGetValue(marker.Identity, out MapMarker existing))
        {
            // A known identity with different data means two sources collide; Y is skipped for
            // spawners because their identity ignores height.
            if (existing.X != marker.X || (!_spawners && existing.Y != marker.Y) || existing.Z != marker.Z || existing.Name != marker.Name)
                throw new InvalidDataException("Conflicting landmark source identity.");
            return false;
        }
        // The limit applies only to new identities, so a repeated known marker still returns false
        // instead of throwing.
        if (Count >= MaximumDiscoveries) throw new InvalidOperationException("Landmark discovery limit exceeded; prior data was retained.");
        _records.Add(marker.Identity, marker); ++_revision; _activeMarkers = _historicalMarkers = null; return true;
    }
    public bool Retire(string identity)
    {
        // Returns false for runestone stores, unknown identities and already retired ones, so only
        // a first retirement bumps the revision. Only the active list drops retired entries, so
        // only its cache is cleared.
        if (!_spawners || !_records.ContainsKey(identity) || !_retired.Add(identity)) return false;
        ++_revision; _activeMarkers = null; return true;
    }
    public IReadOnlyList<MapMarker> Read(bool enabled, bool removeDestroyed = true)
    {
        if (!enabled) return [];
        if ((removeDestroyed ? _activeMarkers : _historicalMarkers) is { } cachedMarkers) return cachedMarkers;
        // Spawner stores list only names that pass the physical spawner check, and the publish
        // filter, when given, applies to either kind. Sorting by identity keeps the order stable
        // between calls.
        IReadOnlyList<MapMarker> markers = _records.Where(p => (!_spawners || SharedMapLandmarkPrefab.PhysicalSpawnerLabel(p.Value.Name)) &&
            (!removeDestroyed || !_retired.Contains(p.Key)) && (_publish == null || _publish(p.Value.Name))).OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value).ToArray();
        // Throws before caching, so each later call rebuilds and throws again until the records
        // change.
        if (markers.Count > MaximumMarkers) throw new InvalidOperationException("Landmark publication limit exceeded; prior table data must be retained.");
        if (removeDestroyed) _activeMarkers = markers; else _historicalMarkers = markers;
        return markers;
    }
    public bool Load()
    {
        if (!File.Exists(FilePath))
        {
            // A backup without its main file is treated as damage rather than as an empty store.
            if (File.Exists(FilePath + ".bak")) throw new InvalidDataException("Landmark store is missing beside its backup.");
            return false;
        }
        using FileStream stream = new(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // 53 bytes is the 21-byte header with no records plus the 32-byte hash. Each record takes
        // at most 32+2+128+12+1 = 175 bytes, and 65536 × 175 + 53 = 11,468,853.
        if (stream.Length is < 53 or > 11_468_853) throw new InvalidDataException("Invalid landmark store length.");
        using BinaryReader outer = new(stream); byte[] body = outer.ReadBytes((int)stream.Length - 32);
        // The last 32 bytes must be the SHA-256 of everything before them.
        using var hasher = SHA256.Create(); if (!hasher.ComputeHash(body).SequenceEqual(outer.ReadBytes(32))) throw new InvalidDataException("Landmark checksum mismatch.");
        using BinaryReader reader = new(new MemoryStream(body, false), new System.Text.UTF8Encoding(false, true));
        // The header must carry format 1 and this store's world and kind, so a file for another
        // world or kind is refused.
        if (reader.ReadUInt32() != Magic || reader.ReadInt32() != 1 || reader.ReadInt64() != _world || reader.ReadByte() != _kind) throw new InvalidDataException("Landmark schema, world or source kind mismatch.");
        int count = reader.ReadInt32(); if (count is < 0 or > MaximumDiscoveries) throw new InvalidDataException("Invalid landmark record count.");
        var records = new Dictionary<string, MapMarker>(StringComparer.Ordinal); var retired = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < count; ++i)
        {
            byte[] id = reader.ReadBytes(32); if (id.Length != 32) throw new EndOfStreamException();
            int nameLength = reader.ReadUInt16(); if (nameLength is < 1 or > 128) throw new InvalidDataException("Invalid landmark label length.");
            byte[] raw = reader.ReadBytes(nameLength); if (raw.Length != nameLength) throw new EndOfStreamException();
            // The 32 id bytes become 64 lowercase hex characters, the inverse of the parsing in
            // Snapshot. The label is decoded strictly, so invalid UTF-8 throws.
            MapMarker marker = new(new System.Text.UTF8Encoding(false, true).GetString(raw), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), BitConverter.ToString(id).Replace("-", "").ToLowerInvariant());
            byte isRetired = reader.ReadByte();
            // Runestone records may not be retired, and duplicate identities are refused.
            if (!Valid(marker) || isRetired > 1 || (!_spawners && isRetired != 0) || records.ContainsKey(marker.Identity)) throw new InvalidDataException("Invalid landmark record.");
            records.Add(marker.Identity, marker); if (isRetired == 1) retired.Add(marker.Identity);
        }
        if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing landmark data.");
        // The new collections are filled aside and swapped in only after the whole file parses, so
        // any failure leaves the prior state untouched; the loaded state counts as saved.
        _records = records; _retired = retired; _savedRevision = _revision; _activeMarkers = _historicalMarkers = null; return true;
    }
    SnapshotFile? _snapshotFile;
    SnapshotFile Persistence => _snapshotFile ??= new(FilePath);
    internal bool Clean => _revision == _savedRevision && _snapshotFile?.Pending != true;
    internal SnapshotPreparation? Preparation { get; set; }
    public bool SaveIfDue(float now, float interval)
    {
        // A finished background write marks its generation as saved, so changes made after it was
        // queued keep the store dirty.
        bool done = Persistence.Poll(wait: false); if (done) _savedRevision = Persistence.CompletedGeneration;
        if (Persistence.Pending) return done;
        // Without a Preparation, an interval of zero or less makes every call due.
        bool due = Preparation?.Ready(_nextSave, now, interval, _revision != _savedRevision) ?? (interval <= 0f || _nextSave.Ready(now));
        if (!due) return done;
        // The timer moves forward even when nothing is dirty, so a clean check also waits a full
        // interval.
        _nextSave.Postpone(now, interval);
        if (_revision != _savedRevision) SnapshotPreparation.Queue(Preparation, now, Persistence, Snapshot, _revision);
        return done;
    }
    public bool Save()
    {
        bool completed = Persistence.Poll(wait: true); if (completed) _savedRevision = Persistence.CompletedGeneration;
        if (_revision == _savedRevision) return completed;
        // The revision is captured before writing and recorded as saved afterwards.
        long generation = _revision; Persistence.Write(Snapshot()); _savedRevision = generation; return true;
    }
    byte[] Snapshot()
    {
            using MemoryStream memory = new(); using BinaryWriter writer = new(memory, System.Text.Encoding.UTF8, true);
            // Writes the same header and record layout that Load reads, with records in ordinal
            // identity order so equal contents give identical bytes.
            writer.Write(Magic); writer.Write(1); writer.Write(_world); writer.Write(_kind); writer.Write(Count);
            foreach (MapMarker marker in _records.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value))
            {
                // Each 64-character hex identity is written as 32 raw bytes.
                for (int i = 0; i < 64; i += 2) writer.Write(byte.Parse(marker.Identity.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture));
                byte[] labelBytes = System.Text.Encoding.UTF8.GetBytes(marker.Name);
                writer.Write((ushort)labelBytes.Length); writer.Write(labelBytes); writer.Write(marker.X); writer.Write(marker.Y); writer.Write(marker.Z); writer.Write((byte)(Retired(marker.Identity) ? 1 : 0));
            }
            return memory.ToArray();
    }
}
