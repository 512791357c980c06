/*
 * A small chat server for tests: HTTPS and a WebSocket on 127.0.0.1 with a port of its own, speaking
 * ServerConnection's protocol. ServerConnection accepts only https addresses (ValidateServer), so
 * the server uses a certificate for 127.0.0.1 made at start; it is trusted for the test run through
 * the current user's root store and taken out again when the test process ends.
 *
 * Use:
 *   await using var server = new TestServer();
 *   server.Http("POST /login", request => TestServer.Json(new { token = "t1" }));
 *   server.Handle("others.initialize", input => new { regionalReadProtocol = 0 });
 *   server.Handle("voice.join", input => throw new TestServer.Failure("Not allowed", "FORBIDDEN"));
 *   await using var connection = new ServerConnection();
 *   await connection.ConnectAsync(server.Address, "t1");         // server.Address is "https://127.0.0.1:port"
 *   var id = await connection.SubscribeAsync("messages.onNew", data => ...);
 *   await server.PushAsync("messages.onNew", new { id = 1 });    // data event to every subscriber of that path
 *   server.Calls                                                 // every request in order: Kind ("GET", "query",
 *                                                                // "mutation", "subscription", "subscription.stop",
 *                                                                // "connectionParams"), Path, Input
 *   await server.CloseSocketsAsync((WebSocketCloseStatus)4003);  // ends every open socket with that status
 * Handlers run on the connection's read loop; a procedure without a handler answers NOT_FOUND, an
 * HTTP route without one answers 404. Handlers may be async: HandleAsync / HttpAsync.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cydario.Tests;

public sealed class TestServer : IAsyncDisposable
{
    public sealed record Call(string Kind, string Path, JsonNode? Input);
    public sealed record Request(string Method, string Path, IReadOnlyDictionary<string, string> Headers, string Body)
    {
        public JsonNode? Json => Body.Length == 0 ? null : JsonNode.Parse(Body);
    }
    /// <summary>Data, when set, is sent instead of Body.</summary>
    public sealed record Response(int Status, string Body = "", string ContentType = "application/json", IReadOnlyDictionary<string, string>? Headers = null, byte[]? Data = null);
    /// <summary>Thrown by a procedure handler to answer with an error frame.</summary>
    public sealed class Failure(string message, string code = "", JsonObject? data = null) : Exception(message)
    {
        public string Code => code;
        public JsonObject? Fields => data;
    }

    static readonly Lazy<X509Certificate2> Certificate = new(CreateCertificate);
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly CancellationTokenSource _stop = new();
    readonly ConcurrentDictionary<string, Func<JsonNode?, Task<object?>>> _procedures = new();
    readonly ConcurrentDictionary<string, Func<Request, Task<Response>>> _routes = new();
    readonly ConcurrentQueue<Call> _calls = new();
    readonly ConcurrentDictionary<Socket, (WebSocket Socket, ConcurrentDictionary<int, string> Subscriptions, SemaphoreSlim Send)> _sockets = new();
    readonly Task _accept;

    public TestServer()
    {
        _ = Certificate.Value;
        _listener.Start();
        _accept = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string Address => $"https://127.0.0.1:{Port}";
    public IReadOnlyList<Call> Calls => _calls.ToArray();
    /// <summary>The token the last socket sent in its connectionParams message.</summary>
    public string? Token { get; private set; }

    public void Handle(string path, Func<JsonNode?, object?> handler) => _procedures[path] = input => Task.FromResult(handler(input));
    public void HandleAsync(string path, Func<JsonNode?, Task<object?>> handler) => _procedures[path] = handler;
    /// <summary>route is "METHOD /path" (the query is not part of it).</summary>
    public void Http(string route, Func<Request, Response> handler) => _routes[route] = request => Task.FromResult(handler(request));
    public void HttpAsync(string route, Func<Request, Task<Response>> handler) => _routes[route] = handler;
    public static Response Json(object? value, int status = 200) => new(status, JsonSerializer.Serialize(value, Core.Json.Options));

    /// <summary>Sends a data event to every open subscription of path; returns how many got it.</summary>
    public async Task<int> PushAsync(string path, object? data)
    {
        var sent = 0;
        foreach (var (socket, subscriptions, gate) in _sockets.Values)
            foreach (var (id, subscribed) in subscriptions)
                if (subscribed == path)
                {
                    await SendAsync(socket, gate, new JsonObject { ["id"] = id, ["result"] = new JsonObject { ["type"] = "data", ["data"] = Core.Json.Node(data) } });
                    sent++;
                }
        return sent;
    }

    public async Task CloseSocketsAsync(WebSocketCloseStatus status, string reason = "")
    {
        foreach (var (socket, _, gate) in _sockets.Values)
        {
            await gate.WaitAsync();
            try { await socket.CloseOutputAsync(status, reason, CancellationToken.None); } catch (Exception) { } finally { gate.Release(); }
        }
    }

    async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                _ = Task.Run(() => ServeAsync(client));
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
    }

    async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            await using var stream = new SslStream(client.GetStream());
            await stream.AuthenticateAsServerAsync(Certificate.Value);
            var (method, target, headers) = await ReadHeadAsync(stream);
            var path = target.Split('?')[0];
            if (headers.TryGetValue("upgrade", out var upgrade) && upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase))
            {
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(headers["sec-websocket-key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
                await ServeSocketAsync(client.Client, WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true }));
                return;
            }
            var request = new Request(method, target, headers, Encoding.UTF8.GetString(await ReadBodyAsync(stream, headers)));
            _calls.Enqueue(new(method, path, request.Body.Length == 0 ? null : JsonNode.Parse(request.Body)));
            var response = _routes.TryGetValue(method + " " + path, out var route) ? await route(request) : new Response(404, "{}");
            var payload = response.Data ?? Encoding.UTF8.GetBytes(response.Body);
            var head = new StringBuilder($"HTTP/1.1 {response.Status} {(HttpStatusCode)response.Status}\r\nContent-Type: {response.ContentType}\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n");
            foreach (var (name, text) in response.Headers ?? new Dictionary<string, string>()) head.Append($"{name}: {text}\r\n");
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()));
            await stream.WriteAsync(payload);
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
        catch (IOException) { }
    }

    static async Task<(string Method, string Target, Dictionary<string, string> Headers)> ReadHeadAsync(Stream stream)
    {
        // Byte by byte, so nothing after the blank line is read away from the body or the socket.
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 4 || head[^1] != '\n' || head[^2] != '\r' || head[^3] != '\n' || head[^4] != '\r')
        {
            if (await stream.ReadAsync(one) == 0) throw new IOException("closed");
            head.Add(one[0]);
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        var start = lines[0].Split(' ');
        var headers = lines.Skip(1).Select(line => line.Split(':', 2)).ToDictionary(part => part[0].Trim().ToLowerInvariant(), part => part[1].Trim());
        return (start[0], start[1], headers);
    }

    static async Task<byte[]> ReadBodyAsync(Stream stream, Dictionary<string, string> headers)
    {
        if (headers.TryGetValue("content-length", out var length))
        {
            var body = new byte[int.Parse(length)];
            await stream.ReadExactlyAsync(body);
            return body;
        }
        if (!headers.TryGetValue("transfer-encoding", out var encoding) || !encoding.Contains("chunked")) return [];
        using var chunks = new MemoryStream();
        while (true)
        {
            var size = Convert.ToInt32((await ReadLineAsync(stream)).Split(';')[0], 16);
            var chunk = new byte[size + 2];
            await stream.ReadExactlyAsync(chunk);
            if (size == 0) return chunks.ToArray();
            chunks.Write(chunk, 0, size);
        }
    }

    static async Task<string> ReadLineAsync(Stream stream)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (line.Count < 2 || line[^1] != '\n' || line[^2] != '\r')
        {
            if (await stream.ReadAsync(one) == 0) throw new IOException("closed");
            line.Add(one[0]);
        }
        return Encoding.ASCII.GetString(line.ToArray(), 0, line.Count - 2);
    }

    async Task ServeSocketAsync(Socket key, WebSocket socket)
    {
        var subscriptions = new ConcurrentDictionary<int, string>();
        var gate = new SemaphoreSlim(1, 1);
        _sockets[key] = (socket, subscriptions, gate);
        try
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, _stop.Token);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.ToArray());
                message.SetLength(0);
                if (text is "PING" or "PONG") continue;
                var frame = JsonNode.Parse(text)!;
                var kind = frame["method"]!.GetValue<string>();
                var id = frame["id"]?.GetValue<int>() ?? 0;
                var path = frame["params"]?["path"]?.GetValue<string>() ?? "";
                var input = frame["params"]?["input"]?.DeepClone();
                if (kind == "connectionParams") { Token = frame["data"]?["token"]?.GetValue<string>(); _calls.Enqueue(new(kind, "", frame["data"]?.DeepClone())); continue; }
                _calls.Enqueue(new(kind, kind == "subscription.stop" && subscriptions.TryGetValue(id, out var stopped) ? stopped : path, input));
                if (kind == "subscription.stop") { subscriptions.TryRemove(id, out _); continue; }
                if (kind == "subscription")
                {
                    subscriptions[id] = path;
                    await SendAsync(socket, gate, new JsonObject { ["id"] = id, ["result"] = new JsonObject { ["type"] = "started" } });
                    continue;
                }
                JsonObject reply;
                try
                {
                    if (!_procedures.TryGetValue(path, out var handler)) throw new Failure($"No procedure {path}", "NOT_FOUND");
                    reply = new JsonObject { ["id"] = id, ["result"] = new JsonObject { ["type"] = "data", ["data"] = Core.Json.Node(await handler(input)) } };
                }
                catch (Exception error)
                {
                    var data = (error as Failure)?.Fields?.DeepClone().AsObject() ?? new JsonObject();
                    data["code"] = (error as Failure)?.Code ?? "INTERNAL_SERVER_ERROR";
                    reply = new JsonObject { ["id"] = id, ["error"] = new JsonObject { ["message"] = error.Message, ["data"] = data } };
                }
                await SendAsync(socket, gate, reply);
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested || socket.State != WebSocketState.Open) { }
        finally { _sockets.TryRemove(key, out _); }
    }

    static async Task SendAsync(WebSocket socket, SemaphoreSlim gate, JsonNode frame)
    {
        await gate.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// A certificate for 127.0.0.1 valid for a day, trusted in the current user's root store until the
    /// process exits.
    /// </summary>
    static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Cydario test server 127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        var trusted = X509CertificateLoader.LoadCertificate(certificate.RawData);
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(trusted);
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(trusted);
        };
        return certificate;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        foreach (var (socket, _, _) in _sockets.Values) socket.Abort();
        await _accept;
    }
}
