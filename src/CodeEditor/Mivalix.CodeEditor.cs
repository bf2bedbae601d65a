/*
 * Writes log and status text to standard error and parses a bracketed code range into statements.
 * Console.Log prefixes each message with its log type in brackets; the first overload also returns
 * the values it was given as a Message. The context, message-removal and clear calls do nothing.
 * Block.ParseBlockLines walks its start..end range and cuts it at semicolons, skips segments that
 * begin with a line comment, and appends each statement to lines. AddSub then hangs child blocks
 * on the last of those lines, so it only has an effect once parsing has recorded a line.
 */
using System;
using System.Collections.Generic;
using Mivalix.Assemblies;

namespace Mivalix.CodeEditor {
    // 仅支持控制台输出的简化版 Console（使用标准 System.Console）
    public static class Console {
        /// <summary>
        /// Value returned by the first Log overload, holding the text, type and stack settings
        /// passed in.
        /// </summary>
        public class Message {
            public string message;
            public LogType logType;
            public StackInfo stackInfo;
            public bool showStackInfo;
        }

        public enum LogType {
            Info = 0,
            Debug = 1,
            Warning = 2,
            Error = 3
        }

        public static Message Log(object message, LogType logType = LogType.Info, StackInfo stackInfo = null, bool showStackInfo = true) {
            // Concatenating a null string adds nothing, so a null message prints only the
            // bracketed type, for example "[Info] ".
            System.Console.Error.WriteLine("[" + logType + "] " + message?.ToString());
            // Unlike the printed line, the returned Message keeps message as null when null was
            // passed.
            return new Message {
                message = message?.ToString(),
                logType = logType,
                stackInfo = stackInfo,
                showStackInfo = showStackInfo
            };
        }

        /// <summary>
        /// The classes, start and end arguments are not read here; only the type and text reach
        /// standard error.
        /// </summary>
        public static void Log(object message, Class classes, int start, int end, LogType logType = LogType.Info) {
            System.Console.Error.WriteLine("[" + logType + "] " + message?.ToString());
        }

        public static void ShowStatusText(string message) {
            System.Console.Error.WriteLine("[Status] " + message);
        }

        public static void RemoveMessage(object key) {}

        public static void Clear() {}
    }

    // 简化的 ContextManager stub
    public static class ContextManager {
        public static void ParseFunctionToContext(AssemblyCache cache, Function function, string code) {}
    }

    /// <summary>
    /// 程序集树显示的程序集信息
    /// </summary> 
    public class AssemblyInfo {
        public string assemblyType;
        public string assemblyName;
        public List<AssemblyInfo> subAssemblies = new List<AssemblyInfo>();
    }

    /// <summary>
    /// 错误语句，与控制台输出错误信息的CodeError不同
    /// </summary>
    public class RawError {
        public string message;
        public int position;

        public RawError(string message, int position) {
            this.message = message;
            this.position = position;
        }
    }

    /// <summary>
    /// 代码语句块
    /// </summary> 
    public class Block {
        /// <summary> 开始括号位置 </summary> 
        public int start;
        /// <summary> 结束括号位置 </summary> 
        public int end;
        /// <summary> 打开括号数量 </summary> 
        public int open;
        /// <summary> 闭合括号数量 </summary> 
        public int close;
        /// <summary> 该语句块中的错误队列 </summary> 
        public List<RawError> errors = new List<RawError>();

        /// <summary> 代码中的语句 </summary> 
        public List<Line> lines = new List<Line>();

        /// <summary> 添加子语句块 </summary> 
        public void AddSub(Block block) {
            // With no lines yet, the child block is dropped.
            if(lines.Count > 0) {
                var line = lines[lines.Count - 1];
                // The list is created even when block is null, so a later null check on blocks
                // sees an empty list.
                if(line.blocks == null) line.blocks = new List<Block>();
                if(block != null) line.blocks.Add(block);
                // Writing the element back stores the updated line in the list.
                lines[lines.Count - 1] = line;
            }
        }

        /// <summary> 添加错误 </summary> 
        public void AddError(string message, int position) {
            errors.Add(new RawError(message, position));
        }

        /// <summary> 解析语句 </summary> 
        public bool ParseBlockLines(string code, int deep) {
            // The cursor moves one statement at a time, stepping just past the semicolon or
            // newline that ended the previous one.
            int cursorStart = this.start;
            while(cursorStart < this.end) {
                // The search is limited to [cursorStart, end), so a semicolon beyond the block is
                // never used as a statement end.
                int lineEnd = code.IndexOf(';', cursorStart, this.end - cursorStart);
                // Without a semicolon, the rest of the block becomes one final statement.
                if(lineEnd == -1) lineEnd = this.end;

                // A semicolon directly at the cursor records a zero-width line, so empty
                // statements still count towards the return value.
                if(cursorStart == lineEnd) {
                    // 空行
                    lines.Add(new Line { start = lineEnd, end = lineEnd, blocks = null });
                }
                else {
                    // A negative result records nothing for the segment.
                    int firstNonblank = CodeParser.FirstNonBlank(code, cursorStart, lineEnd);
                    if(firstNonblank >= 0) {
                        // Example with "a;//x;\nb;" and range 0..9: "a" is recorded, then the
                        // segment at 2 starts with "//", so the end jumps to the newline at 6 and
                        // the semicolon at 5 is ignored. The cursor goes to 7 and "b" is recorded
                        // next.
                        if(firstNonblank + 1 < code.Length && code[firstNonblank] == '/' && code[firstNonblank + 1] == '/') {
                            // 注释行
                            int nextNewline = code.IndexOf('\n', firstNonblank);
                            // A comment with no newline ends at the last character, so the cursor
                            // passes code.Length and the loop stops.
                            if(nextNewline == -1) lineEnd = code.Length - 1;
                            else lineEnd = nextNewline;
                        }
                        else {
                            lines.Add(new Line { start = firstNonblank, end = CodeParser.TrailingBlankStart(code, cursorStart, lineEnd), blocks = null });
                        }
                    }
                }
                cursorStart = lineEnd + 1;
            }
            // True when at least one line, including empty ones, was recorded; lines is never
            // cleared, so repeated calls append.
            return lines.Count > 0;
        }
    }
}
