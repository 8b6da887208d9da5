using System;
using System.Collections.Generic;
using System.IO;
using LanleLia.Audio;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// A file written by the instrument: a RIFF file whose chunks are the instrument's own typed
    /// records. A chunk's name on disk is a three-character id and a version letter ("seqc",
    /// "id b", "ln2a"); all versions of one record are kept under the same key ("seq", "id",
    /// "ln2") and each later version derives from the earlier one, so callers test the type they
    /// got. Audio files are WAVE files with such chunks beside "fmt " and "data".
    /// </summary>
    public class GFWaveStream : WaveStream
    {
        public delegate void ProgressDelegate(int progress);

        /// <summary>
        /// Times in the instrument's files are whole seconds since 1970-01-01.
        /// </summary>
        internal static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// Chunks every instrument file may hold: name on disk, key, type.
        /// </summary>
        private static readonly object[,] KnownChunks = new object[,]
        {
            { "id a", "id", typeof(IdAChunk) }, { "id b", "id", typeof(IdBChunk) },
            { "id c", "id", typeof(IdCChunk) }, { "id d", "id", typeof(IdDChunk) },
            { "cala", "cal", typeof(CalAChunk) }, { "calb", "cal", typeof(CalBChunk) },
            { "reca", "rec", typeof(RecAChunk) }, { "recb", "rec", typeof(RecBChunk) },
            { "et1a", "et1", typeof(ETAChunk) }, { "et2a", "et2", typeof(ETAChunk) }, { "et3a", "et3", typeof(ETAChunk) },
            { "et4a", "et4", typeof(ETAChunk) }, { "et5a", "et5", typeof(ETAChunk) },
            { "at1a", "at1", typeof(ATAChunk) }, { "at2a", "at2", typeof(ATAChunk) }, { "at3a", "at3", typeof(ATAChunk) },
            { "at4a", "at4", typeof(ATAChunk) }, { "at5a", "at5", typeof(ATAChunk) },
            { "tgra", "tgr", typeof(TgRAChunk) }, { "rula", "rul", typeof(RulAChunk) }, { "posa", "pos", typeof(PosAChunk) },
            { "seqa", "seq", typeof(SeqAChunk) }, { "seqb", "seq", typeof(SeqBChunk) }, { "seqc", "seq", typeof(SeqCChunk) },
            { "taga", "tag", typeof(TagAChunk) },
            { "spoa", "spo", typeof(SpOAChunk) }, { "spob", "spo", typeof(SpOBChunk) },
            { "lnoa", "lno", typeof(LnOAChunk) }, { "lnob", "lno", typeof(LnOBChunk) },
            { "lqoa", "lqo", typeof(LqOAChunk) }, { "lqob", "lqo", typeof(LqOBChunk) }, { "lqoc", "lqo", typeof(LqOCChunk) },
            { "pkoa", "pko", typeof(PkOAChunk) }, { "pkob", "pko", typeof(PkOBChunk) },
            { "ocoa", "oco", typeof(OcOAChunk) }, { "oc3a", "oc3", typeof(Oc3AChunk) },
            { "orda", "ord", typeof(OrdAChunk) }, { "snsa", "sns", typeof(SnsAChunk) },
            { "it2a", "it2", typeof(IntUserA) }, { "it3a", "it3", typeof(IntUserA) },
            { "ln a", "ln ", typeof(LnAChunk) }, { "ln2a", "ln2", typeof(LnAChunk) },
            { "tona", "ton", typeof(TonAChunk) }, { "fata", "fat", typeof(FatAChunk) }
        };

        public GFWaveStream()
        {
        }

        public GFWaveStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        public GFWaveStream(System.IO.Stream stream) : base(stream)
        {
        }

        public static GFWaveStream OpenRead(string fileName)
        {
            return new GFWaveStream(fileName, FileAccess.Read);
        }

        /// <summary>
        /// The sequence chunk: measurement file number, start and duration.
        /// </summary>
        public SeqAChunk Sequence
        {
            get { return Get<SeqAChunk>("seq"); }
        }

        /// <summary>
        /// The calibration in force when the file was written.
        /// </summary>
        public CalAChunk Calibration
        {
            get { return Get<CalAChunk>("cal"); }
        }

        public PosAChunk GPS
        {
            get { return Get<PosAChunk>("pos"); }
        }

        /// <summary>
        /// The instrument's identity chunk.
        /// </summary>
        public IdAChunk Instrument
        {
            get { return Get<IdAChunk>("id"); }
        }

        private T Get<T>(string key) where T : class
        {
            object value;
            return chunks.TryGetValue(key, out value) ? value as T : null;
        }

        internal static uint ToSeconds(DateTime time)
        {
            return (uint)Math.Max(0, Math.Min(uint.MaxValue, (time - Epoch).TotalSeconds));
        }

        public static bool CheckFlag(FileReadingFlag value, FileReadingFlag flag)
        {
            return (value & flag) == flag;
        }

        protected override bool ReadChunk(BinaryReader reader, ChunkHeader chunkHeader)
        {
            for (int i = 0; i < KnownChunks.GetLength(0); i++)
            {
                if ((string)KnownChunks[i, 0] == chunkHeader.chunkName)
                {
                    chunks[(string)KnownChunks[i, 1]] = ReadStruct(reader, (Type)KnownChunks[i, 2], chunkHeader);
                    return false;
                }
            }
            return base.ReadChunk(reader, chunkHeader);
        }

        /// <summary>
        /// Writes a chunk stored under its key ("seq") with the name its type has on disk
        /// ("seqc"); a four-character key not in the table is written under that name.
        /// </summary>
        protected override void WriteChunk(BinaryWriter writer, KeyValuePair<string, object> chunk)
        {
            for (int i = 0; i < KnownChunks.GetLength(0); i++)
            {
                if ((string)KnownChunks[i, 1] == chunk.Key && (Type)KnownChunks[i, 2] == chunk.Value.GetType())
                {
                    base.WriteChunk(writer, new KeyValuePair<string, object>((string)KnownChunks[i, 0], chunk.Value));
                    return;
                }
            }
            base.WriteChunk(writer, chunk);
        }

        /// <summary>
        /// Reads the chunks in the next length bytes into their own dictionary, for chunks that
        /// hold other chunks.
        /// </summary>
        protected Dictionary<string, object> ReadSubChunks(BinaryReader reader, long length)
        {
            Dictionary<string, object> outer = chunks;
            Dictionary<string, object> inner = new Dictionary<string, object>();
            chunks = inner;
            try
            {
                long end = stream.Position + length;
                while (stream.Position + 8 <= end)
                {
                    ChunkHeader header = ReadChunkHeader(reader);
                    long bodyStart = stream.Position;
                    ReadChunk(reader, header);
                    stream.Position = bodyStart + Pad(header.chunkSize);
                }
            }
            finally
            {
                chunks = outer;
            }
            return inner;
        }

        /// <summary>
        /// Layout revision of a level file (1 = A, 2 = B, 3 = C, ...), kept in the format tag of
        /// its "fmt " chunk; the channel count holds the values per sample.
        /// </summary>
        protected int Revision
        {
            get { return FMTChunk.formatTag; }
        }

        /// <summary>
        /// Interval between samples in milliseconds, from the "rec" chunk (0 without one).
        /// </summary>
        public float StorageInterval
        {
            get
            {
                RecAChunk rec = Get<RecAChunk>("rec");
                return rec == null ? 0 : rec.StorageInterval;
            }
        }

        /// <summary>
        /// Reads every sample of the data chunk from the start: one float per list, in list
        /// order, then a uint of FileReadingFlag bits when flags is given. Values are appended.
        /// </summary>
        protected void ReadRecords(List<float>[] lists, List<uint> flags)
        {
            int recordSize = lists.Length * 4 + (flags != null ? 4 : 0);
            byte[] data = new byte[Length - Length % recordSize];
            Position = 0;
            int done = 0;
            int read;
            while (done < data.Length && (read = Read(data, done, data.Length - done)) > 0)
            {
                done += read;
            }
            for (int offset = 0; offset + recordSize <= done; offset += recordSize)
            {
                for (int i = 0; i < lists.Length; i++)
                {
                    lists[i].Add(BitConverter.ToSingle(data, offset + i * 4));
                }
                if (flags != null)
                {
                    flags.Add(BitConverter.ToUInt32(data, offset + lists.Length * 4));
                }
            }
        }

        /// <summary>
        /// Total length of a file of type T, read from the RIFF header at the start of the
        /// stream (the first block of a file still being transferred is enough).
        /// </summary>
        public static long GetLength<T>(System.IO.Stream stream) where T : GFWaveStream, new()
        {
            T file = new T();
            BinaryReader reader = new BinaryReader(stream);
            ChunkHeader header = ReadChunkHeader(reader);
            string format = ReadName(reader);
            if (header.chunkName != "RIFF" || format != file.ExpectedFileFormat)
            {
                throw new IOException("not a " + file.ExpectedFileFormat.Trim() + " file");
            }
            return header.chunkSize + 8L;
        }

        /// <summary>
        /// Joins the audio of several files into one: format and chunks of the first file, data
        /// of all of them in order. Progress reports the number of files joined so far.
        /// </summary>
        public static void Combine(string target, string[] files, ProgressDelegate progress)
        {
            byte[] buffer = new byte[1024 * 1024];
            using (GFWaveStream output = new GFWaveStream())
            {
                output.Open(File.Open(target, FileMode.Create, FileAccess.ReadWrite));
                for (int i = 0; i < files.Length; i++)
                {
                    using (GFWaveStream input = new GFWaveStream(files[i], FileAccess.Read))
                    {
                        if (i == 0)
                        {
                            output.FMTChunk = input.FMTChunk;
                            foreach (KeyValuePair<string, object> chunk in input.Chunks)
                            {
                                output.Chunks[chunk.Key] = chunk.Value;
                            }
                            output.Flush();
                        }
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                        }
                    }
                    if (progress != null)
                    {
                        progress(i + 1);
                    }
                }
            }
        }
    }
}
