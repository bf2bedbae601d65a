using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Mivalix.RuntimeData
{
    [Serializable]
    public class UniScriptData
    {
        /// <summary>
        /// Bare extension with no leading dot, e.g. "us" rather than ".us".
        /// </summary>
        public static string codeFileExtension = "us";

        public string id;
        public string content;
        public string name;
        public int version;

        public string Serialize() =>
            JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                TypeNameHandling = TypeNameHandling.None,
                MaxDepth = 50,
                // Ignore reference loops rather than throw on them.
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            });

        /// <summary>
        /// Loose bind with no shape checks: unknown fields are dropped and malformed input throws,
        /// so restore paths go through TryDeserialize instead.
        /// </summary>
        public static UniScriptData Deserialize(string data) => JsonConvert.DeserializeObject<UniScriptData>(data);

        /// <summary>
        /// True when <paramref name="n"/> is one of the UniScriptData wrapper
        /// properties the serializer actually emits. Anything else on a JSON
        /// object (e.g. a user script whose own JSON happens to contain
        /// `class`/`enum`) is not a wrapper.
        /// </summary>
        private static bool IsWrapperPropertyName(string n) =>
            n == "id" || n == "content" || n == "name" || n == "version";

        /// <summary>
        /// Wrapper-aware strict parse for host-auto save/backup restore. Unlike
        /// <see cref="Deserialize"/>, the payload must actually look like serialized
        /// <see cref="UniScriptData"/> (a JSON object whose properties are the
        /// `UniScriptData` wrapper fields, not just one that deserializes loosely) —
        /// so structured, non-wrapped JSON that happens to parse is never silently
        /// treated as a script, and a JSON object whose own properties merely share a
        /// name with a wrapper field never spuriously qualifies. Checked against the
        /// parsed object's own properties, not a raw-text substring of `id`, so a
        /// match inside a string value or nested child (e.g. a `stringVar` literally
        /// containing `"id"`) can't make unrelated JSON qualify.
        /// </summary>
        public static bool TryDeserialize(string raw, out UniScriptData sd)
        {
            // Every false return leaves sd null, so callers never see a half-bound object.
            sd = null;
            // Cheap pre-check so plain script source never pays for, or fails inside, a JSON
            // parse.
            if (!LooksLikeJsonObject(raw)) return false;

            JObject o;
            // Any parse failure means "not a wrapper" rather than an exception to the caller.
            try { o = JObject.Parse(raw); }
            catch { return false; }

            // Must consist ONLY of the wrapper fields. Binding just "any JSON object
            // with `id`" would accept `{"id": "x", "payload": ...}` and silently drop
            // any extra sibling fields — exactly the unknown-field payload this guard
            // exists to reject.
            foreach (var p in o.Properties())
                if (!IsWrapperPropertyName(p.Name)) return false;

            // Wrapper `content`, when present, must be a JSON string. A typed
            // mismatch (object/array/number/bool) is the unknown-field payload this
            // guard exists to reject — and it must NOT be rethrown as an exception
            // into a restore trust path. Only genuinely absent `content` (deserializes
            // to a null string) means "no script". Parsed structure, not substrings.
            JToken c = o["content"];
            // An explicit JSON null is accepted here and normalized to "" below, the same as an
            // absent content.
            if (c != null && c.Type != JTokenType.String && c.Type != JTokenType.Null)
                return false;

            // Bind only after the token shape has been proven wrapper-only and
            // string-typed; a typed mismatch on some flat scalar sibling could
            // otherwise still throw inside ToObject.
            try { sd = o.ToObject<UniScriptData>(); }
            catch { sd = null; }
            // ToObject can yield null or throw on a mistyped sibling such as a non-numeric
            // version; both count as not a wrapper.
            if (sd == null) return false;

            // Callers rely on a successful parse always giving non-null content, so {} or
            // {"id":"x"} yields "".
            if (sd.content == null) sd.content = "";
            return true;
        }

        /// <summary>
        /// Extract the executable script from a stored script asset. A parseable
        /// <see cref="UniScriptData"/> wrapper always yields its `content` (possibly
        /// empty) and nothing else, so the fallback can only ever see non-wrapper text
        /// and never fabricates content from a wrapper header (id/version/content
        /// leaking into a restored source). Non-wrapper text is returned as-is.
        /// </summary>
        public static string ExtractContent(string raw) =>
            raw == null ? ""
            // Only JSON wrappers are unwrapped. A non-wrapper string that merely starts with { stays raw.
            : TryDeserialize(raw, out var sd) ? sd.content : raw;

        /// <summary>
        /// True when <paramref name="raw"/> is JSON object payload (optional BOM and leading
        /// ASCII whitespace before the brace). Load paths use this to decide wrapper vs script.
        /// </summary>
        public static bool LooksLikeJsonObject(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return false;
            int i = 0;
            for (; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\uFEFF' || char.IsWhiteSpace(c)) continue;
                return c == '{';
            }
            // All-whitespace input has no brace and is not JSON.
            return false;
        }

        /// <summary>
        /// Host-auto backup/save restore trust boundary: extract script content only
        /// from FORWARD JSON wrapper payloads (the shape this codebase itself
        /// serializes). A payload that looked like JSON but isn't wrapper-shaped
        /// (structured / injected non-wrapper agent output) is rejected — it must
        /// never be promoted into a script. Raw agent source passes through.
        /// </summary>
        public static bool TryExtractBundleScript(string raw, out string scriptContent)
        {
            scriptContent = null;
            if (string.IsNullOrEmpty(raw)) return false;
            // Wrapper content is returned even when empty, and the source-shape checks below are
            // not applied to it.
            if (TryDeserialize(raw, out var sd)) { scriptContent = sd.content; return true; }
            // Reject JSON-looking text here so it can never fall through to the raw-source path.
            if (LooksLikeJsonObject(raw)) return false;
            // Raw/non-wrapper backup entries must look like executable script source: non-blank,
            // free of NUL characters, and containing a class or enum declaration.
            if (string.IsNullOrWhiteSpace(raw)) return false;
            if (raw.IndexOf('\0') >= 0) return false;
            // A substring test, so "classic" or "enumerate" in a comment also passes.
            if (!raw.Contains("class") && !raw.Contains("enum")) return false;
            scriptContent = raw;
            return true;
        }
    }
}
