/*
 * Compiles script source into the static compileAssembly in two coroutine stages: framework
 * scripts first, then project scripts. A stage yields whenever a frame's time budget is spent.
 * ParseScopes strips each file of comments and splits it by regex into a Scope and Section tree,
 * and ParseSection turns that tree into namespaces, classes, enums, fields, methods and events.
 * Once every file of a stage parses, member types resolve through namespace usings, and
 * ParseExpression, GenerateExecutionCode and ParseCommand turn method bodies into Context and Op
 * trees. These trees are regrouped by precedence and type-checked by DetermineExactContextType,
 * and results reach the callback, optionally as JSON.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Newtonsoft.Json;
using Mivalix.CodeEditor;
using Mivalix.Assemblies;
using Mivalix.RuntimeData;
using Mivalix.Tools;
using qua = UnityEngine.Quaternion;
using Object = System.Object;
using Console = Mivalix.CodeEditor.Console;

namespace Mivalix.Runtime
{
    /// <summary>
    /// Apart from the three order counters, every field written during a compile is static, so all
    /// instances share one compileAssembly, one errors list, and the same events and flags. Compile
    /// can return before its stages finish, because they run as coroutines. Until the callback
    /// arrives, the static compileAssembly is still being filled, and a second Compile would clear
    /// or prune the same lists.
    /// </summary>
    public class RuntimeCompiler
    {
        /// <summary>
        /// Operator bands ordered from loosest to tightest binding; SplitPrecedenceOperations
        /// handles one band per recursion level. For a || b &amp;&amp; c the ops are [a, ||, b,
        /// &amp;&amp;, c]. Band 0 splits at || into [a] and [b, &amp;&amp;, c], and the three-op
        /// group is wrapped into its own Eval context and split again from band 1, so &amp;&amp;
        /// ends up inside the right operand of ||. Plus and Minus are in no band and stay in the
        /// outer list.
        /// </summary>
        private Operand[][] precedenceBands = new Operand[][]
        {
            new Operand[] { Operand.OrOr },
            new Operand[] { Operand.AndAnd },
            new Operand[] { Operand.Or },
            new Operand[] { Operand.And },
            new Operand[] { Operand.EqualEqual, Operand.NotEqual },
            new Operand[] { Operand.Greater, Operand.Lower,
                            Operand.GreaterOrEqual, Operand.LowerOrEqual }
        };

        /// <summary>
        /// Operators grouped by SplitArithmeticOperations into one Eval before the looser operators
        /// are evaluated. Plus and Minus are not in this list, so they stay at the outer level.
        /// </summary>
        private Operand[] arithmeticOperations =
        { Operand.Multiply, Operand.Divide, Operand.Modulo };

        /// <summary>
        /// Operators after which a Minus counts as a sign rather than a subtraction.
        /// SplitMinusOperations looks for an op from this list, then Minus, then an Eval, and wraps
        /// the last two into one Eval. For a * - b the ops [a, *, -, b] become [a, *, Eval(-, b)],
        /// so the sign is applied before the multiplication groups its operands.
        /// </summary>
        private Operand[] minusOperations =
            { Operand.Minus, Operand.Plus, Operand.Multiply, Operand.Divide,
              Operand.Modulo, Operand.And, Operand.Or };

        /// <summary>
        /// Operator spellings indexed by Operand value. ParseExpression and GenerateExecutionCode
        /// cast an index found here straight to Operand, and DetermineExactContextType prints
        /// operands[(int)op.op], so the order has to follow the Operand enum. A token that is not
        /// in the array gives -1 from Array.FindIndex and is then tried as a literal or identifier
        /// instead.
        /// </summary>
        private string[] operands = new string[]
            { "", "+", "-", "*", "/", "&", "|", "!",
            "&&", "||", "++", "--", "=", "==", "!=", "<", ">", "<=", ">=",
            "&=", "|=", "+=", "-=", "*=", "/=", "%" };

        /// <summary>
        /// Assignment operators that open an Equation scope in ParseScopes; the tokens after one,
        /// up to and including the next ';', are collected inside that scope. '++' and '--' are not
        /// listed here; they become single Equation-typed tokens with no children.
        /// </summary>
        private string[] equations = new string[]
            { "=", "+=", "-=", "*=", "/=", "&=", "|=" };

        /// <summary>
        /// Opening characters whose index plus one gives the matching GroupType value, for example
        /// '(' at index 2 gives Parenthesis (3). ParseScopes relies on this offset when it casts
        /// groupIndex + 1 to GroupType, so the order has to stay in step with both the enum and
        /// groupsClose.
        /// </summary>
        private char[] groupsOpen = new char[]
            { '\'', '"', '(', '[', '{' };

        /// <summary>
        /// Closing characters at the same positions as their openers in groupsOpen. Both quote
        /// characters appear in both arrays, which is why ParseScopes tests for an opening quote or
        /// an opener before it treats a character as a closer.
        /// </summary>
        private char[] groupsClose = new char[]
            { '\'', '"', ')', ']', '}' };

        /// <summary>
        /// Kinds of Scope node built by ParseScopes. The values from Apostrophe to CurlyBracket
        /// line up with groupsOpen and groupsClose at the value minus one. Equation, Colon and
        /// Handling mark scopes that are opened without a bracket.
        /// </summary>
        public enum GroupType
        {
            /// <summary>
            /// A plain token, or the root scope, which has no enclosing group.
            /// </summary>
            None,
            /// <summary>
            /// Text between single quotes. ParseScopes records no tokens inside it and, at the
            /// closing quote, stores the whole text as one scope.
            /// </summary>
            Apostrophe,
            /// <summary>
            /// A double-quoted string: a container scope holding one section with a single scope
            /// whose code is the raw text between the quotes.
            /// </summary>
            QuatationMark,
            Parenthesis,
            SquareBracket,
            CurlyBracket,
            LowerGreater,
            /// <summary>
            /// Opened by an assignment operator and closed by the next ';', which stays inside it.
            /// Also set on '++' and '--' tokens, which have no children.
            /// </summary>
            Equation,
            /// <summary>
            /// Opened by ':' inside a switch body; its sections are the case's statements, and
            /// ParseScopes closes it at a 'break ;' pair.
            /// </summary>
            Colon,
            /// <summary>
            /// Set by GenerateExecutionCode on an Equation scope that follows an event member, once
            /// that equation is read as a += or -= handler change.
            /// </summary>
            Handling
        };

        /// <summary>
        /// Next property slot of the class being parsed. It is reset to 0 at each class
        /// declaration, then numbers 'this', 'null', fields, method and event parameters, locals
        /// and hidden switch variables in the order they are met. Each increment is copied into the
        /// class's cache, so the later body pass, which starts from cls.cache, carries on after the
        /// declarations.
        /// </summary>
        private int propertyOrder = 0;
        /// <summary>
        /// Slot number given to each method of the current class in declaration order. It is reset
        /// with the other counters at each class and advanced even when a method's parameters fail
        /// to parse.
        /// </summary>
        private int methodOrder = 0;
        /// <summary>
        /// Slot number for each event of the current class, assigned in declaration order and reset
        /// at each class declaration.
        /// </summary>
        private int eventOrder = 0;

        /// <summary>
        /// Every error of the last Compile; it is cleared at the start of each Compile.
        /// LogParseError appends here even when silent is set, so callers can read the errors after
        /// a silent compile. Warnings are not added.
        /// </summary>
        public static List<StackInfo> errors = new List<StackInfo>();

        /// <summary>
        /// Raised once per script after it compiles, with the fraction done (index / scriptCount)
        /// and the script's asset name, which is null when the script has no project item. When a
        /// script fails while breakOnError is set, the loop stops before this event.
        /// </summary>
        public static event Action<float, string> CompileProgressEvent;
        /// <summary>
        /// Raised with the overall result when the project stage reports, and whenever a stage
        /// fails with breakOnError set. A framework stage that reports success does not raise it.
        /// </summary>
        public static event Action<bool> CompileCompletionEvent;

        /// <summary>
        /// Assembly under construction, shared by all instances. It is replaced with a new empty
        /// ProjectAssembly after a generateCode project stage has been serialized, and when the
        /// framework stage reports failure. Otherwise it keeps its contents between compiles, so
        /// incremental runs can reuse the framework part.
        /// </summary>
        public static ProjectAssembly compileAssembly = new ProjectAssembly();

        /// <summary>
        /// When true, CompileProject has no yield inside its loop, so a stage runs to its end
        /// inside the StartCoroutine call that began it, and its callback fires before that call
        /// returns.
        /// </summary>
        public static bool skipYieldPerScript = false;

        // Yield (and let FPSManager restore fps) when the current frame has
        // been spent compiling for at least this many ms since the last
        // yield.
        public static int compileFrameBudgetMs = 16;

        // When true, section parsing continues past errors so every error
        // in a file is reported instead of just the first one.
        public static bool reportAllErrors = false;


        /// <summary>
        /// Entry point. It resets errors, prepares compileAssembly and starts the coroutine stages.
        /// With generateCode the whole assembly is cleared; otherwise only non-framework assemblies
        /// are dropped, limited to those whose Class or Enum script file name is in
        /// changedScriptPaths when that set is given. The framework stage runs only when the
        /// assembly list ends up empty and frameworkScripts is not null, and the project stage then
        /// starts from the framework stage's callback.
        /// </summary>
        public void Compile(MonoBehaviour behaviour,
                            List<Script> frameworkScripts, List<Script> projectScripts,
                            bool generateCode, bool silent, bool breakOnError,
                            Action<bool, string, ProjectAssembly> callback,
                            HashSet<string> changedScriptPaths = null)
        {
            // errors is static, so clearing it here drops the results of any previous Compile.
            errors.Clear();

            if (generateCode)
            {
                ClearAllCompiledAssembly();
            }
            else
            {
                // Walks backwards so RemoveAt never shifts an assembly that has not been visited
                // yet.
                for (int i = compileAssembly.assemblies.Count - 1; i >= 0; i--) 
                {
                    var assembly = compileAssembly.assemblies[i];

                    // Framework assemblies survive an incremental compile, which lets the
                    // framework stage be skipped below while any remain.
                    if (!assembly.isFramework)
                    {
                        // If the caller knows which scripts actually changed, only
                        // the assemblies of those scripts are removed.
                        if (changedScriptPaths != null)
                        {
                            // Only classes and enums carry a script. Any other assembly kind gives
                            // null here and is kept when changedScriptPaths is set.
                            var assemblyScript = assembly is Class ? ((Class)assembly).script : (assembly is Enum ? ((Enum)assembly).script : null);
                            if (assemblyScript == null || !changedScriptPaths.Contains(assemblyScript.fileName))
                            {
                                continue;
                            }
                        }

                        // Children are detached first; the assembly then leaves the flat list, so
                        // lookups by full name no longer find it.
                        assembly.subs.Clear();
                        compileAssembly.assemblies.RemoveAt(i);
                    }
                }

                compileAssembly.ClearAssemblyCache();
            }

            // An empty list after clearing or pruning means no framework assemblies exist, so
            // primitives and the framework scripts are compiled first. A non-empty list skips the
            // framework stage even when frameworkScripts is given.
            if (compileAssembly.assemblies.Count == 0 && frameworkScripts != null)
            {
                // Primitive types are added before the framework coroutine starts, so the static
                // libraries and framework scripts can find them by name.
                compileAssembly.AddPrimitiveAssembly();
                // The project stage is chained from inside the framework callback. It starts only
                // after the framework coroutine has reported, and only when that report is a
                // success.
                behaviour.StartCoroutine(CompileProject(frameworkScripts, generateCode, silent, breakOnError, true,
                    (isOk, data, assembly) =>
                    {
                        if (isOk)
                        {
                            behaviour.StartCoroutine(CompileProject(projectScripts, generateCode, silent, breakOnError, false,
                                (isOk, data, assembly) =>
                                {
                                    callback?.Invoke(isOk, data, assembly);
                                }));
                        }
                        else
                        {
                            // When the framework stage reports failure, its partial assembly is
                            // replaced, so the next Compile finds an empty list and compiles the
                            // framework again.
                            compileAssembly = new ProjectAssembly();
                            callback(isOk, data, assembly);
                        }
                    }));
            }
            else
            {
                // Framework assemblies are already present from an earlier compile, so only the
                // project scripts are compiled.
                behaviour.StartCoroutine(CompileProject(projectScripts, generateCode, silent, breakOnError, false,
                    (isOk, data, assembly) =>
                    {
                        callback?.Invoke(isOk, data, assembly);
                    }));
            }
        }

        public static void ClearAllCompiledAssembly()
        {
            compileAssembly.Clear();
        }

        public static void ClearAssemblyCache()
        {
            compileAssembly.ClearAssemblyCache();
        }


        /// <summary>
        /// Registers library methods found by reflection: for each static library index si, the
        /// abstract methods returned by Libraries.GetClassMethods become Method assemblies. The
        /// loop index i counts every method of that array, abstract or not, and is stored as the
        /// method's slot, so the slot stays aligned with the reflected array rather than with the
        /// number of registered methods.
        /// </summary>
        private void AddStaticLibraries()
        {
            for (int si = 0; si < Libraries.StaticAssemblies.Length; si++)
            {
                var methods = Libraries.GetClassMethods(si);
                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i].IsAbstract)
                    {
                        var method = methods[i];
                        AddStaticLibrary(method, si, i);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one reflected method to its library, creating the Library assembly on first use.
        /// The library name is the declaring type's name without its first character, so a type
        /// called XMath yields library Math with full name Global.Math, and later methods of the
        /// same type find it again through FindAssembly(libName). Return and parameter types are
        /// translated to local names by TypeComputation and looked up in compileAssembly.
        /// </summary>
        private void AddStaticLibrary(System.Reflection.MethodInfo methodInfo, int libIndex, int index)
        {
            var libName = methodInfo.DeclaringType.Name.Substring(1);
            var methodName = methodInfo.Name;

            var library = compileAssembly.FindAssembly(libName);
            if (library == null)
            {
                library = new Library();
                library.name = libName;
                library.fullname = "Global." + libName;
                // A library is its own return assembly. Member access on a non-class, non-enum
                // value searches returnAssembly.subs, which for a library is its own method list.
                library.returnAssembly = library;
                // Libraries are addressed by their index in Libraries.StaticAssemblies with member
                // slot -1; their methods below reuse that index with their own slot.
                library.addr = new Addr(true, libIndex, -1, null, 0, 0, AssemblyKind.Library);
                library.isFramework = true;
                compileAssembly.AddLibrary(library);
            }

            var method = new Method();
            method.name = methodName;
            method.isFramework = true;
            var type = TypeComputation.GetLocalType(methodInfo.ReturnType);
            method.type = type;
            // Null when the reflected return type maps to a name that has no assembly registered
            // yet.
            method.returnAssembly = compileAssembly.FindAssembly(type);
            library.AddSubAssembly(method);

            // The signature is each parameter's full name with a leading comma, for example
            // ",Global.int,Global.float". A method without parameters gets "".
            // CompareParameterSignatures splits on ',' and compares every piece, including the
            // leading empty one.
            StringBuilder paramSignature = new StringBuilder(100);
            var parameters = methodInfo.GetParameters();
            foreach( var parameter in parameters)
            {
                var property = new Property();
                property.name = parameter.Name;
                type = TypeComputation.GetLocalType(parameter.ParameterType);
                property.type = type;
                property.returnAssembly = compileAssembly.FindAssembly(type);
                if (property.returnAssembly != null)
                {
                    paramSignature.Append(",").Append(property.returnAssembly.fullname);
                }
                else
                {
                    // An unresolved parameter type still adds a piece, so the signature keeps one
                    // piece per parameter and still has the right count for calls of that length.
                    paramSignature.Append(",").Append("[NULL]");
                }
                method.AddSubAssembly(property);
            }
            method.signature = paramSignature.ToString();
            // The slot index is the position in the reflected method array passed by
            // AddStaticLibraries.
            method.addr = new Addr(true, libIndex, index, null, 0, 0, AssemblyKind.Method);
        }


        /// <summary>
        /// Coroutine for one stage. It parses every script with CompileFile. If all of them parsed,
        /// it resolves the types of the assemblies added during this stage, parses every method
        /// body, and finishes framework- or project-specific work before reporting through
        /// callback. With breakOnError the stage stops at the first failure; without it, errors
        /// accumulate and the callback still receives an assembly together with isDone false.
        /// </summary>
        private IEnumerator CompileProject(List<Script> scripts,
                                           bool generateCode, bool silent, bool breakOnError, bool isFramework,
                                           Action<bool, string, ProjectAssembly> callback)
        {
            if (!silent)
            {
                if(isFramework)
                {
                    Console.Log("Compiling framework...");
                }
                else
                {
                Console.Log("Compiling project...");
                }
            }

            // isDone is the stage result and also turns false on resolution and body errors. done
            // only tracks whether every file parsed, and it decides whether the resolution phase
            // runs at all.
            bool isDone = true;
            bool done = true;
            int scriptCount = scripts.Count;
            // Assemblies before this index belong to earlier stages (primitives and framework), so
            // the resolution loops below touch only what this stage added.
            int startIndex = compileAssembly.assemblies.Count;
            // Starts at 1, so with four scripts the progress fraction is 0.25 after the first and
            // 1 after the last.
            int index = 1;
            if (isFramework)
            {
                // Libraries are registered before any framework script is parsed, so they are
                // already in compileAssembly.libraries when the scripts' names and references are
                // checked.
                AddStaticLibraries();
            }

            System.Diagnostics.Stopwatch frameBudgetSw = System.Diagnostics.Stopwatch.StartNew();

            foreach (var script in scripts)
            {
                done &= CompileFile(script, silent);
                isDone &= done;

                // Stops compiling further scripts; their assemblies are never added in this run.
                if (!isDone & breakOnError)
                {
                    break;
                }

                CompileProgressEvent?.Invoke((float)index / scriptCount, script.projectItem?.assetData.name);
                index++;

                // Unless yielding per script is skipped, give the frame back
                // (restoring max FPS) once this frame's compile budget is spent.
                if (!skipYieldPerScript
                    && frameBudgetSw.ElapsedMilliseconds >= compileFrameBudgetMs)
                {
                    FPSManager.SetMaxFPS();
                    yield return null;
                    // Restarted after the frame resumes, so the budget counts only compile time in
                    // the new frame. The check runs after each script, so one long script can
                    // overrun the budget; with 16 ms and scripts of 5 ms each, the yield comes
                    // after the fourth script at 20 ms.
                    frameBudgetSw.Restart();
                }
            }

            // Resolution runs only when every file parsed; otherwise the stage goes straight to
            // reporting.
            if (done)
            {
                for (int i = startIndex; i < compileAssembly.assemblies.Count; i++)
                {
                    var assembly = compileAssembly.assemblies[i];
                    // Marks each new assembly with the stage it came from; Compile reads this flag
                    // when pruning before an incremental compile.
                    assembly.isFramework = isFramework;

                    Script script = null;

                    if (assembly.kind == AssemblyKind.Class)
                    {
                        script = ((Class)assembly).script;
                    }
                    else if (assembly.kind == AssemblyKind.Enum)
                    {
                        script = ((Enum)assembly).script;
                    }

                    // Validate usings walking up the namespace chain (innermost first).
                    if (script != null)
                    {
                        // The parent of a class or enum is the Namespace it was declared in, and
                        // each namespace's parent is the enclosing one, ending at the file's root
                        // Namespace, whose parent is null.
                        Namespace walk = (Namespace)assembly.parent;
                        while (walk != null)
                        {
                            foreach (var item in walk.usings)
                            {
                                // A using is accepted when any assembly's full name starts with
                                // the using name plus a dot. Using Global.Shapes matches a class
                                // Global.Shapes.Circle but not Global.ShapesExtra.Box.
                                int targetIndex = compileAssembly.assemblies.FindIndex(
                                    obj => obj.fullname.StartsWith(item.name + "."));

                                if (targetIndex == -1)
                                {
                                    LogParseError(silent, script,
                                        "Cannot find provided namespace in project", item.index, item.index);
                                    isDone = false;

                                    // Leaves only this namespace's usings. The walk moves on to
                                    // the parent, and the breakOnError checks after the member
                                    // loop end the assembly loop.
                                    if (breakOnError)
                                        break;
                                }
                            }
                            walk = (Namespace)walk.parent;
                        }
                    }

                    if (assembly.kind == AssemblyKind.Class)
                    {
                        var cls = (Class)assembly;

                        if (assembly.subs != null)
                        {
                            foreach (var subAssembly in assembly.subs)
                            {
                                subAssembly.isFramework = isFramework;

                                if (subAssembly.kind == AssemblyKind.Property)
                                {
                                    var subAssemblyProperty = (Property)subAssembly;
                                    // Resolves the declared type name starting from the property
                                    // itself: enclosing namespaces and their usings first, then
                                    // Global, then libraries.
                                    var resolvedAndAssignment = FindAssemblyIncludingUsings(subAssembly, subAssemblyProperty.type);

                                    if (resolvedAndAssignment == null && subAssemblyProperty.type != null)
                                    {
                                        // The error span is found from the match of
                                        // Regexes.lastNonBlank in the text before the property
                                        // name, stepping back by the type's length to cover the
                                        // type name.
                                        Match lnbMatch = Regexes.lastNonBlank.Match(
                                            subAssemblyProperty.addr.script.code, 0, subAssemblyProperty.addr.start - 1);
                                        LogParseError(silent, cls.script, $"{subAssemblyProperty.type} cannot be found in assemblies",
                                            lnbMatch.Index - subAssemblyProperty.type.Length, lnbMatch.Index);
                                        isDone = false;
                                        if (breakOnError)
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // cls stores the resolved type's index in the flat
                                        // assembly list, the same value that type uses as addr.c.
                                        subAssemblyProperty.cls = resolvedAndAssignment.addr.c;
                                        subAssemblyProperty.returnAssembly = resolvedAndAssignment;
                                    }

                                    // att holds a field initializer built by
                                    // GenerateStaticExecutionCode. It is checked here, after types
                                    // resolve, because the property's returnAssembly is only known
                                    // from this point on.
                                    if (subAssemblyProperty.att != null)
                                    {
                                        if (subAssemblyProperty.att.assembly == null)
                                        {
                                            LogParseError(silent, script, $"Expression returns no value",
                                                subAssemblyProperty.att.index + 1, subAssemblyProperty.att.index + 1);
                                            isDone = false;

                                            if (breakOnError) break;
                                        }
                                        else if(!CompareParameterAssemblies(subAssemblyProperty.att.assembly, subAssemblyProperty.returnAssembly))
                                        {
                                            LogParseError(silent, script, $"Mismatching equation type. Property expects {subAssemblyProperty.type} value",
                                                subAssemblyProperty.att.index + 1, subAssemblyProperty.att.index + 1 + subAssemblyProperty.name.Length);
                                            isDone = false;

                                            if (breakOnError)
                                                break;
                                        }
                                    }
                                }

                                if (subAssembly.kind == AssemblyKind.Method)
                                {
                                    var subAssemblyMethod = (Method)subAssembly;
                                    // A method's return type and every parameter type are resolved
                                    // the same way as field types, starting from the method
                                    // itself.
                                    var returnAssembly = FindAssemblyIncludingUsings(subAssembly, subAssemblyMethod.type);

                                    if (returnAssembly == null)
                                    {
                                        LogParseError(silent, cls.script, $"{subAssemblyMethod.type} cannot be found in assemblies",
                                            subAssemblyMethod.index, subAssemblyMethod.index + subAssemblyMethod.type.Length);
                                        isDone = false;

                                        if (breakOnError) break;
                                    }
                                    else
                                    {
                                        subAssemblyMethod.returnAssembly = returnAssembly;
                                    }

                                    if (subAssemblyMethod.subs != null)
                                    {
                                        // Rebuilds the signature from resolved full names in
                                        // parameter order, in the same ',Global.int,Global.float'
                                        // form that AddStaticLibrary writes, so overload matching
                                        // compares framework, library and script methods alike. A
                                        // parameter whose type fails to resolve is left out of the
                                        // string.
                                        StringBuilder paramSignature = new StringBuilder(100);

                                        foreach (Property param in subAssemblyMethod.subs)
                                        {
                                            var paramAssembly = FindAssemblyIncludingUsings(subAssembly, param.type);

                                            if (paramAssembly == null)
                                            {
                                                LogParseError(silent, cls.script, $"{param.type} cannot be found in assemblies",
                                                                param.index, param.index + param.type.Length);
                                                isDone = false;

                                                if (breakOnError) break;
                                            }
                                            else
                                            {
                                                param.returnAssembly = paramAssembly;
                                                paramSignature.Append(",").Append(paramAssembly.fullname);
                                            }
                                        }

                                        subAssemblyMethod.signature = paramSignature.ToString();
                                    }

                                    if (!isDone & breakOnError) break;
                                }

                                // Events get the same parameter resolution and signature string.
                                // Later, += and -= compare this signature with the handler
                                // method's signature by plain string equality.
                                if (subAssembly.kind == AssemblyKind.Event)
                                {
                                    var subAssemblyEvent = (Event)subAssembly;

                                    if (subAssemblyEvent.subs != null)
                                    {
                                        StringBuilder paramSignature = new StringBuilder(100);

                                        foreach (Property param in subAssemblyEvent.subs)
                                        {
                                            var paramAssembly = FindAssemblyIncludingUsings(subAssembly, param.type);

                                            if (paramAssembly == null)
                                            {
                                                LogParseError(silent, cls.script, $"{param.type} cannot be found in assemblies",
                                                                param.index, param.index + param.type.Length);
                                                isDone = false;

                                                if (breakOnError) break;
                                            }
                                            else
                                            {
                                                param.returnAssembly = paramAssembly;
                                                paramSignature.Append(",").Append(paramAssembly.fullname);
                                            }
                                        }

                                        subAssemblyEvent.signature = paramSignature.ToString();
                                    }

                                    if (!isDone & breakOnError) break;
                                }
                            }
                        }
                    }

                    if (!isDone & breakOnError)
                    {
                        break;
                    }
                }

                if (done || !breakOnError)
                {
                    for (int i = startIndex; i < compileAssembly.assemblies.Count; i++)
                    {
                        var assembly = compileAssembly.assemblies[i];

                        if (assembly.kind == AssemblyKind.Class)
                        {
                            var cls = (Class)assembly;
                            // Restores the counter to where the class's declarations ended, so
                            // locals in its method bodies get slots after all fields and
                            // parameters. The locals of all methods in one class share one rising
                            // sequence.
                            propertyOrder = cls.cache;

                            if (assembly.subs != null)
                            {
                                foreach (var subAssembly in assembly.subs)
                                {
                                    if (subAssembly.kind == AssemblyKind.Method)
                                    {
                                        var subAssemblyMethod = (Method)subAssembly;
                                        // Bodies are parsed only now, after every type of the
                                        // stage has been declared and resolved, so a body may use
                                        // classes from any file regardless of file order.
                                        isDone &= ParseContext(cls.script, (Scope)subAssemblyMethod.contextScope, subAssemblyMethod.context, silent);
                                        if (!isDone & breakOnError) break;

                                        // properties holds the variables registered through
                                        // AddMethodVariable for this method; each gets the index
                                        // of its resolved type.
                                        if (subAssemblyMethod.properties != null)
                                        {
                                            foreach (Property property in subAssemblyMethod.properties)
                                            {
                                                var paramAssembly = FindAssemblyIncludingUsings(subAssemblyMethod, property.type);

                                                if (paramAssembly != null)
                                                {
                                                    property.cls = paramAssembly.addr.c;
                                                }
                                                else
                                                {
                                                    // This error carries no source position, so it is
                                                    // reported at offset 0 of the script.
                                                    LogParseError(silent, cls.script,
                                                        $"Parameter type '{property.type}' on method '{subAssemblyMethod.name}' of class '{cls.name}' cannot be resolved", 0, 0);
                                                    isDone = false;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (!isDone & breakOnError) break;
                    }

                    if (isDone || !breakOnError)
                    {
                        if (isFramework)
                        {
                            // Framework stage only: each library method parameter gets the index
                            // of the assembly named by its return assembly, looked up now that the
                            // framework's own types are registered.
                            foreach (var libraryAssembly in compileAssembly.libraries)
                            {
                                if (libraryAssembly.subs != null)
                                {
                                    foreach (var libraryMethod in libraryAssembly.subs)
                                    {
                                        if (libraryMethod.subs != null)
                                        {
                                            foreach (var methodParameter in libraryMethod.subs)
                                            {
                                                var paramAssembly = FindAssemblyIncludingUsings(libraryMethod, methodParameter.returnAssembly?.name);

                                                if (paramAssembly != null)
                                                {
                                                    ((Property)methodParameter).cls = paramAssembly.addr.c;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (!isFramework)
                        {
                            // Unlike the loops above, this one starts at 0, so classes from the
                            // framework stage are cleaned up again and flattened along with the
                            // project's own.
                            for (int i = 0; i < compileAssembly.assemblies.Count; i++)
                            {
                                var assembly = compileAssembly.assemblies[i];
                                if (assembly.kind == AssemblyKind.Class)
                                {
                                    // Restores each method's opList, which ParseContext emptied,
                                    // and folds redundant nested Evals.
                                    CleanupClassMethods((Class)assembly);
                                }

                                if (generateCode)
                                {
                                    // Moves every nested member into projectAssembly.subs with its
                                    // parent link cleared, which removes parent back-references
                                    // before serialization.
                                    FlattenNestedStructure(compileAssembly, assembly);
                                }
                            }
                            foreach (var libraryAssembly in compileAssembly.libraries)
                            {
                                if (generateCode)
                                {
                                    FlattenNestedStructure(compileAssembly, libraryAssembly);
                                }
                            }
                        }
                    }
                }
            }

            if (isDone || !breakOnError)
            {
                // A successful framework stage reports with no data; Compile's callback then
                // starts the project stage.
                if (isFramework)
                {
                    if (!silent)
                    {
                        Console.Log("Framework compilation completed with SUCCESS");
                    }
                    callback(isDone, null, compileAssembly);
                }
                else
                {
                    string data = null;
                    if (generateCode)
                    {
                        // ReferenceLoopHandling.Ignore skips a reference back to an object already
                        // being written, such as a library whose returnAssembly is itself. Null
                        // values are left out of the JSON.
                        var settings = new JsonSerializerSettings()
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            TypeNameHandling = TypeNameHandling.None,
                            MaxDepth = 100,
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                        };
                        data = JsonConvert.SerializeObject(compileAssembly, Formatting.None, settings);
                        // The callback receives this new, empty ProjectAssembly together with the
                        // JSON text, not the assembly that was serialized.
                        compileAssembly = new ProjectAssembly();
                    }
                    if (!silent)
                    {
                        Console.Log("Project compilation completed with SUCCESS");
                    }
                    // Also reached with isDone false when breakOnError is off and errors were
                    // logged, so a caller has to check the flag as well as the data.
                    callback(isDone, data, compileAssembly);
                    CompileCompletionEvent?.Invoke(isDone);
                }
            }
            else
            {
                if (!silent)
                {
                    if (isFramework)
                    {
                        Console.Log("Framework compilation failed with ERROR", Console.LogType.Error);
                    }
                    else
                    {
                        Console.Log("Project compilation failed with ERROR", Console.LogType.Error);
                    }
                }
                // A failed stage hands back no assembly; compileAssembly itself is left as it is
                // at this point.
                callback(isDone, null, null);
                CompileCompletionEvent?.Invoke(isDone);
            }
        }

        // Runs CleanupContext on the context of every method of the class.
        private void CleanupClassMethods(Class cls)
        {
            for (int i = 0; i < cls.subs.Count; i++)
            {
                if (cls.subs[i].kind == AssemblyKind.Method)
                {
                    CleanupContext(((Method)cls.subs[i]).context);
                }
            }
        }

        // Recursive walker for Context.ops trees. Rebuilds opList from ops when
        // it is shorter, and folds an Eval whose only attribute is a Context
        // holding a single Eval op into that single op.
        private void CleanupContext(Context context)
        {
            if (context.ops == null)
            {
                return;
            }

            // ParseContext clears opList once a block is parsed, so after parsing it is shorter
            // than ops and is rebuilt here from the ops array.
            if (context.opList.Count < context.ops.Length)
            {
                context.opList = new List<Op>(context.ops);
            }

            for (int i = 0; i < context.ops.Length; i++)
            {
                var op = context.ops[i];
                if (op.atts != null)
                {
                    for (int j = 0; j < op.atts.Count; j++)
                    {
                        var att = op.atts[j];
                        if (att.type == AttType.Context)
                        {
                            // Nested contexts are cleaned first, so the fold below only sees inner
                            // contexts that are already folded.
                            CleanupContext((Context)att);
                        }
                    }

                    // Folds Eval(Context[Eval x]) into Eval x. An outer Eval whose only attribute
                    // is a context holding exactly one Eval is replaced by that inner Eval, and
                    // any contexts it carries are reparented to this context.
                    if (op.op == Operand.Eval && op.atts.Count == 1 && op.atts[0].type == AttType.Context)
                    {
                        var inner = (Context)op.atts[0];
                        if (inner.ops != null && inner.ops.Length == 1 && inner.ops[0].op == Operand.Eval)
                        {
                            context.ops[i] = inner.ops[0];
                            for (int k = 0; k < context.ops[i].atts.Count; k++)
                            {
                                if (context.ops[i].atts[k].type == AttType.Context)
                                {
                                    ((Context)context.ops[i].atts[k]).parent = context;
                                }
                            }

                            // Rebuilt after a fold because the ops array was changed in place.
                            context.opList = new List<Op>(context.ops);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recursively wraps the operands of looser operators into their own Eval contexts, one
        /// band of precedenceBands per level. Once a context has passed the last band, it goes on
        /// to the dot, sign and multiplicative grouping passes.
        /// </summary>
        private void SplitPrecedenceOperations(Context context, int band = 0)
        {
            if (band >= precedenceBands.Length)
            {
                SplitDotOperations(context);
                return;
            }

            List<(int StartIndex, int Length)> indexReferences = null;

            int lowestIndex = 0;

            for (int i = 0; i < context.ops.Length; i++)
            {
                // Each operator of this band closes the group before it; lowestIndex marks where
                // the next group starts.
                if (Array.IndexOf(precedenceBands[band], context.ops[i].op) >= 0)
                {
                    if (indexReferences == null)
                    {
                        indexReferences = new List<(int StartIndex, int Length)>();
                    }
                    // The length excludes the operator itself: for [a, ==, b] the first group is
                    // (0, 1) and the last, added after the loop, is (2, 1).
                    int length = i - lowestIndex;
                    indexReferences.Add((lowestIndex, length));
                    lowestIndex = i + 1;
                }
            }

            if (indexReferences != null)
            {
                // Adds the group after the last operator of this band.
                indexReferences.Add((lowestIndex, context.ops.Length - lowestIndex));
                // Processed from the last group backwards, because CombineOperations replaces a
                // run of ops with one Eval, which would shift the start index of any later group.
                for (int i = indexReferences.Count - 1; i >= 0; i--)
                {
                    var indexReference = indexReferences[i];
                    // A single-op group is already one operand and stays in place.
                    if (indexReferences[i].Length > 1)
                    {
                        var combinedContext = CombineOperations(context, indexReference.StartIndex, indexReference.Length);
                        SplitPrecedenceOperations(combinedContext, band + 1);
                    }
                }
            }

            // Whether or not anything was grouped, the outer context continues through the later
            // bands and finally the dot, sign and multiplicative passes.
            SplitPrecedenceOperations(context, band + 1);
        }

        /// <summary>
        /// Groups a value with the member accesses that follow it, so [a, .b, .c, +, d] becomes
        /// [Eval(a, .b, .c), +, d] and the chain is evaluated before the addition. Grouping is
        /// skipped when the last op is an Equal, and when the list is only one operand followed by
        /// dots, as in [a, .b, .c], which is already a single chain.
        /// </summary>
        private void SplitDotOperations(Context context)
        {
            for (int i = 0; i < context.ops.Length; i++)
            {
                var op = context.ops[i];

                if (op.atts != null)
                {
                    if (op.op == Operand.Dot)
                    {
                        if (context.ops[context.ops.Length-1].op != Operand.Equal)
                        {
                            if (context.ops.Length - 1 !=
                                context.opList.FindAll(x => x.op == Operand.Dot).Count)
                            {
                                // Combines the operand before the dot with the dot op itself.
                                // Index i then points at whatever followed, and the while loop
                                // moves any further consecutive dot ops into the same group.
                                var combinedContext = CombineOperations(context, i - 1, 2);
                                SplitMinusOperations(combinedContext);

                                while (i <= context.ops.Length - 1 && context.ops[i].op == Operand.Dot)
                                {
                                    combinedContext.MoveOperation(context.ops[i]);
                                }
                            }
                        }
                    }
                }
            }

            SplitMinusOperations(context);
        }

        /// <summary>
        /// Handles signs inside an expression. Scanning from the end, each [operator from
        /// minusOperations, Minus, Eval] triple gets its Minus and Eval wrapped into one Eval
        /// before multiplicative grouping runs. A Minus at index 0 has no left operator; it is left
        /// for DetermineExactContextType, which accepts a leading Plus, Minus or Not.
        /// </summary>
        private void SplitMinusOperations(Context context)
        {
            // Walking down from the end keeps indices below i valid after a combine replaces two
            // ops with one.
            for (int i = context.ops.Length - 1; i >= 2; i--)
            {
                if (context.ops[i].op == Operand.Eval && 
                    context.ops[i-1].op == Operand.Minus &&
                    Array.IndexOf(minusOperations, context.ops[i - 2].op) >= 0)
                {
                    var combinedContext = CombineOperations(context, i - 1, 2);
                    SplitArithmeticOperations(combinedContext);
                }
            }

            SplitArithmeticOperations(context);
        }


        /// <summary>
        /// Wraps each run of multiplicative operations into one Eval, so * / % bind tighter than
        /// the + and - left in the outer list. For [a, *, b, +, c] the run (0, 3) is found and
        /// wrapped. For [a, *, b, /, c] the second operator's left operand is at index 2, the last
        /// index of the previous run, so that run is extended to (0, 5) instead of starting a new
        /// one.
        /// </summary>
        private void SplitArithmeticOperations(Context context)
        {
            List<(int StartIndex, int Length)> indexReferences = null;

            int startIndex = -1;

            for (int i = 0; i < context.ops.Length; i++)
            {
                if (Array.IndexOf(arithmeticOperations, context.ops[i].op) >= 0)
                {
                    // startIndex is the left operand of the operator just seen; the range is
                    // recorded once the following non-operator, the right operand, is reached.
                    startIndex = i - 1;
                }
                else if (startIndex > -1)
                {
                    if (indexReferences == null)
                    {
                        indexReferences = new List<(int StartIndex, int Length)>();
                    }
                    if (indexReferences.Count > 0 && indexReferences[indexReferences.Count - 1].StartIndex +
                        indexReferences[indexReferences.Count - 1].Length - 1 == startIndex)
                    {
                        var reference = indexReferences[indexReferences.Count - 1];
                        // Only the operator and the right operand are new; the left operand is
                        // already the last op of the previous run.
                        int length = i - startIndex;
                        reference.Length += length;
                        indexReferences[indexReferences.Count - 1] = reference;
                    }
                    else
                    {
                        // Left operand, operator and right operand: three ops for a single
                        // operation.
                        int length = i - startIndex + 1;
                        indexReferences.Add((startIndex, length));
                    }
                    startIndex = -1;
                }
            }
            // Covers a list that ends on a multiplicative operator, recording from its left
            // operand to the end.
            if (startIndex > 0)
            {
                if (indexReferences == null)
                {
                    indexReferences = new List<(int StartIndex, int Length)>();
                }
                int length = context.ops.Length - startIndex;
                indexReferences.Add((startIndex, length));
            }

            if (indexReferences != null)
            {
                // Backwards for the same reason as in SplitPrecedenceOperations: combining shifts
                // the indices of later runs.
                for (int i = indexReferences.Count - 1; i >= 0; i--)
                {
                    var indexReference = indexReferences[i];
                    if (indexReferences[i].Length > 1)
                    {
                        CombineOperations(context, indexReference.StartIndex, indexReference.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Adds an Eval op at index whose attribute is a new Eval-typed Context, then moves length
        /// ops into it. Each move reads the op right after the new Eval, so the loop depends on
        /// MoveOperation taking the op out of this context, letting the next op of the group slide
        /// into that slot.
        /// </summary>
        private Context CombineOperations(Context context, int index, int length)
        {
            Context combinedContext = context.AddOperation(Operand.Eval, index).AddAttribute<Context>(null, context.ops[index].index);
            combinedContext.cmd = CommandType.Eval;
            for (int i = 0; i < length; i++)
            {
                combinedContext.MoveOperation(context.ops[index + 1]);
            }
            return combinedContext;
        }


        /// <summary>
        /// Depth-first: each child's own descendants are moved before the child itself. For a class
        /// whose members are 'this', 'null' and a method with parameter p, the list receives this,
        /// null, p and then the method. Every moved assembly loses its parent link and takes
        /// isFramework from its parent, and each level's subs list is emptied after its children
        /// are moved.
        /// </summary>
        private void FlattenNestedStructure(ProjectAssembly projectAssembly, Assembly assembly)
        {
            if (assembly.subs != null)
            {
                for (int i = 0; i < assembly.subs.Count; i++)
                {
                    var subAssembly = assembly.subs[i];
                    subAssembly.isFramework = assembly.isFramework;

                    FlattenNestedStructure(projectAssembly, subAssembly);
                    subAssembly.parent = null;

                    projectAssembly.subs.Add(subAssembly);
                }
                assembly.subs.Clear();
            }
        }

        /// <summary>
        /// Resolves a short type name from a starting assembly outwards. At each enclosing
        /// namespace it tries the namespace's name plus the short name, then each using in
        /// declaration order. After the chain it tries Global plus the name among
        /// compileAssembly.assemblies, and finally a library whose full name equals the name as
        /// given. The first match wins, so an inner namespace's type hides one of the same name
        /// reached through a using or an outer namespace.
        /// </summary>
        private Assembly FindAssemblyIncludingUsings(Assembly assembly, string name)
        {
            while (assembly != null)
            {
                if (assembly.kind == AssemblyKind.Namespace)
                {
                    string curr = assembly.name;
                    string fullName = $"{curr}.{name}";
                    Assembly target = compileAssembly.assemblies.Find(obj => obj.fullname == fullName);

                    if (target != null)
                    {
                        return target;
                    }

                    foreach (var item in ((Namespace)assembly).usings)
                    {
                        fullName = item.name + "." + name;
                        target = compileAssembly.assemblies.Find(obj => obj.fullname == fullName);
                        if (target != null)
                        {
                            return target;
                        }
                    }
                }

                // Assemblies that are not namespaces, such as methods and classes, are passed over
                // on the way up.
                assembly = assembly.parent;
            }

            {
                var fullName = "Global." + name;
                Assembly target = compileAssembly.assemblies.Find(obj => obj.fullname == fullName);

                if (target != null)
                {
                    return target;
                }
            }

            {
                // Libraries are compared against the name exactly as passed, with no Global prefix
                // added.
                Assembly target = compileAssembly.libraries.Find(obj => obj.fullname == name);

                if (target != null)
                {
                    return target;
                }
            }

            return null;
        }

        /// <summary>
        /// Parses one script into declarations. Comments are blanked to spaces of the same length,
        /// so every regex match position still indexes script.code, which ParseScopes and the error
        /// positions read. The file becomes a Scope tree under a fresh root scope and then
        /// assemblies under a fresh root Namespace; the second step runs only when the first
        /// succeeded.
        /// </summary>
        private bool CompileFile(Script script, bool silent)
        {
            if (!silent)
            {
                if (script.projectItem == null)
                {
                    Console.Log("... compiling " + script.fileName);
                }
                else 
                {
                    Console.Log("... compiling " + script.projectItem.FullPathName);
                }
            }

            var code = script.code;

            var matches = Regexes.regexComments.Matches(script.code);

            if (matches.Count > 0)
            {
                var sb = new StringBuilder();
                int index = 0;

                for (int mi = 0; mi < matches.Count; mi++)
                {
                    var match = matches[mi];
                    int startIndex = match.Index;
                    int endIndex = match.Index + match.Length;
                    sb.Append(code.Substring(index, startIndex - index));
                    // Replaces the comment with the same number of spaces, keeping every later
                    // offset unchanged.
                    sb.Append("".PadLeft(endIndex - startIndex, ' '));
                    index = endIndex;
                }
                sb.Append(code.Substring(index, code.Length - index));
                code = sb.ToString();
            }

            // One Match object is advanced with NextMatch through the whole file. ParseScopes
            // takes it by reference, so nested groups continue where the inner call stopped.
            var contextMatch = Regexes.regexContext.Match(code, 0, code.Length);

            // The root scope has no parentScope. ParseScopes treats it as group type None and
            // reports a closing bracket there as unexpected.
            var scope = new Scope();

            bool success = ParseScopes(script, scope, ref contextMatch, silent);

            if (success)
            {
                // A fresh root Namespace per file, with no parent; ParseSection uses that missing
                // parent to apply the root-level keyword rules.
                Assembly namespaceAssembly = new Namespace();
                success = ParseScopesIntoAssembly(script, namespaceAssembly, scope, silent);
            }

            return success;
        }


        /// <summary>
        /// Builds the Scope tree for one group. Tokens are added to the current section of
        /// parentScope. A ';' ends a section; an opening bracket or quote starts a child scope
        /// parsed by a recursive call; an assignment operator starts an Equation child that ends
        /// with its ';'; and ':' starts a Colon child for a case body. The call returns at the
        /// group's closing token with match still on it, so the caller's NextMatch moves past it.
        /// </summary>
        private bool ParseScopes(Script script, Scope parentScope, ref Match match, bool silent)
        {
            GroupType groupType = GroupType.None;

            // Only non-root scopes carry a group type; at the root everything is treated as None.
            if (parentScope.parentScope != null)
            {
                groupType = parentScope.groupType;
            }

            var code = script.code;

            while (match.Success)
            {
                Scope scope = null;

                // Inside single quotes no token is recorded; the closing-quote handling below
                // turns the whole text into one scope.
                if (groupType == GroupType.Apostrophe || groupType == GroupType.QuatationMark)
                {

                }
                else
                if (match.Length == 1 && code[match.Index] == '\n')
                {

                }
                else
                if (match.Length == 1 && code[match.Index] == ';')
                {
                    // The ';' is kept as the last scope of its statement, which later checks such
                    // as '; expected' look for.
                    scope = new Scope();
                    scope.start = match.Index;
                    scope.end = match.Index + match.Length;
                    scope.code = match.Value;

                    scope.parentScope = parentScope;

                    parentScope.AddScope(scope);

                    // An Equation scope ends at its ';' and returns. The ';' stays inside the
                    // equation's section, and the caller starts a new section for the next
                    // statement.
                    if (groupType == GroupType.Equation)
                    {
                        parentScope.end = match.Index + match.Length;
                        return true;
                    }
                    else if (groupType == GroupType.Colon)
                    {
                        // Inside a switch case, `break ;` closes the case: drop both
                        // scopes and the emptied section, then end the case here.
                        if (scope.parentSection.scopes.Count >= 2 &&
                            code.CompareNoMem(scope.parentSection.scopes[scope.parentSection.scopes.Count-2].start,
                                              scope.parentSection.scopes[scope.parentSection.scopes.Count-2].end, "break"))
                        {
                            parentScope.end = match.Index + match.Length;
                            scope.parentSection.RemoveLast();
                            scope.parentSection.RemoveLast();
                            scope.parentScope.sections.Remove(scope.parentSection);
                            return true;
                        }
                        // Any other ';' inside a case body ends one statement of that case.
                        parentScope.AddSection();
                    }
                    else
                    {
                        parentScope.AddSection();
                    }
                }
                else
                if (match.Length == 1 && code[match.Index] == ':')
                {
                    // A ':' opens a Colon scope that gathers the case's statements until a 'break
                    // ;' pair closes it.
                    var colon = new Scope();
                    colon.start = match.Index;
                    colon.parentScope = parentScope;
                    colon.groupType = GroupType.Colon;
                    colon.code = match.Value;
                    parentScope.AddScope(colon);
                    // Moves past the ':' before recursing, so the colon is not read again as
                    // content.
                    match = match.NextMatch();
                    if (!ParseScopes(script, colon, ref match, silent))
                    {
                        return false;
                    }
                    // After the case body the switch body starts a new section, so each case is
                    // its own section beginning with 'case' or 'default'.
                    parentScope.AddSection();
                }
                else
                if (match.Length == 2 && code[match.Index] == '/' && code[match.Index + 1] == '/')
                {
                    // Skips tokens up to the next newline token or the end of the text.
                    do
                    {
                        match = match.NextMatch();

                        if (!match.Success)
                        {
                            break;
                        }
                    }
                    while (match.Length != 1 || code[match.Index] != '\n');
                }
                else
                {
                    int operandIndex = Array.IndexOf(equations, code.Substring(match.Index, match.Length));

                    // An assignment operator starts an Equation scope whose code is the operator;
                    // everything up to the next ';' is parsed into it.
                    if (operandIndex > -1)
                    {
                        var equation = new Scope();
                        equation.start = match.Index;
                        equation.parentScope = parentScope;
                        equation.groupType = GroupType.Equation;
                        equation.code = equations[operandIndex];
                        parentScope.AddScope(equation);

                        match = match.NextMatch();

                        if (!ParseScopes(script, equation, ref match, silent))
                        {
                            return false;
                        }
                        // The equation already consumed the statement's ';', so the next statement
                        // starts in a new section here.
                        parentScope.AddSection();
                    }
                    else
                    {
                        // Any other token, including single-character group openers and closers,
                        // is first added as a plain scope; the bracket handling below replaces or
                        // removes it.
                        scope = new Scope();
                        scope.start = match.Index;
                        scope.end = match.Index + match.Length;
                        scope.code = code.Substring(scope.start, scope.end - scope.start);
                        scope.parentScope = parentScope;

                        parentScope.AddScope(scope);

                        // '++' and '--' get the Equation group type with no children, so
                        // ParseExpression treats 'i ++ ;' like an assignment whose right side it
                        // does not check.
                        if ("++".CompareNoMem(0, 2, match.Value) ||
                            "--".CompareNoMem(0, 2, match.Value))
                        {
                            scope.groupType = GroupType.Equation;
                        }
                    }
                }


                if (match.Length == 1)
                {
                    int matchIndex = match.Index;
                    int groupIndex = Array.FindIndex(groupsOpen, chr => chr == code[matchIndex]);

                    // A double quote is handled without recursion: matches are skipped up to the
                    // next single-character '"' token, and the text between the quotes is taken
                    // verbatim from script.code.
                    if (groupIndex + 1 == (int)GroupType.QuatationMark)
                    {
                        int endIndex = matchIndex;

                        do
                        {
                            match = match.NextMatch();
                            endIndex = match.Index;

                            if (match.Length == 1)
                            {
                                groupIndex = Array.FindIndex(groupsOpen, chr => chr == code[endIndex]);
                                if (groupIndex + 1 == (int)GroupType.QuatationMark)
                                {
                                    break;
                                }
                            }
                        }
                        while (match.Success);

                        // The text ran out before the closing quote.
                        if (!match.Success)
                        {
                            LogParseError(silent, script, string.Format(Errors.expectedGroupClose, '"'), code.Length-1, code.Length-1);
                            return false;
                        }

                        // Drops the plain scope that the opening quote received above.
                        parentScope.sections[parentScope.sections.Count-1].RemoveLast();
                        var stringContainerScope = new Scope();
                        // For "ab" with the opening quote at 10 and the closing one at 13, the
                        // container spans 11 to 13, and the inner scope spans 11 to 12 with code
                        // ab.
                        stringContainerScope.start = matchIndex+1;
                        stringContainerScope.end = endIndex;
                        stringContainerScope.parentScope = parentScope;
                        // groupIndex now comes from the closing quote, which sits at the same
                        // position in groupsOpen, so the type is QuatationMark.
                        stringContainerScope.groupType = (GroupType)(groupIndex + 1);
                        parentScope.AddScope(stringContainerScope);
                        // The container gets exactly one section holding the string scope, which
                        // GenerateExecutionCode reads as sections[0].scopes[0].
                        stringContainerScope.AddSection();

                        var stringScope = new Scope();
                        stringScope.start = matchIndex+1;
                        stringScope.end = endIndex-1;
                        stringScope.code = code.Substring(matchIndex+1, endIndex - matchIndex-1);
                        stringScope.parentScope = parentScope;
                        stringContainerScope.sections[0].AddScope(stringScope);
                    }
                    else
                    if (groupIndex > -1 && groupType != GroupType.Apostrophe && groupType != GroupType.QuatationMark)
                    {
                        // An opening bracket or apostrophe replaces its plain scope with a group
                        // scope that starts one character after it. The recursive call fills it
                        // and returns on the matching closing character.
                        parentScope.sections[parentScope.sections.Count-1].RemoveLast();
                        scope = new Scope();
                        scope.start = matchIndex + 1;
                        scope.parentScope = parentScope;
                        scope.groupType = (GroupType)(groupIndex + 1);
                        parentScope.AddScope(scope);

                        match = match.NextMatch();
                        
                        if (!ParseScopes(script, scope, ref match, silent))
                        {
                            return false;
                        }

                        // A block ends its statement, so 'if (x) { } y = 1 ;' yields two sections.
                        // After 'do' the block stays in the same section as the following while (
                        // ... ) ;.
                        if (scope.groupType == GroupType.CurlyBracket)
                        {
                            var prevScope = parentScope.GetPreviousScope(scope);
                            if (prevScope == null || !code.CompareNoMem(prevScope.start, prevScope.end, "do"))
                            {
                                parentScope.AddSection();
                            }
                        }
                    }
                    else
                    {
                        // Any other single character is checked as a closer of the current group.
                        char groupClose = code[matchIndex];
                        groupIndex = Array.FindIndex(groupsClose, chr => chr == groupClose);

                        if (groupIndex > -1)
                        {
                            bool success = false;

                            // A closer at the root has nothing to close. Inside a group it must
                            // match the group type, so ']' inside '(' is reported with both
                            // characters.
                            if (parentScope.parentScope != null)
                            {
                                success = groupType == (GroupType)(groupIndex + 1);
                                if (!success)
                                {
                                    if (groupType == GroupType.Equation)
                                    {
                                        LogParseError(silent, script, Errors.nonClosedEquation, parentScope.start + 1, parentScope.start + 1);
                                    }
                                    else if (groupType == GroupType.Colon)
                                    {
                                        LogParseError(silent, script, Errors.nonClosedCase, parentScope.start + 1, parentScope.start + 1);
                                    }
                                    else if (groupType != GroupType.None)
                                    {
                                        LogParseError(silent, script, string.Format(Errors.nonMatchingGroupClose, groupsClose[groupIndex], groupsClose[(int)groupType - 1]), matchIndex, matchIndex);
                                    }
                                }
                            }
                            else
                            {
                                LogParseError(silent, script, string.Format(Errors.unexpectedGroupClose, groupsClose[groupIndex]), matchIndex, matchIndex);
                            }

                            if (parentScope.parentScope != null)
                            {
                                // scope is null only when nothing was recorded this turn, which is
                                // the case inside an apostrophe group. The whole quoted text, from
                                // the group start to the closer, then becomes one scope.
                                if (scope == null)
                                {
                                    scope = new Scope();
                                    scope.start = parentScope.start;
                                    scope.end = matchIndex;
                                    scope.code = code.Substring(scope.start, scope.end - scope.start);
                                    scope.parentScope = parentScope;
                                    parentScope.AddScope(scope);
                                    parentScope.end = scope.end;
                                }
                                else
                                {
                                    // Otherwise the closer's own plain scope is removed again,
                                    // along with its section if that leaves it empty. For '( )'
                                    // this leaves the group with no sections at all.
                                    parentScope.RemoveLastScope();
                                    parentScope.end = scope.start;
                                }
                            }

                            // Returns on the closing character; success is false when the closer
                            // did not match the group.
                            return success;
                        }
                    }
                }

                match = match.NextMatch();
            }

            // Running out of tokens inside a group means it was never closed. The error is placed
            // at the end of the text, and the expected closing character comes from the character
            // before the scope start; an equation or case, which opens with no bracket, is
            // reported as in the closing-bracket branch above.
            if (groupType == GroupType.Equation)
            {
                LogParseError(silent, script, Errors.nonClosedEquation, parentScope.start + 1, parentScope.start + 1);
            }
            else if (groupType == GroupType.Colon)
            {
                LogParseError(silent, script, Errors.nonClosedCase, parentScope.start + 1, parentScope.start + 1);
            }
            else if (parentScope.parentScope != null)
            {
                var index = Array.FindIndex(groupsOpen, chr => chr == code[parentScope.start - 1]);

                LogParseError(silent, script, string.Format(Errors.expectedGroupClose, groupsClose[index]),
                    code.Length-1, code.Length-1);
            }

            // Drops a trailing section that never received a scope, such as the one opened after
            // the last ';' or block.
            parentScope.RemoveLastEmptySection();

            return true;
        }


        /// <summary>
        /// Records an error. It converts startPos to row and column in script.code, appends a
        /// StackInfo to the static errors list even when silent, writes the message to the Unity
        /// log, and shows it in the Console only when silent is false.
        /// </summary>
        private void LogParseError(bool silent, Script script, string message, int startPos, int endPos)
        {
            UnityEngine.Debug.Log(message);
            var colAndRow = script.code.GetColumnAndRow(startPos);
            int col = colAndRow.column, row = colAndRow.row;
            var stackInfo = new StackInfo(script, message, row, col, startPos, endPos, null);
            errors.Add(stackInfo);
            if(!silent)
            {
                Console.Log(message, Console.LogType.Error, stackInfo);
            }
        }

        /// <summary>
        /// Like LogParseError, but the entry is not added to errors and has no effect on success.
        /// The Console shows it prefixed with 'Warning: ' unless silent is set.
        /// </summary>
        private void LogParseWarning(bool silent, Script script, string message, int startPos, int endPos)
        {
            var colAndRow = script.code.GetColumnAndRow(startPos);
            int col = colAndRow.column, row = colAndRow.row;
            var stackInfo = new StackInfo(script, message, row, col, startPos, endPos, null);
            if(!silent)
            {
                Console.Log("Warning: " + message, Console.LogType.Warning, stackInfo);
            }
        }

        /// <summary>
        /// Feeds each non-empty section of a scope to ParseSection as one declaration for
        /// parentAssembly. It stops at the first failing section unless reportAllErrors is set; in
        /// that case every section is tried and false is returned at the end.
        /// </summary>
        private bool ParseScopesIntoAssembly(Script script, Assembly parentAssembly, Scope parentScope, bool silent)
        {
            bool success = true;

            if (parentScope.sections != null)
            {
                for (int i = 0; i < parentScope.sections.Count; i++)
                {
                    Section section = parentScope.sections[i];

                    // Sections without a scope list are skipped.
                    if (section.scopes != null)
                    {
                        if (!ParseSection(script, parentAssembly, parentScope, section, silent))
                        {
                            success = false;

                            if (!reportAllErrors)
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Turns one statement-level section into declarations for parentAssembly, chosen by its
        /// first token: class, using, namespace, enum or event, a field when no parenthesis or
        /// block appears, and otherwise a method. When parentAssembly is a method or event, the
        /// section is its parameter list, read as 'type name , type name'; for an enum it is the
        /// item list 'name , name'. Any rule that fails logs an error and returns false.
        /// </summary>
        private bool ParseSection(Script script, Assembly parentAssembly, Scope parentScope, Section section, bool silent)
        {
            if (section.scopes.Count == 0)
            {
                LogParseError(silent, script, "Command or identifier expected", parentScope.start - 1, parentScope.start - 1);
                return false;
            }

            Scope firstOfSection = section.scopes[0];

            if (parentAssembly.kind == AssemblyKind.Namespace)
            {
                // At the root of a file only namespace, using, class and enum are allowed. Inside
                // a namespace, namespace itself is refused, so deeper levels come from a dotted
                // name, which the namespace branch joins from its tokens.
                if (parentAssembly.parent == null && firstOfSection.code != "using" && firstOfSection.code != "class" && firstOfSection.code != "namespace" && firstOfSection.code != "enum")
                {
                    LogParseError(silent, script, "Only namespace, using, enum and class keywords are allowed in root", firstOfSection.start, firstOfSection.end);
                    return false;
                }
                if (parentAssembly.parent != null && firstOfSection.code != "using" && firstOfSection.code != "class" && firstOfSection.code != "enum")
                {
                    LogParseError(silent, script, "Only using, enum and class keywords are allowed in namespaces", firstOfSection.start, firstOfSection.end);
                    return false;
                }
            }

            if (firstOfSection.code == ";")
            {
                LogParseError(silent, script, "Unnecessary semi colon ;", firstOfSection.start, firstOfSection.end);
                return false;
            }
            // A statement starting with a bracket, quote or assignment scope is rejected.
            if (firstOfSection.groupType != GroupType.None)
            {
                LogParseError(silent, script, "Statements must start with a valid keyword", firstOfSection.start - 1, firstOfSection.start - 1);
                return false;
            }

            if (firstOfSection.code == "class")
            {
                if (parentAssembly.kind != AssemblyKind.Namespace)
                {
                    LogParseError(silent, script, "Classes can only be defined inside a namespace", firstOfSection.start, firstOfSection.end);
                    return false;
                }
                // The checks require exactly three scopes: 'class', the name and a block. Nothing
                // may follow, and no ';' is produced, because the block ends the section.
                if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.None)
                {
                    LogParseError(silent, script, "A class name expected", firstOfSection.end, firstOfSection.end);
                    return false;
                }
                if (!CheckIfKeywordValidForName(section.scopes[1]))
                {
                    LogParseError(silent, script, "Class name is not valid", section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (CheckIfReservedKeyword(script.code, section.scopes[1]))
                {
                    LogParseError(silent, script, Errors.reservedKeyword, section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                // The name is checked against the whole list of assemblies and libraries, so a
                // class and an enum with the same full name clash, also across files and stages.
                if (CheckClassOrEnumNameAlreadyDefined(section.scopes[1], parentAssembly))
                {
                    LogParseError(silent, script, string.Format("Class name is already defined : {0}",section.scopes[1].code), section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (section.scopes.Count < 3 || section.scopes[2].groupType != GroupType.CurlyBracket)
                {
                    LogParseError(silent, script, "{ is required", section.scopes[1].end, section.scopes[1].end);
                    return false;
                }
                if (section.scopes.Count > 3)
                {
                    LogParseError(silent, script, "No more keyword required", section.scopes[3].start, section.scopes[3].end);
                    return false;
                }

                string className = section.scopes[1].code;
                var cls = new Class();
                cls.fullname = parentAssembly.name + "." + className;
                cls.name = className;
                cls.script = script;
                parentAssembly.AddSubAssembly(cls);
                // Classes join the flat compileAssembly list, and their index there becomes
                // addr.c, the number that members, cls fields and references use to name this
                // class.
                compileAssembly.AddAssembly(cls);
                cls.addr = new Addr(false, compileAssembly.assemblies.Count-1, -1, script, section.scopes[1].start, section.scopes[1].end, cls.kind);
                // Each class numbers its members from zero.
                propertyOrder = 0;
                methodOrder = 0;
                eventOrder = 0;
                // Slot 0 is a 'this' property typed as the class itself.
                Property property = new Property();
                property.name = "this";
                property.index = section.scopes[1].start;
                property.type = cls.name;
                property.cls = cls.addr.c;
                property.addr = new Addr(false, cls.addr.c, propertyOrder, script, section.scopes[1].start, section.scopes[1].end, AssemblyKind.Property);
                propertyOrder++;
                cls.AddSubAssembly(property);

                // Slot 1 is a 'null' property of type 'null' with cls -1, so fields start at slot
                // 2.
                Property nullProperty = new Property();
                nullProperty.name = "null";
                nullProperty.index = section.scopes[1].start;
                nullProperty.type = "null";
                nullProperty.cls = -1;
                nullProperty.addr = new Addr(false, cls.addr.c, propertyOrder, script, section.scopes[1].start, section.scopes[1].end, AssemblyKind.Property);
                propertyOrder++;
                cls.AddSubAssembly(nullProperty);

                // cache carries the next free slot to the body pass in CompileProject.
                cls.cache = propertyOrder;

                // The class body's sections become its fields, methods and events.
                if (!ParseScopesIntoAssembly(script, cls, section.scopes[2], silent))
                {
                    return false;
                }
            }
            else if (firstOfSection.code == "using")
            {
                if (parentAssembly.kind != AssemblyKind.Namespace)
                {
                    LogParseError(silent, script, "Usings can only be defined inside a namespace", firstOfSection.start, firstOfSection.end);
                    return false;
                }
                if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.None)
                {
                    LogParseError(silent, script, "A using name expected", firstOfSection.end, firstOfSection.end);
                    return false;
                }
                if (!CheckIfKeywordValidForDotName(section.scopes[1]))
                {
                    LogParseError(silent, script, "Using name is not valid", section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (((Namespace)parentAssembly).usings.Find(obj => obj.name == section.scopes[1].code) != null)
                {
                    LogParseError(silent, script, "Using with this name is already included", section.scopes[1].end, section.scopes[1].end);
                    return false;
                }
                if (section.scopes.Count < 3 || section.scopes[2].groupType != GroupType.None || section.scopes[section.scopes.Count-1].code != ";")
                {
                    LogParseError(silent, script, "; expected", section.scopes[1].end, section.scopes[1].end);
                    return false;
                }

                // The using name is every scope between the keyword and the final ';' concatenated
                // and prefixed with Global., so it can be compared with full type names.
                string codeString = "";
                for (int i = 1; i < section.scopes.Count - 1; i++)
                {
                    codeString += section.scopes[i].code;
                }
                Using item = new Using();
                item.name = "Global." + codeString;
                // Position of the name, used by CompileProject when no type under this using
                // exists.
                item.index = section.scopes[1].start;
                ((Namespace)parentAssembly).usings.Add(item);
            }
            else if (firstOfSection.code == "namespace")
            {
                if (parentAssembly.kind != AssemblyKind.Namespace)
                {
                    LogParseError(silent, script, "Namespaces can only be defined in root or inside a namespace", firstOfSection.start, firstOfSection.end);
                    return false;
                }
                if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.None)
                {
                    LogParseError(silent, script, "A namespace name expected", firstOfSection.end, firstOfSection.end);
                    return false;
                }
                if (!CheckIfKeywordValidForDotName(section.scopes[1]))
                {
                    LogParseError(silent, script, "Namespace name is not valid", section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                // The last scope must be the namespace's block.
                if (section.scopes.Count < 3 || section.scopes[section.scopes.Count-1].groupType != GroupType.CurlyBracket)
                {
                    LogParseError(silent, script, "{ is required", section.scopes[1].end, section.scopes[1].end);
                    return false;
                }

                // As with using, the scopes between the keyword and the block are joined into one
                // name.
                string codeString = "";
                for (int i = 1; i < section.scopes.Count-1; i++)
                {
                    codeString += section.scopes[i].code;
                }

                Namespace returnAssembly = new Namespace();
                // The full name builds on the parent namespace, so a class inside gets a full name
                // of the form parent name, namespace name, class name joined by dots.
                returnAssembly.name = parentAssembly.name + "." + codeString;
                // Namespaces are only linked into the parent chain and are not added to
                // compileAssembly.assemblies; they are reached through the parent links of their
                // classes and enums.
                parentAssembly.AddSubAssembly(returnAssembly);
                if (!ParseScopesIntoAssembly(script, returnAssembly, section.scopes[section.scopes.Count-1], silent))
                {
                    return false;
                }
            }
            else if (firstOfSection.code == "enum")
            {
                if (parentAssembly.kind != AssemblyKind.Namespace)
                {
                    LogParseError(silent, script, "Enums can only be defined inside a namespace", firstOfSection.start, firstOfSection.end);
                    return false;
                }
                if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.None)
                {
                    LogParseError(silent, script, "An enum name expected", firstOfSection.end, firstOfSection.end);
                    return false;
                }
                if (!CheckIfKeywordValidForName(section.scopes[1]))
                {
                    LogParseError(silent, script, "Enum name is not valid", section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (CheckIfReservedKeyword(script.code, section.scopes[1]))
                {
                    LogParseError(silent, script, Errors.reservedKeyword, section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (CheckClassOrEnumNameAlreadyDefined(section.scopes[1], parentAssembly))
                {
                    LogParseError(silent, script, string.Format("Enum name is already defined : {0}",section.scopes[1].code), section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (section.scopes.Count < 3 || section.scopes[2].groupType != GroupType.CurlyBracket)
                {
                    LogParseError(silent, script, "{ is required", section.scopes[1].end, section.scopes[1].end);
                    return false;
                }
                if (section.scopes.Count > 3)
                {
                    LogParseError(silent, script, "No more keyword required", section.scopes[3].start, section.scopes[3].end);
                    return false;
                }

                string enumName = section.scopes[1].code;

                var returnAssembly = new Enum();
                returnAssembly.name = enumName;
                returnAssembly.script = script;
                returnAssembly.fullname = parentAssembly.name + "." + enumName;
                parentAssembly.AddSubAssembly(returnAssembly);
                // Enums are registered like classes, with their list index as addr.c; the block's
                // single section becomes the items.
                compileAssembly.AddAssembly(returnAssembly);
                returnAssembly.addr = new Addr(false, compileAssembly.assemblies.Count-1, -1, script, section.scopes[1].start, section.scopes[1].end, returnAssembly.kind);
                if (!ParseScopesIntoAssembly(script, returnAssembly, section.scopes[2], silent))
                {
                    return false;
                }
            }
            else if (firstOfSection.code == "event")
            {
                if (parentAssembly.kind != AssemblyKind.Class)
                {
                    LogParseError(silent, script, "Events can only be defined inside a class", firstOfSection.start, firstOfSection.end);
                    return false;
                }
                if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.None)
                {
                    LogParseError(silent, script, "An event name expected", firstOfSection.end, firstOfSection.end);
                    return false;
                }
                if (!CheckIfKeywordValidForName(section.scopes[1]))
                {
                    LogParseError(silent, script, "Event name is not valid", section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (CheckIfReservedKeyword(script.code, section.scopes[1]))
                {
                    LogParseError(silent, script, Errors.reservedKeyword, section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (CheckIfAssemblyAlreadyDefined(section.scopes[1], parentAssembly))
                {
                    LogParseError(silent, script, string.Format("Event name is already defined : {0}", section.scopes[1].code), section.scopes[1].end, section.scopes[1].end);
                    return false;
                }
                if (section.scopes.Count < 3 || section.scopes[2].groupType != GroupType.Parenthesis)
                {
                    LogParseError(silent, script, "( is required", section.scopes[1].end, section.scopes[1].end);
                    return false;
                }
                // The form is 'event Name ( parameters ) ;' with the ';' as the fourth scope.
                if (section.scopes.Count < 4 || section.scopes[3].groupType != GroupType.None || section.scopes[3].code != ";")
                {
                    LogParseError(silent, script, "; expected", section.scopes[2].end, section.scopes[2].end);
                    return false;
                }

                string eventName = section.scopes[1].code;

                var returnAssembly = new Event();
                returnAssembly.name = eventName;
                parentAssembly.AddSubAssembly(returnAssembly);

                // Parameters are parsed before the event receives its address; they use the
                // class's index, which is already set.
                bool success = ParseScopesIntoAssembly(script, returnAssembly, section.scopes[2], silent);
                returnAssembly.addr = new Addr(false, parentAssembly.addr.c, eventOrder, script, section.scopes[1].start, section.scopes[1].end, returnAssembly.kind);
                // Advanced even when parameter parsing failed.
                eventOrder++;
                if (!success)
                {
                    return false;
                }
            }
            else if (parentAssembly.kind != AssemblyKind.Enum && parentAssembly.kind != AssemblyKind.Method && parentAssembly.kind != AssemblyKind.Event &&
                section.scopes.FindIndex(item => item.groupType == GroupType.Parenthesis || item.groupType == GroupType.CurlyBracket) == -1)
            {
                // Namespaces never reach this branch, because only using, class, namespace and
                // enum pass the namespace checks above and each has its own branch.
                if (parentAssembly.kind != AssemblyKind.Class && parentAssembly.kind != AssemblyKind.Method)
                {
                    LogParseError(silent, script, "Variables can only be defined inside a class or a method", firstOfSection.start, firstOfSection.end);
                    return false;
                }
                if (section.scopes.Count < 1 || section.scopes[0].groupType != GroupType.None)
                {
                    LogParseError(silent, script, "A variable type expected", firstOfSection.end, firstOfSection.end);
                    return false;
                }
                if (!CheckIfKeywordValidForName(section.scopes[0]))
                {
                    LogParseError(silent, script, "Variable type is not valid", section.scopes[0].start, section.scopes[0].end);
                    return false;
                }
                if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.None || section.scopes[1].code == ";")
                {
                    LogParseError(silent, script, "A variable name expected", section.scopes[0].end, section.scopes[0].end);
                    return false;
                }
                if (!CheckIfKeywordValidForName(section.scopes[1]))
                {
                    LogParseError(silent, script, "Variable name is not valid", section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (CheckIfReservedKeyword(script.code, section.scopes[1]))
                {
                    LogParseError(silent, script, Errors.reservedKeyword, section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (CheckIfReservedKeyword(script.code, section.scopes[1]))
                {
                    LogParseError(silent, script, Errors.reservedKeyword, section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (CheckIfAssemblyAlreadyDefined(section.scopes[1], parentAssembly))
                {
                    LogParseError(silent, script, string.Format("Property name is already defined : {0}", section.scopes[1].code), section.scopes[1].start, section.scopes[1].end);
                    return false;
                }

                // An Equation scope's code is its operator, so 'int x = 1 ;' passes this test
                // while a compound operator such as '+=' is rejected.
                if (section.scopes.Count > 2 && section.scopes[2].code != "=" && section.scopes[2].code != ";")
                {
                    LogParseError(silent, script, "= or ; expected", section.scopes[2].start, section.scopes[2].end);
                    return false;
                }
                if (section.scopes.Count > 3)
                {
                    LogParseError(silent, script, "No more keyword required", section.scopes[3].start, section.scopes[3].end);
                    return false;
                }

                var property = new Property();

                string type = section.scopes[0].code;
                string name = section.scopes[1].code;

                // A leading '@' is removed from the stored name.
                if (name.StartsWith('@'))
                {
                    name = name.Substring(1);
                }

                // A field written as "type name" with no ';' has only two scopes.
                if (section.scopes.Count < 3)
                {
                    LogParseError(silent, script, Errors.semicolonExpected, section.scopes[1].end, section.scopes[1].end);
                    return false;
                }
                if (section.scopes[2].groupType == GroupType.Equation)
                {
                    // Initializers must be constants: GenerateStaticExecutionCode accepts a signed
                    // number, a bool, a string or a bracketed list of those.
                    var newAtt = GenerateStaticExecutionCode(script, type, section.scopes[2], silent);

                    if (newAtt == null)
                    {
                        return false;
                    }
                    
                    // A bracketed list is converted according to the declared type name; for
                    // example, 'vector3 v = [1.0, 2.0, 3.0] ;' becomes a Vec3 value.
                    if (newAtt.type == AttType.Array)
                    {
                        var converted = ConvertAttArrayToUniData(script, type, (AttArray)newAtt, silent);
                        if (!converted.Success)
                        {
                            return false;
                        }
                        newAtt = converted.att;
                    }

                    // The initializer is type-checked against the field in CompileProject, once
                    // the field's type has resolved.
                    property.att = newAtt;
                }

                property.name = name;
                property.index = section.scopes[1].start;
                property.type = type;
                // The address uses the class index and the field's slot; the span covers the name
                // as written, including any leading '@'.
                property.addr = new Addr(false, parentAssembly.addr.c, propertyOrder, script, section.scopes[1].start, section.scopes[1].start + section.scopes[1].code.Length, property.kind);
                propertyOrder++;
                ((Class)parentAssembly).cache = propertyOrder;
                parentAssembly.AddSubAssembly(property);
            }
            else
            {
                if (section.scopes.Count > 2)
                {
                    if (section.scopes.FindIndex(item => item.groupType == GroupType.Parenthesis || item.groupType == GroupType.CurlyBracket) > -1)
                    {
                        if (parentAssembly.kind != AssemblyKind.Class)
                        {
                            LogParseError(silent, script, "Methods can only be defined inside a class", firstOfSection.start, firstOfSection.end);
                            return false;
                        }
                        if (section.scopes.Count < 1 || section.scopes[0].groupType != GroupType.None)
                        {
                            LogParseError(silent, script, "A return variable type expected", firstOfSection.end, firstOfSection.end);
                            return false;
                        }
                        if (!CheckIfKeywordValidForName(section.scopes[0]))
                        {
                            LogParseError(silent, script, "Return type is not valid", section.scopes[0].start, section.scopes[0].end);
                            return false;
                        }
                        if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.None)
                        {
                            LogParseError(silent, script, "A method name expected", section.scopes[0].end, section.scopes[0].end);
                            return false;
                        }
                        if (!CheckIfKeywordValidForName(section.scopes[1]))
                        {
                            LogParseError(silent, script, "Method name is not valid", section.scopes[1].start, section.scopes[1].end);
                            return false;
                        }
                        if (CheckIfReservedKeyword(script.code, section.scopes[1]))
                        {
                            LogParseError(silent, script, Errors.reservedKeyword, section.scopes[1].start, section.scopes[1].end);
                            return false;
                        }
                        // Overloads are allowed: a method counts as a duplicate only when it has
                        // the same name, ignoring a leading sign, and the same parameter type
                        // list.
                        if (CheckIfMethodAlreadyDefined(section.scopes[1], section.scopes.Count > 2 ? section.scopes[2] : null, parentAssembly))
                        {
                            LogParseError(silent, script, string.Format("Method name is already defined : {0}", section.scopes[1].code), section.scopes[1].start, section.scopes[1].end);
                            return false;
                        }
                        if (section.scopes.Count < 3 || section.scopes[2].groupType != GroupType.Parenthesis)
                        {
                            LogParseError(silent, script, "( expected", section.scopes[1].end + 1, section.scopes[1].end + 1);
                            return false;
                        }
                        if (section.scopes.Count < 4 || section.scopes[3].groupType != GroupType.CurlyBracket)
                        {
                            LogParseError(silent, script, "{ expected", section.scopes[2].end + 1, section.scopes[2].end + 1);
                            return false;
                        }

                        var method = new Method();

                        string type = section.scopes[0].code;
                        string name = section.scopes[1].code;

                        if (name.StartsWith('@'))
                        {
                            name = name.Substring(1);
                        }

                        method.type = type;
                        method.name = name;
                        parentAssembly.AddSubAssembly(method);
                        // Addressed by class index and methodOrder; the span covers the name
                        // without '@'.
                        method.addr = new Addr(false, parentAssembly.addr.c, methodOrder, script, section.scopes[1].start, section.scopes[1].start + name.Length, method.kind);
                        // The parenthesis scope's section is parsed with the method as parent,
                        // which adds each parameter as a sub and as a method variable.
                        var success = ParseScopesIntoAssembly(script, method, section.scopes[2], silent);
                        // The block scope is kept for the body pass. The empty Context receives
                        // the method so statements can look up its locals, parameters and return
                        // type.
                        method.contextScope = section.scopes[3];
                        method.context = new Context();
                        method.context.method = method;
                        method.index = section.scopes[1].start;
                        methodOrder++;

                        if (!success)
                        {
                            return false;
                        }
                    }
                }
            }

            // Parameter list of a method or event. ParseScopes closes a section at each ';', so
            // more than one section means a ';' inside the parentheses.
            if (parentAssembly.kind == AssemblyKind.Method || parentAssembly.kind == AssemblyKind.Event)
            {
                if (parentScope.sections.Count > 1)
                {
                    LogParseError(silent, script, "Termination required", section.scopes[section.scopes.Count - 1].end, section.scopes[section.scopes.Count - 1].end);
                    return false;
                }
                // Steps over 'type name ,' triples: for 'int a , float b' the pairs start at 0 and
                // 3. A trailing comma, as in 'int a ,', gives i + 3 equal to the scope count,
                // which the else branch below reports.
                for (int i = 0; i < section.scopes.Count; i += 3)
                {
                    if (section.scopes[i].groupType != GroupType.None)
                    {
                        LogParseError(silent, script, "A variable type expected", firstOfSection.start, firstOfSection.end);
                        return false;
                    }
                    if (!CheckIfKeywordValidForName(section.scopes[i]))
                    {
                        LogParseError(silent, script, "Variable type is not valid", section.scopes[i].start, section.scopes[i].end);
                        return false;
                    }
                    if (section.scopes.Count <= i+1 || section.scopes[i+1].groupType != GroupType.None)
                    {
                        LogParseError(silent, script, "A variable name expected", section.scopes[i].end, section.scopes[i].end);
                        return false;
                    }
                    if (!CheckIfKeywordValidForName(section.scopes[i + 1]))
                    {
                        LogParseError(silent, script, "Variable name is not valid", section.scopes[i + 1].start, section.scopes[i + 1].end);
                        return false;
                    }
                    if (CheckIfReservedKeyword(script.code, section.scopes[i + 1]))
                    {
                        LogParseError(silent, script, Errors.reservedKeyword, section.scopes[i + 1].start, section.scopes[i + 1].end);
                        return false;
                    }
                    // Two parameters with the same name in one list are an error.
                    if (parentAssembly.subs != null && parentAssembly.subs.Find(p => p.name == section.scopes[i + 1].code) != null)
                    {
                        LogParseError(silent, script, string.Format(Errors.duplicateParameter, section.scopes[i + 1].code), section.scopes[i + 1].start, section.scopes[i + 1].end);
                        return false;
                    }
                    // A parameter named like a member of the class is accepted with a warning.
                    if (CheckIfAssemblyAlreadyDefined(section.scopes[i + 1], parentAssembly.parent))
                    {
                        LogParseWarning(silent, script, string.Format("Variable {0} hides parently defined ones", section.scopes[i + 1].code), section.scopes[i + 1].start, section.scopes[i + 1].end);
                    }
                    else
                    {
                        if (section.scopes.Count < i + 2 || (section.scopes.Count > i + 2 && section.scopes[i+2].code != ","))
                        {
                            LogParseError(silent, script, ", expected", section.scopes[i + 1].end, section.scopes[i + 1].end);
                            return false;
                        }
                        if (i + 3 == section.scopes.Count)
                        {
                            LogParseError(silent, script, "Termination required", section.scopes[i + 1].end, section.scopes[i + 1].end);
                            return false;
                        }
                    }

                    string type = section.scopes[i].code;
                    string name = section.scopes[i + 1].code;

                    var property = new Property();

                    property.type = type;
                    property.name = name;
                    property.index = section.scopes[i].start;
                    // Parameters take slots from the class's sequence (class index,
                    // propertyOrder), the same numbering that fields use.
                    property.addr = new Addr(false, parentAssembly.parent.addr.c, propertyOrder, script, section.scopes[i + 1].start, section.scopes[i + 1].end, property.kind);
                    // Only method parameters become method variables; event parameters are only
                    // subs of the event.
                    if (parentAssembly.kind == AssemblyKind.Method)
                    {
                        ((Method)parentAssembly).AddMethodVariable(propertyOrder, property);
                    }
                    propertyOrder++;
                    ((Class)parentAssembly.parent).cache = propertyOrder;
                    parentAssembly.AddSubAssembly(property);
                }
            }
            // Enum item list 'A , B , C': one section whose names sit at even positions.
            if (parentAssembly.kind == AssemblyKind.Enum)
            {
                if (parentScope.sections.Count > 1)
                {
                    LogParseError(silent, script, "Termination required", section.scopes[section.scopes.Count - 1].end, section.scopes[section.scopes.Count - 1].end);
                    return false;
                }
                // Items are numbered from 0 in order, so for 'Red , Green' Red gets slot 0 and
                // Green slot 1.
                int idx = 0;
                for (int i = 0; i < section.scopes.Count; i += 2)
                {
                    if (section.scopes[i].groupType != GroupType.None)
                    {
                        LogParseError(silent, script, "A name expected", firstOfSection.start, firstOfSection.end);
                        return false;
                    }
                    if (!CheckIfKeywordValidForName(section.scopes[i]))
                    {
                        LogParseError(silent, script, "Name is not valid", section.scopes[i].start, section.scopes[i].end);
                        return false;
                    }
                    if (CheckIfReservedKeyword(script.code, section.scopes[i]))
                    {
                        LogParseError(silent, script, Errors.reservedKeyword, section.scopes[i].start, section.scopes[i].end);
                        return false;
                    }
                    if (CheckIfAssemblyAlreadyDefined(section.scopes[i], parentAssembly))
                    {
                        LogParseError(silent, script, string.Format("Enum item name is already defined : {0}", section.scopes[i].code), section.scopes[i].start, section.scopes[i].end);
                        return false;
                    }
                    if (section.scopes.Count < i + 1 || (section.scopes.Count > i + 1 && section.scopes[i + 1].code != ","))
                    {
                        LogParseError(silent, script, ", expected", section.scopes[i].end, section.scopes[i].end);
                        return false;
                    }
                    // A trailing comma such as 'Red ,' is rejected.
                    if (i + 2 == section.scopes.Count)
                    {
                        LogParseError(silent, script, "Termination required", section.scopes[i + 1].end, section.scopes[i + 1].end);
                        return false;
                    }

                    string name = section.scopes[i].code;

                    var enumItem = new EnumItem();
                    enumItem.name = name;
                    enumItem.addr = new Addr(false, parentAssembly.addr.c, idx++, script, section.scopes[i].start, section.scopes[i].end, enumItem.kind);
                    // Each item's full name is the enum's full name, and its return assembly is an
                    // AssInt.
                    enumItem.fullname = parentAssembly.fullname;
                    enumItem.returnAssembly = new AssInt();
                    parentAssembly.AddSubAssembly(enumItem);
                }
            }

            return true;
        }

        /// <summary>
        /// Converts a bracketed constant list into a typed value by the declared type name. vector3
        /// needs exactly three numbers and quaternion and rgba four, each an Int or Float literal;
        /// list takes any number of elements of any kind. Every problem is logged and checking goes
        /// on, so one call can report several errors. It returns the new AttType and value on
        /// success, and the array's own type with a null value on failure.
        /// </summary>
        private (bool Success, AttType Type, Att att) ConvertAttArrayToUniData(Script script, string targetType, AttArray attArray, bool silent)
        {
            AttType attType = AttType.None;
            AttType oldAttType = attArray.type;
            Att att = null;
            int limit = 0;
            bool success = true;
            // Any other type name leaves attType None and limit 0, so every element is reported
            // both as a type mismatch and as redundant.
            switch (targetType)
            {
                case "vector3":
                        attType = AttType.Float;
                    limit = 3;
                    break;
                case "quaternion":
                    attType = AttType.Float;
                    limit = 4;
                    break;
                case "rgba":
                    attType = AttType.Float;
                    limit = 4;
                    break;
                case "list":
                    attType = AttType.Object;
                    limit = attArray.atts.Count;
                    break;
            }

            int count=0;
            foreach (var obj in attArray.atts)
            {
                if (attType != AttType.Object)
                {
                    if (!(attType == AttType.Float && (obj.type == AttType.Float || obj.type == AttType.Int)))
                    {
                        LogParseError(silent, script, "Type mismatch error", obj.index, obj.index);
                        success = false;
                    }
                }
                count++;

                // Counts past the limit: [1, 2, 3, 4] for vector3 reports only the fourth element
                // as redundant.
                if (count > limit)
                {
                    LogParseError(silent, script, "The parameter is redundant", obj.index, obj.index);
                    success = false;
                }
            }

            // Too few elements, such as [1, 2] for vector3, are reported at the array's position.
            if (attArray.atts.Count < limit)
            {
                LogParseError(silent, script, "Missing parameters on initializer", attArray.index, attArray.index);
                success = false;
            }

            if (success)
            {
                switch (targetType)
                {
                    case "vector3":
                        oldAttType = AttType.Vector3;
                        var vector3 = new Vec3();
                        vector3.assembly = new AssVector3();
                        // Components are taken in order: x, y, z for vector3; x, y, z, w for
                        // quaternion; and r, g, b, a for rgba.
                        vector3.value = new UniData(new Vector3(attArray.atts[0].value.f, attArray.atts[1].value.f, attArray.atts[2].value.f));
                        att = vector3;
                        break;
                    case "quaternion":
                        oldAttType = AttType.Quaternion;
                        var quaternion = new Qua();
                        quaternion.assembly = new AssQuaternion();
                        quaternion.value = new UniData(new qua(attArray.atts[0].value.f, attArray.atts[1].value.f, attArray.atts[2].value.f, attArray.atts[3].value.f));
                        att = quaternion;
                        break;
                    case "rgba":
                        oldAttType = AttType.Color;
                        var rgba = new Col();
                        rgba.assembly = new AssColor   ();
                        rgba.value = new UniData(new Color(attArray.atts[0].value.f, attArray.atts[1].value.f, attArray.atts[2].value.f, attArray.atts[3].value.f));
                        att = rgba;
                        break;

                    case "list":
                        {
                            oldAttType = AttType.List;
                            Lst list = new Lst();
                            var datas = new UniList();
                            // List elements keep their values in order without conversion.
                            foreach (var obj in attArray.atts)
                            {
                                datas.Add(obj.value);
                            }
                            list.value = new UniData(datas);
                            list.assembly = new AssList();
                            att = list;
                        } 

                        break;
                }
            }

            return (success, oldAttType, att);
        }

        /// <summary>
        /// Parses a block. Each section of parentScope is one statement, appended to context by
        /// ParseExpression in order, and parsing stops at the first failure. With onlySection, only
        /// that section is parsed, which the for loop uses for its increment. opList is emptied
        /// afterwards; CleanupContext rebuilds it from ops in the project stage.
        /// </summary>
        private bool ParseContext(Script script, Scope parentScope, Context context, bool silent, Section onlySection = null)
        {
            bool success = true;

            var sections = parentScope.sections;
            if (sections != null)
            {
                for (int si = 0; si < sections.Count; si++)
                {
                    var section = sections[si];
                    if (onlySection == null || section == onlySection)
                    {
                        success &= ParseExpression(script, context, parentScope, section, silent);

                        if (!success)
                        {
                            break;
                        }
                    }
                }
            }

            if (context.opList != null)
            {
                context.opList.Clear();
            }

            return success;
        }

        /// <summary>
        /// Translates one statement into ops on context. If, for, while, switch, else and do go to
        /// ParseCommand. Return, wait, the case and default checks, and break and continue are
        /// handled here directly. So are assignments to an existing variable (second scope is an
        /// Equation) and declarations of a local; anything else is an expression for
        /// GenerateExecutionCode. Errors are logged and reported as false.
        /// </summary>
        private bool ParseExpression(Script script, Context context, Scope parentScope, Section section, bool silent)
        {
            if (section.scopes.Count == 0)
            {
                LogParseError(silent, script, "Command or identifier expected", parentScope.start - 1, parentScope.start - 1);
                return false;
            }

            Scope firstOfSection = section.scopes[0];

            if(firstOfSection.code == ";")
            {
                LogParseError(silent, script, "Unnecessary semi colon ;", firstOfSection.start, firstOfSection.end);
                return false;
            }
            // A statement may begin with a parenthesized expression; any other group at the start
            // is rejected.
            if (firstOfSection.groupType != GroupType.None && firstOfSection.groupType != GroupType.Parenthesis)
            {
                LogParseError(silent, script, "Statements must start with a valid keyword", firstOfSection.start, firstOfSection.end);
                return false;
            }

            if (firstOfSection.code == "if" || firstOfSection.code == "for" || firstOfSection.code == "while" || firstOfSection.code == "switch")
            {
                // Parameter contexts, used for call arguments and the for increment, reject
                // control statements.
                if (context.cmd == CommandType.Parameter)
                {
                    LogParseError(silent, script, string.Format("{0} statements cannot be used inside parenthesis", firstOfSection.code), firstOfSection.start, firstOfSection.end);
                    return false;
                }
                // The form is keyword, parenthesis, block: for 'if (a) { }' the condition is
                // scopes[1] and the body scopes[2].
                if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.Parenthesis)
                {
                    LogParseError(silent, script, "( expected", section.scopes[0].end, section.scopes[0].end);
                    return false;
                }
                if (section.scopes.Count < 3 || section.scopes[2].groupType != GroupType.CurlyBracket)
                {
                    LogParseError(silent, script, "{ expected", section.scopes[1].end, section.scopes[1].end);
                    return false;
                }

                CommandType commandType = CommandType.None;
                switch (firstOfSection.code)
                {
                    case "if":
                        commandType = CommandType.If;
                        break;
                    case "for":
                        commandType = CommandType.For;
                        break;
                    case "while":
                        commandType = CommandType.While;
                        break;
                    case "switch":
                        commandType = CommandType.Switch;
                        break;
                }

                if(!ParseCommand(script, commandType, section, section.scopes[1], context, silent))
                {
                    return false;
                }
            }
            else if (firstOfSection.code == "else")
            {
                // else must follow a section that starts with 'if' or 'else if'. A section
                // starting with a plain 'else' is refused, so 'else' after 'else' fails.
                var prevSection = parentScope.GetPreviousSection(section);
                if (prevSection == null || 
                    prevSection.scopes[0].groupType != GroupType.None || 
                    ((prevSection.scopes[0].code != "if"   && prevSection.scopes[0].code != "else") ||
                    (prevSection.scopes[0].code == "else" && (prevSection.scopes[1].groupType != GroupType.None || prevSection.scopes[1].code != "if"))))
                {
                    LogParseError(silent, script, "else keyword can be used after if or else if statements", firstOfSection.start, firstOfSection.end);
                    return false;
                }

                // 'else if (c) { }' uses scopes[2] as the condition and scopes[3] as the body.
                if (section.scopes.Count > 1 && section.scopes[1].code == "if")
                {
                    if (section.scopes.Count < 3 || section.scopes[2].groupType != GroupType.Parenthesis)
                    {
                        LogParseError(silent, script, "( expected", section.scopes[1].end, section.scopes[1].end);
                        return false;
                    }
                    if (section.scopes.Count < 4 || section.scopes[3].groupType != GroupType.CurlyBracket)
                    {
                        LogParseError(silent, script, "{ expected", section.scopes[2].end, section.scopes[2].end);
                        return false;
                    }

                    if (!ParseCommand(script, CommandType.ElseIf, section, section.scopes[2], context, silent))
                    {
                        return false;
                    }

                }
                else
                {
                    if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.CurlyBracket)
                    {
                        LogParseError(silent, script, "{ expected", section.scopes[0].end, section.scopes[0].end);
                        return false;
                    }

                    if (!ParseCommand(script, CommandType.Else, section, section.scopes[1], context, silent))
                    {
                        return false;
                    }
                }
            }
            else if (firstOfSection.code == "do")
            {
                // do, block, while, parenthesis and ';' are all in one section, because
                // ParseScopes does not end a section at a block that follows do.
                if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.CurlyBracket)
                {
                    LogParseError(silent, script, "{ expected", section.scopes[0].end, section.scopes[0].end);
                    return false;
                }
                if (section.scopes.Count < 3 || section.scopes[2].code != "while")
                {
                    LogParseError(silent, script, "while expected", section.scopes[1].end, section.scopes[1].end);
                    return false;
                }
                if (section.scopes.Count < 4 || section.scopes[3].groupType != GroupType.Parenthesis)
                {
                    LogParseError(silent, script, "( expected", section.scopes[2].end, section.scopes[2].end);
                    return false;
                }
                if (section.scopes.Count < 5 || section.scopes[4].groupType != GroupType.None || section.scopes[4].code != ";")
                {
                    LogParseError(silent, script, "; expected", section.scopes[3].end+1, section.scopes[3].end+1);
                    return false;
                }

                if (!ParseCommand(script, CommandType.Do, section, section.scopes[3], context, silent))
                {
                    return false;
                }
            }
            else if (firstOfSection.code == "return")
            {
                // A non-void method needs 'return', a value and ';' (three or more scopes); a void
                // method allows at most 'return ;'.
                if (context.method.type != "void" && section.scopes.Count < 3)
                {
                    LogParseError(silent, script, "A return value expected", firstOfSection.end, firstOfSection.end);
                    return false;
                }
                if (context.method.type == "void" && section.scopes.Count > 2)
                {
                    LogParseError(silent, script, "Void methods doesn't return any value. ; expected", firstOfSection.end, firstOfSection.end);
                    return false;
                }
                var op = context.AddOperation(Operand.Return);

                if (context.method.type != "void")
                {
                    // The returned value goes into a Context attribute of the Return op.
                    var att = op.AddAttribute<Context>(null, firstOfSection.end);
                    // The value is scopes 1 up to, but not including, the final ';' scope.
                    if (!GenerateExecutionCode(script, firstOfSection.parentScope, att, silent, firstOfSection.parentSection, 1, firstOfSection.parentSection.scopes.Count - 1))
                    {
                        return false;
                    }

                    if (!DetermineExactContextType(script, att, silent))
                    {
                        LogParseError(silent, script, "Cannot determine context type", att.index + 1, att.index + 1);
                        return false;
                    }

                    if (att.attType == AttType.None)
                    {
                        LogParseError(silent, script, "Expression returns no value", att.index + 1, att.index + 1);
                        return false;
                    }

                    // Besides an exact full-name match, a return passes when an int goes to a
                    // float method, the value is null or object, the method returns object, an int
                    // method returns an enum, or an enum method returns an int.
                    if (att.assembly.fullname != context.method.returnAssembly?.fullname)
                    {
                        if (att.assembly.fullname != "Global.int" || context.method.returnAssembly?.fullname != "Global.float")
                        {
                            if (att.assembly.fullname != "Global.null" &&
                                att.assembly.fullname != "Global.object" && context.method.type != "object" &&
                                !(context.method.type == "int" && att.attType == AttType.Enum) &&
                                !(context.method.returnAssembly.kind == AssemblyKind.Enum && att.attType == AttType.Int))
                            {
                                LogParseError(silent, script, string.Format("Return type does not match with the method type. Expecting {0}", context.method.type), att.index + 1, att.index + 1);
                                return false;
                            }
                        }
                    }
                }
            }
            else if (firstOfSection.code == "wait")
            {
                // Accepted forms are 'wait ;' (a frame wait with no value), 'wait break ;', and
                // 'wait frames n ;', 'wait seconds x ;' or 'wait realseconds x ;', where the value
                // is the single token before ';'.
                if (section.scopes[section.scopes.Count - 1].code != ";")
                {
                    LogParseError(silent, script, "Line must be ends with ;", section.scopes[section.scopes.Count - 1].start, section.scopes[section.scopes.Count - 1].end);
                    return false;
                }
                if (section.scopes.Count > 4)
                {
                    LogParseError(silent, script, "Redundant parameter!", section.scopes[4].start, section.scopes[4].end);
                    return false;
                }
                if (section.scopes.Count == 3)
                {
                    string type = section.scopes[1].code;
                    if (type != "frames" && type != "seconds" && type != "realseconds" && type != "break")
                    {
                        LogParseError(silent, script, "Invalid parameter! Must contain any of (frames, seconds or realseconds, break)", section.scopes[1].start, section.scopes[1].end);
                        return false;
                    }
                    if (type != "break")
                    {
                        LogParseError(silent, script, "Missing parameter: A value is required", section.scopes[2].end, section.scopes[2].end);
                        return false;
                    }
                    context.AddOperation(Operand.WaitBreak);
                }
                else if (section.scopes.Count == 2)
                {
                    // No value attribute: two scopes means a plain 'wait ;'.
                    context.AddOperation(Operand.WaitFrames);
                }
                else
                {
                    var op = context.AddOperation(Operand.WaitFrames);
                    // The value expression is scopes[2] up to the final ';'.
                    var att = op.AddAttribute<Context>(null, section.scopes[2].start);
                    if (!GenerateExecutionCode(script, firstOfSection.parentScope, att, silent, firstOfSection.parentSection, 2, firstOfSection.parentSection.scopes.Count - 1))
                    {
                        return false;
                    }

                    if (!DetermineExactContextType(script, att, silent))
                    {
                        LogParseError(silent, script, "Cannot determine context type", att.index, att.index);
                        return false;
                    }

                    string type = section.scopes[1].code;

                    if (type == "frames")
                    {
                        if (att.attType != AttType.Int)
                        {
                            LogParseError(silent, script, "Integer value required", att.index, att.index);
                            return false;
                        }
                    }
                    else if(type == "seconds" || type == "realseconds")
                    {
                        // seconds and realseconds both become WaitSeconds here and accept either
                        // an int or a float.
                        op.op = Operand.WaitSeconds;
                        if (att.attType != AttType.Int && att.attType != AttType.Float)
                        {
                            LogParseError(silent, script, "Float value required", att.index, att.index);
                            return false;
                        }
                    }
                    else
                    {
                        LogParseError(silent, script, "Invalid parameter! Must contain any of (frames, seconds or realseconds, break)", section.scopes[1].start, section.scopes[1].end);
                        return false;
                    }
                }
            }
            else if (firstOfSection.code == "case")
            {
                // Here case and default only pass inside a switch context and add no ops; switch
                // bodies are translated section by section in ParseCommand.
                if (context.cmd != CommandType.Switch)
                {
                    LogParseError(silent, script, "case keyword cannot be used outside of switch statement", firstOfSection.start, firstOfSection.end);
                    return false;
                }
            }
            else if (firstOfSection.code == "default")
            {
                if (context.cmd != CommandType.Switch)
                {
                    LogParseError(silent, script, "default keyword cannot be used outside of switch statement", firstOfSection.start, firstOfSection.end);
                    return false;
                }
            }
            else if (firstOfSection.code == "break")
            {
                // break looks for the nearest enclosing switch, for, do or while by following
                // Context.parent links upwards from the current context.
                bool found = false;
                Context c = context;
                while (c != null)
                {
                    if (c.cmd == CommandType.Switch || c.cmd == CommandType.For || c.cmd == CommandType.Do || c.cmd == CommandType.While)
                    {
                        found = true;
                        break;
                    }
                    c = c.parent;
                }

                if (!found)
                {
                    LogParseError(silent, script, "Only for, switch, do and while statements can be break", firstOfSection.start, firstOfSection.end);
                    return false;
                }
                else
                {
                    // Must be exactly 'break ;'.
                    if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.None || section.scopes[1].code != ";")
                    {
                        LogParseError(silent, script, "; expected", firstOfSection.start, firstOfSection.end);
                        return false;
                    }

                    context.AddOperation(Operand.Break);
                }
            }
            else if (firstOfSection.code == "continue")
            {

                // continue works like break, except that a switch does not count as a target.
                bool found = false;
                Context c = context;
                while (c != null)
                {
                    if (c.cmd == CommandType.For || c.cmd == CommandType.Do || c.cmd == CommandType.While)
                    {
                        found = true;
                        break;
                    }
                    c = c.parent;
                }

                if (!found)
                {
                    LogParseError(silent, script, "Only for, do and while statements can be continue", firstOfSection.start, firstOfSection.end);
                    return false;
                }
                else
                {
                    if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.None || section.scopes[1].code != ";")
                    {
                        LogParseError(silent, script, "; expected", firstOfSection.start, firstOfSection.end);
                        return false;
                    }

                    context.AddOperation(Operand.Continue);
                }
            }
            else if (section.scopes.Count > 1 && (section.scopes[1].groupType == GroupType.Equation))
            {
                if (!CheckIfKeywordValidForName(firstOfSection))
                {
                    LogParseError(silent, script, "Variable name is not valid", firstOfSection.start, firstOfSection.end);
                    return false;
                }
                if (CheckIfReservedKeyword(script.code, firstOfSection))
                {
                    LogParseError(silent, script, Errors.reservedKeyword, firstOfSection.start, firstOfSection.end);
                    return false;
                }

                if (section.scopes[1].code != null)
                {
                    // '++' and '--' need a following ';' except in a Parameter context such as a
                    // for increment, where 'i ++' stands alone.
                    if (section.scopes[1].code == "++" || section.scopes[1].code == "--")
                    {
                        if (!((section.scopes.Count >= 3 && section.scopes[2].groupType == GroupType.None && section.scopes[2].code == ";") ||
                            context.cmd == CommandType.Parameter))
                        {
                            LogParseError(silent, script, "; expected", section.scopes[1].end, section.scopes[1].end);
                            return false;
                        }
                    }
                    else if (section.scopes[1].sections[0].scopes.Count < 2)
                    {
                        LogParseError(silent, script, "Right side of the equation is missing", section.scopes[1].end - 1, section.scopes[1].end - 1);
                        return false;
                    }
                }
                else if (section.scopes[1].sections[0].scopes.Count < 2)
                {
                    LogParseError(silent, script, "Right side of the equation is missing", section.scopes[1].end - 1, section.scopes[1].end - 1);
                    return false;
                }

                var name = firstOfSection.code;
                // The name must already be known to the context; a missing name is an error, not
                // an implicit declaration.
                var property = context.GetProperty(name, true);
                if (property == null)
                {
                    LogParseError(silent, script, "Variable is not defined", firstOfSection.start, firstOfSection.end);
                    return false;
                }

                // The operator text maps to its Operand through its index in the operands array.
                Operand operand = (Operand)Array.FindIndex(operands, obj => obj == section.scopes[1].code);

                var op = context.AddOperation(operand);
                var addr = new Addr(false, property.addr.c, property.addr.o, script, firstOfSection.start, firstOfSection.end, property.kind);
                // n is set when the name starts with '#'.
                addr.n = name[0] == '#';
                // The assignment op's first attribute is the target property, carrying its name;
                // the second is a Context for the right side.
                op.AddAttribute<Prop>(property, firstOfSection.start, addr).value = new UniData(name);

                var def = op.AddAttribute<Context>(null, section.scopes[1].start);
                def.addr = new Addr(false, -1, -1, script, section.scopes[1].start, section.scopes[1].start + 1, AssemblyKind.None);
                def.cmd = CommandType.Eval;
                // The right side is the equation scope itself; its closing ';' is skipped by
                // GenerateExecutionCode.
                if (!GenerateExecutionCode(script, section.scopes[1], def, silent))
                {
                    return false;
                }

                if(!DetermineExactContextType(script, def, silent))
                {
                    return false;
                }
                // ++ and -- have no right side to check.
                if (op.op != Operand.PlusPlus && op.op != Operand.MinusMinus)
                {
                    if (def.assembly == null)
                    {
                        LogParseError(silent, script, $"Expression returns no value",
                                section.scopes[1].start + 1, section.scopes[1].start + 1);
                        return false;
                    }
                    else if (!CompareParameterAssemblies(def.assembly, property.returnAssembly))
                    {
                        LogParseError(silent, script, $"Mismatching equation type. Property expects {property.type} value",
                                section.scopes[1].start + 1, section.scopes[1].start + 1);
                        return false;
                    }
                }
            }
            else if (section.scopes.FindIndex(item => item.groupType == GroupType.Parenthesis || item.groupType == GroupType.CurlyBracket) == -1 &&
                GetActualKeywordsNumber(section) > 2 && firstOfSection.groupType == GroupType.None && section.scopes[1].groupType == GroupType.None)
            {
                if (!CheckIfKeywordValidForName(firstOfSection))
                {
                    LogParseError(silent, script, "Variable type is not valid", firstOfSection.start, firstOfSection.end);
                    return false;
                }
                if (section.scopes.Count < 2 || section.scopes[1].groupType != GroupType.None || section.scopes[1].code == ";")
                {
                    LogParseError(silent, script, "A variable name expected", firstOfSection.end, firstOfSection.end);
                    return false;
                }
                if (!CheckIfKeywordValidForName(section.scopes[1]))
                {
                    LogParseError(silent, script, "Variable name is not valid", section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (CheckIfReservedKeyword(script.code, section.scopes[1]))
                {
                    LogParseError(silent, script, Errors.reservedKeyword, section.scopes[1].start, section.scopes[1].end);
                    return false;
                }

                // The third scope must be an Equation or ';', except inside a Parameter context.
                if (section.scopes.Count > 2 && section.scopes[2].groupType != GroupType.Equation &&
                    (section.scopes[2].code != ";" && context.cmd != CommandType.Parameter))

                {
                    LogParseError(silent, script, "= or ; expected", section.scopes[2].start, section.scopes[2].end);
                    return false;
                }
                // GetActualKeywordsNumber above guarantees at least three scopes here.
                if (section.scopes[2].groupType == GroupType.Equation)
                {
                    if (section.scopes[2].sections[0].scopes.Count < 2)
                    {
                        LogParseError(silent, script, "Right side of the equation is missing", section.scopes[2].end - 1, section.scopes[2].end - 1);
                        return false;
                    }
                }

                string type = firstOfSection.code;
                var name = section.scopes[1].code;

                // The type is resolved from the method's namespaces and usings.
                var returnAssembly = FindAssemblyIncludingUsings(context.method, type);
                if (returnAssembly == null)
                {
                    LogParseError(silent, script, "Class type is not defined", firstOfSection.start, firstOfSection.end);
                    return false;
                }

                // A name found with GetProperty(name, false) is a redefinition error; a name found
                // only with the true flag gives a hiding warning.
                if (context.GetProperty(name, false) != null)
                {
                    LogParseError(silent, script, string.Format("Variable is already defined : {0}", section.scopes[1].code), section.scopes[1].start, section.scopes[1].end);
                    return false;
                }
                if (context.GetProperty(name, true) != null)
                {
                    LogParseWarning(silent, script, string.Format("Variable {0} hides parently defined ones", name), section.scopes[1].start, section.scopes[1].end);
                }

                // The local takes the next class slot and is registered with the method. The
                // counter is copied to the class's cache, so later methods of the class keep
                // counting upwards.
                var property = context.AddVariable(type, name, section.scopes[1].start);
                context.method.AddMethodVariable(propertyOrder, property);
                property.addr = new Addr(false, context.method.addr.c, propertyOrder, script, section.scopes[1].start, section.scopes[1].end, property.kind);
                propertyOrder++;
                ((Class)context.method.parent).cache = propertyOrder;
                property.returnAssembly = returnAssembly;

                // A Define op declares the variable, with a Cls attribute for its type at this
                // source span and a Prop attribute for the variable.
                var define = context.AddOperation(Operand.Define);
                // The type's address at this source span; the shared type assembly, used by every
                // reference to the type, keeps its own.
                var typeAddr = new Addr(false, returnAssembly.addr.c, returnAssembly.addr.o, script, section.scopes[0].start, section.scopes[0].end, returnAssembly.kind);
                define.AddAttribute<Cls>(returnAssembly, 0, typeAddr);
                var addr = new Addr(false, property.addr.c, property.addr.o, script, section.scopes[1].start, section.scopes[1].end, property.kind);
                define.AddAttribute<Prop>(property, section.scopes[1].start, addr).value = new UniData(name);

                // An initializer becomes a separate assignment op after the Define, built and
                // type-checked like an assignment to an existing variable.
                if (section.scopes.Count > 2 && section.scopes[2].groupType == GroupType.Equation)
                {
                    Operand operand = (Operand)Array.FindIndex(operands, obj => obj == section.scopes[2].code);

                    var op = context.AddOperation(operand);
                    addr = new Addr(false, property.addr.c, property.addr.o, script, 
                        section.scopes[2].start, section.scopes[2].start + 1, property.kind);
                    op.AddAttribute<Prop>(property, section.scopes[1].start, addr).value = new UniData(name);
                    var def = op.AddAttribute<Context>(null, section.scopes[0].start);
                    def.cmd = CommandType.Eval;
                    if (!GenerateExecutionCode(script, section.scopes[2], def, silent))
                    {
                        return false;
                    }

                    if (!DetermineExactContextType(script, def, silent))
                    {
                        return false;
                    }
                    if (def.assembly == null)
                    {
                        LogParseError(silent, script, $"Expression returns no value",
                                section.scopes[2].start + 1, section.scopes[2].start + 1);
                        return false;
                    }
                    else if (!CompareParameterAssemblies(def.assembly, property.returnAssembly))
                    {
                        LogParseError(silent, script, $"Mismatching equation type. Property expects {property.type} value",
                                section.scopes[2].start + 1, section.scopes[2].start + 1);
                        return false;
                    }
                }
            }
            else
            {
                // Any other statement, such as a call, is translated as one expression from its
                // first scope to its last.
                if (!GenerateExecutionCode(script, null, context, silent, section, 0, -1))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts leading scopes, at most three, before the first one whose code starts with '.'.
        /// For 'obj .run ;' it is 1, and for 'int x ;' it is 3.
        /// </summary>
        private int GetActualKeywordsNumber(Section section)
        {
            int index = 0;
            for (int i = 0; i < Mathf.Min(3, section.scopes.Count); i++)
            {
                if (section.scopes[i].code.StartsWith("."))
                {
                    break;
                }
                index++;
            }
            return index;
        }

        /// <summary>
        /// Builds a constant initializer for a field. It accepts a number with an optional leading
        /// sign, a bool, a string, or a square-bracketed list of such values; a list becomes an
        /// AttArray with one attribute per comma-separated element. With type 'float', an integer
        /// literal is stored as a Float, so 'float f = - 3 ;' gives -3f. The first attribute found
        /// is returned; null means an error was logged.
        /// </summary>
        private Att GenerateStaticExecutionCode(Script script, string type, Scope scope, bool silent)
        {
            var op = new Op();
            bool isNeg = false;

            if (scope.sections != null)
            {
                for (int c = 0; c < scope.sections.Count; c++)
                {
                    var section = scope.sections[c];

                    for (int i = 0; i < section.scopes.Count; i++)
                    {
                        var scp = section.scopes[i];

                        var addr = new Addr(false, -1, -1, script, scp.start, scp.end, AssemblyKind.None);

                        // A list is split at each ',' into temporary scopes, and each is parsed
                        // recursively with an empty type so integers stay Int. The array is
                        // returned as soon as it is built.
                        if (scp.groupType == GroupType.SquareBracket)
                        {
                            var attArray = new AttArray();
                            attArray.assembly = new AssObject();
                            // The array's index is the start of the enclosing scope, which is
                            // where the 'Missing parameters' error points.
                            attArray.index = section.parentScope.start;
                            Scope newScope = null;
                            Section newSection = null;
                            foreach (var item in scp.sections[0].scopes)
                            {
                                if (item.code == ",")
                                {
                                    if (newScope != null)
                                    {
                                        var attObject = GenerateStaticExecutionCode(script, "", newScope, silent);
                                        // An element that fails returns null and is left out; its
                                        // error is already logged.
                                        if (attObject != null)
                                        {
                                            attArray.AddArrayAttribute(attObject);
                                        }
                                    }
                                    newScope = null;
                                }
                                else
                                {
                                    if (newScope == null)
                                    {
                                        newScope = new Scope();
                                        newScope.AddSection();
                                        newSection = newScope.sections[0];
                                        newScope.start = item.start;
                                    }
                                    newScope.end = item.end;
                                    newSection.AddScope(item);
                                }
                            }
                            if (newScope != null)
                            {
                                var attObject = GenerateStaticExecutionCode(script, "", newScope, silent);
                                if (attObject != null)
                                {
                                    attArray.AddArrayAttribute(attObject);
                                }
                            }

                            return attArray;
                        }
                        else if ((scp.groupType != GroupType.None && scp.groupType != GroupType.QuatationMark))
                        {
                            LogParseError(silent, script, "Only constant assignments are allowed", scp.start, scp.end);
                            return null;
                        }
                        else 
                        if (scp.groupType == GroupType.QuatationMark)
                        {
                            // A sign before a string is rejected.
                            if(isNeg)
                            {
                                LogParseError(silent, script, "Invalid keyword", scp.start, scp.end);
                                return null;
                            }
                            op.AddAttribute<String>(new AssString(), scp.start, addr).value = new UniData(scp.sections[0].scopes[0].code);
                        }
                        else
                        {
                            int operand = Array.FindIndex(operands, obj => obj == scp.code);

                            // A '+' or '-' counts as a sign only as the first token; any other
                            // operator makes the initializer non-constant.
                            var minusOperator = (scp.code == "-" || scp.code == "+") && i == 0;

                            if (minusOperator)
                            {
                                isNeg = scp.code == "-";
                            }
                            else
                            if (operand > -1 && !minusOperator)
                            {
                                LogParseError(silent, script, "Operations are not allowed on property initialization", scp.start, scp.end);
                                return null;
                            }
                            else if (int.TryParse(scp.code, out int result))
                            {
                                if (type == "float")
                                {
                                    op.AddAttribute<Float>(new AssFloat(), scp.start, addr).value = new UniData(1f * result * (isNeg ? -1 : 1));
                                }
                                else
                                {
                                    op.AddAttribute<Int>(new AssInt(), scp.start, addr).value = new UniData(result * (isNeg ? -1 : 1));
                                }
                            }
                            else if (float.TryParse(scp.code, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float floatResult))
                            {
                                op.AddAttribute<Float>(new AssFloat(), scp.start, addr).value = new UniData(floatResult * (isNeg ? -1 : 1));
                            }
                            else if (!isNeg && bool.TryParse(scp.code, out bool boolResult))
                            {
                                op.AddAttribute<Bool>(new AssBool(), scp.start, addr).value = new UniData(boolResult);
                            }
                            else
                            if (scp.code != ";")
                            {
                                LogParseError(silent, script, "Invalid keyword", scp.start, scp.end);
                                return null;
                            }
                        }
                    }
                }
            }
            // Nothing was recognised, for example an initializer made only of ';'.
            if (op.atts == null)
            {
                LogParseError(silent, script, "Expression returns no value", scope.start + 1, scope.start + 1);
                return null;
            }
            else
            {
                return op.atts[0];
            }
        }

        /// <summary>
        /// Translates scopes into ops on context, left to right. Parentheses become nested Eval
        /// contexts, literals become Eval ops, and operator tokens become operator ops; 'new',
        /// '.member' access, identifiers and embedded assignments get their own handling. Handlers
        /// that consume the following parenthesis or equation advance i past it. With onlySection,
        /// only that section of its parent scope is walked, from fromScopeIndex up to toScopeIndex,
        /// where -1 means to the end.
        /// </summary>
        private bool GenerateExecutionCode(Script script, Scope scope, Context context, bool silent, Section onlySection = null, int fromScopeIndex = 0, int toScopeIndex = -1)
        {
            bool success = true;

            if (onlySection != null)
            {
                scope = onlySection.parentScope;
            }

            if (scope.sections != null)
            {
                for (int sIdx = 0; sIdx < scope.sections.Count; sIdx++)
                {
                    var section = scope.sections[sIdx];

                    if (onlySection == null || section.Equals(onlySection))
                    {
                        if (toScopeIndex == -1)
                        {
                            toScopeIndex = section.scopes.Count;
                        }
                        for (int i = fromScopeIndex; i < toScopeIndex; i++)
                        {
                            Scope scp = section.scopes[i];

                            if (scp.groupType == GroupType.Parenthesis)
                            {
                                // A parenthesis already turned into ops is marked extracted, so a
                                // later walk over the same scope tree adds nothing for it.
                                if (!scp.extracted)
                                {
                                    // Each parenthesis becomes an Eval op whose attribute is a
                                    // nested Eval context. It is typed at once, so the enclosing
                                    // expression can use its type.
                                    var newContext = context.AddOperation(Operand.Eval).AddAttribute<Context>(null, scp.start);
                                    newContext.cmd = CommandType.Eval;
                                    if (!GenerateExecutionCode(script, scp, newContext, silent))
                                    {
                                        return false;
                                    }

                                    if (!DetermineExactContextType(script, newContext, silent))
                                    {
                                        return false;
                                    }
                                    scp.extracted = true;
                                }
                            }
                            else if (scp.groupType == GroupType.QuatationMark)
                            {
                                var op = context.AddOperation(Operand.Eval);
                                Addr addr = new Addr(false, -1, -1, script, scp.start, scp.end, AssemblyKind.None);
                                op.AddAttribute<String>(new AssString(), scp.start, addr).value = new UniData(scp.sections[0].scopes[0].code);
                            }
                            else 
                            if (scp.groupType == GroupType.None)
                            {
                                Addr addr = new Addr(false, -1, -1, script, scp.start, scp.end, AssemblyKind.None);
                                // Operator tokens map to an Operand by their index in operands,
                                // and the op keeps its source position for error messages.
                                int operand = Array.FindIndex(operands, obj => obj == scp.code);

                                if (operand > -1)
                                {
                                    var op = (Operand)operand;
                                    var operator_ = context.AddOperation(op);
                                    operator_.index = scp.start;
                                }
                                else if (int.TryParse(scp.code, out int result))
                                {
                                    context.AddOperation(Operand.Eval).AddAttribute<Int>(new AssInt(), scp.start, addr).value = new UniData(result);
                                }
                                else if (float.TryParse(scp.code, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float floatResult))
                                {
                                    context.AddOperation(Operand.Eval).AddAttribute<Float>(new AssFloat(), scp.start, addr).value = new UniData(floatResult);
                                }
                                else if (bool.TryParse(scp.code, out bool boolResult))
                                {
                                    context.AddOperation(Operand.Eval).AddAttribute<Bool>(new AssBool(), scp.start, addr).value = new UniData(boolResult);
                                }
                                else 
                                if (scp.code == ".")
                                {
                                    LogParseError(silent, script, "invalid usage of .", scp.start, scp.end);
                                    return false;
                                }
                                else
                                if (scp.code != ";" && !(context.cmd == CommandType.Parameter && scp.code == ","))
                                {
                                    // new Type(args): an Instantiate op with the class, followed
                                    // by a constructor call when the class has a method named like
                                    // the type.
                                    if (scp.code == "new")
                                    {
                                        if (i + 1 > section.scopes.Count - 1 || section.scopes[i + 1].groupType != GroupType.None || section.scopes[i + 1].code == ";")
                                        {
                                            LogParseError(silent, script, "New keyword requires a class type", scp.end, scp.end);
                                            return false;
                                        }

                                        var type = section.scopes[i + 1].code;

                                        var returnAssembly = context.method.GetClass(compileAssembly, context, type);

                                        if (returnAssembly == null)
                                        {
                                            LogParseError(silent, script, "Invalid class type", section.scopes[i + 1].start, section.scopes[i + 1].end);
                                            return false;
                                        }
                                        if (i + 2 > section.scopes.Count - 1 || section.scopes[i + 2].groupType != GroupType.Parenthesis)
                                        {
                                            LogParseError(silent, script, "( expected", section.scopes[i + 1].end, section.scopes[i + 1].end);
                                            return false;
                                        }

                                        // A class is its own return assembly, which
                                        // DetermineExactContextType reads to give the expression
                                        // the class's type.
                                        returnAssembly.returnAssembly = returnAssembly;
                                        var op = context.AddOperation(Operand.Instantiate);
                                        addr = new Addr(false, returnAssembly.addr.c, returnAssembly.addr.o, script, scp.start, scp.end, returnAssembly.kind);
                                        op.AddAttribute<Cls>(returnAssembly, scp.start, addr).value = new UniData(type);

                                        // Empty parentheses end up with no sections, because
                                        // ParseScopes removes the closing character's scope and
                                        // its emptied section. The constructor must then be a
                                        // same-named method without parameters; if there is none,
                                        // no constructor call is added.
                                        if (section.scopes[i + 2].sections.Count == 0)
                                        {
                                            Assembly matcherMethod = null;
                                            List<Assembly> methodTargets = null;
                                            if (returnAssembly.returnAssembly.subs != null)
                                            {
                                                methodTargets = returnAssembly.returnAssembly.subs.FindAll(obj => obj.kind == AssemblyKind.Method && obj.subs == null && obj.name == type);
                                                if(methodTargets.Count > 0)
                                                {
                                                    matcherMethod = methodTargets[0];
                                                }
                                            }
                                            if (matcherMethod != null)
                                            {
                                                addr = new Addr(false, matcherMethod.addr.c, matcherMethod.addr.o, script, section.scopes[i + 1].start, section.scopes[i + 1].end, matcherMethod.kind);
                                                // The constructor call is an Eval of the method with
                                                // an empty Parameter context, nested in a Context
                                                // attribute of the Instantiate op.
                                                op = op.AddAttribute<Context>(null, section.scopes[i + 1].start).AddOperation(Operand.Eval);
                                                var methodAtt = op.AddAttribute<Mthd>(matcherMethod, section.scopes[i + 1].start, addr);
                                                methodAtt.value = new UniData(type);
                                                methodAtt.assembly = matcherMethod;
                                                op.AddAttribute<Context>(null, section.scopes[i + 1].start).cmd = CommandType.Parameter;
                                            }
                                        }
                                        else
                                        {
                                            if (section.scopes[i + 2].sections.Count > 0)
                                            {
                                                Assembly matcherMethod = null;
                                                List<Assembly> methodTargets = null;
                                                if (returnAssembly.returnAssembly.subs != null)
                                                {
                                                    // With arguments, every method named like the type
                                                    // is an overload candidate.
                                                    methodTargets = returnAssembly.returnAssembly.subs.FindAll(obj => obj.kind == AssemblyKind.Method && obj.name == type);
                                                    if (methodTargets.Count > 0)
                                                    {
                                                        matcherMethod = methodTargets[0];
                                                    }
                                                }
                                                if (matcherMethod == null)
                                                {
                                                    LogParseError(silent, script, $"{returnAssembly.returnAssembly?.name ?? returnAssembly.name} has no constructor method", section.scopes[i + 1].start, section.scopes[i + 1].end);
                                                    return false;
                                                }
                                                else
                                                {
                                                    addr = new Addr(false, matcherMethod.addr.c, matcherMethod.addr.o, script, section.scopes[i + 1].start, section.scopes[i + 1].end, matcherMethod.kind);
                                                    op = op.AddAttribute<Context>(null, section.scopes[i + 1].start).AddOperation(Operand.Eval);
                                                    var methodAtt = op.AddAttribute<Mthd>(matcherMethod, section.scopes[i + 1].start, addr);
                                                    methodAtt.value = new UniData(type);

                                                    var def = op.AddAttribute<Context>(null, section.scopes[i + 1].start);
                                                    def.cmd = CommandType.Parameter;

                                                    // Splits the arguments into one parenthesis each, so
                                                    // def gets one Eval op per argument, each with its
                                                    // type resolved.
                                                    if (!SplitParametersAndCreateContext(script, section, i + 1, def, silent, false))
                                                    {
                                                        return false;
                                                    }

                                                    // Builds the call's signature in the same
                                                    // ',Global.int,Global.float' form as declarations,
                                                    // one piece per argument, so new Vec(1, 2.5) gives
                                                    // ',Global.int,Global.float' when those are the
                                                    // primitives' full names.
                                                    StringBuilder paramSignature = new StringBuilder(100);
                                                    if (def.opList != null)
                                                    {
                                                        foreach (var paramOp in def.opList)
                                                        {
                                                            if (paramOp.atts[0].assembly == null)
                                                            {
                                                                LogParseError(silent, script, $"Undetermined type or expression returns no value",
                                                                    paramOp.atts[0].index, paramOp.atts[0].index);
                                                                return false;
                                                            }
                                                            paramSignature.Append(",").Append(paramOp.atts[0].assembly?.fullname);
                                                        }
                                                    }

                                                    matcherMethod = null;
                                                    // Overloads are matched exactly first; then the
                                                    // looser rules of CompareParameterTypes are tried
                                                    // (int to float, null, object).
                                                    matcherMethod = methodTargets.Find(obj => obj.name == type && CompareParameterSignatures(paramSignature.ToString(), obj.signature, true));
                                                    if (matcherMethod == null)
                                                    {
                                                        matcherMethod = methodTargets.Find(obj => obj.name == type && CompareParameterSignatures(paramSignature.ToString(), obj.signature, false));
                                                    }

                                                    if (matcherMethod == null)
                                                    {
                                                        LogParseError(silent, script, "Constructor signature does not match with the provided one", section.scopes[i + 2].start, section.scopes[i + 2].end);
                                                        return false;
                                                    }

                                                    paramSignature.Clear();

                                                    methodAtt.assembly = matcherMethod;

                                                    // The arguments were split and typed above, so
                                                    // doNotSplit is true and only counts and types are
                                                    // checked.
                                                    if (!CheckMethodEventCallingParameters(script, matcherMethod, section, i, def, silent, true))
                                                    {
                                                        return false;
                                                    }
                                                }
                                            }
                                        }

                                        // Skips the type name and its parentheses.
                                        i += 2;
                                    }
                                    else if (scp.code.StartsWith("."))
                                    {
                                        if (i == 0)
                                        {
                                            LogParseError(silent, script, "Cannot start a new statement with . keyword", scp.start, scp.end);
                                            return false;
                                        }
                                        else
                                        {
                                            var prevOp = context.GetLastOp();
                                            var type = GetOpAssemblyType(prevOp);
                                            if (type == null)
                                            {
                                                LogParseError(silent, script, $"Previous keyword is not a class or enum type", section.scopes[i - 1].start, section.scopes[i - 1].end);
                                                return false;
                                            }
                                            else
                                            if (type.kind != AssemblyKind.Class && type.kind != AssemblyKind.Enum && type.returnAssembly == null)
                                            {
                                                LogParseError(silent, script, $"Previous keyword type cannot be determined or does not return any value", section.scopes[i - 1].start, section.scopes[i - 1].end);
                                                return false;
                                            }

                                            // '#' stays in the name and marks an explicit backing-field reference.
                                            string name = scp.code.Substring(1);
                                            Assembly target = null;
                                            bool backingExplicit = name[0] == '#';
                                            List<Assembly> targets = null;
                                            if (type.kind == AssemblyKind.Enum)
                                            {
                                                target = type.subs.Find(obj => obj.name == name);
                                            }
                                            else if (type.kind == AssemblyKind.Class)
                                            {
                                                // All members with that name are kept, since methods
                                                // may be overloaded.
                                                targets = type.subs.FindAll(obj => obj.name == name);
                                                if (targets.Count > 0)
                                                {
                                                    target = targets[0];
                                                }
                                            }
                                            else
                                            if (type.returnAssembly.subs != null)
                                            {
                                                targets = type.returnAssembly.subs.FindAll(obj => obj.name == name);
                                                if (targets.Count > 0)
                                                {
                                                    target = targets[0];
                                                }
                                                // Plain access also resolves to a '#'-prefixed method or property.
                                                else if (!backingExplicit)
                                                {
                                                    targets = type.returnAssembly.subs.FindAll(obj =>
                                                        (obj.kind == AssemblyKind.Method && obj.name == "#" + name) ||
                                                        (obj.kind == AssemblyKind.Property && obj.name == "#" + name));
                                                    if (targets.Count > 0)
                                                    {
                                                        target = targets[0];
                                                    }
                                                }
                                            }

                                            if (target == null)
                                            {
                                                LogParseError(silent, script, $"{type.returnAssembly?.name ?? type.name} has no member with this name", section.scopes[i].start + 1, section.scopes[i].end);
                                                return false;
                                            }

                                            // The Dot op's attributes depend on the member kind: a
                                            // Prop for a property, a Mthd plus a Parameter context
                                            // for a method call, handler ops for an event, and an
                                            // Enm for an enum item.
                                            var op = context.AddOperation(Operand.Dot);
                                            switch (target.kind)
                                            {
                                                case AssemblyKind.Property:
                                                    addr = new Addr(false, target.addr.c, target.addr.o, script, scp.start + 1, scp.end, target.kind);
                                                    addr.n = backingExplicit;
                                                    op.AddAttribute<Prop>(target, scp.start, addr).value = new UniData(name);
                                                    break;
                                                case AssemblyKind.Method:
                                                    {
                                                        if (section.scopes.Count <= i + 1 || section.scopes[i + 1].groupType != GroupType.Parenthesis)
                                                        {
                                                            LogParseError(silent, script, "( expected", scp.end, scp.end);
                                                            return false;
                                                        }

                                                        addr = new Addr(false, target.addr.c, target.addr.o, script, scp.start + 1, scp.end, target.kind);
                                                        addr.n = backingExplicit;
                                                        Assembly matcherMethod = null;
                                                        var method = op.AddAttribute<Mthd>(target, scp.start, addr);
                                                        method.value = new UniData(name);
                                                        var def = op.AddAttribute<Context>(null, scp.start);
                                                        def.cmd = CommandType.Parameter;
                                                        if (!SplitParametersAndCreateContext(script, section, i, def, silent, false))
                                                        {
                                                            return false;
                                                        }

                                                        StringBuilder paramSignature = new StringBuilder(100);
                                                        if (def.opList != null)
                                                        {
                                                            foreach (var paramOp in def.opList)
                                                            {
                                                                if (paramOp.atts[0].assembly == null)
                                                                {
                                                                    LogParseError(silent, script, $"Undetermined type or expression returns no value",
                                                                        paramOp.atts[0].index, paramOp.atts[0].index);
                                                                    return false;
                                                                }
                                                                paramSignature.Append(",").Append(paramOp.atts[0].assembly?.fullname);
                                                            }
                                                        }

                                                        matcherMethod = null;
                                                        // Overload choice: an exact signature match first,
                                                        // then the loose rules, then, for a plain name, a
                                                        // '#'-prefixed method with a loose match.
                                                        matcherMethod = targets.Find(obj => obj.name == name && CompareParameterSignatures(paramSignature.ToString(), obj.signature, true));
                                                        if (matcherMethod == null)
                                                        {
                                                            matcherMethod = targets.Find(obj => obj.name == name && CompareParameterSignatures(paramSignature.ToString(), obj.signature, false));
                                                        }

                                                        if (!backingExplicit && matcherMethod == null)
                                                        {
                                                            matcherMethod = targets.Find(obj => obj.name == "#" + name && CompareParameterSignatures(paramSignature.ToString(), obj.signature, false));
                                                        }

                                                        if (matcherMethod == null)
                                                        {
                                                            LogParseError(silent, script, "Method signature does not match with the provided one", scp.start, scp.end);
                                                            return false;
                                                        }

                                                        paramSignature.Clear();

                                                        // The final address comes from the chosen overload
                                                        // and keeps its first Addr flag, which
                                                        // AddStaticLibrary sets to true for library methods.
                                                        addr = new Addr(matcherMethod.addr.l, matcherMethod.addr.c, matcherMethod.addr.o, script, scp.start + 1, scp.end, matcherMethod.kind);
                                                        addr.n = backingExplicit;
                                                        method.addr = addr;
                                                        method.assembly = matcherMethod;

                                                        if (!CheckMethodEventCallingParameters(script, matcherMethod, section, i, def, silent, true))
                                                        {
                                                            return false;
                                                        }

                                                        // Skips the argument parenthesis consumed above.
                                                        i++;

                                                    }
                                                    break;
                                                case AssemblyKind.Event:
                                                    {
                                                        var found = false;
                                                        var added = false;
                                                        // 'obj .Evt += Handler ;': the Equation after the
                                                        // event is flagged Handling and must hold exactly
                                                        // two scopes, the method name and the ';'.
                                                        if (section.scopes.Count > i + 1 && section.scopes[i + 1].groupType == GroupType.Equation)
                                                        {
                                                            section.scopes[i + 1].groupType = GroupType.Handling;
                                                            int operandIndex = Array.FindIndex(operands, obj => obj == section.scopes[i + 1].code);

                                                            if (operandIndex > -1)
                                                            {
                                                                var handlerOperand = (Operand)operandIndex;

                                                                if (handlerOperand == Operand.PlusEqual || handlerOperand == Operand.MinusEqual)
                                                                {
                                                                    if (section.scopes[i + 1].sections[0].scopes.Count == 1)
                                                                    {
                                                                        LogParseError(silent, script, "Method reference required", section.scopes[i + 1].end, section.scopes[i + 1].end);
                                                                        return false;
                                                                    }
                                                                    if (section.scopes[i + 1].sections[0].scopes.Count > 2)
                                                                    {
                                                                        LogParseError(silent, script, "Only method name expected with no parantheses", section.scopes[i + 1].end, section.scopes[i + 1].end);
                                                                        return false;
                                                                    }

                                                                    // The handler is looked up by name from the current
                                                                    // method. Its signature string must equal the
                                                                    // event's exactly, without the loose rules used for
                                                                    // calls.
                                                                    var method = context.method.GetMethod(section.scopes[i + 1].sections[0].scopes[0].code);

                                                                    if (method == null)
                                                                    {
                                                                        LogParseError(silent, script, $"Method name cannot be found in class", section.scopes[i + 1].sections[0].scopes[0].start, section.scopes[i + 1].sections[0].scopes[0].end);
                                                                        return false;
                                                                    }

                                                                    if (method.signature != target.signature)
                                                                    {
                                                                        LogParseError(silent, script, "Method signature does not match with event signature", section.scopes[i + 1].sections[0].scopes[0].start, section.scopes[i + 1].sections[0].scopes[0].end);
                                                                        return false;
                                                                    }

                                                                    found = true;
                                                                    added = true;
                                                                    // The Dot op added for the event is removed and
                                                                    // replaced by an AddHandler or RemoveHandler op
                                                                    // carrying the event and the method.
                                                                    context.RemoveLastOp();

                                                                    if (handlerOperand == Operand.PlusEqual)
                                                                    {
                                                                        op = context.AddOperation(Operand.AddHandler);
                                                                        var addrA = new Addr(false, target.addr.c, target.addr.o, script, scp.start + 1, scp.end, target.kind);
                                                                        op.AddAttribute<Evnt>((Event)target, scope.start, addrA);
                                                                        var addrB = new Addr(false, method.addr.c, method.addr.o, script, section.scopes[i + 1].sections[0].scopes[0].start, section.scopes[i + 1].sections[0].scopes[0].end, method.kind);
                                                                        op.AddAttribute<Mthd>(method, method.index, addrB).value = new UniData(method.name);
                                                                    }
                                                                    if (handlerOperand == Operand.MinusEqual)
                                                                    {
                                                                        op = context.AddOperation(Operand.RemoveHandler);
                                                                        var addrA = new Addr(false, target.addr.c, target.addr.o, script, scp.start + 1, scp.end, target.kind);
                                                                        op.AddAttribute<Evnt>((Event)target, scope.start, addrA);
                                                                        var addrB = new Addr(false, method.addr.c, method.addr.o, script, section.scopes[i + 1].sections[0].scopes[0].start, section.scopes[i + 1].sections[0].scopes[0].end, method.kind);
                                                                        op.AddAttribute<Mthd>(method, method.index, addrB).value = new UniData(method.name);
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        if (!found)
                                                        {
                                                            LogParseError(silent, script, "+= or -= equations expected for event handling", scp.end, scp.end);
                                                            return false;
                                                        }

                                                        // The Equation already held the ';', so any scope
                                                        // after it is an error.
                                                        if (section.scopes.Count > i + 2)
                                                        {
                                                            LogParseError(silent, script, "; expected", section.scopes[i + 2].start, section.scopes[i + 2].start);
                                                            return false;
                                                        }

                                                        if (!added)
                                                        {

                                                            var addrA = new Addr(false, target.addr.c, target.addr.o, script, scp.start, scp.end, target.kind);
                                                            op.AddAttribute<Evnt>(target, scp.start, addrA);

                                                            var parameterContext = op.AddAttribute<Context>(null, scp.start);
                                                            parameterContext.cmd = CommandType.Parameter;
                                                            if (!CheckMethodEventCallingParameters(script, target, section, i, parameterContext, silent))
                                                            {
                                                                return false;
                                                            }
                                                        }

                                                        // Skips the equation scope.
                                                        i++;
                                                    }
                                                    break;
                                                // An enum item is stored as an Enm attribute naming
                                                // the enum type, with the address of the item's
                                                // slot.
                                                case AssemblyKind.EnumItem:
                                                    addr = new Addr(false, target.addr.c, target.addr.o, script, scp.start + 1, scp.end, target.kind);
                                                    op.AddAttribute<Enm>(type, scp.start + 1, addr).value = new UniData(type.fullname);
                                                    break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Bare identifier, tried in order as a variable or field,
                                        // a method of the class (a plain name also finds its
                                        // '#'-prefixed form), an event, a library, an enum, and a
                                        // type name; matching none of these is an error.
                                        var identifier = scp.code;

                                        var property = context.GetProperty(identifier, true);
                                        if (property != null)
                                        {
                                            var op = context.AddOperation(Operand.Eval);
                                            addr = new Addr(false, property.addr.c, property.addr.o, script, scp.start, scp.end, property.kind);
                                            op.AddAttribute<Prop>(property, scp.start, addr).value = new UniData(identifier);
                                        }
                                        else
                                        {
                                            var fieldAssignment = identifier[0] == '#';
                                            var method = context.method.GetMethod(identifier);

                                            if (method == null && !fieldAssignment)
                                            {
                                                method = context.method.GetMethod("#" + identifier);
                                            }

                                            if (method != null)
                                            {
                                                // Unless the scope containing the walked scope is a
                                                // Handling group, a method name must be followed by
                                                // its argument parenthesis.
                                                if (scope.parentSection.parentScope.groupType != GroupType.Handling)
                                                {
                                                    if (section.scopes.Count <= i + 1 || section.scopes[i + 1].groupType != GroupType.Parenthesis)
                                                    {
                                                        LogParseError(silent, script, "( expected", scp.end, scp.end);
                                                        return false;
                                                    }

                                                    // All methods of the class with this name are
                                                    // overload candidates.
                                                    var methodTargets = ((Class)context.method.parent).subs.FindAll(obj => obj.kind == AssemblyKind.Method && obj.name == method.name);

                                                    var op = context.AddOperation(Operand.Eval);
                                                    addr = new Addr(false, method.addr.c, method.addr.o, script, scp.start, scp.end, method.kind);
                                                    addr.n = fieldAssignment;
                                                    var methodAtt = op.AddAttribute<Mthd>(method, scp.start, addr);
                                                    methodAtt.value = new UniData(identifier);
                                                    var def = op.AddAttribute<Context>(null, scp.start);
                                                    def.cmd = CommandType.Parameter;

                                                    // With one candidate, the method found by name is
                                                    // checked directly. With several, the arguments are
                                                    // typed first and the overload is chosen by
                                                    // signature, exact match first.
                                                    if (methodTargets.Count <= 1)
                                                    {
                                                        if (!CheckMethodEventCallingParameters(script, method, section, i, def, silent))
                                                        {
                                                            return false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (!SplitParametersAndCreateContext(script, section, i, def, silent, false))
                                                        {
                                                            return false;
                                                        }

                                                        StringBuilder paramSignature = new StringBuilder(100);
                                                        if (def.opList != null)
                                                        {
                                                            foreach (var paramOp in def.opList)
                                                            {
                                                                if (paramOp.atts[0].assembly == null)
                                                                {
                                                                    LogParseError(silent, script, $"Undetermined type or expression returns no value",
                                                                        paramOp.atts[0].index, paramOp.atts[0].index);
                                                                    return false;
                                                                }
                                                                paramSignature.Append(",").Append(paramOp.atts[0].assembly.fullname);
                                                            }
                                                        }

                                                        Assembly matcherMethod = null;
                                                        matcherMethod = methodTargets.Find(obj => CompareParameterSignatures(paramSignature.ToString(), obj.signature));
                                                        if (matcherMethod == null)
                                                        {
                                                            matcherMethod = methodTargets.Find(obj => CompareParameterSignatures(paramSignature.ToString(), obj.signature, false));
                                                        }

                                                        if (matcherMethod == null)
                                                        {
                                                            LogParseError(silent, script, "Method signature does not match with any overload", scp.start, scp.end);
                                                            return false;
                                                        }

                                                        addr = new Addr(matcherMethod.addr.l, matcherMethod.addr.c, matcherMethod.addr.o, script, scp.start, scp.end, matcherMethod.kind);
                                                        addr.n = fieldAssignment;
                                                        methodAtt.addr = addr;
                                                        methodAtt.assembly = matcherMethod;

                                                        if (!CheckMethodEventCallingParameters(script, matcherMethod, section, i, def, silent, true))
                                                        {
                                                            return false;
                                                        }
                                                    }
                                                }
                                                // Skips the argument parenthesis.
                                                i++;
                                            }
                                            else
                                            {
                                                // Raising an event, 'Evt(args)', with the arguments
                                                // checked against the event's parameters.
                                                var evnt = context.method.GetEvent(identifier);

                                                if (evnt != null)
                                                {
                                                    if (section.scopes.Count <= i + 1 || section.scopes[i + 1].groupType != GroupType.Parenthesis)
                                                    {
                                                        LogParseError(silent, script, "( expected", scp.end, scp.end);
                                                        return false;
                                                    }

                                                    var op = context.AddOperation(Operand.Eval);
                                                    addr = new Addr(false, evnt.addr.c, evnt.addr.o, script, scp.start, scp.end, evnt.kind);
                                                    op.AddAttribute<Evnt>(evnt, scp.start, addr).value = new UniData(identifier);
                                                    var def = op.AddAttribute<Context>(null, scp.start);
                                                    def.cmd = CommandType.Parameter;
                                                    if (!CheckMethodEventCallingParameters(script, evnt, section, i, def, silent))
                                                    {
                                                        return false;
                                                    }

                                                    i++;
                                                }
                                                else
                                                {
                                                    var lib = context.method.GetLibrary(compileAssembly, identifier);

                                                    if (lib != null)
                                                    {
                                                        var op = context.AddOperation(Operand.Eval);
                                                        // Library references use true as the first Addr
                                                        // flag, matching how AddStaticLibrary addresses
                                                        // libraries.
                                                        addr = new Addr(true, lib.addr.c, lib.addr.o, script, scp.start, scp.end, lib.kind);
                                                        op.AddAttribute<Lib>(lib, scp.start, addr).value = new UniData(identifier);
                                                    }
                                                    else
                                                    {
                                                        var enum_ = context.method.GetEnum(compileAssembly, identifier);
                                                        if (enum_ != null)
                                                        {
                                                            var op = context.AddOperation(Operand.Eval);
                                                            addr = new Addr(false, enum_.addr.c, enum_.addr.o, script, scp.start, scp.end, enum_.kind);
                                                            op.AddAttribute<Enm>(enum_, scp.start, addr).value = new UniData(identifier);
                                                        }
                                                        else
                                                        {
                                                            // A type name becomes a Cls value, so a following
                                                            // '.member' resolves on the type itself.
                                                            var assembly = FindAssemblyIncludingUsings(context.method, identifier);
                                                            if (assembly != null)
                                                            {
                                                                // A type name followed by something that is neither an
                                                                // operator nor a `.member` chain is being used as a value.
                                                                if (i + 1 < section.scopes.Count)
                                                                {
                                                                    var nextScope = section.scopes[i + 1];
                                                                    if (nextScope.groupType == GroupType.None &&
                                                                        nextScope.code != ";" && nextScope.code != "," &&
                                                                        !nextScope.code.StartsWith(".") &&
                                                                        Array.FindIndex(operands, obj => obj == nextScope.code) == -1)
                                                                    {
                                                                        LogParseError(silent, script,
                                                                            $"'{identifier}' is a type name and cannot be used as a value here. " +
                                                                            $"Pass the value directly (did you mean '{nextScope.code}'?)",
                                                                            scp.start, nextScope.end);
                                                                        return false;
                                                                    }
                                                                }

                                                                var op = context.AddOperation(Operand.Eval);
                                                                addr = new Addr(false, assembly.addr.c, assembly.addr.o, script, scp.start, scp.end, assembly.kind);
                                                                op.AddAttribute<Cls>(assembly, scp.start, addr).value = new UniData(identifier);
                                                            }
                                                            else
                                                            {
                                                                // The message depends on whether a parenthesis
                                                                // follows; with one, the identifier was meant as a
                                                                // method.
                                                                if (section.scopes.Count - 1 < i + 1 || section.scopes[i + 1].groupType != GroupType.Parenthesis)
                                                                {
                                                                    LogParseError(silent, script, "Property name cannot be found in context", scp.start, scp.end);
                                                                }
                                                                else
                                                                {
                                                                    LogParseError(silent, script, "Method name cannot be found in context", scp.start, scp.end);
                                                                }

                                                                return false;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            if (scp.groupType == GroupType.Equation)
                            {
                                var lastOp = context.GetLastOp();

                                if (lastOp == null)
                                {
                                    LogParseError(silent, script, "There is a mistake on equation", scp.start, scp.start);
                                    return false;
                                }

                                var lastAtt = lastOp.atts?[0];
                                if (lastAtt == null || (lastAtt.assembly.kind != AssemblyKind.Property && lastAtt.assembly.kind != AssemblyKind.Primitive))
                                {
                                    LogParseError(silent, script, "Equation requires a property on the left side", scp.start, scp.start);
                                    return false;
                                }

                                var leftProperty = (Property)lastAtt.assembly;
                                Operand operand = (Operand)Array.FindIndex(operands, obj => obj == scp.code);

                                var operator_ = context.AddOperation(operand);
                                Addr addrA = new Addr(false, leftProperty.addr.c, leftProperty.addr.o, script, scp.start, scp.start + 1, leftProperty.kind);
                                // n is set when the left side's stored name starts with '#'.
                                addrA.n = lastAtt.value.s[0] == '#';
                                operator_.AddAttribute<Prop>(leftProperty, scp.end, addrA).value = new UniData(lastAtt.value);

                                var def = operator_.AddAttribute<Context>(null, scp.end);
                                def.cmd = CommandType.Eval;
                                if (!GenerateExecutionCode(script, scp, def, silent))
                                {
                                    return false;
                                }

                                if (!DetermineExactContextType(script, def, silent))
                                {
                                    return false;
                                }
                                if (operator_.op != Operand.PlusPlus && operator_.op != Operand.MinusMinus)
                                {
                                    if (def.assembly == null)
                                    {
                                        LogParseError(silent, script, $"Expression returns no value",
                                                scp.end, scp.end);
                                        return false;
                                    }
                                    else if (!CompareParameterAssemblies(def.assembly, leftProperty.returnAssembly))
                                    {
                                        LogParseError(silent, script, $"Mismatching equation type. Property expects {leftProperty.type} value",
                                                scp.end, scp.end);
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                // Blocks, colons and any other group cannot appear inside an
                                // expression.
                                LogParseError(silent, script, "Invalid command or identifier", scp.end, scp.end);
                                return false;
                            }
                        }
                    }
                }
            }

            // Regrouping runs once all tokens of the walk are appended, so precedence sees the
            // whole flat list.
            if (context.ops != null)
            {
                SplitPrecedenceOperations(context, 0);
            }

            return success;
        }

        /// <summary>
        /// Prepares call arguments. The argument parenthesis after section.scopes[index] is split
        /// into one parenthesis per argument, translated into context as a Parameter context, and
        /// typed. Each argument then becomes one Eval op in context.opList, which the callers read
        /// to build signatures and check types.
        /// </summary>
        private bool SplitParametersAndCreateContext(Script script, Section section, int index, Context context, bool silent, bool doNotSplit)
        {
            if (!doNotSplit)
            {
                DivideMethodParametersIntoSubs(section.scopes[index + 1]);
            }
            context.cmd = CommandType.Parameter;
            if (!GenerateExecutionCode(script, section.scopes[index + 1], context, silent))
            {
                return false;
            }
            if (!DetermineExactContextType(script, context, silent))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the argument ops of context with the parameters of a method or event by
        /// position. More arguments than parameters, an argument without a type, or a type
        /// CompareParameterAssemblies rejects are errors, and too few arguments reports the first
        /// missing parameter by name: for f(int a, float b) called as f(1) the error is 'Missing
        /// parameter : b'. With doNotSplit, the arguments must already be in context.
        /// </summary>
        private bool CheckMethodEventCallingParameters(Script script, Assembly assembly, Section section, int index, Context context, bool silent, bool doNotSplit = false)
        {
            if (!doNotSplit)
            {
                if (!SplitParametersAndCreateContext(script, section, index, context, silent, false))
                {
                    return false;
                }
            }

            List<Op> compareOpList = null;

            if (context.opList != null)
            {
                compareOpList = context.opList;
            }

            // No argument ops at all: fine only when the target has no parameters.
            if (compareOpList == null)
            {
                if (assembly.subs != null && assembly.subs.Count > 0)
                {
                    LogParseError(silent, script, $"Missing parameter : {assembly.subs[0].name}", section.scopes[index + 1].start, section.scopes[index + 1].start);
                    return false;
                }
            }
            else
            {
                for (int i = 0; i < compareOpList.Count; i++)
                {
                    if (assembly.subs == null || assembly.subs.Count < i + 1)
                    {
                        LogParseError(silent, script, "Parameter is redundant. Termination expected", compareOpList[i].atts[0].index, compareOpList[i].atts[0].index);
                        return false;
                    }
                    else
                    if (compareOpList[i].atts[0].assembly == null)
                    {
                        LogParseError(silent, script, "Parameter does not return any value", compareOpList[i].atts[0].index, compareOpList[i].atts[0].index);
                        return false;
                    }
                    else
                    if (!CompareParameterAssemblies(compareOpList[i].atts[0].assembly, assembly.subs[i].returnAssembly))
                    {
                        LogParseError(silent, script, "Parameter type does not match with the signature", compareOpList[i].atts[0].index, compareOpList[i].atts[0].index);
                        return false;
                    }
                }

                if (compareOpList.Count < assembly.subs.Count)
                {
                    LogParseError(silent, script, $"Missing parameter : {assembly.subs[compareOpList.Count].name}", section.scopes[index + 1].end, section.scopes[index + 1].end);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares two signature strings piece by piece after splitting on ','. The leading comma
        /// makes the first piece empty on both sides, and an empty signature splits into one empty
        /// piece, so two parameterless signatures match. With checkExact false, ',Global.int'
        /// matches ',Global.float' through CompareParameterTypes; with true it does not.
        /// </summary>
        private bool CompareParameterSignatures(string sourceS, string targetS, bool checkExact = true)
        {
            var sourceSignatures = sourceS.Split(',');
            var targetSignatures = targetS.Split(',');

            if (sourceSignatures.Length != targetSignatures.Length)
            {
                return false;
            }

            for (int i = 0; i < sourceSignatures.Length; i++)
            {
                if (!CompareParameterTypes(sourceSignatures[i], targetSignatures[i], checkExact))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares two types by assembly, with an extra rule for enums. Because &amp;&amp; binds
        /// tighter than ||, the test is source enum or target enum; when it holds and either side's
        /// return assembly is Global.int, the types match. Otherwise the full names go through
        /// CompareParameterTypes, loose by default.
        /// </summary>
        private bool CompareParameterAssemblies(Assembly source, Assembly target, bool checkExact = false)
        {
            if(source != null && source.kind == AssemblyKind.Enum || target!=null && target.kind == AssemblyKind.Enum)
            {
                if ((source.returnAssembly?.fullname == "Global.int" || target.returnAssembly?.fullname == "Global.int"))
                    return true;
            }
            return CompareParameterTypes(source?.fullname, target?.fullname, checkExact);
        }

        private bool CompareParameterTypes(string source, string target, bool checkExact = false)
        {
            if (source == target)
                return true;

            if (!checkExact && source == "Global.null")
                return true;

            if (!checkExact && source == "Global.object")
                return true;

            if (!checkExact && target == "Global.object")
                return true;

            if (!checkExact && source == "Global.int" && target == "Global.float")
                return true;

            var uniScriptType = "Global.uniscript";
            if (source == uniScriptType || target == uniScriptType)
            {
                if (TypeComputation.IsParameterTypeOfDerivationOfScript(source) && TypeComputation.IsParameterTypeOfDerivationOfScript(target))
                    return true;
            }

            return false;
        }


        private bool DetermineExactContextType(Script script, Context context, bool silent)
        {
            if (context.opList != null)
            {
                string exactClassName = null;

                for (int i = 0; i < context.opList.Count; i++)
                {
                    var op = context.opList[i];

                    if (op.op == Operand.Eval)
                    {
                        for (int j = 0; j < op.atts.Count; j++)
                        {
                            var att = op.atts[j];
                            if (att.type == AttType.Context)
                            {
                                if (!DetermineExactContextType(script, (Context)att, silent))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

                if (context.cmd != CommandType.Parameter)
                {
                    string targetClassName = null;
                    for (int i = 0; i < context.opList.Count; i++)
                    {
                        var op = context.opList[i];

                        string className = null;
                        bool isAttOp = false;
                        switch (op.op)
                        {
                            case Operand.Eval:
                                isAttOp = true;
                                if (op.atts[0].assembly != null && op.atts[0].assembly.returnAssembly != null)
                                {
                                    className = op.atts[0].assembly.returnAssembly.name;
                                    exactClassName = op.atts[0].assembly.returnAssembly.fullname;
                                }
                                break;
                            case Operand.Instantiate:
                                isAttOp = true;
                                className = op.atts[0].assembly.name;
                                exactClassName = op.atts[0].assembly.returnAssembly.fullname;
                                op.atts[0].addr = op.atts[0].assembly.addr;
                                break;
                        }

                        if (!isAttOp)
                        {
                            if (i == 0 && op.op != Operand.Plus && op.op != Operand.Minus && op.op != Operand.Not)
                            {
                                LogParseError(silent, script, string.Format("{0} operator cannot be used without left hand value", operands[(int)op.op]), op.index, op.index);
                                return false;
                            }

                            if (op.op == Operand.Dot)
                            {
                                if (op.atts[0].assembly.kind == AssemblyKind.Enum)
                                {
                                    targetClassName = op.atts[0].assembly.name;
                                    exactClassName = op.atts[0].assembly.fullname;
                                }
                                else
                                {
                                    targetClassName = op.atts[0].assembly.returnAssembly?.name;
                                    exactClassName = op.atts[0].assembly.returnAssembly?.fullname;
                                }
                            }
                            else
                            {
                                var targetType = targetClassName != null ? 
                                    TypeComputation.GetAttTypeFromAssemblyName(targetClassName) : AttType.None;

                                var customOpDefinition = TypeComputation.CheckOpDefinition(context.opList, i, targetType);

                                if (customOpDefinition == null)
                                {
                                    TypeComputation.ResolveOperandTypes(context.opList, i, targetType, 
                                        out var leftAtt, out var rightAtt,
                                        out var leftTypeResolved, out var rightTypeResolved);

                                    TypeComputation.ResolveOperandTypes(context.opList, i, AttType.None,
                                        out _, out _,
                                        out var leftTypeUngrouped, out _);

                                    var originalLeftType = TypeComputation.GetOperandTypeName(leftAtt, leftTypeResolved);
                                    var originalRightType = TypeComputation.GetOperandTypeName(rightAtt, rightTypeResolved);

                                    var message = "Invalid operation for target types";

                                    if (originalLeftType != null && originalRightType != null)
                                    {
                                        message = string.Format("Invalid operation for target types : {0} {1} {2}",
                                            originalLeftType, operands[(int)op.op], originalRightType);
                                        if (leftTypeResolved != leftTypeUngrouped)
                                        {
                                            message += $". Expressions evaluate left to right, so the left side here is the {originalLeftType} result of the preceding operations — use parentheses to group";
                                        }
                                    }

                                    LogParseError(silent, script, message, op.index, op.index);

                                    return false;
                                }

                                targetClassName = TypeComputation.GetAssemblyNameFromAttType(customOpDefinition.ret);
                                i++;
                                continue;
                            }
                        }
                        else
                        if (op.op == Operand.Eval)
                        {
                            if (i > 0)
                            {
                                if (context.opList[i - 1].op == Operand.Eval && op.context.parent.cmd != CommandType.Parameter)
                                {
                                    LogParseError(silent, script, "An operation required between variables", op.atts[0].index, op.atts[0].index);
                                    return false;
                                }
                            }
                        }

                        if (targetClassName == null)
                        {
                            targetClassName = className;
                        }
                        else
                        if (isAttOp)
                        {
                            if (targetClassName != className)
                            {
                                LogParseError(silent, script, "Operation between mismatching types", op.atts[0].index, op.atts[0].index);
                                return false;
                            }
                        }
                    }

                    if (targetClassName != null)
                    {
                        context.assembly = FindAssemblyIncludingUsings(context.method, targetClassName);

                        if (context.assembly == null)
                        {
                            context.assembly = compileAssembly.FindAssembly(exactClassName.Substring("Global".Length + 1));
                        }

                        if (context.assembly == null)
                        {
                            LogParseError(silent, script, "Class name cannot be found in assemblies : " + exactClassName, context.index, context.index);
                            return false;
                        }
                        if (context.assembly.kind == AssemblyKind.Enum)
                        {
                            context.attType = AttType.Enum;
                        }
                        else
                        if (context.assembly.kind == AssemblyKind.Class)
                        {
                            context.attType = AttType.Class;
                        }
                        else
                        {
                            context.attType = TypeComputation.GetAttTypeFromAssemblyName(targetClassName);
                        }
                    }
                }
            }
            return true;
        }

        private void DivideMethodParametersIntoSubs(Scope scope)
        {
            if (scope.sections != null && scope.sections.Count > 0 && scope.sections[0].scopes != null && scope.sections[0].scopes.Count > 0)
            {
                var newSection = new Section();
                Scope targetScope = null;
                for (int i = 0; i < scope.sections.Count; i++)
                {
                    var section = scope.sections[i];

                    for (int j = 0; j < section.scopes.Count; j++)
                    {
                        var scopeIn = section.scopes[j];

                        if (targetScope == null)
                        {
                            targetScope = new Scope();
                            targetScope.groupType = GroupType.Parenthesis;
                            targetScope.start = scopeIn.start;
                            newSection.AddScope(targetScope);
                        }

                        if (scopeIn.code == ",")
                        {
                            if (targetScope != null)
                            {
                                targetScope.end = scopeIn.start;
                            }
                            if (j + 1 < section.scopes.Count)
                            {
                                targetScope = new Scope();
                                targetScope.groupType = GroupType.Parenthesis;
                                targetScope.start = section.scopes[j + 1].start;
                                newSection.AddScope(targetScope);
                            }
                        }
                        else
                        {
                            targetScope.AddScope(scopeIn);
                        }

                    }
                }

                if (targetScope != null)
                {
                    targetScope.end = scope.end;
                }

                scope.sections.Clear();
                for (int i = 0; i < newSection.scopes.Count; i++)
                {
                    scope.AddScope(newSection.scopes[i]);
                }
                newSection.scopes.Clear();
            }
        }

        private Assembly GetOpAssemblyType(Op op)
        {
            Assembly assembly = null;
            if (op.atts != null &&
                (op.op == Operand.Eval || op.op == Operand.Instantiate || op.op == Operand.Dot))
            {
                assembly = op.atts[0].assembly;
            }
            return assembly;
        }

 
        private bool ParseCommand(Script script, CommandType commandType, Section section, Scope scope, Context context, bool silent)
        {
            if (commandType == CommandType.For)
            {
                if (scope.sections.Count < 2 || (scope.sections.Count == 2 &&
                    scope.sections[1].scopes[scope.sections[1].scopes.Count-1].code != ";"))
                {
                    LogParseError(silent, script, "; expected", scope.end, scope.end);
                    return false;
                }
                if (scope.sections.Count > 2 && scope.sections[2].scopes[scope.sections[2].scopes.Count-1].code == ";")
                {
                    LogParseError(silent, script, "Termination expected", scope.sections[2].scopes[scope.sections[2].scopes.Count-1].start, scope.sections[2].scopes[scope.sections[2].scopes.Count-1].start);
                    return false;
                }
                if (scope.sections.Count > 3)
                {
                    LogParseError(silent, script, "Termination expected", scope.sections[3].scopes[0].start, scope.sections[3].scopes[0].end);
                    return false;
                }


                var forContext = context.AddOperation(Operand.Statement).AddAttribute<Context>(null, scope.end);
                forContext.addr = new Addr(false, -1, -1, null, section.scopes[0].start, section.scopes[0].end, AssemblyKind.None);
                forContext.cmd = CommandType.For;

                if (scope.sections[0].scopes.Count > 1)
                {
                    if (!ParseExpression(script, forContext, scope, scope.sections[0], silent))
                    {
                        return false;
                    }
                }

                var conditionContext = forContext.AddOperation(Operand.Compare).AddAttribute<Context>(null, scope.end);
                conditionContext.cmd = CommandType.Eval;
                if (!GenerateExecutionCode(script, section.scopes[1], conditionContext, silent, scope.sections[1]))
                {
                    return false;
                }

                if(!DetermineExactContextType(script, conditionContext, silent))
                {
                    return false;
                }

                if (conditionContext.attType == AttType.None)
                {
                    LogParseError(silent, script, "Expression returns no value", conditionContext.index, conditionContext.index);
                    return false;
                }

                if (conditionContext.attType != AttType.Bool)
                {
                    LogParseError(silent, script, "Expecting a bool value", conditionContext.index, conditionContext.index);
                    return false;
                }

                var playLoop = forContext.AddOperation(Operand.Eval).AddAttribute<Context>(null, section.scopes[2].start);
                playLoop.cmd = CommandType.Eval;

                if (!ParseContext(script, section.scopes[2], playLoop, silent))
                {
                    return false;
                }

                forContext.AddOperation(Operand.Go).AddAttribute<Int>(null, section.scopes[2].start).value = new UniData(1);
                forContext.AddOperation(Operand.Break);

                var increment = forContext.AddOperation(Operand.Eval).AddAttribute<Context>(null, scope.end);
                increment.cmd = CommandType.Parameter;

                if (!ParseContext(script, section.scopes[1], increment, silent, scope.sections[2]))
                {
                    return false;
                }

                if (increment.vars != null)
                {
                    LogParseError(silent, script, "Definition of a variable is not allowed in this context", increment.index, increment.index);
                    return false;
                }

                if (increment.attType != AttType.None)
                {
                    LogParseError(silent, script, "Expression cannot return any value", increment.index, increment.index);
                    return false;
                }

                forContext.AddOperation(Operand.Go).AddAttribute<Int>(null, forContext.index).value = new UniData(-6);

            }
            if (commandType == CommandType.Switch)
            {
                if(scope.sections.Count < 1)
                {
                    LogParseError(silent, script, "Expression expected", scope.end, scope.end);
                    return false;
                }
                if (scope.sections.Count > 1 || (scope.sections.Count>0 && scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].code == ";"))
                {
                    LogParseError(silent, script, "Termination expected", scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].start, scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].start);
                    return false;
                }


                var targetScopes = scope.parentSection.scopes[2].sections;

                bool hasDefault = false;

                for (int i = 0; i < targetScopes.Count; i++)
                {
                    var target = targetScopes[i].scopes;
                    var isDefault = script.code.CompareNoMem(target[0].start, target[0].end, "default");
                    hasDefault |= isDefault;

                    if (!script.code.CompareNoMem(target[0].start, target[0].end, "case") && (i != targetScopes.Count - 1 || !isDefault))
                    {
                        LogParseError(silent, script, "case expected", target[0].start, target[0].end);
                        return false;
                    }
                    if (target.Count < 2 || (target[1].groupType == GroupType.Colon && !isDefault))
                    {
                        LogParseError(silent, script, "Expression expected", target[0].end, target[0].end);
                        return false;
                    }
                    if (scope.sections.Count > 0 && target[1].groupType != GroupType.Colon && isDefault)
                    {
                        LogParseError(silent, script, "Default items cannot contain an expression", target[0].end, target[0].end);
                        return false;
                    }
                    if (target[target.Count - 1].groupType != GroupType.Colon)
                    {
                        LogParseError(silent, script, ": expected", target[isDefault ? 0 : 1].end, target[isDefault ? 0 : 1].end);
                        return false;
                    }
                }

                var switchContext = context.AddOperation(Operand.Statement).AddAttribute<Context>(null, section.scopes[1].start);
                switchContext.addr = new Addr(false, -1, -1, null, section.scopes[0].start, section.scopes[0].end, AssemblyKind.None);
                switchContext.cmd = CommandType.Switch;

                var prop = switchContext.AddVariable("", "_", section.scopes[1].start);
                context.method.AddMethodVariable(propertyOrder, null);

                prop.addr = new Addr(false, switchContext.method.addr.c, propertyOrder, script, section.scopes[1].start, section.scopes[1].end, prop.kind);
                propertyOrder++;
                ((Class)switchContext.method.parent).cache = propertyOrder;

                var definition = switchContext.AddOperation(Operand.Define);
                definition.AddAttribute<Cls>(null, 0, null);
                definition.AddAttribute<Prop>(prop, section.scopes[1].start, null).value = new UniData("_");

                var get = switchContext.AddOperation(Operand.Equal);
                var addr = new Addr(false, prop.addr.c, prop.addr.o, script, section.scopes[0].start, section.scopes[0].end, prop.kind);
                get.AddAttribute<Prop>(prop, section.scopes[0].start, addr).value = new UniData("_");

                var dataCheck = get.AddAttribute<Context>(null, section.scopes[1].start);

                if (!GenerateExecutionCode(script, section.scopes[1], dataCheck, silent))
                {
                    return false;
                }

                if(!DetermineExactContextType(script, dataCheck, silent))
                {
                    return false;
                }

                var dataType = dataCheck.attType;

                if (dataType == AttType.None)
                {
                    LogParseError(silent, script, "Expression returns no value", dataCheck.index, dataCheck.index);
                    return false;
                }

                prop.returnAssembly = dataCheck.assembly;

                var elCount = section.scopes[2].sections.Count;

                for (int i = 0; i < elCount; i++)
                {
                    var element = section.scopes[2].sections[i];

                    var hasDefaultElement = hasDefault && i == elCount - 1;

                    if (!hasDefaultElement)
                    {
                        Context caseCompare = switchContext.AddOperation(Operand.Compare).AddAttribute<Context>(null, element.scopes[1].start);
                        var switchValueOp = caseCompare.AddOperation(Operand.Eval);
                        addr = new Addr(false, prop.addr.c, prop.addr.o, script, section.scopes[1].start, section.scopes[1].end, prop.kind);
                        switchValueOp.AddAttribute<Prop>(prop, element.scopes[1].start, addr);
                        caseCompare.AddOperation(Operand.EqualEqual);
                        Context caseValue = caseCompare.AddOperation(Operand.Eval).AddAttribute<Context>(null, element.scopes[1].start);
                        caseValue.cmd = CommandType.Eval;

                        if (!GenerateExecutionCode(script, section.scopes[2], caseValue, silent, element, 1, element.scopes.Count - 1))
                        {
                            return false;
                        }

                        if(!DetermineExactContextType(script, caseValue, silent))
                        {
                            return false;
                        }

                        if (caseValue.opList != null)
                        {
                            if (caseValue.attType != dataType)
                            {
                                LogParseError(silent, script, "Case element type does not match with the switch element type", caseValue.index, caseValue.index);
                                return false;
                            }
                        }
                    }

                    Context caseContext = switchContext.AddOperation(Operand.Eval).AddAttribute<Context>(null, element.scopes[element.scopes.Count - 1].start);
                    caseContext.cmd = CommandType.Eval;
                    if (!ParseContext(script, element.scopes[element.scopes.Count-1], caseContext, silent))
                    {
                        return false;
                    }
                    if (!hasDefaultElement)
                    {
                        switchContext.AddOperation(Operand.Break);
                    }
                }
            }
            if (commandType == CommandType.If)
            {
                if (scope.sections.Count < 1)
                {
                    LogParseError(silent, script, "A boolean comparision or expression expected", scope.end, scope.end);
                    return false;
                }
                if (scope.sections.Count > 1 || (scope.sections.Count > 0 && scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].code == ";"))
                {
                    LogParseError(silent, script, "Termination expected", scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].start, scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].start);
                    return false;
                }

                var ifContext = context.AddOperation(Operand.Compare).AddAttribute<Context>(null, section.scopes[1].start);
                ifContext.addr = new Addr(false, -1, -1, null, section.scopes[0].start, section.scopes[0].end, AssemblyKind.None);
                ifContext.cmd = CommandType.If;

                if (!GenerateExecutionCode(script, section.scopes[1], ifContext, silent))
                {
                    return false;
                }

                if(!DetermineExactContextType(script, ifContext, silent))
                {
                    return false;
                }

                if (ifContext.attType == AttType.None)
                {
                    LogParseError(silent, script, "Expression returns no value", ifContext.index, ifContext.index);
                    return false;
                }

                if (ifContext.attType != AttType.Bool)
                {
                    DetermineExactContextType(script, ifContext, silent);
                    LogParseError(silent, script, "Expecting a bool value", ifContext.index, ifContext.index);
                    return false;
                }

                var playLoop = context.AddOperation(Operand.Eval).AddAttribute<Context>(null, section.scopes[2].start);
                playLoop.cmd = CommandType.Eval;

                if (!ParseContext(script, section.scopes[2], playLoop, silent))
                {
                    return false;
                }

                context.AddOperation(Operand.Go).AddAttribute<Int>(null, playLoop.index).value = new UniData(1);
                context.AddOperation(Operand.Eval);
            }
            if (commandType == CommandType.ElseIf)
            {
                if (scope.sections.Count < 1)
                {
                    LogParseError(silent, script, "A boolean comparision or expression expected", scope.end, scope.end);
                    return false;
                }
                if (scope.sections.Count > 1 || (scope.sections.Count > 0 && scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].code == ";"))
                {
                    LogParseError(silent, script, "Termination expected", scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].start, scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].start);
                    return false;
                }

                for (int i = context.ops.Length - 1; i >= 0; i--)
                {
                    var op = context.ops[i];
                    if (op.op == Operand.Go)
                    {
                        op.atts[0].value = new UniData(op.atts[0].value.i + 3);
                    }
                    if (op.op == Operand.Compare && ((Context)op.atts[0]).cmd == CommandType.If)
                    {
                        break;
                    }
                }

                context.opList.RemoveAt(context.opList.Count-1);

                var elseIfContext = context.AddOperation(Operand.Compare).AddAttribute<Context>(null, section.scopes[2].start);
                elseIfContext.addr = new Addr(false, -1, -1, null, section.scopes[0].start, section.scopes[2].end, AssemblyKind.None);
                elseIfContext.cmd = CommandType.ElseIf;
                
                if (!GenerateExecutionCode(script, section.scopes[2], elseIfContext, silent))
                {
                    return false;
                }

                if(!DetermineExactContextType(script, elseIfContext, silent))
                {
                    return false;
                }

                if (elseIfContext.attType == AttType.None)
                {
                    LogParseError(silent, script, "Expression returns no value", elseIfContext.index, elseIfContext.index);
                    return false;
                }

                if (elseIfContext.attType != AttType.Bool)
                {
                    LogParseError(silent, script, "Expecting a bool value", elseIfContext.index, elseIfContext.index);
                    return false;
                }

                var playLoop = context.AddOperation(Operand.Eval).AddAttribute<Context>(null, section.scopes[3].start);
                playLoop.cmd = CommandType.Eval;

                if (!ParseContext(script, section.scopes[3], playLoop, silent))
                {
                    return false;
                }
                context.AddOperation(Operand.Go).AddAttribute<Int>(null, playLoop.index).value = new UniData(1);
                context.AddOperation(Operand.Eval);
            }
            if (commandType == CommandType.Else)
            {
                context.opList.RemoveAt(context.opList.Count - 1);
                var playLoop = context.AddOperation(Operand.Eval).AddAttribute<Context>(null, section.scopes[1].start);
                playLoop.addr = new Addr(false, -1, -1, null, section.scopes[0].start, section.scopes[0].end, AssemblyKind.None);
                playLoop.cmd = CommandType.Else;
                if (!ParseContext(script, section.scopes[1], playLoop, silent))
                {
                    return false;
                }
            }
            if (commandType == CommandType.While)
            {
                if (scope.sections.Count < 1)
                {
                    LogParseError(silent, script, "A boolean comparision or expression expected", scope.end, scope.end);
                    return false;
                }
                if (scope.sections.Count > 1 || (scope.sections.Count > 0 && scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].code == ";"))
                {
                    LogParseError(silent, script, "Termination expected", scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].start, scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].start);
                    return false;
                }

                var whileContext = context.AddOperation(Operand.Statement).AddAttribute<Context>(null, scope.end);
                whileContext.addr = new Addr(false, -1, -1, null, section.scopes[0].start, section.scopes[0].end, AssemblyKind.None);
                whileContext.cmd = CommandType.While;

                var conditionContext = whileContext.AddOperation(Operand.Compare).AddAttribute<Context>(null, section.scopes[1].start);
                conditionContext.cmd = CommandType.Eval;
                if (!GenerateExecutionCode(script, section.scopes[1], conditionContext, silent, null, 0, -1))
                {
                    return false;
                }

                if(!DetermineExactContextType(script, conditionContext, silent))
                {
                    return false;
                }

                if (conditionContext.attType == AttType.None)
                {
                    LogParseError(silent, script, "Expression returns no value", conditionContext.index, conditionContext.index);
                    return false;
                }

                if (conditionContext.attType != AttType.Bool)
                {
                    LogParseError(silent, script, "Expecting a bool value", conditionContext.index, conditionContext.index);
                    return false;
                }

                var doLoop = whileContext.AddOperation(Operand.Eval).AddAttribute<Context>(null, section.scopes[2].start);
                doLoop.cmd = CommandType.Eval;

                if (!ParseContext(script, section.scopes[2], doLoop, silent))
                {
                    return false;
                }

                whileContext.AddOperation(Operand.Go).AddAttribute<Int>(null, section.scopes[2].end).value = new UniData(-3);

            }
            if (commandType == CommandType.Do)
            {
                if (scope.sections.Count < 1)
                {
                    LogParseError(silent, script, "A boolean comparision or expression expected", scope.end, scope.end);
                    return false;
                }
                if (scope.sections.Count > 1 || (scope.sections.Count > 0 && scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].code == ";"))
                {
                    LogParseError(silent, script, "Termination expected", scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].start, scope.sections[0].scopes[scope.sections[0].scopes.Count - 1].start);
                    return false;
                }

                var whileContext = context.AddOperation(Operand.Statement).AddAttribute<Context>(null, scope.end);
                whileContext.addr = new Addr(false, -1, -1, null, section.scopes[0].start, section.scopes[0].end, AssemblyKind.None);
                whileContext.cmd = CommandType.Do;

                var doLoop = whileContext.AddOperation(Operand.Eval).AddAttribute<Context>(null, section.scopes[1].start);
                doLoop.cmd = CommandType.Eval;

                if (!ParseContext(script, section.scopes[1], doLoop, silent))
                {
                    return false;
                }

                var conditionContext = whileContext.AddOperation(Operand.Compare).AddAttribute<Context>(null, section.scopes[3].start);
                conditionContext.cmd = CommandType.Do;

                if (!GenerateExecutionCode(script, section.scopes[3], conditionContext, silent, null, 0, -1))
                {
                    return false;
                }

                if(!DetermineExactContextType(script, conditionContext, silent))
                {
                    return false;
                }

                if (conditionContext.attType == AttType.None)
                {
                    LogParseError(silent, script, "Expression returns no value", conditionContext.index, conditionContext.index);
                    return false;
                }

                if (conditionContext.attType != AttType.Bool)
                {
                    LogParseError(silent, script, "Expecting a bool value", conditionContext.index, conditionContext.index);
                    return false;
                }

                whileContext.AddOperation(Operand.Go).AddAttribute<Int>(null, conditionContext.index).value = new UniData(-3);
            }

            return true;
        }


        private bool CheckIfKeywordValidForName(Scope keyword)
        {
            if (keyword.code == ";")
            {
                return false;
            }

            return true;
        }

        private static bool CheckIfReservedKeyword(string code, Scope keyword)
        {
            for (int i = 0; i < Mivalix.CodeEditor.Keywords.reservedKeywords.Length; i++)
            {
                if (code.CompareNoMem(keyword.start, keyword.end, Mivalix.CodeEditor.Keywords.reservedKeywords[i]))
                {
                    return true;
                }
            }
            return false;
        }

        private bool CheckIfKeywordValidForDotName(Scope keyword)
        {
            if (keyword.code == ";")
            {
                return false;
            }
            return true;
        }

        private bool CheckClassOrEnumNameAlreadyDefined(Scope keyword, Assembly parentAssembly)
        {
            bool foundA = compileAssembly.assemblies.Find(obj => obj.fullname == parentAssembly.name + "." + keyword.code) != null;
            bool foundB = compileAssembly.libraries.Find(obj => obj.fullname == parentAssembly.name + "." + keyword.code) != null;
            return foundA | foundB;
        }


        private bool CheckIfMethodAlreadyDefined(Scope nameScope, Scope paramsScope, Assembly parentAssembly)
        {
            string code = StripAssemblySign(nameScope.code);

            if (parentAssembly.subs == null)
            {
                return false;
            }

            List<string> targetType = new List<string>();
            if (paramsScope != null && paramsScope.sections != null && paramsScope.sections.Count > 0 && paramsScope.sections[0].scopes != null)
            {
                var scopes = paramsScope.sections[0].scopes;
                for (int i = 0; i < scopes.Count; i += 3)
                {
                    targetType.Add(scopes[i].code);
                }
            }

            foreach (var item in parentAssembly.subs)
            {
                if (item.kind == AssemblyKind.Method && (StripAssemblySign(item.name) == code))
                {
                    var innerSubs = item.subs != null ? item.subs : null;
                    int innerCount = innerSubs != null ? innerSubs.Count : 0;
                    if (innerCount == targetType.Count)
                    {
                        bool result = true;
                        for (int i = 0; i < targetType.Count; i++)
                        {
                            if (((Property)innerSubs[i]).type != targetType[i])
                            {
                                result = false;
                                break;
                            }
                        }
                        if (result)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private bool CheckIfAssemblyAlreadyDefined(Scope keyword, Assembly parentAssembly)
        {
            string code = StripAssemblySign(keyword.code);

            if (parentAssembly.subs != null)
            {
                var f = parentAssembly.subs.Find(obj => StripAssemblySign(obj.name) == code);
                if (f != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Strip a leading `@`, `#` or `$` marker from an identifier so name
        /// comparisons treat `#x` as the same symbol as `x`.
        /// </summary>
        private string StripAssemblySign(string name)
        {
            if (name.Length > 0 && (name[0] == '@' || name[0] == '#' || name[0] == '$'))
            {
                return name.Substring(1);
            }
            return name;
        }

        private class Scope
        {
            public int start;
            public int end;
            public string code;
            public Section parentSection;
            public Scope parentScope;
            public List<Section> sections;
            public GroupType groupType;
            public bool extracted;

            public void AddSection()
            {
                if (sections == null)
                {
                    sections = new List<Section>();
                }
                var section = new Section();
                section.parentScope = this;
                sections.Add(section);
            }

            public void RemoveLastEmptySection()
            {
                if (sections != null && sections[sections.Count - 1].scopes == null)
                {
                    sections.RemoveAt(sections.Count - 1);
                }
            }

            public void AddScope(Scope scope)
            {
                if (sections == null || sections.Count == 0)
                {
                    AddSection();
                }
                if (sections.Count > 0)
                {
                    scope.parentSection = sections[sections.Count - 1];
                    sections[sections.Count - 1].AddScope(scope);
                }
            }

            public void RemoveLastScope()
            {
                if (sections != null && sections.Count > 0)
                {
                    sections[sections.Count - 1].RemoveLast();
                    if (sections[sections.Count - 1].scopes.Count == 0)
                    {
                        sections.RemoveAt(sections.Count - 1);
                    }
                }
            }

            public Section GetPreviousSection(Section section)
            {
                if (section != null)
                {
                    int index = sections.IndexOf(section);
                    if (index > 0)
                    {
                        return sections[index - 1];
                    }
                }
                return null;
            }

            public Scope GetPreviousScope(Scope scope)
            {
                if (sections != null && sections.Count > 0)
                {
                    int index = sections[sections.Count - 1].scopes.IndexOf(scope);
                    if (index > 0)
                    {
                        return sections[sections.Count - 1].scopes[index - 1];
                    }
                }
                return null;
            }
        }

        private class Section
        {
            public List<Scope> scopes;
            public Scope parentScope;

            public void AddScope(Scope scope)
            {
                if (scopes == null)
                {
                    scopes = new List<Scope>();
                }
                scopes.Add(scope);
            }

            public void RemoveLast()
            {
                if (scopes != null && scopes.Count > 0)
                {
                    scopes.RemoveAt(scopes.Count - 1);
                }
            }
        }
    }
}
