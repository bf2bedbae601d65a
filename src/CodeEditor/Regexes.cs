/*
 * Precompiled regular expressions for recognizing script constructs in editor text. They cover
 * method and event headers with their protection, static modifier, type, name and parameters;
 * control-flow commands; comments, strings and rich-text tags; enum items; variable definitions
 * and assignments; and the tokens for completion context.
 */
using System.Text.RegularExpressions;
using UnityEngine;

namespace Mivalix.CodeEditor
{
    public class Regexes
    {
        /// <summary>
        /// There are two alternatives. The first is a method header up to its '(', with optional
        /// protection and static, a type that may carry one &lt;...&gt; argument, and a name that
        /// may start with a digit, @, # or $. The second is a type-and-name pair followed by ',' or
        /// ')', which matches each parameter on its own.
        /// </summary>
        public static readonly Regex regexMethod = new(@"\b(?:(?<protection>private|public|protected)\b\s+)?\b(?:(?<instance>static)\b\s+)?(?<type>\w+(?:<[^>]+>)?)\s+(?<name>[0-9@#$]\w*|\w+)\s*\(|(?<param>\w+\s+\w+)(?=[,)])", RegexOptions.Compiled);
        /// <summary>
        /// Anchored on the whole line. The expression mixes plain text with groups of up to two
        /// levels of nested parentheses.
        /// </summary>
        public static readonly Regex regexCommands = new(@"^(?<command>for|if|do|while|switch|foreach|else\s+if|else)\s*\((?<expression>(?:[^()]+|\((?:[^()]+|\([^()]*\))*\))*)\)$", RegexOptions.Compiled);
        /// <summary>
        /// Each alternative matches one part by itself, so going through the matches of a header
        /// gives protection, static, the event keyword, the name and each parameter as separate
        /// matches.
        /// </summary>
        public static readonly Regex regexEvent = new(@"(?<protection>private|public|protected)\b|(?<instance>static)\b|(?<type>event)\s+(?=\w)|(?<name>\w+)\s*\(|(?<param>\w+(?:<[^>]+>)?\s+\w+)(?=[,)])", RegexOptions.Compiled);
        public static readonly Regex regexParentheses = new(@"\b[\w<>\[\],]+\s+[a-zA-Z0-9@#$_]\w*\s*\(\s*([\w<>\[\],\s]*)\s*\)\s*\{?", RegexOptions.Compiled);
        public static readonly Regex regexComments = new(@"\/\/[^\n]*|\/\*[^*]*\*+(?:[^/*][^*]*\*+)*\/", RegexOptions.Compiled);
        public static readonly Regex regexStrings = new(@"""([^""\\]*(\\.[^""\\]*)*)""", RegexOptions.Compiled);
        /// <summary>
        /// Matches &lt;b&gt;, &lt;i&gt;, &lt;color=...&gt; and their closing forms, e.g.
        /// `&lt;color=red&gt;` and `&lt;/b&gt;`.
        /// </summary>
        public static readonly Regex regexColor = new(@"<[/]?([ib]|color(=.*?)?)>", RegexOptions.Compiled);
        public static readonly Regex regexEnum = new(@"\b(?<item>[\p{L}\p{N}_]+)\b(?=[,]|$)", RegexOptions.Compiled);
        public static readonly Regex firstNonBlank = new Regex(@"\S", RegexOptions.Compiled);
        public static readonly Regex lastNonBlank = new Regex(@"\s*$", RegexOptions.Compiled);
        public static readonly Regex regexMethodIllegal = new(@"[^a-zA-Z0-9\s,_\[\]<>()@#$]", RegexOptions.Compiled);
        public static readonly Regex regexKeyword = new(@"[^\s""']+|""[^""]*""|'[^']*'", RegexOptions.Compiled);
        public static readonly Regex regexLegal = new(@"[^a-zA-Z0-9_\n]", RegexOptions.Compiled);
        public static readonly Regex regexLegalWithDot = new(@"[^a-zA-Z0-9_.]", RegexOptions.Compiled);
        public static readonly Regex regexProperty = new(@"(?<protection>private|public|protected)|(?<instance>static)|(?<type>\w*\W*\s*)\s(?<name>[@#$]\w*\s*[^@#$]|\w*[^@#$]\s*)(=\s*(?<value>.*)|$)", RegexOptions.Compiled);
        /// <summary>
        /// With RightToLeft, the first match is the last word followed by a dot: in `a.b.` the
        /// keyword is b.
        /// </summary>
        public static readonly Regex regexLastKeyword = new(@"(?<keyword>[^|\W+]\w*)[.]", RegexOptions.Compiled | RegexOptions.RightToLeft);
        public static readonly Regex regexLastKeywordWithSpace = new(@"(?<keyword>[^|\W+]\w*)", RegexOptions.Compiled | RegexOptions.RightToLeft);
        public static readonly Regex regexVarNewObjectListArrayDefinition = new(@"^(?>\s*(?:(?<type>\w+)\s*(?>(?:[<](?<subtype>\w+)[>]|\s*|(?<array>[[][]])))\s*|\s*))(?>\s*(?<name>\w+)\s*)(?>\s*(?:(?:=\s*(?:new\s+(?>(?<type2>\w+))|(?<float>[0-9]+[.]*[0-9]*f)$|(?<integer>[0-9]+)$|[\""](?>.*)[\""]|\s*(?>(?<value>\S.*)))\s*(?>(?:[<](?>(?<subtype2>\w+))[>]|\s*))(?>(?:[(](?>(?<constructor>.*?))[)]|[[](?>(?<length>.*?))[]]|)))|$)$)", RegexOptions.Compiled);
        /// <summary>
        /// Splits an assignment into a name, an operator (++, --, +=, -=, *=, /= or =) and the rest
        /// of the line as the value; e.g. `x += 2` gives x, += and 2.
        /// </summary>
        public static readonly Regex regexVarEquation = new(@"^\s*(?>(?<name>\w*)\s*)(?>(?<operation>(?>\+\+|--|[+\-*/]=|=)\s*))(?>(?<value>[^\r\n]*))$", RegexOptions.Compiled);
        /// <summary>
        /// Longer operators such as ??, ++, += and == come before their one-character prefixes in
        /// the alternation, so each matches as one token.
        /// </summary>
        public static readonly Regex regexContext = new(@"[0-9]*\.?[0-9]*[\p{L}\p{N}_#$?@]+|[?][?]|[+][+]|--|[+]=|-=|[*]=|\/=|&=|[|]=|%=|==|!=|!|>=|<=|=|<|>|&&|[|][|]|&|[|]|\/\/|\/|\\|[*]|[+]|-|[.]|;|:|,|{|}|[[]|[]]|[(]|[)]|[%]|[\""]|[\n]", RegexOptions.Compiled);

        public Regexes()
        {
        }
    }
}
