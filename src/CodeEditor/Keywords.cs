/*
 * String constants for the script language's keywords. Besides the usual C# ones, these include
 * wait, frames, seconds and realseconds. The class also has a public static array of reserved
 * words.
 */
using UnityEngine;

namespace Mivalix.CodeEditor
{
    public class Keywords
    {
        public const string PUBLIC = "public";
        public const string PRIVATE = "private";
        public const string PROTECTED = "protected";
        public const string STATIC = "static";
        public const string USING = "using";
        public const string NAMESPACE = "namespace";
        public const string CLASS = "class";
        public const string VOID = "void";
        public const string NEW = "new";
        public const string IF = "if";
        public const string FOR = "for";
        public const string FOREACH = "foreach";
        public const string DO = "do";
        public const string WHILE = "while";
        public const string SWITCH = "switch";
        public const string CASE = "case";
        public const string BREAK = "break";
        public const string CONTINUE = "continue";
        public const string DEFAULT = "default";
        public const string RETURN = "return";
        public const string IN = "in";
        public const string ENUM = "enum";
        public const string ELSE = "else";
        public const string EVENT = "event";
        public const string THIS = "this";
        public const string TRUE = "true";
        public const string FALSE = "false";
        public const string WAIT = "wait";
        public const string FRAMES = "frames";
        public const string SECONDS = "seconds";
        public const string REALSECONDS = "realseconds";
        public const string NULL = "null";

        /// <summary>
        /// The array mixes the constants with words that have no constant above, such as partial,
        /// readonly and the lowercase type names int, vector3, quaternion, list, dictionary, rgba
        /// and task. Not every constant is listed here: protected, in, frames, seconds and
        /// realseconds are left out.
        /// </summary>
        public static string[] reservedKeywords = new string[]{
            PUBLIC,PRIVATE,"partial",THIS,STATIC,NEW,"string",TRUE,FALSE,CLASS,NAMESPACE,EVENT,USING,NEW,CLASS,
            FOR,IF,ELSE,DO,WHILE,RETURN,SWITCH,CASE,BREAK,CONTINUE,
            DEFAULT,"readonly",ENUM,FOREACH,WAIT,NULL,
            "void","int","float","string","bool","vector3","quaternion","list","dictionary","object","rgba","task"
        };
    }
}
