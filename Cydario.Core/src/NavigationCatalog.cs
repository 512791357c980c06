/*
 * Builds the flat sidebar list from the server structure JSON, the conversations, the user names
 * and the unread counts, then filters and ranks it for search. Build lists channels from joined
 * communities, then direct and group chats, then applies manual-unread flags. Last, it adds one
 * server entry per community, with totals drawn from that community's channels. Filter takes that
 * list with a query and returns at most 120 ranked entries.
 */
using System.Text.Json.Nodes;

namespace Cydario.Core;

/// <summary>
/// Kind is "server", "voice" or "dm", and any other value shows as a text channel. A server entry's
/// CommunityId equals its own Id.
/// </summary>
public record NavigationEntry(int Id, int CommunityId, string Kind, string Name, string Context, int Unread,
                              bool ManualUnread = false)
{
    public string Symbol => Kind switch { "server" => "✦", "voice" => "◉", "dm" => "@", _ => "#" };
    public string KindLabel => Kind switch { "server" => Localization.T("服务器"), "voice" => Localization.T("语音频道 · 打开后加入"), "dm" => Localization.T("私信"), _ => Localization.T("文字频道") };
    public bool HasUnread => Unread > 0 || ManualUnread;
    /// <summary>
    /// For example, Unread 150 gives "99+" and 5 gives "5", while 0 with ManualUnread gives "•".
    /// </summary>
    public string Badge => Unread > 99 ? "99+" : Unread > 0 ? Unread.ToString() : ManualUnread ? "•" : "";
    public string BadgeHint => ManualUnread ? Localization.T("手动标记为未读") : Unread > 0 ? Localization.F("{0} 条未读消息", Unread) : "";
}

public static class NavigationCatalog
{
    public static IReadOnlyList<NavigationEntry> Build(JsonNode structure, JsonNode conversations,
        IReadOnlyDictionary<int, string> users, IReadOnlyDictionary<int, int> unread,
        IReadOnlySet<int> manualUnread = null)
    {
        // Maps each joined community ID to its name; duplicate IDs make ToDictionary throw.
        var joined = Json.Arr(structure["communities"]).Where(c => c != null && Json.Bool(c["isMember"], true))
            .ToDictionary(c => Json.Int(c["id"]), c => Json.Str(c["name"]));
        // DM channels are skipped here because they come from the conversations. Channels of
        // communities the user has not joined are dropped.
        var entries = Json.Arr(structure["channels"]).Where(c => c != null && !Json.Bool(c["isDm"]) && joined.ContainsKey(Json.Int(c["communityId"])))
            .Select(c => new NavigationEntry(Json.Int(c["id"]), Json.Int(c["communityId"]),
                Json.Str(c["type"]) == "VOICE" ? "voice" : "text", Json.Str(c["name"]),
                joined[Json.Int(c["communityId"])], unread.GetValueOrDefault(Json.Int(c["id"])))).ToList();
        // A one-to-one chat is kept only if its userId is in users, so the users lookup below
        // cannot throw. Groups use their own name or a fallback label.
        entries.AddRange(Json.Arr(conversations).Where(c => c != null && (Json.Str(c["kind"]) == "group" || users.ContainsKey(Json.Int(c["userId"])))).Select(c =>
            new NavigationEntry(Json.Int(c["channelId"]), 0, "dm", Json.Str(c["kind"]) == "group"
                ? Json.Str(c["name"], Localization.T("群聊")) : users[Json.Int(c["userId"])],
                Json.Str(c["kind"]) == "group" ? Localization.T("群聊") : Localization.T("私信"),
                unread.GetValueOrDefault(Json.Int(c["channelId"])))));
        // Flags are applied after DMs are added so they cover DMs too; when the set is null, every
        // entry keeps false.
        if (manualUnread != null)
            for (var i = 0; i < entries.Count; i++)
                entries[i] = entries[i] with { ManualUnread = manualUnread.Contains(entries[i].Id) };
        // Server entries come last, so the sum and any-check see only channel entries. For
        // example, channels with 3 and 4 unread give the server 7.
        entries.AddRange(joined.Select(c => new NavigationEntry(c.Key, c.Key, "server", c.Value, Localization.T("服务器首页"),
            entries.Where(e => e.CommunityId == c.Key).Sum(e => e.Unread),
            entries.Any(e => e.CommunityId == c.Key && e.ManualUnread))));
        return entries;
    }

    public static IReadOnlyList<NavigationEntry> Filter(IEnumerable<NavigationEntry> entries, string query,
                                                        bool unreadOnly = false)
    {
        var text = query.Trim();
        // A leading sign picks a kind: "#" is text, "!" is voice, "@" is dm and "*" is server. So
        // "#gen" searches text channels for "gen".
        var kind = text.FirstOrDefault() switch { '#' => "text", '!' => "voice", '@' => "dm", '*' => "server", _ => "" };
        if (kind.Length > 0) text = text[1..].Trim();
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each word must appear, ignoring case, in the name or the context. For example, "dev gen"
        // matches channel "general" in community "Dev". Unread-only leaves out servers, since
        // their counts repeat their channels'.
        return entries.Where(e => (!unreadOnly || (e.HasUnread && e.Kind != "server")) && (kind.Length == 0 || e.Kind == kind)
            && words.All(w => (e.Name + " " + e.Context).Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(e => text.Length > 0 && e.Name.Equals(text, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(e => e.HasUnread).ThenBy(e => e.Kind == "server")
            .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).Take(120).ToList();
    }
}
