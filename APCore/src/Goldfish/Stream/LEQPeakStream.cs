/*
 * Reads Leq and peak time history files, which the base stream checks against the "LQPK" format
 * tag. ReadLevels and ReadLevelsC pass the caller's lists to ReadRecords in the per-sample order
 * the summary gives, six lists or nine. RevC tells which of the two fits a file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// A Leq and peak time history file ("LQPK"). Each sample holds LAeq, LCeq, Leq2, Leq3,
    /// LZPeak and LCPeak; rev C files add LZeq, LAeqI and LAPeak.
    /// </summary>
    public class LEQPeakStream : GFWaveStream
    {
        public LEQPeakStream()
        {
        }

        public LEQPeakStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        public LEQPeakStream(System.IO.Stream stream) : base(stream)
        {
        }

        protected override string ExpectedFileFormat
        {
            get { return "LQPK"; }
        }

        public bool RevC
        {
            // Any revision of 3 or more counts as rev C, so revision 4 is also true.
            get { return Revision >= 3; }
        }

        public void ReadLevels(ref List<float> laeq, ref List<float> lceq, ref List<float> leq2, ref List<float> leq3,
                               ref List<float> lzPeak, ref List<float> lcPeak)
        {
            // Null takes the marker list's place that SPLStream fills.
            ReadRecords(new List<float>[] { laeq, lceq, leq2, leq3, lzPeak, lcPeak }, null);
        }

        public void ReadLevelsC(ref List<float> laeq, ref List<float> lceq, ref List<float> leq2, ref List<float> leq3,
                                ref List<float> lzPeak, ref List<float> lcPeak, ref List<float> lzeq, ref List<float> laeqI,
                                ref List<float> laPeak)
        {
            // The three extra lists follow the six of ReadLevels in the same array.
            ReadRecords(new List<float>[] { laeq, lceq, leq2, leq3, lzPeak, lcPeak, lzeq, laeqI, laPeak }, null);
        }
    }
}
