/*
 * Builds the code lens array for one document: a references lens on each named class directly
 * under the index root, and a run-test lens on each member function of those classes whose name
 * starts with "Test_". Build gets the text and line index from the open document first and from
 * workspace content second. It returns an empty array for framework entries or when the index,
 * root, text or line index is missing. Each class lens asks LspReferenceScanner for occurrences,
 * drops the declaration itself and caps the count. It then converts offsets to positions, using
 * line indexes cached per URI for the length of one Build call.
 */
using System;
using System.Collections.Generic;
using Mivalix.Assemblies;
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp.Providers
{
    public static class LspCodeLensProvider
    {
        /// <summary>
        /// Most references listed per class lens; past this the title reads "50+ references" and
        /// the locations hold only the first 50.
        /// </summary>
        const int RefCap = 50;

        public static JArray Build(string uri, LspWorkspaceIndex index, LspWorkspace workspace, LspDocumentManager documents)
        {
            var result = new JArray();
            if (string.IsNullOrEmpty(uri) || index == null) return result;

            var entry = workspace?.GetByUri(uri);
            if (entry != null && entry.IsFramework) return result;

            var root = index.GetRoot(uri);
            if (root == null || root.assemblies == null) return result;

            var text = GetText(uri, documents, workspace);
            if (string.IsNullOrEmpty(text)) return result;

            var lineIndex = GetLineIndex(uri, text, documents);
            if (lineIndex == null) return result;

            // Per-call cache with case-insensitive keys, seeded with the current document so
            // references inside it reuse the same line index.
            var lineIndices = new Dictionary<string, LineIndex>(StringComparer.OrdinalIgnoreCase);
            lineIndices[uri] = lineIndex;

            foreach (var item in root.assemblies) {
                // A class with a negative start is skipped because its offset can't be mapped to a
                // position.
                if (!(item is Class cls) || string.IsNullOrEmpty(cls.name) || cls.start < 0) continue;

                EmitClassLens(cls, uri, lineIndex, lineIndices, index, workspace, documents, result);

                if (cls.assemblies == null) continue;
                foreach (var member in cls.assemblies) {
                    // Test lenses come only from class members; a "Test_" function directly under
                    // the root gets none.
                    if (!(member is Function fn) || string.IsNullOrEmpty(fn.name) || !fn.name.StartsWith("Test_", StringComparison.Ordinal)) continue;
                    if (fn.start < 0) continue;
                    EmitRunTestLens(fn, uri, lineIndex, result);
                }
            }

            return result;
        }

        static void EmitClassLens(Class cls, string uri, LineIndex lineIndex,
            Dictionary<string, LineIndex> lineIndices, LspWorkspaceIndex index,
            LspWorkspace workspace, LspDocumentManager documents, JArray result)
        {
            int nameLen = cls.name.Length;
            int declStart = cls.start;
            // The lens range spans only the name, with cls.start taken as the name's offset: start
            // 120 and name "Player" give offsets 120 to 126.
            int declEnd = cls.start + nameLen;

            // Describes the class as a top-level symbol matched by its bare name, so the scanner
            // searches for that name across the workspace.
            var symbol = new ResolvedSymbol {
                Name = cls.name,
                MatchNames = new List<string> { cls.name },
                Scope = SymbolScope.TopLevel,
                DeclNode = cls,
                DeclUri = uri,
                DeclStart = declStart,
                DeclEnd = declEnd,
                EnclosingClass = null,
                IsFramework = false,
            };

            var occurrences = LspReferenceScanner.FindOccurrences(symbol, index, workspace, documents);
            int capped = 0;
            var filtered = new List<Occurrence>();
            bool hitCap = false;
            if (occurrences != null) {
                for (int i = 0; i < occurrences.Count; i++) {
                    var occ = occurrences[i];
                    if (occ == null) continue;
                    // Skips the declaration itself, matched by URI (ignoring case) and exact span,
                    // so it isn't counted as a reference.
                    if (string.Equals(occ.Uri, uri, StringComparison.OrdinalIgnoreCase)
                        && occ.Start == declStart && occ.End == declEnd) continue;
                    capped++;
                    // The count is bumped before the check, so the loop stops at the first reference
                    // past RefCap and the title switches to "50+ references".
                    if (capped > RefCap) { hitCap = true; break; }
                    filtered.Add(occ);
                }
            }

            // Counts of 0, 1 and 51 or more give "0 references", "1 reference" and "50+
            // references".
            string title = hitCap ? RefCap + "+ references" : capped + " reference" + (capped == 1 ? "" : "s");

            var locations = new JArray();
            for (int i = 0; i < filtered.Count; i++) {
                var occ = filtered[i];
                if (occ == null || string.IsNullOrEmpty(occ.Uri)) continue;
                var occLineIndex = GetCachedLineIndex(occ.Uri, lineIndices, workspace, documents);
                // A reference whose file has no line index or text is left out of the locations
                // but still counted in the title.
                if (occLineIndex == null) continue;
                occLineIndex.OffsetToPosition(occ.Start, out int osl, out int osc);
                occLineIndex.OffsetToPosition(occ.End, out int oel, out int oec);
                locations.Add(LspProtocol.Location(occ.Uri, LspProtocol.Range(osl, osc, oel, oec)));
            }

            lineIndex.OffsetToPosition(declStart, out int sl, out int sc);
            lineIndex.OffsetToPosition(declEnd, out int el, out int ec);
            var range = LspProtocol.Range(sl, sc, el, ec);
            var pos = LspProtocol.Position(sl, sc);
            // The arguments are the document URI, the start position of the class name and the
            // list of reference locations, in that order.
            var command = new JObject {
                ["title"] = title,
                ["command"] = "editor.action.showReferences",
                ["arguments"] = new JArray { uri, pos, locations },
            };

            result.Add(new JObject { ["range"] = range, ["command"] = command });
        }

        static void EmitRunTestLens(Function fn, string uri, LineIndex lineIndex, JArray result)
        {
            int nameLen = fn.name.Length;
            int declStart = fn.start;
            int declEnd = fn.start + nameLen;

            lineIndex.OffsetToPosition(declStart, out int sl, out int sc);
            lineIndex.OffsetToPosition(declEnd, out int el, out int ec);
            var range = LspProtocol.Range(sl, sc, el, ec);

            // The client command gets only the document URI and the function name; nothing here
            // runs the test.
            var command = new JObject {
                ["title"] = "▶ Run Test",
                ["command"] = "uniscript.runTest",
                ["arguments"] = new JArray { uri, fn.name },
            };

            result.Add(new JObject { ["range"] = range, ["command"] = command });
        }

        static string GetText(string uri, LspDocumentManager documents, LspWorkspace workspace)
        {
            var doc = documents?.Get(uri);
            // Open-buffer text comes first so unsaved edits are used; empty buffer text falls back
            // to workspace content.
            if (doc != null && !string.IsNullOrEmpty(doc.Text)) return doc.Text;
            var entry = workspace?.GetByUri(uri);
            return entry?.Content;
        }

        static LineIndex GetLineIndex(string uri, string code, LspDocumentManager documents)
        {
            var doc = documents?.Get(uri);
            // The open document's line index is reused; otherwise a new one is built from the text
            // passed in.
            if (doc?.LineIndex != null) return doc.LineIndex;
            return code == null ? null : new LineIndex(code);
        }

        static LineIndex GetCachedLineIndex(string uri, Dictionary<string, LineIndex> cache,
            LspWorkspace workspace, LspDocumentManager documents)
        {
            if (cache.TryGetValue(uri, out var existing)) return existing;

            var doc = documents?.Get(uri);
            if (doc?.LineIndex != null) {
                cache[uri] = doc.LineIndex;
                return doc.LineIndex;
            }

            var text = workspace?.GetByUri(uri)?.Content;
            // A null is cached too, so a URI with no text isn't looked up again during the same
            // call.
            if (string.IsNullOrEmpty(text)) {
                cache[uri] = null;
                return null;
            }

            var idx = new LineIndex(text);
            cache[uri] = idx;
            return idx;
        }
    }
}
