/*
 * Declares text helpers that take the source string as the first argument and return the result,
 * so scripts call them as plain functions. IndexOfAny, LastIndexOfAny and SplitAny take their
 * character set as one string, and PadLeft and PadRight take the pad character as a string.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    /// <summary>
    /// 字符串工具接口
    /// </summary>
    public interface IStringUtil
    {
        bool Contains(string text, string value);
        bool EndsWith(string text, string value);
        int IndexOf(string text, string value);
        int IndexOfAny(string text, string chars);
        string Insert(string text, int index, string value);
        int LastIndexOf(string text, string value);
        int LastIndexOfAny(string text, string chars);
        int Length(string text);
        string Merge(string text, string value);
        string PadLeft(string text, string character, int length);
        string PadRight(string text, string character, int length);
        /// <summary>
        /// Remove and Substring each have an overload with only a start, beside one that takes both
        /// start and length.
        /// </summary>
        string Remove(string text, int start);
        string Remove(string text, int start, int length);
        string Replace(string text, string search, string replace);
        UniList Split(string text, string divider);
        UniList SplitAny(string text, string dividerChars);
        bool StartsWith(string text, string value);
        string Substring(string text, int start);
        string Substring(string text, int start, int length);
        string ToLower(string text);
        string ToUpper(string text);
        string Trim(string text);
        string TrimEnd(string text);
        string TrimStart(string text);
    }
}
