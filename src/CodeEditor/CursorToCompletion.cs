/*
 * Plain structs holding start and end positions; Line also holds a list of blocks.
 */
using System.Collections.Generic;

namespace Mivalix.CodeEditor
{
    public struct Keyword
    {
        public int start;
        public int end;
    }

    public struct Line
    {
        public int start;
        public int end;
        public List<Block> blocks;
    }
}
