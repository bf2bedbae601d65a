using System;
using System.Collections.Generic;
using System.Linq;
using Mivalix.Assemblies;
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp.Providers
{
    /// <summary>
    /// Compiles the UniScript workspace and projects the compile errors onto
    /// the documents.
    /// </summary>
    public static class LspDiagnosticsProvider
    {
        /// <summary>
        /// Convert a CompileResult into one textDocument/publishDiagnostics
        /// notification per URI with errors. URIs in <paramref name="alsoClearForUris"/> that aren't
        /// in <c>ErrorsByUri</c> get an empty diagnostics array (so the client clears
        /// previously-stale entries).
        /// </summary>
        public static IEnumerable<JObject> BuildNotifications(
            LspCompiler.CompileResult result,
            LspDocumentManager docs,
            HashSet<string> alsoClearForUris)
        {
            // The set matches URIs case-insensitively, so a clear request that differs only in
            // case is not sent twice.
            var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in result.ErrorsByUri)
            {
                // This is a lazy iterator. Notifications are built only as the caller enumerates,
                // and docs is read at that time.
                yield return BuildPublishDiagnostics(kv.Key, kv.Value, docs);
                emitted.Add(kv.Key);
            }
            if (alsoClearForUris != null)
            {
                foreach (var uri in alsoClearForUris)
                {
                    // A URI that already got real errors must not be followed by an empty publish.
                    // The client would treat that as a clear.
                    if (!emitted.Contains(uri))
                    {
                        yield return LspProtocol.Notification("textDocument/publishDiagnostics",
                            new JObject { ["uri"] = uri, ["diagnostics"] = new JArray() });
                    }
                }
            }
        }

        private static JObject BuildPublishDiagnostics(string uri, List<StackInfo> errors, LspDocumentManager docs)
        {
            var diagnostics = new JArray();
            var doc = docs?.Get(uri);
            var idx = doc?.LineIndex;

            foreach (var e in errors)
            {
                // Without a line index or a valid span, use the compiler's line and column with a
                // one-character range. For example, 3:7 becomes 3:7..3:8.
                int sl = e.lineNumber;
                int sc = e.columnNumber;
                int el = sl;
                int ec = sc + 1;
                // An end equal to start is still accepted and gives an empty range at that
                // position.
                if (idx != null && e.start >= 0 && e.end >= e.start)
                {
                    idx.OffsetToPosition(e.start, out sl, out sc);
                    idx.OffsetToPosition(e.end, out el, out ec);
                }

                // Severity scheme:
                //   Error       — untagged compiler messages.
                //   Warning     — messages tagged "[LSP-WARN]".
                //   Information — messages tagged "[LSP-INFO]".
                //   Hint        — messages tagged "[LSP-HINT]".
                // The tag is stripped from the user-visible message.
                string rawMsg = e.message ?? string.Empty;
                int severity = LspProtocol.SeverityError;
                const string WarnTag = "[LSP-WARN]";
                const string InfoTag = "[LSP-INFO]";
                const string HintTag = "[LSP-HINT]";
                // Tags are matched case-sensitively and only at the very start of the message. The
                // stripped message also feeds DeriveCode and DeriveTags.
                if (rawMsg.StartsWith(WarnTag))      { severity = LspProtocol.SeverityWarning; rawMsg = rawMsg.Substring(WarnTag.Length).TrimStart(); }
                else if (rawMsg.StartsWith(InfoTag)) { severity = LspProtocol.SeverityInformation; rawMsg = rawMsg.Substring(InfoTag.Length).TrimStart(); }
                else if (rawMsg.StartsWith(HintTag)) { severity = LspProtocol.SeverityHint; rawMsg = rawMsg.Substring(HintTag.Length).TrimStart(); }

                var d = new JObject
                {
                    ["range"]    = LspProtocol.Range(sl, sc, el, ec),
                    ["severity"] = severity,
                    ["source"]   = "uniscript",
                    ["message"]  = rawMsg,
                    ["code"]     = DeriveCode(rawMsg),
                };

                // Diagnostic tags (LSP spec): Unnecessary=1, Deprecated=2.
                // Unused-member findings get Unnecessary so editors dim the affected code with
                // a faded foreground (the standard IDE pattern for unused code).
                var tags = DeriveTags(rawMsg);
                // The "tags" property is omitted entirely when no tag applies, rather than sent as
                // an empty array.
                if (tags != null && tags.Count > 0) d["tags"] = tags;

                diagnostics.Add(d);
            }

            return LspProtocol.Notification("textDocument/publishDiagnostics", new JObject
            {
                ["uri"] = uri,
                ["diagnostics"] = diagnostics,
            });
        }

        /// <summary>
        /// Stable diagnostic codes, mapped by message content because
        /// the underlying compiler exceptions don't emit error codes.
        /// UN1xxx is C# binder-equivalent (semantic); UN2xxx is syntax /
        /// parser; UN9xxx is catch-all.
        /// </summary>
        private static string DeriveCode(string message)
        {
            // Checks run first-match-wins. A message holding two phrases gets the code of
            // whichever test comes first.
            if (string.IsNullOrEmpty(message)) return "UN9999";

            // --- Binder-equivalent: type/symbol/method/semantic ---
            if (message.Contains("is not a member of static library")) return "UN1001";
            if (message.Contains("cannot be found in assemblies")) return "UN1002";
            if (message.Contains("has no member with this name")) return "UN1003";
            if (message.Contains("Class type is not defined")) return "UN1004";
            if (message.Contains("Method name cannot be found in context")) return "UN1005";
            if (message.Contains("Property name cannot be found in context")) return "UN1006";
            if (message.Contains("Method signature does not match")) return "UN1007";

            // --- Syntax / parser ---
            // "Right side of the equation is missing" is emitted by both
            // Expression.Parse (assignment `x = ;`) and for-loop iterator
            // parsing (`for (i = 0; i < 10; )`).
            if (message.Contains("Right side of the equation is missing")) return "UN2001";
            // Ordering matters here. "Expected group close" must be tested before the broader
            // syntax catch-alls.
            if (message.Contains("Expected group close")) return "UN2002";
            if (message.Contains("Syntax error")) return "UN2999";
            if (message.Contains("Identifier expected")) return "UN2999";
            if (message.Contains("Semicolon expected")) return "UN2999";
            if (message.Contains("Missing close bracket")) return "UN2999";
            if (message.Contains("Mismatching close bracket")) return "UN2999";
            if (message.Contains("Unexpected group close")) return "UN2999";
            if (message.Contains("Non-matching group close")) return "UN2999";
            if (message.Contains("Missing expression")) return "UN2999";
            if (message.Contains("Invalid \"for\"")) return "UN2999";
            if (message.Contains("Invalid \"foreach\"")) return "UN2999";
            // "Duplicate" is a bare substring, so any message containing it maps to UN2999. That
            // includes semantic duplicates which reach this line.
            if (message.Contains("Duplicate")) return "UN2999";

            return "UN9999";
        }

        /// <summary>
        /// Map a compiler message to LSP diagnostic tags. Returns null when the message
        /// has no special tagging — most diagnostics are plain compile errors with no
        /// render-side effect beyond a red squiggle.
        /// </summary>
        private static JArray DeriveTags(string message)
        {
            if (string.IsNullOrEmpty(message)) return null;

            JArray tags = null;
            // Unused/unnecessary — the variable/method/property/field is declared but
            // never referenced. Editors render this with a faded foreground. The compiler
            // emits a variety of phrasings; we match the broadest safe set.
            var lower = message.ToLowerInvariant();
            // Matching uses the lowercased text. "not used" already covers "is not used" as a
            // subset, and the checks only need to find one phrase.
            if (lower.Contains("is never used")
                || lower.Contains("not used")
                || lower.Contains("is assigned but never used")
                || lower.Contains("is unused"))
            {
                tags = new JArray();
                tags.Add(1); // DiagnosticTag.Unnecessary
            }
            // Deprecated — any message that mentions deprecation.
            if (lower.Contains("deprecated"))
            {
                // Both tags can be present together, for example a message mentioning an unused
                // deprecated member gives [1, 2].
                tags ??= new JArray();
                tags.Add(2); // DiagnosticTag.Deprecated
            }
            return tags;
        }
    }
}
