/*
 * Caches one parse per document URI, mapping each to a root AssemblyItem and a Namespace, and
 * answers lookups over those parses. Every lookup goes through EnsureParsed, which takes text from
 * the open-document manager first and otherwise from the workspace's stored content. It reparses
 * only when neither the cached version nor the length-plus-hash still matches. ResetParsed seeds
 * the cache from parses made ahead of time, and ListAllTopLevel, FindTopLevelByName and
 * FindEnclosing all read the cached roots.
 */
namespace Mivalix.Lsp
{
    using System;
    using System.Collections.Generic;
    using Mivalix.Assemblies;
    using Mivalix.CodeEditor;
    using Mivalix.Runtime;
    using Namespace = Mivalix.Assemblies.Namespace;

    public sealed class LspWorkspaceIndex
    {
        /// <summary>
        /// Parse made ahead of time for one URI. ResetParsed keeps it only when Uri and Root are
        /// set, and its length and hash must describe the text it was parsed from for it to be
        /// reused.
        /// </summary>
        public sealed class PrewarmedEntry
        {
            internal string Uri;
            internal int ContentLength;
            internal int ContentHash;
            internal AssemblyItem Root;
            internal Namespace Namespaces;
        }

        /// <summary>
        /// Cached parse for one URI. Version is the editor version it was parsed at, or -1 when the
        /// text came from workspace content or a prewarmed entry.
        /// </summary>
        private sealed class Entry
        {
            public int Version;
            public int ContentLength;
            public int ContentHash;
            public AssemblyItem Root;
            public Namespace Namespaces;
        }

        private readonly LspWorkspace workspace;
        private readonly LspDocumentManager documents;
        /// <summary>
        /// Keys compare case-insensitively. EnsureParsed writes normalized URIs, while ResetParsed
        /// stores each prewarmed Uri as given.
        /// </summary>
        private readonly Dictionary<string, Entry> byUri = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public LspWorkspaceIndex(LspWorkspace workspace, LspDocumentManager documents)
        {
            this.workspace = workspace;
            this.documents = documents;
        }

        public void ResetParsed(List<PrewarmedEntry> prewarmed)
        {
            byUri.Clear();
            if (prewarmed == null)
                return;
            foreach (var p in prewarmed)
            {
                if (p == null || p.Uri == null || p.Root == null)
                    continue;
                // With version -1 a seed never matches on version alone, so EnsureParsed reuses it
                // only when the current text has the same length and hash.
                byUri[p.Uri] = new Entry
                {
                    Version = -1,
                    ContentLength = p.ContentLength,
                    ContentHash = p.ContentHash,
                    Root = p.Root,
                    Namespaces = p.Namespaces,
                };
            }
        }

        public AssemblyItem GetRoot(string uri)
        {
            if (!EnsureParsed(uri, out Entry entry))
                return null;
            return entry.Root;
        }

        public Namespace GetNamespaces(string uri)
        {
            if (!EnsureParsed(uri, out Entry entry))
                return null;
            return entry.Namespaces;
        }

        /// <summary>
        /// Open documents come first, then workspace files whose URI was not already listed, and
        /// every file is brought up to date on each call. A URI is marked seen even when its
        /// open-buffer parse fails, so the workspace copy of that file is not tried instead.
        /// </summary>
        public List<AssemblyItem> ListAllTopLevel()
        {
            var results = new List<AssemblyItem>();
            var seenUris = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (documents != null)
            {
                foreach (var kv in documents.All)
                {
                    if (EnsureParsed(kv.Key, out Entry entry))
                    {
                        if (entry.Root?.assemblies != null)
                            results.AddRange(entry.Root.assemblies);
                    }
                    seenUris.Add(kv.Key);
                }
            }
            if (workspace != null)
            {
                foreach (var scriptEntry in workspace.AllEntries)
                {
                    if (seenUris.Contains(scriptEntry.Uri))
                        continue;
                    if (EnsureParsed(scriptEntry.Uri, out Entry entry))
                    {
                        if (entry.Root?.assemblies != null)
                            results.AddRange(entry.Root.assemblies);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Example: an open buffer at version 7 whose entry is at version 7 returns at once. At
        /// version 8 with unchanged text, the length and hash match, so the entry takes version 8
        /// and no parse happens.
        /// </summary>
        private bool EnsureParsed(string uri, out Entry entry)
        {
            entry = null;
            if (string.IsNullOrEmpty(uri))
                return false;
            string normalized = LspWorkspace.NormalizeUri(uri);

            string text;
            int version;
            // Open buffers win over stored content; the workspace copy is used only when there is
            // no manager or it has no snapshot for the URI.
            if (documents == null || !documents.TrySnapshot(normalized, out text, out version))
            {
                var scriptEntry = workspace?.GetByUri(normalized);
                if (scriptEntry == null)
                    return false;
                text = scriptEntry.Content ?? string.Empty;
                version = -1;
            }

            int len = text?.Length ?? 0;
            int hash = text != null ? text.GetHashCode() : 0;

            // A version match alone is enough for an open buffer; workspace-only files all have
            // version -1, so they, like a bumped version with identical text, need a length plus
            // hash match. Any collision in that hash would keep a stale parse.
            if (byUri.TryGetValue(normalized, out entry) && entry.Root != null)
            {
                if (version != -1 && entry.Version == version)
                    return true;
                if (entry.ContentLength == len && entry.ContentHash == hash)
                {
                    entry.Version = version;
                    return true;
                }
            }

            var wsEntry = workspace?.GetByUri(normalized);
            // The script is named after the workspace mirror path when one exists, otherwise after
            // the normalized URI.
            string mirrorPath = wsEntry?.MirrorPath ?? normalized;
            var script = new Script(mirrorPath, text, null);

            try
            {
                var result = CodeParser.ParseAndGenerateClasses(script, text);
                var rootAI = result.Item2;
                if (rootAI == null)
                {
                    // A parse with no root evicts any older entry, so later calls do not serve it.
                    byUri.Remove(normalized);
                    entry = null;
                    return false;
                }
                entry = new Entry
                {
                    Version = version,
                    ContentLength = len,
                    ContentHash = hash,
                    Root = rootAI,
                    Namespaces = result.Item1,
                };
                byUri[normalized] = entry;
                return true;
            }
            catch (Exception ex)
            {
                // On an exception the dictionary is left unchanged and the caller gets false.
                UnityEngine.Debug.LogWarning($"[LSP] parse failed for {normalized}: {ex.Message}");
                entry = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the innermost item whose span contains offset, or null when no top-level item
        /// does; the root itself is never returned.
        /// </summary>
        public AssemblyItem FindEnclosing(string uri, int offset)
        {
            var root = GetRoot(LspWorkspace.NormalizeUri(uri));
            if (root == null)
                return null;
            return FindEnclosingRec(root, offset);
        }

        private static AssemblyItem FindEnclosingRec(AssemblyItem item, int offset)
        {
            if (item == null)
                return null;
            if (item.assemblies != null)
            {
                for (int i = 0; i < item.assemblies.Count; i++)
                {
                    var child = item.assemblies[i];
                    if (child == null)
                        continue;
                    // A child without a start falls back to home, and one without an end gets a
                    // one-character span. Example: start -1, home 20, end -1 gives 20..21, and
                    // offsets 20 and 21 both match because both bounds are inclusive. The first
                    // matching sibling wins.
                    int start = child.start >= 0 ? child.start : child.home;
                    int end = child.end >= 0 ? child.end : start + 1;
                    if (start <= offset && offset <= end)
                    {
                        var deeper = FindEnclosingRec(child, offset);
                        return deeper ?? child;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match. When several files declare the name, the first in
        /// ListAllTopLevel order wins, with open documents before workspace files.
        /// </summary>
        public AssemblyItem FindTopLevelByName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            var all = ListAllTopLevel();
            foreach (var item in all)
            {
                if (item == null)
                    continue;
                if (item.name == name)
                    return item;
            }
            return null;
        }

        public AssemblyItem FindMemberByName(AssemblyItem container, string name)
        {
            if (container?.assemblies == null || string.IsNullOrEmpty(name))
                return null;
            // An '@' prefix is ignored on both sides. Example: '@event' matches a child named
            // 'event' or '@event', and 'event' also matches '@event'.
            string normalized = name[0] == '@' ? name.Substring(1) : name;
            foreach (var child in container.assemblies)
            {
                if (child == null)
                    continue;
                if (child.name == name)
                    return child;
                string childName = child.name;
                if (!string.IsNullOrEmpty(childName) && childName[0] == '@')
                    childName = childName.Substring(1);
                if (childName == normalized)
                    return child;
            }
            return null;
        }
    }
}
