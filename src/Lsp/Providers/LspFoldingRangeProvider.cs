/*
 * Builds editor folding ranges for one document from two sources: the item tree the workspace
 * index holds for the URI, and line comments reading region and endregion. Both collectors share
 * one LineIndex and append to the same array, tree folds first, so the result is not sorted by
 * line. Comment markers are paired with a stack, so nested regions close innermost first.
 */
using System.Collections.Generic;
using Mivalix.Assemblies;
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp.Providers
{
    public static class LspFoldingRangeProvider
    {
        public static JArray Build(string code, LspWorkspaceIndex index, string uri)
        {
            var ranges = new JArray();
            if (string.IsNullOrEmpty(code)) return ranges;
            var lineIndex = new LineIndex(code);

            var root = index?.GetRoot(uri);
            if (root != null) CollectAstFolds(root, lineIndex, ranges);
            CollectRegionCommentFolds(code, lineIndex, ranges);

            return ranges;
        }

        private static void CollectAstFolds(AssemblyItem item, LineIndex lineIndex, JArray result)
        {
            if (item == null) return;
            // Only classes, enums, functions and events fold themselves, but children of every
            // kind are still visited below.
            if (item.kind == AssemblyKind.Class || item.kind == AssemblyKind.Enum
                || item.kind == AssemblyKind.Function || item.kind == AssemblyKind.Event)
            {
                var range = MakeAstRange(item, lineIndex);
                if (range != null) result.Add(range);
            }
            if (item.assemblies != null)
            {
                for (int i = 0; i < item.assemblies.Count; i++)
                    CollectAstFolds(item.assemblies[i], lineIndex, result);
            }
        }

        private static JObject MakeAstRange(AssemblyItem item, LineIndex lineIndex)
        {
            // The fold starts at home when it is set, otherwise at start; -1 in these fields means
            // the offset is unknown.
            int startOffset = item.home >= 0 ? item.home : item.start;
            int endOffset = item.end;
            // With no recorded end, the largest end among descendants is used; if none has one, no
            // fold is made.
            if (endOffset < 0) endOffset = FindLastChildEnd(item);
            if (startOffset < 0 || endOffset < 0) return null;

            lineIndex.OffsetToPosition(startOffset, out int startLine, out _);
            lineIndex.OffsetToPosition(endOffset, out int endLine, out _);
            // A range that starts and ends on the same line has nothing to hide.
            if (endLine <= startLine) return null;

            return new JObject
            {
                ["startLine"] = startLine,
                ["endLine"] = endLine,
                ["kind"] = "region",
            };
        }

        /// <summary>Max end offset among direct children, for containers the editor did not anchor at close brace.</summary>
        private static int FindLastChildEnd(AssemblyItem item)
        {
            int maxEnd = -1;
            if (item?.assemblies == null) return maxEnd;
            for (int i = 0; i < item.assemblies.Count; i++)
            {
                var c = item.assemblies[i];
                if (c == null) continue;
                int ce = c.end;
                // Children without an end recurse, so an end is found at any depth: children
                // ending at 40 and -1, where the second has a grandchild ending at 75, give 75.
                if (ce < 0) ce = FindLastChildEnd(c);
                if (ce > maxEnd) maxEnd = ce;
            }
            return maxEnd;
        }

        private static void CollectRegionCommentFolds(string code, LineIndex lineIndex, JArray result)
        {
            var stack = new Stack<int>();
            int n = code.Length;
            int lineStart = 0;
            int line = 0;
            // Running to n inclusive treats the end of the text as a final line break, so a marker
            // on an unterminated last line is still seen; lines are counted by '\n' only.
            for (int i = 0; i <= n; i++)
            {
                if (i == n || code[i] == '\n')
                {
                    int lineEnd = i;
                    InspectRegionLine(code, lineStart, lineEnd, line, stack, result);
                    line++;
                    lineStart = i + 1;
                }
            }
        }

        private static void InspectRegionLine(string code, int lineStart, int lineEnd,
            int line, Stack<int> openRegionLines, JArray result)
        {
            int p = lineStart;
            while (p < lineEnd && (code[p] == ' ' || code[p] == '\t')) p++;
            if (p >= lineEnd - 1) return;
            if (code[p] != '/' || code[p + 1] != '/') return;
            p += 2;
            while (p < lineEnd && (code[p] == ' ' || code[p] == '\t')) p++;
            if (p >= lineEnd) return;

            // Only '//' comments count, with optional spaces or tabs around the slashes, as in '
            // //  region Init'.
            if (Matches(code, p, lineEnd, "region"))
            {
                openRegionLines.Push(line);
                return;
            }
            if (Matches(code, p, lineEnd, "endregion"))
            {
                // An endregion with no open region is ignored, and regions that are never closed
                // stay on the stack and produce nothing.
                if (openRegionLines.Count == 0) return;
                int start = openRegionLines.Pop();
                if (line > start)
                {
                    result.Add(new JObject
                    {
                        ["startLine"] = start,
                        ["endLine"] = line,
                        ["kind"] = "region",
                    });
                }
            }
        }

        private static bool Matches(string code, int p, int lineEnd, string keyword)
        {
            // Matching is case-sensitive, and the keyword must be followed by the line end or a
            // character other than an ASCII letter, digit or underscore, so '// regional' fails
            // while '// region Setup' matches.
            if (p + keyword.Length > lineEnd) return false;
            for (int i = 0; i < keyword.Length; i++)
            {
                if (code[p + i] != keyword[i]) return false;
            }
            int after = p + keyword.Length;
            if (after >= lineEnd) return true;
            char c = code[after];
            return !(c == '_' || (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'));
        }
    }
}
