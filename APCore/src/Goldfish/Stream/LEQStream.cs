using System;
using System.Collections.Generic;
using System.IO;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// A Leq time history file ("LEQ "): four Leq values per sample, LAeq, LCeq, Leq2 and Leq3.
    /// </summary>
    public class LEQStream : GFWaveStream
    {
        public LEQStream()
        {
        }

        public LEQStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        public LEQStream(System.IO.Stream stream) : base(stream)
        {
        }

        protected override string ExpectedFileFormat
        {
            get { return "LEQ "; }
        }

        public void ReadLevels(ref List<float> laeq, ref List<float> lceq, ref List<float> leq2, ref List<float> leq3)
        {
            ReadRecords(new List<float>[] { laeq, lceq, leq2, leq3 }, null);
        }
    }
}
