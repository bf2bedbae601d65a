/*
 * Holds the shared state for analysed code: the global namespace registry, the code files, the
 * collected errors and a top-level function context.
 */
using Mivalix;
using Mivalix.CodeEditor;
using Mivalix.Assemblies;
using Mivalix.Runtime;
using System.Collections.Generic;
using UnityEngine;
using System;
using Mivalix.SceneEditor;
using Console = Mivalix.CodeEditor.Console;
using Class = Mivalix.Assemblies.Class;
public class AssemblyCache{
    public NamespaceGlobal namespaces = new NamespaceGlobal();
    public List<CodeFile> files = new List<CodeFile>();
    public List<Error> errors = new List<Error>();
    public FunctionContext functionContext = new FunctionContext();
    /// <summary>
    /// The registry is replaced by a new instance while the other collections are emptied in place,
    /// so any holder of the old registry keeps its entries.
    /// </summary>
    public void Clear(){
        namespaces = new NamespaceGlobal();
        files.Clear();
        errors.Clear();
        functionContext.Clear();
    }
    public void Set(Script script, string code, bool emitSignal){
    }
    public void Remove(Script script){
    }
    public CodeFile Find(Script script){
        return null;
    }
    public CodeFile FindByFileName(string fileName){
        return null;
    }
    public void EmitCacheUpdateSignal(CodeFile codeFile){
    }
}
