/*
 * Declares the node types for static libraries and classes and renders each one as a rich-text
 * signature for display. A class keeps its source script, its inherited item and a dependency
 * list, and it owns a child list so the parser can attach its members.
 */
using System.Collections.Generic;
using System.Text;
using Mivalix.Runtime;

namespace Mivalix.Assemblies{
    /// <summary>
    /// A named library node without a child list, shown as "Library" followed by its name in white
    /// bold.
    /// </summary>
    public class StaticLibrary : AssemblyItem{
        public StaticLibrary(string name){
            kind = AssemblyKind.Library;
            this.name = name;
        }
        public override string ToString(){
            StringBuilder stringBuilder = new StringBuilder(100);
            stringBuilder.Append("Library");
            stringBuilder.Append(" ");
            stringBuilder.Append("<color=white><b>");
            stringBuilder.Append(name);
            stringBuilder.Append("</b></color>");
            return stringBuilder.ToString();
        }
    }
    public class Class : AssemblyItem{
        public Script script;
        public AssemblyItem inherit;
        public List<Class> dependencies = new List<Class>();
        public Class(Script script, string name, AssemblyProtection protection, AssemblyInstancing instancing, AssemblyItem inherit, Namespace namespaces, AssemblyItem parentAssembly){
            // The child list is created here so members can be attached; StaticLibrary leaves it
            // null.
            this.assemblies = new List<AssemblyItem>();
            this.script = script;
            this.parentAssembly = parentAssembly;
            this.protection = protection;
            this.instancing = instancing;
            kind = AssemblyKind.Class;
            this.inherit = inherit;
            this.namespaces = namespaces;
            this.name = name;
        }
        public override string ToString(){
            StringBuilder stringBuilder = new StringBuilder(300);
            // Reads namespaces.namespaces directly, so a class needs a namespace before it can be
            // displayed.
            string namespaces = this.namespaces.namespaces;
            // A non-global namespace becomes a grey prefix with "Global." removed, so
            // "Global.Game" gives "{Game}", followed for a public static class Player by "public
            // static class Player".
            stringBuilder.Append(namespaces == "Global" ? "" : "<color=grey>{" + namespaces.Substring(("Global").Length + 1) + "}</color> ");
            // A protection value outside these three cases appends nothing, yet the space after it
            // is still written.
            switch(protection){
                case AssemblyProtection.Private:
                    stringBuilder.Append("private");
                break;
                case AssemblyProtection.Public:
                    stringBuilder.Append("public");
                break;
                case AssemblyProtection.Protected:
                    stringBuilder.Append("protected");
                break;
            }
            stringBuilder.Append(" ");
            if(instancing == AssemblyInstancing.Static){
                stringBuilder.Append("static");
                stringBuilder.Append(" ");
            }
            stringBuilder.Append("class ");
            stringBuilder.Append("<color=white><b>");
            stringBuilder.Append(name);
            stringBuilder.Append("</b></color>");
            return stringBuilder.ToString();
        }
    }
}
