/*
 * Runs SettingsStream against RIFF "SET " settings files built from the simulated meter's bytes,
 * each written to a fresh file in a per-instance temporary folder that Dispose removes. The first
 * test edits chunks inside a using block and relies on disposal to write them back with a
 * recomputed trailing checksum, then reopens the file to check the edit and the kept unknown
 * chunk, and that a flipped bit is rejected. The second runs a thread that plays the instrument,
 * polling the file, while CommandResponse waits for its answer. The third copies settings between
 * files with ConvertSettings, which is accepted for firmware 2.4 and refused for 2.3.
 */
using System;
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
        /// <summary>
        /// xUnit makes a new instance for each test, so the Guid gives every test its own folder
        /// and no file is shared between tests.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "StreamTests-" + Guid.NewGuid().ToString("N"));

        public StreamTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Recursive, so every settings file a test wrote goes with the folder.
            Directory.Delete(folder, true);
        }

        // ---- settings file ------------------------------------------------------------------

        [Fact]
        public void SettingsFile_ChangedChunkIsWrittenBackWithNewChecksumAndUnknownChunksKept()
        {
            byte[] unknown = new byte[] { 9, 8, 7, 6, 5 };
            // Five bytes of data in a chunk id SettingsStream does not know, placed ahead of the
            // meter's own chunks.
            string file = WriteSettingsFile(WithUnknownChunk(unknown));

            using (SettingsStream settings = new SettingsStream(file, FileAccess.ReadWrite))
            {
                GuiFChunk gui = (GuiFChunk)settings.Chunks["gui"];
                Assert.Equal(LanleLia.Goldfish.Stream.Language.English, gui.language);
                Assert.Equal("CR:171A", ((SysAChunk)settings.Chunks["sys"]).typeName);
                Assert.Equal("54321", settings.Instrument.serial);
                Assert.Equal(new Version(2, 4, 1), settings.Instrument.FirmwareVersion);
                gui.language = LanleLia.Goldfish.Stream.Language.German;
                gui.screenDimTime = 600;
                settings.Chunks["gui"] = gui;
            }

            byte[] written = File.ReadAllBytes(file);
            // The stored value is the sum of every 32-bit word except the last, so this shows the
            // checksum was recomputed after the change.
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
                Assert.Equal("54321", ((IdDChunk)settings.Instrument).serial);
                // The unknown chunk comes back as its raw bytes, so it survived the rewrite
                // unchanged.
                Assert.Equal(unknown, (byte[])settings.Chunks["xyzw"]);
            }

            // Flipping one bit changes the word sum, so the stored checksum no longer matches and
            // construction fails.
            written[20] ^= 0x01;
            Assert.Equal("checksum invalid", Assert.Throws<IOException>(() => new SettingsStream(new MemoryStream(written))).Message);
        }

        [Fact]
        public void Command_IsAnsweredByTheInstrument()
        {
            string file = WriteSettingsFile(new Meter().Settings);
            uint instruction = (uint)SettingsStream.HostState.IsCardConnected;
            // The instrument's side: once the instruction is in the file, it clears it and leaves
            // its answer in state.
            int clockYear = 0;
            Thread instrument = new Thread(() =>
            {
                // 100 polls of 50 ms give the instrument side about five seconds to see the
                // instruction.
                for (int i = 0; i < 100; i++)
                {
                    Thread.Sleep(50);
                    // An IOException, for instance while reading a file that is being rewritten,
                    // is ignored and the poll tries again.
                    try
                    {
                        // FileShare.ReadWrite lets this thread open the file while CommandResponse
                        // may also have it open.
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
                            // Returning inside the using still disposes the stream, which writes
                            // the cleared instruction and the state back to the file.
                            return;
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            });
            instrument.Start();

            // Blocks until the thread's answer is in the file, then gives the state that was left
            // there.
            uint state = SettingsStream.CommandResponse(file, instruction);

            instrument.Join();
            Assert.Equal(100004u, state);
            Assert.Equal(1970, clockYear);
        }

        [Fact]
        public void ConvertSettings_CopiesCurrentSettingsButRefusesToResignCapabilities()
        {
            string source = WriteSettingsFile(new Meter().Settings);
            string dest = WriteSettingsFile(new Meter().Settings);
            using (SettingsStream s = new SettingsStream(source, FileAccess.ReadWrite))
            {
                ((UsrEChunk)s.Chunks["usr"]).preTriggerBufferSize = 7;
            }

            using (SettingsStream s = new SettingsStream(source, FileAccess.Read))
            using (SettingsStream d = new SettingsStream(dest, FileAccess.ReadWrite))
            {
                // The destination is written when its using block ends, so the next block sees the
                // copied value.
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
                // The destination is only a memory copy here, so the refused conversion leaves the
                // file on disk as it was.
                InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => SettingsStream.ConvertSettings(s, d, new Version(2, 3)));
                Assert.Contains("licens", refused.Message);
            }
        }

        // ---- helpers --------------------------------------------------------------------------

        private string WriteSettingsFile(byte[] settings)
        {
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".set");
            File.WriteAllBytes(path, settings);
            return path;
        }

        /// <summary>
        /// The meter's "SET " file with an unknown chunk before its own, ending as the instrument
        /// writes it in the "chka" chunk whose value is the sum of every 32-bit word before it.
        /// </summary>
        private static byte[] WithUnknownChunk(byte[] unknown)
        {
            // The meter's chunks lie between "RIFF", the size and "SET " and its "chka" chunk.
            byte[] standard = new Meter().Settings;
            // 24 bytes are left out: 12 for "RIFF", the size and "SET ", and 12 for the trailing
            // "chka" chunk (id, size and four-byte value).
            byte[] chunks = new byte[standard.Length - 24];
            Array.Copy(standard, 12, chunks, 0, chunks.Length);
            byte[] body = Meter.Concat(Encoding.ASCII.GetBytes("SET "), Meter.Chunk("xyzw", unknown), chunks, Meter.Chunk("chka", new byte[4]));
            // The RIFF size counts everything after the size field, "SET " included.
            byte[] file = Meter.Concat(Encoding.ASCII.GetBytes("RIFF"), BitConverter.GetBytes((uint)body.Length), body);
            // Checksum skips the final word, so it can be taken while the chka value is still zero
            // and then written into those last four bytes.
            BitConverter.GetBytes(Checksum(file)).CopyTo(file, file.Length - 4);
            return file;
        }

        private static uint Checksum(byte[] file)
        {
            uint sum = 0;
            // With i + 8 <= length the last word is never added, since it holds the checksum
            // itself. For a 12-byte file, only the words at 0 and 4 are summed.
            for (int i = 0; i + 8 <= file.Length; i += 4)
            {
                sum += BitConverter.ToUInt32(file, i);
            }
            return sum;
        }
    }
}
