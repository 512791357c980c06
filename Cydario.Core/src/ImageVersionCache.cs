/*
 * Batches revalidation of versioned, signed image metadata. ResolveAsync answers from a 30-second
 * cache of recent results, joins a pending request for the same key, or queues a new one and
 * starts the single RunAsync loop. RunAsync waits briefly, sends up to 32 queued requests per
 * query, and completes each caller with a deep clone of the returned file data, or of its known
 * data when unchanged.
 */
using System.Text.Json.Nodes;

namespace Cydario.Core;

public sealed record ImageVersionRequest(string kind, int id, string slot, string version, long expires)
{
    public string Key => $"{kind}:{id}:{slot}";
}

/// <summary>Coalesces independent viewers' signed-URL revalidations into one leading request with a short follow-up window.</summary>
public sealed class ImageVersionCache(
    Func<IReadOnlyList<ImageVersionRequest>, Task<JsonNode?>> query, TimeProvider? clock = null)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Work> _pending = new();
    private readonly Dictionary<string, (string version, JsonNode? data, DateTimeOffset until)> _recent = new();
    private bool _running;
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public Task<JsonNode?> ResolveAsync(string kind, int id, string slot, JsonNode? known)
    {
        // A missing name or expiry gives an empty version and 0.
        var req = new ImageVersionRequest(kind, id, slot, known?["name"]?.GetValue<string>() ?? "",
            known?["_accessTokenExpiresAt"]?.GetValue<long>() ?? 0);
        lock (_gate)
        {
            // Short-lived, versioned positive cache avoids rechecking the same version right away.
            if (_recent.TryGetValue(req.Key, out var done) && done.until > _clock.GetUtcNow() &&
                (done.version == req.version || done.data?["name"]?.GetValue<string>() == req.version))
                return Task.FromResult(done.data?.DeepClone());
            // A later caller for the same key shares this task, along with the first caller's
            // version and known data.
            if (_pending.TryGetValue(req.Key, out var old)) return old.Completion.Task;
            // Continuations run asynchronously, so awaiting callers do not run inside the batch
            // loop when it completes them.
            var work = new Work(req, known?.DeepClone(), new(TaskCreationOptions.RunContinuationsAsynchronously));
            _pending.Add(req.Key, work);
            // _running is set here and cleared only by RunAsync under the same lock, so at most
            // one loop runs at a time.
            if (!_running)
            {
                _running = true;
                _ = RunAsync();
            }
            return work.Completion.Task;
        }
    }

    private async Task RunAsync()
    {
        // Small leading delay lets concurrent requests join one batch.
        await Task.Delay(80).ConfigureAwait(false);
        while (true)
        {
            Work[] batch;
            lock (_gate)
            {
                // Requests added while a query is in flight are picked up by the next pass.
                batch = _pending.Values.Take(32).ToArray();
                if (batch.Length == 0)
                {
                    _running = false;
                    return;
                }
            }
            try
            {
                var result = (await query(batch.Select(w => w.Request).ToArray())
                    .WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false))?.AsArray()
                    ?? throw new IOException("Missing image versions");
                foreach (var work in batch)
                {
                    var item = result.FirstOrDefault(n => n?["key"]?.GetValue<string>() == work.Request.Key)
                        ?? throw new IOException("Missing image version");
                    // An "unchanged" reply reuses the caller's known node; otherwise the returned
                    // "file" node, which may be null, is used.
                    var data = item["unchanged"]?.GetValue<bool>() == true ? work.Known : item["file"];
                    lock (_gate)
                    {
                        // Once the cache reaches 1024 entries it is emptied wholesale rather than
                        // trimmed.
                        if (_recent.Count >= 1024) _recent.Clear();
                        _recent[work.Request.Key] = (work.Request.version, data?.DeepClone(), _clock.GetUtcNow().AddSeconds(30));
                        _pending.Remove(work.Request.Key);
                    }
                    work.Completion.TrySetResult(data?.DeepClone());
                }
            }
            catch (Exception error)
            {
                lock (_gate)
                    foreach (var work in batch)
                    {
                        // Removes only this work, so a newer request for the key is kept; entries
                        // already completed in this batch ignore the exception.
                        if (_pending.GetValueOrDefault(work.Request.Key) == work)
                            _pending.Remove(work.Request.Key);
                        work.Completion.TrySetException(error);
                    }
            }
        }
    }

    private sealed record Work(ImageVersionRequest Request, JsonNode? Known, TaskCompletionSource<JsonNode?> Completion);
}
