/*
 * Pairs a message with an optional source location and its console entry, so that entry can later
 * be removed.
 */
using Console = Mivalix.CodeEditor.Console;
namespace Mivalix.Assemblies{
    public class Error{
        public string message;
        public StackInfo stackInfo;

        public Console.Message logMessage;
        public Error(string message,StackInfo stackInfo=null){
            this.message = message;
            this.stackInfo = stackInfo;
        }
    }
}
