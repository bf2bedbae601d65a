/*
 * Guesses the type of a receiver that is a local variable of the function enclosing an offset.
 * TryResolveLocalType builds name spans for that function's parameters and passes them to the
 * parser of the function body's locals. It then picks the declaration of receiverWord that is
 * visible at the offset and reads the word just before it as the type name. That name is looked up
 * as a top-level item in the workspace index; 'var', a missing word or an unknown name yields
 * null.
 */
using System.Collections.Generic;
using Mivalix.Assemblies;

namespace Mivalix.Lsp.Providers
{
    internal static class LspReceiverResolver
    {
        internal static AssemblyItem TryResolveLocalType(
            string code, AssemblyItem enclosing, int offset, string receiverWord, LspWorkspaceIndex index)
        {
            if (index is null || string.IsNullOrEmpty(code) || string.IsNullOrEmpty(receiverWord)) return null;

            Function fn = WalkUpToFunction(enclosing);
            // A function without a valid begin/end span cannot be parsed for locals, so resolution
            // stops here.
            if (fn is null || fn.begin < 0 || fn.end <= fn.begin) return null;

            List<(string name, int start, int end)> paramDecls = null;
            if (fn.parameters != null && fn.parameters.Count > 0)
            {
                paramDecls = new List<(string, int, int)>(fn.parameters.Count);
                foreach (Parameter p in fn.parameters)
                {
                    if (p is null || string.IsNullOrEmpty(p.name)) continue;
                    // Each parameter span starts at the parameter's recorded start and covers its
                    // name; for example, 'count' at 120 gives 120..125.
                    paramDecls.Add((p.name, p.start, p.start + p.name.Length));
                }
            }

            List<LocalVar> locals = LspLocalVarParser.Parse(code, fn.begin, fn.end, paramDecls);
            LocalVar decl = LspLocalVarParser.FindLocalAt(locals, offset, receiverWord);
            if (decl is null) return null;

            string typeName = GuessTypeBeforeDecl(code, decl.DeclStart);
            if (string.IsNullOrEmpty(typeName) || typeName == "var") return null;
            return index.FindTopLevelByName(StripSigils(typeName));
        }

        /// <summary>
        /// Reads the identifier just before declStart, skipping spaces, tabs and line breaks. For
        /// 'Player p' with declStart at 'p', it returns 'Player'. A preceding '&gt;' or ']', as in
        /// 'List&lt;int&gt; x', gives an empty word and so null, as does a word starting with a
        /// digit.
        /// </summary>
        internal static string GuessTypeBeforeDecl(string code, int declStart)
        {
            if (string.IsNullOrEmpty(code) || declStart <= 0) return null;
            int p = declStart;
            if (p > code.Length) return null;
            p--;
            while (p >= 0 && (code[p] == ' ' || code[p] == '\t' || code[p] == '\r' || code[p] == '\n')) p--;
            if (p < 0) return null;
            int iEnd = p + 1;
            while (p >= 0 && (char.IsLetterOrDigit(code[p]) || code[p] == '_')) p--;
            int iStart = p + 1;
            if (iEnd <= iStart) return null;
            string word = code.Substring(iStart, iEnd - iStart);
            if (word.Length == 0 || char.IsDigit(word[0])) return null;
            return word;
        }

        private static string StripSigils(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            char c = name[0];
            return (c == '@' || c == '#' || c == '$') ? name.Substring(1) : name;
        }

        /// <summary>
        /// Matches on the runtime type Function rather than on kind, and returns item itself when
        /// it is one.
        /// </summary>
        private static Function WalkUpToFunction(AssemblyItem item)
        {
            while (item != null)
            {
                if (item is Function fn) return fn;
                item = item.parentAssembly;
            }
            return null;
        }
    }
}
