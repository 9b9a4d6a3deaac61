// Stand-in for the game's SyncedList: a list of account ids kept in a text file.
// One entry per line; lines starting with // are comments. Every change is written back at once.
using System;
using System.Collections.Generic;
using System.IO;

public partial class SyncedList
{
    private readonly string m_path;
    private readonly List<string> m_list = new List<string>();

    public SyncedList(string path, string description)
    {
        m_path = path;
        if (File.Exists(path))
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length != 0 && !line.StartsWith("//", StringComparison.Ordinal) && !m_list.Contains(line)) m_list.Add(line);
            }
        }
        else if (!string.IsNullOrEmpty(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, "// " + description + Environment.NewLine);
        }
    }

    public List<string> GetList() => new List<string>(m_list);
    public bool Contains(string s) => m_list.Contains(s);

    public void Add(string s)
    {
        s = s?.Trim();
        if (string.IsNullOrEmpty(s) || m_list.Contains(s)) return;
        m_list.Add(s);
        Save();
    }

    public void Remove(string s)
    {
        if (m_list.Remove(s?.Trim())) Save();
    }

    private void Save()
    {
        if (string.IsNullOrEmpty(m_path)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
        var lines = new List<string>();
        if (File.Exists(m_path)) foreach (string line in File.ReadAllLines(m_path)) if (line.TrimStart().StartsWith("//", StringComparison.Ordinal)) lines.Add(line);
        lines.AddRange(m_list);
        File.WriteAllLines(m_path, lines);
    }
}
