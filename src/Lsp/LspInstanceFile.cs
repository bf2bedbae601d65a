using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Mivalix.Lsp
{
    /// <summary>
    /// Publishes "this project has an LSP endpoint" for the IDE plugins: the <c>.uniscript-lsp.json</c>
    /// handshake inside the project's own workspace folder, plus an entry in the machine
    /// <c>lsp-instances</c> registry.
    /// <para>
    /// Every root below comes from <see cref="DataRootProvider"/>, read at publish time rather than
    /// init time, with <c>Application.persistentDataPath</c> as the fallback.
    /// </para>
    /// </summary>
    public static class LspInstanceFile
    {
        /// <summary>
        /// Written into every payload so plugins can reject a format they do not know.
        /// </summary>
        public const int Protocol = 1;
        public const string HandshakeFileName = ".uniscript-lsp.json";

        /// <summary>
        /// Supplies the data root. It is re-read on every publish instead of being sampled once.
        /// </summary>
        public static Func<string> DataRootProvider;

        /// <summary>
        /// All published state is read and written under this lock.
        /// </summary>
        private static readonly object gate = new object();

        /// <summary>Explicit workspace root the bootstrap picked; null means nothing was set via <see cref="Init"/>.</summary>
        private static string explicitWorkspaceRoot;

        /// <summary>Handshake we last wrote, so a moved project can have its previous one cleaned up.</summary>
        private static string publishedHandshakePath;

        private static string ownRegistryPath;
        private static int publishedPort;
        private static string publishedProjectId;
        private static string publishedProjectPath;
        private static string publishedProjectName;

        /// <summary>Data root captured from the warm-up call, used as a fallback if the provider is unset or throws.</summary>
        private static string cachedDataRoot;

        /// <summary>
        /// Sets the workspace root under whose per-project subfolders handshake files are published,
        /// and warms the data root fallback.
        /// </summary>
        public static void Init(string workspaceRoot)
        {
            lock (gate)
            {
                explicitWorkspaceRoot = workspaceRoot;
                WarmRoots();
            }
        }

        /// <summary>Where a project's own workspace folder lives: <c>&lt;workspaceRoot&gt;\&lt;projectId&gt;</c>.</summary>
        public static string WorkspaceFolderFor(string projectId)
        {
            // A null project id maps to the "default" folder.
            return Path.Combine(WorkspacesRoot, projectId ?? "default");
        }

        /// <summary>
        /// Resolve the data root via <see cref="DataRootProvider"/> right now and keep it as the
        /// fallback for later calls if the provider later throws or returns nothing.
        /// </summary>
        private static void WarmRoots()
        {
            try
            {
                cachedDataRoot = DataRootProvider?.Invoke();
            }
            catch (Exception)
            {
                cachedDataRoot = null;
            }

            // Both a throwing and an empty provider fall back to the persistent data path, so the
            // cached root is never empty after warming.
            if (string.IsNullOrEmpty(cachedDataRoot))
            {
                cachedDataRoot = Application.persistentDataPath;
            }
        }

        /// <summary>Live data root: provider first (re-reads on every call), last cached value otherwise.</summary>
        private static string DataRoot
        {
            get
            {
                try
                {
                    // A non-empty provider value always wins, so a root changed after Init is
                    // picked up on the next publish.
                    string root = DataRootProvider?.Invoke();
                    if (!string.IsNullOrEmpty(root))
                    {
                        return root;
                    }
                }
                catch (Exception)
                {
                    // provider threw mid-call; fall through to the warm fallback below
                }

                if (string.IsNullOrEmpty(cachedDataRoot))
                {
                    WarmRoots();
                }

                return cachedDataRoot;
            }
        }

        private static string WorkspacesRoot
        {
            get
            {
                // An explicit workspace root overrides the data root; the registry still lives
                // under the data root.
                if (!string.IsNullOrEmpty(explicitWorkspaceRoot))
                {
                    return explicitWorkspaceRoot;
                }

                return Path.Combine(DataRoot, "lsp-workspaces");
            }
        }

        private static string InstancesRoot
        {
            get { return Path.Combine(DataRoot, "lsp-instances"); }
        }

        /// <summary>
        /// Announce the port the server actually bound, writing the machine registry entry and — if a project
        /// is already known — the handshake.
        /// </summary>
        public static void PublishPort(int port)
        {
            lock (gate)
            {
                // The port is stored before writing; a port of zero or less makes both writers do
                // nothing.
                publishedPort = port;
                WriteRegistryEntry();
                // Without a project the handshake has no folder, so only the registry entry is
                // written.
                if (!string.IsNullOrEmpty(publishedProjectId))
                {
                    WriteHandshake();
                }
            }
        }

        /// <summary>
        /// Bind the server to the project the hosting editor runtime loaded, and advertise it there.
        /// </summary>
        public static void PublishProject(string projectId, string projectPath, string projectName)
        {
            // An empty project id is ignored and leaves the earlier project published.
            if (string.IsNullOrEmpty(projectId))
            {
                return;
            }

            lock (gate)
            {
                string previousHandshake = publishedHandshakePath;
                publishedProjectId = projectId;
                publishedProjectPath = projectPath;
                publishedProjectName = projectName;
                string newHandshake = Path.Combine(WorkspaceFolderFor(projectId), HandshakeFileName);
                // The old handshake is removed only when the path differs; on the same path it is
                // overwritten.
                if (!string.IsNullOrEmpty(previousHandshake)
                    && !string.Equals(previousHandshake, newHandshake, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(previousHandshake);
                }

                WriteHandshake();
                // The registry entry is rewritten so it names the new project.
                WriteRegistryEntry();
            }
        }

        /// <summary>Best-effort removal on quit; a hard kill is covered by <see cref="PruneStaleEntries"/> instead.</summary>
        public static void Clear()
        {
            lock (gate)
            {
                if (!string.IsNullOrEmpty(publishedHandshakePath))
                {
                    TryDelete(publishedHandshakePath);
                }

                if (!string.IsNullOrEmpty(ownRegistryPath))
                {
                    TryDelete(ownRegistryPath);
                }

                // Paths are forgotten even if deletion failed, so a later Clear does not retry
                // them.
                publishedHandshakePath = null;
                ownRegistryPath = null;
            }
        }

        private static void WriteHandshake()
        {
            if (publishedPort <= 0 || string.IsNullOrEmpty(publishedProjectId))
            {
                return;
            }

            try
            {
                string folder = WorkspaceFolderFor(publishedProjectId);
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, HandshakeFileName);
                WriteAtomic(file, BuildPayload());
                // The path is recorded only after a successful write, so Clear never deletes a
                // file this process did not write.
                publishedHandshakePath = file;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LSP] could not publish the handshake file (editors will fall back to "
                                 + "their bundled server): " + e.Message);
            }
        }

        private static void WriteRegistryEntry()
        {
            if (publishedPort <= 0)
            {
                return;
            }

            try
            {
                string dir = InstancesRoot;
                Directory.CreateDirectory(dir);
                // Stale entries are pruned before each write, so the folder never keeps files from
                // dead processes for long.
                PruneStaleEntries(dir);
                // One file per process id; a failed id lookup gives 0 and the name "0.json".
                string file = Path.Combine(dir, CurrentPid().ToString(CultureInfo.InvariantCulture) + ".json");
                WriteAtomic(file, BuildPayload());
                ownRegistryPath = file;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LSP] could not publish the instance registry entry: " + e.Message);
            }
        }

        private static string BuildPayload()
        {
            var payload = new Dictionary<string, object>
            {
                { "protocol", Protocol },
                { "port", publishedPort },
                { "pid", CurrentPid() },
                { "projectId", publishedProjectId },
                { "projectPath", publishedProjectPath },
                { "projectName", publishedProjectName },
                { "studioVersion", Application.version },
                { "scriptBodyFormat", 2 },
                { "startedAt", DateTime.UtcNow.ToString("o") }
            };
            return JsonConvert.SerializeObject(payload, Formatting.Indented);
        }

        /// <summary>
        /// Write through a sibling <c>.tmp</c> and rename, so the plugins' file watchers never read a
        /// half-written JSON document.
        /// </summary>
        private static void WriteAtomic(string path, string contents)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, contents);
            try
            {
                if (File.Exists(path))
                {
                    // Replace keeps the target path present throughout, which Move cannot when a
                    // file already exists.
                    File.Replace(tmp, path, null);
                }
                else
                {
                    File.Move(tmp, path);
                }
            }
            catch (Exception)
            {
                // Replace/Move can fail across a volume boundary or against a watcher holding
                // the target; copy-and-delete is the fallback.
                File.Copy(tmp, path, true);
                // The temp file is left behind if Copy itself throws, and that exception
                // propagates to the caller's catch.
                TryDelete(tmp);
            }
        }

        /// <summary>
        /// Drop entries whose owning process is gone, so a crashed server's leftover file is cleared by the next one.
        /// </summary>
        private static void PruneStaleEntries(string instancesRoot)
        {
            string[] entries;
            try
            {
                entries = Directory.GetFiles(instancesRoot, "*.json");
            }
            catch (Exception)
            {
                return;
            }

            int me = CurrentPid();
            foreach (string entry in entries)
            {
                int pid;
                // Files not named by a number, and this process's own file, are never removed.
                if (!int.TryParse(Path.GetFileNameWithoutExtension(entry), out pid) || pid == me)
                {
                    continue;
                }

                // A lookup that throws counts as dead, so an entry whose process cannot be queried
                // is deleted.
                if (!IsProcessAlive(pid))
                {
                    TryDelete(entry);
                }
            }
        }

        private static bool IsProcessAlive(int pid)
        {
            try
            {
                using Process process = Process.GetProcessById(pid);
                return process != null && !process.HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static int CurrentPid()
        {
            try
            {
                using Process process = Process.GetCurrentProcess();
                return process.Id;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // best effort: a leftover file is pruned or ignored on the next pass
            }
        }
    }
}
