/*
 * Keeps at most one pending send per channel: a SHA-256 fingerprint of the request without its
 * clientMessageId, plus a GUID, so resending the same request before it completes reuses the same
 * ID. SetAccount must run first. It clears the in-memory state and loads up to 32 saved entries
 * from a JSON file named by hashing the server and user. Identify creates or reuses an ID and
 * writes the file. Complete drops the entry once the matching ID succeeds. Without a directory,
 * nothing is read or written.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Cydario.Core;

public sealed class MessageSendAttempts
{
    private readonly string _directory;
    private string _file;
    /// <summary>
    /// Keyed by channel ID as a string, with one fingerprint and ID per channel and at most 32
    /// entries.
    /// </summary>
    private readonly Dictionary<string, (string Payload, string Id)> _attempts = [];
    private string _account = "";

    public MessageSendAttempts(string directory = null) => _directory = directory;

    public void SetAccount(string server, int userId)
    {
        var account = server.TrimEnd('/') + ":" + userId;
        if (_account == account) return;
        Clear();
        _account = account;
        if (_directory == null) return;
        _file = Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))) + ".json");
        try
        {
            // A missing file, or one over 32 KB, leaves the list empty.
            if (!File.Exists(_file) || new FileInfo(_file).Length > 32768) return;
            foreach (var item in Json.Obj(JsonNode.Parse(File.ReadAllText(_file))).Take(32))
            {
                var payload = Json.Str(item.Value?["payload"]);
                var id = Json.Str(item.Value?["id"]);
                // Only entries shaped like what Identify writes are loaded: a 64-character hex
                // fingerprint and a parsable GUID. Any other entry is dropped silently.
                if (payload.Length == 64 && payload.All(Uri.IsHexDigit) && Guid.TryParse(id, out _))
                    _attempts[item.Key] = (payload, id);
            }
        }
        catch (Exception exception) { AppLog.Write("send-attempts-read", exception.Message); }
    }

    public string Identify(int channelId, JsonObject request) => Identify(channelId.ToString(), request);
    public string Identify(string channelId, JsonObject request)
    {
        var payload = request.DeepClone().AsObject();
        // A retry carries the ID from the earlier call, so removing it keeps the fingerprint the
        // same.
        payload.Remove("clientMessageId");
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload.ToJsonString())));
        if (_attempts.TryGetValue(channelId, out var previous) && previous.Payload == fingerprint)
            return previous.Id;
        // When the dictionary is full, the first key it enumerates is dropped before the new entry
        // is stored.
        if (_attempts.Count >= 32) _attempts.Remove(_attempts.Keys.First());
        var id = Guid.NewGuid().ToString();
        _attempts[channelId] = (fingerprint, id);
        Persist();
        return id;
    }

    public void Complete(int channelId, string id) => Complete(channelId.ToString(), id);
    public void Complete(string channelId, string id)
    {
        // The ID must match, so finishing a stale send leaves a newer attempt for the same channel
        // in place.
        if (_attempts.TryGetValue(channelId, out var value) && value.Id == id)
        {
            _attempts.Remove(channelId);
            Persist();
        }
    }

    public void Clear()
    {
        _attempts.Clear();
        // A null file stops Persist from writing until SetAccount picks a new file.
        _file = null;
        _account = "";
    }

    private void Persist()
    {
        if (_file == null) return;
        try
        {
            var saved = new JsonObject();
            foreach (var item in _attempts)
                saved[item.Key] = new JsonObject { ["payload"] = item.Value.Payload, ["id"] = item.Value.Id };
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            var temporary = _file + ".tmp";
            // The JSON is written to a temporary file and then moved over the target, so a failed
            // write leaves the earlier file whole.
            File.WriteAllText(temporary, saved.ToJsonString());
            File.Move(temporary, _file, true);
        }
        catch (Exception exception) { AppLog.Write("send-attempts-save", exception.Message); }
    }
}
