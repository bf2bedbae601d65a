/*
 * Holds the fixed English message texts reported for script parse and compile errors, one public
 * static string per kind of error. Texts containing {0} or {1} are composite format strings that
 * take arguments in index order, and the rest are complete as they stand.
 */
namespace Mivalix.Assemblies
{
    /// <summary>Message texts for script parse and compile errors.</summary>
    public class Errors
    {
        /// <summary>
        /// The bracket messages have no placeholders. All these fields are static but not readonly,
        /// so any code in the program can replace a text at run time, and the new text is then used
        /// for every later report.
        /// </summary>
        public static string mismatchingCloseBracket = "Mismatching close bracket found";
        public static string missingCloseBracket = "Missing close bracket";
        public static string openBracketRequired = "Opening bracket is required";
        public static string cannotPutNamespaceInsideOfAClass = "Namespaces cannot be located inside of a class or a method";
        public static string reservedKeyword = "Reserved keywords cannot be used as type or object names";
        public static string identifierExpected = "Identifier expected";
        public static string semicolonExpected = "Semicolon expected";
        public static string cannotPutUsingInsideOfAClass = "Usings cannot be located inside of a class or a method";
        public static string keywordCannotTakePrefix = "Keyword cannot take a prefix";
        /// <summary>
        /// {0} stands for the keyword being applied, and it takes a single argument.
        /// </summary>
        public static string keywordCannotBeApplied = "Keyword {0} cannot be applied to this object";
        public static string duplicateProtectionModifier = "Duplicate protection modifier";
        public static string duplicateModifier = "Duplicate {0} modifier";
        public static string unknownModifier = "Unknown modifier";
        public static string functionsCannotContainClass = "Functions cannot contain a class";
        public static string functionsCannotContainEnum = "Functions cannot contain a enum";
        public static string invalidIdentifier = "Identifier contains illegal characters";
        public static string invalidCharacter = "Invalid character in line";
        /// <summary>
        /// Takes two arguments: {0} is the repeated class name and {1} is where it was already
        /// defined, so a format call must pass them in that order.
        /// </summary>
        public static string duplicateClass = "Class name {0} already defined in {1}";
        public static string invalidMethodContainer = "Methods must be inside of a class";
        public static string invalidEventContainer = "Events must be inside of a class";
        public static string syntaxError = "Syntax error";
        public static string unknownIdentifier = "Unknown identifier";
        public static string invalidNamespace = "Undefined using reference: {0}";
        /// <summary>
        /// {0} is the closing group token that was found and {1} is the one expected. By contrast,
        /// unexpectedGroupClose and expectedGroupClose each take only one argument.
        /// </summary>
        public static string nonMatchingGroupClose = "Non-matching group close {0}. Expecting {1}";
        public static string unexpectedGroupClose = "Unexpected group close {0}";
        public static string expectedGroupClose = "Expected group close {0}";
        public static string expecting = "Expecting: {0}";
        public static string elseStart = "Else keyword cannot be used seperately";
        public static string elseIfStart = "Else if keywords cannot be used seperately";
        public static string missingExpression = "Missing expression";
        public static string invalidForDefinition = "Invalid \"for\" command definition";
        public static string invalidForEachDefinition = "Invalid \"foreach\" command definition";
        public static string invalidLineDelimiter = "Invalid line delimeter found";
        public static string nonClosedEquation = "Equation must be closed with ;";
        public static string nonClosedCase = "Case clause must be closed with break;";
        /// <summary>
        /// {0} receives the repeated parameter name.
        /// </summary>
        public static string duplicateParameter = "Duplicate parameter name: {0}";
    }
}
