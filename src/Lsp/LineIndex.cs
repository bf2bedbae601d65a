using System.Collections.Generic;

namespace Mivalix.Lsp
{
    /// <summary>
    /// Maps character offsets of a text to LSP positions and back: zero-based lines, characters
    /// in UTF-16 units (the same as .NET string offsets), "\n" and "\r\n" line ends. Input out of
    /// range clamps to the text.
    /// </summary>
    public sealed class LineIndex
    {
        private readonly string text;
        private readonly List<int> lineStarts = new List<int> { 0 };

        /// <summary>The text's length.</summary>
        public readonly int length;

        public LineIndex(string text)
        {
            this.text = text ?? string.Empty;
            length = this.text.Length;
            for (int i = 0; i < length; i++)
                if (this.text[i] == '\n') lineStarts.Add(i + 1);
        }

        public void OffsetToPosition(int offset, out int line, out int character)
        {
            if (offset < 0) offset = 0;
            if (offset > length) offset = length;
            int lo = 0, hi = lineStarts.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (lineStarts[mid] <= offset) lo = mid; else hi = mid - 1;
            }
            line = lo;
            // An offset inside the line end ("\r\n") counts as the end of the line's content.
            character = System.Math.Min(offset, ContentEnd(lo)) - lineStarts[lo];
        }

        public int PositionToOffset(int line, int character)
        {
            if (line < 0) return 0;
            if (line >= lineStarts.Count) return length;
            int start = lineStarts[line];
            if (character < 0) character = 0;
            return System.Math.Min(start + character, ContentEnd(line));
        }

        /// <summary>The offset where the line's content stops, before its "\n" or "\r\n".</summary>
        private int ContentEnd(int line)
        {
            if (line + 1 >= lineStarts.Count) return length;
            int end = lineStarts[line + 1] - 1;
            if (end > lineStarts[line] && text[end - 1] == '\r') end--;
            return end;
        }
    }
}
