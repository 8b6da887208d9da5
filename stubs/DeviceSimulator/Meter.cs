// Stand-in for the CR100 meter, which is not to be had here (see Program.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LanleLia.Audio;
using LanleLia.Goldfish.Stream;

namespace DeviceSimulator
{
    /// <summary>
    /// The CR100 meter: on its drive the settings file, the factory settings and two measurements
    /// (sequences 7 and 8, with their level histories); on its command link the text commands and
    /// the framed transfer of the settings file, the battery reading and the firmware upload.
    /// </summary>
    public sealed class Meter
    {
        public byte[] Settings;
        public string Drive;
        public bool BadChecksum;
        /// <summary>
        /// The battery, in millivolts.
        /// </summary>
        public int Battery = 5400;
        /// <summary>
        /// The clock stands still: it keeps this fixed time until a "CLOCK &lt;time&gt;" command
        /// sets it, and "CLOCK?" returns the stored value as it is, whereas a running meter's clock
        /// moves on between reads.
        /// </summary>
        private DateTime clock = new DateTime(2019, 1, 2, 3, 4, 5);
        private readonly DateTime calibrated = new DateTime(2020, 9, 13, 12, 0, 0);
        private string uploadTarget;
        private int uploadLines;
        private int uploadReceived;
        private uint uploadChecksum;
        private uint uploadSum;

        public Meter()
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
            id.serial = "54321";
            id.boardRevision = "A142J1G";
            id.FirmwareVersion = new Version(2, 4, 1);
            ClkAChunk clk = new ClkAChunk();
            clk.CurrentTime = clock;
            CalBChunk cal = new CalBChunk();
            cal.expectedCalLevel = 94;
            cal.LastUserCalibration = calibrated;
            byte[] chunks = Concat(Chunk("guif", WaveStream.StructToBytes(gui)), Chunk("capa", WaveStream.StructToBytes(cap)),
                Chunk("sysd", WaveStream.StructToBytes(sys)), Chunk("id d", WaveStream.StructToBytes(id)),
                Chunk("usre", WaveStream.StructToBytes(new UsrEChunk())), Chunk("clka", WaveStream.StructToBytes(clk)),
                Chunk("cmda", WaveStream.StructToBytes(new CmdAChunk())), Chunk("calb", WaveStream.StructToBytes(cal)));
            // The settings file fills one whole 2 KiB transfer block: "RIFF", its size, "SET ",
            // the chunks, the padding chunk and the "chka" chunk holding the sum of the words
            // before it.
            byte[] body = Concat(SimulatedDevice.BYTES.GetBytes("SET "), chunks, Chunk("pad ", new byte[2048 - 32 - chunks.Length]), Chunk("chka", new byte[4]));
            Settings = Concat(SimulatedDevice.BYTES.GetBytes("RIFF"), BitConverter.GetBytes((uint)body.Length), body);
            BitConverter.GetBytes(Sum(Settings, 0, Settings.Length - 4)).CopyTo(Settings, Settings.Length - 4);
        }

        /// <summary>
        /// Writes the meter's files into the folder that stands in for its drive.
        /// </summary>
        public void LayOutDrive(string root)
        {
            Drive = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path.Combine(root, "SPL"));
            File.WriteAllBytes(Path.Combine(root, "setting"), Settings);
            File.WriteAllBytes(Path.Combine(root, "factory"), Settings);
            WriteMeasurement(root, 7, 1600000000, 88.5f, 70);
            WriteMeasurement(root, 8, 1600003600, 92.0f, 60);
        }

        /// <summary>
        /// A level file in SPL: format revision C, a 100 ms storage interval, the sequence (2 s
        /// long) and two samples, each six levels rising from the given one and the marker flags
        /// (none).
        /// </summary>
        private void WriteMeasurement(string root, uint sequence, uint start, float lafMax, float level)
        {
            CalAChunk cal = new CalAChunk();
            cal.expectedCalLevel = 94;
            cal.LastUserCalibration = calibrated;
            SpOAChunk spo = new SpOAChunk();
            spo.lAFMax = lafMax;
            SeqAChunk seq = new SeqAChunk();
            seq.sequenceNumber = sequence;
            seq.startTime = start;
            seq.duration = 2;
            WaveStream.FormatChunk format = new WaveStream.FormatChunk();
            format.formatTag = 3;
            format.channels = 7;
            format.bitsPerSample = 32;
            RecAChunk rec = new RecAChunk();
            rec.StorageInterval = 100;
            List<byte> samples = new List<byte>();
            for (int i = 0; i < 14; i++)
            {
                samples.AddRange(BitConverter.GetBytes(i % 7 == 6 ? 0f : level + i));
            }
            byte[] body = Concat(SimulatedDevice.BYTES.GetBytes("SPL "),
                Chunk("fmt ", WaveStream.StructToBytes(format)),
                Chunk("reca", WaveStream.StructToBytes(rec)),
                Chunk("seqa", WaveStream.StructToBytes(seq)),
                Chunk("cala", WaveStream.StructToBytes(cal)),
                Chunk("spoa", WaveStream.StructToBytes(spo)),
                Chunk("data", samples.ToArray()));
            File.WriteAllBytes(Path.Combine(root, "SPL", "SPL(" + sequence + " 0).dat"),
                Concat(SimulatedDevice.BYTES.GetBytes("RIFF"), BitConverter.GetBytes((uint)body.Length), body));
        }

        public void Answer(string line, Stream stream)
        {
            if (line == "IDN?")
            {
                SimulatedDevice.Write(stream, "IDN CR:171A 54321 2.4.1\r\n");
            }
            else if (line == "INFO?")
            {
                // Battery, preamp temperature and input voltages; the fields the client reads.
                SimulatedDevice.Write(stream, "INFO " + Battery + " 0 25 0 0 0 0 0 0\r\n");
            }
            else if (line.StartsWith("###UPLOAD "))
            {
                // "###UPLOAD <target> 0 <lines> <checksum>": the firmware's record lines follow.
                string[] words = line.Substring(10).Split(' ');
                uploadTarget = words[0];
                uploadLines = int.Parse(words[2]);
                uploadChecksum = uint.Parse(words[3]);
                uploadReceived = 0;
                uploadSum = 0;
                SimulatedDevice.Write(stream, "UPLOAD " + uploadTarget + " READY\r\n");
            }
            else if (line.StartsWith(":") && uploadTarget != null)
            {
                // Each record is confirmed with the count received; after the last, the sum of
                // the records' bytes is checked against the checksum announced.
                try
                {
                    for (int i = 1; i + 1 < line.Length; i += 2)
                    {
                        uploadSum += byte.Parse(line.Substring(i, 2), NumberStyles.HexNumber);
                    }
                }
                catch (FormatException)
                {
                    uploadTarget = null;
                    SimulatedDevice.Write(stream, "NEG " + uploadReceived.ToString("D6") + "\r\n");
                    return;
                }
                uploadReceived++;
                SimulatedDevice.Write(stream, "POS " + uploadReceived.ToString("D6") + "\r\n");
                if (uploadReceived == uploadLines)
                {
                    SimulatedDevice.Write(stream, "UPLOAD FIRMWARE " + (uploadSum == uploadChecksum ? "OK" : "FAILED") + "\r\n");
                    uploadTarget = null;
                }
            }
            else if (line == "LIVE STOP")
            {
                SimulatedDevice.Write(stream, "LIVE STOPPED\r\n");
            }
            else if (line.StartsWith("CLOCK"))
            {
                // "CLOCK?" reads the clock, "CLOCK <time>" sets it; both are answered with it.
                if (line != "CLOCK?")
                {
                    clock = DateTime.ParseExact(line.Substring(6), "s", CultureInfo.InvariantCulture);
                }
                SimulatedDevice.Write(stream, "CLOCK " + clock.ToString("s", CultureInfo.InvariantCulture) + "\r\n");
            }
            else if (line.StartsWith("FILE OPEN"))
            {
                string counter = line.Substring(9, 8);
                string type = line.Substring(17, 12).Trim();
                SimulatedDevice.Write(stream, "FILE OPEN " + counter + (type == "SETTING"
                    ? "RDY " + type.PadRight(12) + "00000000" + line.Substring(29, 16)
                    : "NEG") + "\r\n");
            }
            else if (line.StartsWith("FILE DOWNLOAD"))
            {
                string counter = line.Substring(13, 8);
                int block = int.Parse(line.Substring(21, 8), NumberStyles.HexNumber);
                int size = int.Parse(line.Substring(29, 8), NumberStyles.HexNumber);
                if (block * size >= Settings.Length)
                {
                    SimulatedDevice.Write(stream, "FILE DOWNLOAD " + counter + "EOF " + line.Substring(21, 16) + "00000000\r\n");
                    return;
                }
                uint sum = Sum(Settings, block * size, size) + (BadChecksum ? 1u : 0u);
                SimulatedDevice.Write(stream, "FILE DOWNLOAD " + counter + "RDY " + line.Substring(21, 16) + sum.ToString("X8") + "|[");
                stream.Write(Settings, block * size, size);
            }
            else if (line.StartsWith("FILE UPLOAD"))
            {
                string counter = line.Substring(11, 8);
                int block = int.Parse(line.Substring(19, 8), NumberStyles.HexNumber);
                int size = int.Parse(line.Substring(27, 8), NumberStyles.HexNumber);
                byte[] data = new byte[size + 3];
                for (int read = 0; read < data.Length; )
                {
                    read += stream.Read(data, read, data.Length - read);
                }
                Array.Copy(data, 0, Settings, block * size, size);
                SimulatedDevice.Write(stream, "FILE UPLOAD " + counter + "RDY " + line.Substring(19, 16) + Sum(data, 0, size).ToString("X8") + "\r\n");
            }
        }

        private static uint Sum(byte[] data, int start, int count)
        {
            uint sum = 0;
            for (int i = start; i < start + count; i += 4)
            {
                sum += BitConverter.ToUInt32(data, i);
            }
            return sum;
        }

        public static byte[] Chunk(string name, byte[] body)
        {
            byte[] padded = new byte[body.Length + (body.Length & 1)];
            body.CopyTo(padded, 0);
            return Concat(SimulatedDevice.BYTES.GetBytes(name), BitConverter.GetBytes((uint)body.Length), padded);
        }

        public static byte[] Concat(params byte[][] parts)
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
