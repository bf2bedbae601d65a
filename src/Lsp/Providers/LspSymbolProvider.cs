using System;
using System.Text;
using Mivalix.CodeEditor;
using Mivalix.Assemblies;
using Mivalix.Runtime;
using Newtonsoft.Json.Linq;
using AssemblyKind = Mivalix.Assemblies.AssemblyKind;
using Property = Mivalix.Assemblies.Property;
using Event = Mivalix.Assemblies.Event;

namespace Mivalix.Lsp.Providers
{
    /// <summary>
    /// Builds <c>textDocument/documentSymbol</c> responses from the
    /// <see cref="AssemblyItem" /> tree produced by <see cref="CodeParser"/>.
    /// Maps each item kind (class/function/property/event/enum/enum_item/library)
    /// to an LSP symbol kind and emits a hierarchical LSP symbol
    /// tree with both <c>range</c> and <c>selectionRange</c>.
    /// </summary>
    public static class LspSymbolProvider
    {
        /// <summary>
        /// Parse the script body and produce the array of top-level document
        /// symbols, one per top-level item of the parsed tree.
        /// Falls back to an empty array if the body fails to parse.
        /// </summary>
        public static JArray BuildDocumentSymbols(string code, Script script, LineIndex lineIndex)
        {
            JArray result = new JArray();
            if (string.IsNullOrEmpty(code) || script == null || lineIndex == null)
                return result;

            AssemblyItem root;
            try
            {
                // Only the generated tree (Item2) is used. A parse exception is logged and yields
                // no symbols rather than failing the request.
                root = CodeParser.ParseAndGenerateClasses(script, code).Item2;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning(
                    "[LSP] documentSymbol parse threw: " + ex.GetType().Name + ": " + ex.Message);
                return result;
            }

            return BuildDocumentSymbols(root, lineIndex);
        }

        /// <summary>
        /// Walk the AssemblyItem tree and emit one <c>DocumentSymbol</c> object
        /// per top-level item, recursing into child items.
        /// </summary>
        public static JArray BuildDocumentSymbols(AssemblyItem root, LineIndex lineIndex)
        {
            JArray result = new JArray();
            if (root == null || root.assemblies == null || lineIndex == null)
                return result;

            foreach (var item in root.assemblies)
            {
                JObject symbol = BuildSymbol(item, lineIndex);
                if (symbol != null) result.Add(symbol);
            }
            return result;
        }

        // ── Internals ─────────────────────────────────────────────────────

        private static JObject BuildSymbol(AssemblyItem item, LineIndex lineIndex)
        {
            // Unnamed items are dropped along with their whole subtree, because recursion never
            // reaches their children.
            if (item == null || string.IsNullOrEmpty(item.name)) return null;

            int kindLsp = MapKind(item.kind);
            JObject range = ItemRange(item, lineIndex);
            if (range == null) return null;

            string detail = BuildDetail(item);
            // The leading `@` sigil is stripped so the outline shows the name as it is called.
            string name = item.name.Length > 0 && item.name[0] == '@'
                ? item.name.Substring(1)
                : item.name;

            JObject symbol = new JObject
            {
                ["name"]           = name,
                ["kind"]           = kindLsp,
                ["range"]          = range,
                ["selectionRange"] = range  // CodeParser doesn't track the name-only range; reuse
            };
            if (!string.IsNullOrEmpty(detail)) symbol["detail"] = detail;

            if (item.assemblies != null && item.assemblies.Count > 0)
            {
                JArray children = new JArray();
                foreach (var child in item.assemblies)
                {
                    var c = BuildSymbol(child, lineIndex);
                    if (c != null) children.Add(c);
                }
                if (children.Count > 0) symbol["children"] = children;
            }
            return symbol;
        }

        /// <summary>
        /// Build a JSON range for an item from its <see cref="AssemblyItem.start"/>
        /// and <see cref="AssemblyItem.end"/> char offsets. Falls back to the
        /// item's home offset when no start is recorded.
        /// </summary>
        internal static JObject ItemRange(AssemblyItem item, LineIndex lineIndex)
        {
            // Offsets below 0 mean "not recorded". With no start, the range is a single character
            // at home. With no offset at all, the item is skipped.
            int s = item.start >= 0 ? item.start : item.home;
            int e = item.end >= 0 ? item.end : s + 1;
            if (s < 0) return null;

            int sl, sc, el, ec;
            lineIndex.OffsetToPosition(s, out sl, out sc);
            lineIndex.OffsetToPosition(e, out el, out ec);
            return LspProtocol.Range(sl, sc, el, ec);
        }

        internal static int MapKind(AssemblyKind kind)
        {
            switch (kind)
            {
                // Any other kind is shown as a field.
                case AssemblyKind.Class:     return LspProtocol.SymbolClass;
                case AssemblyKind.Function:  return LspProtocol.SymbolMethod;
                case AssemblyKind.Property:  return LspProtocol.SymbolProperty;
                case AssemblyKind.Event:     return LspProtocol.SymbolEvent;
                case AssemblyKind.Enum:      return LspProtocol.SymbolEnum;
                case AssemblyKind.EnumItem:  return LspProtocol.SymbolEnumMember;
                case AssemblyKind.Library:   return LspProtocol.SymbolNamespace;
                default:                     return LspProtocol.SymbolField;
            }
        }

        private static string BuildDetail(AssemblyItem item)
        {
            // Compose a short "String (Float threshold, Bool immediate)" style
            // detail string so the client can show the relevant signature pieces
            // without an extra round-trip.
            if (item is Function fn)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(fn.type ?? "void").Append(" (");
                if (fn.parameters != null)
                {
                    for (int i = 0; i < fn.parameters.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        sb.Append(fn.parameters[i].type).Append(' ').Append(fn.parameters[i].name);
                    }
                }
                sb.Append(')');
                return sb.ToString();
            }
            // A property's detail is just its type, and may be null. A null or empty detail leaves
            // the field out.
            if (item is Property prop) return prop.type;
            if (item is Event ev)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("event (");
                if (ev.parameters != null)
                {
                    for (int i = 0; i < ev.parameters.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        sb.Append(ev.parameters[i].type).Append(' ').Append(ev.parameters[i].name);
                    }
                }
                sb.Append(')');
                return sb.ToString();
            }
            return null;
        }
    }
}
