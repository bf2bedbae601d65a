/*
 * Serves rename requests. BuildPrepare resolves the symbol at the offset and returns its
 * declaration range with the current name as placeholder, or JSON null when no renameable
 * non-framework symbol is there. Build checks the new name against the identifier pattern and the
 * reserved words, resolves the symbol and checks per scope that the name is free. It then asks
 * LspReferenceScanner for every occurrence and returns one text edit per occurrence, grouped by
 * uri under 'changes'. Build reports every failure by throwing InvalidOperationException with a
 * message meant for the user.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Mivalix.Assemblies;
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp.Providers
{
    public static class LspRenameProvider
    {
        public static JToken BuildPrepare(
            string code, int offset, string uri,
            LspWorkspaceIndex index, LspWorkspace workspace, LspDocumentManager documents)
        {
            ResolvedSymbol sym = LspReferenceScanner.Resolve(code, offset, uri, index, workspace, documents);
            if (sym is null) return JValue.CreateNull();
            if (sym.IsFramework) return JValue.CreateNull();

            // The declaration offsets map against the declaring file's text: the current
            // document's code when the declaration is in it, else that file's own.
            string declUri = sym.DeclUri ?? uri;
            bool inThisFile = string.Equals(LspWorkspace.NormalizeUri(declUri), LspWorkspace.NormalizeUri(uri), StringComparison.OrdinalIgnoreCase);
            // When the declaration is in this document and no open-document line index exists, the
            // current code is used instead of the stored workspace content.
            LineIndex li = GetLineIndex(declUri, workspace, documents, inThisFile ? code : null);
            if (li is null) return JValue.CreateNull();
            // Negative or inverted declaration offsets cannot form a range, so the symbol is
            // reported as not renameable.
            if (sym.DeclStart < 0 || sym.DeclEnd < 0 || sym.DeclEnd < sym.DeclStart)
                return JValue.CreateNull();

            li.OffsetToPosition(sym.DeclStart, out int sl, out int sch);
            li.OffsetToPosition(sym.DeclEnd,   out int el, out int ech);

            return new JObject
            {
                ["range"]       = LspProtocol.Range(sl, sch, el, ech),
                ["placeholder"] = sym.Name ?? string.Empty
            };
        }

        public static JObject Build(
            string code, int offset, string uri, string newName,
            LspWorkspaceIndex index, LspWorkspace workspace, LspDocumentManager documents)
        {
            if (newName is null) throw new InvalidOperationException("New name is required.");
            // Names are checked before resolving. For example, '2x' and 'a-b' fail the pattern and
            // 'class' is reserved; the keyword check is case-sensitive, so 'Class' passes.
            if (!IdentifierRegex.IsMatch(newName))
                throw new InvalidOperationException($"'{newName}' is not a valid identifier.");
            if (ReservedKeywords.Contains(newName))
                throw new InvalidOperationException($"'{newName}' is a reserved keyword.");

            ResolvedSymbol sym = LspReferenceScanner.Resolve(code, offset, uri, index, workspace, documents);
            if (sym is null) throw new InvalidOperationException("No symbol to rename at this position.");
            if (sym.IsFramework) throw new InvalidOperationException("Cannot rename framework symbols.");
            // Renaming to the current name returns an empty edit set before the collision check.
            // For member and top-level symbols, that check would otherwise find the symbol itself
            // and throw.
            if (string.Equals(newName, sym.Name, StringComparison.Ordinal))
                return new JObject { ["changes"] = new JObject() };

            // Collisions are checked before any edit is built, so a conflicting name produces an
            // error and no partial edits.
            CheckCollision(sym, newName, code, index);

            List<Occurrence> occurrences = LspReferenceScanner.FindOccurrences(sym, index, workspace, documents);
            var changes = new JObject();
            if (occurrences is null || occurrences.Count == 0)
                return new JObject { ["changes"] = changes };

            var perFile = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);
            var lineIndexCache = new Dictionary<string, LineIndex>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < occurrences.Count; i++)
            {
                Occurrence occ = occurrences[i];
                if (occ is null || string.IsNullOrEmpty(occ.Uri)) continue;

                // A line index is built once per uri; for the request's own uri, the current code
                // is used when no open document supplies one. A null result is cached too, so the
                // remaining occurrences in that file are skipped without another lookup.
                if (!lineIndexCache.TryGetValue(occ.Uri, out LineIndex li))
                {
                    li = string.Equals(occ.Uri, uri, StringComparison.OrdinalIgnoreCase)
                        ? GetLineIndex(occ.Uri, workspace, documents, code)
                        : GetLineIndex(occ.Uri, workspace, documents, null);
                    lineIndexCache[occ.Uri] = li;
                }
                if (li is null) continue;

                li.OffsetToPosition(occ.Start, out int sl, out int sch);
                li.OffsetToPosition(occ.End,   out int el, out int ech);

                var edit = new JObject
                {
                    ["range"]   = LspProtocol.Range(sl, sch, el, ech),
                    ["newText"] = newName
                };

                // Edits are grouped by uri, compared ignoring case, into the shape of an LSP
                // WorkspaceEdit changes map.
                if (!perFile.TryGetValue(occ.Uri, out JArray arr))
                {
                    arr = new JArray();
                    perFile[occ.Uri] = arr;
                }
                arr.Add(edit);
            }

            foreach (KeyValuePair<string, JArray> kv in perFile)
                changes[kv.Key] = kv.Value;

            return new JObject { ["changes"] = changes };
        }

        /// <summary>
        /// Throws when newName would clash inside the symbol's scope. Scopes other than the four
        /// handled here pass without a check.
        /// </summary>
        private static void CheckCollision(ResolvedSymbol sym, string newName, string code, LspWorkspaceIndex index)
        {
            switch (sym.Scope)
            {
                case SymbolScope.Local:
                    Function fnScope = null;
                    // The local's enclosing function is found from the local's declaration offset
                    // in the declaring file.
                    if (sym.Local != null && !string.IsNullOrEmpty(sym.DeclUri))
                        fnScope = WalkUpTo(index.FindEnclosing(sym.DeclUri, sym.Local.DeclStart), AssemblyKind.Function) as Function;
                    if (fnScope != null && !string.IsNullOrEmpty(code))
                    {
                        List<(string name, int start, int end)> paramDecls = null;
                        if (fnScope.parameters != null && fnScope.parameters.Count > 0)
                        {
                            paramDecls = new List<(string, int, int)>(fnScope.parameters.Count);
                            for (int i = 0; i < fnScope.parameters.Count; i++)
                            {
                                Parameter p = fnScope.parameters[i];
                                if (p is null || string.IsNullOrEmpty(p.name)) continue;
                                paramDecls.Add((p.name, p.start, p.start + p.name.Length));
                            }
                        }
                        // The locals are parsed from the current code over the function's span,
                        // and any local other than the renamed one that already has newName is a
                        // clash.
                        List<LocalVar> locals = LspLocalVarParser.Parse(code, fnScope.begin, fnScope.end, paramDecls);
                        foreach (LocalVar lv in locals)
                        {
                            if (lv is null || lv.Name != newName) continue;
                            if (sym.Local != null && ReferenceEquals(lv, sym.Local)) continue;
                            throw new InvalidOperationException(
                                $"A local named '{newName}' already exists in this scope.");
                        }
                    }
                    // A local may not take the name of a member of its class, because the member
                    // would then be shadowed.
                    if (sym.EnclosingClass != null
                        && index.FindMemberByName(sym.EnclosingClass, newName) != null)
                        throw new InvalidOperationException(
                            $"Renaming this local to '{newName}' would shadow a member of class '{sym.EnclosingClass.name}'.");
                    break;

                case SymbolScope.Member:
                    if (sym.EnclosingClass != null
                        && index.FindMemberByName(sym.EnclosingClass, newName) != null)
                        throw new InvalidOperationException(
                            $"Class '{sym.EnclosingClass.name}' already has a member named '{newName}'.");
                    break;

                // A top-level name must be unique across the whole index, whatever kind the
                // existing item is.
                case SymbolScope.TopLevel:
                    if (index.FindTopLevelByName(newName) != null)
                        throw new InvalidOperationException(
                            $"A top-level symbol named '{newName}' already exists.");
                    break;

                // The enum is found by walking up from the member's parent. Only sibling enum
                // items other than the renamed one are compared, by exact name.
                case SymbolScope.EnumMember:
                    AssemblyItem decl = sym.DeclNode;
                    AssemblyItem enumItem = decl?.parentAssembly;
                    while (enumItem != null && enumItem.kind != AssemblyKind.Enum) enumItem = enumItem.parentAssembly;
                    if (enumItem?.assemblies != null)
                    {
                        for (int i = 0; i < enumItem.assemblies.Count; i++)
                        {
                            AssemblyItem child = enumItem.assemblies[i];
                            if (child is null || child.kind != AssemblyKind.EnumItem) continue;
                            if (ReferenceEquals(child, sym.DeclNode)) continue;
                            if (child.name == newName)
                                throw new InvalidOperationException(
                                    $"Enum '{enumItem.name}' already has a member named '{newName}'.");
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the nearest item of the given kind, starting with item itself, or null.
        /// </summary>
        private static AssemblyItem WalkUpTo(AssemblyItem item, AssemblyKind kind)
        {
            while (item != null)
            {
                if (item.kind == kind) return item;
                item = item.parentAssembly;
            }
            return null;
        }

        /// <summary>
        /// Picks the text for offset conversion in this order: the open document's line index, then
        /// codeHint, then stored workspace content. Returns null when none of them has text.
        /// </summary>
        private static LineIndex GetLineIndex(string uri, LspWorkspace workspace, LspDocumentManager documents, string codeHint)
        {
            LspDocumentManager.Document openDoc = documents?.Get(uri);
            if (openDoc?.LineIndex != null) return openDoc.LineIndex;
            if (!string.IsNullOrEmpty(codeHint)) return new LineIndex(codeHint);
            string content = workspace?.GetByUri(uri)?.Content;
            if (string.IsNullOrEmpty(content)) return null;
            return new LineIndex(content);
        }

        /// <summary>
        /// Names that Build refuses, matched case-sensitively.
        /// </summary>
        private static readonly HashSet<string> ReservedKeywords = new HashSet<string>(StringComparer.Ordinal)
        {
            "public", "static", "class", "namespace", "using", "event", "enum",
            "new", "if", "else", "for", "foreach", "while", "do", "switch",
            "case", "default", "break", "continue", "return", "in",
            "true", "false", "null", "this", "wait", "frames", "seconds",
            "realseconds", "void", "int", "float", "string", "bool", "var",
            "vector3", "quaternion", "rgba", "list", "dictionary", "object",
            "uniscript", "task", "partial", "readonly"
        };

        /// <summary>
        /// Allows one optional leading '#' or '$', then a letter, '_' or '@', then any letters,
        /// digits, '_' or '@'. For example, '#count' and 'my_var2' match, while '2x', '#' and 'a b'
        /// do not.
        /// </summary>
        private static readonly Regex IdentifierRegex = new Regex(
            @"^[#$]?[a-zA-Z_@][a-zA-Z0-9_@]*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
