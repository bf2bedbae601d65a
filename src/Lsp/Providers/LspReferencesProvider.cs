/*
 * Answers a find-references request. LspReferenceScanner resolves the symbol at the offset and
 * collects its occurrences, and each occurrence becomes an LSP Location in its own file. When
 * includeDeclaration is false, an occurrence is dropped if its uri (ignoring case), start and end
 * all match the symbol's declaration exactly. Offsets become line and character through a
 * per-request cache of line indexes keyed by uri.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp.Providers
{
    public static class LspReferencesProvider
    {
        public static JArray Build(
            string code, int offset, string uri, bool includeDeclaration,
            LspWorkspaceIndex index, LspWorkspace workspace, LspDocumentManager documents)
        {
            var result = new JArray();

            ResolvedSymbol sym = LspReferenceScanner.Resolve(code, offset, uri, index, workspace, documents);
            if (sym is null) return result;

            List<Occurrence> occurrences = LspReferenceScanner.FindOccurrences(sym, index, workspace, documents);
            if (occurrences is null || occurrences.Count == 0) return result;

            var lineIndexCache = new Dictionary<string, LineIndex>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < occurrences.Count; i++)
            {
                Occurrence occ = occurrences[i];
                // An occurrence without a uri cannot form a Location, so it is skipped.
                if (occ is null || string.IsNullOrEmpty(occ.Uri)) continue;

                if (!includeDeclaration)
                {
                    bool isDecl = string.Equals(occ.Uri, sym.DeclUri, StringComparison.OrdinalIgnoreCase)
                                  && occ.Start == sym.DeclStart
                                  && occ.End == sym.DeclEnd;
                    if (isDecl) continue;
                }

                LineIndex li = GetLineIndex(occ.Uri, lineIndexCache, workspace, documents);
                // A file with no open document and no stored content is skipped instead of failing
                // the whole request.
                if (li is null) continue;

                li.OffsetToPosition(occ.Start, out int sl, out int sch);
                li.OffsetToPosition(occ.End,   out int el, out int ech);
                result.Add(LspProtocol.Location(occ.Uri, LspProtocol.Range(sl, sch, el, ech)));
            }

            return result;
        }

        /// <summary>
        /// Prefers the open document's line index, whose text may be newer than the stored content,
        /// and otherwise builds one from workspace content. An empty or missing file caches null,
        /// so later occurrences in that file skip the lookup.
        /// </summary>
        private static LineIndex GetLineIndex(
            string uri,
            Dictionary<string, LineIndex> cache,
            LspWorkspace workspace,
            LspDocumentManager documents)
        {
            if (cache.TryGetValue(uri, out LineIndex li)) return li;

            LspDocumentManager.Document openDoc = documents?.Get(uri);
            if (openDoc?.LineIndex != null)
            {
                cache[uri] = openDoc.LineIndex;
                return openDoc.LineIndex;
            }

            string content = workspace?.GetByUri(uri)?.Content;
            if (string.IsNullOrEmpty(content)) { cache[uri] = null; return null; }

            li = new LineIndex(content);
            cache[uri] = li;
            return li;
        }
    }
}
