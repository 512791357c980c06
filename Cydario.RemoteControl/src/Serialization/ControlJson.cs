/*
 * Lenient readers over System.Text.Json nodes. Each reader returns the value when the node is a
 * JsonValue of the requested type and otherwise returns the fallback, so a missing or mistyped
 * field yields a default instead of an exception.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Cydario.RemoteControl.Serialization;
public static class ControlJson
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads, and Node also uses them when
    /// serializing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// On null or another node kind this returns a new, detached object, so writes to it never
    /// reach the source.
    /// </summary>
    public static JsonObject Obj(this JsonNode? n) => n as JsonObject ?? new JsonObject();
    public static JsonArray Arr(this JsonNode? n) => n as JsonArray ?? new JsonArray();
    public static string Str(this JsonNode? n, string fallback = "") => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;
    public static string UserId(this JsonNode? n)
    {
        if (n is JsonValue v)
        {
            // A positive numeric id becomes an invariant-culture string, so 42 gives "42". Zero, a
            // negative number or an absent node yields an empty string, and a string id is
            // returned as it is.
            if (v.TryGetValue<long>(out var l) && l > 0) return l.ToString(CultureInfo.InvariantCulture);
            if (v.TryGetValue<int>(out var i) && i > 0) return i.ToString(CultureInfo.InvariantCulture);
        }
        return Str(n, "");
    }
    public static int Int(this JsonNode? n, int fallback = 0) => n is JsonValue v && v.TryGetValue<int>(out var x) ? x : fallback;
    public static long Long(this JsonNode? n, long fallback = 0) => n is JsonValue v && v.TryGetValue<long>(out var x) ? x : fallback;
    public static double Double(this JsonNode? n, double fallback = 0) => n is JsonValue v && v.TryGetValue<double>(out var x) ? x : fallback;
    public static bool Bool(this JsonNode? n, bool fallback = false) => n is JsonValue v && v.TryGetValue<bool>(out var x) ? x : fallback;
    public static JsonNode? Node(object o) => JsonSerializer.SerializeToNode<object>(o, Options);
}
