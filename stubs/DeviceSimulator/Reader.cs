// Stand-in for the RC110 dose-badge reader, which is not to be had here (see Program.cs).
using System;
using System.Globalization;
using System.IO;

namespace DeviceSimulator
{
    /// <summary>
    /// The RC110 dose-badge reader: "[000" commands, "[0000" replies, a 128-byte memory, a clock
    /// and the log of two dose-badge measurements of badge B100, which it sends when asked.
    /// </summary>
    public sealed class Reader
    {
        public readonly byte[] Memory = new byte[128];
        public DateTime Clock = new DateTime(2014, 3, 5, 13, 7, 9);
        public bool Busy;

        /// <summary>
        /// The downloaded log, in the DATAPACKET form the converter hands on.
        /// </summary>
        public string[] Log =
        {
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>",
            "<DATAPACKET Version=\"2.0\"><ROWDATA>",
            " <ROW read_order=\"1\" badge=\"B100\" reader=\"R200\" MeasTime=\"15/03/2020 08:00:00\" RunTime=\"01:00:00\"",
            "      BadgeRecal=\"01/06/2020\" ReaderRecal=\"01/06/2020 00:00:00\" ResetTime=\"15/03/2020 07:55:00\"",
            "      settings=\"85 : 28800 : 0 : 3dB : threshold : Q3 : None\" settings2=\"90 : 28800 : 80 : 5dB : threshold : Q5 : Slow\"",
            "      leq=\"84.2\" dose=\"21\" peak=\"TRUE\" peakWtg=\"dB(C)\" peak_level=\"128.5\" hasTimeHistory=\"TRUE\"",
            "      Cal1Time=\"15/03/2020 07:50:00\" cal1_offset=\"-0.2\"",
            "      TimeHistoryCh1=\"th LAeq interval60 x date:d15m03y2020 time:h08n00 84.25 84.5 85.0O 83.75\"/>",
            " <ROW read_order=\"2\" badge=\"B100\" reader=\"R200\" MeasTime=\"15/03/2020 10:00:00\" RunTime=\"02:00:00\"",
            "      BadgeRecal=\"01/06/2020\" ReaderRecal=\"01/06/2020 00:00:00\" ResetTime=\"15/03/2020 09:55:00\"",
            "      settings=\"85 : 28800 : 0 : 3dB : threshold : Q3 : None\" settings2=\"90 : 28800 : 80 : 5dB : threshold : Q5 : Slow\"",
            "      leq=\"79.6\" dose=\"15\" peak=\"TRUE\" peakWtg=\"dB(C)\" peak_level=\"121.0\" hasTimeHistory=\"TRUE\"",
            "      Cal1Time=\"15/03/2020 07:50:00\" cal1_offset=\"-0.2\"",
            "      TimeHistoryCh1=\"th LAeq interval60 x date:d15m03y2020 time:h10n00 79.5 80.25 78.0\"/>",
            "</ROWDATA></DATAPACKET>"
        };

        public Reader()
        {
            // Dose, exposure, LAE and calibrations shown, day-first with "/"; 8 h at 85 dB, no
            // threshold, no time weighting, Q3 (the ISO LAeq preset); C peak.
            new byte[] { 1, 0, 1, 0, 1, 1, 1, 0x2F }.CopyTo(Memory, 71);
            new byte[] { 1, 2 }.CopyTo(Memory, 81);
            new byte[] { 1, 1, 1 }.CopyTo(Memory, 86);
            Memory[91] = 1;
        }

        public void Answer(string line, Stream stream)
        {
            if (line.Length < 6 || !line.StartsWith("[000"))
            {
                return;
            }
            string code = line.Substring(4, 2);
            string payload = line.Substring(6);
            string reply;
            if (Busy)
            {
                reply = "[0000" + code + "BUSY";
            }
            else if (code == "ID")
            {
                reply = "[0000IDRC110 FW 1.10\r\n[0000^G22-R  12345";
            }
            else if (code == "CR")
            {
                reply = "[0000CR" + Clock.ToString("ss mm HH 00 dd MM yy", CultureInfo.InvariantCulture);
            }
            else if (code == "CS")
            {
                Clock = DateTime.ParseExact(payload, "ssmmHH00ddMMyy", CultureInfo.InvariantCulture);
                reply = "[0000CSOK";
            }
            else if (code == "DM")
            {
                int start = int.Parse(payload.Substring(0, 4), NumberStyles.HexNumber);
                int end = int.Parse(payload.Substring(4, 4), NumberStyles.HexNumber);
                reply = "[0000DM" + payload.Substring(0, 4) + BitConverter.ToString(Memory, start, end - start).Replace("-", "");
            }
            else if (code == "EE")
            {
                int address = int.Parse(payload.Substring(2, 4), NumberStyles.HexNumber);
                string data = payload.Substring(6);
                for (int i = 0; i + 1 < data.Length; i += 2)
                {
                    Memory[address + i / 2] = byte.Parse(data.Substring(i, 2), NumberStyles.HexNumber);
                }
                reply = "[0000EEOK";
            }
            else if (code == "NM")
            {
                reply = "[0000NM" + Array.FindAll(Log, l => l.TrimStart().StartsWith("<ROW ")).Length;
            }
            else if (code == "LG")
            {
                reply = string.Join("\r\n", Log) + "\r\nstopping";
            }
            else
            {
                return;
            }
            SimulatedDevice.Write(stream, reply + "\r\n");
        }
    }
}
