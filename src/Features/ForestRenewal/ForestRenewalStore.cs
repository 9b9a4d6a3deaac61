/*
 * Keeps a per-world ledger of renewal records in one binary file that ends with a SHA-256 hash of
 * its body. The constructor loads and validates the file and throws InvalidDataException on any
 * mismatch. Saves snapshot Records on the calling thread, then write through a temp file that
 * replaces the ledger and keeps the previous one as .bak.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Threading.Tasks; using HeimKit.Features.ForestRenewal.Models; using HeimKit.Core.World;using System.Diagnostics;
namespace HeimKit.Features.ForestRenewal;
/// <summary>
/// The write gate serializes writes from Save and from background SaveAsync tasks.
/// </summary>
internal sealed class ForestRenewalStore{public const int Capacity=16*1024;private readonly string _path;private readonly long _world;private readonly object _writeGate=new();public readonly Dictionary<ZDOID,RenewalRecord>Records=new();
 public ForestRenewalStore(string directory,long world)
 {_world=world;_path=Path.Combine(directory,"world-"+world.ToString("X16")+".renewals");
 // A backup without its ledger fails the load instead of starting empty.
 if(!File.Exists(_path)){if(File.Exists(_path+".bak"))throw new InvalidDataException("Renewal ledger is missing while its backup exists.");return;}
 // The minimum of 52 bytes is a 20-byte header holding zero records plus the 32-byte hash. Each
 // record adds 45 bytes. The length is checked again on the bytes actually read.
 var size=new FileInfo(_path).Length;if(size<52||size>1048576)throw new InvalidDataException("Invalid renewal ledger length.");var bytes=File.ReadAllBytes(_path);if(bytes.Length<52||bytes.Length>1048576)throw new InvalidDataException("Invalid renewal ledger length.");
 using var sha=SHA256.Create();var body=bytes.Take(bytes.Length-32).ToArray();if(!sha.ComputeHash(body).SequenceEqual(bytes.Skip(body.Length)))throw new InvalidDataException("Renewal ledger checksum mismatch.");
 // Version 1 allows states up to 2 and version 2 up to 3. A duplicate source, a negative tick, a
 // non-finite position or any leftover bytes rejects the whole file.
 using var r=new BinaryReader(new MemoryStream(body));if(r.ReadUInt32()!=0x52464B48)throw new InvalidDataException("Renewal ledger signature mismatch.");var version=r.ReadInt32();if((version!=1&&version!=2)||r.ReadInt64()!=world)throw new InvalidDataException("Renewal ledger world/format mismatch.");var count=r.ReadInt32();if(count<0||count>Capacity)throw new InvalidDataException("Renewal ledger capacity exceeded.");for(var i=0;i<count;i++){var item=new RenewalRecord{Source=new ZDOID(r.ReadInt64(),r.ReadUInt32()),Position=new UnityEngine.Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()),Sapling=r.ReadInt32(),DueTicks=r.ReadInt64(),DecisionTicks=r.ReadInt64(),State=r.ReadByte()};if(item.Source.IsNone()||!PlayerWorldScope.Finite(item.Position)||item.State>(version==1?2:3)||item.DueTicks<0||item.DecisionTicks<0||Records.ContainsKey(item.Source))throw new InvalidDataException("Invalid renewal record.");Records.Add(item.Source,item);}if(r.BaseStream.Position!=body.Length)throw new InvalidDataException("Trailing renewal ledger data.");}
 public void Save(){WriteSnapshot(Snapshot());}
 /// <summary>
 /// The snapshot is taken before Task.Run, so the task touches only the byte array. It returns the
 /// write time in milliseconds.
 /// </summary>
 public Task<double> SaveAsync(){var snapshot=Snapshot();return Task.Run(()=>{var stopwatch=Stopwatch.StartNew();WriteSnapshot(snapshot);return stopwatch.Elapsed.TotalMilliseconds;});}
 private byte[] Snapshot(){using(var memory=new MemoryStream()){using(var w=new BinaryWriter(memory,Encoding.UTF8,true)){w.Write(0x52464B48u);w.Write(2);w.Write(_world);w.Write(Records.Count);foreach(var record in Records.Values){w.Write(record.Source.UserID);w.Write(record.Source.ID);w.Write(record.Position.x);w.Write(record.Position.y);w.Write(record.Position.z);w.Write(record.Sapling);w.Write(record.DueTicks);w.Write(record.DecisionTicks);w.Write(record.State);}}return memory.ToArray();}}
 /// <summary>
 /// Each write uses a unique temp name and flushes to disk before File.Replace swaps it in. The
 /// finally block deletes any temp file left behind by a failed step.
 /// </summary>
 private void WriteSnapshot(byte[] body){lock(_writeGate){Directory.CreateDirectory(Path.GetDirectoryName(_path));using var sha=SHA256.Create();var check=sha.ComputeHash(body);var temp=_path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(body,0,body.Length);stream.Write(check,0,check.Length);stream.Flush(true);}if(File.Exists(_path))File.Replace(temp,_path,_path+".bak");else File.Move(temp,_path);}finally{if(File.Exists(temp))File.Delete(temp);}}}
}
