using System;
using System.Collections.Generic;
using System.IO;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// A sound level time history file ("SPL "). Each sample holds LCF, LAF, LCS and LAS; rev C
    /// files add LCI, LAI and a word of FileReadingFlag marker bits.
    /// </summary>
    public class SPLStream : GFWaveStream
    {
        public SPLStream()
        {
        }

        public SPLStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        public SPLStream(System.IO.Stream stream) : base(stream)
        {
        }

        protected override string ExpectedFileFormat
        {
            get { return "SPL "; }
        }

        public bool RevC
        {
            get { return Revision >= 3; }
        }

        public void ReadLevels(ref List<float> lcf, ref List<float> laf, ref List<float> lcs, ref List<float> las)
        {
            ReadRecords(new List<float>[] { lcf, laf, lcs, las }, null);
        }

        public void ReadLevelsC(ref List<float> lcf, ref List<float> laf, ref List<float> lcs, ref List<float> las,
                                ref List<float> lci, ref List<float> lai, ref List<uint> markers)
        {
            ReadRecords(new List<float>[] { lcf, laf, lcs, las, lci, lai }, markers);
        }
    }
}
