/*
 * Exercises runtime types and the compiler directly, without a server: method lookup by name
 * against lookup by argument list, equality of asset values, an enum compared with an int, nested
 * contexts after a JSON round trip, and parse errors on broken code. Compiling goes through
 * CompilerTests.Compile, which returns success and the serialized data, while messages are read
 * from the static RuntimeCompiler.errors after each compile.
 */
using System.Collections.Generic;
using System.Linq;
using Mivalix.Runtime;
using Mivalix.RuntimeData;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;
using Class = Mivalix.Runtime.Class;
using Method = Mivalix.Runtime.Method;
using Property = Mivalix.Runtime.Property;

namespace Mivalix.Tests
{
    public class RuntimeTests
    {
        [Fact]
        public void FindMethodByNameAndWithNoArgumentsResolveApart()
        {
            var one = new Method { name = "F", subs = new List<Assembly> { new Property { name = "x" } } };
            var none = new Method { name = "F" };
            var cls = new Class { methods = new List<Method> { one, none } };
            // With the name alone the first method named F, the one whose subs hold a Property, is
            // returned; with an empty argument array it is passed over for the F that has no subs.
            Assert.Same(one, cls.FindMethod("F"));
            Assert.Same(none, cls.FindMethod("F", new UniData[0]));
        }

        [Fact]
        public void AssetsWithoutAnAssetCompareWithoutThrowing()
        {
            var empty = new UniData(AttType.Asset);
            // Two asset values holding no asset compare equal, and one compared with a value
            // holding an asset is unequal, both without throwing.
            Assert.True(empty.Equals(new UniData(AttType.Asset)));
            Assert.False(empty.Equals(new UniData(new UniAsset("b.i"))));
        }

        [Fact]
        public void AnEnumPropertyComparesWithAnIntOnEitherSide()
        {
            const string code = "namespace Game\n{\n    enum Kind { A, B }\n    class Player\n    {\n        Kind kind;\n        void Hit(int d)\n        {\n            if (kind < 1) { d = 1; }\n            if (1 < kind) { d = 2; }\n        }\n    }\n}\n";
            // The error messages are joined into the assertion text so a failed compile shows why.
            Assert.True(CompilerTests.Compile(code, false).ok, string.Join("; ", RuntimeCompiler.errors.Select(e => e.message)));
        }

        [Fact]
        public void NestedContextsKnowTheirMethodAfterLoad()
        {
            string code = CompilerTests.Clean.Replace("hp = hp - d;", "if (d > 0) { hp = hp - d; }");
            var (ok, data) = CompilerTests.Compile(code, true);
            Assert.True(ok);
            var hit = (Method)JsonConvert.DeserializeObject<ProjectAssembly>(data).subs.Single(a => a.name == "Hit");
            // Wrapping the assignment in an if gives Hit an inner Context among its ops' atts;
            // atts may be null, hence the empty list.
            var nested = hit.context.ops.SelectMany(o => o.atts ?? new List<Att>()).OfType<Context>().First();
            Assert.Null(nested.GetProperty("nothing", false));
        }

        [Fact]
        public void UnfinishedCodeGivesParseErrorsInsteadOfThrowing()
        {
            RuntimeCompiler.CompileProgressEvent += Progress;
            try
            {
                // Each case breaks the clean script in one way and names a message that must
                // appear among the errors: an unclosed string, a trailing statement with no
                // semicolon, a field with no semicolon, and new without parentheses.
                foreach (var (code, message) in new[]
                {
                    (CompilerTests.Clean.Replace("hp = hp - d;", "hp = \"ten;"), "Expected group close \""),
                    (CompilerTests.Clean + "hp = 1", "Equation must be closed with ;"),
                    (CompilerTests.Clean.Replace("        }\n    }", "        }\n        int mp\n    }"), "Semicolon expected"),
                    (CompilerTests.Clean.Replace("hp = hp - d;", "Hit(new Player);"), "( expected"),
                })
                {
                    Assert.False(CompilerTests.Compile(code, false).ok);
                    Assert.Contains(message, RuntimeCompiler.errors.Select(e => e.message));
                }
            }
            finally { RuntimeCompiler.CompileProgressEvent -= Progress; }

            static void Progress(float progress, string name) { }
        }
    }
}
