using System;
using System.Collections.Generic;

namespace LanleLia.Squid.Data.Calculation
{
    /// <summary>
    /// Reads band levels out of a stored octave or third-octave time history. Each sample holds
    /// one unsigned 16-bit value per band (10 octave or 36 third-octave bands, low byte first), in
    /// hundredths of a dB; "ushort[+50*100]" in the parameter data means the levels were stored
    /// with 50 dB added. In the plain "ushort*100" form an overloaded level keeps its +256 flag,
    /// which the overload check of the caller removes.
    /// </summary>
    public static class OctaveTHHelper
    {
        private const int OCTAVE_BAND_COUNT = 10;
        private const int THIRD_OCTAVE_BAND_COUNT = 36;

        /// <summary>
        /// Returns the level series of one band. Example: with 10 bands, band 5 of sample 2 is the
        /// ushort at byte (2 * 10 + 5) * 2 = 50.
        /// </summary>
        public static IList<float> ReadLevels(int band, byte[] data, string parameterData, bool thirdOctave)
        {
            int bandCount = thirdOctave ? THIRD_OCTAVE_BAND_COUNT : OCTAVE_BAND_COUNT;
            if (band < 0 || band >= bandCount)
            {
                throw new ArgumentOutOfRangeException("band");
            }

            bool offset50 = parameterData != null && parameterData.Contains("ushort[+50*100]");
            int sampleBytes = bandCount * 2;
            List<float> levels = new List<float>();
            if (data == null)
            {
                return levels;
            }

            for (int pos = band * 2; pos + 1 < data.Length && pos - band * 2 + sampleBytes <= data.Length; pos += sampleBytes)
            {
                float value = BitConverter.ToUInt16(data, pos) / 100.0f;
                if (offset50)
                {
                    value -= 50;
                }
                levels.Add((float)Math.Round(value, 2));
            }
            return levels;
        }
    }
}
