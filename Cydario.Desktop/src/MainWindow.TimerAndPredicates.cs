/*
 * Small event handlers, the periodic tick and one-line predicates for the main window: UI events
 * pass on to layout, read-marking, login and viewport helpers, the tick refreshes voice, notices,
 * sync, typing and engine text, and the predicates compare items with the window's current
 * community, channel, message and seen-sync state.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Cydario.Core;
using static Cydario.Core.Localization;
using Cydario.Core.Media;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// A null node gives null, which never equals the current community id, so it counts as not
    /// direct.
    /// </summary>
    bool DirectDetails(JsonNode? c) => (c == null ? (int?)null : Json.Int(c["communityId"], 0)) == _communityId;
    /// <summary>
    /// The key must parse as an integer user id, or int.Parse throws; a change in the member's or
    /// user's JSON changes the key.
    /// </summary>
    string MemberCacheKey(KeyValuePair<string, JsonNode?> p) => p.Key + p.Value?.ToJsonString()
        + _users.GetValueOrDefault(int.Parse(p.Key))?.ToJsonString();
    void DrawerSizeChanged(object? sender, SizeChangedEventArgs e) => UpdateDrawerLayout();
    void ConversationListChanged(object? sender, EventArgs e) => _ = MarkVisibleReadAsync();
    void LoginPasswordChanged(object sender, TextChangedEventArgs e) => UpdateRememberedLogin();
    void MessagesMouseDown(object sender, MouseButtonEventArgs e) => CancelMessageViewportRestore();
    void MessagesPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only navigation keys cancel the pending viewport restore, so other keystrokes leave it
        // in place.
        if (e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End) CancelMessageViewportRestore();
    }
    void Timer(object? sender, EventArgs e)
    {
        TickVoicePanel();
        TickNotices();
        TickStateSync();
        // The typing indicator clears once its expiry time has passed.
        if (_typingExpires < DateTime.UtcNow) _vm.TypingText = "";
        if (_voice?.CaptureStatistics is { } d)
            _vm.EngineText = F("{0} · 显卡编码\n{1:F0} 帧/秒 · {2:F1} Mbps\n共享独立于窗口运行", d.Encoder.Replace("h264_", "").ToUpperInvariant(), d.FramesPerSecond, d.MegabitsPerSecond);
        else _vm.EngineText = T("Windows 原生界面\n屏幕共享使用显卡编码");
    }
    void PostNotice(string message) => Ui(() =>
    {
        Notice(message);
    });
    /// <summary>
    /// With no community open (id 0), the last saved community counts as current, and only if the
    /// user is a member.
    /// </summary>
    bool Current(CommunityItem c) => c.Id == (_communityId != 0 ? _communityId : _settings.LastCommunity) && c.IsMember;
    bool IsLastDirectChannel(JsonNode? d) => (d == null ? (int?)null : Json.Int(d["channelId"], 0)) == _settings.LastDirectChannel;
    bool Current(ChannelItem c) => c.Id == _channelId;
    bool HasMessage(MessageItem row) => _vm.Messages.Any(old => old.Id == row.Id);
    /// <summary>
    /// "#1a2B3c" passes; "#abc" fails on length.
    /// </summary>
    internal static bool IsColor(string? value) => value?.Length == 7 && value[0] == '#'
        && value.Skip(1).All(Uri.IsHexDigit);
    internal static object? ControlValue(DependencyObject control) => control switch
    {
        TextBox t => t.Text,
        ComboBox c => c.SelectedItem is AudioDevice d ? d.Id : c.SelectedItem,
        CheckBox b => b.IsChecked,
        Slider s => s.Value,
        _ => null
    };
    /// <summary>
    /// A null node checks sequence 0 against the seen set.
    /// </summary>
    bool NewStateSyncEvent(JsonNode? n) => !_seenSyncEvents.Contains(n == null ? 0 : Json.Long(n["sequence"]));
    void OwnProfile() { ShowProfile(_ownId); }
}
