/*
 * Reads peak time history files that are identified by the format tag ExpectedFileFormat returns,
 * using the base stream's record reader.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// A peak time history file ("PEAK"): LCPeak and LZPeak per sample.
    /// </summary>
    public class PeakStream : GFWaveStream
    {
        public PeakStream()
        {
        }

        public PeakStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        public PeakStream(System.IO.Stream stream) : base(stream)
        {
        }

        protected override string ExpectedFileFormat
        {
            get { return "PEAK"; }
        }

        public void ReadLevels(ref List<float> lcPeak, ref List<float> lzPeak)
        {
            // The array order, LCPeak before LZPeak, matches the per-sample order; the ref lists
            // are only read here and never reassigned.
            ReadRecords(new List<float>[] { lcPeak, lzPeak }, null);
        }
    }
}
