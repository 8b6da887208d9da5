using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LanleLia.Audio
{
    /// <summary>
    /// Reads and writes a RIFF file: a "RIFF" header with a four-character form type, then named
    /// chunks. Chunks other than "fmt " and "data" are kept in a dictionary under their name (or
    /// the key a derived class gives them). The stream itself reads and writes the body of the
    /// "data" chunk, so Position and Length are relative to the audio data.
    /// </summary>
    public class WaveStream : System.IO.Stream
    {
        /// <summary>
        /// Eight bytes in front of every chunk: four ASCII characters and the body length in
        /// bytes, which leaves out the header itself and any pad bytes.
        /// </summary>
        public struct ChunkHeader
        {
            public string chunkName;
            public uint chunkSize;
        }

        /// <summary>
        /// Body of the "fmt " chunk (16 bytes), as a WAVE file stores it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FormatChunk
        {
            public ushort formatTag;
            public ushort channels;
            public uint sampleRate;
            public uint byteRate;
            public ushort blockAlign;
            public ushort bitsPerSample;
        }

        protected System.IO.Stream stream;
        /// <summary>
        /// The RIFF header; chunkSize counts every byte after the first 8.
        /// </summary>
        protected ChunkHeader fileHeader;
        protected string fileFormat;
        protected Dictionary<string, object> chunks = new Dictionary<string, object>();
        protected FormatChunk fmtChunk;
        protected bool hasFormat;
        /// <summary>
        /// Offset of the first data byte in the file, and the data length.
        /// </summary>
        protected long dataStart;
        protected long dataLength;
        private long position;
        private bool allowCheckBackupHeaders = true;

        public WaveStream()
        {
        }

        public WaveStream(string fileName, FileAccess access)
        {
            FileMode mode = access == FileAccess.Read ? FileMode.Open : FileMode.OpenOrCreate;
            FileShare share = access == FileAccess.Read ? FileShare.Read : FileShare.None;
            Open(new FileStream(fileName, mode, access, share));
        }

        public WaveStream(System.IO.Stream stream)
        {
            Open(stream);
        }

        /// <summary>
        /// When set (the default), a RIFF size that is zero or runs past the end of the stream is
        /// taken as a header the device has not yet written back, and the stream's real length is
        /// used in its place. When cleared, the header is trusted as it stands.
        /// </summary>
        public bool AllowCheckBackupHeaders
        {
            get { return allowCheckBackupHeaders; }
            set { allowCheckBackupHeaders = value; }
        }

        /// <summary>
        /// Form type this class expects after "RIFF".
        /// </summary>
        protected virtual string ExpectedFileFormat
        {
            get { return "WAVE"; }
        }

        /// <summary>
        /// Whether a "data" chunk is written after the other chunks.
        /// </summary>
        protected virtual bool UsesDataChunk
        {
            get { return true; }
        }

        public Dictionary<string, object> Chunks
        {
            get { return chunks; }
        }

        public FormatChunk FMTChunk
        {
            get { return fmtChunk; }
            set
            {
                fmtChunk = value;
                hasFormat = true;
            }
        }

        public int SampleRate
        {
            get { return (int)fmtChunk.sampleRate; }
        }

        public int BitsPerSample
        {
            get { return fmtChunk.bitsPerSample; }
        }

        public int BytesPerSample
        {
            get { return fmtChunk.bitsPerSample / 8; }
        }

        public int ByteRate
        {
            get { return (int)fmtChunk.byteRate; }
        }

        public int ChannelCount
        {
            get { return fmtChunk.channels; }
        }

        public AudioFormat Format
        {
            get { return (AudioFormat)fmtChunk.formatTag; }
        }

        /// <summary>
        /// Attaches the stream. A stream that holds bytes is parsed; an empty one starts a new file
        /// whose header is written on Flush. A stream that cannot seek (an archive entry) is read
        /// front to back, so its data can be read once, from the start.
        /// </summary>
        public void Open(System.IO.Stream stream)
        {
            this.stream = stream;
            fileFormat = ExpectedFileFormat;
            position = 0;
            if (!stream.CanSeek || stream.Length > 0)
            {
                if (stream.CanSeek)
                {
                    stream.Position = 0;
                }
                ReadHeader();
            }
            else
            {
                fileHeader.chunkName = "RIFF";
                fileHeader.chunkSize = 4;
                dataStart = 0;
                dataLength = 0;
            }
        }

        /// <summary>
        /// Reads the RIFF header and every chunk from the start of the stream.
        /// </summary>
        protected virtual void ReadHeader()
        {
            bool seekable = stream.CanSeek;
            if (seekable)
            {
                stream.Position = 0;
            }
            BinaryReader reader = new BinaryReader(stream, Encoding.ASCII);
            fileHeader = ReadChunkHeader(reader);
            if (fileHeader.chunkName != "RIFF")
            {
                throw new IOException("not a RIFF file");
            }
            fileFormat = ReadName(reader);
            if (fileFormat != ExpectedFileFormat)
            {
                throw new IOException("unexpected file format '" + fileFormat + "', expected '" + ExpectedFileFormat + "'");
            }
            if (seekable && AllowCheckBackupHeaders && (fileHeader.chunkSize == 0 || fileHeader.chunkSize + 8L > stream.Length))
            {
                fileHeader.chunkSize = (uint)(stream.Length - 8);
            }
            long end = seekable ? Math.Min(fileHeader.chunkSize + 8L, stream.Length) : fileHeader.chunkSize + 8L;
            chunks.Clear();
            long offset = 12;
            while (offset + 8 <= end)
            {
                ChunkHeader header = ReadChunkHeader(reader);
                offset += 8;
                if (offset + header.chunkSize > end)
                {
                    throw new EndOfStreamException("chunk '" + header.chunkName + "' runs past the end of the file");
                }
                if (ReadChunk(reader, header) && !seekable)
                {
                    break;
                }
                offset += Pad(header.chunkSize);
                if (seekable)
                {
                    stream.Position = offset;
                }
                else if ((header.chunkSize & 1) == 1)
                {
                    reader.ReadByte();
                }
            }
        }

        /// <summary>
        /// Reads one chunk body; the reader stands at its first byte. Returns true for the data
        /// chunk. Chunks no class knows are kept whole as a byte array under their own name, so
        /// they are written back unchanged.
        /// </summary>
        protected virtual bool ReadChunk(BinaryReader reader, ChunkHeader chunkHeader)
        {
            if (chunkHeader.chunkName == "fmt ")
            {
                FMTChunk = (FormatChunk)ReadStruct(reader, typeof(FormatChunk), chunkHeader);
                return false;
            }
            if (chunkHeader.chunkName == "data")
            {
                dataStart = stream.CanSeek ? stream.Position : 0;
                dataLength = chunkHeader.chunkSize;
                return true;
            }
            chunks[chunkHeader.chunkName] = reader.ReadBytes((int)chunkHeader.chunkSize);
            return false;
        }

        /// <summary>
        /// Marshals a chunk body into an instance of the given type. A body shorter than the type
        /// leaves the rest zero; a longer one (a later layout) is cut to the type's size.
        /// </summary>
        protected object ReadStruct(BinaryReader reader, Type type, ChunkHeader chunkHeader)
        {
            byte[] body = reader.ReadBytes((int)chunkHeader.chunkSize);
            return BytesToStruct(body, type);
        }

        public static object BytesToStruct(byte[] body, Type type)
        {
            int size = Marshal.SizeOf(type);
            byte[] buffer = new byte[size];
            Array.Copy(body, buffer, Math.Min(size, body.Length));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(buffer, 0, ptr, size);
                return Marshal.PtrToStructure(ptr, type);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Marshals a chunk to its bytes. A fixed-size table (ByValArray) that holds fewer entries
        /// than its size is written with default (blank) entries after them.
        /// </summary>
        public static byte[] StructToBytes(object value)
        {
            foreach (System.Reflection.FieldInfo field in value.GetType().GetFields())
            {
                MarshalAsAttribute marshalAs = (MarshalAsAttribute)Attribute.GetCustomAttribute(field, typeof(MarshalAsAttribute));
                Array table = field.GetValue(value) as Array;
                if (marshalAs != null && marshalAs.Value == UnmanagedType.ByValArray && table != null && table.Length < marshalAs.SizeConst)
                {
                    Array full = Array.CreateInstance(field.FieldType.GetElementType(), marshalAs.SizeConst);
                    Array.Copy(table, full, table.Length);
                    field.SetValue(value, full);
                }
            }
            int size = Marshal.SizeOf(value.GetType());
            byte[] buffer = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(value, ptr, false);
                Marshal.Copy(ptr, buffer, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return buffer;
        }

        /// <summary>
        /// Writes one chunk: the key is the four-character name on disk. A byte array is written
        /// as it is, anything else is marshalled.
        /// </summary>
        protected virtual void WriteChunk(BinaryWriter writer, KeyValuePair<string, object> chunk)
        {
            byte[] body = chunk.Value as byte[] ?? StructToBytes(chunk.Value);
            WriteChunkHeader(writer, chunk.Key, (uint)body.Length);
            writer.Write(body);
            WritePadding(writer, body.Length);
        }

        protected virtual void WriteDataChunkHeader(BinaryWriter writer)
        {
            WriteChunkHeader(writer, "data", (uint)dataLength);
        }

        /// <summary>
        /// Writes the RIFF header, "fmt ", every chunk and the data chunk header from the start
        /// of the stream, moving the data when the header changed size, and sets the RIFF size.
        /// </summary>
        protected virtual void WriteHeader()
        {
            MemoryStream header = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(header, Encoding.ASCII);
            WriteChunkHeader(writer, "RIFF", 0);
            writer.Write(Encoding.ASCII.GetBytes(fileFormat ?? ExpectedFileFormat));
            if (hasFormat)
            {
                WriteChunk(writer, new KeyValuePair<string, object>("fmt ", fmtChunk));
            }
            foreach (KeyValuePair<string, object> chunk in new List<KeyValuePair<string, object>>(chunks))
            {
                WriteChunk(writer, chunk);
            }
            if (UsesDataChunk)
            {
                WriteDataChunkHeader(writer);
            }
            writer.Flush();
            long newDataStart = header.Length;
            long total = newDataStart + (UsesDataChunk ? dataLength : 0);
            fileHeader.chunkName = "RIFF";
            fileHeader.chunkSize = (uint)(total - 8);
            header.Position = 4;
            writer.Write(fileHeader.chunkSize);
            writer.Flush();

            byte[] data = null;
            if (UsesDataChunk && dataLength > 0 && newDataStart != dataStart)
            {
                data = new byte[dataLength];
                stream.Position = dataStart;
                ReadFully(stream, data);
            }
            stream.Position = 0;
            header.WriteTo(stream);
            if (data != null)
            {
                stream.Write(data, 0, data.Length);
            }
            dataStart = newDataStart;
            if (stream.Length != total)
            {
                stream.SetLength(total);
            }
            stream.Flush();
        }

        /// <summary>
        /// Writes the header and chunks to the stream, when it can be written.
        /// </summary>
        public override void Flush()
        {
            if (stream != null && stream.CanWrite)
            {
                WriteHeader();
            }
        }

        public override void Close()
        {
            if (stream != null)
            {
                Flush();
                stream.Close();
                stream = null;
            }
            base.Close();
        }

        /// <summary>
        /// Reads count samples of one channel, from the current position, as integers.
        /// </summary>
        public int[] ReadInts(int count, int channel)
        {
            return ReadSamples(count, 1, channel);
        }

        /// <summary>
        /// Reads count samples of the first channel from the current position and keeps one in
        /// every skip of them.
        /// </summary>
        public int[] ReadIntsQuick(int count, int skip)
        {
            return ReadSamples(count, Math.Max(1, skip), 0);
        }

        private int[] ReadSamples(int count, int skip, int channel)
        {
            int bytesPerSample = BytesPerSample;
            int frame = bytesPerSample * Math.Max(1, ChannelCount);
            long available = (Length - Position) / frame;
            count = (int)Math.Min(count, available);
            byte[] raw = new byte[count * frame];
            count = Read(raw, 0, raw.Length) / frame;
            int[] result = new int[(count + skip - 1) / skip];
            for (int i = 0; i < result.Length; i++)
            {
                int offset = i * skip * frame + channel * bytesPerSample;
                switch (bytesPerSample)
                {
                    case 1:
                        result[i] = raw[offset] - 128;
                        break;
                    case 2:
                        result[i] = BitConverter.ToInt16(raw, offset);
                        break;
                    case 3:
                        result[i] = (raw[offset] | (raw[offset + 1] << 8) | ((sbyte)raw[offset + 2] << 16));
                        break;
                    default:
                        result[i] = BitConverter.ToInt32(raw, offset);
                        break;
                }
            }
            return result;
        }

        public override bool CanRead
        {
            get { return stream != null && stream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return stream != null && stream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return stream != null && stream.CanWrite; }
        }

        /// <summary>
        /// Length of the data chunk's body.
        /// </summary>
        public override long Length
        {
            get { return dataLength; }
        }

        public override long Position
        {
            get { return position; }
            set { position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            long left = dataLength - position;
            if (left <= 0)
            {
                return 0;
            }
            if (stream.CanSeek)
            {
                stream.Position = dataStart + position;
            }
            int read = stream.Read(buffer, offset, (int)Math.Min(count, left));
            position += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (dataStart == 0)
            {
                WriteHeader();
            }
            stream.Position = dataStart + position;
            stream.Write(buffer, offset, count);
            position += count;
            if (position > dataLength)
            {
                dataLength = position;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                    position = offset;
                    break;
                case SeekOrigin.Current:
                    position += offset;
                    break;
                default:
                    position = dataLength + offset;
                    break;
            }
            return position;
        }

        /// <summary>
        /// Sets the data length; the file grows or shrinks with it.
        /// </summary>
        public override void SetLength(long value)
        {
            if (dataStart == 0)
            {
                WriteHeader();
            }
            dataLength = value;
            stream.SetLength(dataStart + value);
        }

        protected static ChunkHeader ReadChunkHeader(BinaryReader reader)
        {
            ChunkHeader header = new ChunkHeader();
            header.chunkName = ReadName(reader);
            header.chunkSize = reader.ReadUInt32();
            return header;
        }

        protected static string ReadName(BinaryReader reader)
        {
            byte[] name = reader.ReadBytes(4);
            if (name.Length < 4)
            {
                throw new EndOfStreamException();
            }
            return Encoding.ASCII.GetString(name);
        }

        protected static void WriteChunkHeader(BinaryWriter writer, string name, uint size)
        {
            if (name.Length != 4)
            {
                throw new ArgumentException("chunk name must be four characters: '" + name + "'");
            }
            writer.Write(Encoding.ASCII.GetBytes(name));
            writer.Write(size);
        }

        protected void WritePadding(BinaryWriter writer, long length)
        {
            for (long i = length; i < Pad(length); i++)
            {
                writer.Write((byte)0);
            }
        }

        /// <summary>
        /// A chunk with an odd length is followed by one pad byte, as in any RIFF file.
        /// </summary>
        protected static long Pad(long length)
        {
            return length + (length & 1);
        }

        private static void ReadFully(System.IO.Stream source, byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int read = source.Read(buffer, done, buffer.Length - done);
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                done += read;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && stream != null)
            {
                Close();
            }
            base.Dispose(disposing);
        }
    }
}
