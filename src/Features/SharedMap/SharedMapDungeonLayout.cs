/*
 * Parses a saved room layout into placements and returns false with a reason code instead of
 * throwing on bad input. The buffer is a 32-bit room count followed by one fixed-size record per
 * room. Callers use the reason code for diagnostics.
 */
using System;
using System.IO;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

namespace HeimKit.Features.SharedMap
{
    /// <summary>Closed, bounded encoding of the exact room transforms used by one server dungeon instance.</summary>
    public static class SharedMapDungeonLayout
    {
        /// <summary>
        /// Each record is a 32-bit room hash plus six 32-bit floats: the position, then the Euler
        /// rotation.
        /// </summary>
        public const int RoomBytes = 28;
        public const int MaximumRooms = 1024;

        public static bool TryRead(byte[] data, out DungeonRoomPlacement[] rooms, out string reason)
        {
            rooms = Array.Empty<DungeonRoomPlacement>(); reason = "layout_not_saved";
            // Null data or data shorter than four bytes reports layout_not_saved. Every later
            // failure, including an oversized buffer, reports invalid_layout unless it is replaced
            // below.
            if (data == null || data.Length < 4) return false; reason = "invalid_layout"; if (data.Length > 4 + MaximumRooms * RoomBytes) return false;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data, false)))
            {
                int count = reader.ReadInt32();
                // The length must match the count exactly: two rooms need 4 + 2 * 28 = 60 bytes.
                if (count < 1 || count > MaximumRooms || data.Length != 4 + count * RoomBytes) return false;
                DungeonRoomPlacement[] values = new DungeonRoomPlacement[count];
                for (int i = 0; i < count; i++)
                {
                    int hash = reader.ReadInt32(); Vector3 position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()), rotation = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    // One non-finite component rejects the whole layout, so a partial room list is
                    // never returned.
                    if (!Finite(position) || !Finite(rotation)) { reason = "invalid_room_transform"; return false; }
                    values[i] = new DungeonRoomPlacement(hash, position, rotation);
                }
                rooms = values; reason = "saved_room_layout"; return true;
            }
        }

        static bool Finite(Vector3 point) { return SharedMapExploration.Finite(point.x) && SharedMapExploration.Finite(point.y) && SharedMapExploration.Finite(point.z); }
    }
}
