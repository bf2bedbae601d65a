using System;
using System.Collections.Generic;
using Mivalix.Assemblies;
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp.Providers
{
    /// <summary>
    ///   <c>textDocument/selectionRange</c> provider — VS Code's "Expand Selection" (Shift+Alt+Right) and
    ///   "Shrink Selection" (Shift+Alt+Left). Each request position becomes the innermost link in a chain:
    ///   ident token → enclosing parens / braces → bounding statement / expression → enclosing
    ///   function → enclosing class → file. The VS Code client walks up the <c>parent</c> chain as the user
    ///   keeps pressing Shift+Alt+Right and back down on Shift+Alt+Left.
    ///
    ///   <para><b>Why a server-side provider:</b> the client could grow a chain naively using
    ///   <c>findOutwardsTextRange</c>-style logic, but the AST already gives us exact ranges for declarations
    ///   and the tokeniser already gives us exact ranges for ident tokens. Stitching the two together is trivial
    ///   on the server and would otherwise require the client to reimplement enough of the language to walk the
    ///   tree.</para>
    /// </summary>
    public static class LspSelectionRangeProvider
    {
        /// <summary>
        /// Build one selection-range chain per request position. The returned array is parallel to
        /// <paramref name="positions"/>; entries are <c>{ range, parent? }</c> objects, ready to drop straight
        /// into the handler's <c>JObject.result</c>.
        /// </summary>
        public static JArray Build(string code, JArray positions, LspWorkspaceIndex index, string uri)
        {
            JArray results = new JArray();
            // An empty or missing position list yields an empty array, so the result stays
            // parallel to the request only when positions exist; null code also returns empty
            // rather than throwing.
            if (String.IsNullOrEmpty(code) || positions == null || positions.Count == 0) return results;

            LineIndex lineIndex = new LineIndex(code);

            for (int i = 0; i < positions.Count; i++)
            {
                JToken p = positions[i];
                // Missing or null line/character fields fall back to 0, so a malformed position
                // resolves to the start of the file instead of failing the whole request.
                int line = p?["line"]?.Value<int?>() ?? 0;
                int ch = p?["character"]?.Value<int?>() ?? 0;
                int offset = lineIndex.PositionToOffset(line, ch);

                JObject chain = BuildChainForOffset(code, offset, lineIndex, index, uri);
                // When no chain can be built the entry is still added as an empty range at the
                // cursor, keeping the result array index-aligned with the positions array.
                if (chain != null) results.Add(chain);
                else results.Add(new JObject { ["range"] = LspProtocol.Range(line, ch, line, ch) });
            }
            return results;
        }

        /// <summary>
        /// Walk outward from <paramref name="offset"/>, emitting one selection-range entry per "natural" text
        /// boundary we recognise. Each entry is the inner-most remaining layer nested inside its outer parent.
        /// </summary>
        private static JObject BuildChainForOffset(string code, int offset, LineIndex lineIndex, LspWorkspaceIndex index, string uri)
        {
            List<(int Start, int End)> layers = new List<(int, int)>();

            // 1. Start at the enclosing identifier (or the bare offset if there's no ident at the cursor).
            if (offset < 0) offset = 0;
            // Clamping keeps the ident and bracket scanners inside the string; a position past the
            // end of the file becomes the end offset.
            if (offset > code.Length) offset = code.Length;

            int identStart = LspIdentUtil.IdentStart(code, offset);
            int identEnd   = LspIdentUtil.IdentEnd(code, offset);
            // At whitespace or punctuation the ident bounds may be equal, giving a zero-width
            // first layer such as (12, 12) at the cursor.
            AddLayer(layers, identStart, identEnd);

            // 2. Walk upward through the textual structure: paren-group containing this ident, then
            //    brace-group containing that, then bounded statement / expression, then up to full doc.
            int curStart = identStart, curEnd = identEnd;
            // The cap of 64 bounds the walk even if a heuristic keeps returning new but unhelpful
            // ranges; each accepted step strictly widens, so a real file normally stops much
            // sooner.
            for (int guard = 0; guard < 64; guard++)
            {
                if (!ExpandTextLayer(code, curStart, curEnd, out int newStart, out int newEnd)) break;
                if (newStart == curStart && newEnd == curEnd) break;      // no progress; bail
                AddLayer(layers, newStart, newEnd);
                curStart = newStart;
                curEnd   = newEnd;
                if (newStart <= 0 && newEnd >= code.Length) break;        // whole file
            }

            // 3. If a workspace index is available, look up the enclosing function and class by offset and
            //    add their AST ranges as further layers so "Expand" can jump straight to the declaration.
            if (index != null)
            {
                // The AST lookup uses the original cursor offset, not the widened text range, so
                // function and class layers belong to where the user clicked.
                AssemblyItem declaring = index.FindEnclosing(uri, offset);

                // Function is added before class because layers must run inner to outer; AddLayer
                // drops either one if it does not contain the layer before it.
                AssemblyItem fn = WalkUpTo(declaring, AssemblyKind.Function);
                if (fn != null) AddItemLayer(layers, fn);

                AssemblyItem cls = WalkUpTo(declaring, AssemblyKind.Class);
                if (cls != null) AddItemLayer(layers, cls);
            }

            // Final whole-document layer (no extra coverage if a function/file already spans whole doc).
            AddLayer(layers, 0, code.Length);

            // Never true in practice since the whole-document layer is always added when code is
            // non-empty, but it guards the linked-list build below.
            if (layers.Count == 0) return null;

            // Layers are ordered innermost → outermost. Build a linked list.
            JObject head = null, tail = null;
            for (int i = 0; i < layers.Count; i++)
            {
                var (s, e) = layers[i];
                lineIndex.OffsetToPosition(s, out int sl, out int sc);
                lineIndex.OffsetToPosition(e, out int el, out int ec);
                JObject node = new JObject { ["range"] = LspProtocol.Range(sl, sc, el, ec) };
                // Each node's parent is the next wider layer, so the head is the innermost range
                // and the file range ends the chain with no parent.
                if (tail != null) tail["parent"] = node;
                else head = node;
                tail = node;
            }
            return head;
        }

        // ----- text-walk helpers -----

        /// <summary>Append unless the new layer would equal the previous one (avoids zero-progress chains).</summary>
        private static void AddLayer(List<(int Start, int End)> layers, int start, int end)
        {
            // Rejects the -1 markers and inverted ranges from failed scans.
            if (start < 0 || end < start) return;
            if (layers.Count == 0) { layers.Add((start, end)); return; }
            // A layer that is not a strict superset of the last one is dropped, e.g. last (10, 20)
            // and new (12, 30) is skipped, because LSP requires each parent to contain its child.
            var last = layers[layers.Count - 1];
            // Only add if the new layer actually widens (or stays contained — never narrower than the last).
            if (start <= last.Start && end >= last.End && (start < last.Start || end > last.End))
                layers.Add((start, end));
        }

        /// <summary>Emit a layer for the AST item's <c>[start, end)</c> range. Skips items without a usable range.</summary>
        private static void AddItemLayer(List<(int Start, int End)> layers, AssemblyItem item)
        {
            if (item == null) return;
            // Items without a start fall back to home; with no end they get a one-character range,
            // e.g. home 40 gives (40, 41).
            int s = item.start >= 0 ? item.start : item.home;
            int e = item.end >= 0 ? item.end : (s >= 0 ? s + 1 : -1);
            if (s < 0 || e < s) return;
            AddLayer(layers, s, e);
        }

        /// <summary>Walk up the AST parent chain until we find a node of the given kind (or reach the root).</summary>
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
        ///   Given the current enclosing text range <c>[curStart, curEnd)</c>, find the next outer text layer:
        ///   the nearest unmatched <c>(</c>…<c>)</c> or <c>{</c>…<c>}</c> pair, OR the bounding statement /
        ///   expression that wraps the current layer (if no enclosure is found).
        /// </summary>
        private static bool ExpandTextLayer(string code, int curStart, int curEnd, out int newStart, out int newEnd)
        {
            newStart = -1;
            newEnd = -1;

            // 1. Nearest enclosing paren group whose interior contains the current range (or its tail end).
            int parenOpen = FindMatchingOpen(code, curStart, '(', ')');
            int braceOpen = FindMatchingOpen(code, curStart, '{', '}');

            // Pick whichever encloses while still being wider than what we already have.
            int parenClose = parenOpen >= 0 ? FindMatchingClose(code, parenOpen, '(', ')') : -1;
            int braceClose = braceOpen >= 0 ? FindMatchingClose(code, braceOpen, '{', '}') : -1;

            (int s, int e) parenLayer = (-1, -1), braceLayer = (-1, -1);
            if (parenOpen >= 0 && parenClose > parenOpen)
            {
                int innerStart = parenOpen + 1, innerEnd = parenClose;
                // The interior without the brackets is offered first; once the interior already
                // equals the current range, the next step takes the brackets themselves, e.g.
                // "(a)" at 5..8 goes 6..7 then 5..8.
                if (innerStart <= curStart && innerEnd >= curEnd && (innerStart < curStart || innerEnd > curEnd))
                    parenLayer = (innerStart, innerEnd);
                else if (parenOpen < curStart || parenClose + 1 > curEnd)
                    parenLayer = (parenOpen, parenClose + 1);
            }
            if (braceOpen >= 0 && braceClose > braceOpen)
            {
                int innerStart = braceOpen + 1, innerEnd = braceClose;
                if (innerStart <= curStart && innerEnd >= curEnd && (innerStart < curStart || innerEnd > curEnd))
                    braceLayer = (innerStart, innerEnd);
                else if (braceOpen < curStart || braceClose + 1 > curEnd)
                    braceLayer = (braceOpen, braceClose + 1);
            }

            // 2. Bounded statement / expression enclosing the current range (cheap heuristic).
            (int s, int e) stmtLayer = FindEnclosingStatement(code, curStart, curEnd);

            // 3. Pick the tightest legal layer — legal means strictly contains the current range.
            (int s, int e) chosen = (-1, -1);
            // Among the three candidates the narrowest strict expansion wins; ties keep the
            // earlier one, so paren beats brace beats statement at equal width.
            if (IsStrictExpansion(parenLayer, curStart, curEnd) && IsTighter(parenLayer, chosen)) chosen = parenLayer;
            if (IsStrictExpansion(braceLayer, curStart, curEnd) && IsTighter(braceLayer, chosen)) chosen = braceLayer;
            if (IsStrictExpansion(stmtLayer,  curStart, curEnd) && IsTighter(stmtLayer,  chosen)) chosen = stmtLayer;

            if (chosen.s < 0) return false;
            newStart = chosen.s;
            newEnd   = chosen.e;
            return true;
        }

        /// <summary>True if <paramref name="layer"/> strictly contains <c>[curStart, curEnd)</c>.</summary>
        private static bool IsStrictExpansion((int s, int e) layer, int curStart, int curEnd)
        {
            if (layer.s < 0 || layer.e < layer.s) return false;
            if (layer.s > curStart) return false;
            if (layer.e < curEnd) return false;
            return layer.s < curStart || layer.e > curEnd;
        }

        private static bool IsTighter((int s, int e) candidate, (int s, int e) current)
        {
            // The (-1, -1) marker means nothing has been chosen yet, so any legal candidate wins.
            if (current.s < 0) return true;
            int cWidth = candidate.e - candidate.s;
            int curWidth = current.e - current.s;
            return cWidth < curWidth;
        }

        /// <summary>
        ///   Scan left from <paramref name="from"/> for the nearest <paramref name="open"/> character that
        ///   has no matching <paramref name="close"/> between it and <paramref name="from"/>. -1 if none.
        ///   Skips string literals and comments.
        /// </summary>
        private static int FindMatchingOpen(string code, int from, char open, char close)
        {
            // Scanning runs from from - 1 leftwards, so a bracket exactly at from is not treated
            // as enclosing.
            if (String.IsNullOrEmpty(code) || from <= 0) return -1;

            int depth = 0;
            for (int i = from - 1; i >= 0; i--)
            {
                char c = code[i];
                // Skip over strings and comments walking backward — cheap approximation of the C# lexer.
                if (c == '"' || c == '\'')
                {
                    int s = ScanStringBackward(code, i, c);
                    if (s < 0) return -1;
                    // s is the opening quote; the loop's decrement then moves to the character
                    // before it.
                    i = s;   // the loop's -- continues just before the string
                    continue;
                }
                if (c == '/' && i > 0 && code[i - 1] == '*')
                {
                    int s = ScanBlockCommentBackward(code, i - 1);
                    if (s < 0) return -1;
                    i = s;
                    continue;
                }
                // Runs once per character examined, rescanning from line start each time, so the
                // walk is quadratic in line length on long lines.
                if (IsInLineComment(code, i))
                {
                    // Skip to the comment's "//", so code before it on the line is still walked.
                    int lineStart = i;
                    while (lineStart > 0 && code[lineStart - 1] != '\n') lineStart--;
                    i = code.IndexOf("//", lineStart, StringComparison.Ordinal);
                    continue;
                }

                // A close seen while walking left belongs to a group that ends before the cursor,
                // so it must be cancelled by one open before an open can enclose.
                if (c == close) depth++;
                else if (c == open)
                {
                    if (depth == 0) return i;
                    depth--;
                }
            }
            return -1;
        }

        /// <summary>
        ///   Given an <paramref name="openIdx"/> for <paramref name="open"/>, find the matching
        ///   <paramref name="close"/> on the right. Skips strings / comments. -1 if unbalanced.
        /// </summary>
        private static int FindMatchingClose(string code, int openIdx, char open, char close)
        {
            if (String.IsNullOrEmpty(code) || openIdx < 0 || openIdx >= code.Length) return -1;

            int depth = 0;
            // The scan starts at the open itself, so depth becomes 1 there and the matching close
            // brings it back to 0.
            for (int i = openIdx; i < code.Length; i++)
            {
                char c = code[i];
                if (c == '"' || c == '\'')
                {
                    int e = ScanStringForward(code, i, c);
                    if (e < 0) return -1;
                    i = e;   // jump to closing quote; the loop's ++ continues past it
                    continue;
                }
                if (c == '/' && i + 1 < code.Length && code[i + 1] == '/')
                {
                    while (i < code.Length && code[i] != '\n') i++;   // skip line comment
                    continue;
                }
                if (c == '/' && i + 1 < code.Length && code[i + 1] == '*')
                {
                    i += 2;
                    while (i + 1 < code.Length && !(code[i] == '*' && code[i + 1] == '/')) i++;
                    // When the comment is unterminated, i can reach code.Length; the loop
                    // condition then ends the scan and -1 is returned.
                    i += 1; // loop ++ moves past the '/'
                    continue;
                }

                if (c == open) depth++;
                else if (c == close)
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        private static int ScanStringBackward(string code, int endQuote, char quote)
        {
            // Walk back from endQuote - 1 to find the opening quote, honouring backslash escapes.
            for (int i = endQuote - 1; i >= 0; i--)
            {
                if (code[i] == quote)
                {
                    // Count preceding backslashes — even count means unescaped.
                    int backs = 0;
                    for (int j = i - 1; j >= 0 && code[j] == '\\'; j--) backs++;
                    // An odd run of backslashes means this quote is escaped, e.g. \" inside a
                    // string, so the scan keeps going left.
                    if ((backs & 1) == 0) return i;     // even → unescaped open quote
                }
                // Strings are treated as single-line; reaching a newline means the quote was not a
                // string end, and the caller gives up on the whole bracket search.
                if (code[i] == '\n') return -1;        // string didn't pass a newline
            }
            return -1;
        }

        private static int ScanStringForward(string code, int startQuote, char quote)
        {
            for (int i = startQuote + 1; i < code.Length; i++)
            {
                // The skip also jumps over an escaped quote, so "a\"b" ends at the last quote.
                if (code[i] == '\\') { i++; continue; }          // skip escaped char
                if (code[i] == quote) return i;
                if (code[i] == '\n') return -1;                  // unterminated string
            }
            return -1;
        }

        private static int ScanBlockCommentBackward(string code, int closeStarIdx)
        {
            for (int i = closeStarIdx - 1; i > 0; i--)
            {
                if (code[i] == '*' && code[i - 1] == '/') return i - 1;
            }
            return -1;
        }

        private static bool IsInLineComment(string code, int i)
        {
            // Walk from beginning of the line; if we encounter '//' before any non-space code, treat
            // position i as a comment location. Simplistic, but the only caller is FindMatchingOpen and
            // it tolerates false negatives (the paren scanner just won't see the open).
            int lineStart = i;
            while (lineStart > 0 && code[lineStart - 1] != '\n') lineStart--;
            for (int j = lineStart; j < i; j++)
            {
                if (j + 1 < code.Length && code[j] == '/' && code[j + 1] == '/') return true;
                // A quote before any "//" stops the check, so "//" inside a string does not mark
                // the rest of the line as comment.
                if (code[j] == '"' || code[j] == '\'') break; // inside a string
            }
            return false;
        }

        /// <summary>
        ///   Find the textually enclosing statement / expression of the given range — the shortest range
        ///   bounded by statement terminators (<c>;</c> or <c>{</c>/<c>}</c>) that contains the current
        ///   range and isn't equal to it. -1,-1 if none.
        /// </summary>
        private static (int s, int e) FindEnclosingStatement(string code, int curStart, int curEnd)
        {
            if (String.IsNullOrEmpty(code)) return (-1, -1);

            // Walk left to the previous terminator.
            int leftStop = curStart - 1;
            while (leftStop >= 0)
            {
                char c = code[leftStop];
                if (c == ';' || c == '{' || c == '}') break;
                leftStop--;
            }
            // No terminator to the left means the statement starts at file start; otherwise start
            // just after the ';', '{' or '}'.
            if (leftStop < 0) leftStop = 0;
            else leftStop++; // move past the terminator

            // Walk right to the next terminator.
            int rightStop = curEnd;
            while (rightStop < code.Length)
            {
                char c = code[rightStop];
                // The ';' is included in the statement range, while a brace on the right is left
                // outside.
                if (c == ';') { rightStop++; break; }
                if (c == '{' || c == '}') break;
                rightStop++;
            }

            // Trim leading whitespace so the layer doesn't start with a blank line.
            while (leftStop < rightStop && leftStop < code.Length && IsWhitespace(code[leftStop])) leftStop++;

            if (leftStop < 0 || rightStop > code.Length || leftStop >= rightStop) return (-1, -1);
            // Rejects the case where whitespace trimming moved the start past the current range.
            if (leftStop > curStart || rightStop < curEnd) return (-1, -1); // doesn't enclose
            if (leftStop == curStart && rightStop == curEnd) return (-1, -1); // identical, no progress

            return (leftStop, rightStop);
        }

        private static bool IsWhitespace(char c) => c == ' ' || c == '\t' || c == '\r' || c == '\n';
    }
}
