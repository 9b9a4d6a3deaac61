/*
 * Keeps, per world, where each map marker is published, and stores that state in a checksummed
 * binary file. When a marker's label changes, the marker moves to one of nine fixed offsets so the
 * new pin lands apart from the old one. Apply takes the complete current marker list and carries
 * each slot forward by identity. Only when something differs does it swap in the new state, bump
 * the revision and fire the removed and published callbacks. Load replaces the state from disk and
 * resets the revision counters. Save writes only when the revision has moved since then, and
 * SaveIfDue throttles Save.
 */
using HeimKit.Core.Scheduling;
using HeimKit.Features.SharedMap.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace HeimKit.Features.SharedMap;
public sealed class SharedMapMarkerRefresh
{
    /// <summary>
    /// _magic selects between the two file kinds, and it also gates the legacy portal-key migration
    /// in Apply, which runs only for the portal kind.
    /// </summary>
    readonly uint _magic; readonly long _world; readonly Action<MapMarker, MapMarker, MapMarker, int>? _published; readonly Action<string, string>? _removed;
    /// <summary>
    /// _revision counts in-memory changes, and _savedRevision is the revision last loaded or saved;
    /// Save writes only when the two differ.
    /// </summary>
    Dictionary<string, MarkerPublicationState> _states = new(StringComparer.Ordinal); readonly ScheduleToken _nextSave = new(); long _revision, _savedRevision;
    public string FilePath { get; }
    public int Count => _states.Count;
    public long Revision => _revision;

    public SharedMapMarkerRefresh(string directory, long world, Action<MapMarker, MapMarker, MapMarker, int>? published = null, Action<string, string>? removed = null, bool resourcePins = false)
    {
        _world = world; _published = published; _removed = removed;
        _magic = resourcePins ? 0x52524B48u : 0x52504B48u;
        // The world id is written as 16 uppercase hex digits, so world 255 gives
        // "world-00000000000000FF.portal-pins".
        FilePath = Path.Combine(directory, "world-" + world.ToString("X16", CultureInfo.InvariantCulture) + (resourcePins ? ".resource-pins" : ".portal-pins"));
    }

    /// <summary>
    /// The input is the full set: any stored identity missing from it is dropped. The returned list
    /// matches the input order index for index.
    /// </summary>
    public IReadOnlyList<MapMarker> Apply(IReadOnlyList<MapMarker> markers)
    {
        if (markers.Count > 4096) throw new InvalidDataException("Too many marker publications.");
        // changed starts true when the counts differ, so a pure removal is noticed even though the
        // loop never visits removed keys.
        var states=new Dictionary<string,MarkerPublicationState>(StringComparer.Ordinal);var published=new List<MapMarker>();bool changed=_states.Count!=markers.Count;var migrated=new HashSet<string>(StringComparer.Ordinal);
        foreach(var marker in markers){
 // All validation throws before _states is touched, because the new dictionary is swapped in only
 // after the loop.
 if(string.IsNullOrEmpty(marker.Identity)||Encoding.UTF8.GetByteCount(marker.Identity)>256||Encoding.UTF8.GetByteCount(marker.Name)>4096||!SharedMapExploration.Finite(marker.X)||!SharedMapExploration.Finite(marker.Y)||!SharedMapExploration.Finite(marker.Z)||states.ContainsKey(marker.Identity))throw new InvalidDataException("Invalid marker publication identity, label or position.");
 _states.TryGetValue(marker.Identity,out var old);
 // A new "portal:" identity may adopt a stored record whose key has the legacy "<long>:<uint>"
 // form and whose base position lies within 0.5 units (squared 0.25). Take(2) means only a single
 // unambiguous match is adopted. migrated stops one record from being claimed twice.
 if(old==null&&_magic==0x52504B48u&&marker.Identity.StartsWith("portal:",StringComparison.Ordinal)){var candidates=_states.Where(p=>!migrated.Contains(p.Key)&&LegacyPortalKey(p.Key)&&DistanceSquared(marker.X,marker.Z,p.Value.X-Slots[p.Value.Slot].X,p.Value.Z-Slots[p.Value.Slot].Z)<=0.25).Take(2).ToArray();if(candidates.Length==1){old=candidates[0].Value;migrated.Add(candidates[0].Key);changed=true;}}
 // On a label change, the slot steps forward cyclically until the published position is more than
 // 1.1 units from the old one. For example, an old slot 0 at (10,10) with the marker still at
 // (10,10) moves to slot 1 at (12,10), since d²=4>1.21. If all nine slots fail, it throws.
 int slot=old?.Slot??0;if(old!=null&&old.Name!=marker.Name)for(int i=0;i<Slots.Length;i++){slot=(slot+1)%Slots.Length;double dx=marker.X+Slots[slot].X-old.X,dz=marker.Z+Slots[slot].Z-old.Z;if(dx*dx+dz*dz>1.21)break;if(i==Slots.Length-1)throw new InvalidDataException("No separated marker publication position available.");}
 // Adding an offset can overflow a large finite float to infinity, so the sum is checked again.
 float x=marker.X+Slots[slot].X,z=marker.Z+Slots[slot].Z;if(!SharedMapExploration.Finite(x)||!SharedMapExploration.Finite(z))throw new InvalidDataException("Invalid published marker position.");
 states.Add(marker.Identity,new(marker.Name,slot,x,z));published.Add(new(marker.Name,x,marker.Y,z,marker.Identity));
 changed|=old==null||old.Name!=marker.Name||old.Slot!=slot||old.X!=x||old.Z!=z;
 }
        // Identical input returns without touching state or revision, so Save stays a no-op.
        if(!changed)return published;var old0=_states;_states=states;_revision++;
 // The removed callback also fires for legacy keys that were adopted through migration, since they
 // are absent from the new dictionary.
 if(_removed!=null)foreach(var pair in old0) if(!states.ContainsKey(pair.Key)) _removed(pair.Key,pair.Value.Name);
 // The stored state has no Y, so previous is rebuilt with the marker's current Y. Migrated markers
 // find no previous under their new identity and are reported as new. A change of slot alone, with
 // the same position, fires nothing.
 if(_published!=null)for(int i=0;i<markers.Count;i++){var marker=markers[i];var next=published[i];old0.TryGetValue(marker.Identity,out var previous);if(previous==null||previous.Name!=marker.Name||previous.X!=next.X||previous.Z!=next.Z)_published(previous==null?null:new(previous.Name,previous.X,marker.Y,previous.Z,marker.Identity),marker,next,states[marker.Identity].Slot);}
        return published;
    }
    /// <summary>
    /// The math is widened to double so that subtracting nearby large floats keeps its precision.
    /// </summary>
    static double DistanceSquared(float x,float z,float otherX,float otherZ)=>((double)x-otherX)*((double)x-otherX)+((double)z-otherZ)*((double)z-otherZ);
    /// <summary>
    /// "123:45" qualifies, while ":5" and "portal:1" do not, because the part before the colon must
    /// be a non-empty integer.
    /// </summary>
    static bool LegacyPortalKey(string key)=>key.IndexOf(':') is >0 and var index && long.TryParse(key[..index],NumberStyles.Integer,CultureInfo.InvariantCulture,out _) && uint.TryParse(key[(index+1)..],NumberStyles.Integer,CultureInfo.InvariantCulture,out _);

    /// <summary>
    /// Moves every state with the same name (ignoring case) whose pin is within 1 unit of (x,z) to
    /// the next slot that is 1.1 to 3 units away. A base (0,0) in slot 0 with a pin at (0,0) goes
    /// to slot 1, since d²=4. It returns whether any state moved.
    /// </summary>
    public bool AvoidObsoletePin(string name,float x,float z)
    {
        bool any=false;
        // The keys are copied first because entries are replaced during the loop.
        foreach(var key in _states.Keys.ToArray()){var state=_states[key];double dx=(double)state.X-x,dz=(double)state.Z-z;if(!string.Equals(state.Name,name,StringComparison.OrdinalIgnoreCase)||dx*dx+dz*dz>=1)continue;
        float baseX=state.X-Slots[state.Slot].X,baseZ=state.Z-Slots[state.Slot].Z;
        // Only the first qualifying slot is taken. If none qualifies, the state stays as it was.
        // The callback gets Y=0 and the base position as its second marker.
        for(int offset=1;offset<Slots.Length;offset++){int candidate=(state.Slot+offset)%Slots.Length;float publishedX=baseX+Slots[candidate].X,publishedZ=baseZ+Slots[candidate].Z;dx=(double)publishedX-x;dz=(double)publishedZ-z;if(dx*dx+dz*dz<=1.21||dx*dx+dz*dz>9)continue;_states[key]=new(state.Name,candidate,publishedX,publishedZ);_revision++;any=true;_published?.Invoke(new(state.Name,state.X,0,state.Z,key),new(state.Name,baseX,0,baseZ,key),new(state.Name,publishedX,0,publishedZ,key),candidate);break;}}
        return any;
    }

    public bool Load()
    {
        // With no file and no backup it returns false, meaning a fresh start. A backup with no
        // main file is treated as an error rather than as empty state.
        if(!File.Exists(FilePath)) return File.Exists(FilePath+".bak")?throw new InvalidDataException("Marker refresh state is missing but its backup exists: "+FilePath):false;
        byte[] file = File.ReadAllBytes(FilePath);
        // The header holds magic (4), version (4), world (8) and count (4), and a SHA-256 digest
        // trails the file.
        const int headerBytes = 20, digestBytes = 32;
        if (file.Length < headerBytes + digestBytes || file.Length > 20971520) throw new InvalidDataException("Invalid marker refresh state length.");
        // The digest covers every byte before the trailer.
        byte[] data = file[.. ^digestBytes]; byte[] expected = file[^digestBytes ..];
        byte[] actual; using (var sha = SHA256.Create()) actual = sha.ComputeHash(data);
        if (!CryptographicOperations.FixedTimeEquals(actual, expected)) throw new InvalidDataException("Marker refresh state checksum mismatch.");
        using var stream = new MemoryStream(data, false); using var reader = new BinaryReader(stream, Encoding.UTF8, false);
        if (reader.ReadUInt32()!=_magic || reader.ReadInt32()!=1 || reader.ReadInt64()!=_world) throw new InvalidDataException("Unsupported marker refresh state format or world.");
        int count = reader.ReadInt32(); if (count < 0 || count > 4096) throw new InvalidDataException("Invalid marker refresh state count.");
        var states = new Dictionary<string,MarkerPublicationState>(StringComparer.Ordinal);
        // Each record is key, name, slot, x and z. The limits mirror Apply: keys must be non-empty
        // and unique, and slots must index Slots.
        for (int i = 0; i < count; i++) { string key = ReadString(reader,256), name = ReadString(reader,4096); int slot = reader.ReadInt32(); float x = reader.ReadSingle(), z = reader.ReadSingle(); if (key.Length==0 || states.ContainsKey(key) || slot<0 || slot>=Slots.Length || !SharedMapExploration.Finite(x) || !SharedMapExploration.Finite(z)) throw new InvalidDataException("Invalid marker refresh record."); states.Add(key,new(name,slot,x,z)); }
        if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing marker refresh data.");
        // State is replaced only after the whole file validates, and the revisions reset so Save
        // does nothing until the next change.
        _states=states; _revision = _savedRevision = 0; return true;
    }
    /// <summary>
    /// This decodes the 7-bit length prefix that BinaryWriter.Write(string) emits. For example,
    /// 0xAC 0x02 gives 44 | 2&lt;&lt;7 = 300. The fifth byte is capped at 7 to stay within 32 bits,
    /// and the length is checked against the byte maximum and the remaining data. Strict UTF-8
    /// throws on invalid bytes.
    /// </summary>
    static string ReadString(BinaryReader reader,int maximum) { uint length=0;for(int shift=0;shift<=28;shift+=7){byte b=reader.ReadByte();if(shift==28&&b>7)throw new InvalidDataException("Invalid marker refresh string length.");length|=(uint)(b&0x7f)<<shift;if((b&0x80)==0){if(length>(uint)maximum||length>reader.BaseStream.Length-reader.BaseStream.Position)throw new InvalidDataException("Oversized or truncated marker refresh string.");return new UTF8Encoding(false,true).GetString(reader.ReadBytes((int)length));}}throw new InvalidDataException("Invalid marker refresh string length."); }

    /// <summary>
    /// The token is postponed before Save runs, so the postponement also holds when Save throws.
    /// </summary>
    public bool SaveIfDue(float now,float interval) { if(!_nextSave.Ready(now))return false; _nextSave.Postpone(now,interval); return Save(); }
    public bool Save()
    {
        if(_revision==_savedRevision)return false;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        // The unique temporary name with CreateNew never overwrites an existing file.
        string temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var data = new MemoryStream()) {
                // leaveOpen keeps the stream usable after disposing the writer, which flushes it.
                using (var writer = new BinaryWriter(data, new UTF8Encoding(false, true), true)) {
                    writer.Write(_magic); writer.Write(1); writer.Write(_world); writer.Write(_states.Count);
                    // Ordinal key order makes the same state produce the same bytes.
                    foreach (var pair in _states.OrderBy(p => p.Key, StringComparer.Ordinal)) { writer.Write(pair.Key); writer.Write(pair.Value.Name); writer.Write(pair.Value.Slot); writer.Write(pair.Value.X); writer.Write(pair.Value.Z); }
                }
                byte[] bytes = data.ToArray();
                byte[] digest; using (var sha = SHA256.Create()) digest = sha.ComputeHash(bytes);
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Write(digest, 0, digest.Length); stream.Flush(true); }
                // File.Replace keeps the previous file as .bak, and the first save simply moves
                // the temporary file into place.
                if (File.Exists(FilePath)) File.Replace(temporary, FilePath, FilePath + ".bak"); else File.Move(temporary, FilePath);
            }
            // The saved revision advances only on success; after a failure, finally removes the
            // temporary file and the state stays dirty.
            _savedRevision = _revision;
            return true;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Slot 0 means no offset, and the other eight surround it in 2-unit steps. Slot indices are
    /// persisted, so reordering this array changes what saved files mean.
    /// </summary>
    static readonly (float X,float Z)[] Slots={(0,0),(2,0),(2,2),(0,2),(-2,2),(-2,0),(-2,-2),(0,-2),(2,-2)};
}
