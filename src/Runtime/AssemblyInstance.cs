/*
 * Holds the state of one running instance: the Class it belongs to, its UniObject, its property
 * values and a destroying flag.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime
{
    public class AssemblyInstance
    {
        public Class assembly;
        public UniObject uniObject;

        /// <summary>
        /// Read-only alias of propertyData; the array starts empty, never null.
        /// </summary>
        public PropertyData[] properties { get => propertyData; }
        public PropertyData[] propertyData = new PropertyData[0];

        public bool destroying;

        public AssemblyInstance() { }
    }
}
