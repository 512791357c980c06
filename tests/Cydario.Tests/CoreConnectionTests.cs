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

    internal static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }
}
