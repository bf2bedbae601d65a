using System;
using System.Collections.Generic;
using Mivalix.Assemblies;

namespace Mivalix.Lsp
{
    /// <summary>
    /// One resolved reference at an identifier cursor position. Holds enough
    /// info for hover / definition / references to do the right thing.
    /// </summary>
    public sealed class ResolvedSymbol
    {
        public string Name;
        /// <summary>
        /// Decides which group of fields below is filled in.
        /// </summary>
        public SymbolScope Scope;

        // For Member / Top* / Static: declaration node (project or framework).
        public AssemblyItem DeclNode;
        /// <summary>
        /// DeclUri, DeclStart and DeclEnd place a project declaration. Framework items have no
        /// source position.
        /// </summary>
        public string DeclUri;          // null when DeclNode is a framework item
        public int DeclStart;           // -1 when framework
        public int DeclEnd;

        // For Local: the local variable.
        public LocalVar Local;

        // Enclosing class for member searches (project-only).
        public AssemblyItem EnclosingClass;

        /// <summary>
        /// When set, the symbol cannot be renamed or located in source, and only DeclNode describes
        /// it.
        /// </summary>
        public bool IsFramework;

        /// <summary>
        /// Names to consider when searching project classes/methods for
        /// references and doc comments.
        /// </summary>
        public List<string> MatchNames;
    }

    /// <summary>
    /// One identifier occurrence found by LspWorkspace.FindReferences.
    /// </summary>
    public sealed class Occurrence
    {
        public string Uri;
        /// <summary>
        /// Start and End are character offsets in the document at Uri, with End one past the last
        /// character.
        /// </summary>
        public int Start;
        public int End;
    }
}
