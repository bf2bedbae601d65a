/*
 * Runs a Language Server Protocol endpoint inside a Unity component: a loopback TCP listener, or a
 * caller-supplied stdio stream pair, feeds JSON-RPC messages into a per-connection read loop that
 * routes requests and notifications through two method-name tables to handlers. Reads happen on
 * background tasks, while each handler that touches the document buffers, workspace, index or
 * compiler queues that work onto the Unity main thread through mainThreadWork, which Update drains
 * every frame. Only one client is served: the connection that sends initialize becomes the
 * transport and evicts any earlier one. Edits and file events put URIs into a debounce table that
 * Update turns into one whole-project compile, whose results go back to the client as diagnostics
 * notifications.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Mivalix.Lsp.Providers;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Mivalix.Lsp
{
    /// <summary>
    /// A MonoBehaviour, so its lifetime follows Unity callbacks: Awake fills the dispatch tables,
    /// OnEnable builds the language services and starts listening, Update pumps main-thread work
    /// and debounced compiles, and OnApplicationQuit or OnDestroy tear it down. Static members
    /// (RuntimeControl, the connection properties and the Publish methods) let code without a
    /// reference to the instance reach the current server and client.
    /// </summary>
    public class LspServer : MonoBehaviour
    {
        /// <summary>
        /// Loopback listener created by Bind in OnEnable; it stays null when binding failed or when
        /// only the stdio path is used.
        /// </summary>
        private TcpListener listener;
        /// <summary>
        /// Cancels the accept loop and every message loop; StartStdio replaces it with a source
        /// linked to the caller's token.
        /// </summary>
        private CancellationTokenSource cts;
        private Task acceptLoopTask;
        /// <summary>
        /// Work posted from background tasks for the Unity main thread. Enqueued from any thread,
        /// dequeued only in Update, so nothing queued runs while the component is not updating.
        /// </summary>
        private readonly ConcurrentQueue<Action> mainThreadWork = new ConcurrentQueue<Action>();

        /// <summary>
        /// The installed client link. It is null until a connection sends initialize and is reset
        /// to null on eviction, disconnect or shutdown; code that uses it first copies it to a
        /// local so a concurrent reset cannot null it mid-use.
        /// </summary>
        private LspTransport transport;
        private LspWorkspace workspace;
        private LspDocumentManager documents;
        private LspWorkspaceIndex index;
        private LspCompiler compiler;
        /// <summary>
        /// Request table keyed by exact, case-sensitive method name; each entry turns the params
        /// token into a result token that HandleRequestAsync wraps into a response.
        /// </summary>
        private readonly Dictionary<string, Func<JToken, Task<JToken>>> handlers
            = new Dictionary<string, Func<JToken, Task<JToken>>>(StringComparer.Ordinal);
        /// <summary>
        /// Notification table, also ordinal; its handlers return no result and nothing is written
        /// back.
        /// </summary>
        private readonly Dictionary<string, Func<JToken, Task>> notifHandlers
            = new Dictionary<string, Func<JToken, Task>>(StringComparer.Ordinal);
        /// <summary>
        /// Debounce table: document URI to the realtimeSinceStartup time after which a compile is
        /// due. Rewriting an entry pushes its deadline back, and Update removes entries as they
        /// fall due.
        /// </summary>
        private readonly Dictionary<string, float> nextCompileAt = new Dictionary<string, float>();
        /// <summary>
        /// Admits one workspace open at a time, so two initialize requests cannot interleave their
        /// load and commit steps.
        /// </summary>
        private readonly SemaphoreSlim openGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// URIs that had a non-empty error list in the last diagnostics run, compared
        /// case-insensitively; the next run passes them on as URIs to clear so stale markers can be
        /// emptied.
        /// </summary>
        private readonly HashSet<string> publishedDiagnosticUris = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards activeForConsole, which the message loops, shutdown and the static Publish
        /// methods read and write from different threads.
        /// </summary>
        private static readonly object consoleLock = new object();
        private bool initialized;
        private string storePath;
        private string projectsRoot;

        /// <summary>
        /// Quiet period after an edit before a compile is due: a change at 10.00 s is due at 10.25
        /// s, and another change at 10.10 s moves that to 10.35 s.
        /// </summary>
        private const float DebounceSeconds = 0.25f;

        /// <summary>
        /// Runtime hooks for the run, stop, pause and compile requests; while it is null those
        /// requests answer with ok=false and an error message.
        /// </summary>
        public static ILspRuntimeControl RuntimeControl;
        /// <summary>
        /// The server whose client receives PublishConsole and PublishOpenInEditor notifications.
        /// </summary>
        private static LspServer activeForConsole;

        /// <summary>
        /// True from the moment Update starts RunDiagnosticsAsync until its finally block, so at
        /// most one compile runs; URIs that fall due meanwhile wait in nextCompileAt.
        /// </summary>
        private bool compileInFlight;

        // Unity main thread, captured in Awake — lets RaiseConnectionState hop async paths
        // (a client reconnect rides a background read loop) onto the main thread for the event.
        private int mainThreadId;

        // Idempotence guard for ShutdownServer — OnApplicationQuit and OnDestroy both route here.
        private bool shutdownDone;

        // Raised (on the Unity main thread) when a client link is established (connected=true,
        // clientName = the client's initialize clientInfo.name) or dropped (false, null). Also
        // reflected, synchronously and always up to date, in the static IsClientConnected /
        // ConnectedClientName props for pull-style polling (a modal editor may miss an edge).
        public static event Action<bool, string> ClientConnectionChanged;
        /// <summary>
        /// Set synchronously inside RaiseConnectionState, before the event is fired or queued, so a
        /// poller can be a frame ahead of the event.
        /// </summary>
        public static bool IsClientConnected { get; private set; }
        public static string ConnectedClientName { get; private set; }

        /// <summary>
        /// Awake runs before OnEnable, so the dispatch tables are full before the listener can
        /// accept any connection.
        /// </summary>
        private void Awake()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            RegisterHandlers();
        }

        /// <summary>
        /// Builds fresh document, workspace, index and compiler objects on every enable, then binds
        /// and starts accepting. If binding throws, the error is logged and no accept loop runs,
        /// while the services still exist for StartStdio.
        /// </summary>
        private void OnEnable()
        {
            documents = new LspDocumentManager();
            workspace = new LspWorkspace();
            // The index and the compiler read from the same workspace and document manager
            // instances, so an edit buffered in documents is seen by both.
            index = new LspWorkspaceIndex(workspace, documents);
            compiler = new LspCompiler(workspace, documents);
            storePath = Path.Combine(Application.persistentDataPath, "store");
            projectsRoot = Path.Combine(Application.persistentDataPath, "projects");
            int preferred = LspBootstrap.Args.LspPort;
            // The instance file is initialized with the configured workspace folder before the
            // port is published through it.
            LspInstanceFile.Init(LspBootstrap.Args.LspWorkspace);
            try
            {
                // Bind before the accept loop starts and before the instance file announces the
                // port; when the preferred port is taken, the port actually bound is announced.
                listener = Bind(preferred, LspBootstrap.Args.PortExplicit, out int port);
                // Set before the accept loop starts, so AdvertisedPort reports the real port from
                // here on.
                BoundPort = port;
                cts = new CancellationTokenSource();
                // The accept loop runs on a thread-pool task and never touches Unity objects
                // directly.
                acceptLoopTask = Task.Run(() => AcceptLoop(cts.Token));
                // Published only after a successful bind; a failed bind leaves no announced port.
                LspInstanceFile.PublishPort(port);
                Debug.Log(port == preferred
                    ? $"[LSP] listening on tcp://127.0.0.1:{port}/ (LSP Content-Length framing, JSON-RPC 2.0)"
                    : $"[LSP] port {preferred} was taken (another studio instance owns it) — listening on tcp://127.0.0.1:{port}/ instead; editors discover it through {LspInstanceFile.HandshakeFileName}");
            }
            catch (Exception e)
            {
                // The logged port is the preferred one; a failure may also have come from the
                // ephemeral fallback inside Bind.
                Debug.LogError($"[LSP] failed to start on port {preferred}: {e}");
            }
        }

        // The port the listener is bound to; 0 until the listener is bound.
        public static int BoundPort { get; private set; }

        // The port editors should dial: the bound port, else the configured one.
        public static int AdvertisedPort
        {
            get
            {
                // Example: configured port 5000, preferred port busy, listener bound to 51234
                // gives 51234; before binding, or after a failed bind, it gives 5000.
                return BoundPort > 0 ? BoundPort : LspBootstrap.Args.LspPort;
            }
        }

        // Binds the TCP listener on loopback. An explicit port is used verbatim and a conflict
        // fails; otherwise a busy preferred port is retried once when nobody answers on it,
        // then an ephemeral port is taken.
        private static TcpListener Bind(int preferred, bool explicitPort, out int boundPort)
        {
            // Only SocketException with AddressAlreadyInUse on a non-explicit port is handled
            // here; an explicit-port conflict or any other error propagates to OnEnable, which
            // logs it.
            try
            {
                var l = new TcpListener(IPAddress.Loopback, preferred);
                if (!explicitPort)
                {
                    // ExclusiveAddressUse keeps another socket from binding the same port
                    // alongside this one; a platform that rejects the setting is ignored so the
                    // bind still goes ahead.
                    try { l.ExclusiveAddressUse = true; } catch (Exception) { /* portable */ }
                }
                l.Start();
                boundPort = preferred;
                return l;
            }
            catch (SocketException ex) when (!explicitPort && ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                // If the probe gets an answer, a live server owns the port and the code goes
                // straight to an ephemeral port without retrying.
                if (!IsSomeoneListening(preferred))
                {
                    // Nobody answers on the port: a leftover socket of a crashed instance may
                    // have gone by now, so try the preferred port once more.
                    try
                    {
                        // Second attempt on the preferred port; if it still fails, control falls
                        // through to the ephemeral port below.
                        var l = new TcpListener(IPAddress.Loopback, preferred);
                        l.Start();
                        boundPort = preferred;
                        return l;
                    }
                    catch (SocketException) { }
                }
                // Port 0 lets the operating system pick a free port; the actual number is read
                // back from LocalEndpoint once Start has bound it.
                var eph = new TcpListener(IPAddress.Loopback, 0);
                eph.Start();
                boundPort = ((IPEndPoint)eph.LocalEndpoint).Port;
                return eph;
            }
        }

        // Quick connect probe: something accepted on the loopback port = live listener.
        private static bool IsSomeoneListening(int port)
        {
            // Any failure, such as a refused connection surfacing in EndConnect, counts as nobody
            // listening.
            try
            {
                using (var c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(IPAddress.Loopback, port, null, null);
                    // Waits at most 250 ms; a connect that has not completed by then counts as
                    // nobody listening.
                    if (!ar.AsyncWaitHandle.WaitOne(250)) return false;
                    c.EndConnect(ar);
                    return true;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Both Unity callbacks use one teardown; the reason only changes the log text.
        /// </summary>
        private void OnApplicationQuit() => ShutdownServer("application quitting");

        private void OnDestroy() => ShutdownServer("server destroyed");

        // Runs on both app quit and GameObject/MonoBehaviour destroy — whichever comes first
        // tears everything down: stops the accept loop, drops the client link, and clears the
        // statics so the editor's polling sees a clean dead link rather than a stale one.
        private void ShutdownServer(string reason)
        {
            // The first call does all the work, and later calls from the other callback return
            // here.
            if (shutdownDone) return;
            shutdownDone = true;

            Debug.Log($"[LSP] shutting down ({reason}) — closing client link and listener");

            // Cancelling the token stops the loops at their next check; stopping the listener also
            // ends a pending AcceptTcpClientAsync, which AcceptLoop treats as the signal to exit.
            try { cts?.Cancel(); } catch { }
            try { listener?.Stop(); } catch { }
            try { LspInstanceFile.Clear(); } catch { }

            // The field is cleared before Dispose, so the read loop that wakes on the closed
            // socket finds it no longer owns the transport and skips its own disconnect handling.
            LspTransport t = transport;
            transport = null;
            try { t?.Dispose(); } catch { }

            // Unity calls this on the main thread, so the disconnect event fires immediately
            // rather than through the queue, which Update will not drain again.
            RaiseConnectionState(false, null);

            lock (consoleLock) if (activeForConsole == this) activeForConsole = null;
        }

        // A client connect/drop runs on a background read loop, but the event is consumed on
        // the main thread — hop via the work queue when not there already.
        private void RaiseConnectionState(bool connected, string clientName)
        {
            // Duplicate reports are dropped: a second (true, "Editor") after an earlier one
            // changes nothing and fires no event, and a repeat (false, null) during teardown is
            // equally silent.
            if (IsClientConnected == connected
                && string.Equals(ConnectedClientName, clientName, StringComparison.Ordinal)) return;
            IsClientConnected = connected;
            ConnectedClientName = clientName;
            Action fire = () =>
            {
                try { ClientConnectionChanged?.Invoke(connected, clientName); }
                catch (Exception e) { Debug.LogException(e); }
            };
            // A call from a background thread only queues the event, so listeners see it on the
            // next Update.
            if (Thread.CurrentThread.ManagedThreadId == mainThreadId) fire();
            else mainThreadWork.Enqueue(fire);
        }

        /// <summary>
        /// Drains all queued main-thread work first, then checks the debounce table, so an edit
        /// queued in the same frame has updated both the buffer and its deadline before the due
        /// check runs.
        /// </summary>
        private void Update()
        {
            // The loop runs until the queue is empty, including items enqueued by the actions
            // themselves during this frame.
            while (mainThreadWork.TryDequeue(out Action act))
            {
                // A throwing action is logged and the drain continues, so one bad handler cannot
                // block the work queued behind it.
                try { act(); }
                catch (Exception e) { Debug.LogException(e); }
            }

            // No due check happens while a compile is in flight; entries that expire meanwhile are
            // picked up on the first Update after compileInFlight is reset.
            if (nextCompileAt.Count > 0 && !compileInFlight)
            {
                float now = Time.realtimeSinceStartup;
                // The due keys are collected first and removed afterwards, because a Dictionary
                // cannot be changed while it is being enumerated.
                List<string> due = null;
                foreach (var kv in nextCompileAt)
                {
                    if (now >= kv.Value)
                    {
                        if (due == null) due = new List<string>();
                        due.Add(kv.Key);
                    }
                }
                if (due != null)
                {
                    // Entries not yet due stay in the table; the compile started below covers the
                    // whole project, so the due URIs only trigger it and are not passed in.
                    foreach (string k in due) nextCompileAt.Remove(k);
                    compileInFlight = true;
                    // Started without awaiting; RunDiagnosticsAsync resets compileInFlight in its
                    // finally block, however it ends.
                    _ = RunDiagnosticsAsync();
                }
            }
        }

        /// <summary>
        /// Lets a background handler run fn on the main thread and await its value; the returned
        /// task completes when Update runs the queued action, carrying fn's result or exception.
        /// </summary>
        private Task<T> OnMainThread<T>(Func<T> fn)
        {
            var tcs = new TaskCompletionSource<T>();
            mainThreadWork.Enqueue(() =>
            {
                try { tcs.SetResult(fn()); }
                catch (Exception e) { tcs.SetException(e); }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Same as the generic form, for work without a result; the bool result only satisfies
        /// TaskCompletionSource and carries nothing.
        /// </summary>
        private Task OnMainThread(Action act)
        {
            var tcs = new TaskCompletionSource<bool>();
            mainThreadWork.Enqueue(() =>
            {
                try { act(); tcs.SetResult(true); }
                catch (Exception e) { tcs.SetException(e); }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Accepts connections until cancelled. Any accept failure ends the loop for good, so no
        /// new clients are accepted after it, while connections already handed off keep running.
        /// </summary>
        private async Task AcceptLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception e) { Debug.LogWarning("[LSP] accept failed: " + e.Message); break; }

                // Each connection gets its own task, so a slow or idle client never blocks the
                // next accept.
                _ = Task.Run(() => HandleConnection(client, token));
            }
        }

        /// <summary>
        /// Owns one socket for its lifetime: the using block closes it once the message loop
        /// returns on EOF, read error or cancellation.
        /// </summary>
        private async Task HandleConnection(TcpClient client, CancellationToken token)
        {
            using (client)
            {
                // No transport is installed here: the connection becomes THE client only once
                // it sends `initialize` — probe connections just close on EOF and cannot evict
                // the real client. The install+eviction happens in RunMessageLoop.
                var t = new LspTransport(client.GetStream());
                // The transport wraps the network stream; it only becomes the server's client link
                // if this connection sends initialize.
                await RunMessageLoop(t, token).ConfigureAwait(false);
            }
        }

        // Evicts whatever client currently holds the (single-client) link. Disposing the
        // transport closes that old socket: its read loop then falls into the existing cleanup,
        // so the old editor sees an ordinary dropped link.
        private void EvictExistingClient()
        {
            // Callers read the link into a local first, so the checks and the Dispose below act on
            // one link.
            LspTransport old = transport;
            if (old == null) return;
            Debug.Log("[LSP] another editor connected — closing the previous client link "
                      + "(this server serves one client at a time; the old editor falls back "
                      + "to its bundled server)");
            transport = null;
            // Reported before the new client is installed, so listeners see a drop and then, once
            // initialize finishes, a fresh connect with the new client's name.
            RaiseConnectionState(false, null);
            try { old.Dispose(); } catch { }
        }

        /// <summary>
        /// Makes t the single client link. A second initialize on the same connection returns early
        /// without evicting itself.
        /// </summary>
        private void InstallClient(LspTransport t)
        {
            if (ReferenceEquals(transport, t)) return;
            EvictExistingClient();
            transport = t;
        }

        /// <summary>
        /// Reads framed messages from t until EOF, a read error or cancellation. Requests and
        /// notifications are dispatched without being awaited, so handlers from one client can run
        /// concurrently and their responses may come back in any order, matched to requests by id.
        /// </summary>
        private async Task RunMessageLoop(LspTransport t, CancellationToken token)
        {
            // Set for every connection, including probes that never send initialize; the finally
            // block below only clears it when this loop still owns the link.
            lock (consoleLock) activeForConsole = this;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    JObject msg;
                    // Any read error, including cancellation, logs a warning and ends the loop as
                    // a disconnect.
                    try { msg = await t.ReadMessageAsync(token).ConfigureAwait(false); }
                    catch (Exception e) { Debug.LogWarning("[LSP] read failed: " + e.Message); return; }
                    // A null message is treated as end of stream.
                    if (msg == null) return;

                    JToken id = msg["id"];
                    string mth = msg["method"]?.ToString();
                    JToken prms = msg["params"];

                    // A message with both id and method is a request, one with a method but no id
                    // is a notification, and anything else, such as a client's response to a
                    // server request, is ignored.
                    if (id != null && !string.IsNullOrEmpty(mth))
                    {
                        // The link is installed before dispatch, so HandleInitialize already sees
                        // this transport when it sends the bundle folder list after opening the
                        // workspace.
                        if (string.Equals(mth, "initialize", StringComparison.Ordinal))
                            InstallClient(t);
                        // Fire-and-forget: handler tasks may await main-thread work; serializing
                        // on the reader would dispatch compile bursts strictly one at a time.
                        HandleRequestAsync(t, id, mth, prms, token);
                    }
                    else if (id == null && !string.IsNullOrEmpty(mth))
                    {
                        // Unknown notification methods are dropped in HandleNotificationAsync
                        // without a reply.
                        HandleNotificationAsync(mth, prms, token);
                    }
                }
            }
            finally
            {
                // Only drop the link if this loop still owns the transport. An evicted
                // connection's cleanup must not clobber the ACTIVE link.
                // The console target goes with the link: a probe or an evicted client leaves it.
                if (ReferenceEquals(transport, t))
                {
                    // Clearing the field first means a later shutdown or eviction finds no link to
                    // dispose or report a second time.
                    transport = null; RaiseConnectionState(false, null);
                    lock (consoleLock) if (activeForConsole == this) activeForConsole = null;
                }
            }
        }

        // Script console -> connected client: fire-and-forget $/uniscript/console notification
        // carrying the caller's script location. The mirror URI is resolved from scriptItemId
        // via the workspace. No-op while no client link is up. Thread-safe.
        public static void PublishConsole(int level, string message,
                                          string scriptItemId, int line, int col)
        {
            // The server is read under the lock and its transport afterwards; if the link drops
            // between the two reads, the method simply returns with nothing sent.
            LspServer server;
            lock (consoleLock) server = activeForConsole;
            LspTransport t = server?.transport;
            if (t == null) return;

            string uri = null;
            if (!string.IsNullOrEmpty(scriptItemId))
            {
                // A failed lookup leaves uri null, sent as a JSON null, so the message still
                // reaches the client without a location.
                try { uri = server.workspace?.GetByItemId(scriptItemId)?.Uri; } catch { }
            }

            // A notification has no id, so the client sends nothing back.
            var note = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "$/uniscript/console",
                ["params"] = new JObject
                {
                    ["level"] = level,
                    ["message"] = message ?? string.Empty,
                    ["uri"] = uri,
                    ["line"] = line,
                    ["col"] = col
                }
            };
            // The write is started and not awaited, so the caller, which may be on any thread,
            // never waits on the socket.
            try { t.WriteMessageAsync(note, CancellationToken.None); } catch { }
        }

        // Server -> connected client: ask the active client to open the mirror URI derived
        // from scriptItemId in an editor tab, selecting (line, col). Thread-safe, fire-and-
        // -forget. Returns false when no client link or no mirror for the item.
        public static bool PublishOpenInEditor(string scriptItemId,
                                               int line, int col, int offset)
        {
            // An empty item id returns false before any server lookup or logging.
            if (string.IsNullOrEmpty(scriptItemId)) return false;
            LspServer server;
            lock (consoleLock) server = activeForConsole;
            LspTransport t = server?.transport;
            if (t == null) return false;
            string uri = null;
            // The mirror URI comes from the active server's workspace; a missing workspace or
            // unknown item leaves it null and leads to the warning below.
            try { uri = server.workspace?.GetByItemId(scriptItemId)?.Uri; }
            catch { }
            if (uri == null)
            {
                Debug.LogWarning(
                    $"[LSP] openInEditor skipped — no mirror file for item '{scriptItemId}' "
                    + $"(workspace {(server.workspace == null ? "not open" : "open")}).");
                return false;
            }
            // The caller's offset is sent next to line and col unchanged.
            var note = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "$/uniscript/openInEditor",
                ["params"] = new JObject
                {
                    ["uri"] = uri, ["line"] = line, ["col"] = col, ["offset"] = offset
                }
            };
            try { t.WriteMessageAsync(note, CancellationToken.None); }
            catch { return false; }
            // True means the write was started, not that the client received or acted on the
            // message.
            return true;
        }

        // Runtime-control request, run on the Unity main thread. The result is reported as
        // {ok, error}; a missing runtime control is reported the same way.
        private async Task<JToken> RuntimeCommand(Func<ILspRuntimeControl, string> action)
        {
            // The static is read once, so a concurrent reassignment cannot change which control
            // runs this command.
            ILspRuntimeControl ctrl = RuntimeControl;
            if (ctrl == null)
                return new JObject { ["ok"] = false,
                    ["error"] = "Runtime control unavailable — connect to a running studio over the TCP transport." };
            string err = null;
            // The action runs on the main thread; by the action's contract, a null return means
            // success and a string is the error text.
            await OnMainThread(() =>
            {
                try { err = action(ctrl); }
                catch (Exception e) { err = e.Message; }
            }).ConfigureAwait(false);
            // Example: Run returns null, giving {ok: true, error: null}; if it throws "not
            // loaded", the result is {ok: false, error: "not loaded"}.
            return new JObject { ["ok"] = err == null, ["error"] = err };
        }

        // Stdio transport — an alternative to the TCP path for a client that spawns the server
        // process. The caller owns the streams (e.g. Process.StandardInput/StandardOutput).
        public Task StartStdio(Stream input, Stream output, CancellationToken token)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (output == null) throw new ArgumentNullException(nameof(output));

            // Creates only what OnEnable has not already built, so this path works whether or not
            // the component was enabled first, without replacing live services.
            if (documents == null) documents = new LspDocumentManager();
            if (workspace == null) workspace = new LspWorkspace();
            if (index == null) index = new LspWorkspaceIndex(workspace, documents);
            if (compiler == null) compiler = new LspCompiler(workspace, documents);
            if (string.IsNullOrEmpty(storePath)) storePath = Path.Combine(Application.persistentDataPath, "store");
            if (string.IsNullOrEmpty(projectsRoot)) projectsRoot = Path.Combine(Application.persistentDataPath, "projects");

            // The linked source stops this loop when either the caller's token or a server
            // shutdown cancels.
            cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var t = new LspTransport(input, output);
            Debug.Log("[LSP] listening on stdio (LSP Content-Length framing, JSON-RPC 2.0)");
            // The returned task ends when the input reaches EOF, a read fails or the token is
            // cancelled; as on TCP, the link is installed only once initialize arrives.
            return RunMessageLoop(t, cts.Token);
        }

        /// <summary>
        /// Called without awaiting, so every failure must end here: an unknown method becomes a
        /// MethodNotFound error, a throwing handler becomes an internal error with message and
        /// stack trace, and a failed write is dropped.
        /// </summary>
        private async Task HandleRequestAsync(LspTransport t, JToken id, string method, JToken @params, CancellationToken token)
        {
            JObject response;
            try
            {
                if (!handlers.TryGetValue(method, out var handler))
                {
                    response = LspProtocol.Error(id, LspProtocol.ErrorMethodNotFound, "method '" + method + "' not found");
                }
                else
                {
                    // The result is written to the connection the request came in on, not to the
                    // current transport field, so a reply still goes to its sender even after that
                    // sender has been evicted.
                    JToken res = await handler(@params).ConfigureAwait(false);
                    response = LspProtocol.Response(id, res);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                response = LspProtocol.Error(id, LspProtocol.ErrorInternal, e.Message + "\n" + e.StackTrace);
            }

            // A write that fails on a closed socket is swallowed; the read loop notices the drop
            // on its next read.
            try { await t.WriteMessageAsync(response, token).ConfigureAwait(false); } catch { }
        }

        /// <summary>
        /// Any exception from a notification handler is logged and never reaches the read loop.
        /// </summary>
        private async Task HandleNotificationAsync(string method, JToken @params, CancellationToken token)
        {
            try
            {
                if (notifHandlers.TryGetValue(method, out var handler))
                    await handler(@params).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Request and notification tables are filled once; a later registration under the same
        /// name would replace the earlier one.
        /// </summary>
        private void RegisterHandlers()
        {
            handlers["initialize"] = HandleInitialize;
            handlers["shutdown"] = HandleShutdown;
            handlers["textDocument/documentSymbol"] = HandleDocumentSymbol;
            handlers["textDocument/completion"] = HandleCompletion;
            handlers["textDocument/hover"] = HandleHover;
            handlers["textDocument/definition"] = HandleDefinition;
            handlers["textDocument/references"] = HandleReferences;
            handlers["textDocument/prepareRename"] = HandlePrepareRename;
            handlers["textDocument/rename"] = HandleRename;
            handlers["textDocument/formatting"] = HandleFormatting;
            handlers["textDocument/codeAction"] = HandleCodeAction;
            handlers["workspace/symbol"] = HandleWorkspaceSymbol;
            handlers["textDocument/signatureHelp"] = HandleSignatureHelp;
            handlers["textDocument/documentHighlight"] = HandleDocumentHighlight;
            handlers["textDocument/foldingRange"] = HandleFoldingRange;
            handlers["textDocument/selectionRange"] = HandleSelectionRange;
            handlers["textDocument/typeDefinition"] = HandleTypeDefinition;
            handlers["textDocument/implementation"] = HandleImplementation;
            handlers["textDocument/codeLens"] = HandleCodeLens;
            handlers["textDocument/semanticTokens/full"] = HandleSemanticTokensFull;
            handlers["textDocument/inlayHint"] = HandleInlayHint;
            // Notifications such as didOpen and didChange only update state and schedule compiles;
            // diagnostics reach the client later, from Update.
            notifHandlers["initialized"] = HandleInitialized;
            notifHandlers["exit"] = HandleExit;
            notifHandlers["textDocument/didOpen"] = HandleDidOpen;
            notifHandlers["textDocument/didChange"] = HandleDidChange;
            notifHandlers["textDocument/didSave"] = HandleDidSave;
            notifHandlers["textDocument/didClose"] = HandleDidClose;
            notifHandlers["workspace/didCreateFiles"] = HandleDidCreateFiles;
            notifHandlers["workspace/didDeleteFiles"] = HandleDidDeleteFiles;
            notifHandlers["workspace/didRenameFiles"] = HandleDidRenameFiles;
            // These four ignore their params and go through RuntimeCommand, so each returns an
            // {ok, error} object even when no runtime control is set.
            handlers["$/uniscript/run"] = (_) => RuntimeCommand(c => c.Run());
            handlers["$/uniscript/stop"] = (_) => RuntimeCommand(c => c.Stop());
            handlers["$/uniscript/pause"] = (_) => RuntimeCommand(c => c.Pause());
            handlers["$/uniscript/compile"] = (_) => RuntimeCommand(c => c.Compile());
        }

        // ---------------- request handlers ----------------

        private async Task<JToken> HandleInitialize(JToken @params)
        {
            // Reported to the client in serverInfo.version.
            const string LSP_VERSION = "0.1.0";

            string projectPath = null;
            string mirrorRoot = null;
            // initializationOptions may carry the project (an id or a path) and the mirror folder;
            // a missing or non-object value leaves both null.
            if (@params?["initializationOptions"] is JObject opts)
            {
                projectPath = opts["projectPath"]?.ToString();
                mirrorRoot = opts["workspace"]?.ToString();
            }
            // The mirror root is chosen in order: the workspace option, then rootUri converted to
            // a local path, then a folder built from the configured workspace.
            string rootUri = @params?["rootUri"]?.ToString();
            if (string.IsNullOrEmpty(mirrorRoot) && !string.IsNullOrEmpty(rootUri))
                mirrorRoot = LspWorkspace.UriToPath(rootUri);
            // `projectPath` is a project id or a path; resolved to a local folder here.
            if (!string.IsNullOrEmpty(projectPath))
                projectPath = ResolveProjectPath(projectPath) ?? projectPath;
            // The configured project is only a fallback; if it cannot be resolved, projectPath
            // stays null and no workspace is opened.
            if (string.IsNullOrEmpty(projectPath) && !string.IsNullOrEmpty(LspBootstrap.Args.LspProject))
                projectPath = ResolveProjectPath(LspBootstrap.Args.LspProject);
            // Without a mirror root from the client, the project's mirror lives under the
            // configured workspace folder (or lsp-workspaces in persistent data).
            if (string.IsNullOrEmpty(mirrorRoot))
                mirrorRoot = Path.Combine(
                    LspBootstrap.Args.LspWorkspace ?? Path.Combine(Application.persistentDataPath, "lsp-workspaces"),
                    Path.GetFileName(projectPath ?? "default"));

            // Example: mirror root "lsp-workspaces/Alpha" for project folder ".../Alpha" when
            // neither the client nor the configuration gives one. With no project the server still
            // answers initialize and advertises its capabilities, but nothing is opened.
            if (!string.IsNullOrEmpty(projectPath))
            {
                // Two initialize requests, for example from a reconnecting client, open their
                // projects one after the other, and the later commit wins.
                await openGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The values are copied to locals so the background lambda does not read the
                    // fields while another thread may be changing them.
                    string pp = projectPath, mr = mirrorRoot, sp = storePath;
                    LspWorkspace.OpenStaged staged = null;
                    LspCompiler.FrameworkPrewarm prewarm = null;
                    await Task.Run(() =>
                    {
                        // 1. Load and index the project off the main thread, then prewarm
                        //    the framework cache.
                        staged = LspWorkspace.BuildOpen(pp, mr, sp);
                        try
                        {
                            // Prewarm failure is not fatal: prewarm stays null and
                            // SeedFrameworkCache receives that null.
                            prewarm = LspCompiler.BuildFrameworkPrewarm(staged.ManifestItems, sp);
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning("[LSP] framework prewarm failed (compile will cold-load): " + e.Message);
                        }
                    }).ConfigureAwait(false);
                    // 2. Swap the snapshot in on the main thread so a racing request can never
                    //    observe a half-reset index.
                    await OnMainThread(() =>
                    {
                        // The commit and the index, compiler and diagnostics resets happen in one
                        // main-thread action, so no handler queued on the main thread can run
                        // between them.
                        workspace.Commit(staged);
                        index.ResetParsed(null);
                        compiler.Reset();
                        compiler.SeedFrameworkCache(prewarm);
                        // URIs published for the previous snapshot are forgotten, so the next run
                        // does not send clearing notifications for files of the old project.
                        publishedDiagnosticUris.Clear();
                    }).ConfigureAwait(false);
                    // Bundle folders — always sent after a workspace open (0 or more)
                    await SendBundleFoldersAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[LSP] workspace open failed: " + e.Message);
                }
                finally { openGate.Release(); }
            }
            
            // Reached even when the workspace open failed, so the client always gets a
            // capabilities response and a connect event.
            initialized = true;
            // The connection event carries the client's clientInfo.name, or "Editor" when the
            // client sends none.
            string clientName = (@params?["clientInfo"] as JObject)?["name"]?.ToString();
            RaiseConnectionState(true,
                string.IsNullOrEmpty(clientName) ? "Editor" : clientName);
            // The advertised capabilities must match the tables in RegisterHandlers: change=1 is
            // full-document sync, which HandleDidChange relies on when it keeps only the last
            // change's text, and the semantic-token legend order sets the index that each token
            // type and modifier number refers to.
            return new JObject
            {
                ["capabilities"] = new JObject
                {
                    // Full sync (change=1), with save content included on didSave.
                    ["textDocumentSync"] = new JObject { ["openClose"] = true, ["change"] = 1, ["save"] = new JObject { ["includeText"] = true } },
                    ["documentSymbolProvider"] = true,
                    ["documentFormattingProvider"] = true,
                    ["workspaceSymbolProvider"] = true,
                    ["completionProvider"] = new JObject
                    {
                        ["triggerCharacters"] = new JArray { ".", " ", "#", "$" },
                        ["resolveProvider"] = false
                    },
                    ["hoverProvider"] = true,
                    ["definitionProvider"] = true,
                    ["referencesProvider"] = true,
                    ["renameProvider"] = new JObject { ["prepareProvider"] = true },
                    ["codeActionProvider"] = new JObject
                    {
                        ["codeActionKinds"] = new JArray(
                            "quickfix",
                            "refactor",
                            "source.organizeImports"
                        )
                    },
                    ["signatureHelpProvider"] = new JObject
                    {
                        ["triggerCharacters"] = new JArray { "(", "," }
                    },
                    ["documentHighlightProvider"] = true,
                    ["foldingRangeProvider"] = true,
                    ["selectionRangeProvider"] = true,
                    ["typeDefinitionProvider"] = true,
                    ["implementationProvider"] = true,
                    ["codeLensProvider"] = new JObject
                    {
                        ["resolveProvider"] = false
                    },
                    ["inlayHintProvider"] = true,
                    ["semanticTokensProvider"] = new JObject
                    {
                        ["legend"] = new JObject
                        {
                            ["tokenTypes"] = new JArray(
                                "namespace", "class", "enum", "enumMember",
                                "function", "method", "property",
                                "parameter", "variable", "keyword"),
                            ["tokenModifiers"] = new JArray(
                                "declaration", "readonly", "static", "defaultLibrary")
                        },
                        ["full"] = true,
                        ["range"] = false
                    }
                },
                ["serverInfo"] = new JObject { ["name"] = "uniscript-lsp", ["version"] = LSP_VERSION }
            };
        }

        /// <summary>
        /// Returns a null result and releases nothing; the process stays up until the exit
        /// notification or teardown.
        /// </summary>
        private Task<JToken> HandleShutdown(JToken @params) => Task.FromResult<JToken>(JValue.CreateNull());

        private async Task<JToken> HandleDocumentSymbol(JToken @params)
        {
            // A request without a URI gets an empty array, not an error.
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            if (string.IsNullOrEmpty(uri)) return new JArray();
            return await OnMainThread<JToken>(() =>
            {
                // The open buffer wins over the on-disk workspace copy, so symbols reflect unsaved
                // edits.
                var doc = documents.Get(uri);
                string text = doc?.Text ?? workspace?.GetByUri(uri)?.Content;
                LineIndex lines = doc?.LineIndex ?? (text != null ? new LineIndex(text) : null);
                LspWorkspace.ScriptEntry entry = workspace?.GetByUri(uri);
                // Unlike the position handlers, this one also needs a workspace entry, because the
                // symbol tree comes from the index by URI rather than from the text.
                if (text == null || lines == null || entry == null) return new JArray();
                return LspSymbolProvider.BuildDocumentSymbols(index.GetRoot(uri), lines);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Position-based handlers share one shape: read uri and position off the thread, then on
        /// the main thread take the open buffer's text and line index, or build a line index from
        /// the workspace copy, turn (line, character) into an offset and pass it to a provider.
        /// </summary>
        private async Task<JToken> HandleCompletion(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            // A missing line or character defaults to 0, so a malformed position queries the start
            // of the document.
            int line = @params?["position"]?["line"]?.Value<int?>() ?? 0;
            int character = @params?["position"]?["character"]?.Value<int?>() ?? 0;
            // Empty results use the type the client expects for the method: an empty array here,
            // null for hover or definition.
            if (string.IsNullOrEmpty(uri)) return new JArray();
            return await OnMainThread<JToken>(() =>
            {
                var doc = documents.Get(uri);
                string text = doc?.Text ?? workspace?.GetByUri(uri)?.Content;
                LineIndex lines = doc?.LineIndex ?? (text != null ? new LineIndex(text) : null);
                if (text == null || lines == null) return new JArray();
                // The line index turns the zero-based LSP position into a character offset into
                // text.
                int offset = lines.PositionToOffset(line, character);
                return LspCompletionProvider.Build(text, offset, index, uri);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Follows the completion pattern, answering null instead of an empty array when the
        /// document is unknown.
        /// </summary>
        private async Task<JToken> HandleHover(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            int line = @params?["position"]?["line"]?.Value<int?>() ?? 0;
            int character = @params?["position"]?["character"]?.Value<int?>() ?? 0;
            if (string.IsNullOrEmpty(uri)) return JValue.CreateNull();
            return await OnMainThread<JToken>(() =>
            {
                var doc = documents.Get(uri);
                string text = doc?.Text ?? workspace?.GetByUri(uri)?.Content;
                LineIndex lines = doc?.LineIndex ?? (text != null ? new LineIndex(text) : null);
                if (text == null || lines == null) return JValue.CreateNull();
                int offset = lines.PositionToOffset(line, character);
                return LspHoverProvider.Build(text, offset, index, uri);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same pattern; the workspace is also passed so the provider can resolve targets in other
        /// files.
        /// </summary>
        private async Task<JToken> HandleDefinition(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            int line = @params?["position"]?["line"]?.Value<int?>() ?? 0;
            int character = @params?["position"]?["character"]?.Value<int?>() ?? 0;
            if (string.IsNullOrEmpty(uri)) return JValue.CreateNull();
            return await OnMainThread<JToken>(() =>
            {
                var doc = documents.Get(uri);
                string text = doc?.Text ?? workspace?.GetByUri(uri)?.Content;
                LineIndex lines = doc?.LineIndex ?? (text != null ? new LineIndex(text) : null);
                if (text == null || lines == null) return JValue.CreateNull();
                int offset = lines.PositionToOffset(line, character);
                return LspDefinitionProvider.Build(text, offset, index, workspace, uri);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same pattern, with the declaration-inclusion flag also passed through.
        /// </summary>
        private async Task<JToken> HandleReferences(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            int line = @params?["position"]?["line"]?.Value<int?>() ?? 0;
            int character = @params?["position"]?["character"]?.Value<int?>() ?? 0;
            // When the client omits context.includeDeclaration, the declaration is included.
            bool includeDeclaration = @params?["context"]?["includeDeclaration"]?.ToObject<bool?>() ?? true;
            if (string.IsNullOrEmpty(uri)) return new JArray();
            return await OnMainThread<JToken>(() =>
            {
                var doc = documents.Get(uri);
                string text = doc?.Text ?? workspace?.GetByUri(uri)?.Content;
                LineIndex lines = doc?.LineIndex ?? (text != null ? new LineIndex(text) : null);
                if (text == null || lines == null) return new JArray();
                int offset = lines.PositionToOffset(line, character);
                return LspReferencesProvider.Build(text, offset, uri, includeDeclaration, index, workspace, documents);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null for an unknown document, which tells the client no rename is possible at
        /// that spot.
        /// </summary>
        private async Task<JToken> HandlePrepareRename(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            int line = @params?["position"]?["line"]?.Value<int?>() ?? 0;
            int character = @params?["position"]?["character"]?.Value<int?>() ?? 0;
            if (string.IsNullOrEmpty(uri)) return JValue.CreateNull();
            return await OnMainThread<JToken>(() =>
            {
                var doc = documents.Get(uri);
                string text = doc?.Text ?? workspace?.GetByUri(uri)?.Content;
                LineIndex lines = doc?.LineIndex ?? (text != null ? new LineIndex(text) : null);
                if (text == null || lines == null) return JValue.CreateNull();
                int offset = lines.PositionToOffset(line, character);
                return LspRenameProvider.BuildPrepare(text, offset, uri, index, workspace, documents);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the other handlers, a bad request throws; HandleRequestAsync turns each of these
        /// exceptions into an internal-error response with the message.
        /// </summary>
        private async Task<JToken> HandleRename(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            int line = @params?["position"]?["line"]?.Value<int?>() ?? 0;
            int character = @params?["position"]?["character"]?.Value<int?>() ?? 0;
            string newName = @params?["newName"]?.ToString();

            if (string.IsNullOrEmpty(uri)) throw new InvalidOperationException("textDocument.uri is required.");
            if (string.IsNullOrEmpty(newName)) throw new InvalidOperationException("New name is required.");

            return await OnMainThread<JToken>(() =>
            {
                var doc = documents.Get(uri);
                string text = doc?.Text ?? workspace?.GetByUri(uri)?.Content;
                LineIndex lines = doc?.LineIndex ?? (text != null ? new LineIndex(text) : null);
                // An unknown document is an error here rather than an empty edit, so the client
                // does not treat the rename as having succeeded with no changes.
                if (text == null || lines == null) throw new InvalidOperationException("Document not available for rename.");
                int offset = lines.PositionToOffset(line, character);
                return LspRenameProvider.Build(text, offset, uri, newName, index, workspace, documents);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Formats the whole document text; there is no position or range.
        /// </summary>
        private async Task<JToken> HandleFormatting(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            if (string.IsNullOrEmpty(uri)) return new JArray();
            return await OnMainThread<JToken>(() =>
            {
                string text = documents.Get(uri)?.Text ?? workspace?.GetByUri(uri)?.Content;
                if (text == null) return new JArray();
                return LspFormattingProvider.Build(text);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// The requested range and the client's diagnostics are handed to the provider unchecked;
        /// either may be null when the client leaves it out.
        /// </summary>
        private async Task<JToken> HandleCodeAction(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            JObject range = @params?["range"] as JObject;
            JArray diagnostics = @params?["context"]?["diagnostics"] as JArray;
            if (string.IsNullOrEmpty(uri)) return new JArray();
            return await OnMainThread<JToken>(() =>
            {
                string text = documents.Get(uri)?.Text ?? workspace?.GetByUri(uri)?.Content;
                if (text == null) return new JArray();
                return LspCodeActionProvider.Build(text, uri, range, diagnostics, index, workspace, documents);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Needs no document; a missing query becomes an empty string and is passed to the provider
        /// as is.
        /// </summary>
        private async Task<JToken> HandleWorkspaceSymbol(JToken @params)
        {
            string query = @params?["query"]?.ToString() ?? string.Empty;
            return await OnMainThread<JToken>(() =>
            {
                return LspWorkspaceSymbolProvider.Build(query, index, workspace, documents);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same position pattern; the provider receives the document manager to see other open
        /// buffers.
        /// </summary>
        private async Task<JToken> HandleSignatureHelp(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            int line = @params?["position"]?["line"]?.Value<int?>() ?? 0;
            int character = @params?["position"]?["character"]?.Value<int?>() ?? 0;
            if (string.IsNullOrEmpty(uri)) return JValue.CreateNull();
            return await OnMainThread<JToken>(() =>
            {
                var doc = documents.Get(uri);
                string text = doc?.Text ?? workspace?.GetByUri(uri)?.Content;
                LineIndex lines = doc?.LineIndex ?? (text != null ? new LineIndex(text) : null);
                if (text == null || lines == null) return JValue.CreateNull();
                int offset = lines.PositionToOffset(line, character);
                return LspSignatureHelpProvider.Build(text, offset, index, workspace, documents);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same position pattern, answering an empty array when the document is unknown.
        /// </summary>
        private async Task<JToken> HandleDocumentHighlight(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            int line = @params?["position"]?["line"]?.Value<int?>() ?? 0;
            int character = @params?["position"]?["character"]?.Value<int?>() ?? 0;
            if (string.IsNullOrEmpty(uri)) return new JArray();
            return await OnMainThread<JToken>(() =>
            {
                var doc = documents.Get(uri);
                string text = doc?.Text ?? workspace?.GetByUri(uri)?.Content;
                LineIndex lines = doc?.LineIndex ?? (text != null ? new LineIndex(text) : null);
                if (text == null || lines == null) return new JArray();
                int offset = lines.PositionToOffset(line, character);
                return LspDocumentHighlightProvider.Build(text, offset, uri, index, workspace, documents);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Ranges are computed from the text plus the index for this URI; no position is needed.
        /// </summary>
        private async Task<JToken> HandleFoldingRange(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            if (string.IsNullOrEmpty(uri)) return new JArray();
            return await OnMainThread<JToken>(() =>
            {
                string text = documents.Get(uri)?.Text ?? workspace?.GetByUri(uri)?.Content;
                if (text == null) return new JArray();
                return LspFoldingRangeProvider.Build(text, index, uri);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// All requested positions go to the provider in one call; a missing positions array
        /// arrives as null.
        /// </summary>
        private async Task<JToken> HandleSelectionRange(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            JArray positions = @params?["positions"] as JArray;
            if (string.IsNullOrEmpty(uri)) return new JArray();
            return await OnMainThread<JToken>(() =>
            {
                string text = documents.Get(uri)?.Text ?? workspace?.GetByUri(uri)?.Content;
                if (text == null) return new JArray();
                return LspSelectionRangeProvider.Build(text, positions, index, uri);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same position pattern, calling the type-definition builder.
        /// </summary>
        private async Task<JToken> HandleTypeDefinition(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            int line = @params?["position"]?["line"]?.Value<int?>() ?? 0;
            int character = @params?["position"]?["character"]?.Value<int?>() ?? 0;
            if (string.IsNullOrEmpty(uri)) return JValue.CreateNull();
            return await OnMainThread<JToken>(() =>
            {
                var doc = documents.Get(uri);
                string text = doc?.Text ?? workspace?.GetByUri(uri)?.Content;
                LineIndex lines = doc?.LineIndex ?? (text != null ? new LineIndex(text) : null);
                if (text == null || lines == null) return JValue.CreateNull();
                int offset = lines.PositionToOffset(line, character);
                return LspTypeDefinitionProvider.BuildTypeDefinition(text, offset, index, workspace, uri);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same position pattern, calling the implementation builder from the same provider as type
        /// definition.
        /// </summary>
        private async Task<JToken> HandleImplementation(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            int line = @params?["position"]?["line"]?.Value<int?>() ?? 0;
            int character = @params?["position"]?["character"]?.Value<int?>() ?? 0;
            if (string.IsNullOrEmpty(uri)) return JValue.CreateNull();
            return await OnMainThread<JToken>(() =>
            {
                var doc = documents.Get(uri);
                string text = doc?.Text ?? workspace?.GetByUri(uri)?.Content;
                LineIndex lines = doc?.LineIndex ?? (text != null ? new LineIndex(text) : null);
                if (text == null || lines == null) return JValue.CreateNull();
                int offset = lines.PositionToOffset(line, character);
                return LspTypeDefinitionProvider.BuildImplementation(text, offset, index, workspace, uri);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Works from the URI alone; the provider reads text and structure from the index,
        /// workspace and buffers.
        /// </summary>
        private async Task<JToken> HandleCodeLens(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            if (string.IsNullOrEmpty(uri)) return new JArray();
            return await OnMainThread<JToken>(() =>
            {
                return LspCodeLensProvider.Build(uri, index, workspace, documents);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// The empty result is {data: []}, which a semantic-tokens client expects, rather than a
        /// bare array.
        /// </summary>
        private async Task<JToken> HandleSemanticTokensFull(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            // An object with an empty data array means no tokens.
            if (string.IsNullOrEmpty(uri)) return new JObject { ["data"] = new JArray() };
            return await OnMainThread<JToken>(() =>
            {
                string text = documents.Get(uri)?.Text ?? workspace?.GetByUri(uri)?.Content;
                if (text == null) return new JObject { ["data"] = new JArray() };
                return LspSemanticTokensProvider.BuildFull(text, index, uri);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// The visible range from the client is passed through unchecked and may be null.
        /// </summary>
        private async Task<JToken> HandleInlayHint(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            JObject range = @params?["range"] as JObject;
            if (string.IsNullOrEmpty(uri)) return new JArray();
            return await OnMainThread<JToken>(() =>
            {
                string text = documents.Get(uri)?.Text ?? workspace?.GetByUri(uri)?.Content;
                if (text == null) return new JArray();
                return LspInlayHintProvider.Build(text, range, index, workspace, uri);
            }).ConfigureAwait(false);
        }

        // ---------------- notification handlers ----------------

        private async Task HandleInitialized(JToken @params)
        {
            // Every open document gets a due compile once the client confirms initialization, so
            // diagnostics appear without waiting for an edit.
            await OnMainThread(ScheduleAllOpenForCompile).ConfigureAwait(false);
        }

        /// <summary>
        /// Only logs; the server keeps running for the next client.
        /// </summary>
        private Task HandleExit(JToken @params)
        {
            Debug.Log("[LSP] exit notification received");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores the opened text as the document's buffer and schedules a compile for it.
        /// </summary>
        private async Task HandleDidOpen(JToken @params)
        {
            JObject td = @params?["textDocument"] as JObject;
            if (td == null) return;
            string uri = td["uri"]?.ToString();
            string languageId = td["languageId"]?.ToString();
            // Versions that do not fit an int are read as long and cast: 3000000000 becomes
            // -1294967296 under the default unchecked cast; a non-numeric version becomes 0.
            int version = 0;
            try { version = td["version"]?.Value<int>() ?? 0; }
            catch
            {
                try { version = (int)(td["version"]?.Value<long>() ?? 0); }
                catch { version = 0; }
            }
            // A missing text field opens the document as empty rather than failing.
            string text = td["text"]?.ToString() ?? string.Empty;
            await OnMainThread(() =>
            {
                documents.Open(uri, languageId, version, text);
                // Buffer update and deadline are set in one main-thread action, so Update never
                // sees the deadline without the new text.
                nextCompileAt[uri] = Time.realtimeSinceStartup + DebounceSeconds;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Keeps only the last content change: under the full-sync mode advertised in initialize,
        /// each change already carries the whole document text.
        /// </summary>
        private async Task HandleDidChange(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            int version = @params?["textDocument"]?["version"]?.Value<int?>() ?? 0;
            JArray changes = @params?["contentChanges"] as JArray;
            if (string.IsNullOrEmpty(uri) || changes == null || changes.Count == 0) return;
            // With several changes in one notification, earlier entries are ignored; an empty
            // change list returns before anything is queued.
            string text = changes[changes.Count - 1]?["text"]?.ToString() ?? string.Empty;
            await OnMainThread(() =>
            {
                // A change for a document the server has not seen, for example after a reconnect,
                // opens it with a fixed language id.
                if (!documents.ReplaceText(uri, version, text))
                    documents.Open(uri, "uniscript", version, text);
                nextCompileAt[uri] = Time.realtimeSinceStartup + DebounceSeconds;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the saved text through to the project and schedules a compile; version -1 marks a
        /// text set from a save instead of an edit.
        /// </summary>
        private async Task HandleDidSave(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            string text = @params?["text"]?.ToString();
            if (string.IsNullOrEmpty(uri)) return;
            await OnMainThread(() =>
            {
                // Without text in the notification the buffer is left as it is, and the buffered
                // content is what gets saved.
                if (text != null && !documents.ReplaceText(uri, -1, text))
                    documents.Open(uri, "uniscript", -1, text);
                string contents = text ?? documents.Get(uri)?.Text;
                // Nothing is written when neither the notification nor the buffer has text, but a
                // compile is still scheduled.
                if (contents != null) workspace.SaveToProject(uri, contents);
                nextCompileAt[uri] = Time.realtimeSinceStartup + DebounceSeconds;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Closing removes the buffer but schedules no compile; a URI with published errors stays
        /// in publishedDiagnosticUris until the next run passes it on to clear.
        /// </summary>
        private async Task HandleDidClose(JToken @params)
        {
            string uri = @params?["textDocument"]?["uri"]?.ToString();
            if (string.IsNullOrEmpty(uri)) return;
            // Once closed, requests for this URI fall back to the workspace copy of the file.
            await OnMainThread(() => documents.Close(uri)).ConfigureAwait(false);
        }

        /// <summary>
        /// Only the extension is checked, ignoring case: "scripts/Main.US" counts as a script file,
        /// and any other path is treated as a folder.
        /// </summary>
        private static bool IsScriptFile(string fsPath)
            => !string.IsNullOrEmpty(fsPath) && fsPath.EndsWith(
                ".us", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Mirrors files and folders created in the editor into the workspace, then reschedules all
        /// open documents when any change was applied.
        /// </summary>
        private async Task HandleDidCreateFiles(JToken @params)
        {
            var files = @params?["files"] as JArray;
            Debug.Log($"[LSP] didCreateFiles: {files?.Count ?? 0} item(s) (project={workspace?.ProjectPath ?? "<none>"})");
            if (files == null) return;
            await OnMainThread(() =>
            {
                bool anyScript = false;
                foreach (JToken f in files)
                {
                    string fsPath = LspWorkspace.UriToPath(f?["uri"]?.ToString());
                    if (string.IsNullOrEmpty(fsPath)) continue;
                    // The second argument is true for anything that is not a script file, so each
                    // path is handled either as a script file or as a folder.
                    bool applied = workspace.ApplyCreate(fsPath, !IsScriptFile(fsPath));
                    Debug.Log($"[LSP]   create {(IsScriptFile(fsPath) ? "file" : "folder")} '{fsPath}' → {(applied ? "synced" : "skipped")}");
                    anyScript |= applied;
                }
                // Any applied create reschedules all open documents, folder creates included,
                // because a new file can change how other files compile.
                if (anyScript) ScheduleAllOpenForCompile();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same flow as create, removing the matching script or folder from the workspace.
        /// </summary>
        private async Task HandleDidDeleteFiles(JToken @params)
        {
            var files = @params?["files"] as JArray;
            Debug.Log($"[LSP] didDeleteFiles: {files?.Count ?? 0} item(s)");
            if (files == null) return;
            await OnMainThread(() =>
            {
                bool anyScript = false;
                foreach (JToken f in files)
                {
                    string fsPath = LspWorkspace.UriToPath(f?["uri"]?.ToString());
                    if (string.IsNullOrEmpty(fsPath)) continue;
                    bool applied = workspace.ApplyDelete(fsPath, !IsScriptFile(fsPath));
                    Debug.Log($"[LSP]   delete {(IsScriptFile(fsPath) ? "file" : "folder")} '{fsPath}' → {(applied ? "synced" : "skipped")}");
                    anyScript |= applied;
                }
                if (anyScript) ScheduleAllOpenForCompile();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Each pair needs both old and new paths; a pair with one missing is skipped without a log
        /// line.
        /// </summary>
        private async Task HandleDidRenameFiles(JToken @params)
        {
            var files = @params?["files"] as JArray;
            Debug.Log($"[LSP] didRenameFiles: {files?.Count ?? 0} item(s)");
            if (files == null) return;
            await OnMainThread(() =>
            {
                bool anyScript = false;
                foreach (JToken f in files)
                {
                    string oldPath = LspWorkspace.UriToPath(f?["oldUri"]?.ToString());
                    string newPath = LspWorkspace.UriToPath(f?["newUri"]?.ToString());
                    if (string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newPath)) continue;
                    // Script or folder is decided from the new path, so renaming "a.us" to "a.txt"
                    // is handled as a folder rename.
                    bool applied = workspace.ApplyRename(oldPath, newPath, !IsScriptFile(newPath));
                    Debug.Log($"[LSP]   rename '{oldPath}' → '{newPath}' ({(IsScriptFile(newPath) ? "file" : "folder")}) → {(applied ? "synced" : "skipped")}");
                    anyScript |= applied;
                }
                if (anyScript) ScheduleAllOpenForCompile();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Tells the client which bundle folders belong to the opened workspace; an empty list is
        /// still sent, and nothing is sent without a client link or workspace.
        /// </summary>
        private async Task SendBundleFoldersAsync()
        {
            LspTransport t = transport;
            if (t == null || workspace == null) return;
            var arr = new JArray();
            // Copied into a JArray on the calling thread, right after the commit that replaced the
            // workspace contents.
            foreach (string f in workspace.BundleFolderPaths) arr.Add(f);
            var note = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "$/uniscript/bundleFolders",
                ["params"] = new JObject { ["folders"] = arr }
            };
            try { await t.WriteMessageAsync(note, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception e) { Debug.LogWarning("[LSP] send bundleFolders failed: " + e.Message); }
        }

        /// <summary>
        /// Must run on the main thread because it writes nextCompileAt, which Update reads.
        /// </summary>
        private void ScheduleAllOpenForCompile()
        {
            // All open documents get the same deadline, so they fall due in the same Update and
            // start a single compile.
            float t = Time.realtimeSinceStartup + DebounceSeconds;
            foreach (var kv in documents.All) nextCompileAt[kv.Key] = t;
        }

        /// <summary>
        /// Compiles the whole project, adds analyzer, library-validator and bundle warnings to the
        /// per-URI error lists, then sends one diagnostics notification per URI to the client
        /// captured at the start.
        /// </summary>
        private async Task RunDiagnosticsAsync()
        {
            // The link is captured once; if the client changes during the compile, these results
            // still go to the link captured here.
            LspTransport t = transport;
            try
            {
                if (t == null) return;
                if (workspace?.ProjectPath == null) return;

                LspCompiler.CompileResult result;
                // ConfigureAwait(true) resumes on the context Update started from, so the analyzer
                // and validator steps run on the main thread next to the other users of the
                // document buffers.
                try { result = await compiler.CompileAsync(this, storePath, 30000).ConfigureAwait(true); }
                catch (Exception e) { Debug.LogWarning("[LSP] diagnostics compile failed: " + e.Message); return; }

                try
                {
                    LspAnalyzerPipeline.EnrichWithAnalyzers(result, workspace, documents);
                }
                catch (Exception e) { Debug.LogWarning("[LSP] analyzer pipeline failed: " + e.Message); }

                // URIs to clear are every open document plus every URI that had errors last time,
                // so a file whose errors are gone can get an empty list.
                var currentUris = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in documents.All) currentUris.Add(kv.Key);
                var urisToClear = new HashSet<string>(currentUris, StringComparer.OrdinalIgnoreCase);
                foreach (string u in publishedDiagnosticUris) urisToClear.Add(u);

                // Library validator issues are merged in before the notifications are built,
                // so they land in the same per-URI grouping and ride the same publish path.
                try
                {
                    // Each issue is added as an error entry under its normalized URI, creating the
                    // list on first use so issues for files without compiler errors are published
                    // too.
                    foreach (LspLibraryValidator.Issue issue in LspLibraryValidator.Validate(workspace, documents))
                    {
                        // The issue URI is normalized first so it lands under the same key the
                        // compile results use for that file.
                        string isUri = LspWorkspace.NormalizeUri(issue.Uri);
                        if (!result.ErrorsByUri.TryGetValue(isUri, out List<Mivalix.Assemblies.StackInfo> isList))
                        {
                            isList = new List<Mivalix.Assemblies.StackInfo>();
                            result.ErrorsByUri[isUri] = isList;
                        }
                        isList.Add(new Mivalix.Assemblies.StackInfo(
                            null, issue.Message, issue.Line, issue.Character,
                            issue.Start, issue.End, null, false));
                    }
                }
                catch (Exception e) { Debug.LogWarning("[LSP] library validator failed: " + e.Message); }

                // Framework bundles whose content was not extracted: one warning is attached
                // to the first project script (by URI) so the missing bundles are visible.
                if (workspace != null && workspace.MissingFrameworkBundles.Count > 0)
                {
                    // The warning lists all missing bundles in one message, separated by "; ".
                    string libWarning = "[LSP-WARN] Framework bundle content not extracted: "
                        + string.Join("; ", workspace.MissingFrameworkBundles)
                        + ". Reopen the project in Universe Studio so the .uap is re-downloaded "
                        + "and extracted.";
                    LspWorkspace.ScriptEntry host = null;
                    foreach (LspWorkspace.ScriptEntry e in workspace.AllEntries)
                    {
                        if (e == null || e.IsFramework) continue;
                        // A null entry or a framework entry is never picked as host, so with only
                        // framework scripts no warning is added.
                        if (host == null ||
                            string.Compare(e.Uri, host.Uri, StringComparison.OrdinalIgnoreCase) < 0)
                            host = e;
                    }
                    if (host != null)
                    {
                        string hostUri = host.Uri;
                        if (!result.ErrorsByUri.TryGetValue(hostUri,
                            out List<Mivalix.Assemblies.StackInfo> hostList))
                        {
                            hostList = new List<Mivalix.Assemblies.StackInfo>();
                            result.ErrorsByUri[hostUri] = hostList;
                        }
                        // The warning is placed at the start of the host file, with position
                        // values laid out as in the validator entries above.
                        hostList.Add(new Mivalix.Assemblies.StackInfo(
                            null, libWarning,
                            0, 0, 0, 1,
                            null, false));
                    }
                }

                // Built before publishedDiagnosticUris is replaced, so URIs from the previous run
                // are still among those to clear.
                var notifications = new List<JObject>(
                    LspDiagnosticsProvider.BuildNotifications(result, documents, urisToClear));

                // Only URIs with at least one entry are remembered; a URI that was just cleared
                // drops out and is not cleared again next run.
                publishedDiagnosticUris.Clear();
                foreach (var kv in result.ErrorsByUri)
                    if (kv.Value != null && kv.Value.Count > 0) publishedDiagnosticUris.Add(kv.Key);

                // A failed write is logged and the loop moves on to the next URI.
                foreach (JObject notif in notifications)
                    try { await t.WriteMessageAsync(notif, cts.Token).ConfigureAwait(false); }
                    catch (Exception e) { Debug.LogWarning("[LSP] write diagnostics failed: " + e.Message); }
            }
            finally
            {
                // Reset on every exit path, including the early returns for no client or no
                // project; the URIs Update removed for this run are not requeued.
                compileInFlight = false;
            }
        }

        // Resolves a project id to its local folder one level below projectsRoot; a path that
        // already exists passes through. Returns null when nothing matches.
        private string ResolveProjectPath(string projectIdOrPath)
        {
            // Tries the value as an existing path first, then as a folder name inside each
            // immediate subfolder of projectsRoot.
            if (string.IsNullOrEmpty(projectIdOrPath)) return null;
            if (Directory.Exists(projectIdOrPath)) return projectIdOrPath; // path already
            if (string.IsNullOrEmpty(projectsRoot) || !Directory.Exists(projectsRoot)) return null;
            // Example: for id "abc", ".../projects/teamA/abc" is returned if it exists; with
            // several matches the first in the order Directory.GetDirectories returns wins.
            foreach (string dir in Directory.GetDirectories(projectsRoot))
            {
                string candidate = Path.Combine(dir, projectIdOrPath);
                if (Directory.Exists(candidate)) return candidate;
            }
            // HandleInitialize then keeps the raw project value for a client-supplied project, but
            // leaves projectPath null for the configured fallback.
            return null;
        }
    }
}
