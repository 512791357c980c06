/*
 * Flattens community, channel and direct-message JSON into NavigationEntry rows and filters and
 * ranks them for a quick switcher. Build adds channel rows first, then DM rows, then one server
 * row per joined community, whose unread count sums rows already listed with that community id.
 */
using System.Text.Json.Nodes;
using static Cydario.Core.Localization;

namespace Cydario.Core;

public static class NavigationCatalog
{
    public static IReadOnlyList<NavigationEntry> Build(JsonNode? structure, JsonNode? conversations,
        IReadOnlyDictionary<int, string> users, IReadOnlyDictionary<int, int> unread)
    {
        // Maps joined community id to name, passing true as the isMember fallback; ToDictionary
        // throws on a repeated id.
        var joined = Json.Arr(structure?["communities"]).Where(c => c is not null && Json.Bool(c["isMember"], true))
            .ToDictionary(c => Json.Int(c!["id"]), c => Json.Str(c!["name"]));
        // Only non-DM channels in joined communities; type "VOICE" becomes voice and any other
        // type becomes text.
        var entries = Json.Arr(structure?["channels"]).Where(c => c is not null && !Json.Bool(c["isDm"])
            && joined.ContainsKey(Json.Int(c!["communityId"])))
            .Select(c => new NavigationEntry(Json.Int(c!["id"]), Json.Int(c["communityId"]),
                Json.Str(c["type"]) == "VOICE" ? "voice" : "text", Json.Str(c["name"]),
                joined[Json.Int(c["communityId"])], unread.GetValueOrDefault(Json.Int(c["id"])))).ToList();
        // DMs are listed only for known users and get CommunityId 0.
        entries.AddRange(Json.Arr(conversations).Where(c => c is not null && users.ContainsKey(Json.Int(c!["userId"])))
            .Select(c => new NavigationEntry(Json.Int(c!["channelId"]), 0, "dm",
                users[Json.Int(c["userId"])], T("私信"), unread.GetValueOrDefault(Json.Int(c["channelId"])))));
        entries.AddRange(joined.Select(c => new NavigationEntry(c.Key, c.Key, "server", c.Value,
            T("服务器首页"), entries.Where(e => e.CommunityId == c.Key).Sum(e => e.Unread))));
        return entries;
    }

    public static IReadOnlyList<NavigationEntry> Filter(IEnumerable<NavigationEntry> entries, string query,
        bool unreadOnly = false)
    {
        // A leading prefix picks the kind: "#gen chat" gives kind text and words "gen" and "chat",
        // and each word must occur in Name plus Context, ignoring case.
        var text = query.Trim(); var kind = text.FirstOrDefault() switch
        { '#' => "text", '!' => "voice", '@' => "dm", '*' => "server", _ => "" };
        if (kind.Length > 0) text = text[1..].Trim();
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Ranks an exact name match first, then unread rows, then non-server before server, then
        // by name, keeping 120; unreadOnly also hides server rows.
        return entries.Where(e => (!unreadOnly || e.Unread > 0 && e.Kind != "server") && (kind.Length == 0
            || e.Kind == kind) && words.All(w => (e.Name + " " + e.Context).Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(e => text.Length > 0 && e.Name.Equals(text, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(e => e.Unread > 0).ThenBy(e => e.Kind == "server").ThenBy(e => e.Name,
                StringComparer.CurrentCultureIgnoreCase).Take(120).ToList();
    }
}
