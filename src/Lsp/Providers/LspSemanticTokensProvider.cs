using System;
using System.Collections.Generic;
using System.Linq;
using Mivalix.Assemblies;
using Mivalix.Runtime;
using Newtonsoft.Json.Linq;
using AssemblyKind = Mivalix.Assemblies.AssemblyKind;
using Event = Mivalix.Assemblies.Event;
using String = System.String;

namespace Mivalix.Lsp.Providers
{
    /// <summary>
    ///   <c>textDocument/semanticTokens/full</c> provider — rich colour and modifier information the bundled
    ///   TextMate grammar can't decide on its own: user-defined classes in expression position, library
    ///   classes (Object / Array / Math …), static-vs-instance members, parameters, declarations vs
    ///   references, etc.
    ///
    ///   <para><b>Algorithm.</b> One pass over the AST (decl tokens) plus one hand-rolled scan over the file's
    ///   masked content (usage tokens). Strings and comments are masked with
    ///   <see cref="LspLocalVarParser.MaskCommentsAndStrings"/>. The masked text is walked char by char looking for
    ///   identifier-shaped runs; each run is classified against:</para>
    ///   <list type="number">
    ///     <item><description>Library class names — Object / Array / Math / JSON … → <c>namespace</c> + <c>defaultLibrary</c>.</description></item>
    ///     <item><description>The enclosing class's children — Function / Property / Event names → <c>method</c> / <c>property</c> + <c>static</c> if instancing says so.</description></item>
    ///     <item><description>The enclosing function's parameters — → <c>parameter</c>.</description></item>
    ///     <item><description>Other top-level classes (workspace-wide) → <c>class</c>.</description></item>
    ///     <item><description>Other top-level enums + their items (workspace-wide) → <c>enum</c> / <c>enumMember</c>.</description></item>
    ///     <item><description>Anything else → skipped (grammar handles it).</description></item>
    ///   </list>
    ///   Declarations (classes / enums / enum-items / functions / properties / events / params) are emitted
    ///   from the AST with the <c>declaration</c> modifier bit so the editor can distinguish definition
    ///   from references.
    /// </summary>
    public static class LspSemanticTokensProvider
    {
        // ----- legend -----
        // Token type indices and modifier bits, as advertised to the client.

        private const int TypeNamespace    = 0;
        private const int TypeClass        = 1;
        private const int TypeEnum         = 2;
        private const int TypeEnumMember   = 3;
        private const int TypeFunction     = 4;
        private const int TypeMethod       = 5;
        private const int TypeProperty     = 6;
        private const int TypeParameter    = 7;
        private const int TypeVariable     = 8;
        private const int TypeKeyword      = 9;

        private const int ModDeclaration    = 1 << 0;
        private const int ModReadonly       = 1 << 1;
        private const int ModStatic         = 1 << 2;
        private const int ModDefaultLibrary = 1 << 3;

        // Library class names, gathered once from Libraries.StaticAssemblies.
        private static HashSet<string> _libraryNames;
        private static HashSet<string> GetLibraryNames()
        {
            // Lazy cache without locking; concurrent first calls may each build a set, and the
            // last assignment wins. A set is published only once it is filled.
            if (_libraryNames != null) return _libraryNames;
            var libraryNames = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                string[] names = Libraries.StaticAssemblies ?? Array.Empty<string>();
                for (int i = 0; i < names.Length; i++) if (!String.IsNullOrEmpty(names[i])) libraryNames.Add(names[i]);
            }
            catch { /* defensive — library listing must never break the semantic-tokens endpoint. */ }
            _libraryNames = libraryNames;
            return libraryNames;
        }

        /// <summary>
        ///   Compute semantic tokens for one document. The result is the LSP-spec
        ///   <c>{ "data": [line, char, length, type, modifiers, line, char, length, type, modifiers, …] }</c>
        ///   object, with tokens sorted, deduped and delta-encoded. If <paramref name="index"/> is null, the
        ///   code is empty or the document has no parsed root, an empty <c>data</c> array is returned.
        /// </summary>
        public static JObject BuildFull(string code, LspWorkspaceIndex index, string uri)
        {
            JObject empty = new JObject { ["data"] = new JArray() };
            if (index == null || String.IsNullOrEmpty(code)) return empty;

            AssemblyItem root = index.GetRoot(uri);
            if (root == null) return empty;

            LineIndex lineIndex = new LineIndex(code);
            List<Token> tokens = new List<Token>(256);

            // 1. Declaration tokens — walk the AST top-level + class children. Decl-only; usage refs handled below.
            if (root.assemblies != null)
            {
                for (int i = 0; i < root.assemblies.Count; i++)
                    CollectDeclTokens(root.assemblies[i], lineIndex, tokens);
            }

            // 2. Usage tokens — single pass over the masked code, classify each ident run via lookup tables.
            HashSet<string> libNames = GetLibraryNames();
            UsageLookup lookup = BuildUsageLookup(index);
            string masked = LspLocalVarParser.MaskCommentsAndStrings(code, 0, code.Length);
            ScanUsages(code, masked, lineIndex, index, uri, libNames, lookup, tokens);

            // 3. Sort by line then char, then dedupe exact (line,char) duplicates — declaration tokens emitted
            //    as decls AND recognised later as usages would otherwise double-emit.
            //    The sort is stable, so a declaration token stays ahead of a usage at its position.
            tokens = tokens.OrderBy(t => t.Line).ThenBy(t => t.Char).ToList();

            List<Token> deduped = new List<Token>(tokens.Count);
            Token last = default;
            bool hasLast = false;
            foreach (Token t in tokens)
            {
                // Declarations and usages at the same spot collide; after sorting, the first token
                // at a position wins and any later token starting inside its span is dropped,
                // since LSP forbids overlapping tokens.
                if (hasLast && t.Line == last.Line && t.Char < last.Char + last.Length) continue; // overlap → drop
                deduped.Add(t);
                last = t;
                hasLast = true;
            }

            // 4. Encode in delta form (line / char relative to previous token).
            JArray data = new JArray();
            int prevLine = 0, prevChar = 0;
            for (int i = 0; i < deduped.Count; i++)
            {
                Token t = deduped[i];
                // Lines are relative to the previous token; characters are relative only on the
                // same line, e.g. tokens at (3,4) and (3,10) encode as 3,4 then 0,6.
                int dLine = i == 0 ? t.Line : t.Line - prevLine;
                int dChar = i == 0 || t.Line != prevLine ? t.Char : t.Char - prevChar;
                data.Add(dLine);
                data.Add(dChar);
                data.Add(t.Length);
                data.Add(t.Type);
                data.Add(t.Modifiers);
                prevLine = t.Line;
                prevChar = t.Char;
            }

            return new JObject { ["data"] = data };
        }

        // ----- declaration tokens (AST-driven) -----

        /// <summary>
        ///   Emit one declaration token per top-level class / enum / function, plus class members, enum items
        ///   and function parameters. Each name token sits at the declaration's <c>start</c> offset.
        /// </summary>
        private static void CollectDeclTokens(AssemblyItem item, LineIndex lineIndex, List<Token> tokens)
        {
            if (item == null) return;

            switch (item.kind)
            {
                case AssemblyKind.Class:
                    EmitNameToken(item, TypeClass, ModDeclaration, lineIndex, tokens);
                    if (item.assemblies != null)
                    {
                        for (int i = 0; i < item.assemblies.Count; i++)
                            CollectMemberDeclTokens(item.assemblies[i], item, lineIndex, tokens);
                    }
                    break;

                case AssemblyKind.Enum:
                    EmitNameToken(item, TypeEnum, ModDeclaration, lineIndex, tokens);
                    if (item.assemblies != null)
                        for (int i = 0; i < item.assemblies.Count; i++)
                        {
                            var m = item.assemblies[i];
                            if (m != null && m.kind == AssemblyKind.EnumItem)
                                EmitNameToken(m, TypeEnumMember, ModDeclaration, lineIndex, tokens);
                        }
                    break;

                case AssemblyKind.Function:
                    EmitNameToken(item, TypeFunction, ModDeclaration, lineIndex, tokens);
                    EmitParameterDeclTokens(item, lineIndex, tokens);
                    break;
            }
        }

        private static void CollectMemberDeclTokens(AssemblyItem member, AssemblyItem parentClass, LineIndex lineIndex, List<Token> tokens)
        {
            if (member == null) return;
            switch (member.kind)
            {
                case AssemblyKind.Function:
                {
                    int mods = ModDeclaration;
                    // Static maps to the static modifier bit; any other instancing gets only the
                    // declaration bit.
                    if (member.instancing == AssemblyInstancing.Static) mods |= ModStatic;
                    EmitNameToken(member, TypeMethod, mods, lineIndex, tokens);
                    EmitParameterDeclTokens(member, lineIndex, tokens);
                    break;
                }
                case AssemblyKind.Property:
                {
                    int mods = ModDeclaration;
                    if (member.instancing == AssemblyInstancing.Static) mods |= ModStatic;
                    EmitNameToken(member, TypeProperty, mods, lineIndex, tokens);
                    break;
                }
                // LSP has no `event` token type, so events are emitted as methods.
                case AssemblyKind.Event:
                {
                    int mods = ModDeclaration;
                    if (member.instancing == AssemblyInstancing.Static) mods |= ModStatic;
                    EmitNameToken(member, TypeMethod, mods, lineIndex, tokens);
                    EmitParameterDeclTokens(member, lineIndex, tokens);
                    break;
                }
            }
        }

        private static void EmitNameToken(AssemblyItem item, int type, int modifiers, LineIndex lineIndex, List<Token> tokens)
        {
            if (item == null || String.IsNullOrEmpty(item.name)) return;
            int s = item.start;
            // Items with no source offset are skipped because the token needs a real position; the
            // token length assumes the name sits at start exactly as spelled.
            if (s < 0) return;
            int len = item.name.Length;
            lineIndex.OffsetToPosition(s, out int line, out int ch);
            tokens.Add(new Token { Line = line, Char = ch, Length = len, Type = type, Modifiers = modifiers });
        }

        private static void EmitParameterDeclTokens(AssemblyItem fn, LineIndex lineIndex, List<Token> tokens)
        {
            // Function / Event both carry a List<Parameter>. AssemblyItem itself doesn't expose one — cast.
            List<Parameter> parameters = null;
            if (fn is Function f) parameters = f.parameters;
            else if (fn is Event e) parameters = e.parameters;
            if (parameters == null) return;

            for (int i = 0; i < parameters.Count; i++)
            {
                Parameter p = parameters[i];
                if (p == null || String.IsNullOrEmpty(p.name)) continue;
                // Parameters without a source offset cannot be placed and are skipped.
                if (p.start < 0) continue;
                lineIndex.OffsetToPosition(p.start, out int line, out int ch);
                tokens.Add(new Token { Line = line, Char = ch, Length = p.name.Length, Type = TypeParameter, Modifiers = ModDeclaration });
            }
        }

        // ----- usage tokens (masked-text scan) -----

        /// <summary>
        ///   Pre-compute lookup tables used by <see cref="ClassifyUsage"/>: top-level decl kind by name, plus every
        ///   enum-item name (so <c>Color.Red</c> resolves the Red tail to an enumMember). One pass over
        ///   <see cref="LspWorkspaceIndex.ListAllTopLevel"/>; rebuilt once per request.
        /// </summary>
        private static UsageLookup BuildUsageLookup(LspWorkspaceIndex index)
        {
            UsageLookup lookup = new UsageLookup();
            List<AssemblyItem> all = index.ListAllTopLevel();
            for (int i = 0; i < all.Count; i++)
            {
                AssemblyItem it = all[i];
                if (it == null || String.IsNullOrEmpty(it.name)) continue;
                // First name wins on duplicates across the workspace, so a later class or enum
                // with the same name does not change classification.
                if (!lookup.TopLevelKindByName.ContainsKey(it.name)) lookup.TopLevelKindByName[it.name] = it.kind;
                if (it.kind == AssemblyKind.Enum && it.assemblies != null)
                    for (int j = 0; j < it.assemblies.Count; j++)
                    {
                        var m = it.assemblies[j];
                        if (m != null && m.kind == AssemblyKind.EnumItem && !String.IsNullOrEmpty(m.name))
                            lookup.EnumItemNames.Add(m.name);
                    }
            }
            return lookup;
        }

        /// <summary>Build a per-class member lookup the first time we need it; cached in <paramref name="lookup"/>.</summary>
        private static Dictionary<string, AssemblyItem> MembersOf(AssemblyItem cls, UsageLookup lookup)
        {
            if (!lookup.MembersByClass.TryGetValue(cls, out Dictionary<string, AssemblyItem> map))
            {
                map = new Dictionary<string, AssemblyItem>(StringComparer.Ordinal);
                // Children of the class: Function / Property / Event. Store under both raw and @-stripped names
                // so lookups don't have to remember the prefix convention ("@GetAll" resolves to "GetAll").
                if (cls.assemblies != null)
                {
                    for (int i = 0; i < cls.assemblies.Count; i++)
                    {
                        AssemblyItem m = cls.assemblies[i];
                        if (m == null || String.IsNullOrEmpty(m.name)) continue;
                        if (!map.ContainsKey(m.name)) map[m.name] = m;
                        // m.name is non-empty here, so indexing [0] is in range; a name that is
                        // just "@" is stored under the empty string too.
                        string stripped = m.name[0] == '@' ? m.name.Substring(1) : m.name;
                        if (!map.ContainsKey(stripped)) map[stripped] = m;
                    }
                }
                // The cache key is the class item by reference, valid for this request only since
                // the lookup is rebuilt each call.
                lookup.MembersByClass[cls] = map;
            }
            return map;
        }

        private sealed class UsageLookup
        {
            public readonly Dictionary<string, AssemblyKind> TopLevelKindByName = new Dictionary<string, AssemblyKind>(StringComparer.Ordinal);
            public readonly HashSet<string> EnumItemNames = new HashSet<string>(StringComparer.Ordinal);
            public readonly Dictionary<AssemblyItem, Dictionary<string, AssemblyItem>> MembersByClass = new Dictionary<AssemblyItem, Dictionary<string, AssemblyItem>>();
        }

        /// <summary>
        ///   Walk the masked text, find identifier-shaped runs, classify each. Skips runs that start with a
        ///   digit and runs inside masked comments / string contents (those bytes are spaces in the masked text).
        /// </summary>
        private static void ScanUsages(
            string code, string masked, LineIndex lineIndex,
            LspWorkspaceIndex index, string uri, HashSet<string> libNames, UsageLookup lookup,
            List<Token> tokens)
        {
            int n = masked.Length;
            int i = 0;
            while (i < n)
            {
                char c = masked[i];
                // Comment and string content is blank in the masked text, so it never forms a run;
                // positions stay aligned with code because masking keeps the length.
                if (!LspIdentUtil.IsIdentChar(c)) { i++; continue; }
                if (Char.IsDigit(c))
                {
                    // Numeric literal — suffixes like '30sec' or 'ms' are ident-shaped in the masked text.
                    // Skip the whole numeric run; the grammar colours it.
                    while (i < n && LspIdentUtil.IsIdentChar(masked[i])) i++;
                    continue;
                }
                // Read the identifier run.
                int start = i;
                while (i < n && LspIdentUtil.IsIdentChar(masked[i])) i++;
                int end = i;
                int len = end - start;
                if (len <= 0) continue;
                string word = masked.Substring(start, len);
                // Single characters that count as ident chars but are not letters or underscore,
                // such as a lone '@', are not classified.
                if (len == 1 && !Char.IsLetterOrDigit(word[0]) && word[0] != '_') continue;

                ClassifyUsage(code, start, end, word, index, uri, libNames, lookup, lineIndex, tokens);
            }
        }

        private static void ClassifyUsage(
            string code, int start, int end, string word,
            LspWorkspaceIndex index, string uri, HashSet<string> libNames, UsageLookup lookup,
            LineIndex lineIndex, List<Token> tokens)
        {
            // 1. Library class name.
            if (libNames != null && libNames.Contains(word))
            {
                EmitUsageToken(start, end, TypeNamespace, ModDefaultLibrary, lineIndex, tokens);
                return;
            }

            // Called once per identifier run, so the cost of FindEnclosing scales with the number
            // of words in the file.
            AssemblyItem enclosing = index.FindEnclosing(uri, start);

            // 2. Class containing this token — any name matching one of its members is classified as that
            //    member, by name lookup alone.
            AssemblyItem cls = WalkUpTo(enclosing, AssemblyKind.Class);
            if (cls != null)
            {
                Dictionary<string, AssemblyItem> map = MembersOf(cls, lookup);
                // Strip leading '@' if present.
                if (!map.TryGetValue(word, out AssemblyItem member))
                    if (word.Length > 0 && word[0] == '@') map.TryGetValue(word.Substring(1), out member);
                if (member != null)
                {
                    int type = MemberTypeFor(member.kind);
                    if (type >= 0)
                    {
                        int mods = member.instancing == AssemblyInstancing.Static ? ModStatic : 0;
                        EmitUsageToken(start, end, type, mods, lineIndex, tokens);
                        return;
                    }
                }
            }

            // 3. Parameter of the enclosing function.
            Function fn = WalkUpTo(enclosing, AssemblyKind.Function) as Function;
            if (fn != null && fn.parameters != null)
            {
                for (int p = 0; p < fn.parameters.Count; p++)
                {
                    Parameter pm = fn.parameters[p];
                    if (pm != null && pm.name == word)
                    {
                        EmitUsageToken(start, end, TypeParameter, 0, lineIndex, tokens);
                        return;
                    }
                }
            }

            // 4. Top-level class or enum referenced by name (anywhere — static member access, type name, etc.).
            if (lookup.TopLevelKindByName.TryGetValue(word, out AssemblyKind kind))
            {
                if (kind == AssemblyKind.Class)
                {
                    EmitUsageToken(start, end, TypeClass, 0, lineIndex, tokens);
                    return;
                }
                if (kind == AssemblyKind.Enum)
                {
                    EmitUsageToken(start, end, TypeEnum, 0, lineIndex, tokens);
                    return;
                }
            }

            // 5. Enum item — only when the token is in classic `Enum.Item` shape (preceded by `.`). This guards
            //    against same-named local variables or function names accidentally claiming enumMember.
            if (LooksLikeEnumMemberAccess(code, start) && lookup.EnumItemNames.Contains(word))
            {
                EmitUsageToken(start, end, TypeEnumMember, 0, lineIndex, tokens);
                return;
            }
        }

        /// <summary>True if the first non-whitespace char left of <paramref name="wordStart"/> is a '.'.</summary>
        private static bool LooksLikeEnumMemberAccess(string code, int wordStart)
        {
            if (wordStart <= 0 || code == null) return false;
            int i = wordStart - 1;
            while (i >= 0 && (code[i] == ' ' || code[i] == '\t')) i--;
            // Only spaces and tabs are skipped, so a '.' at the end of the previous line does not
            // count.
            return i >= 0 && code[i] == '.';
        }

        private static int MemberTypeFor(AssemblyKind kind)
        {
            switch (kind)
            {
                case AssemblyKind.Function: return TypeMethod;
                case AssemblyKind.Event:    return TypeMethod;     // events ride the method colour, same as decls
                case AssemblyKind.Property: return TypeProperty;
                default:                    return -1;             // not a member kind we tokenise
            }
        }

        private static void EmitUsageToken(int start, int end, int type, int modifiers, LineIndex lineIndex, List<Token> tokens)
        {
            if (end <= start) return;
            lineIndex.OffsetToPosition(start, out int line, out int ch);
            tokens.Add(new Token { Line = line, Char = ch, Length = end - start, Type = type, Modifiers = modifiers });
        }

        // ----- shared helpers -----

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

        // ----- single token in 2-D form, sorted before delta encoding -----

        private struct Token
        {
            public int Line;
            public int Char;
            public int Length;
            public int Type;
            public int Modifiers;
        }
    }
}
