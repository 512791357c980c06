using System.Text.Json.Nodes;
using Cydario.Core;
using Cydario.Core.Media;
using SIPSorcery.Net;
using Xunit;

namespace Cydario.Tests;

/// <summary>
/// VoiceSession against the test server. With the SIPSorcery stand-in the send connection fails once it is
/// negotiated, so media never flows; the signalling does.
/// </summary>
public class VoiceSessionTests
{
    static readonly object SendTransport = new
    {
        id = "send-1",
        iceParameters = new { usernameFragment = "u", password = "p" },
        iceCandidates = new[] { new { foundation = "1", priority = 1, ip = "127.0.0.1", port = 40000, protocol = "udp", type = "host" } },
        dtlsParameters = new { fingerprints = new[] { new { algorithm = "sha-256", value = "AB:CD" } } }
    };

    static async Task<(TestServer Server, ServerConnection Connection, VoiceSession Session)> ConnectAsync()
    {
        var server = new TestServer();
        server.Handle("others.initialize", _ => new { });
        server.Handle("voice.join", _ => new { mediaNode = new { id = "shanghai", selection = "auto" } });
        server.Handle("voice.createProducerTransport", _ => SendTransport);
        foreach (var path in new[] { "voice.connectProducerTransport", "voice.updateState", "voice.leave", "voice.audioListeners" })
            server.Handle(path, _ => new { });
        var connection = new ServerConnection();
        await connection.ConnectAsync(server.Address, "t");
        return (server, connection, new VoiceSession(connection, new Settings(), 7));
    }

    static string[] VoiceCalls(TestServer server) =>
        server.Calls.Where(call => call.Path.StartsWith("voice.", StringComparison.Ordinal)).Select(call => call.Path).ToArray();

    static Task<IOException> JoinAsync(VoiceSession session) =>
        Assert.ThrowsAsync<IOException>(() => session.JoinAsync(12, useAudioDevices: false, initiallyMuted: false));

    [Fact]
    public async Task JoinsTheChannelAndNegotiatesTheSendConnection()
    {
        var (server, connection, session) = await ConnectAsync();
        await using var _ = server;
        await using var __ = connection;
        await using var ___ = session;

        var error = await JoinAsync(session);

        Assert.Equal(Localization.T("发送") + Localization.T("连接失败，请检查网络或 UDP 防火墙。"), error.Message);
        Assert.Equal(["voice.join", "voice.createProducerTransport", "voice.connectProducerTransport"], VoiceCalls(server));
        var join = server.Calls.First(call => call.Path == "voice.join").Input!;
        Assert.Equal((12, "native", 2, "auto"), (Json.Int(join["channelId"]), Json.Str(join["client"]), Json.Int(join["mediaNodeProtocol"]), Json.Str(join["mediaPreference"])));
        Assert.Equal((false, false), (Json.Bool(join["state"]?["micMuted"]), Json.Bool(join["state"]?["soundMuted"])));
        var dtls = server.Calls.First(call => call.Path == "voice.connectProducerTransport").Input!["dtlsParameters"]!;
        Assert.Equal(("client", "sha-256"), (Json.Str(dtls["role"]), Json.Str(dtls["fingerprints"]?[0]?["algorithm"])));
        Assert.Equal((12, "shanghai", false), (session.ChannelId, session.MediaNodeId, session.UsedNodeFallback));
        Assert.Equal(RTCPeerConnectionState.failed, session.SendConnectionState);
        Assert.False(session.IsConnected);
    }

    [Fact]
    public async Task SendsMuteAndDeafen()
    {
        var (server, connection, session) = await ConnectAsync();
        await using var _ = server;
        await using var __ = connection;
        await using var ___ = session;
        await JoinAsync(session);

        await session.SetMuteAsync(true, false);
        await session.SetMuteAsync(false, true);

        var states = server.Calls.Where(call => call.Path == "voice.updateState")
            .Select(call => (Json.Bool(call.Input!["micMuted"]), Json.Bool(call.Input!["soundMuted"]))).ToArray();
        // Deafened also reports the microphone muted.
        Assert.Equal([(true, false), (true, true)], states);
        Assert.Equal((false, true), (session.Muted, session.Deafened));
    }

    [Fact]
    public async Task LeavesOnDispose()
    {
        var (server, connection, session) = await ConnectAsync();
        await using var _ = server;
        await using var __ = connection;
        await JoinAsync(session);
        var ended = 0;
        session.Ended += () => ended++;

        await session.DisposeAsync();
        await session.DisposeAsync();

        Assert.Equal("voice.leave", VoiceCalls(server)[^1]);
        Assert.Single(VoiceCalls(server), path => path == "voice.leave");
        Assert.Equal((0, 1), (session.ChannelId, ended));
    }

    [Fact]
    public async Task ReportsARefusedJoinAndDoesNotLeave()
    {
        var (server, connection, session) = await ConnectAsync();
        await using var _ = server;
        await using var __ = connection;
        server.Handle("voice.join", _ => throw new TestServer.Failure("Channel is full", "FORBIDDEN"));

        var error = await Assert.ThrowsAsync<RpcException>(() => session.JoinAsync(12, useAudioDevices: false));
        await session.DisposeAsync();

        Assert.Equal(("Channel is full", "FORBIDDEN"), (error.Message, error.Code));
        Assert.Equal(["voice.join"], VoiceCalls(server));
        Assert.Equal(0, session.ChannelId);
    }

    [Fact]
    public async Task AudioListenersAreUnavailableWithoutAConnection()
    {
        var (server, connection, session) = await ConnectAsync();
        await using var _ = server;
        await using var __ = connection;
        await using var ___ = session;
        await JoinAsync(session);

        Assert.Null(await session.GetAudioListenersAsync());
        Assert.DoesNotContain("voice.audioListeners", VoiceCalls(server));
    }
}
