/*
 * Downloads images over HTTPS into a disk cache and batches lookups of current image versions.
 * ImageDownloadCache names each file by a hash of scope and identity, merges concurrent requests
 * for the same key into one task, and drops in-flight disk writes after Clear by comparing a
 * generation counter. ImageVersionCache queues resolve requests, sends them in batches of up to 32
 * after a short delay, and keeps each answer for 30 seconds. PublicLinkOrigin reduces a server
 * address to scheme, host and port.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace Cydario.Core;

public sealed partial class ImageDownloadCache(HttpClient http, string directory, long capacity = 256L * 1024 * 1024) {
    /// <summary>
    /// 25 MiB (26,214,400 bytes). Checked against the declared Content-Length and again against the
    /// bytes actually streamed, because the header may be missing.
    /// </summary>
    const int MaxImageBytes = 25 * 1024 * 1024;
    HttpClient client = http;
    string cache = directory;
    long maximum = capacity;
    /// <summary>
    /// One in-flight load per (hash key, exact address, session). Lazy ensures the download starts
    /// only once even when several callers share the entry.
    /// </summary>
    readonly ConcurrentDictionary<(string Key, string Address, int Session), Lazy<Task<byte[]>>> _pending = new();
    /// <summary>
    /// Private attachments get their own pool of 3 slots; all other images share a pool of 4.
    /// </summary>
    readonly SemaphoreSlim _downloads = new(4), _artworkDownloads = new(3);
    readonly object _diskGate = new();
    /// <summary>
    /// Clear increments this. A load that started under an older value never touches or writes the
    /// disk.
    /// </summary>
    long _generation;

    /// <summary>
    /// Counts only files that CacheFiles recognises, so other files in the directory are not
    /// included.
    /// </summary>
    public (long Bytes, int Files) GetUsage() {
        lock (_diskGate) {
            var files = CacheFiles();
            return (files.Sum(f => f.Length), files.Length);
        }
    }

    /// <summary>
    /// 70 characters is the 64 hex characters of a SHA-256 hash plus ".image". A missing directory
    /// yields an empty array.
    /// </summary>
    FileInfo[] CacheFiles() => !Directory.Exists(cache) ? [] : new DirectoryInfo(cache).GetFiles("*.image").Where(f => f.Name.Length == 70 && f.Name[..64].All(Uri.IsHexDigit)).ToArray();

    /// <summary>
    /// All three steps run under the disk lock. Bumping the generation first stops loads already
    /// running from writing the files deleted here back to disk.
    /// </summary>
    public void Clear() {
        lock (_diskGate) {
            _generation++;
            _pending.Clear();
            foreach (var file in CacheFiles()) file.Delete();
        }
    }

    public void Invalidate(Uri uri, string scope) => Invalidate(scope, Identity(uri));
    public void InvalidateLinkArtwork(Uri uri, string scope) => Invalidate(scope, "link-art:" + uri.AbsoluteUri);

    public Task<byte[]> GetAsync(Uri uri, string scope, string? bearer = null, int session = 0) => GetAsync(uri, scope, Identity(uri), bearer, session, null);
    public Task<byte[]> GetLinkArtworkAsync(Uri uri, string scope, int session, HttpClient publicHttp) => GetAsync(uri, scope, "link-art:" + uri.AbsoluteUri, null, session, publicHttp);

    /// <summary>
    /// Taking the generation and adding the pending entry in one lock keeps the captured generation
    /// consistent with Clear.
    /// </summary>
    Task<byte[]> GetAsync(Uri uri, string scope, string identity, string? bearer, int session, HttpClient? publicHttp) {
        long generation;
        // Hashing scope plus identity keeps the same image in different scopes in separate files.
        string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(scope + "\n" + identity)));
        var pendingKey = (key, uri.AbsoluteUri, session);
        Lazy<Task<byte[]>> started;
        lock (_diskGate) {
            generation = _generation;
            // Link artwork runs on the thread pool with the caller's client and no bearer. Other
            // images start directly on the shared client.
            started = _pending.GetOrAdd(pendingKey, _ => new Lazy<Task<byte[]>>(() =>
                publicHttp == null ? LoadAsync(uri, key, bearer, generation, null) : Task.Run(() => LoadAsync(uri, key, null, generation, publicHttp))));
        }
        return CompleteAsync(pendingKey, started);
    }

    /// <summary>
    /// Throws for any non-HTTPS address. Addresses without an accessToken parameter use their full
    /// form as identity.
    /// </summary>
    public static string Identity(Uri uri) {
        if (uri.Scheme != "https") throw new ArgumentException("Images require HTTPS.");
        var query = uri.Query.TrimStart('?').Split('&').Select(part => part.Split('=', 2)).ToArray();
        if (!query.Any(pair => pair[0] == "accessToken")) return uri.AbsoluteUri;
        // Requires expires to carry a value that parses as Unix milliseconds later than now. A
        // bare "expires" without "=" splits to one element, fails the pattern and throws.
        if (query.FirstOrDefault(pair => pair[0] == "expires") is not [_, var expires] || !long.TryParse(expires, out var value) || value <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) throw new UnauthorizedAccessException("Image access has expired.");
        // A "/public/" image that is not a private attachment drops its query, so copies with
        // different tokens share one cache file.
        return uri.AbsolutePath.StartsWith("/public/", StringComparison.Ordinal) && !IsPrivateAttachment(uri) ? uri.GetLeftPart(UriPartial.Path) : uri.AbsoluteUri;
    }

    public static bool IsPrivateAttachment(Uri uri) => uri.Query.TrimStart('?').Split('&').Contains("privateAttachment=1", StringComparer.Ordinal);

    /// <summary>
    /// The key-and-value overload removes the entry only if it still holds this Lazy, so a newer
    /// entry added after Clear stays in place.
    /// </summary>
    async Task<byte[]> CompleteAsync((string Key, string Address, int Session) key, Lazy<Task<byte[]>> work) {
        try { return await work.Value.ConfigureAwait(false); } finally { _pending.TryRemove(new KeyValuePair<(string Key, string Address, int Session), Lazy<Task<byte[]>>>(key, work)); }
    }

    async Task<byte[]> LoadAsync(Uri uri, string key, string? bearer, long generation, HttpClient? publicHttp) {
        var path = Path.Combine(cache, key + ".image");
        var client = publicHttp ?? this.client;
        try {
            // Updating the access time keeps recently read files marked as used.
            lock (_diskGate) if (generation == _generation && File.Exists(path)) { new FileInfo(path).LastAccessTimeUtc = DateTime.UtcNow; return File.ReadAllBytes(path); }
            var downloads = IsPrivateAttachment(uri) ? _artworkDownloads : _downloads;
            await downloads.WaitAsync();
            try {
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                if (publicHttp == null) UserRequestHeaders.ApplyBearer(request.Headers, bearer);
                // 20 seconds for the app client, 5 seconds for public link artwork. The same token
                // bounds the send, the body stream and every read.
                using var timeout = new CancellationTokenSource(publicHttp == null ? TimeSpan.FromSeconds(20) : TimeSpan.FromSeconds(5));
                using var response = await client.SendAsync(request, timeout.Token);
                // 404, 410 and 403 become NOT_FOUND, which the catch below treats as permanent.
                // Every other failure status becomes TEMPORARY_UNAVAILABLE.
                if (!response.IsSuccessStatusCode) throw new RpcException("Image is unavailable.", response.StatusCode == System.Net.HttpStatusCode.NotFound || response.StatusCode == System.Net.HttpStatusCode.Gone || response.StatusCode == System.Net.HttpStatusCode.Forbidden ? "NOT_FOUND" : "TEMPORARY_UNAVAILABLE");
                if (response.Content.Headers.ContentType?.MediaType is not "image/png" and not "image/jpeg" and not "image/webp" and not "image/gif") throw new InvalidDataException("Unsupported image type.");
                if (response.Content.Headers.ContentLength is > MaxImageBytes) throw new InvalidDataException("Image is too large.");
                await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
                using var output = new MemoryStream(); var buffer = new byte[65536]; var length = 0; int read;
                while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0) {
                    length += read;
                    if (length > MaxImageBytes) throw new InvalidDataException("Image is too large.");
                    await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                }
                var bytes = output.ToArray();
                // After a Clear, the bytes still go to the caller but are not stored.
                lock (_diskGate) {
                    if (generation != _generation) return bytes;
                    File.WriteAllBytes(path, bytes);
                }
                return bytes;
            } finally { downloads.Release(); }
        } catch (Exception error) {
            // Removes a stale cached copy on these errors, but only within the current generation.
            // A failed delete is ignored so the original error is rethrown.
            if (error is UnauthorizedAccessException || error is RpcException rpc1 && rpc1.Code is "UNAUTHORIZED" or "FORBIDDEN" or "NOT_FOUND") lock (_diskGate) if (generation == _generation) try { File.Delete(path); } catch { }
            throw;
        }
    }
}
/// <summary>
/// Key leaves out version and expires. For example, kind "a", id 7, slot "s" gives "a:7:s". Record
/// equality compares all five values.
/// </summary>
public sealed record ImageVersionRequest(string kind, int id, string slot, string version, long expires) { public string Key => $"{kind}:{id}:{slot}"; }

public sealed class ImageVersionCache {
    readonly object _gate = new();
    readonly Dictionary<ImageVersionRequest, Work> _pending = [];
    readonly Dictionary<string, (string Version, JsonNode? Root, DateTimeOffset Until)> _recent = [];
    Func<IReadOnlyList<ImageVersionRequest>, Task<JsonNode?>> query;
    bool _running;
    readonly TimeProvider _clock;
    public ImageVersionCache(Func<IReadOnlyList<ImageVersionRequest>, Task<JsonNode?>> query, TimeProvider? clock = null) { this.query = query; _clock = clock ?? TimeProvider.System; }

    public Task<JsonNode?> ResolveAsync(string kind, int id, string slot, JsonNode? known) {
        // Without known data, the version is empty and expires is 0.
        var request = new ImageVersionRequest(kind, id, slot, known == null ? "" : Json.Str(known["name"]), known == null ? 0 : Json.Long(known["_accessTokenExpiresAt"]));
        lock (_gate) {
            var now = _clock.GetUtcNow();
            // A recent answer is reused for 30 seconds if the version matches the requested one or
            // the returned name, and its token has not expired. Callers get a clone so they cannot
            // change the cached node.
            if (_recent.TryGetValue(request.Key, out var seen) && seen.Until > now && (seen.Version == request.version || seen.Root?["name"]?.GetValue<string>() == request.version) && (seen.Root?["_accessTokenExpiresAt"] == null || Json.Long(seen.Root["_accessTokenExpiresAt"]) > now.ToUnixTimeMilliseconds())) return Task.FromResult(seen.Root?.DeepClone());
            // Only an identical request shares a pending task. The same Key with another version
            // queues separately.
            if (_pending.TryGetValue(request, out var pending)) return pending.Completion.Task;
            var work = new Work(request, known?.DeepClone(), new(TaskCreationOptions.RunContinuationsAsynchronously)); _pending.Add(request, work);
            // At most one RunAsync loop runs at a time. It clears _running itself once the queue
            // is empty.
            if (!_running) { _running = true; RunAsync(); }
            return work.Completion.Task;
        }
    }

    async Task RunAsync() {
        // The 80 ms pause lets concurrent calls join the first batch.
        await Task.Delay(80).ConfigureAwait(false);
        while (true) {
            Work[] batch;
            lock (_gate) {
                // One request per Key per batch, up to 32. Requests left out stay pending for the
                // next pass.
                batch = _pending.Values.DistinctBy(work => work.Request.Key).Take(32).ToArray();
                if (batch.Length == 0) { _running = false; return; }
            }
            try {
                // A null response, a non-array response or a wait over 10 seconds fails the whole
                // batch.
                var versions = (await query([.. batch.Select(work => work.Request)]).WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false))?.AsArray() ?? throw new IOException("Missing image versions");
                foreach (var work in batch) {
                    var item = versions.FirstOrDefault(n => n?["key"]?.GetValue<string>() == work.Request.Key) ?? throw new IOException("Missing image version");
                    // "unchanged" returns the caller's known copy. Otherwise "file" is used, which
                    // may be null.
                    var root = item["unchanged"]?.GetValue<bool>() == true ? work.Known : item["file"];
                    lock (_gate) {
                        // Reaching 1024 entries empties the whole cache instead of evicting single
                        // entries.
                        if (_recent.Count >= 1024) _recent.Clear();
                        _recent[work.Request.Key] = (work.Request.version, root?.DeepClone(), _clock.GetUtcNow().AddSeconds(30)); _pending.Remove(work.Request);
                    }
                    work.Completion.TrySetResult(root?.DeepClone());
                }
            } catch (Exception ex) {
                lock (_gate) {
                    // Skips work already completed earlier in this batch, and entries replaced
                    // since the batch was taken.
                    foreach (var work in batch) if (_pending.GetValueOrDefault(work.Request) == work) {
                        _pending.Remove(work.Request);
                        // Denials are stored as a null answer for 30 seconds, so repeats for the
                        // same version get null without another query.
                        if (ex is RpcException { Code: "UNAUTHORIZED" or "FORBIDDEN" }) {
                            if (_recent.Count >= 1024) _recent.Clear();
                            _recent[work.Request.Key] = (work.Request.version, null, _clock.GetUtcNow().AddSeconds(30));
                        }
                        work.Completion.TrySetException(ex);
                    }
                }
            }
        }
    }
    sealed record Work(ImageVersionRequest Request, JsonNode? Known, TaskCompletionSource<JsonNode?> Completion);
}
public static class PublicLinkOrigin {
    public static UriBuilder Create(string server) {
        if (!Uri.TryCreate(server, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") || string.IsNullOrEmpty(uri.Host)) throw new ArgumentException(Localization.T("当前服务器地址无效，无法生成链接。"), nameof(server));
        // IdnHost gives the ASCII form of the host. Port -1 leaves a default port out, and any
        // path or query becomes "/".
        return new UriBuilder(uri.Scheme, uri.IdnHost, uri.IsDefaultPort ? -1 : uri.Port, "/");
    }
}
