using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using LanleLia.Audio;
using LanleLia.Goldfish.Stream;
using Xunit;

namespace LanleLia.Tests
{
    /// <summary>
    /// The instrument's chunked files: the "SET " settings file read, changed and written back
    /// through SettingsStream, and the level files CR100 reads after a download.
    /// </summary>
    public class StreamTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "StreamTests-" + Guid.NewGuid().ToString("N"));

        public StreamTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // ---- settings file ------------------------------------------------------------------

        [Fact]
        public void SettingsFile_ChangedChunkIsWrittenBackWithNewChecksum()
        {
            string file = WriteSettingsFile(StandardSettings());

            using (SettingsStream settings = new SettingsStream(file, FileAccess.ReadWrite))
            {
                GuiFChunk gui = (GuiFChunk)settings.Chunks["gui"];
                Assert.Equal(LanleLia.Goldfish.Stream.Language.English, gui.language);
                Assert.Equal("CR:171A", ((SysAChunk)settings.Chunks["sys"]).typeName);
                Assert.Equal("12345", settings.Instrument.serial);
                Assert.Equal(new Version(2, 4, 1), settings.Instrument.FirmwareVersion);
                gui.language = LanleLia.Goldfish.Stream.Language.German;
                gui.screenDimTime = 600;
                settings.Chunks["gui"] = gui;
            }

            byte[] written = File.ReadAllBytes(file);
            Assert.Equal(Checksum(written), BitConverter.ToUInt32(written, written.Length - 4));
            using (SettingsStream settings = new SettingsStream(file, FileAccess.Read))
            {
                GuiFChunk gui = (GuiFChunk)settings.Chunks["gui"];
                Assert.Equal(LanleLia.Goldfish.Stream.Language.German, gui.language);
                Assert.Equal(600, gui.screenDimTime);
                Assert.True(gui.DisplayModeUI);
                CapAChunk cap = (CapAChunk)settings.Chunks["cap"];
                Assert.Equal(0x1122334455667788UL, cap.hash);
                Assert.Equal(CapBasicModes.Audio | CapBasicModes.Storage, cap.basic);
                Assert.Equal("12345", ((IdDChunk)settings.Instrument).serial);
            }
        }

        [Fact]
        public void SettingsFile_BadOrMissingChecksumIsRejected()
        {
            byte[] good = BuildSettingsFile(StandardSettings(), true);
            byte[] bad = (byte[])good.Clone();
            bad[30] ^= 0x01;
            IOException wrong = Assert.Throws<IOException>(() => new SettingsStream(new MemoryStream(bad)));
            Assert.Equal("checksum invalid", wrong.Message);

            byte[] none = BuildSettingsFile(StandardSettings(), false);
            IOException missing = Assert.Throws<IOException>(() => new SettingsStream(new MemoryStream(none)));
            Assert.Equal("checksum invalid, not found", missing.Message);
        }

        [Fact]
        public void SettingsFile_UnknownChunkIsKeptAndWrittenBackUnchanged()
        {
            List<KeyValuePair<string, byte[]>> chunks = StandardSettings();
            byte[] unknown = new byte[] { 9, 8, 7, 6, 5 };
            chunks.Insert(1, new KeyValuePair<string, byte[]>("xyzw", unknown));
            string file = WriteSettingsFile(chunks);

            using (SettingsStream settings = new SettingsStream(file, FileAccess.ReadWrite))
            {
                Assert.Equal(unknown, (byte[])settings.Chunks["xyzw"]);
                ClkAChunk clk = (ClkAChunk)settings.Chunks["clk"];
                clk.CurrentTime = new DateTime(2020, 5, 6, 7, 8, 9);
                settings.Chunks["clk"] = clk;
            }

            using (SettingsStream settings = new SettingsStream(file, FileAccess.Read))
            {
                Assert.Equal(unknown, (byte[])settings.Chunks["xyzw"]);
                Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), ((ClkAChunk)settings.Chunks["clk"]).CurrentTime);
            }
        }

        [Fact]
        public void Command_IsAnsweredByTheInstrument()
        {
            string file = WriteSettingsFile(StandardSettings());
            uint instruction = (uint)SettingsStream.HostState.IsCardConnected;
            // The instrument's side: once the instruction is in the file, it clears it and leaves
            // its answer in state.
            int clockYear = 0;
            Thread instrument = new Thread(() =>
            {
                for (int i = 0; i < 100; i++)
                {
                    Thread.Sleep(50);
                    try
                    {
                        using (SettingsStream settings = new SettingsStream(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        {
                            if (((CmdAChunk)settings.Chunks["cmd"]).instruction != instruction)
                            {
                                continue;
                            }
                        }
                        using (SettingsStream settings = new SettingsStream(new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)))
                        {
                            clockYear = ((ClkAChunk)settings.Chunks["clk"]).CurrentTime.Year;
                            CmdAChunk cmd = (CmdAChunk)settings.Chunks["cmd"];
                            cmd.instruction = 0;
                            cmd.state = 100004;
                            return;
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            });
            instrument.Start();

            uint state = SettingsStream.CommandResponse(file, instruction);

            instrument.Join();
            Assert.Equal(100004u, state);
            Assert.Equal(1970, clockYear);
        }

        [Fact]
        public void ConvertSettings_CopiesCurrentSettingsButRefusesToResignCapabilities()
        {
            string source = WriteSettingsFile(StandardSettings());
            string dest = WriteSettingsFile(StandardSettings());
            using (SettingsStream s = new SettingsStream(source, FileAccess.ReadWrite))
            {
                ((UsrEChunk)s.Chunks["usr"]).preTriggerBufferSize = 7;
            }

            using (SettingsStream s = new SettingsStream(source, FileAccess.Read))
            using (SettingsStream d = new SettingsStream(dest, FileAccess.ReadWrite))
            {
                SettingsStream.ConvertSettings(s, d, new Version(2, 4));
            }
            using (SettingsStream d = new SettingsStream(dest, FileAccess.Read))
            {
                Assert.Equal(7, ((UsrEChunk)d.Chunks["usr"]).preTriggerBufferSize);
            }

            // Firmware before 2.4 widens the capabilities, which needs a new signature.
            using (SettingsStream s = new SettingsStream(source, FileAccess.Read))
            using (SettingsStream d = new SettingsStream(new MemoryStream(File.ReadAllBytes(dest))))
            {
                InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => SettingsStream.ConvertSettings(s, d, new Version(2, 3)));
                Assert.Contains("licens", refused.Message);
            }
        }

        // ---- level files ----------------------------------------------------------------------

        [Fact]
        public void SPLStream_RevCReadsLevelsMarkersAndLength()
        {
            byte[] file = BuildLevelFile("SPL ", 3, 7, new uint[] { 5, 1600000000, 2 },
                Record(new float[] { 70, 71, 72, 73, 74, 75 }, (uint)(FileReadingFlag.OverloadMark | FileReadingFlag.UserInputMark2)),
                Record(new float[] { 60, 61, 62, 63, 64, 65 }, 0));

            Assert.Equal(file.Length, GFWaveStream.GetLength<SPLStream>(new MemoryStream(file, 0, 64)));
            SPLStream spl = new SPLStream(new MemoryStream(file, false));
            Assert.True(spl.RevC);
            Assert.Equal(100f, spl.StorageInterval);
            Assert.Equal(5u, spl.Sequence.sequenceNumber);
            Assert.Equal(new DateTime(2020, 9, 13, 12, 26, 40), spl.Sequence.StartTime);
            List<float> lcf = new List<float>(), laf = new List<float>(), lcs = new List<float>(), las = new List<float>(),
                        lci = new List<float>(), lai = new List<float>();
            List<uint> markers = new List<uint>();
            spl.ReadLevelsC(ref lcf, ref laf, ref lcs, ref las, ref lci, ref lai, ref markers);
            Assert.Equal(new float[] { 70, 60 }, lcf.ToArray());
            Assert.Equal(new float[] { 75, 65 }, lai.ToArray());
            Assert.True(GFWaveStream.CheckFlag((FileReadingFlag)markers[0], FileReadingFlag.UserInputMark2));
            Assert.False(GFWaveStream.CheckFlag((FileReadingFlag)markers[1], FileReadingFlag.OverloadMark));
            Assert.Throws<IOException>(() => new LEQStream(new MemoryStream(file, false)));
        }

        [Fact]
        public void LEQPeakLEQAndPeakStreams_ReadOneListPerValue()
        {
            LEQPeakStream leqPeak = new LEQPeakStream(new MemoryStream(BuildLevelFile("LQPK", 2, 6, null,
                Record(new float[] { 1, 2, 3, 4, 5, 6 }, null), Record(new float[] { 11, 12, 13, 14, 15, 16 }, null))));
            Assert.False(leqPeak.RevC);
            List<float>[] six = Lists(6);
            leqPeak.ReadLevels(ref six[0], ref six[1], ref six[2], ref six[3], ref six[4], ref six[5]);
            Assert.Equal(new float[] { 6, 16 }, six[5].ToArray());

            LEQStream leq = new LEQStream(new MemoryStream(BuildLevelFile("LEQ ", 1, 4, null, Record(new float[] { 50, 51, 52, 53 }, null))));
            List<float>[] four = Lists(4);
            leq.ReadLevels(ref four[0], ref four[1], ref four[2], ref four[3]);
            Assert.Equal(new float[] { 53 }, four[3].ToArray());

            PeakStream peak = new PeakStream(new MemoryStream(BuildLevelFile("PEAK", 1, 2, null, Record(new float[] { 120, 125 }, null))));
            List<float>[] two = Lists(2);
            peak.ReadLevels(ref two[0], ref two[1]);
            Assert.Equal(new float[] { 120 }, two[0].ToArray());
            Assert.Equal(new float[] { 125 }, two[1].ToArray());
        }

        [Fact]
        public void OctaveStream_SplitsOctaveAndThirdOctaveBands()
        {
            float[] sample = new float[46];
            for (int i = 0; i < sample.Length; i++)
            {
                sample[i] = 20 + i;
            }
            OctaveStream octave = new OctaveStream(new MemoryStream(BuildLevelFile("OCT ", 4, 46, null, Record(sample, null), Record(sample, null))));
            Assert.True(octave.HasThirdOctaveTimeHistory);
            Assert.True(octave.RevDE);
            byte[] octaves = octave.ReadData();
            byte[] thirds = octave.ReadThirdData();
            Assert.Equal(2 * 10 * 4, octaves.Length);
            Assert.Equal(29f, BitConverter.ToSingle(octaves, 9 * 4));
            Assert.Equal(30f, BitConverter.ToSingle(thirds, 0));
            Assert.Equal(30f, BitConverter.ToSingle(thirds, 36 * 4));

            // A stored history: two samples of ten bands, hundredths of a dB plus 50.
            byte[] stored = new byte[2 * 10 * 2];
            BitConverter.GetBytes((ushort)((63.25 + 50) * 100)).CopyTo(stored, 3 * 2);
            BitConverter.GetBytes((ushort)((-12.5 + 50) * 100)).CopyTo(stored, (10 + 3) * 2);
            Assert.Equal(new float[] { 63.25f, -12.5f }, OctaveStream.ReadLevels(3, stored, "octave;ushort[+50*100];NoOL", false));
        }

        [Fact]
        public void OverviewStream_RestoredHeaderGivesSettingsAndRecordsInOrder()
        {
            CalAChunk cal = new CalAChunk();
            cal.expectedCalLevel = 94;
            SeqCChunk seq = new SeqCChunk();
            seq.sequenceNumber = 12;
            seq.duration = 60;
            seq.MeasurementNumber = 3;
            SpOAChunk spo = new SpOAChunk();
            spo.lAFMax = 88.5f;
            byte[] settingsBlock = Chunk("ovsa", Chunk("cala", WaveStream.StructToBytes(cal)));
            byte[] record = Chunk("ovra", Concat(Chunk("seqc", WaveStream.StructToBytes(seq)), Chunk("spoa", WaveStream.StructToBytes(spo))));
            byte[] body = Concat(Encoding.ASCII.GetBytes("OVER"), settingsBlock, record, Take(Chunk("ovra", new byte[40]), 20));
            string path = Path.Combine(folder, "overview_busy.dat");
            // The instrument had not yet written the size back when the file was copied.
            File.WriteAllBytes(path, Concat(Encoding.ASCII.GetBytes("RIFF"), BitConverter.GetBytes(0u), body));

            OverviewStream.RestoreHeader(path);

            OverviewStream overview = new OverviewStream(path, FileAccess.Read);
            overview.Close();
            List<object> content = overview.Content;
            Assert.Equal(2, content.Count);
            Assert.Equal(94f, ((CalAChunk)((OvsAChunk)content[0]).Chunks["cal"]).expectedCalLevel);
            OvrAChunk ovr = (OvrAChunk)content[1];
            Assert.Equal(12u, ovr.Sequence.sequenceNumber);
            Assert.Equal(3, ((SeqCChunk)(object)ovr.Sequence).MeasurementNumber);
            Assert.Equal(88.5f, ((SpOAChunk)ovr.Chunks["spo"]).lAFMax);
        }

        // ---- helpers --------------------------------------------------------------------------

        internal static List<KeyValuePair<string, byte[]>> StandardSettings()
        {
            GuiFChunk gui = new GuiFChunk();
            gui.language = LanleLia.Goldfish.Stream.Language.English;
            gui.screenDimTime = 300;
            gui.DisplayModeUI = true;
            CapAChunk cap = new CapAChunk();
            cap.basic = CapBasicModes.Audio | CapBasicModes.Storage;
            cap.hash = 0x1122334455667788UL;
            SysDChunk sys = new SysDChunk();
            sys.typeName = "CR:171A";
            IdDChunk id = new IdDChunk();
            id.serial = "12345";
            id.FirmwareVersion = new Version(2, 4, 1);
            UsrEChunk usr = new UsrEChunk();
            ClkAChunk clk = new ClkAChunk();
            clk.CurrentTime = new DateTime(2019, 1, 2, 3, 4, 5);
            return new List<KeyValuePair<string, byte[]>>
            {
                new KeyValuePair<string, byte[]>("guif", WaveStream.StructToBytes(gui)),
                new KeyValuePair<string, byte[]>("capa", WaveStream.StructToBytes(cap)),
                new KeyValuePair<string, byte[]>("sysd", WaveStream.StructToBytes(sys)),
                new KeyValuePair<string, byte[]>("id d", WaveStream.StructToBytes(id)),
                new KeyValuePair<string, byte[]>("usre", WaveStream.StructToBytes(usr)),
                new KeyValuePair<string, byte[]>("clka", WaveStream.StructToBytes(clk)),
                new KeyValuePair<string, byte[]>("cmda", WaveStream.StructToBytes(new CmdAChunk()))
            };
        }

        private string WriteSettingsFile(List<KeyValuePair<string, byte[]>> chunks)
        {
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".set");
            File.WriteAllBytes(path, BuildSettingsFile(chunks, true));
            return path;
        }

        /// <summary>
        /// A "SET " file as the instrument writes it, ending in the "chka" chunk whose value is
        /// the sum of every 32-bit word before it.
        /// </summary>
        internal static byte[] BuildSettingsFile(List<KeyValuePair<string, byte[]>> chunks, bool withChecksum)
        {
            List<byte[]> parts = new List<byte[]>();
            parts.Add(Encoding.ASCII.GetBytes("SET "));
            foreach (KeyValuePair<string, byte[]> chunk in chunks)
            {
                parts.Add(Chunk(chunk.Key, chunk.Value));
            }
            if (withChecksum)
            {
                parts.Add(Chunk("chka", new byte[4]));
            }
            byte[] body = Concat(parts.ToArray());
            byte[] file = Concat(Encoding.ASCII.GetBytes("RIFF"), BitConverter.GetBytes((uint)body.Length), body);
            if (withChecksum)
            {
                BitConverter.GetBytes(Checksum(file)).CopyTo(file, file.Length - 4);
            }
            return file;
        }

        private static uint Checksum(byte[] file)
        {
            uint sum = 0;
            for (int i = 0; i + 8 <= file.Length; i += 4)
            {
                sum += BitConverter.ToUInt32(file, i);
            }
            return sum;
        }

        /// <summary>
        /// A level file: format tag = layout revision, channels = values per sample, a 100 ms
        /// "reca" chunk, an optional "seqa" chunk (number, start, duration) and the samples.
        /// </summary>
        private static byte[] BuildLevelFile(string form, ushort revision, ushort values, uint[] sequence, params byte[][] records)
        {
            WaveStream.FormatChunk format = new WaveStream.FormatChunk();
            format.formatTag = revision;
            format.channels = values;
            format.bitsPerSample = 32;
            RecAChunk rec = new RecAChunk();
            rec.StorageInterval = 100;
            List<byte[]> parts = new List<byte[]>();
            parts.Add(Encoding.ASCII.GetBytes(form));
            parts.Add(Chunk("fmt ", WaveStream.StructToBytes(format)));
            parts.Add(Chunk("reca", WaveStream.StructToBytes(rec)));
            if (sequence != null)
            {
                SeqAChunk seq = new SeqAChunk();
                seq.sequenceNumber = sequence[0];
                seq.startTime = sequence[1];
                seq.duration = sequence[2];
                parts.Add(Chunk("seqa", WaveStream.StructToBytes(seq)));
            }
            parts.Add(Chunk("data", Concat(records)));
            byte[] body = Concat(parts.ToArray());
            return Concat(Encoding.ASCII.GetBytes("RIFF"), BitConverter.GetBytes((uint)body.Length), body);
        }

        internal static byte[] Record(float[] values, uint? flags)
        {
            List<byte> record = new List<byte>();
            foreach (float value in values)
            {
                record.AddRange(BitConverter.GetBytes(value));
            }
            if (flags.HasValue)
            {
                record.AddRange(BitConverter.GetBytes(flags.Value));
            }
            return record.ToArray();
        }

        private static List<float>[] Lists(int count)
        {
            List<float>[] lists = new List<float>[count];
            for (int i = 0; i < count; i++)
            {
                lists[i] = new List<float>();
            }
            return lists;
        }

        internal static byte[] Chunk(string name, byte[] body)
        {
            byte[] padded = new byte[body.Length + (body.Length & 1)];
            body.CopyTo(padded, 0);
            return Concat(Encoding.ASCII.GetBytes(name), BitConverter.GetBytes((uint)body.Length), padded);
        }

        private static byte[] Take(byte[] bytes, int count)
        {
            byte[] part = new byte[count];
            Array.Copy(bytes, part, count);
            return part;
        }

        internal static byte[] Concat(params byte[][] parts)
        {
            MemoryStream all = new MemoryStream();
            foreach (byte[] part in parts)
            {
                all.Write(part, 0, part.Length);
            }
            return all.ToArray();
        }
    }
}
