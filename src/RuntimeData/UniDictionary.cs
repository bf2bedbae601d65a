using System.Collections.Generic;

namespace Mivalix.RuntimeData
{
    /// <summary>
    /// A script-visible dictionary from value to value.
    /// </summary>
    public class UniDictionary : Dictionary<UniData, UniData>
    {
        public UniDictionary() { }

        public UniDictionary(int capacity) : base(capacity) { }
    }
}
