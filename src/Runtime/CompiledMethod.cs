/*
 * Declares an empty class with only a parameterless constructor and no state.
 */
using System.Runtime.ExceptionServices;
using Mivalix.RuntimeData;

namespace Mivalix.Runtime
{
    public class CompiledMethod
    {
        public CompiledMethod() { }
    }
}
