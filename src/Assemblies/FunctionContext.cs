/*
 * Forms a tree of scopes inside a function, where each context holds range-tagged items, declared
 * properties and nested child contexts.
 */
using System.Collections.Generic;

namespace Mivalix.Assemblies{
    public class FunctionContext{
        public List<RangeAssembly> rangeAssemblies = new List<RangeAssembly>();
        public List<FunctionContext> subContexts = new List<FunctionContext>();
        public List<Property> properties = new List<Property>();
        public AssemblyItem parentAssembly;
        public FunctionContext parentContext;
        public char groupCharacter;
        public int start, end;

        public void AddRangeAssembly(RangeAssembly assembly){
            rangeAssemblies.Add(assembly);
        }
        /// <summary>
        /// The child copies this context's parentAssembly at the moment of the call, so set that
        /// field before adding children; later changes here do not reach children already added.
        /// </summary>
        public void AddFunctionContext(FunctionContext functionContext){
            functionContext.parentAssembly = parentAssembly;
            functionContext.parentContext = this;
            subContexts.Add(functionContext);
        }
        public void AddProperty(Property property){
            properties.Add(property);
        }
        /// <summary>
        /// Empties the three lists but keeps parentAssembly, parentContext, groupCharacter and the
        /// range bounds.
        /// </summary>
        public void Clear(){
            rangeAssemblies.Clear();
            subContexts.Clear();
            properties.Clear();
        }
    }
    public class RangeAssembly{
        public AssemblyItem assembly;
        public int start, end;
        public RangeAssembly(AssemblyItem assembly, int start, int end){
            this.assembly = assembly;
            this.start = start;
            this.end = end;
        }
    }
}
