/*
 * Stores one JSON snapshot per account and channel on disk, encrypted with Windows DPAPI for the
 * current user. A page is read back only while it is small enough and at most seven days old.
 * Every public method queues its work through Enqueue, so reads, writes, removals and pruning run
 * one at a time on the thread pool, in call order. Each account gets its own directory, named by a
 * hash of the account string, holding files named channel.page. Writes prune that directory to the
 * newest few pages, and KeepAuthorizedAsync or ClearAsync remove pages by channel set or all at
 * once.
 */
using System.IO;
using System.Text.Json.Nodes;
using Cydario.Core;

namespace Cydario.Desktop;

internal sealed class MessagePageDiskCache(string root)
{
    /// <summary>
    /// Pages kept per account after each write, ranked newest first by write time.
    /// </summary>
    private const int Capacity = 8;
    private const int MaxBytes = 2_000_000;
    /// <summary>
    /// End of the operation chain; each Enqueue continues from it and then replaces it.
    /// </summary>
    private Task _tail = Task.CompletedTask;

    public Task<JsonObject> ReadAsync(string account, int channel)
        => Enqueue(() =>
        {
            var file = new FileInfo(PagePath(account, channel));
            // Missing, oversized or expired pages read as null rather than throwing. A page that
            // fails to decrypt or parse also yields null through Enqueue.
            if (!file.Exists || file.Length > MaxBytes
                || DateTime.UtcNow - file.LastWriteTimeUtc
                    > TimeSpan.FromDays(7))
            {
                return null;
            }
            var protectedBytes = File.ReadAllBytes(file.FullName);
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                protectedBytes, Entropy(account, channel),
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return JsonNode.Parse(bytes) as JsonObject;
        });

    public Task WriteAsync(string account, int channel, JsonObject snapshot)
        => Enqueue(() =>
        {
            // Grants are removed from the caller's snapshot object itself, not from a copy, before
            // serializing.
            StripAttachmentGrants(snapshot);
            var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(snapshot);
            var path = PagePath(account, channel);
            // The 4096-byte margin keeps the encrypted file, which is larger than the plaintext,
            // within the MaxBytes limit ReadAsync enforces. An oversize snapshot also deletes the
            // existing page, so an older one is not served in its place.
            if (bytes.Length > MaxBytes - 4096)
            {
                File.Delete(path);
                return false;
            }
            var accountRoot = Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a unique temporary file and moving it over the page means a reader never
            // sees a half-written page. The finally removes the temporary file when encryption,
            // writing or the move fails, and does nothing after a successful move.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                    bytes, Entropy(account, channel),
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllBytes(temp, protectedBytes);
                File.Move(temp, path, true);
            }
            finally
            {
                File.Delete(temp);
            }
            // With Capacity 8, a ninth page in the account directory is deleted, oldest write
            // first.
            var stale = accountRoot.EnumerateFiles("*.page")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Skip(Capacity);
            foreach (var file in stale) file.Delete();
            return true;
        });

    public Task RemoveAsync(string account, int channel)
        => Enqueue(() =>
        {
            File.Delete(PagePath(account, channel));
            return true;
        });

    public Task KeepAuthorizedAsync(
        string account,
        HashSet<int> authorized)
        => Enqueue(() =>
        {
            var accountRoot = new DirectoryInfo(AccountPath(account));
            if (!accountRoot.Exists) return true;
            foreach (var file in accountRoot.EnumerateFiles("*.page"))
            {
                // Pages whose name is not a channel number, or whose channel is absent from
                // authorized, are deleted. The set is read when the queued work runs, not at call
                // time.
                if (!int.TryParse(
                        Path.GetFileNameWithoutExtension(file.Name),
                        out var channel)
                    || !authorized.Contains(channel))
                {
                    file.Delete();
                }
            }
            return true;
        });

    public Task ClearAsync(string account)
        => Enqueue(() =>
        {
            var accountRoot = new DirectoryInfo(AccountPath(account));
            if (accountRoot.Exists)
            {
                foreach (var file in accountRoot.EnumerateFiles("*.page")
                    .Concat(accountRoot.EnumerateFiles("*.page.*.tmp")))
                {
                    file.Delete();
                }
            }
            return true;
        });

    /// <summary>
    /// Either token key counts even when its value is null; otherwise _privateAttachment must read
    /// as true through Json.Bool.
    /// </summary>
    private static bool HasAttachmentGrant(JsonObject file)
        => file.ContainsKey("_accessToken")
           || file.ContainsKey("_accessTokenExpiresAt")
           || Json.Bool(file["_privateAttachment"]);

    private static void StripAttachmentGrants(JsonNode? node)
    {
        if (node is JsonArray array)
        {
            foreach (var child in array.OfType<JsonNode>())
            {
                StripAttachmentGrants(child);
            }
            return;
        }
        if (node is not JsonObject message) return;
        if (message["files"] is JsonArray visible)
        {
            // Iterates backwards so RemoveAt does not shift entries still to be visited.
            for (var index = visible.Count - 1; index >= 0; index--)
            {
                if (visible[index] is not JsonObject one) continue;
                var nested = one["file"] as JsonObject;
                if (!HasAttachmentGrant(one)
                    && (nested is null || !HasAttachmentGrant(nested)))
                {
                    continue;
                }
                visible.RemoveAt(index);
            }
        }
        // An object that carries a grant keeps its other fields but loses its name, the nested
        // file's name and both token keys.
        if (HasAttachmentGrant(message))
        {
            message.Remove("name");
            if (message["file"] is JsonObject file)
                file.Remove("name");
            message.Remove("_accessToken");
            message.Remove("_accessTokenExpiresAt");
        }
        foreach (var child in message.Select(property => property.Value)
            .OfType<JsonNode>())
        {
            StripAttachmentGrants(child);
        }
    }

    /// <summary>
    /// Hashing keeps the raw account string out of directory names and gives a fixed-length hex
    /// name.
    /// </summary>
    private string AccountPath(string account) => Path.Combine(root,
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(account))));

    private string PagePath(string account, int channel)
        => Path.Combine(AccountPath(account), channel + ".page");

    /// <summary>
    /// Binding the account and channel into the DPAPI entropy means a page file copied under
    /// another channel or account fails to decrypt and reads as null.
    /// </summary>
    private static byte[] Entropy(string account, int channel)
        => System.Text.Encoding.UTF8.GetBytes(
            $"Cydario message page v1\n{account}\n{channel}");

    private Task<T> Enqueue<T>(Func<T> operation)
    {
        // ContinueWith with no conditions runs after the previous task whatever its outcome, so
        // one failed operation does not stop later ones. The listed I/O, access, crypto and JSON
        // errors become default, which is null for reads and false for the other operations. Any
        // other exception faults only the returned task.
        var task = _tail.ContinueWith(
            _ =>
            {
                try { return operation(); }
                catch (Exception ex) when (ex is IOException
                    or UnauthorizedAccessException
                    or System.Security.Cryptography.CryptographicException
                    or System.Text.Json.JsonException)
                {
                    return default!;
                }
            }, CancellationToken.None,
            TaskContinuationOptions.None, TaskScheduler.Default);
        _tail = task;
        return task;
    }
}
