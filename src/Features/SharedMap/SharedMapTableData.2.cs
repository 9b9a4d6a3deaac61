/*
 * Validates, merges and re-encodes a gzip-compressed shared map table that holds an exploration
 * grid followed by map pins. Decode or Import decompress under a size cap and run
 * ValidateAndClean, which rejects malformed data and strips death pins. MergeValidated then adds
 * the local exploration to the table's cells. When marker lists or callbacks are given,
 * ReconcilePins drops stored app-owned pins and regenerates them from the live lists. A merge
 * returns recompressed bytes only when the table changed, otherwise null, and loads the merged
 * cells into the exploration from byte offset 8 unless there was nothing to publish at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap
{
    // Wire format: int32 version (1-3), int32 cell count, one byte per exploration cell;
    // from version 2 an int32 pin count, then records of:
    // [int64 owner][7-bit-length string name][float x][float y][float z]
    // [int32 native pin type][bool checked], followed by an author string from version 3.
    public static class SharedMapTableData
    {
        /// <summary>
        /// Caps both the incoming compressed table and the merged output after recompression.
        /// </summary>
        public const int MaximumCompressedBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Headroom for the pin section above the exploration cells; decoders allow the cell count
        /// plus this plus 12 header bytes (version, cell count and pin count ints).
        /// </summary>
        private const int MaximumPinBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Reserved owner values at the bottom of the long range mark pins the merge generates from
        /// live marker lists: portals, resources, dungeons, runestones and spawners.
        /// </summary>
        public const long PortalOwner = long.MinValue;
        public const long ResourceOwner = long.MinValue + 1;
        public const long DungeonOwner = long.MinValue + 2;
        public const long RunestoneOwner = long.MinValue + 3;
        public const long SpawnerOwner = long.MinValue + 4;
        /// <summary>
        /// Stored pins with any of these owners are discarded during reconciliation and written
        /// again from the current markers, so repeated merges do not stack copies.
        /// </summary>
        public static bool ManagedOwner(long owner) => owner == PortalOwner || owner == ResourceOwner || owner == DungeonOwner ||
            owner == RunestoneOwner || owner == SpawnerOwner;

        /// <summary>
        /// Loads a remote table into the exploration without merging; cells start at byte 8, after
        /// the version and cell-count ints. Malformed or oversized data throws
        /// InvalidDataException, and death pins are stripped before import.
        /// </summary>
        public static void Import(SharedMapExploration exploration, byte[] compressed)
        {
            int size = exploration.Size * exploration.Size;
            byte[] raw = Decompress(compressed, size + MaximumPinBytes + 12);
            raw = ValidateAndClean(raw, size, out _);
            exploration.Import(raw, 8);
        }

        /// <summary>
        /// Overload for a plain exploration merge that discards the removed-death count.
        /// </summary>
        public static byte[] Merge(SharedMapExploration exploration, byte[] compressed) =>
            Merge(exploration, compressed, out _);

        /// <summary>
        /// Decodes and validates first, so a malformed table throws before any local state changes;
        /// a null or empty table decodes to null, and MergeValidated then builds a fresh one.
        /// </summary>
        public static byte[] Merge(SharedMapExploration exploration, byte[] compressed, out int removedDeaths,
            IReadOnlyList<MapMarker>? portals = null, bool managePortalIcons = false,
            Action<string, int, long, float, float, bool>? matchingPreservedPin = null,
            IReadOnlyList<MapMarker>? resources = null,
            Func<MapPin, bool>? removePin = null,
            IReadOnlyList<MapMarker>? dungeons = null,
            Func<MapPin, string, MapPin?>? publication = null,
            IReadOnlyList<MapMarker>? runestones = null,
            IReadOnlyList<MapMarker>? spawners = null,
            Action<int, int>? dungeonCleanup = null,
            float resourceMarkerHideDistanceMeters = 10f) =>
            MergeValidated(exploration, Decode(exploration.Size, compressed), out removedDeaths, portals, managePortalIcons,
                matchingPreservedPin, resources, removePin, dungeons, publication, runestones, spawners, dungeonCleanup,
                resourceMarkerHideDistanceMeters);

        /// <summary>
        /// Decoded table whose bytes already passed ValidateAndClean, carried with the number of
        /// stripped death pins, so ImportValidated, MergeValidated and ReadValidatedPins can reuse
        /// one decode.
        /// </summary>
        internal sealed class ValidatedTable
        {
            internal readonly byte[] Raw;
            internal readonly int RemovedDeaths;
            internal ValidatedTable(byte[] raw, int removedDeaths)
            {
                Raw = raw;
                RemovedDeaths = removedDeaths;
            }
        }

        /// <summary>
        /// checked makes an overflowing grid size throw OverflowException instead of wrapping into
        /// a small limit; null or empty input returns null rather than throwing.
        /// </summary>
        internal static ValidatedTable? Decode(int size, byte[] compressed)
        {
            if (compressed == null || compressed.Length == 0) return null;
            int count = checked(size * size);
            return new ValidatedTable(ValidateAndClean(Decompress(compressed, count + MaximumPinBytes + 12), count,
                out int removedDeaths), removedDeaths);
        }

        /// <summary>
        /// A null table leaves the exploration untouched.
        /// </summary>
        internal static void ImportValidated(SharedMapExploration exploration, ValidatedTable? table)
        {
            if (table != null) exploration.Import(table.Raw, 8);
        }

        internal static byte[]? MergeValidated(SharedMapExploration exploration, ValidatedTable? table,
            out int removedDeaths, IReadOnlyList<MapMarker>? portals = null, bool managePortalIcons = false,
            Action<string, int, long, float, float, bool>? matchingPreservedPin = null,
            IReadOnlyList<MapMarker>? resources = null,
            Func<MapPin, bool>? removePin = null,
            IReadOnlyList<MapMarker>? dungeons = null,
            Func<MapPin, string, MapPin?>? publication = null,
            IReadOnlyList<MapMarker>? runestones = null,
            IReadOnlyList<MapMarker>? spawners = null,
            Action<int, int>? dungeonCleanup = null,
            float resourceMarkerHideDistanceMeters = 10f)
        {
            removedDeaths = 0;
            int count = exploration.Size * exploration.Size;
            byte[] raw; bool changed;
            if (table == null)
            {
                // With no remote table, nothing explored and no markers there is nothing to
                // publish, so null is returned and the exploration is not reimported.
                if (exploration.ExploredPixels == 0 && (portals == null || portals.Count == 0) &&
                    (resources == null || resources.Count == 0) && (dungeons == null || dungeons.Count == 0) &&
                    (runestones == null || runestones.Count == 0) && (spawners == null || spawners.Count == 0)) return null;
                using var empty = new MemoryStream();
                // A fresh table is written as version 1: header, then the local cells, with no pin
                // section; ReconcilePins upgrades it to version 3 if markers need pins.
                using (var w = new BinaryWriter(empty)) { w.Write((int)1); w.Write(count); w.Write(exploration.Pixels); }
                raw = empty.ToArray(); changed = true;
            }
            else
            {
                // Stripped death pins alone count as a change, so the cleaned table gets returned
                // for upload.
                removedDeaths = table.RemovedDeaths; changed = removedDeaths > 0; raw = table.Raw;
                // Union of exploration: a cell explored locally but not in the table is set to 1,
                // whatever nonzero value the local cell holds; table cells are never cleared.
                for (int i = 0; i < count; ++i) if (exploration.Pixels[i] != 0 && raw[8 + i] == 0)
                {
                    // Copy-on-write: the validated buffer is cloned at the first newly explored
                    // cell, so the ValidatedTable passed in is not mutated.
                    if (raw == table.Raw) raw = (byte[])raw.Clone();
                    raw[8 + i] = 1; changed = true;
                }
            }
            // Pins are reconciled only when some marker list or pin callback is supplied;
            // otherwise the stored pin section passes through byte for byte.
            if (portals != null || resources != null || removePin != null || dungeons != null || publication != null ||
                runestones != null || spawners != null)
            {
                var reconciled = ReconcilePins(raw, count, portals ?? Array.Empty<MapMarker>(),
                    resources ?? Array.Empty<MapMarker>(), dungeons ?? Array.Empty<MapMarker>(), managePortalIcons,
                    matchingPreservedPin, removePin, publication, runestones ?? Array.Empty<MapMarker>(),
                    spawners ?? Array.Empty<MapMarker>(), dungeonCleanup, resourceMarkerHideDistanceMeters);
                // A byte comparison detects whether reconciliation altered anything; equal bytes
                // leave changed as it was.
                changed |= !raw.AsSpan().SequenceEqual(reconciled); raw = reconciled;
            }
            // Nothing new to upload: the merged cells are still imported, and null tells the
            // caller to skip publishing.
            if (!changed) { exploration.Import(raw, 8); return null; }
            using var output = new MemoryStream();
            // leaveOpen keeps output usable after the gzip stream is disposed, and disposing it
            // here flushes the final compressed block before the length check.
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true)) gzip.Write(raw, 0, raw.Length);
            // The limit is checked before Import, so an oversized result throws without touching
            // the local exploration.
            if (output.Length > MaximumCompressedBytes) throw new InvalidDataException("Merged table exceeds the compressed-data limit.");
            exploration.Import(raw, 8);
            return output.ToArray();
        }

        /// <summary>
        /// Rebuilds the pin section: stored pins pass removal, dungeon-obsolescence,
        /// portal-duplicate and publication checks and are copied in order, then pins generated
        /// from every marker list are appended with reserved owners. Returns raw itself only for a
        /// version 1 table with no markers; otherwise it returns a new buffer whose cell bytes are
        /// copied from raw.
        /// </summary>
        private static byte[] ReconcilePins(byte[] raw, int count, IReadOnlyList<MapMarker> portals,
            IReadOnlyList<MapMarker> resources, IReadOnlyList<MapMarker> dungeons, bool managePortalIcons,
            Action<string, int, long, float, float, bool>? matchingPreservedPin,
            Func<MapPin, bool>? removePin, Func<MapPin, string, MapPin?>? publication,
            IReadOnlyList<MapMarker> runestones, IReadOnlyList<MapMarker> spawners, Action<int, int>? dungeonCleanup,
            float resourceMarkerHideDistanceMeters)
        {
            // Each marker list is capped at 4096 entries, checked before any filtering.
            if (portals.Count > 4096 || resources.Count > 4096 || dungeons.Count > 4096 || runestones.Count > 4096 ||
                spawners.Count > 4096) throw new InvalidDataException("Too many community markers.");
            // The dungeon list is swapped for the wrapper's Markers; the wrapper is later asked
            // which stored pins are obsolete and how many it suppressed.
            var dungeonPins = new SharedMapDungeonPins(dungeons);
            dungeons = dungeonPins.Markers; int removedObsolete = 0;
            // Markers that removePin rejects are dropped before portal matches are built; the
            // probe pins use icons 6, 3 and 2 with empty authors, like the pins Append generates.
            portals = portals.Where(p => removePin?.Invoke(new MapPin(PortalOwner, p.Name, p.X, p.Y, p.Z, 6, false, "")) != true).ToArray();
            resources = resources.Where(p => removePin?.Invoke(new MapPin(ResourceOwner, p.Name, p.X, p.Y, p.Z, 3, false, "")) != true).ToArray();
            dungeons = dungeons.Where(p => removePin?.Invoke(new MapPin(DungeonOwner, p.Name, p.X, p.Y, p.Z, 2, false, "")) != true).ToArray();
            using var input = new BinaryReader(new MemoryStream(raw, false), new UTF8Encoding(false, true));
            // Reading skips the cells by seeking to 8 + count; version 1 has no pin count and
            // yields zero stored pins.
            int version = input.ReadInt32(); input.BaseStream.Position = 8 + count;
            int saved = version >= 2 ? input.ReadInt32() : 0;
            using var output = new MemoryStream(); using var kept = new BinaryWriter(output, Encoding.UTF8, true);
            int keptCount = 0;
            // Portals grouped by case-insensitive name, so a stored pin named like a portal can be
            // checked against every portal of that name.
            var portalMatches = portals.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < saved; ++i) {
                // recordStart lets unchanged records be copied verbatim from raw rather than
                // re-encoded.
                int recordStart = (int)input.BaseStream.Position;
                long owner = input.ReadInt64();
                string name = input.ReadString();
                float x = input.ReadSingle(), y = input.ReadSingle(), z = input.ReadSingle();
                int icon = input.ReadInt32(); bool isChecked = input.ReadBoolean();
                string author = version >= 3 ? input.ReadString() : "";
                // Removal is probed with checked false and an empty author, matching the shape of
                // generated marker pins.
                if (removePin?.Invoke(new MapPin(owner, name, x, y, z, icon, false, "")) == true) continue;
                if (ManagedOwner(owner) || (managePortalIcons && icon == 6)) continue; // Regenerate every live app-owned pin.
                var retainedPin = new MapPin(owner, name, x, y, z, icon, isChecked, author);
                // Obsolete dungeon pins are counted for dungeonCleanup rather than kept.
                if (dungeonPins.Obsolete(retainedPin)) { ++removedObsolete; continue; }
                if (portalMatches.TryGetValue(name, out var matches))
                {
                    // A name-matched pin is a duplicate when portal icons are managed, it is not
                    // icon 2, and some same-named portal lies within 3 units on the X-Z plane;
                    // e.g. a portal at (10, 10) and a pin at (12, 12) give 4 + 4 = 8 <= 9, so the
                    // pin is dropped. Height is ignored.
                    bool duplicate = managePortalIcons && icon != 2 && matches.Any(
                        p => ((double)p.X - x) * (p.X - x) + ((double)p.Z - z) * (p.Z - z) <= 9d);
                    // The callback hears about every name match, duplicate or not.
                    matchingPreservedPin?.Invoke(name, icon, owner, x, z, duplicate);
                    if (duplicate)
                        continue;
                }
                // Without a publication filter the record bytes are copied unchanged, keeping the
                // source version's layout.
                if (publication == null) kept.Write(raw, recordStart, (int)input.BaseStream.Position - recordStart);
                else
                {
                    // The publication filter can veto a pin by returning null or return an altered
                    // pin; stored pins get a null identity, unlike generated ones.
                    var redacted = publication(
                        new MapPin(owner, name, x, y, z, icon, isChecked, author), null);
                    if (redacted == null) continue;
                    // The altered pin is probed for removal again, since it may differ from the
                    // original.
                    if (removePin?.Invoke(redacted) == true) continue;
                    // An unchanged result keeps the original bytes; a changed one is re-encoded
                    // with the table's own version, so in a version 2 table the author is not
                    // written.
                    if (redacted.Owner == owner && redacted.Name == name && redacted.X == x && redacted.Y == y &&
                        redacted.Z == z && redacted.Icon == icon && redacted.Checked == isChecked && redacted.Author == author)
                        kept.Write(raw, recordStart, (int)input.BaseStream.Position - recordStart);
                    else WritePin(kept, version, redacted);
                }
                // Counts only pins actually written, for the pin count written below.
                ++keptCount;
            }
            // A version 1 table with no markers stays pinless and is returned as is; any marker
            // forces an upgrade.
            if (version == 1 && portals.Count == 0 && resources.Count == 0 && dungeons.Count == 0 &&
                runestones.Count == 0 && spawners.Count == 0) return raw;
            var generated = new List<MapPin>();
            // Builds one pin per marker with the given reserved owner and icon, skipping removed
            // ones; the publication filter gets the marker's Identity or, when that is empty, an
            // identity derived from the pin, and its result is probed for removal again.
            void Append(IReadOnlyList<MapMarker> markers, long owner, int icon)
            {
                foreach (MapMarker marker in markers)
                {
                    var pin = new MapPin(owner, marker.Name, marker.X, marker.Y, marker.Z, icon, false, "");
                    if (removePin?.Invoke(pin) == true) continue;
                    var publicPin = publication == null ? pin : publication(
                        pin, marker.Identity.Length > 0 ? marker.Identity : SharedMapPinRemovals.Identity(pin));
                    if (publicPin != null && removePin?.Invoke(publicPin) != true) generated.Add(publicPin);
                }
            }
            // Generated pins follow in this order: portals with icon 6, resources with icon 3,
            // dungeons with icon 2, then runestones and spawners also with icon 3.
            Append(portals, PortalOwner, 6);
            Append(resources, ResourceOwner, 3);
            Append(dungeons, DungeonOwner, 2);
            Append(runestones, RunestoneOwner, 3);
            Append(spawners, SpawnerOwner, 3);
            // The spacing pass receives all generated pins, not only resources, together with the
            // hide distance.
            SharedMapResourcePinSpacing.Apply(generated, resourceMarkerHideDistanceMeters);
            // 8192 matches the pin cap ValidateAndClean enforces, so a merged table can be decoded
            // again.
            if (keptCount + generated.Count > 8192) throw new InvalidDataException("Merged table exceeds the pin limit.");
            // Version 1 has no pin section, so it is written as version 3; versions 2 and 3 are
            // kept, and generated pins in a version 2 table carry no author.
            int outputVersion = version == 1 ? 3 : version;
            using var result = new MemoryStream(); using var merged = new BinaryWriter(result, Encoding.UTF8, true);
            // Header and cells are rewritten, followed by the new pin count, the kept records and
            // then the generated pins.
            merged.Write(outputVersion); merged.Write(count); merged.Write(raw, 8, count);
            merged.Write(keptCount + generated.Count);
            merged.Write(output.ToArray());
            foreach (MapPin pin in generated) WritePin(merged, outputVersion, pin);
            // Same payload limit that Decompress applies, so a merged table stays within what
            // decoders accept.
            if (result.Length > count + MaximumPinBytes + 12) throw new InvalidDataException("Merged marker data exceeds the payload limit.");
            // Cleanup is reported only after every limit check passed, with the wrapper's
            // suppressed count and the number of obsolete stored pins dropped.
            dungeonCleanup?.Invoke(dungeonPins.Suppressed, removedObsolete);
            return result.ToArray();
        }

        /// <summary>
        /// Always validates, so malformed data throws; includeDeaths returns the unstripped buffer
        /// so death pins (type 4) stay in the list. Null or empty input yields an empty list.
        /// </summary>
        public static IReadOnlyList<MapPin> ReadPins(int size, byte[] compressed, bool includeDeaths = false)
        {
            if (compressed == null || compressed.Length == 0) return Array.Empty<MapPin>();
            int count = checked(size * size);
            byte[] raw = Decompress(compressed, count + MaximumPinBytes + 12);
            byte[] cleaned = ValidateAndClean(raw, count, out _); if (!includeDeaths) raw = cleaned;
            return ReadValidatedPins(count, raw);
        }

        internal static IReadOnlyList<MapPin> ReadValidatedPins(int size, ValidatedTable? table) =>
            table == null ? Array.Empty<MapPin>() : ReadValidatedPins(checked(size * size), table.Raw);

        /// <summary>
        /// Assumes an already validated buffer and does no range checks; a version 1 table yields
        /// no pins, and the author is empty before version 3.
        /// </summary>
        private static IReadOnlyList<MapPin> ReadValidatedPins(int count, byte[] raw)
        {
            using var input = new BinaryReader(new MemoryStream(raw, false), new UTF8Encoding(false, true));
            int version = input.ReadInt32(); input.BaseStream.Position = 8 + count;
            int saved = version >= 2 ? input.ReadInt32() : 0;
            var pins = new List<MapPin>();
            for (int i = 0; i < saved; ++i)
            {
                long owner = input.ReadInt64();
                string name = input.ReadString();
                float x = input.ReadSingle(), y = input.ReadSingle(), z = input.ReadSingle();
                int icon = input.ReadInt32();
                bool isChecked = input.ReadBoolean();
                string author = version >= 3 ? input.ReadString() : "";
                pins.Add(new MapPin(owner, name, x, y, z, icon, isChecked, author));
            }
            return pins;
        }

        /// <summary>
        /// Writes fields in the order ReadValidatedPins reads them back; the author is written only
        /// from version 3.
        /// </summary>
        private static void WritePin(BinaryWriter writer, int version, MapPin pin)
        {
            SharedMapPinRemovals.Identity(pin);
            writer.Write(pin.Owner); writer.Write(pin.Name);
            writer.Write(pin.X); writer.Write(pin.Y); writer.Write(pin.Z);
            writer.Write(pin.Icon); writer.Write(pin.Checked);
            if (version >= 3) writer.Write(pin.Author);
        }

        /// <summary>
        /// Streams gzip output under a hard byte limit so a small compressed input cannot expand
        /// without bound. Each read asks for at most limit + 1 minus what is already held, so one
        /// surplus byte reveals an overflow: with limit 100 and 100 bytes held, a request of 1 that
        /// returns 1 throws.
        /// </summary>
        private static byte[] Decompress(byte[] compressed, int limit)
        {
            if (compressed.Length > MaximumCompressedBytes) throw new InvalidDataException("Oversized compressed table.");
            using var input = new MemoryStream(compressed, false);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream(); byte[] buffer = new byte[8192];
            while (true)
            {
                int n = gzip.Read(buffer, 0, Math.Min(buffer.Length, limit + 1 - (int)output.Length));
                if (n <= 0) break;
                if (output.Length + n > limit) throw new InvalidDataException("Oversized decompressed table.");
                output.Write(buffer, 0, n);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Checks the whole layout and returns the same array when no death pin is present, or a
        /// rebuilt copy without type-4 pins and with a lowered pin count. A bad version, mismatched
        /// cell count, pin count outside 0 to 8192, overlong or invalid UTF-8 string, non-finite
        /// coordinate, pin type outside 0 to 16, truncation or trailing byte throws.
        /// </summary>
        private static byte[] ValidateAndClean(byte[] raw, int count, out int removedDeaths)
        {
            removedDeaths = 0;
            using var input = new MemoryStream(raw, false);
            using var reader = new BinaryReader(input, new UTF8Encoding(false, true));
            int version = reader.ReadInt32();
            if (version < 1 || version > 3 || reader.ReadInt32() != count) throw new InvalidDataException("Unsupported table format or exploration dimensions.");
            if (input.Length - input.Position < count) throw new InvalidDataException("Truncated exploration.");
            // Every cell byte must be 0 or 1.
            for (int i = 0; i < count; ++i) ReadBoolean(reader);
            using var kept = new MemoryStream();
            int saved = version >= 2 ? reader.ReadInt32() : 0;
            if (saved < 0 || saved > 8192) throw new InvalidDataException("Invalid pin count.");
            for (int i = 0; i < saved; ++i) {
                int start = (int)input.Position;
                // Names may take up to 4096 bytes and authors up to 512, measured in encoded bytes
                // rather than characters.
                reader.ReadInt64(); SkipString(reader, 4096);
                for (int j = 0; j < 3; ++j) if (!SharedMapExploration.Finite(reader.ReadSingle())) throw new InvalidDataException("Invalid pin position.");
                int pinType = reader.ReadInt32();
                if (pinType < 0 || pinType > 16) throw new InvalidDataException("Unsupported native pin type.");
                ReadBoolean(reader);
                if (version >= 3) SkipString(reader, 512);
                // Death pins are counted and left out; other records are copied byte for byte.
                if (pinType == 4) ++removedDeaths; else kept.Write(raw, start, (int)input.Position - start);
            }
            if (input.Position != input.Length) throw new InvalidDataException("Trailing table data.");
            if (removedDeaths == 0) return raw;
            using var cleaned = new MemoryStream(); using var writer = new BinaryWriter(cleaned);
            // Rebuilt table: original header and cells, reduced pin count, kept records; the
            // version stays the same.
            writer.Write(raw, 0, 8 + count); writer.Write(saved - removedDeaths); writer.Write(kept.ToArray());
            return cleaned.ToArray();
        }

        /// <summary>
        /// Rejects any byte other than 0 or 1.
        /// </summary>
        private static void ReadBoolean(BinaryReader reader)
        { if (reader.ReadByte() > 1) throw new InvalidDataException("Invalid boolean byte."); }
        /// <summary>
        /// Parses the 7-bit variable-length prefix BinaryWriter uses for strings: 7 bits per byte,
        /// low bits first, high bit meaning more bytes follow, at most five bytes. The fifth byte
        /// may be at most 7, keeping the length below 2^31; e.g. bytes 0xAC 0x02 give 44 + (2
        /// &lt;&lt; 7) = 300.
        /// </summary>
        private static void SkipString(BinaryReader reader, int limit)
        {
            uint length = 0;
            for (int shift = 0; shift <= 28; shift += 7)
            {
                byte part = reader.ReadByte();
                if (shift == 28 && part > 7) throw new InvalidDataException("Invalid string length.");
                length |= (uint)(part & 0x7F) << shift;
                if ((part & 0x80) == 0)
                {
                    // The length must fit both the limit and the bytes left in the stream.
                    if (length > limit || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Oversized or truncated pin string.");
                    // Strict decoding makes invalid UTF-8 throw; the decoded text itself is
                    // discarded.
                    new UTF8Encoding(false, true).GetString(reader.ReadBytes((int)length));
                    return;
                }
            }
            throw new InvalidDataException("Invalid string length.");
        }
    }
}
