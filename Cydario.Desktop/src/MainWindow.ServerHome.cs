/*
 * Builds the main window's server home page, its voice-room member cards and its own-profile
 * presence menu from shared state: the raw channel list, the per-channel voice participant maps,
 * the user lookup and the view model. RenderHome and RenderVoiceCards rebuild their panels from
 * scratch on each call. TickSpeaking then repaints the card borders kept in _speakerCards, so it
 * depends on RenderVoiceCards having filled that map first. Category handlers keep collapsed
 * channel categories in the settings. The profile helpers turn the user JSON into presence colors,
 * accent brushes and profile surfaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfControl = System.Windows.Controls.Control;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDataFormats = System.Windows.DataFormats;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseButtonState = System.Windows.Input.MouseButtonState;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfSeparator = System.Windows.Controls.Separator;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBox = System.Windows.Controls.TextBox;
using IoPath = System.IO.Path;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfSize = System.Windows.Size;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfThickness = System.Windows.Thickness;
using WpfFontWeights = System.Windows.FontWeights;
using Uri = System.Uri;
using WpfTextTrimming = System.Windows.TextTrimming;

namespace Cydario.Desktop;

public partial class MainWindow
{
    void RenderHome()
    {
        // With no community selected there is nothing to show, so the current panels stay as they
        // are.
        if (_communityId == 0) return;
        HomePanel.Visibility = Visibility.Visible;
        HomePanel.Background = UiKit.Brush("#313338");
        ChannelContent.Visibility = Visibility.Collapsed;
        // Clearing first makes each call a full rebuild, so repeated renders never stack duplicate
        // sections.
        HomeBody.Children.Clear();

        var hero = new Grid { MinHeight = 220, ClipToBounds = true };
        // Both artwork layers are added before the text, so they sit beneath it in the grid; with
        // artwork off the hero is just the text block.
        if (_settings.ShowArtwork)
        {
            hero.Children.Add(new Border
            {
                Opacity = 0.6,
                Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Assets/cydario-theme-092.jpg")))
                    { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Center }
            });
            // The horizontal gradient runs from alpha 0xF5 to 0x23, darkening one side of the
            // artwork more than the other so the text over it stays readable.
            hero.Children.Add(new Border
            {
                Background = new LinearGradientBrush(WpfColor.FromArgb(0xF5, 0x1B, 0x18, 0x21), WpfColor.FromArgb(0x23, 0x1B, 0x18, 0x21), 0)
            });
        }
        var copy = new WpfStackPanel { Margin = new WpfThickness(24), MaxWidth = 420, HorizontalAlignment = WpfHorizontalAlignment.Left };
        copy.Children.Add(UiKit.Text(Localization.T("服务器首页"), 12, "#B5BAC1"));
        var title = UiKit.Text(_vm.CommunityName, 28, "#F2F3F5", true);
        title.Margin = new WpfThickness(0, 8, 0, 12);
        copy.Children.Add(title);
        copy.Children.Add(UiKit.Text(_vm.CommunityDescription, 14, "#B5BAC1"));
        // The button is given copy as its host. The lambda wraps the synchronous Invite_Click in a
        // completed Task to fit the async callback signature.
        var invite = UiKit.Button(copy, Localization.T("邀请朋友一起加入"), () => { Invite_Click(this, new RoutedEventArgs()); return Task.CompletedTask; }, true);
        invite.HorizontalAlignment = WpfHorizontalAlignment.Left;
        hero.Children.Add(copy);
        HomeBody.Children.Add(new Border { Child = hero, CornerRadius = new CornerRadius(12), ClipToBounds = true, Margin = new WpfThickness(0, 8, 0, 8) });

        // The voice count is derived locally from the same participant map that drives the stage.
        var voiceCount = _allChannels.Where(c => Json.Int(c["communityId"]) == _communityId)
            .Sum(c => _voiceUsers.GetValueOrDefault(Json.Int(c["id"]))?.Count ?? 0);
        // The three tiles are online members from the view model, the voice total above, and the
        // number of channels in _vm.Channels.
        var stats = new UniformGrid { Columns = 3, Margin = new WpfThickness(0, 16, 0, 24) };
        foreach (var (label, count) in new[] { (Localization.T("在线朋友"), _vm.Members.Count(m => m.Online)), (Localization.T("正在语音"), voiceCount), (Localization.T("可访问频道"), _vm.Channels.Count) })
        {
            var stat = new WpfStackPanel { Margin = new WpfThickness(0, 0, 16, 0) };
            stat.Children.Add(UiKit.Text(count.ToString(), 24, "#F2F3F5", true));
            stat.Children.Add(UiKit.Text(label, 12, "#B5BAC1"));
            stats.Children.Add(stat);
        }
        HomeBody.Children.Add(stats);

        UiKit.Heading(HomeBody, Localization.T("频道"), Localization.T("选择一个频道，开始聊天或加入语音。"));
        foreach (var channel in _vm.Channels)
        {
            var row = new Grid { Margin = new WpfThickness(0, 8, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new WpfStackPanel { Margin = new WpfThickness(0, 0, 12, 0), VerticalAlignment = WpfVerticalAlignment.Center };
            var name = UiKit.Text(channel.Name, 15, "#F2F3F5", true);
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = WpfTextTrimming.CharacterEllipsis;
            name.ToolTip = channel.Name;
            info.Children.Add(name);
            // The subtitle is chosen in order: the participants text if it is non-empty, then the
            // empty-voice placeholder for voice channels, then the topic if it is non-empty, then
            // a generic line.
            var subtitle = UiKit.Text(channel.Participants.Length > 0 ? channel.Participants : channel.IsVoice ? Localization.T("还没有人在语音里") : channel.Topic.Length > 0 ? channel.Topic : Localization.T("分享日常、图片和新发现"), 12, "#949BA4");
            subtitle.Margin = new WpfThickness(0, 4, 0, 0);
            info.Children.Add(subtitle);
            row.Children.Add(info);
            var buttonHost = new WpfStackPanel { VerticalAlignment = WpfVerticalAlignment.Center };
            Grid.SetColumn(buttonHost, 1);
            row.Children.Add(buttonHost);
            var open = UiKit.Button(buttonHost, channel.IsVoice ? Localization.T("查看语音") : Localization.T("打开聊天"), async () =>
            {
                // _loadingChannels is raised only while SelectedItem is set in code. The channel
                // is then opened through one explicit SelectChannelAsync call.
                _loadingChannels = true;
                ChannelList.SelectedItem = channel;
                _loadingChannels = false;
                await SelectChannelAsync(channel, null, true);
            });
            open.Margin = new WpfThickness(0);
            open.MinHeight = 36;
            open.MinWidth = 88;
            HomeBody.Children.Add(new Border { Child = row, BorderBrush = UiKit.Brush("#24262B"), BorderThickness = new WpfThickness(0, 0, 0, 1), Padding = new WpfThickness(0, 4, 0, 4) });
        }
    }

    /// <summary>
    /// Jumps to the channel of the active voice session, switching community first.
    /// </summary>
    async void VoiceRoom_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is null) return;
        var raw = _allChannels.FirstOrDefault(c => Json.Int(c["id"]) == _voice.ChannelId);
        if (raw is null) return;
        // The community is selected before _vm.Channels is searched. If the voice channel is not
        // there at that point, the click ends without opening anything.
        CommunityList.SelectedItem = _vm.Communities.FirstOrDefault(c => c.Id == Json.Int(raw["communityId"]));
        var channel = _vm.Channels.FirstOrDefault(c => c.Id == _voice.ChannelId);
        if (channel is null) return;
        _loadingChannels = true;
        // The flag is reset in finally, so an exception during selection cannot leave it set.
        try { ChannelList.SelectedItem = channel; } finally { _loadingChannels = false; }
        await Safe(Localization.T("打开频道"), () => SelectChannelAsync(channel, null, true));
    }

    /// <summary>
    /// Rebuilds one card per participant of the viewed voice channel and records each card in
    /// _speakerCards for TickSpeaking.
    /// </summary>
    void RenderVoiceCards()
    {
        UpdateFocusFilmstrip();
        VoiceCards.Children.Clear();
        // The map is cleared together with the panel, so it never holds buttons that are no longer
        // shown.
        _speakerCards.Clear();
        // A selected voice channel wins; otherwise the active voice session's channel is used;
        // with neither, id 0 finds no entry and no cards are drawn.
        var channelId = ChannelList.SelectedItem is ChannelItem c && c.IsVoice ? c.Id : _voice?.ChannelId ?? 0;
        if (!_voiceUsers.TryGetValue(channelId, out var users)) return;
        foreach (var entry in users)
        {
            // Participant keys are strings; any key that is not an integer is skipped rather than
            // failing the render.
            if (!int.TryParse(entry.Key, out var id)) continue;
            var inner = new WpfStackPanel { Width = 130 };
            var avatarHost = new Grid { Width = 44, Height = 44, HorizontalAlignment = WpfHorizontalAlignment.Left, Margin = new WpfThickness(0, 0, 0, 8) };
            var initial = UiKit.Text(MainModel.Initial(UserName(id)), 21, "#F2F3F5", true);
            initial.HorizontalAlignment = WpfHorizontalAlignment.Center;
            initial.VerticalAlignment = WpfVerticalAlignment.Center;
            avatarHost.Children.Add(new Border { CornerRadius = new CornerRadius(16), Background = UiKit.Brush(MainModel.UserColor(id)), Child = initial });
            // The remote image is added after the initial tile, so it covers the tile and the
            // letter shows only where the image draws nothing.
            avatarHost.Children.Add(new RemoteImage { OwnerId = id, File = _users.GetValueOrDefault(id)?["avatar"], Stretch = Stretch.UniformToFill });
            inner.Children.Add(avatarHost);
            var name = UiKit.Text(UserName(id), 14, "#F2F3F5", true);
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = WpfTextTrimming.CharacterEllipsis;
            name.ToolTip = UserName(id);
            inner.Children.Add(name);
            var user = entry.Value;
            // For the user's own card in the live channel, the local _deafened and _muted flags
            // are used instead of the JSON, which may lag behind.
            var selfVoice = id == _ownId && _voice?.ChannelId == channelId;
            var soundMuted = selfVoice ? _deafened : user is not null && Json.Bool(user["soundMuted"]);
            var micMuted = selfVoice ? _muted : user is not null && Json.Bool(user["micMuted"]);
            // Sound off takes precedence over a muted mic. For example, soundMuted true with
            // micMuted true shows only the sound-off text.
            var state = UiKit.Text(soundMuted ? Localization.T("已关闭声音") : micMuted ? Localization.T("麦克风已静音") : Localization.T("语音已连接"), 11, "#F2F3F5");
            state.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            inner.Children.Add(state);
            var button = new WpfButton
            {
                Content = inner,
                Margin = new WpfThickness(0, 0, 8, 8),
                Padding = new WpfThickness(14),
                Style = (Style)Stage.FindResource("VoiceStageCard")
            };
            // A 2-pixel transparent border is reserved up front, so lighting it in TickSpeaking
            // changes only the brush and never the card size.
            button.BorderThickness = new WpfThickness(2);
            button.BorderBrush = WpfBrushes.Transparent;
            button.Click += (_, _) => ShowProfile(id);
            VoiceCards.Children.Add(button);
            _speakerCards[id] = button;
        }
    }

    /// <summary>
    /// Updates the tray status on every call, then updates speaking highlights at most once per 100
    /// ms.
    /// </summary>
    void TickSpeaking()
    {
        RefreshTrayStatus(false);
        // Declared before the null check but only called after it, so _voice is non-null whenever
        // it runs. Remote users count as speaking above a level of 0.015.
        bool IsSpeaking(int id) => id == _ownId ? LocalMicrophoneSpeaking : _voice.RemoteLevel(id) > 0.015f;
        // Calls within 100 ms of the last update return early. For example, with the last update
        // at 5000, a tick at 5080 is skipped and one at 5100 runs.
        if (_voice is null || Environment.TickCount64 - _lastSpeakerTick < 100) return;
        _lastSpeakerTick = Environment.TickCount64;
        foreach (var (id, button) in _speakerCards)
            button.BorderBrush = IsSpeaking(id) ? UiKit.Brush("#23A55A") : WpfBrushes.Transparent;
        foreach (var (id, button) in _focusSpeakerCards)
        {
            // Focus cards take a themed resource brush while speaking; clearing the value lets the
            // style's border come back.
            if (IsSpeaking(id)) button.SetResourceReference(WpfControl.BorderBrushProperty, "SuccessBrush");
            else button.ClearValue(WpfControl.BorderBrushProperty);
        }
        // A participant shows as speaking only in the channel of the active session and only while
        // their mic is not muted.
        foreach (var channel in _vm.Channels)
            foreach (var participant in channel.VoiceParticipants)
                participant.Speaking = channel.Id == _voice.ChannelId && !participant.MicMuted
                    && (participant.Id == _ownId ? LocalMicrophoneSpeaking : _voice.RemoteLevel(participant.Id) > 0.015f);
    }

    // Categories persist their collapsed state. Toggled writes it once the expander is
    // loaded; Loaded restores the stored state.
    void Category_Loaded(object sender, RoutedEventArgs e)
    {
        // A group is identified by the CategoryId of its first ChannelItem. A group with no
        // channel items keeps its default expanded state.
        if (sender is not Expander { DataContext: CollectionViewGroup { Items: var items } } expander) return;
        if (items.OfType<ChannelItem>().FirstOrDefault() is { } first)
            expander.IsExpanded = !_settings.CollapsedCategories.Contains(first.CategoryId);
    }

    void Category_Toggled(object sender, RoutedEventArgs e)
    {
        // Toggles raised before the expander is loaded are ignored and are not written to the
        // settings.
        if (sender is not Expander { IsLoaded: true, DataContext: CollectionViewGroup { Items: var items } } expander) return;
        if (items.OfType<ChannelItem>().FirstOrDefault() is not { } first) return;
        if (expander.IsExpanded) _settings.CollapsedCategories.Remove(first.CategoryId);
        else _settings.CollapsedCategories.Add(first.CategoryId);
        // Settings are saved on every toggle, so the collapsed set survives a restart.
        _settings.Save();
    }

    // Right-click a category header to mark its channels read. Uncategorized has no target.
    void Category_ContextMenu(object sender, ContextMenuEventArgs e)
    {
        // Groups whose first channel has no category with a positive id get no menu; marking the
        // event handled suppresses any default menu.
        if (sender is not FrameworkElement { DataContext: CollectionViewGroup { Items: var items } } header
            || items.OfType<ChannelItem>().FirstOrDefault()?.Category is not { Id: > 0 } category)
        {
            e.Handled = true;
            return;
        }
        var menu = new WpfContextMenu { PlacementTarget = header };
        // When AddMarkReadGroupMenu returns false the menu is dropped and nothing opens.
        if (!AddMarkReadGroupMenu(menu, Localization.T("将此分类标记为已读"), _communityId, category.Id)) { e.Handled = true; return; }
        header.ContextMenu = menu;
        e.Handled = true;
        // The menu is assigned to the header and opened directly, since the default menu opening
        // was already cancelled.
        menu.IsOpen = true;
    }
    /// <summary>
    /// Adds an item that marks every channel of one category of the community read, one
    /// MarkChannelReadAsync at a time; false, with nothing added, when the category has no channel.
    /// </summary>
    private bool AddMarkReadGroupMenu(ContextMenu menu, string label, int communityId, int categoryId)
    {
        var ids = _vm.Channels.Where(c => !c.IsDm && c.CommunityId == communityId && c.CategoryId == categoryId).Select(c => c.Id).ToArray();
        if (ids.Length == 0) return false;
        AddMenu(menu, label, () => _ = Safe(async () => { foreach (var id in ids) await MarkChannelReadAsync(id); }));
        return true;
    }

    void OwnProfile_Click(object sender, RoutedEventArgs e) => ShowOwnProfileMenu(sender as UIElement, null);

    /// <summary>
    /// Builds and opens the own-profile menu, returning it so the caller can keep a handle on it.
    /// </summary>
    ContextMenu ShowOwnProfileMenu(UIElement? target, OwnStatusApi? api = null)
    {
        var context = CaptureSurfaceContext();
        var accountGeneration = _cloudAccountGeneration;
        var server = _settings.Server;
        var modalOpen = _modalOpenVersion;
        var drawerOpen = _messageSearchDrawerOpenVersion;
        // Account generation, server, modal version and search-drawer version are captured when
        // the menu opens. A later click acts only if all four still match and the window is open.
        bool CurrentMenu() => !_exit
            && _cloudAccountGeneration == accountGeneration
            && _settings.Server == server
            && _modalOpenVersion == modalOpen
            && _messageSearchDrawerOpenVersion == drawerOpen;
        var menu = new ContextMenu();
        AddMenu(menu, Localization.T("个人资料"), () => { if (CurrentMenu()) ShowProfile(_ownId); });
        var customStatusItem = new WpfMenuItem { Header = Localization.T("自定义状态") };
        // Without the customStatus server feature the item stays visible but disabled, with a
        // tooltip giving the reason.
        customStatusItem.IsEnabled = SupportsServerFeature("customStatus");
        customStatusItem.ToolTip = SupportsServerFeature("customStatus") ? null : Localization.T("当前服务器尚不支持自定义状态。");
        customStatusItem.Click += (_, _) => { if (CurrentMenu()) ShowCustomStatusEditor(); };
        menu.Items.Add(customStatusItem);
        menu.Items.Add(new WpfSeparator());
        // The Where filter does not depend on the item, so all four presence entries appear when
        // CanShowCloudFeatures is true and none appear otherwise.
        foreach (var (status, label) in new[]
        {
            ("online", Localization.T("在线")),
            ("idle", Localization.T("离开")),
            ("offline", Localization.T("离线（隐身）")),
            ("dnd", Localization.T("请勿打扰"))
        }.Where(item => CanShowCloudFeatures))
        {
            var own = _users.GetValueOrDefault(_ownId);
            // The entry matching the user's stored status is checked; if the user is unknown, none
            // is checked.
            var item = new WpfMenuItem { Header = label, IsCheckable = true, IsChecked = (own is null ? null : Json.Str(own["status"])) == status };
            item.Click += async (_, _) =>
            {
                if (!CurrentMenu()) return;
                await Safe(Localization.T("修改资料"), () => SetOwnPresenceAsync(status));
            };
            menu.Items.Add(item);
        }
        menu.PlacementTarget = target;
        menu.IsOpen = true;
        return menu;
    }

    void RefreshOwnPresence()
    {
        // A missing user or missing status is treated as online.
        var status = (_users.GetValueOrDefault(_ownId) is { } own ? Json.Str(own["status"]) : null) ?? "online";
        // While reconnecting, the dot takes the same color as idle whatever the status is, and
        // ConnectionText is left unchanged. For example, status dnd while not reconnecting gives
        // the dnd color and the do-not-disturb text.
        _vm.OwnPresenceColor = _reconnecting ? "#E2B45E" : status switch { "idle" => "#E2B45E", "offline" => "#80848E", "dnd" => "#DA373C", _ => "#23A55A" };
        if (!_reconnecting) _vm.ConnectionText = status switch { "idle" => Localization.T("离开"), "offline" => Localization.T("离线（隐身）"), "dnd" => Localization.T("请勿打扰"), _ => Localization.T("在线") };
    }

    void Profile_Click(object sender, RoutedEventArgs e)
    {
        var data = (sender as FrameworkElement)?.DataContext;
        // A message opens its author, a member opens that member, and any other DataContext opens
        // the user's own profile.
        var id = data is MessageItem message ? message.UserId : data is MemberItem member ? member.Id : _ownId;
        ShowProfile(id);
    }

}

partial class MainWindow
{
    /// <summary>
    /// Accepts only '#' followed by exactly six hex digits in either case. For example, "#12abCD"
    /// passes, while "#FFF" and the eight-digit "#FF112233" fail.
    /// </summary>
    static bool IsProfileColor(string? value) => value is { Length: 7 } && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);
    static SolidColorBrush ProfileAccentBrush(string color) => new((WpfColor)WpfColorConverter.ConvertFromString(color));
    static string ProfileAccent(JsonNode? user)
    {
        // A missing or malformed profile color falls back to the default accent, so
        // ProfileAccentBrush always receives a value that passed IsProfileColor.
        var value = user is null ? null : Json.Str(user["profileColor"]);
        return value is not null && IsProfileColor(value) ? value : "#5865F2";
    }

    // Closes profile surfaces whose user is no longer known.
    void CloseUnavailableProfiles()
    {
        // An id of 0 means no surface is open. The modal and the member card are checked
        // separately, and either one can close alone.
        if (_openProfileUserId > 0 && !_users.ContainsKey(_openProfileUserId)) CloseModal();
        if (_memberCardUserId > 0 && !_users.ContainsKey(_memberCardUserId)) CloseMemberCard(false);
    }
}
