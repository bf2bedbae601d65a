/*
 * Represents one namespace level as a dotted path built from its parents, along with the usings in
 * scope and its child namespaces.
 */
using System.Collections.Generic;

namespace Mivalix.Assemblies{
    public class Namespace{
        public Namespace parentNamespace;
        public string namespaces;
        public List<Using> usings = new List<Using>();
        public List<Namespace> namespaceList = new List<Namespace>();

        public Namespace(Namespace parentNamespace, string namespaces){
            this.parentNamespace = parentNamespace;
            if(parentNamespace != null){
                // Parent usings are copied once here, so usings added to the parent later never
                // reach this child.
                foreach (Using parentUsing in parentNamespace.usings){
                    this.usings.Add(parentUsing);
                }
            }
            // An empty parent path adds no dot, so parent "Global" with "Game" gives
            // "Global.Game".
            this.namespaces = (parentNamespace == null || parentNamespace.namespaces == "" ? "" : parentNamespace.namespaces + ".") + namespaces;
        }

        public void AddUsing(Using usingItem){
            this.usings.Add(usingItem);
        }
        public void AddNamespace(Namespace namespaces){
            this.namespaceList.Add(namespaces);
        }
    }
}
