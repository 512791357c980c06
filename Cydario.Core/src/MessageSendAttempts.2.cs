/*
 * Keeps at most one pending send attempt per channel: a SHA-256 hash of the request (ignoring
 * clientMessageId) paired with a generated GUID. Resending an identical request therefore reuses
 * the same id until Complete drops it. SetAccount picks the per-account JSON file and loads it;
 * Identify and Complete write changes back through Persist. Clear drops memory and the file link,
 * so nothing is saved until SetAccount runs again.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Cydario.Core;

public sealed class MessageSendAttempts(string? directory = null)
{
    private readonly string? _directory = directory;
    /// <summary>
    /// Keyed by channel id as a string; Identify caps it at 32 entries.
    /// </summary>
    private readonly Dictionary<string, (string Payload, string Id)> _attempts = [];
    private string _account = "";
    private string? _file;

    public void SetAccount(string server, int userId)
    {
        var account = $"{server.TrimEnd('/')}:{userId}";
        // Same account again keeps the in-memory attempts and skips reloading.
        if (_account == account) return;
        Clear();
        _account = account;
        if (_directory is null) return;
        // The file name is the uppercase hex SHA-256 of "server:userId", with trailing slashes
        // trimmed from server.
        _file = Path.Combine(_directory, $"{Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(account)))}.json");
        try
        {
            // Files over 32 KiB are ignored and loading starts empty.
            if (!File.Exists(_file) || new FileInfo(_file).Length > 32 * 1024) return;
            foreach (var item in Json.Obj(JsonNode.Parse(File.ReadAllText(_file))).Take(32))
            {
                var payload = Json.Str(item.Value?["payload"]);
                var id = Json.Str(item.Value?["id"]);
                // The payload must be a 64-character hex hash and the id a parseable GUID; other
                // entries are skipped.
                if (payload.Length == 64 && payload.All(Uri.IsHexDigit) && Guid.TryParse(id, out _))
                    _attempts[item.Key] = (payload, id);
            }
        }
        catch (Exception ex) { AppLog.Write("send-attempts-read", ex.Message); }
    }

    public string Identify(int channelId, JsonObject request) => Identify(channelId.ToString(), request);

    public string Identify(string channelId, JsonObject request)
    {
        // Works on a clone, so removing clientMessageId leaves the caller's request untouched and
        // a retry carrying the earlier id hashes the same.
        var payload = request.DeepClone().AsObject();
        payload.Remove("clientMessageId");
        var hex = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            payload.ToJsonString())));
        // Same channel and identical serialized payload returns the earlier id.
        if (_attempts.TryGetValue(channelId, out var attempt) && attempt.Payload == hex)
            return attempt.Id;
        if (_attempts.Count is >= 32) _attempts.Remove(_attempts.Keys.First());
        var id = Guid.NewGuid().ToString();
        // A different payload on the same channel replaces the earlier attempt.
        _attempts[channelId] = (hex, id);
        Persist();
        return id;
    }

    public void Complete(int channelId, string id) => Complete(channelId.ToString(), id);

    public void Complete(string channelId, string id)
    {
        // The id must match, so completing an older attempt leaves a newer one in place.
        if (_attempts.TryGetValue(channelId, out var attempt) && attempt.Id == id)
        {
            _attempts.Remove(channelId);
            Persist();
        }
    }

    public void Clear()
    {
        _attempts.Clear();
        _file = null;
        _account = "";
    }

    private void Persist()
    {
        // Without a directory or account, attempts live only in memory.
        if (_file is null) return;
        try
        {
            var document = new JsonObject();
            foreach (var item in _attempts)
                document[item.Key] = new JsonObject { ["payload"] = item.Value.Payload, ["id"] = item.Value.Id };
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Writing a temp file, then moving it over the target, replaces the old file in one
            // step.
            File.WriteAllText(_file + ".tmp", document.ToJsonString());
            File.Move(_file + ".tmp", _file, true);
        }
        catch (Exception ex) { AppLog.Write("send-attempts-save", ex.Message); }
    }
}
