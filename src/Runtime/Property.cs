/*
 * Property node whose name, type and index Context.AddVariable fills in; index alone is excluded
 * from serialization.
 */
using System;
using Newtonsoft.Json;

namespace Mivalix.Runtime
{
    [Serializable]
    public class Property : Assembly
    {
        public string type;

        [NonSerialized]
        [JsonIgnore]
        public int index;

        public Att att;

        public int cls;
        public Property()
        {
            this.kind = AssemblyKind.Property;
        }
    }
}
