/*
 * Runs the player as a child dotnet process with the flags that start the language server on
 * stdio, its data folder pointed at a fresh TestProject through the environment, and talks LSP
 * over the child's stdout and stdin. After initialize and a documentSymbol round trip, it checks
 * that the instance file named by the child's process id records the chosen port. It then ends the
 * session with shutdown and exit, and expects exit code 0 with that file gone. The finally block
 * kills the child if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Mivalix.Lsp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mivalix.Tests
{
    /// <summary>The player started as the README starts it, serving a client on its stdin/stdout.</summary>
    public class PlayerTests
    {
        [Fact]
        public void StdioServesAClientAndQuitsCleanlyWhenItLeaves()
        {
            using var project = new TestProject();
            // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
            // child can bind that number, which the instance file must later report.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "-startLsp", "-lspPort", port.ToString(), "-stdio" })
                start.ArgumentList.Add(arg);
            start.Environment["UNISCRIPT_DATA_PATH"] = project.DataPath;
            using var process = Process.Start(start);
            // Stderr is read into a no-op handler so output the child writes there is drained and
            // cannot fill the redirected pipe.
            process.ErrorDataReceived += (_, __) => { };
            process.BeginErrorReadLine();
            try
            {
                // The client reads what the child writes to its stdout and writes into the child's
                // stdin.
                var client = new LspClient(process.StandardOutput.BaseStream, process.StandardInput.BaseStream);
                var result = client.Request("initialize", new
                {
                    initializationOptions = new { projectPath = project.ProjectId, workspace = project.MirrorRoot }
                });
                Assert.True((bool)result["capabilities"]["definitionProvider"]);
                string player = LspWorkspace.PathToUri(project.Mirror("Scripts", "Player.us"));
                var symbols = client.Request("textDocument/documentSymbol", new { textDocument = new { uri = player } });
                Assert.Equal("Player", (string)Assert.Single(symbols)["name"]);

                string instance = Path.Combine(project.DataPath, "lsp-instances", process.Id + ".json");
                Assert.Equal(port, (int)JObject.Parse(File.ReadAllText(instance))["port"]);

                Assert.Equal(JTokenType.Null, client.Request("shutdown").Type);
                client.Notify("exit");
                process.StandardInput.Close();
                // Waits at most 20 seconds; if the child is still running, the assertion fails and
                // the finally block kills it together with its child processes.
                Assert.True(process.WaitForExit(20000));
                Assert.Equal(0, process.ExitCode);
                Assert.False(File.Exists(instance));
            }
            finally
            {
                if (!process.HasExited) process.Kill(true);
            }
        }
    }
}
