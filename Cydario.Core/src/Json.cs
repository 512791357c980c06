/*
 * Reads loosely typed JSON without throwing. Each accessor returns the node's value when its kind
 * and type match, and the fallback otherwise; only RequiredInt throws, for a value the caller
 * cannot go on without. Node serializes with the shared Web options, which
 * use camelCase and case-insensitive names.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cydario.Core;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A missing or mismatched node yields a new detached object, so writes to it never reach the
    /// source tree.
    /// </summary>
    public static JsonObject Obj(this JsonNode? n) => n as JsonObject ?? new JsonObject();
    public static JsonArray Arr(this JsonNode? n) => n as JsonArray ?? new JsonArray();
    public static string Str(this JsonNode? n, string fallback = "") => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;
    public static int Int(this JsonNode? n, int fallback = 0) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : fallback;
    public static int? IntOrNull(this JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
    public static long Long(this JsonNode? n, long fallback = 0) => n is JsonValue v && v.TryGetValue<long>(out var i) ? i : fallback;
    public static int RequiredInt(this JsonNode? n, string name) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : throw new InvalidDataException($"The server's reply has no integer {name}.");
    public static bool Bool(this JsonNode? n, bool fallback = false) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;
    public static JsonNode? Node(object? o) => JsonSerializer.SerializeToNode(o, Options);
}
