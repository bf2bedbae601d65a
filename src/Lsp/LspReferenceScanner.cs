/*
 * Resolves the identifier at a cursor offset into a ResolvedSymbol and then finds every place that
 * symbol is written. Resolve tries its scopes in a fixed order, and the first one that matches
 * decides the result. FindOccurrences reads what Resolve filled in (Scope, Local, MatchNames,
 * EnclosingClass), so the two run in that order. For a local, the declaring function is re-parsed
 * with LspLocalVarParser. For any other symbol, each workspace or open document is masked and then
 * searched for whole-word matches of every candidate name. The class keeps no state of its own and
 * reads only from the index, workspace and document manager passed in.
 */
using System;
using System.Collections.Generic;
using Mivalix.Assemblies;
using Mivalix.Runtime;
using Enum = Mivalix.Assemblies.Enum;
using AssemblyKind = Mivalix.Assemblies.AssemblyKind;
using Property = Mivalix.Assemblies.Property;
using Class = Mivalix.Assemblies.Class;

namespace Mivalix.Lsp
{
    /// <summary>
    /// 引用扫描器：解析光标下符号（第 1 步）+ 在工程内查找所有出现位置（第 2 步）。
    ///
    /// 解析顺序（局部 → 类成员 → 顶层 → 枚举成员 → 点号成员）：
    ///   1) 光标落在函数体内且匹配一个局部变量 / 参数名 → Local
    ///   2) 光标落在类体内且匹配同类内某成员（按 AssemblyItem.name 记录名精确比）→ Member，EnclosingClass = 该类
    ///   3) 匹配同名顶层 Class / Enum / Library → TopLevel
    ///   4) 光标落在枚举体内且匹配枚举值名 → EnumMember
    ///   5) 光标在 `receiver.Word` 的 Word 上，且 receiver 能解析到类 → Member
    ///
    /// 扫描顺序：
    ///   • Local：限定在光标所在函数体范围内
    ///   • 其余：全工程扫，排除字符串/注释后逐处词边界匹配
    ///   • Member：非点号访问只保留定义类内的出现；点号访问 `obj.Member` 一律保留（不做变量类型推导）
    /// </summary>
    public static class LspReferenceScanner
    {
        // ----- 第 1 步：符号解析 -----

        /// <summary>根据光标位置解析"其下的符号"。返回 null 表示光标下没有可引用的标识符。</summary>
        public static ResolvedSymbol Resolve(string code, int offset, string uri,
                                             LspWorkspaceIndex index,
                                             LspWorkspace workspace,
                                             LspDocumentManager documents)
        {
            // Missing code or a missing index gives null at once, the same result as having no
            // identifier under the cursor.
            if (string.IsNullOrEmpty(code) || index == null) return null;
            string word = LspIdentUtil.WordAt(code, offset);
            if (string.IsNullOrEmpty(word)) return null;

            // Every scope test below starts from this innermost node and climbs parentAssembly
            // through WalkUpTo.
            var enclosing = index.FindEnclosing(uri, offset);

            // 第一优先：局部变量（仅在函数体内）
            AssemblyItem funcNode = WalkUpTo(enclosing, AssemblyKind.Function);
            // Local lookup runs only when the Function-kind ancestor really is a Function
            // instance.
            Function func = funcNode as Function;
            if (func != null)
            {
                // Locals are not taken from the index; they are parsed again from the current text
                // on each call.
                LocalVar local = TryResolveLocal(code, offset, word, func);
                if (local != null)
                {
                    // For a function with no Class ancestor this is null, so a local's
                    // EnclosingClass can be missing.
                    AssemblyItem encl = WalkUpTo(func, AssemblyKind.Class);
                    // MatchNames stays unset here because FindOccurrences never reads it for
                    // locals. DeclUri is the request document, since a local is only searched
                    // inside its own file.
                    return new ResolvedSymbol
                    {
                        Name = word,
                        Scope = SymbolScope.Local,
                        Local = local,
                        EnclosingClass = encl,
                        DeclNode = null,            // 局部变量没有对应 AssemblyItem
                        DeclUri = uri,
                        DeclStart = local.DeclStart,
                        DeclEnd = local.DeclEnd,
                        IsFramework = workspace?.GetByUri(uri)?.IsFramework ?? false,
                    };
                }
            }

            // 第二优先：光标在类体内且匹配同类内的成员（按文本名直接比较）
            AssemblyItem classNode = WalkUpTo(enclosing, AssemblyKind.Class);
            if (classNode != null)
            {
                // A same-named hit of a kind other than Function, Property or Event is ignored,
                // and resolution falls through to the top-level lookup.
                AssemblyItem memberHit = index.FindMemberByName(classNode, word);
                if (memberHit != null && IsMemberKind(memberHit.kind))
                {
                    return BuildSymbolFromNode(memberHit, SymbolScope.Member, classNode, workspace, uri);
                }
            }

            // 第三优先：顶层 Class / Enum / Library
            AssemblyItem topHit = index.FindTopLevelByName(word);
            if (topHit != null)
            {
                AssemblyKind k = topHit.kind;
                // Top-level hits of any other kind are dropped, and resolution goes on to the enum
                // check.
                if (k == AssemblyKind.Class || k == AssemblyKind.Enum || k == AssemblyKind.Library)
                {
                    return BuildSymbolFromNode(topHit, SymbolScope.TopLevel, null, workspace, uri);
                }
            }

            // 第四优先：枚举体内的枚举值
            AssemblyItem enumNode = WalkUpTo(enclosing, AssemblyKind.Enum);
            if (enumNode != null)
            {
                AssemblyItem enumItem = index.FindMemberByName(enumNode, word);
                if (enumItem != null && enumItem.kind == AssemblyKind.EnumItem)
                {
                    // The enum becomes EnclosingClass, but FindOccurrences filters by class only
                    // for Member scope, so enum values are matched across the whole project.
                    return BuildSymbolFromNode(enumItem, SymbolScope.EnumMember, enumNode, workspace, uri);
                }
            }

            // 第五优先：光标在 `xxx.Word` 的属性名上 → 通过点号前面的 receiver 解析出目标类的成员
            // 典型场景：`文章.发布类型 == ...` 点 `发布类型` 跳转到 Test 的 Property。
            // 如果前缀解析不出来就放弃，让用户从 receiver 端跳转。
            int wordStart = LspIdentUtil.IdentStart(code, offset);
            // The receiver is read backwards from the character just before the start of the word,
            // not from the cursor offset.
            AssemblyItem receiverClass = ResolveDottedReceiver(code, wordStart, index, enclosing, classNode);
            if (receiverClass != null)
            {
                AssemblyItem memberHit = index.FindMemberByName(receiverClass, word);
                if (memberHit != null && IsMemberKind(memberHit.kind))
                {
                    return BuildSymbolFromNode(memberHit, SymbolScope.Member, receiverClass, workspace, uri);
                }
            }

            return null;
        }

        /// <summary>
        /// 解析光标位置前面的 `receiver.` 表达式（receiver 是成员名 / 形参名 / this / 顶层类名），
        /// 返回 receiver 指向的类或枚举节点。光标当前 word 不算——它已经是"属性名"本身。
        /// </summary>
        private static AssemblyItem ResolveDottedReceiver(string code, int wordStart,
                                                          LspWorkspaceIndex index,
                                                          AssemblyItem enclosing,
                                                          AssemblyItem enclosingClass)
        {
            // The dot must sit directly before the word, so `a . b` with spaces, or a word at
            // offset 0, gives no receiver.
            if (code == null || wordStart <= 0 || code[wordStart - 1] != '.')
                return null;

            // 往前吃一段标识符作为 receiver
            int rEnd = wordStart - 1;
            int rStart = rEnd;
            // Example: for "obj.Name", wordStart is 4 and rEnd is 3; rStart steps back from 3 to
            // 0, so receiverName is "obj".
            while (rStart > 0 && LspIdentUtil.IsIdentChar(code[rStart - 1]))
                rStart--;
            if (rStart == rEnd) return null;   // receiver 不是标识符（可能是 `)` 表达式 / 数组下标 等）

            string receiverName = code.Substring(rStart, rEnd - rStart);

            // "this" counts only inside a class; outside one it falls through and is finally
            // looked up as a top-level name.
            if (receiverName == "this" && enclosingClass != null)
                return enclosingClass;

            // 先在 enclosingClass 里看看是不是成员（含字段名）
            if (enclosingClass != null)
            {
                AssemblyItem member = index.FindMemberByName(enclosingClass, receiverName);
                // The member's type string is looked up as a top-level name. Only Property and
                // Function members are followed; an Event, or no member at all, falls through to
                // the parameters.
                if (member is Property p)  return index.FindTopLevelByName(p.type);
                if (member is Function f)  return index.FindTopLevelByName(f.type);
            }

            // 再看 enclosing 函数的形参
            if (enclosing is Function func && func.parameters != null)
            {
                foreach (var par in func.parameters)
                {
                    // The first parameter whose name matches decides the receiver type.
                    if (par.name == receiverName)
                        return index.FindTopLevelByName(par.type);
                }
            }

            // 最后当成顶层类名（静态成员调用 `邮件类型.Mail` 等）
            return index.FindTopLevelByName(receiverName);
        }

        /// <summary>
        /// Builds (name, start, end) spans for the parameters so the parser can treat them as
        /// locals; each span starts at p.start and is as long as the name.
        /// </summary>
        private static LocalVar TryResolveLocal(string code, int offset, string word, Function func)
        {
            int begin = func.begin;
            int end = func.end;
            // A function whose body range is missing or empty cannot hold locals.
            if (begin < 0 || end <= begin) return null;

            List<(string name, int nameStart, int nameEnd)> pars = null;
            if (func.parameters != null && func.parameters.Count > 0)
            {
                pars = new List<(string, int, int)>(func.parameters.Count);
                for (int i = 0; i < func.parameters.Count; i++)
                {
                    Parameter p = func.parameters[i];
                    // Null or unnamed parameters are skipped; pars stays null when the function
                    // has none.
                    if (p == null || string.IsNullOrEmpty(p.name)) continue;
                    int ns = p.start;
                    int ne = ns + p.name.Length;
                    pars.Add((p.name, ns, ne));
                }
            }

            // Parsing covers only the function's [begin, end) range. FindLocalAt then picks the
            // entry that matches word at offset.
            List<LocalVar> locals = LspLocalVarParser.Parse(code, begin, end, pars);
            return LspLocalVarParser.FindLocalAt(locals, offset, word);
        }

        private static ResolvedSymbol BuildSymbolFromNode(AssemblyItem node,
                                                          SymbolScope scope,
                                                          AssemblyItem enclosingClass,
                                                          LspWorkspace workspace,
                                                          string fallbackUri)
        {
            // The URI comes from the script of the declaring Class or Enum. If none can be found,
            // the request document's URI is used.
            string uri = ResolveUriForItem(node, workspace) ?? fallbackUri;
            var e = workspace?.GetByUri(uri);
            // Example: start -1, home 120, end -1, name "Foo" gives DeclStart 120 and DeclEnd 123.
            // A null name adds 1, and with no start at all DeclEnd is -1.
            int start = node.start >= 0 ? node.start : node.home;
            int end   = node.end   >= 0 ? node.end   : (start >= 0 ? start + (node.name?.Length ?? 1) : -1);

            return new ResolvedSymbol
            {
                Name = node.name,
                // 带 `@/#/$` 前缀的记录名展开成候选：裸名 + `@X` + `#X` + `$X`，FindOccurrences 时一起扫描。
                MatchNames = BuildMatchNames(node.name),
                Scope = scope,
                DeclNode = node,
                DeclUri = uri,
                DeclStart = start,
                DeclEnd = end,
                EnclosingClass = enclosingClass,
                IsFramework = e?.IsFramework ?? false,
            };
        }

        /// <summary>
        /// 展开 stored name 的候选列表：无前缀时只有原名；
        /// 有角色前缀（`@`/`#`/`$`）时为裸名 + 三种角色前缀写法。
        /// </summary>
        private static List<string> BuildMatchNames(string storedName)
        {
            // Example: "@Title" expands to Title, @Title, #Title and $Title, while "Title" stays
            // only "Title", so a name stored without a prefix never matches prefixed spellings.
            if (string.IsNullOrEmpty(storedName)) return new List<string>();
            char first = storedName[0];
            bool hasPrefix = first == '@' || first == '#' || first == '$';
            string bare = hasPrefix ? storedName.Substring(1) : storedName;

            // 没有前缀：保留原名为唯一搜索名
            if (!hasPrefix) return new List<string> { storedName };

            // 展开所有可能的写法（裸名 + 3 角色）
            var set = new HashSet<string>(StringComparer.Ordinal)
            {
                bare,
                "@" + bare,
                "#" + bare,
                "$" + bare,
            };
            // The set removes duplicates, so the list order is not fixed; this is harmless because
            // FindOccurrences dedupes by span. For a stored name "@", the bare entry is "", which
            // the scanner skips.
            return new List<string>(set);
        }

        // ----- 第 2 步：找出所有出现 -----

        public static List<Occurrence> FindOccurrences(ResolvedSymbol sym,
                                                       LspWorkspaceIndex index,
                                                       LspWorkspace workspace,
                                                       LspDocumentManager documents)
        {
            // Every early exit returns this empty list, never null.
            var results = new List<Occurrence>();
            if (sym == null || string.IsNullOrEmpty(sym.Name)) return results;

            // 局部变量：限定在定义函数体内
            if (sym.Scope == SymbolScope.Local)
            {
                // Local references come only from the declaring file's text, never from other
                // files.
                if (sym.Local == null || string.IsNullOrEmpty(sym.DeclUri)) return results;
                string text = GetText(sym.DeclUri, documents, workspace);
                if (string.IsNullOrEmpty(text)) return results;

                var pos = LspLocalVarParser.FindLocalReferences(text, sym.Local);
                for (int i = 0; i < pos.Count; i++)
                    results.Add(new Occurrence { Uri = sym.DeclUri, Start = pos[i].Start, End = pos[i].End });
                return results;
            }

            // 工程内文件集合（工作区文件 + 已打开但未保存到磁盘的 unsaved 文档）
            bool filterByClass = (sym.Scope == SymbolScope.Member && sym.EnclosingClass != null);
            // The set is case-insensitive, so one URI reported by both the workspace and the
            // document manager with different casing is scanned once.
            var candidateUris = CollectUris(workspace, documents);

            // 候选名列表：支持 @/$/# 角色前缀符号之间的混合匹配。
            // sym.MatchNames 由 BuildMatchNames 算好；为空时退回到只搜裸名。
            var searchNames = sym.MatchNames != null && sym.MatchNames.Count > 0
                ? sym.MatchNames
                : new List<string> { sym.Name };

            // 去重：同一 (uri,start,end) 不重复加入。
            var emitted = new HashSet<(string uri, int s, int e)>();

            foreach (string uri in candidateUris)
            {
                string text = GetText(uri, documents, workspace);
                if (string.IsNullOrEmpty(text)) continue;

                // Offsets found in the masked copy are reported directly as positions in the file.
                string masked = LspLocalVarParser.MaskCommentsAndStrings(text, 0, text.Length);
                var hits = new List<Occurrence>();
                // Each candidate name is scanned separately into one per-file hit list, which is
                // deduped afterwards.
                foreach (var cand in searchNames)
                {
                    if (string.IsNullOrEmpty(cand)) continue;
                    ScanFileForWord(masked, cand, uri, filterByClass, sym.EnclosingClass, index, hits);
                }
                foreach (var h in hits)
                {
                    if (emitted.Add((h.Uri, h.Start, h.End)))
                        results.Add(h);
                }
            }
            return results;
        }

        private static void ScanFileForWord(string masked, string name, string uri,
                                            bool filterByClass,
                                            AssemblyItem targetClass,
                                            LspWorkspaceIndex index,
                                            List<Occurrence> outHits)
        {
            int nameLen = name.Length;
            if (nameLen == 0) return;
            int n = masked.Length;
            int i = 0;
            // Example: masked "ab Name Names" with name "Name": the hit at 3 has spaces on both
            // sides and is kept; the hit at 8 is followed by 's' and rejected; the next search
            // from 9 finds nothing.
            while (i <= n - nameLen)
            {
                // The count n - i keeps the search inside the string for any i the loop allows.
                int found = masked.IndexOf(name, i, n - i, StringComparison.Ordinal);
                if (found < 0) break;
                int e = found + nameLen;
                bool boundaryBefore = (found == 0) || !LspIdentUtil.IsIdentChar(masked[found - 1]);
                bool boundaryAfter  = (e >= n) || !LspIdentUtil.IsIdentChar(masked[e]);
                if (boundaryBefore && boundaryAfter)
                {
                    bool keep = true;
                    if (filterByClass)
                    {
                        // 前一字符是 `.` 的写法（`obj.Member`）一律保留：不做类型推导，无法判断 receiver 所属类；
                        // 其余写法只保留定义类内部的出现
                        if (found > 0 && masked[found - 1] == '.')
                        {
                            keep = true;
                        }
                        else
                        {
                            // The enclosing node is looked up in the index again for every hit,
                            // and only the exact same class instance counts as a match.
                            AssemblyItem enclClass = WalkUpTo(index.FindEnclosing(uri, found), AssemblyKind.Class);
                            keep = (enclClass != null) && ReferenceEquals(enclClass, targetClass);
                        }
                    }
                    if (keep)
                    {
                        outHits.Add(new Occurrence { Uri = uri, Start = found, End = e });
                    }
                }
                // Moving forward by one, not by nameLen, lets overlapping matches be tested too.
                i = found + 1;
            }
        }

        private static bool IsMemberKind(AssemblyKind kind)
        {
            // These three kinds are the only ones treated as class members, both for same-class
            // matches and for dotted access.
            return kind == AssemblyKind.Function
                || kind == AssemblyKind.Property
                || kind == AssemblyKind.Event;
        }

        /// <summary>
        /// The start node itself is tested first; a null start, or no ancestor of that kind, gives
        /// null.
        /// </summary>
        private static AssemblyItem WalkUpTo(AssemblyItem item, AssemblyKind kind)
        {
            AssemblyItem cur = item;
            while (cur != null)
            {
                if (cur.kind == kind) return cur;
                cur = cur.parentAssembly;
            }
            return null;
        }

        private static string ResolveUriForItem(AssemblyItem item, LspWorkspace workspace)
        {
            if (workspace == null || item == null) return null;
            Script script = null;
            // A Class or Enum holds its own script. Any other item uses the script of its nearest
            // Class or Enum ancestor, or gets null if it has none.
            if (item is Class c) script = c.script;
            else if (item is Enum en) script = en.script;
            else
            {
                AssemblyItem cur = item.parentAssembly;
                while (cur != null)
                {
                    if (cur is Class cc) { script = cc.script; break; }
                    if (cur is Enum  ee) { script = ee.script; break; }
                    cur = cur.parentAssembly;
                }
            }
            if (script == null) return null;

            // The first entry whose MirrorPath equals the script file name, ignoring case,
            // supplies the URI. Otherwise the file path itself is turned into a URI.
            foreach (var e in workspace.AllEntries)
            {
                if (string.Equals(e.MirrorPath, script.fileName, StringComparison.OrdinalIgnoreCase))
                    return e.Uri;
            }
            return LspWorkspace.PathToUri(script.fileName);
        }

        private static string GetText(string uri, LspDocumentManager documents, LspWorkspace workspace)
        {
            // Open-document text wins over workspace content unless it is empty, so unsaved edits
            // are searched.
            var d = documents?.Get(uri);
            if (d != null && !string.IsNullOrEmpty(d.Text)) return d.Text;
            var e = workspace?.GetByUri(uri);
            return e?.Content;
        }

        /// <summary>
        /// 把工程内所有候选文件 URI 收集成集合：
        ///   • 工作区脚本条目
        ///   • 文档管理器里已打开的文档（可能尚未保存）
        /// </summary>
        private static HashSet<string> CollectUris(LspWorkspace workspace, LspDocumentManager documents)
        {
            // Workspace entries and open documents are merged here; open documents may not be
            // saved to disk yet.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (workspace != null)
            {
                foreach (var e in workspace.AllEntries)
                    if (!string.IsNullOrEmpty(e?.Uri)) set.Add(e.Uri);
            }
            if (documents != null)
            {
                foreach (var kv in documents.All)
                {
                    string uri = kv.Key;
                    if (!string.IsNullOrEmpty(uri)) set.Add(uri);
                }
            }
            return set;
        }
    }
}
