/*
 * Drives the one server shared through the "server" collection over TCP, as an editor would. Each
 * test gets a fresh TestProject inside the fixture's data folder and a client already initialized
 * on it with its own mirror. Dispose closes both documents, sends shutdown and deletes the
 * project, so the next test meets a server with no open editor. Positions are found by searching
 * the script text and converting the offset with LineIndex; notifications the server pushes are
 * awaited with WaitFor, and files the server writes into the project are polled with WaitUntil.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Mivalix.Lsp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mivalix.Tests
{
    /// <summary>One test a job, against the running server, over TCP as an editor talks to it.</summary>
    [Collection("server")]
    public sealed class ServerTests : IDisposable
    {
        private readonly ServerFixture server;
        private readonly TestProject project;
        private readonly LspClient client;
        private readonly string player, enemy;

        public ServerTests(ServerFixture server)
        {
            this.server = server;
            // Built in the server's data folder so the server can open the project by its id.
            project = new TestProject(server.DataPath);
            client = server.Open(project);
            player = LspWorkspace.PathToUri(project.Mirror("Scripts", "Player.us"));
            enemy = LspWorkspace.PathToUri(project.Mirror("Scripts", "Enemy.us"));
        }

        /// <summary>Closes what the test opened, as an editor does, before the next test's editor comes.</summary>
        public void Dispose()
        {
            // Tests that evict this client or shut it down leave its connection closed, so these
            // sends may throw; the listed exceptions are swallowed so the client and the project
            // are still disposed.
            try
            {
                foreach (string uri in new[] { player, enemy }) client.Notify("textDocument/didClose", new { textDocument = Doc(uri) });
                client.Request("shutdown");
            }
            catch (Exception e) when (e is IOException || e is AggregateException || e is ObjectDisposedException) { }
            client.Dispose();
            project.Dispose();
        }

        private static JObject Doc(string uri) => new JObject { ["uri"] = uri };

        /// <summary>textDocument and position of the n-th occurrence of what in the code, plus shift characters.</summary>
        private static JObject At(string uri, string code, string what, int shift = 0, int n = 0)
        {
            int offset = -1;
            for (int i = 0; i <= n; i++) offset = code.IndexOf(what, offset + 1, StringComparison.Ordinal);
            new LineIndex(code).OffsetToPosition(offset + shift, out int line, out int ch);
            return new JObject { ["textDocument"] = Doc(uri), ["position"] = new JObject { ["line"] = line, ["character"] = ch } };
        }

        /// <summary>Polls what the server writes; a file caught half-written reads as not yet.</summary>
        private static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!Holds(condition))
            {
                // Fails the test after 20 seconds; otherwise the condition is retried every 20 ms.
                Assert.True(watch.ElapsedMilliseconds < 20000, "timed out");
                Thread.Sleep(20);
            }
        }

        private static bool Holds(Func<bool> condition)
        {
            try { return condition(); }
            catch (Exception e) when (e is NullReferenceException || e is Newtonsoft.Json.JsonException || e is IOException) { return false; }
        }

        private void OpenDoc(string uri, string text)
            => client.Notify("textDocument/didOpen", new { textDocument = new { uri, languageId = "uniscript", version = 1, text } });

        private void Change(string uri, int version, string text)
            => client.Notify("textDocument/didChange", new { textDocument = new { uri, version }, contentChanges = new[] { new { text } } });

        [Fact]
        public void InitializeOpensTheProjectAndAnnouncesBundleFolders()
        {
            // A second initialize on the same client passes rootUri in place of the workspace
            // option; the mirror files must still match the project's scripts afterwards.
            var result = client.Request("initialize", new
            {
                initializationOptions = new { projectPath = project.ProjectId },
                rootUri = LspWorkspace.PathToUri(project.MirrorRoot)
            });
            Assert.True((bool)result["capabilities"]["hoverProvider"]);
            Assert.Equal(1, (int)result["capabilities"]["textDocumentSync"]["change"]);
            Assert.Equal("uniscript-lsp", (string)result["serverInfo"]["name"]);
            Assert.Equal(TestProject.PlayerCode, File.ReadAllText(project.Mirror("Scripts", "Player.us")));
            Assert.Equal(TestProject.EnemyCode, File.ReadAllText(project.Mirror("Scripts", "Enemy.us")));
            // Only Core is announced, since only its bundle was extracted into the store; Extras
            // has no folder.
            var folders = client.WaitFor("$/uniscript/bundleFolders");
            Assert.Equal(Path.GetDirectoryName(project.CoreFile), (string)Assert.Single(folders["folders"]));
        }

        [Fact]
        public void DiagnosticsArePublishedAndClearedOnceFixed()
        {
            OpenDoc(player, TestProject.PlayerCode);
            // The first non-empty publish holds one diagnostic, a warning (severity 2) about the
            // unextracted Extras bundle.
            var missing = client.WaitFor("textDocument/publishDiagnostics", p => p["diagnostics"].Any());
            var warning = Assert.Single(missing["diagnostics"]);
            Assert.Equal(2, (int)warning["severity"]);
            Assert.Contains("Extras", (string)warning["message"]);

            // The mark is passed to WaitFor so a publish sent before this change cannot satisfy
            // the wait.
            int mark = client.Mark();
            string bad = TestProject.PlayerCode.Replace("int hp = 10;", "int hp = \"ten\";");
            Change(player, 2, bad);
            var errors = client.WaitFor("textDocument/publishDiagnostics", p => (string)p["uri"] == player && p["diagnostics"].Any(), mark)["diagnostics"];
            var error = Assert.Single(errors);
            Assert.Equal(1, (int)error["severity"]);
            Assert.Equal("Mismatching equation type. Property expects int value", (string)error["message"]);
            Assert.Equal(4, (int)error["range"]["start"]["line"]);

            mark = client.Mark();
            Change(player, 3, TestProject.PlayerCode.Replace("hp = hp - d;", "Math.Nope(d);"));
            errors = client.WaitFor("textDocument/publishDiagnostics", p => (string)p["uri"] == player && p["diagnostics"].Any(), mark)["diagnostics"];
            Assert.Contains(errors, d => (string)d["message"] == "'Nope' is not a member of static library 'Math'.");

            mark = client.Mark();
            Change(player, 4, TestProject.PlayerCode);
            // Restoring the clean text must bring a publish with an empty list, clearing the
            // earlier errors.
            client.WaitFor("textDocument/publishDiagnostics", p => (string)p["uri"] == player && !p["diagnostics"].Any(), mark);
        }

        [Fact]
        public void AnalyzerPluginAddsItsDiagnostics()
        {
            OpenDoc(player, TestProject.PlayerCode.Replace("int hp = 10;", "int hp = 10; // TODO"));
            var found = client.WaitFor("textDocument/publishDiagnostics", p => (string)p["uri"] == player && p["diagnostics"].Any());
            var todo = Assert.Single(found["diagnostics"]);
            Assert.Equal(("TODO left in s1", 2, 4), ((string)todo["message"], (int)todo["severity"], (int)todo["range"]["start"]["line"]));
        }

        [Fact]
        public void SaveWritesBackToTheProject()
        {
            OpenDoc(player, TestProject.PlayerCode);
            string saved = TestProject.PlayerCode.Replace("10", "12");
            client.Notify("textDocument/didSave", new { textDocument = new { uri = player }, text = saved });
            // The body on disk is polled until it holds the saved text; its version then goes from
            // the 1 written by TestProject to 2.
            WaitUntil(() => project.ReadBody("s1").content == saved);
            Assert.Equal(2, project.ReadBody("s1").version);
        }

        [Fact]
        public void FileCreateDeleteAndRenameChangeTheProject()
        {
            string brain = project.Mirror("Scripts", "Brain.us");
            // The file is written into the mirror before the notice, as an editor creates it; the
            // server must add an item named Brain under folder f1.
            File.WriteAllText(brain, "// brain\n");
            client.Notify("workspace/didCreateFiles", new { files = new[] { new { uri = LspWorkspace.PathToUri(brain) } } });
            WaitUntil(() => project.ReadItems().Any(i => (string)i["assetData"]["name"] == "Brain" && (string)i["parentID"] == "f1"));

            // Renaming Enemy.us to Foe.us keeps item s2 and changes only its name.
            client.Notify("workspace/didRenameFiles", new { files = new[] { new { oldUri = enemy, newUri = LspWorkspace.PathToUri(project.Mirror("Scripts", "Foe.us")) } } });
            WaitUntil(() => project.ReadItems().Any(i => (string)i["id"] == "s2" && (string)i["assetData"]["name"] == "Foe"));

            // Deleting the Scripts folder is expected to take its scripts with it, so the checks
            // that follow look at every remaining item and at s1's body file.
            client.Notify("workspace/didDeleteFiles", new { files = new[] { new { uri = LspWorkspace.PathToUri(project.Mirror("Scripts")) } } });
            WaitUntil(() => project.ReadItems().All(i => (int)i["assetData"]["itemType"] == 6));
            Assert.False(File.Exists(Path.Combine(project.ProjectPath, "s1")));
        }

        [Fact]
        public void DocumentSymbolOutlinesTheFile()
        {
            var symbols = client.Request("textDocument/documentSymbol", new { textDocument = Doc(player) });
            var cls = Assert.Single(symbols);
            // Kinds are LSP SymbolKind numbers, 5 being Class and 6 Method; the children keep
            // source order hp, pos, Hit.
            Assert.Equal(("Player", 5), ((string)cls["name"], (int)cls["kind"]));
            Assert.Equal(new[] { "hp", "pos", "Hit" }, cls["children"].Select(c => (string)c["name"]));
            Assert.Equal("void (int d)", (string)cls["children"][2]["detail"]);
        }

        [Fact]
        public void WorkspaceSymbolFindsItemsAndMembersAcrossFiles()
        {
            // The query "hIT" matches Hit regardless of case and nothing else; the hit is reported
            // at the player's mirror URI with Player as its container.
            var hit = Assert.Single(client.Request("workspace/symbol", new { query = "hIT" }));
            Assert.Equal(("Hit", 6, "Player", player), ((string)hit["name"], (int)hit["kind"], (string)hit["containerName"], (string)hit["location"]["uri"]));
            var all = client.Request("workspace/symbol", new { query = "" });
            // The empty query lists every class and member of both scripts plus the extracted Core
            // class Vec and its field x; ordinal sorting puts the capitalized names before hp,
            // pos, target and x.
            Assert.Equal(new[] { "Attack", "Enemy", "Hit", "Player", "Vec", "hp", "pos", "target", "x" },
                all.Select(s => (string)s["name"]).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(LspWorkspace.PathToUri(project.CoreFile), (string)all.Single(s => (string)s["name"] == "Vec")["location"]["uri"]);
        }

        [Fact]
        public void CompletionListsMembersAfterADotAndStaticLibraryMethods()
        {
            string code = TestProject.EnemyCode.Replace("target.Hit(2);", "target.");
            OpenDoc(enemy, code);
            // A shift of 7, the length of "target.", puts the cursor right after the dot; the list
            // holds Player's members, so Enemy's Attack is absent.
            var members = client.Request("textDocument/completion", At(enemy, code, "target.", 7)).Select(i => (string)i["label"]).ToList();
            Assert.Contains("Hit", members);
            Assert.Contains("hp", members);
            Assert.DoesNotContain("Attack", members);

            code = TestProject.EnemyCode.Replace("target.Hit(2);", "Math.");
            Change(enemy, 2, code);
            // A shift of 5 after "Math." must list the static library's methods.
            var methods = client.Request("textDocument/completion", At(enemy, code, "Math.", 5)).Select(i => (string)i["label"]).ToList();
            Assert.Contains("Abs", methods);
            Assert.Contains("Atan2", methods);
        }

        [Fact]
        public void HoverShowsTheDeclaration()
        {
            var hover = client.Request("textDocument/hover", At(player, TestProject.PlayerCode, "hp - d"));
            Assert.Equal("```uniscript\npublic int hp\n```", (string)hover["contents"]["value"]);
            hover = client.Request("textDocument/hover", At(player, TestProject.PlayerCode, "d;"));
            Assert.Contains("(int) d", (string)hover["contents"]["value"]);
        }

        [Fact]
        public void DefinitionGoesIntoAnotherFileAndIntoAFrameworkFile()
        {
            var toPlayer = Assert.Single(client.Request("textDocument/definition", At(enemy, TestProject.EnemyCode, "Hit", 1)));
            Assert.Equal(player, (string)toPlayer["uri"]);
            Assert.Equal(6, (int)toPlayer["range"]["start"]["line"]);
            var toFramework = Assert.Single(client.Request("textDocument/definition", At(player, TestProject.PlayerCode, "Vec", 1)));
            Assert.Equal(LspWorkspace.PathToUri(project.CoreFile), (string)toFramework["uri"]);
            Assert.Equal(2, (int)toFramework["range"]["start"]["line"]);
        }

        [Fact]
        public void ReferencesListEveryUse()
        {
            var refs = client.Request("textDocument/references", At(player, TestProject.PlayerCode, "Hit", 1));
            Assert.Equal(new[] { enemy, player }, refs.Select(r => (string)r["uri"]).OrderBy(u => u));
        }

        [Fact]
        public void RenameChangesEveryUse()
        {
            var prepare = client.Request("textDocument/prepareRename", At(player, TestProject.PlayerCode, "Hit", 1));
            Assert.Equal(6, (int)(prepare["range"] ?? prepare)["start"]["line"]);
            // From a use in another file, the declaration is placed in its own file's lines.
            prepare = client.Request("textDocument/prepareRename", At(enemy, TestProject.EnemyCode, "Hit", 1));
            Assert.Equal((6, 13), ((int)prepare["range"]["start"]["line"], (int)prepare["range"]["start"]["character"]));
            var edit = client.Request("textDocument/rename", new JObject(At(player, TestProject.PlayerCode, "Hit", 1)) { ["newName"] = "Strike" });
            // A workspace edit may come as a changes map keyed by URI or as a documentChanges
            // array; the array is turned into the same map so both shapes are checked alike.
            var changes = (JObject)(edit["changes"] ?? new JObject(edit["documentChanges"].Select(d => new JProperty((string)d["textDocument"]["uri"], d["edits"]))));
            Assert.Equal(new[] { enemy, player }, changes.Properties().Select(p => p.Name).OrderBy(u => u));
            Assert.All(changes.Properties().SelectMany(p => p.Value), e => Assert.Equal("Strike", (string)e["newText"]));
        }

        [Fact]
        public void FormattingReindents()
        {
            string messy = "namespace Game\n{\nclass Player\n{\nint hp = 10;\n}\n}\n";
            OpenDoc(player, messy);
            var edits = client.Request("textDocument/formatting", new { textDocument = Doc(player), options = new { tabSize = 4, insertSpaces = true } });
            // The edits' new texts are joined, and the class and its field must come out indented
            // by one and two tabs.
            Assert.Contains("\tclass Player\n\t{\n\t\tint hp = 10;", string.Concat(edits.Select(e => (string)e["newText"])));
        }

        [Fact]
        public void CodeActionsOfferTheFileFixes()
        {
            // An empty range at the top of the file with no diagnostics must still yield actions,
            // each with a title.
            var actions = client.Request("textDocument/codeAction", new
            {
                textDocument = Doc(player),
                range = new { start = new { line = 0, character = 0 }, end = new { line = 0, character = 0 } },
                context = new { diagnostics = new JArray() }
            });
            Assert.NotEmpty(actions);
            Assert.All(actions, a => Assert.False(string.IsNullOrEmpty((string)a["title"])));
        }

        [Fact]
        public void SignatureHelpShowsTheCalledMethod()
        {
            // A shift of 4, the length of "Hit(", puts the cursor inside the parentheses of
            // target.Hit(2); activeSignature and activeParameter are optional in the reply, so a
            // missing one reads as 0.
            var help = client.Request("textDocument/signatureHelp", At(enemy, TestProject.EnemyCode, "Hit(", 4));
            Assert.Contains("Hit(int d)", (string)help["signatures"][(int)(help["activeSignature"] ?? 0)]["label"]);
            Assert.Equal(0, (int)(help["activeParameter"] ?? 0));
        }

        [Fact]
        public void DocumentHighlightMarksEveryUseInTheFile()
        {
            var highlights = client.Request("textDocument/documentHighlight", At(player, TestProject.PlayerCode, "hp"));
            Assert.Equal(3, highlights.Count());
        }

        [Fact]
        public void FoldingRangesCoverTheBlocks()
        {
            var folds = client.Request("textDocument/foldingRange", new { textDocument = Doc(player) });
            Assert.Equal(new[] { (2, 10), (6, 9) }, folds.Select(f => ((int)f["startLine"], (int)f["endLine"])));
        }

        [Fact]
        public void SelectionRangesGrowOutward()
        {
            var ranges = client.Request("textDocument/selectionRange", new
            {
                textDocument = Doc(player),
                positions = new[] { At(player, TestProject.PlayerCode, "hp - d")["position"] }
            });
            var range = Assert.Single(ranges);
            int depth = 0;
            for (JToken r = range; r != null; r = r["parent"]) depth++;
            Assert.True(depth >= 3);
            Assert.Equal(8, (int)range["range"]["start"]["line"]);
        }

        [Fact]
        public void TypeDefinitionAndImplementationFindTheClass()
        {
            var type = Assert.Single(client.Request("textDocument/typeDefinition", At(enemy, TestProject.EnemyCode, "target", 1, 1)));
            Assert.Equal((player, 2), ((string)type["uri"], (int)type["range"]["start"]["line"]));
            OpenDoc(enemy, TestProject.EnemyCode.Replace("void Attack()", "void Hit(int d)\n        {\n        }\n        void Attack()"));
            var implementation = Assert.Single(client.Request("textDocument/implementation", At(player, TestProject.PlayerCode, "Hit", 1)));
            Assert.Equal((enemy, 5), ((string)implementation["uri"], (int)implementation["range"]["start"]["line"]));
        }

        [Fact]
        public void CodeLensCountsReferences()
        {
            var lenses = client.Request("textDocument/codeLens", new { textDocument = Doc(player) });
            var lens = Assert.Single(lenses);
            Assert.Equal((2, "1 reference"), ((int)lens["range"]["start"]["line"], (string)lens["command"]["title"]));
        }

        [Fact]
        public void SemanticTokensCoverDeclarationsAndUses()
        {
            var data = client.Request("textDocument/semanticTokens/full", new { textDocument = Doc(player) })["data"].Select(t => (int)t).ToArray();
            Assert.NotEmpty(data);
            // Semantic tokens come as five integers per token, as LSP encodes them, so the length
            // must divide by five.
            Assert.Equal(0, data.Length % 5);
        }

        [Fact]
        public void InlayHintsNameTheArguments()
        {
            var hints = client.Request("textDocument/inlayHint", new
            {
                textDocument = Doc(enemy),
                range = new { start = new { line = 0, character = 0 }, end = new { line = 11, character = 0 } }
            });
            var hint = Assert.Single(hints);
            Assert.StartsWith("d", (string)(hint["label"] is JArray parts ? parts[0]["value"] : hint["label"]));
            Assert.Equal(7, (int)hint["position"]["line"]);
        }

        [Fact]
        public void RuntimeCommandsReachTheTestScene()
        {
            JToken Command(string name) => client.Request("$/uniscript/" + name);
            // Pause fails before anything runs; after run, pause and stop succeed, and a second
            // stop fails with an error text.
            Assert.False((bool)Command("pause")["ok"]);
            Assert.True((bool)Command("run")["ok"]);
            Assert.True((bool)Command("pause")["ok"]);
            Assert.True((bool)Command("stop")["ok"]);
            var again = Command("stop");
            Assert.False((bool)again["ok"]);
            Assert.False(string.IsNullOrEmpty((string)again["error"]));
            Assert.True((bool)Command("compile")["ok"]);
        }

        [Fact]
        public void ConsoleAndOpenInEditorReachTheClient()
        {
            // A probe connection that comes and goes leaves the console with the editor.
            using (var probe = new System.Net.Sockets.TcpClient("127.0.0.1", server.Port)) { }
            // The pause gives the server time to see the probe go before the console message is
            // sent.
            Thread.Sleep(300);
            LspServer.PublishConsole(2, "careful", "s1", 4, 8);
            var console = client.WaitFor("$/uniscript/console");
            Assert.Equal(("careful", player, 4, 2), ((string)console["message"], (string)console["uri"], (int)console["line"], (int)console["level"]));
            Assert.True(LspServer.PublishOpenInEditor("s2", 5, 1, 60));
            var open = client.WaitFor("$/uniscript/openInEditor");
            Assert.Equal((enemy, 5, 60), ((string)open["uri"], (int)open["line"], (int)open["offset"]));
            Assert.False(LspServer.PublishOpenInEditor("nope", 0, 0, 0));
        }

        [Fact]
        public void ASecondClientEvictsTheFirst()
        {
            using var second = server.Open(project, "second");
            // Opening a second client closes the first one's connection, and the server names the
            // second as the connected client.
            Assert.True(client.WaitClosed());
            Assert.Equal("second", LspServer.ConnectedClientName);
            Assert.Single(second.Request("textDocument/documentSymbol", new { textDocument = Doc(player) }));
        }

        [Fact]
        public void ShutdownThenExitLeavesTheServerForTheNextEditor()
        {
            // The shutdown reply's result is JSON null; after exit, the same server must accept
            // another client on the same project.
            Assert.Equal(JTokenType.Null, client.Request("shutdown").Type);
            client.Notify("exit");
            client.Dispose();
            using var next = server.Open(project);
            Assert.Single(next.Request("textDocument/documentSymbol", new { textDocument = Doc(player) }));
        }
    }
}
