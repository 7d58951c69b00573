/*
 * Stand-in for the ACadSharp library's DWG reader and writer. No served package writes DWG, so this
 * is a plain stand-in file layout, shared with the engine page QuariRa.Dwg.html:
 * offset 0 the 6-byte version tag, offset 6 the length L of the DXF text (4 bytes little-endian),
 * offset 10 the drawing as ASCII DXF text (Latin-1), then one object record per SOLID or TRACE in
 * drawing order: modular short size, from AC1024 a modular char 0x00, the object type as a bit short
 * with prefix 01, and the handle as 8 bytes little-endian.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.IO.DWG;

namespace ACadSharp.IO
{
    public sealed class DwgReaderConfiguration
    {
        public bool Failsafe { get; set; }
        public bool KeepUnknownEntities { get; set; }
        public bool KeepUnknownNonGraphicalObjects { get; set; }
    }

    public sealed class DwgReader : IDisposable
    {
        readonly Stream stream;
        readonly NotificationEventHandler notification;
        byte[] data;
        int records;
        public DwgReaderConfiguration Configuration { get; set; } = new DwgReaderConfiguration();

        public DwgReader(Stream input, NotificationEventHandler notify) { stream = input; notification = notify; }

        public static CadDocument Read(Stream input, NotificationEventHandler notify)
        {
            using (var reader = new DwgReader(input, notify)) return reader.Read();
        }

        public CadDocument Read()
        {
            var buffer = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(buffer);
            data = buffer.ToArray();
            ACadVersion version;
            if (data.Length < 10 || !Enum.TryParse(Encoding.ASCII.GetString(data, 0, 6), out version) || version < ACadVersion.AC1015)
                throw new InvalidDataException("Keine lesbare DWG-Datei.");
            int length = BitConverter.ToInt32(data, 6);
            if (length < 0 || 10L + length > data.Length) throw new InvalidDataException("DWG-Zeichnungsbereich unvollständig.");
            records = 10 + length;
            var document = DxfReader.Parse(data.Skip(10).Take(length).ToArray(), Configuration.Failsafe, true, notification);
            document.Header.Version = version;
            return document;
        }

        /// <summary>Handle to the absolute offset of its object record.</summary>
        Dictionary<ulong, long> readHandles()
        {
            var handles = new Dictionary<ulong, long>();
            var reader = new DwgStreamReader(data) { Position = records };
            while (reader.Position < data.Length)
            {
                long start = reader.Position;
                int size = reader.ReadModularShort();
                long end = reader.Position + size;
                if (size < 8 || end > data.Length) throw new InvalidDataException("DWG-Objektdatensatz unvollständig.");
                handles[BitConverter.ToUInt64(data, (int)end - 8)] = start;
                reader.Position = end;
            }
            return handles;
        }

        IDwgStreamReader getSectionStream(string name)
        {
            return name == "AcDb:AcDbObjects" ? new DwgStreamReader(data) : null;
        }

        public void Dispose() { }
    }

    public static class DwgWriter
    {
        public static void Write(Stream stream, CadDocument document, object configuration, NotificationEventHandler notification)
        {
            if (document.Header.Version < ACadVersion.AC1015) throw new NotSupportedException("DWG-Version wird nicht geschrieben: " + document.Header.Version);
            byte[] text = DxfReader.Latin.GetBytes(DxfWriter.Text(document));
            var output = new BinaryWriter(stream, Encoding.ASCII, true);
            output.Write(Encoding.ASCII.GetBytes(document.Header.Version.ToString()));
            output.Write(text.Length);
            output.Write(text);
            bool typeChar = document.Header.Version >= ACadVersion.AC1024;
            foreach (var solid in document.BlockRecords.SelectMany(b => b.Entities).OfType<Solid>())
            {
                int type = (int)solid.ObjectType;
                output.Write((byte)(typeChar ? 11 : 10));
                output.Write((byte)0);
                if (typeChar) output.Write((byte)0);
                output.Write((byte)(0x40 | (type >> 2)));
                output.Write((byte)((type & 3) << 6));
                output.Write(solid.Handle);
            }
            output.Flush();
        }
    }
}

namespace ACadSharp.IO.DWG
{
    internal interface IDwgStreamReader
    {
        long Position { get; set; }
        int ReadModularShort();
        int ReadModularChar();
        ObjectType ReadObjectType();
    }

    internal sealed class DwgStreamReader : IDwgStreamReader, IDisposable
    {
        readonly byte[] data;
        public DwgStreamReader(byte[] bytes) { data = bytes; }
        public long Position { get; set; }

        int Next()
        {
            if (Position >= data.Length) throw new EndOfStreamException();
            return data[Position++];
        }

        /// <summary>Pairs of bytes, low first; a set high bit in the second byte means another pair follows.</summary>
        public int ReadModularShort()
        {
            int value = 0;
            for (int shift = 0; ; shift += 15)
            {
                int low = Next(), high = Next();
                value |= (low | (high & 0x7F) << 8) << shift;
                if ((high & 0x80) == 0) return value;
            }
        }

        /// <summary>Bytes of seven bits, low first, while the high bit is set; bit 0x40 of the last byte is the sign.</summary>
        public int ReadModularChar()
        {
            int value = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = Next();
                if ((b & 0x80) == 0)
                {
                    value |= (b & 0x3F) << shift;
                    return (b & 0x40) != 0 ? -value : value;
                }
                value |= (b & 0x7F) << shift;
            }
        }

        /// <summary>A bit short: prefix 1 one byte, 0 two bytes low first, 2 the value 0, 3 the value 256.</summary>
        public ObjectType ReadObjectType()
        {
            int b1 = Next(), b2 = Next(), prefix = b1 >> 6, low = (b1 & 0x3F) * 4 + (b2 >> 6);
            if (prefix == 1) return (ObjectType)low;
            if (prefix == 0) return (ObjectType)(low + 256 * ((b2 & 0x3F) * 4 + (Next() >> 6)));
            return (ObjectType)(prefix == 2 ? 0 : 256);
        }

        public void Dispose() { }
    }
}
