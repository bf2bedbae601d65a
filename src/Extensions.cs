/*
 * Provides string helpers for the code editor: regex-based rich-text coloring, conversion of
 * character offsets to displayed row and column with tabs spanning four columns, indentation
 * guessing, substring comparison without allocation, and small formatting and image checks.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using Mivalix.CodeEditor;

namespace Mivalix{

 	public static class Extensions{

	    /// <summary>
	    /// Each keyword is a regex pattern applied in turn, with every match wrapped in a color tag
	    /// via $0; fullMatch adds word boundaries, so "int" then skips "print". Later patterns also
	    /// see the tags earlier ones added.
	    /// </summary>
	    public static string MarkupKeywords(this string text, string[] keywords, string color, bool fullMatch)
	    {
	    	if(text == string.Empty || color == string.Empty){
	    		return text;
	    	}
	    	if (!fullMatch)
	    	{
				return keywords.Aggregate(text, (current, pattern) =>
	                Regex.Replace(current, pattern, string.Format("<color={0}>{1}</color>", color, "$0")));
		    }
		    else
		    {
				return keywords
					.Select(word => "\\b" + word + "\\b")
					.Aggregate(text, (current, pattern) =>
						Regex.Replace(current, pattern, string.Format("<color={0}>{1}</color>", color, "$0"))
					);
		    }
	    }

	    /// <summary>
	    /// Colors the keyword, the rest of its word and one following token, so "new" in "new Foo()
	    /// x" colors "new Foo()".
	    /// </summary>
	    public static string MarkupPostKeywords(this string text, string[] keywords, string color, bool fullMatch)
	    {
	    	if(text == string.Empty || color == string.Empty){
	    		return text;
	    	}
	    	if (!fullMatch)
	    	{
				return keywords.Select(word => word + "\\S*(?:\\s\\S+)?").Aggregate(text, (current, pattern) =>
	                Regex.Replace(current, pattern, string.Format("<color={0}>{1}</color>", color, "$0")));
		    }
		    else
		    {
		    	return keywords.Select(word => "\\b" + word + "\\b\\S*(?:\\s\\S+)?").Aggregate(text, (current, pattern) =>
	                Regex.Replace(current, pattern, string.Format("<color={0}>{1}</color>", color, "$0")));
		    }
	    }
		public static string MarkupStrings(this string text, string color){

	    	if(text == string.Empty || color == string.Empty){
	    		return text;
	    	}
		    return Regexes.regexStrings.Replace(text, string.Format("<i><color={0}>{1}</color></i>", color, "$0"));

		}

		public static string MarkupComments(this string text, string color){
	    	if(text == string.Empty || color == string.Empty){
	    		return text;
	    	}
	    	MatchCollection matches = Regexes.regexComments.Matches(text);
	    	if(matches.Count == 0){
	    		return text;
	    	}
	        // Gaps between comment matches are copied unchanged, each comment is wrapped in
	        // italics and the color after regexColor matches are removed, and the tail is appended
	        // last.
	        StringBuilder stringBuilder = new StringBuilder();
	        int lastIndex = 0;
	        for(int i = 0; i < matches.Count; i++){
	        	Match match = matches[i];
		        int start = match.Index;
		        int end = match.Index + match.Length;
		        stringBuilder.Append(text.Substring(lastIndex, start - lastIndex));
		        string m = Regexes.regexColor.Replace(text.Substring(start, end-start), "");
		        stringBuilder.Append(string.Format("<i><color={0}>{1}</color></i>", color, m));
		        lastIndex = end;
	        }
	        stringBuilder.Append(text.Substring(lastIndex, text.Length - lastIndex));

		    return stringBuilder.ToString();
		}

	    /// <summary>
	    /// Counts newlines before the position for the row, then takes the offset from the last
	    /// line start plus three per tab. For "a\n\tb" at position 3 this gives column 4, row 1,
	    /// and position 0 gives (0, 0).
	    /// </summary>
	    public static (int column, int row) GetColumnAndRow(this string text, int position){
	    	int column = 0, row = 0, l = 0;
	    	while(l < position){
		    	int r = text.IndexOf('\n', l);
		    	if(r > -1 && r < position){
		    		row++;
		    		l = r + 1;
		    		continue;
		    	}else{
		    		column = position - l;
		    		column += Regex.Matches(text.Substring(l,position-l), "\t").Count * 3;
		    		break;
		    	}
		    }
	    	return (column, row);
	    }
	    /// <summary>
	    /// Measures the indentation of the line starting at lastReturnIndex, counting tabs as four,
	    /// and adds four when the text up to index ends with "{". For "\tif(x){" with 0 and 7 the
	    /// result is 4 + 4 = 8.
	    /// </summary>
	    public static int GetFirstNonBlankPosition(this string text, int lastReturnIndex, int index){
	    	int startIndex = Array.FindIndex(text.ToCharArray(), lastReturnIndex, x => !(new char[]{'\t', ' '}).Any(c => c == x));
			int startColumn = 0;
	    	if(startIndex - lastReturnIndex > 0){
	    		startColumn = startIndex - lastReturnIndex + (Regex.Matches(text.Substring(lastReturnIndex,startIndex-lastReturnIndex), "\t").Count * 3);
	    	}
	    	bool endsWithBracket = false;
	    	if(index > lastReturnIndex){
	    		endsWithBracket = text.Substring(lastReturnIndex,index - lastReturnIndex).Trim().EndsWith("{");
	    	}
	    	if(endsWithBracket){
		    	startColumn += 4;
	    	}
	    	return startColumn;
	    }
	    /// <summary>
	    /// Compares text from start up to end with other, without allocating a substring.
	    /// </summary>
	    public static bool CompareNoMem(this string text, int start, int end, string other){
	    	if(end - start != other.Length)return false;
	    	for(int i = start; i < end; i++){
	    		if(text[i] != other[i-start]){
	    			return false;
	    		}
	    	}
	    	return true;
	    }
	    /// <summary>
	    /// Counts characters outside angle brackets, with the brackets themselves excluded, so
	    /// "&lt;b&gt;hi&lt;/b&gt;" gives 2; any '&lt;' opens a tag.
	    /// </summary>
	    public static int LengthExcludingMarkup(this string text)
		{
			int length = 0;
			bool inMarkupTag = false;

			for (int i = 0; i < text.Length; i++)
			{
				char currentChar = text[i];

				if (currentChar == '<')
				{
					inMarkupTag = true;
				}
				else if (currentChar == '>')
				{
					inMarkupTag = false;
				}
				else if (!inMarkupTag)
				{
					length++;
				}
			}

			return length;
		}
		/// <summary>
		/// Uses the invariant culture, so 1.5 prints "1.5" on any locale.
		/// </summary>
		public static string ToDot(this float value){
        	return value.ToString(CultureInfo.InvariantCulture);
    	}
		public static void AddTextAsLine(this StringBuilder sb, string text){
			sb.Append(text);
			sb.Append('\n');
		}
		/// <summary>
		/// Decodes into a throwaway 2x2 texture; exceptions count as failure, and the texture is
		/// destroyed either way.
		/// </summary>
		public static bool IsValidImage(this byte[] data){
			UnityEngine.Texture2D texture = new UnityEngine.Texture2D(2, 2);
			try{
				return texture.LoadImage(data);
			}catch{}
			finally{ UnityEngine.Object.Destroy(texture); }
		    return false;
		}
	}
}
