/*
 * Runs one-request, one-reply JSON exchanges over a local named pipe, as both server and client.
 * The constructor starts a background loop that keeps opening a single-instance pipe that only the
 * current user can reach. Each connection carries one line of JSON, parsed into a string
 * dictionary and passed to the handler; the handler's result goes back as one line. ReadLineAsync
 * frames messages on both sides. Dispose and the loop share activeServerPipe under syncRoot, so
 * shutdown can break a pending wait. ClientRequestAsync connects to the pipe, and for one kind of
 * request it launches the current executable first if nobody answers.
 */
namespace App.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;
    using System.Windows.Forms;

    internal sealed class PipeChannel : System.IDisposable
    {
        /// <summary>
        /// Gets the parsed request and a token that fires on shutdown, after the five-minute limit,
        /// or when the client sends more data or hangs up. Its result becomes the reply.
        /// </summary>
        private readonly System.Func<System.Collections.Generic.Dictionary<string, string>, System.Threading.CancellationToken, System.Threading.Tasks.Task<object>> handler;
        /// <summary>
        /// Null between loop iterations. It is read and written only under syncRoot, so Dispose
        /// sees either the live pipe or nothing.
        /// </summary>
        private System.IO.Pipes.NamedPipeServerStream activeServerPipe;
        private readonly string pipeName;
        private readonly System.Threading.CancellationTokenSource shutdownSource = new System.Threading.CancellationTokenSource();
        private readonly object syncRoot = new object();

        internal static string PipeName
        {
            get
            {
                // The prefix is followed by the current user's SID, so each Windows account gets
                // its own pipe name.
                return Strings.StringTable.jk() + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
            }
        }

        internal PipeChannel(System.Func<System.Collections.Generic.Dictionary<string, string>, System.Threading.CancellationToken, System.Threading.Tasks.Task<object>> handler, string pipeName = null)
        {
            this.handler = handler;
            this.pipeName = pipeName ?? PipeName;
            // Not awaited: the loop runs in the background until Dispose cancels shutdownSource.
            System.Threading.Tasks.Task.Run(new System.Func<System.Threading.Tasks.Task>(this.ServerLoopAsync));
        }

        internal static async System.Threading.Tasks.Task<string> ReadLineAsync(System.IO.Stream stream, int maxLength, System.Threading.CancellationToken cancellationToken)
        {
            using (System.IO.MemoryStream lineBuffer = new System.IO.MemoryStream())
            {
                byte[] singleByte = new byte[1];
                while (true)
                {
                    // Reads one byte at a time so that no byte past the terminator is consumed.
                    // The server's later one-byte read at the same stream depends on this.
                    int read = await stream.ReadAsync(singleByte, 0, 1, cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        // A stream that ends before a byte 10 arrives never yields a partial line.
                        throw new System.IO.EndOfStreamException();
                    }
                    // The terminator byte is dropped, and any other byte, a preceding carriage
                    // return included, stays in the text.
                    if (singleByte[0] == 10)
                    {
                        return System.Text.Encoding.UTF8.GetString(lineBuffer.ToArray());
                    }
                    // The check runs before the append, so a line may hold exactly maxLength
                    // bytes. With 4096, the 4097th non-terminator byte throws.
                    if (lineBuffer.Length >= maxLength)
                    {
                        throw new System.IO.InvalidDataException(Strings.StringTable.aRx());
                    }
                    lineBuffer.WriteByte(singleByte[0]);
                }
            }
        }

        private async System.Threading.Tasks.Task ServerLoopAsync()
        {
            while (!this.shutdownSource.IsCancellationRequested)
            {
                bool faulted = false;
                try
                {
                    System.IO.Pipes.PipeSecurity pipeSecurity = new System.IO.Pipes.PipeSecurity();
                    // Blocks inherited rules and discards them, so only the two rules below apply.
                    pipeSecurity.SetAccessRuleProtection(true, false);
                    pipeSecurity.AddAccessRule(new System.IO.Pipes.PipeAccessRule((System.Security.Principal.IdentityReference)System.Security.Principal.WindowsIdentity.GetCurrent().User, System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    // Deny wins over allow, so network-logon clients are refused even when they
                    // run as the same user.
                    pipeSecurity.AddAccessRule(new System.IO.Pipes.PipeAccessRule((System.Security.Principal.IdentityReference)new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkSid, (System.Security.Principal.SecurityIdentifier)null), System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
                    // maxNumberOfServerInstances is 1, so only one client is served at a time. In
                    // and out buffers are 64 KiB.
                    using (System.IO.Pipes.NamedPipeServerStream serverPipe = new System.IO.Pipes.NamedPipeServerStream(this.pipeName, System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous, 65536, 65536, pipeSecurity))
                    using (System.Threading.CancellationTokenSource linkedCancel = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(this.shutdownSource.Token))
                    {
                        lock (this.syncRoot)
                        {
                            this.activeServerPipe = serverPipe;
                        }
                        // Waiting for a client has no time limit and ends only on shutdown or when
                        // Dispose closes the pipe.
                        await serverPipe.WaitForConnectionAsync(linkedCancel.Token).ConfigureAwait(false);
                        // From here on, the read, the handler and the write together get five
                        // minutes.
                        linkedCancel.CancelAfter(System.TimeSpan.FromMinutes(5.0));
                        System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        serializer.MaxJsonLength = 65536;
                        string line = await ReadLineAsync(serverPipe, 4096, linkedCancel.Token).ConfigureAwait(false);
                        System.Collections.Generic.Dictionary<string, string> request = serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(line);
                        // Started before the handler runs. The client should send nothing more
                        // after its line, so any completion means extra data or a closed pipe.
                        System.Threading.Tasks.Task<int> readTask = serverPipe.ReadAsync(new byte[1], 0, 1);
                        System.Threading.Tasks.Task<object> handlerTask = this.handler(request, linkedCancel.Token);
                        System.Threading.Tasks.Task completed = await System.Threading.Tasks.Task.WhenAny(handlerTask, readTask).ConfigureAwait(false);
                        if (completed != handlerTask)
                        {
                            // The client has gone or misbehaved, so the handler is cancelled and,
                            // via the check below, no reply is written.
                            linkedCancel.Cancel();
                        }
                        object response;
                        try
                        {
                            response = await handlerTask.ConfigureAwait(false);
                        }
                        catch (System.OperationCanceledException)
                        {
                            // Cancellation and any other handler failure each become a version-1
                            // error object instead of ending the iteration.
                            response = new { version = 1, error = Strings.StringTable.aRY() };
                        }
                        catch (System.Exception)
                        {
                            response = new { version = 1, error = Strings.StringTable.aRy() };
                        }
                        // After a timeout, a client abort or a shutdown, nothing is written and
                        // the pipe is simply disposed.
                        if (!linkedCancel.IsCancellationRequested)
                        {
                            // The text from gR() is appended as the line terminator that the
                            // client's ReadLineAsync waits for.
                            byte[] responseBytes = System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(response) + Strings.StringTable.gR());
                            await serverPipe.WriteAsync(responseBytes, 0, responseBytes.Length, linkedCancel.Token).ConfigureAwait(false);
                            await serverPipe.FlushAsync(linkedCancel.Token).ConfigureAwait(false);
                        }
                    }
                }
                catch (System.Exception)
                {
                    // Any failure in creating, reading, parsing or writing only ends this
                    // connection, and the loop opens a fresh pipe.
                    faulted = true;
                }
                finally
                {
                    lock (this.syncRoot)
                    {
                        this.activeServerPipe = null;
                    }
                }
                // A short pause after a fault keeps a repeating error, such as pipe creation
                // failing, from spinning the CPU.
                if (faulted && !this.shutdownSource.IsCancellationRequested)
                {
                    await System.Threading.Tasks.Task.Delay(100).ConfigureAwait(false);
                }
            }
        }

        internal static async System.Threading.Tasks.Task<object> ClientRequestAsync(System.Collections.Generic.Dictionary<string, string> request, string targetPipe = null)
        {
            using (System.IO.Pipes.NamedPipeClientStream clientPipe = new System.IO.Pipes.NamedPipeClientStream(Strings.StringTable.GetString62(), targetPipe ?? PipeChannel.PipeName, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous))
            using (System.Threading.CancellationTokenSource timeoutCancel = new System.Threading.CancellationTokenSource(System.TimeSpan.FromMinutes(5.0)))
            {
                bool connected = false;
                try
                {
                    // Gives the server three seconds. Only a timeout is handled here; any other
                    // exception propagates.
                    await clientPipe.ConnectAsync(3000, timeoutCancel.Token).ConfigureAwait(false);
                    connected = true;
                }
                catch (System.TimeoutException)
                {
                }
                if (!connected)
                {
                    string verifyValue;
                    // A launch happens only for the default pipe and a request whose YV() entry
                    // equals FF(). Every other unanswered request fails as a timeout.
                    if (targetPipe != null || !request.TryGetValue(Strings.StringTable.YV(), out verifyValue) || verifyValue != Strings.StringTable.FF())
                    {
                        throw new System.TimeoutException(Strings.StringTable.aRZ());
                    }
                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                    // Starts the current executable hidden, with the abZ() argument, and then
                    // allows up to 60 seconds for the connection.
                    startInfo.FileName = System.Windows.Forms.Application.ExecutablePath;
                    startInfo.Arguments = Strings.StringTable.abZ();
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    System.Diagnostics.Process.Start(startInfo);
                    await clientPipe.ConnectAsync(60000, timeoutCancel.Token).ConfigureAwait(false);
                }
                System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                serializer.MaxJsonLength = 65536;
                // The gR() suffix terminates the line. The server reads at most 4096 bytes of it,
                // so larger requests fail there.
                byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(serializer.Serialize((object)request) + Strings.StringTable.gR());
                await clientPipe.WriteAsync(requestBytes, 0, requestBytes.Length, timeoutCancel.Token).ConfigureAwait(false);
                await clientPipe.FlushAsync(timeoutCancel.Token).ConfigureAwait(false);
                // The reply may be up to 65536 bytes, well above the request limit.
                string line = await ReadLineAsync(clientPipe, 65536, timeoutCancel.Token).ConfigureAwait(false);
                // Returns the untyped object graph that JavaScriptSerializer builds, not a string
                // dictionary.
                return serializer.DeserializeObject(line);
            }
        }

        public void Dispose()
        {
            // Cancelling first stops the loop from opening another pipe. Disposing the current
            // pipe then breaks a pending wait or exchange.
            this.shutdownSource.Cancel();
            lock (this.syncRoot)
            {
                if (this.activeServerPipe != null)
                {
                    this.activeServerPipe.Dispose();
                }
            }
        }
    }
}
