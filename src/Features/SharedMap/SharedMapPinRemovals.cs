/*
 * Keeps a per-world set of suppressed pin identities in a checksummed binary file. Identity hashes
 * a pin's owner, name, position and icon with SHA-256 into 64 lowercase hex digits, the form
 * ValidId accepts. Load checks length, checksum, header, world and count before swapping in the
 * set. Set writes a complete new file to a staging path and replaces the old one, keeping a .bak
 * copy. The in-memory set changes only after that write succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using HeimKit.Features.SharedMap.Models;
namespace HeimKit.Features.SharedMap;
/// <summary>Atomic, checksummed deny list for administratively suppressed shared pin identities.</summary>
public sealed class SharedMapPinRemovals
{
    const uint Magic=0x4D524B48; /*HKRM*/const int Maximum=8192;
    readonly long _world;HashSet<string> _ids=new(StringComparer.Ordinal);
    /// <summary>Gets the exact checksummed rule file path.</summary>
    public string FilePath { get; }
    /// <summary>Gets the number of rule changes saved by this instance.</summary>
    public long Revision { get; private set; }
    public SharedMapPinRemovals(string directory,long world)
    { _world=world;FilePath=Path.Combine(directory,"world-"+world.ToString("X16",
        System.Globalization.CultureInfo.InvariantCulture)+".pin-removals"); }
    /// <summary>Computes exact owner, name, position, and icon identity.</summary>
    public static string Identity(MapPin pin)
    {
        // A pin whose name is over 4096 UTF-8 bytes, with a non-finite coordinate, or an icon
        // outside 0–16 throws InvalidDataException, which the administration scan counts as
        // malformed.
        if(System.Text.Encoding.UTF8.GetByteCount(pin.Name)>4096||
            !SharedMapExploration.Finite(pin.X)||!SharedMapExploration.Finite(pin.Y)||
            !SharedMapExploration.Finite(pin.Z)||
            pin.Icon<0||pin.Icon>16)
            throw new InvalidDataException("Invalid selected table pin.");
        using MemoryStream values=new();
        using(BinaryWriter writer=new(values,System.Text.Encoding.UTF8,true))
        {   writer.Write(pin.Owner);writer.Write(pin.Name);
            // -0 equals 0f but has different bytes, so it is turned into +0 to make both hash to
            // the same identity.
            writer.Write(pin.X==0f?0f:pin.X);writer.Write(pin.Y==0f?0f:pin.Y);
            writer.Write(pin.Z==0f?0f:pin.Z);writer.Write(pin.Icon);
        }
        using SHA256 hasher=SHA256.Create();
        // The 32 hash bytes become 64 lowercase hex characters.
        return BitConverter.ToString(hasher.ComputeHash(values.ToArray()))
            .Replace("-","").ToLowerInvariant();
    }
    /// <summary>Validates lowercase 64-character hexadecimal identities.</summary>
    public static bool ValidId(string id)=>id.Length==64&&id.All(c=>c>=48&&c<=57||(c>=97&&c<=102));
    /// <summary>Reports a match for a shared pin.</summary>
    public bool Contains(MapPin pin)=>_ids.Count>0&&_ids.Contains(Identity(pin));
    /// <summary>Reports a match for one identity.</summary>
    public bool Contains(string id)=>_ids.Contains(id);
    /// <summary>Gets the current rule identities.</summary>
    public IEnumerable<string> Ids=>_ids;
    /// <summary>Loads and verifies the primary rule file.</summary>
    public void Load()
    {
        // No file and no backup means an empty rule set. A lone backup throws instead of quietly
        // clearing the rules.
        if(!File.Exists(FilePath))
        { if(File.Exists(FilePath+".bak")) throw new InvalidDataException("Pin-removal rules are missing but a backup exists.");
            return; }
        using FileStream stream=new(FilePath,FileMode.Open,FileAccess.Read,FileShare.Read);
        // 52 bytes is a 20-byte header plus a 32-byte checksum with no ids; 262196 adds 8192 ids
        // of 32 bytes each.
        if(stream.Length<52||
            stream.Length>262196) throw new InvalidDataException("Invalid pin-removal file length.");
        using BinaryReader outer=new(stream);
        // The last 32 bytes must be the SHA-256 of all bytes before them.
        byte[] value=outer.ReadBytes((int)stream.Length-32),actual=outer.ReadBytes(32);
        using(SHA256 hasher=SHA256.Create()) if(!hasher.ComputeHash(value).SequenceEqual(actual))
            throw new InvalidDataException("Pin-removal checksum mismatch.");
        using BinaryReader reader=new(new MemoryStream(value,false));
        // The header is magic, version 1 and the world id (16 bytes), followed by a 4-byte count.
        if(reader.ReadUInt32()!=Magic||reader.ReadInt32()!=1||reader.ReadInt64()!=_world)
            throw new InvalidDataException("Unsupported pin-removal format or world.");
        // The payload must be exactly 20 + count×32 bytes; for example, 2 ids give 84 bytes.
        int count=reader.ReadInt32();if(count<0||count>Maximum||reader.BaseStream.Length!=20L+count*32L)
            throw new InvalidDataException("Invalid pin-removal count.");
        HashSet<string> loaded=new(StringComparer.Ordinal);
        // Each raw id is turned into the same lowercase hex form that Identity produces.
        for(int i=0;i<count;i++) if(!loaded.Add(BitConverter.ToString(reader.ReadBytes(32)).Replace("-","").ToLowerInvariant()))
            throw new InvalidDataException("Duplicate pin-removal identity.");
        // The set is replaced only after everything checks out, so a failed load leaves the
        // previous set in place.
        _ids=loaded;
    }
    /// <summary>Adds or removes a rule atomically; returns true only when the set changed.</summary>
    public bool Set(string id,bool removed)
    {
        if(!ValidId(id)) throw new ArgumentException("Use the full lowercase pin ID reported by find.",nameof(id));
        // If the id is already in the requested state, Set returns false without writing anything.
        if(_ids.Contains(id)==removed) return false;
        // Changes go to a copy, so a failed write leaves _ids unchanged.
        HashSet<string> updated=new(_ids,StringComparer.Ordinal);
        if(removed) updated.Add(id);else updated.Remove(id);
        if(updated.Count>Maximum) throw new InvalidOperationException("Pin-removal rule limit exceeded.");
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // A unique staging name keeps concurrent writers from colliding.
        string staging=FilePath+"."+Guid.NewGuid().ToString("N")+".tmp";
        // The finally block deletes the staging file if a failure left it behind.
        try
        {
            byte[] value;
            using(MemoryStream values=new())
            using(BinaryWriter writer=new(values,System.Text.Encoding.UTF8,true))
            {   writer.Write(Magic);writer.Write(1);writer.Write(_world);writer.Write(updated.Count);
                // Ids are sorted ordinally so the same set always produces the same bytes, and
                // each pair of hex digits is written back as one byte.
                foreach(string item in updated.OrderBy(v=>v,StringComparer.Ordinal))
                    for(int i=0;i<item.Length;i+=2)
                        writer.Write(byte.Parse(item.Substring(i,2),
                            System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture));
                value=values.ToArray();
            }
            using(SHA256 hasher=SHA256.Create())
            using(FileStream output=new(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {   output.Write(value,0,value.Length);byte[] hash=hasher.ComputeHash(value);output.Write(hash,0,hash.Length);output.Flush(true); }
            // File.Replace keeps the previous file as .bak, and the first save simply moves the
            // staging file into place.
            if(File.Exists(FilePath)) File.Replace(staging,FilePath,FilePath+".bak");else File.Move(staging,FilePath);
            // Revision counts only saves that changed the set.
            _ids=updated;Revision++;return true;
        } finally { if(File.Exists(staging)) File.Delete(staging); }
    }
}
