/*
 * Turns server JSON into bindable view models for communities and channels, plus live voice
 * participants and immutable member, stream and group records. Communities and channels are built
 * by static From factories that read each field with a fallback when it is missing. Mutable badge
 * and state setters raise change notices for the computed properties that read them, so bindings
 * to badges, colors and hints refresh. Each channel exposes observable collections of voice
 * participants and discussions for callers to fill.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using Cydario.Core;

namespace Cydario.Desktop;

/// <summary>
/// Identity, name, color and permissions are fixed at construction; only the unread, mention and
/// manual-unread state changes afterwards.
/// </summary>
public sealed class CommunityItem : Bindable
{
    int _unreadCount, _mentionCount; bool _manualUnread;
    public CommunityItem(int id, string name, string description, string color, bool isMember, bool canManage)
    {
        Id = id; Name = name; Description = description; Color = color; IsMember = isMember; CanManage = canManage;
        SystemKey = "";
    }
    public int Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string Color { get; }
    public bool IsMember { get; }
    public bool CanManage { get; }
    public int UnreadCount { get => _unreadCount; set { Set(ref _unreadCount, value); Changed(nameof(HasUnread)); } }
    public int MentionCount { get => _mentionCount; set { Set(ref _mentionCount, value); Changed(nameof(MentionBadge)); Changed(nameof(HasMention)); } }
    /// <summary>
    /// HasUnread reads both UnreadCount and ManualUnread, so both setters notify it; these setters
    /// notify even when the value is unchanged.
    /// </summary>
    public bool ManualUnread { get => _manualUnread; set { Set(ref _manualUnread, value); Changed(nameof(HasUnread)); } }
    public bool HasUnread => UnreadCount > 0 || ManualUnread;
    public bool HasMention => MentionCount > 0;
    /// <summary>
    /// The badge is capped, so 150 gives "99+" and 42 gives "42".
    /// </summary>
    public string MentionBadge => MentionCount > 99 ? "99+" : MentionCount.ToString();
    public string Initial => MainModel.Initial(Name);
    public JsonNode? Icon { get; init; }
    public JsonNode? Banner { get; init; }
    public string SystemKey { get; init; }
    /// <summary>
    /// True only for community id 1 or the "devblog" system key, and only while no icon was
    /// supplied.
    /// </summary>
    public bool HasBrandImage => (Id == 1 || SystemKey == "devblog") && Icon is null;
    public static CommunityItem From(JsonNode n)
    {
        var id = Json.Int(n["id"], 0); var name = Json.Str(n["name"], ""); var description = Json.Str(n["description"], "");
        // Accent keys are matched exactly; a missing or unknown accent falls through to the last
        // color.
        string accent = Json.Str(n["accent"], "") switch
        {
            "violet" => "#625081", "ocean" => "#466985", "mint" => "#447364", "amber" => "#806848",
            _ => "#80566E"
        };
        // A missing isMember counts as true and a missing canManage as false; icon and banner are
        // deep-cloned so the item holds nodes independent of the source tree.
        return new(id, name, description, accent, Json.Bool(n["isMember"], true), Json.Bool(n["canManage"], false))
        {
            Icon = n["icon"]?.DeepClone(),
            Banner = n["banner"]?.DeepClone(),
            SystemKey = Json.Str(n["systemKey"], "")
        };
    }
}

public sealed record ChannelCategory(int Id, string Label);

public sealed class ChannelItem : Bindable
{
    int _mentionCount;
    bool _notificationsMuted;
    bool _hasSelectedDiscussion;
    /// <summary>
    /// A new record is built on every read, but record equality compares values, so two reads still
    /// compare equal.
    /// </summary>
    public ChannelCategory Category => new(CategoryId, CategoryName);
    public bool Private { get; init; }
    public int Id { get; init; }
    public int CommunityId { get; init; }
    public int CategoryId { get; init; }
    string _name = "";
    public string Name { get => _name; init => _name = value; }
    public string CategoryName { get; set; } = Localization.T("频道");
    public string Topic { get; init; } = "";
    public int DiscussionParentId { get; init; }
    public bool DiscussionArchived { get; init; }
    public bool DiscussionLocked { get; init; }
    public bool IsPrivateDiscussion => DiscussionParentId > 0;
    /// <summary>
    /// Always begins with the private-thread label; the archived and locked labels are added only
    /// when set, so an archived, unlocked thread gives two parts.
    /// </summary>
    public string DiscussionStatus => string.Join(" · ",
        new[] { Localization.T("私密讨论串"), DiscussionArchived ? Localization.T("已归档") : "", DiscussionLocked ? Localization.T("已锁定") : "" }
        .Where(value => value.Length > 0));
    public bool IsVoice { get; init; }
    public bool IsForum { get; init; }
    /// <summary>
    /// Forum and DM channels also count as text here, because only voice is excluded.
    /// </summary>
    public bool IsText => !IsVoice;
    public bool IsDm { get; init; }
    public string Symbol => IsDm ? "✉" : IsVoice ? "◉" : IsForum ? "▤" : "#";
    public string SidebarIcon => IsVoice ? "speaker" : IsForum ? "forum" : "hash";
    /// <summary>
    /// The private-discussion check comes first, so a private discussion shows its status even if
    /// it is also voice.
    /// </summary>
    public string InteractionHint => Name + " · " +
        (IsPrivateDiscussion ? DiscussionStatus : IsVoice ? Localization.T("单击查看 · 双击加入语音频道") : Localization.T("打开聊天频道"));
    public int MentionCount { get => _mentionCount; set { if (Set(ref _mentionCount, value)) Changed(nameof(HasMention)); } }
    public bool HasMention => MentionCount > 0;
    public bool NotificationsMuted { get => _notificationsMuted; set => Set(ref _notificationsMuted, value); }
    public bool HasSelectedDiscussion { get => _hasSelectedDiscussion; set => Set(ref _hasSelectedDiscussion, value); }
    /// <summary>
    /// Name has only an init accessor, so later renames go through here, and InteractionHint is
    /// notified only when the name really changes.
    /// </summary>
    internal void UpdateDisplayName(string name)
    {
        if (Set(ref _name, name, nameof(Name))) Changed(nameof(InteractionHint));
    }
    public ObservableCollection<VoiceParticipantItem> VoiceParticipants { get; } = new();
    string _participants = "";
    public string Participants { get => _participants; set { Set(ref _participants, value); Changed(nameof(HasParticipants)); } }
    public bool HasParticipants => Participants.Length > 0;
    public ObservableCollection<DiscussionSidebarItem> Discussions { get; } = new();
    string _unread = "";
    public string Unread { get => _unread; set { if (_unread == value) return; Set(ref _unread, value); Changed(nameof(HasUnread)); } }
    /// <summary>
    /// False for voice channels and for an empty or "0" count; "3" on a text channel gives true.
    /// </summary>
    public bool HasUnread => IsText && !string.IsNullOrEmpty(Unread) && Unread != "0";
    /// <summary>
    /// A node without privateDiscussion gets parent id 0, so IsPrivateDiscussion stays false; a DM
    /// typed VOICE is not treated as voice, so it counts as text and shows the DM symbol.
    /// </summary>
    public static ChannelItem From(JsonNode n) => new()
    {
        Id = Json.Int(n["id"], 0),
        CommunityId = Json.Int(n["communityId"], 0),
        CategoryId = Json.Int(n["categoryId"], 0),
        Name = Json.Str(n["name"], ""),
        Topic = Json.Str(n["topic"], ""),
        DiscussionParentId = Json.Int(n["privateDiscussion"]?["parentChannelId"], 0),
        DiscussionArchived = Json.Bool(n["privateDiscussion"]?["archived"], false),
        DiscussionLocked = Json.Bool(n["privateDiscussion"]?["locked"], false),
        Private = Json.Bool(n["private"], false), IsForum = Json.Str(n["type"], "") == "FORUM",
        IsVoice = Json.Str(n["type"], "") == "VOICE" && !Json.Bool(n["isDm"], false),
        IsDm = Json.Bool(n["isDm"], false)
    };
}

/// <summary>
/// Holds one participant's live voice state; each state setter refreshes its derived color and hint
/// only when the value changes.
/// </summary>
public sealed class VoiceParticipantItem : Bindable
{
    string _nameColor = "#DADAE0";
    public string NameColor { get => _nameColor; set => Set(ref _nameColor, value); }
    public VoiceParticipantItem(int id)
    {
        Id = id;
        // Starts empty so Name is never null before its first assignment.
        _name = "";
    }
    public int Id { get; }
    bool _sharingScreen, _sharingAudio;
    public bool SharingScreen { get => _sharingScreen; set => Set(ref _sharingScreen, value); }
    public string ScreenSharingHint => Localization.T("正在共享屏幕");
    public bool SharingAudio { get => _sharingAudio; set => Set(ref _sharingAudio, value); }
    public string AudioSharingHint => Localization.T("正在共享应用声音");
    string _name;
    public string Name { get => _name;
        set { if (Set(ref _name, value)) Changed(nameof(Initial)); } }
    JsonNode? _avatar;
    public JsonNode? Avatar { get => _avatar; set => Set(ref _avatar, value); }
    public string Initial => MainModel.Initial(Name);
    /// <summary>
    /// Depends only on the fixed Id, so no change notice is needed.
    /// </summary>
    public string Color => MainModel.UserColor(Id);
    bool _micMuted;
    public bool MicMuted { get => _micMuted;
        set { if (Set(ref _micMuted, value)) { Changed(nameof(MicColor)); Changed(nameof(MicHint)); } } }
    bool _deafened;
    public bool Deafened { get => _deafened;
        set { if (Set(ref _deafened, value)) { Changed(nameof(SoundColor)); Changed(nameof(SoundHint)); } } }
    bool _speaking;
    public bool Speaking { get => _speaking;
        set { if (Set(ref _speaking, value)) Changed(nameof(SpeakingColor)); } }
    public string SpeakingColor => Speaking ? "#23A55A" : "Transparent";
    public string MicColor => MicMuted ? "#DA373C" : "#23A55A";
    public string SoundColor => Deafened ? "#DA373C" : "#23A55A";
    public string MicHint => MicMuted ? Localization.T("麦克风已关闭") : Localization.T("麦克风已开启");
    public string SoundHint => Deafened ? Localization.T("耳机已关闭") : Localization.T("耳机已开启");
}
/// <summary>
/// Immutable member list entry; the optional parts default to empty strings so SecondaryText can
/// skip them.
/// </summary>
public record MemberItem(int Id, string Name, string StatusText, string StatusColor, bool Online)
{
    public string NameColor { get; init; } = "#DADAE0";
    public MemberDisplayGroup? DisplayGroup { get; init; }
    /// <summary>
    /// Without an explicit display group, online members fall into group 0 and offline members into
    /// group -1.
    /// </summary>
    public MemberDisplayGroup Group => DisplayGroup ?? new(Online ? 0 : -1,
        Online ? Localization.T("在线") : Localization.T("离线"));
    public int GroupPosition { get; init; }
    public JsonNode? Avatar { get; init; }
    public string Roles { get; init; } = "";
    public string Activity { get; init; } = "";
    public string CustomStatus { get; init; } = "";
    /// <summary>
    /// Parts join in the order activity, custom status, roles, and blank ones are dropped, so "",
    /// "Away", "Mod" gives "Away · Mod".
    /// </summary>
    public string SecondaryText => string.Join(" · ", new[] { Activity, CustomStatus, Roles }.Where(value => !string.IsNullOrWhiteSpace(value)));
    public string Initial => MainModel.Initial(Name);
    public string Color => MainModel.UserColor(Id);
}
/// <summary>
/// One shared stream, keyed by the sharing user's id.
/// </summary>
public record StreamItem(int UserId, string Kind, string Label);
/// <summary>
/// Member-list heading; MemberItem.Group builds ids 0 and -1 for its online and offline fallbacks.
/// </summary>
public record MemberDisplayGroup(int Id, string Name);
