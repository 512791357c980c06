/*
 * A bindable view model that holds what the desktop main window shows: the signed-in user, the
 * selected community and channel, connection and voice text, an unread count, and observable lists
 * of communities, channels, messages, members and streams. Each settable property stores its value
 * through the base class's Set. The computed labels InboxLabel, ChannelWelcome and OwnInitial have
 * no setter of their own, so the setter of the property each one reads also calls Changed for it.
 * The static helpers Initial and UserColor turn a name or an id into an avatar letter and a color.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Nodes;
using Cydario.Core;

namespace Cydario.Desktop;

public sealed class MainModel : Bindable
{
    private JsonNode? _ownAvatar; private int _ownUserId; private string _unreadLabel = "", _composerHint = Localization.T("发送消息"), _connectionDetail = Localization.T("一切就绪"), _micLevelText = "", _translationButtonLabel = Localization.T("翻译消息"); private int _inboxCount;
    public int OwnUserId { get => _ownUserId; set => Set(ref _ownUserId, value); }
    /// <summary>The category the category manager keeps selected across a reorder.</summary>
    public int CategoryId { get; set; }
    public JsonNode? OwnAvatar { get => _ownAvatar; set => Set(ref _ownAvatar, value); }
    public string UnreadLabel { get => _unreadLabel; set => Set(ref _unreadLabel, value); }
    public string ComposerHint { get => _composerHint; set => Set(ref _composerHint, value); }
    public string ConnectionDetail { get => _connectionDetail; set => Set(ref _connectionDetail, value); }
    public string MicLevelText { get => _micLevelText; set => Set(ref _micLevelText, value); }
    public string TranslationButtonLabel { get => _translationButtonLabel; set => Set(ref _translationButtonLabel, value); }
    /// <summary>
    /// Changed runs on every assignment, even one that leaves the count as it was, because
    /// InboxLabel is computed and nothing else announces it.
    /// </summary>
    public int InboxCount { get => _inboxCount; set { Set(ref _inboxCount, value); Changed(nameof(InboxLabel)); } }
    /// <summary>
    /// For example, 0 or a negative count gives the plain label, 5 appends "5", and 150 is capped
    /// as "99+".
    /// </summary>
    public string InboxLabel => InboxCount <= 0 ? Localization.T("未读") : Localization.T("未读 · ") + (InboxCount > 99 ? "99+" : InboxCount.ToString());
    /// <summary>
    /// These lists are created once and have no setter, so callers change their contents rather
    /// than replace them, and bound views keep the same instance.
    /// </summary>
    public ObservableCollection<CommunityItem> Communities { get; } = [];
    public ObservableCollection<ChannelItem> Channels { get; } = [];
    public ObservableCollection<MessageItem> Messages { get; } = [];
    public ObservableCollection<MemberItem> Members { get; } = [];
    public ObservableCollection<StreamItem> Streams { get; } = [];
    private string _communityName = "Cydario", _communityDescription = Localization.T("朋友们的聚集地"); public string CommunityName { get => _communityName; set => Set(ref _communityName, value); } public string CommunityDescription { get => _communityDescription; set => Set(ref _communityDescription, value); }
    /// <summary>
    /// ChannelWelcome formats the channel name into a localized template, so renaming the channel
    /// must also announce it.
    /// </summary>
    private string _channelName = Localization.T("选择一个频道"); public string ChannelName { get => _channelName; set { Set(ref _channelName, value); Changed(nameof(ChannelWelcome)); } } public string ChannelWelcome => Localization.F("欢迎来到 {0}", ChannelName); private string _channelTopic = "", _channelSymbol = "#"; public string ChannelTopic { get => _channelTopic; set => Set(ref _channelTopic, value); } public string ChannelSymbol { get => _channelSymbol; set => Set(ref _channelSymbol, value); }
    /// <summary>
    /// The backing field of OwnPresenceColor is declared with the stage fields further down and
    /// starts as a fixed hex color.
    /// </summary>
    private string _ownName = ""; public string OwnName { get => _ownName; set { Set(ref _ownName, value); Changed(nameof(OwnInitial)); } } public string OwnInitial => Initial(OwnName); public string OwnPresenceColor { get => _ownPresenceColor; set => Set(ref _ownPresenceColor, value); }
    private string _connectionText = Localization.T("未连接"), _voiceStatus = "", _voiceChannelName = "", _engineText = Localization.T("Windows 原生客户端"), _memberHeading = Localization.T("成员"), _typingText = "", _status = ""; public string Status { get => _status; set => Set(ref _status, value); } public string ConnectionText { get => _connectionText; set => Set(ref _connectionText, value); } public string VoiceStatus { get => _voiceStatus; set => Set(ref _voiceStatus, value); } public string VoiceChannelName { get => _voiceChannelName; set => Set(ref _voiceChannelName, value); } public string EngineText { get => _engineText; set => Set(ref _engineText, value); } public string MemberHeading { get => _memberHeading; set => Set(ref _memberHeading, value); } public string TypingText { get => _typingText; set => Set(ref _typingText, value); }
    private string _stageTitle = Localization.T("语音大厅"), _stageSubtitle = Localization.T("加入语音，和朋友一起玩。"), _channelSectionLabel = Localization.T("频道"), _ownPresenceColor = "#80848E"; public string StageTitle { get => _stageTitle; set => Set(ref _stageTitle, value); } public string StageSubtitle { get => _stageSubtitle; set => Set(ref _stageSubtitle, value); } public string ChannelSectionLabel { get => _channelSectionLabel; set => Set(ref _channelSectionLabel, value); }
    /// <summary>
    /// Null or whitespace gives "I". Otherwise the first text element is upper-cased, so a
    /// surrogate pair or a letter with combining marks stays whole.
    /// </summary>
    public static string Initial(string? name) => string.IsNullOrWhiteSpace(name) ? "I" : StringInfo.GetNextTextElement(name).ToUpperInvariant();
    /// <summary>
    /// The remainder is made non-negative so that negative ids also land in the six entries: 7
    /// gives index 1, and -7 gives -1, which becomes 1.
    /// </summary>
    public static string UserColor(int id) => new[] { "#735068", "#4D617C", "#5D567C", "#487268", "#7D674E", "#685E81" }[Math.Abs(id % 6)];
}
