/*
 * Holds the numeric codes used in JSON-RPC and Language Server Protocol messages, and builds with
 * Newtonsoft.Json the objects for responses, errors, notifications and text locations. The
 * builders nest: Range is made of two Position objects, and Location pairs a document URI with
 * such a range.
 */
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp
{
    public static class LspProtocol
    {
        // ---- JSON-RPC ----
        public const int ErrorParseError           = -32700;
        public const int ErrorInvalidRequest       = -32600;
        public const int ErrorMethodNotFound       = -32601;
        public const int ErrorInvalidParams        = -32602;
        public const int ErrorInternal             = -32603;
        /// <summary>
        /// Defined by the Language Server Protocol rather than by JSON-RPC, for requests that
        /// arrive before initialization has finished.
        /// </summary>
        public const int ErrorServerNotInitialized = -32002;

        // ---- Diagnostic severity ----
        public const int SeverityError       = 1;
        public const int SeverityWarning     = 2;
        public const int SeverityInformation = 3;
        public const int SeverityHint        = 4;

        // ---- Symbol kinds (subset) ----
        public const int SymbolNamespace  = 3;
        /// <summary>
        /// Symbol and completion kind numbers are fixed by the LSP specification, so a client reads
        /// a changed value as a different kind.
        /// </summary>
        public const int SymbolClass      = 5;
        public const int SymbolMethod     = 6;
        public const int SymbolProperty   = 7;
        public const int SymbolField      = 8;
        public const int SymbolEnum       = 10;
        public const int SymbolEvent      = 24;
        public const int SymbolEnumMember = 22;

        // ---- Completion item kinds (subset) ----
        public const int CompletionText         = 1;
        public const int CompletionMethod       = 2;
        public const int CompletionFunction     = 3;
        public const int CompletionField        = 5;
        public const int CompletionVariable     = 6;
        public const int CompletionClass        = 7;
        public const int CompletionInterface    = 8;
        public const int CompletionProperty     = 10;
        public const int CompletionKeyword      = 14;
        public const int CompletionEnum         = 13;
        public const int CompletionEnumMember   = 20;
        public const int CompletionEvent        = 23;

        /// <summary>
        /// A null id or result is written as JSON null, so both members are always present, as a
        /// JSON-RPC success response requires.
        /// </summary>
        public static JObject Response(JToken id, JToken result)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"]      = id ?? JValue.CreateNull(),
                ["result"]  = result ?? JValue.CreateNull(),
            };
        }

        /// <summary>
        /// Writes the JSON-RPC error shape with an integer code from the constants above; a null
        /// message becomes an empty string.
        /// </summary>
        public static JObject Error(JToken id, int code, string message)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"]      = id ?? JValue.CreateNull(),
                ["error"]   = new JObject
                {
                    ["code"]    = code,
                    ["message"] = message ?? string.Empty,
                },
            };
        }

        /// <summary>
        /// Having no id member is what marks a JSON-RPC notification; null params become an empty
        /// object.
        /// </summary>
        public static JObject Notification(string method, JObject @params)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["method"]  = method,
                ["params"]  = @params ?? new JObject(),
            };
        }

        /// <summary>
        /// LSP counts both line and character from zero.
        /// </summary>
        public static JObject Position(int line, int character)
        {
            return new JObject { ["line"] = line, ["character"] = character };
        }

        /// <summary>
        /// LSP treats the end position as exclusive, so a one-character range ends one column after
        /// its start.
        /// </summary>
        public static JObject Range(int startLine, int startChar, int endLine, int endChar)
        {
            return new JObject
            {
                ["start"] = Position(startLine, startChar),
                ["end"]   = Position(endLine, endChar),
            };
        }

        public static JObject Location(string uri, JObject range)
        {
            return new JObject { ["uri"] = uri, ["range"] = range };
        }
    }
}
