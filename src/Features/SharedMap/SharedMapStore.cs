/*
 * Saves one world's shared exploration grid to a binary file and loads it back. Load checks the
 * file length, a SHA-256 trailer over the payload, and a header before it imports the packed bits.
 * SaveIfDue runs on each call, polls the background writer, and queues a snapshot only when the
 * explored-pixel count has changed and the schedule allows it. Save waits for pending writes and
 * then writes directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using HeimKit.Core.Lifecycle;

namespace HeimKit.Features.SharedMap;

public sealed class SharedMapStore
{
    private const uint Magic = 0x4D534B48;
    private readonly long _world;
    private readonly SharedMapExploration _map;
    private int _savedPixels;
    private SnapshotFile? _snapshotFile;
    private SnapshotFile Persistence => _snapshotFile ??= new SnapshotFile(FilePath);
    public string FilePath { get; }
    private readonly HeimKit.Core.Scheduling.ScheduleToken _nextSave = new();

    public SharedMapStore(string directory, long world, SharedMapExploration map)
    {
        _world = world;
        _map = map;
        // The world id is written as 16 uppercase hex digits, so world 255 gives
        // "world-00000000000000FF.map".
        FilePath = Path.Combine(directory, "world-" + world.ToString("X16", CultureInfo.InvariantCulture) + ".map");
    }

    public bool Load()
    {
        if (!File.Exists(FilePath))
        {
            // If the backup exists without the main file, this throws instead of returning false,
            // so an empty map is never started in its place.
            if (File.Exists(FilePath + ".bak")) throw new InvalidDataException("Community map is missing but its backup exists: " + FilePath);
            return false;
        }
        using var file = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Rounds bits up to whole bytes: a side of 101 gives 10201 bits, and (10201+7)/8 = 1276
        // bytes.
        int packedSize = (_map.Size * _map.Size + 7) / 8;
        // The header takes 28 bytes (4+4+8+4+4+4), followed by the packed grid and the 32-byte
        // hash.
        if (file.Length != 28 + packedSize + 32) throw new InvalidDataException("Invalid community-map length: " + FilePath);
        using var reader = new BinaryReader(file, Encoding.UTF8, true);
        var payload = reader.ReadBytes(28 + packedSize); var expected = reader.ReadBytes(32);
        using (var sha = SHA256.Create()) if (!sha.ComputeHash(payload).AsSpan().SequenceEqual(expected)) throw new InvalidDataException("Community-map checksum mismatch: " + FilePath);
        using var data = new BinaryReader(new MemoryStream(payload, false));
        if (data.ReadUInt32() != Magic || data.ReadInt32() != 1 || data.ReadInt64() != _world || data.ReadInt32() != _map.Size || data.ReadSingle() != _map.PixelSize || data.ReadInt32() != packedSize) throw new InvalidDataException("Unsupported community-map format, world or grid: " + FilePath);
        _map.ImportPacked(data.ReadBytes(packedSize));
        // The imported count becomes the saved baseline, so Clean is true right after loading.
        _savedPixels = _map.ExploredPixels;
        return true;
    }

    internal bool Clean => _savedPixels == _map.ExploredPixels && _snapshotFile?.Pending != true;
    internal SnapshotPreparation? Preparation { get; set; }

    public bool SaveIfDue(float now, float interval)
    {
        bool completed = Poll();
        if (Persistence.Pending) return completed;
        // A Preparation decides readiness from whether pixels changed. Without one, a positive
        // interval waits on the token, and an interval of zero or less passes every time.
        if (Preparation is { } preparation
            ? !preparation.Ready(_nextSave, now, interval, _savedPixels != _map.ExploredPixels)
            : interval > 0f && !_nextSave.Ready(now)) return completed;
        _nextSave.Postpone(now, interval);
        if (_savedPixels != _map.ExploredPixels)
        {
            SnapshotPreparation.Queue(Preparation, now, Persistence, Snapshot, _map.ExploredPixels);
        }
        return completed;
    }

    private bool Poll(bool wait = false)
    {
        if (!Persistence.Poll(wait)) return false;
        // The completed generation is taken as the pixel count of the finished write. The checked
        // cast throws if it is outside the int range.
        _savedPixels = checked((int)Persistence.CompletedGeneration);
        return true;
    }
    public bool Save(bool initialize = false)
    {
        bool completed = Poll(true);
        // Passing initialize forces a write even when nothing has changed.
        if (!initialize && _savedPixels == _map.ExploredPixels) return completed;
        // The count is read before the snapshot, so pixels added while it is taken stay unsaved
        // and trigger the next save.
        int exploredPixels = _map.ExploredPixels;
        Persistence.Write(Snapshot());
        _savedPixels = exploredPixels;
        return true;
    }

    private byte[] Snapshot()
    {
        var packed = _map.ExportPacked();
        using var output = new MemoryStream();
        using (var writer = new BinaryWriter(output, Encoding.UTF8, true))
        {
            writer.Write(Magic); writer.Write(1); writer.Write(_world); writer.Write(_map.Size); writer.Write(_map.PixelSize); writer.Write(packed.Length); writer.Write(packed);
        }
        return output.ToArray();
    }
}
