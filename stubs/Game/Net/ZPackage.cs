// Stand-in for the game's ZPackage: a binary package that is really written and read.
// A memory stream written and read with the little-endian encoding of BinaryWriter/BinaryReader
// (strings carry a 7-bit length prefix; byte arrays and nested packages an int length prefix).
// Reads and writes share one position.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    /// <summary>A package holding a copy of <paramref name="data"/>, positioned at its start.</summary>
    public ZPackage(byte[] data) : this() { Load(data); }

    public void Load(byte[] data)
    {
        Clear();
        if (data != null) m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }

    /// <summary>Every byte of the package, independent of the position.</summary>
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    /// <summary>An int length, then the bytes.</summary>
    public void Write(byte[] array) { array = array ?? Array.Empty<byte>(); m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    /// <summary>The user id (long), then the id (uint).</summary>
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    /// <summary>An int length, then every byte of <paramref name="pkg"/>.</summary>
    public void Write(ZPackage pkg) => Write(pkg == null ? Array.Empty<byte>() : pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public byte ReadByte() => m_reader.ReadByte();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(); return new Vector3(x, y, z); }
    public Quaternion ReadQuaternion() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(), w = ReadSingle(); return new Quaternion(x, y, z, w); }
    public ZDOID ReadZDOID() { long user = ReadLong(); uint id = ReadUInt(); return new ZDOID(user, id); }

    /// <summary>An int length, then that many bytes.</summary>
    public byte[] ReadByteArray() => ReadByteArray(ReadInt());
    /// <summary>Exactly <paramref name="num"/> bytes; fewer left is an error.</summary>
    public byte[] ReadByteArray(int num)
    {
        if (num < 0) throw new InvalidDataException("Negative byte count.");
        byte[] bytes = m_reader.ReadBytes(num);
        if (bytes.Length != num) throw new EndOfStreamException();
        return bytes;
    }
    /// <summary>A nested package written by <see cref="Write(ZPackage)"/>.</summary>
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
}
