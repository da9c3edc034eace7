// Stand-in for ZPackage, a type of the game: a byte buffer that really writes and reads typed values.
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(string base64String) : this()
    {
        if (!string.IsNullOrEmpty(base64String))
            Load(Convert.FromBase64String(base64String));
    }

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    // Writes the package gzip-compressed, as a length-prefixed block.
    public void WriteCompressed(ZPackage pkg)
    {
        using MemoryStream packed = new MemoryStream();
        using (GZipStream zip = new GZipStream(packed, CompressionLevel.Fastest, leaveOpen: true))
        {
            byte[] raw = pkg.GetArray();
            zip.Write(raw, 0, raw.Length);
        }
        Write(packed.ToArray());
    }

    public ZPackage ReadCompressedPackage()
    {
        using MemoryStream packed = new MemoryStream(ReadByteArray());
        using GZipStream zip = new GZipStream(packed, CompressionMode.Decompress);
        using MemoryStream raw = new MemoryStream();
        zip.CopyTo(raw);
        return new ZPackage(raw.ToArray());
    }

    private void ReadyToRead() => m_writer.Flush();

    public int ReadInt() { ReadyToRead(); return m_reader.ReadInt32(); }
    public uint ReadUInt() { ReadyToRead(); return m_reader.ReadUInt32(); }
    public long ReadLong() { ReadyToRead(); return m_reader.ReadInt64(); }
    public ulong ReadULong() { ReadyToRead(); return m_reader.ReadUInt64(); }
    public float ReadSingle() { ReadyToRead(); return m_reader.ReadSingle(); }
    public double ReadDouble() { ReadyToRead(); return m_reader.ReadDouble(); }
    public bool ReadBool() { ReadyToRead(); return m_reader.ReadBoolean(); }
    public byte ReadByte() { ReadyToRead(); return m_reader.ReadByte(); }
    public string ReadString() { ReadyToRead(); return m_reader.ReadString(); }

    public byte[] ReadByteArray()
    {
        int count = ReadInt();
        return m_reader.ReadBytes(count);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public ZDOID ReadZDOID()
    {
        long user = ReadLong();
        return new ZDOID(user, ReadUInt());
    }

    public Vector3 ReadVector3()
    {
        float x = ReadSingle();
        float y = ReadSingle();
        return new Vector3(x, y, ReadSingle());
    }

    public Quaternion ReadQuaternion()
    {
        float x = ReadSingle();
        float y = ReadSingle();
        float z = ReadSingle();
        return new Quaternion(x, y, z, ReadSingle());
    }
}
