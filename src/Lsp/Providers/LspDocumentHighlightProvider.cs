using System;
using System.Collections.Generic;
using Mivalix.Assemblies;
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp.Providers
{
    /// <summary>
    /// LSP textDocument/documentHighlight. Given the cursor position, resolves
    /// the symbol under the cursor through the shared <see cref="LspReferenceScanner"/>
    /// (so go-to-references, document-highlight, and reference counts agree on what
    /// "this symbol" means) and returns the set of textual occurrences within the
    /// enclosing file only.
    ///
    /// Each occurrence is classified by its surrounding context:
    ///   • WRITE (kind=3) — assignment-like trailing `=`, `+=`, `-=`, `*=`, `/=`, `&amp;=`, `|=`.
    ///   • TEXT  (kind=1) — the declaration site when it isn't followed by an assignment.
    ///   • READ  (kind=2) — every other matching occurrence.
    ///
    /// Unlike <c>textDocument/references</c>, documentHighlight is scoped to the
    /// enclosing file — the spec is explicit that this is the "highlights in the same
    /// document" primitive.
    /// </summary>
    public static class LspDocumentHighlightProvider
    {
        // LSP DocumentHighlightKind (integer constants — see protocol spec).
        private const int KindText  = 1;
        /// <summary>
        /// These values are fixed by the protocol. Changing them changes how clients colour the
        /// highlights.
        /// </summary>
        private const int KindRead  = 2;
        private const int KindWrite = 3;

        /// <summary>
        /// Returns the document-highlight array for the symbol under <paramref name="offset"/>.
        /// Empty array (never null) when the symbol can't be resolved or the file is
        /// unknown — the LSP contract is "always return a result, even if empty".
        /// </summary>
        public static JArray Build(string code, int offset, string uri,
            LspWorkspaceIndex index, LspWorkspace workspace, LspDocumentManager documents)
        {
            var results = new JArray();
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(uri)) return results;

            // Resolution is shared with the references feature, so highlight and references cannot
            // disagree about which symbol is meant.
            ResolvedSymbol sym = LspReferenceScanner.Resolve(code, offset, uri, index, workspace, documents);
            if (sym == null) return results;

            // Same multi-name union as Find All References. Document-highlight then scopes
            // the surviving names to the open file only.
            var names = (sym.MatchNames != null && sym.MatchNames.Count > 0)
                ? sym.MatchNames
                : new List<string> { sym.Name };

            // Use the comment/string-masked code shared with LspReferenceScanner and
            // LspLocalVarParser, so highlight matches the same occurrences Find All
            // References would return for the same file.
            string masked = LspLocalVarParser.MaskCommentsAndStrings(code, 0, code.Length);
            // Prefer the open document's cached index. Offsets are then computed on the same text
            // the client shows.
            var lineIndex = GetLineIndex(uri, code, documents);
            if (lineIndex == null) return results;

            // Several name variants can match the same span. The set keeps each (start, end) pair
            // once.
            var seen = new HashSet<(int, int)>();
            var hits = new List<(int start, int end)>();
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                ScanFileForWord(masked, name, hits, seen);
            }

            // Decide READ/WRITE per hit, then build the JArray.
            bool isDeclFile = string.Equals(sym.DeclUri, uri, StringComparison.OrdinalIgnoreCase);
            foreach (var h in hits)
            {
                int kind = ClassifyKind(masked, h.end);
                // The declaration site keeps WRITE when it is assigned; otherwise it is
                // reported as TEXT rather than READ.
                if (isDeclFile && h.start == sym.DeclStart && h.end == sym.DeclEnd)
                {
                    kind = (kind == KindWrite) ? KindWrite : KindText;
                }
                lineIndex.OffsetToPosition(h.start, out int sl, out int sc);
                lineIndex.OffsetToPosition(h.end,   out int el, out int ec);
                results.Add(new JObject
                {
                    ["range"] = LspProtocol.Range(sl, sc, el, ec),
                    ["kind"] = kind,
                });
            }
            return results;
        }

        /// <summary>
        /// Identifier matches only — not a substring match. `count` doesn't match `counter`
        /// or `winCount`. The masked code already has comments and strings spaced out, so
        /// identifier-boundary checks naturally skip their content. Adds new (start,end)
        /// pairs into <paramref name="outHits"/> and de-dups via <paramref name="seen"/> so
        /// the caller can union across multiple name variants without emitting duplicate
        /// ranges.
        /// </summary>
        private static void ScanFileForWord(string masked, string name,
            List<(int start, int end)> outHits, HashSet<(int, int)> seen)
        {
            int nameLen = name.Length;
            if (nameLen == 0) return;
            int n = masked.Length;
            int i = 0;
            while (i <= n - nameLen)
            {
                // After a hit, the scan moves on by one character, not by the name length. A match
                // rejected for a bad boundary can't hide a later overlapping one.
                int idx = masked.IndexOf(name, i, n - i, StringComparison.Ordinal);
                if (idx < 0) break;
                int end = idx + nameLen;
                bool leftOk  = idx == 0 || !LspIdentUtil.IsIdentChar(masked[idx - 1]);
                // Both ends must fall on identifier boundaries. For example, `count` inside
                // `counter` fails the right-hand check.
                bool rightOk = end >= n || !LspIdentUtil.IsIdentChar(masked[end]);
                if (leftOk && rightOk && seen.Add((idx, end)))
                    outHits.Add((idx, end));
                i = idx + 1;
            }
        }

        /// <summary>
        /// Decide WRITE vs READ from the byte after the hit. Treat any compound/simple
        /// assignment (`=`, `+=`, `-=`, `*=`, `/=`, `&amp;=`, `|=`) as a write — `==` is a read.
        /// </summary>
        private static int ClassifyKind(string masked, int end)
        {
            int n = masked.Length;
            int j = end;
            // Skip whitespace, including line breaks.
            while (j < n && (masked[j] == ' ' || masked[j] == '\t' || masked[j] == '\r' || masked[j] == '\n')) j++;
            if (j < n)
            {
                char c = masked[j];
                // Compound assignment ops are read-then-write; for highlighting purposes
                // they count as a write (the symbol is being mutated).
                if ((c == '+' || c == '-' || c == '*' || c == '/' || c == '&' || c == '|')
                    && j + 1 < n && masked[j + 1] == '=')
                {
                    // Excludes three-character forms such as `+==`, which this rule would
                    // otherwise treat as an assignment.
                    if (j + 2 >= n || masked[j + 2] != '=')
                    {
                        return KindWrite;
                    }
                }
                // `==` is a comparison and stays a read. A lone `=` at the very end of the file
                // still counts as a write.
                if (c == '=' && (j + 1 >= n || masked[j + 1] != '='))
                {
                    return KindWrite;
                }
            }
            return KindRead;
        }

        private static LineIndex GetLineIndex(string uri, string code, LspDocumentManager documents)
        {
            var doc = documents?.Get(uri);
            if (doc?.LineIndex != null) return doc.LineIndex;
            if (code == null) return null;
            return new LineIndex(code);
        }
    }
}
