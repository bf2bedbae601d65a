/*
 * Tests LspWorkspace on a disposable TestProject with project items, body files, a mirror folder
 * of script files and a framework file. BuildOpen stages the project's state without changing the
 * workspace, and Commit installs it; entries can then be found by item id or URI. Create, rename,
 * delete and save work from mirror paths and are checked against the project's items and bodies on
 * disk. One test lowers RuntimeCompiler's static settings so LspCompiler times out, then restores
 * them.
 */
using System.IO;
using System.Linq;
using Mivalix.Lsp;
using Mivalix.Runtime;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mivalix.Tests
{
    public class LspWorkspaceTests
    {
        private static LspWorkspace Open(TestProject p)
        {
            var workspace = new LspWorkspace();
            workspace.Commit(LspWorkspace.BuildOpen(p.ProjectPath, p.MirrorRoot, p.StorePath));
            return workspace;
        }

        [Fact]
        public void OpenWritesTheMirrorAndListsEntriesAndBundles()
        {
            using var p = new TestProject();
            var staged = LspWorkspace.BuildOpen(p.ProjectPath, p.MirrorRoot, p.StorePath);
            var workspace = new LspWorkspace();
            // ProjectPath stays null after BuildOpen alone; only Commit changes the workspace.
            Assert.Null(workspace.ProjectPath);
            workspace.Commit(staged);

            Assert.Equal(5, staged.ManifestItems.Count);
            Assert.Equal(TestProject.PlayerCode, File.ReadAllText(p.Mirror("Scripts", "Player.us")));
            Assert.Equal(TestProject.EnemyCode, File.ReadAllText(p.Mirror("Scripts", "Enemy.us")));
            var player = workspace.GetByItemId("s1");
            Assert.Equal((p.Mirror("Scripts", "Player.us"), TestProject.PlayerCode, false), (player.MirrorPath, player.Content, player.IsFramework));
            // Any spelling of the URI finds the entry.
            string escaped = player.Uri.Replace("/Player.us", "/%50layer%2Eus");
            Assert.Same(player, workspace.GetByUri(escaped));

            var framework = Assert.Single(workspace.AllEntries, e => e.IsFramework);
            Assert.Equal((p.CoreFile, TestProject.CoreCode), (framework.MirrorPath, framework.Content));
            // Three entries: the two scripts and the one framework file.
            Assert.Equal(3, workspace.AllEntries.Count);
            Assert.Equal(Path.GetDirectoryName(p.CoreFile), Assert.Single(workspace.BundleFolderPaths));
            // Exactly one framework bundle is reported missing, and its text names both Extras and
            // zzz999.
            string missing = Assert.Single(workspace.MissingFrameworkBundles);
            Assert.Contains("Extras", missing);
            Assert.Contains("zzz999", missing);
            Assert.Equal(p.ProjectPath, workspace.ProjectPath);
        }

        [Fact]
        public async System.Threading.Tasks.Task CompileThatNeverReportsBackEndsAtItsTimeout()
        {
            using var p = new TestProject();
            var host = new UnityEngine.GameObject("compile").AddComponent<UnityEngine.MonoBehaviour>();
            // Both settings are static, so their values are kept here and put back in finally for
            // the tests that follow.
            bool skip = RuntimeCompiler.skipYieldPerScript;
            int budget = RuntimeCompiler.compileFrameBudgetMs;
            // The compile gives the frame back after its first script, and no frame runs here.
            RuntimeCompiler.skipYieldPerScript = false;
            RuntimeCompiler.compileFrameBudgetMs = 0;
            try
            {
                // With no frames running, the compile cannot call back. Only the last argument,
                // 200, acting as a time limit can end the task, with a SetupError saying it timed
                // out.
                var task = new LspCompiler(Open(p), null).CompileAsync(host, p.StorePath, 200);
                // The 10-second delay keeps a compile that never ends from hanging the test.
                Assert.Same(task, await System.Threading.Tasks.Task.WhenAny(task, System.Threading.Tasks.Task.Delay(10000)));
                Assert.Contains("timed out", (await task).SetupError);
            }
            finally
            {
                RuntimeCompiler.skipYieldPerScript = skip;
                RuntimeCompiler.compileFrameBudgetMs = budget;
                // Running frames after the settings are restored lets the compile still waiting in
                // the static frame loop move on here, rather than during a later test.
                for (int frame = 0; frame < 100; frame++) UnityEngine.EngineLoop.RunFrame();
            }
        }

        [Fact]
        public void SaveWritesTheBodyBackWithItsVersionRaised()
        {
            using var p = new TestProject();
            var workspace = Open(p);
            string uri = workspace.GetByItemId("s1").Uri;
            // ListAllTopLevel gives the top-level types parsed from the workspace's entries.
            var index = new LspWorkspaceIndex(workspace, null);
            Assert.Contains("Player", index.ListAllTopLevel().Select(a => a.name));
            workspace.SaveToProject(uri, "// saved\n");
            var body = p.ReadBody("s1");
            // The body file gets the new text and a version of 2.
            Assert.Equal(("// saved\n", 2), (body.content, body.version));
            Assert.Equal("// saved\n", workspace.GetByUri(uri).Content);
            // The index parses the saved text again, though a closed file has no version.
            Assert.DoesNotContain("Player", index.ListAllTopLevel().Select(a => a.name));

            // A framework file is left alone.
            var framework = workspace.AllEntries.Single(e => e.IsFramework);
            workspace.SaveToProject(framework.Uri, "x");
            Assert.Equal(TestProject.CoreCode, File.ReadAllText(p.CoreFile));
        }

        [Fact]
        public void CreateRenameAndDeleteScriptsAndFoldersChangeTheProject()
        {
            using var p = new TestProject();
            var workspace = Open(p);
            // Finds a project item by its asset name; it gives null when there is none and throws
            // if two share the name.
            JObject ItemNamed(string name) => p.ReadItems().OfType<JObject>().SingleOrDefault(i => (string)i["assetData"]["name"] == name);

            // A folder at the top, then a script in it, its body from the new file.
            Assert.True(workspace.ApplyCreate(p.Mirror("Ai"), true));
            // The folder is registered before its mirror directory exists on disk, while the
            // script's file is written before the script is created.
            Directory.CreateDirectory(p.Mirror("Ai"));
            File.WriteAllText(p.Mirror("Ai", "Brain.us"), "// brain\n");
            Assert.True(workspace.ApplyCreate(p.Mirror("Ai", "Brain.us"), false));
            // A second create of the same path, or of a path outside the mirror folder, returns
            // false.
            Assert.False(workspace.ApplyCreate(p.Mirror("Ai", "Brain.us"), false));
            Assert.False(workspace.ApplyCreate(Path.Combine(p.Root, "elsewhere", "X.us"), false));
            JObject ai = ItemNamed("Ai"), brain = ItemNamed("Brain");
            // A top-level folder has no parentID; itemType is 1 for the folder and 5 for the
            // script.
            Assert.Null(ai["parentID"]);
            Assert.Equal((1, 5), ((int)ai["assetData"]["itemType"], (int)brain["assetData"]["itemType"]));
            Assert.Equal((string)ai["id"], (string)brain["parentID"]);
            Assert.Equal("// brain\n", p.ReadBody((string)brain["id"]).content);
            Assert.NotNull(workspace.GetByUri(LspWorkspace.PathToUri(p.Mirror("Ai", "Brain.us"))));

            // A script renamed into another folder, then the folder renamed with its entries.
            Assert.True(workspace.ApplyRename(p.Mirror("Scripts", "Enemy.us"), p.Mirror("Ai", "Foe.us"), false));
            Assert.Null(ItemNamed("Enemy"));
            Assert.Equal((string)ai["id"], (string)ItemNamed("Foe")["parentID"]);
            Assert.True(workspace.ApplyRename(p.Mirror("Ai"), p.Mirror("Mind"), true));
            Assert.Equal("Mind", (string)p.ReadItems().OfType<JObject>().Single(i => (string)i["id"] == (string)ai["id"])["assetData"]["name"]);
            // Renaming the folder moves its entries, so s2, the former Enemy.us, now maps to
            // Mind/Foe.us.
            Assert.Equal(p.Mirror("Mind", "Foe.us"), workspace.GetByItemId("s2").MirrorPath);
            Assert.NotNull(workspace.GetByUri(LspWorkspace.PathToUri(p.Mirror("Mind", "Brain.us"))));
            Assert.False(workspace.ApplyRename(p.Mirror("Ai"), p.Mirror("Other"), true));

            // Deleting a script, then a folder with everything under it.
            Assert.True(workspace.ApplyDelete(p.Mirror("Scripts", "Player.us"), false));
            // A script's body file is named by its item id inside the project folder and is
            // removed with the script.
            Assert.False(File.Exists(Path.Combine(p.ProjectPath, "s1")));
            Assert.Null(workspace.GetByItemId("s1"));
            Assert.True(workspace.ApplyDelete(p.Mirror("Mind"), true));
            // Deleting Mind removed Foe and Brain with it, leaving only these three items.
            Assert.Equal(new[] { "Scripts", "Core", "Extras" }, p.ReadItems().Select(i => (string)i["assetData"]["name"]));
            Assert.False(File.Exists(Path.Combine(p.ProjectPath, "s2")));
            Assert.Single(workspace.AllEntries);
            Assert.False(workspace.ApplyDelete(p.Mirror("Mind"), true));
        }
    }
}
