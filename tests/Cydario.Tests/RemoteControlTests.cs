using System.Text.Json.Nodes;
using Cydario.RemoteControl;
using Xunit;

namespace Cydario.Tests;

public class RemoteControlTests
{
    // ---- jobs: request, grant, input, heartbeat, revoke, local shortcut, local input ----

    [Fact]
    public async Task GrantedViewerInputIsQueuedSentDecodedAndInjected()
    {
        var s = await GrantedAsync();
        Assert.Equal(s.Host.Grant!.GrantId, s.Viewer.Grant!.GrantId);
        Assert.Equal(ControlCapability.Mouse | ControlCapability.Keyboard | ControlCapability.Text, s.Host.Grant.Caps);

        Assert.True(s.Viewer.Pointer(1, 0));
        Assert.True(s.Viewer.Button(ControlMouseButton.Left, true));
        Assert.True(s.Viewer.Key(0x1E, false, true));
        Assert.True(s.Viewer.Text("hé"));
        Assert.True(s.Viewer.FlushDue);
        Assert.True(await s.Viewer.FlushAsync());

        Assert.Equal(new[] { "move 1919,0", "button Left True", "key 30 False True", "text hé" }, s.Backend.Calls);
    }

    [Fact]
    public async Task TextLargerThanOneBatchGoesOutOverSeveralFlushes()
    {
        var s = await GrantedAsync();
        Assert.True(s.Viewer.Text(new string('a', 20_000)));
        var flushes = 0;
        while (s.Viewer.FlushDue) { Assert.True(await s.Viewer.FlushAsync()); flushes++; }

        Assert.Equal(2, flushes);
        Assert.Equal(20_000, s.Backend.Calls.Sum(c => c.Length - "text ".Length));
        Assert.Equal(ControlState.Active, s.Host.State);
    }

    [Fact]
    public async Task SilentViewerTimesOutAndHeldKeysAreReleased()
    {
        var s = await GrantedAsync();
        s.Viewer.Key(0x1D, false, true);
        await s.Viewer.FlushAsync();

        // Answered probes keep the grant alive past the timeout.
        s.Clock.NowMs += 2000; s.Host.Pump();
        s.Clock.NowMs += 2000; s.Host.Pump();
        Assert.Equal(ControlState.Active, s.Host.State);

        s.Relay.Dropped.Add("control.heartbeat");
        s.Clock.NowMs += ControlTimeouts.ChannelSilenceMs + 1;
        s.Host.Pump();

        Assert.Equal(ControlRevokeReason.Disconnected, s.Host.ClosedReason);
        Assert.Equal("heartbeat", s.Host.ClosedMessage);
        Assert.Equal("key 29 False False", s.Backend.Calls[^1]);
        Assert.Equal(ControlState.Idle, s.Viewer.State);
    }

    [Fact]
    public async Task ViewerRevokeEndsHostGrantAndReleasesButtons()
    {
        var s = await GrantedAsync();
        s.Viewer.Button(ControlMouseButton.Right, true);
        await s.Viewer.FlushAsync();

        await s.Viewer.CloseAsync(ControlRevokeReason.Viewer);

        Assert.Equal(ControlState.Idle, s.Host.State);
        Assert.Equal(ControlRevokeReason.Viewer, s.Host.ClosedReason);
        Assert.Equal("button Right False", s.Backend.Calls[^1]);
    }

    [Fact]
    public async Task LocalShortcutStaysOnTheViewer()
    {
        var s = await GrantedAsync();
        LocalShortcut? pressed = null;
        s.Viewer.LocalShortcutPressed += shortcut => pressed = shortcut;
        var ctrlAlt = ControlModifiers.Control | ControlModifiers.Alt;

        Assert.False(s.Viewer.Key(0x58, false, true, ctrlAlt));
        Assert.False(s.Viewer.Key(0x58, false, false, ctrlAlt));

        Assert.Same(LocalHotkeyFilter.ReleaseControl, pressed);
        Assert.False(s.Viewer.FlushDue);
        Assert.True(s.Viewer.Key(0x58, false, true));
    }

    [Fact]
    public async Task LocalInputPausesHostAndQuietResumesIt()
    {
        var s = await GrantedAsync();
        var arbiter = new LocalInputArbiter(s.Clock, new LocalInputArbiterOptions());
        arbiter.PauseRequested += () => s.Host.Pause("local_input");
        arbiter.ResumeRequested += () => s.Host.Resume();
        var changes = 0;
        s.Host.PauseChanged += () => changes++;
        s.Viewer.Key(0x1E, false, true);
        await s.Viewer.FlushAsync();

        arbiter.Observe(0x41);
        Assert.True(s.Host.IsPaused);
        Assert.Equal("key 30 False False", s.Backend.Calls[^1]);
        s.Viewer.Key(0x1F, false, true);
        await s.Viewer.FlushAsync();
        Assert.Equal("key 30 False False", s.Backend.Calls[^1]);

        s.Clock.NowMs += 2000;
        arbiter.Tick();
        s.Viewer.Key(0x20, false, true);
        await s.Viewer.FlushAsync();

        Assert.Equal(2, changes);
        Assert.Equal(ControlState.Active, s.Host.State);
        Assert.Equal("key 32 False True", s.Backend.Calls[^1]);
    }

    // ---- rules: arbitration, batching, injection ----

    [Fact]
    public void ArbiterPausesOncePerConflictAndRevokesOnRepeatsOrDangerousKeys()
    {
        var clock = new TestClock();
        var arbiter = new LocalInputArbiter(clock, new LocalInputArbiterOptions());
        var log = new List<string>();
        arbiter.PauseRequested += () => log.Add("pause");
        arbiter.ResumeRequested += () => log.Add("resume");
        arbiter.RevokeRequested += reason => log.Add(reason.ToString());

        arbiter.Observe(0x41); arbiter.Observe();
        clock.NowMs += 1999; arbiter.Tick();
        clock.NowMs += 1; arbiter.Tick();
        arbiter.Observe();
        clock.NowMs += 2000; arbiter.Tick();
        arbiter.Observe();
        arbiter.Observe(0x5B);

        Assert.Equal(new[] { "pause", "resume", "pause", "resume", "RepeatedConflicts", "DangerousKey" }, log);
    }

    [Fact]
    public void QueueCoalescesAtTheTailOnly()
    {
        var q = new InputBatchQueue();
        Assert.Equal(QueueAdmission.Accepted, q.Enqueue(0, new PointerEvent(1, 1, .1, .1)));
        Assert.Equal(QueueAdmission.Coalesced, q.Enqueue(1, new PointerEvent(2, 1, .2, .2)));
        Assert.Equal(QueueAdmission.Accepted, q.Enqueue(2, new WheelEvent(3, 1, 0, 120, false)));
        Assert.Equal(QueueAdmission.Coalesced, q.Enqueue(3, new WheelEvent(4, 1, 0, 120, false)));
        Assert.Equal(QueueAdmission.Accepted, q.Enqueue(4, new ButtonEvent(5, 1, ControlMouseButton.Left, true) { ReliableSeq = 1 }));
        Assert.Equal(QueueAdmission.Accepted, q.Enqueue(5, new PointerEvent(6, 1, .3, .3)));
        Assert.Equal(QueueAdmission.Accepted, q.Enqueue(6, new PingEvent(7, 6) { ReliableSeq = 2 }));
        Assert.Equal(QueueAdmission.Coalesced, q.Enqueue(7, new PingEvent(8, 7) { ReliableSeq = 3 }));
        Assert.Equal(QueueAdmission.DroppedStale, q.Enqueue(8, new PointerEvent(9, 0, .4, .4)));

        var batch = q.Drain();
        Assert.Equal(new long[] { 2, 4, 5, 6, 8 }, batch.Select(e => e.Seq));
        Assert.Equal(240, ((WheelEvent)batch[1]).DeltaY);
        Assert.Equal((2L, 3L), (batch[4].ReliableSeq, batch[4].ReliableEnd));
        Assert.Empty(q.Drain());
    }

    [Fact]
    public void QueueOverflowsAtItsLimitAndDrainsInHostSizedBatches()
    {
        var q = new InputBatchQueue();
        for (var i = 1; i <= ControlLimits.MaxQueueEvents; i++)
            Assert.Equal(QueueAdmission.Accepted, q.Enqueue(0, new KeyEvent(i, 0x1E, false, i % 2 == 1, ControlModifiers.None)));
        Assert.Equal(QueueAdmission.Overflow, q.Enqueue(0, new KeyEvent(257, 0x1E, false, true, ControlModifiers.None)));
        Assert.True(q.Overflow);
        // 256 keys cost 96 each by the host's measure: 170 fit one 16 KiB batch.
        Assert.Equal(170, q.Drain(ControlLimits.MaxBatchBytes).Count);
        Assert.Equal(86, q.Drain().Count);
        Assert.False(q.Overflow);
    }

    [Fact]
    public void StalePointersAreDroppedAndOverdueReliableInputIsReported()
    {
        var q = new InputBatchQueue();
        q.Enqueue(0, new PointerEvent(1, 1, .5, .5));
        q.Enqueue(0, new KeyEvent(2, 0x1E, false, true, ControlModifiers.None) { ReliableSeq = 1 });

        Assert.Equal(0, q.DropStalePointers(ControlLimits.PointerMaxDwellMs));
        Assert.Equal(1, q.DropStalePointers(ControlLimits.PointerMaxDwellMs + 1));
        Assert.False(q.HasOverdueReliable(ControlLimits.ReliableMaxDwellMs));
        Assert.True(q.HasOverdueReliable(ControlLimits.ReliableMaxDwellMs + 1));
    }

    [Fact]
    public void InjectorAppliesOnlyArmedGrantedCurrentInput()
    {
        var backend = new RecordingBackend();
        var gate = new GeometryGate();
        var injector = new InputInjector(backend, gate);
        var gen = gate.Update(Screen);

        injector.Apply(new PointerEvent(1, gen, 0, 0));
        injector.Begin(ControlCapability.Mouse, 1);
        injector.Apply(new KeyEvent(2, 0x1E, false, true, ControlModifiers.None));
        injector.Apply(new PointerEvent(3, gen - 1, 0, 0));
        injector.Apply(new PointerEvent(4, gen, 0, 1));
        gate.Update(Screen);
        injector.Apply(new ButtonEvent(5, gen, ControlMouseButton.Left, true));

        Assert.Equal(new[] { "move 0,1079" }, backend.Calls);
    }

    [Fact]
    public void InjectorReleasesHeldKeysAndButtonsAndReportsBackendFailure()
    {
        var backend = new RecordingBackend();
        var health = new ControlHealth();
        var injector = new InputInjector(backend, new GeometryGate(), null, health);
        var failed = 0;
        injector.BackendFailed += () => failed++;
        injector.Begin(ControlCapability.Mouse | ControlCapability.Keyboard, 1);
        injector.Apply(new KeyEvent(1, 0x1D, false, true, ControlModifiers.None));
        injector.Apply(new KeyEvent(2, 0x38, ControlKeyPrefix.E0, true, ControlModifiers.None));
        injector.Apply(new KeyEvent(3, 0x1D, false, false, ControlModifiers.None));
        injector.Apply(new ButtonEvent(4, 0, ControlMouseButton.Right, true));
        backend.Calls.Clear();

        injector.End();
        injector.Apply(new KeyEvent(5, 0x1E, false, true, ControlModifiers.None));
        Assert.Equal(new[] { "key 56 True False", "button Right False" }, backend.Calls);
        Assert.Equal(2, health.Released);

        injector.Begin(ControlCapability.Keyboard, 2);
        backend.Fail = true;
        injector.Apply(new KeyEvent(6, 0x1E, false, true, ControlModifiers.None));
        Assert.Equal(1, failed);
    }

    [Fact]
    public void AuditReadKeepsRecordsAfterATornLine()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jsonl");
        var audit = new ControlAudit(path);
        var now = DateTimeOffset.UtcNow;
        audit.Append(new ControlAuditEntry("g1", "s", "h", "v", ControlCapability.Mouse, now, now, ControlRevokeReason.Viewer));
        File.AppendAllText(path, "{\"grant\":\"g2\",\"sha" + Environment.NewLine);
        audit.Append(new ControlAuditEntry("g3", "s", "h", "v", ControlCapability.Mouse, now, now, ControlRevokeReason.Viewer));
        try { Assert.Equal(new[] { "g1", "g3" }, audit.Read().Select(o => o["grant"]!.GetValue<string>())); }
        finally { File.Delete(path); }
    }

    // ---- helpers ----

    static readonly ScreenGeometry Screen = new(0, [new MonitorGeometry("m1", 0, 0, 1920, 1080, 96, 1)],
        new CapturedRegion("m1", 0, 0, 1920, 1080, false), true);

    sealed record Session(Relay Relay, HostSession Host, ViewerSession Viewer, RecordingBackend Backend, TestClock Clock);

    /// <summary>A host and a viewer over one relay, with control requested, consented and granted.</summary>
    static async Task<Session> GrantedAsync()
    {
        var clock = new TestClock();
        var relay = new Relay();
        var backend = new RecordingBackend();
        var host = new HostSession(relay.Host, clock, new InputInjector(backend, new GeometryGate())) { LocalId = "host" };
        host.SeedGeometry(Screen);
        await host.StartAsync();
        var viewer = new ViewerSession(relay.Viewer, clock);

        var request = viewer.RequestAsync("share-1", ControlCapability.Mouse | ControlCapability.Keyboard | ControlCapability.Text);
        Assert.NotNull(host.Pending);
        Assert.True(await host.RespondAsync(true, ControlCapabilities.Implemented));
        Assert.NotNull(await request);
        Assert.Equal(ControlState.Active, viewer.State);
        return new Session(relay, host, viewer, backend, clock);
    }

    sealed class TestClock : IControlClock
    {
        public long NowMs { get; set; } = 1000;
    }

    /// <summary>Stands for the operating system's input API.</summary>
    sealed class RecordingBackend : ISendInputBackend
    {
        public List<string> Calls { get; } = [];
        public bool Fail { get; set; }
        void Record(string call) { if (Fail) throw new InvalidOperationException("backend gone"); Calls.Add(call); }
        public void MouseMove(int px, int py) => Record($"move {px},{py}");
        public void MouseButton(ControlMouseButton button, bool down) => Record($"button {button} {down}");
        public void Wheel(int deltaX, int deltaY, bool precise) => Record($"wheel {deltaX},{deltaY}");
        public void Key(int scanCode, bool extended, bool down) => Record($"key {scanCode} {extended} {down}");
        public void Text(string utf8) => Record($"text {utf8}");
    }

    /// <summary>
    /// The server between two in-memory transports: commands from one end arrive, synchronously,
    /// as events at the other, and consent turns into a grant with a worker epoch and lease.
    /// </summary>
    sealed class Relay
    {
        public Relay() { Host = new Endpoint(this); Viewer = new Endpoint(this); }
        public Endpoint Host { get; }
        public Endpoint Viewer { get; }
        public HashSet<string> Dropped { get; } = [];
        JsonObject _request = new(), _respond = new();

        JsonNode? Handle(Endpoint from, string path, JsonNode input)
        {
            var to = from == Host ? Viewer : Host;
            var data = Wire(input);
            if (Dropped.Contains(path)) return null;
            switch (path)
            {
                case "control.request":
                    _request = data;
                    data["grantId"] = "grant-1";
                    to.Raise("control.onRequested", data);
                    return null;
                case "control.respond":
                    _respond = data;
                    return Wire(new JsonObject { ["workerEpoch"] = 7, ["leaseVersion"] = 1, ["leaseDurationMs"] = 60_000 });
                case "control.ready":
                    to.Raise("control.onGranted", Wire(new JsonObject
                    {
                        ["requestId"] = _request["requestId"]!.DeepClone(), ["grantId"] = "grant-1", ["shareId"] = "share-1",
                        ["hostId"] = "host", ["granteeId"] = "viewer", ["protocolVersion"] = 2, ["keySpace"] = "scancode1",
                        ["offeredCaps"] = _respond["hostOfferedCaps"]!.DeepClone(), ["requiredCaps"] = _respond["hostRequiredCaps"]!.DeepClone(),
                        ["geometry"] = _respond["geometry"]?.DeepClone(), ["workerEpoch"] = 7, ["leaseVersion"] = 1, ["leaseDurationMs"] = 60_000,
                    }));
                    return null;
                default:
                    to.Raise(path == "control.revoke" ? "control.onRevoked" : "control.on" + char.ToUpperInvariant(path[8]) + path[9..], data);
                    return null;
            }
        }

        /// <summary>Through JSON text, as over the network, so numbers read back in any width.</summary>
        static JsonObject Wire(JsonNode node) => JsonNode.Parse(node.ToJsonString())!.AsObject();

        public sealed class Endpoint(Relay relay) : IControlTransport
        {
            readonly Dictionary<string, Action<JsonNode?>> _handlers = [];
            public bool Connected => true;
            public void Raise(string path, JsonNode data) { if (_handlers.TryGetValue(path, out var h)) h(data); }
            public Task<JsonNode?> CallAsync(string path, JsonNode input, CancellationToken cancellationToken = default)
                => Task.FromResult(relay.Handle(this, path, input));
            public Task<IDisposable> SubscribeAsync(string path, Action<JsonNode?> handler, CancellationToken cancellationToken = default)
            {
                _handlers[path] = handler;
                return Task.FromResult<IDisposable>(new Unsubscribe(() => _handlers.Remove(path)));
            }
        }

        sealed class Unsubscribe(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}
