using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Mivalix.Assemblies;
using Newtonsoft.Json.Linq;
using Mivalix.Runtime;
using AssemblyKind = Mivalix.Assemblies.AssemblyKind;
using Event = Mivalix.Assemblies.Event;
using Property = Mivalix.Assemblies.Property;

namespace Mivalix.Lsp.Providers
{
    /// <summary>
    /// Builds a <c>textDocument/signatureHelp</c> response for an in-progress
    /// call. The handler walks backwards from the cursor to the nearest
    /// unclosed <c>(</c>, parses the callee name and (for <c>obj.method(</c>)
    /// the receiver, then resolves candidate signatures from two sources:
    ///
    ///   1. Script-declared functions / events visible in the workspace
    ///      (output of <see cref="Mivalix.CodeEditor.CodeParser.ParseAndGenerateClasses"/>).
    ///   2. Compiled-in library classes via reflection — only used as a
    ///      fallback when the user hasn't defined a script-side match.
    ///
    /// The receiver-walk only looks at the name immediately before the `.`,
    /// not the full chain — library overloads are matched by method name alone.
    /// </summary>
    public static class LspSignatureHelpProvider
    {
        // Cached list of library class names (Libraries.StaticAssemblies) and
        // the per-library method arrays, filled lazily by GetLibraryOverloads.
        private static string[] _libraryNamesCache;
        /// <summary>
        /// Keyed by library name. A null value is also cached, for a name not in the library list
        /// or whose method lookup threw, so later lookups skip reflection.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo[]>
            _libraryMembersCache = new Dictionary<string, MethodInfo[]>(StringComparer.Ordinal);

        public static JToken Build(
            string code, int offset,
            LspWorkspaceIndex index,
            LspWorkspace workspace,
            LspDocumentManager documents)
        {
            // An empty document or a missing index yields a JSON null, which tells the client
            // there is no signature help.
            if (string.IsNullOrEmpty(code) || index == null)
                return JValue.CreateNull();

            // Clamp the cursor into [0, code.Length] so the backward walks never index outside the
            // string.
            if (offset < 0) offset = 0;
            if (offset > code.Length) offset = code.Length;

            // Walk backwards to find the nearest unclosed `(`. Nested calls
            // are tracked via a depth counter so Mathf.Lerp(a, b(c, d), t)
            // doesn't see the inner close paren in place of the outer one.
            int openParen;
            if (!TryFindEnclosingOpenParen(code, offset, out openParen))
                return JValue.CreateNull();

            // Skip whitespace between the callee name and its paren, so `Foo (` resolves like
            // `Foo(`.
            int i = openParen - 1;
            while (i >= 0 && IsWhitespace(code[i])) i--;
            // A paren not preceded by an identifier character (a grouping paren, a cast, `((`) is
            // not a call, so there is nothing to show.
            if (i < 0 || !LspIdentUtil.IsIdentChar(code[i]))
                return JValue.CreateNull();

            int nameEnd = i + 1;
            int nameStart = nameEnd;
            // Extend left over identifier characters. In `a.Lerp(` this gives nameStart at `L` and
            // calleeName `Lerp`.
            while (nameStart > 0 && LspIdentUtil.IsIdentChar(code[nameStart - 1]))
                nameStart--;
            if (nameStart == nameEnd)
                return JValue.CreateNull();
            string calleeName = code.Substring(nameStart, nameEnd - nameStart);

            string receiverName = null;
            // Only a single identifier directly before the dot becomes the receiver. For `a.b.c(`
            // the receiver is `b`, not `a.b`.
            if (nameStart > 0 && code[nameStart - 1] == '.')
            {
                int recEnd = nameStart - 1;
                int recStart = recEnd;
                while (recStart > 0 && LspIdentUtil.IsIdentChar(code[recStart - 1]))
                    recStart--;
                if (recStart < recEnd)
                    receiverName = code.Substring(recStart, recEnd - recStart);
            }

            // Resolve enclosing class so unqualified calls and `this.X(` work.
            var enclosing = FindEnclosingFor(code, offset, index, documents, workspace);
            // May be null when the document is not in the index or the cursor is outside any
            // class. Unqualified calls then fall back to top-level names.
            var enclosingClass = WalkUpTo(enclosing, AssemblyKind.Class);

            // Pick the target name. Two flavors:
            //   obj.method(   → method declared on the receiver's class
            //   method(       → method declared on the enclosing class
            AssemblyItem target = null;
            if (receiverName != null)
            {
                // The receiver is resolved from its text again, which adds `this`, locals, members
                // and parameters on top of the plain name captured above.
                var receiverRef = ResolveDottedReceiver(
                    code, nameStart, index, enclosing, enclosingClass);
                if (receiverRef != null)
                    target = index.FindMemberByName(receiverRef, calleeName);
            }
            else
            {
                if (enclosingClass != null)
                    target = index.FindMemberByName(enclosingClass, calleeName);
                // Unqualified names not declared on the enclosing class fall back to top-level
                // declarations.
                if (target == null)
                    target = index.FindTopLevelByName(calleeName);
            }

            // Count top-level commas to determine the 0-based active
            // parameter index. Top-level meaning the comma is at paren depth 0
            // relative to the *enclosing* open paren (so commas inside
            // nested calls don't increment us).
            int activeParam = CountTopLevelCommas(code, openParen + 1, offset);

            // Signatures stay empty unless a script function, a script event or a library overload
            // is found, and an empty result returns null.
            JArray sigs = new JArray();
            int activeSig = 0;

            // 1) Script-declared function or event.
            var fn = target as Function;
            if (fn != null)
            {
                sigs.Add(BuildAstSignature(fn));
            }
            else
            {
                var ev = target as Event;
                if (ev != null)
                {
                    sigs.Add(BuildAstEventSignature(ev));
                }
                else if (receiverName != null && IsKnownLibrary(receiverName))
                {
                    // 2) Library fallback — only fires for `LibClass.Method(`
                    //    where the script hasn't declared anything matching.
                    MethodInfo[] overloads = GetLibraryOverloads(receiverName, calleeName);
                    // Null means the library has no method with that name. The response is then
                    // null.
                    if (overloads != null)
                    {
                        for (int k = 0; k < overloads.Length; k++)
                            sigs.Add(BuildLibrarySignature(overloads[k]));

                        // Choose the first overload with more parameters than the commas typed so
                        // far. With 1 comma (activeParam 1) and overloads of 1, 2 and 3
                        // parameters, the 2-parameter one (index 1) wins. If none qualifies, index
                        // 0 is kept.
                        int preferred = 0;
                        for (int k = 0; k < overloads.Length; k++)
                        {
                            int cnt = overloads[k].GetParameters().Length;
                            // The first condition is already covered by the second, so the test is
                            // simply cnt > activeParam.
                            if (cnt == activeParam + 1 || cnt > activeParam)
                            {
                                preferred = k;
                                break;
                            }
                        }
                        activeSig = preferred;
                    }
                }
            }

            // Even a resolved callee gives null when it is neither a Function nor an Event and no
            // library fallback applies.
            if (sigs.Count == 0) return JValue.CreateNull();

            return new JObject
            {
                ["signatures"]      = sigs,
                ["activeSignature"] = activeSig,
                ["activeParameter"] = activeParam
            };
        }

        // ── Argument-list close-paren walk ─────────────────────────────────

        /// <summary>
        /// Walk back from <paramref name="offset"/> looking for the nearest
        /// unmatched <c>(</c>. The walk starts at <c>offset - 1</c> so a
        /// <c>(</c> typed just before the cursor is found.
        /// </summary>
        private static bool TryFindEnclosingOpenParen(string code, int offset, out int openParen)
        {
            // Parens inside strings and comments are counted like code, so a `)` in a string
            // literal can shift the match.
            openParen = -1;
            int depth = 0;
            // Start one position *before* the cursor — when the user has
            // just typed `(`, the cursor sits immediately after the paren,
            // and code[offset] is whatever follows.
            for (int i = offset - 1; i >= 0; i--)
            {
                char c = code[i];
                // Each `)` seen while walking back must be cancelled by a `(` before a paren can
                // count as enclosing.
                if (c == ')') { depth++; continue; }
                if (c == '(')
                {
                    if (depth == 0)  { openParen = i; return true; }
                    depth--;
                }
            }
            // No unmatched `(` before the cursor means the cursor is not inside an argument list.
            return false;
        }

        /// <summary>
        /// Counts commas in [start, end) at depth 0. For `Lerp(a, b(c, d), t` it returns 2. A stray
        /// `)` never drives the depth negative.
        /// </summary>
        private static int CountTopLevelCommas(string code, int start, int end)
        {
            int commas = 0, depth = 0;
            // Only end is clamped. Callers pass openParen + 1, which is already within range.
            if (end > code.Length) end = code.Length;
            for (int i = start; i < end; i++)
            {
                char c = code[i];
                if (c == '(')                 { depth++; }
                else if (c == ')')            { if (depth > 0) depth--; }
                else if (c == ',' && depth == 0) commas++;
            }
            return commas;
        }

        private static bool IsWhitespace(char c)
        {
            return c == ' ' || c == '\t' || c == '\r' || c == '\n';
        }

        private static AssemblyItem WalkUpTo(AssemblyItem item, AssemblyKind kind)
        {
            // Returns the item itself when it already has the requested kind, or null if no
            // ancestor does.
            while (item != null && item.kind != kind)
                item = item.parentAssembly;
            return item;
        }

        // ── Receiver resolution ────────────────────────────────────────────

        private static AssemblyItem ResolveDottedReceiver(
            string code, int wordStart,
            LspWorkspaceIndex index, AssemblyItem enclosing, AssemblyItem enclosingClass)
        {
            // Resolution order is `this`, a local's type, an enclosing-class member's type, a
            // parameter's type, then the receiver as a type name such as a static call.
            if (code == null || wordStart <= 0 || code[wordStart - 1] != '.')
                return null;
            int end = wordStart - 1;
            int p = end;
            while (p > 0 && LspIdentUtil.IsIdentChar(code[p - 1])) p--;
            if (p == end) return null;
            string recv = code.Substring(p, end - p);

            // `this` resolves to the enclosing class, and only when the cursor is inside a class.
            if (recv == "this" && enclosingClass != null)
                return enclosingClass;

            var local = LspReceiverResolver.TryResolveLocalType(
                code, enclosing, wordStart, recv, index);
            if (local != null) return local;

            if (enclosingClass != null)
            {
                var member = index.FindMemberByName(enclosingClass, recv);
                // A property or function receiver resolves to its declared type, not to the member
                // itself.
                if (member is Property prop)
                    return index.FindTopLevelByName(prop.type);
                if (member is Function fn)
                    return index.FindTopLevelByName(fn.type);
            }

            var enclosingFunction = enclosing as Function;
            if (enclosingFunction?.parameters != null)
            {
                foreach (var parameter in enclosingFunction.parameters)
                    if (parameter.name == recv)
                        return index.FindTopLevelByName(parameter.type);
            }
            // When nothing matches, the receiver text is treated as a top-level name, which covers
            // `ClassName.Method(`.
            return index.FindTopLevelByName(recv);
        }

        private static AssemblyItem FindEnclosingFor(
            string code, int offset,
            LspWorkspaceIndex index, LspDocumentManager documents,
            LspWorkspace workspace)
        {
            if (documents != null)
            {
                // First match by reference, which is cheap and exact when the caller passed the
                // document's own string. Then compare by content, and finally search workspace
                // entries.
                foreach (var kvp in documents.All)
                    if (kvp.Value != null && ReferenceEquals(kvp.Value.Text, code))
                        return index.FindEnclosing(kvp.Key, offset);
                foreach (var kvp in documents.All)
                    if (kvp.Value != null && kvp.Value.Text == code)
                        return index.FindEnclosing(kvp.Key, offset);
            }
            if (workspace != null)
            {
                foreach (var entry in workspace.AllEntries)
                    if (entry != null && entry.Content == code)
                        return index.FindEnclosing(entry.Uri, offset);
            }
            // Null when the text belongs to no known document. Callers then treat the call as
            // having no enclosing scope.
            return null;
        }

        // ── AST Function → JSON ────────────────────────────────────────────

        /// <summary>
        /// Build an AST signature with LSP <c>ParameterInformation[]</c>,
        /// stripping the leading <c>@</c> sigil from the name and using
        /// <c>(Type, name)</c> ordering for parameters.
        /// </summary>
        private static JObject BuildAstSignature(Function fn)
        {
            JArray paramsArr = new JArray();
            StringBuilder label = new StringBuilder();
            // A function with no declared type is labelled `void`, and a parameter with no type is
            // labelled `var`.
            label.Append(fn.type ?? "void").Append(' ')
                 .Append(StripPublicSigil(fn.name)).Append('(');
            if (fn.parameters != null)
            {
                for (int i = 0; i < fn.parameters.Count; i++)
                {
                    if (i > 0) label.Append(", ");
                    var p = fn.parameters[i];
                    string paramText = (p.type ?? "var") + " " + p.name;
                    label.Append(paramText);
                    // Each parameter label is the exact substring used in the signature label, so
                    // a client can find it in the label.
                    paramsArr.Add(new JObject { ["label"] = paramText });
                }
            }
            label.Append(')');
            return new JObject
            {
                ["label"]      = label.ToString(),
                ["parameters"] = paramsArr
            };
        }

        private static JObject BuildAstEventSignature(Event ev)
        {
            JArray paramsArr = new JArray();
            StringBuilder label = new StringBuilder();
            label.Append("event ").Append(StripPublicSigil(ev.name)).Append('(');
            if (ev.parameters != null)
            {
                for (int i = 0; i < ev.parameters.Count; i++)
                {
                    if (i > 0) label.Append(", ");
                    var p = ev.parameters[i];
                    string paramText = (p.type ?? "var") + " " + p.name;
                    label.Append(paramText);
                    paramsArr.Add(new JObject { ["label"] = paramText });
                }
            }
            label.Append(')');
            return new JObject
            {
                ["label"]      = label.ToString(),
                ["parameters"] = paramsArr
            };
        }

        /// <summary>
        /// Drop the visibility sigil so the signature help label matches
        /// the call site (`@TakeDamage` declared, `TakeDamage(` called).
        /// Other names are returned unchanged.
        /// </summary>
        private static string StripPublicSigil(string name)
        {
            if (string.IsNullOrEmpty(name) || name[0] != '@') return name;
            return name.Substring(1);
        }

        // ── Library fallback (reflection over Mivalix.Runtime.Libraries) ──

        private static string[] GetLibraryNames()
        {
            // The name list is filled once per process. A failing lookup caches an empty array,
            // and that empty list is never retried.
            if (_libraryNamesCache != null) return _libraryNamesCache;
            try { _libraryNamesCache = Libraries.StaticAssemblies ?? new string[0]; }
            catch { _libraryNamesCache = new string[0]; }
            return _libraryNamesCache;
        }

        private static bool IsKnownLibrary(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var lib = GetLibraryNames();
            for (int i = 0; i < lib.Length; i++)
                if (lib[i] == name) return true;
            return false;
        }

        private static MethodInfo[] GetLibraryOverloads(string libraryName, string methodName)
        {
            if (string.IsNullOrEmpty(libraryName) || string.IsNullOrEmpty(methodName))
                return null;

            MethodInfo[] all;
            if (!_libraryMembersCache.TryGetValue(libraryName, out all))
            {
                int idx = System.Array.IndexOf(GetLibraryNames(), libraryName);
                // Library names map to class indices by position in StaticAssemblies, so
                // GetClassMethods depends on that order.
                if (idx < 0) { _libraryMembersCache[libraryName] = null; return null; }
                try { all = Libraries.GetClassMethods(idx); }
                catch { all = null; }
                _libraryMembersCache[libraryName] = all;
            }

            if (all == null) return null;
            var matches = new List<MethodInfo>();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].Name == methodName)
                    matches.Add(all[i]);
            // Null rather than an empty array, so the caller's single null check covers "no such
            // method".
            return matches.Count == 0 ? null : matches.ToArray();
        }

        /// <summary>
        /// Build a textual signature from a compiled method's
        /// <see cref="ParameterInfo"/>. Parameters are rendered as
        /// <c>Type name</c> with <c>float</c> in place of .NET's
        /// <c>double</c> (matches the rest of the DSL's type vocabulary).
        /// </summary>
        private static JObject BuildLibrarySignature(MethodInfo m)
        {
            JArray paramsArr = new JArray();
            StringBuilder label = new StringBuilder();
            label.Append(TypeName(m.ReturnType)).Append(' ').Append(m.Name).Append('(');
            ParameterInfo[] ps = m.GetParameters();
            for (int i = 0; i < ps.Length; i++)
            {
                if (i > 0) label.Append(", ");
                string paramText = TypeName(ps[i].ParameterType) + " " +
                    (ps[i].Name ?? "arg" + i);
                label.Append(paramText);
                paramsArr.Add(new JObject { ["label"] = paramText });
            }
            label.Append(')');
            return new JObject
            {
                ["label"]      = label.ToString(),
                ["parameters"] = paramsArr
            };
        }

        private static string TypeName(Type t)
        {
            if (t == null || t == typeof(void)) return "void";
            // `double` is mapped before the local-type lookup, so it always shows as `float`.
            if (t == typeof(double)) return "float";
            string local = TypeComputation.GetLocalType(t);
            // GetLocalType returns "void" for types it does not know. Those fall back to the CLR
            // short name.
            return local != "void" ? local : t.Name;
        }
    }
}
