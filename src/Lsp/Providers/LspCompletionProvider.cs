/*
 * Builds the JSON list of LSP completion items for a cursor offset in a script and returns it as a
 * JArray of item objects. Build first reads the text left of the cursor into a typed prefix and,
 * after a dot, a receiver word. A dot context yields only methods of a static library class (found
 * by reflection) or members of the workspace type the receiver resolves to. Any other context
 * gathers class members, parameters and in-scope block locals, then top-level workspace types,
 * keywords, library names and snippets, in that order. One shared set of emitted keys stops a
 * later group from repeating a name, and sortText prefixes fix the group order in the client.
 */
using System;
using System.Collections.Generic;
using Mivalix.Assemblies;
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp.Providers
{
    /// <summary>
    /// Holds no state beyond the two lazy caches below; the other members are helpers for Build.
    /// </summary>
    public static class LspCompletionProvider
    {
        /// <summary>
        /// Stays null until the first GetLibraryNames call. It then holds the runtime's static
        /// library names, or an empty array if that lookup threw or returned null, so a failure is
        /// cached as well and not retried.
        /// </summary>
        private static string[]? _libraryNamesCache;
        /// <summary>
        /// Keyed by exact library name. A null value records a word that is not a library, or whose
        /// reflection threw, so repeated dot completions on ordinary variables skip the lookup.
        /// </summary>
        private static Dictionary<string, System.Reflection.MethodInfo[]?>? _libraryMembersCache;

        /// <summary>
        /// Returns the cached array on every call after the first, so libraries added to the
        /// runtime later are not seen.
        /// </summary>
        private static string[] GetLibraryNames()
        {
            if (_libraryNamesCache != null) {
                return _libraryNamesCache;
            }
            try {
                // A null from the runtime becomes an empty array, so callers can take Length and
                // index without null checks.
                _libraryNamesCache = Runtime.Libraries.StaticAssemblies ?? Array.Empty<string>();
            }
            catch {
                _libraryNamesCache = Array.Empty<string>();
            }
            return _libraryNamesCache;
        }

        /// <summary>
        /// Maps a receiver word to the reflected methods of the static library with that name. The
        /// name's position in GetLibraryNames is the index passed to GetClassMethods.
        /// </summary>
        private static System.Reflection.MethodInfo[]? GetLibraryMembers(string libraryName)
        {
            // An empty receiver, as in ".foo", returns null without touching the cache.
            if (string.IsNullOrEmpty(libraryName)) {
                return null;
            }
            // A cached null also returns here, so a word already known not to be a library costs
            // one dictionary lookup.
            if (_libraryMembersCache != null && _libraryMembersCache.TryGetValue(libraryName, out var cached)) {
                return cached;
            }
            if (_libraryMembersCache == null) {
                _libraryMembersCache = new Dictionary<string, System.Reflection.MethodInfo[]?>(StringComparer.Ordinal);
            }
            var names = GetLibraryNames();
            // Array.IndexOf compares strings with ordinal, case-sensitive equality, so "physics"
            // does not find "Physics", although prefix matching elsewhere ignores case.
            var idx = Array.IndexOf(names, libraryName);
            if (idx < 0) {
                _libraryMembersCache[libraryName] = null;
                return null;
            }
            try {
                _libraryMembersCache[libraryName] = Runtime.Libraries.GetClassMethods(idx);
            }
            catch {
                _libraryMembersCache[libraryName] = null;
            }
            // Reads back from the dictionary so that both the success and the failure branch
            // return what was just stored.
            return _libraryMembersCache[libraryName];
        }

        // LSP CompletionItemKind.Snippet.
        private const int CompletionSnippet = 15;

        // sortText prefixes ensure deterministic order within VS Code's fuzzy list.
        private const string SortLocal        = "0_";
        private const string SortClassMember  = "1_";
        private const string SortTopUser      = "2_";
        private const string SortTopFramework = "3_";
        private const string SortLibrary      = "4_";
        /// <summary>
        /// Keywords rank below workspace types and libraries. A keyword whose text was already
        /// emitted by an earlier group does not appear at all.
        /// </summary>
        private const string SortKeyword      = "5_";
        /// <summary>
        /// Snippets are deduplicated under "snippet:" plus the label, so the "class" or "if"
        /// snippet still appears next to the keyword with the same text.
        /// </summary>
        private const string SortSnippet      = "6_";

        // ---------------------------------------------------------------
        // Basic keyword completions.
        // ---------------------------------------------------------------
        private static readonly string[] BasicKeywords = new[]
        {
            "public", "static", "class", "namespace", "using", "event", "enum",
            "new", "if", "else", "for", "foreach", "while", "do", "switch",
            "case", "default", "break", "continue", "return", "in",
            "true", "false", "null", "this",
            "wait", "frames", "seconds", "realseconds",
            "void", "int", "float", "string", "bool", "var",
            "vector3", "quaternion", "rgba", "list", "dictionary", "object",
            "uniscript", "task"
        };

        // ---------------------------------------------------------------
        // Snippets: (label, insertText with $N / ${N:default} placeholders).
        // ---------------------------------------------------------------
        private static readonly (string label, string insert)[] Snippets = new[]
        {
            ("class",     "class ${1:ClassName}\n{\n\t$0\n}"),
            ("if",        "if (${1:condition})\n{\n\t$0\n}"),
            ("for",       "for (int ${1:i} = 0; ${1:i} < ${2:count}; ${1:i}++)\n{\n\t$0\n}"),
            ("foreach",   "foreach (${1:var} ${2:item} in ${3:collection})\n{\n\t$0\n}"),
            ("while",     "while (${1:condition})\n{\n\t$0\n}"),
            ("OnInit",    "void OnInit()\n{\n\t$0\n}"),
            ("OnStart",   "void OnStart()\n{\n\t$0\n}"),
            ("OnUpdate",  "void OnUpdate()\n{\n\t$0\n}"),
            ("OnDestroy", "void OnDestroy()\n{\n\t$0\n}"),
            ("OnSync",    "void OnSync()\n{\n\t$0\n}"),
            ("OnAction",  "void OnAction(string action, object data)\n{\n\t$0\n}"),
            ("wait frames",   "wait frames ${1:1};"),
            ("wait seconds",  "wait seconds ${1:1.0};"),
            ("#method",  "void #${1:Name}(${2})\n{\n\t$0\n}"),
            ("$method",  "void $${1:Name}()\n{\n\t$0\n}")
        };

        /// <summary>
        /// Returns an empty array when code or index is null. Otherwise the result depends only on
        /// the text before offset and on what the index knows about uri.
        /// </summary>
        public static JArray Build(string code, int offset, LspWorkspaceIndex index, string uri)
        {
            var items = new JArray();
            if (code == null || index == null) {
                return items;
            }

            string prefix;
            bool isDot;
            string receiverWord;
            // For "Physics.Ra|" this gives prefix "Ra", isDot true and receiverWord "Physics".
            // Without a dot, receiverWord stays null.
            ParseContext(code, offset, out prefix, out isDot, out receiverWord);

            // This ordinal set is shared by every emit helper. The first group to add a key keeps
            // it, and later items with the same key are dropped.
            var emitted = new HashSet<string>(StringComparer.Ordinal);

            // In a dot context nothing else is offered: no keywords, types, libraries or snippets.
            if (isDot) {
                // Library static call: "Physics.|"
                var libMethods = GetLibraryMembers(receiverWord);
                // The library lookup runs first, so a receiver spelled like a static library is
                // always treated as that library, even if a local has the same name.
                if (libMethods != null) {
                    EmitLibraryMembers(items, libMethods, prefix, emitted);
                    return items;
                }
                // ResolveReceiverType can return null. EmitMembers then returns at once and the
                // list stays empty.
                var resolved = ResolveReceiverType(receiverWord, index, uri, offset, code);
                EmitMembers(items, resolved, prefix, emitted);
                return items;
            }

            // 1) Local variables / parameters in the enclosing function.
            var fileNamespace = index.GetNamespaces(uri);
            // Holds the exact namespace strings of this file's using directives. It decides below
            // whether a top-level type needs an added using.
            var importedNs = BuildImportedSet(fileNamespace?.usings);
            // This is the namespace of the file's first class or enum, with "Global" stripped.
            // Types from the file's own namespace therefore get no using edit.
            var currentNs  = StripGlobalPrefix(GetFileNamespace(index, uri));
            // With no namespace info this list is empty, and BuildAddUsingEdit then inserts at the
            // document start.
            var usingsList = fileNamespace?.usings ?? new List<Using>();

            var enclosing = index.FindEnclosing(uri, offset);
            var enclosingClass = WalkUpTo(enclosing, AssemblyKind.Class);
            // Outside any class, for example at file top level, no members, parameters or block
            // locals are offered.
            if (enclosingClass != null) {
                // Members are emitted before parameters and locals. A parameter or local that
                // shares a member's name is therefore dropped by the emitted set, and the member's
                // entry remains.
                EmitMembers(items, enclosingClass, prefix, emitted);
                // EmitFunctionLocals only acts when the innermost item is the function itself.
                // EmitBlockLocalVars walks up to the function, so it also works from nested items.
                EmitFunctionLocals(items, enclosing, prefix, emitted);
                EmitBlockLocalVars(items, enclosing, code, offset, prefix, emitted);
            }

            // 2) Top-level classes/enums from the whole workspace (deduped).
            foreach (var top in index.ListAllTopLevel()) {
                if (top == null || string.IsNullOrEmpty(top.name)) {
                    continue;
                }
                if (!StartsWithFold(top.name, prefix)) {
                    continue;
                }
                // A workspace type whose name matches an already emitted member or local is
                // skipped here.
                if (!emitted.Add(top.name)) {
                    continue;
                }
                var ns = StripGlobalPrefix(top.namespaces?.namespaces);
                // A type counts as framework when its stripped namespace is "Universe" or starts
                // with "Universe.". For example, "Global.Universe.Physics" becomes
                // "Universe.Physics" and sorts under "3_".
                var isFramework = !string.IsNullOrEmpty(ns)
                    && (ns == "Universe" || ns.StartsWith("Universe.", StringComparison.Ordinal));
                var topSort = isFramework ? SortTopFramework : SortTopUser;
                var item = new JObject
                {
                    ["label"]  = top.name,
                    ["kind"]   = top.kind == AssemblyKind.Enum ? LspProtocol.CompletionEnum : LspProtocol.CompletionClass,
                    ["sortText"] = topSort + top.name
                };
                if (!string.IsNullOrEmpty(ns)) {
                    item["detail"] = "(from " + ns + ")";
                }
                var stub = (top.kind == AssemblyKind.Enum ? "enum " : "class ") + top.name;
                item["documentation"] = MarkdownCodeBlock(stub);
                // An edit is added only when the type has a namespace, that exact string is not
                // imported, and it differs from the file's own namespace. A file in "Game" using
                // type X from "Game.UI" gets "using Game.UI;", because parent namespaces are not
                // counted.
                if (!string.IsNullOrEmpty(ns)
                    && !importedNs.Contains(ns)
                    && (string.IsNullOrEmpty(currentNs) || !string.Equals(ns, currentNs, StringComparison.Ordinal))) {
                    var edit = BuildAddUsingEdit(code, usingsList, ns);
                    if (edit != null) {
                        item["additionalTextEdits"] = new JArray { edit };
                    }
                }
                items.Add(item);
            }

            // 3) Basic keywords.
            foreach (var kw in BasicKeywords) {
                // Filtering ignores case, so "Ret" still offers "return", and an empty prefix
                // offers every keyword.
                if (!StartsWithFold(kw, prefix)) {
                    continue;
                }
                if (!emitted.Add(kw)) {
                    continue;
                }
                items.Add(new JObject
                {
                    ["label"]  = kw,
                    ["kind"]   = LspProtocol.CompletionKeyword,
                    ["sortText"] = SortKeyword + kw
                });
            }

            // 4) Known static library names (Physics, Fx, Audio, ...).
            var libNames = GetLibraryNames();
            // Library names are matched and deduplicated like keywords but sort before them. Null
            // or empty entries from the runtime are skipped.
            for (int i = 0; i < libNames.Length; i++) {
                var lib = libNames[i];
                if (string.IsNullOrEmpty(lib)) {
                    continue;
                }
                if (!StartsWithFold(lib, prefix)) {
                    continue;
                }
                if (!emitted.Add(lib)) {
                    continue;
                }
                items.Add(new JObject
                {
                    ["label"]  = lib,
                    ["kind"]   = LspProtocol.CompletionClass, // type-like icon
                    ["detail"] = "(static library)",
                    ["sortText"] = SortLibrary + lib
                });
            }

            // 5) Snippets.
            foreach (var snip in Snippets) {
                // Snippets are filtered by SnippetMatchesPrefix rather than StartsWithFold, so
                // multi-word labels such as "wait frames" can match.
                if (!SnippetMatchesPrefix(snip.label, prefix)) {
                    continue;
                }
                if (!emitted.Add("snippet:" + snip.label)) {
                    continue;
                }
                items.Add(new JObject
                {
                    ["label"]            = snip.label,
                    ["kind"]             = CompletionSnippet,
                    ["insertText"]       = snip.insert,
                    ["insertTextFormat"] = 2, // Snippet
                    ["detail"]           = "snippet",
                    ["sortText"]         = SortSnippet + snip.label
                });
            }

            return items;
        }

        // ---------------------------------------------------------------
        // Library DLL reflection: members of a static-API class (e.g. Physics).
        // ---------------------------------------------------------------
        private static void EmitLibraryMembers(JArray items, System.Reflection.MethodInfo[] methods,
            string prefix, HashSet<string> emitted)
        {
            // Each overload becomes its own item: the dedupe key includes the parameter list, so
            // two overloads share a label but differ in detail. Items sort under the class-member
            // prefix.
            if (methods == null) {
                return;
            }
            for (int i = 0; i < methods.Length; ++i) {
                var m = methods[i];
                if (m == null) {
                    continue;
                }
                var name = m.Name;
                if (string.IsNullOrEmpty(name) || !StartsWithFold(name, prefix)) {
                    continue;
                }
                var key = name + "(" + ParamList(m) + ")";
                if (!emitted.Add(key)) {
                    continue;
                }
                var detail = FormatMethodDetail(m);
                // Unlike detail, the documentation line includes the method name, for example
                // "void Name(float x)".
                var doc = TypeName(m.ReturnType) + " " + name + "(" + ParamList(m) + ")";
                items.Add(new JObject
                {
                    ["label"]         = name,
                    ["kind"]          = LspProtocol.CompletionMethod,
                    ["detail"]        = detail,
                    ["documentation"] = MarkdownCodeBlock(doc),
                    ["sortText"]      = SortClassMember + name
                });
            }
        }

        /// <summary>
        /// Produces "return (params)" without the method name, for example "void ()" for a
        /// parameterless method with no result.
        /// </summary>
        private static string FormatMethodDetail(System.Reflection.MethodInfo m)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(TypeName(m.ReturnType));
            sb.Append(" (");
            sb.Append(ParamList(m));
            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>
        /// Joins each parameter as "type name" with ", ", using the same type mapping as return
        /// types.
        /// </summary>
        private static string ParamList(System.Reflection.MethodInfo m)
        {
            var sb = new System.Text.StringBuilder();
            var ps = m.GetParameters();
            for (int i = 0; i < ps.Length; ++i) {
                if (i > 0) {
                    sb.Append(", ");
                }
                sb.Append(TypeName(ps[i].ParameterType));
                sb.Append(' ');
                sb.Append(ps[i].Name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Null and void both become "void", and double is shown as "float" before any other
        /// mapping. A local-type result of "void" is read as no mapping, so the code falls back to
        /// Type.Name, which gives "List`1" for a generic list.
        /// </summary>
        private static string TypeName(System.Type t)
        {
            if (t == null || t == typeof(void)) {
                return "void";
            }
            if (t == typeof(double)) {
                return "float";
            }
            var local = Runtime.TypeComputation.GetLocalType(t);
            if (local != "void") {
                return local;
            }
            return t.Name;
        }

        /// <summary>
        /// Members named with a leading '#' or '$' only match by their full name when the typed
        /// prefix itself starts with '#' or '$'. Otherwise the sigil is ignored, so "Na" matches
        /// "Name", "#Name" and "$Name" alike.
        /// </summary>
        private static void EmitMembers(JArray items, AssemblyItem container, string prefix, HashSet<string> emitted)
        {
            if (container?.assemblies == null) {
                return;
            }
            var prefixInner = StripPublicSigil(prefix);
            // The prefix is stripped of '@' first, so "@Na" behaves like "Na".
            bool accessorAllowed = !string.IsNullOrEmpty(prefixInner)
                && (prefixInner[0] == '#' || prefixInner[0] == '$');
            foreach (var member in container.assemblies) {
                if (member == null || string.IsNullOrEmpty(member.name)) {
                    continue;
                }
                var display = StripPublicSigil(member.name);
                var inner = StripAllSigils(member.name);
                // For "#Na", matchKey is "#Name". For "Na", it is "Name". filterText is set to the
                // same string so the client filters the way this check did.
                var matchKey = accessorAllowed ? display : inner;
                if (!StartsWithFold(matchKey, prefixInner)) {
                    continue;
                }
                // Deduplication uses the label, which keeps '#' and '$' but drops '@'.
                if (!emitted.Add(display)) {
                    continue;
                }
                var detail = BuildDetail(member);
                var item = new JObject
                {
                    ["label"]      = display,
                    ["filterText"] = matchKey,
                    ["insertText"] = display,
                    ["kind"]       = MapKind(member),
                    ["sortText"]   = SortClassMember + display
                };
                // Only functions, properties with a type, and events have a detail, so only they
                // get a documentation block.
                if (!string.IsNullOrEmpty(detail)) {
                    item["detail"] = detail;
                    var docSig = BuildMemberDocSignature(member, display, detail);
                    if (!string.IsNullOrEmpty(docSig)) {
                        item["documentation"] = MarkdownCodeBlock(docSig);
                    }
                }
                items.Add(item);
            }
        }

        /// <summary>
        /// Offers the parameters of the innermost function, with each parameter's declared type as
        /// detail. Other enclosing kinds give nothing.
        /// </summary>
        private static void EmitFunctionLocals(JArray items, AssemblyItem enclosing, string prefix, HashSet<string> emitted)
        {
            var fn = enclosing as Function;
            if (fn?.parameters == null) {
                return;
            }
            var prefixInner = StripPublicSigil(prefix);
            foreach (var param in fn.parameters) {
                if (param == null || string.IsNullOrEmpty(param.name)) {
                    continue;
                }
                var display = StripPublicSigil(param.name);
                if (!StartsWithFold(display, prefixInner)) {
                    continue;
                }
                if (!emitted.Add(display)) {
                    continue;
                }
                var item = new JObject
                {
                    ["label"]    = display,
                    ["kind"]     = LspProtocol.CompletionVariable,
                    ["detail"]   = param.type,
                    ["sortText"] = SortLocal + display
                };
                items.Add(item);
            }
        }

        // ---------------------------------------------------------------
        // Block-scoped local variables: walk up to the enclosing Function,
        // parse its body for `int temp = 20;` style declarations, and emit
        // entries whose [ScopeStart, ScopeEnd] region contains the cursor.
        //
        // Names dedupe against `emitted`, so anything already pushed by
        // EmitMembers / EmitFunctionLocals stays in place; we just append
        // the new ones at sortText "0_".
        // ---------------------------------------------------------------
        private static void EmitBlockLocalVars(JArray items, AssemblyItem enclosing, string code, int offset,
            string prefix, HashSet<string> emitted)
        {
            // Parameter name spans are passed to the parser, and entries it marks IsParameter are
            // skipped, because EmitFunctionLocals already covered them.
            if (string.IsNullOrEmpty(code)) {
                return;
            }
            var fn = WalkUpTo(enclosing, AssemblyKind.Function) as Function;
            // This guard also stops early when the function has an empty or inverted text range,
            // so the parser is never given one.
            if (fn == null || fn.begin < 0 || fn.end <= fn.begin) {
                return;
            }
            List<(string name, int start, int end)>? paramSpans = null;
            if (fn.parameters != null && fn.parameters.Count > 0) {
                paramSpans = new List<(string, int, int)>(fn.parameters.Count);
                foreach (var p in fn.parameters) {
                    if (p == null || string.IsNullOrEmpty(p.name)) {
                        continue;
                    }
                    paramSpans.Add((p.name, p.start, p.start + p.name.Length));
                }
            }
            var locals = LspLocalVarParser.Parse(code, fn.begin, fn.end, paramSpans);
            var prefixInner = StripPublicSigil(prefix);
            foreach (var lv in locals) {
                if (lv == null || string.IsNullOrEmpty(lv.Name)) {
                    continue;
                }
                if (lv.IsParameter) {
                    continue; // already covered by EmitFunctionLocals
                }
                // Both scope ends are inclusive, so a cursor exactly at ScopeEnd still sees the
                // variable.
                if (offset < lv.ScopeStart || offset > lv.ScopeEnd) {
                    continue;
                }
                var display = StripPublicSigil(lv.Name);
                if (!StartsWithFold(display, prefixInner)) {
                    continue;
                }
                if (!emitted.Add(display)) {
                    continue;
                }
                // Only the identifier directly before the name is taken as the type, so "int temp"
                // gives "int". A null guess leaves detail null.
                var typeText = GuessTypeBeforeDecl(code, lv.DeclStart);
                var item = new JObject
                {
                    ["label"]    = display,
                    ["kind"]     = LspProtocol.CompletionVariable,
                    ["detail"]   = string.IsNullOrEmpty(typeText) ? null : typeText,
                    ["sortText"] = SortLocal + display
                };
                items.Add(item);
            }
        }

        private static string? StripPublicSigil(string? name)
        {
            if (string.IsNullOrEmpty(name)) {
                return name;
            }
            return name![0] == '@' ? name!.Substring(1) : name;
        }

        /// <summary>
        /// Removes a single leading '@', '#' or '$'. Any further sigils stay.
        /// </summary>
        private static string? StripAllSigils(string? name)
        {
            if (string.IsNullOrEmpty(name)) {
                return name;
            }
            var c = name![0];
            return (c == '@' || c == '#' || c == '$') ? name.Substring(1) : name;
        }

        // ---------------------------------------------------------------
        // Receiver type resolution (best effort)
        // ---------------------------------------------------------------
        private static AssemblyItem? ResolveReceiverType(string? receiverWord, LspWorkspaceIndex index,
            string uri, int offset, string code)
        {
            // The receiver is tried in this order: "this" inside a class, the local-variable
            // resolver, a property or function of the enclosing class, a parameter of the
            // innermost function, and finally a workspace type with that name. The first hit wins.
            if (string.IsNullOrEmpty(receiverWord)) {
                return null;
            }
            var enclosing = index.FindEnclosing(uri, offset);
            var enclosingClass = WalkUpTo(enclosing, AssemblyKind.Class);
            if (receiverWord == "this" && enclosingClass != null) {
                return enclosingClass;
            }

            var fromLocal = ResolveLocalType(receiverWord, index, enclosing, offset, code);
            if (fromLocal != null) {
                return fromLocal;
            }

            if (enclosingClass != null) {
                var member = index.FindMemberByName(enclosingClass, receiverWord);
                // A property resolves to its declared type, and a function to its return type,
                // both by type name.
                if (member is Property p) {
                    return index.FindTopLevelByName(p.type);
                }
                if (member is Function f) {
                    return index.FindTopLevelByName(f.type);
                }
            }
            // Parameters are checked only when the innermost item is the function. A class
            // property or function with the same name has already won.
            if (enclosing is Function fn && fn.parameters != null) {
                foreach (var param in fn.parameters) {
                    // This is exact ordinal equality with no sigil stripping, so "@p" and "p" do
                    // not match each other.
                    if (param.name == receiverWord) {
                        return index.FindTopLevelByName(param.type);
                    }
                }
            }
            // `People.` with `static List<People> People`: FindMemberByName alone
            // cannot disambiguate; FindTopLevelByName still resolves the class type.
            var asTypeName = index.FindTopLevelByName(receiverWord);
            if (asTypeName != null) {
                return asTypeName;
            }
            return null;
        }

        private static AssemblyItem? ResolveLocalType(string? receiverWord, LspWorkspaceIndex index,
            AssemblyItem? enclosing, int offset, string code)
        {
            return LspReceiverResolver.TryResolveLocalType(code, enclosing, offset, receiverWord, index);
        }

        /// <summary>
        /// Returns null when declStart is at or before the start of the text. It also returns null
        /// when the first non-space character before the name is not an identifier character.
        /// </summary>
        private static string? GuessTypeBeforeDecl(string code, int declStart)
        {
            if (string.IsNullOrEmpty(code) || declStart <= 0) {
                return null;
            }
            int p = declStart;
            while (p > 0 && char.IsWhiteSpace(code[p - 1])) {
                p--;
            }
            int e = p;
            while (p > 0 && LspIdentUtil.IsIdentChar(code[p - 1])) {
                p--;
            }
            if (e > p) {
                return code.Substring(p, e - p);
            }
            return null;
        }

        // ---------------------------------------------------------------
        // Context parsing
        // ---------------------------------------------------------------
        /// <summary>
        /// Computes the identifier prefix being typed and whether the cursor is on
        /// the RHS of a dot. Walks back from <paramref name="offset"/> across
        /// identifier chars. When the previous char is a dot, returns the
        /// identifier just before that dot as <paramref name="receiverWord"/>.
        /// </summary>
        private static void ParseContext(string code, int offset, out string prefix, out bool isDot, out string? receiverWord)
        {
            // The outputs are reset first, so they are defined even when no identifier or dot is
            // found.
            prefix = string.Empty;
            isDot = false;
            receiverWord = null;

            // An offset past the end is clamped, so completion at end of text still works.
            if (offset > code.Length) {
                offset = code.Length;
            }

            int p = offset;
            while (p > 0 && LspIdentUtil.IsIdentChar(code[p - 1])) {
                p--;
            }
            // For "player.he|" the backward scan stops at '.', giving prefix "he". An empty prefix
            // means the cursor is right after a non-identifier character.
            prefix = code.Substring(p, offset - p);

            int q = p;
            // Only a dot directly before the prefix counts, so "a. b" is not a dot context. For
            // "a.b.c|" only "b" becomes the receiver.
            if (q > 0 && code[q - 1] == '.') {
                isDot = true;
                int end = q - 1;
                int start = end;
                while (start > 0 && LspIdentUtil.IsIdentChar(code[start - 1])) {
                    start--;
                }
                // In "x .y" a space sits before the dot, so isDot is true but receiverWord stays
                // null, and Build then returns no items.
                if (end > start) {
                    receiverWord = code.Substring(start, end - start);
                }
            }
        }

        // ---------------------------------------------------------------
        // Misc helpers
        // ---------------------------------------------------------------
        private static AssemblyItem? WalkUpTo(AssemblyItem? item, AssemblyKind kind)
        {
            // The starting item itself is checked first, so passing a class returns that class.
            while (item != null) {
                if (item.kind == kind) {
                    return item;
                }
                item = item.parentAssembly;
            }
            return null;
        }

        /// <summary>
        /// Kinds with no entry here, such as namespaces, map to the plain text kind.
        /// </summary>
        private static int MapKind(AssemblyItem item)
        {
            switch (item.kind) {
                case AssemblyKind.Class:     return LspProtocol.CompletionClass;
                case AssemblyKind.Function:  return LspProtocol.CompletionMethod;
                case AssemblyKind.Property:  return LspProtocol.CompletionProperty;
                case AssemblyKind.Event:     return LspProtocol.CompletionEvent;
                case AssemblyKind.Enum:      return LspProtocol.CompletionEnum;
                case AssemblyKind.EnumItem:  return LspProtocol.CompletionEnumMember;
                default:                     return LspProtocol.CompletionText;
            }
        }

        /// <summary>
        /// A function gives "int (float a, string b)", with a null return type shown as "void". A
        /// property gives its type. An event gives "event (…)". Any other kind gives null, which
        /// suppresses detail and documentation.
        /// </summary>
        private static string? BuildDetail(AssemblyItem item)
        {
            if (item is Function fn) {
                var sb = new System.Text.StringBuilder();
                sb.Append(fn.type ?? "void");
                sb.Append(" (");
                if (fn.parameters != null) {
                    for (int i = 0; i < fn.parameters.Count; i++) {
                        if (i > 0) {
                            sb.Append(", ");
                        }
                        sb.Append(fn.parameters[i].type);
                        sb.Append(' ');
                        sb.Append(fn.parameters[i].name);
                    }
                }
                sb.Append(')');
                return sb.ToString();
            }
            if (item is Property prop) {
                return prop.type;
            }
            if (item is Event ev) {
                var sb = new System.Text.StringBuilder("event (");
                if (ev.parameters != null) {
                    for (int i = 0; i < ev.parameters.Count; i++) {
                        if (i > 0) {
                            sb.Append(", ");
                        }
                        sb.Append(ev.parameters[i].type);
                        sb.Append(' ');
                        sb.Append(ev.parameters[i].name);
                    }
                }
                sb.Append(')');
                return sb.ToString();
            }
            return null;
        }

        /// <summary>Full signature line shown in completion documentation.</summary>
        private static string? BuildMemberDocSignature(AssemblyItem item, string displayName, string? detail)
        {
            // This is like BuildDetail but includes the display name. A function becomes "int
            // Name(float a)", and a property with no type becomes "var Name".
            if (string.IsNullOrEmpty(detail)) {
                return null;
            }
            if (item is Function fn) {
                var ret = fn.type ?? "void";
                var sb = new System.Text.StringBuilder();
                sb.Append(ret).Append(' ').Append(displayName).Append('(');
                if (fn.parameters != null) {
                    for (int i = 0; i < fn.parameters.Count; i++) {
                        if (i > 0) {
                            sb.Append(", ");
                        }
                        sb.Append(fn.parameters[i].type).Append(' ').Append(fn.parameters[i].name);
                    }
                }
                sb.Append(')');
                return sb.ToString();
            }
            if (item is Property prop) {
                var t = prop.type ?? "var";
                return t + " " + displayName;
            }
            if (item is Event ev) {
                var sb = new System.Text.StringBuilder("event ");
                sb.Append(displayName).Append('(');
                if (ev.parameters != null) {
                    for (int i = 0; i < ev.parameters.Count; i++) {
                        if (i > 0) {
                            sb.Append(", ");
                        }
                        sb.Append(ev.parameters[i].type).Append(' ').Append(ev.parameters[i].name);
                    }
                }
                sb.Append(')');
                return sb.ToString();
            }
            return null;
        }

        /// <summary>
        /// Wraps <paramref name="content"/> in a markdown fenced code block tagged
        /// <c>uniscript</c>.
        /// </summary>
        private static JObject MarkdownCodeBlock(string content)
        {
            // The value is sent as markdown, so clients render the signature as a uniscript code
            // block.
            return new JObject
            {
                ["kind"]  = "markdown",
                ["value"] = "```uniscript\n" + content + "\n```"
            };
        }

        /// <summary>
        /// An empty prefix matches anything, even a null string. The length check returns false
        /// before the case-insensitive comparison when the candidate is shorter than the prefix.
        /// </summary>
        private static bool StartsWithFold(string s, string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) {
                return true;
            }
            if (s == null || s.Length < prefix.Length) {
                return false;
            }
            return s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The match ignores case, and an empty prefix lists every snippet. "wa" therefore offers
        /// both wait snippets.
        /// </summary>
        private static bool SnippetMatchesPrefix(string? label, string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) {
                return true;
            }
            if (label == null) {
                return false;
            }
            if (label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            // Also accept matches against the first whitespace-delimited word.
            var sp = label.IndexOf(' ');
            if (sp > 0 && label.Substring(0, sp).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The set holds exact strings, so importing "Game" does not cover "Game.UI". Null or empty
        /// directives are skipped.
        /// </summary>
        private static HashSet<string> BuildImportedSet(List<Using>? usings)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (usings == null) {
                return set;
            }
            for (int i = 0; i < usings.Count; ++i) {
                var u = usings[i]?.usings;
                if (!string.IsNullOrEmpty(u)) {
                    set.Add(u);
                }
            }
            return set;
        }

        /// <summary>
        /// Returns the raw namespace, Global prefix included, of the first top-level class or enum
        /// that has one. The caller strips the prefix.
        /// </summary>
        private static string? GetFileNamespace(LspWorkspaceIndex index, string uri)
        {
            var root = index?.GetRoot(uri);
            if (root?.assemblies == null) {
                return null;
            }
            foreach (var top in root.assemblies) {
                if (top == null) {
                    continue;
                }
                if (top.kind != AssemblyKind.Class && top.kind != AssemblyKind.Enum) {
                    continue;
                }
                var ns = top.namespaces?.namespaces;
                if (!string.IsNullOrEmpty(ns)) {
                    return ns;
                }
            }
            return null;
        }

        /// <summary>
        /// "Global" becomes null, "Global.Game.UI" becomes "Game.UI", and "Globals" is left
        /// unchanged because the comparison needs the dot and is case-sensitive.
        /// </summary>
        private static string? StripGlobalPrefix(string? fullNs)
        {
            if (string.IsNullOrEmpty(fullNs)) {
                return null;
            }
            const string Global = "Global";
            if (fullNs == Global) {
                return null;
            }
            const string globalPrefix = "Global.";
            if (fullNs.StartsWith(globalPrefix, StringComparison.Ordinal)) {
                return fullNs.Substring(globalPrefix.Length);
            }
            return fullNs;
        }

        private static JObject? BuildAddUsingEdit(string code, List<Using>? existingUsings, string ns)
        {
            if (existingUsings != null && existingUsings.Count > 0) {
                var last = existingUsings[existingUsings.Count - 1];
                var lineEnd = ResolveDirectiveLineEnd(code, last);
                // LineIndex turns the character offset into the line and column pair that the LSP
                // range needs.
                var idx = new LineIndex(code);
                idx.OffsetToPosition(lineEnd, out var line, out var col);
                return new JObject
                {
                    ["range"] = LspProtocol.Range(line, col, line, col),
                    ["newText"] = "using " + ns + ";\n"
                };
            }
            return new JObject
            {
                ["range"] = LspProtocol.Range(0, 0, 0, 0),
                ["newText"] = "using " + ns + ";\n"
            };
        }

        private static int ResolveDirectiveLineEnd(string code, Using? directive)
        {
            // The directive's end offset is clamped into the text, so a stale index cannot push
            // the search out of range.
            var start = directive != null ? directive.end : 0;
            if (start < 0) {
                start = 0;
            }
            if (start > code.Length) {
                start = code.Length;
            }
            // For "using A;\nclass X" with end 8, the newline is at 8 and the result is 9, the
            // start of "class". Without a newline the result is the end of the text.
            var nl = code.IndexOf('\n', start);
            if (nl >= 0) {
                return nl + 1;
            }
            return code.Length;
        }
    }
}
