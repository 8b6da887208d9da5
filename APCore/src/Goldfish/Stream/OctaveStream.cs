using System;
using System.Collections.Generic;
using System.IO;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// An octave time history file ("OCT "). Each sample holds the 10 octave band Leqs (31.5 Hz
    /// to 16 kHz) as floats, followed by the 36 third-octave band Leqs when the file has them
    /// (46 values per sample).
    /// </summary>
    public class OctaveStream : GFWaveStream
    {
        private const int OctaveBands = 10;
        private const int ThirdOctaveBands = 36;

        public OctaveStream()
        {
        }

        public OctaveStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        public OctaveStream(System.IO.Stream stream) : base(stream)
        {
        }

        protected override string ExpectedFileFormat
        {
            get { return "OCT "; }
        }

        public bool HasThirdOctaveTimeHistory
        {
            get { return ChannelCount == OctaveBands + ThirdOctaveBands; }
        }

        /// <summary>
        /// Rev D and E files store levels that may be negative, with no overload marking.
        /// </summary>
        public bool RevDE
        {
            get { return Revision >= 4; }
        }

        /// <summary>
        /// The octave band floats of every sample, as bytes.
        /// </summary>
        public byte[] ReadData()
        {
            return ReadBands(0, OctaveBands);
        }

        /// <summary>
        /// The third-octave band floats of every sample, as bytes.
        /// </summary>
        public byte[] ReadThirdData()
        {
            return ReadBands(OctaveBands, ThirdOctaveBands);
        }

        private byte[] ReadBands(int first, int count)
        {
            int sampleSize = (HasThirdOctaveTimeHistory ? OctaveBands + ThirdOctaveBands : OctaveBands) * 4;
            byte[] data = new byte[Length - Length % sampleSize];
            Position = 0;
            int done = 0;
            int read;
            while (done < data.Length && (read = Read(data, done, data.Length - done)) > 0)
            {
                done += read;
            }
            int samples = done / sampleSize;
            byte[] result = new byte[samples * count * 4];
            for (int i = 0; i < samples; i++)
            {
                Array.Copy(data, i * sampleSize + first * 4, result, i * count * 4, count * 4);
            }
            return result;
        }

        /// <summary>
        /// Levels of one band out of a stored octave time history: two bytes per band and
        /// sample, as parameterData describes them ("ushort[+50*100]": hundredths of a dB plus
        /// 50; "ushort*100": hundredths, overloads stored as magnitude plus 256 and returned
        /// negative).
        /// </summary>
        public static float[] ReadLevels(int band, byte[] data, string parameterData, bool third)
        {
            int bands = third ? ThirdOctaveBands : OctaveBands;
            bool offset = parameterData != null && parameterData.Contains("[+50");
            int samples = data.Length / (bands * 2);
            float[] levels = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                float value = BitConverter.ToUInt16(data, (i * bands + band) * 2) / 100.0f;
                if (offset)
                {
                    value -= 50;
                }
                else if (value >= 256)
                {
                    value = -(value - 256);
                }
                levels[i] = (float)Math.Round(value, 2);
            }
            return levels;
        }
    }
}
