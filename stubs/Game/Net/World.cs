// Stand-in for the game's World (the selected world and its save files) and FileHelpers.FileSource.
// Saves are real files under World.SaveRoot: either the older layout of two files (<name>.db with
// the world data and <name>.fwl with its metadata) or a chunked layout, one directory <name>/
// holding _main.<n>.db and _main.<n>.fwl2 for save number n.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static partial class FileHelpers
{
    public enum FileSource { Local, Cloud }
}

public partial class World
{
    /// <summary>The root of the world saves; a host option (the default is under the engine's persistent data path).</summary>
    public static string SaveRoot { get; set; } = Path.Combine(Application.persistentDataPath, "HeimGame", "worlds");

    public string m_name;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    private readonly bool m_chunked;
    private uint m_saveNumber;

    public World(string name, long uid, bool chunked = false, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ArgumentException("Invalid world name: " + name, nameof(name));
        m_name = name; m_uid = uid; m_chunked = chunked; m_fileSource = fileSource;
        if (chunked) m_saveNumber = FindSaveNumber();
    }

    /// <summary>The world of that name saved under <see cref="SaveRoot"/>, or a new one with a fresh uid.</summary>
    public static World LoadOrCreate(string name, bool chunked = false)
    {
        var probe = new World(name, 0, chunked);
        string meta = probe.GetSaveFWLPath();
        if (!File.Exists(meta)) { probe.m_uid = NewUid(); return probe; }
        var pkg = new ZPackage(File.ReadAllBytes(meta));
        string savedName = pkg.ReadString();
        probe.m_uid = pkg.ReadLong();
        if (savedName != name) throw new InvalidDataException("World metadata names another world: " + savedName);
        return probe;
    }

    internal static long NewUid()
    {
        var bytes = new byte[8];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        long uid = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
        return uid == 0 ? 1 : uid;
    }

    public string GetSaveDirectory(FileHelpers.FileSource fileSource) =>
        Path.Combine(SaveRoot, fileSource == FileHelpers.FileSource.Local ? "local" : "cloud");

    public bool IsChunkedSave() => m_chunked;

    /// <summary>The number of the latest chunked save (0 before the first one, and for the older layout).</summary>
    public uint SaveNumber() => m_saveNumber;

    /// <summary>The older layout: the .db and the .fwl file; chunked: the world's directory.</summary>
    public List<string> GetSavePaths()
    {
        string dir = GetSaveDirectory(m_fileSource);
        return m_chunked ? new List<string> { Path.Combine(dir, m_name) }
            : new List<string> { Path.Combine(dir, m_name + ".db"), Path.Combine(dir, m_name + ".fwl") };
    }

    public string GetDBPath() => m_chunked ? Path.Combine(GetSaveDirectory(m_fileSource), m_name, "_main." + m_saveNumber + ".db") : GetSavePaths()[0];
    public string GetSaveFWLPath() => m_chunked ? Path.Combine(GetSaveDirectory(m_fileSource), m_name, "_main." + m_saveNumber + ".fwl2") : GetSavePaths()[1];

    /// <summary>Writes the world data and its metadata (a chunked save writes the next numbered pair and drops the older one).</summary>
    internal void WriteSave(byte[] data)
    {
        uint previous = m_saveNumber;
        if (m_chunked) m_saveNumber++;
        string db = GetDBPath(), meta = GetSaveFWLPath();
        Directory.CreateDirectory(Path.GetDirectoryName(db));
        var pkg = new ZPackage();
        pkg.Write(m_name); pkg.Write(m_uid);
        WriteAtomic(db, data);
        WriteAtomic(meta, pkg.GetArray());
        if (m_chunked && previous != 0)
        {
            string dir = Path.GetDirectoryName(db);
            foreach (string old in new[] { "_main." + previous + ".db", "_main." + previous + ".fwl2" })
                if (File.Exists(Path.Combine(dir, old))) File.Delete(Path.Combine(dir, old));
        }
    }

    internal byte[] ReadSave()
    {
        string db = GetDBPath();
        return File.Exists(db) ? File.ReadAllBytes(db) : null;
    }

    private static void WriteAtomic(string path, byte[] data)
    {
        string temp = path + ".new";
        File.WriteAllBytes(temp, data);
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }

    private uint FindSaveNumber()
    {
        string dir = Path.Combine(GetSaveDirectory(m_fileSource), m_name);
        uint best = 0;
        if (Directory.Exists(dir))
            foreach (string file in Directory.GetFiles(dir, "_main.*.fwl2"))
            {
                string[] parts = Path.GetFileName(file).Split('.');
                if (parts.Length == 3 && uint.TryParse(parts[1], out uint n) && n > best) best = n;
            }
        return best;
    }

    public override string ToString() => m_name + " (" + m_uid + ")";
}
