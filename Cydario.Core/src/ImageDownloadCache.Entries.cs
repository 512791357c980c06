/*
 * The lookup half of ImageCaches.cs's ImageDownloadCache: reading a cached file without downloading
 * and dropping one entry.
 */
using System.Text;

namespace Cydario.Core;

public sealed partial class ImageDownloadCache {
    string Key(string scope, string identity) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(scope + "\n" + identity)));

    /// <summary>
    /// The cached bytes, or null when there is no copy on disk; nothing is fetched.
    /// </summary>
    public byte[]? TryGetCached(Uri uri, string scope) {
        var path = Path.Combine(cache, Key(scope, Identity(uri)) + ".image");
        lock (_diskGate) {
            try {
                if (!File.Exists(path)) return null;
                new FileInfo(path).LastAccessTimeUtc = DateTime.UtcNow;
                return File.ReadAllBytes(path);
            } catch (IOException) { return null; }
        }
    }

    /// <summary>
    /// Forgets loads in flight for the entry and deletes its file, so the next request downloads it
    /// again.
    /// </summary>
    public void Invalidate(string scope, string identity) {
        var key = Key(scope, identity);
        lock (_diskGate) {
            foreach (var pending in _pending.Keys.Where(pending => pending.Key == key)) _pending.TryRemove(pending, out _);
            try { File.Delete(Path.Combine(cache, key + ".image")); } catch (IOException) { }
        }
    }
}
