/*
 * Reads and writes the instrument's overview file, whose top-level "ovsa" and "ovra" chunks each
 * wrap a run of sub-chunks. On read, ReadChunk turns each into an OvsAChunk or OvrAChunk holding
 * its sub-chunks and stores it in the shared chunks dictionary; all other chunks go to the base
 * reader. On write, WriteChunk serialises the sub-chunks through the base writer into a buffer and
 * writes that buffer as one chunk under the outer name. RestoreHeader works on a path by itself,
 * with no instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// The instrument's overview file ("OVER"): settings blocks (OvsAChunk) and measurement
    /// records (OvrAChunk) in the order they were written, each holding its own chunks.
    /// </summary>
    public class OverviewStream : GFWaveStream
    {
        public OverviewStream()
        {
        }

        public OverviewStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        public OverviewStream(System.IO.Stream stream) : base(stream)
        {
        }

        protected override string ExpectedFileFormat
        {
            get { return "OVER"; }
        }

        /// <summary>
        /// Tells the base stream that this format has no data chunk.
        /// </summary>
        protected override bool UsesDataChunk
        {
            get { return false; }
        }

        /// <summary>
        /// The settings blocks and records in file order; stays readable after Close.
        /// </summary>
        public List<object> Content
        {
            get
            {
                List<object> content = new List<object>();
                foreach (object chunk in chunks.Values)
                {
                    // Leaves out every other chunk type the base reader stored.
                    if (chunk is OvsAChunk || chunk is OvrAChunk)
                    {
                        content.Add(chunk);
                    }
                }
                return content;
            }
        }

        /// <summary>
        /// Blocks are kept under their position in the file ("ovs 0", "ovr 1", ...).
        /// </summary>
        protected override bool ReadChunk(BinaryReader reader, ChunkHeader chunkHeader)
        {
            if (chunkHeader.chunkName == "ovsa")
            {
                OvsAChunk settings = new OvsAChunk();
                settings.Chunks = ReadSubChunks(reader, chunkHeader.chunkSize);
                // The key uses the count before adding and counts every stored chunk, so with two
                // chunks already present this one becomes "ovs 2".
                chunks.Add("ovs " + chunks.Count, settings);
                return false;
            }
            if (chunkHeader.chunkName == "ovra")
            {
                OvrAChunk record = new OvrAChunk();
                record.Chunks = ReadSubChunks(reader, chunkHeader.chunkSize);
                chunks.Add("ovr " + chunks.Count, record);
                return false;
            }
            return base.ReadChunk(reader, chunkHeader);
        }

        protected override void WriteChunk(BinaryWriter writer, KeyValuePair<string, object> chunk)
        {
            Dictionary<string, object> inner = null;
            string name = null;
            if (chunk.Value is OvsAChunk)
            {
                inner = ((OvsAChunk)chunk.Value).Chunks;
                name = "ovsa";
            }
            else if (chunk.Value is OvrAChunk)
            {
                inner = ((OvrAChunk)chunk.Value).Chunks;
                name = "ovra";
            }
            if (inner == null)
            {
                base.WriteChunk(writer, chunk);
                return;
            }
            // The body is built in memory so it can go to the base writer as one byte array; each
            // sub-chunk gets its own header there.
            MemoryStream body = new MemoryStream();
            BinaryWriter bodyWriter = new BinaryWriter(body, Encoding.ASCII);
            foreach (KeyValuePair<string, object> subChunk in inner)
            {
                base.WriteChunk(bodyWriter, subChunk);
            }
            bodyWriter.Flush();
            // Reading this chunk back through ReadChunk yields the same sub-chunks.
            base.WriteChunk(writer, new KeyValuePair<string, object>(name, body.ToArray()));
        }

        /// <summary>
        /// Mends the header of an overview file the instrument was still writing: the file is
        /// cut after its last whole chunk and the RIFF size set to match.
        /// </summary>
        public static void RestoreHeader(string path)
        {
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
            {
                BinaryReader reader = new BinaryReader(file);
                // Twelve bytes is the RIFF header: tag, size and form type.
                if (file.Length < 12)
                {
                    throw new IOException("not an overview file: " + path);
                }
                file.Position = 12;
                long end = 12;
                // Each chunk header is 8 bytes, a name then a size. If Pad rounds a size of 5 to
                // 6, a chunk at 12 ends at 26.
                while (end + 8 <= file.Length)
                {
                    file.Position = end + 4;
                    long next = end + 8 + Pad(reader.ReadUInt32());
                    // A chunk whose body runs past the end of the file is treated as cut off, and
                    // the walk stops before it.
                    if (next > file.Length)
                    {
                        break;
                    }
                    end = next;
                }
                file.SetLength(end);
                file.Position = 4;
                // The size field leaves out the 8-byte tag and size, so an end of 26 stores 18.
                new BinaryWriter(file).Write((uint)(end - 8));
            }
        }
    }
}
