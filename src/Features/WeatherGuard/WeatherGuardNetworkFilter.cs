/*
 * Validates and rewrites world-object sync and destroy packets, dropping every record whose id the
 * caller's predicate marks protected. FilterData and FilterDestroyed read the whole payload first
 * and throw InvalidDataException on bad counts, lengths or trailing bytes. Only then do they build
 * the filtered copy and report each dropped id through the optional callback. Both restore the
 * source package's read position in a finally block, so the caller can still read or forward it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HeimKit.Core.Ownership;

namespace HeimKit.Features.WeatherGuard
{
    public static class WeatherGuardNetworkFilter
    {
        /// <summary>
        /// Caps whole packets and embedded payloads at 2 MiB (2,097,152 bytes).
        /// </summary>
        public const int MaximumPacketBytes = 2 * 1024 * 1024;
        public const int MaximumRecords = 32768;

        internal static ZPackage ReadPackage(ZPackage packet)
        {
            var length = packet.ReadInt();
            // The length prefix must fit both the cap and the bytes still unread, so a bad length
            // never reads past the buffer.
            if (length < 0 || length > MaximumPacketBytes || length > packet.Size() - packet.GetPos())
            {
                throw new InvalidDataException("Invalid embedded package length.");
            }

            return new ZPackage(packet.ReadByteArray(length));
        }

        /// <summary>
        /// Routed-RPC parsing and relevance checks are forwarded unchanged to ZdoPackets.
        /// </summary>
        public static ZRoutedRpc.RoutedRPCData ReadRouted(ZPackage packet)
        {
            return ZdoPackets.ReadRouted(packet);
        }

        public static bool RelevantRouted(ZPackage packet, Func<ZDOID, bool> protectedId)
        {
            return ZdoPackets.RelevantRouted(packet, protectedId);
        }

        public static ZPackage FilterData(ZPackage original, Func<ZDOID, bool> protectedId, out int blocked, Action<ZDOID, uint, ushort>? rejected = null)
        {
            // The finally block uses this offset to rewind the package, and the rewrite uses it to
            // find the sector count.
            var start = original.GetPos();
            blocked = 0;
            try
            {
                if (original.Size() > MaximumPacketBytes) throw new InvalidDataException("Oversized ZDO packet.");
                List<(int Start, int Length)>? remove = null;
                List<(ZDOID Id, uint Revision, ushort Owner)>? rejectedItems = null;
                // The first section is a counted list of ids. Protected ones are dropped and the
                // count is lowered when the packet is rewritten.
                var sectors = original.ReadInt();
                if (sectors < 0 || sectors > MaximumRecords) throw new InvalidDataException("Invalid sector count.");
                var removedSectors = 0;
                for (var i = 0; i < sectors; i++)
                {
                    var recordStart = original.GetPos();
                    var id = original.ReadZDOID();
                    if (protectedId(id))
                    {
                        blocked += 1; removedSectors++;
                        (remove ??= []).Add((recordStart, original.GetPos() - recordStart));
                    }
                }
                var records = 0;
                // The second section holds records ended by an empty id. Each record carries an
                // owner, a revision, a long, a position and a length-prefixed payload that is
                // skipped, not parsed.
                while (true)
                {
                    var recordStart = original.GetPos();
                    var id = original.ReadZDOID();
                    if (id.IsNone()) break;
                    if (++records > MaximumRecords) throw new InvalidDataException("Too many ZDO records.");
                    var owner = original.ReadUShort();
                    var revision = original.ReadUInt();
                    original.ReadLong();
                    original.ReadVector3();
                    var packageLength = original.ReadInt();
                    if (packageLength < 0 || packageLength > MaximumPacketBytes || packageLength > original.Size() - original.GetPos())
                    {
                        throw new InvalidDataException("Invalid embedded package length.");
                    }
                    original.SetPos(original.GetPos() + packageLength);
                    if (protectedId(id))
                    {
                        blocked += 1;
                        (remove ??= []).Add((recordStart, original.GetPos() - recordStart));
                        (rejectedItems ??= []).Add((id, revision, owner));
                    }
                }
                // Every byte must be accounted for before anything is rewritten.
                if (original.GetPos() != original.Size()) throw new InvalidDataException("Trailing ZDO data.");
                // With nothing blocked the original itself is returned, and the finally block
                // rewinds it to where it started.
                if (blocked == 0) return original;
                var bytes = original.GetArray();
                using var stream = new MemoryStream();
                using (var writer = new BinaryWriter(stream))
                {
                    // Spans in remove are in read order, so copying the gaps between them in one
                    // pass keeps everything else. For example, with start 0 and spans (10,8) and
                    // (40,30), bytes 4–9 are copied, then 18–39, then 70 to the end.
                    writer.Write(sectors - removedSectors);
                    var cursor = start + 4;
                    foreach (var item in remove!)
                    {
                        writer.Write(bytes, cursor, item.Start - cursor);
                        cursor = item.Start + item.Length;
                    }
                    writer.Write(bytes, cursor, bytes.Length - cursor);
                }
                var result = new ZPackage(stream.ToArray());
                // Callbacks run only after the rebuild succeeded, so an earlier throw reports
                // nothing.
                if (rejected != null && rejectedItems != null)
                {
                    foreach (var item in rejectedItems) rejected(item.Id, item.Revision, item.Owner);
                }
                return result;
            }
            finally { original.SetPos(start); }
        }

        public static ZPackage FilterDestroyed(ZPackage original, Func<ZDOID, bool> protectedId, out int blocked, Action<ZDOID>? rejected = null)
        {
            var start = original.GetPos();
            blocked = 0;
            try
            {
                var count = original.ReadInt();
                // Packet size is checked here together with the count, before any ids are read.
                if (count < 0 || count > MaximumRecords || original.Size() > MaximumPacketBytes)
                {
                    throw new InvalidDataException("Invalid destroyed-object list.");
                }
                List<ZDOID> allowed = [];
                List<ZDOID> blockedIds = [];
                for (var i = 0; i < count; i++)
                {
                    var id = original.ReadZDOID();
                    if (protectedId(id))
                    {
                        blocked += 1;
                        blockedIds.Add(id);
                    }
                    else allowed.Add(id);
                }
                if (original.GetPos() != original.Size()) throw new InvalidDataException("Trailing destroyed-object data.");
                // A fresh package is always built, even when nothing was blocked, and it is
                // rewound to 0 so the reader gets the count first.
                var result = new ZPackage();
                result.Write(allowed.Count);
                foreach (var id in allowed) result.Write(id);
                result.SetPos(0);
                if (rejected != null) foreach (var id in blockedIds) rejected(id);
                return result;
            }
            finally { original.SetPos(start); }
        }
    }
}
