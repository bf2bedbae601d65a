/*
 * Runs the whole document through CodeFormatter and, when the output differs, returns one edit
 * replacing everything from the start to the end of the original text; blank or unchanged input
 * gives an empty edit list.
 */
using System;
using Mivalix.CodeEditor;
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp.Providers
{
    public static class LspFormattingProvider
    {
        public static JArray Build(string code)
        {
            var edits = new JArray();
            if (string.IsNullOrWhiteSpace(code)) return edits;

            string formatted = Mivalix.CodeEditor.CodeFormatter.FormatUniScriptCode(code);
            if (formatted == code) return edits;

            var lineIndex = new LineIndex(code);
            lineIndex.OffsetToPosition(lineIndex.length, out int endLine, out int endCol);
            edits.Add(new JObject
            {
                ["range"] = LspProtocol.Range(0, 0, endLine, endCol),
                ["newText"] = formatted ?? string.Empty,
            });
            return edits;
        }
    }
}
