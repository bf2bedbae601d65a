/*
 * Describes where a message came from: script, line, column, character range and the enclosing
 * declaration. It renders this as a readable location string.
 */
using System;
using System.IO;
using Mivalix.Runtime;
using Mivalix.SceneEditor;
using UnityEngine;

namespace Mivalix.Assemblies{
    public class StackInfo{
        public Script script;
        public int lineNumber;
        public int columnNumber;
        public int start, end;
        public bool highlight = false;
        public string message;
        public AssemblyItem assembly;
        public string className;

        /// <summary>
        /// Empty input gives null. Otherwise the file-name part is tried as a project item ID for
        /// its asset name, then the path is made relative to the persistent data folder, and
        /// failing both the file-name part is returned.
        /// </summary>
        public static string FriendlySourceName(string fileName){
            if(string.IsNullOrEmpty(fileName)){
                return null;
            }

            string id = Path.GetFileName(fileName);
            string projectName = ProjectManagerBase.instance?.FindItemByID(id)?.assetData?.name;
            if(!string.IsNullOrEmpty(projectName)){
                return projectName;
            }

            string persistentRoot = Application.persistentDataPath;
            if(!string.IsNullOrEmpty(persistentRoot) && fileName.StartsWith(persistentRoot)){
                return fileName.Substring(persistentRoot.Length).TrimStart('/', '\\');
            }

            return id;
        }

        public StackInfo(Script script, string message, int lineNumber, int columnNumber, int start, int end, AssemblyItem assembly=null, bool highlight = false){
            this.assembly = assembly;
            this.message = message;
            this.script = script;
            this.lineNumber = lineNumber;
            this.columnNumber = columnNumber;
            this.start = start;
            // Ranges widen to at least two characters: start 10 with end 10 or 11 stores end 12.
            this.end = Mathf.Max(end, start + 2);
            this.highlight = highlight;
        }
        public override string ToString(){
            string str = "line " + (lineNumber+1) + ", column " + (columnNumber+1) + ", ";
            AssemblyItem parentAssemblyItem = this.assembly;
            // Walks outward from the declaration, naming classes and functions innermost first,
            // such as "Update(), class Player, ".
            while(parentAssemblyItem != null){
                if(parentAssemblyItem.kind == AssemblyKind.Class){
                    str += "class " + parentAssemblyItem.name + ", ";
                }else if(parentAssemblyItem.kind == AssemblyKind.Function){
                    str += parentAssemblyItem.name + "(), ";
                }
                parentAssemblyItem = parentAssemblyItem.parentAssembly;
            }
            // The fallback class name appears only when no declaration is attached.
            if(assembly == null && !string.IsNullOrEmpty(className)){
                str += "class " + className + ", ";
            }
            string name = parentAssemblyItem == null ? script?.projectItem?.assetData?.name : script?.projectItem?.FullPathName;
            // Falls back in turn to a friendly name from the script's file name, then to the class
            // name, then to a fixed placeholder.
            if(string.IsNullOrEmpty(name)){
                name = FriendlySourceName(script?.fileName);
            }
            if(string.IsNullOrEmpty(name)){
                name = className;
            }
            if(string.IsNullOrEmpty(name)){
                name = "(unnamed script)";
            }
            str += name;
            return str;
        }
    }
}
