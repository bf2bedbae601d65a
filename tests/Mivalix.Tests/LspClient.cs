/*
 * Plays the editor's side of a language-server link for tests, over loopback TCP or a pair of
 * streams wrapped in LspTransport. A reader task started by the constructor hands each response to
 * the Request call waiting on its id and appends every other message to a notification list. Mark
 * and WaitFor scan that list under its lock and sleep on it between arrivals. When the link ends,
 * waiting requests fail and sleeping waiters wake.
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
using Mivalix.Lsp;
using Newtonsoft.Json.Linq;

namespace Mivalix.Tests
{
    /// <summary>An editor's side of the link: requests, notifications, and what the server sends.</summary>
    public sealed class LspClient : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly LspTransport transport;
        /// <summary>
        /// Holds the request ids still awaiting a response; the reader removes an entry as it
        /// completes it.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> pending = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        /// <summary>
        /// Guarded by locking on itself, which is also the monitor WaitFor sleeps on. Entries are
        /// only appended, so a count from Mark stays a valid starting index.
        /// </summary>
        private readonly List<JObject> notes = new List<JObject>();
        private readonly Task reader;
        private int nextId;

        public LspClient(int port) : this(null, null, port) { }

        public LspClient(Stream input, Stream output, int port = 0)
        {
            if (input == null)
            {
                tcp = new TcpClient();
                tcp.Connect(IPAddress.Loopback, port);
                transport = new LspTransport(tcp.GetStream());
            }
            else transport = new LspTransport(input, output);
            reader = Task.Run(ReadLoop);
        }

        public bool Closed => reader.IsCompleted;

        private async Task ReadLoop()
        {
            try
            {
                JObject msg;
                while ((msg = await transport.ReadMessageAsync(CancellationToken.None)) != null)
                {
                    // A request is completed only by a message that has an id and no method and
                    // matches a pending id. Server-sent requests, which carry a method, and
                    // responses to unknown ids go to notes.
                    if (msg["method"] == null && msg["id"] != null && pending.TryRemove((int)msg["id"], out var tcs)) tcs.SetResult(msg);
                    else lock (notes) { notes.Add(msg); Monitor.PulseAll(notes); }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                // Failing the pending requests makes a blocked Request throw at once, instead of
                // waiting out its 30 seconds.
                foreach (var tcs in pending.Values) tcs.TrySetException(new IOException("link closed"));
                // Wakes WaitFor so it sees Closed and stops waiting.
                lock (notes) Monitor.PulseAll(notes);
            }
        }

        /// <summary>The response's result; an error response throws.</summary>
        public JToken Request(string method, object @params = null)
        {
            int id = Interlocked.Increment(ref nextId);
            // Continuations run asynchronously, so completing the task from the read loop does not
            // run the waiter's code on the reader's thread.
            var tcs = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The entry is registered before sending, so a response that comes back quickly still
            // finds it.
            pending[id] = tcs;
            Send(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = @params == null ? null : JToken.FromObject(@params) });
            if (!tcs.Task.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException(method);
            JObject response = tcs.Task.Result;
            if (response["error"] is JObject error) throw new InvalidOperationException((string)error["message"]);
            return response["result"];
        }

        public void Notify(string method, object @params = null)
            => Send(new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = @params == null ? new JObject() : JToken.FromObject(@params) });

        private void Send(JObject message) => transport.WriteMessageAsync(message, CancellationToken.None).Wait();

        /// <summary>How many notifications have come so far: a mark for <see cref="WaitFor"/>.</summary>
        public int Mark() { lock (notes) return notes.Count; }

        /// <summary>The params of the first notification of the method, from the mark on, that matches.</summary>
        public JObject WaitFor(string method, Func<JObject, bool> match = null, int from = 0, int timeoutMs = 30000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (notes)
            {
                while (true)
                {
                    var found = notes.Skip(from).FirstOrDefault(n => (string)n["method"] == method && (match == null || match((JObject)n["params"])));
                    if (found != null) return (JObject)found["params"];
                    TimeSpan left = end - DateTime.UtcNow;
                    // This check comes after a final scan, so a notification that arrived just
                    // before the link closed is still returned.
                    if (left <= TimeSpan.Zero || Closed) throw new TimeoutException("no " + method);
                    Monitor.Wait(notes, left);
                }
            }
        }

        public bool WaitClosed(int timeoutMs = 10000) => reader.Wait(timeoutMs);

        public void Dispose()
        {
            transport.Dispose();
            tcp?.Dispose();
        }
    }
}
