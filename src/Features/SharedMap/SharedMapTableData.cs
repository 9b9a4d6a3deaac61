/*
 * Reads, checks, merges and re-encodes a shared map table. The table is a gzip-compressed byte
 * layout: a 4-byte version, a 4-byte cell count, one 0/1 byte per exploration cell, and, from
 * version 2, a pin count followed by pins. Incoming tables pass through DecodeSteps, which
 * decompresses and then validates them. MergeSteps then ORs in local exploration, rebuilds the
 * generated marker pins, recompresses only when the bytes changed, and imports the result into the
 * exploration. Every stage is an iterator that yields after bounded work, so Reconciliation can
 * spread it over frames, while the synchronous entry points simply drain the same iterators.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.Scheduling;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap;

public static class SharedMapTableData
{
    /// <summary>
    /// 2 MiB (2 × 1024 × 1024). It caps the compressed input, the compressed merge output and the
    /// pin section allowed when sizing the decompression limit.
    /// </summary>
    public const int MaximumCompressedBytes = 2097152;
    const int MaximumPinBytes = 2097152;
    /// <summary>
    /// 32 KiB. It is the unit of work between yields for the copy, merge, import and compression
    /// loops.
    /// </summary>
    const int Chunk = 32768;

    /// <summary>
    /// These owners are long.MinValue through long.MinValue + 6. They are reserved to tag generated
    /// marker pins, so ManagedOwner can pick those pins out of a table and replace them.
    /// </summary>
    public const long PortalOwner = -9223372036854775808L, ResourceOwner = -9223372036854775807L, DungeonOwner = -9223372036854775806L;
    public const long RunestoneOwner = -9223372036854775805L, SpawnerOwner = -9223372036854775804L, StructureOwner = -9223372036854775803L;
    public const long UnconnectedPortalOwner = -9223372036854775802L;
    /// <summary>
    /// This folds the unconnected-portal owner into PortalOwner, so both portal variants count as
    /// one managed owner.
    /// </summary>
    internal static long CanonicalOwner(long owner) => owner == UnconnectedPortalOwner ? PortalOwner : owner;
    internal static long PortalPinOwner(MapMarker marker) => marker.UnconnectedPortal ? UnconnectedPortalOwner : PortalOwner;
    /// <summary>
    /// True for exactly the seven reserved owner values. ReconcilePinsSteps drops stored pins with
    /// these owners and regenerates them from the marker lists.
    /// </summary>
    public static bool ManagedOwner(long owner) => CanonicalOwner(owner) == PortalOwner || owner == ResourceOwner || owner == DungeonOwner || owner == RunestoneOwner || owner == SpawnerOwner || owner == StructureOwner;

    /// <summary>
    /// Decompresses, validates and imports synchronously, without merging. It throws
    /// InvalidDataException on any malformed or oversized table.
    /// </summary>
    public static void Import(SharedMapExploration exploration, byte[] compressed)
    {
        int count = exploration.Size * exploration.Size;
        // The limit is count plus 12 bytes (8-byte header and 4-byte pin count) plus up to
        // MaximumCompressedBytes of pin data. For a 2048 × 2048 map, that is 4194304 + 12 +
        // 2097152 bytes.
        byte[] raw = Decompress(compressed, count + MaximumCompressedBytes + 12);
        raw = ValidateAndClean(raw, count, out _);
        // Offset 8 skips the version and count header, so the import starts at the first
        // exploration byte.
        exploration.Import(raw, 8);
    }

    public static byte[] Merge(SharedMapExploration exploration, byte[] compressed) =>
        Merge(exploration, compressed, out _);

    /// <summary>
    /// Decode returns null for a null or empty table. MergeValidated then builds a fresh table from
    /// local exploration, or produces no output if there is nothing to share.
    /// </summary>
    public static byte[] Merge(SharedMapExploration exploration, byte[] compressed, out int removedDeaths,
        IReadOnlyList<MapMarker>? portals = null, bool managePortalIcons = false,
        Action<string, int, long, float, float, bool>? matchingPreservedPin = null,
        IReadOnlyList<MapMarker>? resources = null, Func<MapPin, bool>? removePin = null,
        IReadOnlyList<MapMarker>? dungeons = null, Func<MapPin, string, MapPin?>? publication = null,
        IReadOnlyList<MapMarker>? runestones = null, IReadOnlyList<MapMarker>? spawners = null,
        Action<int, int>? dungeonCleanup = null, float resourceMarkerHideDistanceMeters = 10f,
        IReadOnlyList<MapMarker>? structures = null) =>
        MergeValidated(exploration, Decode(exploration.Size, compressed), out removedDeaths, portals,
            managePortalIcons, matchingPreservedPin, resources, removePin, dungeons, publication,
            runestones, spawners, dungeonCleanup, resourceMarkerHideDistanceMeters, structures: structures);

    /// <summary>
    /// A decoded table that has already passed validation. Raw has death pins removed, while
    /// OriginalRaw keeps the bytes as decompressed, so ReadValidatedPins can still return deaths on
    /// request.
    /// </summary>
    internal sealed class ValidatedTable
    {
        internal readonly byte[] Raw;
        internal readonly byte[] OriginalRaw;
        /// <summary>
        /// Holds one 32-byte key per generated pin, in the order those pins were written. It is set
        /// only on tables produced by a merge.
        /// </summary>
        internal byte[]? SourceKeys;
        internal readonly int RemovedDeaths;
        internal ValidatedTable(byte[] raw, int removedDeaths, byte[]? original = null)
        {
            Raw = raw; OriginalRaw = original ?? raw; RemovedDeaths = removedDeaths;
        }
    }

    /// <summary>
    /// Scratch state shared by the step iterators. Each stage writes its result here, and Stage
    /// names the current stage for the timing wrapper in Reconciliation.
    /// </summary>
    private sealed class WorkResult
    {
        internal ValidatedTable? Decoded, Normalized;
        internal byte[]? Raw, Output, SourceKeys;
        internal int RemovedDeaths;
        internal string Stage = "table_decode_slice";
    }

    /// <summary>
    /// Runs decode and then merge incrementally, one Advance call at a time. Its results may only
    /// be published if the table it started from is still the current one.
    /// </summary>
    internal sealed class Reconciliation : IDisposable
    {
        private readonly IEnumerator<bool> _steps;
        private readonly IEnumerator<bool> _measured;
        private readonly WorkResult _result = new();
        private bool _complete, _disposed;
        internal byte[]? Source { get; }
        internal Reconciliation(SharedMapExploration exploration, byte[] source,
            SharedMapReconciliationState inputs, bool managePortalIcons,
            Action<string, int, long, float, float, bool>? conflict, Func<MapPin, bool>? remove,
            Func<MapPin, string, MapPin?>? publish, Action<int, int>? cleanup)
        {
            // The source is copied, so later changes to the caller's array cannot alter the input
            // mid-run or make SourceMatches compare against itself.
            Source = source == null ? null : (byte[])source.Clone();
            _steps = Steps(exploration, inputs, managePortalIcons, conflict, remove, publish, cleanup).GetEnumerator();
            _measured = Measured().GetEnumerator();
        }
        /// <summary>
        /// Decode and merge run as one continuous sequence. MergeSteps reads _result.Decoded only
        /// after DecodeSteps has finished filling it.
        /// </summary>
        private IEnumerable<bool> Steps(SharedMapExploration exploration, SharedMapReconciliationState inputs,
            bool managePortalIcons, Action<string, int, long, float, float, bool>? conflict,
            Func<MapPin, bool>? remove, Func<MapPin, string, MapPin?>? publish, Action<int, int>? cleanup)
        {
            foreach (bool step in DecodeSteps(exploration.Size, Source, _result))
                yield return step;
            foreach (bool step in MergeSteps(exploration, _result.Decoded, _result, inputs.Portals, managePortalIcons,
                conflict, inputs.Resources, remove, inputs.Dungeons, publish, inputs.Runestones,
                inputs.Spawners, inputs.Structures, cleanup, inputs.HideDistance))
                yield return step;
        }
        /// <summary>
        /// Disposal is checked first, because the enumerators are dead after Dispose.
        /// </summary>
        internal bool Advance(AdaptiveOperation? adaptive = null)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Reconciliation));
            // Once WorkSlice.Advance reports completion, _complete latches, and later calls return
            // true without touching the enumerators again.
            return _complete ||
                (_complete = WorkSlice.Advance(_measured, 2, 64, null, adaptive));
        }
        internal bool SourceMatches(byte[]? current) =>
            SharedMapController.Equal(Source, current);
        internal bool CanPublish(byte[]? current) =>
            _complete && !_disposed && SourceMatches(current);
        /// <summary>
        /// Each MoveNext of the real steps runs inside a timing scope labelled with the stage that
        /// was current when the step began.
        /// </summary>
        private IEnumerable<bool> Measured()
        {
            while (true)
            {
                using (PerformanceStages.Measure("SharedMap", _result.Stage, -1, -1))
                {
                    if (!_steps.MoveNext())
                        yield break;
                }
                yield return true;
            }
        }
        internal string Stage => _result.Stage;
        internal byte[]? Output => _result.Output;
        internal ValidatedTable? Decoded => _result.Decoded;
        internal ValidatedTable? Normalized => _result.Normalized;
        internal int RemovedDeaths => _result.RemovedDeaths;
        /// <summary>
        /// Disposing the iterators runs their pending finally blocks and using statements. This is
        /// how DecodeSteps returns its pooled buffer when a run is abandoned part way.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // _steps is disposed even if disposing the wrapper throws.
            try
            {
                _measured.Dispose();
            }
            finally
            {
                _steps.Dispose();
            }
        }
    }

    /// <summary>
    /// The decode is driven to completion synchronously. The result is null for null or empty
    /// input, and malformed data throws.
    /// </summary>
    internal static ValidatedTable? Decode(int size, byte[]? compressed)
    {
        using var stage = PerformanceStages.Measure("SharedMap", "table_decode", size * (long)size,
            compressed?.Length ?? 0);
        var result = new WorkResult();
        foreach (bool ignored in DecodeSteps(size, compressed, result)) { }
        return result.Decoded;
    }

    /// <summary>
    /// A null table leaves the exploration untouched.
    /// </summary>
    internal static void ImportValidated(SharedMapExploration exploration, ValidatedTable? table)
    {
        if (table != null)
            exploration.Import(table.Raw, 8);
    }

    /// <summary>
    /// Runs the same merge steps as Reconciliation but all at once. validatedOutput fires only when
    /// a normalized table was produced, which does not happen when the early exit in MergeSteps
    /// finds nothing to share.
    /// </summary>
    internal static byte[] MergeValidated(SharedMapExploration exploration, ValidatedTable? table, out int removedDeaths,
        IReadOnlyList<MapMarker>? portals = null, bool managePortalIcons = false,
        Action<string, int, long, float, float, bool>? matchingPreservedPin = null,
        IReadOnlyList<MapMarker>? resources = null, Func<MapPin, bool>? removePin = null,
        IReadOnlyList<MapMarker>? dungeons = null, Func<MapPin, string, MapPin?>? publication = null,
        IReadOnlyList<MapMarker>? runestones = null, IReadOnlyList<MapMarker>? spawners = null,
        Action<int, int>? dungeonCleanup = null, float resourceMarkerHideDistanceMeters = 10f,
        Action<ValidatedTable>? validatedOutput = null, IReadOnlyList<MapMarker>? structures = null)
    {
        using var stage = PerformanceStages.Measure("SharedMap", "table_merge", exploration.Pixels.Length, table?.Raw.Length ?? 0);
        var result = new WorkResult();
        foreach (bool ignored in MergeSteps(exploration, table, result, portals, managePortalIcons,
            matchingPreservedPin, resources, removePin, dungeons, publication, runestones, spawners,
            structures, dungeonCleanup, resourceMarkerHideDistanceMeters))
        { }
        // RemovedDeaths is read only after the loop, because MergeSteps resets it at the start and
        // sets it from the table.
        removedDeaths = result.RemovedDeaths;
        if (result.Normalized != null)
            validatedOutput?.Invoke(result.Normalized);
        return result.Output;
    }

    /// <summary>
    /// This is the merge pipeline: combine the exploration, optionally rebuild pins, compress when
    /// changed, then import the combined exploration back in chunks.
    /// </summary>
    private static IEnumerable<bool> MergeSteps(SharedMapExploration exploration, ValidatedTable? table, WorkResult work,
        IReadOnlyList<MapMarker>? portals, bool managePortalIcons, Action<string, int, long, float, float, bool>? matchingPreservedPin,
        IReadOnlyList<MapMarker>? resources, Func<MapPin, bool>? removePin, IReadOnlyList<MapMarker>? dungeons,
        Func<MapPin, string, MapPin?>? publication, IReadOnlyList<MapMarker>? runestones, IReadOnlyList<MapMarker>? spawners,
        IReadOnlyList<MapMarker>? structures, Action<int, int>? dungeonCleanup,
        float resourceMarkerHideDistanceMeters)
    {
        work.Stage = "table_merge_slice";
        work.RemovedDeaths = 0;
        int count = exploration.Size * exploration.Size;
        bool changed = false;
        byte[] raw;
        int offset;
        // With no incoming table, nothing is written when there is neither explored ground nor any
        // marker. In that case Output and Normalized stay unset.
        if (table == null)
        {
            if (exploration.ExploredPixels == 0 && (portals == null || portals.Count == 0)
                && (resources == null || resources.Count == 0) && (dungeons == null || dungeons.Count == 0)
                && (runestones == null || runestones.Count == 0) && (spawners == null || spawners.Count == 0)
                && (structures == null || structures.Count == 0))
            {
                yield break;
            }
            // This builds a version 1 table with an exploration section only. It is upgraded to
            // version 3 if pins are added later.
            raw = new byte[8 + count];
            WriteInt(raw, 0, 1);
            WriteInt(raw, 4, count);
            offset = 0;
            while (offset < count)
            {
                Buffer.BlockCopy(exploration.Pixels, offset, raw, 8 + offset, Math.Min(Chunk, count - offset));
                yield return true;
                offset += Chunk;
            }
            changed = true;
        }
        else
        {
            // A table that lost death pins during validation already differs from what was
            // received, so it counts as changed.
            work.RemovedDeaths = table.RemovedDeaths;
            changed = work.RemovedDeaths != 0;
            raw = table.Raw;
            offset = 0;
            // The merge is a bitwise OR. A cell explored locally but 0 in the table becomes 1, and
            // cells already set in the table stay set.
            while (offset < count)
            {
                yield return true;
                for (int index = offset; index < Math.Min(count, offset + Chunk); index++)
                {
                    if (exploration.Pixels[index] != 0 && raw[8 + index] == 0)
                    {
                        // Copy-on-write: table.Raw is cloned on the first cell that needs
                        // changing, so a ValidatedTable shared with callers is never mutated.
                        if (raw == table.Raw)
                            raw = (byte[])raw.Clone();
                        raw[8 + index] = 1;
                        changed = true;
                    }
                }
                offset += Chunk;
            }
        }
        // Pins are reconciled only when a marker list or a pin callback was supplied. Null lists
        // are treated as empty.
        if (portals != null || resources != null || removePin != null || dungeons != null || publication != null || runestones != null || spawners != null || structures != null)
        {
            foreach (bool step in ReconcilePinsSteps(raw, count, portals ?? Array.Empty<MapMarker>(),
                resources ?? Array.Empty<MapMarker>(), dungeons ?? Array.Empty<MapMarker>(),
                managePortalIcons, matchingPreservedPin, removePin, publication, runestones ?? Array.Empty<MapMarker>(),
                spawners ?? Array.Empty<MapMarker>(), structures ?? Array.Empty<MapMarker>(),
                dungeonCleanup, resourceMarkerHideDistanceMeters, work)) { yield return step; }
            var reconciled = work.Raw!;
            // A byte comparison detects whether the reconciliation really altered the table, for
            // example when it rewrites identical pins.
            changed |= !raw.AsSpan().SequenceEqual(reconciled);
            raw = reconciled;
        }
        // The normalized table carries no removed-death count, because deaths were already
        // stripped before this point.
        work.Normalized = new ValidatedTable(raw, 0) { SourceKeys = work.SourceKeys };
        // Compression runs only on change. An unchanged incoming table produces no Output.
        if (changed)
        {
            work.Stage = "table_compression_slice";
            using var stream = new MemoryStream();
            using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, leaveOpen: true))
            {
                offset = 0;
                while (offset < raw.Length)
                {
                    gzip.Write(raw, offset, Math.Min(Chunk, raw.Length - offset));
                    // GZipStream buffers internally, so this per-chunk check can lag behind the
                    // true size. The check after the stream is disposed sees the fully flushed
                    // length.
                    if (stream.Length > MaximumCompressedBytes)
                        throw new InvalidDataException("Merged table exceeds the compressed-data limit.");
                    yield return true;
                    offset += Chunk;
                }
            }
            if (stream.Length > MaximumCompressedBytes)
                throw new InvalidDataException("Merged table exceeds the compressed-data limit.");
            work.Output = stream.ToArray();
        }
        // Import runs even when nothing changed, so cells explored only in the shared table reach
        // the local exploration.
        work.Stage = "table_import_slice";
        offset = 0;
        while (offset < count)
        {
            exploration.ImportRange(raw, 8, offset, Math.Min(Chunk, count - offset));
            yield return true;
            offset += Chunk;
        }
    }

    /// <summary>Removes managed pins from the raw table and returns them; the exploration bytes stay unchanged.</summary>
    internal static List<MapPin> SeparateManagedPins(int size, ref byte[] raw)
    {
        // checked makes an overflowing size throw instead of wrapping into a small count.
        int count = checked(size * size);
        if (raw.Length > count + MaximumCompressedBytes + 12)
            throw new InvalidDataException("Map exceeds supported bounds.");
        // This call only validates and throws on bad data. Its cleaned copy is discarded, so pins
        // are read from raw as given, death pins included.
        ValidateAndClean(raw, count, out _);
        var pins = ReadValidatedPins(count, raw);
        var managed = pins.Where(pin => ManagedOwner(pin.Owner)).ToList();
        // Version 1 tables have no pins, so they always return here. The rebuild below therefore
        // only ever writes tables that have a pin section.
        if (managed.Count == 0)
            return managed;
        int version = BitConverter.ToInt32(raw, 0);
        using var body = new MemoryStream();
        // The header and exploration are copied verbatim, then the reduced pin count and the
        // unmanaged pins are written in the table's own version format.
        body.Write(raw, 0, 8 + count);
        using var writer = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true);
        writer.Write(pins.Count - managed.Count);
        foreach (var pin in pins)
            if (!ManagedOwner(pin.Owner))
                WritePin(writer, version, pin);
        raw = body.ToArray();
        return managed;
    }

    /// <summary>
    /// Returns no pins for null or empty input. Otherwise it decompresses and validates, and throws
    /// on malformed data.
    /// </summary>
    public static IReadOnlyList<MapPin> ReadPins(int size, byte[]? compressed, bool includeDeaths = false)
    {
        if (compressed == null || compressed.Length == 0)
            return Array.Empty<MapPin>();
        int count = checked(size * size);
        var raw = Decompress(compressed, count + MaximumCompressedBytes + 12);
        var cleaned = ValidateAndClean(raw, count, out _);
        // With includeDeaths, the validated but uncleaned bytes are read, so death pins are
        // returned too.
        if (!includeDeaths)
            raw = cleaned;
        return ReadValidatedPins(count, raw);
    }

    /// <summary>
    /// For tables built by a merge, OriginalRaw equals Raw, so includeDeaths has no effect there.
    /// </summary>
    internal static IReadOnlyList<MapPin> ReadValidatedPins(int size, ValidatedTable? table, bool includeDeaths = false) =>
        table == null ? Array.Empty<MapPin>() : ReadValidatedPins(checked(size * size), includeDeaths ? table.OriginalRaw : table.Raw);
    /// <summary>
    /// Assumes the bytes already passed ValidateSteps, so it does no range checks. It jumps
    /// straight past the exploration section to the pin count.
    /// </summary>
    private static IReadOnlyList<MapPin> ReadValidatedPins(int count, byte[] raw)
    {
        using var reader = new BinaryReader(new MemoryStream(raw, false), new UTF8Encoding(false, true));
        int version = reader.ReadInt32();
        reader.BaseStream.Position = 8 + count;
        int total = version >= 2 ? reader.ReadInt32() : 0;
        var pins = new List<MapPin>();
        for (int index = 0; index < total; index++)
        {
            var owner = reader.ReadInt64(); var name = reader.ReadString();
            // C# evaluates arguments left to right, so the three positions, icon, flag and author
            // are read in their stored order.
            pins.Add(new MapPin(owner, name, reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadInt32(), reader.ReadBoolean(),
                version >= 3 ? reader.ReadString() : ""));
        }
        return pins;
    }

    /// <summary>
    /// Field order and widths must match ReadValidatedPins and ValidateSteps. The author is written
    /// only for version 3 and above.
    /// </summary>
    private static void WritePin(BinaryWriter writer, int version, MapPin pin)
    {
        SharedMapPinRemovals.Identity(pin);
        writer.Write(pin.Owner); writer.Write(pin.Name); writer.Write(pin.X); writer.Write(pin.Y); writer.Write(pin.Z);
        writer.Write(pin.Icon); writer.Write(pin.Checked);
        if (version >= 3) writer.Write(pin.Author);
    }

    /// <summary>
    /// Decompresses synchronously and throws once output would exceed limit bytes.
    /// </summary>
    private static byte[] Decompress(byte[] compressed, int limit)
    {
        if (compressed.Length > MaximumCompressedBytes)
            throw new InvalidDataException("Oversized compressed table.");
        using var input = new MemoryStream(compressed, false);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        byte[] buffer = new byte[8192];
        // Each read asks for at most limit + 1 minus what is already held, so excess data cannot
        // go unnoticed. For example, with limit 100 and 95 bytes held, a read of 6 gives 101 bytes
        // and throws.
        for (int read; (read = gzip.Read(buffer, 0, Math.Min(buffer.Length, limit + 1 - (int)output.Length))) > 0;)
        {
            if (output.Length + read > limit)
                throw new InvalidDataException("Oversized decompressed table.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Drives ValidateSteps synchronously. It returns the input array itself when no death pins
    /// were removed.
    /// </summary>
    private static byte[] ValidateAndClean(byte[] raw, int count, out int removedDeaths)
    {
        var result = new WorkResult();
        foreach (bool ignored in ValidateSteps(raw, count, result)) { }
        removedDeaths = result.RemovedDeaths;
        return result.Raw!;
    }

    /// <summary>
    /// Builds pins for every marker list into generated, in the fixed order portals, resources,
    /// dungeons, runestones, spawners, structures. Each kind gets its own owner and icon.
    /// </summary>
    internal static IEnumerable<bool> GenerateMarkers(IReadOnlyList<MapMarker> portals,
        IReadOnlyList<MapMarker> resources, IReadOnlyList<MapMarker> dungeons,
        IReadOnlyList<MapMarker> runestones, IReadOnlyList<MapMarker> spawners,
        IReadOnlyList<MapMarker> structures, Func<MapPin, bool>? removePin,
        Func<MapPin, string, MapPin?>? publication, List<MapPin> generated,
        float resourceMarkerHideDistanceMeters, Action<MapPin, string>? identify = null)
    {
        // Yields once every 16 markers: at markers 0, 16, 32 and so on.
        IEnumerable<bool> Add(IReadOnlyList<MapMarker> markers, long owner, int icon)
        {
            int added = 0;
            foreach (var marker in markers)
            {
                // The yield comes before each group of 16, so an empty list yields nothing.
                if ((added++ & 15) == 0)
                    yield return true;
                var pin = new MapPin(owner == PortalOwner
                    ? PortalPinOwner(marker) : owner, marker.Name, marker.X, marker.Y,
                    marker.Z, icon, isChecked: false);
                // removePin is checked on the raw pin here and again on the published pin. A pin
                // is dropped if either check rejects it.
                if (removePin?.Invoke(pin) == true)
                    continue;
                // The publisher receives the marker's own identity, or an identity derived from
                // the pin when the marker has none. identify receives the same value.
                var published = publication == null ? pin
                    : publication(pin, marker.Identity.Length > 0 ? marker.Identity : SharedMapPinRemovals.Identity(pin));
                if (published != null && removePin?.Invoke(published) != true)
                {
                    generated.Add(published);
                    identify?.Invoke(published, marker.Identity.Length > 0
                        ? marker.Identity : SharedMapPinRemovals.Identity(pin));
                }
            }
        }

        foreach (bool step in Add(portals, PortalOwner, 6))
            yield return step;
        foreach (bool step in Add(resources, ResourceOwner, 3))
            yield return step;
        foreach (bool step in Add(dungeons, DungeonOwner, 2))
            yield return step;
        foreach (bool step in Add(runestones, RunestoneOwner, 3))
            yield return step;
        foreach (bool step in Add(spawners, SpawnerOwner, 3))
            yield return step;
        foreach (bool step in Add(structures, StructureOwner, 1))
            yield return step;
        // A last yield comes before spacing, because spacing runs over the whole generated list in
        // one go.
        yield return true;
        // Spacing is applied to the complete list after all kinds are added, using the hide
        // distance in metres.
        SharedMapResourcePinSpacing.Apply(generated, resourceMarkerHideDistanceMeters);
    }

    /// <summary>
    /// Rewrites the pin section. Stored user pins are kept or dropped, every managed pin is
    /// regenerated from the marker lists, and work.Raw receives the new table bytes.
    /// </summary>
    private static IEnumerable<bool> ReconcilePinsSteps(byte[] raw, int count,
        IReadOnlyList<MapMarker> portals, IReadOnlyList<MapMarker> resources,
        IReadOnlyList<MapMarker> dungeons, bool managePortalIcons,
        Action<string, int, long, float, float, bool>? matchingPreservedPin,
        Func<MapPin, bool>? removePin, Func<MapPin, string, MapPin?>? publication,
        IReadOnlyList<MapMarker> runestones, IReadOnlyList<MapMarker> spawners,
        IReadOnlyList<MapMarker> structures, Action<int, int>? dungeonCleanup,
        float resourceMarkerHideDistanceMeters, WorkResult work)
    {
        work.Stage = "table_pins_slice";
        // This first yield marks the pins stage before any work is done.
        yield return true;
        // Each marker list is capped at 4096 entries, so generated pins stay bounded.
        if (portals.Count > 4096 || resources.Count > 4096 || dungeons.Count > 4096
            || runestones.Count > 4096 || spawners.Count > 4096 || structures.Count > 4096)
            throw new InvalidDataException("Too many community markers.");
        // The dungeon list is replaced by SharedMapDungeonPins.Markers. Stored pins it reports as
        // Obsolete are dropped and counted further down.
        var suppressed = new SharedMapDungeonPins(dungeons);
        dungeons = suppressed.Markers;
        int obsoletePins = 0;
        // Markers that removePin rejects, in the pin form GenerateMarkers would build, are
        // filtered out early. The portal name lookup and the version 1 empty test then see only
        // surviving markers.
        portals = portals.Where(p => removePin?.Invoke(new MapPin(PortalPinOwner(p), p.Name, p.X, p.Y, p.Z, 6, false)) != true).ToArray();
        resources = resources.Where(p => removePin?.Invoke(new MapPin(ResourceOwner, p.Name, p.X, p.Y, p.Z, 3, false)) != true).ToArray();
        dungeons = dungeons.Where(p => removePin?.Invoke(new MapPin(DungeonOwner, p.Name, p.X, p.Y, p.Z, 2, false)) != true).ToArray();
        using var reader = new BinaryReader(new MemoryStream(raw, false), new UTF8Encoding(false, true));
        int version = reader.ReadInt32();
        reader.BaseStream.Position = 8 + count;
        int total = version >= 2 ? reader.ReadInt32() : 0;
        using var body = new MemoryStream();
        using var writer = new BinaryWriter(body, Encoding.UTF8, leaveOpen:true);
        int kept = 0;
        // Names are grouped case-insensitively, so a stored pin named "Home" matches a portal
        // marker named "home".
        var sourcePortals = portals.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < total; index++)
        {
            if ((index & 15) == 0)
                yield return true;
            // The start offset is recorded so kept pins can be copied byte for byte rather than
            // re-encoded.
            int start = (int)reader.BaseStream.Position;
            var owner = reader.ReadInt64();
            var name = reader.ReadString();
            var pin = new MapPin(owner, name, reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadInt32(), reader.ReadBoolean(),
                version >= 3 ? reader.ReadString() : "");
            // Managed pins are always dropped here, because fresh copies are generated below.
            if (removePin?.Invoke(new MapPin(owner, name, pin.X, pin.Y, pin.Z, pin.Icon, false)) == true || ManagedOwner(owner)) continue;
            // With managePortalIcons set, every stored pin using icon 6 is discarded.
            if (managePortalIcons && pin.Icon == 6) continue;
            if (suppressed.Obsolete(pin)) { obsoletePins++; continue; }
            // A stored pin sharing a portal marker's name is reported to matchingPreservedPin,
            // whether or not it is then dropped.
            if (sourcePortals.TryGetValue(name, out var preserved))
            {
                // The match uses squared distance in the X/Z plane, computed in double. A pin at
                // (10, 10) and a portal at (12, 12) give 8 ≤ 9 and match. At (13.1, 10) the value
                // is 9.61 and does not.
                bool ordinary = managePortalIcons && pin.Icon != 2 && preserved.Any(p =>
                    (p.X - (double)pin.X) * (p.X - pin.X) + (p.Z - (double)pin.Z) * (p.Z - pin.Z) <= 3 * 3);
                matchingPreservedPin?.Invoke(name, pin.Icon, owner, pin.X, pin.Z, ordinary);
                if (ordinary) continue;
            }
            // Without a publisher, the pin's original bytes are copied unchanged.
            if (publication == null)
                body.Write(raw, start, (int)reader.BaseStream.Position - start);
            else
            {
                var input = new MapPin(owner, name, pin.X, pin.Y, pin.Z, pin.Icon, pin.Checked, pin.Author);
                // Stored pins are published with a null identity, unlike generated pins. A null
                // result drops the pin.
                var published = publication(input, null);
                if (published == null || removePin?.Invoke(published) == true) continue;
                // Preserve round-trip bytes for a no-op publisher while still notifying it of the observation.
                if (published.Owner == input.Owner && published.Name == input.Name && published.X == input.X && published.Y == input.Y &&
                    published.Z == input.Z && published.Icon == input.Icon && published.Checked == input.Checked && published.Author == input.Author)
                    body.Write(raw, start, (int)reader.BaseStream.Position - start);
                else
                    WritePin(writer, version, published);
            }
            kept++;
        }
        // A version 1 table with no markers left has no pins to write, so the bytes are returned
        // unchanged.
        if (version == 1 && portals.Count == 0 && resources.Count == 0 && dungeons.Count == 0 &&
            runestones.Count == 0 && spawners.Count == 0 && structures.Count == 0)
        {
            work.Raw = raw;
            yield break;
        }
        var generated = new List<MapPin>();
        var identities = new Dictionary<MapPin,string>();
        foreach (bool step in GenerateMarkers(portals, resources, dungeons, runestones, spawners,
            structures, removePin, publication, generated, resourceMarkerHideDistanceMeters,
            identify: (pin, id) => identities.Add(pin, id))) { yield return step; }
        // 8192 matches the pin-count limit in ValidateSteps, so the output stays loadable.
        if (kept + generated.Count > 8192)
            throw new InvalidDataException("Merged table exceeds the pin limit.");
        // Version 1 has no pin section, so it is upgraded to 3. Other versions keep their own
        // format for rewritten and generated pins.
        int outputVersion = version == 1 ? 3 : version;
        using var merged = new MemoryStream();
        using var mergedWriter = new BinaryWriter(merged, Encoding.UTF8, leaveOpen: true);
        mergedWriter.Write(kept + generated.Count);
        mergedWriter.Write(body.GetBuffer(), 0, (int)body.Length);
        int generatedKey = 0;
        // One 32-byte key slot per generated pin, in write order. The kept pins come first in the
        // table, but they have no keys.
        work.SourceKeys = new byte[generated.Count * 32];
        foreach (var pin in generated)
        {
            if ((generatedKey & 15) == 0)
                yield return true;
            string key = SharedMapPinState.MarkerKey(pin.Owner, identities[pin]);
            SharedMapTableKeys.Encode(key, work.SourceKeys, (generatedKey++) * 32);
            WritePin(mergedWriter, outputVersion, pin);
        }
        // The extra 4 bytes allow for the pin count written at the head of merged.
        if (merged.Length > MaximumPinBytes + 4)
            throw new InvalidDataException("Merged marker data exceeds the payload limit.");
        // The new table is the header and exploration copied in chunks, followed by the count, the
        // kept pins and the generated pins.
        var final = new byte[8 + count + (int)merged.Length];
        for (int offset = 0; offset < 8 + count; offset += Chunk)
        {
            Buffer.BlockCopy(raw, offset, final, offset, Math.Min(Chunk, 8 + count - offset));
            yield return true;
        }
        // Only the low byte is set. The other three version bytes are already zero, because every
        // version here is between 1 and 3.
        final[0] = (byte)outputVersion;
        Buffer.BlockCopy(merged.GetBuffer(), 0, final, 8 + count, (int)merged.Length);
        // The cleanup callback runs only after the table is fully built. It receives the
        // suppressed dungeon count and the number of stored pins dropped as obsolete.
        dungeonCleanup?.Invoke(suppressed.Suppressed, obsoletePins);
        work.Raw = final;
    }

    /// <summary>
    /// Checks every field of a decompressed table and throws InvalidDataException on the first
    /// fault. When death pins are present, it also produces a copy without them.
    /// </summary>
    private static IEnumerable<bool> ValidateSteps(byte[] raw, int count, WorkResult work)
    {
        var originalRaw = raw;
        int removedDeaths = 0;
        using var reader = new BinaryReader(new MemoryStream(raw, false), new UTF8Encoding(false, true));
        int version = reader.ReadInt32();
        // The stored cell count must equal size × size for this exploration. A table from a map of
        // another size is rejected.
        if (version is < 1 or > 3 || reader.ReadInt32() != count)
        {
            throw new InvalidDataException("Unsupported table format or exploration dimensions.");
        }
        // The reader sits at offset 8, so at least count bytes must remain for the exploration.
        if (reader.BaseStream.Length - reader.BaseStream.Position < count)
            throw new InvalidDataException("Truncated exploration.");
        // Exploration bytes must be exactly 0 or 1. The check yields once per 32 KiB chunk.
        for (int offset = 8; offset < 8 + count; offset += Chunk)
        {
            for (int index = offset; index < Math.Min(8 + count, offset + Chunk); index++)
                if (raw[index] > 1)
                    throw new InvalidDataException("Invalid boolean byte.");
            yield return true;
        }
        reader.BaseStream.Position = 8 + count;
        using var body = new MemoryStream();
        int total = 0;
        if (version >= 2)
        {
            // Version 1 skips this block, so it must end right after the exploration or the
            // trailing-data check throws.
            total = reader.ReadInt32();
            if (total < 0 || total > 8192)
                throw new InvalidDataException("Invalid pin count.");
            for (int index = 0; index < total; index++)
            {
                if ((index & 15) == 0)
                    yield return true;
                int start = (int)reader.BaseStream.Position;
                reader.ReadInt64();
                // Names are limited to 4096 encoded bytes and authors to 512.
                SkipString(reader, 4096);
                for (int value = 0; value < 3; value++)
                    if (!SharedMapExploration.Finite(reader.ReadSingle()))
                        throw new InvalidDataException("Invalid pin position.");
                int type = reader.ReadInt32();
                if (type is < 0 or > 16)
                    throw new InvalidDataException("Unsupported native pin type.");
                // The flag byte must be 0 or 1, as with the exploration bytes.
                ReadBoolean(reader);
                if (version >= 3)
                    SkipString(reader, 512);
                // Death pins are dropped; every other pin keeps its bytes.
                switch (type)
                {
                    case 4:
                        removedDeaths++;
                        break;
                    default:
                        body.Write(raw, start, (int)reader.BaseStream.Position - start);
                        break;
                }
            }
        }
        // Any bytes after the last pin make the table invalid.
        if (reader.BaseStream.Position != reader.BaseStream.Length)
            throw new InvalidDataException("Trailing table data.");
        work.RemovedDeaths = removedDeaths;
        // Without deaths, the caller's buffer is returned as is.
        if (removedDeaths == 0)
        {
            // Retain the caller's original buffer when there is no death pin to remove.
            work.Raw = originalRaw;
            yield break;
        }
        // The copy is sized for the header, exploration, new pin count and kept pin bytes.
        var normalized = new byte[8 + count + sizeof(int) + (int)body.Length];
        for (int offset = 0; offset < 8 + count; offset += Chunk)
        {
            Buffer.BlockCopy(raw, offset, normalized, offset, Math.Min(Chunk, 8 + count - offset));
            yield return true;
        }
        // The rewritten count excludes the dropped pins. For example, 10 pins with 3 deaths store
        // 7.
        WriteInt(normalized, 8 + count, total - removedDeaths);
        Buffer.BlockCopy(body.GetBuffer(), 0, normalized, 8 + count + sizeof(int), (int)body.Length);
        work.Raw = normalized;
    }

    /// <summary>
    /// Decompresses in 32 KiB slices into a pooled buffer, trims the result to its exact length,
    /// then validates it. The validated result goes into work.Decoded.
    /// </summary>
    private static IEnumerable<bool> DecodeSteps(int size, byte[]? compressed, WorkResult work)
    {
        work.Stage = "table_decode_slice";
        if (compressed == null || compressed.Length == 0)
            yield break;
        if (compressed.Length > MaximumCompressedBytes)
            throw new InvalidDataException("Oversized compressed table.");
        // checked turns an overflowing size, or an overflowing limit below, into OverflowException
        // instead of a wrong bound.
        int count = checked(size * size);
        int limit = checked(count + MaximumCompressedBytes + 12);
        // The rented array may be larger than limit, but reads never go past limit.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(limit);
        byte[] raw;
        try
        {
            using (var input = new MemoryStream(compressed, false))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            {
                int length = 0;
                // The loop stops at limit even if more data remains. That excess is then detected
                // by the probe below.
                for (int read; length < limit &&
                    (read = gzip.Read(buffer, length, Math.Min(Chunk, limit - length))) > 0;)
                {
                    length += read;
                    yield return true;
                }
                // One extra byte after a full buffer means the data is too large.
                if (length == limit && gzip.ReadByte() != -1)
                    throw new InvalidDataException("Oversized decompressed table.");
                // The exact-length copy lets the pooled buffer go back to the pool, and lets
                // validation use the stream length as the data length.
                raw = new byte[length];
                for (int offset = 0; offset < length; offset += Chunk)
                {
                    Buffer.BlockCopy(buffer, offset, raw, offset, Math.Min(Chunk, length - offset));
                    yield return true;
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
        // The finally block has already returned the pooled buffer, so validation works only on
        // raw.
        work.Stage = "table_validate_slice";
        foreach (bool step in ValidateSteps(raw, count, work))
            yield return step;
        // OriginalRaw keeps the decompressed bytes, death pins included, beside the cleaned Raw.
        work.Decoded = new ValidatedTable(work.Raw!, work.RemovedDeaths, raw);
    }

    /// <summary>
    /// Writes the value little-endian to match BinaryReader.ReadInt32. For example, 1 becomes 01 00
    /// 00 00.
    /// </summary>
    private static void WriteInt(byte[] bytes, int offset, int value)
    {
        for (int index = 0; index < sizeof(int); index++)
            bytes[offset + index] = (byte)(value >> (8 * index));
    }

    /// <summary>
    /// Reads one flag byte and throws if it is anything other than 0 or 1.
    /// </summary>
    private static void ReadBoolean(BinaryReader reader)
    {
        if (reader.ReadByte() > 1)
            throw new InvalidDataException("Invalid boolean byte.");
    }

    /// <summary>
    /// Reads a string in BinaryWriter's format, a 7-bit encoded length followed by UTF-8 bytes,
    /// checking the length and the encoding without keeping the text.
    /// </summary>
    private static void SkipString(BinaryReader reader, int limit)
    {
        uint length = 0;
        // The length takes at most five groups of 7 bits, least significant first. For example,
        // 0xAC 0x02 gives 44 + (2 << 7) = 300.
        for (int shift = 0; shift <= 28; shift += 7)
        {
            byte value = reader.ReadByte();
            // The fifth byte may add only 3 bits, which keeps the length within 31 bits.
            if (shift == 28 && value > 7)
                throw new InvalidDataException("Invalid string length.");
            length |= (uint)(value & 0x7f) << shift;
            if ((value & 0x80) == 0)
            {
                // The limit counts bytes, not characters. The length must also fit in what remains
                // of the stream.
                if (length > limit || length > reader.BaseStream.Length - reader.BaseStream.Position)
                    throw new InvalidDataException("Oversized or truncated pin string.");
                // The decoder throws on invalid bytes, so malformed UTF-8 fails here rather than
                // when the pin is read.
                new UTF8Encoding(false, true).GetString(reader.ReadBytes((int)length));
                return;
            }
        }
        // Reaching this point means five length bytes all had the continuation bit set.
        throw new InvalidDataException("Invalid string length.");
    }
}
