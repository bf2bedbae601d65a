/*
 * Lays out a project on disk the way the server reads it: a project file whose items list the
 * folder, two scripts and two bundles, one body file per script named by its item id, and an
 * extracted Core bundle in the store. When a data path is given, as the server tests give theirs,
 * the project and store go inside it; otherwise they go under a fresh temp root. That root also
 * holds the mirror folder, which is only named here and left for the server to fill. Dispose
 * deletes the root and the project folder.
 */
using System;
using System.IO;
using Mivalix.RuntimeData;
using Newtonsoft.Json.Linq;

namespace Mivalix.Tests
{
    /// <summary>
    /// A project on disk for the tests: folder "Scripts" holding scripts "Player" and "Enemy", an
    /// extracted framework bundle "Core" with one class, and a bundle "Extras" that was never
    /// extracted. The project and the store sit in the data folder given (a temp one when none
    /// is), the mirror in a temp folder.
    /// </summary>
    public sealed class TestProject : IDisposable
    {
        public const string PlayerCode =
            "namespace Game\n{\n    class Player\n    {\n        int hp = 10;\n        Vec pos;\n        void Hit(int d)\n        {\n            hp = hp - d;\n        }\n    }\n}\n";
        public const string EnemyCode =
            "namespace Game\n{\n    class Enemy\n    {\n        Player target;\n        void Attack()\n        {\n            target.Hit(2);\n        }\n    }\n}\n";
        public const string CoreCode =
            "namespace Game\n{\n    class Vec\n    {\n        float x;\n    }\n}\n";

        public readonly string Root, DataPath, StorePath, ProjectId, ProjectPath, MirrorRoot, CoreFile;

        public TestProject(string dataPath = null)
        {
            Root = Path.Combine(Path.GetTempPath(), "us-test-" + Guid.NewGuid().ToString("N"));
            // With a data path given, the project lands outside Root, which is why Dispose deletes
            // ProjectPath apart from Root.
            DataPath = dataPath ?? Path.Combine(Root, "data");
            StorePath = Path.Combine(DataPath, "store");
            ProjectId = "proj-" + Guid.NewGuid().ToString("N");
            ProjectPath = Path.Combine(DataPath, "projects", "user1", ProjectId);
            MirrorRoot = Path.Combine(Root, "mirror");
            // Creating the project folder also creates the data, projects and user folders above
            // it; the mirror is not created here.
            Directory.CreateDirectory(ProjectPath);

            var items = new JArray
            {
                Item("f1", null, UniAssetType.Folder, "Scripts"),
                Item("s1", "f1", UniAssetType.Script, "Player"),
                Item("s2", "f1", UniAssetType.Script, "Enemy"),
                Item("b1", null, UniAssetType.UniBundle, "Core", "abc123", 2),
                Item("b2", null, UniAssetType.UniBundle, "Extras", "zzz999", 1),
            };
            File.WriteAllText(Path.Combine(ProjectPath, "project"), new JObject { ["items"] = items }.ToString());
            WriteBody("s1", "Player", PlayerCode);
            WriteBody("s2", "Enemy", EnemyCode);

            // The folder's path repeats b1's bundle id and version 2, under a parent named by the
            // id's first three letters; Extras gets no folder and so stays unextracted.
            string core = Path.Combine(StorePath, "abc", "abc123_2_Content");
            Directory.CreateDirectory(core);
            CoreFile = Path.Combine(core, "Vec");
            File.WriteAllText(CoreFile, CoreCode);
            File.WriteAllText(Path.Combine(core, "meta.json"), "{}");
        }

        public string Mirror(params string[] parts) => Path.Combine(MirrorRoot, Path.Combine(parts));

        public JArray ReadItems() => (JArray)JObject.Parse(File.ReadAllText(Path.Combine(ProjectPath, "project")))["items"];

        public UniScriptData ReadBody(string id) => UniScriptData.Deserialize(File.ReadAllText(Path.Combine(ProjectPath, id)));

        /// <summary>
        /// Each body starts at version 1, so one save makes it 2.
        /// </summary>
        private void WriteBody(string id, string name, string code)
            => File.WriteAllText(Path.Combine(ProjectPath, id), new UniScriptData { id = id, name = name, content = code, version = 1 }.Serialize());

        private static JObject Item(string id, string parent, UniAssetType type, string name, string bundleId = null, int version = 0)
        {
            var assetData = new JObject { ["itemType"] = (int)type, ["name"] = name };
            // Bundle id and version go only on bundle items, and parentID only on items with a
            // parent, so the folder and both bundles sit at the top.
            if (bundleId != null) { assetData["bundleID"] = bundleId; assetData["version"] = version; }
            var item = new JObject { ["id"] = id, ["assetData"] = assetData };
            if (parent != null) item["parentID"] = parent;
            return item;
        }

        public void Dispose()
        {
            // Delete errors are ignored so disposal does not throw; a folder already gone raises a
            // DirectoryNotFoundException, which is an IOException and so is caught.
            foreach (string dir in new[] { Root, ProjectPath })
                try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
