/*
 * Checks and rewrites network packets within fixed limits on size and counts. The routed RPC
 * parsers read a fixed header followed by a length-prefixed parameter package. The ZDO data
 * parsers read a list of sector IDs, then records ended by ZDOID.None; each record holds an owner
 * revision, a data revision, a long, a position and a length-prefixed body. Each public method
 * saves the packet position and restores it in finally, so the caller can read again from the same
 * point. Malformed input throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HeimKit.Core.Native;

namespace HeimKit.Core.Ownership;

/// <summary>
/// Reads the header fields in wire order and records End, the position where the parameter package
/// begins.
/// </summary>
internal readonly struct RoutedPacketHeader
{
    internal readonly long Message;
    internal readonly long Sender;
    internal readonly long TargetPeer;
    internal readonly ZDOID Target;
    internal readonly int Method;
    internal readonly int End;

    internal RoutedPacketHeader(ZPackage packet)
    {
        Message = packet.ReadLong();
        Sender = packet.ReadLong();
        TargetPeer = packet.ReadLong();
        Target = packet.ReadZDOID();
        Method = packet.ReadInt();
        End = packet.GetPos();
    }
}

// Bounds untrusted network packets before callers use their private indexes.
static class ZdoPackets
{
    public const int MaximumPacketBytes = 2 * 1024 * 1024;
    public const int MaximumRecords = 32768;
    /// <summary>
    /// Hash of the destroy method's name, compared with a routed header's Method.
    /// </summary>
    static readonly int DestroyMethod = "DestroyZDO".GetStableHashCode();

    /// <summary>
    /// Keeps walking after a relevant ID is found, so the count limits and the trailing-data check
    /// still apply to the whole packet.
    /// </summary>
    public static bool ContainsData(ZPackage packet, Func<ZDOID, bool> relevant)
    {
        var start = packet.GetPos();
        var sawRelevant = false;
        try
        {
            if (packet.Size() > MaximumPacketBytes)
                throw new InvalidDataException("Oversized ZDO packet.");

            var sectors = packet.ReadInt();
            if (sectors < 0 || sectors > MaximumRecords)
                throw new InvalidDataException("Invalid sector count.");
            for (var i = 0; i < sectors; i++)
                if (relevant(packet.ReadZDOID()))
                    sawRelevant = true;

            // Only records that are not None count toward the limit; the None ID ends the loop.
            for (var records = 0; ; )
            {
                var id = packet.ReadZDOID();
                if (id.IsNone())
                    break;
                if (++records > MaximumRecords)
                    throw new InvalidDataException("Too many ZDO records.");
                if (relevant(id))
                    sawRelevant = true;
                packet.ReadUShort();
                packet.ReadUInt();
                packet.ReadLong();
                packet.ReadVector3();
                var length = packet.ReadInt();
                // Checks the body length against the bytes still left before skipping over it.
                if (length < 0 || length > MaximumPacketBytes || length > packet.Size() - packet.GetPos())
                    throw new InvalidDataException("Invalid embedded package length.");
                packet.SetPos(packet.GetPos() + length);
            }

            // Parsing must end exactly at the packet's end; any extra bytes reject the packet.
            if (packet.GetPos() != packet.Size())
                throw new InvalidDataException("Trailing ZDO data.");
            return sawRelevant;
        }
        finally
        {
            packet.SetPos(start);
        }
    }

    internal static ZPackage ReadPackage(ZPackage packet)
    {
        var length = packet.ReadInt();
        if (length < 0 || length > MaximumPacketBytes || length > packet.Size() - packet.GetPos())
            throw new InvalidDataException("Invalid embedded package length.");
        return new ZPackage(packet.ReadByteArray(length));
    }

    /// <summary>
    /// If IncomingPackets.TryHeader handles the packet, its value is returned or its failure is
    /// thrown. Otherwise the header is parsed here and the position is put back.
    /// </summary>
    internal static RoutedPacketHeader Header(ZPackage packet)
    {
        if (IncomingPackets.TryHeader(packet, out var value, out var failure))
            return failure == null ? value : throw failure;

        var start = packet.GetPos();
        try { return new RoutedPacketHeader(packet); }
        finally { packet.SetPos(start); }
    }

    public static ZRoutedRpc.RoutedRPCData ReadRouted(ZPackage packet)
    {
        var start = packet.GetPos();
        try
        {
            if (packet.Size() > MaximumPacketBytes)
                throw new InvalidDataException("Oversized routed packet.");
            var header = Header(packet);
            // Header restores the position, so the read jumps to End before the parameters.
            packet.SetPos(header.End);
            ZRoutedRpc.RoutedRPCData value = new()
            {
                m_msgID = header.Message,
                m_senderPeerID = header.Sender,
                m_targetPeerID = header.TargetPeer,
                m_targetZDO = header.Target,
                m_methodHash = header.Method,
                m_parameters = ReadPackage(packet)
            };
            if (packet.GetPos() != packet.Size())
                throw new InvalidDataException("Trailing routed data.");
            return value;
        }
        finally { packet.SetPos(start); }
    }

    public static bool RelevantRouted(ZPackage packet, Func<ZDOID, bool> protectedId)
    {
        var start = packet.GetPos();
        try
        {
            var header = Header(packet);
            // A packet is relevant if its target is protected, or if it has no target and calls
            // the destroy method.
            return protectedId(header.Target) || header.Target.IsNone() && header.Method == DestroyMethod;
        }
        finally { packet.SetPos(start); }
    }

    /// <summary>
    /// Parses the whole packet the same way ContainsData does and records the byte range of each
    /// protected sector ID and record. If anything was blocked, it builds a copy without those
    /// ranges; otherwise it returns the original instance.
    /// </summary>
    public static ZPackage FilterData(ZPackage original, Func<ZDOID, bool> protectedId, out int blocked,
        Action<ZDOID, uint, ushort> rejected = null)
    {
        var start = original.GetPos();
        blocked = 0;
        try
        {
            if (original.Size() > MaximumPacketBytes)
                throw new InvalidDataException("Oversized ZDO packet.");

            // Ranges are added in read order, so they rise through the buffer, and the copy loop
            // depends on that order.
            List<(int Start, int Length)> omitted = null;
            List<(ZDOID Id, uint Data, ushort Owner)> removed = null;
            var sectors = original.ReadInt();
            if (sectors < 0 || sectors > MaximumRecords)
                throw new InvalidDataException("Invalid sector count.");
            var omittedSectors = 0;
            for (var i = 0; i < sectors; i++)
            {
                var recordStart = original.GetPos();
                var id = original.ReadZDOID();
                if (protectedId(id))
                {
                    blocked++;
                    omittedSectors++;
                    (omitted ??= new()).Add((recordStart, original.GetPos() - recordStart));
                }
            }

            for (var records = 0; ; )
            {
                var recordStart = original.GetPos();
                var id = original.ReadZDOID();
                if (id.IsNone())
                    break;
                if (++records > MaximumRecords)
                    throw new InvalidDataException("Too many ZDO records.");
                var ownerRevision = original.ReadUShort();
                var dataRevision = original.ReadUInt();
                original.ReadLong();
                original.ReadVector3();
                var length = original.ReadInt();
                if (length < 0 || length > MaximumPacketBytes || length > original.Size() - original.GetPos())
                    throw new InvalidDataException("Invalid embedded package length.");
                original.SetPos(original.GetPos() + length);
                if (protectedId(id))
                {
                    blocked++;
                    (omitted ??= new()).Add((recordStart, original.GetPos() - recordStart));
                    (removed ??= new()).Add((id, dataRevision, ownerRevision));
                }
            }

            if (original.GetPos() != original.Size())
                throw new InvalidDataException("Trailing ZDO data.");
            if (blocked == 0)
                return original;

            // The copy first writes the new sector count, then skips the original 4-byte count at
            // start+4 and copies the gaps between omitted ranges. For example, with 3 sectors and
            // the first one blocked, it writes 2, copies nothing before that range, then resumes
            // right after it.
            var bytes = original.GetArray();
            using MemoryStream output = new();
            using BinaryWriter writer = new(output);
            writer.Write(sectors - omittedSectors);
            var copied = start + 4;
            foreach (var skip in omitted)
            {
                writer.Write(bytes, copied, skip.Start - copied);
                copied = skip.Start + skip.Length;
            }
            // The tail copied here includes the ZDOID.None terminator.
            writer.Write(bytes, copied, bytes.Length - copied);

            var result = new ZPackage(output.ToArray());
            // Rejection callbacks run only after the new package is built, so a failure while
            // building reports nothing.
            if (rejected != null && removed != null)
                foreach (var item in removed)
                    rejected(item.Id, item.Data, item.Owner);
            return result;
        }
        finally
        {
            original.SetPos(start);
        }
    }

    /// <summary>
    /// Unlike FilterData, this always returns a new package, even when nothing was blocked.
    /// </summary>
    public static ZPackage FilterDestroyed(ZPackage original, Func<ZDOID, bool> protectedId, out int blocked,
        Action<ZDOID> rejected = null)
    {
        var start = original.GetPos();
        blocked = 0;
        try
        {
            var count = original.ReadInt();
            if (count < 0 || count > MaximumRecords || original.Size() > MaximumPacketBytes)
                throw new InvalidDataException("Invalid destroyed-object list.");
            List<ZDOID> allowed = new();
            List<ZDOID> suppressed = new();
            for (var i = 0; i < count; i++)
            {
                var id = original.ReadZDOID();
                if (protectedId(id))
                {
                    blocked++;
                    suppressed.Add(id);
                }
                else
                {
                    allowed.Add(id);
                }
            }
            if (original.GetPos() != original.Size())
                throw new InvalidDataException("Trailing destroyed-object data.");

            ZPackage filtered = new();
            filtered.Write(allowed.Count);
            foreach (var id in allowed)
                filtered.Write(id);
            // Rewinds the new package so a reader starts at its count.
            filtered.SetPos(0);
            if (rejected != null)
                foreach (var id in suppressed)
                    rejected(id);
            return filtered;
        }
        finally
        {
            original.SetPos(start);
        }
    }
}
