/*
 * Models one node in a tree of parsed code declarations: a kind, protection, instancing, a parent
 * link and, for containers, a child list. The lookup methods climb at most two parent levels to
 * find the enclosing class or enum. A member, or an item one level below a member, therefore
 * resolves to its owner's name, path or namespace.
 */
using System;
using System.Collections.Generic;
using Mivalix.Runtime;
using Mivalix.CodeEditor;
using UnityEngine;

namespace Mivalix.Assemblies{
    public class AssemblyItem{
        public string name;
        public AssemblyProtection protection;
        public AssemblyInstancing instancing;
        public AssemblyKind kind;
        public List<AssemblyItem> assemblies;
        public AssemblyItem parentAssembly;
        public Namespace namespaces;

        /// <summary>
        /// All four offsets start at -2 until assigned; CodeFile reads start as a character offset
        /// into the file's code.
        /// </summary>
        public int home = -2, start = -2, begin = -2, end = -2;

        public override string ToString(){
            return name;
        }
        /// <summary>
        /// Cuts the leading "Global." from the namespace path and appends the name, so namespace
        /// "Global.Game" with name "Player" gives "Game.Player", while plain "Global" gives just
        /// "Player".
        /// </summary>
        public string FullClassPath{
            get{
                return (namespaces != null ? (namespaces.namespaces + ".").Substring("Global".Length + 1) : "") + name;
            }
        }
        /// <summary>
        /// Returns the item's own path when it is top-level, its parent class or enum's path when
        /// it is a member, its grandparent's path one level deeper, and null otherwise.
        /// </summary>
        public string GetRootClassPath(){
            if(parentAssembly?.kind == AssemblyKind.Root){
                return this.FullClassPath;
            }else if(parentAssembly?.kind == AssemblyKind.Class || parentAssembly?.kind == AssemblyKind.Enum){
                return parentAssembly.FullClassPath;
            }else if(parentAssembly?.parentAssembly?.kind == AssemblyKind.Class || parentAssembly?.parentAssembly?.kind == AssemblyKind.Enum){
                return parentAssembly.parentAssembly.FullClassPath;
            }
            return null;
        }
        /// <summary>
        /// Libraries, and functions directly in a library, resolve to the library name; everything
        /// else follows the GetRootClassPath climb but yields the bare name, or an empty string.
        /// </summary>
        public string GetRootClassName(){
            if(this.kind == AssemblyKind.Library){
                return this.name;
            }else if(this.kind == AssemblyKind.Function){
                if(parentAssembly?.kind == AssemblyKind.Library){
                    return this.parentAssembly.name;
                }
            }
            if(parentAssembly?.kind == AssemblyKind.Root){
                return this.name;
            }else if(parentAssembly?.kind == AssemblyKind.Class || parentAssembly?.kind == AssemblyKind.Enum){
                return parentAssembly.name;
            }else if(parentAssembly?.parentAssembly?.kind == AssemblyKind.Class || parentAssembly?.parentAssembly?.kind == AssemblyKind.Enum){
                return parentAssembly.parentAssembly.name;
            }
            return "";
        }
        /// <summary>
        /// Enum items take their enum's namespace, and anything not tied to a class or enum within
        /// two levels falls back to "Global".
        /// </summary>
        public string GetNamespace(){
            if(this.kind == AssemblyKind.Class || this.kind == AssemblyKind.Enum){
                return this.namespaces.namespaces;
            }else if(this.kind == AssemblyKind.EnumItem){
                return parentAssembly?.namespaces?.namespaces;
            }else if(parentAssembly?.kind == AssemblyKind.Class || parentAssembly?.kind == AssemblyKind.Enum){
                return parentAssembly.namespaces?.namespaces;
            }else if(parentAssembly?.parentAssembly?.kind == AssemblyKind.Class || parentAssembly?.parentAssembly?.kind == AssemblyKind.Enum){
                return parentAssembly.parentAssembly?.namespaces?.namespaces;
            }
            return "Global";
        }
    }
}
