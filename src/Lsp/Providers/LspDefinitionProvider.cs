using System;
using System.Linq;
using Mivalix.Assemblies;
using Newtonsoft.Json.Linq;
using Enum = Mivalix.Assemblies.Enum;

namespace Mivalix.Lsp.Providers
{
    /// <summary>
    /// textDocument/definition — find the declaration site for the
    /// identifier under the cursor. Returns a single-element Location array
    /// when the declaration is found, otherwise null.
    /// Items whose declaring script can't be located in the workspace
    /// return null (no declaration source to jump to).
    /// </summary>
    public static class LspDefinitionProvider
    {
        /// <summary>
        /// Entry point for a definition request. Returns a JSON null rather than an empty array
        /// whenever nothing resolves. Tiers run in a fixed order, so a member of the enclosing
        /// class shadows a top-level type of the same name.
        /// </summary>
        public static JToken Build(string code, int offset, LspWorkspaceIndex index, LspWorkspace workspace, string uri)
        {
            if (string.IsNullOrEmpty(code) || index == null) return JValue.CreateNull();

            string word = LspIdentUtil.WordAt(code, offset);
            if (string.IsNullOrEmpty(word)) return JValue.CreateNull();

            AssemblyItem enclosing = index.FindEnclosing(uri, offset);
            // Null when the cursor is outside any class. In that case tier 0+1 is skipped and
            // lookup starts at top level.
            AssemblyItem enclosingClass = WalkUpTo(enclosing, AssemblyKind.Class);

            // Tier 0+1: member of enclosing class (covers `this.history`, bare member access,
            // static-member-of-own-class).
            AssemblyItem hit = null;
            if (enclosingClass != null)
            {
                hit = index.FindMemberByName(enclosingClass, word);
            }

            // Tier 2: top-level type or namespace with this name.
            if (hit == null)
            {
                hit = index.FindTopLevelByName(word);
            }

            // Tier 4: receiver-type member. When the cursor is on a member access
            // (`bar.Foo` — `Foo` here), the receiver `bar`'s type may be a sibling UniScript
            // class. Walk back over ident-chars to the preceding dot and resolve the receiver.
            if (hit == null)
            {
                // The receiver scan needs the start of the identifier, not the cursor offset. If
                // the cursor sits mid-word, the character before it is a letter, not the dot.
                int wordStart = LspIdentUtil.IdentStart(code, offset);
                AssemblyItem receiverType = ResolveDottedReceiver(code, wordStart, index, enclosing, enclosingClass);
                if (receiverType != null)
                {
                    hit = index.FindMemberByName(receiverType, word);
                }
            }

            if (hit == null) return JValue.CreateNull();

            // Pick the file the declaration belongs to. UniScript-declared items carry their
            // source script — use its mirror path as the destination URI.
            string declUri = ResolveUriForItem(hit, workspace) ?? uri;
            // Offsets in the item refer to the destination file's text. They must be mapped with
            // that file's line index, never the requesting file's.
            var destIdx = GetLineIndexForUri(declUri, index, workspace);
            if (destIdx == null) return JValue.CreateNull();

            // A start of -1 means the item has no explicit span, so use its home offset. Without
            // an end, the range covers a single character, e.g. home 40 gives 40..41.
            int declStart = hit.start >= 0 ? hit.start : hit.home;
            int declEnd   = hit.end   >= 0 ? hit.end   : declStart + 1;
            // Both start and home can be negative, which leaves no position to jump to.
            if (declStart < 0) return JValue.CreateNull();

            destIdx.OffsetToPosition(declStart, out int sl, out int sc);
            destIdx.OffsetToPosition(declEnd,   out int el, out int ec);

            return new JArray { LspProtocol.Location(declUri, LspProtocol.Range(sl, sc, el, ec)) };
        }

        /// <summary>
        /// Try to find the source file URI for a given item. UniScript-declared items carry a
        /// <c>script</c> reference whose <c>fileName</c> is the mirror path. We walk all known
        /// entries in <see cref="LspWorkspace.AllEntries"/> and match the mirror path against
        /// the item's script — that gives us the canonical source URI the user expects to
        /// jump to.
        /// </summary>
        private static string ResolveUriForItem(AssemblyItem item, LspWorkspace workspace)
        {
            if (workspace == null) return null;
            Mivalix.Runtime.Script s = null;
            // Members carry no script of their own. Only the direct parent is checked, so a member
            // nested more than one level below a class or enum resolves to null.
            if (item is Class cls) s = cls.script;
            else if (item is Enum en) s = en.script;
            else if (item.parentAssembly is Class parentClass) s = parentClass.script;
            else if (item.parentAssembly is Enum parentEnum) s = parentEnum.script;
            if (s == null) return null;

            foreach (var e in workspace.AllEntries)
            {
                // Paths are compared case-insensitively, so a mirror path differing only in letter
                // case still matches.
                if (string.Equals(e.MirrorPath, s.fileName, StringComparison.OrdinalIgnoreCase))
                    return e.Uri;
            }
            // Fallback: if a file's mirror path can't be located, synthesise from fileName.
            return LspWorkspace.PathToUri(s.fileName);
        }

        private static LineIndex GetLineIndexForUri(string uri, LspWorkspaceIndex index, LspWorkspace workspace)
        {
            // The index doesn't keep code copies; ask the workspace entry instead.
            var entry = workspace?.GetByUri(uri);
            string code = entry?.Content;
            // Null means the destination file is not open or has no content. Build then returns
            // null instead of guessing positions.
            if (string.IsNullOrEmpty(code)) return null;
            return new LineIndex(code);
        }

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
        /// Look left of a cursor on a member access for the receiver token; resolve it in the
        /// order `this` → local var → fields/properties → parameter → top-level. Returns null
        /// when the cursor isn't preceded by a dot or the receiver can't be resolved.
        /// </summary>
        private static AssemblyItem ResolveDottedReceiver(string code, int wordStart,
            LspWorkspaceIndex index, AssemblyItem enclosing, AssemblyItem enclosingClass)
        {
            // A word at offset 0 has no room for a preceding dot. The bound check also keeps
            // wordStart - 1 in range.
            if (code == null || wordStart <= 0) return null;
            if (code[wordStart - 1] != '.') return null;

            int identEnd = wordStart - 1;
            int identStart = identEnd;
            while (identStart > 0 && LspIdentUtil.IsIdentChar(code[identStart - 1])) identStart--;
            // Covers `.Foo` with no identifier before the dot, such as a leading dot or `).Foo`
            // after a call.
            if (identStart == identEnd) return null;
            string receiver = code.Substring(identStart, identEnd - identStart);

            // `this` resolves to the class itself, not to a member named "this".
            if (receiver == "this" && enclosingClass != null) return enclosingClass;

            var localType = LspReceiverResolver.TryResolveLocalType(code, enclosing, wordStart, receiver, index);
            if (localType != null) return localType;

            // A parameter shadows a member of the same name, so it is looked up first.
            if (enclosing is Function fenc && fenc.parameters != null)
            {
                foreach (var p in fenc.parameters)
                {
                    if (p.name == receiver) return index.FindTopLevelByName(p.type);
                }
            }

            if (enclosingClass != null)
            {
                var memberRx = index.FindMemberByName(enclosingClass, receiver);
                // A field or property receiver resolves through its declared type name. A function
                // receiver resolves through its return type, as in `GetFoo().Bar` where the name
                // is found.
                if (memberRx is Property prx) return index.FindTopLevelByName(prx.type);
                if (memberRx is Function frx) return index.FindTopLevelByName(frx.type);
            }

            // The last resort treats the receiver as a type name, which covers static access like
            // `Foo.Bar`.
            return index.FindTopLevelByName(receiver);
        }
    }
}
