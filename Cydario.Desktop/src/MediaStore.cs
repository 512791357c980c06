/*
 * Keeps a per-account, per-session in-memory cache of decoded pictures on top of a download cache,
 * and decodes image bytes into frozen WPF bitmaps, with FFmpeg as a fallback for formats WPF
 * rejects. Configure must run first: it sets the server and token and derives Scope, which
 * prefixes every cache key and is passed to every download-cache call. Callers go through
 * BitmapAsync (download and decode) or CachedBitmapAsync (cache only). Both merge duplicate
 * requests through Pending and store results in Cache. SessionGeneration and CacheGeneration are
 * read before work starts and checked afterwards, so results that finish after Configure or
 * ClearImageCache are dropped or left uncached.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Imaging;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

internal static class MediaStore
{
    /// <summary>
    /// Case-insensitive by name, so "Smile" and "smile" share one entry.
    /// </summary>
    public static readonly Dictionary<string, JsonNode?> Emojis = new(StringComparer.OrdinalIgnoreCase);
    public static string Server { get; private set; } = "https://api.chatservice.example";
    public static string? Token { get; private set; }
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Holds both decoded images and link previews, capped at 96 entries together; CacheOrder
    /// records insertion order, so eviction drops the oldest key first.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapSource> Cache = [];
    private static readonly ConcurrentQueue<string> CacheOrder = [];
    private static readonly Dictionary<string, Size> AttachmentSizes = new(StringComparer.Ordinal);
    /// <summary>
    /// The Session part of the key keeps a request started before Configure from being joined by
    /// callers after it.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Url, string? File, int Session), Lazy<Task<BitmapSource?>>> Pending = [];
    private static readonly ImageDownloadCache Downloads = new(Http, Path.Combine(Settings.DataDirectory, "cache", "images"), 256 * 1024 * 1024);
    /// <summary>
    /// Empty until Configure runs.
    /// </summary>
    private static string Scope = "";
    /// <summary>
    /// Raised only by ClearImageCache; compared after awaits so a clear during a download stops
    /// that result from being cached.
    /// </summary>
    private static int CacheGeneration;
    public static void SetEmojis(JsonNode source)
    {
        Emojis.Clear();
        // Entries without a "file" node are skipped; a repeated name keeps the last one, and the
        // clone is needed because a JsonNode can belong to only one parent.
        foreach (var item in Json.Arr(source))
        {
            var file = item?["file"];
            if (file is not null) Emojis[Json.Str(item!["name"])] = file.DeepClone();
        }
    }
    public static int SessionGeneration { get; private set; }
    public static ImageVersionCache? Versions { get; set; }
    public static bool ReduceMotion { get; set; }
    public static Task<byte[]> ImageBytesAsync(Uri uri)
    {
        // The token is sent only when the URI's scheme, host and port match the configured
        // server's, so foreign hosts never receive it.
        var token = uri.GetLeftPart(UriPartial.Authority) == ServerConnection.ValidateServer(Server).GetLeftPart(UriPartial.Authority) ? Token : null;
        // Scope and session are captured before Task.Run so a Configure call during the download
        // cannot change which account the request belongs to.
        var scope = Scope;
        var session = SessionGeneration;
        return Task.Run(() => Downloads.GetAsync(uri, scope, token, session));
    }
    public static BitmapSource? Preview(string owner, int width)
        => Cache.GetValueOrDefault("preview:" + owner + ":" + width);
    public static void RememberPreview(string owner, int width, BitmapSource? bitmap)
    {
        var key = "preview:" + owner + ":" + width;
        if (bitmap is null)
        {
            Cache.TryRemove(key, out _);
            return;
        }
        // Replacing an existing key does not enqueue it again, so its eviction position stays at
        // its first insertion.
        if (!Cache.ContainsKey(key)) CacheOrder.Enqueue(key);
        Cache[key] = bitmap;
        while (Cache.Count > 96 && CacheOrder.TryDequeue(out var old)) Cache.TryRemove(old, out _);
    }
    public static BitmapSource? MemoryBitmap(Uri uri, int width)
    {
        // Private attachments never enter the memory cache, so looking them up is skipped.
        if (ImageDownloadCache.IsPrivateAttachment(uri)) return null;
        try { return Cache.GetValueOrDefault(Scope + "|" + ImageDownloadCache.Identity(uri) + "|" + width); }
        catch (UnauthorizedAccessException) { return null; }
    }
    public static async Task<BitmapSource?> CachedBitmapAsync(Uri uri, int width)
    {
        if (ImageDownloadCache.IsPrivateAttachment(uri)) return null;
        var scope = Scope;
        var generation = CacheGeneration;
        var session = SessionGeneration;
        var key = scope + "|" + ImageDownloadCache.Identity(uri) + "|" + width;
        if (Cache.TryGetValue(key, out var remembered)) return remembered;
        // A null File keeps cache-only lookups apart from BitmapAsync requests for the same key,
        // which carry the absolute URI.
        var requestKey = (key, (string?)null, session);
        // Lazy makes sure the task starts only once, even if GetOrAdd runs the factory more than
        // once under contention.
        var work = Pending.GetOrAdd(requestKey, _ => new Lazy<Task<BitmapSource?>>(() => Task.Run(async () =>
        {
            var cached = Downloads.TryGetCached(uri, scope);
            // Returns null when the download cache has no copy, and nothing is fetched.
            return cached is not null ? await DecodeAsync(cached, width) : null;
        })));
        try
        {
            var bitmap = await work.Value;
            // A bitmap finished after Configure or ClearImageCache is dropped so it cannot appear
            // under the new state.
            if (session != SessionGeneration || generation != CacheGeneration) return null;
            if (bitmap is not null) RememberBitmap(key, bitmap);
            return bitmap;
        }
        finally { Pending.TryRemove(new KeyValuePair<(string Url, string? File, int Session), Lazy<Task<BitmapSource?>>>(requestKey, work)); }
    }
    public static (long Bytes, int Files) ImageCacheUsage() => Downloads.GetUsage();
    public static Task<byte[]> LinkArtworkBytesAsync(Uri uri, HttpClient publicHttp)
    {
        return Downloads.GetLinkArtworkAsync(uri, Scope, SessionGeneration, publicHttp);
    }
    public static void InvalidateLinkArtwork(Uri uri) => Downloads.InvalidateLinkArtwork(uri, Scope);
    public static void ClearImageCache()
    {
        // Raised first so in-flight work sees the change before the stores are emptied.
        CacheGeneration++;
        LinkPreviewArtwork.Reset();
        Cache.Clear();
        CacheOrder.Clear();
        Pending.Clear();
        AttachmentSizes.Clear();
        Downloads.Clear();
    }
    public static void Configure(string server, string? token, int accountId = 0)
    {
        LinkPreviewArtwork.Reset();
        Server = server;
        Token = token;
        // In-flight requests compare against this counter and discard their results once it moves.
        SessionGeneration++;
        Versions = null;
        // A SHA-256 hex digest of server and account id, 64 characters, giving each server/account
        // pair separate cache keys.
        Scope = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(server + "\n" + accountId)));
        Cache.Clear();
        CacheOrder.Clear();
        AttachmentSizes.Clear();
    }
    private static string? AttachmentAspectKey(JsonNode file)
    {
        // Private or token-bearing files get no key, so their sizes are never remembered;
        // otherwise the file name is the key.
        if (file is null || Json.Bool(file["_privateAttachment"]) || file["_accessToken"] is not null) return null;
        var name = Json.Str(file["name"]);
        return name.Length > 0 ? name : null;
    }
    public static Size? AttachmentSize(JsonNode file)
    {
        var key = AttachmentAspectKey(file);
        return key is not null && AttachmentSizes.TryGetValue(key, out var size) ? size : null;
    }
    public static double? AttachmentAspect(JsonNode file)
    {
        var size = AttachmentSize(file);
        // For example, a remembered 1920 by 1080 gives about 1.78.
        return size is null ? null : size.Value.Width / size.Value.Height;
    }
    public static void RememberAttachmentSize(JsonNode file, double width, double height)
    {
        // Rejects NaN, infinities and non-positive sizes so AttachmentAspect never divides by
        // zero.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) return;
        if (AttachmentAspectKey(file) is not { } key) return;
        // At 512 entries a new key evicts the dictionary's first enumerated key; updating an
        // existing key never evicts.
        if (AttachmentSizes.Count >= 512 && !AttachmentSizes.ContainsKey(key)) AttachmentSizes.Remove(AttachmentSizes.Keys.First());
        AttachmentSizes[key] = new Size(width, height);
    }
    public static Uri? FileUri(JsonNode? file)
    {
        if (file is null || Json.Str(file["name"]).Length == 0) return null;
        // For example, a name of "a b.png" becomes "/public/a%20b.png"; the leading slash replaces
        // any path on the server URI.
        var relative = "/public/" + Uri.EscapeDataString(Json.Str(file["name"]));
        if (file["_accessToken"] is not null)
        {
            relative += "?accessToken=" + Uri.EscapeDataString(Json.Str(file["_accessToken"])) + "&expires=" + Json.Long(file["_accessTokenExpiresAt"]);
        }
        if (Json.Bool(file["_privateAttachment"]))
        {
            // Joined with "&" after an access token and with "?" otherwise.
            relative += (relative.Contains('?') ? "&" : "?") + "privateAttachment=1";
        }
        return new Uri(ServerConnection.ValidateServer(Server), relative);
    }
    public static async Task<BitmapSource?> BitmapAsync(Uri uri, int width = 512)
    {
        // Any scheme other than https yields null without a request.
        if (uri.Scheme != "https") return null;
        // Private attachments skip the memory cache and request merging: each call downloads and
        // decodes again, and the result is dropped if the session changed at either await.
        if (ImageDownloadCache.IsPrivateAttachment(uri))
        {
            var session = SessionGeneration;
            var bytes = await ImageBytesAsync(uri);
            if (session != SessionGeneration) return null;
            var decoded = await DecodeAsync(bytes, width);
            return session == SessionGeneration ? decoded : null;
        }
        var key = Scope + "|" + ImageDownloadCache.Identity(uri) + "|" + width;
        if (Cache.TryGetValue(key, out var cached)) return cached;
        var scope = Scope;
        var generation = CacheGeneration;
        var ownerSession = SessionGeneration;
        // Same host check as ImageBytesAsync, done here because Downloads is called directly.
        var token = uri.GetLeftPart(UriPartial.Authority) == ServerConnection.ValidateServer(Server).GetLeftPart(UriPartial.Authority) ? Token : null;
        var requestKey = (key, uri.AbsoluteUri, ownerSession);
        var work = Pending.GetOrAdd(requestKey, _ => new Lazy<Task<BitmapSource?>>(() => Task.Run(async () =>
        {
            var bytes = await Downloads.GetAsync(uri, scope, token, ownerSession);
            try { return await DecodeAsync(bytes, width); }
            catch
            {
                // A decode failure removes the stored download so a later call fetches it again,
                // unless a reset happened meanwhile; the exception still reaches every waiting
                // caller.
                if (generation == CacheGeneration && ownerSession == SessionGeneration) Downloads.Invalidate(uri, scope);
                throw;
            }
        })));
        try
        {
            var bitmap = await work.Value;
            if (ownerSession != SessionGeneration) return null;
            // After ClearImageCache the bitmap is still returned but not cached.
            if (bitmap is not null && generation == CacheGeneration) RememberBitmap(key, bitmap);
            return bitmap;
        }
        finally { Pending.TryRemove(new KeyValuePair<(string Url, string? File, int Session), Lazy<Task<BitmapSource?>>>(requestKey, work)); }
    }
    private static void RememberBitmap(string key, BitmapSource bitmap)
    {
        // If another caller stored this key first, that bitmap is kept and nothing is enqueued.
        if (!Cache.TryAdd(key, bitmap)) return;
        CacheOrder.Enqueue(key);
        while (Cache.Count > 96 && CacheOrder.TryDequeue(out var old)) Cache.TryRemove(old, out _);
    }
    private static async Task<BitmapSource?> DecodeAsync(byte[] bytes, int width)
    {
        using var source = new MemoryStream(bytes);
        try { return Decode(source, width); }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException)
        {
            // FFmpeg reads the bytes from stdin, keeps one frame, scales it to the width with an
            // even height that keeps the aspect ratio, and writes a PNG to stdout.
            using var process = System.Diagnostics.Process.Start(NativeRuntime.ProcessInfo(
                NativeRuntime.FFmpeg,
                ["-hide_banner", "-loglevel", "error", "-i", "pipe:0", "-frames:v", "1", "-vf", $"scale={width}:-2", "-f", "image2pipe", "-c:v", "png", "pipe:1"]))!;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var converted = new MemoryStream();
            // stderr is drained at the same time so a full error pipe cannot block the process.
            var error = process.StandardError.ReadToEndAsync(timeout.Token);
            // stdout is copied while stdin is still being written; without this, a full output
            // pipe could stall both sides.
            var copy = Task.Run(async () =>
            {
                var block = new byte[32768];
                int count;
                while ((count = await process.StandardOutput.BaseStream.ReadAsync(block, timeout.Token)) > 0)
                {
                    // Stops the copy once the converted output would pass 32 MiB.
                    if (converted.Length + count > 32 * 1024 * 1024) throw new IOException(Localization.T("图片尺寸过大。"));
                    await converted.WriteAsync(block.AsMemory(0, count), timeout.Token);
                }
            });
            try
            {
                await process.StandardInput.BaseStream.WriteAsync(source.ToArray(), timeout.Token);
                process.StandardInput.Close();
                // Everything shares one 15-second token, so a hung conversion ends with a
                // cancellation exception.
                await Task.WhenAll(copy, process.WaitForExitAsync(timeout.Token));
                if (process.ExitCode != 0) throw new IOException(Localization.T("无法解码图片。"));
                await error;
                converted.Position = 0;
                return Decode(converted, width);
            }
            catch
            {
                // Kills the process tree, then awaits the reader tasks so their own failures are
                // absorbed before the first exception is rethrown.
                if (!process.HasExited) process.Kill(true);
                try { await copy; await error; } catch { }
                throw;
            }
        }
    }
    private static BitmapImage Decode(Stream stream, int width)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the caller may dispose it afterwards;
        // Freeze lets the bitmap built on a worker thread be used on the UI thread.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = width;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
