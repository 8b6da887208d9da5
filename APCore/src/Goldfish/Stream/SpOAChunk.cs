using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Overall sound levels of a measurement ("spoa", key "spo").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SpOAChunk
    {
        public float lAFMax;
        public float lCFMax;
        public float lZFMax;
        public float lASMax;
        public float lCSMax;
        public float lZSMax;
        public float lAIMax;
        public float lCIMax;
        public float lZIMax;
        public float lAFMin;
        public float lCFMin;
        public float lZFMin;
        public float lASMin;
        public float lCSMin;
        public float lZSMin;
        public float lAIMin;
        public float lCIMin;
        public float lZIMin;
    }
}
