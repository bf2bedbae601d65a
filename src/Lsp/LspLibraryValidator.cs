using System.Collections.Generic;
using System.Reflection;
using Mivalix.Runtime;

namespace Mivalix.Lsp
{
    /// <summary>
    /// Static-library member validation. Catches calls like
    /// <c>Testing.IsTrue()</c> when the active native library doesn't
    /// expose <c>IsTrue</c> as a static method.
    ///
    /// Per-scan results are cached per (uri, version, length). The
    /// method-name set for each library is built once via reflection
    /// over <c>Libraries.StaticAssemblies</c> + <c>GetClassMethods</c>.
    /// </summary>
    public static class LspLibraryValidator
    {
        /// <summary>
        /// One flagged call. Start and End are character offsets into the scanned text, covering
        /// only the member name; Line and Character are the position of Start.
        /// </summary>
        public sealed class Issue
        {
            public string Uri;
            public int Start;
            public int End;
            public int Line;
            public int Character;
            public string Message;
        }

        private static Dictionary<string, HashSet<string>> _membersByLib; // built lazily
        /// <summary>
        /// Keyed by uri, ignoring case, so two spellings of one uri share a single cache entry.
        /// </summary>
        private static readonly Dictionary<string, Cached> _byUri
            = new Dictionary<string, Cached>(System.StringComparer.OrdinalIgnoreCase);

        private sealed class Cached
        {
            public int Version;
            public int Length;
            public string Code;
            public List<Issue> Issues;
        }

        /// <summary>
        /// Scan every known document (open or known on disk) for invalid
        /// static-library member accesses, returning aggregated issues.
        /// <paramref name="documents"/> may be null.
        /// </summary>
        public static List<Issue> Validate(LspWorkspace workspace, LspDocumentManager documents)
        {
            var allIssues = new List<Issue>();

            // The member table is built on first use and kept for the rest of the process, so
            // libraries registered afterwards are never seen.
            Dictionary<string, HashSet<string>> libs = GetMembersByLib();
            if (libs == null || libs.Count == 0) return allIssues;

            // Uris already taken from open documents, so the workspace copy of an open file is not
            // scanned a second time.
            var done = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            if (documents != null)
                foreach (var kv in documents.All)
                {
                    if (kv.Value == null) continue;
                    // Open documents go first so that their unsaved text and version take priority
                    // over the on-disk content.
                    AppendCached(kv.Key, kv.Value.Text, kv.Value.LineIndex, kv.Value.Version, libs, allIssues);
                    done.Add(kv.Key);
                }

            if (workspace != null)
                foreach (var e in workspace.AllEntries)
                {
                    if (e == null || string.IsNullOrEmpty(e.Uri)) continue;
                    if (done.Contains(e.Uri)) continue;
                    if (e.IsFramework) continue;
                    // Disk entries have no version, so -1 is used and the cache match for them
                    // rests on the text itself.
                    AppendCached(e.Uri, e.Content, null, -1, libs, allIssues);
                }

            return allIssues;
        }

        private static void AppendCached(string uri, string code, LineIndex lineIndex, int version,
                                         Dictionary<string, HashSet<string>> libs, List<Issue> issues)
        {
            int length = code?.Length ?? 0;
            // A cache hit needs both the version and the length to match, and for disk entries
            // (version -1) the text too. An edit that keeps the same version and length returns
            // the old issues.
            if (_byUri.TryGetValue(uri, out Cached cached)
                && cached.Version == version
                && cached.Length == length
                && (version != -1 || cached.Code == code))
            {
                if (cached.Issues != null) issues.AddRange(cached.Issues);
                return;
            }

            var tmp = new List<Issue>();
            ScanOne(uri, code, lineIndex, libs, tmp);
            // The result is stored even when it is empty, so a clean file is not scanned again
            // until its version or length changes.
            _byUri[uri] = new Cached { Version = version, Length = length, Code = code, Issues = tmp };
            if (tmp.Count > 0) issues.AddRange(tmp);
        }

        private static void ScanOne(string uri, string code, LineIndex lineIndex,
                                    Dictionary<string, HashSet<string>> libs, List<Issue> issues)
        {
            if (string.IsNullOrEmpty(code)) return;
            var li = lineIndex ?? new LineIndex(code);
            // Comments and strings are blanked to spaces and keep their length, so offsets in the
            // masked text match the source.
            string masked = LspLocalVarParser.MaskCommentsAndStrings(code, 0, code.Length);

            int n = masked.Length;
            int i = 0;
            while (i < n)
            {
                if (!LspIdentUtil.IsIdentChar(masked[i])) { i++; continue; }
                int identStart = i;
                while (i < n && LspIdentUtil.IsIdentChar(masked[i])) i++;
                string head = masked.Substring(identStart, i - identStart);

                // Only an identifier that is directly followed by '.' can name a library.
                // Whitespace before the dot is not accepted.
                if (i >= n || masked[i] != '.') continue;
                // In "a.Lib.X()" the "Lib" comes after a dot, so it is taken as a member of
                // something else and not as a library.
                if (identStart > 0 && masked[identStart - 1] == '.') continue; // trailing member, not head
                if (!libs.TryGetValue(head, out var members)) continue;

                // Skip the '.'.
                i++;

                // Read member name.
                int memberStart = i;
                while (i < n && LspIdentUtil.IsIdentChar(masked[i])) i++;
                if (i == memberStart) continue;
                string member = masked[memberStart..i];   // string slice on masked string
                // Skip whitespace, look for '(' — only flag calls.
                int p = i;
                while (p < n && (masked[p] == ' ' || masked[p] == '\t')) p++;
                // Spaces and tabs may sit between the name and '(' but a newline may not, and a
                // property access without parentheses is never flagged.
                if (p >= n || masked[p] != '(') continue;
                if (members.Contains(member)) continue;

                li.OffsetToPosition(memberStart, out int line, out int ch);
                issues.Add(new Issue
                {
                    Uri       = uri,
                    Start     = memberStart,
                    End       = i,
                    Line      = line,
                    Character = ch,
                    Message   = $"'{member}' is not a member of static library '{head}'.",
                });
            }
        }

        private static Dictionary<string, HashSet<string>> GetMembersByLib()
        {
            if (_membersByLib != null) return _membersByLib;
            // Ordinal matching is used, so "testing" does not count as the library "Testing".
            var result = new Dictionary<string, HashSet<string>>(System.StringComparer.Ordinal);
            try
            {
                var libs = Libraries.StaticAssemblies ?? new string[0];
                for (int i = 0; i < libs.Length; i++)
                {
                    var set = new HashSet<string>(System.StringComparer.Ordinal);
                    // The method array is looked up by the library's index in StaticAssemblies, so
                    // both lists must stay in the same order.
                    MethodInfo[] mis = Libraries.GetClassMethods(i);
                    if (mis != null)
                        foreach (var mi in mis)
                        {
                            if (mi == null) continue;
                            string n = mi.Name;
                            if (string.IsNullOrEmpty(n)) continue;
                            set.Add(n);
                        }
                    result[libs[i]] = set;
                }
            }
            catch { }
            _membersByLib = result;
            return _membersByLib;
        }
    }
}
