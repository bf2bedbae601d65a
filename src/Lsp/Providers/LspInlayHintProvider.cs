/*
 * Computes parameter-name inlay hints for calls inside a requested LSP range of one document.
 * Build turns the range into offsets, masks comments and strings, then scans for identifiers
 * followed by '(' and finds each matching ')'. For each call, ResolveParameterNames gets parameter
 * names from a static library, chosen by receiver word and argument count, or from the workspace
 * index, by receiver type, enclosing class or top-level name. SplitArgs cuts the argument list at
 * top-level commas. Each argument gets a 'name:' hint unless ShouldSuppress finds that it already
 * reads as that name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mivalix.Assemblies;
using Mivalix.Runtime;
using Newtonsoft.Json.Linq;
using AssemblyKind = Mivalix.Assemblies.AssemblyKind;
using Property = Mivalix.Assemblies.Property;

namespace Mivalix.Lsp.Providers
{
    public static class LspInlayHintProvider
    {
        /// <summary>
        /// Upper bound on hints per request. Both the outer scan and the per-call loop stop once
        /// the array reaches it, so even a large range yields at most 200 hints.
        /// </summary>
        private const int MaxHints = 200;

        /// <summary>
        /// Returns an empty array for empty code, a null index or a null range. Hint positions are
        /// computed with the same LineIndex that was used to read the range.
        /// </summary>
        public static JArray Build(string code, JObject range, LspWorkspaceIndex index, LspWorkspace workspace, string uri)
        {
            var hints = new JArray();
            if (string.IsNullOrEmpty(code) || index == null || range == null)
                return hints;

            LineIndex lineIndex = new LineIndex(code);
            // A missing or malformed start falls back to the document start, and a missing end
            // falls back to the document end, so a partial range still scans up to the edge.
            int start = ReadOffsetFromPosition(range["start"] as JObject, lineIndex, 0);
            int end = ReadOffsetFromPosition(range["end"] as JObject, lineIndex, code.Length);
            if (start < 0) start = 0;
            if (end > code.Length) end = code.Length;
            // An empty or inverted range, for example start 40 and end 40, yields no hints.
            if (end <= start) return hints;

            // Structure (identifiers, parentheses, commas) is read from the masked copy, so text
            // inside comments and strings cannot look like a call. Names and argument text are cut
            // from the original code at the same offsets, so the scan relies on both strings
            // sharing offsets.
            string masked = LspLocalVarParser.MaskCommentsAndStrings(code, 0, code.Length);

            int i = start;
            while (i < end && hints.Count < MaxHints)
            {
                // Non-identifier characters are skipped one at a time. An identifier run is
                // consumed whole, so its tail is not rescanned as a new name.
                if (!LspIdentUtil.IsIdentChar(masked[i])) { i++; continue; }
                int idStart = i;
                while (i < masked.Length && LspIdentUtil.IsIdentChar(masked[i])) i++;
                int idEnd = i;

                // Spaces and tabs may sit between the name and '(', so 'foo (x)' counts as a call;
                // a line break there does not.
                int p = idEnd;
                while (p < masked.Length && (masked[p] == ' ' || masked[p] == '\t')) p++;
                if (p >= masked.Length || masked[p] != '(') continue;

                string name = code.Substring(idStart, idEnd - idStart);
                // Keywords that take parentheses, such as 'if (x)', are not calls. The scan
                // resumes just after the keyword, so calls inside the condition are still
                // examined.
                if (IsCallKeyword(name)) continue;

                int openParen = p;
                int closeParen = FindMatchingParen(masked, openParen);
                // An unbalanced '(' is not treated as a call, and scanning continues right after
                // the name.
                if (closeParen < 0) continue;

                IReadOnlyList<string> paramNames = ResolveParameterNames(
                    code, masked, idStart, name, openParen, closeParen, index, uri);
                // When no parameter names resolve, the whole argument list is skipped, so calls
                // nested inside it get no hints either.
                if (paramNames == null || paramNames.Count == 0) { i = closeParen + 1; continue; }

                List<(int start, int end)> argRanges = SplitArgs(masked, openParen + 1, closeParen);
                // An empty argument list such as 'f()' produces no ranges and therefore no hints.
                if (argRanges.Count == 0) { i = closeParen + 1; continue; }

                // Arguments and parameters are paired by position, up to the shorter list. For
                // example, three arguments against two parameters yield at most two hints, and a
                // call with fewer arguments leaves the remaining parameters unlabeled.
                int n = Math.Min(argRanges.Count, paramNames.Count);
                for (int k = 0; k < n && hints.Count < MaxHints; k++)
                {
                    string pname = paramNames[k];
                    // An empty name comes from a parameter without a name. It is skipped here
                    // rather than removed from the list, so later arguments still line up with
                    // their parameters.
                    if (string.IsNullOrEmpty(pname)) continue;
                    var (aStart, aEndRaw) = argRanges[k];
                    // Argument ranges include the spaces after commas. Trimming both ends puts the
                    // hint on the first real character of the argument and drops arguments that
                    // are only whitespace.
                    int argStart = aStart;
                    while (argStart < aEndRaw && char.IsWhiteSpace(code[argStart])) argStart++;
                    int argEnd = aEndRaw;
                    while (argEnd > argStart && char.IsWhiteSpace(code[argEnd - 1])) argEnd--;
                    if (argEnd <= argStart) continue;

                    string argText = code.Substring(argStart, argEnd - argStart);
                    // An argument that already reads as the parameter name gets no hint.
                    if (ShouldSuppress(argText, pname)) continue;

                    lineIndex.OffsetToPosition(argStart, out int lh, out int ch);
                    // Kind 2 is the LSP Parameter inlay hint kind. paddingRight adds a space
                    // between the 'name:' label and the argument.
                    var hint = new JObject
                    {
                        ["position"] = LspProtocol.Position(lh, ch),
                        ["label"] = pname + ":",
                        ["kind"] = 2,
                        ["paddingRight"] = true
                    };
                    hints.Add(hint);
                }

                // Resuming just after '(' rather than after ')' lets calls nested in the
                // arguments, as in 'f(g(x))', get their own hints.
                i = openParen + 1;
            }

            return hints;
        }

        /// <summary>
        /// Converts an LSP position object to a text offset. A null object, or a missing or
        /// negative line or character, returns the supplied default instead.
        /// </summary>
        private static int ReadOffsetFromPosition(JObject pos, LineIndex lineIndex, int defaultOffset)
        {
            if (pos == null) return defaultOffset;
            int line = pos["line"]?.Value<int>() ?? -1;
            int ch = pos["character"]?.Value<int>() ?? -1;
            if (line < 0 || ch < 0) return defaultOffset;
            return lineIndex.PositionToOffset(line, ch);
        }

        /// <summary>
        /// Lists words that can be followed by '(' without being a call to a named function, so the
        /// scanner does not try to resolve them.
        /// </summary>
        private static bool IsCallKeyword(string name)
        {
            switch (name)
            {
                case "if":
                case "while":
                case "for":
                case "foreach":
                case "switch":
                case "return":
                case "wait":
                case "using":
                case "lock":
                case "throw":
                case "catch":
                case "new":
                case "this":
                case "base":
                case "true":
                case "false":
                case "null":
                case "else":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Counts depth from the opening parenthesis and returns the index where the depth comes
        /// back to zero. For example, in 'f(a(b))' with '(' at 1, the depths go 1, 2, 1, 0, and the
        /// ')' at 6 is returned. Returns -1 when the text ends before the parentheses balance.
        /// </summary>
        private static int FindMatchingParen(string masked, int openParen)
        {
            int depth = 0;
            for (int i = openParen; i < masked.Length; i++)
            {
                char ch = masked[i];
                if (ch == '(') depth++;
                else if (ch == ')')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Splits the text between the parentheses into untrimmed half-open [start, end) ranges. It
        /// splits only at commas outside nested (), [], {} and &lt;&gt; pairs. For example, 'a,
        /// g(b, c), d' gives three ranges, because the comma inside g(...) is at depth 1.
        /// </summary>
        private static List<(int start, int end)> SplitArgs(string masked, int contentStart, int contentEnd)
        {
            var ranges = new List<(int, int)>();
            if (contentEnd <= contentStart) return ranges;

            // Whitespace-only content means zero arguments rather than one empty argument, so 'f(
            // )' counts as no arguments.
            bool hasAny = false;
            for (int k = contentStart; k < contentEnd; k++)
                if (!char.IsWhiteSpace(masked[k])) { hasAny = true; break; }
            if (!hasAny) return ranges;

            int parenDepth = 0, brackDepth = 0, braceDepth = 0, ltDepth = 0;
            int segStart = contentStart;
            for (int k = contentStart; k < contentEnd; k++)
            {
                char ch = masked[k];
                // A closing character never drives a depth below zero, so a stray ')' or '>' does
                // not block later splits.
                if (ch == '(') parenDepth++;
                else if (ch == ')') { if (parenDepth > 0) parenDepth--; }
                else if (ch == '[') brackDepth++;
                else if (ch == ']') { if (brackDepth > 0) brackDepth--; }
                else if (ch == '{') braceDepth++;
                else if (ch == '}') { if (braceDepth > 0) braceDepth--; }
                else if (ch == '<') ltDepth++;
                else if (ch == '>') { if (ltDepth > 0) ltDepth--; }
                else if (ch == ',' && parenDepth == 0 && brackDepth == 0 && braceDepth == 0 && ltDepth == 0)
                {
                    ranges.Add((segStart, k));
                    segStart = k + 1;
                }
            }
            // The last segment runs up to the closing parenthesis. With no top-level comma, the
            // whole content is a single argument.
            ranges.Add((segStart, contentEnd));
            return ranges;
        }

        /// <summary>
        /// Returns parameter names in declaration order for the call at idStart, or null when
        /// nothing resolves. A dotted call tries library methods first and then the receiver's type
        /// in the index. A plain call tries the enclosing class's members and then top-level
        /// functions.
        /// </summary>
        private static IReadOnlyList<string> ResolveParameterNames(
            string code, string masked, int idStart, string callName,
            int openParen, int closeParen,
            LspWorkspaceIndex index, string uri)
        {
            AssemblyItem enclosing = index.FindEnclosing(uri, idStart);
            AssemblyItem enclosingClass = WalkUpTo(enclosing, AssemblyKind.Class);

            if (idStart > 0 && code[idStart - 1] == '.')
            {
                // The receiver word is the identifier directly before the dot. For 'a.b.c(' it is
                // 'b'; for 'x().c(' there is none, so the call yields null.
                int wEnd = idStart - 1;
                int wStart = wEnd;
                while (wStart > 0 && LspIdentUtil.IsIdentChar(code[wStart - 1])) wStart--;
                if (wStart < wEnd)
                {
                    string receiverWord = code.Substring(wStart, wEnd - wStart);
                    // The argument count uses the same splitting as the hints, so the overload
                    // chosen agrees with how Build pairs arguments.
                    MethodInfo libMethod = TryResolveLibraryOverload(receiverWord, callName, ArgCount(masked, openParen, closeParen));
                    if (libMethod != null) return ParamNamesOf(libMethod);

                    AssemblyItem recvType = ResolveDottedReceiver(code, idStart, index, enclosing, enclosingClass);
                    if (recvType != null)
                    {
                        if (index.FindMemberByName(recvType, callName) is Function f)
                            return ParamNamesOf(f);
                    }

                }
                // A dotted call that cannot be resolved, such as one on a call result or an
                // indexed item, returns null instead of falling back to same-named members,
                // which would give wrong hints.
                return null;
            }

            // A plain call matches a method of the enclosing class first, so that method wins over
            // a top-level function with the same name.
            if (enclosingClass != null)
            {
                if (index.FindMemberByName(enclosingClass, callName) is Function memberFn)
                    return ParamNamesOf(memberFn);
            }

            if (index.FindTopLevelByName(callName) is Function topFn)
                return ParamNamesOf(topFn);

            return null;
        }

        /// <summary>
        /// Maps script parameters to their names. Returns null when there are no parameters, so
        /// Build skips the call. A null parameter entry becomes an empty string, keeping indices
        /// aligned with argument positions.
        /// </summary>
        private static IReadOnlyList<string> ParamNamesOf(Function fn)
        {
            if (fn is null || fn.parameters == null || fn.parameters.Count == 0) return null;
            var res = new List<string>(fn.parameters.Count);
            for (int i = 0; i < fn.parameters.Count; i++)
                res.Add(fn.parameters[i]?.name ?? string.Empty);
            return res;
        }

        /// <summary>
        /// Reflection version of the same mapping, used for library methods. It also returns null
        /// for a method that takes no parameters.
        /// </summary>
        private static IReadOnlyList<string> ParamNamesOf(MethodInfo m)
        {
            if (m is null) return null;
            ParameterInfo[] ps = m.GetParameters();
            if (ps == null || ps.Length == 0) return null;
            var res = new List<string>(ps.Length);
            for (int i = 0; i < ps.Length; i++)
                res.Add(ps[i]?.Name ?? string.Empty);
            return res;
        }

        private static int ArgCount(string masked, int openParen, int closeParen)
            => SplitArgs(masked, openParen + 1, closeParen).Count;

        /// <summary>
        /// Looks up the static library whose name equals libName exactly in
        /// Libraries.StaticAssemblies; its array index selects that library's class methods. Any
        /// exception during the lookup yields null. Among methods named methodName, it prefers the
        /// first whose parameter count equals argCount, else the first with that name. For example,
        /// with Print(a) and Print(a, b) and two arguments, Print(a, b) is chosen.
        /// </summary>
        private static MethodInfo TryResolveLibraryOverload(string libName, string methodName, int argCount)
        {
            if (string.IsNullOrEmpty(libName) || string.IsNullOrEmpty(methodName)) return null;

            MethodInfo[] methods;
            try
            {
                string[] libs = Libraries.StaticAssemblies;
                if (libs is null) return null;
                int idx = Array.IndexOf(libs, libName);
                if (idx < 0) return null;
                methods = Libraries.GetClassMethods(idx);
            }
            catch { return null; }

            if (methods is null) return null;

            MethodInfo firstMatch = null, arityMatch = null;
            foreach (MethodInfo m in methods)
            {
                if (m is null || m.Name != methodName) continue;
                if (firstMatch is null) firstMatch = m;
                ParameterInfo[] ps = m.GetParameters();
                if (ps is not null && ps.Length == argCount) { arityMatch = m; break; }
            }

            return arityMatch ?? firstMatch;
        }

        /// <summary>
        /// Finds the index type of the receiver before the dot, trying these in order: 'this' as
        /// the enclosing class; a local variable's declared type; a property type or method return
        /// type in the enclosing class; a parameter type, when the enclosing item is itself a
        /// function; and finally the receiver word as a type name, as in a static call.
        /// </summary>
        private static AssemblyItem ResolveDottedReceiver(
            string code, int wordStart, LspWorkspaceIndex index,
            AssemblyItem enclosing, AssemblyItem enclosingClass)
        {
            if (code is null || wordStart <= 0 || code[wordStart - 1] != '.') return null;
            int dot = wordStart - 1;
            int ss = dot;
            while (ss > 0 && LspIdentUtil.IsIdentChar(code[ss - 1])) ss--;
            // No identifier before the dot, as after ')' or ']', means no receiver.
            if (ss == dot) return null;
            string receiverWord = code.Substring(ss, dot - ss);

            if (receiverWord == "this" && enclosingClass != null) return enclosingClass;

            AssemblyItem localResolved = LspReceiverResolver.TryResolveLocalType(code, enclosing, wordStart, receiverWord, index);
            if (localResolved != null) return localResolved;

            if (enclosingClass != null)
            {
                AssemblyItem member = index.FindMemberByName(enclosingClass, receiverWord);
                if (member is Property prop)    return index.FindTopLevelByName(prop.type);
                if (member is Function method)  return index.FindTopLevelByName(method.type);
            }
            if (enclosing is Function fnScope && fnScope.parameters != null)
            {
                foreach (Parameter p in fnScope.parameters)
                    if (p.name == receiverWord) return index.FindTopLevelByName(p.type);
            }
            return index.FindTopLevelByName(receiverWord);
        }

        /// <summary>
        /// Follows parentAssembly links upward, starting with item itself, and returns the first
        /// item of the requested kind, or null when the chain has none.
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
        /// Hides a hint when the argument already names the parameter. Exact text equality
        /// suppresses first. Otherwise only a single plain identifier qualifies: after one leading
        /// sigil is stripped and both are lowercased, it must equal or end with the parameter name.
        /// For example, 'userCount' for parameter 'count' becomes 'usercount', which ends with
        /// 'count', so no hint is shown; 'obj.count' and 'n + 1' keep their hints.
        /// </summary>
        private static bool ShouldSuppress(string argText, string paramName)
        {
            if (string.IsNullOrEmpty(argText) || string.IsNullOrEmpty(paramName)) return false;
            if (argText == paramName) return true;
            for (int i = 0; i < argText.Length; i++)
            {
                char ch = argText[i];
                if (!LspIdentUtil.IsIdentChar(ch) && ch != '.') return false;
            }
            if (argText.IndexOf('.') >= 0) return false;

            string a = StripIdentSigils(argText).ToLowerInvariant();
            string b = StripIdentSigils(paramName).ToLowerInvariant();
            if (a == b) return true;
            if (b.Length > 0 && a.EndsWith(b, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Removes a single leading '@', '#' or '$', so 'count' and '#count' compare equal. Later
        /// characters are left untouched.
        /// </summary>
        private static string StripIdentSigils(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            char c0 = s[0];
            if (c0 == '@' || c0 == '#' || c0 == '$') return s.Substring(1);
            return s;
        }
    }
}
