/*
 * Turns script source text into a tree of namespaces, classes, enums, methods, events and
 * properties, plus a list of located errors. ParseAndGenerateClasses blanks out comments and hands
 * the text to DivideByBrackets, which splits it into nested Blocks at each brace pair.
 * ConvertBlocksToAssembly then walks each block's lines, turns every line into keyword spans and
 * runs the Check* recognisers in a fixed order until one claims the line. Whatever namespace or
 * assembly item a line declares becomes the container for that line's nested blocks. One error
 * list and one namespace tree are shared by the whole recursion; every position is an index into
 * the comment-blanked text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Mivalix.Assemblies;
using Mivalix.Runtime;
using Namespace = Mivalix.Assemblies.Namespace;
using Class = Mivalix.Assemblies.Class;
using Property = Mivalix.Assemblies.Property;
using Event = Mivalix.Assemblies.Event;
using EnumItem = Mivalix.Assemblies.EnumItem;
using Using = Mivalix.Assemblies.Using;
using AssemblyKind = Mivalix.Assemblies.AssemblyKind;

namespace Mivalix.CodeEditor
{
    /// <summary>
    /// Holds only static members and keeps no state between calls, so each parse starts from
    /// scratch and returns everything it builds.
    /// </summary>
    public class CodeParser
    {
        /// <summary>
        /// Accepts the same characters that \s matches in .NET regular expressions: the ASCII
        /// control whitespace, NEL (\x85), and every char in the Unicode space, line or paragraph
        /// separator categories. Keyword splitting and blank trimming therefore agree with the
        /// whitespace seen by the regex patterns.
        /// </summary>
        private static bool IsRegexWhitespace(char c)
        {
            if (c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f' || c == '\v' || c == '\x85')
            {
                return true;
            }

            // The only ASCII char in those Unicode categories is the plain space, which the test
            // above has already accepted, so every other char below 128 can skip the category
            // lookup.
            if (c < 128)
            {
                return false;
            }

            // Non-ASCII chars are judged by category, so a no-break space (U+00A0, a space
            // separator) counts as blank here.
            System.Globalization.UnicodeCategory category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            return category == System.Globalization.UnicodeCategory.SpaceSeparator ||
                   category == System.Globalization.UnicodeCategory.LineSeparator ||
                   category == System.Globalization.UnicodeCategory.ParagraphSeparator;
        }

        /// <summary>
        /// Scans the half-open range [start, end) forwards and returns the absolute index of the
        /// first non-blank char. It returns -1 when the range is empty or holds only whitespace.
        /// </summary>
        public static int FirstNonBlank(string code, int start, int end)
        {
            for (int i = start; i < end; i++)
            {
                if (!IsRegexWhitespace(code[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Walks back from end while the previous char is blank and returns where the trailing
        /// whitespace begins. For "ab  " with start 0 and end 4 the result is 2. When there is no
        /// trailing whitespace the result equals end, and when the whole range is blank it equals
        /// start.
        /// </summary>
        public static int TrailingBlankStart(string code, int start, int end)
        {
            int index = end;
            while (index > start && IsRegexWhitespace(code[index - 1]))
            {
                index--;
            }

            return index;
        }

        private enum Context
        { Namespace, Class, Method }

        /// <summary>
        /// Finds the next token in [pos, end) as a start index and a length. A token is either a
        /// quoted run that includes both quote chars or a run of non-blank chars that stops at
        /// whitespace or a quote. For ab"c" the first call gives start 0, length 2, and a call from
        /// 2 gives the 3-char quoted run.
        /// </summary>
        private static bool NextKeyword(string code, int pos, int end, out int keywordStart, out int keywordLength)
        {
            for (int i = pos; i < end; i++)
            {
                char c = code[i];
                // The closing quote must be the same char as the opening one, so a single quote
                // inside a double-quoted run does not end it. Escaped quotes are not recognised.
                if (c == '"' || c == '\'')
                {
                    // If no closing quote exists before end, this inner search fails and the outer
                    // loop moves on to the char after the quote. The text after an unmatched quote
                    // is then split as ordinary words.
                    for (int j = i + 1; j < end; j++)
                    {
                        if (code[j] == c)
                        {
                            keywordStart = i;
                            keywordLength = (j - i) + 1;
                            return true;
                        }
                    }
                }
                else if (!IsRegexWhitespace(c))
                {
                    // This branch is reached only with a non-blank, non-quote char at i, so j
                    // advances at least once. Every token returned therefore has a length of at
                    // least 1.
                    int j = i;
                    while (j < end && !IsRegexWhitespace(code[j]) && code[j] != '"' && code[j] != '\'')
                    {
                        j++;
                    }
                    keywordStart = i;
                    keywordLength = j - i;
                    return true;
                }
            }
            // A range that holds only whitespace yields -1 and length 0 and returns false.
            keywordStart = -1;
            keywordLength = 0;
            return false;
        }

        /// <summary>
        /// Returns true at the first char in [start, end) that is not an ASCII letter, digit or
        /// underscore and is not also allowed by the flag. With allowDots true a dot is also
        /// accepted. With allowDots false a line feed is also accepted and a dot counts as illegal.
        /// An empty range returns false.
        /// </summary>
        public static bool ContainsIllegalCharacter(string code, int start, int end, bool allowDots)
        {
            for (int i = start; i < end; i++)
            {
                char c = code[i];
                if ((c < 'a' || c > 'z') &&
                    (c < 'A' || c > 'Z') &&
                    (c < '0' || c > '9') &&
                    c != '_' &&
                    (!allowDots && c != '\n' || allowDots && c != '.'))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs a regex over one slice of the text and returns Match.Empty, whose Success is false,
        /// when the slice is empty, starts below 0 or runs past the end. Callers can therefore test
        /// Success without checking the bounds themselves.
        /// </summary>
        private static Match MatchRange(Regex regex, string code, int start, int length)
        {
            if (start < 0 || length <= 0 || start + length > code.Length)
            {
                return Match.Empty;
            }

            // The match runs on a substring, so its Index is relative to start. Callers add
            // line.start to turn it back into a position in the whole text.
            return regex.Match(code.Substring(start, length));
        }

        public static AssemblyInfo GenerateClassAssemblyFromCode(string code)
        {
            DisplayMethodInfo(typeof(int).GetMethods());
            return null;
        }

        /// <summary>
        /// Builds one text line per method in the form "Name (Type name, Type name)" and logs it.
        /// For int.Parse(string s) the line reads "Parse (String s)".
        /// </summary>
        public static void DisplayMethodInfo(System.Reflection.MethodInfo[] methodInfos)
        {
            for (int i = 0; i < methodInfos.Length; i++)
            {
                System.Reflection.MethodInfo methodInfo = methodInfos[i];
                System.Reflection.ParameterInfo[] parameters = methodInfo.GetParameters();
                string signature = methodInfo.Name + " (";
                for (int j = 0; j < parameters.Length; j++)
                {
                    if (j > 0)
                        signature += ", ";
                    // A by-reference parameter type has a Name ending in "&", such as "Int32&".
                    // Stripping it makes an out or ref int print as "Int32".
                    signature += parameters[j].ParameterType.Name.Replace("&", "") + " " + parameters[j].Name;
                }
                signature += ")";
                Console.Log(signature);
            }
        }

        /// <summary>
        /// Entry point of the parser. It returns the namespace tree rooted at "Global", the Root
        /// assembly item holding the declared types, and every error found. A null code string is
        /// parsed as empty text, so the result is a bare Global namespace and Root with no errors
        /// from the text.
        /// </summary>
        public static (Namespace, AssemblyItem, List<Error>) ParseAndGenerateClasses(Script script, string code)
        {
             if(code == null)
                code = "";
            
            // Each comment found here is removed by the loop below before any brace or keyword
            // scanning, so braces, quotes and keywords inside comments cannot affect the block
            // structure.
            MatchCollection codeComments = Regexes.regexComments.Matches(code);
            if (codeComments.Count > 0)
            {
                StringBuilder newCode = new StringBuilder();
                // previousEnd marks the first char after the last comment copied so far; the text
                // between it and the next comment is copied unchanged.
                int previousEnd = 0;
                for (int i = 0; i < codeComments.Count; i++)
                {
                    Match match = codeComments[i];
                    int start = match.Index;
                    int end = match.Index + match.Length;
                    newCode.Append(code.Substring(previousEnd, start - previousEnd));
                    // Each comment is replaced by spaces, its line breaks kept, so every later
                    // index, row and column still points at the same place in the original text.
                    newCode.Append(Regex.Replace(match.Value, @"[^\n]", " "));

                    previousEnd = end;
                }
                // Copies the text after the last comment. If a comment ends the text, the copied
                // length is zero.
                newCode.Append(code.Substring(previousEnd, code.Length - previousEnd));
                code = newCode.ToString();
            }

            (Block blocks, int unclosedbraces) = DivideByBrackets(code, -1, code.Length, 0, 0);

            // DivideByBrackets was called with startPos -1 so that its root block starts at index
            // 0. Its second result, the final brace balance, is not needed here because missing
            // braces have already been stored as block errors.
            return ConvertBlocksToAssembly(script, code, blocks);
        }

        /// <summary>
        /// Builds a tree of Blocks by recursion on braces. The text up to each '{' is parsed as
        /// lines of this block, and the braced part becomes a sub-block from a recursive call.
        /// startPos is the index of the '{' that opened this block, or -1 for the root. brackets is
        /// the running count of open braces, and deep is the nesting level. Tracing "a{b}c": the
        /// root finds '{' at 1, the child finds '}' at 3 and returns with brackets 0, and the root
        /// resumes at 4 and ends at 5 with no error.
        /// </summary>
        private static (Block, int) DivideByBrackets(string code, int startPos, int endPos, int brackets, int deep)
        {
            Block block = new Block();
            // The content begins right after the opening brace, or at 0 for the root. open keeps
            // this first content index for the whole block, while start moves forward after each
            // sub-block.
            block.start = startPos + 1;
            block.open = block.start;

            int braceOpen;
            int braceClose;
            Block subBlock;

            while (startPos < endPos)
            {
                //Get Next BraceOpen + BraceClose
                braceOpen = -1;
                braceClose = -1;
                // Each pass looks for the nearest '{' or '}' after startPos that is not inside a
                // quoted run, and stops at whichever comes first.
                int i = startPos + 1;

                while (i < endPos)
                {
                    char c = code[i];
                    if (c == '\'' || c == '"')
                    {
                        // The matching quote is searched only up to endPos, and scanning resumes
                        // just past it, so braces inside string or char literals are ignored.
                        int searchEnd = code.IndexOf(c, i + 1, endPos - (i + 1));
                        // An unmatched quote ends the search with neither brace found, so the
                        // block is treated as running to endPos.
                        if (searchEnd == -1)
                        //There isn't a closing quote so search is finished
                        {
                            break;
                        }
                        i = searchEnd + 1;
                        continue;
                    }
                    else if (c == '{')
                    {
                        braceOpen = i;
                        break;
                    }
                    else if (c == '}')
                    {
                        braceClose = i;
                        break;
                    }
                    i++;
                }

                /*
                   Brace Open IS BEFORE Brace Close OR Brace Close DOESN'T EXIST
                   Sub Brace Found IN brace SEARCH
                */
                if (braceOpen > -1 && (braceOpen < braceClose || braceClose == -1))
                {
                    // An opening brace came first. The text before it is parsed as lines of this
                    // block before the recursive call creates the child, so those lines can later
                    // own the child block.
                    block.end = braceOpen;
                    block.ParseBlockLines(code, deep);
                    // The count is passed into the recursive call and taken back from its result,
                    // so every level shares one running balance of open braces.
                    brackets++;

                    (Block, int) subResult = DivideByBrackets(code, braceOpen, endPos, brackets, deep + 1);
                    subBlock = subResult.Item1;
                    brackets = subResult.Item2;
                    if (subBlock != null)
                    {
                        // The child's end is the index of its closing brace, or endPos if it never
                        // closed. The parent resumes scanning after that position, and a child
                        // that ran to endPos makes the outer loop stop.
                        startPos = subBlock.end;
                        block.AddSub(subBlock);
                        block.start = startPos + 1;
                    }
                    continue;
                }

                /*
                    Brace Close Found
                */
                if (braceClose > -1)
                {
                    // A closing brace ends this block. close records the brace index so a
                    // declaration can later take its body range from the child block's open and
                    // close.
                    brackets--;
                    block.end = braceClose;
                    block.close = block.end;

                    // A negative count means a '}' had no matching '{'. The error is stored and
                    // the block still ends here, so at the root the text after that brace is not
                    // scanned further.
                    if (brackets < 0)
                    {
                        block.AddError(Errors.mismatchingCloseBracket, block.end);
                    }
                    block.ParseBlockLines(code, deep);
                    break;
                }

                /*
                    No Brace
                */
                block.end = endPos;
                // With no brace left, the block runs to endPos; this is the normal way the root
                // block and an unclosed child end.
                block.close = block.end;
                block.ParseBlockLines(code, deep);
                break;
            }

            // Only the root checks for braces left open. A positive balance means some child ran
            // to the end of the text; the error is placed on the last char, endPos - 1.
            if (deep == 0)
            {
                if (brackets > 0)
                {
                    block.end = endPos;
                    block.close = block.end;
                    block.AddError(Errors.missingCloseBracket, block.end - 1);
                }
            }

            return (block, brackets);
        }

        /// <summary>
        /// Walks one block's lines and turns each into an assembly item, then recurses into each
        /// line's nested blocks. The optional arguments are null only on the first call, which
        /// creates the Root item, the "Global" namespace and the error list. Recursive calls pass
        /// in the container a line declared, and they share the same error list.
        /// </summary>
        private static (Namespace, AssemblyItem, List<Error>) ConvertBlocksToAssembly(Script script, string code, Block block, AssemblyItem assembly = null, List<Error> errors = null, Namespace namespaces = null)
        {
            if (assembly == null)
            {
                assembly = new Root();
            }
            if (namespaces == null)
            {
                namespaces = new Namespace(null, "Global");
            }
            if (errors == null)
            {
                errors = new List<Error>();
            }

            if (block.lines != null)
            {
                // These two values start as this block's own containers and are not reset between
                // lines. A declaration on one line changes them, and every later line's nested
                // blocks in the same block are converted under the most recently declared item.
                Namespace subNamespace = namespaces;
                AssemblyItem subAssembly = assembly;

                for (int i = 0; i < block.lines.Count; i++)
                {
                    Line line = block.lines[i];
                    List<Keyword> keywords = SplitLineIntoKeywords(code, line);

                    // The recognisers run in order and && stops at the first one that returns
                    // true, so each line is claimed by at most one of them. CheckCommands comes
                    // before CheckMethod so that a line it matches is never taken for a method.
                    // CheckEvent comes before CheckProperty because CheckIfProperty accepts every
                    // line without a nested block. A line with no keywords skips all of them.
                    if (
                        keywords.Count > 0 &&
                        CheckNamespace(script, code, line, keywords, ref subNamespace, ref subAssembly, assembly, namespaces, errors) == false &&
                        CheckUsing(script, code, line, keywords, ref subNamespace, ref subAssembly, assembly, namespaces, errors) == false &&
                        CheckClass(script, code, line, keywords, ref subNamespace, ref subAssembly, assembly, namespaces, errors) == false &&
                        CheckEnum(script, code, line, keywords, ref subNamespace, ref subAssembly, assembly, namespaces, errors) == false &&
                        CheckCommands(script, code, line, keywords, ref subNamespace, ref subAssembly, assembly, namespaces, errors) == false &&
                        CheckMethod(script, code, line, keywords, ref subNamespace, ref subAssembly, assembly, namespaces, errors) == false &&
                        CheckEvent(script, code, line, keywords, ref subNamespace, ref subAssembly, assembly, namespaces, errors) == false &&
                        CheckProperty(script, code, line, keywords, ref subNamespace, ref subAssembly, assembly, namespaces, errors) == false
                        )
                    {
                        // Reached only when no recogniser claimed the line. CheckEnumItem acts
                        // only inside an enum, so the enum body lines that reach it become enum
                        // items and any other line is left unrecorded here.
                        CheckEnumItem(script, code, line, keywords, ref subNamespace, ref subAssembly, assembly, namespaces, errors);
                    }

                    if (line.blocks != null)
                    {
                        for (int j = 0; j < line.blocks.Count; j++)
                        {
                            // Nested blocks are converted even when the line itself produced an
                            // error. They go under whatever subAssembly and subNamespace hold
                            // after this line, which for a failed declaration is the previous
                            // container.
                            ConvertBlocksToAssembly(script, code, line.blocks[j], subAssembly, errors, subNamespace);
                        }
                    }
                }

                // Brace errors stored by DivideByBrackets are converted after the lines, using the
                // container this block was called with, so their order in the list follows the
                // line errors of the same block.
                for (int i = 0; i < block.errors.Count; i++)
                {
                    RawError error = block.errors[i];
                    AddError(script, error.message, code, error.position, assembly, errors);
                }
            }

            return (namespaces, assembly, errors);
        }

        /// <summary>
        /// Returns the position of the first keyword whose span of code equals the given text
        /// exactly, or -1. A match anywhere on the line counts, which lets the callers report
        /// modifiers or stray words found before the keyword.
        /// </summary>
        private static int GetKeywordIndex(string code, List<Keyword> keywords, string keyword)
        {
            for (int i = 0; i < keywords.Count; i++)
            {
                if (code.CompareNoMem(keywords[i].start, keywords[i].end, keyword))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Turns an absolute index in the text into a column and row and stores an Error at that
        /// single position. The start and end given to StackInfo are both set to the index.
        /// </summary>
        private static void AddError(Script script, string message, string code, int index, AssemblyItem assembly, List<Error> errors)
        {
            (int column, int row) = code.GetColumnAndRow(index);

            errors.Add(new Error(message, new StackInfo(script, message, row, column, index, index, assembly, false)));
        }

        /// <summary>
        /// Compares the keyword's span of code against every entry of Keywords.reservedKeywords and
        /// returns true on the first match.
        /// </summary>
        private static bool CheckIfReservedKeyword(string code, Keyword keyword)
        {
            for (int i = 0; i < Keywords.reservedKeywords.Length; i++)
            {
                if (code.CompareNoMem(keyword.start, keyword.end, Keywords.reservedKeywords[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test for a ready-made string, using exact equality through Array.IndexOf.
        /// </summary>
        private static bool CheckIfReservedKeyword(string keyword)
        {
            return System.Array.IndexOf(Keywords.reservedKeywords, keyword) > -1;
        }

        /// <summary>
        /// A line counts as a function header only when it owns at least one nested block and
        /// regexParentheses matches somewhere in its text. CheckCommands and CheckMethod both use
        /// this test.
        /// </summary>
        private static bool CheckIfFunction(string code, Line line)
        {
            if (line.blocks == null)
            { return false; }
            return MatchRange(Regexes.regexParentheses, code, line.start, line.end - line.start).Success;
        }

        /// <summary>
        /// An event line must have no nested block, start with the exact five chars "event" at
        /// line.start, and match regexParentheses.
        /// </summary>
        private static bool CheckIfEvent(string code, Line line)
        {
            if (line.blocks != null)
            { return false; }
            if (code.CompareNoMem(line.start, line.start + 5, "event") == false)
            { return false; }
            return MatchRange(Regexes.regexParentheses, code, line.start, line.end - line.start).Success;
        }

        /// <summary>
        /// Any line without a nested block passes. CheckProperty adds the further conditions on
        /// keyword count and container kind.
        /// </summary>
        private static bool CheckIfProperty(string code, Line line)
        {
            if (line.blocks != null)
            { return false; }
            return true;
        }

        /// <summary>
        /// Splits a dotted name at each '.' and tests every segment against the reserved list. For
        /// "System.class" the segments "System" and "class" are checked, and the result is true if
        /// either is reserved.
        /// </summary>
        private static bool CheckDottedNameIfReservedKeyword(string code, Keyword keyword)
        {
            int dotStart = keyword.start;
            while (dotStart < keyword.end)
            {
                // The search is limited to the keyword's own span, and a missing dot makes the
                // rest of the keyword the last segment.
                int dotEnd = code.IndexOf('.', dotStart, keyword.end - dotStart);
                if (dotEnd == -1) { dotEnd = keyword.end; }
                for (int i = 0; i < Keywords.reservedKeywords.Length; i++)
                {
                    if (code.CompareNoMem(dotStart, dotEnd, Keywords.reservedKeywords[i]))
                    {
                        return true;
                    }
                }
                // Moving past the dot starts the next segment. Once a segment ends at keyword.end,
                // dotStart goes beyond it and the loop stops.
                dotStart = dotEnd + 1;
            }
            return false;
        }

        /// <summary>
        /// Splits the line's range of code into keyword spans using NextKeyword. For "public class
        /// Foo" the result has three spans, and quoted runs come back as single spans.
        /// </summary>
        private static List<Keyword> SplitLineIntoKeywords(string code, Line line)
        {
            List<Keyword> keywords = new List<Keyword>();
            int start = line.start;

            // A line with a negative or out-of-range start, or with no chars, gives an empty list,
            // which makes ConvertBlocksToAssembly skip every recogniser for that line.
            if (start >= 0 && start < code.Length && line.end - start > 0)
                do
                {
                    if (!NextKeyword(code, start, line.end, out int keywordStart, out int keywordLength))
                    {
                        break;
                    }

                    Keyword keyword;
                    keyword.start = keywordStart;
                    keyword.end = keywordStart + keywordLength;

                    keywords.Add(keyword);
                    // The next search starts right after the token just found, so tokens never
                    // overlap and the loop ends once the line's end is reached.
                    start = keywordStart + keywordLength;
                }
                while (line.end - start > 0);

            return keywords;
        }

        /// <summary>
        /// Accepts a keyword as an identifier only if its first char is neither a digit nor a dot
        /// and the whole span passes ContainsIllegalCharacter under the same allowDots flag. "2abc"
        /// and ".a" fail, and "a.b" passes only with allowDots true. keyword.start is always a
        /// valid index because SplitLineIntoKeywords never returns an empty span.
        /// </summary>
        private static bool HasNoIllegalCharacters(string code, Keyword keyword, bool allowDots = false)
        {
            char c = code[keyword.start];
            if ((c >= '0' && c <= '9') || c == '.')
            {
                return false;
            }

            if (allowDots && ContainsIllegalCharacter(code, keyword.start, keyword.end, true))
            {
                return false;
            }
            if (!allowDots && ContainsIllegalCharacter(code, keyword.start, keyword.end, false))
            {
                return false;
            }

            return true;
        }

        // Conversion Functions

        #region Namespace & Using

        private static bool CheckNamespace(Script script, string code, Line line, List<Keyword> keywords, ref Namespace subNamespace, ref AssemblyItem subAssembly, AssemblyItem assembly, Namespace namespaces, List<Error> errors)
        {

            // A namespace line must read "namespace Name" with nothing before or after and must
            // own a braced body. Each failed condition records one error in this order and returns
            // false, so the later recognisers still run on the same line. On success a child of
            // the current namespace is added and made the container for the body.
            int index = GetKeywordIndex(code, keywords, "namespace");
            if (index > -1)
            {
                // Any keyword before "namespace" is reported at the first keyword's position.
                if (index > 0)
                {
                    AddError(script, Errors.keywordCannotTakePrefix, code, keywords[0].start, assembly, errors);
                }
                else
                if (index == keywords.Count - 1)
                {
                    AddError(script, Errors.identifierExpected, code, keywords[index].end, assembly, errors);
                }
                else
                if (index < keywords.Count - 2)
                {
                    // More than one keyword after "namespace", as in "namespace A B", is reported
                    // at the end of "A".
                    AddError(script, Errors.openBracketRequired, code, keywords[index + 1].end, assembly, errors);
                }
                else
                if (line.blocks == null)
                {
                    AddError(script, Errors.openBracketRequired, code, keywords[index + 1].end, assembly, errors);
                }
                else
                if (assembly.kind != AssemblyKind.Root)
                {
                    // subAssembly is not changed by a namespace, so the body's lines are still
                    // converted with the Root item. This lets namespaces nest and lets classes in
                    // a namespace see a Root container.
                    AddError(script, Errors.cannotPutNamespaceInsideOfAClass, code, keywords[0].start, assembly, errors);
                }
                else
                if (CheckDottedNameIfReservedKeyword(code, keywords[index + 1]))
                {
                    AddError(script, Errors.reservedKeyword, code, keywords[index + 1].start, assembly, errors);
                }
                else
                if (HasNoIllegalCharacters(code, keywords[index + 1], true) == false)
                {
                    AddError(script, Errors.invalidIdentifier, code, keywords[index + 1].start, assembly, errors);
                }
                else
                {
                    // The dotted name is kept whole: "A.B" becomes one namespace named "A.B", not
                    // two nested ones.
                    string namespaceName = code.Substring(keywords[index + 1].start, keywords[index + 1].end - keywords[index + 1].start);

                    subNamespace = new Namespace(namespaces, namespaceName);
                    namespaces.AddNamespace(subNamespace);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A using line must read "using Name" and must not own a braced body. It is accepted only
        /// directly under Root, with a name that has no reserved segment and no illegal chars. The
        /// Using item keeps the name's position and is attached to the current namespace.
        /// </summary>
        private static bool CheckUsing(Script script, string code, Line line, List<Keyword> keywords, ref Namespace subNamespace, ref AssemblyItem subAssembly, AssemblyItem assembly, Namespace namespaces, List<Error> errors)
        {
            int index = GetKeywordIndex(code, keywords, "using");
            if (index > -1)
            {
                if (index > 0)
                {
                    AddError(script, Errors.keywordCannotTakePrefix, code, keywords[0].start, assembly, errors);
                }
                else
                if (index == keywords.Count - 1)
                {
                    AddError(script, Errors.identifierExpected, code, keywords[index].end, assembly, errors);
                }
                else
                if (index < keywords.Count - 2)
                {
                    // An extra keyword after the name, as in "using A B", is reported as a missing
                    // semicolon at the end of "A".
                    AddError(script, Errors.semicolonExpected, code, keywords[index + 1].end, assembly, errors);
                }
                else
                if (line.blocks != null)
                {
                    AddError(script, Errors.semicolonExpected, code, keywords[index + 1].end, assembly, errors);
                }
                else
                if (assembly.kind != AssemblyKind.Root)
                {
                    AddError(script, Errors.cannotPutUsingInsideOfAClass, code, keywords[0].start, assembly, errors);
                }
                else
                if (CheckDottedNameIfReservedKeyword(code, keywords[index + 1]))
                {
                    AddError(script, Errors.reservedKeyword, code, keywords[index + 1].start, assembly, errors);
                }
                else
                if (HasNoIllegalCharacters(code, keywords[index + 1], true) == false)
                {
                    AddError(script, Errors.invalidIdentifier, code, keywords[index + 1].start, assembly, errors);
                }
                else
                {
                    string usingText = code.Substring(keywords[index + 1].start, keywords[index + 1].end - keywords[index + 1].start);
                    Using usingItem = new Using(usingText);

                    usingItem.start = keywords[index + 1].start;
                    usingItem.end = keywords[index + 1].end;

                    // subNamespace is the current namespace for this block, or a namespace
                    // declared on an earlier line of it, so a using that follows a namespace line
                    // is attached to that namespace.
                    subNamespace.AddUsing(usingItem);
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region Class

        /// <summary>
        /// Builds a Class from a "modifiers class Name {" line. Unlike namespace and using, any
        /// keywords before "class" are read as modifiers. A class may sit under Root or inside
        /// another class but not inside a function. The new Class becomes the container for its
        /// braced body.
        /// </summary>
        private static bool CheckClass(Script script, string code, Line line, List<Keyword> keywords, ref Namespace subNamespace, ref AssemblyItem subAssembly, AssemblyItem assembly, Namespace namespaces, List<Error> errors)
        {
            int index = GetKeywordIndex(code, keywords, "class");
            if (index > -1)
            {
                if (index == keywords.Count - 1)
                {
                    AddError(script, Errors.identifierExpected, code, keywords[index].end, assembly, errors);
                }
                else
                if (index < keywords.Count - 2)
                {
                    AddError(script, Errors.openBracketRequired, code, keywords[index + 1].end, assembly, errors);
                }
                else
                if (line.blocks == null)
                {
                    AddError(script, Errors.openBracketRequired, code, keywords[index + 1].end, assembly, errors);
                }
                else
                if (assembly.kind == AssemblyKind.Function)
                {
                    AddError(script, Errors.functionsCannotContainClass, code, keywords[0].start, assembly, errors);
                }
                else
                if (CheckIfReservedKeyword(code, keywords[index + 1]))
                {
                    AddError(script, Errors.reservedKeyword, code, keywords[index + 1].start, assembly, errors);
                }
                else
                {
                    AssemblyInstancing instancing = AssemblyInstancing.Instance;
                    AssemblyProtection protection = AssemblyProtection.Private;
                    bool staticDone = false;
                    bool protectionDone = false;

                    // Modifiers default to Private and Instance. For "public static class Foo"
                    // this loop gives Public and Static.
                    for (int i = 0; i < index; i++)
                    {
                        Keyword keyword = keywords[i];

                        if (code.CompareNoMem(keyword.start, keyword.end, "private"))
                        {
                            if (protectionDone)
                            {
                                // A second protection keyword is reported and skipped, so the
                                // first one on the line is kept. For "public private class A" the
                                // class stays Public.
                                AddError(script, Errors.duplicateProtectionModifier, code, keywords[i].start, assembly, errors);
                                continue;
                            }

                            protection = AssemblyProtection.Private;
                            protectionDone = true;
                        }
                        else
                        if (code.CompareNoMem(keyword.start, keyword.end, "public"))
                        {
                            if (protectionDone)
                            {
                                AddError(script, Errors.duplicateProtectionModifier, code, keywords[i].start, assembly, errors);
                                continue;
                            }

                            protection = AssemblyProtection.Public;
                            protectionDone = true;
                        }
                        else
                        if (code.CompareNoMem(keyword.start, keyword.end, "protected"))
                        {
                            if (protectionDone)
                            {
                                AddError(script, Errors.duplicateProtectionModifier, code, keywords[i].start, assembly, errors);
                                continue;
                            }

                            protection = AssemblyProtection.Protected;
                            protectionDone = true;
                        }
                        else
                        if (code.CompareNoMem(keyword.start, keyword.end, "static"))
                        {
                            if (staticDone)
                            {
                                AddError(script, string.Format(Errors.duplicateModifier, code.Substring(keywords[i].start, keywords[i].end - keywords[i].start)), code, keywords[i].start, assembly, errors);
                                continue;
                            }

                            instancing = AssemblyInstancing.Static;
                            staticDone = true;
                        }
                        else
                        {
                            // An unknown modifier is reported, but the loop continues and the
                            // class is still created if the name is valid.
                            AddError(script, Errors.unknownModifier, code, keywords[i].start, assembly, errors);
                        }
                    }

                    // The class name may not contain dots. An invalid name returns false after any
                    // modifier errors have already been recorded.
                    if (HasNoIllegalCharacters(code, keywords[index + 1]) == false)
                    {
                        AddError(script, Errors.invalidIdentifier, code, keywords[index + 1].start, assembly, errors);
                    }
                    else
                    {
                        string className = code.Substring(keywords[index + 1].start, keywords[index + 1].end - keywords[index + 1].start);

                        Class classItem = new Class(script, className, protection, instancing, null, namespaces, assembly);

                        classItem.home = line.start;
                        classItem.start = keywords[index + 1].start;
                        // begin and end come from the first nested block of the line: its first
                        // content index and its closing brace, or the text end if it never closed.
                        classItem.begin = line.blocks[0].open;
                        classItem.end = line.blocks[0].close;

                        // Setting subAssembly makes the class body's lines, converted in the
                        // recursive call, see this class as their container.
                        subAssembly = classItem;

                        assembly.assemblies.Add(classItem);

                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

        #region Enum

        /// <summary>
        /// Follows the same checks and modifier rules as CheckClass but builds an Enum, and reports
        /// its own error when placed inside a function.
        /// </summary>
        private static bool CheckEnum(Script script, string code, Line line, List<Keyword> keywords, ref Namespace subNamespace, ref AssemblyItem subAssembly, AssemblyItem assembly, Namespace namespaces, List<Error> errors)
        {
            int index = GetKeywordIndex(code, keywords, "enum");
            if (index > -1)
            {
                if (index == keywords.Count - 1)
                {
                    AddError(script, Errors.identifierExpected, code, keywords[index].end, assembly, errors);
                }
                else
                if (index < keywords.Count - 2)
                {
                    AddError(script, Errors.openBracketRequired, code, keywords[index + 1].end, assembly, errors);
                }
                else
                if (line.blocks == null)
                {
                    AddError(script, Errors.openBracketRequired, code, keywords[index + 1].end, assembly, errors);
                }
                else
                if (assembly.kind == AssemblyKind.Function)
                {
                    AddError(script, Errors.functionsCannotContainEnum, code, keywords[0].start, assembly, errors);
                }
                else
                if (CheckIfReservedKeyword(code, keywords[index + 1]))
                {
                    AddError(script, Errors.reservedKeyword, code, keywords[index + 1].start, assembly, errors);
                }
                else
                {
                    AssemblyInstancing instancing = AssemblyInstancing.Instance;
                    AssemblyProtection protection = AssemblyProtection.Private;
                    bool staticDone = false;
                    bool protectionDone = false;

                    for (int i = 0; i < index; i++)
                    {
                        Keyword keyword = keywords[i];

                        if (code.CompareNoMem(keyword.start, keyword.end, "private"))
                        {
                            if (protectionDone)
                            {
                                AddError(script, Errors.duplicateProtectionModifier, code, keywords[i].start, assembly, errors);
                                continue;
                            }

                            protection = AssemblyProtection.Private;
                            protectionDone = true;
                        }
                        else
                        if (code.CompareNoMem(keyword.start, keyword.end, "public"))
                        {
                            if (protectionDone)
                            {
                                AddError(script, Errors.duplicateProtectionModifier, code, keywords[i].start, assembly, errors);
                                continue;
                            }

                            protection = AssemblyProtection.Public;
                            protectionDone = true;
                        }
                        else
                        if (code.CompareNoMem(keyword.start, keyword.end, "protected"))
                        {
                            if (protectionDone)
                            {
                                AddError(script, Errors.duplicateProtectionModifier, code, keywords[i].start, assembly, errors);
                                continue;
                            }

                            protection = AssemblyProtection.Protected;
                            protectionDone = true;
                        }
                        else
                        if (code.CompareNoMem(keyword.start, keyword.end, "static"))
                        {
                            if (staticDone)
                            {
                                AddError(script, string.Format(Errors.duplicateModifier, code.Substring(keywords[i].start, keywords[i].end - keywords[i].start)), code, keywords[i].start, assembly, errors);
                                continue;
                            }

                            instancing = AssemblyInstancing.Static;
                            staticDone = true;
                        }
                        else
                        {
                            AddError(script, Errors.unknownModifier, code, keywords[i].start, assembly, errors);
                        }
                    }

                    if (HasNoIllegalCharacters(code, keywords[index + 1]) == false)
                    {
                        AddError(script, Errors.invalidIdentifier, code, keywords[index + 1].start, assembly, errors);
                    }
                    else
                    {
                        string enumName = code.Substring(keywords[index + 1].start, keywords[index + 1].end - keywords[index + 1].start);

                        Mivalix.Assemblies.Enum enumItem = new Mivalix.Assemblies.Enum(script, enumName, protection, instancing, namespaces, assembly);

                        enumItem.home = line.start;
                        enumItem.start = keywords[index + 1].start;
                        enumItem.begin = line.blocks[0].open;
                        enumItem.end = line.blocks[0].close;

                        // With the Enum as container, the body's lines fall through every
                        // recogniser except CheckEnumItem.
                        subAssembly = enumItem;

                        assembly.assemblies.Add(enumItem);

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Inside an enum, every regexEnum match on the line that has an "item" group becomes an
        /// EnumItem attached to the enum. Outside an enum it does nothing and returns false.
        /// </summary>
        private static bool CheckEnumItem(Script script, string code, Line line, List<Keyword> keywords, ref Namespace subNamespace, ref AssemblyItem subAssembly, AssemblyItem assembly, Namespace namespaces, List<Error> errors)
        {
            if (assembly.kind == AssemblyKind.Enum)
            {
                string text = code.Substring(line.start, line.end - line.start);

                MatchCollection enumItems = Regexes.regexEnum.Matches(text);

                for (int i = 0; i < enumItems.Count; i++)
                {
                    Match itemEntry = enumItems[i];

                    if (itemEntry.Groups["item"].Success)
                    {
                        Group item = itemEntry.Groups["item"];

                        EnumItem enumItem = new EnumItem(item.Value, assembly);
                        enumItem.home = line.start;
                        // Group indices are relative to the line text, so line.start is added to
                        // get absolute positions.
                        enumItem.start = line.start + item.Index;
                        enumItem.end = line.start + item.Index + item.Length;

                        assembly.assemblies.Add(enumItem);
                    }
                }

                // A line inside an enum returns true even when no item matched.
                return true;
            }

            return false;
        }

        #endregion

        #region Method && Properties

        /// <summary>
        /// Handles a line that owns a block and contains parentheses. Such a line is always claimed
        /// here, whether it becomes a Function or only produces an error. Text that
        /// regexMethodIllegal matches is reported first. A method must sit directly in a Class, and
        /// a second method with the same name and parameter types is reported instead of being
        /// added.
        /// </summary>
        private static bool CheckMethod(Script script, string code, Line line, List<Keyword> keywords, ref Namespace subNamespace, ref AssemblyItem subAssembly, AssemblyItem assembly, Namespace namespaces, List<Error> errors)
        {
            if (CheckIfFunction(code, line))
            {
                // Check for Illegal Characters

                Match illegalMatch = MatchRange(Regexes.regexMethodIllegal, code, line.start, line.end - line.start);
                // The error points at the first illegal match. Returning true keeps the later
                // recognisers from claiming the line, and its body is still converted under the
                // current container.
                if (illegalMatch.Success)
                {
                    AddError(script, Errors.invalidCharacter, code, (line.start + illegalMatch.Index), assembly, errors);
                    return true;
                }

                // Methods
                if (assembly.kind != AssemblyKind.Class)
                {
                    CheckIfFunction(code, line);
                    // Methods outside a class, including those at Root or inside another function,
                    // are reported at the line start and not built.
                    AddError(script, Errors.invalidMethodContainer, code, line.start, assembly, errors);
                    return true;
                }

                string text = code.Substring(line.start, line.end - line.start);
                MatchCollection methodMatch = Regexes.regexMethod.Matches(text);

                AssemblyInstancing instancing = AssemblyInstancing.Instance;
                AssemblyProtection protection = AssemblyProtection.Private;

                string methodType = null;
                string methodName = null;
                int methodIndex = line.start;

                List<Parameter> methodParameters = new List<Parameter>();

                // Every match may fill a different subset of the named groups. Later values for
                // protection, type and name overwrite earlier ones, while each "param" group adds
                // one parameter.
                for (int i = 0; i < methodMatch.Count; i++)
                {
                    Match item = methodMatch[i];
                    if (item.Groups["protection"].Success)
                    {
                        Group match = item.Groups["protection"];
                        if (match.Value.CompareNoMem(0, match.Length, "public"))
                        {
                            protection = AssemblyProtection.Public;
                        }
                        else
                        if (match.Value.CompareNoMem(0, match.Length, "private"))
                        {
                            protection = AssemblyProtection.Private;
                        }
                        else
                        if (match.Value.CompareNoMem(0, match.Length, "protected"))
                        {
                            protection = AssemblyProtection.Protected;
                        }
                    }

                    if (item.Groups["instance"].Success)
                    {
                        Group match = item.Groups["instance"];
                        if (match.Value.CompareNoMem(0, match.Length, "static"))
                        {
                            instancing = AssemblyInstancing.Static;
                        }
                    }

                    if (item.Groups["type"].Success)
                    {
                        methodType = item.Groups["type"].Value.Trim();
                    }

                    if (item.Groups["name"].Success)
                    {
                        // methodIndex starts at line.start, so after a single name match it holds
                        // the absolute position of the method name used for errors and for the
                        // Function start.
                        methodIndex += item.Groups["name"].Index;
                        methodName = item.Groups["name"].Value.Trim();
                    }

                    if (item.Groups["param"].Success)
                    {
                        // Runs of whitespace are collapsed before splitting, so "int   count"
                        // becomes type "int" and name "count". The stored position is line.start,
                        // plus the group offset, plus len("int"), plus 1, which points just past
                        // the first space.
                        string[] parameterSplit = Regex.Replace(item.Groups["param"].Value, @"\s+", " ").Split(' ');
                        string paramName = parameterSplit[1];

                        if (methodParameters.Find(p => p.name == paramName) != null)
                        {
                            AddError(script, string.Format(Errors.duplicateParameter, paramName), code, line.start + item.Groups["param"].Index + parameterSplit[0].Length + 1, assembly, errors);
                            continue;
                        }

                        // The parameter's end is the end of the whole param group in the text.
                        Parameter parameter = new Parameter(parameterSplit[0], paramName, line.start + item.Groups["param"].Index + parameterSplit[0].Length + 1, line.start + item.Groups["param"].Index + item.Groups["param"].Length);
                        methodParameters.Add(parameter);
                    }
                }

                Function functionItem = new Function(methodName, methodType, protection, instancing, assembly, methodParameters);
                functionItem.home = line.start;
                functionItem.start = methodIndex;
                functionItem.begin = line.blocks[0].open;
                functionItem.end = line.blocks[0].close;

                Class classParent = (Class)assembly;
                bool alreadyExists = false;
                // The kind was checked as Class above. Overloads are allowed: only a Function with
                // the same name, the same parameter count and the same type at every position
                // counts as already defined.
                foreach (AssemblyItem i in classParent.assemblies)
                {
                    if (i is Function f && f.name == methodName)
                    {
                        int paramsCount = f.parameters?.Count ?? 0;
                        if (paramsCount == methodParameters.Count)
                        {
                            bool sameParams = true;
                            for (int p = 0; p < methodParameters.Count; p++)
                            {
                                if (f.parameters[p].type != methodParameters[p].type)
                                {
                                    sameParams = false;
                                    break;
                                }
                            }
                            if (sameParams)
                            {
                                alreadyExists = true;
                                break;
                            }
                        }
                    }
                }

                if (alreadyExists)
                {
                    // A duplicate is reported at the name's position and not added, but
                    // subAssembly still becomes this Function so its body is converted under it.
                    AddError(script, $"Method name is already defined : {methodName}", code, methodIndex, assembly, errors);
                }
                else
                {
                    classParent.assemblies.Add(functionItem);
                }

                // Making the Function the container lets class and enum declarations in its body
                // be reported by CheckClass and CheckEnum.
                subAssembly = functionItem;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds an Event from a one-line declaration with parentheses and no body, using the same
        /// illegal-char check and the same group reading as CheckMethod with regexEvent. Unlike
        /// methods, events are not checked for duplicates, and subAssembly is left unchanged.
        /// </summary>
        private static bool CheckEvent(Script script, string code, Line line, List<Keyword> keywords, ref Namespace subNamespace, ref AssemblyItem subAssembly, AssemblyItem assembly, Namespace namespaces, List<Error> errors)
        {
            if (CheckIfEvent(code, line))
            {
                // Check for Illegal Characters

                Match illegalMatch = MatchRange(Regexes.regexMethodIllegal, code, line.start, line.end - line.start);
                if (illegalMatch.Success)
                {
                    AddError(script, Errors.invalidCharacter, code, (line.start + illegalMatch.Index), assembly, errors);
                    return true;
                }

                // Events
                if (assembly.kind != AssemblyKind.Class)
                {
                    // Events are accepted only directly inside a class.
                    AddError(script, Errors.invalidEventContainer, code, line.start, assembly, errors);
                    return true;
                }

                string text = code.Substring(line.start, line.end - line.start);
                MatchCollection eventMatch = Regexes.regexEvent.Matches(text);

                AssemblyInstancing instancing = AssemblyInstancing.Instance;
                AssemblyProtection protection = AssemblyProtection.Private;

                string eventType = null;
                string eventName = null;
                int eventIndex = line.start;

                List<Parameter> eventParameters = new List<Parameter>();

                for (int i = 0; i < eventMatch.Count; i++)
                {
                    Match item = eventMatch[i];
                    if (item.Groups["protection"].Success)
                    {
                        Group match = item.Groups["protection"];
                        if (match.Value.CompareNoMem(0, match.Length, "public"))
                        {
                            protection = AssemblyProtection.Public;
                        }
                        else
                        if (match.Value.CompareNoMem(0, match.Length, "private"))
                        {
                            protection = AssemblyProtection.Private;
                        }
                        else
                        if (match.Value.CompareNoMem(0, match.Length, "protected"))
                        {
                            protection = AssemblyProtection.Protected;
                        }
                    }

                    if (item.Groups["instance"].Success)
                    {
                        Group match = item.Groups["instance"];
                        if (match.Value.CompareNoMem(0, match.Length, "static"))
                        {
                            instancing = AssemblyInstancing.Static;
                        }
                    }

                    if (item.Groups["type"].Success)
                    {
                        eventType = item.Groups["type"].Value.Trim();
                    }

                    if (item.Groups["name"].Success)
                    {
                        eventIndex += item.Groups["name"].Index;
                        eventName = item.Groups["name"].Value.Trim();
                    }

                    if (item.Groups["param"].Success)
                    {
                        string[] parameterSplit = Regex.Replace(item.Groups["param"].Value, @"\s+", " ").Split(' ');
                        string paramName = parameterSplit[1];

                        if (eventParameters.Find(p => p.name == paramName) != null)
                        {
                            AddError(script, string.Format(Errors.duplicateParameter, paramName), code, line.start + item.Groups["param"].Index + parameterSplit[0].Length + 1, assembly, errors);
                            continue;
                        }

                        Parameter parameter = new Parameter(parameterSplit[0], paramName, line.start + item.Groups["param"].Index + parameterSplit[0].Length + 1, line.start + item.Groups["param"].Index + item.Groups["param"].Length);
                        eventParameters.Add(parameter);
                    }
                }

                Event eventItem = new Event(eventName, eventType, protection, instancing, assembly, eventParameters);
                eventItem.home = line.start;
                eventItem.start = eventIndex;
                // Without a body, the event's span runs from its name to the end of its line.
                eventItem.end = line.end;
                ((Class)assembly).assemblies.Add(eventItem);

                return true;
            }

            return false;
        }

        /// <summary>
        /// A line without a body, holding at least two keywords and sitting directly in a class, is
        /// read with regexProperty. This includes an optional "value" group for an initial value.
        /// Protection, static and type follow the same last-match-wins rule as methods.
        /// </summary>
        private static bool CheckProperty(Script script, string code, Line line, List<Keyword> keywords, ref Namespace subNamespace, ref AssemblyItem subAssembly, AssemblyItem assembly, Namespace namespaces, List<Error> errors)
        {
            if (keywords.Count >= 2 && assembly.kind == AssemblyKind.Class && CheckIfProperty(code, line))
            {
                string text = code.Substring(line.start, line.end - line.start);
                MatchCollection propertyMatch = Regexes.regexProperty.Matches(text);

                AssemblyInstancing instancing = AssemblyInstancing.Instance;
                AssemblyProtection protection = AssemblyProtection.Private;

                string propertyType = null;
                string propertyName = null;
                string propertyValue = null;
                int propertyIndex = line.start;
                for (int i = 0; i < propertyMatch.Count; i++)
                {
                    Match item = propertyMatch[i];
                    if (item.Groups["protection"].Success)
                    {
                        Group match = item.Groups["protection"];
                        if (match.Value.CompareNoMem(0, match.Length, "public"))
                        {
                            protection = AssemblyProtection.Public;
                        }
                        else
                        if (match.Value.CompareNoMem(0, match.Length, "private"))
                        {
                            protection = AssemblyProtection.Private;
                        }
                        else
                        if (match.Value.CompareNoMem(0, match.Length, "protected"))
                        {
                            protection = AssemblyProtection.Protected;
                        }
                    }

                    if (item.Groups["instance"].Success)
                    {
                        Group match = item.Groups["instance"];
                        if (match.Value.CompareNoMem(0, match.Length, "static"))
                        {
                            instancing = AssemblyInstancing.Static;
                        }
                    }

                    if (item.Groups["type"].Success)
                    {
                        propertyType = item.Groups["type"].Value.Trim();
                    }

                    if (item.Groups["name"].Success)
                    {
                        propertyIndex += item.Groups["name"].Index;
                        propertyName = item.Groups["name"].Value.Trim();
                    }

                    // The value text is kept trimmed and passed to the Property, and it stays null
                    // when the line has no value group.
                    if (item.Groups["value"].Success)
                    {
                        propertyValue = item.Groups["value"].Value.Trim();
                    }
                }

                // If no name was captured, the error is recorded and false is returned.
                // CheckEnumItem then runs but does nothing, because the container is a Class.
                if (propertyName == null)
                {
                    AddError(script, Errors.unknownIdentifier, code, line.start, assembly, errors);
                    return false;
                }

                Property propertyItem = new Property(propertyName, propertyType, protection, instancing, assembly, propertyValue);
                propertyItem.home = line.start;
                propertyItem.start = propertyIndex;
                // Like events, the property's span runs from its name to the end of its line.
                propertyItem.end = line.end;
                ((Class)assembly).assemblies.Add(propertyItem);

                return true;
            }
            return false;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Claims a line that owns a block and contains parentheses when regexCommands matches its
        /// text. No item is created and no error is recorded, so the line's nested blocks are
        /// converted under the current container.
        /// </summary>
        private static bool CheckCommands(Script script, string code, Line line, List<Keyword> keywords, ref Namespace subNamespace, ref AssemblyItem subAssembly, AssemblyItem assembly, Namespace namespaces, List<Error> errors)
        {
            if (CheckIfFunction(code, line))
            {
                Match commandMatch = MatchRange(Regexes.regexCommands, code, line.start, line.end - line.start);
                if (commandMatch.Success)
                {
                    // Returning true stops the recogniser chain here, which keeps CheckMethod from
                    // treating this line as a method declaration.
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
