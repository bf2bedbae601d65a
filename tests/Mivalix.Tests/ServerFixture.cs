using System;
using System.IO;
using System.Threading;
using Mivalix.Lsp;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Mivalix.Tests
{
    /// <summary>
    /// The server started as the player starts it: the data folder and the plugin folder set
    /// through their environment variables, then the player's boot and the engine's frame loop
    /// on a main thread of its own.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public readonly string DataPath = Path.Combine(Path.GetTempPath(), "us-data-" + Guid.NewGuid().ToString("N"));
        private readonly CancellationTokenSource quit = new CancellationTokenSource();
        private readonly Thread main;

        public ServerFixture()
        {
            Environment.SetEnvironmentVariable("UNISCRIPT_DATA_PATH", DataPath);
            Environment.SetEnvironmentVariable("UNISCRIPT_LSP_PLUGINS_DIR", Path.Combine(AppContext.BaseDirectory, "plugins"));
            var booted = new ManualResetEventSlim();
            main = new Thread(() =>
            {
                Player.Program.Boot();
                // What LspBootstrap sets for -startLsp, the README's start: a compile runs within
                // one frame, so none is left running between tests.
                Mivalix.Runtime.RuntimeCompiler.skipYieldPerScript = true;
                booted.Set();
                EngineLoop.Run(quit.Token);
                EngineLoop.Quit();
            }) { IsBackground = true, Name = "main" };
            main.Start();
            booted.Wait();
        }

        public int Port => LspServer.BoundPort;

        /// <summary>A client that has initialized on the project (by its id) with its own mirror.</summary>
        public LspClient Open(TestProject project, string clientName = "test")
        {
            var client = new LspClient(Port);
            client.Request("initialize", new JObject
            {
                ["initializationOptions"] = new JObject { ["projectPath"] = project.ProjectId, ["workspace"] = project.MirrorRoot },
                ["clientInfo"] = new JObject { ["name"] = clientName }
            });
            client.Notify("initialized");
            return client;
        }

        public void Dispose()
        {
            quit.Cancel();
            main.Join(10000);
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
}
