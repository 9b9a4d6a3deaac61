/*
 * Keeps one character's ledger of managed world markers, keyed by string ID, and mirrors it onto
 * the minimap as temporary overlay pins or by relying on saved pins already there. The constructor
 * loads a checksummed snapshot. Apply merges server rows around a point, Import merges a parallel
 * key and pin list, and ReconcileAliases and SetLocalPolicy rewrite or prune pending entries. Draw
 * then removes duplicate saved pins, decides which entries need overlays, marks adopted entries
 * and rebuilds the portal index. Save encodes the ledger through the snapshot file, using the same
 * binary format the static helper uses for server messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using HeimKit.Core.Lifecycle;
using HeimKit.Core.Native;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

internal sealed class SharedMapPersonalLedger : IDisposable
{
    readonly Minimap _map;
    readonly long _world, _profile;
    readonly SnapshotFile _file;
    /// <summary>
    /// _dirty is set by every change and cleared only once Save hands bytes to the file. Until
    /// SetLocalPolicy runs, _hasLocalPolicy stays false and Draw shows no overlay for PendingLocal
    /// entries.
    /// </summary>
    bool _dirty, _hasLocalPolicy;
    readonly Dictionary<string, SharedMapPersonalMarker> _known = new();
    /// <summary>
    /// Holds the unsaved minimap pins Draw created for ledger entries, keyed by the same IDs as
    /// _known. An entry's overlay is removed whenever that entry changes or leaves.
    /// </summary>
    readonly Dictionary<string, Minimap.PinData> _overlay = new();
    internal readonly SharedMapClientPortalStatus PortalStatus = new();
    /// <summary>
    /// Gives direct access to the minimap's own pin list. Loops that may remove pins walk a ToArray
    /// copy rather than the live list.
    /// </summary>
    static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = NativeAccess.Field<Minimap, List<Minimap.PinData>>("m_pins");
    internal SharedMapPersonalLedger(string directory, Minimap map, long world, long profile)
    {
        _map = map; _world = world; _profile = profile;
        // Each world and character pair gets its own snapshot named by two 16-digit hex values.
        // For example, world 1 and profile 255 give 0000000000000001-00000000000000FF.personal.
        var path = Path.Combine(directory, "SharedMap",
            $"{world:X16}-{profile:X16}.personal");
        _file = new(path);
        if (!File.Exists(path))
        {
            // A backup without its main file is treated as damage, not as a fresh start.
            if (File.Exists(path + ".bak")) throw new InvalidDataException(
                "Personal marker file is missing beside its backup.");
            // With no file the ledger starts empty, but Draw still runs so saved duplicates are
            // pruned and the portal index is built.
            Draw(); return;
        }
        var length = new FileInfo(path).Length;
        // The file is the payload followed by a 32-byte SHA-256 of that payload. Anything shorter
        // cannot hold the hash, and anything longer than Bytes plus 32 would be refused by Decode
        // anyway.
        if (length < 32 || length > SharedMapPersonalMarkers.Bytes + 32)
            throw new InvalidDataException("Invalid personal marker file size.");
        var data = File.ReadAllBytes(path);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(data, 0, data.Length - 32);
        if (!data.AsSpan(data.Length - 32).SequenceEqual(hash))
            throw new InvalidDataException("Personal marker checksum mismatch.");
        // The hash trailer is cut off because Decode rejects any bytes left after the last marker.
        Array.Resize(ref data, data.Length - 32);
        // Request 0 accepts the version 2 layout with PendingLocal flags and skips the scope
        // check, so centre and radius are discarded. Decode already rejects duplicate IDs, so Add
        // cannot throw here.
        foreach (var m in SharedMapPersonalMarkers.Decode(data, world, profile,
            0, out _, out _)) _known.Add(m.Id, m);
        Draw();
    }

    /// <summary>
    /// Compares owner, name, icon, position and checked state exactly. Coordinates use float
    /// equality, so any drift counts as a change.
    /// </summary>
    static bool Same(MapPin a, MapPin b) => a.Owner == b.Owner && a.Name == b.Name
        && a.Icon == b.Icon && a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.Checked == b.Checked;
    /// <summary>
    /// A location key that leaves out owner and checked state, so saved pins of different owners at
    /// the same spot share a key.
    /// </summary>
    static (string, int, Vector3) Shape(MapPin p) => (p.Name, p.Icon, new(p.X, p.Y, p.Z));
    static (string, int, Vector3) Shape(Minimap.PinData p)
        => (p.m_name, (int)p.m_type, p.m_pos);
    /// <summary>
    /// When save is true the pin is persistent. Overlays pass false.
    /// </summary>
    Minimap.PinData Add(MapPin p, bool save) => _map.AddPin(new(p.X, p.Y, p.Z),
        (Minimap.PinType)p.Icon, p.Name, save, p.Checked, p.Owner, default);

    void RemoveOverlay(string id)
    {
        if (!_overlay.TryGetValue(id, out var pin)) return;
        if (_map != null) _map.RemovePin(pin);
        _overlay.Remove(id);
    }

    /// <summary>
    /// Merges server rows and returns (added, updated, removed). When authoritative, known entries
    /// within radius of centre that are not pending and not in rows are dropped with their overlay
    /// and matching saved pin. For example, with A, B and C known nearby and rows holding A and D,
    /// B and C are removed and D is added, giving (1, 0, 2) if A is unchanged.
    /// </summary>
    internal (int, int, int) Apply(List<SharedMapPersonalMarker> rows,
        Vector3 centre, float radius, bool authoritative,
        Action<SharedMapPersonalMarker>? onAdded = null)
    {
        var incoming = rows.ToDictionary(r => r.Id);
        var scoped = authoritative ? _known.Values.Where(r => SharedMapPersonalMarkers.Nearby(
            r.Position, centre, radius) && !r.PendingLocal && !incoming.ContainsKey(r.Id)).ToArray()
            : Array.Empty<SharedMapPersonalMarker>();
        // The index of saved pins is built lazily, only when a saved pin must be removed, so
        // merges with no changes never scan the pin list.
        int added = 0, updated = 0; Dictionary<(string, int, Vector3), List<Minimap.PinData>>? old = null;
        bool oldIndexed = false;
        void EnsureOldIndex()
        {
            if (oldIndexed) return;
            old = new();
            foreach (var p in Pins(_map)) if (p.m_save
                && SharedMapTableData.ManagedOwner(p.m_ownerID))
                    (old.TryGetValue(Shape(p), out var held) ? held
                        : old[Shape(p)] = new()).Add(p);
            oldIndexed = true;
        }
        bool RemoveOldIfPresent(MapPin former)
        {
            EnsureOldIndex();
            if (!old!.TryGetValue(Shape(former), out var exact)) return false;
            bool removed = false;
            // Only pins with the former owner are removed, but the whole shape bucket leaves the
            // index. A second lookup of that shape in the same call then returns false.
            foreach (var p in exact.Where(p => p.m_ownerID == former.Owner)) { _map.RemovePin(p); removed = true; }
            old.Remove(Shape(former)); return removed;
        }
        foreach (var m in scoped)
        {
            RemoveOverlay(m.Id); RemoveOldIfPresent(m.Pin); _known.Remove(m.Id);
        }
        foreach (var r in rows)
        {
            if (_known.TryGetValue(r.Id, out var former))
            {
                // A pending row never overwrites a confirmed entry. A confirmed row clears the
                // pending flag on an existing entry.
                if (r.PendingLocal && !former.PendingLocal) continue;
                if (former.PendingLocal && !r.PendingLocal)
                { former.PendingLocal = false; _dirty = true; }
                // Adopted state lives only in the ledger, since network decoding refuses adopted
                // rows.
                r.Adopted = former.Adopted;
                // Identical rows are skipped unless the stored entry is TableOnly, which the row
                // always replaces.
                if (Same(former.Pin, r.Pin) && !former.TableOnly) continue;
                RemoveOverlay(former.Id);
                var removed = RemoveOldIfPresent(former.Pin);
                // If a saved pin at the old shape was removed and the marker is not adopted, a
                // saved pin is recreated at the new shape. Otherwise the next Draw decides on an
                // overlay.
                if (removed && !r.Adopted) Add(r.Pin, true);
                updated++;
            }
            else { if (_known.Count >= SharedMapPersonalMarkers.Maximum) continue; added++; onAdded?.Invoke(r); }
            _known[r.Id] = r;
        }
        if (added + updated + scoped.Length > 0) { _dirty = true; Draw(); }
        return (added, updated, scoped.Length);
    }

    /// <summary>
    /// Moves entries from alias keys to their mapped IDs as PendingLocal, dropping the old entry if
    /// the target ID already exists. TableOnly entries are left alone, and no Draw runs here.
    /// </summary>
    internal void ReconcileAliases(Dictionary<string, string> aliases, bool pendingOnly = false)
    {
        foreach (var marker in _known.Values.Where(r => aliases.ContainsKey(r.Id)
            && !r.TableOnly && (!pendingOnly || r.PendingLocal)).ToArray())
        {
            var id = aliases[marker.Id]; RemoveOverlay(marker.Id); _known.Remove(marker.Id);
            if (!_known.ContainsKey(id)) _known.Add(id, new(id, marker.Pin)
            { PendingLocal = true, Adopted = marker.Adopted }); _dirty = true;
        }
    }

    /// <summary>
    /// Turns on overlays for pending entries and removes any pending entry the predicate refuses.
    /// </summary>
    internal void SetLocalPolicy(Func<SharedMapPersonalMarker, bool> allowed)
    {
        _hasLocalPolicy = true;
        foreach (var marker in _known.Values.Where(r => r.PendingLocal
            && !allowed(r)).ToArray())
        { RemoveOverlay(marker.Id); _known.Remove(marker.Id); _dirty = true; }
        Draw();
    }

    /// <summary>
    /// Pulls every managed-owner pin out of the map list and returns it. Reattach appends those
    /// same objects at the end, so their order relative to other pins is not kept.
    /// </summary>
    internal List<Minimap.PinData> Detach()
    {
        var pins = Pins(_map); var held = pins.Where(p
            => SharedMapTableData.ManagedOwner(p.m_ownerID)).ToList();
        pins.RemoveAll(p => SharedMapTableData.ManagedOwner(p.m_ownerID));
        return held;
    }
    internal void Reattach(List<Minimap.PinData> held) => Pins(_map).AddRange(held);


    /// <summary>
    /// keys[i] names incoming[i], so keys must be at least as long as incoming. With null keys the
    /// ledger is untouched and only saved pins are reconciled.
    /// </summary>
    internal (int preserved, int skipped) Import(List<MapPin> incoming,
        string[]? keys)
    {
        var suppressed = new HashSet<(string, int, Vector3)>();
        if (keys is not null)
        {
            var ids = new HashSet<string>(keys);
            // TableOnly entries whose ID is not in keys are gone from the table and are removed.
            foreach (var m in _known.Values.Where(m => m.TableOnly && !ids.Contains(m.Id)).ToArray())
            { _known.Remove(m.Id); _dirty = true; }
        }
        if (keys is not null) for (int i = 0; i < incoming.Count; i++)
        {
            var pin = incoming[i];
            if (!_known.TryGetValue(keys[i], out var marker))
            {
                // An unknown key becomes a TableOnly entry, up to Maximum entries.
                if (_known.Count < SharedMapPersonalMarkers.Maximum)
                { _known.Add(keys[i], new(keys[i], pin) { TableOnly = true }); _dirty = true; }
                continue;
            }
            // A pin whose canonical owner differs from the entry's is ignored for that entry.
            if (SharedMapTableData.CanonicalOwner(marker.Pin.Owner)
                != SharedMapTableData.CanonicalOwner(pin.Owner)) continue;
            if (marker.PendingLocal)
            { marker.PendingLocal = false; _dirty = true; }
            // Shapes of adopted entries are recorded so the loop below will not recreate saved
            // pins for them.
            if (marker.Adopted) suppressed.Add(Shape(pin));
            if (Same(marker.Pin, pin)) continue;
            RemoveOverlay(marker.Id);
            // Pin is readonly, so a changed pin replaces the whole entry, keeping TableOnly and
            // Adopted.
            _known[marker.Id] = new(marker.Id, pin)
            { TableOnly = marker.TableOnly, Adopted = marker.Adopted };
            _dirty = true;
        }
        var tableByLocation = new Dictionary<(long, (string, int, Vector3)), MapPin>();
        foreach (var p in incoming) tableByLocation[(p.Owner, Shape(p))] = p;
        int suppressedOld = 0;
        // Saved managed pins with no table pin of the same owner and shape are removed and
        // counted. The rest take the table's checked state.
        foreach (var pin in Pins(_map).ToArray())
        {
            if (!pin.m_save || !SharedMapTableData.ManagedOwner(pin.m_ownerID))
                continue;
            var shape = Shape(pin);
            if (!tableByLocation.TryGetValue((pin.m_ownerID, shape), out var canonical))
            {
                _map.RemovePin(pin); suppressedOld++;
            }
            else pin.m_checked = canonical.Checked;
        }
        // Built after the removals, so it holds only surviving saved pins, of any owner.
        var old = Pins(_map).Where(p => p.m_save).ToLookup(Shape);
        var seen = new HashSet<(long, string, int, Vector3)>();
        int preserved = 0;
        foreach (var pin in incoming)
        {
            var shape = Shape(pin); var exactKey = (pin.Owner, shape.Item1,
                shape.Item2, shape.Item3);
            // Skips exact duplicates, adopted shapes, and shapes already held by the same owner,
            // owner 0 or the local profile.
            if (!seen.Add(exactKey) || suppressed.Contains(shape) || old[shape].Any(p
                => p.m_ownerID == pin.Owner || p.m_ownerID == 0 || p.m_ownerID == _profile))
                continue;
            Add(pin, true); preserved++;
        }
        Draw();
        // The first value counts pins added plus pins removed, and the second counts distinct
        // incoming pins not added. For example, 5 incoming with one exact repeat, 2 added and 1
        // removed give (3, 2).
        return (preserved + suppressedOld, seen.Count - preserved);
    }

    void Draw()
    {
        var pinsByLocation = new Dictionary<(string, int, Vector3),
            HashSet<long>>();
        foreach (var pin in Pins(_map).ToArray())
        {
            if (!pin.m_save) continue;
            var key = Shape(pin);
            if (!pinsByLocation.TryGetValue(key, out var owners))
                pinsByLocation.Add(key, owners = new());
            // At one shape the first saved pin per owner is kept, and later managed-owner repeats
            // are removed.
            if (!owners.Add(pin.m_ownerID)
                && SharedMapTableData.ManagedOwner(pin.m_ownerID)) _map.RemovePin(pin);
        }
        var duplicateLocation = new Dictionary<(string, int, Vector3), Minimap.PinData>();
        var personalLocation = new HashSet<(string, int, Vector3)>(_known.Values
            .Select(m => Shape(m.Pin)));
        foreach (var pin in Pins(_map).ToArray())
        {
            if (!pin.m_save || !SharedMapTableData.ManagedOwner(pin.m_ownerID)) continue;
            var key = Shape(pin);
            // A managed saved pin is removed where a ledger entry has its shape and owner 0 or the
            // local profile also holds a saved pin there. Otherwise, portal pins are remembered by
            // shape for indexing.
            if (personalLocation.Contains(key) && pinsByLocation.TryGetValue(key, out var owners)
                && (owners.Contains(0) || owners.Contains(_profile))) _map.RemovePin(pin);
            else if (SharedMapClientPortalStatus.IsPortal(pin))
                duplicateLocation[key] = pin;
        }
        PortalStatus.BeginIndex();
        foreach (var e in _known)
        {
            var m = e.Value; var pin = m.Pin;
            pinsByLocation.TryGetValue(Shape(pin), out var locationOwners);
            // An entry whose location holds a saved pin from owner 0 or the local profile becomes
            // adopted, and nothing here clears that flag.
            if (!m.Adopted && locationOwners is not null
                && (locationOwners.Contains(0) || locationOwners.Contains(_profile)))
            { m.Adopted = true; _dirty = true; }
            // Overlays are kept only for entries that are not pending without a policy, not
            // TableOnly, not adopted and not already matched by a saved pin of the same owner.
            // Each is created once.
            if (m.PendingLocal && !_hasLocalPolicy || m.TableOnly || m.Adopted
                || locationOwners?.Contains(pin.Owner) == true) RemoveOverlay(e.Key);
            else if (!_overlay.ContainsKey(e.Key)) _overlay.Add(e.Key, Add(pin, false));
            // Unadopted entries with owner long.MinValue are indexed against the saved portal pin
            // at their shape or else their overlay. Entries with neither are left out.
            if (SharedMapTableData.CanonicalOwner(pin.Owner) == SharedMapTableData.PortalOwner
                && !m.Adopted && (duplicateLocation.TryGetValue(Shape(pin), out var source)
                || _overlay.TryGetValue(e.Key, out source)))
                PortalStatus.Index(e.Key, source);
        }
        PortalStatus.EndIndex();
    }

    /// <summary>
    /// Poll runs first so a finished write clears Pending. A clean ledger or an unfinished write
    /// returns early and keeps _dirty, so a later call retries.
    /// </summary>
    internal void Save(bool closing)
    {
        _file.Poll(closing);
        if (!_dirty || _file.Pending) return;
        var bytes = SharedMapPersonalMarkers.Encode(_world, _profile, 0, default, 0, _known.Values.ToList());
        if (closing) _file.Write(bytes); else _file.Queue(bytes, 0);
        _dirty = false;
    }

    public void Dispose()
    {
        // Overlays and the portal index are cleared even if the final save throws.
        try { Save(true); }
        finally
        {
            PortalStatus.Clear();
            foreach (var id in _overlay.Keys.ToArray()) RemoveOverlay(id);
        }
    }
}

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
        SharedMapTableData.PortalOwner or SharedMapTableData.UnconnectedPortalOwner => Category("PortalMarkerSync"),
        SharedMapTableData.ResourceOwner => Category("ResourceMarkerSync"),
        SharedMapTableData.DungeonOwner => Category("DungeonMarkerSync"),
        SharedMapTableData.RunestoneOwner => Category("RunestoneMarkerSync"),
        SharedMapTableData.SpawnerOwner => Category("SpawnerMarkerSync"),
        SharedMapTableData.StructureOwner => Category(pin.Name switch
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
        int icon = r.ReadInt32(); byte checkedByte = r.ReadByte();
        // Rejects bad IDs, names over 4096 characters, unmanaged owners, non-finite positions,
        // icons outside 1, 2, 3 and 6, and bad flag bytes.
        if (!SharedMapPinRemovals.ValidId(id) || name.Length > 4096
            || !SharedMapTableData.ManagedOwner(owner)
            || !SharedMapDungeonPrefab.Finite(new(x, y, z)) || icon is not (1 or 2 or 3 or 6)
            || checkedByte > 1) throw new InvalidDataException("Invalid managed pin.");
        return new(id, new(owner, name, x, y, z, icon, checkedByte == 1, string.Empty))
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
