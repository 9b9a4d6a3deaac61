/*
 * Keeps one checksummed ZIP checkpoint of a world per world, save directory and version pair,
 * described by an XML record stored beside it. Ensure holds an exclusive lock file while it reads
 * the record and either verifies or recovers the recorded archive, returning early when that
 * succeeds. Otherwise it writes a new InProgress record and lets the caller's capture delegate
 * produce the archive. The temporary archive's length and SHA-256 are recorded through a callback,
 * and the record becomes Complete after the final file verifies. Read and Write validate and
 * replace the record, and Verify checks size, hash, the embedded backup-info.txt text and the
 * presence of world files.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace HeimKit.Core.World
{
    /// <summary>Maintains one verified pre-upgrade archive for a world/version pair.</summary>
    internal static class WorldUpgradeBackup
    {
        /// <summary>
        /// One limit, 1,048,576, bounds the record XML in characters, the metadata in UTF-8 bytes
        /// and the backup-info.txt entry in uncompressed bytes.
        /// </summary>
        private const int MaximumRecordCharacters=1024*1024;

        internal sealed class Identity
        {
            internal readonly string WorldUid;
            internal readonly string SaveDirectory;
            internal readonly string HeimKitVersion;
            internal readonly string ValheimVersion;
            internal readonly string AuditedVersion;

            internal Identity(long worldUid,string saveDirectory,string heimKitVersion,
                              string valheimVersion,string auditedVersion)
            {
                // Fixed 16-digit uppercase hex, so 255 becomes 00000000000000FF and the text
                // compares exactly in records and metadata.
                WorldUid=worldUid.ToString("X16",CultureInfo.InvariantCulture);
                // A full path without trailing separators, so the same directory written with or
                // without a final slash yields one identity.
                SaveDirectory=Path.GetFullPath(saveDirectory).TrimEnd(Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);HeimKitVersion=heimKitVersion;
                ValheimVersion=valheimVersion;AuditedVersion=auditedVersion;
            }

            /// <summary>
            /// The key hashes the uid, the upper-cased directory and both versions, joined by NUL
            /// characters. The audited version is left out, so a change there reuses the same
            /// record file, fails Read's identity check, and forces a replacement.
            /// </summary>
            internal string Key=>Digest(System.Text.Encoding.UTF8.GetBytes(
                WorldUid+'\0'+SaveDirectory.ToUpperInvariant()+'\0'+HeimKitVersion+'\0'+ValheimVersion));
        }

        internal sealed class Request
        {
            internal string ArchiveName="";
            internal string Metadata="";
            internal string Reason="";
            internal bool Replacing;
            /// <summary>
            /// The capture delegate must invoke this with the .partial path before it returns;
            /// otherwise the record keeps length 0 and the final Verify rejects the archive.
            /// </summary>
            internal Action<string> RecordVerifiedArchive;
        }

        internal sealed class Result
        {
            internal bool Created;
            internal bool Recovered;
            internal string ArchivePath="";
            internal string RecordPath="";
            internal string CapturedUtc="";
        }

        /// <summary>
        /// Returns Recovered when an interrupted claim was finished, Created when a new capture
        /// ran, and neither when a matching Complete checkpoint already existed.
        /// </summary>
        internal static Result Ensure(string directory,Identity identity,System.Func<Request,string> capture)
        {
            directory=Path.GetFullPath(directory);StartupWorldBackup.ValidatePath(directory);
            Directory.CreateDirectory(directory);
            string recordPath=Path.Combine(directory,"upgrade-"+identity.Key+".xml");
            StartupWorldBackup.ValidatePath(recordPath);
            // The lock stays open with FileShare.None for the whole method, so another Ensure on
            // the same record cannot open it until this one finishes or fails.
            string recordLock=recordPath+".lock";StartupWorldBackup.ValidatePath(recordLock);
            using(new FileStream(recordLock,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
                string reason="No completed world upgrade backup is recorded for this world and HeimKit/Valheim version pair.";
                bool replacing=false;
                if(File.Exists(recordPath))
                {
                    Record existing=null;
                    try
                    {
                        existing=Read(recordPath,identity);
                        // The archive name comes from a record Read has validated, so it is a
                        // plain file name inside this directory.
                        string existingArchive=Path.Combine(directory,existing.ArchiveName);
                        // A process can stop after the temporary archive is released but before the
                        // final rename. Promote only a fully verified unclaimed archive; never accept
                        // or delete a partially copied final ZIP.
                        if(existing.State=="InProgress"&&!File.Exists(existingArchive)&&
                           File.Exists(existingArchive+".partial"))
                        {
                            // The .partial file must fully verify before the rename; a failure
                            // leaves it in place and falls into the replacement path below.
                            Verify(existingArchive+".partial",existing,identity);
                            File.Move(existingArchive+".partial",existingArchive);
                        }
                        else Verify(existingArchive,existing,identity);
                    }
                    catch(Exception ex) when(ex is FileNotFoundException||
                                             ex is DirectoryNotFoundException||
                                             ex is InvalidDataException||
                                             ex is OverflowException||
                                             ex is XmlException||
                                             ex is FormatException||
                                             ex is InvalidOperationException||
                                             ex is ArgumentException)
                    {
                        // Only these read and verification failures lead to a replacement; other
                        // exceptions, such as general I/O errors, propagate out of Ensure.
                        existing=null;replacing=true;
                        reason="The earlier world upgrade backup record or its archive is missing, incomplete or invalid; a replacement checkpoint of the current world is required.";
                    }
                    if(existing!=null)
                    {
                        bool recovered=existing.State=="InProgress";
                        if(recovered)
                        {
                            // The final archive has been verified and its identity prevents any
                            // other claimant, so an interrupted writer can be promoted to Complete.
                            existing.State="Complete";Write(recordPath,existing,identity);
                        }
                        // A valid existing checkpoint returns without capturing again, with
                        // Created left false.
                        return new Result{ArchivePath=Path.Combine(directory,existing.ArchiveName),
                            RecordPath=recordPath,CapturedUtc=existing.StartedUtc,Recovered=recovered};
                    }
                }

                // A new claim gets a random capture id, and the archive name ties the file to both
                // the key and that id.
                var latest=new Record
                {
                    State="InProgress",CaptureId=Guid.NewGuid().ToString("N"),
                    StartedUtc=DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture),
                    SaveDirectory=identity.SaveDirectory
                };
                latest.ArchiveName="upgrade-"+identity.Key+"-"+latest.CaptureId+".zip";
                // This metadata text goes into the archive through the request, and Verify later
                // compares it verbatim.
                string metadata=Metadata(latest,identity);
                if(Encoding.UTF8.GetByteCount(metadata)>MaximumRecordCharacters)throw new InvalidDataException("World backup identity is oversized.");
                // The InProgress claim is written before capture, so an interrupted run leaves a
                // record naming the expected archive.
                Write(recordPath,latest,identity);
                string expected=Path.Combine(directory,latest.ArchiveName);
                string actual=capture(new Request{ArchiveName=latest.ArchiveName,Metadata=metadata,
                    Reason=reason,Replacing=replacing,RecordVerifiedArchive=temporary=>
                    {
                        // The callback accepts only the exact .partial path of the expected
                        // archive, compared case-insensitively after full-path normalisation.
                        if(!string.Equals(Path.GetFullPath(temporary),expected+".partial",
                            StringComparison.OrdinalIgnoreCase))
                            throw new IOException("World backup verification returned an unexpected temporary archive.");
                        // Durably record the exact archive before the claim is promoted. Claimed
                        // checkpoints are retained, so a crash at any later point leaves only an
                        // InProgress claim whose archive re-validates on the next startup and can
                        // safely resume with the Complete transition.
                        RecordArchiveDigest(latest,temporary);Write(recordPath,latest,identity);
                    }});
                // capture must return the final archive path; any other location is rejected
                // before verification.
                if(!string.Equals(Path.GetFullPath(actual),expected,StringComparison.OrdinalIgnoreCase))
                    throw new IOException("World backup capture returned an unexpected archive path.");
                // The final file is checked against the length and checksum taken from the
                // .partial file before Complete is written.
                Verify(expected,latest,identity);latest.State="Complete";Write(recordPath,latest,identity);
                return new Result{ArchivePath=expected,RecordPath=recordPath,CapturedUtc=latest.StartedUtc,Created=true};
            }
        }

        /// <summary>
        /// Mirrors the XML record; length 0 with an empty checksum marks a claim whose archive has
        /// not yet been digested.
        /// </summary>
        private sealed class Record
        {
            internal string State="";
            internal string CaptureId="";
            internal string StartedUtc="";
            internal string ArchiveName="";
            internal string Checksum="";
            internal long Length;
            internal string SaveDirectory="";
        }

        /// <summary>
        /// Builds the fixed newline-separated text stored as backup-info.txt. It includes the
        /// capture id and start time, so an archive from another capture never matches.
        /// </summary>
        private static string Metadata(Record record,Identity identity)
        {
            return "HeimKit world upgrade backup\n" +
                "initiated_by=HeimKit\n" +
                "capture_id="+record.CaptureId+"\n" +
                "UTC="+record.StartedUtc+"\n" +
                "world_uid="+identity.WorldUid+"\n" +
                "world_save_directory="+record.SaveDirectory+"\n" +
                "heimkit_version="+identity.HeimKitVersion+"\n" +
                "valheim_version="+identity.ValheimVersion+"\n" +
                "audited_valheim_version="+identity.AuditedVersion+"\n";
        }

        private static void Verify(string path,Record record,Identity identity)
        {
            StartupWorldBackup.ValidatePath(path);
            using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                // Rejects a record that lacks a positive length or a 64-character lowercase hex
                // checksum before comparing the file's size and SHA-256.
                if(record.Length<=0||!HexDigest(record.Checksum)||stream.Length!=record.Length||Hash(stream)!=record.Checksum)
                    throw new InvalidDataException("The recorded world upgrade archive has changed.");
                // Hashing leaves the stream at its end, so it is rewound. The archive is opened
                // with leaveOpen, so the outer using closes the stream.
                stream.Position=0;using(var archive=new ZipArchive(stream,ZipArchiveMode.Read,true))
                {
                    // More than 100,001 entries are rejected before any entry is read.
                    if(archive.Entries.Count>100001)throw new InvalidDataException("World backup archive inventory is oversized.");
                    var info=archive.GetEntry("backup-info.txt")??throw new InvalidDataException("World backup identity is missing.");
                    // The entry's uncompressed length is checked before its whole text is read
                    // into memory.
                    if(info.Length>MaximumRecordCharacters)throw new InvalidDataException("World backup identity is oversized.");
                    using(var reader=new StreamReader(info.Open()))
                        if(reader.ReadToEnd()!=Metadata(record,identity))
                            throw new InvalidDataException("World backup belongs to another capture or version pair.");
                    // At least one file entry under world/ is required; directory entries ending
                    // in a slash do not count.
                    bool hasWorld=false;
                    foreach(var entry in archive.Entries)
                        if(entry.FullName.StartsWith("world/",StringComparison.Ordinal)&&
                           !entry.FullName.EndsWith("/",StringComparison.Ordinal))hasWorld=true;
                    if(!hasWorld)throw new InvalidDataException("The recorded archive contains no world save files.");
                }
            }
        }

        /// <summary>
        /// Runs on the temporary archive, taking length and hash from the same open stream.
        /// </summary>
        private static void RecordArchiveDigest(Record record,string archivePath)
        {
            using(var stream=new FileStream(archivePath,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                record.Length=stream.Length;record.Checksum=Hash(stream);
            }
        }

        private static Record Read(string path,Identity identity)
        {
            // DTDs are refused, no resolver is used and the document size is capped.
            var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,
                XmlResolver=null,MaxCharactersInDocument=MaximumRecordCharacters};
            using(var xmlReader=XmlReader.Create(path,settings))
            {
                var xml=XElement.Load(xmlReader);
                // Every identity field must match, including the audited version that the key
                // omits; only the save directory is compared case-insensitively.
                if(xml.Name!="HeimKitWorldUpgradeBackup"||(string)xml.Attribute("format")!="1"||
                   Value(xml,"InitiatedBy")!="HeimKit"||
                   Value(xml,"WorldUid")!=identity.WorldUid||
                   !string.Equals(Value(xml,"WorldSaveDirectory"),identity.SaveDirectory,StringComparison.OrdinalIgnoreCase)||
                   Value(xml,"HeimKitVersion")!=identity.HeimKitVersion||
                   Value(xml,"ValheimVersion")!=identity.ValheimVersion||
                   Value(xml,"AuditedValheimVersion")!=identity.AuditedVersion)
                    throw new InvalidDataException("World upgrade backup record does not match this world and version pair.");
                // long.Parse can throw FormatException or OverflowException here, and Ensure
                // treats either as an invalid record.
                var record=new Record{State=Value(xml,"State"),CaptureId=Value(xml,"CaptureId"),
                    StartedUtc=Value(xml,"StartedUtc"),ArchiveName=Value(xml,"ArchiveName"),
                    Checksum=Value(xml,"Sha256"),Length=long.Parse(Value(xml,"ArchiveBytes"),CultureInfo.InvariantCulture),
                    SaveDirectory=Value(xml,"WorldSaveDirectory")};
                // State must be Complete or InProgress, the capture id a 32-digit N GUID, the
                // archive name exactly derived from key and id, and StartedUtc a UTC round-trip
                // time. Complete needs a positive length, a positive length needs a hex checksum,
                // and zero needs an empty one.
                if((record.State!="Complete"&&record.State!="InProgress")||
                   !Guid.TryParseExact(record.CaptureId,"N",out _)||
                   record.ArchiveName!="upgrade-"+identity.Key+"-"+record.CaptureId+".zip"||
                   !DateTime.TryParse(record.StartedUtc,CultureInfo.InvariantCulture,
                       DateTimeStyles.RoundtripKind,out var started)||started.Kind!=DateTimeKind.Utc||
                   record.Length<0||record.State=="Complete"&&record.Length==0||
                   record.Length>0&&!HexDigest(record.Checksum)||record.Length==0&&record.Checksum.Length!=0)
                    throw new InvalidDataException("World upgrade backup record is incomplete or malformed.");
                return record;
            }
        }

        /// <summary>
        /// Returns the text of the single child element with that name; a missing or repeated field
        /// throws.
        /// </summary>
        private static string Value(XElement xml,string name)
        {
            string value=null;
            foreach(var element in xml.Elements(name))
            {
                if(value!=null)throw new InvalidDataException("Duplicate backup record field.");
                value=element.Value;
            }
            return value??throw new InvalidDataException("Missing backup record field: "+name);
        }

        private static void Write(string path,Record record,Identity identity)
        {
            var xml=new XElement("HeimKitWorldUpgradeBackup",
                new XAttribute("format","1"),new XElement("InitiatedBy","HeimKit"),
                new XElement("State",record.State),new XElement("CaptureId",record.CaptureId),
                new XElement("StartedUtc",record.StartedUtc),
                new XElement("WorldUid",identity.WorldUid),
                new XElement("WorldSaveDirectory",record.SaveDirectory),
                new XElement("HeimKitVersion",identity.HeimKitVersion),
                new XElement("ValheimVersion",identity.ValheimVersion),
                new XElement("AuditedValheimVersion",identity.AuditedVersion),
                new XElement("ArchiveName",record.ArchiveName),
                new XElement("ArchiveBytes",record.Length.ToString(CultureInfo.InvariantCulture)),
                new XElement("Sha256",record.Checksum));
            // The serialized size plus a 64-character margin must stay within the limit Read
            // enforces.
            if(xml.ToString().Length+64>MaximumRecordCharacters)
                throw new InvalidDataException("World backup record is oversized.");
            // A uniquely named temporary file opened with CreateNew is written and then swapped
            // in, so the record file itself is never written in place.
            string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            // If writing or the swap fails, the finally deletes the leftover temporary file; after
            // a successful swap it no longer exists.
            try
            {
                using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {
                    // UTF-8 without a byte-order mark; CloseOutput false keeps the FileStream open
                    // for the Flush(true) that follows.
                    var settings=new XmlWriterSettings{Encoding=new UTF8Encoding(false),
                        Indent=true,CloseOutput=false};
                    using(var writer=XmlWriter.Create(file,settings))xml.Save(writer);
                    // Flushes through to disk before the rename, so the swapped-in record holds
                    // the full content.
                    file.Flush(true);
                }
                // Replace is used once a record exists; the first write is a plain Move.
                if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);
            }
            finally{if(File.Exists(temporary))File.Delete(temporary);}
        }

        private static string Hash(Stream stream)
        {
            using(var sha=System.Security.Cryptography.SHA256.Create())return Hex(sha.ComputeHash(stream));
        }

        private static string Digest(byte[] value)
        {
            using(var sha=System.Security.Cryptography.SHA256.Create())return Hex(sha.ComputeHash(value));
        }

        /// <summary>
        /// Lowercase hex without dashes: 32 SHA-256 bytes give the 64 characters HexDigest expects.
        /// </summary>
        private static string Hex(byte[] value)
            =>BitConverter.ToString(value).Replace("-","").ToLowerInvariant();

        /// <summary>
        /// Accepts exactly 64 characters of 0–9 and a–f; uppercase letters fail, matching Hex's
        /// lowercase output.
        /// </summary>
        private static bool HexDigest(string value)
        {
            if(value.Length!=64)return false;
            foreach(char character in value)
                if(!((character>='0'&&character<='9')||(character>='a'&&character<='f')))return false;
            return true;
        }
    }
}
