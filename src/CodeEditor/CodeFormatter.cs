/*
 * Reformats script source by rebuilding its layout from tokens. FormatUniScriptCode first swaps
 * comments and string and char literals for numbered placeholder words, so the tokenizer and the
 * structural pass treat each one as a single word and never touch its contents.
 * FormatStructuralCode then drops the input's whitespace and writes the tokens back with
 * brace-driven indentation and line breaks after statements, case labels, line comments and
 * braces. ApplyDeclarationSpacing adds blank lines between declaration groups near the top level.
 * Only after that are the placeholders restored and, if the option is set, rich-text characters
 * escaped; restoring earlier would let multi-line comments and verbatim strings be split and
 * reindented by the line passes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Mivalix.CodeEditor
{
    public enum BraceStyle
    {
        SameLine,
        NextLine
    }

    public sealed class FormatterOptions
    {
        public bool BlankLineAfterUsing { get; set; } = true;

        /// <summary>
        /// Blank lines before the first method; AppendBlankLines caps every request at 2, so larger
        /// values act as 2.
        /// </summary>
        public int BlankLinesBeforeMethods { get; set; } = 2;

        public int BlankLinesAfterEventGroup { get; set; } = 1;

        /// <summary>
        /// Written once per indent level, so level 3 with the default gives three tabs.
        /// </summary>
        public char IndentChar { get; set; } = '\t';

        public BraceStyle BraceStyle { get; set; }

        public bool EscapeRichTextCharacters { get; set; }
    }
    // Formatador leve para UniScript.
    // Objetivos:
    // - Organizar estrutura de blocos
    // - Inserir espaçamento entre declarações
    // - Inserir espaçamento entre métodos
    // - Preservar strings/comentários
    public static class CodeFormatter
    {
        /// <summary>
        /// Placeholders are written as prefix + index + "__". The closing underscores stop index 1
        /// from matching inside index 10 during restore. Line comments get their own longer prefix
        /// so the structural pass can spot them and end the line.
        /// </summary>
        const string ProtectedPrefix = "__UNI_PROT_";
        const string LineCommentPrefix = "__UNI_PROT_L_";

        /// <summary>
        /// Each index is tried with both prefixes, but AddProtectedPart gave each part only one, so
        /// only that form is found and replaced by the original text.
        /// </summary>
        static string RestoreProtectedParts(string code, List<string> protectedParts)
        {
            for (int i = 0; i < protectedParts.Count; i++)
            {
                code = code.Replace(LineCommentPrefix + i + "__", protectedParts[i]);
                code = code.Replace(ProtectedPrefix + i + "__", protectedParts[i]);
            }
            return code;
        }

        /// <summary>
        /// Ordinal prefix match. The plain prefix is shorter and lacks the "L_", so block comments
        /// and literals never pass.
        /// </summary>
        static bool IsLineCommentPlaceholder(string token)
        {
            return token.StartsWith(LineCommentPrefix, StringComparison.Ordinal);
        }

        public static string FormatUniScriptCode(string code)
        {
            // Default options: one blank line after usings, two before the first method, one after
            // an event group, and tab indentation.
            return FormatUniScriptCode(code, new FormatterOptions());
        }

        public static string FormatUniScriptCode(string code, FormatterOptions options)
        {
            // Null, empty or whitespace-only input returns an empty string without running any
            // pass.
            if (string.IsNullOrWhiteSpace(code))
                return string.Empty;

            if (options == null)
                options = new FormatterOptions();

            // Normalizing first makes a line comment stop at its newline without keeping a
            // trailing '\r', and lets the later passes split on '\n' alone.
            code = NormalizeNewLines(code);

            var protectedParts = new List<string>();
            code = ProtectCommentsAndLiterals(code, protectedParts);

            code = FormatStructuralCode(code, options);
            code = ApplyDeclarationSpacing(code, options);

            // Restoring after both layout passes keeps every comment or literal, even a multi-line
            // one, as one word on one line while those passes run.
            code = RestoreProtectedParts(code, protectedParts);

            // Escaping runs after the restore, so the text inside comments and strings is escaped
            // too.
            if (options.EscapeRichTextCharacters)
                code = EscapeForUnityRichText(code);

            return code.Trim();
        }

        static string NormalizeNewLines(string code)
        {
            // "\r\n" is replaced first, so a Windows line break becomes one '\n' and not two.
            return code.Replace("\r\n", "\n").Replace("\r", "\n");
        }

        // --------------------------------------------------
        // Proteção de comentários e strings
        // --------------------------------------------------

        static bool IsCaseKeyword(string code)
        {
            return code.StartsWith("case ") || code.StartsWith("default");
        }

        /// <summary>
        /// Scans once from left to right and copies ordinary characters. At each position the first
        /// construct that starts there wins. So a '//' inside a string is consumed with the string
        /// and never read as a comment, and quotes inside a comment never open a string.
        /// </summary>
        static string ProtectCommentsAndLiterals(string code, List<string> protectedParts)
        {
            var sb = new StringBuilder(code.Length);

            int i = 0;

            while (i < code.Length)
            {
                char c = code[i];

                // Comentário de linha
                if (c == '/' &&
                    i + 1 < code.Length &&
                    code[i + 1] == '/')
                {
                    int start = i;

                    i += 2;

                    // The scan stops before '\n', so the newline stays in the output and the next
                    // line starts normally.
                    while (i < code.Length && code[i] != '\n')
                        i++;

                    AddProtectedPart(code.Substring(start, i - start), protectedParts, sb);
                    continue;
                }

                // Comentário de bloco
                if (c == '/' &&
                    i + 1 < code.Length &&
                    code[i + 1] == '*')
                {
                    int start = i;

                    i += 2;

                    while (i + 1 < code.Length &&
                           !(code[i] == '*' && code[i + 1] == '/'))
                        i++;

                    if (i + 1 < code.Length)
                        i += 2;
                    else
                        i = code.Length;

                    AddProtectedPart(code.Substring(start, i - start), protectedParts, sb);
                    continue;
                }

                // Strings normais, verbatim e interpoladas
                if (TryReadStringLiteral(code, ref i, out string literal))
                {
                    AddProtectedPart(literal, protectedParts, sb);
                    continue;
                }

                // Char
                if (c == '\'')
                {
                    int start = i;

                    i++;

                    while (i < code.Length)
                    {
                        // A backslash skips the next character, so the literal for an escaped
                        // quote ends only at its last quote. A char literal with no closing quote
                        // runs to the end of the text.
                        if (code[i] == '\\' && i + 1 < code.Length)
                        {
                            i += 2;
                            continue;
                        }

                        if (code[i] == '\'')
                        {
                            i++;
                            break;
                        }

                        i++;
                    }

                    AddProtectedPart(code.Substring(start, i - start), protectedParts, sb);
                    continue;
                }

                // A '@' or '$' with no quote after it ends up here as an ordinary character,
                // because TryReadStringLiteral returns false without moving the index.
                sb.Append(c);
                i++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads a string that may have a run of '@' and '$' before its opening quote. On failure
        /// the index is left as it was. On success it points just past the literal, which includes
        /// the prefixes and both quotes. A '@' anywhere in the prefix selects verbatim rules, where
        /// "" is an escaped quote. Example: @"a""b" is read whole, seven characters. A string with
        /// no closing quote runs to the end of the text.
        /// </summary>
        static bool TryReadStringLiteral(string code, ref int index, out string literal)
        {
            literal = null;

            int start = index;
            int i = index;

            bool verbatim = false;
            bool interpolated = false;

            // Prefixos possíveis:
            // "texto"
            // @"texto"
            // $"texto"
            // $@"texto"
            // @$"texto"
            while (i < code.Length && (code[i] == '@' || code[i] == '$'))
            {
                interpolated = true;

                if (code[i] == '@')
                    verbatim = true;

                i++;
            }

            if (i >= code.Length || code[i] != '"')
                return false;

            // Sem prefixo, aspas iniciais inválidas não são string
            if (!interpolated && code[i] != '"')
                return false;

            i++; // pula aspas inicial

            if (verbatim)
            {
                while (i < code.Length)
                {
                    // Em verbatim string, aspas duplas escapadas são ""
                    if (code[i] == '"')
                    {
                        if (i + 1 < code.Length && code[i + 1] == '"')
                        {
                            i += 2;
                            continue;
                        }

                        i++;
                        break;
                    }

                    i++;
                }
            }
            else
            {
                // Braces inside an interpolated string stay inside the protected literal, so the
                // structural pass never counts them as blocks.
                while (i < code.Length)
                {
                    if (code[i] == '\\' && i + 1 < code.Length)
                    {
                        i += 2;
                        continue;
                    }

                    if (code[i] == '"')
                    {
                        i++;
                        break;
                    }

                    i++;
                }
            }

            literal = code.Substring(start, i - start);
            index = i;
            return true;
        }

        static void AddProtectedPart(
            string value,
            List<string> protectedParts,
            StringBuilder output)
        {
            // Only parts that start with '//' get the line-comment prefix. Block comments and
            // literals use the plain prefix and stay inline.
            string prefix = value.StartsWith("//", StringComparison.Ordinal)
                ? LineCommentPrefix
                : ProtectedPrefix;

            // A line comment's token stands as its own word, even right after an identifier, so
            // the structural pass sees it and breaks the line after it.
            if (prefix == LineCommentPrefix)
                output.Append(' ');

            // The index is the list count before the add, so placeholders are numbered 0, 1, 2 in
            // source order and match their slot in protectedParts. A placeholder holds only
            // letters, digits and underscores after its leading '_', so Tokenize reads it as one
            // word.
            string token = prefix + protectedParts.Count + "__";
            protectedParts.Add(value);
            output.Append(token);
        }

        // --------------------------------------------------
        // Formatação estrutural
        // --------------------------------------------------

        enum DeclarationKind
        {
            None,
            Using,
            Event,
            Field,
            Method,
            Type
        }

        /// <summary>
        /// Rewrites the token stream as indented lines. indentLevel goes up at each '{' and down at
        /// each '}', never below zero. Statements under a case label get one extra level through
        /// AppendCurrentIndent. NewLine never writes two newlines in a row, so this pass produces
        /// no blank lines at all.
        /// </summary>
        static string FormatStructuralCode(string code, FormatterOptions options)
        {
            var tokens = Tokenize(code);

            var sb = new StringBuilder(code.Length * 2);

            int indentLevel = 0;

            // Profundidade de parênteses abertos — usado para detectar quando
            // um ';' pertence ao cabeçalho de um laço (for(...; ...; ...)).
            int parenDepth = 0;

            // Bloco for inline: entrou num '(' após a palavra 'for'. O ';' não
            // dispara nova linha quando parenDepth já está >= inlineForParenDepth.
            int inlineForParenDepth = -1;

            bool atLineStart = true;

            // Bloco de controle de fluxo: a próxima '{' fica na mesma linha
            // do keyword de fluxo.
            bool pendingControlFlowBrace = false;

            Token prev = default;
            bool hasPrev = false;

            bool inCaseBlock = false;

            // Used for ordinary lines. Braces call AppendIndent with indentLevel directly, so they
            // sit at the block's level without the case offset.
            void AppendCurrentIndent()
                => AppendIndent(sb, indentLevel + (inCaseBlock ? 1 : 0), options.IndentChar);

            // Detecta "case X:" e "default:" para indent interno e quebra de
            // linha obrigatória após os ':'. Pendência separada porque o ':'
            // pode ser tokenizado em outra iteração.
            bool pendingCaseColon = false;

            for (int tokenIndex = 0; tokenIndex < tokens.Count; tokenIndex++)
            {
                Token tok = tokens[tokenIndex];
                string text = tok.Text;

                // ---------------------------------------------------
                // Word / Número
                // ---------------------------------------------------
                if (tok.IsWord || tok.IsNumber)
                {
                    // Rastreia case/default para indent interno e quebra de ':'.
                    if (text == "case" || text == "default")
                    {
                        // inCaseBlock is cleared before the label is indented, which puts the
                        // label back at the switch body's level. For example, in a switch body at
                        // level 2 the label gets 2 indent characters and its statements get 3.
                        inCaseBlock = false;
                        pendingCaseColon = true;
                    }

                    // Two atoms in a row, or an atom after ')' or ']', need a space between them.
                    // After other symbols, the spacing has already been written or is meant to be
                    // tight.
                    if (atLineStart)
                        AppendCurrentIndent();
                    else if (NeedsSpaceBeforeAtom(prev))
                        sb.Append(' ');

                    sb.Append(text);

                    // Comentário de linha (placeholder): força quebra de linha
                    // depois do token para que o conteúdo dele ocupe uma
                    // linha inteira.
                    if (IsLineCommentPlaceholder(text))
                    {
                        NewLine(sb);
                        atLineStart = true;
                        pendingControlFlowBrace = false;
                        hasPrev = false;
                        continue;
                    }

                    // The mark makes the next '{' stay on this line. It is dropped by a
                    // line-ending ';', a case label's ':', a line comment, or the '{' itself, so
                    // it lasts across the condition's parentheses. Because both words are listed,
                    // `else if (x) {` also keeps its brace.
                    if (IsControlFlowKeyword(text))
                        pendingControlFlowBrace = true;

                    prev = tok;
                    hasPrev = true;
                    atLineStart = false;
                    continue;
                }

                // ---------------------------------------------------
                // Symbols
                // ---------------------------------------------------
                if (text == "(")
                {
                    if (atLineStart)
                        AppendCurrentIndent();
                    else if (NeedsSpaceBeforeOpenParen(prev))
                        sb.Append(' ');

                    sb.Append('(');

                    // The depth is recorded after the increment. Parentheses nested inside the
                    // header raise parenDepth above it, and the header's ';' still stays inline.
                    // Example: `for (int i = 0; i < n; i++)` keeps both ';' on one line, each
                    // followed by a space.
                    parenDepth++;
                    if (hasPrev && prev.IsWord && prev.Text == "for")
                        inlineForParenDepth = parenDepth;

                    prev = tok;
                    hasPrev = true;
                    atLineStart = false;
                    continue;
                }

                if (text == ")")
                {
                    sb.Append(')');

                    // Clamped at zero so an unmatched ')' cannot make the depth negative. Once the
                    // depth drops below the recorded for depth, the header is closed and ';'
                    // breaks lines again.
                    parenDepth = System.Math.Max(0, parenDepth - 1);
                    if (inlineForParenDepth > 0 && parenDepth < inlineForParenDepth)
                        inlineForParenDepth = -1;

                    prev = tok;
                    hasPrev = true;
                    atLineStart = false;
                    continue;
                }

                if (text == ",")
                {
                    // The comma writes its own trailing space. NeedsSpaceBeforeAtom adds none
                    // after a symbol, so `a,b` becomes `a, b`.
                    sb.Append(", ");
                    prev = tok;
                    hasPrev = true;
                    atLineStart = false;
                    continue;
                }

                if (text == ".")
                {
                    // No space goes on either side, and a word after '.' adds none because '.' is
                    // a symbol, so `a . b` becomes `a.b`.
                    sb.Append('.');

                    prev = tok;
                    hasPrev = true;
                    atLineStart = false;
                    continue;
                }

                if (text == ":")
                {
                    sb.Append(':');

                    // Only the ':' of a case or default label closes the case line; a ternary, a
                    // base list or a named argument stays on its line.
                    if (!pendingCaseColon)
                    {
                        prev = tok;
                        hasPrev = true;
                        atLineStart = false;
                        continue;
                    }

                    // The label ends its line. Later statements get one extra indent until the
                    // next case or default, a `break;`, or any '}'.
                    NewLine(sb);

                    inCaseBlock = true;

                    pendingCaseColon = false;

                    atLineStart = true;
                    pendingControlFlowBrace = false;
                    hasPrev = false;
                    continue;
                }

                if (text == ";")
                {
                    sb.Append(';');

                    // Palavras de pausa dentro de switch/case fecham o bloco
                    // de indent interno para que a próxima linha volte ao
                    // indent base do switch.
                    if (prev.IsWord && prev.Text == "break")
                        inCaseBlock = false;

                    // Dentro do cabeçalho de um for inline, o ';' não dispara
                    // quebra de linha — separa só com um espaço.
                    if (inlineForParenDepth > 0 && parenDepth >= inlineForParenDepth)
                    {
                        // The next atom adds no space after a ';' symbol, so this space is the
                        // only thing that separates the header parts.
                        sb.Append(' ');
                        atLineStart = false;
                    }
                    else
                    {
                        NewLine(sb);
                        atLineStart = true;
                        pendingControlFlowBrace = false;
                    }

                    prev = tok;
                    hasPrev = true;
                    continue;
                }

                // Any brace that is not a control-flow brace, such as one after a method or class
                // header, first ends the current line and stands alone at the current level. In
                // both cases the block's contents start on a new line one level deeper.
                if (text == "{")
                {
                    if (pendingControlFlowBrace)
                    {
                        // '{' na mesma linha do keyword de fluxo.
                        if (!atLineStart && !EndsWithSpace(sb))
                            sb.Append(' ');

                        sb.Append('{');
                        NewLine(sb);
                    }
                    else
                    {
                        if (!atLineStart)
                            NewLine(sb);

                        AppendIndent(sb, indentLevel, options.IndentChar);
                        sb.Append('{');
                        NewLine(sb);
                    }

                    indentLevel++;

                    atLineStart = true;
                    pendingControlFlowBrace = false;
                    continue;
                }

                if (text == "}")
                {
                    // Bloco FECHADO: limpa estado de case para o próximo
                    // bloco começar limpo (sem indent interno herdado).
                    inCaseBlock = false;
                    pendingCaseColon = false;

                    if (!atLineStart)
                        NewLine(sb);

                    // Without the clamp, an extra '}' would push the counter negative, and a later
                    // '{' would indent its contents at zero.
                    indentLevel = System.Math.Max(
                        0,
                        indentLevel - 1);

                    AppendIndent(
                        sb,
                        indentLevel,
                        options.IndentChar);

                    sb.Append('}');

                    // A closing brace always ends its line, so a following `else`, `catch` or
                    // `while` starts on the next line.
                    NewLine(sb);

                    atLineStart = true;
                    continue;
                }

                if (text == "[")
                {
                    if (atLineStart)
                        AppendCurrentIndent();
                    else if (NeedsSpaceBeforeBracket(prev))
                        sb.Append(' ');

                    sb.Append('[');

                    prev = tok;
                    hasPrev = true;
                    atLineStart = false;
                    continue;
                }

                if (text == "]")
                {
                    sb.Append(']');

                    prev = tok;
                    hasPrev = true;
                    atLineStart = false;
                    continue;
                }

                // ---------------------------------------------------
                // Operadores
                // ---------------------------------------------------
                if (IsSpacingOperator(text))
                {
                    // Writes one space on each side. A space already written, for example by ", ",
                    // is not doubled. The trailing space is why the next atom skips its own, since
                    // the operator token is a symbol. Example: `a==b` becomes `a == b`.
                    if (atLineStart)
                        AppendCurrentIndent();

                    if (!EndsWithSpace(sb))
                        sb.Append(' ');

                    sb.Append(text);
                    sb.Append(' ');

                    prev = tok;
                    hasPrev = true;
                    atLineStart = false;
                    continue;
                }

                // Demais símbolos (!, ?, ++, --, ?., ::)
                if (atLineStart)
                    AppendCurrentIndent();

                // Symbols not handled above are written with no spaces, so `!x`, `i++` and `a?.b`
                // stay tight, and the next atom adds no space after them either.
                sb.Append(text);

                prev = tok;
                hasPrev = true;
                atLineStart = false;
                continue;
            }

            return sb.ToString();
        }

        // Palavras que abrem blocos de controle de fluxo onde a '{'
        // fica na mesma linha do keyword.
        static bool IsControlFlowKeyword(string text)
        {
            switch (text)
            {
                case "if":
                case "else":
                case "for":
                case "try":
                case "while":
                case "catch":
                case "foreach":
                case "switch":
                    return true;
            }

            return false;
        }

        static bool NeedsSpaceBeforeAtom(Token previous)
        {
            if (previous.IsWord || previous.IsNumber)
                return true;

            if (previous.IsSymbol)
            {
                string t = previous.Text;
                if (t == ")" || t == "]")
                    return true;
            }

            return false;
        }

        // `if (cond)`, `for (...)`: espaço entre o keyword e o '(' seguinte.
        // Outras chamadas (`foo(x)`) ficam coladas.
        static bool NeedsSpaceBeforeOpenParen(Token previous)
        {
            if (!previous.IsWord)
                return false;

            switch (previous.Text)
            {
                case "if":
                case "for":
                case "new":
                case "while":
                case "catch":
                case "using":
                case "throw":
                case "switch":
                case "return":
                case "foreach":
                    return true;
            }

            return false;
        }

        // Espaço entre um identificador/valor e o '[' seguinte.
        static bool NeedsSpaceBeforeBracket(Token previous)
        {
            if (previous.IsWord || previous.IsNumber)
                return true;

            if (previous.IsSymbol)
            {
                string t = previous.Text;
                if (t == ")" || t == "]")
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The two-character cases match ReadTwoCharOperator except ++, --, ?. and ::. Those fall
        /// through to the tight branch of FormatStructuralCode.
        /// </summary>
        static bool IsSpacingOperator(string op)
        {
            // Dois caractéres — combinações comuns que sempre pedem espaço em volta.
            switch (op)
            {
                case "==":
                case "=>":
                case "!=":
                case "<=":
                case ">=":
                case "&&":
                case "||":
                case "+=":
                case "-=":
                case "*=":
                case "/=":
                case "%=":
                case "??":
                    return true;
            }

            // Operadores de um caractére que indicam expressão binária.
            switch (op)
            {
                case "%":
                case "&":
                case "*":
                case "+":
                case "-":
                case "/":
                case "<":
                case "=":
                case ">":
                case "^":
                case "|":
                    return true;
            }

            return false;
        }

        static void AppendIndent(StringBuilder sb, int indentLevel, char indentChar)
        {
            if (indentLevel <= 0)
                return;

            sb.Append(indentChar, indentLevel);
        }

        /// <summary>
        /// Trailing spaces and tabs are trimmed first, so an operator space or an indent left at
        /// the end of a line is removed, and an indent-only line collapses. A '\n' is added only if
        /// the text does not already end with one, which is why back-to-back breaks from ';', '}'
        /// and comments never form blank lines. On an empty builder it still writes one '\n', which
        /// the next pass skips as blank.
        /// </summary>
        static void NewLine(StringBuilder sb)
        {
            TrimTrailingSpaces(sb);

            if (sb.Length == 0 || sb[sb.Length - 1] != '\n')
                sb.Append('\n');
        }

        static bool EndsWithSpace(StringBuilder sb)
        {
            return sb.Length > 0 && sb[sb.Length - 1] == ' ';
        }

        static void TrimTrailingSpaces(StringBuilder sb)
        {
            while (sb.Length > 0)
            {
                char c = sb[sb.Length - 1];
                if (c != ' ' && c != '\t')
                    break;

                sb.Length--;
            }
        }

        // --------------------------------------------------
        // Espaçamento entre declarações
        // --------------------------------------------------

        static string ApplyDeclarationSpacing(string code, FormatterOptions options)
        {
            // Works line by line on the structural output. It drops every blank line and adds
            // blank lines back only before classified declarations, never more than two at a time.
            var lines = code.Replace("\r", "").Split('\n');
            var sb = new StringBuilder(code.Length + 64);

            DeclarationKind previousKind = DeclarationKind.None;
            bool first = true;
            bool wasUsing = false;
            bool wasEvent = false;
            bool hadMethod = false;
            int localDepth = 0;
            // True when the previous emitted line was a '{' so the next non-blank line skips insertion and no spurious blank line appears at the start of a block.
            bool lastWasOpenBrace = false;

            for (int i = 0; i < lines.Length; i++)
            {
                // Trailing whitespace is removed, and whitespace-only lines are skipped, so no
                // earlier blank line survives.
                string line = lines[i].TrimEnd();

                if (string.IsNullOrWhiteSpace(line))
                    continue;

                string trimmed = line.TrimStart();

                // A control-flow '{' ends its keyword's line, any other stands alone; both open.
                bool isOpenBrace = trimmed.EndsWith("{", StringComparison.Ordinal);
                bool isCloseBrace = trimmed.StartsWith("}", StringComparison.Ordinal);

                // localDepth counts lines that end in '{' minus lines that start with '}'. Depth 0
                // is the file's top level and depth 1 is inside one brace block; lines any deeper
                // are never classified.
                DeclarationKind kind = localDepth <= 1 ? ClassifyDeclaration(trimmed) : DeclarationKind.None;
                int insertBlankLines = 0;

                // With default options: after `using A;`, a field line gets 1 blank line. The
                // first method after it gets 2, because that count is assigned rather than maxed
                // and so replaces the using rule's 1. Every later method gets exactly 1. A field
                // after an event group gets BlankLinesAfterEventGroup. The very first declaration
                // gets none.
                if (!lastWasOpenBrace && kind != DeclarationKind.None)
                {
                    if (wasUsing && kind != DeclarationKind.Using && options.BlankLineAfterUsing)
                        insertBlankLines = Math.Max(insertBlankLines, 1);

                    if (kind == DeclarationKind.Method)
                    {
                        if (!hadMethod)
                        {
                            if (!first)
                                insertBlankLines = options.BlankLinesBeforeMethods;

                            hadMethod = true;
                        }
                        else
                        {
                            insertBlankLines = 1;
                        }
                    }
                    else
                    {
                        if (wasEvent && kind != DeclarationKind.Event)
                            insertBlankLines = Math.Max(insertBlankLines, options.BlankLinesAfterEventGroup);
                        else if (!first && previousKind != kind && kind != DeclarationKind.Using)
                            insertBlankLines = Math.Max(insertBlankLines, 1);
                    }
                }

                AppendBlankLines(sb, insertBlankLines);

                if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
                    sb.Append('\n');

                sb.Append(line);
                sb.Append('\n');

                // Set after every line, classified or not, so only the line right after a brace
                // line is exempt from blank lines.
                lastWasOpenBrace = isOpenBrace;

                if (isOpenBrace)
                {
                    localDepth++;
                }
                else if (isCloseBrace)
                {
                    localDepth = Math.Max(0, localDepth - 1);
                }

                // The state advances only on classified lines. Braces and statements leave the
                // previous kind, the using flag and the event flag as they were.
                if (kind != DeclarationKind.None)
                {
                    previousKind = kind;

                    first = false;
                    wasUsing = kind == DeclarationKind.Using;
                    wasEvent = kind == DeclarationKind.Event;
                }
            }

            // TrimEnd removes the '\n' written after the last line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Decides by the first word, then by parentheses and a trailing ';'. Control-flow and jump
        /// keywords are checked first, so `if (x) {` is not taken for a method header. A line with
        /// '(' and ')' that does not end in ';' is a method, e.g. `void Update()`. A line ending in
        /// ';' with no '(' is a field, e.g. `int count = 0;`. A call such as `Run();` matches
        /// neither and returns None. A leading modifier hides a type keyword, so `public class A`
        /// is not Type.
        /// </summary>
        static DeclarationKind ClassifyDeclaration(string line)
        {
            if (string.IsNullOrEmpty(line))
                return DeclarationKind.None;

            if (line.StartsWith("//", StringComparison.Ordinal))
                return DeclarationKind.None;

            if (line.StartsWith("/*", StringComparison.Ordinal) ||
                line.StartsWith("*", StringComparison.Ordinal) ||
                line.StartsWith("*/", StringComparison.Ordinal))
                return DeclarationKind.None;

            string firstWord = GetFirstWord(line);

            switch (firstWord)
            {
                case "using":
                    return DeclarationKind.Using;

                case "class":
                case "struct":
                case "enum":
                case "interface":
                case "namespace":
                    return DeclarationKind.Type;

                case "if":
                case "for":
                case "foreach":
                case "while":
                case "switch":
                case "return":
                case "continue":
                case "break":
                case "try":
                case "catch":
                case "finally":
                case "else":
                case "do":
                case "throw":
                    return DeclarationKind.None;
            }

            if (StartsWithKeyword(line, "event"))
                return DeclarationKind.Event;

            if (line.Contains("(") &&
                line.Contains(")") &&
                !line.EndsWith(";", StringComparison.Ordinal))
            {
                return DeclarationKind.Method;
            }

            if (line.EndsWith(";", StringComparison.Ordinal) &&
                !line.Contains("("))
            {
                return DeclarationKind.Field;
            }

            return DeclarationKind.None;
        }

        /// <summary>
        /// The keyword must be the whole first word: it ends the line or is followed by whitespace,
        /// '(', ':' or '{'. So `events = 1;` is not an event line.
        /// </summary>
        static bool StartsWithKeyword(string line, string keyword)
        {
            if (!line.StartsWith(keyword, StringComparison.Ordinal))
                return false;

            if (line.Length == keyword.Length)
                return true;

            char next = line[keyword.Length];

            return
                char.IsWhiteSpace(next) ||
                next == '(' ||
                next == ':' ||
                next == '{';
        }

        /// <summary>
        /// Returns the leading run of identifier characters after any whitespace. It returns an
        /// empty string when the line starts with a symbol such as '{' or '}', which then matches
        /// no keyword case.
        /// </summary>
        static string GetFirstWord(string line)
        {
            int start = 0;

            while (start < line.Length && char.IsWhiteSpace(line[start]))
                start++;

            int end = start;

            while (end < line.Length && IsIdentifierChar(line[end]))
                end++;

            if (end <= start)
                return string.Empty;

            return line.Substring(start, end - start);
        }

        static void AppendBlankLines(StringBuilder sb, int count)
        {
            if (count <= 0)
                return;

            // Requests above 2 are capped, so BlankLinesBeforeMethods = 5 still gives two blank
            // lines.
            if (count > 2)
                count = 2;

            if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
                sb.Append('\n');

            // count linhas em branco = count+1 newlines.
            for (int i = 0; i < count; i++)
                sb.Append('\n');
        }
        // --------------------------------------------------
        // Utilitários
        // --------------------------------------------------

        static string EscapeForUnityRichText(string code)
        {
            // '&' is replaced first, because doing it later would turn the '&' of the new &lt; and
            // &gt; into &amp;. Example: `a<b && c` becomes `a&lt;b &amp;&amp; c`.
            return code
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }

        // --------------------------------------------------
        // Tokenizer
        // --------------------------------------------------

        struct Token
        {
            /// <summary>
            /// Tokenize sets exactly one of the three flags on each token. A default Token, which
            /// is what prev holds before the first token, has no flag set and a null Text.
            /// </summary>
            public string Text;
            public bool IsWord;
            public bool IsNumber;
            public bool IsSymbol;
        }

        /// <summary>
        /// Splits text into words, numbers and symbols and skips all whitespace, newlines included,
        /// so the input's layout is lost here. A word may start with a letter, '_', '@', '#' or '$'
        /// but continues only with letters, digits and '_', so `a$b` becomes two words. Listed
        /// two-character operators are tried before single characters, so `==` is one token and
        /// `=&lt;` is two.
        /// </summary>
        static List<Token> Tokenize(string code)
        {
            var tokens = new List<Token>();

            int i = 0;

            while (i < code.Length)
            {
                char c = code[i];

                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                // Word (identificador/keyword)
                if (IsWordStart(c))
                {
                    int start = i;
                    i++;

                    while (i < code.Length && IsWordPart(code[i]))
                        i++;

                    tokens.Add(new Token
                    {
                        Text = code.Substring(start, i - start),
                        IsWord = true
                    });

                    continue;
                }

                // Número
                if (char.IsDigit(c))
                {
                    // Digits, dots and word characters, so suffixes such as 'f' and hexadecimal
                    // digits stay in the number.
                    int start = i;
                    i++;

                    // Trailing member access like "1.ToString" is absorbed into the number too.
                    while (i < code.Length && (IsWordPart(code[i]) || code[i] == '.'))
                        i++;

                    tokens.Add(new Token
                    {
                        Text = code.Substring(start, i - start),
                        IsNumber = true
                    });

                    continue;
                }

                // Operadores de dois caractéres
                string twoChar = ReadTwoCharOperator(code, i);
                if (twoChar != null)
                {
                    tokens.Add(new Token { Text = twoChar, IsSymbol = true });
                    i += 2;
                    continue;
                }

                // Símbolos de um caractére
                tokens.Add(new Token { Text = c.ToString(), IsSymbol = true });
                i++;
            }

            return tokens;
        }

        static bool IsWordStart(char c)
        {
            return char.IsLetter(c) || c == '_' || c == '@' || c == '#' || c == '$';
        }

        static bool IsWordPart(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }

        /// <summary>
        /// Unlike IsWordPart, this accepts '@', '#' and '$' in any position; GetFirstWord uses it.
        /// </summary>
        static bool IsIdentifierChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';
        }

        static string ReadTwoCharOperator(string code, int index)
        {
            if (index + 1 >= code.Length)
                return null;

            string op = code.Substring(index, 2);

            switch (op)
            {
                case "==":
                case "=>":
                case "!=":
                case "<=":
                case ">=":
                case "&&":
                case "||":
                case "++":
                case "+=":
                case "--":
                case "-=":
                case "::":
                case "*=":
                case "/=":
                case "%=":
                case "??":
                case "?.":
                    return op;
            }

            return null;
        }
    }
}
