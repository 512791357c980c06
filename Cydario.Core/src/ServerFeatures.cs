/*
 * Reports a server capability as true only when the feature object holds that key as a boolean
 * true. It allows translation unless the HTML contains a spoiler and the server lacks
 * spoilerSafeTranslation.
 */
using System.Text.Json.Nodes;

namespace Cydario.Core;

public static class ServerFeatures
{
    public static bool Supports(JsonNode? features, string feature)
    {
        return features is JsonObject values
            && values[feature] is JsonValue value
            && value.TryGetValue<bool>(out var supported)
            && supported;
    }

    public static bool CanTranslate(JsonNode? features, string html)
        => !SpoilerMarkup.Contains(html) || Supports(features, "spoilerSafeTranslation");
}
