using System.Text.Json.Nodes;
using Cydario.Core;
using Cydario.RemoteControl;
using Cydario.RemoteControl.Integration;
using Xunit;

namespace Cydario.Tests;

/// <summary>
/// Remote control as the desktop joins it: one coordinator per client, each over a
/// ServerControlTransport on a ServerConnection signed in to a test server, with the server side
/// relaying control between them. The host runs the dry-run worker, so injected input lands in its
/// worker log.
/// </summary>
public class RemoteIntegrationTests
{
    [Fact]
    public async Task GrantedViewerInputIsWrittenByTheDryRunWorker()
    {
        await using var s = await RemotePair.StartAsync();
        await s.GrantAsync();
        Assert.True(s.Host.IsInjectionActive);
        Assert.True(s.Viewer.IsControlling);

        var viewer = s.Viewer.Viewer!;
        viewer.Pointer(0.5, 0.5);
        viewer.Button(ControlMouseButton.Left, true);
        viewer.Button(ControlMouseButton.Left, false);
        viewer.Key(0x1E, false, true);
        viewer.Key(0x1E, false, false);
        viewer.Text("hé");

        await s.UntilAsync(() => s.WorkerLog().Count >= 6);
        Assert.Equal(new[] { "move 960,540", "button left True", "button left False", "key 30 True", "key 30 False", "text 2" },
            s.WorkerLog());
    }

    [Fact]
    public async Task LocalInputOnTheHostPausesRemoteInputUntilItIsQuiet()
    {
        await using var s = await RemotePair.StartAsync();
        await s.GrantAsync();

        s.Host.ObserveLocalInput(0x41);
        Assert.True(s.Host.Host!.IsPaused);
        await s.UntilAsync(() => !s.Host.Host!.IsPaused);

        s.Viewer.Viewer!.Key(0x1F, false, true);
        await s.UntilAsync(() => s.WorkerLog().Contains("key 31 True"));
        Assert.Equal(ControlState.Active, s.Host.Host!.State);
    }

    [Fact]
    public async Task LocalInputIsArbitratedOnlyOnTheHostHoldingAGrant()
    {
        await using var s = await RemotePair.StartAsync();
        Assert.False(s.Host.ObserveLocalInput());
        await s.GrantAsync();

        Assert.False(s.Viewer.ObserveLocalInput(0x1B));
        Assert.True(s.Host.ObserveLocalInput());
        Assert.True(s.Host.Host!.IsPaused);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ReclaimOrRevokeEndsTheGrantStopsTheWorkerAndIsAudited(bool hostReclaims)
    {
        await using var s = await RemotePair.StartAsync();
        var grant = await s.GrantAsync();

        if (hostReclaims) await s.Host.ReclaimAsync();
        else await s.Viewer.StopViewingAsync();

        await s.UntilAsync(() => !s.Host.IsInjectionActive && !s.Viewer.IsControlling);
        var (expected, code) = hostReclaims ? (ControlRevokeReason.Host, "host") : (ControlRevokeReason.Viewer, "viewer");
        Assert.Equal(expected, s.Host.Host!.ClosedReason);
        Assert.Equal(expected, s.Viewer.Viewer!.ClosedReason);
        var audit = Assert.Single(s.HostAudit.Read());
        Assert.Equal((grant.GrantId, code), ((string?)audit["grant"], (string?)audit["reason"]));
    }

    // ---- error paths ----

    [Fact]
    public async Task WorkerThatCannotStartRefusesTheRequest()
    {
        await using var s = await RemotePair.StartAsync();
        // A directory cannot be opened as the worker log, so the worker fails to start.
        s.Host.WorkerLogPath = s.Directory;

        var (request, pending) = await s.RequestAsync();
        Assert.False(await s.Host.RespondAsync(request, true, ControlCapabilities.Implemented));

        Assert.Null(await pending);
        Assert.False(s.Host.IsInjectionActive);
        Assert.Equal(ControlRevokeReason.Denied, s.Viewer.Viewer!.ClosedReason);
    }

    [Fact]
    public async Task DeniedRequestReachesTheViewerWithoutAWorker()
    {
        await using var s = await RemotePair.StartAsync();
        var (request, pending) = await s.RequestAsync();

        Assert.False(await s.Host.RespondAsync(request, false, ControlCapability.None));

        Assert.Null(await pending);
        Assert.Equal(ControlRevokeReason.Denied, s.Viewer.Viewer!.ClosedReason);
        Assert.False(s.Host.IsInjectionActive);
        Assert.False(File.Exists(s.WorkerLogPath));
    }

    [Fact]
    public async Task LostHeartbeatsEndTheGrantOnBothSides()
    {
        await using var s = await RemotePair.StartAsync();
        await s.GrantAsync();
        s.Host.Host!.HeartbeatTimeoutMs = 400;

        s.Relay.Dropped.Add("control.heartbeat");

        await s.UntilAsync(() => !s.Host.IsInjectionActive && !s.Viewer.IsControlling);
        Assert.Equal(ControlRevokeReason.Disconnected, s.Host.Host!.ClosedReason);
        Assert.Equal("heartbeat", s.Host.Host!.ClosedMessage);
        Assert.Equal(ControlRevokeReason.Disconnected, s.Viewer.Viewer!.ClosedReason);
    }
}

/// <summary>A host and a viewer coordinator, signed in to the test server, with the host sharing one screen.</summary>
sealed class RemotePair : IAsyncDisposable
{
    static readonly ScreenGeometry Screen = new(0, [new MonitorGeometry("m1", 0, 0, 1920, 1080, 96, 1)],
        new CapturedRegion("m1", 0, 0, 1920, 1080, false), true);

    readonly TestServer[] _servers;
    readonly ServerConnection[] _connections;

    RemotePair(TestServer[] servers, ControlRelay relay, ServerConnection[] connections, string directory)
    {
        _servers = servers;
        _connections = connections;
        Relay = relay;
        Directory = directory;
        WorkerLogPath = Path.Combine(directory, "control-worker.jsonl");
        HostAudit = new ControlAudit(Path.Combine(directory, "host-audit.jsonl"));
        Host = new ControlCoordinator(new ServerControlTransport(connections[0]), "1", HostAudit,
            new LocalInputArbiterOptions { QuietPeriodMs = 300 }) { DryRun = true, WorkerLogPath = WorkerLogPath };
        Viewer = new ControlCoordinator(new ServerControlTransport(connections[1]), "2",
            new ControlAudit(Path.Combine(directory, "viewer-audit.jsonl")));
    }

    public ControlRelay Relay { get; }
    public ControlCoordinator Host { get; }
    public ControlCoordinator Viewer { get; }
    public ControlAudit HostAudit { get; }
    public string Directory { get; }
    public string WorkerLogPath { get; }

    /// <summary>
    /// The test server speaks to one connection per instance, so each client signs in to its own,
    /// and the relay carries control between the two.
    /// </summary>
    public static async Task<RemotePair> StartAsync()
    {
        var directory = Path.Combine(Path.GetTempPath(), "cydario-remote-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(directory);
        TestServer[] servers = [new(), new()];
        var relay = new ControlRelay();
        var connections = new ServerConnection[2];
        for (var side = 0; side < 2; side++)
        {
            var from = side;
            servers[side].Handle("others.initialize", _ => new { });
            foreach (var path in ControlRelay.Commands)
                servers[side].HandleAsync(path, input => relay.HandleAsync(path, input, (name, data) => servers[1 - from].PushAsync(name, data)));
            connections[side] = new ServerConnection();
            await connections[side].ConnectAsync(servers[side].Address, "token");
        }
        var pair = new RemotePair(servers, relay, connections, directory);
        await pair.Host.StartHostingAsync();
        await pair.Host.PublishGeometryAsync(Screen);
        pair.Host.StartScheduler();
        pair.Viewer.StartScheduler();
        return pair;
    }

    /// <summary>The viewer asks for control; returns the request as the host sees it and the viewer's wait.</summary>
    public async Task<(ControlRequest Request, Task<ControlAgreement> Agreement)> RequestAsync()
    {
        var requested = new TaskCompletionSource<ControlRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        Host.Requested += request => requested.TrySetResult(request);
        var agreement = Viewer.RequestAsync("share-1",
            ControlCapability.Mouse | ControlCapability.Keyboard | ControlCapability.Text, TimeSpan.FromSeconds(10));
        return (await requested.Task.WaitAsync(TimeSpan.FromSeconds(10)), agreement);
    }

    public async Task<ControlGrant> GrantAsync()
    {
        var granted = new TaskCompletionSource<ControlGrant>(TaskCreationOptions.RunContinuationsAsynchronously);
        Host.Granted += grant => granted.TrySetResult(grant);
        var (request, agreement) = await RequestAsync();
        Assert.True(await Host.RespondAsync(request, true, ControlCapabilities.Implemented));
        Assert.NotNull(await agreement);
        return await granted.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>The dry-run worker's lines, shortened to "op values".</summary>
    public List<string> WorkerLog()
    {
        if (!File.Exists(WorkerLogPath)) return [];
        using var reader = new StreamReader(new FileStream(WorkerLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var lines = new List<string>();
        while (reader.ReadLine() is { } line)
        {
            var o = JsonNode.Parse(line)!;
            lines.Add((string)o["op"]! switch
            {
                "move" => $"move {o["x"]},{o["y"]}",
                "button" => $"button {o["button"]} {(bool)o["down"]!}",
                "key" => $"key {o["scan"]} {(bool)o["down"]!}",
                "text" => $"text {o["length"]}",
                var op => op,
            });
        }
        return lines;
    }

    public async Task UntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 10)
        {
            if (waited > 10_000) Assert.Fail("condition not reached");
            await Task.Delay(10);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Viewer.DisposeAsync();
        await Host.DisposeAsync();
        foreach (var connection in _connections) await connection.DisposeAsync();
        foreach (var server in _servers) await server.DisposeAsync();
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }
}

/// <summary>
/// The server's part of remote control: a command from one client arrives as an event at the other,
/// and consent turns into a grant with a worker epoch and lease.
/// </summary>
sealed class ControlRelay
{
    JsonObject _request = new(), _respond = new();

    /// <summary>Commands on these paths are swallowed, as by a broken link.</summary>
    public HashSet<string> Dropped { get; } = [];

    public static readonly string[] Commands =
        ["control.request", "control.respond", "control.ready", "control.renew", "control.revoke", "control.input", "control.hostEvent", "control.heartbeat"];

    /// <summary>Handles one client's command; push delivers an event to the other client.</summary>
    public async Task<object?> HandleAsync(string path, JsonNode? input, Func<string, JsonNode, Task> push)
    {
        var data = input?.DeepClone().AsObject() ?? new JsonObject();
        if (Dropped.Contains(path)) return null;
        switch (path)
        {
            case "control.request":
                _request = data;
                data["grantId"] = "grant-" + Guid.NewGuid().ToString("N");
                data["granteeId"] = "2";
                await push("control.onRequested", data);
                return null;
            case "control.respond":
                _respond = data;
                if ((bool?)data["accept"] != true)
                {
                    await push("control.onRevoked", new JsonObject { ["requestId"] = (string?)data["requestId"], ["reason"] = (string?)data["reason"] });
                    return null;
                }
                return new JsonObject { ["workerEpoch"] = 7, ["leaseVersion"] = 1, ["leaseDurationMs"] = 60_000 };
            case "control.ready":
                await push("control.onGranted", new JsonObject
                {
                    ["requestId"] = _request["requestId"]!.DeepClone(), ["grantId"] = _respond["grantId"]!.DeepClone(),
                    ["shareId"] = _request["shareId"]!.DeepClone(), ["hostId"] = "1", ["granteeId"] = "2",
                    ["protocolVersion"] = 2, ["keySpace"] = "scancode1",
                    ["offeredCaps"] = _respond["grantedCaps"]!.DeepClone(), ["requiredCaps"] = _respond["hostRequiredCaps"]!.DeepClone(),
                    ["geometry"] = _respond["geometry"]?.DeepClone(), ["workerEpoch"] = 7, ["leaseVersion"] = 1, ["leaseDurationMs"] = 60_000,
                });
                return null;
            case "control.renew":
                return null;
            case "control.revoke":
                await push("control.onRevoked", data);
                return null;
            default:
                // input, hostEvent and heartbeat reach the other side as onInput, onHostEvent, onHeartbeat.
                await push("control.on" + char.ToUpperInvariant(path[8]) + path[9..], data);
                return null;
        }
    }
}
