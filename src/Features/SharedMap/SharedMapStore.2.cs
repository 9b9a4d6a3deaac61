/*
 * Saves and loads one world's shared exploration grid as a single file holding a header, packed
 * pixel bits and a SHA-256 checksum. Load checks the exact length, the checksum, the version, the
 * world id, the grid size and the pixel size before importing. SaveIfDue runs on a schedule and
 * starts a background write only when the explored pixel count changed. Poll collects the finished
 * task, while Save waits for any pending write and then writes synchronously. Each write goes to a
 * unique temporary file that then replaces the target and keeps the prior copy as .bak.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using HeimKit.Core.Scheduling;

namespace HeimKit.Features.SharedMap {
  // Versioned relative-path store with atomic replacement and grid/world validation.
  public sealed class SharedMapStore {
    private const uint Magic = 0x4D534B48; // HKSM
    /// <summary>
    /// World id, written into the header and into the file name as 16 hex digits.
    /// </summary>
    private readonly long _world;
    private readonly SharedMapExploration _map;
    private readonly ScheduleToken _nextSave = new();
    public string FilePath { get; }
    /// <summary>
    /// Explored pixel count at the last completed save; comparing against it decides whether a save
    /// is needed.
    /// </summary>
    private int _savedPixels;
    private Task _write;
    /// <summary>
    /// Count captured when a background write starts, and promoted to _savedPixels once Poll sees
    /// it finish.
    /// </summary>
    private int _writingPixels;

    public SharedMapStore(string directory, long world, SharedMapExploration map) {
      _world = world;
      _map = map;
      FilePath = Path.Combine(
          directory,
          "world-" + world.ToString("X16", CultureInfo.InvariantCulture) + ".map");
    }

    // Missing files are distinguishable so service can fall back to the native map.
    public bool Load() {
      if (!File.Exists(FilePath)) {
        // A backup without a main file is treated as corruption rather than as a fresh world.
        if (File.Exists(FilePath + ".bak"))
          throw new InvalidDataException("Community map is missing but its backup exists: " + FilePath);
        return false;
      }
      using var input = new FileStream(
          FilePath,
          FileMode.Open,
          FileAccess.Read,
          FileShare.Read);
      // One bit per cell, rounded up; for example, Size 10 gives 100 bits, which is 13 bytes. The
      // file holds a 28-byte header (4+4+8+4+4+4), then the bits, then a 32-byte checksum.
      var bytes = (_map.Size * _map.Size + 7) / 8;
      if (input.Length != 28L + bytes + 32L)
        throw new InvalidDataException("Invalid community-map length: " + FilePath);
      using var reader = new BinaryReader(input, Encoding.UTF8, true);
      var payload = reader.ReadBytes(28 + bytes);
      var checksum = reader.ReadBytes(32);
      using var hashing = SHA256.Create();
      if (!hashing.ComputeHash(payload).AsSpan().SequenceEqual(checksum))
        throw new InvalidDataException("Community-map checksum mismatch: " + FilePath);
      using var data = new BinaryReader(new MemoryStream(payload, false));
      if (data.ReadUInt32() != Magic || data.ReadInt32() != 1 ||
          data.ReadInt64() != _world ||
          data.ReadInt32() != _map.Size || data.ReadSingle() != _map.PixelSize ||
          data.ReadInt32() != bytes)
        throw new InvalidDataException("Unsupported community-map format, world or grid: " + FilePath);
      _map.ImportPacked(data.ReadBytes(bytes));
      _savedPixels = _map.ExploredPixels;
      return true;
    }

    public bool SaveIfDue(float now, float interval) {
      var completed = Poll();
      // No new write starts while one is in flight or before the schedule is ready; the return
      // value reports whether an earlier write finished during this call.
      if (_write != null || !_nextSave.Ready(now)) return completed;
      _nextSave.Postpone(now, interval);
      if (_savedPixels == _map.ExploredPixels) return completed;
      _writingPixels = _map.ExploredPixels;
      // The snapshot is taken on the calling thread, so the background task only touches the
      // finished byte array.
      var snapshot = Snapshot();
      _write = Task.Run(() => Write(snapshot));
      return completed;
    }

    private bool Poll(bool wait = false) {
      if (_write == null || (!wait && !_write.IsCompleted)) return false;
      var task = _write;
      _write = null;
      // Rethrows any failure of the background write; in that case _savedPixels is unchanged and a
      // later call tries again.
      task.GetAwaiter().GetResult();
      _savedPixels = _writingPixels;
      return true;
    }

    public bool Save(bool initialize = false) {
      var completed = Poll(true);
      // initialize forces a write even when the pixel count has not changed.
      if (!initialize && _savedPixels == _map.ExploredPixels) return completed;
      var pixels = _map.ExploredPixels;
      Write(Snapshot());
      _savedPixels = pixels;
      return true;
    }

    private byte[] Snapshot() {
      var bits = _map.ExportPacked();
      using var memory = new MemoryStream();
      using var writer = new BinaryWriter(memory, Encoding.UTF8, true);
      writer.Write(Magic);
      writer.Write(1);
      writer.Write(_world);
      writer.Write(_map.Size);
      writer.Write(_map.PixelSize);
      writer.Write(bits.Length);
      writer.Write(bits);
      return memory.ToArray();
    }

    private void Write(byte[] bytes) {
      Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
      // The unique staging name, used with CreateNew, never overwrites an existing file.
      var staging = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try {
        using var hashing = SHA256.Create();
        var checksum = hashing.ComputeHash(bytes);
        using (var output = new FileStream(
                   staging,
                   FileMode.CreateNew,
                   FileAccess.Write,
                   FileShare.None)) {
          output.Write(bytes, 0, bytes.Length);
          output.Write(checksum, 0, checksum.Length);
          // Flush(true) pushes the bytes to disk before the file is swapped into place.
          output.Flush(true);
        }
        if (File.Exists(FilePath))
          File.Replace(staging, FilePath, FilePath + ".bak");
        else File.Move(staging, FilePath);
      }
      finally {
        // Removes the staging file if writing or swapping failed; after a successful replace or
        // move it no longer exists.
        if (File.Exists(staging)) File.Delete(staging);
      }
    }
  }
}
