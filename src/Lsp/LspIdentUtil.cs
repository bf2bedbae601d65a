/*
 * Finds the identifier around a character offset by scanning left and right over identifier
 * characters, which here also include '@', '#' and '$'. Offsets are clamped to the string's range
 * before scanning, and for a null string the bound helpers return the offset unchanged.
 */
namespace Mivalix.Lsp
{
    /// <summary>C# identifier / word-boundary helpers used by go-to-def and references.</summary>
    public static class LspIdentUtil
    {
        public static bool IsIdentChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';
        }

        public static int IdentStart(string code, int offset)
        {
            if (code == null) return offset;
            if (offset < 0) offset = 0;
            if (offset > code.Length) offset = code.Length;
            int start = offset;
            while (start > 0 && IsIdentChar(code[start - 1])) start--;
            return start;
        }

        public static int IdentEnd(string code, int offset)
        {
            if (code == null) return offset;
            if (offset < 0) offset = 0;
            if (offset > code.Length) offset = code.Length;
            int end = offset;
            while (end < code.Length && IsIdentChar(code[end])) end++;
            return end;
        }

        /// <summary>
        /// For example, in "a.foo(x)", offset 4 gives start 2 and end 5, so the result is "foo".
        /// Offset 5, just after the word, finds "foo" as well, because the scan starts from the
        /// character to its left.
        /// </summary>
        public static string WordAt(string code, int offset)
        {
            if (string.IsNullOrEmpty(code)) return string.Empty;
            if (offset < 0) offset = 0;
            if (offset > code.Length) offset = code.Length;
            int start = IdentStart(code, offset);
            int end = IdentEnd(code, offset);
            if (start == end) return string.Empty;
            return code.Substring(start, end - start);
        }
    }
}
