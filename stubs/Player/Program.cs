// Stand-in for the Unity player that hosts the studio: it does the engine's part to start the
// language server and no more. The command line is left to LspBootstrap; every
// [RuntimeInitializeOnLoadMethod] of the loaded code runs, then the frame loop runs on the main
// thread until Ctrl+C or SIGTERM, then the engine's quit (OnApplicationQuit, OnDestroy).
// With -stdio it also serves one client on its own stdin/stdout.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Mivalix.Lsp;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using var quit = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.Cancel(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; quit.Cancel(); });

            Boot();
            if (args.Contains("-stdio"))
            {
                LspServer server = UnityEngine.Object.FindObjectOfType<LspServer>();
                // The client closing stdin ends the run, as it ends a spawned server.
                server.StartStdio(Console.OpenStandardInput(), Console.OpenStandardOutput(), quit.Token)
                      .ContinueWith(_ => quit.Cancel());
            }
            EngineLoop.Run(quit.Token);
            EngineLoop.Quit();
            return 0;
        }

        /// <summary>The engine's start: the studio's runtime control, then the load-time methods.</summary>
        public static void Boot()
        {
            LspServer.RuntimeControl = new TestScene();
            EngineLoop.RunInitializeOnLoadMethods(typeof(LspServer).Assembly);
        }
    }

    /// <summary>
    /// Stand-in for the studio's test scene: keeps its state; a command that applies answers
    /// null, one that does not answers why.
    /// </summary>
    public sealed class TestScene : ILspRuntimeControl
    {
        private enum State { Stopped, Running, Paused }
        private State state = State.Stopped;

        public string Run()
        {
            if (state == State.Running) return "The scene is already running.";
            state = State.Running;
            return null;
        }

        public string Pause()
        {
            if (state != State.Running) return state == State.Paused ? "The scene is already paused." : "The scene is not running.";
            state = State.Paused;
            return null;
        }

        public string Stop()
        {
            if (state == State.Stopped) return "The scene is not running.";
            state = State.Stopped;
            return null;
        }

        public string Compile() => null;
    }
}
