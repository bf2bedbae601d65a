/*
 * Turns a project's stored item list into compiler input. Script items become user scripts, with
 * open editor buffers taking the place of stored content, and framework bundle items are loaded
 * from extracted store folders. CompileAsync reads the project file, reuses the cached framework
 * list when its key still matches, runs RuntimeCompiler, and groups the reported errors by
 * document URI inside the completion callback. Between calls the class keeps the last compiled
 * buffer version per script path, a copy of the last error map and the framework cache, and Reset
 * clears all of them together with every compiled assembly. BuildFrameworkPrewarm and
 * SeedFrameworkCache let framework loading happen before the first compile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Mivalix.Assemblies;
using Mivalix.Runtime;
using Mivalix.RuntimeData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Mivalix.Lsp
{
    public sealed class LspCompiler
    {
        /// <summary>
        /// These codes are compared with each item's assetData.itemType in the project JSON. A
        /// missing itemType reads as -1, which matches neither code.
        /// </summary>
        private const int ScriptItemType = (int)UniAssetType.Script;
        private const int FrameworkItemType = (int)UniAssetType.UniBundle;

        private readonly LspWorkspace workspace;
        private readonly LspDocumentManager documents;
        /// <summary>
        /// Maps each mirror path to the buffer version recorded after the last compile callback,
        /// where -1 means stored content was used. Keys compare case-insensitively.
        /// </summary>
        private readonly Dictionary<string, int> _lastCompiledVersion = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds a copy of the errors per URI from the last compile whose callback ran, and is
        /// replaced wholesale each time.
        /// </summary>
        private readonly Dictionary<string, List<StackInfo>> _persistedErrorsByUri = new Dictionary<string, List<StackInfo>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This key identifies the list held in _frameworkScriptsCache. The two are always set
        /// together, and a differing key forces the list to be reloaded.
        /// </summary>
        private string _frameworkKey;
        private List<Script> _frameworkScriptsCache;

        public LspCompiler(LspWorkspace workspace, LspDocumentManager documents)
        {
            this.workspace = workspace;
            this.documents = documents;
        }

        public void Reset()
        {
            _lastCompiledVersion.Clear();
            _persistedErrorsByUri.Clear();
            _frameworkKey = null;
            _frameworkScriptsCache = null;
            RuntimeCompiler.ClearAllCompiledAssembly();
        }

        /// <summary>
        /// Builds the store path, then '|', then bundleId@version; for each framework item in list
        /// order. For example, store S with bundles abcdef v3 and xyz12 with no version gives
        /// "S|abcdef@3;xyz12@0;". Reordering items therefore changes the key. Skipped items match
        /// the ones LoadFrameworkScripts skips before looking at folders.
        /// </summary>
        public static string ComputeFrameworkKey(JArray items, string storePath)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(storePath ?? string.Empty).Append('|');
            if (items != null)
            {
                foreach (JToken it in items)
                {
                    JObject assetData = it["assetData"] as JObject;
                    if (assetData == null) continue;
                    int itemType = assetData["itemType"]?.Value<int?>() ?? -1;
                    if (itemType != FrameworkItemType) continue;
                    string itemId = it["id"]?.ToString();
                    if (string.IsNullOrEmpty(itemId)) continue;
                    string bundleId = assetData["bundleID"]?.ToString();
                    long version = assetData["version"]?.Value<long?>() ?? 0;
                    if (string.IsNullOrEmpty(bundleId) || bundleId.Length < 3) continue;
                    sb.Append(bundleId).Append('@').Append(version).Append(';');
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Loads framework scripts ahead of time and returns a payload that <see cref="SeedFrameworkCache"/>
        /// can adopt when the same project is compiled.
        /// </summary>
        public static FrameworkPrewarm BuildFrameworkPrewarm(JArray items, string storePath)
        {
            FrameworkPrewarm pw = new FrameworkPrewarm
            {
                Key = ComputeFrameworkKey(items, storePath),
                Scripts = new List<Script>()
            };
            // With no item list, the payload carries the key storePath + "|" and an empty script
            // list.
            if (items == null) return pw;
            LoadFrameworkScripts(items, storePath, pw.Scripts);
            return pw;
        }

        public void SeedFrameworkCache(FrameworkPrewarm prewarm)
        {
            // A null payload or script list leaves the current cache as it is. Otherwise the
            // prewarmed list is adopted unchanged and used by the next CompileAsync whose computed
            // key equals prewarm.Key.
            if (prewarm == null || prewarm.Scripts == null) return;
            _frameworkKey = prewarm.Key;
            _frameworkScriptsCache = prewarm.Scripts;
        }

        /// <summary>
        /// Compiles the project's scripts, taking open buffers over stored content, and groups errors by document URI.
        /// </summary>
        public Task<CompileResult> CompileAsync(MonoBehaviour host, string storePath, int timeoutMs = 30000)
        {
            // The task is completed by whichever comes first: an early setup error, the compile
            // callback, the catch below, or the timeout. TrySetResult ignores every later attempt.
            TaskCompletionSource<CompileResult> tcs = new TaskCompletionSource<CompileResult>();
            CompileResult result = new CompileResult();
            List<Script> userScripts = new List<Script>();
            List<Script> frameworkScripts = new List<Script>();
            Dictionary<string, string> fileNameToUri = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> scriptVersionByPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // The early exits return before the timeout is scheduled, because the task is
                // already complete at that point.
                if (workspace?.ProjectPath == null)
                {
                    result.SetupError = "no project open";
                    tcs.SetResult(result);
                    return tcs.Task;
                }

                string projectFile = Path.Combine(workspace.ProjectPath, "project");
                if (!File.Exists(projectFile))
                {
                    result.SetupError = "project file not found at " + projectFile;
                    tcs.SetResult(result);
                    return tcs.Task;
                }

                string jsonStr = File.ReadAllText(projectFile);
                JObject json = JObject.Parse(jsonStr);
                // A missing or non-array items value is treated as a project with no items.
                JArray items = json["items"] as JArray ?? new JArray();

                foreach (JToken it in items)
                {
                    JObject assetData = it["assetData"] as JObject;
                    if (assetData == null) continue;
                    int itemType = assetData["itemType"]?.Value<int?>() ?? -1;
                    string itemId = it["id"]?.ToString();
                    if (string.IsNullOrEmpty(itemId) || itemType != ScriptItemType) continue;

                    // Script items that have no workspace mirror entry are left out of the
                    // compile.
                    LspWorkspace.ScriptEntry entry = workspace.GetByItemId(itemId);
                    if (entry == null) continue;
                    string source;
                    int ver;
                    // An open buffer supplies both its text and its editor version; otherwise
                    // stored content is used with version -1. Opening or closing a document
                    // therefore also changes the version recorded for that path.
                    if (documents != null && documents.TrySnapshot(entry.Uri, out source, out ver))
                    {
                        // snapshot of open buffer taken under document-manager lock
                    }
                    else
                    {
                        source = entry.Content ?? string.Empty;
                        ver = -1;
                    }

                    Script s = new Script(entry.MirrorPath, source ?? string.Empty, null);
                    userScripts.Add(s);
                    // Both maps are keyed by the mirror path, which is also the Script file name
                    // that compiler errors carry.
                    scriptVersionByPath[entry.MirrorPath] = ver;
                    fileNameToUri[entry.MirrorPath] = entry.Uri;
                }

                string fwKey = ComputeFrameworkKey(items, storePath);
                // When the key differs or nothing is cached, all compiled assemblies are cleared
                // before the new bundles are read, and the freshly loaded list becomes the cache.
                if (_frameworkScriptsCache != null && _frameworkKey == fwKey)
                {
                    frameworkScripts = _frameworkScriptsCache;
                }
                else
                {
                    RuntimeCompiler.ClearAllCompiledAssembly();
                    LoadFrameworkScripts(items, storePath, frameworkScripts);
                    _frameworkScriptsCache = frameworkScripts;
                    _frameworkKey = fwKey;
                }

                // This runs before every compile, whether or not the framework list came from the
                // cache.
                TypeComputation.FillOpDefinitions();
                RuntimeCompiler.ClearAssemblyCache();

                HashSet<string> forceCompileFilePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<Script> compilationList = new List<Script>();
                // The dictionary is empty on the first compile and again after Reset, which makes
                // every script count as changed.
                bool firstRunForSession = _lastCompiledVersion.Count == 0;
                foreach (var sc in userScripts)
                {
                    int docVer = -1;
                    if (scriptVersionByPath.TryGetValue(sc.fileName, out int bv))
                    {
                        docVer = bv;
                    }

                    if (firstRunForSession ||
                        !_lastCompiledVersion.TryGetValue(sc.fileName, out int lastD) ||
                        lastD != docVer)
                    {
                        forceCompileFilePaths.Add(sc.fileName);
                    }

                    compilationList.Add(sc);
                }

                RuntimeCompiler comp = new RuntimeCompiler();
                // Results arrive only through the callback, so the method returns the task without
                // waiting for the compile to finish.
                comp.Compile(
                    host,
                    frameworkScripts,
                    compilationList,
                    false,
                    true,
                    false,
                    new Action<bool, string, ProjectAssembly>((ok, data, assembly) =>
                    {
                        try
                        {
                            // Reads the compiler's shared static error list as it stands when the
                            // callback runs. Errors without a script file name are dropped, and a
                            // file missing from the mirror map, such as a framework script, gets a
                            // URI built from its path.
                            foreach (StackInfo err in RuntimeCompiler.errors)
                            {
                                string fn = err.script?.fileName;
                                if (string.IsNullOrEmpty(fn)) continue;
                                string uri;
                                if (!fileNameToUri.TryGetValue(fn, out uri))
                                {
                                    uri = LspWorkspace.PathToUri(fn);
                                }

                                if (!result.ErrorsByUri.TryGetValue(uri, out List<StackInfo> list))
                                {
                                    list = new List<StackInfo>();
                                    result.ErrorsByUri[uri] = list;
                                }

                                list.Add(err);
                            }

                            // Ok needs both the compiler's success flag and an empty error list.
                            result.Ok = ok && RuntimeCompiler.errors.Count == 0;
                            // The persisted map gets new list copies, so later changes to the
                            // result's lists do not reach it.
                            _persistedErrorsByUri.Clear();
                            foreach (var kv in result.ErrorsByUri)
                            {
                                _persistedErrorsByUri[kv.Key] = new List<StackInfo>(kv.Value);
                            }

                            // Versions are recorded only when the callback gets this far, so a
                            // compile whose callback never runs leaves the previous versions in
                            // place.
                            foreach (var kv in scriptVersionByPath)
                            {
                                _lastCompiledVersion[kv.Key] = kv.Value;
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure while grouping still completes the task, carrying the
                            // exception message and any errors grouped so far.
                            result.SetupError = e.Message;
                        }

                        tcs.TrySetResult(result);
                    }),
                    null
                );
            }
            catch (Exception e)
            {
                // Failures while reading or parsing the project file, loading frameworks or
                // starting the compile end up here. The timeout below is still scheduled, but it
                // cannot change this result.
                result.SetupError = e.Message;
                tcs.TrySetResult(result);
            }

            // A compile that never reports back completes the task after timeoutMs, with a
            // result of its own so a late callback cannot change what the caller got.
            Task.Delay(timeoutMs).ContinueWith(_ => tcs.TrySetResult(new CompileResult { SetupError = "compile timed out after " + timeoutMs + " ms" }));
            return tcs.Task;
        }

        /// <summary>
        /// Ok stays false unless the callback sets it, so a setup error or a timeout yields Ok
        /// false. ErrorsByUri keys compare case-insensitively.
        /// </summary>
        public sealed class CompileResult
        {
            public bool Ok;
            public string SetupError;
            public Dictionary<string, List<StackInfo>> ErrorsByUri =
                new Dictionary<string, List<StackInfo>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Framework scripts lazy-loaded from <c>&lt;store&gt;/&lt;bundleId[0:3]&gt;/&lt;bundleId&gt;_&lt;version&gt;_Content/</c>.</summary>
        public sealed class FrameworkPrewarm
        {
            internal string Key;
            internal List<Script> Scripts;
        }

        /// <summary>
        /// Where a framework bundle's content is extracted; null for a bundle id shorter than three
        /// characters.
        /// </summary>
        internal static string ExtractedFolder(JObject assetData, string storePath)
        {
            // For example, bundleID abcdef at version 7 with store S gives S/abc/abcdef_7_Content,
            // and a missing version gives abcdef_0_Content. A null store path yields a relative
            // path.
            string bundleId = assetData["bundleID"]?.ToString();
            long version = assetData["version"]?.Value<long?>() ?? 0;
            if (string.IsNullOrEmpty(bundleId) || bundleId.Length < 3) return null;
            string bundleIdHash = bundleId.Substring(0, 3);
            return Path.Combine(storePath ?? string.Empty, bundleIdHash, $"{bundleId}_{version}_Content");
        }

        /// <summary>
        /// Appends to the caller's list instead of replacing it. Bundles whose folder does not
        /// exist are skipped without notice.
        /// </summary>
        internal static void LoadFrameworkScripts(JArray items, string storePath, List<Script> frameworkScripts)
        {
            foreach (JToken it in items)
            {
                JObject assetData = it["assetData"] as JObject;
                if (assetData == null) continue;
                int itemType = assetData["itemType"]?.Value<int?>() ?? -1;
                if (itemType != FrameworkItemType) continue;
                // As in ComputeFrameworkKey, an item without an id is skipped.
                if (string.IsNullOrEmpty(it["id"]?.ToString())) continue;
                string extractedFolder = ExtractedFolder(assetData, storePath);
                if (extractedFolder == null) continue;
                if (!Directory.Exists(extractedFolder)) continue;
                foreach (var file in Directory.GetFiles(extractedFolder))
                {
                    string fname = Path.GetFileName(file);
                    // JSON files and the charactermeta file in a bundle folder are not read as
                    // scripts.
                    if (string.Equals(Path.GetExtension(fname), ".json", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(fname, "charactermeta", StringComparison.OrdinalIgnoreCase)) continue;
                    string source;
                    try
                    {
                        // A file that cannot be read, or that yields no script body, is skipped so
                        // the rest of the load continues. Each Script keeps the full file path as
                        // its name, which later maps its errors to a path-based URI.
                        if (!UniScriptData.TryExtractBundleScript(File.ReadAllText(file), out source))
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(source)) continue;
                    frameworkScripts.Add(new Script(file, source, null));
                }
            }
        }
    }
}
