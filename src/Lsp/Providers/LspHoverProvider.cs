/*
 * Answers hover requests by taking the identifier at the offset, resolving it against the
 * workspace index and rendering a one-line signature inside a uniscript code block. A parameter
 * match is rendered directly as '(type) name' and returned at once, while member and top-level
 * hits go through FormatSignature, which picks a layout from the item's runtime type. If no word
 * or symbol is found, the result is a JSON null rather than an empty hover.
 */
using System;
using Mivalix.Assemblies;
using Newtonsoft.Json.Linq;
using Enum = Mivalix.Assemblies.Enum;

namespace Mivalix.Lsp.Providers
{
    /// <summary>
    /// textDocument/hover — given a cursor position with an identifier
    /// under it, look up the symbol and return a markdown hover. Symbol
    /// scope is resolved in this order: members of the enclosing class,
    /// then parameters of the enclosing function, then top-level items.
    /// </summary>
    public static class LspHoverProvider
    {
        public static JToken Build(string code, int offset, LspWorkspaceIndex index, string uri)
        {
            if (string.IsNullOrEmpty(code) || index == null) return JValue.CreateNull();

            string word = LspIdentUtil.WordAt(code, offset);
            if (string.IsNullOrEmpty(word)) return JValue.CreateNull();

            var enclosing = index.FindEnclosing(uri, offset);
            // Taking the nearest Class ancestor of the innermost item lets members be found while
            // the cursor sits inside a method body.
            var enclosingClass = WalkUpTo(enclosing, AssemblyKind.Class);

            AssemblyItem hit = null;
            if (enclosingClass != null)
            {
                hit = index.FindMemberByName(enclosingClass, word);
            }
            // Parameters are checked only when the innermost enclosing item is itself a Function,
            // and only after no class member matched, so a class member wins over a parameter with
            // the same name.
            if (hit == null && enclosing is Function f && f.parameters != null)
            {
                foreach (var p in f.parameters)
                {
                    if (p.name == word) return Markdown("(" + p.type + ") " + p.name);
                }
            }
            if (hit == null)
            {
                hit = index.FindTopLevelByName(word);
            }
            if (hit == null) return JValue.CreateNull();

            return Markdown(FormatSignature(hit));
        }

        /// <summary>
        /// The text is fenced as a uniscript block so the client can colour it as code.
        /// </summary>
        private static JObject Markdown(string text)
        {
            return new JObject
            {
                ["contents"] = new JObject
                {
                    ["kind"] = "markdown",
                    ["value"] = "```uniscript\n" + text + "\n```",
                },
            };
        }

        private static string FormatSignature(AssemblyItem item)
        {
            if (item is Function f)
            {
                // For example, a static function stored as '@Add' that returns int and takes int
                // a, int b renders as 'public static int Add(int a, int b)'; a null return type
                // prints as 'void'.
                var sb = new System.Text.StringBuilder();
                sb.Append(ProtectionWord(f.protection)).Append(' ');
                if (f.instancing == AssemblyInstancing.Static) sb.Append("static ");
                sb.Append(f.type ?? "void").Append(' ').Append(StripPublicSigil(f.name)).Append('(');
                if (f.parameters != null)
                {
                    for (int i = 0; i < f.parameters.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        sb.Append(f.parameters[i].type).Append(' ').Append(f.parameters[i].name);
                    }
                }
                sb.Append(')');
                return sb.ToString();
            }
            if (item is Property p)
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(ProtectionWord(p.protection)).Append(' ');
                if (p.instancing == AssemblyInstancing.Static) sb.Append("static ");
                sb.Append(p.type).Append(' ').Append(StripPublicSigil(p.name));
                return sb.ToString();
            }
            if (item is Event ev)
            {
                var sb = new System.Text.StringBuilder();
                // Events never print 'static' or a return type, whatever their instancing.
                sb.Append(ProtectionWord(ev.protection)).Append(' ')
                  .Append("event ").Append(StripPublicSigil(ev.name)).Append('(');
                if (ev.parameters != null)
                {
                    for (int i = 0; i < ev.parameters.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        sb.Append(ev.parameters[i].type).Append(' ').Append(ev.parameters[i].name);
                    }
                }
                sb.Append(')');
                return sb.ToString();
            }
            // Class and enum names are printed as stored, without removing a leading '@'; any
            // other item kind falls back to its bare name or an empty string.
            if (item is Class c) return ProtectionWord(c.protection) + " class " + c.name;
            if (item is Enum e) return ProtectionWord(e.protection) + " enum " + e.name;
            return item.name ?? "";
        }

        /// <summary>UniScript authors type the @ sigil on public members. Strip the leading @
        /// so the hover renders naturally.</summary>
        private static string StripPublicSigil(string n) =>
            !string.IsNullOrEmpty(n) && n[0] == '@' ? n.Substring(1) : n;

        /// <summary>Public-only language: every member surfaces as public. The Protection
        /// enum value is not interpreted by the renderer.</summary>
        private static string ProtectionWord(AssemblyProtection p) => "public";

        private static AssemblyItem WalkUpTo(AssemblyItem item, AssemblyKind kind)
        {
            while (item != null)
            {
                // Climbing parent links from the innermost item returns the item itself when it
                // already has the kind, or null once the root is passed.
                if (item.kind == kind) return item;
                item = item.parentAssembly;
            }
            return null;
        }
    }
}
