/*
 * Tests the script toolchain. CodeParser.ParseAndGenerateClasses turns source into a tree of
 * AssemblyItems with character offsets plus a list of errors, and
 * CodeFormatter.FormatUniScriptCode rewrites layout. Compile runs RuntimeCompiler by stepping
 * EngineLoop frames until its callback fires. The compile tests then read the static
 * RuntimeCompiler.errors, or deserialize the JSON the compile produced into a ProjectAssembly.
 */
using System.Collections.Generic;
using System.Linq;
using Mivalix.Assemblies;
using Mivalix.CodeEditor;
using Mivalix.Runtime;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;
using AssemblyKind = Mivalix.Assemblies.AssemblyKind;
using Class = Mivalix.Runtime.Class;
using Enum = Mivalix.Runtime.Enum;
using EnumItem = Mivalix.Runtime.EnumItem;
using Method = Mivalix.Runtime.Method;
using Property = Mivalix.Runtime.Property;

// The engine stand-in's frame loop and the compiler's tables are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mivalix.Tests
{
    public class CompilerTests
    {
        /// <summary>
        /// Rows count from zero: row 4 holds the hp field and row 7 the statement in Hit, which the
        /// error test below rewrites.
        /// </summary>
        internal const string Clean =
            "namespace Game\n{\n    class Player\n    {\n        int hp = 10;\n        void Hit(int d)\n        {\n            hp = hp - d;\n        }\n    }\n    enum Kind { A, B }\n}\n";

        [Fact]
        public void ParserBuildsTheTreeWithKindsNamesAndOffsets()
        {
            // The first item of the result is not used here; the root's assemblies are the
            // top-level types in source order, Player then Kind.
            var (_, root, errors) = CodeParser.ParseAndGenerateClasses(new Script("a.us", Clean), Clean);
            Assert.Empty(errors);
            AssemblyItem player = root.assemblies[0], kind = root.assemblies[1];
            Assert.Equal((AssemblyKind.Class, "Player", "Game.Player"), (player.kind, player.name, player.FullClassPath));
            // Offsets index into the source text. start is where the type's name begins, begin is
            // just past its opening brace, and end is the offset of its closing brace, the '}'
            // after four spaces of indentation.
            Assert.Equal(Clean.IndexOf("Player"), player.start);
            Assert.Equal(Clean.IndexOf('{', player.start) + 1, player.begin);
            Assert.Equal(Clean.IndexOf("    }\n    enum") + 4, player.end);
            Assert.Equal(new[] { "hp", "Hit" }, player.assemblies.Select(a => a.name));
            Assert.Equal(new[] { AssemblyKind.Property, AssemblyKind.Function }, player.assemblies.Select(a => a.kind));
            Assert.Equal(Clean.IndexOf("Hit"), player.assemblies[1].start);
            Parameter d = Assert.Single(((Function)player.assemblies[1]).parameters);
            // A parameter's span covers only its name, with an exclusive end: for "d)" start is
            // the d and end is the ')' after it.
            Assert.Equal((Clean.IndexOf("d)"), Clean.IndexOf("d)") + 1), (d.start, d.end));
            Assert.Equal((AssemblyKind.Enum, "Kind"), (kind.kind, kind.name));
            Assert.Equal(new[] { "A", "B" }, kind.assemblies.Select(a => a.name));
            Assert.Equal(Clean.IndexOf("B }"), kind.assemblies[1].start);
        }

        [Fact]
        public void ParserReportsAnUnclosedBrace()
        {
            string code = "class A {\n  void F() {\n";
            var (_, _, errors) = CodeParser.ParseAndGenerateClasses(new Script("b.us", code), code);
            Error e = Assert.Single(errors);
            Assert.Equal("Missing close bracket", e.message);

            // A block comment spanning lines keeps the rows of what follows it.
            string commented = "/* one\n two */\n" + code;
            (_, _, errors) = CodeParser.ParseAndGenerateClasses(new Script("b.us", commented), commented);
            // The two-line comment puts exactly two newlines ahead of the code, so the reported
            // row moves by 2.
            Assert.Equal(e.stackInfo.lineNumber + 2, Assert.Single(errors).stackInfo.lineNumber);
        }

        [Fact]
        public void ParserFlagsIllegalHeadersAndTakesMixedConditionsAsCommands()
        {
            // A stray token after a method header gives exactly one error.
            string code = Clean.Replace("void Hit(int d)", "void Hit(int d) -");
            var (_, _, errors) = CodeParser.ParseAndGenerateClasses(new Script("c.us", code), code);
            Assert.Equal("Invalid character in line", Assert.Single(errors).message);

            // A loop header that mixes a declaration with a call is accepted as a statement, with
            // no error.
            code = Clean.Replace("hp = hp - d;", "foreach (var item in Items(d))\n            {\n            }");
            (_, _, errors) = CodeParser.ParseAndGenerateClasses(new Script("c.us", code), code);
            Assert.Empty(errors);

            code = "class A\n{\n    event Hurt(int amount)\n}\n";
            (_, var root, _) = CodeParser.ParseAndGenerateClasses(new Script("c.us", code), code);
            Parameter amount = Assert.Single(((Mivalix.Assemblies.Event)root.assemblies[0].assemblies[0]).parameters);
            Assert.Equal(code.IndexOf(")"), amount.end);
        }

        [Fact]
        public void FormatterKeepsLiteralsTernariesCommentsAndBodyStatementsIntact()
        {
            string formatted = CodeFormatter.FormatUniScriptCode("class A { float f = 0x1F + 1.5f; void F() { if (x) { y = 1; } z = a ? b : c; w = y// why\n; } }");
            // Expected layout: class and method braces sit on their own lines with tab indents,
            // two blank lines follow the field, and the if keeps its brace on the header line. The
            // ternary loses its spaces and the literals are unchanged. The line comment still ends
            // its line, so the ';' stays on the next one.
            Assert.Equal("class A\n{\n\tfloat f = 0x1F + 1.5f;\n\n\n\tvoid F()\n\t{\n\t\tif (x) {\n\t\t\ty = 1;\n\t\t}\n\t\tz = a?b:c;\n\t\tw = y // why\n;\n\t}\n}", formatted);
        }

        /// <summary>
        /// Runs one compile of a single script named a.us and returns the callback's flag and data;
        /// the callback's third argument is ignored.
        /// </summary>
        internal static (bool ok, string data) Compile(string code, bool generateCode)
        {
            TypeComputation.FillOpDefinitions();
            MonoBehaviour host = new GameObject("compile").AddComponent<MonoBehaviour>();
            bool done = false, isOk = false;
            string result = null;
            new RuntimeCompiler().Compile(host, new List<Script>(), new List<Script> { new Script("a.us", code) },
                generateCode, true, false, (ok, data, _) => { done = true; isOk = ok; result = data; });
            // The compile moves forward only as frames run; the 10000-frame cap turns a stuck
            // compile into a failed assertion instead of a hang.
            for (int frame = 0; frame < 10000 && !done; frame++) EngineLoop.RunFrame();
            Assert.True(done);
            return (isOk, result);
        }

        [Fact]
        public void CompileReportsEachErrorWithItsLineAndColumn()
        {
            Assert.True(Compile(Clean, false).ok);
            Assert.Empty(RuntimeCompiler.errors);

            string bad = Clean.Replace("int hp = 10;", "int hp = \"ten\";").Replace("hp = hp - d;", "Foo(d);");
            Assert.False(Compile(bad, false).ok);
            // RuntimeCompiler.errors is static and is read after the compile. Foo starting at
            // column 12 of row 7 shows that columns count from zero.
            var errors = RuntimeCompiler.errors.Select(e => (e.message, e.lineNumber, e.columnNumber)).ToArray();
            Assert.Equal(new[]
            {
                ("Mismatching equation type. Property expects int value", 4, 19),
                ("Method name cannot be found in context", 7, 12),
            }, errors);
        }

        [Fact]
        public void GeneratedCodeReadsBackThroughTheConverters()
        {
            var (ok, data) = Compile(Clean, true);
            Assert.True(ok);
            // With generateCode set, the callback's data is JSON that deserializes into a
            // ProjectAssembly.
            ProjectAssembly read = JsonConvert.DeserializeObject<ProjectAssembly>(data);

            // Full names carry a "Global." prefix ahead of the namespace. Members sit in subs,
            // linked to their type by a pid equal to the type's id.
            var player = Assert.IsType<Class>(read.assemblies.Single(a => a.fullname == "Global.Game.Player"));
            var kind = Assert.IsType<Enum>(read.assemblies.Single(a => a.fullname == "Global.Game.Kind"));
            var hit = Assert.IsType<Method>(read.subs.Single(a => a.name == "Hit"));
            Assert.Equal(player.id, hit.pid);
            Assert.NotNull(hit.context);
            var hp = Assert.IsType<Property>(read.subs.Single(a => a.name == "hp" && a.pid == player.id));
            // The field's initializer comes back as an Int attribute whose val is a long.
            Assert.Equal(10L, Assert.IsType<Int>(hp.att).val);
            Assert.Equal(new[] { "A", "B" }, read.subs.Where(a => a.pid == kind.id).Select(a => Assert.IsType<EnumItem>(a).name));
        }
    }
}
