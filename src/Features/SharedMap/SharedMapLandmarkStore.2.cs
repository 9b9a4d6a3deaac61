/*
 * Keeps one saved set of landmark markers for one world and one source kind, either spawners or
 * runestones, keyed by a 32-byte identity written as lowercase hex. Discover adds markers seen
 * near the player or on already explored map, and Retire flags spawner records as destroyed. Read
 * returns lists ordered by identity, cached until Discover or Retire clears them. Load and Save
 * share one binary layout ending in a SHA-256 hash, and only changes that set the dirty flag let
 * Save and SaveIfDue write anything.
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
namespace HeimKit.Features.SharedMap; public sealed class SharedMapLandmarkStore { public const int MaximumDiscoveries = 65536, MaximumMarkers = 4096; private const uint Magic = 0x4C4D4B48; private readonly long _world; private readonly bool _spawners; private Dictionary<string,MapMarker> _records = new(StringComparer.Ordinal); private HashSet<string> _retired = new(StringComparer.Ordinal); private bool _dirty; private readonly ScheduleToken _nextSave = new(); private IReadOnlyList<MapMarker> _activeMarkers, _historicalMarkers; public string FilePath { get; } public int Count => _records.Count; public SharedMapLandmarkStore(string directory,long world,bool spawners){ _world=world; _spawners=spawners; FilePath=Path.Combine(directory,"world-"+world.ToString("X16",CultureInfo.InvariantCulture)+(spawners?".spawners":".runestones")); }
public bool Contains(string identity)=>_records.ContainsKey(identity);
/// <summary>
/// Spawner identities use a height of zero, so a spawner found again at another height keeps one
/// identity; this matches Discover ignoring Y when it compares spawner records. The height is still
/// checked first, so NaN or infinity is rejected for both kinds.
/// </summary>
public static string SourceIdentity(string prefab,float x,float y,float z,string path,bool spawner){ if(!SharedMapExploration.Finite(y)) throw new ArgumentException("Invalid source height."); return SharedMapDungeonIdentity.Create(prefab,x,spawner?0:y,z,path); }
public bool Retired(string identity)=>_retired.Contains(identity);
/// <summary>
/// The 128-byte label limit is the same one Load applies to stored labels. X and Z must stay within
/// 100000 and Y strictly under 4000 in magnitude.
/// </summary>
static bool Valid(MapMarker marker){ return SharedMapPinRemovals.ValidId(marker.Identity) && marker.Name.Length>0 && Encoding.UTF8.GetByteCount(marker.Name)<=128 && !marker.Name.Contains("$") && SharedMapExploration.Finite(marker.X) && SharedMapExploration.Finite(marker.Y) && SharedMapExploration.Finite(marker.Z) && Math.Abs(marker.X)<=100000f && Math.Abs(marker.Z)<=100000f && Math.Abs(marker.Y)<4000f; }
/// <summary>
/// A marker is rejected when the player position or radius is missing, not finite or not positive,
/// or when the marker lies outside the radius, unless the call is retrospective and the map reports
/// that spot explored. The edge counts as inside: marker (30,40), player (0,0) and radius 50 give
/// 2500 against 2500, so it passes. A known identity returns false, or throws if its position or
/// name differs. The limit is checked before Add, so an overflow leaves the store unchanged.
/// </summary>
public bool Discover(MapMarker marker,float? playerX,float? playerZ,float radius,SharedMapExploration map,bool retrospective){ if(!Valid(marker)) throw new InvalidDataException("Invalid landmark discovery."); if((!playerX.HasValue||!playerZ.HasValue||!SharedMapExploration.Finite(playerX.Value)||!SharedMapExploration.Finite(playerZ.Value)||!SharedMapExploration.Finite(radius)||!(radius>0)||Math.Pow((double)marker.X-playerX.Value,2)+Math.Pow((double)marker.Z-playerZ.Value,2)>(double)radius*radius)&&(!retrospective||!map.IsExplored(marker.X,marker.Z))) return false; if(_records.TryGetValue(marker.Identity,out MapMarker old)){ if(old.X!=marker.X||(!_spawners&&old.Y!=marker.Y)||old.Z!=marker.Z||old.Name!=marker.Name) throw new InvalidDataException("Conflicting landmark source identity."); return false; } if(Count>=SharedMapLandmarkStore.MaximumDiscoveries) throw new InvalidOperationException("Landmark discovery limit exceeded; prior data was retained."); _records.Add(marker.Identity,marker); _dirty=true; _activeMarkers=_historicalMarkers=null; return true; }
/// <summary>
/// Only the active list is cleared, since the historical list includes retired records anyway.
/// </summary>
public bool Retire(string identity){ if(!_spawners||!_records.ContainsKey(identity)||!_retired.Add(identity))return false; _dirty=true; _activeMarkers=null; return true; }
/// <summary>
/// The two views are cached separately, and spawner records whose name is not a physical spawner
/// label are left out of both. When the result exceeds MaximumMarkers nothing is cached, so every
/// later call rebuilds the list and throws again.
/// </summary>
public IReadOnlyList<MapMarker> Read(bool enabled,bool removeDestroyed=true){ if(!enabled)return Array.Empty<MapMarker>(); IReadOnlyList<MapMarker> cached=removeDestroyed?_activeMarkers:_historicalMarkers; if(cached!=null)return cached; MapMarker[] ordered=_records.Where(p=>(!_spawners||SharedMapLandmarkPrefab.PhysicalSpawnerLabel(p.Value.Name))&&(!removeDestroyed||!_retired.Contains(p.Key))).OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Value).ToArray(); if(ordered.Length>MaximumMarkers)throw new InvalidOperationException("Landmark publication limit exceeded; prior table data must be retained."); if(removeDestroyed)_activeMarkers=ordered; else _historicalMarkers=ordered; return ordered; }
/// <summary>
/// A missing file is accepted only when no backup exists either. Each record takes 47 bytes plus
/// its label, at most 175, between a 21-byte header and the 32-byte hash, which gives the length
/// bounds; a 7-byte label makes a 54-byte record. The fields are replaced only after every record
/// and the end-of-data check pass, so a failed load keeps the current data.
/// </summary>
public bool Load(){ if(!File.Exists(FilePath)) return !File.Exists(FilePath+".bak") ? false : throw new InvalidDataException("Landmark store is missing beside its backup."); using var file=new FileStream(FilePath,FileMode.Open,FileAccess.Read,FileShare.Read); if(file.Length<53||file.Length>SharedMapLandmarkStore.MaximumDiscoveries*175L+53)throw new InvalidDataException("Invalid landmark store length."); using var reader=new BinaryReader(file); byte[] body=reader.ReadBytes((int)file.Length-32); using(SHA256 hash=SHA256.Create()) if(!hash.ComputeHash(body).SequenceEqual(reader.ReadBytes(32)))throw new InvalidDataException("Landmark checksum mismatch."); using var r=new BinaryReader(new MemoryStream(body,false),new UTF8Encoding(false,true)); if(r.ReadUInt32()!=Magic||r.ReadInt32()!=1||r.ReadInt64()!=_world||r.ReadByte()!=(_spawners?1:0))throw new InvalidDataException("Landmark schema, world or source kind mismatch."); int count=r.ReadInt32(); if(count<0||count>MaximumDiscoveries)throw new InvalidDataException("Invalid landmark record count."); var loaded=new Dictionary<string,MapMarker>(StringComparer.Ordinal);var retired=new HashSet<string>(StringComparer.Ordinal); for(int i=0;i<count;i++){ byte[] id=r.ReadBytes(32); if(id.Length!=32)throw new EndOfStreamException(); int len=r.ReadUInt16(); if(len<1||len>128) throw new InvalidDataException("Invalid landmark label length."); byte[] label=r.ReadBytes(len); if(label.Length!=len) throw new EndOfStreamException(); var marker=new MapMarker(new UTF8Encoding(false,true).GetString(label),r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),BitConverter.ToString(id).Replace("-","").ToLowerInvariant()); byte flag=r.ReadByte(); if(!Valid(marker)||flag>1||(!_spawners&&flag!=0)||loaded.ContainsKey(marker.Identity))throw new InvalidDataException("Invalid landmark record."); loaded.Add(marker.Identity,marker); if(flag==1)retired.Add(marker.Identity); } if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Trailing landmark data.");_records=loaded;_retired=retired;_dirty=false;_activeMarkers=_historicalMarkers=null;return true; }
/// <summary>
/// The next slot is postponed before saving, so a save that finds nothing dirty, or throws, still
/// waits a full interval.
/// </summary>
public bool SaveIfDue(float now,float interval){ if(!_nextSave.Ready(now))return false; _nextSave.Postpone(now,interval); return Save(); }
/// <summary>
/// Records are written in ordinal identity order, so the same contents always give the same bytes.
/// The body and its hash go to a uniquely named temporary file that is flushed to disk and then
/// swapped in with File.Replace, which keeps the previous file as the backup that Load checks for.
/// The finally block deletes the temporary file if the swap did not happen, and _dirty stays set
/// after a failure.
/// </summary>
public bool Save(){ if(!_dirty)return false; using var ms=new MemoryStream(); using(var w=new BinaryWriter(ms,Encoding.UTF8,true)){ w.Write(Magic);w.Write(1);w.Write(_world);w.Write((byte)(_spawners?1:0));w.Write(Count); foreach(var pair in _records.OrderBy(p=>p.Key,StringComparer.Ordinal)){ for(int i=0;i<64;i+=2)w.Write(byte.Parse(pair.Value.Identity.Substring(i,2),NumberStyles.HexNumber,CultureInfo.InvariantCulture)); var bytes=Encoding.UTF8.GetBytes(pair.Value.Name);w.Write((ushort)bytes.Length);w.Write(bytes);w.Write(pair.Value.X);w.Write(pair.Value.Y);w.Write(pair.Value.Z);w.Write((byte)(Retired(pair.Value.Identity)?1:0)); } } Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); string temp=FilePath+"."+Guid.NewGuid().ToString("N")+".tmp"; try{ var bytes=ms.ToArray(); using var sha=SHA256.Create(); using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ f.Write(bytes,0,bytes.Length); var checksum=sha.ComputeHash(bytes); f.Write(checksum,0,checksum.Length); f.Flush(true); } if(File.Exists(FilePath))File.Replace(temp,FilePath,FilePath+".bak");else File.Move(temp,FilePath); _dirty=false;return true;}finally{if(File.Exists(temp))File.Delete(temp);} } }
