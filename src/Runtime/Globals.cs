/*
 * Holds the marker characters and script type names shared by the type-mapping helpers and the
 * assembly tree. Being const, they can serve as the case labels in GetAttTypeFromAssemblyName, and
 * globalNamespace names every new Namespace.
 */
using System;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Mivalix.RuntimeData;
using Mivalix.Shared;
using Object = System.Object;
using SystemException = System.SystemException;

namespace Mivalix.Runtime
{
    public class Globals
    {
        public const char publicAssemblySign = '@', networkAssemblySign = '#', taskAssemblySign = '$';
        public const string globalNamespace = "Global", thisTypeName = "this";
        public const string nullTypeName = "null", voidTypeName = "void", intTypeName = "int", floatTypeName = "float";
        public const string stringTypeName = "string", boolTypeName = "bool";
        /// <summary>
        /// The Color type's script name is "rgba". Lookups are case-sensitive, so the capitals in
        /// the asset and object names matter.
        /// </summary>
        public const string vector3TypeName = "vector3", quaternionTypeName = "quaternion", colorTypeName = "rgba", listTypeName = "list", dictionaryTypeName = "dictionary";
        public const string objectTypeName = "object", scriptTypeName = "uniscript", taskTypeName = "task";
        public const string assetTypeName = "UniAsset", uniObjectTypeName = "UniObject";
    }
}
