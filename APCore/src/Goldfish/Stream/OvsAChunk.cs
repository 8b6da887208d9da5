using System;
using System.Collections.Generic;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Settings block of an overview file ("ovsa"): the chunks ("cal", "ln ", "ln2", "it2",
    /// "it3", "ton") that hold for every measurement record after it.
    /// </summary>
    public class OvsAChunk
    {
        public Dictionary<string, object> Chunks = new Dictionary<string, object>();
    }
}
