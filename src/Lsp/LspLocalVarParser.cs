/*
 * Finds local variable declarations and parameters inside a code body, given as offsets into the
 * full text, and gives each one a visibility range. Parse records parameters as visible over the
 * whole body and blanks comments and string or character literals to spaces. ScanBody then walks
 * the braces, and at each statement start TryParseDeclaration or ParseForHeader matches a type or
 * var followed by a name. A statement declaration is visible from its statement start to the close
 * of its innermost block; a loop header variable is visible from its name to the end of the loop
 * body. Masking keeps the text's length and newlines, so every offset stays valid against the
 * original text. FindLocalAt and FindLocalReferences work on the ranges that Parse produces.
 */
using System.Collections.Generic;

namespace Mivalix.Lsp
{
    /// <summary>
    /// One declared name; all offsets are absolute positions in the full source text, not relative
    /// to the body. Repeated or shadowing names give separate entries, and FindLocalAt chooses
    /// between them by range width.
    /// </summary>
    public sealed class LocalVar
    {
        /// <summary>
        /// The identifier text exactly as read, so a leading '@' is kept.
        /// </summary>
        public string Name;
        public int DeclStart;      // start offset of the declared name
        public int DeclEnd;        // end offset of the declared name
        public int ScopeStart;     // start offset of the scope where this decl is visible
        /// <summary>
        /// FindLocalAt treats this end as inclusive.
        /// </summary>
        public int ScopeEnd;       // end offset (visibility range used by name lookup)
        /// <summary>
        /// True only for entries built from the parameters argument of Parse, whose range is the
        /// whole body.
        /// </summary>
        public bool IsParameter;
    }

    /// <summary>
    /// Heuristic local-variable extractor for DSScript bodies.
    /// We scan the body once for declaration patterns and track brace depth to
    /// infer the visibility scope per declaration. Parameters seed the
    /// outermost scope.
    /// </summary>
    public static class LspLocalVarParser
    {
        // Keywords the scanner must NOT treat as a type name at a statement
        // start (e.g. so `return;` doesn't "declare" a variable named `;`).
        private static readonly HashSet<string> NonTypeKeywords = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "if", "else", "while", "do", "for", "foreach", "switch", "case",
            "default", "return", "break", "continue", "throw", "try", "catch",
            "finally", "yield", "lock", "new", "using", "true", "false", "null",
            "this", "base", "in", "out", "ref", "goto", "checked", "unchecked",
            "is", "as", "stackalloc",
        };

        /// <summary>
        /// Returns an empty list for empty text, a negative bound or an empty range; a bodyEnd past
        /// the text is clamped to the text length.
        /// </summary>
        public static List<LocalVar> Parse(string fullCode, int bodyStart, int bodyEnd,
                                           IReadOnlyList<(string name, int declStart, int declEnd)> parameters)
        {
            var result = new List<LocalVar>();
            if (string.IsNullOrEmpty(fullCode)) return result;
            if (bodyStart < 0 || bodyEnd < 0 || bodyEnd <= bodyStart) return result;
            if (bodyEnd > fullCode.Length) bodyEnd = fullCode.Length;

            // Parameters come first in the result, each visible over the entire body; entries with
            // no name are dropped.
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    var (name, declStart, declEnd) = parameters[i];
                    if (string.IsNullOrEmpty(name)) continue;
                    Emit(result, name, declStart, declEnd, bodyStart, bodyEnd, isParameter: true);
                }
            }

            // Only the body range is blanked, and the masked copy has the same length, so
            // positions found in it are positions in fullCode.
            string masked = MaskCommentsAndStrings(fullCode, bodyStart, bodyEnd);
            // ScanBody treats bodyStart - 1 as the body's opening brace and stops at the '}' that
            // matches it, so bodyStart should be the first character inside the body's braces.
            ScanBody(masked, bodyStart, bodyEnd, result);
            return result;
        }

        /// <summary>
        /// Innermost (smallest) local whose name + visibility range covers
        /// offset. Returns null if no name match.
        /// </summary>
        public static LocalVar FindLocalAt(IReadOnlyList<LocalVar> locals, int offset, string name)
        {
            if (locals == null || string.IsNullOrEmpty(name)) return null;
            LocalVar best = null;
            for (int i = 0; i < locals.Count; i++)
            {
                var l = locals[i];
                if (l == null || l.Name != name) continue;
                // Both ends of the range count as inside, so an offset equal to ScopeEnd still
                // matches.
                if (offset < l.ScopeStart || offset > l.ScopeEnd) continue;
                // The narrowest range wins, and on equal widths the later entry replaces the
                // earlier one. Example: x over 100 to 300 and x over 150 to 200, at offset 170,
                // gives the second one (width 50 against 200).
                if (best == null || (l.ScopeEnd - l.ScopeStart) <= (best.ScopeEnd - best.ScopeStart))
                    best = l;
            }
            return best;
        }

        /// <summary>
        /// All standalone identifier references of a local declaration
        /// within its scope, including the declaration's own name
        /// occurrence when it lies inside that scope.
        /// </summary>
        public static List<(int Start, int End)> FindLocalReferences(string fullCode, LocalVar local)
        {
            var result = new List<(int, int)>();
            if (local == null || string.IsNullOrEmpty(fullCode) || string.IsNullOrEmpty(local.Name))
                return result;
            // The search window is the local's range clamped to the text; an inverted or empty
            // window gives no results.
            int rangeStart = local.ScopeStart < 0 ? 0 : local.ScopeStart;
            int rangeEnd = local.ScopeEnd > fullCode.Length ? fullCode.Length : local.ScopeEnd;
            if (rangeEnd <= rangeStart) return result;

            // Masking stops occurrences of the name inside comments and literals from counting as
            // references.
            string masked = MaskCommentsAndStrings(fullCode, rangeStart, rangeEnd);
            string name = local.Name;
            int len = name.Length;
            int cursor = rangeStart;
            while (cursor <= rangeEnd - len)
            {
                // The count argument rangeEnd - cursor keeps the search from running past the
                // window.
                int found = masked.IndexOf(name, cursor, rangeEnd - cursor, System.StringComparison.Ordinal);
                if (found < 0) break;
                int end = found + len;
                // Whole-word test: the character on each side must not be an identifier character.
                // For name i in 'int i = 0; i++', both standalone i are kept, but the i inside
                // 'int' is not. At the window edges these checks read one character outside it,
                // which is unmasked.
                bool leftOk = found == 0 || !LspIdentUtil.IsIdentChar(masked[found - 1]);
                bool rightOk = end >= masked.Length || !LspIdentUtil.IsIdentChar(masked[end]);
                if (leftOk && rightOk) result.Add((found, end));
                // Advancing by one rather than by the name length still finds every whole-word
                // match.
                cursor = found + 1;
            }
            return result;
        }

        // ---- masking ----

        internal static string MaskCommentsAndStrings(string fullCode, int rangeStart, int rangeEnd)
        {
            // Works on a full copy of the text and blanks only inside the clamped range, so the
            // result keeps the original length and every offset maps one to one.
            char[] arr = fullCode.ToCharArray();
            int total = arr.Length;
            if (rangeStart < 0) rangeStart = 0;
            if (rangeEnd > total) rangeEnd = total;

            int i = rangeStart;
            while (i < rangeEnd)
            {
                char c = arr[i];
                // Double and single quotes both open a literal; the quote itself becomes a space,
                // so no quote, brace or semicolon inside survives.
                if (c == '"' || c == '\'')
                {
                    char quote = c;
                    arr[i] = ' ';
                    int j = i + 1;
                    while (j < rangeEnd)
                    {
                        char ch = arr[j];
                        // A backslash blanks itself and the escaped character, so an escaped quote
                        // does not end the literal; an escaped newline is kept so that line
                        // positions stay right.
                        if (ch == '\\' && j + 1 < rangeEnd)
                        {
                            arr[j] = ' ';
                            if (arr[j + 1] != '\n') arr[j + 1] = ' ';
                            j += 2; continue;
                        }
                        if (ch == quote) { arr[j] = ' '; j++; break; }
                        // A line break ends an unterminated literal without being blanked; the
                        // outer loop then steps past it.
                        if (ch == '\n') break;
                        arr[j] = ' '; j++;
                    }
                    i = j; continue;
                }
                if (c == '/' && i + 1 < rangeEnd)
                {
                    char next = arr[i + 1];
                    // A line comment is blanked up to its newline, but not including it.
                    if (next == '/')
                    {
                        int j = i;
                        while (j < rangeEnd && arr[j] != '\n') { arr[j] = ' '; j++; }
                        i = j; continue;
                    }
                    // A block comment is blanked together with its delimiters, keeping newlines so
                    // that lines still line up; an unclosed one runs to rangeEnd.
                    if (next == '*')
                    {
                        arr[i] = ' '; arr[i + 1] = ' ';
                        int j = i + 2;
                        while (j < rangeEnd)
                        {
                            if (j + 1 < rangeEnd && arr[j] == '*' && arr[j + 1] == '/')
                            {
                                arr[j] = ' '; arr[j + 1] = ' '; j += 2; break;
                            }
                            if (arr[j] != '\n') arr[j] = ' ';
                            j++;
                        }
                        i = j; continue;
                    }
                }
                i++;
            }
            return new string(arr);
        }

        // ---- scan ----

        private static void ScanBody(string masked, int bodyStart, int bodyEnd, List<LocalVar> outLocals)
        {
            // openBraces holds the positions of the blocks currently open. It starts with
            // bodyStart - 1 to stand for the body's own brace, which is why depth starts at 1.
            var openBraces = new Stack<int>();
            openBraces.Push(bodyStart - 1);
            int depth = 1;
            int i = bodyStart;
            // A declaration is only tried at the first non-whitespace character after '{', '}',
            // ';' or the body start; the rest of a statement is stepped over one character at a
            // time.
            bool atStatementStart = true;
            while (i < bodyEnd && depth >= 1)
            {
                char c = masked[i];
                if (c == '{') { openBraces.Push(i); depth++; atStatementStart = true; i++; continue; }
                if (c == '}')
                {
                    depth--;
                    if (openBraces.Count > 0) openBraces.Pop();
                    atStatementStart = true;
                    i++;
                    // Depth 0 means the body's own closing brace was consumed, so scanning ends
                    // there even when bodyEnd lies further on.
                    if (depth < 1) return;
                    continue;
                }
                if (c == ';') { atStatementStart = true; i++; continue; }
                if (char.IsWhiteSpace(c)) { i++; continue; }

                if (atStatementStart)
                {
                    // The scope end is found for each statement by rescanning from the innermost
                    // open brace. In '{ int a = 1; { int b; } }', a ends at the outer '}' and b
                    // ends at the inner one.
                    int enclosingClose = FindEnclosingClose(masked, bodyEnd, openBraces);
                    TryParseDeclaration(masked, i, bodyEnd, enclosingClose, outLocals);
                    atStatementStart = false;
                }
                i++;
            }
        }

        /// <summary>
        /// Returns the index of the '}' that matches the innermost open brace, counting nested
        /// pairs from just after it. An unclosed block yields bodyEnd, so the declaration stays
        /// visible to the end of the range.
        /// </summary>
        private static int FindEnclosingClose(string masked, int bodyEnd, Stack<int> openBraces)
        {
            if (openBraces.Count == 0) return bodyEnd;
            int openIdx = openBraces.Peek();
            int depth = 1;
            for (int p = openIdx + 1; p < bodyEnd; p++)
            {
                char ch = masked[p];
                if (ch == '{') { depth++; continue; }
                if (ch == '}') { depth--; if (depth == 0) return p; }
            }
            return bodyEnd;
        }

        /// <summary>
        /// Accepts a statement shaped like Type name followed by '=', ',' or ';', or by the end of
        /// the range. Example: 'List&lt;int&gt; xs = new();' reads the type List&lt;int&gt; and the
        /// name xs, sees '=', and emits xs with a range from the start of List to the block's
        /// close. Calls such as Foo(x) and assignments such as a = b are rejected, because no
        /// second identifier follows.
        /// </summary>
        private static void TryParseDeclaration(string masked, int pos, int bodyEnd, int closingBrace,
                                                List<LocalVar> outLocals)
        {
            int identEnd = ReadIdent(masked, pos, bodyEnd);
            if (identEnd == pos) return;
            string firstTok = masked.Substring(pos, identEnd - pos);

            if (firstTok == "for" || firstTok == "foreach")
            {
                ParseForHeader(masked, identEnd, bodyEnd, firstTok == "foreach", outLocals);
                return;
            }

            // This rejects statements such as return x; before their keyword could be read as a
            // type.
            if (NonTypeKeywords.Contains(firstTok)) return;

            int cursor;
            // var is taken as the whole type; any other first token goes through ReadTypeName for
            // dotted, generic and array forms.
            if (firstTok == "var") cursor = identEnd;
            else
            {
                cursor = ReadTypeName(masked, pos, bodyEnd);
                if (cursor == pos) return;
            }

            int nameStart = SkipWs(masked, cursor, bodyEnd);
            int nameEnd = ReadIdent(masked, nameStart, bodyEnd);
            if (nameEnd == nameStart) return;

            int afterName = SkipWs(masked, nameEnd, bodyEnd);
            if (afterName < bodyEnd)
            {
                char c = masked[afterName];
                // Any other character after the name, such as '(', means the statement is not a
                // declaration.
                if (c != '=' && c != ',' && c != ';') return;
            }

            Emit(outLocals, masked.Substring(nameStart, nameEnd - nameStart),
                 nameStart, nameEnd, pos, closingBrace, false);

            // Further names in the same statement share this statement's range.
            EmitMultiDeclTail(masked, nameEnd, bodyEnd, pos, closingBrace, outLocals);
        }

        /// <summary>
        /// Walks from the first declared name to the statement's end and emits each further name
        /// that follows a top-level comma. Example: 'Dictionary&lt;int, string&gt; m = new
        /// Dictionary&lt;int, string&gt;(), n = null;' emits only n, because both inner commas sit
        /// inside angle brackets.
        /// </summary>
        private static void EmitMultiDeclTail(string masked, int afterName, int bodyEnd,
                                              int scopeStart, int closingBrace, List<LocalVar> outLocals)
        {
            int cursor = afterName;
            int parenDepth = 0;
            int braceDepth = 0;
            int angleDepth = 0;
            while (cursor < bodyEnd)
            {
                char c = masked[cursor];
                // A top-level ';' ends the declaration. Commas inside parentheses, brackets,
                // braces or type arguments (a '<' right after a name), such as call arguments,
                // indices and generic types, do not start a new name.
                if (c == ';' && parenDepth == 0 && braceDepth == 0) return;
                // Closers with no open counterpart are ignored rather than driving the counts
                // negative; a '}' at brace depth 0 closes the enclosing block and ends the walk.
                if (c == '(' || c == '[') parenDepth++;
                else if (c == ')' || c == ']') { if (parenDepth > 0) parenDepth--; }
                else if (c == '<' && LspIdentUtil.IsIdentChar(masked[cursor - 1])) angleDepth++;
                else if (c == '>') { if (angleDepth > 0) angleDepth--; }
                else if (c == '{') braceDepth++;
                else if (c == '}') { if (braceDepth > 0) braceDepth--; else return; }
                else if (c == ',' && parenDepth == 0 && braceDepth == 0 && angleDepth == 0)
                {
                    // An identifier right after the comma is a new name; if none follows, the
                    // comma is passed over.
                    int nameStart = SkipWs(masked, cursor + 1, bodyEnd);
                    int nameEnd = ReadIdent(masked, nameStart, bodyEnd);
                    if (nameEnd > nameStart)
                    {
                        Emit(outLocals, masked.Substring(nameStart, nameEnd - nameStart),
                             nameStart, nameEnd, scopeStart, closingBrace, false);
                        // Resuming at the name's end lets its initializer be walked with the same
                        // depth counters.
                        cursor = nameEnd;
                        continue;
                    }
                }
                cursor++;
            }
        }

        /// <summary>
        /// The loop variable's range runs from its name to the loop body's closing '}', or to the
        /// first top-level ';' when the body is a single statement, or to bodyEnd when neither is
        /// found. Example: 'for (int i = 0; i &lt; n; i++) { ... }' emits i from its name to that
        /// closing brace.
        /// </summary>
        private static void ParseForHeader(string masked, int kwEnd, int bodyEnd, bool isForeach,
                                           List<LocalVar> outLocals)
        {
            int p = SkipWs(masked, kwEnd, bodyEnd);
            if (p >= bodyEnd || masked[p] != '(') return;
            int closeParen = FindMatching(masked, p, bodyEnd, '(', ')');
            if (closeParen < 0) return;

            int stmtEnd;
            int afterParen = SkipWs(masked, closeParen + 1, bodyEnd);
            if (afterParen < bodyEnd && masked[afterParen] == '{')
            {
                int close = FindMatching(masked, afterParen, bodyEnd, '{', '}');
                stmtEnd = close < 0 ? bodyEnd : close;
            }
            else
            {
                int semi = IndexOfAtDepth(masked, afterParen, bodyEnd, ';');
                stmtEnd = semi < 0 ? bodyEnd : semi;
            }

            // Only a declaration at the start of the header is read, bounded by the closing
            // parenthesis, so 'for (;;)' or 'for (i = 0; ...)' yields nothing.
            int ts = SkipWs(masked, p + 1, closeParen);
            int te = ReadIdent(masked, ts, closeParen);
            if (te == ts) return;
            string tok = masked.Substring(ts, te - ts);
            if (NonTypeKeywords.Contains(tok) && tok != "var") return;

            int typeEnd = tok == "var" ? te : ReadTypeName(masked, ts, closeParen);
            if (typeEnd == ts) return;

            int nameStart = SkipWs(masked, typeEnd, closeParen);
            int nameEnd = ReadIdent(masked, nameStart, closeParen);
            if (nameEnd == nameStart) return;

            Emit(outLocals, masked.Substring(nameStart, nameEnd - nameStart),
                 nameStart, nameEnd, nameStart, stmtEnd, false);

            // A foreach header declares a single name, so only for headers look for further
            // comma-separated names, which stop at the header's first top-level ';'.
            if (!isForeach) EmitMultiDeclTail(masked, nameEnd, closeParen, nameStart, stmtEnd, outLocals);
        }

        // ---- helpers ----

        private static void Emit(List<LocalVar> outLocals, string name,
                                 int declStart, int declEnd, int scopeStart, int scopeEnd, bool isParameter)
        {
            outLocals.Add(new LocalVar
            {
                Name = name,
                DeclStart = declStart,
                DeclEnd = declEnd,
                ScopeStart = scopeStart,
                ScopeEnd = scopeEnd,
                IsParameter = isParameter,
            });
        }

        /// <summary>
        /// Returns end when only whitespace remains.
        /// </summary>
        private static int SkipWs(string s, int i, int end)
        {
            while (i < end && char.IsWhiteSpace(s[i])) i++;
            return i;
        }

        /// <summary>
        /// Returns i unchanged when no identifier starts there, and callers detect that by
        /// comparing the two. The first character must be a letter, '_' or '@', so a leading digit
        /// never starts a name.
        /// </summary>
        private static int ReadIdent(string s, int i, int end)
        {
            if (i >= end) return i;
            char first = s[i];
            if (!char.IsLetter(first) && first != '_' && first != '@') return i;
            int j = i + 1;
            while (j < end && LspIdentUtil.IsIdentChar(s[j])) j++;
            return j;
        }

        /// <summary>
        /// Reads dotted parts with optional whitespace around each dot, then one generic argument
        /// list with nesting counted, then at most one '[]'. Returns i when no identifier starts
        /// there. Example: for 'Dictionary&lt;string, List&lt;int&gt;&gt;[] d' it returns the
        /// position just after the '[]'.
        /// </summary>
        private static int ReadTypeName(string s, int i, int end)
        {
            int j = ReadIdent(s, i, end);
            if (j == i) return i;
            while (true)
            {
                int k = SkipWs(s, j, end);
                if (k >= end || s[k] != '.') break;
                int next = SkipWs(s, k + 1, end);
                int identEnd = ReadIdent(s, next, end);
                if (identEnd == next) break;
                j = identEnd;
            }
            int afterWs = SkipWs(s, j, end);
            if (afterWs < end && s[afterWs] == '<')
            {
                int closeAngle = FindMatching(s, afterWs, end, '<', '>');
                // An unmatched '<' leaves the end just after the name.
                if (closeAngle > 0) j = closeAngle + 1;
            }
            int bracketStart = SkipWs(s, j, end);
            if (bracketStart + 1 < end && s[bracketStart] == '[' && s[bracketStart + 1] == ']')
                j = bracketStart + 2;
            return j;
        }

        /// <summary>
        /// Returns the index of the close character that matches the opener at position open,
        /// counting only that pair of characters, or -1 when it is not closed before end.
        /// </summary>
        private static int FindMatching(string s, int open, int end, char openCh, char closeCh)
        {
            int depth = 0;
            for (int i = open; i < end; i++)
            {
                char c = s[i];
                if (c == openCh) depth++;
                else if (c == closeCh) { depth--; if (depth == 0) return i; }
            }
            return -1;
        }

        /// <summary>
        /// Returns the first target outside any parentheses and braces, or -1; square brackets are
        /// not tracked. Example: in 'Run(() =&gt; { a; });' the ';' inside the braces is skipped
        /// and the final one is returned.
        /// </summary>
        private static int IndexOfAtDepth(string s, int start, int end, char target)
        {
            int depth = 0, brace = 0;
            for (int i = start; i < end; i++)
            {
                char c = s[i];
                if (c == '(') depth++;
                else if (c == ')') { if (depth > 0) depth--; }
                else if (c == '{') brace++;
                else if (c == '}') { if (brace > 0) brace--; }
                else if (c == target && depth == 0 && brace == 0) return i;
            }
            return -1;
        }
    }
}
