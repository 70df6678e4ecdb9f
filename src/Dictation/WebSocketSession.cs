/*
 * Wraps a connected ClientWebSocket in a session. A background loop started by the constructor
 * reads whole messages, treats the first one as a greeting that completes the handshake, and
 * queues later JSON text for ReceiveAsync. Callers await WaitForHandshakeAsync before reading
 * Greeting or SupportsReuse, send through SendTextAsync, and check IsOpen or LastReceived for
 * liveness. The loop, senders and receivers share the failure field, the disposed flag and one
 * cancellation source. Any error ends the loop, records the failure and wakes waiters, and Dispose
 * cancels and aborts the socket only once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using App.Controls;
using Strings;

namespace Dictation {
    internal sealed class WebSocketSession : IDisposable {
        public string Greeting {
            get {
                return this.greeting;
            }
            private set {
                this.greeting = value;
            }
        }

        public bool SupportsReuse {
            get {
                return this.supportsReuse;
            }
            private set {
                this.supportsReuse = value;
            }
        }

        /// <summary>
        /// Turns false once the session is disposed, once the loop has recorded a failure, or
        /// whenever the socket has left the Open state.
        /// </summary>
        public bool IsOpen {
            get {
                return this.disposed == 0 && this.failure == null && this.webSocket.State == WebSocketState.Open;
            }
        }

        /// <summary>
        /// Interlocked keeps the 64-bit read consistent with the loop's writes. The value starts at
        /// construction time and moves with every parsed message, including the ones that are
        /// dropped.
        /// </summary>
        public DateTime LastReceived {
            get {
                return new DateTime(Interlocked.Read(ref this.lastReceivedTicks), DateTimeKind.Utc);
            }
        }

        public WebSocketSession(ClientWebSocket webSocket, string url) {
            this.webSocket = webSocket;
            this.Url = url;
            // The loop starts on the thread pool right away, so the greeting may arrive before
            // anyone awaits it.
            Task.Run(new Func<Task>(this.ReceiveLoopAsync));
        }

        public async Task WaitForHandshakeAsync(CancellationToken cancellationToken) {
            // Cancelling the token cancels the shared handshake task itself, so later waits on
            // this session also see it cancelled.
            CancellationTokenRegistration cancellationTokenRegistration = cancellationToken.Register(new Action(this.CancelHandshake));
            try {
                await this.handshake.Task.ConfigureAwait(false);
            } finally {
                cancellationTokenRegistration.Dispose();
            }
        }

        public async Task SendTextAsync(string message, CancellationToken cancellationToken) {
            // Linking the tokens lets either the caller or Dispose abort a send.
            CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.cancellation.Token);
            try {
                // ClientWebSocket allows only one send at a time, so this one-slot lock serializes
                // senders.
                await this.sendLock.WaitAsync(linkedCts.Token).ConfigureAwait(false);
                try {
                    if (!this.IsOpen) {
                        throw this.failure ?? new IOException(StringTable.asd());
                    }

                    byte[] bytes = Encoding.UTF8.GetBytes(message);
                    ArraySegment<byte> buffer = new ArraySegment<byte>(bytes);
                    await this.webSocket.SendAsync(buffer, WebSocketMessageType.Text, true, linkedCts.Token).ConfigureAwait(false);
                } finally {
                    this.sendLock.Release();
                }
            } finally {
                if (linkedCts != null) {
                    ((IDisposable)linkedCts).Dispose();
                }
            }
        }

        /// <summary>
        /// Each queued message or wake-up releases the signal once. A wake-up with an empty queue
        /// means failure or disposal, and is passed on so every other waiter wakes too; otherwise the
        /// loop waits again.
        /// </summary>
        public async Task<string> ReceiveAsync(CancellationToken cancellationToken) {
            for (;;) {
                await this.messageSignal.WaitAsync(cancellationToken).ConfigureAwait(false);
                string text;
                if (this.messages.TryDequeue(out text)) {
                    return text;
                }
                if (this.failure != null || this.disposed != 0) this.messageSignal.Release();
                if (this.failure != null) {
                    throw this.failure;
                }

                if (this.disposed != 0) {
                    break;
                }
            }
            // Reached only after disposal when no failure was recorded.
            throw new OperationCanceledException();
        }

        private async Task ReceiveLoopAsync() {
            try {
                // Each read fills at most 16 KB, and fragments are appended to a per-message
                // stream until EndOfMessage; for example, a 20000-byte message arrives as 16384
                // and then 3616 bytes.
                byte[] receiveBuffer = new byte[16384];
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 1048576;
                while (!this.cancellation.IsCancellationRequested) {
                    MemoryStream memoryStream = new MemoryStream();
                    try {
                        WebSocketReceiveResult result;
                        do {
                            ArraySegment<byte> buffer = new ArraySegment<byte>(receiveBuffer);
                            result = await this.webSocket.ReceiveAsync(buffer, this.cancellation.Token).ConfigureAwait(false);
                            if (result.MessageType == WebSocketMessageType.Close) {
                                // When no close status is given, 1006 is used, the standard code
                                // for abnormal closure.
                                int closeCode = (result.CloseStatus != null) ? ((int)result.CloseStatus.Value) : 1006;
                                string text = ErrorMessages.GetErrorMessage(closeCode);
                                // Codes 1013, 4013 and 1011 raise ServiceUnavailableException and
                                // any other code raises IOException; both leave the loop through
                                // the outer catch.
                                if (closeCode != 1013 && closeCode != 4013 && closeCode != 1011) {
                                    throw new IOException(text);
                                }
                                throw new ServiceUnavailableException(text);
                            } else
                            {
                                memoryStream.Write(receiveBuffer, 0, result.Count);
                                if (memoryStream.Length > 1048576L) {
                                    throw new IOException(StringTable.asE());
                                }
                            }
                        } while (!result.EndOfMessage);

                        string json = Encoding.UTF8.GetString(memoryStream.ToArray());
                        Dictionary<string, object> fields = serializer.DeserializeObject(json) as Dictionary<string, object>;
                        object value;
                        // JSON that is not an object, or a missing field, leaves messageType null;
                        // such a message fails the greeting check, and after the greeting it is
                        // queued.
                        string messageType = ((fields != null && fields.TryGetValue(StringTable.Yl(), out value)) ? value : null) as string;
                        Interlocked.Exchange(ref this.lastReceivedTicks, DateTime.UtcNow.Ticks);
                        // A null Greeting means the handshake is still pending, so this message
                        // must be of the greeting type.
                        if (this.Greeting == null) {
                            if (!(messageType == StringTable.ase())) {
                                // A non-greeting first message ends the session: two specific
                                // codes in its error object raise ServiceUnavailableException, and
                                // anything else raises a generic IOException.
                                Dictionary<string, object> error = ((fields != null && fields.TryGetValue(StringTable.apD(), out value)) ? value : null) as Dictionary<string, object>;
                                object code;
                                if (error != null && error.TryGetValue(StringTable.aqE(), out code)) {
                                    if (code as string == StringTable.asF() || code as string == StringTable.asf()) {
                                        throw new ServiceUnavailableException(StringTable.asG());
                                    }
                                }
                                throw new IOException(StringTable.asg());
                            }

                            object reuseOption;
                            Dictionary<string, object> options = ((fields != null && fields.TryGetValue(StringTable.Ym(), out value)) ? value : null) as Dictionary<string, object>;
                            // Reuse is true only when the options object holds that key with a
                            // boolean true.
                            this.SupportsReuse = (options != null && options.TryGetValue(StringTable.asH(), out reuseOption) && reuseOption is bool && (bool)reuseOption);
                            this.Greeting = json;
                            // Greeting is stored before the handshake completes, so awaiting
                            // callers find it already set.
                            this.handshake.TrySetResult(true);
                        } else if (messageType != StringTable.ash()) {
                            this.messages.Enqueue(json);
                            this.messageSignal.Release();
                        }
                    } finally {
                        if (memoryStream != null) {
                            ((IDisposable)memoryStream).Dispose();
                        }
                    }
                }
            } catch (Exception ex) {
                // The failure is recorded before the handshake fault and the signal, so any waiter
                // that wakes finds it set.
                this.failure = ex;
                this.handshake.TrySetException(ex);
                this.messageSignal.Release();
            }
        }

        public void Dispose() {
            // The exchange makes the body run once, even when calls overlap.
            if (Interlocked.Exchange(ref this.disposed, 1) != 0) {
                return;
            }

            this.cancellation.Cancel();
            this.webSocket.Abort();
            this.webSocket.Dispose();
            // One release wakes a waiting receiver, which passes the wake-up on to the others.
            this.messageSignal.Release();
        }

        private void CancelHandshake() {
            this.handshake.TrySetCanceled();
        }

        private readonly ClientWebSocket webSocket;

        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Starts at zero and counts queued messages plus wake-ups for failure or disposal.
        /// </summary>
        private readonly SemaphoreSlim messageSignal = new SemaphoreSlim(0);

        private readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();

        private Exception failure;

        private int disposed;

        public readonly string Url;

        private string greeting;

        private bool supportsReuse;

        /// <summary>
        /// Continuations run asynchronously, so awaiting callers never run inline on the receive
        /// loop.
        /// </summary>
        private readonly TaskCompletionSource<bool> handshake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        private long lastReceivedTicks = DateTime.UtcNow.Ticks;
    }
}
