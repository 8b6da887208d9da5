using System;
using System.Collections.Generic;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// One measurement record of an overview file ("ovra"): its sequence chunk and the overall
    /// results ("spo", "lno", "lqo", "pko", "oco", "tag", "pos", "sns", "ord").
    /// </summary>
    public class OvrAChunk
    {
        public Dictionary<string, object> Chunks = new Dictionary<string, object>();

        public SeqAChunk Sequence
        {
            get
            {
                object sequence;
                return Chunks.TryGetValue("seq", out sequence) ? sequence as SeqAChunk : null;
            }
        }
    }
}
