/*
 * Unit-tests language-server parts without a running server. The tests cover LineIndex's
 * conversions between offsets and line/character positions, the local-variable parser, selection
 * ranges around brackets, and LspTransport's framing. ChunkedStream caps each read so one read can
 * carry more than a message or only part of one. Frame adds the Content-Length and Content-Type
 * headers.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mivalix.Lsp;
using Mivalix.Lsp.Providers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mivalix.Tests
{
    public class LspCoreTests
    {
        [Fact]
        public void LineIndexRoundTripsOverBothLineEndsAndClampsPastTheEnd()
        {
            // In "ab\r\ncd\nef", c is at offset 4, f at 8, and the text is 9 long, so offset 4
            // maps to (1, 0) and offset 8 to (2, 1).
            var index = new LineIndex("ab\r\ncd\nef");
            index.OffsetToPosition(4, out int line, out int ch);
            Assert.Equal((1, 0), (line, ch));
            Assert.Equal(4, index.PositionToOffset(1, 0));
            index.OffsetToPosition(8, out line, out ch);
            Assert.Equal((2, 1), (line, ch));
            Assert.Equal(8, index.PositionToOffset(2, 1));
            // Inside "\r\n" is the end of the line's content; past the line or the text clamps.
            index.OffsetToPosition(3, out line, out ch);
            Assert.Equal((0, 2), (line, ch));
            Assert.Equal(2, index.PositionToOffset(0, 99));
            Assert.Equal(9, index.PositionToOffset(7, 0));
            index.OffsetToPosition(99, out line, out ch);
            Assert.Equal((2, 2), (line, ch));
            Assert.Equal(9, index.length);
        }

        [Fact]
        public void LocalsAreTheDeclaredNamesOnly()
        {
            string code = "void F() { var m = new Map<int, string>(); var n = grid[1, 2], k = 3; }";
            // Parses from just after '{' up to the closing brace. The commas inside the generic
            // arguments and the indexer start no new name; the one before k does.
            var locals = LspLocalVarParser.Parse(code, code.IndexOf('{') + 1, code.Length - 1, null);
            Assert.Equal(new[] { "m", "n", "k" }, locals.Select(l => l.Name));
        }

        [Fact]
        public void SelectionRangesSeeBracketsBeforeATrailingComment()
        {
            string code = "void F()\n{\n    Run(a, // the first\n        b);\n}\n";
            int at = code.IndexOf("b)");
            new LineIndex(code).OffsetToPosition(at, out int line, out int ch);
            // The caret sits on b, at row 3, character 8; the chain runs from the innermost range
            // outward through parent links.
            var chain = LspSelectionRangeProvider.Build(code, new JArray(new JObject { ["line"] = line, ["character"] = ch }), null, "file:///a.us")[0];
            var starts = new System.Collections.Generic.List<(int, int)>();
            for (JToken r = chain; r != null; r = r["parent"]) starts.Add(((int)r["range"]["start"]["line"], (int)r["range"]["start"]["character"]));
            // (2, 8) is just past "Run(" and (1, 1) just past the body's '{', so both brackets are
            // found even though a comment follows the comma.
            Assert.Contains((2, 8), starts);
            Assert.Contains((1, 1), starts);
        }

        /// <summary>Hands out its bytes in the reads given, to split or join messages.</summary>
        private sealed class ChunkedStream : MemoryStream
        {
            private readonly int[] reads;
            private int next;
            public ChunkedStream(byte[] data, params int[] reads) : base(data) { this.reads = reads; }
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
                => base.ReadAsync(buffer, offset, next < reads.Length ? System.Math.Min(count, reads[next++]) : count, token);
        }

        private static byte[] Frame(string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            // Content-Length counts the UTF-8 bytes of the body, not its characters, and a
            // Content-Type header is sent along as well.
            return Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\nContent-Type: application/vscode-jsonrpc\r\n\r\n").Concat(body).ToArray();
        }

        [Fact]
        public async Task TransportReadsJoinedSplitAndNonAsciiMessagesThenNullAtTheEnd()
        {
            byte[] first = Frame("{\"id\":1,\"method\":\"a\"}"), second = Frame("{\"id\":2,\"params\":{\"text\":\"héllo ✓\"}}");
            byte[] all = first.Concat(second).Concat(Frame("{\"id\":3}")).ToArray();
            // One read holds the first message and part of the second; the rest comes split.
            var transport = new LspTransport(new ChunkedStream(all, first.Length + 10, 7, 3));
            Assert.Equal(1, (int)(await transport.ReadMessageAsync(CancellationToken.None))["id"]);
            Assert.Equal("héllo ✓", (string)(await transport.ReadMessageAsync(CancellationToken.None))["params"]["text"]);
            Assert.Equal(3, (int)(await transport.ReadMessageAsync(CancellationToken.None))["id"]);
            Assert.Null(await transport.ReadMessageAsync(CancellationToken.None));
        }

        [Fact]
        public async Task TransportWritesWholeFramesFromConcurrentWriters()
        {
            var output = new MemoryStream();
            var transport = new LspTransport(new MemoryStream(), output);
            await Task.WhenAll(Enumerable.Range(0, 20).Select(i =>
                Task.Run(() => transport.WriteMessageAsync(new JObject { ["id"] = i, ["text"] = new string('x', 5000) + "é" }, CancellationToken.None))));
            var reader = new LspTransport(new MemoryStream(output.ToArray()));
            // Sorted, because the writers finish in no fixed order.
            var ids = Enumerable.Range(0, 20).Select(_ => (int)reader.ReadMessageAsync(CancellationToken.None).Result["id"]).OrderBy(i => i);
            Assert.Equal(Enumerable.Range(0, 20), ids);
        }
    }
}
