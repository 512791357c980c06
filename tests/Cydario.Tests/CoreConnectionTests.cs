using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Cydario.Core;
using Xunit;

namespace Cydario.Tests;

public class CoreConnectionTests
{
    [Fact]
    public async Task SignsInAndQueriesMutatesAndSubscribes()
    {
        await using var server = new TestServer();
        server.Http("POST /login", _ => TestServer.Json(new { token = "access", rememberedToken = "renewal" }));
        server.Handle("others.initialize", _ => new { name = "Lab" });
        server.Handle("channels.list", _ => new[] { new { id = 4 } });
        server.Handle("messages.send", input => new { id = 9, content = input!["content"]!.GetValue<string>() });

        var credentials = await ServerConnection.LoginWithRememberedCredentialAsync(server.Address, " Alice@Example.COM ", "Pw", null, true);
        Assert.Equal(("access", "renewal"), (credentials.AccessToken, credentials.RememberedToken));
        Assert.Equal("alice@example.com", server.Calls[0].Input!["identity"]!.GetValue<string>());

        await using var connection = new ServerConnection();
        var initialized = await connection.ConnectAsync(server.Address, credentials.AccessToken);
        Assert.Equal("Lab", Json.Str(initialized?["name"]));
        Assert.Equal("access", server.Token);
        Assert.Equal(4, Json.Int((await connection.QueryAsync("channels.list"))?[0]?["id"]));
        Assert.Equal("hi", Json.Str((await connection.MutateAsync("messages.send", new { content = "hi" }))?["content"]));

        var events = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var id = await connection.SubscribeAsync("messages.onNew", data => events.TrySetResult(data), new { channelId = 4 });
        Assert.Equal(1, await server.PushAsync("messages.onNew", new { id = 10 }));
        Assert.Equal(10, Json.Int((await events.Task.WaitAsync(TimeSpan.FromSeconds(10)))?["id"]));
        await connection.UnsubscribeAsync(id);
        await WaitUntil(() => server.Calls.Any(call => call.Kind == "subscription.stop" && call.Path == "messages.onNew"));
    }

    [Fact]
    public async Task ReportsSignInFailures()
    {
        await using var server = new TestServer();
        var reply = TestServer.Json(new { error = "Invalid credentials" }, 401);
        server.Http("POST /login", _ => reply);
        server.Http("POST /login/renew", request => request.Headers["authorization"] == "Bearer kept"
            ? TestServer.Json(new { token = "fresh" }) : TestServer.Json(new { error = "Remembered sign-in is no longer valid" }, 401));

        Assert.Equal("", (await Assert.ThrowsAsync<RpcException>(() => ServerConnection.LoginAsync(server.Address, "a", "b"))).Code);
        reply = new TestServer.Response(429, "{}", Headers: new Dictionary<string, string> { ["Retry-After"] = "12" });
        Assert.Contains("12", (await Assert.ThrowsAsync<ArgumentException>(() => ServerConnection.LoginAsync(server.Address, "a", "b"))).Message);
        reply = new TestServer.Response(503);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ServerConnection.LoginAsync(server.Address, "a", "b"));
        reply = TestServer.Json(new { message = "" });
        await Assert.ThrowsAsync<InvalidOperationException>(() => ServerConnection.LoginAsync(server.Address, "a", "b"));
        Assert.Throws<ArgumentException>(() => ServerConnection.ValidateServer("http://127.0.0.1:1"));

        Assert.Equal("fresh", await ServerConnection.RenewRememberedCredentialAsync(server.Address, "kept"));
        Assert.Equal("UNAUTHORIZED", (await Assert.ThrowsAsync<RpcException>(() => ServerConnection.RenewRememberedCredentialAsync(server.Address, "gone"))).Code);
    }

    [Fact]
    public async Task JoinsThroughTheHandshakeAndCarriesServerErrors()
    {
        await using var server = new TestServer();
        server.Handle("others.handshake", _ => new { handshakeHash = "h1" });
        server.Handle("others.joinServer", input => new { joined = Json.Str(input?["handshakeHash"]) + "/" + Json.Str(input?["password"]) });
        server.Handle("messages.send", _ => throw new TestServer.Failure("Slow down", "TOO_MANY_REQUESTS", new JsonObject { ["slowModeRetryAfterSeconds"] = 30 }));

        await using var connection = new ServerConnection();
        Assert.Equal("h1/secret", Json.Str((await connection.ConnectAsync(server.Address, "t", "secret"))?["joined"]));
        var error = await Assert.ThrowsAsync<RpcException>(() => connection.MutateAsync("messages.send", new { content = "x" }));
        Assert.Equal(("Slow down", "TOO_MANY_REQUESTS", 30), (error.Message, error.Code, error.SlowModeRetryAfterSeconds));
    }

    [Fact]
    public async Task EndsAReplacedSession()
    {
        await using var server = new TestServer();
        var hold = new TaskCompletionSource<object?>();
        server.Handle("others.initialize", _ => new { });
        server.HandleAsync("channels.list", _ => hold.Task);
        await using var connection = new ServerConnection();
        var disconnected = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        connection.Disconnected += error => disconnected.TrySetResult(error);
        await connection.ConnectAsync(server.Address, "t");

        var pending = connection.QueryAsync("channels.list");
        await WaitUntil(() => server.Calls.Any(call => call.Path == "channels.list"));
        await server.CloseSocketsAsync((WebSocketCloseStatus)4003);
        Assert.IsType<SessionReplacedException>(await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await Assert.ThrowsAsync<SessionReplacedException>(() => pending);
        Assert.False(connection.Connected);
        hold.SetResult(null);
    }

    [Fact]
    public async Task RoutesReadsThroughARegionalNodeUntilAWrite()
    {
        await using var server = new TestServer();
        var node = new { id = "n1", url = server.Address + "/", name = "near" };
        server.Handle("others.initialize", _ => new { regionalReadProtocol = 1 });
        server.Handle("regional.nodes", _ => new[] { node });
        server.Handle("regional.open", _ => new { node, ticket = new string('a', 64), expiresAt = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds() });
        server.Http("GET /healthz", _ => TestServer.Json(new { }));
        server.Http("POST /read", request => TestServer.Json(new { data = new { via = "node", path = Json.Str(request.Json?["operation"]?["path"]) } }));
        server.Handle("messages.get", _ => new { via = "socket" });
        server.Handle("messages.send", _ => new { });

        await using var connection = new ServerConnection();
        await connection.ConnectAsync(server.Address, "t");
        await WaitUntil(() => connection.BusinessReadNode == "near");
        var read = await connection.QueryAsync("messages.get");
        Assert.Equal(("node", "messages.get"), (Json.Str(read?["via"]), Json.Str(read?["path"])));
        Assert.Equal(new string('a', 64), Json.Str(server.Calls.Last(call => call.Path == "/read").Input?["ticket"]));
        await connection.MutateAsync("messages.send");
        Assert.Equal("socket", Json.Str((await connection.QueryAsync("messages.get"))?["via"]));
    }

    internal static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }
}
