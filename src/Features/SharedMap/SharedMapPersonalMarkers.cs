// The personal-marker record and its packet helpers, moved from SharedMapPersonalLedger.cs (client side) because the server's marker delivery uses them.
using System;
using System.Collections.Generic;
using System.IO;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

/// <summary>
/// Id and Pin never change, so an edit replaces the whole object. The flags can be changed in
/// place.
/// </summary>
internal sealed class SharedMapPersonalMarker
{
    internal SharedMapPersonalMarker(string id, MapPin pin) { Id = id; Pin = pin; }
    internal readonly string Id;
    internal readonly MapPin Pin;
    internal bool TableOnly, Adopted, PendingLocal;
    internal Vector3 Position => new(Pin.X, Pin.Y, Pin.Z);
}

internal static class SharedMapPersonalMarkers
{
    internal const string Query = "HeimKit_MapNearby1";
    internal const string Reply = "HeimKit_MapMarkers1";
    internal const string PolicyQuery = "HeimKit_MapPolicyQuery2";
    internal const string PolicyReply = "HeimKit_MapPolicy2";
    internal const int PolicyBytes = 10_092_564;
    internal const int Maximum = 8192;
    internal const int Bytes = 3 * 1024 * 1024;

    /// <summary>
    /// True only when both maps have the same count and every pair in next appears unchanged in
    /// previous.
    /// </summary>
    internal static bool SameAliases(Dictionary<string, string> previous,
        Dictionary<string, string> next)
    {
        if (previous.Count != next.Count) return false;
        foreach (var pair in next)
            if (previous.TryGetValue(pair.Key, out var id) && id == pair.Value)
                continue; else return false;
        return true;
    }
    /// <summary>
    /// Each setting gets its own bit, so categories can be combined into a mask. Unknown names give
    /// 0.
    /// </summary>
    internal static int Category(string setting) => setting switch
    {
        "DungeonMarkerSync" => 1, "SpawnerMarkerSync" => 2,
        "PortalMarkerSync" => 4, "ResourceMarkerSync" => 8,
        "RunestoneMarkerSync" => 16,
        "DvergrGuardTowerMarkerSync" => 32,
        "DvergrLighthouseMarkerSync" => 64,
        "DvergrExcavationMarkerSync" => 128,
        "FulingVillageMarkerSync" => 256,
        "OtherStructureMarkerSync" => 512,
        _ => 0,
    };
    /// <summary>
    /// Maps reserved owner values to category bits, splitting one owner by pin name. For example,
    /// owner long.MinValue + 3 gives 16, and any unreserved owner gives 0.
    /// </summary>
    internal static int Category(MapPin pin) => pin.Owner switch
    {
        long.MinValue or long.MinValue + 6 => Category("PortalMarkerSync"),
        long.MinValue + 1 => Category("ResourceMarkerSync"),
        long.MinValue + 2 => Category("DungeonMarkerSync"),
        long.MinValue + 3 => Category("RunestoneMarkerSync"),
        long.MinValue + 4 => Category("SpawnerMarkerSync"),
        long.MinValue + 5 => Category(pin.Name switch
        {
            "Dvergr Guard Tower" => "DvergrGuardTowerMarkerSync",
            "Dvergr Lighthouse" => "DvergrLighthouseMarkerSync",
            "Dvergr Excavation" => "DvergrExcavationMarkerSync",
            "Fuling Village" => "FulingVillageMarkerSync",
            _ => "OtherStructureMarkerSync",
        }),
        _ => Category(string.Empty),
    };
    /// <summary>
    /// Only x and z count, compared as squares. For example, (3, 100, 4) against the origin with
    /// radius 5 gives 25 &lt;= 25, which is true.
    /// </summary>
    internal static bool Nearby(Vector3 a, Vector3 b, float radius)
    {
        float x = a.x - b.x, z = a.z - b.z; return x * x + z * z <= radius * radius;
    }
    /// <summary>
    /// The field order must match Read exactly, since the format has no field tags.
    /// </summary>
    internal static void Write(BinaryWriter w, SharedMapPersonalMarker m)
    {
        var p = m.Pin;
        w.Write(m.Id); w.Write(p.Owner); w.Write(p.Name); w.Write(p.X); w.Write(p.Y); w.Write(p.Z);
        w.Write(p.Icon); w.Write(p.Checked); w.Write(m.TableOnly); w.Write(m.Adopted);
    }
    internal static SharedMapPersonalMarker Read(BinaryReader r)
    {
        string id = r.ReadString(); long owner = r.ReadInt64(); string name = r.ReadString();
        float x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle();
        // The checked flag is read as a raw byte so values other than 0 or 1 are rejected rather
        // than treated as true.
        int icon = r.ReadInt32(); byte ice = r.ReadByte();
        // Rejects bad IDs, names over 4096 characters, unmanaged owners, non-finite positions,
        // icons outside 1, 2, 3 and 6, and bad flag bytes.
        if (!SharedMapPinRemovals.ValidId(id) || name.Length > 4096
            || !SharedMapTableData.ManagedOwner(owner)
            || !SharedMapDungeonPrefab.Finite(new(x, y, z)) || icon is not (1 or 2 or 3 or 6)
            || ice > 1) throw new InvalidDataException("Invalid managed pin.");
        return new(id, new(owner, name, x, y, z, icon, ice == 1, string.Empty))
        { TableOnly = r.ReadBoolean(), Adopted = r.ReadBoolean() };
    }
    internal static byte[] Encode(long world, long character, int request, Vector3 centre,
        float radius, List<SharedMapPersonalMarker> markers)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
        // Request 0 writes version 2, which adds a PendingLocal byte per marker. Other requests
        // write version 1. The header is version, world, character, request, centre, radius and
        // count.
        w.Write(request == 0 ? 2 : 1); w.Write(world); w.Write(character); w.Write(request);
        w.Write(centre.x); w.Write(centre.y); w.Write(centre.z); w.Write(radius);
        w.Write(markers.Count);
        foreach (var m in markers)
        {
            Write(w, m); if (request == 0) w.Write(m.PendingLocal);
            // Size is checked after each marker, so output that passes Bytes throws and is never
            // returned.
            if (stream.Length > Bytes) throw new InvalidDataException("Marker packet limit exceeded.");
        }
        return stream.ToArray();
    }
    internal static List<SharedMapPersonalMarker> Decode(byte[] data, long world,
        long character, int request, out Vector3 centre, out float radius)
    {
        if (data.Length > Bytes) throw new InvalidDataException("Marker data limit exceeded.");
        // Strict UTF-8 makes malformed strings throw instead of being replaced.
        using var r = new BinaryReader(new MemoryStream(data, false), new System.Text.UTF8Encoding(false, true));
        int version = r.ReadInt32();
        // Version 1 is always accepted and version 2 only for request 0. World, character and
        // request must match the caller's values.
        if ((version != 1 && (request != 0 || version != 2)) || r.ReadInt64() != world
            || r.ReadInt64() != character || r.ReadInt32() != request)
            throw new InvalidDataException("Marker session mismatch.");
        centre = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); radius = r.ReadSingle();
        int count = r.ReadInt32();
        // Radius must lie between 0 and 1024, and count between 0 and Maximum.
        if (!SharedMapDungeonPrefab.Finite(centre) || !SharedMapExploration.Finite(radius)
            || radius < 0 || radius > 1024f || count < 0
            || count > Maximum)
            throw new InvalidDataException("Invalid marker scope.");
        var markers = new List<SharedMapPersonalMarker>(count); var ids = new HashSet<string>();
        for (int i = 0; i < count; i++)
        {
            var m = Read(r); if (version == 2) m.PendingLocal = r.ReadBoolean();
            // Replies to a request may hold only non-table, unadopted markers inside the requested
            // circle.
            if (request != 0 && (m.TableOnly || m.Adopted || !Nearby(centre, m.Position, radius)))
                throw new InvalidDataException("Marker outside the delivered discovery scope.");
            if (!ids.Add(m.Id)) throw new InvalidDataException("Duplicate marker ID.");
            markers.Add(m);
        }
        // Leftover bytes after the last marker are rejected.
        if (r.BaseStream.Position != data.Length) throw new InvalidDataException("Trailing marker data.");
        return markers;
    }
}
