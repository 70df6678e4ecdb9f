using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using Dictation;
using Dictation2;
using Strings;
using Whisper;
using Xunit;

public class ServerTests
{
    private static readonly FileLogger Log = new FileLogger((string)null);

    private static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // The HTTP status the gateway answers a WebSocket upgrade with.
    private static string Upgrade(int port, string headers)
    {
        using (var client = new TcpClient("127.0.0.1", port))
        {
            byte[] request = Encoding.ASCII.GetBytes("GET /v1/realtime HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n" + headers + "\r\n\r\n");
            client.GetStream().Write(request, 0, request.Length);
            return new StreamReader(client.GetStream()).ReadLine().Split(' ')[1];
        }
    }

    // An engine host that reports itself loaded with native sessions, over a process that only
    // swallows its commands; the tests play the engine's answers through OnSessionEvent.
    private static SpeechEngineHost LoadedEngine(out Process process)
    {
        var host = new SpeechEngineHost("engine", ".", "auto", Log);
        process = Process.Start(new ProcessStartInfo("cat") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        foreach (var field in new (string, object)[] { ("process", process), ("input", process.StandardInput), ("loaded", true), ("supportsSessions", true) })
        {
            typeof(SpeechEngineHost).GetField(field.Item1, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, field.Item2);
        }

        return host;
    }

    private static void EngineSays(SpeechEngineHost host, string kind, string payload = null)
    {
        var sessions = (IDictionary)typeof(SpeechEngineHost).GetField("sessions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
        object sync = typeof(SpeechEngineHost).GetField("syncRoot", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
        string id = null;
        while (id == null)
        {
            lock (sync)
            {
                foreach (DictionaryEntry entry in sessions) id = (string)entry.Key;
            }
        }

        typeof(SpeechEngineHost).GetMethod("OnSessionEvent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, new object[] { kind + " " + id + (payload == null ? string.Empty : " " + payload) });
    }

    private static async Task<WebSocketSession> ConnectAsync(int port, string token)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader(StringTable.aTg(), StringTable.aUq() + token);
        await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/v1/realtime"), CancellationToken.None);
        var session = new WebSocketSession(socket, "local");
        await session.WaitForHandshakeAsync(CancellationToken.None);
        return session;
    }

    [Fact]
    public async Task GatewayTurnsARequestAndItsAudioIntoTheEngineText()
    {
        string clients = Path.Combine(TempDir(), "clients.txt");
        File.WriteAllText(clients, TokenRegistry.Sha256Hex("client-secret") + " laptop\n");
        int port = ProtocolTests.FreePort();
        var config = new ServerConfig("127.0.0.1", port, "legacy-token-0123456789", clients, "engine", ".", "auto", 120, "model");
        SpeechEngineHost engine = LoadedEngine(out Process process);
        using (var gateway = new HttpGateway(config, new TokenRegistry(clients, config.LegacyToken, Log), new KeyStore(null, Log), engine, Log, null))
        using (var stop = new CancellationTokenSource())
        {
            gateway.Start();
            Task run = gateway.RunAsync(stop.Token);
            using (WebSocketSession session = await ConnectAsync(port, "client-secret"))
            {
                Assert.True(session.SupportsReuse);
                await session.SendTextAsync(JsonUtil.Serialize(SettingsPayload.BuildPayload(16000, "en", false, true, true, TranscriptSource.Source0, false, "en")), CancellationToken.None);
                EngineSays(engine, StringTable.SessionStartedEvent());
                SettingsPayload.ValidateAcknowledgement(JsonUtil.Deserialize(await session.ReceiveAsync(CancellationToken.None)), 16000, "en");
                Assert.True(gateway.Dictating);
                await session.SendTextAsync(StringTable.aUk() + Convert.ToBase64String(new byte[3200]) + StringTable.aUL(), CancellationToken.None);
                EngineSays(engine, StringTable.SessionTextEvent(), Convert.ToBase64String(Encoding.UTF8.GetBytes("hello")));
                await session.SendTextAsync(StringTable.aUw(), CancellationToken.None);
                while (gateway.Dictating)
                {
                    EngineSays(engine, StringTable.SessionDoneEvent());
                    await Task.Delay(50);
                }

                Assert.Equal("hello", JsonUtil.GetString(JsonUtil.Deserialize(await session.ReceiveAsync(CancellationToken.None)), StringTable.atq()));
                Assert.Equal(StringTable.atH(), JsonUtil.GetString(JsonUtil.Deserialize(await session.ReceiveAsync(CancellationToken.None)), StringTable.Yl()));
                Assert.Equal(StringTable.ati(), JsonUtil.GetString(JsonUtil.Deserialize(await session.ReceiveAsync(CancellationToken.None)), StringTable.Yl()));
            }

            stop.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        }

        process.Kill();
        engine.Dispose();
    }

    [Fact]
    public async Task GatewayRefusesUnknownCallersAndSaysWhenTheEngineIsNotReady()
    {
        int port = ProtocolTests.FreePort();
        var config = new ServerConfig("127.0.0.1", port, "legacy-token-0123456789", null, "engine", ".", "auto", 120, "model", allowLanClients: true);
        using (var engine = new SpeechEngineHost("engine", ".", "auto", Log))
        using (var gateway = new HttpGateway(config, new TokenRegistry(null, config.LegacyToken, Log), new KeyStore(null, Log), engine, Log, null))
        {
            gateway.Start();
            Task run = gateway.RunAsync(CancellationToken.None);
            Assert.Equal("401", Upgrade(port, StringTable.aTg() + ": " + StringTable.aUq() + "wrong-token"));
            // A LAN client without a server token must show a licence token that verifies.
            Assert.Equal("401", Upgrade(port, StringTable.aTI() + ": " + StringTable.Gi() + "\r\n" + StringTable.asQ() + ": not-a-licence"));
            await Assert.ThrowsAsync<ServiceUnavailableException>(() => ConnectAsync(port, config.LegacyToken));
        }
    }

    [Fact]
    public void RegistryKnowsTheLegacyTokenAndHashedClientsAndFailsClosed()
    {
        string file = Path.Combine(TempDir(), "clients.txt");
        File.WriteAllText(file, "# clients\n" + TokenRegistry.Sha256Hex("client-secret") + " kitchen\n");
        var registry = new TokenRegistry(file, "legacy-secret", Log);
        Assert.Equal(1, registry.EntryCount());
        Assert.True(registry.Find("legacy-secret").Legacy);
        Assert.Equal("kitchen", registry.Find("client-secret").Label);
        Assert.Null(registry.Find("client-secre"));
        File.AppendAllText(file, "not-a-hash\n");
        Assert.Throws<InvalidDataException>(() => registry.EntryCount());
        Assert.Null(registry.Find("client-secret"));
    }

    private static byte[] Query(string name)
    {
        var bytes = new MemoryStream();
        bytes.Write(new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 12);
        foreach (string label in name.TrimEnd('.').Split('.'))
        {
            bytes.WriteByte((byte)label.Length);
            bytes.Write(Encoding.ASCII.GetBytes(label), 0, label.Length);
        }

        // Type PTR, class IN with the unicast-reply bit, as MdnsScanner asks.
        bytes.Write(new byte[] { 0, 0, 12, 0x80, 1 }, 0, 5);
        return bytes.ToArray();
    }

    [Fact]
    public void AdvertiserAnswersOnlyTheServiceQuery()
    {
        var config = new ServerConfig("127.0.0.1", 8765, "token", null, "engine", "models", "auto", 120, "model-x");
        var channel = new UdpPeerChannel(new IPEndPoint(IPAddress.Loopback, 0), null, null);
        using (new MdnsAdvertiser(channel, channel.LocalEndPoint, config, IPAddress.Loopback, Log))
        using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            client.Client.ReceiveTimeout = 1000;
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] other = Query("_other._tcp.local");
            client.Send(other, other.Length, channel.LocalEndPoint);
            byte[] query = Query(StringTable.GetString1123());
            client.Send(query, query.Length, channel.LocalEndPoint);
            byte[] answer = client.Receive(ref from);
            Assert.Equal(0x84, answer[2]);
            Assert.Equal(4, answer[7]);
            string text = Encoding.ASCII.GetString(answer);
            Assert.Contains(StringTable.GetString2801() + "=" + StringTable.GetString1121(), text);
            Assert.Contains(StringTable.GetString1006() + "=model-x", text);
            Assert.Throws<SocketException>(() => client.Receive(ref from));
        }
    }

    [Fact]
    public async Task NativeSessionStartsAfterAnEarlierHostFailure()
    {
        SpeechEngineHost host = LoadedEngine(out Process engine);
        try
        {
            typeof(SpeechEngineHost).GetField("failure", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, "an earlier utterance failed");
            Task start = Task.Run(() => host.StartSession("s1", text => { }, "en", false));
            while (await Task.WhenAny(start, Task.Delay(50)) != start)
            {
                EngineSays(host, StringTable.SessionStartedEvent());
            }

            await start;
        }
        finally
        {
            engine.Kill();
            host.Dispose();
        }
    }

    [Fact]
    public async Task SecondSessionIsRefusedWhileTheFirstWaitsForTheEngine()
    {
        SpeechEngineHost host = LoadedEngine(out Process engine);
        FieldInfo owner = typeof(SpeechEngineHost).GetField("streamSessionId", BindingFlags.NonPublic | BindingFlags.Instance);
        typeof(SpeechEngineHost).GetField("supportsSessions", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, false);
        Task first = Task.Run(() => host.StartSession("s1", text => { }, "en", false));
        try
        {
            while (owner.GetValue(host) == null) await Task.Delay(10);
            Task second = Task.Run(() => host.StartSession("s2", text => { }, "en", false));
            Assert.Same(second, await Task.WhenAny(second, Task.Delay(5000)));
            await Assert.ThrowsAsync<InvalidOperationException>(() => second);
            Assert.Equal("s1", owner.GetValue(host));
        }
        finally
        {
            engine.Kill();
            host.Dispose();
        }

        first.Wait(5000);
    }
}
