/*
 * Turns a code-action request for one file into an LSP array of actions. It adds one quick fix per
 * missing-type diagnostic and declaring namespace, then an organize-imports action, then a
 * format-document action. The file's imports and own namespace come from its parse in
 * LspWorkspaceIndex, and candidate namespaces come from scanning every workspace file's top-level
 * classes and enums through the same index. Each action holds a workspace edit that maps the
 * request URI to text edits, with positions turned from character offsets into line and character
 * by LineIndex.
 */
namespace Mivalix.Lsp.Providers
{
    using System;
    using System.Collections.Generic;
    using Mivalix.Assemblies;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Provides code actions for a UniScript file.
    /// </summary>
    public static class LspCodeActionProvider
    {
        /// <summary>
        /// Diagnostics must end with exactly this text, compared ordinally, or they yield no
        /// add-using fix.
        /// </summary>
        private const string CannotFindSuffix = " cannot be found in assemblies";

        /// <summary>
        /// Returns an empty array when uri is empty or index is null. A null code is treated as
        /// empty text, so directive offsets clamp to zero.
        /// </summary>
        public static JArray Build(
            string code,
            string uri,
            JObject range,
            JArray diagnostics,
            LspWorkspaceIndex index,
            LspWorkspace workspace,
            LspDocumentManager documents)
        {
            var result = new JArray();
            if (string.IsNullOrEmpty(uri) || index == null)
                return result;

            if (code == null)
                code = string.Empty;

            // The namespace's usings are the file's parsed Using items. A file that fails to
            // parse is treated as having no imports.
            var existingUsings = index.GetNamespaces(uri)?.usings ?? new List<Using>();
            var importedSet = BuildImportedSet(existingUsings);
            // Derive the file's own namespace once (outside the diagnostic
            // loop) so FindCandidateNamespaces can skip the namespace the
            // requesting file already belongs to.
            var fileOwnNs = StripGlobalPrefix(GetFileNamespace(index, uri));
            AppendAddUsingActions(code, uri, diagnostics, existingUsings, importedSet, fileOwnNs, index, workspace, result);
            AppendOrganizeImports(code, uri, existingUsings, result);
            AppendFormatDocument(code, uri, result);
            return result;
        }

        private static void AppendAddUsingActions(
            string code,
            string uri,
            JArray diagnostics,
            List<Using> existingUsings,
            HashSet<string> importedSet,
            string fileOwnNamespace,
            LspWorkspaceIndex index,
            LspWorkspace workspace,
            JArray result)
        {
            if (diagnostics == null || diagnostics.Count == 0)
                return;
            if (workspace == null)
                return;

            // Each key joins the type and the namespace with a NUL separator. The same fix is then
            // offered once even when several diagnostics name the same type, and two different
            // pairs cannot join into the same key.
            var emittedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var diagToken in diagnostics)
            {
                // An entry that is not an object gives a null message, which ExtractMissingType
                // rejects, so a null diag never reaches DeepClone.
                var diag = diagToken as JObject;
                var message = diag?["message"]?.ToString();
                var missingType = ExtractMissingType(message);
                if (string.IsNullOrEmpty(missingType))
                    continue;

                var candidates = FindCandidateNamespaces(missingType, importedSet, fileOwnNamespace, index, workspace);
                if (candidates.Count == 0)
                    continue;

                // One action is added per candidate, so a type declared in two namespaces yields
                // two fixes.
                foreach (var candidateNs in candidates)
                {
                    string key = missingType + "\0" + candidateNs;
                    if (!emittedKeys.Add(key))
                        continue;

                    var insertEdit = BuildAddUsingEdit(code, existingUsings, candidateNs);
                    if (insertEdit == null)
                        continue;

                    result.Add(new JObject
                    {
                        ["title"] = "Add 'using " + candidateNs + ";'",
                        ["kind"] = "quickfix",
                        // Echo a copy of the originating diagnostic back so the
                        // client attaches the fix to it.
                        ["diagnostics"] = new JArray { diag.DeepClone() },
                        ["edit"] = new JObject
                        {
                            ["changes"] = new JObject
                            {
                                [uri] = new JArray { insertEdit },
                            },
                        },
                    });
                }
            }
        }

        /// <summary>Extracts the type name from the front-end's "X cannot be found in assemblies" message.</summary>
        private static string ExtractMissingType(string message)
        {
            // Example: 'Player cannot be found in assemblies' yields 'Player'. 'Foo Bar cannot be
            // found in assemblies' yields null because the body holds a space.
            if (string.IsNullOrEmpty(message))
                return null;
            if (!message.EndsWith(CannotFindSuffix, StringComparison.Ordinal))
                return null;
            string body = message.Substring(0, message.Length - CannotFindSuffix.Length).Trim();
            if (body.Length == 0)
                return null;
            if (body.IndexOf(' ') >= 0)
                return null;
            return body;
        }

        /// <summary>
        /// Scans the workspace's top-level Class/Enum items for entries whose
        /// short name matches <paramref name="typeName"/>, returning the
        /// deduped, non-empty set of their namespaces — minus:
        /// (a) namespaces already imported and
        /// (b) the file's own namespace.
        /// </summary>
        private static List<string> FindCandidateNamespaces(string typeName, HashSet<string> importedSet, string fileOwnNamespace, LspWorkspaceIndex index, LspWorkspace workspace)
        {
            // Order follows the workspace entries and then the item order within each file. The
            // seen set keeps the first occurrence of each namespace.
            var ordered = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in workspace.AllEntries)
            {
                if (entry == null || string.IsNullOrEmpty(entry.Uri))
                    continue;
                // GetRoot may parse the file now, so this scan can parse every workspace entry
                // that is not yet cached.
                var rootAI = index.GetRoot(entry.Uri);
                if (rootAI?.assemblies == null)
                    continue;

                foreach (var item in rootAI.assemblies)
                {
                    if (item == null)
                        continue;
                    if (item.kind != AssemblyKind.Class && item.kind != AssemblyKind.Enum)
                        continue;
                    // Only top-level items are compared, by exact case-sensitive name, so nested
                    // types are never suggested.
                    if (item.name != typeName)
                        continue;

                    // The stripped form is what gets compared with the imports and written into
                    // the using text. An item in the bare Global namespace strips to null and is
                    // skipped.
                    string ns = StripGlobalPrefix(item.namespaces?.namespaces);
                    if (string.IsNullOrEmpty(ns))
                        continue;
                    if (importedSet.Contains(ns))
                        continue;
                    // Never suggest the file's own namespace back to the user.
                    if (!string.IsNullOrEmpty(fileOwnNamespace) && string.Equals(ns, fileOwnNamespace, StringComparison.Ordinal))
                        continue;
                    if (!seen.Add(ns))
                        continue;
                    ordered.Add(ns);
                }
            }
            return ordered;
        }

        /// <summary>
        /// The new directive goes on its own line right after the line holding the last existing
        /// using; with no usings it goes at the very start of the file. The range is empty, so the
        /// edit inserts without replacing anything.
        /// </summary>
        private static JObject BuildAddUsingEdit(string code, List<Using> existingUsings, string ns)
        {
            if (existingUsings != null && existingUsings.Count > 0)
            {
                var last = existingUsings[existingUsings.Count - 1];
                int insertOffset = ResolveDirectiveLineEnd(code, last);
                var lineIndex = new LineIndex(code);
                lineIndex.OffsetToPosition(insertOffset, out int line, out int ch);
                return new JObject
                {
                    ["range"] = LspProtocol.Range(line, ch, line, ch),
                    ["newText"] = "using " + ns + ";\n",
                };
            }

            return new JObject
            {
                ["range"] = LspProtocol.Range(0, 0, 0, 0),
                ["newText"] = "using " + ns + ";\n",
            };
        }

        private static void AppendOrganizeImports(string code, string uri, List<Using> existingUsings, JArray result)
        {
            // Offered whenever the file has two or more using directives, even when they are
            // already sorted and unique.
            if (existingUsings == null || existingUsings.Count < 2)
                return;

            var lineIndex = new LineIndex(code);
            var deduped = new List<string>(existingUsings.Count);
            // Duplicates are dropped case-insensitively, keeping the first spelling, and the rest
            // is sorted ordinally ignoring case. Example: 'System.IO', 'Alpha', 'system.io' become
            // 'Alpha', 'System.IO'.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < existingUsings.Count; i++)
            {
                string ns = existingUsings[i]?.usings;
                if (string.IsNullOrEmpty(ns))
                    continue;
                if (!seen.Add(ns))
                    continue;
                deduped.Add(ns);
            }
            deduped.Sort(StringComparer.OrdinalIgnoreCase);

            // The replaced region runs from the start of the first directive's line to just past
            // the newline that ends the last directive's line. The rewritten block, which ends
            // every line with '\n', therefore replaces whole lines.
            int regionStart = ResolveDirectiveLineStart(code, existingUsings[0]);
            int regionEnd = ResolveDirectiveLineEnd(code, existingUsings[existingUsings.Count - 1]);

            var newText = new System.Text.StringBuilder(deduped.Count * 24);
            for (int i = 0; i < deduped.Count; i++)
            {
                newText.Append("using ").Append(deduped[i]).Append(";\n");
            }

            lineIndex.OffsetToPosition(regionStart, out int startLine, out int startCh);
            lineIndex.OffsetToPosition(regionEnd, out int endLine, out int endCh);

            var edits = new JArray
            {
                new JObject
                {
                    ["range"] = LspProtocol.Range(startLine, startCh, endLine, endCh),
                    ["newText"] = newText.ToString(),
                },
            };

            result.Add(new JObject
            {
                ["title"] = "Organize Using Directives",
                ["kind"] = "source.organizeImports",
                ["edit"] = new JObject
                {
                    ["changes"] = new JObject
                    {
                        [uri] = edits,
                    },
                },
            });
        }

        /// <summary>
        /// Wraps whatever LspFormattingProvider returns as one refactor action; nothing is added
        /// when it yields no edits.
        /// </summary>
        private static void AppendFormatDocument(string code, string uri, JArray result)
        {
            var edits = LspFormattingProvider.Build(code);
            if (edits == null || edits.Count == 0)
                return;

            result.Add(new JObject
            {
                ["title"] = "Format Document",
                ["kind"] = "refactor",
                ["edit"] = new JObject
                {
                    ["changes"] = new JObject
                    {
                        [uri] = edits,
                    },
                },
            });
        }

        private static HashSet<string> BuildImportedSet(List<Using> usings)
        {
            // This set is ordinal, unlike the case-insensitive dedup in AppendOrganizeImports. An
            // import that differs only in case therefore does not hide a candidate namespace.
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (usings == null)
                return set;
            for (int i = 0; i < usings.Count; i++)
            {
                string ns = usings[i]?.usings;
                if (!string.IsNullOrEmpty(ns))
                    set.Add(ns);
            }
            return set;
        }

        /// <summary>
        /// Walks the file's top-level items and returns the namespace of the
        /// first class/enum that declares one.
        /// </summary>
        private static string GetFileNamespace(LspWorkspaceIndex index, string uri)
        {
            var rootAI = index?.GetRoot(uri);
            if (rootAI?.assemblies == null)
                return null;
            foreach (var item in rootAI.assemblies)
            {
                if (item == null)
                    continue;
                if (item.kind != AssemblyKind.Class && item.kind != AssemblyKind.Enum)
                    continue;
                // Returns the raw namespace, and Build strips the Global prefix afterwards. Items
                // after the first class or enum with a non-empty namespace are not consulted.
                string ns = item.namespaces?.namespaces;
                if (!string.IsNullOrEmpty(ns))
                    return ns;
            }
            return null;
        }

        /// <summary>
        /// Removes the parser-inserted "Global." prefix (case-sensitive);
        /// a bare "Global" yields null.
        /// </summary>
        private static string StripGlobalPrefix(string fullNs)
        {
            if (string.IsNullOrEmpty(fullNs))
                return null;
            const string Global = "Global";
            if (fullNs == Global)
                return null;
            const string prefix = Global + ".";
            // Example: 'Global.Game.UI' becomes 'Game.UI', while 'GlobalTools' is returned
            // unchanged because the prefix includes the dot.
            if (fullNs.StartsWith(prefix, StringComparison.Ordinal))
                return fullNs.Substring(prefix.Length);
            return fullNs;
        }

        /// <summary>
        /// Searches forward from the directive's end, clamped into the text, and returns the offset
        /// just after the newline that ends that line. With no later newline it returns the text
        /// length.
        /// </summary>
        private static int ResolveDirectiveLineEnd(string code, Using directive)
        {
            int end = directive != null ? directive.end : 0;
            if (end < 0)
                end = 0;
            if (end > code.Length)
                end = code.Length;

            int newlineIndex = code.IndexOf('\n', end);
            if (newlineIndex >= 0)
                return newlineIndex + 1;

            return code.Length;
        }

        private static int ResolveDirectiveLineStart(string code, Using directive)
        {
            if (string.IsNullOrEmpty(code))
                return 0;

            int end = directive != null ? directive.end : 0;
            if (end < 0)
                end = 0;
            if (end > code.Length)
                end = code.Length;

            // Top of the line containing the directive.
            int probe = end - 1;
            if (probe < 0)
                return 0;
            if (probe >= code.Length)
                probe = code.Length - 1;
            // Probing one character before the end keeps the search on the directive's own line.
            // Example: in 'using A;\nusing B;\n' the second directive ends at 17, and the probe at
            // 16 finds the newline at 8, so the line starts at 9.
            int newlineIndex = code.LastIndexOf('\n', probe);
            if (newlineIndex >= 0)
                return newlineIndex + 1;
            return 0;
        }
    }
}
