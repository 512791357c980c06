using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cydario.Core;

/// <summary>JsonNode convenience accessors. Every reader falls back instead of throwing on a missing/mistyped value.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Wrong or missing kinds yield a fresh empty container, detached from the source tree.
    /// </summary>
    public static JsonObject Obj(this JsonNode? n) => n as JsonObject ?? new JsonObject();
    public static JsonArray Arr(this JsonNode? n) => n as JsonArray ?? new JsonArray();

    public static string Str(this JsonNode? n, string fallback = "") =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;

    /// <summary>
    /// TryGetValue fails for strings holding digits and for values outside int range, returning the
    /// fallback.
    /// </summary>
    public static int Int(this JsonNode? n, int fallback = 0) =>
        n is JsonValue v && v.TryGetValue<int>(out var i) ? i : fallback;

    public static long Long(this JsonNode? n, long fallback = 0) =>
        n is JsonValue v && v.TryGetValue<long>(out var i) ? i : fallback;

    public static bool Bool(this JsonNode? n, bool fallback = false) =>
        n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    /// <summary>Serializes an object to a JsonNode with web defaults.</summary>
    public static JsonNode Node(object o) => JsonSerializer.SerializeToNode(o, Options)!;
}
