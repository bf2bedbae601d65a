using System;
using System.Globalization;
using UnityEngine;
using Mivalix.Runtime;

namespace Mivalix.Lsp
{
    /// <summary>
    /// Spawns the LSP server under Unity. Pass <c>-startLsp</c> for a standalone run —
    /// RuntimeCompiler.skipYieldPerScript is then enabled automatically.
    /// <para>
    /// <c>-lspProject &lt;id&gt;</c> names the project the editor booted with, <c>-lspWorkspace &lt;dir&gt;</c>
    /// sets the script mirror folder, and <c>-lspPort</c> pins the port.
    /// Without a workspace the server uses <c>lsp-workspaces</c> under the persistent data path.
    /// </para>
    /// </summary>
    public static class LspBootstrap
    {
        /// <summary>
        /// Defaults apply to any flag not given; Enabled is only an alias of StartLsp.
        /// </summary>
        public class LspArgs
        {
            public bool StartLsp = false;
            public bool Enabled => StartLsp;
            /// <summary>
            /// PortExplicit separates a pinned port from this default, since both can hold 6300.
            /// </summary>
            public int LspPort = 6300;
            public bool PortExplicit = false;
            public string LspWorkspace = null;
            /// <summary>The project id the hosting editor runtime loaded; null means none was given.</summary>
            public string LspProject = null;
        }

        public static LspArgs Args { get; private set; } = new LspArgs();

        /// <summary>
        /// Runs before the first scene, so Args and the host object exist before any scene code
        /// looks for them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Init()
        {
            ParseArgs();
            if (string.IsNullOrEmpty(Args.LspWorkspace))
            {
                // Filled after parsing so an empty -lspWorkspace value also falls back here.
                Args.LspWorkspace = System.IO.Path.Combine(Application.persistentDataPath, "lsp-workspaces");
            }

            // The server must keep answering while the editor window is unfocused.
            Application.runInBackground = true;
            RuntimeCompiler.reportAllErrors = true;
            if (Args.StartLsp)
            {
                RuntimeCompiler.skipYieldPerScript = true;
            }

            Debug.Log($"[LSP] hosting on port={Args.LspPort} workspace={Args.LspWorkspace} project={Args.LspProject ?? "<unset>"} (startLsp={Args.StartLsp})");
            GameObject host = new GameObject("[LspServer]");
            // Survives scene loads; without this the server would die on the first scene change.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<LspServer>();
        }

        private static void ParseArgs()
        {
            LspArgs parsed = new LspArgs();
            string[] cli = Environment.GetCommandLineArgs();
            for (int i = 0; i < cli.Length; i++)
            {
                string a = cli[i];
                // A flag at the end of the line gets null as its value.
                string next = (i + 1 < cli.Length) ? cli[i + 1] : null;
                switch (a)
                {
                    case "-startLsp":
                        parsed.StartLsp = true;
                        break;
                    case "-lspPort":
                    {
                        int port;
                        // An unparsable or missing port value leaves the default and PortExplicit
                        // false.
                        if (int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
                        {
                            parsed.LspPort = port;
                            parsed.PortExplicit = true;
                        }
                        break;
                    }
                    case "-lspWorkspace":
                        // The next token is taken as is, even if it is another flag.
                        parsed.LspWorkspace = next;
                        break;
                    case "-lspProject":
                        parsed.LspProject = next;
                        break;
                }
            }

            // Args is replaced whole, so a parse never leaves it half-filled.
            Args = parsed;
        }
    }
}
