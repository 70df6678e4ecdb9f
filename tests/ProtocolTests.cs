using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using App;
using App.Controls;
using App.Licensing;
using Dictation;
using Dictation2;
using DraraNex;
using Strings;
using Xunit;

public class ProtocolTests
{
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task RejectedTokenBlocksRetriesUntilTheTokenChanges()
    {
        string prefix = "http://127.0.0.1:" + FreePort() + "/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(() => { while (true) { var context = listener.GetContext(); context.Response.StatusCode = 401; context.Response.Close(); } });
        string token = "first";
        int calls = 0;
        // .NET Framework's ClientWebSocket reports a refused upgrade as a WebSocketException
        // around the WebException of the HTTP answer.
        Func<string, CancellationToken, Task<WebSocketSession>> connect = async (url, ct) =>
        {
            calls++;
            try { (await WebRequest.Create(prefix).GetResponseAsync()).Close(); }
            catch (WebException refused) { throw new WebSocketException(refused.Message, refused); }
            return null;
        };
        using (var manager = new SessionManager(() => token, connect, false, s => { }))
        {
            var failure = await Assert.ThrowsAsync<ServiceException>(() => manager.AcquireAsync(CancellationToken.None));
            Assert.Equal(ComLevel.Level4, manager.Status.Kind);
            Assert.True(ServiceFailure.IsKnownMessage(failure.Message));
            await Assert.ThrowsAsync<ServiceException>(() => manager.AcquireAsync(CancellationToken.None));
            Assert.Equal(1, calls);
            token = "second";
            await Assert.ThrowsAsync<ServiceException>(() => manager.AcquireAsync(CancellationToken.None));
            Assert.Equal(2, calls);
        }
        listener.Close();
    }

    [Fact]
    public async Task UnavailableServiceIsRetriedTwiceThenBacksOff()
    {
        int calls = 0;
        Func<string, CancellationToken, Task<WebSocketSession>> connect = (url, ct) => { calls++; throw new ServiceUnavailableException("busy"); };
        using (var manager = new SessionManager(() => "token", connect, false, s => { }, retryBackoffBase: TimeSpan.FromMilliseconds(1)))
        {
            await Assert.ThrowsAsync<ServiceException>(() => manager.AcquireAsync(CancellationToken.None));
            Assert.Equal(3, calls);
            Assert.Equal(ComLevel.Busy, manager.Status.Kind);
            await Assert.ThrowsAsync<ServiceException>(() => manager.AcquireAsync(CancellationToken.None));
            Assert.Equal(3, calls);
        }
        Assert.Equal(ComLevel.Offline, ServiceFailure.Classify(new IOException(), false));
        Assert.Equal(ComLevel.Unreachable, ServiceFailure.Classify(new AggregateException(new IOException()), true));
    }

    [Fact]
    public async Task EveryWaitingReceiverWakesAfterAFailure()
    {
        var session = new WebSocketSession(new ClientWebSocket(), "token");
        Task<string> first = session.ReceiveAsync(CancellationToken.None);
        Task<string> second = session.ReceiveAsync(CancellationToken.None);
        Assert.Same(first, await Task.WhenAny(first, Task.Delay(5000)));
        Assert.Same(second, await Task.WhenAny(second, Task.Delay(5000)));
        Assert.True(first.IsFaulted && second.IsFaulted);
    }

    [Fact]
    public void AcknowledgementMustEchoTheRequestedSettings()
    {
        var request = (Dictionary<string, object>)SettingsPayload.BuildPayload(16000, "de", false, true, true, TranscriptSource.Source1, false, SettingsPayload.BaseLanguage("de_AT"));
        Assert.Equal("de", request[SettingsPayload.LanguageTagField]);
        var ack = new Dictionary<string, object> { [SettingsPayload.SampleRateField] = 16000, [SettingsPayload.LanguageField] = "DE" };
        SettingsPayload.ValidateAcknowledgement(ack, 16000, "de");
        Assert.Throws<InvalidOperationException>(() => SettingsPayload.ValidateAcknowledgement(ack, 8000, "de"));
        Assert.Throws<InvalidOperationException>(() => SettingsPayload.ValidateAcknowledgement(ack, 16000, "fr"));
        ack.Remove(SettingsPayload.SampleRateField);
        Assert.Throws<InvalidOperationException>(() => SettingsPayload.ValidateAcknowledgement(ack, 16000, "de"));
    }

    [Fact]
    public void ResultTimingNeedsSpeakerAndAnOrderedRange()
    {
        var result = new Dictionary<string, object> { [SettingsPayload.SpeakerField] = 2, [SettingsPayload.StartField] = 1.5m, [SettingsPayload.EndField] = 3 };
        Assert.True(SettingsPayload.TryGetSpeakerTiming(result, out int speaker, out TimeSpan start, out TimeSpan end));
        Assert.Equal(2, speaker);
        Assert.Equal(TimeSpan.FromSeconds(1.5), start);
        Assert.Equal(TimeSpan.FromSeconds(3), end);
        result[SettingsPayload.EndField] = 1;
        Assert.False(SettingsPayload.TryGetSpeakerTiming(result, out speaker, out start, out end));
        result[SettingsPayload.EndField] = 4;
        result[SettingsPayload.SpeakerField] = "2";
        Assert.False(SettingsPayload.TryGetSpeakerTiming(result, out speaker, out start, out end));
    }

    [Fact]
    public void LanServerHostMustBeFreeToListenOn()
    {
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        int port = ((IPEndPoint)busy.LocalEndpoint).Port;
        Assert.False(ExitCodeCommands.CanListen("127.0.0.1", port, out string error));
        Assert.NotNull(error);
        busy.Stop();
        Assert.True(ExitCodeCommands.CanListen(ExitCodeCommands.ParseHost(" ", out error), port, out error));
        Assert.Null(ExitCodeCommands.ParseHost("bad host!", out error));
    }

    [Fact]
    public void RemoteModeIsKeptAndAnUnreadableFileIsTheFirstMode()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "mode");
        Assert.Equal(TranscriptFormat.Format0, StateFile.ReadState(path));
        StateFile.WriteState(path, TranscriptFormat.Format2);
        Assert.Equal(TranscriptFormat.Format2, StateFile.ReadState(path));
        Assert.True(SettingsPayload.UsesDeferredMode(StateFile.ReadState(path), false));
        File.WriteAllText(path, "7");
        Assert.Equal(TranscriptFormat.Format0, StateFile.ReadState(path));
        Directory.Delete(Path.GetDirectoryName(path), true);
    }

    // A 16 kHz mono input whose Dispose, the last step before a session clears its state, waits
    // until the test holds the session's lock.
    private sealed class HeldInput : AudioSource
    {
        public readonly ManualResetEventSlim Disposing = new ManualResetEventSlim(), Locked = new ManualResetEventSlim();
        public string SourcePath => "input";
        public TimeSpan? Duration => TimeSpan.Zero;
        public TimeSpan Position => TimeSpan.Zero;
        public int ProgressPercent => 0;
        public int SampleRate => 16000;
        public int ChannelCount => 1;
        public int BitsPerSample => 16;
        public bool EndOfStream => true;
        public byte[] ReadChunk(CancellationToken cancellationToken) => null;
        public void Dispose() { Disposing.Set(); Locked.Wait(5000); }
    }

    [Fact]
    public void CancellingWhileAFileSessionEndsDoesNotThrow()
    {
        var session = new DictationSession2(new EngineInfo(), "en", WhisperExecutionProvider.Cpu);
        var input = new HeldInput();
        int reports = 0;
        session.Transcribe(input, TranscriptSource.Source0, t => { }, s => { if (reports++ == 0) throw new IOException(); }, p => { }, e => { }, c => { });
        Assert.True(input.Disposing.Wait(5000));
        object sync = typeof(DictationSession2).GetField("sync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(session);
        lock (sync)
        {
            input.Locked.Set();
            Thread.Sleep(200);
            session.CancelTranscription();
        }
    }
}
