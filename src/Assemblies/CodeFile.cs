/*
 * Holds one script's source text and keeps the shared registry in AssemblyCache in step with it.
 * Each parse removes the console entries of the previous errors and unregisters the previous
 * classes and enums. It then runs CodeParser, stores the new tree, errors and namespaces, and
 * registers the new top-level classes and enums, turning name clashes into errors. Errors reach
 * the console only through LogErrors, which records each entry so that the next parse or
 * DetachFromCache can remove it.
 */
using System;
using System.Collections.Generic;
using Mivalix.Runtime;
using Mivalix.CodeEditor;
using Console = Mivalix.CodeEditor.Console;

namespace Mivalix.Assemblies{
    public class CodeFile{
        public Script script;
        public string code;
        public List<Error> errors = new List<Error>();
        public Namespace namespaces = new Namespace(null, "");
        /// <summary>
        /// A childless placeholder, so the first Parse finds nothing to unregister.
        /// </summary>
        public AssemblyItem assembly = new AssemblyItem();
        public CodeFile(AssemblyCache assemblyCache, Script script, string code){
            this.script = script;
            this.code = code;

            Parse(assemblyCache);
        }
        /// <summary>
        /// A null code keeps the current text and simply parses it again against the cache.
        /// </summary>
        public void Update(AssemblyCache assemblyCache, string code){
            if(code != null){
                this.code = code;
            }
            Parse(assemblyCache);
        }
        public void Parse(AssemblyCache assemblyCache){
            ClearAllErrorLogs();
            // Must run before this.assembly is replaced, because it walks the old tree to
            // unregister what the last parse added.
            RemovePreviousAssemblies(assemblyCache, this.assembly);
            var (namespaces, assembly, errors) = CodeParser.ParseAndGenerateClasses(script, code);
            this.assembly = assembly;
            this.errors = errors;
            this.namespaces = namespaces;
            ParseNamespaces(assemblyCache, assembly);
        }
        /// <summary>
        /// Walks the whole tree, nested items included, and removes every class and enum from the
        /// registry; other kinds are only descended into.
        /// </summary>
        void RemovePreviousAssemblies(AssemblyCache assemblyCache, AssemblyItem assembly){
            if(assembly.assemblies == null){
                return;
            }
            for(int i = 0; i < assembly.assemblies.Count; i++){
                AssemblyItem assemblyItem = assembly.assemblies[i];
                if(assemblyItem.kind == AssemblyKind.Class){
                    assemblyCache.namespaces.RemoveAssembly((Class)assemblyItem);
                }else if(assemblyItem.kind == AssemblyKind.Enum){
                    assemblyCache.namespaces.RemoveAssembly((Enum)assemblyItem);
                }
                if(assemblyItem.assemblies != null){
                    RemovePreviousAssemblies(assemblyCache, assemblyItem);
                }
            }
        }
        void ParseNamespaces(AssemblyCache assemblyCache, AssemblyItem assembly){
            for(int i = 0; i < assembly.assemblies.Count; i++){
                AssemblyItem assemblyItem = assembly.assemblies[i];
                // Only classes and enums directly under the root are registered, though the
                // recursion still visits the nested ones.
                if((assemblyItem.kind == AssemblyKind.Class || assemblyItem.kind == AssemblyKind.Enum) && assemblyItem.parentAssembly.kind == AssemblyKind.Root){
                    string existingFile = null;
                    if(assemblyItem.kind == AssemblyKind.Class){
                        existingFile = assemblyCache.namespaces.AddAssembly((Class)assemblyItem);
                    }
                    if(assemblyItem.kind == AssemblyKind.Enum){
                        existingFile = assemblyCache.namespaces.AddAssembly((Enum)assemblyItem);
                    }
                    // A non-null result is the path of the file that already declares this name in
                    // the same namespace; the item stays unregistered and an error is placed at
                    // its start offset.
                    if(existingFile != null){
                        var (column, row) = code.GetColumnAndRow(assemblyItem.start);
                        string msg = string.Format(Assemblies.Errors.duplicateClass, assemblyItem.name, existingFile);
                        Error error = new Error(msg, new StackInfo(script, msg, row, column, assemblyItem.start, assemblyItem.start, assemblyItem));
                        errors.Add(error);
                    }
                }
                if(assemblyItem.assemblies != null){
                    ParseNamespaces(assemblyCache, assemblyItem);
                }
            }
        }
        /// <summary>
        /// Removes the console entries but keeps the list; Parse replaces the list afterwards.
        /// </summary>
        public void ClearAllErrorLogs(){
            for(int i = 0; i < errors.Count; i++){
                Error precedingError = errors[i];
                if(precedingError.logMessage is not null){
                    Console.RemoveMessage(precedingError.logMessage);
                }
            }
        }
        public void LogErrors(){
            for(int i = 0; i < errors.Count; i++){
                Error precedingError = errors[i];
                precedingError.logMessage = Console.Log(precedingError.message, Console.LogType.Error, precedingError.stackInfo, true);
            }
        }
        public void DetachFromCache(AssemblyCache assemblyCache){
            RemovePreviousAssemblies(assemblyCache, assembly);
            ClearAllErrorLogs();
        }
    }
}
