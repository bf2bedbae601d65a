/*
 * Finds where the type of the symbol at the cursor is declared, or where other classes declare a
 * function matching the one at the cursor. Both public methods start from
 * LspReferenceScanner.Resolve and share no state between calls. For a type definition, the code
 * takes a type name from the declaration or the source text and looks it up among top-level items.
 * For implementations, it scans the root of each workspace entry for same-named, same-shaped
 * functions. To build each location, the code finds the item's owning script, maps it to a
 * workspace URI, and creates a fresh LineIndex from that entry's content.
 */
using System;
using System.Collections.Generic;
using Mivalix.Assemblies;
using Mivalix.Runtime;
using Newtonsoft.Json.Linq;
using AssemblyKind = Mivalix.Assemblies.AssemblyKind;
using Class = Mivalix.Assemblies.Class;
using Property = Mivalix.Assemblies.Property;

namespace Mivalix.Lsp.Providers
{
    /// <summary>
    /// Provides <c>textDocument/typeDefinition</c> and
    /// <c>textDocument/implementation</c> responses.
    ///
    /// <para><b>typeDefinition</b> answers "what class/enum does this
    /// expression's value belong to?" — for the symbol at the cursor:</para>
    /// <list type="bullet">
    ///   <item><description>Local variable / parameter → look up the
    ///     declared type, then <c>FindTopLevelByName</c> for the matching
    ///     enum or class decl.</description></item>
    ///   <item><description>Member (function/property) at a use site →
    ///     read the member's return/property type, then resolve.</description></item>
    ///   <item><description>Top-level decl → the decl itself is the
    ///     type definition source.</description></item>
    /// </list>
    ///
    /// <para><b>implementation</b> answers "where else is a method of this
    /// name declared?" — for a function-name use site or
    /// decl: walk every script's Class×Function index, collect every
    /// declaration whose name and parameter shape match and whose parent
    /// class differs.</para>
    /// </summary>
    public static class LspTypeDefinitionProvider
    {
        /// <summary>
        /// Build a <c>typeDefinition</c> response. Returns null if no symbol
        /// at the cursor or the symbol has no resolvable type.
        /// </summary>
        public static JToken BuildTypeDefinition(
            string code, int offset,
            LspWorkspaceIndex index, LspWorkspace workspace, string uri)
        {
            // A failed guard returns a JSON null here, whereas BuildImplementation returns an
            // empty array on every failure path.
            if (string.IsNullOrEmpty(code) || index == null)
                return JValue.CreateNull();

            var resolved = LspReferenceScanner.Resolve(code, offset, uri, index, workspace, null);
            if (resolved == null) return JValue.CreateNull();

            AssemblyItem targetType = null;

            // Only a Property or Function gives a type string, so any other member kind leaves
            // targetType null.
            if (resolved.Scope == SymbolScope.Member && resolved.DeclNode != null)
            {
                string typeStr = null;
                if (resolved.DeclNode is Property p)
                    typeStr = p.type;
                else if (resolved.DeclNode is Function fn)
                    typeStr = fn.type;

                // The type string is looked up exactly as written, so it resolves only when a
                // top-level item has that exact name.
                if (!string.IsNullOrEmpty(typeStr))
                    targetType = index.FindTopLevelByName(typeStr);
            }
            else if (resolved.Scope == SymbolScope.Local && resolved.Local != null)
            {
                string typeStr = null;
                // Parameters are checked against the enclosing function's declared parameter list
                // first; the text scan below only runs if that gives nothing.
                if (resolved.Local.IsParameter)
                {
                    typeStr = LookupParameterType(index, uri, resolved.Local);
                }
                if (string.IsNullOrEmpty(typeStr))
                {
                    // For `Enemy target = ...` with DeclStart at the `t` of `target`, this returns
                    // "Enemy".
                    typeStr = ExtractTypeBeforeDecl(code, resolved.Local.DeclStart);
                }
                // A `var` declaration has no written type, and nothing infers one, so no target is
                // found.
                if (!string.IsNullOrEmpty(typeStr) && typeStr != "var")
                    targetType = index.FindTopLevelByName(typeStr);
            }
            else if (resolved.Scope == SymbolScope.TopLevel && resolved.DeclNode != null)
            {
                // Top-level decl — the decl itself is the type source.
                targetType = resolved.DeclNode;
            }

            if (targetType == null) return JValue.CreateNull();

            return BuildLocationArray(targetType, workspace, uri);
        }

        /// <summary>
        /// Build a <c>textDocument/implementation</c> response. Only meaningful
        /// for method calls — falls back to no results for other scopes.
        /// </summary>
        public static JToken BuildImplementation(
            string code, int offset,
            LspWorkspaceIndex index, LspWorkspace workspace, string uri)
        {
            JArray results = new JArray();
            if (string.IsNullOrEmpty(code) || index == null)
                return results;

            var resolved = LspReferenceScanner.Resolve(code, offset, uri, index, workspace, null);
            if (resolved == null) return results;

            // Implementations are only looked up for member functions.
            if (resolved.Scope != SymbolScope.Member) return results;
            // The pattern binds targetFn, which later gives the name and parameter shape to
            // compare against.
            if (!(resolved.DeclNode is Function targetFn)) return results;

            // When the enclosing class is null, no class is excluded from the scan.
            AssemblyItem declaringClass = resolved.EnclosingClass;
            string fnName = targetFn.name;
            if (string.IsNullOrEmpty(fnName)) return results;

            // Walk every cached script's root and collect other classes'
            // matching Function decls. Only direct class children of the
            // top-level result are considered.
            if (workspace != null)
            {
                // URIs are de-duplicated case-insensitively, so entries whose URIs differ only by
                // case are scanned once.
                var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in workspace.AllEntries)
                {
                    if (entry == null || string.IsNullOrEmpty(entry.Uri)) continue;
                    if (!visited.Add(entry.Uri)) continue;
                    // A null root is allowed; CollectImplementationsInRoot returns at once when it
                    // gets one.
                    var root = index.GetRoot(entry.Uri);
                    CollectImplementationsInRoot(root, declaringClass, targetFn, entry.Uri, workspace, results);
                }
            }

            return results;
        }

        // ── Helpers ────────────────────────────────────────────────────────

        private static JArray BuildLocationArray(AssemblyItem item, LspWorkspace workspace, string fallbackUri)
        {
            var arr = new JArray();
            var loc = BuildLocationForItem(item, workspace, fallbackUri);
            if (loc != null) arr.Add(loc);
            return arr;
        }

        private static JObject BuildLocationForItem(AssemblyItem item, LspWorkspace workspace, string fallbackUri)
        {
            if (item == null) return null;
            // The owning script's URI is preferred; the caller's URI is used only when that cannot
            // be found.
            string uri = ResolveUriForItem(item, workspace) ?? fallbackUri;
            if (string.IsNullOrEmpty(uri)) return null;
            var lineIndex = GetLineIndexForUri(uri, workspace);
            if (lineIndex == null) return null;

            // The start falls back to the item's home offset, and a missing end becomes start plus
            // the name length. For example, home 120 with name "Enemy" gives 120..125, and a null
            // name gives a one-character range.
            int s = item.start >= 0 ? item.start : item.home;
            int e = item.end >= 0 ? item.end : (s >= 0 ? s + (item.name?.Length ?? 1) : -1);
            if (s < 0) return null;

            int sl, sc, el, ec;
            lineIndex.OffsetToPosition(s, out sl, out sc);
            lineIndex.OffsetToPosition(e, out el, out ec);
            return LspProtocol.Location(uri, LspProtocol.Range(sl, sc, el, ec));
        }

        private static void CollectImplementationsInRoot(
            AssemblyItem root, AssemblyItem declaringClass, Function targetFn,
            string entryUri, LspWorkspace workspace, JArray results)
        {
            if (root?.assemblies == null) return;
            foreach (var child in root.assemblies)
            {
                if (child == null || child.kind != AssemblyKind.Class) continue;
                // Skips the class that declared the resolved function. Only direct children of the
                // root are examined, so nested classes are never visited.
                if (declaringClass != null && child == declaringClass) continue;
                if (child.assemblies == null) continue;

                foreach (var member in child.assemblies)
                {
                    if (!(member is Function fn)) continue;
                    // Names are compared as raw strings, so a leading `@` sigil must match on both
                    // sides.
                    if (fn.name != targetFn.name) continue;
                    if (!SameParameterShape(fn, targetFn)) continue;
                    var loc = BuildLocationForItem(member, workspace, entryUri);
                    if (loc != null) results.Add(loc);
                }
            }
        }

        /// <summary>
        /// Match parameter count + simple type strings, so overloads with a
        /// different parameter list never match.
        /// </summary>
        private static bool SameParameterShape(Function a, Function b)
        {
            // A null parameter list counts as zero parameters, so two parameterless functions
            // always match.
            int countA = a.parameters?.Count ?? 0;
            int countB = b.parameters?.Count ?? 0;
            if (countA != countB) return false;
            if (countA == 0) return true;
            for (int i = 0; i < countA; i++)
            {
                // Only types are compared; names are ignored. So `(Float a)` matches `(Float b)`
                // but not `(Int a)`. A null parameter or null type compares as an empty string.
                string typeA = a.parameters[i] == null ? string.Empty : (a.parameters[i].type ?? string.Empty);
                string typeB = b.parameters[i] == null ? string.Empty : (b.parameters[i].type ?? string.Empty);
                if (typeA != typeB) return false;
            }
            return true;
        }

        private static string LookupParameterType(LspWorkspaceIndex index, string uri, LocalVar local)
        {
            if (local == null || string.IsNullOrEmpty(local.Name)) return null;
            // The declaration offset is used to find the item there, then the walk climbs to the
            // nearest Function and matches the parameter by name.
            var enclosing = index.FindEnclosing(uri, local.DeclStart);
            while (enclosing != null && enclosing.kind != AssemblyKind.Function)
                enclosing = enclosing.parentAssembly;
            if (!(enclosing is Function fn) || fn.parameters == null) return null;
            foreach (var p in fn.parameters)
                if (p != null && p.name == local.Name) return p.type;
            return null;
        }

        private static string ExtractTypeBeforeDecl(string code, int declStart)
        {
            // An offset of zero or less has no preceding text, so no type can sit before it.
            if (string.IsNullOrEmpty(code) || declStart <= 0) return null;
            // The scan skips whitespace backwards, then requires an identifier character. If the
            // previous character is something like `(` or `,`, the result is null rather than a
            // type.
            int p = declStart - 1;
            while (p >= 0 && char.IsWhiteSpace(code[p])) p--;
            if (p < 0) return null;
            if (!LspIdentUtil.IsIdentChar(code[p])) return null;
            int typeEnd = p + 1;
            while (p >= 0 && LspIdentUtil.IsIdentChar(code[p])) p--;
            int typeStart = p + 1;
            if (typeEnd <= typeStart) return null;
            return code.Substring(typeStart, typeEnd - typeStart);
        }

        private static string ResolveUriForItem(AssemblyItem item, LspWorkspace workspace)
        {
            if (workspace == null || item == null) return null;
            Script owningScript = null;
            // Class and Enum items carry their own script. Any other item climbs its parents until
            // it reaches the first Class or Enum.
            if (item is Class cls) owningScript = cls.script;
            else if (item is Mivalix.Assemblies.Enum en) owningScript = en.script;
            else
            {
                var p = item.parentAssembly;
                while (p != null)
                {
                    if (p is Class pc) { owningScript = pc.script; break; }
                    if (p is Mivalix.Assemblies.Enum pe) { owningScript = pe.script; break; }
                    p = p.parentAssembly;
                }
            }
            if (owningScript == null) return null;

            // Workspace entries are matched by comparing MirrorPath to the script file name,
            // ignoring case. When none matches, a URI is built from the file path instead.
            foreach (var entry in workspace.AllEntries)
                if (string.Equals(entry.MirrorPath, owningScript.fileName, StringComparison.OrdinalIgnoreCase))
                    return entry.Uri;
            return LspWorkspace.PathToUri(owningScript.fileName);
        }

        private static LineIndex GetLineIndexForUri(string uri, LspWorkspace workspace)
        {
            // A new LineIndex is built from the entry's current content on each call. A missing
            // entry or empty content gives null, which drops the location.
            var entry = workspace?.GetByUri(uri);
            string content = entry?.Content;
            if (string.IsNullOrEmpty(content)) return null;
            return new LineIndex(content);
        }
    }
}
