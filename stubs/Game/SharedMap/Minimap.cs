// Stand-in for the game's Minimap (its world map as the server side reads it): the explored-map geometry, the explored cells, exploring around a point, and the shared map data a cartography table reads and writes.
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    /// <summary>Cells per side of the explored map.</summary>
    public int m_textureSize = 2048;
    /// <summary>World metres per cell.</summary>
    public float m_pixelSize = 12f;
    /// <summary>How far around the player each exploration reaches.</summary>
    public float m_exploreRadius = 100f;
    /// <summary>Seconds between the player's explorations.</summary>
    public float m_exploreInterval = 2f;

    bool[] m_explored;
    float m_exploreTimer;

    /// <summary>The local player's explorations, one every interval.</summary>
    void Update()
    {
        if (Player.m_localPlayer == null) return;
        m_exploreTimer += Time.deltaTime;
        if (m_exploreTimer < m_exploreInterval) return;
        m_exploreTimer = 0f;
        Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
    }

    bool[] Explored()
    {
        int cells = m_textureSize * m_textureSize;
        if (m_explored == null || m_explored.Length != cells) m_explored = new bool[cells];
        return m_explored;
    }

    /// <summary>The cell of a world point (the map's centre is the world origin).</summary>
    public void WorldToPixel(Vector3 p, out int px, out int py)
    {
        px = Mathf.RoundToInt(p.x / m_pixelSize + m_textureSize / 2);
        py = Mathf.RoundToInt(p.z / m_pixelSize + m_textureSize / 2);
    }

    public bool IsExplored(Vector3 worldPoint)
    {
        WorldToPixel(worldPoint, out int x, out int y);
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && Explored()[y * m_textureSize + x];
    }

    /// <summary>Marks the cells within the radius of a point explored.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explore(Vector3 p, float radius)
    {
        bool[] explored = Explored();
        int r = (int)Mathf.Ceil(radius / m_pixelSize);
        WorldToPixel(p, out int cx, out int cy);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > r * r) continue;
                explored[y * m_textureSize + x] = true;
            }
    }

    /// <summary>
    /// A table's data: gzip of version 3, the cell count, one byte per cell (this map's explored cells
    /// or'd with the old data's), and the old data's pins, each as owner, name, x, y, z, type, checked
    /// and author.
    /// </summary>
    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        bool[] explored = Explored();
        byte[] oldCells = null;
        byte[] oldPins = Array.Empty<byte>();
        int oldVersion = 0;
        if (oldMapData != null)
        {
            byte[] raw = Decompress(oldMapData);
            using var reader = new BinaryReader(new MemoryStream(raw));
            oldVersion = reader.ReadInt32();
            int count = reader.ReadInt32();
            if (count == explored.Length) oldCells = reader.ReadBytes(count); else reader.BaseStream.Position += count;
            if (oldVersion >= 3) oldPins = reader.ReadBytes((int)(raw.Length - reader.BaseStream.Position));
        }
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
        using (var writer = new BinaryWriter(gzip))
        {
            writer.Write(3);
            writer.Write(explored.Length);
            for (int i = 0; i < explored.Length; i++) writer.Write((byte)(explored[i] || oldCells != null && oldCells[i] != 0 ? 1 : 0));
            if (oldPins.Length > 0) writer.Write(oldPins); else writer.Write(0);
        }
        return output.ToArray();
    }

    /// <summary>Merges a table's explored cells into this map; true when any cell was new.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSharedMapData(byte[] dataArray)
    {
        bool[] explored = Explored();
        using var reader = new BinaryReader(new MemoryStream(Decompress(dataArray)));
        reader.ReadInt32();
        int count = reader.ReadInt32();
        if (count != explored.Length) return false;
        bool changed = false;
        for (int i = 0; i < count; i++)
            if (reader.ReadByte() != 0 && !explored[i]) { explored[i] = true; changed = true; }
        return changed;
    }

    static byte[] Decompress(byte[] data)
    {
        using var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }
}
