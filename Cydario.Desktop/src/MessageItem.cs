/*
 * Wraps one message's JSON node and computes most properties from it on every read, alongside a
 * few bindable UI fields kept in backing fields. Because derived values such as text, reply
 * preview, reactions and thread label read Data directly, any method that changes Data must raise
 * a change for each dependent property name, as UpdateReplyCount and ClearDeletedReplyPreview do.
 * The attachment list is built lazily and cached in _files. ReplaceAttachmentFiles either
 * refreshes those cached items in place or drops the cache. PlainText is the shared HTML-to-text
 * path for the body, the reply preview and translation eligibility.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Cydario.Core;

namespace Cydario.Desktop;

public sealed class MessageItem : Bindable
{
    /// <summary>
    /// Matches paragraph, div and br tags with any attributes, but inline formatting tags only
    /// without attributes, so AttachmentOnly can strip them and test for leftover caption text;
    /// NonBacktracking keeps matching linear in the content length.
    /// </summary>
    private static readonly Regex EmptyCaptionTags = new(
        "</?(?:p|div|br)(?:\\s+[^<>]*)?\\s*/?>|</?(?:span|strong|em|b|i)\\s*>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private string _nameColor = "#DADAE0";
    private string _translationText = "";
    private bool _translationVisible;
    private bool _translating;
    private string? _translationTarget;
    private bool _editing;
    private string _editText = "";
    private bool _grouped;
    private bool _showDate;
    private JsonNode? _avatar;
    private bool _editWriteBlocked;
    private JsonNode? _replyAvatar;
    private List<AttachmentItem>? _files;
    /// <summary>
    /// These are handed to each AttachmentItem only when Files is first built, so assigning them
    /// later does not reach items already cached.
    /// </summary>
    internal Func<bool>? SpoilerCurrent { get; set; }
    internal Func<bool>? SpoilerAutomatic { get; set; }
    public Func<int, string>? ReactionUserName { get; init; }
    /// <summary>
    /// ReactionItems calls ReactionUserName on every read, so raising its change makes the view
    /// fetch names again.
    /// </summary>
    public void RefreshReactionNames() => Changed("ReactionItems");
    public string NameColor { get => _nameColor; set => Set(ref _nameColor, value); }
    public string TranslationText { get => _translationText; set => Set(ref _translationText, value); }
    public bool TranslationVisible { get => _translationVisible; set => Set(ref _translationVisible, value); }
    public bool Translating { get => _translating; set => Set(ref _translating, value); }
    /// <summary>
    /// TranslationHeading is raised only when Set returns true.
    /// </summary>
    public string? TranslationTarget { get => _translationTarget; set { if (Set(ref _translationTarget, value)) Changed("TranslationHeading"); } }
    /// <summary>
    /// Any target other than "en" gets the same second label, so only two targets are
    /// distinguished.
    /// </summary>
    public string TranslationHeading => TranslationTarget is null ? Localization.T("微软翻译") : Localization.F("微软翻译 · {0}", TranslationTarget == "en" ? Localization.T("英语") : Localization.T("简体中文"));
    public string? TranslationSource { get; set; }
    /// <summary>
    /// Polls are excluded even though Text returns a question string for them.
    /// </summary>
    public bool CanTranslate => !HasPoll && !string.IsNullOrWhiteSpace(Text);
    public bool ShowDate { get => _showDate; set => Set(ref _showDate, value); }
    public string DateLabel => DateTimeOffset.FromUnixTimeMilliseconds(Json.Long(Data["createdAt"], 0)).LocalDateTime.ToString(Localization.T("yyyy年M月d日"));
    public bool Editing { get => _editing; set => Set(ref _editing, value); }
    public string EditText { get => _editText; set => Set(ref _editText, value); }
    public bool Grouped { get => _grouped; set => Set(ref _grouped, value); }
    public string ShortTime => DateTimeOffset.FromUnixTimeMilliseconds(Json.Long(Data["createdAt"], 0)).LocalDateTime.ToString("HH:mm");
    public JsonNode? Avatar { get => _avatar; set => Set(ref _avatar, value); }
    public int OwnId { get; init; }
    public bool IsForwarded => Data["forwarded"] is JsonObject;
    public string ForwardNote => Json.Str(Data["forwarded"]?["note"]) ?? "";
    public bool HasForwardNote => !string.IsNullOrEmpty(ForwardNote);
    public bool HasPoll => Data["poll"] is JsonObject;
    public bool EditWriteBlocked { get => _editWriteBlocked; internal set { if (Set(ref _editWriteBlocked, value)) Changed("CanEdit"); } }
    /// <summary>
    /// A missing editable field counts as editable; EditWriteBlocked raises CanEdit itself because
    /// this value is computed on read.
    /// </summary>
    public bool CanEdit => OwnId == UserId && Json.Bool(Data["editable"], true) && !IsForwarded && !HasPoll && !EditWriteBlocked;
    public bool Pinned => Json.Bool(Data["pinned"]);
    public bool HasFiles => Json.Arr(Data["files"]).Count > 0;
    /// <summary>
    /// Empty caption means nothing remains after stripping the matched tags, decoding entities,
    /// removing zero-width space and BOM, and trimming; "&lt;p&gt;&amp;nbsp;&lt;br/&gt;&lt;/p&gt;"
    /// qualifies, but "&lt;span class=\"a\"&gt;&lt;/span&gt;" keeps its opening tag and does not.
    /// </summary>
    public bool AttachmentOnly => HasFiles && EmptyCaptionTags.Replace(Json.Str(Data["content"], ""), "") is var caption &&
        WebUtility.HtmlDecode(caption).Replace("\u200B", "").Replace("\uFEFF", "").Trim().Length == 0;
    public bool HasReactions => Json.Arr(Data["reactions"]).Count > 0;
    /// <summary>
    /// Never true for own messages or a non-positive OwnId; a mentionSources entry keyed by the
    /// invariant-culture id wins and is judged without group suppression, otherwise content and
    /// mentionedUserIds are checked.
    /// </summary>
    public bool MentionedMe => OwnId > 0 && UserId != OwnId && (Data["mentionSources"]?[OwnId.ToString(CultureInfo.InvariantCulture)] is { } source
        ? MessageNotifications.AllowsMentionSource(Json.Int(source), new GroupMentionSuppression(false, false))
        : MessageNotifications.HasMention(Json.Str(Data["content"], ""), OwnId,
            Json.Arr(Data["mentionedUserIds"]).Select(item => Json.Int(item))));
    /// <summary>
    /// Only top-level messages with at least one reply count; at zero replies ThreadLabel offers to
    /// start a thread instead.
    /// </summary>
    public bool HasThread => Data["parentMessageId"] is null && Json.Int(Data["replyCount"]) > 0;
    public string ThreadLabel => Json.Int(Data["replyCount"]) is var count && count > 0
        ? Localization.F("{0} 条讨论回复  ›", count)
        : Localization.T("发起讨论");
    /// <summary>
    /// Skips writing and notifying when unchanged; both thread properties read replyCount, so both
    /// are raised.
    /// </summary>
    internal void UpdateReplyCount(int count)
    {
        if (Json.Int(Data["replyCount"]) == count) return;
        Data["replyCount"] = count;
        Changed("HasThread");
        Changed("ThreadLabel");
    }
    /// <summary>
    /// Groups entries by emoji, with a missing emoji grouped under the empty string; the count is
    /// entries per group. Each user is named as the own user, by ReactionUserName, or, if that is
    /// unset or returns null, by a member label plus id.
    /// </summary>
    public IReadOnlyList<ReactionItem> ReactionItems => Json.Arr(Data["reactions"]).GroupBy(r => Json.Str(r?["emoji"], "") ?? "").Select(g => new ReactionItem(
        g.Key,
        g.Count(),
        string.Join("、", g.Select(r => Json.Int(r?["userId"]) == OwnId ? Localization.T("你") : ReactionUserName?.Invoke(Json.Int(r?["userId"])) ?? Localization.T("成员 ") + Json.Int(r?["userId"]))),
        g.Any(r => Json.Int(r?["userId"]) == OwnId),
        Id)).ToList();
    public required JsonNode Data { get; init; }
    public string ReplyAuthor { get; init; } = "";
    public int Id => Json.Int(Data["id"]);
    public int UserId => Json.Int(Data["userId"]);
    public required string Author { get; init; }
    public string Initial => MainModel.Initial(Author);
    public string AvatarColor => MainModel.UserColor(UserId);
    /// <summary>
    /// Example: Text "Title\nBody" gives title "Title", and ForumExcerpt slices off that many
    /// characters and trims, giving "Body".
    /// </summary>
    public string ForumTitle => Text.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Localization.T("帖子");
    public string ForumExcerpt => Text.Length > ForumTitle.Length ? Text[ForumTitle.Length..].Trim() : "";
    /// <summary>
    /// Without a channel-name lookup, channel reference spans simply lose their tags and keep their
    /// inner text.
    /// </summary>
    public string Text => HasPoll ? Localization.T("投票：") + Json.Str(Data["poll"]!["question"]) : PlainText(Json.Str(Data["content"], ""));
    public string Time
    {
        get
        {
            // FromUnixTimeMilliseconds throws for timestamps outside the DateTimeOffset range;
            // those show as an empty string here.
            try { return DateTimeOffset.FromUnixTimeMilliseconds(Json.Long(Data["createdAt"], 0)).LocalDateTime.ToString("MM/dd HH:mm"); }
            catch (ArgumentOutOfRangeException) { return ""; }
        }
    }
    public string Edited => Data["editedAt"] is null ? "" : Localization.T("已编辑");
    /// <summary>
    /// Returns null whenever the reply cannot be jumped to, so clearing replyTo hides the avatar
    /// without touching the stored value.
    /// </summary>
    public JsonNode? ReplyAvatar { get => CanJumpToReply ? _replyAvatar : null; init => _replyAvatar = value; }
    public int ReplyUserId => Json.Int(Data["replyTo"]?["userId"]);
    public string ReplyInitial => CanJumpToReply ? MainModel.Initial(ReplyAuthor) : "";
    public string ReplyAvatarColor => MainModel.UserColor(ReplyUserId);
    public bool CanJumpToReply => Data["replyTo"] is JsonObject && Json.Int(Data["replyToMessageId"]) > 0;
    /// <summary>
    /// With an embedded preview, shows author, two spaces and single-line plain text; with only a
    /// positive id, shows the unavailable notice; otherwise empty, which makes HasReply false.
    /// </summary>
    public string Reply => Data["replyTo"] is { } r ? ReplyAuthor + "  " + PlainText(Json.Str(r["content"], "")).Replace("\n", " ")
        : Json.Int(Data["replyToMessageId"]) > 0 ? Localization.T("原消息已删除或无法访问") : "";
    public bool HasReply => Reply.Length > 0;
    /// <summary>
    /// Acts only when this message replies to the deleted id and still holds a preview; dropping
    /// replyTo switches Reply to the unavailable notice, and every property reading replyTo is
    /// raised.
    /// </summary>
    internal void ClearDeletedReplyPreview(int id)
    {
        if (Json.Int(Data["replyToMessageId"]) != id || Data["replyTo"] is null) return;
        Data["replyTo"] = null;
        Changed("CanJumpToReply");
        Changed("Reply");
        Changed("ReplyAvatar");
        Changed("ReplyInitial");
        Changed("ReplyUserId");
        Changed("ReplyAvatarColor");
    }
    /// <summary>
    /// Unwraps each entry's nested file object when present and deep-clones it into a new array
    /// stored in Data. If the cached items match the new list one-to-one after token fields are
    /// removed, they are kept and given the new data through UpdateAccess; otherwise the cache is
    /// cleared so Files rebuilds on next read.
    /// </summary>
    internal void ReplaceAttachmentFiles(JsonNode? files)
    {
        var cached = new JsonArray(Json.Arr(files).OfType<JsonObject>().Select(file => ((file["file"] as JsonObject) ?? file).DeepClone()).ToArray());
        var replacement = Json.Arr(cached).Where(file => file is not null).Select(file => file!).ToList();
        var preserveCache = _files is not null && _files.Count == replacement.Count &&
            _files.Zip(replacement).All(pair => JsonNode.DeepEquals(PersistentData(pair.First.Data), PersistentData(pair.Second)));
        Data["files"] = cached;
        if (preserveCache)
        {
            for (int i = 0; i < replacement.Count; i++) _files![i].UpdateAccess(replacement[i]);
            return;
        }
        _files = null;
        Changed("Files");
        Changed("HasFiles");
        Changed("AttachmentOnly");
    }
    /// <summary>
    /// Removes the two access-token fields from a deep copy, so the caller's node is never altered;
    /// non-object nodes come back as unchanged copies.
    /// </summary>
    internal static JsonNode PersistentData(JsonNode file) { var v = file.DeepClone(); if (v is JsonObject obj) { obj.Remove("_accessToken"); obj.Remove("_accessTokenExpiresAt"); } return v; }
    /// <summary>
    /// Labels fall back from originalName to name to empty; each item gets its own clone plus the
    /// message and channel ids.
    /// </summary>
    public List<AttachmentItem> Files => _files ??= Json.Arr(Data["files"]).OfType<JsonObject>().Select(file => (file["file"] as JsonObject) ?? file)
        .Select(file => new AttachmentItem("↧  " + Json.Str(file["originalName"], Json.Str(file["name"], "")), file.DeepClone())
        { SourceMessageId = Id, SourceChannelId = Json.Int(Data["channelId"]), RevealCurrent = SpoilerCurrent, RevealAutomatic = SpoilerAutomatic }).ToList();
    public string Reactions => string.Join("  ", Json.Arr(Data["reactions"]).GroupBy(r => Json.Str(r?["emoji"], "") ?? "").Select(g => g.Key + " " + g.Count()));
    /// <summary>
    /// Order matters: spoilers are redacted first so hidden text never reaches output, channel
    /// spans are replaced before tag stripping would discard their attributes, and entities are
    /// decoded last so a decoded "&lt;" is never treated as a tag.
    /// </summary>
    public static string PlainText(string? html, Func<int, string?>? channelName = null)
    {
        html = SpoilerMarkup.Redact(html, Localization.T("[剧透内容]"));
        // References inside code or pre stay as they are. Names are HTML-encoded because the final
        // step decodes once. Non-numeric or non-positive ids and null names fall back to the
        // unknown-channel label.
        if (channelName is not null && html!.Contains("channel-reference", StringComparison.OrdinalIgnoreCase))
        {
            var document = new HtmlDocument(); document.LoadHtml(html);
            foreach (var node in document.DocumentNode.Descendants("span").Where(node =>
                node.GetAttributeValue("data-type", "") == "channel-reference" &&
                !node.Ancestors().Any(parent => parent.Name is "code" or "pre")).ToArray())
            {
                var name = int.TryParse(node.GetAttributeValue("data-channel-id", ""), out var id) && id > 0 ? channelName(id) : null;
                node.ParentNode.ReplaceChild(document.CreateTextNode(WebUtility.HtmlEncode("#" + (name ?? Localization.T("未知频道")))), node);
            }
            html = document.DocumentNode.InnerHtml;
        }
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        // Each pattern gets a 150 ms match limit; exceeding it raises RegexMatchTimeoutException
        // to the caller.
        var timeout = TimeSpan.FromMilliseconds(150);
        // Removes script and style elements with their content; the backreference pairs each
        // opener with its matching closer.
        html = Regex.Replace(html!, @"<(script|style)\b[^>]*>[\s\S]*?</\1>", "", Options, timeout);
        // Example: "<p>a</p><p>b</p>" becomes "<p>a\n<p>b\n", and after tag removal and trimming
        // the result is "a\nb".
        html = Regex.Replace(html, @"<br\s*/?>|</(?:p|div|li|pre|blockquote|h[1-6])>", "\n", Options, timeout);
        html = Regex.Replace(html, "<[^>]+>", "", Options, timeout);
        return WebUtility.HtmlDecode(html).Trim();
    }
    /// <summary>
    /// Example: "a&lt;b\r\nc" encodes to "a&amp;lt;b\r\nc", CRLF is normalised and turned into br,
    /// giving "&lt;p&gt;a&amp;lt;b&lt;br&gt;c&lt;/p&gt;".
    /// </summary>
    public static string Html(string plain) => "<p>" + WebUtility.HtmlEncode(plain).Replace("\r\n", "\n").Replace("\n", "<br>") + "</p>";
}
