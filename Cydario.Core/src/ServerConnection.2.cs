/*
 * Runs one WebSocket RPC session to a server. LoginAsync gets a token over HTTPS. ConnectAsync
 * opens the socket, sends that token, starts the read loop and initializes the session. Requests
 * and subscriptions share one id counter. Each waits on an entry in _requests that Dispatch
 * completes from the read loop, and subscription data goes to callbacks in _subscriptions. When
 * the server reports regional read protocol 1, queries may be answered by RegionalReadClient
 * instead of the socket, and mutations notify it. When the loop ends, every pending request fails
 * and Disconnected fires unless the connection was disposed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;

namespace Cydario.Core;

public sealed class RpcException(string message, string code = "") : Exception(message)
{
    public string Code { get; } = code;
    /// <summary>
    /// True only for code FORBIDDEN together with the exact message "Invalid password", compared
    /// ignoring case.
    /// </summary>
    public bool RequiresServerPassword =>
        Code == "FORBIDDEN" && string.Equals(Message, "Invalid password", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Reported through Disconnected when the server closes the socket with status 4003.
/// </summary>
public sealed class SessionReplacedException() :
    IOException(Localization.T("账号已在其他网页或客户端登录，请在需要使用的设备上重新登录。"));

public sealed class ServerConnection : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// ClientWebSocket allows only one send at a time, so every send holds this lock.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Pending calls keyed by id; RequestAsync and SubscribeAsync register here and remove the
    /// entry once the call finishes or fails.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> _requests = new();
    /// <summary>
    /// Live subscription callbacks by id; removed on unsubscribe, a "stopped" result or an error.
    /// </summary>
    private readonly ConcurrentDictionary<int, Action<JsonNode?>> _subscriptions = new();
    /// <summary>
    /// Cancelled on dispose; stops the read loop, pending sends and regional reads.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private Task? _reader;
    /// <summary>
    /// Incremented with Interlocked, so the first id is 1 and ids never repeat within one
    /// connection.
    /// </summary>
    private int _nextId;
    private bool _disposed;
    /// <summary>
    /// Created only when the server reports regionalReadProtocol 1.
    /// </summary>
    private RegionalReadClient? _regionalReads;

    /// <summary>
    /// Empty while regional reads are not active.
    /// </summary>
    public string BusinessReadNode => _regionalReads?.ActiveNode ?? "";

    /// <summary>
    /// Raised from the read loop with the failure, or null after a clean close; not raised once
    /// disposed.
    /// </summary>
    public event Action<Exception?>? Disconnected;
    /// <summary>
    /// Raised with the error message when a subscription that has already started receives an
    /// error.
    /// </summary>
    public event Action<string>? SubscriptionError;

    public static Uri ValidateServer(string address)
    {
        // Needs an absolute https address without user info; surrounding whitespace is ignored.
        if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new ArgumentException(Localization.T("服务器地址必须是有效的 HTTPS 地址。"));
        }

        return new Uri(uri.GetLeftPart(UriPartial.Authority));
    }

    public static async Task<string> LoginAsync(string server, string identity, string password,
        string? invite = null, CancellationToken cancellationToken = default)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        var request = new JsonObject
        {
            ["identity"] = identity.Trim().ToLowerInvariant(),
            ["password"] = password
        };

        // The invite is sent only when it is not blank.
        if (!string.IsNullOrWhiteSpace(invite))
        {
            request["invite"] = invite.Trim();
        }

        using var response = await client.PostAsJsonAsync(new Uri(ValidateServer(server), "/login"), request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonObject? json;
        // A body that is not JSON is treated as no JSON, so a status-based message can still be
        // built.
        try { json = JsonNode.Parse(body) as JsonObject; } catch (JsonException) { json = null; }
        var token = Json.Str(json?["token"]);

        // A success status without a token still counts as a failure.
        if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(token))
        {
            // Status 429 gets a fixed message whatever the body says.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new RpcException(Localization.T("登录次数过多，请稍后再试。"));
            }

            // Looks for a message first in "message", then "error", then the values of the
            // "errors" object joined by newlines.
            var message = Json.Str(json?["message"]);
            if (message.Length == 0)
            {
                message = Json.Str(json?["error"]);
            }

            if (message.Length == 0)
            {
                message = string.Join('\n', (Json.Obj(json?["errors"]) ?? []).Select(p => Json.Str(p.Value)));
            }

            // If no text was found, the message carries the numeric status code.
            throw new RpcException(message.Length > 0 ? message :
                Localization.F("登录失败（{0}）。", (int)response.StatusCode));
        }

        return token;
    }

    public async Task<JsonNode?> ConnectAsync(string server, string token, string? serverPassword = null,
        CancellationToken cancellationToken = default)
    {
        // Same host and port as the validated server, switched to wss.
        var builder = new UriBuilder(ValidateServer(server)) { Scheme = "wss", Query = "connectionParams=1", Path = "/" };
        _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
        _socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(10);
        using var connectToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        // Connecting may take at most 25 seconds and is also cancelled by dispose.
        connectToken.CancelAfter(TimeSpan.FromSeconds(25));
        await _socket.ConnectAsync(builder.Uri, connectToken.Token);
        // The token goes out as the first message. The read loop must start before any query,
        // because only Dispatch completes replies.
        await SendAsync(new { connectionParams = new { token } });
        _reader = ReadLoopAsync();

        try
        {
            // Servers that answer others.initialize with NOT_FOUND are joined through handshake
            // and joinServer instead.
            var initialized = await QueryAsync("others.initialize", InitializationInput(Localization.Language, serverPassword));
            // Regional reads start only when the reported protocol is exactly 1.
            if (Json.Int(initialized?["regionalReadProtocol"]) == 1) StartRegionalReads();
            return initialized;
        }
        catch (RpcException e) when (e.Code == "NOT_FOUND")
        {
            var handshake = await QueryAsync("others.handshake");
            var request = new JsonObject
            {
                ["handshakeHash"] = handshake is null ? null : Json.Str(handshake["handshakeHash"]),
                ["locale"] = Localization.Language
            };
            // Here an empty password is left out, while InitializationInput sends any password
            // that is not null.
            if (!string.IsNullOrEmpty(serverPassword))
            {
                request["password"] = serverPassword;
            }
            var joined = await QueryAsync("others.joinServer", request);
            if (Json.Int(joined?["regionalReadProtocol"]) == 1) StartRegionalReads();
            return joined;
        }
    }

    /// <summary>
    /// Adds the password whenever it is not null, even when empty.
    /// </summary>
    public static JsonObject InitializationInput(string locale, string? serverPassword = null)
    {
        var request = new JsonObject { ["locale"] = locale };
        if (serverPassword is not null) request["password"] = serverPassword;
        return request;
    }

    private void StartRegionalReads()
    {
        // These delegates call RequestAsync directly, so the regional client's own calls never
        // pass back through QueryAsync, and they use the connection lifetime token.
        _regionalReads = new RegionalReadClient(
            (path, input) => RequestAsync("query", path, input, _lifetime.Token),
            (path, input) => RequestAsync("mutation", path, input, _lifetime.Token),
            _lifetime.Token);
        _ = _regionalReads.ConfigureAsync();
    }

    public async Task<JsonNode?> QueryAsync(string path, object? input = null,
        CancellationToken cancellationToken = default)
    {
        // A regional result is used only when marked Eligible; otherwise the query goes over the
        // socket.
        if (_regionalReads is { } reads &&
            await reads.TryQueryAsync(path, input, cancellationToken) is { Eligible: true } regional)
        {
            return regional.Value;
        }
        return await RequestAsync("query", path, input, cancellationToken);
    }

    public async Task<JsonNode?> MutateAsync(string path, object? input = null,
        CancellationToken cancellationToken = default)
    {
        // The regional client is notified both before and after the write, including when the
        // mutation fails.
        _regionalReads?.NotifyWrite(path);
        try { return await RequestAsync("mutation", path, input, cancellationToken); }
        finally { _regionalReads?.NotifyWrite(path); }
    }

    private async Task<JsonNode?> RequestAsync(string method, string path, object? input,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously so that completing this from Dispatch does not run the
        // caller's code on the read loop.
        var completion = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending so that a fast reply already finds its entry.
        _requests[id] = completion;

        try
        {
            await SendRequestAsync(id, method, path, input);
            // Waits at most 25 seconds, then fails with a timeout; the finally removes the entry
            // in every case.
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(25), cancellationToken);
        }
        finally
        {
            _requests.TryRemove(id, out _);
        }
    }

    public async Task<int> SubscribeAsync(string path, Action<JsonNode?> callback, object? input = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        var started = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The callback is registered before sending so data that arrives right after "started"
        // reaches it.
        _subscriptions[id] = callback;
        _requests[id] = started;

        try
        {
            await SendRequestAsync(id, "subscription", path, input);
            // Waits for the "started" result, which Dispatch answers with null. Only dispose
            // cancels this wait, besides the 25 second timeout.
            await started.Task.WaitAsync(TimeSpan.FromSeconds(25), _lifetime.Token);
            return id;
        }
        catch
        {
            // A failed start drops the callback. After success only the _requests entry is
            // removed, so later errors for this id reach SubscriptionError.
            _subscriptions.TryRemove(id, out _);
            throw;
        }
        finally
        {
            _requests.TryRemove(id, out _);
        }
    }

    public async Task UnsubscribeAsync(int id)
    {
        // An unknown id does nothing; the stop message is sent only while the socket is open.
        if (_subscriptions.TryRemove(id, out _) && Connected)
        {
            await SendAsync(new { id, method = "subscription.stop" });
        }
    }

    private Task SendRequestAsync(int id, string method, string path, object? input)
    {
        // Input, when given, is converted with Json.Node and placed beside the path under
        // "params".
        var request = new JsonObject { ["path"] = path };
        if (input is not null)
        {
            request["input"] = Json.Node(input);
        }

        return SendAsync(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = request });
    }

    private Task SendAsync(object value) => SendTextAsync(JsonSerializer.Serialize(value, Json.Options));

    private async Task SendTextAsync(string value)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // The wait for the lock and the send share one 10 second limit.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await _sendLock.WaitAsync(timeout.Token);

        try
        {
            await _socket.SendAsync(Encoding.UTF8.GetBytes(value), WebSocketMessageType.Text, true, timeout.Token);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public bool Connected => _socket.State == WebSocketState.Open;

    private async Task ReadLoopAsync()
    {
        Exception? failure = null;

        try
        {
            // The socket is read in 32 KiB chunks, which collect in message until EndOfMessage.
            var buffer = new byte[32 * 1024];
            using var message = new MemoryStream();

            while (!_lifetime.IsCancellationRequested)
            {
                var result = await _socket.ReceiveAsync(buffer, _lifetime.Token);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Close status 4003 becomes SessionReplacedException; any other close ends the
                    // loop with no failure.
                    if ((int?)result.CloseStatus == 4003)
                    {
                        failure = new SessionReplacedException();
                    }
                    // Answers the server's close before leaving.
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "acknowledged", CancellationToken.None);
                    return;
                }

                message.Write(buffer, 0, result.Count);
                // Messages over 16 MiB end the connection.
                if (message.Length > 16 * 1024 * 1024) throw new IOException(Localization.T("服务器消息过大。"));
                if (!result.EndOfMessage) continue;

                // Reads the stream's buffer without copying it; Length bounds the text because the
                // buffer can be larger.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);

                // Text PING and PONG are heartbeats at the application level, not JSON.
                if (text == "PING")
                {
                    await SendTextAsync("PONG");
                    continue;
                }

                if (text == "PONG") continue;

                // A JSON array is a batch, and its items are dispatched in order. A parse error or
                // a throw from Dispatch ends the loop.
                if (JsonNode.Parse(text) is JsonArray batch)
                {
                    foreach (var item in batch)
                    {
                        Dispatch(item);
                    }
                }
                else
                {
                    Dispatch(JsonNode.Parse(text));
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            // Keeps a failure that was set earlier, such as a replaced session, if closing then
            // throws.
            failure ??= e;
            AppLog.Write("connection", e.Message);
        }
        finally
        {
            foreach (var request in _requests.Values)
            {
                // Every pending call, including subscriptions still waiting for "started", fails
                // with the same error.
                request.TrySetException(failure ?? new IOException(Localization.T("与服务器的连接已断开。")));
            }

            if (!_disposed) Disconnected?.Invoke(failure);
        }
    }

    private void Dispatch(JsonNode? message)
    {
        if (Json.Str(message?["method"]) == "reconnect")
        {
            // Aborting makes ReceiveAsync fail, which ends the loop and raises Disconnected.
            _socket.Abort();
            return;
        }

        var id = Json.Int(message?["id"]);
        _requests.TryGetValue(id, out var request);

        if (message?["error"] is { } error)
        {
            // Uses the error's message, or a default text, and the code from error.data.code.
            var failure = new RpcException(Json.Str(error["message"], Localization.T("服务器请求失败。")), Json.Str(error["data"]?["code"]));
            // An error without an id has no call to fail, so it is thrown into the read loop and
            // ends the connection.
            if (message?["id"] is null) throw failure;
            request?.TrySetException(failure);
            // A subscription with no pending start has already started, so its error is reported
            // through SubscriptionError instead.
            if (_subscriptions.TryRemove(id, out _) && request is null)
            {
                SubscriptionError?.Invoke(failure.Message);
            }
            return;
        }

        var result = message?["result"];
        var type = Json.Str(result?["type"]);

        if (type == "started")
        {
            request?.TrySetResult(null);
            return;
        }

        if (type == "stopped")
        {
            _subscriptions.TryRemove(id, out _);
            return;
        }

        if (type == "data")
        {
            // Cloned so the caller gets a node detached from the parsed message.
            var data = result?["data"]?.DeepClone();
            if (_subscriptions.TryGetValue(id, out var callback))
            {
                try
                {
                    // A failing callback is only logged, so it cannot stop the read loop.
                    callback(data);
                }
                catch (Exception e)
                {
                    AppLog.Write("subscription", e.Message);
                }
            }
            else
            {
                // Without a subscription callback, the data is the reply to a query or mutation.
                request?.TrySetResult(data);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set first so new requests throw and the read loop's finally skips Disconnected.
        _disposed = true;
        _lifetime.Cancel(); _regionalReads?.Dispose();
        _socket.Abort();
        // Waits for the loop to fail pending calls before the socket and lock are disposed.
        if (_reader is not null) await _reader;
        _socket.Dispose();
        _subscriptions.Clear();
        _lifetime.Dispose();
        _sendLock.Dispose();
    }
}
