/*
 * Links a control client to either the main server connection or a regional WebSocket relay.
 * ServerControlTransport passes calls and subscriptions straight through to ServerConnection and
 * turns RpcException into ControlRpcException. RegionalControlTransport forwards most calls to an
 * authority transport, but sends input, host-event and heartbeat calls over a per-grant Session
 * socket and feeds incoming relay frames to local handlers. The active session and the set of
 * ended grant ids are shared state guarded by _gate; a failed or stopped grant cannot be used for
 * data again. On failure it dispatches control.onRevoked locally and asks the authority to revoke.
 */
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using Cydario.Core;

namespace Cydario.RemoteControl.Integration;

/// <summary>Production adapter from the authoritative server client to the pure controller.</summary>
public sealed class ServerControlTransport(ServerConnection connection) : IControlTransport
{
    /// <summary>The primary authenticated connection owned by the running app.</summary>
    public ServerConnection Connection => connection;

    /// <inheritdoc />
    public bool Connected => connection.Connected;

    /// <inheritdoc />
    public async Task<JsonNode?> CallAsync(string path, JsonNode input, CancellationToken cancellationToken = default)
    {
        // Only RpcException is translated, and its message and code are kept; any other exception
        // propagates unchanged.
        try
        {
            return await connection.MutateAsync(path, input, cancellationToken).ConfigureAwait(false);
        }
        catch (RpcException ex)
        {
            throw new ControlRpcException(ex.Message, ex.Code);
        }
    }

    /// <inheritdoc />
    public async Task<IDisposable> SubscribeAsync(string path, Action<JsonNode?> handler, CancellationToken cancellationToken = default)
    {
        // The token is checked only here, because the connection subscribe is given null rather
        // than this token.
        cancellationToken.ThrowIfCancellationRequested();
        var subscription = await connection.SubscribeAsync(path, handler, null).ConfigureAwait(false);
        return new Unsubscriber(connection, subscription);
    }

    private sealed class Unsubscriber(ServerConnection connection, int id) : IDisposable
    {
        /// <summary>
        /// An id of 0 counts as already disposed.
        /// </summary>
        private int _id = id;
        public void Dispose()
        {
            // Exchange with 0 makes Dispose idempotent: the first call gets the id and
            // unsubscribes without awaiting, and later calls see 0.
            var value = Interlocked.Exchange(ref _id, 0);
            if (value != 0) _ = connection.UnsubscribeAsync(value);
        }
    }
}

/// <summary>Local relay sidecar adapter from the controller API to regional WSS.</summary>
public sealed class RegionalControlTransport(IControlTransport authority, Func<ClientWebSocket>? socketFactory = null) : IControlTransport
{
    private static readonly JsonSerializerOptions WireJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly IControlTransport _authority = authority;
    private readonly Func<ClientWebSocket> _socketFactory = socketFactory ?? (() => new ClientWebSocket());
    /// <summary>
    /// Holds every local subscription, both relay-fed and authority-backed, keyed by an increasing
    /// id. Dispatch reads it, and emptying it stops the session.
    /// </summary>
    private readonly ConcurrentDictionary<int, (string Path, Action<JsonNode?> Handler)> _handlers = new();
    private readonly object _gate = new();
    /// <summary>
    /// Grant ids are added here and never removed, so once a grant has been stopped or has failed,
    /// data calls for it keep throwing.
    /// </summary>
    private readonly HashSet<string> _retired = [];
    private Session? _session;
    private int _id;

    /// <inheritdoc />
    public bool Connected => _authority.Connected;

    /// <summary>
    /// These call paths go over the relay socket, and the matching subscription paths below are fed
    /// only by relay frames.
    /// </summary>
    private static bool IsData(string path) => path is "control.input" or "control.hostEvent" or "control.heartbeat";
    private static bool IsDataSubscription(string path) => path is "control.onInput" or "control.onHostEvent" or "control.onHeartbeat";

    private void Dispatch(string path, JsonNode? data)
    {
        // Each handler gets its own deep clone, so one handler mutating the data cannot affect
        // another. A throwing handler is logged by exception type and the rest still run.
        foreach (var handler in _handlers.Values.Where(h => h.Path == path))
            try { handler.Handler(data?.DeepClone()); }
            catch (Exception ex) { Cydario.Core.AppLog.Write("control-relay", ex.GetType().Name); }
    }

    /// <summary>
    /// With no grant id, tears down whatever session is active. With an id, retires that id even if
    /// no session exists and tears down only a matching session.
    /// </summary>
    private void Stop(string? grantId = null)
    {
        lock (_gate)
        {
            if (grantId != null) _retired.Add(grantId);
            // Example: Stop("g2") while a g1 session runs retires g2 but leaves g1 connected.
            if (_session is { } current && (grantId == null || current.GrantId == grantId))
            {
                _retired.Add(current.GrantId);
                _session = null;
                current.Dispose();
            }
        }
    }

    private void Fail(Session session)
    {
        lock (_gate)
        {
            // Both Run's finally and CallAsync's catch call Fail, and only the first call while
            // this session is still current emits the revoked event. A session already cleared by
            // Stop produces none.
            if (!ReferenceEquals(_session, session)) return;
            _retired.Add(session.GrantId);
            _session = null;
            session.Dispose();
        }
        // Built after the lock is released, so handlers and the revoke call run without holding
        // _gate.
        var event_ = new JsonObject { ["grantId"] = session.GrantId, ["workerEpoch"] = session.Epoch, ["reason"] = "disconnected" };
        Dispatch("control.onRevoked", event_);
        _ = RevokeFailedAsync(event_);
    }

    private async Task RevokeFailedAsync(JsonObject envelope)
    {
        try
        {
            // The revoke is capped at 2 seconds and any error is swallowed, since the local
            // revoked event has already been dispatched.
            using var stop = new CancellationTokenSource(2_000);
            await _authority.CallAsync("control.revoke", envelope, stop.Token);
        }
        catch
        {
        }
    }

    /// <inheritdoc />
    public async Task<JsonNode?> CallAsync(string path, JsonNode input, CancellationToken cancellationToken = default)
    {
        // A cursor event whose png string is longer than 10,924 characters is dropped entirely and
        // returns null without reaching the relay or authority.
        if (path == "control.hostEvent" && input?["message"]?["k"]?.GetValue<string>() == "cursor" &&
            input["message"]?["png"]?.GetValue<string>()?.Length > 10_924)
        {
            Cydario.Core.AppLog.Write("control-relay", "large cursor bitmap omitted; retaining default pointer");
            return null;
        }
        if (path is "control.request" or "control.respond")
        {
            // The offer is cloned, so adding regionalRelay does not change the caller's node.
            var offer = input?.DeepClone()?.AsObject() ?? throw new InvalidDataException("Missing control offer");
            offer["regionalRelay"] = true;
            return await _authority.CallAsync(path, offer, cancellationToken).ConfigureAwait(false);
        }
        // The grant is retired locally before forwarding, so later data calls for it throw even if
        // the authority call fails.
        if (path == "control.revoke") Stop(input?["grantId"]?.GetValue<string>());
        if (!IsData(path)) return await _authority.CallAsync(path, input!, cancellationToken).ConfigureAwait(false);

        var grantId = input?["grantId"]?.GetValue<string>() ?? throw new InvalidDataException("Missing grant");
        // workerEpoch must be present and numeric.
        var epoch = input["workerEpoch"]!.GetValue<long>();
        Session session;
        lock (_gate)
        {
            if (_retired.Contains(grantId)) throw new IOException("Control ended; fresh consent is required");
            // The first data call lazily creates the session for its grant and epoch, which begins
            // connecting in the background.
            _session ??= new Session(this, grantId, epoch);
            session = _session;
            // Example: with a g1/epoch 3 session active, a call for g1/epoch 4 throws here and
            // leaves the session untouched.
            if (session.GrantId != grantId || session.Epoch != epoch) throw new InvalidOperationException("A different control grant is active");
        }
        try
        {
            // Waits up to 5 seconds for the relay's ready message. Ready faults if Run fails and
            // is canceled when the session is disposed.
            await session.Ready.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            await session.Send(new JsonObject { ["path"] = path, ["input"] = input.DeepClone() }, cancellationToken).ConfigureAwait(false);
            // Relay sends are one-way, so no result is awaited or returned.
            return null;
        }
        catch
        {
            // Any failure, including the ready timeout or caller cancellation, retires the grant,
            // so the next call for it throws IOException.
            Fail(session);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<IDisposable> SubscribeAsync(string path, Action<JsonNode?> handler, CancellationToken cancellationToken = default)
    {
        var id = Interlocked.Increment(ref _id);
        // Registered before the remote subscribe so the handler is in place before any callback
        // arrives. It is removed again if the subscribe throws.
        _handlers[id] = (path, handler);
        IDisposable? remote = null;
        try
        {
            if (!IsDataSubscription(path))
                remote = await _authority.SubscribeAsync(path, data =>
                {
                    // A revocation from the authority stops a matching relay session before the
                    // caller's handler sees it.
                    if (path == "control.onRevoked") Stop(data?["grantId"]?.GetValue<string>());
                    handler(data);
                }, cancellationToken).ConfigureAwait(false);
            return new Subscription(() =>
            {
                remote?.Dispose();
                _handlers.TryRemove(id, out _);
                // Dropping the last subscription stops and retires whatever session is active.
                if (_handlers.IsEmpty) Stop();
            });
        }
        catch
        {
            _handlers.TryRemove(id, out _);
            throw;
        }
    }

    private sealed class Subscription(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;
        /// <summary>
        /// Exchange ensures the dispose action runs at most once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }

    private sealed class Session : IDisposable
    {
        private readonly RegionalControlTransport _owner;
        private readonly ClientWebSocket _socket;
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Serializes SendAsync, since ClientWebSocket allows only one outstanding send at a time.
        /// </summary>
        private readonly SemaphoreSlim _send = new(1, 1);
        /// <summary>
        /// Continuations run asynchronously, so callers waiting on Ready do not resume inline
        /// inside the reader loop.
        /// </summary>
        private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Highest input seq seen so far, reported in every ticket request.
        /// </summary>
        private long _receivedSeq;
        private string? _url;
        public string GrantId { get; }
        public long Epoch { get; }
        public Task Ready => _ready.Task;

        public Session(RegionalControlTransport owner, string grantId, long epoch)
        {
            _owner = owner;
            _socket = owner._socketFactory();
            GrantId = grantId;
            Epoch = epoch;
            // Run starts on the thread pool, because the constructor is called while _gate is
            // held.
            _ = Task.Run(Run);
        }

        /// <summary>
        /// Each ticket request gets 2.5 seconds and ends early if the session stops. A null reply
        /// throws.
        /// </summary>
        private async Task<JsonNode> Ticket()
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            timeout.CancelAfter(2_500);
            return await _owner._authority.CallAsync("control.relay", new JsonObject
            {
                ["grantId"] = GrantId,
                ["workerEpoch"] = Epoch,
                ["receivedSeq"] = Interlocked.Read(ref _receivedSeq)
            }, timeout.Token).ConfigureAwait(false) ?? throw new InvalidDataException("No regional relay ticket");
        }

        private async Task Authenticate(JsonNode ticket)
        {
            // Every refreshed ticket must carry the same url as the first one, and a change fails
            // the session. In Run, _url is set from the same ticket first, so the initial check
            // passes.
            if (ticket["url"]?.GetValue<string>() != _url) throw new InvalidDataException("Control route changed; new consent required");
            await Send(new JsonObject { ["type"] = "auth", ["ticket"] = ticket["ticket"]?.DeepClone() }, _stop.Token).ConfigureAwait(false);
        }

        private async Task Run()
        {
            try
            {
                var ticket = await Ticket().ConfigureAwait(false);
                _url = ticket["url"]!.GetValue<string>();
                var endpoint = new Uri(_url);
                // Only a wss URL with no user info, query or fragment, and the exact path
                // /control/ws, is accepted.
                if (endpoint.Scheme != "wss" || endpoint.UserInfo.Length != 0 || endpoint.AbsolutePath != "/control/ws" ||
                    endpoint.Query.Length != 0 || endpoint.Fragment.Length != 0) throw new InvalidDataException("Invalid regional endpoint");
                using (var connect = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
                {
                    connect.CancelAfter(2_500);
                    await _socket.ConnectAsync(endpoint, connect.Token).ConfigureAwait(false);
                }
                await Authenticate(ticket).ConfigureAwait(false);
                Cydario.Core.AppLog.Write("control-relay", $"node={ticket["node"]} regional WSS connected; no input fallback");
                var refresh = Refresh();
                // Read runs until an error or stop. Cancelling _stop then ends the Refresh loop,
                // and only its cancellation is swallowed.
                try { await Read().ConfigureAwait(false); }
                finally { _stop.Cancel(); try { await refresh.ConfigureAwait(false); } catch (OperationCanceledException) { } }
            }
            catch (Exception ex)
            {
                // Faults Ready only if it has not already completed, so waiting callers get
                // IOException.
                _ready.TrySetException(new IOException("Regional remote control connection ended", ex));
            }
            finally
            {
                // Always reached. It has no effect if the owner no longer holds this session.
                _owner.Fail(this);
            }
        }

        private async Task Refresh()
        {
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    await Task.Delay(2_000, _stop.Token).ConfigureAwait(false);
                    // Re-authenticates every 2 seconds with a fresh ticket on the same socket. Any
                    // failure aborts the socket, which makes Read throw.
                    await Authenticate(await Ticket().ConfigureAwait(false)).ConfigureAwait(false);
                }
            }
            catch
            {
                _socket.Abort();
                throw;
            }
        }

        private async Task Read()
        {
            // Fragments of one message build up in this 512 KiB buffer. A message that fills it
            // without ending throws.
            var buffer = new byte[512 * 1024];
            while (!_stop.IsCancellationRequested)
            {
                int length = 0; WebSocketReceiveResult result;
                do
                {
                    if (length == buffer.Length) throw new InvalidDataException("Control relay frame too large");
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), _stop.Token).ConfigureAwait(false);
                    // A close or binary frame ends the session.
                    if (result.MessageType != WebSocketMessageType.Text) throw new IOException("Control relay closed");
                    length += result.Count;
                } while (!result.EndOfMessage);
                var message = JsonNode.Parse(buffer.AsSpan(0, length)) ?? throw new InvalidDataException("Invalid relay message");
                // Completes Ready, and repeated ready messages have no effect.
                if (message["type"]?.GetValue<string>() == "ready") { _ready.TrySetResult(); continue; }
                var path = message["path"]?.GetValue<string>() ?? ""; var data = message["data"];
                // The envelope must use a relay subscription path and carry this grant and epoch,
                // otherwise the session fails.
                if (!RegionalControlTransport.IsDataSubscription(path) || data?["grantId"]?.GetValue<string>() != GrantId ||
                    data?["workerEpoch"]?.GetValue<long>() != Epoch) throw new InvalidDataException("Unexpected regional control envelope");
                if (path == "control.onInput" && data!["events"] is JsonArray array)
                    foreach (var item in array)
                        Interlocked.Exchange(ref _receivedSeq, Math.Max(Interlocked.Read(ref _receivedSeq), item?["seq"]?.GetValue<long>() ?? 0));
                _owner.Dispatch(path, data);
            }
        }

        public async Task Send(JsonObject data, CancellationToken token)
        {
            var bytes = Encoding.UTF8.GetBytes(data.ToJsonString(WireJson));
            // The limit is measured on the UTF-8 bytes of the whole envelope: 512 KiB for host
            // events and 64 KiB otherwise.
            int limit = data["path"]?.GetValue<string>() == "control.hostEvent" ? 512 * 1024 : 64 * 1024;
            if (bytes.Length > limit) throw new InvalidDataException("Control frame too large");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, _stop.Token);
            // One second covers both waiting for the semaphore and the send itself.
            timeout.CancelAfter(1_000);
            await _send.WaitAsync(timeout.Token).ConfigureAwait(false);
            try { await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, timeout.Token).ConfigureAwait(false); }
            finally { _send.Release(); }
        }

        public void Dispose()
        {
            // Stops the refresh and read loops, aborts the socket and cancels Ready if it is still
            // pending. Stop and Fail call this under _gate.
            _stop.Cancel(); _socket.Abort(); _ready.TrySetCanceled();
        }
    }
}

/// <summary>Shared log adapter over the application log.</summary>
public sealed class AppLogControlLog : IControlLog
{
    /// <summary>Process-wide adapter.</summary>
    public static readonly AppLogControlLog Instance = new();
    /// <inheritdoc />
    public void Write(string area, string message) => Cydario.Core.AppLog.Write(area, message);
}
