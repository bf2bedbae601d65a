/*
 * Defines the remaining declaration nodes: enums, enum items, properties, functions, events, and
 * the parameters used by the last two. Every node records its parent, and its kind decides how the
 * shared AssemblyItem lookups treat it. Among these, only Enum creates a child list. Each ToString
 * builds a one-line rich-text signature with the name in white bold for display in the editor.
 */
using System.Collections.Generic;
using System.Text;
using Mivalix.Runtime;
using Mivalix.CodeEditor;

namespace Mivalix.Assemblies{
    /// <summary>
    /// Follows the pattern of Class but has no inheritance, namespace prefix or dependencies; the
    /// script reference lets the registry report which file declared it.
    /// </summary>
    public class Enum : AssemblyItem{
        public Script script;
        public Enum(Script script, string name, AssemblyProtection protection, AssemblyInstancing instancing, Namespace namespaces, AssemblyItem parentAssembly){
            // Created here so children can be attached; Property, EnumItem, Function and Event
            // leave this list null.
            this.assemblies = new List<AssemblyItem>();
            this.script = script;
            this.parentAssembly = parentAssembly;
            this.protection = protection;
            this.instancing = instancing;
            kind = AssemblyKind.Enum;
            this.namespaces = namespaces;
            this.name = name;
        }
        public override string ToString(){
            StringBuilder stringBuilder = new StringBuilder(300);
            // A protection value outside these three cases appends nothing, but the space after it
            // is still written, so the result then begins with a space.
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
            stringBuilder.Append("enum ");
            stringBuilder.Append("<color=white><b>");
            stringBuilder.Append(name);
            stringBuilder.Append("</b></color>");
            return stringBuilder.ToString();
        }
    }
    /// <summary>
    /// Keeps its type name and initializer as raw strings, not as resolved items.
    /// </summary>
    public class Property : AssemblyItem{
        public string type;
        public string value;
        public Property(string name, string type, AssemblyProtection protection, AssemblyInstancing instancing, AssemblyItem parentAssembly, string value){
            this.parentAssembly = parentAssembly;
            this.protection = protection;
            this.instancing = instancing;
            kind = AssemblyKind.Property;
            this.name = name;
            this.type = type;
            this.value = value;
        }
        public override string ToString(){
            StringBuilder stringBuilder = new StringBuilder(256);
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
            // Only Static adds a keyword; any other instancing puts nothing between protection and
            // type.
            if(instancing == AssemblyInstancing.Static){
                stringBuilder.Append("static");
                stringBuilder.Append(" ");
            }
            // The type is appended as given, and a null type appends nothing between the two
            // spaces.
            stringBuilder.Append(type);
            stringBuilder.Append(" ");
            stringBuilder.Append("<color=white><b>");
            stringBuilder.Append(name);
            stringBuilder.Append("</b></color>");
            // The initializer shows only when it is non-empty, giving "public static int speed =
            // 5" for a value of "5" and no "= " part for null or "".
            if(value != null && value.Length > 0){
                stringBuilder.Append(" = ");
                stringBuilder.Append(value);
            }
            return stringBuilder.ToString();
        }
    }
    /// <summary>
    /// Not an AssemblyItem, so it has no parent or kind; start and end are whatever offsets its
    /// creator supplies.
    /// </summary>
    public class Parameter{
        public string type;
        public string name;
        public int start, end;
        public Parameter(string type, string name, int start, int end){
            this.type = type;
            this.name = name;
            this.start = start;
            this.end = end;
        }
        /// <summary>
        /// Used when a parameter is shown alone; Function and Event build their lists from the raw
        /// fields instead, without bold markup.
        /// </summary>
        public override string ToString(){
            StringBuilder stringBuilder = new StringBuilder(100);
            stringBuilder.Append(type);
            stringBuilder.Append(" ");
            stringBuilder.Append("<color=white><b>");
            stringBuilder.Append(name);
            stringBuilder.Append("</b></color>");
            return stringBuilder.ToString();
        }
    }
    /// <summary>
    /// A single enum member name; GetNamespace resolves its namespace through the parent enum.
    /// </summary>
    public class EnumItem : AssemblyItem{
        public EnumItem(string name, AssemblyItem parentAssembly){
            this.parentAssembly = parentAssembly;
            kind = AssemblyKind.EnumItem;
            this.name = name;
        }
        /// <summary>
        /// Shows no protection or type, only the bold name.
        /// </summary>
        public override string ToString(){
            StringBuilder stringBuilder = new StringBuilder(80);
            stringBuilder.Append("<color=white><b>");
            stringBuilder.Append(name);
            stringBuilder.Append("</b></color>");
            return stringBuilder.ToString();
        }
    }
    /// <summary>
    /// Keeps the return type and parameter list; the body is analysed separately through
    /// ParseContext.
    /// </summary>
    public class Function : AssemblyItem{
        public string type;
        public List<Parameter> parameters;
        /// <summary>
        /// Stores the caller's list object itself, so later changes to that list show here.
        /// </summary>
        public Function(string name, string type, AssemblyProtection protection, AssemblyInstancing instancing, AssemblyItem parentAssembly, List<Parameter> parameters){
            this.parentAssembly = parentAssembly;
            this.protection = protection;
            this.instancing = instancing;
            kind = AssemblyKind.Function;
            this.name = name;
            this.parameters = parameters;
            this.type = type;
        }
        /// <summary>
        /// Delegates body analysis to ContextManager, passing the cache, this function and the
        /// source text.
        /// </summary>
        public void ParseContext(AssemblyCache assemblyCache, string code){
            ContextManager.ParseFunctionToContext(assemblyCache, this, code);
        }
        public override string ToString(){
            StringBuilder stringBuilder = new StringBuilder(300);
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
            stringBuilder.Append(type);
            stringBuilder.Append(" ");
            stringBuilder.Append("<color=white><b>");
            stringBuilder.Append(name);
            stringBuilder.Append("</b></color>");
            stringBuilder.Append("(");
            // Reads parameters.Count, so the list must be non-null; int a and string b print as
            // "(int a, string b)", with commas only between entries.
            for(int i = 0; i < parameters.Count; i++){
                if(i > 0){
                    stringBuilder.Append(", ");
                }
                stringBuilder.Append(parameters[i].type);
                stringBuilder.Append(" ");
                stringBuilder.Append(parameters[i].name);
            }
            stringBuilder.Append(")");
            return stringBuilder.ToString();
        }
    }
    /// <summary>
    /// Built like Function, but the signature prints the word "event" where Function prints its
    /// stored type.
    /// </summary>
    public class Event : AssemblyItem{
        public string type;
        public List<Parameter> parameters;
        public Event(string name, string type, AssemblyProtection protection, AssemblyInstancing instancing, AssemblyItem parentAssembly, List<Parameter> parameters){
            this.parentAssembly = parentAssembly;
            this.protection = protection;
            this.instancing = instancing;
            kind = AssemblyKind.Event;
            this.name = name;
            this.parameters = parameters;
            this.type = type;
        }
        public override string ToString(){
            StringBuilder stringBuilder = new StringBuilder(300);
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
            stringBuilder.Append("event ");
            stringBuilder.Append("<color=white><b>");
            stringBuilder.Append(name);
            stringBuilder.Append("</b></color>");
            stringBuilder.Append("(");
            // Renders parameters the same way as Function and likewise needs a non-null list.
            for(int i = 0; i < parameters.Count; i++){
                if(i > 0){
                    stringBuilder.Append(", ");
                }
                stringBuilder.Append(parameters[i].type);
                stringBuilder.Append(" ");
                stringBuilder.Append(parameters[i].name);
            }
            stringBuilder.Append(")");
            return stringBuilder.ToString();
        }
    }
}
