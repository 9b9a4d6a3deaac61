/*
 * Checks incoming game network packets and filters out objects for which protectedId returns true.
 * ReadRouted and RelevantRouted read a routed RPC header. FilterData rewrites a ZDO data packet by
 * cutting out protected sector ids and records. FilterDestroyed rebuilds a destroyed-object list
 * without the protected ids. Each method restores the packet's read position in a finally block,
 * so the caller can read the original again. The validating methods throw InvalidDataException on
 * bad lengths, on too many records or on trailing bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HeimKit.Core;

namespace HeimKit.Features.WeatherGuard;

public static class WeatherGuardNetworkFilter
{
    public const int MaximumPacketBytes = 2 * 1024 * 1024;
    public const int MaximumRecords = 32768;

    /// <summary>
    /// The length prefix must also fit within the bytes still unread, so a truncated packet is
    /// rejected before any array is read.
    /// </summary>
    internal static ZPackage ReadPackage(ZPackage packet)
    {
        var size = packet.ReadInt();
        if (size < 0 || size > MaximumPacketBytes || size > packet.Size() - packet.GetPos())
        {
            throw new InvalidDataException("Invalid embedded package length.");
        }

        return new ZPackage(packet.ReadByteArray(size));
    }

    public static ZRoutedRpc.RoutedRPCData ReadRouted(ZPackage packet)
    {
        var start = packet.GetPos();
        try
        {
            if (packet.Size() > MaximumPacketBytes)
            {
                throw new InvalidDataException("Oversized routed packet.");
            }

            var data = new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = packet.ReadLong(),
                m_senderPeerID = packet.ReadLong(),
                m_targetPeerID = packet.ReadLong(),
                m_targetZDO = packet.ReadZDOID(),
                m_methodHash = packet.ReadInt(),
                m_parameters = ReadPackage(packet)
            };
            // The parameters must end exactly at the end of the packet, so any extra bytes count
            // as malformed.
            if (packet.GetPos() != packet.Size())
            {
                throw new InvalidDataException("Trailing routed data.");
            }

            return data;
        }
        finally
        {
            packet.SetPos(start);
        }
    }

    /// <summary>
    /// Reads only the header fields. Because &amp;&amp; binds tighter than ||, this returns true
    /// for a protected target, or for a target that is none when the method hash equals that of
    /// "DestroyZDO".
    /// </summary>
    public static bool RelevantRouted(ZPackage packet, Func<ZDOID, bool> protectedId)
    {
        var start = packet.GetPos();
        try
        {
            packet.ReadLong();
            packet.ReadLong();
            packet.ReadLong();
            var target = packet.ReadZDOID();
            var method = packet.ReadInt();
            return protectedId(target) || target.IsNone() &&
                                         method == "DestroyZDO".GetStableHashCode();
        }
        finally
        {
            packet.SetPos(start);
        }
    }

    public static ZPackage FilterData(ZPackage original, Func<ZDOID, bool> protectedId, out int blocked,
        Action<ZDOID, uint, ushort>? rejected = null)
    {
        var start = original.GetPos();
        blocked = 0;
        try
        {
            if (original.Size() > MaximumPacketBytes)
            {
                throw new InvalidDataException("Oversized ZDO packet.");
            }

            // The lists are created only when something is blocked. Every blocked++ also adds a
            // removal, so removals is never null once blocked > 0. rejections stays null if only
            // sectors were blocked.
            List<(int offset, int length)> removals = null!;
            List<(ZDOID id, uint owner, ushort revision)> rejections = null!;
            var sectorCount = original.ReadInt();
            if (sectorCount < 0 || sectorCount > MaximumRecords)
            {
                throw new InvalidDataException("Invalid sector count.");
            }

            var removedSectors = 0;
            // Each sector entry is a bare ZDOID. A protected entry is recorded as a byte range to
            // cut out, and it lowers the rewritten sector count.
            for (var i = 0; i < sectorCount; i++)
            {
                var recordStart = original.GetPos();
                var id = original.ReadZDOID();
                if (protectedId(id))
                {
                    blocked++;
                    removedSectors++;
                    (removals ??= new List<(int, int)>()).Add((recordStart, original.GetPos() - recordStart));
                }
            }

            var records = 0;
            // The record section ends at a ZDOID that is none. That terminator is kept, because it
            // falls inside the final copied tail.
            while (true)
            {
                var recordStart = original.GetPos();
                var id = original.ReadZDOID();
                if (id.IsNone())
                {
                    break;
                }

                if (++records > MaximumRecords)
                {
                    throw new InvalidDataException("Too many ZDO records.");
                }

                var revision = original.ReadUShort();
                var owner = original.ReadUInt();
                original.ReadLong();
                original.ReadVector3();
                var size = original.ReadInt();
                if (size < 0 || size > MaximumPacketBytes || size > original.Size() - original.GetPos())
                {
                    throw new InvalidDataException("Invalid embedded package length.");
                }

                // Skips the embedded payload without parsing it, since only the id, owner and
                // revision are needed.
                original.SetPos(original.GetPos() + size);
                if (protectedId(id))
                {
                    blocked++;
                    (removals ??= new List<(int, int)>()).Add((recordStart, original.GetPos() - recordStart));
                    (rejections ??= new List<(ZDOID, uint, ushort)>()).Add((id, owner, revision));
                }
            }

            if (original.GetPos() != original.Size())
            {
                throw new InvalidDataException("Trailing ZDO data.");
            }

            // Returns the same instance when nothing is blocked; its position is still restored in
            // the finally block.
            if (blocked == 0)
            {
                return original;
            }

            var bytes = original.GetArray();
            using var output = new MemoryStream();
            using (var writer = new BinaryWriter(output))
            {
                writer.Write(sectorCount - removedSectors);
                // Copying starts after the 4-byte sector count, which was just rewritten. The
                // ranges are in ascending order because they were added while reading forward.
                // With removals (10,12) and (40,30), the copies are bytes [4,10), [22,40) and
                // [70,end).
                var copy = start + 4;
                foreach (var (offset, length) in removals)
                {
                    writer.Write(bytes, copy, offset - copy);
                    copy = offset + length;
                }

                writer.Write(bytes, copy, bytes.Length - copy);
            }

            var filtered = new ZPackage(output.ToArray());
            // Rejected records are reported only after the whole packet has been checked and
            // rebuilt, so a parsing exception reports none of them. Blocked sectors are never
            // reported.
            if (rejected is not null && rejections is not null)
            {
                foreach (var (id, owner, revision) in rejections)
                {
                    rejected(id, owner, revision);
                }
            }

            return filtered;
        }
        finally
        {
            original.SetPos(start);
        }
    }

    public static ZPackage FilterDestroyed(ZPackage original, Func<ZDOID, bool> protectedId, out int blocked,
        Action<ZDOID>? rejected = null)
    {
        var start = original.GetPos();
        blocked = 0;
        try
        {
            var count = original.ReadInt();
            if (count < 0 || count > MaximumRecords || original.Size() > MaximumPacketBytes)
            {
                throw new InvalidDataException("Invalid destroyed-object list.");
            }

            var allowed = new List<ZDOID>();
            var rejections = new List<ZDOID>();
            for (var i = 0; i < count; i++)
            {
                var zdo = original.ReadZDOID();
                if (protectedId(zdo))
                {
                    blocked++;
                    rejections.Add(zdo);
                }
                else
                {
                    allowed.Add(zdo);
                }
            }

            if (original.GetPos() != original.Size())
            {
                throw new InvalidDataException("Trailing destroyed-object data.");
            }

            // Always builds a new package, even when nothing is blocked: the count of allowed ids,
            // then the ids in their original order. The position is reset to 0 so the package is
            // read from the start.
            var filtered = new ZPackage();
            filtered.Write(allowed.Count);
            foreach (var zdo in allowed)
            {
                filtered.Write(zdo);
            }

            filtered.SetPos(0);
            if (rejected is not null)
            {
                foreach (var zdo in rejections)
                {
                    rejected(zdo);
                }
            }

            return filtered;
        }
        finally
        {
            original.SetPos(start);
        }
    }
}
