/*
 * Keeps a per-world, persisted table from shared pin keys to a stored source pin, a desired
 * checkmark and an offset slot, and uses it to reconcile map pins. Accept compares the current pin
 * list with the previous one, records re-pinned managed items as adoptions and turns externally
 * toggled checkmarks into new targets. Publish resolves a pin to its key and returns a copy moved
 * to the state's slot with the shared checkmark. _issued and _adopted are the indexes Resolve
 * reads. Load and Save round-trip everything through a SHA-256-checked binary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HeimKit.Core.Scheduling;
using HeimKit.Features.SharedMap.Models;
using static HeimKit.Features.SharedMap.SharedMapPinRemovals;
using static HeimKit.Features.SharedMap.SharedMapTableData;

namespace HeimKit.Features.SharedMap;

public sealed class SharedMapPinState
{
    /// <summary>
    /// Maximum caps the state table, the adoption registry and both counts read by Load; Magic must
    /// open every file.
    /// </summary>
    private const int Maximum = 32768; private const uint Magic = 0x53504B48;
    /// <summary>
    /// _changed, which may be null, receives the shared key, the pin involved and an event name.
    /// Save writes each _states key back as 32 raw bytes, so every key must be 64 hex characters.
    /// </summary>
    private readonly long _world; private readonly Action<string, MapPin, string> _changed; private readonly Dictionary<string,State> _states=new(StringComparer.Ordinal);
    // Established pin identity -> shared keys.
    private readonly Dictionary<string, HashSet<string>> _issued = new(StringComparer.Ordinal);
    /// <summary>
    /// _dirty is set by each mutation and cleared only by a successful Save or by Load.
    /// </summary>
    private readonly Dictionary<string,string> _adopted=new(StringComparer.Ordinal); private bool _dirty; // adoption registry -> shared key
    private readonly ScheduleToken _nextSave=new();

    /// <summary>
    /// Incremented per adoption, accepted checkmark, new state or republication; kept in memory
    /// only, and Load leaves it unchanged.
    /// </summary>
    public long Revision { get; private set; }
    // Append-only: v1 checkmarks and v2 adopted-pin registry.
    public SharedMapPinState(string directory,long world,Action<string,MapPin,string> changed=null){_world=world;_changed=changed;FilePath=Path.Combine(directory,"world-"+world.ToString("X16",CultureInfo.InvariantCulture)+".pin-state");}
    public string FilePath { get; }

    /// <summary>
    /// Offsets added to a state's source X and Z: slot 0 is no shift, the other eight ring it at 2
    /// units per axis.
    /// </summary>
    private static readonly (float X,float Z)[] Slots={(0f,0f),(2f,0f),(2f,2f),(0f,2f),(-2f,2f),(-2f,0f),(-2f,-2f),(0f,-2f),(2f,-2f)};

    private static bool Managed(long owner) => ManagedOwner(owner);
    private static MapPin Copy(MapPin p,float x,float z,bool check) => new(p.Owner,p.Name,x,p.Y,z,p.Icon,check,p.Author);
    // Namespace a vanilla marker identity by its owner so two actors edit
    // fields independently. Slot/adoption slots stay player-pin-only so map
    // legacy publishing and established player state are unchanged.
    public static string MarkerKey(long owner,string identity)=>Identity(new(owner,identity,0,0,0,0,false,""));
    /// <summary>
    /// Registers or unregisters key under the source and the published identity, once if they
    /// coincide. Callers must unindex before changing Source or Slot and reindex after, or Resolve
    /// finds stale identities.
    /// </summary>
    private void Index(string key,State state,bool add){foreach(var id in new[]{Identity(state.Source),Identity(state.Published)}.Distinct()){if(add){if(!_issued.TryGetValue(id,out var set))_issued[id]=set=new();set.Add(key);}else if(_issued.TryGetValue(id,out var set)){set.Remove(key);if(set.Count==0)_issued.Remove(id);}}}
    /// <summary>
    /// Adoption registry first, then the issued index, where an identity claimed by two or more
    /// keys yields null. An unknown identity is its own key for unmanaged owners and null for
    /// managed ones.
    /// </summary>
    private string Resolve(MapPin pin){var id=Identity(pin);if(_adopted.TryGetValue(id,out var adopted))return adopted;if(_issued.TryGetValue(id,out var set))return set.Count==1?set.First():null;return Managed(pin.Owner)?null:id;}

    public int Accept(IReadOnlyList<MapPin> incoming,IReadOnlyList<MapPin> previous,bool enabled)
    {
        // Ignores owner, checkmark and author, so a managed pin and a player pin with equal name,
        // position and icon share a shape.
        static string Shape(MapPin p)=>Identity(new(0,p.Name,p.X,p.Y,p.Z,p.Icon,false,""));
        var incomingIds=new HashSet<string>(incoming.Select(Identity),StringComparer.Ordinal);
        var previousIds=new HashSet<string>(previous.Select(Identity),StringComparer.Ordinal);
        // Unique new external shape proves the player re-pinned a managed item.
        var managedByShape=previous.Where(p=>Managed(p.Owner)&&!incomingIds.Contains(Identity(p)))
            .GroupBy(Shape).ToDictionary(g=>g.Key,g=>g.Select(Resolve).Where(k=>k!=null).Distinct().ToArray());
        // Adopts only an unmanaged pin that is new since the previous list and not yet adopted,
        // whose shape matches vanished managed pins resolving to exactly one key.
        foreach(var p in incoming.Where(p=>!Managed(p.Owner))){var id=Identity(p);var shape=Shape(p);
            if(!_adopted.ContainsKey(id)&&!previousIds.Contains(id)&&managedByShape.TryGetValue(shape,out var matches)&&matches.Length==1){
                if(_adopted.Count>=Maximum)throw new InvalidDataException("Shared adopted-pin limit exceeded.");_adopted.Add(id,matches[0]);_dirty=true;Revision++;_changed?.Invoke(matches[0],p,"accepted_pin_adoption");
            }
        }
        // Adoptions above persist even with sharing disabled; only the checkmark pass is skipped.
        if(!enabled)return 0;
        // Per key, the distinct checkmarks its managed pins had last time; a key shown both ways
        // has two entries.
        var before=previous.Where(p=>Managed(p.Owner))
            .Select(p=>(key:Resolve(p),p)).Where(p=>p.key!=null)
            .GroupBy(p=>p.key)
            .ToDictionary(g=>g.Key,g=>g.Select(p=>p.p.Checked).Distinct().ToArray());
        int c=0;
        // Same normalized shape can be a multiplayer marker AND the local
        // player's public pin. Check both; version only when exactly one wins.
        foreach(var v in incoming.Select(p=>(key:Resolve(p),p)).Where(v=>v.key!=null).GroupBy(v=>v.key))
        {
            // Keys whose incoming pins disagree on the checkmark are skipped as undecidable.
            if(v.Select(p=>p.p.Checked).Distinct().Count()!=1)continue;var o=v.First().p;
            // Existing before states are compared. A first observation is a
            // baseline, not backfilling: ordinary unchecked pins append/flush
            // silently, while an externally checked first sight still converges.
            if((!before.TryGetValue(v.Key,out var b)||b.Length==1&&b[0]!=o.Checked)&&(before.ContainsKey(v.Key)||o.Checked)){
            // Reached when the key had one earlier value that differs, or none and is now checked:
            // before [false] and now true passes, before [false,true] or a first unchecked sight
            // does not. New state is created only for unmanaged owners, unchecked with a false
            // target.
            if(!_states.TryGetValue(v.Key,out var state)){if(Managed(o.Owner))continue;if(_states.Count>=Maximum)throw new InvalidDataException("Shared pin-state limit exceeded.");state=new(Copy(o,o.X,o.Z,false),false);_states.Add(v.Key,state);Index(v.Key,state,true);}
            // c counts keys whose target changed, not pins.
            if(state.Target!=o.Checked){state.Target=o.Checked;_dirty=true;Revision++;c++;_changed?.Invoke(v.Key,o,"accepted_checkmark");}
            }
        }
        return c;
    }
    public bool Adopted(MapPin pin)=>_adopted.ContainsKey(Identity(pin));
    public MapPin Publish(MapPin pin,string markerIdentity,bool shareChecks)
    {
        // Unresolvable pins come back unmoved and unchecked.
        var key=markerIdentity==null?Resolve(pin):MarkerKey(pin.Owner,markerIdentity); if(key==null)return Copy(pin,pin.X,pin.Z,false);
        if(!_states.TryGetValue(key,out var state))
        {
            // Markers always get a state; player pins only when checks are shared.
            if(markerIdentity!=null||shareChecks){
            if(_states.Count>=Maximum)throw new InvalidDataException("Shared pin-state limit exceeded.");
            state=new(Copy(pin,pin.X,pin.Z,false),false);_states.Add(key,state);Index(key,state,true);_dirty=true;Revision++;
        }else return Copy(pin,pin.X,pin.Z,false);}
        // Observation bijection. Local checks participate only when enabled.
        var observed=markerIdentity==null?new MapPin(pin.Owner,state.Source.Name,state.Source.X,state.Source.Y,state.Source.Z,pin.Icon,false,pin.Author):pin;
        var targetChecked=shareChecks&&state.Target;
        if(observed.Name!=state.Source.Name||observed.X!=state.Source.X||observed.Y!=state.Source.Y||observed.Z!=state.Source.Z||targetChecked!=state.Source.Checked){
            // Publication afterimage: public/double-publish/other clients may
            // retain an earlier shape, so every source change gets
            // a new purpose- and identity-stable slot. The operator label and
            // checkbox are still one bijective local view.
            var previous=state.Published;Index(key,state,false);
            // Tries at most nine slots until the published point moves over 1.1 units (squared
            // distance above 1.21). Example: source and old published at (10,10) in slot 0, check
            // toggles: slot 1 adds (2,0), squared distance 4, so it republishes at (12,10).
            for(int n=0;n<Slots.Length&&(targetChecked!=state.Source.Checked||observed.Owner==long.MinValue+2);n++)
            {state.Slot=(state.Slot+1)%Slots.Length;double v=observed.X+Slots[state.Slot].X-previous.X;double z=observed.Z+Slots[state.Slot].Z-previous.Z;if(v*v+z*z>1.21)break;}
            // Storing the effective checkmark makes an identical next call a no-op.
            state.Source=Copy(observed,observed.X,observed.Z,targetChecked);
            Index(key,state,true);_dirty=true;Revision++;_changed?.Invoke(key,state.Published,"pin_publication");
        }
        // Only X and Z come from the state; the other fields are the caller's.
        var p=state.Published;
        // Snap: copied into a fresh pin after this transaction, never moved
        // into Minimap by reference.
        return new(pin.Owner,pin.Name,p.X,pin.Y,p.Z,pin.Icon,targetChecked,pin.Author);
    }

    public void Load()
    {
        // A missing file keeps current state, but a lone backup means an interrupted replace and
        // is rejected.
        if(!File.Exists(FilePath)){if(File.Exists(FilePath+".bak"))throw new InvalidDataException("Shared pin state missing beside backup.");return;}
        using var input=new FileStream(FilePath,FileMode.Open,FileAccess.Read,FileShare.Read);
        // 52 bytes is a 20-byte header plus the 32-byte SHA-256 trailer.
        if(input.Length<52||input.Length>150L*1024*1024)throw new InvalidDataException("Invalid shared pin-state length.");
        using var reader=new BinaryReader(input);
        // The checksum covers all bytes before it and is checked before parsing.
        var payload=reader.ReadBytes((int)input.Length-32);using var sha=SHA256.Create();if(!sha.ComputeHash(payload).SequenceEqual(reader.ReadBytes(32)))throw new InvalidDataException("Shared pin-state checksum mismatch.");
        // The strict decoder throws on invalid UTF-8 rather than substituting.
        using var memory=new MemoryStream(payload,false);using var content=new BinaryReader(memory,new UTF8Encoding(false,true));
        var magic=content.ReadUInt32();var version=content.ReadInt32();
        if(magic!=Magic||version is not(1 or 2)||content.ReadInt64()!=_world)throw new InvalidDataException("Shared pin-state format/world mismatch.");
        var count=content.ReadInt32();if(count<0||count>Maximum)throw new InvalidDataException("Shared pin-state count invalid.");
        var states=new Dictionary<string,State>();
        // Record: 32-byte key, owner, name of at most 4096 bytes, X, Y, Z, icon, source checked,
        // target, slot. The key is rebuilt as lowercase hex.
        for(int i=0;i<count;i++){var hash=content.ReadBytes(32);if(hash.Length!=32)throw new EndOfStreamException();var key=BitConverter.ToString(hash).Replace("-","").ToLowerInvariant();
            var owner=content.ReadInt64();var n=content.ReadUInt16();if(n>4096)throw new InvalidDataException("Shared pin-state label too long.");var bytes=content.ReadBytes(n);if(bytes.Length!=n)throw new EndOfStreamException();
            var pin=new MapPin(owner,new UTF8Encoding(false,true).GetString(bytes),content.ReadSingle(),content.ReadSingle(),content.ReadSingle(),content.ReadInt32(),content.ReadBoolean(),"");
            var target=content.ReadBoolean();var slot=content.ReadByte();
            Identity(pin);
            // A bad slot or duplicate key rejects the whole file.
            if(slot>=Slots.Length||states.ContainsKey(key))throw new InvalidDataException("Invalid shared pin-state record.");
            states.Add(key,new(pin,target,slot));
        }
        // Version 1 loads an empty registry; each mapping must target a loaded key and be unique.
        var adopted=new Dictionary<string,string>();if(version>=2){var adoptedCount=content.ReadInt32();if(adoptedCount<0||adoptedCount>Maximum)throw new InvalidDataException("Invalid adopted pin count.");for(int i=0;i<adoptedCount;i++){var ai=content.ReadBytes(32);var ak=content.ReadBytes(32);if(ai.Length!=32||ak.Length!=32)throw new EndOfStreamException();var id=BitConverter.ToString(ai).Replace("-","").ToLowerInvariant();var key=BitConverter.ToString(ak).Replace("-","").ToLowerInvariant();if(!states.ContainsKey(key)||adopted.ContainsKey(id))throw new InvalidDataException("Invalid adopted pin mapping.");adopted.Add(id,key);}}
        if(content.BaseStream.Position!=content.BaseStream.Length)throw new InvalidDataException("Trailing shared pin-state bytes.");
        // Live tables change only after the whole file parsed, so a throw above leaves state
        // intact; the issued index is rebuilt, not stored.
        _states.Clear();_issued.Clear();foreach(var s in states){_states.Add(s.Key,s.Value);Index(s.Key,s.Value,true);}_dirty=false;
        _adopted.Clear();foreach(var a in adopted)_adopted.Add(a.Key,a.Value);
    }

    /// <summary>
    /// Postponing first means a throwing Save is not retried on every call.
    /// </summary>
    public bool SaveIfDue(float now,float interval){if(!_nextSave.Ready(now))return false;_nextSave.Postpone(now,interval);return Save();}

    public bool Save()
    {
        if(!_dirty)return false;
        using var memory=new MemoryStream();
        using(var writer=new BinaryWriter(memory,Encoding.UTF8,true))
        {
            // Always writes version 2, upgrading version 1 files on the next save.
            writer.Write(Magic);writer.Write(2);writer.Write(_world);writer.Write(_states.Count);
            // Ordinal order makes the bytes and checksum independent of dictionary order.
            foreach(var s in _states.OrderBy(p=>p.Key,StringComparer.Ordinal))
            {
                for(int k=0;k<64;k+=2)writer.Write(byte.Parse(s.Key.Substring(k,2),NumberStyles.HexNumber,CultureInfo.InvariantCulture));
                // Only Source is written; the published position is recomputed from the slot.
                var pin=s.Value.Source;writer.Write(pin.Owner);var name=Encoding.UTF8.GetBytes(pin.Name);writer.Write((ushort)name.Length);writer.Write(name);
                writer.Write(pin.X);writer.Write(pin.Y);writer.Write(pin.Z);writer.Write(pin.Icon);writer.Write(pin.Checked);writer.Write(s.Value.Target);writer.Write((byte)s.Value.Slot);
            }
            writer.Write(_adopted.Count);
            foreach(var a in _adopted.OrderBy(p=>p.Key,StringComparer.Ordinal))
                foreach(var hex in new[]{a.Key,a.Value})
                    for(int k=0;k<64;k+=2)writer.Write(byte.Parse(hex.Substring(k,2),NumberStyles.HexNumber,CultureInfo.InvariantCulture));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        // A unique name with CreateNew keeps concurrent saves from sharing a temp file.
        var temp=FilePath+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            var payload=memory.ToArray();using var sha=SHA256.Create();
            using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(payload,0,payload.Length);var hash=sha.ComputeHash(payload);output.Write(hash,0,hash.Length);output.Flush(true);}
            // The previous file survives as .bak.
            if(File.Exists(FilePath))File.Replace(temp,FilePath,FilePath+".bak");else File.Move(temp,FilePath);
            // Cleared only once the file is in place, so a failed save is retried.
            _dirty=false;return true;
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }

    /// <summary>
    /// Source is the unoffset shape with the last published checkmark, Target the desired
    /// checkmark, Slot an index into Slots.
    /// </summary>
    private sealed class State
    {
        public MapPin Source; public bool Target; public int Slot;
        public State(MapPin source,bool target,int slot=0){Source=source;Target=target;Slot=slot;}
        /// <summary>
        /// Recomputed on each read from Source and Slot.
        /// </summary>
        public MapPin Published=>Copy(Source,Source.X+Slots[Slot].X,Source.Z+Slots[Slot].Z,Source.Checked);
    }
}
