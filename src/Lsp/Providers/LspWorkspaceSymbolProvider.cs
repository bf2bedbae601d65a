/*
 * Collects URIs from open documents first and then from workspace entries, listing each URI once.
 * For each one it looks up the parsed root in the index and adds symbols for its top-level items
 * and their direct members. Positions come from a LineIndex over the open document's text, or over
 * the saved workspace content when the document is not open.
 */
using System;
using System.Collections.Generic;
using Mivalix.Assemblies;
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp.Providers
{
    /// <summary>
    /// Builds <c>workspace/symbol</c> responses: a SymbolInformation for every top-level item of
    /// every indexed file, and for each of its members, whose name contains the query (ignoring
    /// case; an empty query lists them all). Open documents come first, as in
    /// <see cref="LspWorkspaceIndex.ListAllTopLevel"/>.
    /// </summary>
    public static class LspWorkspaceSymbolProvider
    {
        public static JArray Build(string query, LspWorkspaceIndex index, LspWorkspace workspace, LspDocumentManager documents)
        {
            var result = new JArray();
            var uris = new List<string>();
            // Ignores case, matching the workspace's own URI table.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (documents != null)
                foreach (var kv in documents.All)
                    if (seen.Add(kv.Key)) uris.Add(kv.Key);
            if (workspace != null)
                foreach (var entry in workspace.AllEntries)
                    if (seen.Add(entry.Uri)) uris.Add(entry.Uri);

            foreach (string uri in uris)
            {
                AssemblyItem root = index.GetRoot(uri);
                if (root?.assemblies == null) continue;
                // The open text comes first so that ranges match what the editor shows. When there
                // is no text at all, the LineIndex is empty and every position clamps to 0:0.
                string text = documents?.Get(uri)?.Text ?? workspace?.GetByUri(uri)?.Content;
                var lines = new LineIndex(text);
                foreach (AssemblyItem item in root.assemblies)
                {
                    Add(result, item, null, query, uri, lines);
                    // Only one level of members is listed, each with its top-level item as
                    // containerName.
                    if (item?.assemblies == null) continue;
                    foreach (AssemblyItem member in item.assemblies)
                        Add(result, member, item.name, query, uri, lines);
                }
            }
            return result;
        }

        private static void Add(JArray result, AssemblyItem item, string container, string query, string uri, LineIndex lines)
        {
            if (item == null || string.IsNullOrEmpty(item.name)) return;
            // A substring match that ignores case; an empty query keeps everything.
            if (!string.IsNullOrEmpty(query) && item.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) return;
            JObject range = LspSymbolProvider.ItemRange(item, lines);
            // Items without a range are left out.
            if (range == null) return;
            var symbol = new JObject
            {
                ["name"] = item.name,
                ["kind"] = LspSymbolProvider.MapKind(item.kind),
                ["location"] = LspProtocol.Location(uri, range)
            };
            if (container != null) symbol["containerName"] = container;
            result.Add(symbol);
        }
    }
}
