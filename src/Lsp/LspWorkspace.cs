/*
 * Reads a project folder's manifest and script bodies, writes each script's text into a mirror
 * folder tree, and keeps a table of script entries keyed by file URI for the editor. BuildOpen
 * does all the disk work into an OpenStaged without touching instance state, and Commit then swaps
 * the result in under the lock. Every lookup and edit takes that same lock. Edits change the
 * in-memory manifest JSON and the entry table, then write body files and the manifest back to the
 * project folder. A path is matched to an item by rebuilding each item's mirror path from its
 * chain of folder names and comparing without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mivalix.RuntimeData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp
{
    /// <summary>
    /// The open project, a folder on disk, mirrored as <c>.us</c> files an editor opens.
    /// <c>&lt;project&gt;/project</c> is the manifest, <c>{"items": [...]}</c>, each item
    /// <c>{"id", "parentID", "assetData": {"itemType", "name", "bundleID", "version"}}</c>
    /// (<see cref="UniAssetType"/>; parentID names the folder item holding it, absent at the top);
    /// <c>&lt;project&gt;/&lt;item id&gt;</c> is a script's body as <see cref="UniScriptData"/>. A
    /// script's mirror file is <c>&lt;mirror&gt;/&lt;folder names&gt;/&lt;name&gt;.us</c>; a
    /// framework bundle's files are its extracted files in the store.
    /// </summary>
    public sealed class LspWorkspace
    {
        /// <summary>
        /// One file known to the editor. Uri is its key in byUri, so changing Uri means removing
        /// the entry and adding it again, as ApplyRename does.
        /// </summary>
        public sealed class ScriptEntry
        {
            /// <summary>
            /// Canonical file URI as built by PathToUri.
            /// </summary>
            public string Uri;
            /// <summary>The mirror file; a framework entry's is its extracted file.</summary>
            public string MirrorPath;
            public string Content;
            /// <summary>
            /// Framework entries are never written back by SaveToProject.
            /// </summary>
            public bool IsFramework;
            /// <summary>
            /// The manifest item id, which is also the body file's name. It is left null for
            /// framework entries, which keeps them out of delete and rename.
            /// </summary>
            public string ProjectItemId;
        }

        /// <summary>A project read off the main thread, ready to be swapped in by <see cref="Commit"/>.</summary>
        public sealed class OpenStaged
        {
            public string ProjectPath;
            public string MirrorRoot;
            public JObject Manifest;
            /// <summary>
            /// The same JArray as Manifest["items"], so an item added through either one is seen in
            /// both.
            /// </summary>
            public JArray ManifestItems;
            public List<ScriptEntry> Entries = new List<ScriptEntry>();
            public List<string> BundleFolderPaths = new List<string>();
            /// <summary>
            /// Readable descriptions of bundles whose extracted folder does not exist.
            /// </summary>
            public List<string> MissingFrameworkBundles = new List<string>();
        }

        /// <summary>
        /// Guards mirrorRoot, manifest, byUri and the properties that Commit replaces.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Full path taken from BuildOpen. While it is null, UnderMirror is false, so create,
        /// delete and rename all refuse.
        /// </summary>
        private string mirrorRoot;
        private JObject manifest;
        /// <summary>
        /// Keys ignore case, so URIs that differ only in letter case find the same entry.
        /// </summary>
        private Dictionary<string, ScriptEntry> byUri = new Dictionary<string, ScriptEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Null until a project is committed.</summary>
        public string ProjectPath { get; private set; }
        /// <summary>
        /// Commit replaces this list rather than changing it, so a reference taken earlier keeps
        /// the old list.
        /// </summary>
        public List<string> BundleFolderPaths { get; private set; } = new List<string>();
        public List<string> MissingFrameworkBundles { get; private set; } = new List<string>();

        /// <summary>A snapshot; callers may iterate while the workspace changes.</summary>
        public List<ScriptEntry> AllEntries
        {
            // ToList copies the table under the lock. The entry objects are shared, so their
            // fields can still change afterwards.
            get { lock (gate) return byUri.Values.ToList(); }
        }

        // ---------------- URIs ----------------

        /// <summary>One canonical file URI per file; null or a non-file URI passes through.</summary>
        public static string NormalizeUri(string uri)
        {
            if (!IsFileUri(uri)) return uri;
            return PathToUri(UriToPath(uri));
        }

        public static string UriToPath(string uri)
        {
            if (!IsFileUri(uri)) return uri;
            // A URI that fails to parse comes back unchanged instead of throwing.
            try { return new Uri(uri).LocalPath; }
            catch (UriFormatException) { return uri; }
        }

        public static string PathToUri(string path)
        {
            // A value that is already a file URI passes through, so calling this twice does no
            // harm.
            if (string.IsNullOrEmpty(path) || IsFileUri(path)) return path;
            string full = Path.GetFullPath(path);
            // Drive letters in one case, whatever the client sent.
            if (full.Length >= 2 && full[1] == ':') full = char.ToUpperInvariant(full[0]) + full.Substring(1);
            // AbsoluteUri escapes characters such as spaces.
            return new Uri(full).AbsoluteUri;
        }

        private static bool IsFileUri(string uri)
            => uri != null && uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase);

        // ---------------- open ----------------

        /// <summary>
        /// Reads the project and writes its mirror. Runs off the main thread and touches no live
        /// state.
        /// </summary>
        public static OpenStaged BuildOpen(string projectPath, string mirrorRoot, string storePath)
        {
            // Throws if the manifest is missing or is not JSON. Nothing is committed at that
            // point, so the live workspace stays as it was.
            var staged = new OpenStaged
            {
                ProjectPath = projectPath,
                MirrorRoot = Path.GetFullPath(mirrorRoot),
                Manifest = JObject.Parse(File.ReadAllText(Path.Combine(projectPath, "project")))
            };
            staged.ManifestItems = staged.Manifest["items"] as JArray;
            // A manifest without an items array gets an empty one, stored back into Manifest so
            // later creates can append to it.
            if (staged.ManifestItems == null) staged.Manifest["items"] = staged.ManifestItems = new JArray();
            var items = Items(staged.ManifestItems);

            foreach (JObject item in items.Values)
            {
                // Only script items get mirror files.
                if (ItemType(item) != (int)UniAssetType.Script) continue;
                string id = item["id"].ToString();
                string body = Path.Combine(projectPath, id);
                // A missing body file gives an empty script instead of an error.
                string content = File.Exists(body) ? UniScriptData.ExtractContent(File.ReadAllText(body)) : string.Empty;
                string mirrorPath = MirrorPathOf(item, items, staged.MirrorRoot);
                Directory.CreateDirectory(Path.GetDirectoryName(mirrorPath));
                // Overwrites any mirror file left over from an earlier open.
                File.WriteAllText(mirrorPath, content);
                staged.Entries.Add(new ScriptEntry { Uri = PathToUri(mirrorPath), MirrorPath = mirrorPath, Content = content, ProjectItemId = id });
            }

            var frameworkScripts = new List<Mivalix.Runtime.Script>();
            // Framework scripts come from the bundles the manifest lists, and their own file paths
            // become their URIs.
            LspCompiler.LoadFrameworkScripts(staged.ManifestItems, storePath, frameworkScripts);
            foreach (var script in frameworkScripts)
                staged.Entries.Add(new ScriptEntry { Uri = PathToUri(script.fileName), MirrorPath = script.fileName, Content = script.code, IsFramework = true });

            foreach (JObject item in items.Values)
            {
                // Bundle items only record whether their extracted folder is there. The version
                // shows as 0 when it is absent.
                if (ItemType(item) != (int)UniAssetType.UniBundle) continue;
                JObject assetData = (JObject)item["assetData"];
                string folder = LspCompiler.ExtractedFolder(assetData, storePath);
                // A bundle with no resolvable folder is left out of both lists.
                if (folder == null) continue;
                if (Directory.Exists(folder)) staged.BundleFolderPaths.Add(folder);
                else staged.MissingFrameworkBundles.Add($"{assetData["name"]} (id {assetData["bundleID"]}, version {assetData["version"]?.Value<long?>() ?? 0})");
            }
            return staged;
        }

        /// <summary>Swaps the staged project in; runs on the main thread.</summary>
        public void Commit(OpenStaged staged)
        {
            // The whole swap happens under one lock, so readers see either the old project or the
            // new one and never a mix.
            lock (gate)
            {
                ProjectPath = staged.ProjectPath;
                mirrorRoot = staged.MirrorRoot;
                manifest = staged.Manifest;
                BundleFolderPaths = staged.BundleFolderPaths;
                MissingFrameworkBundles = staged.MissingFrameworkBundles;
                // A fresh table is built, and framework entries come after scripts in Entries. So
                // a framework entry whose URI equals a script's replaces that script's entry.
                byUri = new Dictionary<string, ScriptEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in staged.Entries) byUri[e.Uri] = e;
            }
        }

        // ---------------- lookups ----------------

        public ScriptEntry GetByUri(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return null;
            // Normalising first lets differently spelled URIs of the same file find the entry.
            lock (gate) return byUri.TryGetValue(NormalizeUri(uri), out var e) ? e : null;
        }

        public ScriptEntry GetByItemId(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return null;
            // A linear scan that returns the first entry with that id.
            lock (gate) return byUri.Values.FirstOrDefault(e => e.ProjectItemId == itemId);
        }

        // ---------------- edits ----------------

        /// <summary>didSave: the body goes back to the project with its version raised.</summary>
        public void SaveToProject(string uri, string contents)
        {
            lock (gate)
            {
                // The lock is re-entrant, so the nested lock inside GetByUri does not block here.
                ScriptEntry entry = GetByUri(uri);
                // Framework entries, and saves made before any project is committed, are ignored
                // without error.
                if (entry == null || entry.IsFramework || ProjectPath == null) return;
                string bodyPath = Path.Combine(ProjectPath, entry.ProjectItemId);
                // The old body is read only for its version. The new version is one above it, or 1
                // when old comes back null.
                UniScriptData.TryDeserialize(File.Exists(bodyPath) ? File.ReadAllText(bodyPath) : null, out var old);
                JObject item = Items((JArray)manifest["items"])[entry.ProjectItemId];
                WriteBody(entry.ProjectItemId, item, contents, (old?.version ?? 0) + 1);
                // The manifest is not rewritten on save; only the body file and the cached content
                // change.
                entry.Content = contents;
            }
        }

        /// <summary>didCreateFiles: a script item (body from the new file) or a folder item.</summary>
        public bool ApplyCreate(string path, bool isFolder)
        {
            lock (gate)
            {
                // Refused when the path's folder is not the mirror root or a project folder, or
                // when an item already maps to that path.
                if (!TryParent(path, out JObject parent, out var items) || FindByPath(path, items) != null) return false;
                string id = Guid.NewGuid().ToString("N");
                var item = new JObject { ["id"] = id };
                // Only the parent's id is stored. Items at the top have no parentID at all.
                if (parent != null) item["parentID"] = parent["id"];
                item["assetData"] = new JObject
                {
                    ["itemType"] = (int)(isFolder ? UniAssetType.Folder : UniAssetType.Script),
                    ["name"] = ItemName(path, isFolder)
                };
                ((JArray)manifest["items"]).Add(item);
                // A script's body takes the new file's text at version 1, and the file's own path
                // becomes its mirror path. A folder only gets a manifest item.
                if (!isFolder)
                {
                    string content = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
                    WriteBody(id, item, content, 1);
                    string mirrorPath = Path.GetFullPath(path);
                    byUri[PathToUri(mirrorPath)] = new ScriptEntry { Uri = PathToUri(mirrorPath), MirrorPath = mirrorPath, Content = content, ProjectItemId = id };
                }
                SaveManifest();
                return true;
            }
        }

        /// <summary>didDeleteFiles: the item, every item under it and their bodies.</summary>
        public bool ApplyDelete(string path, bool isFolder)
        {
            lock (gate)
            {
                // Paths outside the mirror are refused.
                if (!UnderMirror(path)) return false;
                var items = Items((JArray)manifest["items"]);
                JObject item = FindByPath(path, items);
                if (item == null) return false;
                // IsUnder also matches the item itself, so gone holds the item and every item
                // beneath it.
                var gone = new HashSet<string>(items.Keys.Where(id => IsUnder(items[id], item, items)));
                foreach (string id in gone)
                {
                    // Detaches the item from the manifest's items array.
                    items[id].Remove();
                    string body = Path.Combine(ProjectPath, id);
                    if (File.Exists(body)) File.Delete(body);
                }
                // ToList takes a copy so byUri can be changed while looping. Framework entries
                // have no item id and stay.
                foreach (var e in byUri.Values.Where(e => e.ProjectItemId != null && gone.Contains(e.ProjectItemId)).ToList())
                    byUri.Remove(e.Uri);
                SaveManifest();
                return true;
            }
        }

        /// <summary>didRenameFiles: new name and folder for the item, and new mirror paths for the entries under it.</summary>
        public bool ApplyRename(string oldPath, string newPath, bool isFolder)
        {
            lock (gate)
            {
                // The new path must sit in the mirror root or in a project folder.
                if (!UnderMirror(oldPath) || !TryParent(newPath, out JObject parent, out var items)) return false;
                JObject item = FindByPath(oldPath, items);
                // A rename onto a path some item already has is refused.
                if (item == null || FindByPath(newPath, items) != null) return false;
                // Renames and moves in one step: the name comes from newPath, and the parent is
                // the folder that newPath sits in.
                item["assetData"]["name"] = ItemName(newPath, isFolder);
                if (parent != null) item["parentID"] = parent["id"];
                else item.Remove("parentID");
                // Every script entry at or below the moved item gets its mirror path rebuilt from
                // the new names.
                foreach (var e in byUri.Values.Where(e => e.ProjectItemId != null && items.ContainsKey(e.ProjectItemId)
                                                          && IsUnder(items[e.ProjectItemId], item, items)).ToList())
                {
                    // The entry is removed before its Uri changes, because Uri is the key.
                    byUri.Remove(e.Uri);
                    e.MirrorPath = MirrorPathOf(items[e.ProjectItemId], items, mirrorRoot);
                    e.Uri = PathToUri(e.MirrorPath);
                    byUri[e.Uri] = e;
                }
                SaveManifest();
                return true;
            }
        }

        // ---------------- helpers ----------------

        private static Dictionary<string, JObject> Items(JArray manifestItems)
        {
            // Ids are compared exactly. Items without an id are skipped, and for duplicate ids the
            // last one wins.
            var items = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (JObject item in manifestItems.OfType<JObject>())
            {
                string id = item["id"]?.ToString();
                if (!string.IsNullOrEmpty(id)) items[id] = item;
            }
            return items;
        }

        /// <summary>
        /// Gives -1 when assetData or itemType is missing.
        /// </summary>
        private static int ItemType(JObject item) => item["assetData"]?["itemType"]?.Value<int?>() ?? -1;

        private static JObject ParentOf(JObject item, Dictionary<string, JObject> items)
        {
            string parentId = item["parentID"]?.ToString();
            // An unknown parent id is treated as an item at the top.
            return !string.IsNullOrEmpty(parentId) && items.TryGetValue(parentId, out var p) ? p : null;
        }

        /// <summary>The item's mirror path: its folders' names, then its name (with ".us" for a script).</summary>
        private static string MirrorPathOf(JObject item, Dictionary<string, JObject> items, string root)
        {
            var names = new List<string>();
            // Stops after items.Count + 1 names, so a cycle of parentIDs cannot loop forever. An
            // item without a name uses its id instead.
            for (JObject walk = item; walk != null && names.Count <= items.Count; walk = ParentOf(walk, items))
                names.Insert(0, walk["assetData"]?["name"]?.ToString() ?? walk["id"].ToString());
            // A script "Main" in folder "Lib" becomes root/Lib/Main plus "." and
            // codeFileExtension.
            if (ItemType(item) == (int)UniAssetType.Script) names[names.Count - 1] += "." + UniScriptData.codeFileExtension;
            return Path.Combine(root, Path.Combine(names.ToArray()));
        }

        private static bool IsUnder(JObject item, JObject ancestor, Dictionary<string, JObject> items)
        {
            // Capped at the same depth so a cycle ends. At depth 0 the item is compared with
            // itself.
            for (int depth = 0; item != null && depth <= items.Count; item = ParentOf(item, items), depth++)
                if (ReferenceEquals(item, ancestor)) return true;
            return false;
        }

        private bool UnderMirror(string path)
        {
            if (mirrorRoot == null || string.IsNullOrEmpty(path)) return false;
            string full = Path.GetFullPath(path);
            // The separator is appended so that a sibling folder such as "mirror2" does not count
            // as inside "mirror".
            return full.StartsWith(mirrorRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private JObject FindByPath(string path, Dictionary<string, JObject> items)
        {
            string full = Path.GetFullPath(path);
            foreach (JObject item in items.Values)
            {
                int type = ItemType(item);
                // Only scripts and folders can match a path. Each call rebuilds the mirror path of
                // every item.
                if ((type == (int)UniAssetType.Script || type == (int)UniAssetType.Folder)
                    && string.Equals(MirrorPathOf(item, items, mirrorRoot), full, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }

        /// <summary>The folder item a path would sit in: null at the mirror root; false when it is no folder of the project.</summary>
        private bool TryParent(string path, out JObject parent, out Dictionary<string, JObject> items)
        {
            parent = null;
            // items is filled even when the method returns false.
            items = manifest == null ? null : Items((JArray)manifest["items"]);
            if (!UnderMirror(path)) return false;
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            // A path directly in the mirror root has no parent folder item, and that counts as
            // success.
            if (string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar), mirrorRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                return true;
            parent = FindByPath(folder, items);
            // The path's folder must be a folder item; a script whose path happens to match is
            // rejected.
            return parent != null && ItemType(parent) == (int)UniAssetType.Folder;
        }

        private static string ItemName(string path, bool isFolder)
            => isFolder ? Path.GetFileName(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)) : Path.GetFileNameWithoutExtension(path);

        private void WriteBody(string id, JObject item, string content, int version)
        {
            var data = new UniScriptData { id = id, content = content, name = item?["assetData"]?["name"]?.ToString(), version = version };
            File.WriteAllText(Path.Combine(ProjectPath, id), data.Serialize());
        }

        /// <summary>
        /// Rewrites the whole manifest, indented, on each call.
        /// </summary>
        private void SaveManifest() => File.WriteAllText(Path.Combine(ProjectPath, "project"), manifest.ToString(Formatting.Indented));
    }
}
