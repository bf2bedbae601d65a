/*
 * Pairs a UniProperty with an int order; Data returns default and SetValue ignores its arguments.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime
{
    public class PropertyData
    {
        public UniProperty property;
        public int classOrder;

        public UniData Data { get => default; }

        public void SetValue(UniData value, bool isNetwork) { }
    }
}
