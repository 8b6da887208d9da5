using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Statistical level settings ("ln a"/"ln2a", keys "ln " and "ln2"): the data the levels come
    /// from and seven user percentiles, 0 for an unused slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LnAChunk : System.Collections.Generic.IEnumerable<float>
    {
        public LNDataType eDataType;
        public TimeWeighting eDataTypeTime;
        public FrequencyWeighting eDataTypeFreq;
        public float StorageInterval;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)] public float[] lns = new float[7];

        public float this[int index]
        {
            get { return lns[index]; }
            set { lns[index] = value; }
        }

        /// <summary>
        /// Name prefix of these levels: "L", the frequency weighting and then the time weighting
        /// (time readings) or "eq" (short Leqs), e.g. "LAF" or "LAeq".
        /// </summary>
        public string GetLnTypeString()
        {
            string time = eDataType == LNDataType.TimeReadings ? eDataTypeTime.ToString().Substring(0, 1) : "eq";
            return "L" + eDataTypeFreq + time;
        }

        public System.Collections.Generic.IEnumerator<float> GetEnumerator()
        {
            return ((System.Collections.Generic.IEnumerable<float>)lns).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override bool Equals(object obj)
        {
            LnAChunk other = obj as LnAChunk;
            return other != null && other.eDataType == eDataType && other.eDataTypeTime == eDataTypeTime
                && other.eDataTypeFreq == eDataTypeFreq && other.StorageInterval == StorageInterval
                && System.Linq.Enumerable.SequenceEqual(other.lns, lns);
        }

        public override int GetHashCode()
        {
            return eDataType.GetHashCode() ^ eDataTypeFreq.GetHashCode() ^ StorageInterval.GetHashCode();
        }
    }
}
