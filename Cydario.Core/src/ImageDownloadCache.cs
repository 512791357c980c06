/*
 * Fetches HTTPS images, merges concurrent requests for the same scope and URL identity into one
 * load, and stores each result on disk under a SHA-256 key with a content-type sidecar. GetAsync
 * derives the key and shares one lazily started LoadAsync per key, and CompleteAsync drops that
 * entry when the load finishes. LoadAsync serves a disk hit or downloads under a four-way limit,
 * then writes and evicts under one lock. A generation counter bumped by Clear keeps loads begun
 * earlier from reading or writing disk.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace Cydario.Core;

/// <summary>Downloads one immutable https image per scope/URL at a time and keeps a bounded disk cache.</summary>
public sealed class ImageDownloadCache(HttpClient http, string directory, long capacity = 256 << 20)
{
    private const int MaxImageBytes = 25 << 20;
    private readonly ConcurrentDictionary<string, Lazy<Task<byte[]>>> _pending = new();
    /// <summary>
    /// At most four HTTP downloads run at once; disk hits do not take a slot.
    /// </summary>
    private readonly SemaphoreSlim _downloads = new(4);
    private readonly object _diskGate = new();
    private long _generation;

    public (long Bytes, int Files) GetUsage()
    {
        lock (_diskGate)
        {
            var files = CacheFiles();
            return (files.Sum(f => f.Length), files.Length);
        }
    }

    /// <summary>
    /// Matches only names of 64 hex digits plus ".image" (70 characters), the form LoadAsync
    /// writes; the longer ".type" sidecar names do not match.
    /// </summary>
    private FileInfo[] CacheFiles() => !Directory.Exists(directory) ? [] : new DirectoryInfo(directory)
        .GetFiles("*.image").Where(f => f.Name.Length == 70 && f.Name[..64].All(Uri.IsHexDigit)).ToArray();

    public void Clear()
    {
        lock (_diskGate)
        {
            // Loads already in flight keep the old generation, so they skip the disk and return
            // their bytes without caching them.
            _generation++;
            _pending.Clear();
            foreach (var file in CacheFiles()) file.Delete();
        }
    }

    /// <summary>Returns immutable response bytes. Callers must clone the array before exposing or mutating it.</summary>
    public Task<byte[]> GetAsync(Uri uri, string scope, string? bearer = null)
    {
        var identity = Identity(uri);
        // Scope is part of the hash, so the same URL under two scopes gives two entries; the
        // 64-character hex key is also the file name.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope + "\n" + identity)));
        long generation;
        Lazy<Task<byte[]>> work;
        lock (_diskGate)
        {
            generation = _generation;
            // Lazy defers LoadAsync until CompleteAsync reads Value, and every caller for the key
            // awaits the same task and the same byte array.
            work = _pending.GetOrAdd(key, _ => new(() => LoadAsync(uri, key, bearer, generation)));
        }
        return CompleteAsync(key, work);
    }

    public static string Identity(Uri uri)
    {
        if (uri.Scheme != "https") throw new ArgumentException("Images require HTTPS.");
        // Signed URLs must not be expired; public paths drop the rotating query from the key.
        var pairs = uri.Query.TrimStart('?').Split('&').Select(part => part.Split('=', 2)).ToArray();
        // URLs without an accessToken are keyed by their full URI, query included.
        if (!pairs.Any(pair => pair[0] == "accessToken")) return uri.AbsoluteUri;
        var exp = pairs.FirstOrDefault(pair => pair[0] == "expires");
        if (exp is null || exp.Length != 2 || !long.TryParse(exp[1], out var expires) ||
            expires <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            throw new UnauthorizedAccessException("Image access has expired.");
        return uri.AbsolutePath.StartsWith("/public/", StringComparison.Ordinal)
            ? uri.GetLeftPart(UriPartial.Path) : uri.AbsoluteUri;
    }

    private async Task<byte[]> CompleteAsync(string key, Lazy<Task<byte[]>> work)
    {
        // TryRemove with the pair removes the entry only if it is still this Lazy, so an entry
        // added for the same key after Clear survives.
        try { return await work.Value.ConfigureAwait(false); }
        finally { _pending.TryRemove(new(key, work)); }
    }

    private async Task<byte[]> LoadAsync(Uri uri, string key, string? bearer, long generation)
    {
        var file = Path.Combine(directory, key + ".image");
        // Set to false when the cached entry could not be read, so the stale image file is deleted
        // before it is rewritten.
        var hasMetadata = true;
        lock (_diskGate)
            if (generation == _generation)
                try
                {
                    // Touching the access time marks the entry as recently used for eviction; a
                    // missing file throws here and falls through to a download.
                    File.SetLastAccessTimeUtc(file, DateTime.UtcNow);
                    var type = Encoding.ASCII.GetString(File.ReadAllBytes(file + ".type"));
                    // This is the same printable-ASCII, 100-character rule as the download check;
                    // a sidecar that fails it is ignored and the image is fetched again.
                    if (type.Length <= 100 && type.All(c => c is >= '!' and <= '~'))
                        return File.ReadAllBytes(file);
                }
                catch (IOException e)
                {
                    hasMetadata = false;
                    AppLog.Write(AppLogLevel.Debug, "ImageCache", "Ignored partial image cache entry", e);
                }
                catch (UnauthorizedAccessException e)
                {
                    hasMetadata = false;
                    AppLog.Write(AppLogLevel.Debug, "ImageCache", "Skipped unreadable image cache entry", e);
                }

        await _downloads.WaitAsync().ConfigureAwait(false);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            using var r = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            if (!r.IsSuccessStatusCode) throw new IOException("Image failed: " + (int)r.StatusCode);
            var length = r.Content.Headers.ContentLength;
            if (length is > MaxImageBytes) throw new IOException("Image is too large.");
            var type = r.Content.Headers.ContentType;
            var typeHeader = type?.ToString();
            if (type is not { MediaType: "image/png" or "image/jpeg" or "image/webp" } ||
                typeHeader is not { Length: <= 100 } || typeHeader.Any(c => c is < '!' or > '~'))
                throw new IOException("Unsupported image type.");
            using var stream = await r.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            using var memory = length is { } n ? new MemoryStream((int)n) : new MemoryStream();
            var buffer = new byte[65536];
            while (true)
            {
                var count = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false);
                if (count == 0) break;
                if (memory.Length + count > MaxImageBytes) throw new IOException("Image is too large.");
                await memory.WriteAsync(buffer.AsMemory(0, count), cts.Token).ConfigureAwait(false);
            }

            var bytes = memory.ToArray();
            if (length is not null && (long)bytes.Length != length.Value)
                throw new IOException("Image length mismatch.");
            lock (_diskGate)
            {
                // If Clear ran during the download, callers still get the bytes but nothing is
                // written.
                if (generation != _generation) return bytes;
                Directory.CreateDirectory(directory);
                var metadataFile = file + ".type";
                if (!hasMetadata)
                    try { File.Delete(file); }
                    catch (IOException) { }
                // The sidecar is written before the image, because the read path needs it to
                // accept a hit.
                File.WriteAllBytes(metadataFile, Encoding.ASCII.GetBytes(typeHeader));
                File.WriteAllBytes(file, bytes);
                var files = CacheFiles();
                var total = files.Sum(f => f.Length);
                // Evicts the least recently accessed images first until the total is within
                // capacity, which defaults to 256 MiB.
                foreach (var old in files.OrderBy(f => f.LastAccessTimeUtc))
                {
                    if (total <= capacity) break;
                    total -= old.Length;
                    old.Delete();
                }
            }
            return bytes;
        }
        finally { _downloads.Release(); }
    }
}
