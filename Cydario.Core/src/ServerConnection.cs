/*
 * Connects a client to a chat server in two stages. Static methods talk to the server over plain
 * HTTPS to preview invites, sign in and renew remembered sign-ins. An instance then opens a
 * WebSocket, sends the access token and starts one background read loop, which matches every reply
 * to its waiting request or subscription callback by a shared numeric id. All sends go through one
 * lock and all work stops through one lifetime token. After initialization the instance may route
 * queries through a regional read client, and disposal tears the socket down and waits for the
 * read loop before releasing the lock and token.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cydario.Core;

public sealed class ServerConnection : IAsyncDisposable
{
    /// <summary>
    /// One socket per instance, so a ServerConnection is connected at most once.
    /// </summary>
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Requests waiting for a reply, keyed by id; the read loop completes them and fails all that
    /// remain when it ends.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> _requests = new();
    /// <summary>
    /// Subscription callbacks keyed by the same id space as requests, so a reply's id finds either
    /// a request or a subscription.
    /// </summary>
    private readonly ConcurrentDictionary<int, Action<JsonNode?>> _subscriptions = new();
    /// <summary>
    /// Cancelled only in DisposeAsync; it stops the read loop, bounds sends and is the token
    /// regional reads use.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Kept so DisposeAsync can wait until the read loop has failed pending requests before the
    /// socket and lock are disposed.
    /// </summary>
    private Task? _reader;
    private int _nextId;
    private bool _disposed;
    private RegionalReadClient? _regionalReads;
    /// <summary>
    /// Empty string while no regional read client has been started.
    /// </summary>
    public string BusinessReadNode => _regionalReads?.ActiveNode ?? "";

    public bool Connected => _socket.State == WebSocketState.Open;

    public event Action<Exception?>? Disconnected;
    public event Action<string>? SubscriptionError;

    /// <summary>
    /// Only an absolute https address without user info is accepted; any path, query and fragment
    /// are dropped, so every caller builds endpoints from the scheme, host and port alone.
    /// </summary>
    public static Uri ValidateServer(string address)
    {
        if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new ArgumentException(Localization.T("服务器地址必须是有效的 HTTPS 地址。"));
        }
        return new Uri(uri.GetLeftPart(UriPartial.Authority));
    }

    /// <summary>
    /// Calls the preview endpoint only when the server's /info reports invitePreview; otherwise it
    /// returns an object with temporary set to false without sending the code.
    /// </summary>
    public static async Task<JsonNode?> PreviewLoginInviteAsync(
        string server, string code, CancellationToken cancellationToken = default)
    {
        var baseUri = ValidateServer(server);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        using var info = await http.GetAsync(new Uri(baseUri, "/info"), cancellationToken);
        info.EnsureSuccessStatusCode();
        var parsedInfo = JsonNode.Parse(await info.Content.ReadAsStringAsync(cancellationToken));
        if (parsedInfo is not { } metadata || !Json.Bool(metadata["invitePreview"]))
            return new JsonObject { ["temporary"] = false };
        using var response = await http.PostAsJsonAsync(new Uri(baseUri, "/invites/preview"),
            new { code }, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(Localization.T("邀请预览不可用，请重试。"));
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    /// <summary>
    /// Same sign-in with remember off, returning just the access token.
    /// </summary>
    public static async Task<string> LoginAsync(
        string server, string identity, string password, string? invite = null,
        CancellationToken cancellationToken = default, string? friendInvite = null) =>
        (await LoginWithRememberedCredentialAsync(
            server, identity, password, invite, false, cancellationToken, friendInvite)).AccessToken;

    /// <summary>
    /// Signs in over HTTPS and returns the access token, plus a remembered token only when remember
    /// was requested and the server returned a non-blank one.
    /// </summary>
    public static async Task<LoginCredentials> LoginWithRememberedCredentialAsync(
        string server, string identity, string password, string? invite, bool remember,
        CancellationToken cancellationToken = default, string? friendInvite = null)
    {
        var baseUri = ValidateServer(server);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        // The identity is trimmed and lower-cased, while the password is sent exactly as given.
        JsonObject requestBody = new()
        {
            ["identity"] = identity.Trim().ToLowerInvariant(),
            ["password"] = password
        };
        if (remember)
            requestBody["remember"] = true;
        // A friend invite wins over a plain invite, and is sent only after /info confirms
        // typedFriendInviteLogin; otherwise sign-in fails before any credentials are posted.
        if (!string.IsNullOrWhiteSpace(friendInvite))
        {
            using var serverInfo = await http.GetAsync(new Uri(baseUri, "/info"), cancellationToken);
            serverInfo.EnsureSuccessStatusCode();
            var parsedInfo = JsonNode.Parse(await serverInfo.Content.ReadAsStringAsync(cancellationToken));
            if (parsedInfo is not { } metadata || !Json.Bool(metadata["typedFriendInviteLogin"]))
                throw new InvalidOperationException(Localization.T("当前服务器暂不支持使用好友邀请登录。已有账号可先登录，再确认好友申请。"));
            requestBody["friendInvite"] = friendInvite;
        }
        else if (!string.IsNullOrWhiteSpace(invite))
        {
            requestBody["invite"] = invite.Trim();
        }
        using var response = await http.PostAsJsonAsync(new Uri(baseUri, "/login"),
            requestBody, cancellationToken);
        // Retry-After may be a delay or a date; a date is turned into the time left from now. A
        // usable delay of 12.3 seconds is reported as 13 seconds, while a missing, past or
        // oversized one falls to the generic message.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            var retryAfter =
                response.Headers.RetryAfter?.Delta ??
                response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow;
            if (retryAfter is { TotalSeconds: > 0 and <= int.MaxValue } delay)
                throw new ArgumentException(Localization.F(
                    "登录尝试过于频繁，请等待 {0} 秒后再登录。",
                    (int)Math.Ceiling(delay.TotalSeconds)));
            throw new InvalidOperationException(Localization.T("登录次数过多，请稍后再试。"));
        }
        // Any 5xx is reported without reading the body.
        if ((int)response.StatusCode >= 500)
            throw new InvalidOperationException(Localization.T(
                "登录服务暂时无法处理请求。请稍后再登录。"));
        JsonObject? body;
        // A body that is not JSON is treated like a missing body, so it ends in the generic
        // failure message below.
        try
        {
            body = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken))
                as JsonObject;
        }
        catch (JsonException)
        {
            body = null;
        }
        var result = body is null ? null : Json.Str(body["token"]);
        // A success status without a token is still a failure.
        if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(result))
        {
            // The server's text is looked for in message, then error, then the values of the
            // errors object joined by newlines.
            var message = body is null ? "" : Json.Str(body["message"]);
            if (message.Length == 0) message = body is null ? "" : Json.Str(body["error"]);
            if (message.Length == 0)
                message = string.Join("\n",
                    Json.Obj(body?["errors"]).Select(p => Json.Str(p.Value)));
            // These two texts are raised as RpcException with an empty code rather than a
            // localized message, so callers can handle them apart from other failures.
            if (message is "Invalid credentials" or
                "Invitations to this server are paused. Please try again later.")
            {
                throw new RpcException(message, "");
            }
            throw new InvalidOperationException(message switch
            {
                "This identity is reserved" => Localization.T("这个登录名由系统保留，请换一个。"),
                "Choose only one invitation" => Localization.T("一次只能使用一个邀请。请关闭此页后只打开一个邀请链接。"),
                "This friend invitation is invalid or cannot be accepted" or
                "This invitation is invalid or cannot be accepted" => Localization.T("无法接受此邀请。请让邀请人重新发送链接。"),
                "This server only accepts sign in through its identity provider" =>
                    Localization.T("此服务器只允许单点登录。请在网页版选择 SSO 登录。"),
                var identityBan when identityBan.StartsWith(
                    "Identity banned: ", StringComparison.Ordinal) =>
                    Localization.T("此账号已被禁止登录。如需申诉，请联系管理员。"),
                _ => Localization.T("登录服务没有确认此次请求。请重新打开登录页后再试。")
            });
        }
        // The remembered token is read only when remember was requested; a blank value becomes
        // null.
        var rememberedToken = remember && body is not null
            ? Json.Str(body["rememberedToken"])
            : null;
        return new(result!, string.IsNullOrWhiteSpace(rememberedToken)
            ? null : rememberedToken);
    }
    /// <summary>
    /// Exchanges a remembered credential, sent as a bearer token, for a new access token. Only 200
    /// or 401 replies with a JSON content type are read; a 401 naming the remembered sign-in as
    /// invalid becomes an UNAUTHORIZED RpcException.
    /// </summary>
    public static async Task<string> RenewRememberedCredentialAsync(
        string server, string credential, CancellationToken cancellationToken = default)
    {
        var baseUri = ValidateServer(server);
        using var http = CreateRenewalHttpClient();
        using var request = new HttpRequestMessage(
            HttpMethod.Post, new Uri(baseUri, "/login/renew"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        using var response = await http.SendAsync(request, cancellationToken);
        if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Unauthorized &&
            response.Content.Headers.ContentType?.MediaType == "application/json")
        {
            var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (response.StatusCode == HttpStatusCode.Unauthorized &&
                Json.Str(body?["error"]) == "Remembered sign-in is no longer valid")
            {
                throw new RpcException("Invalid authentication token", "UNAUTHORIZED");
            }
            var accessToken = Json.Str(body?["token"]);
            if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(accessToken))
                return accessToken!;
        }

        // Reached for any other reply: a non-2xx status throws here, and a 2xx without a token
        // falls to the IOException.
        response.EnsureSuccessStatusCode();
        throw new IOException(Localization.T("服务器未确认登录状态，请重试。"));
    }

    /// <summary>
    /// Redirects are not followed, so a 3xx from the renewal endpoint ends in
    /// EnsureSuccessStatusCode throwing.
    /// </summary>
    private static HttpClient CreateRenewalHttpClient() => new(
        new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// Opens the socket to the server root with the wss scheme and returns the server's
    /// initialization reply. It tries others.initialize first; a NOT_FOUND reply switches to the
    /// handshake and joinServer sequence.
    /// </summary>
    public async Task<JsonNode?> ConnectAsync(
        string server, string token, string? serverPassword = null,
        CancellationToken cancellationToken = default)
    {
        var uri = new UriBuilder(ValidateServer(server))
        { Scheme = "wss", Query = "connectionParams=1", Path = "/" }.Uri;
        _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
        _socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(10);
        // The 25-second limit covers only the socket connect; later queries have their own reply
        // timeout.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        await _socket.ConnectAsync(uri, timeout.Token);
        // The token message is sent before the read loop starts and before any query.
        await SendAsync(new { method = "connectionParams", data = new { token } });
        // Must run before the first QueryAsync, because replies are only delivered by the read
        // loop.
        _reader = ReadLoopAsync();
        try
        {
            var initialized = await QueryAsync("others.initialize",
                InitializationInput(Localization.Language, serverPassword));
            if (Json.Int(initialized?["regionalReadProtocol"]) == 1)
                StartRegionalReads();
            return initialized;
        }
        catch (RpcException ex) when (ex.Code == "NOT_FOUND")
        {
        }

        var handshake = await QueryAsync("others.handshake");
        var joinInput = new JsonObject
        {
            ["handshakeHash"] = Json.Str(handshake?["handshakeHash"]),
            ["locale"] = Localization.Language
        };
        // Unlike InitializationInput, this path leaves out an empty password.
        if (!string.IsNullOrEmpty(serverPassword))
            joinInput["password"] = serverPassword;
        var joined = await QueryAsync("others.joinServer", joinInput);
        if (Json.Int(joined?["regionalReadProtocol"]) == 1) StartRegionalReads();
        return joined;
    }

    /// <summary>
    /// Adds a password whenever one is given, including an empty string.
    /// </summary>
    public static JsonObject InitializationInput(string locale, string? serverPassword = null)
    {
        var input = new JsonObject { ["locale"] = locale };
        if (serverPassword is not null) input["password"] = serverPassword;
        return input;
    }

    /// <summary>
    /// The regional client sends through this connection with the lifetime token rather than a
    /// caller's token, and its configuration runs without being awaited.
    /// </summary>
    private void StartRegionalReads()
    {
        _regionalReads = new RegionalReadClient(
            (path, input) => RequestAsync("query", path, input, _lifetime.Token),
            (path, input) => RequestAsync("mutation", path, input, _lifetime.Token),
            _lifetime.Token);
        _ = _regionalReads.ConfigureAsync();
    }

    public async Task<JsonNode?> QueryAsync(string path, object? input = null, CancellationToken cancellationToken = default)
    {
        // The regional client may answer the query itself; when it reports the query as not
        // handled, the request goes over this socket.
        if (_regionalReads is { } regional)
        {
            var (handled, response) = await regional.TryQueryAsync(path, input, cancellationToken);
            if (handled)
                return response;
        }
        return await RequestAsync("query", path, input, cancellationToken);
    }

    public async Task<JsonNode?> MutateAsync(string path, object? input = null, CancellationToken cancellationToken = default)
    {
        // The regional client is told of the write both before it is sent and after it finishes,
        // including when it fails.
        _regionalReads?.NotifyWrite(path);
        try { return await RequestAsync("mutation", path, input, cancellationToken); }
        finally { _regionalReads?.NotifyWrite(path); }
    }

    /// <summary>
    /// Sends one request and waits up to 20 seconds for the reply with the same id.
    /// </summary>
    private async Task<JsonNode?> RequestAsync(string method, string path, object? input, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Ids come from one counter shared with subscriptions, so the two maps never share an id.
        var id = Interlocked.Increment(ref _nextId);
        // Registered before sending so a fast reply finds it; continuations run asynchronously so
        // the read loop does not run caller code inline.
        var completion = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _requests[id] = completion;
        try
        {
            await SendRequestAsync(id, method, path, input);
            return await WaitForReplyAsync(completion.Task, path, cancellationToken);
        }
        finally
        {
            // Removed on every path, so a late reply for this id is dropped.
            _requests.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Registers the callback, sends the subscription and returns its id once the server reports it
    /// started. The callback is removed again if starting fails or times out.
    /// </summary>
    public async Task<int> SubscribeAsync(string path, Action<JsonNode?> callback, object? input = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        var started = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _subscriptions[id] = callback;
        _requests[id] = started;
        try
        {
            await SendRequestAsync(id, "subscription", path, input);
            // The reply waited on here is the null result set when the started message arrives.
            await WaitForReplyAsync(started.Task, path, _lifetime.Token);
            return id;
        }
        catch
        {
            _subscriptions.TryRemove(id, out _);
            throw;
        }
        finally
        {
            _requests.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Sends a stop only for a subscription still known locally and only while the socket is open.
    /// </summary>
    public async Task UnsubscribeAsync(int id)
    {
        if (_subscriptions.TryRemove(id, out _) && Connected)
            await SendAsync(new { id, method = "subscription.stop" });
    }

    /// <summary>
    /// When stop is cancelled the delay task completes first, so cancellation is also reported as a
    /// TimeoutException.
    /// </summary>
    private static async Task<JsonNode?> WaitForReplyAsync(
        Task<JsonNode?> reply, string path, CancellationToken stop)
    {
        var completed = await Task.WhenAny(
            reply, Task.Delay(TimeSpan.FromSeconds(20), stop));
        if (completed != reply)
            throw new TimeoutException(
                Localization.F("“{0}”的回复已超时。", path));
        return await reply;
    }

    /// <summary>
    /// Builds the request frame: id, method, and params holding path plus input when input is
    /// given.
    /// </summary>
    private Task SendRequestAsync(int id, string method, string path, object? input)
    {
        var value = new JsonObject { ["path"] = path };
        if (input is not null) value["input"] = Json.Node(input);
        return SendAsync(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = value });
    }

    private Task SendAsync(object value) =>
        SendTextAsync(JsonSerializer.Serialize(value, Json.Options));

    /// <summary>
    /// Sends one whole text frame. The lock allows only one send on the socket at a time, and the
    /// 10-second limit covers both waiting for the lock and sending.
    /// </summary>
    private async Task SendTextAsync(string value)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await _sendLock.WaitAsync(timeout.Token);
        try
        {
            await _socket.SendAsync(Encoding.UTF8.GetBytes(value),
                WebSocketMessageType.Text, true, timeout.Token);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Reads frames until the lifetime ends, the server closes or an error occurs. Fragments are
    /// gathered into one message, keep-alive texts are answered, and JSON is dispatched one item at
    /// a time, including each item of a batch array.
    /// </summary>
    private async Task ReadLoopAsync()
    {
        Exception? failure = null;
        try
        {
            var buffer = new byte[32 * 1024];
            using var message = new MemoryStream();
            while (!_lifetime.IsCancellationRequested)
            {
                var result = await _socket.ReceiveAsync(buffer, _lifetime.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The code reads close status 4003 as a replaced session and reports it
                    // through Disconnected.
                    if (result.CloseStatus == (WebSocketCloseStatus)4003)
                        failure = new SessionReplacedException();
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "acknowledged", CancellationToken.None);
                    break;
                }
                message.Write(buffer, 0, result.Count);
                // Checked after each fragment, so one message may pass 16 MiB by up to one 32 KiB
                // fragment before it is rejected.
                if (message.Length > 16 * 1024 * 1024)
                    throw new IOException(Localization.T("服务器消息过大。"));
                if (!result.EndOfMessage) continue;
                // Decodes from the stream's own buffer, then resets the length so the next message
                // starts empty.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                if (text == "PING") { await SendTextAsync("PONG"); continue; }
                if (text == "PONG") continue;
                var parsed = JsonNode.Parse(text);
                if (parsed is JsonArray batch) { foreach (var item in batch) Dispatch(item); }
                else Dispatch(parsed);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A close with status 4003 keeps SessionReplacedException as the reported failure.
            failure ??= ex;
            AppLog.Write("connection", ex.Message);
        }
        finally
        {
            // Every request still waiting is failed with the recorded failure, or a generic
            // disconnect error after a clean close.
            foreach (var completion in _requests.Values)
                completion.TrySetException(failure ?? new IOException(
                    Localization.T("与服务器的连接已断开。")));
            // Disposal sets _disposed first, so closing through DisposeAsync raises no
            // Disconnected event.
            if (!_disposed) Disconnected?.Invoke(failure);
        }
    }

    /// <summary>
    /// Runs on the read loop; any exception it throws ends that loop and fails all pending
    /// requests.
    /// </summary>
    private void Dispatch(JsonNode? message)
    {
        // Aborting makes the next receive fail, which ends the read loop and reports a disconnect.
        if (Json.Str(message?["method"]) == "reconnect")
        {
            _socket.Abort();
            return;
        }
        var id = Json.Int(message?["id"]);
        _requests.TryGetValue(id, out var pending);
        var error = message?["error"];
        if (error is not null)
        {
            var data = error["data"];
            // A replaced-session error fails only its request when it has an id; without an id it
            // ends the read loop.
            if (Json.Str(data?["code"]) == "UNAUTHORIZED" &&
                Json.Str(error["message"]) == "This session has been replaced. Sign in again.")
            {
                if (message?["id"] is null) throw new SessionReplacedException();
                pending?.TrySetException(new SessionReplacedException());
                return;
            }
            // The server's extra error fields are copied onto the exception for callers to
            // inspect.
            var exception = new RpcException(Json.Str(error["message"], Localization.T("服务器请求失败。")),
                Json.Str(data?["code"]))
            { SlowModeRetryAfterSeconds = Json.Int(data?["slowModeRetryAfterSeconds"]),
              PollSendRejected = Json.Bool(data?["pollSendRejected"]),
              PollReplyTargetMissing = Json.Bool(data?["pollReplyTargetMissing"]),
              ReplyTargetMissing = Json.Bool(data?["replyTargetMissing"]) };
            if (message?["id"] is null) throw exception;
            pending?.TrySetException(exception);
            // An error for a subscription that is already running has no pending request, so it is
            // reported through SubscriptionError; while starting, the waiting SubscribeAsync
            // receives it.
            if (_subscriptions.TryRemove(id, out _) && pending is null)
                SubscriptionError?.Invoke(exception.Message);
            return;
        }
        var result = message?["result"];
        var type = Json.Str(result?["type"]);
        // Completes the wait in SubscribeAsync.
        if (type == "started") { pending?.TrySetResult(null); return; }
        if (type == "stopped") { _subscriptions.TryRemove(id, out _); return; }
        if (type == "data")
        {
            // A detached copy, so the callback or caller can keep it apart from the parsed
            // message.
            var data = result?["data"]?.DeepClone();
            if (_subscriptions.TryGetValue(id, out var callback))
            {
                // A failing callback is logged, so it cannot end the read loop.
                try { callback(data); }
                catch (Exception ex) { AppLog.Write("subscription", ex.Message); }
            }
            else pending?.TrySetResult(data);
        }
    }

    /// <summary>
    /// Marks the connection disposed, cancels the lifetime, aborts the socket and waits for the
    /// read loop so pending requests fail before the socket, token and lock are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        _regionalReads?.Dispose();
        _socket.Abort();
        if (_reader is not null) await _reader;
        _socket.Dispose();
        _subscriptions.Clear();
        _lifetime.Dispose();
        _sendLock.Dispose();
    }
}
