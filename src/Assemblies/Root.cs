/*
 * Top-level tree node; items directly under it count as top-level declarations.
 */
using System.Collections.Generic;
namespace Mivalix.Assemblies{
    public class Root : AssemblyItem{
        public Root(){
            assemblies = new List<AssemblyItem>();
            kind = AssemblyKind.Root;
        }
    }
}
