/*
 * Parses and rewrites ZDO replication packets while leaving the caller's read position untouched,
 * since each public method saves it and restores it in finally. A data packet holds a sector
 * count, that many ZDOIDs, then records that each end in a length-prefixed embedded package,
 * closed by a none ID. The validating readers throw InvalidDataException on oversized input,
 * out-of-range counts or unconsumed bytes. The filters drop entries a caller predicate flags and
 * report them through optional callbacks.
 */
namespace HeimKit.Core.Ownership;

using System;
using System.IO;

internal static class ZdoPackets
{
    /// <summary>
    /// Cap on whole packets and on each embedded package length, 2 MiB.
    /// </summary>
    public const int MaximumPacketBytes = 2 * 1024 * 1024;
    public const int MaximumRecords = 1 << 15;
    /// <summary>
    /// Compared with the method hash of routed calls that target no object.
    /// </summary>
    private static readonly int DestroyMethod = StringExtensionMethods.GetStableHashCode("DestroyZDO");

    public static bool ContainsData(ZPackage packet, Func<ZDOID, bool> relevant)
    {
        int origin = packet.GetPos();
        bool found = false;
        try
        {
            if (packet.Size() > MaximumPacketBytes) throw new InvalidDataException("Oversized ZDO packet.");
            int sectors = packet.ReadInt();
            if (sectors < 0 || sectors > MaximumRecords) throw new InvalidDataException("Invalid sector count.");
            // Every sector ID is read even after a match, so the full packet is still validated.
            for (int i = 0; i < sectors; i++) if (relevant(packet.ReadZDOID())) found = true;
            int records = 0;
            while (true)
            {
                ZDOID id = packet.ReadZDOID();
                if (id.IsNone()) break;
                if (++records > MaximumRecords) throw new InvalidDataException("Too many ZDO records.");
                if (relevant(id)) found = true;
                // Skips owner revision, data revision, owner and position; these reads must follow
                // the writer's order to stay aligned.
                packet.ReadUShort();
                packet.ReadUInt();
                packet.ReadLong();
                packet.ReadVector3();
                int size = packet.ReadInt();
                // The length must be non-negative, within the cap and within the bytes left; with
                // 100 bytes left, a size of 120 throws.
                if (size < 0 || size > MaximumPacketBytes || size > packet.Size() - packet.GetPos()) throw new InvalidDataException("Invalid embedded package length.");
                packet.SetPos(packet.GetPos() + size);
            }
            if (packet.GetPos() != packet.Size()) throw new InvalidDataException("Trailing ZDO data.");
            return found;
        }
        finally { packet.SetPos(origin); }
    }

    internal static ZPackage ReadPackage(ZPackage packet)
    {
        // Reads an int length, checks it against the same bounds as embedded records, then copies
        // that many bytes into a new package.
        int size = packet.ReadInt();
        if (size < 0 || size > MaximumPacketBytes || size > packet.Size() - packet.GetPos()) throw new InvalidDataException("Invalid embedded package length.");
        return new ZPackage(packet.ReadByteArray(size));
    }

    public static ZRoutedRpc.RoutedRPCData ReadRouted(ZPackage packet)
    {
        int origin = packet.GetPos();
        try
        {
            if (packet.Size() > MaximumPacketBytes) throw new InvalidDataException("Oversized routed packet.");
            var data = new ZRoutedRpc.RoutedRPCData { m_msgID = packet.ReadLong(), m_senderPeerID = packet.ReadLong(),
                m_targetPeerID = packet.ReadLong(), m_targetZDO = packet.ReadZDOID(), m_methodHash = packet.ReadInt(),
                m_parameters = ReadPackage(packet) };
            if (packet.GetPos() != packet.Size()) throw new InvalidDataException("Trailing routed data.");
            return data;
        }
        finally { packet.SetPos(origin); }
    }

    public static bool RelevantRouted(ZPackage packet, Func<ZDOID, bool> protectedId)
    {
        int origin = packet.GetPos();
        try
        {
            // Skips message ID, sender and target peer to reach the target object and method hash.
            packet.ReadLong(); packet.ReadLong(); packet.ReadLong();
            ZDOID target = packet.ReadZDOID(); int method = packet.ReadInt();
            // Relevant when the target object is protected, or when no object is targeted and the
            // call is the destroy method.
            return protectedId(target) || (target.IsNone() && method == DestroyMethod);
        }
        finally { packet.SetPos(origin); }
    }

    public static ZPackage FilterData(ZPackage original, Func<ZDOID, bool> protectedId, out int blocked, Action<ZDOID, uint, ushort>? rejected = null)
    {
        int origin = original.GetPos(); blocked = 0;
        try
        {
            if (original.Size() > MaximumPacketBytes) throw new InvalidDataException("Oversized ZDO packet.");
            System.Collections.Generic.List<(int Start, int Length)>? removed = null;
            System.Collections.Generic.List<(ZDOID Id, uint Revision, ushort Owner)>? rejectedIds = null;
            int sectors = original.ReadInt();
            if (sectors < 0 || sectors > MaximumRecords) throw new InvalidDataException("Invalid sector count.");
            int removedSectors = 0;
            for (int i = 0; i < sectors; i++)
            {
                int start = original.GetPos(); ZDOID id = original.ReadZDOID();
                // Records the byte span of each protected sector ID so the copy step can leave it
                // out.
                if (protectedId(id)) { blocked++; removedSectors++; (removed ??= new()).Add((start, original.GetPos() - start)); }
            }
            int records = 0;
            while (true)
            {
                int start = original.GetPos(); ZDOID id = original.ReadZDOID(); if (id.IsNone()) break;
                if (++records > MaximumRecords) throw new InvalidDataException("Too many ZDO records.");
                ushort owner = original.ReadUShort(); uint data = original.ReadUInt(); original.ReadLong(); original.ReadVector3();
                int size = original.ReadInt();
                if (size < 0 || size > MaximumPacketBytes || size > original.Size() - original.GetPos()) throw new InvalidDataException("Invalid embedded package length.");
                original.SetPos(original.GetPos() + size);
                // A record's span runs from its ID to the end of its embedded package; owner and
                // data revision are kept for the rejection callback.
                if (protectedId(id)) { blocked++; (removed ??= new()).Add((start, original.GetPos() - start)); (rejectedIds ??= new()).Add((id, data, owner)); }
            }
            if (original.GetPos() != original.Size()) throw new InvalidDataException("Trailing ZDO data.");
            // With nothing flagged, the same package instance comes back, not a copy.
            if (blocked == 0) return original;
            var bytes = original.GetArray();
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                // The new sector count replaces the leading int, so copying starts after it at
                // origin + 4.
                writer.Write(sectors - removedSectors);
                int cursor = origin + 4;
                // Spans were collected in ascending order, so the gaps are copied in sequence:
                // with cursor 4 and spans (10,8) and (30,40), bytes 4–9, 18–29 and 70 onward are
                // kept.
                foreach ((int Start, int Length) item in removed!) { writer.Write(bytes, cursor, item.Start - cursor); cursor = item.Start + item.Length; }
                writer.Write(bytes, cursor, bytes.Length - cursor);
                var filtered = new ZPackage(stream.ToArray());
                // Callbacks run only after the filtered package is built, so a parse failure never
                // reports partial rejections.
                if (rejected is not null && rejectedIds is not null) foreach (var item in rejectedIds) rejected(item.Id, item.Revision, item.Owner);
                return filtered;
            }
        }
        finally { original.SetPos(origin); }
    }

    public static ZPackage FilterDestroyed(ZPackage original, Func<ZDOID, bool> protectedId, out int blocked, Action<ZDOID>? rejected = null)
    {
        int origin = original.GetPos(); blocked = 0;
        try
        {
            int count = original.ReadInt();
            if (count < 0 || count > MaximumRecords || original.Size() > MaximumPacketBytes) throw new InvalidDataException("Invalid destroyed-object list.");
            var kept = new System.Collections.Generic.List<ZDOID>();
            var rejectedIds = new System.Collections.Generic.List<ZDOID>();
            for (int i = 0; i < count; i++)
            {
                ZDOID id = original.ReadZDOID();
                if (protectedId(id)) { blocked++; rejectedIds.Add(id); }
                else kept.Add(id);
            }
            if (original.GetPos() != original.Size()) throw new InvalidDataException("Trailing destroyed-object data.");
            // A new package is built even when nothing was blocked, and it is rewound to position
            // 0 for reading.
            var filtered = new ZPackage();
            filtered.Write(kept.Count);
            foreach (ZDOID id in kept) filtered.Write(id);
            filtered.SetPos(0);
            if (rejected != null) foreach (ZDOID id in rejectedIds) rejected(id);
            return filtered;
        }
        finally { original.SetPos(origin); }
    }
}
