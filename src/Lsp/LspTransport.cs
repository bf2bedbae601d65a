using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mivalix.Lsp
{
    /// <summary>
    /// JSON-RPC messages over a byte stream with the LSP base protocol's framing: a
    /// <c>Content-Length: N</c> header (other headers are ignored), a blank line, then N bytes of
    /// UTF-8 JSON. One reader at a time; writers may call from several threads at once, each
    /// message goes out whole.
    /// </summary>
    public sealed class LspTransport : IDisposable
    {
        private readonly Stream input;
        private readonly Stream output;
        private readonly SemaphoreSlim writeGate = new SemaphoreSlim(1, 1);
        private readonly byte[] buffer = new byte[8192];
        private int bufferStart, bufferEnd;

        /// <summary>A TCP connection: reads and writes on the same stream.</summary>
        public LspTransport(Stream stream) : this(stream, stream) { }

        /// <summary>Stdio: reads from input, writes to output.</summary>
        public LspTransport(Stream input, Stream output)
        {
            this.input = input ?? throw new ArgumentNullException(nameof(input));
            this.output = output ?? throw new ArgumentNullException(nameof(output));
        }

        /// <summary>The next message, or null at the end of the stream.</summary>
        public async Task<JObject> ReadMessageAsync(CancellationToken token)
        {
            int contentLength = -1;
            while (true)
            {
                string line = await ReadHeaderLineAsync(token).ConfigureAwait(false);
                if (line == null) return null;
                if (line.Length == 0)
                {
                    if (contentLength >= 0) break;
                    continue;
                }
                int colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), "Content-Length", StringComparison.OrdinalIgnoreCase))
                    contentLength = int.Parse(line.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            byte[] body = new byte[contentLength];
            int read = 0;
            while (read < contentLength)
            {
                if (bufferStart == bufferEnd && !await FillAsync(token).ConfigureAwait(false)) return null;
                int n = Math.Min(contentLength - read, bufferEnd - bufferStart);
                Buffer.BlockCopy(buffer, bufferStart, body, read, n);
                bufferStart += n;
                read += n;
            }

            using (var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(body))) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        public async Task WriteMessageAsync(JObject message, CancellationToken token)
        {
            byte[] body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            byte[] header = Encoding.ASCII.GetBytes("Content-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\n\r\n");
            await writeGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                await output.WriteAsync(header, 0, header.Length, token).ConfigureAwait(false);
                await output.WriteAsync(body, 0, body.Length, token).ConfigureAwait(false);
                await output.FlushAsync(token).ConfigureAwait(false);
            }
            finally { writeGate.Release(); }
        }

        /// <summary>A header line without its line end; null at the end of the stream.</summary>
        private async Task<string> ReadHeaderLineAsync(CancellationToken token)
        {
            var line = new StringBuilder();
            while (true)
            {
                if (bufferStart == bufferEnd && !await FillAsync(token).ConfigureAwait(false)) return null;
                char c = (char)buffer[bufferStart++];
                if (c == '\n')
                {
                    if (line.Length > 0 && line[line.Length - 1] == '\r') line.Length--;
                    return line.ToString();
                }
                line.Append(c);
            }
        }

        private async Task<bool> FillAsync(CancellationToken token)
        {
            bufferStart = 0;
            bufferEnd = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
            return bufferEnd > 0;
        }

        public void Dispose()
        {
            input.Dispose();
            if (!ReferenceEquals(input, output)) output.Dispose();
        }
    }
}
