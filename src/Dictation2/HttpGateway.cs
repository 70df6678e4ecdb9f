/*
 * Accepts TCP connections on one or more listeners, performs the HTTP upgrade by hand, and then
 * runs a Connection per socket. Start must bind the listeners before RunAsync begins one accept
 * loop for each. Each accepted client is served on the thread pool: it is checked by Authorize,
 * answered with a handshake, and handed to Connection, which serializes sends and takes the shared
 * SessionPool slot for each request. The shared state is the clients set under its own lock, the
 * dictating counter changed with Interlocked, and the disposed flag that stops accepting and
 * silences shutdown errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Strings;
using Whisper;

namespace Dictation2
{
    // The speech server's listener. It answers the WebSocket sessions DictationSession opens:
    // the upgrade is authenticated once, the server greets, then serves any number of requests
    // on the connection (the settings message, audio frames, the end marker), each holding the
    // one engine slot; the engine's text goes back as results, then the final marker and the end
    // message.
    internal sealed class HttpGateway : IDisposable
    {
        /// <summary>
        /// ReadHeadersAsync gives up, and the client gets 400, when the head reaches this many
        /// bytes before the blank line.
        /// </summary>
        private const int MaxHeaderBytes = 16384;
        /// <summary>
        /// Applies to a whole message assembled from frames, not to one frame.
        /// </summary>
        private const int MaxMessageBytes = 1048576;
        /// <summary>
        /// Every request's audio is resampled from the rate it declares to this rate before it
        /// reaches the engine.
        /// </summary>
        private const int EngineSampleRate = 16000;
        /// <summary>
        /// Fixed value from the WebSocket standard. It is appended to Sec-WebSocket-Key before
        /// hashing to build Sec-WebSocket-Accept.
        /// </summary>
        private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly ServerConfig config;
        private readonly TokenRegistry registry;
        private readonly KeyStore keyStore;
        private readonly SpeechEngineHost engine;
        private readonly FileLogger logger;
        /// <summary>
        /// Used only by IsLicensed, where a null result or any exception counts as unlicensed.
        /// </summary>
        private readonly Func<string, LicenseToken> tokenParser;
        /// <summary>
        /// One pool for all connections, so requests from different clients queue for the same
        /// engine slot.
        /// </summary>
        private readonly SessionPool pool = new SessionPool();
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        /// <summary>
        /// Tracked so Dispose can close open connections. ServeAsync adds and removes entries under
        /// a lock on the set itself.
        /// </summary>
        private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        /// <summary>
        /// Number of connections currently holding a lease. It is raised in BeginAsync after the
        /// lease is granted and lowered in Release.
        /// </summary>
        private int dictating;
        /// <summary>
        /// Volatile, so accept loops and error handlers on other threads see Dispose at once.
        /// </summary>
        private volatile bool disposed;

        public HttpGateway(ServerConfig config, TokenRegistry registry, KeyStore keyStore, SpeechEngineHost engine, FileLogger logger, Func<string, LicenseToken> tokenParser)
        {
            this.config = config;
            this.registry = registry;
            this.keyStore = keyStore;
            this.engine = engine;
            this.logger = logger;
            // LAN clients without a server token show their own licence token, which must verify.
            this.tokenParser = tokenParser ?? (token => LicenseParser.ParseLicense(token, null));
            Prefix = Uri.UriSchemeHttp + Uri.SchemeDelimiter + config.Host + ":" + config.Port.ToString(CultureInfo.InvariantCulture) + "/";
        }

        public string Prefix { get; }
        public bool Dictating { get { return Volatile.Read(ref dictating) > 0; } }

        // Binds the configured host and port, and loopback too when asked; throws when either
        // can't be bound.
        public void Start()
        {
            IPAddress address = ResolveAddress(config.Host);
            Listen(address);
            // Loopback is added only when the bound address is neither loopback itself nor
            // IPAddress.Any, which already covers it.
            if (config.IncludeLoopbackPrefix && !IPAddress.IsLoopback(address) && !address.Equals(IPAddress.Any))
            {
                Listen(IPAddress.Loopback);
            }

            logger.LogInfo("Listening on " + Prefix + "; active API keys: " + keyStore.CountActiveKeys().ToString(CultureInfo.InvariantCulture));
            if (config.HasWeakLegacyToken)
            {
                logger.LogNotice("The shared token is shorter than " + ServerConfig.MinLegacyTokenLength + " characters.");
            }
        }

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            // Stopping the listeners makes any pending accept fail, so each loop leaves through
            // its filtered catch.
            using (cancellationToken.Register(StopListening))
            {
                List<Task> loops = new List<Task>();
                foreach (TcpListener listener in listeners)
                {
                    loops.Add(AcceptAsync(listener, cancellationToken));
                }

                await Task.WhenAll(loops).ConfigureAwait(false);
            }

            // After the loops end, cancellation surfaces as OperationCanceledException. If the
            // loops stopped because of Dispose alone, the method returns normally.
            cancellationToken.ThrowIfCancellationRequested();
        }

        private void Listen(IPAddress address)
        {
            TcpListener listener = new TcpListener(address, config.Port);
            listener.Start();
            // The list is not locked, so all listening must be set up by Start before RunAsync
            // reads it.
            listeners.Add(listener);
        }

        private static IPAddress ResolveAddress(string host)
        {
            IPAddress address;
            // "+" and "*" bind every IPv4 interface.
            if (host == "+" || host == "*")
            {
                return IPAddress.Any;
            }

            if (IPAddress.TryParse(host, out address))
            {
                return address;
            }

            // A host name prefers its first IPv4 address; otherwise, for example on an IPv6-only
            // name, the first address returned is used.
            IPAddress[] found = Dns.GetHostAddresses(host);
            foreach (IPAddress candidate in found)
            {
                if (candidate.AddressFamily == AddressFamily.InterNetwork)
                {
                    return candidate;
                }
            }

            return found[0];
        }

        private async Task AcceptAsync(TcpListener listener, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && !disposed)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested || disposed)
                {
                    return;
                }

                lock (clients)
                {
                    clients.Add(client);
                }

                // Not awaited, so the next accept starts at once. ServeAsync catches every
                // exception itself.
                _ = Task.Run(() => ServeAsync(client, cancellationToken));
            }
        }

        private async Task ServeAsync(TcpClient client, CancellationToken cancellationToken)
        {
            // Read before the try, so the endpoint is still available for logging in the catch.
            IPEndPoint remote = (IPEndPoint)client.Client.RemoteEndPoint;
            try
            {
                NetworkStream stream = client.GetStream();
                Dictionary<string, string> headers = await ReadHeadersAsync(stream, cancellationToken).ConfigureAwait(false);
                LookupResult caller = null;
                // A head that is too long, not a GET, or closed early is refused with 400 before
                // any authorization.
                int status = headers == null ? 400 : Authorize(headers, remote.Address, out caller);
                if (status != 101)
                {
                    logger.LogNotice("Refused " + remote + ": " + status);
                    // The reason phrase is the enum member name: 401 becomes "Unauthorized" and
                    // 400 becomes "BadRequest".
                    await WriteAsync(stream, "HTTP/1.1 " + status + " " + ((HttpStatusCode)status) + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n").ConfigureAwait(false);
                    return;
                }

                string accept;
                using (SHA1 sha = SHA1.Create())
                {
                    // Authorize has already returned 400 when this header is absent, so the
                    // indexer cannot miss here.
                    accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(headers["Sec-WebSocket-Key"] + WebSocketGuid)));
                }

                await WriteAsync(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n").ConfigureAwait(false);
                logger.LogInfo("Connected " + remote + " as " + caller.Principal);
                // Wraps the same stream as the server side, with no subprotocol and keep-alive
                // pings every 15 seconds.
                using (WebSocket socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(15)))
                {
                    await new Connection(this, socket).RunAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Errors caused by cancellation or Dispose closing the socket are expected and are
                // not logged.
                if (!cancellationToken.IsCancellationRequested && !disposed)
                {
                    logger.LogNotice("Connection " + remote + " ended: " + ex.Message);
                }
            }
            finally
            {
                lock (clients)
                {
                    clients.Remove(client);
                }

                // Runs whatever the outcome, so refused, failed and finished clients are all
                // closed and untracked.
                client.Close();
            }
        }

        // 101 when the upgrade may go ahead, else the HTTP status to refuse it with.
        private int Authorize(Dictionary<string, string> headers, IPAddress remote, out LookupResult caller)
        {
            caller = null;
            // Checked first, so a request without this header gets 400 even from an unauthorized
            // address.
            if (!headers.ContainsKey("Sec-WebSocket-Key"))
            {
                return 400;
            }

            // Remote addresses are refused with 403 unless LAN clients are allowed. Loopback
            // always passes this step.
            if (!IPAddress.IsLoopback(remote) && !config.AllowLanClients)
            {
                return 403;
            }

            string authorization = Header(headers, StringTable.aTg());
            if (authorization.StartsWith(StringTable.aUq(), StringComparison.Ordinal))
            {
                // The text after the prefix, trimmed, is looked up first in the registry and then
                // among the key store's active keys; a miss in both leaves caller null.
                string secret = authorization.Substring(StringTable.aUq().Length).Trim();
                caller = registry.Find(secret) ?? keyStore.FindActiveKey(secret);
            }
            else if (config.AllowLanClients && Header(headers, StringTable.aTI()) == StringTable.Gi() && IsLicensed(Header(headers, StringTable.asQ())))
            {
                caller = new LookupResult("licence@" + remote, null, false);
            }

            return caller == null ? 401 : 101;
        }

        private bool IsLicensed(string token)
        {
            // A missing header arrives as an empty string and is refused without calling the
            // parser.
            if (token.Length == 0)
            {
                return false;
            }

            try
            {
                return tokenParser(token) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Header(Dictionary<string, string> headers, string name)
        {
            string value;
            // A missing header yields an empty string, so callers compare and call methods without
            // null checks.
            return headers.TryGetValue(name, out value) ? value : string.Empty;
        }

        // The request's header fields, or null when it is not a GET request or its head is too
        // long.
        private static async Task<Dictionary<string, string>> ReadHeadersAsync(Stream stream, CancellationToken cancellationToken)
        {
            MemoryStream head = new MemoryStream();
            byte[] one = new byte[1];
            int matched = 0;
            // Reads one byte at a time so nothing after the blank line is consumed; those bytes
            // belong to the WebSocket frames that follow.
            while (matched < 4)
            {
                if (head.Length >= MaxHeaderBytes || await stream.ReadAsync(one, 0, 1, cancellationToken).ConfigureAwait(false) == 0)
                {
                    return null;
                }

                head.WriteByte(one[0]);
                // matched counts progress through CR LF CR LF: even positions expect CR and odd
                // ones LF, and a mismatch restarts at 1 if the byte is CR, otherwise at 0. For
                // example, CR LF CR CR LF CR LF goes 1, 2, 3, 1, 2, 3, 4.
                matched = one[0] == (matched % 2 == 0 ? '\r' : '\n') ? matched + 1 : (one[0] == '\r' ? 1 : 0);
            }

            // The trailing blank line splits into empty entries, which RemoveEmptyEntries drops.
            // ASCII decoding turns any non-ASCII byte into '?'.
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || !lines[0].StartsWith("GET ", StringComparison.Ordinal))
            {
                return null;
            }

            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 1; index < lines.Length; index++)
            {
                int colon = lines[index].IndexOf(':');
                if (colon > 0)
                {
                    // Names compare without case. A repeated field keeps its last value, and a
                    // line with no colon, or a colon first, is skipped.
                    headers[lines[index].Substring(0, colon).Trim()] = lines[index].Substring(colon + 1).Trim();
                }
            }

            return headers;
        }

        private static Task WriteAsync(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            // The write takes no cancellation token; closing the client is what interrupts it.
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        private static string Message(string type)
        {
            // A JSON object with one member, stored under StringTable.Yl().
            Dictionary<string, object> message = new Dictionary<string, object>();
            message[StringTable.Yl()] = type;
            return JsonUtil.Serialize(message);
        }

        private static string Failure(string code, string text)
        {
            Dictionary<string, object> error = new Dictionary<string, object>();
            // The code member is left out entirely when code is null, as for the generic failure
            // sent from RunAsync.
            if (code != null)
            {
                error[StringTable.aqE()] = code;
            }

            error[StringTable.fx()] = text;
            Dictionary<string, object> message = new Dictionary<string, object>();
            message[StringTable.Yl()] = StringTable.apD();
            message[StringTable.apD()] = error;
            return JsonUtil.Serialize(message);
        }

        private void StopListening()
        {
            foreach (TcpListener listener in listeners)
            {
                // Each listener is stopped even if another one throws. This can run twice, once
                // from cancellation and once from Dispose.
                try
                {
                    listener.Stop();
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // Set before anything is closed, so the loops and ServeAsync treat the resulting
            // errors as shutdown.
            disposed = true;
            StopListening();
            TcpClient[] open;
            lock (clients)
            {
                // Copied under the lock because ServeAsync removes entries while closing. Each
                // closed client then fails its pending read and cleans up in its own finally.
                open = new TcpClient[clients.Count];
                clients.CopyTo(open);
            }

            foreach (TcpClient client in open)
            {
                client.Close();
            }
        }

        // One client connection: at most one request at a time, each run as an engine session
        // under the connection's id.
        private sealed class Connection
        {
            private readonly HttpGateway owner;
            private readonly WebSocket socket;
            /// <summary>
            /// One id per connection, reused for the pool and for every engine session started on
            /// it.
            /// </summary>
            private readonly string sessionId = Guid.NewGuid().ToString("N");
            /// <summary>
            /// Serializes sends, because engine results arrive on another thread while the receive
            /// loop also replies, and a WebSocket allows one send at a time.
            /// </summary>
            private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
            private readonly object resultLock = new object();
            /// <summary>
            /// Starts completed, so the first result's send begins at once.
            /// </summary>
            private Task results = Task.FromResult(true);
            /// <summary>
            /// Non-null exactly while a request holds the engine slot.
            /// </summary>
            private SessionPool.SessionLease lease;
            private AudioResampler resampler;

            public Connection(HttpGateway owner, WebSocket socket)
            {
                this.owner = owner;
                this.socket = socket;
            }

            public async Task RunAsync(CancellationToken cancellationToken)
            {
                SpeechEngineHost engine = owner.engine;
                // An unloaded engine is reported as a failure with code StringTable.asF(), then
                // the output closes with status 1013, before any greeting.
                if (!engine.Loaded)
                {
                    // Told as the first frame, this makes the client retry later.
                    await SendAsync(Failure(StringTable.asF(), engine.LoadError ?? "The speech engine is still loading."), cancellationToken).ConfigureAwait(false);
                    await socket.CloseOutputAsync((WebSocketCloseStatus)1013, string.Empty, cancellationToken).ConfigureAwait(false);
                    return;
                }

                Dictionary<string, object> greeting = new Dictionary<string, object>();
                Dictionary<string, object> options = new Dictionary<string, object>();
                options[StringTable.asH()] = true;
                greeting[StringTable.Yl()] = StringTable.ase();
                greeting[StringTable.Ym()] = options;
                await SendAsync(JsonUtil.Serialize(greeting), cancellationToken).ConfigureAwait(false);
                try
                {
                    string message;
                    // Messages are handled one after another, so a new request cannot begin until
                    // the previous handler returns.
                    while ((message = await ReceiveAsync(cancellationToken).ConfigureAwait(false)) != null)
                    {
                        if (message == StringTable.KeepAliveMessage())
                        {
                            await SendAsync(Message(StringTable.ash()), cancellationToken).ConfigureAwait(false);
                        }
                        else if (message == StringTable.aUw())
                        {
                            await FinishAsync(cancellationToken).ConfigureAwait(false);
                        }
                        else if (message.Length >= StringTable.aUk().Length + StringTable.aUL().Length && message.StartsWith(StringTable.aUk(), StringComparison.Ordinal) && message.EndsWith(StringTable.aUL(), StringComparison.Ordinal))
                        {
                            Write(Convert.FromBase64String(message.Substring(StringTable.aUk().Length, message.Length - StringTable.aUk().Length - StringTable.aUL().Length)));
                        }
                        else
                        {
                            // Anything else is parsed as JSON, and BeginAsync throws unless it is
                            // a settings request.
                            await BeginAsync(JsonUtil.Deserialize(message), cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) && socket.State == WebSocketState.Open)
                {
                    await SendAsync(Failure(null, ex.Message), cancellationToken).ConfigureAwait(false);
                    await socket.CloseOutputAsync(WebSocketCloseStatus.InternalServerError, string.Empty, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // Runs on every exit, so a client that drops mid-request still frees the slot
                    // and its engine session.
                    Release();
                    engine.CloseSession(sessionId);
                }
            }

            private async Task BeginAsync(Dictionary<string, object> request, CancellationToken cancellationToken)
            {
                if (request == null || JsonUtil.GetString(request, StringTable.Yl()) != SettingsPayload.RequestType)
                {
                    throw new InvalidDataException("Unknown message.");
                }

                // A second settings message while a request runs is an error that ends the
                // connection.
                if (lease != null)
                {
                    throw new InvalidOperationException("A request is already running on this connection.");
                }

                int rate;
                string language = JsonUtil.GetString(request, SettingsPayload.LanguageField);
                // The rate must lie between 8000 and 192000 inclusive, and the language must have
                // non-blank text.
                if (!JsonUtil.TryGetInt(request, SettingsPayload.SampleRateField, out rate) || rate < 8000 || rate > 192000 || string.IsNullOrWhiteSpace(language))
                {
                    throw new InvalidDataException("The request needs a sample rate and a language.");
                }

                bool isFile;
                JsonUtil.TryGetBool(request, SettingsPayload.FileField, out isFile);
                int queued;
                // queued is the number waiting ahead. When it is above zero, the client gets
                // StringTable.atn() before the wait and StringTable.atU() once the slot is held.
                Task<SessionPool.SessionLease> turn = owner.pool.Acquire(sessionId, cancellationToken, out queued);
                if (queued > 0)
                {
                    await SendAsync(Message(StringTable.atn()), cancellationToken).ConfigureAwait(false);
                }

                lease = await turn.ConfigureAwait(false);
                // Order matters: the slot is held before the counter rises and the engine session
                // starts, so OnText cannot fire without a lease.
                Interlocked.Increment(ref owner.dictating);
                // A new resampler per request, so state from an earlier request's rate does not
                // carry over.
                resampler = new AudioResampler(rate, EngineSampleRate);
                owner.engine.StartSession(sessionId, OnText, language, isFile);
                if (queued > 0)
                {
                    await SendAsync(Message(StringTable.atU()), cancellationToken).ConfigureAwait(false);
                }

                // The acknowledgement echoes the request, so it carries the rate and language the
                // client checks.
                request[StringTable.Yl()] = StringTable.YP();
                await SendAsync(JsonUtil.Serialize(request), cancellationToken).ConfigureAwait(false);
            }

            private void Write(byte[] audio)
            {
                if (lease == null)
                {
                    throw new InvalidOperationException("Audio arrived before a request.");
                }

                byte[] pcm = resampler.Resample(audio);
                // The resampled audio is cut into pieces of at most
                // SpeechEngineHost.MaxChunkBytes. For example, 2.5 times that size becomes two
                // full pieces and one half piece.
                for (int offset = 0; offset < pcm.Length; offset += SpeechEngineHost.MaxChunkBytes)
                {
                    int count = Math.Min(SpeechEngineHost.MaxChunkBytes, pcm.Length - offset);
                    byte[] piece = new byte[count];
                    Buffer.BlockCopy(pcm, offset, piece, 0, count);
                    owner.engine.WriteSessionAudio(sessionId, piece);
                }
            }

            private async Task FinishAsync(CancellationToken cancellationToken)
            {
                if (lease == null)
                {
                    throw new InvalidOperationException("The end marker arrived before a request.");
                }

                try
                {
                    // Release sits in finally, so the slot is freed even if EndSession throws.
                    owner.engine.EndSession(sessionId);
                }
                finally
                {
                    Release();
                }

                Task pending;
                lock (resultLock)
                {
                    pending = results;
                }

                // Awaits the result chain as it stands after EndSession returns. Results queued by
                // then are sent before the two closing messages.
                await pending.ConfigureAwait(false);
                await SendAsync(Message(StringTable.atH()), cancellationToken).ConfigureAwait(false);
                await SendAsync(Message(StringTable.ati()), cancellationToken).ConfigureAwait(false);
            }

            // Called on the engine's reader thread; results are sent in the order they came.
            private void OnText(string text)
            {
                Dictionary<string, object> result = new Dictionary<string, object>();
                result[StringTable.Yl()] = StringTable.atQ();
                result[StringTable.atq()] = text;
                string json = JsonUtil.Serialize(result);
                lock (resultLock)
                {
                    // Each send waits for the previous one. The last ContinueWith turns a failed
                    // send into a returned exception, so the chain never faults and later results
                    // still go. Sends use CancellationToken.None.
                    results = results.ContinueWith(previous => SendAsync(json, CancellationToken.None), TaskScheduler.Default).Unwrap().ContinueWith(sent => sent.Exception, TaskScheduler.Default);
                }
            }

            private void Release()
            {
                SessionPool.SessionLease held = lease;
                // Cleared before disposing, so the second call from RunAsync's finally after
                // FinishAsync does nothing and the counter drops only once.
                lease = null;
                if (held != null)
                {
                    held.Dispose();
                    Interlocked.Decrement(ref owner.dictating);
                }
            }

            private async Task SendAsync(string text, CancellationToken cancellationToken)
            {
                await sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // Each message goes out as a single complete UTF-8 text frame.
                    await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    sendLock.Release();
                }
            }

            // The next text message, or null once the client closes. A connection silent for the
            // idle timeout is dropped.
            private async Task<string> ReceiveAsync(CancellationToken cancellationToken)
            {
                byte[] buffer = new byte[16384];
                using (MemoryStream message = new MemoryStream())
                using (CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // A new linked source per call, so the idle timer restarts with every message.
                    // Its expiry throws OperationCanceledException, which RunAsync's filter lets
                    // through to ServeAsync.
                    idle.CancelAfter(TimeSpan.FromSeconds(owner.config.IdleTimeoutSeconds));
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), idle.Token).ConfigureAwait(false);
                        if (received.MessageType == WebSocketMessageType.Close)
                        {
                            // A close frame from the client is answered with a normal closure
                            // before the loop ends.
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancellationToken).ConfigureAwait(false);
                            return null;
                        }

                        message.Write(buffer, 0, received.Count);
                        // Checked after each fragment, so reading stops as soon as the total
                        // passes the limit. The resulting InvalidDataException reaches the client
                        // as a failure message.
                        if (message.Length > MaxMessageBytes)
                        {
                            throw new InvalidDataException("A message is over 1 MiB.");
                        }
                    }
                    while (!received.EndOfMessage);
                    return Encoding.UTF8.GetString(message.ToArray());
                }
            }
        }
    }
}
