using System.Collections.Generic;

namespace Mivalix.RuntimeData
{
    /// <summary>
    /// A script-visible list of values; serialises as a JSON array.
    /// </summary>
    public class UniList : List<UniData>
    {
        public UniList() { }

        public UniList(int capacity) : base(capacity) { }
    }
}
