using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using LanleLia.Audio;
using LanleLia.Goldfish.Stream;
using DeviceSimulator;
using Xunit;

namespace LanleLia.Tests
{
    /// <summary>
    /// The instrument's "SET " settings file read, changed and written back through SettingsStream.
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
        public void SettingsFile_ChangedChunkIsWrittenBackWithNewChecksumAndUnknownChunksKept()
        {
            List<KeyValuePair<string, byte[]>> chunks = StandardSettings();
            byte[] unknown = new byte[] { 9, 8, 7, 6, 5 };
            chunks.Insert(1, new KeyValuePair<string, byte[]>("xyzw", unknown));
            string file = WriteSettingsFile(chunks);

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
                Assert.Equal(unknown, (byte[])settings.Chunks["xyzw"]);
            }

            written[30] ^= 0x01;
            Assert.Equal("checksum invalid", Assert.Throws<IOException>(() => new SettingsStream(new MemoryStream(written))).Message);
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

        // ---- helpers --------------------------------------------------------------------------

        private static List<KeyValuePair<string, byte[]>> StandardSettings()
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
            File.WriteAllBytes(path, BuildSettingsFile(chunks));
            return path;
        }

        /// <summary>
        /// A "SET " file as the instrument writes it, ending in the "chka" chunk whose value is
        /// the sum of every 32-bit word before it.
        /// </summary>
        private static byte[] BuildSettingsFile(List<KeyValuePair<string, byte[]>> chunks)
        {
            List<byte[]> parts = new List<byte[]>();
            parts.Add(Encoding.ASCII.GetBytes("SET "));
            foreach (KeyValuePair<string, byte[]> chunk in chunks)
            {
                parts.Add(Meter.Chunk(chunk.Key, chunk.Value));
            }
            parts.Add(Meter.Chunk("chka", new byte[4]));
            byte[] body = Meter.Concat(parts.ToArray());
            byte[] file = Meter.Concat(Encoding.ASCII.GetBytes("RIFF"), BitConverter.GetBytes((uint)body.Length), body);
            BitConverter.GetBytes(Checksum(file)).CopyTo(file, file.Length - 4);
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
    }
}
