/*
 * Parses a saved dungeon room layout made of a 4-byte room count followed by fixed-size records,
 * each holding an int room hash, three position floats and three Euler rotation floats. TryRead
 * rejects input that is missing, too large or the wrong length, and any room with a non-finite
 * transform. It fills the rooms array only when it succeeds and sets a reason string on every
 * path.
 */
using System;
using System.IO;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

/// <summary>Validates saved procedural dungeon layouts.</summary>
public static class SharedMapDungeonLayout
{
    /// <summary>
    /// 4 bytes of hash, plus 12 bytes of position, plus 12 bytes of rotation.
    /// </summary>
    public const int RoomBytes = 28;
    public const int MaximumRooms = 1024;

    /// <summary>Reads DungeonGenerator's persisted layout as room hash plus position and Euler rotation.</summary>
    /// <remarks>The complete maximum-room stream is 28,676 bytes.</remarks>
    public static bool TryRead(byte[]? data, out DungeonRoomPlacement[] rooms, out string reason)
    {
        rooms = Array.Empty<DungeonRoomPlacement>();
        reason = "layout_not_saved";
        if (data == null || data.Length < 4) return false;
        reason = "invalid_layout";
        // Oversized buffers are rejected before anything is read, so at most 1024 records are ever
        // parsed.
        if (data.Length > 4 + MaximumRooms * RoomBytes) return false;
        using var reader = new BinaryReader(new MemoryStream(data, false));
        int count = reader.ReadInt32();
        // The exact-length check rejects both trailing and truncated bytes; for example, a count
        // of 2 needs exactly 4 + 2 * 28 = 60 bytes.
        if (count < 1 || count > MaximumRooms || data.Length != 4 + count * RoomBytes) return false;
        var result = new DungeonRoomPlacement[count];
        for (int i = 0; i < count; i++)
        {
            int hash = reader.ReadInt32();
            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var rotation = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            if (!Finite(position) || !Finite(rotation))
            {
                reason = "invalid_room_transform";
                return false;
            }
            result[i] = new DungeonRoomPlacement(hash, position, rotation);
        }
        rooms = result;
        reason = "saved_room_layout";
        return true;
    }

    static bool Finite(Vector3 point) => SharedMapExploration.Finite(point.x) && SharedMapExploration.Finite(point.y) && SharedMapExploration.Finite(point.z);
}
