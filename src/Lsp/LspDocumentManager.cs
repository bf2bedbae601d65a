using System;
using System.Collections.Generic;

namespace Mivalix.Lsp
{
    /// <summary>
    /// Live buffer state for editor-owned script URIs (with <see cref="LineIndex"/> for span ↔ position).
    /// </summary>
    public sealed class LspDocumentManager
    {
        /// <summary>
        /// URIs are normalized and compared case-insensitively, so differing casings reach one
        /// document.
        /// </summary>
        private readonly Dictionary<string, Document> docs =
            new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);
        private readonly object gate = new object();

        /// <summary>
        /// Returns a copy taken under the lock; callers can iterate while documents change.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, Document>> All
        {
            get
            {
                lock (gate)
                {
                    return new List<KeyValuePair<string, Document>>(docs);
                }
            }
        }

        public Document Get(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return null;
            lock (gate)
            {
                docs.TryGetValue(LspWorkspace.NormalizeUri(uri), out Document d);
                return d;
            }
        }

        /// <summary>
        /// Opening an already open URI replaces its document and version.
        /// </summary>
        public Document Open(string uri, string languageId, int version, string text)
        {
            string u = LspWorkspace.NormalizeUri(uri);
            Document d = new Document
            {
                Uri = u,
                LanguageId = languageId ?? string.Empty,
                Version = version,
                Text = text ?? string.Empty
            };
            d.LineIndex = new LineIndex(d.Text);
            lock (gate)
            {
                docs[u] = d;
            }

            return d;
        }

        public bool ReplaceText(string uri, int version, string newText)
        {
            string u = LspWorkspace.NormalizeUri(uri);
            Document d;
            lock (gate)
            {
                // Returns false for an unopened URI; edits to unknown documents are not stored.
                if (!docs.TryGetValue(u, out d)) return false;
            }

            // The line index is built outside the lock so large texts do not block other readers.
            LineIndex idx = new LineIndex(newText ?? string.Empty);
            lock (gate)
            {
                // Version, text and index are swapped together under the lock, so a snapshot never
                // pairs new text with an old version. The document is looked up again, as it may
                // have been closed or reopened meanwhile.
                if (!docs.TryGetValue(u, out d)) return false;
                d.Version = version;
                d.Text = newText ?? string.Empty;
                d.LineIndex = idx;
            }

            return true;
        }

        public bool Close(string uri)
        {
            lock (gate)
            {
                return docs.Remove(LspWorkspace.NormalizeUri(uri));
            }
        }

        /// <summary>Returns a copy of text at the current buffer version (for compiler snapshots).</summary>
        public bool TrySnapshot(string uri, out string text, out int version)
        {
            lock (gate)
            {
                Document d;
                if (docs.TryGetValue(LspWorkspace.NormalizeUri(uri), out d))
                {
                    text = d.Text;
                    version = d.Version;
                    return true;
                }
            }

            // On a miss, version is -1, the same marker the compiler uses for stored content.
            text = null;
            version = -1;
            return false;
        }

        public sealed class Document
        {
            public string Uri;
            public string LanguageId;
            public int Version;
            public string Text;
            public LineIndex LineIndex;
        }
    }
}
