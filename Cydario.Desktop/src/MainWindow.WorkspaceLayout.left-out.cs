// Left out of the build (see the README): copies of MainWindow members from MainWindow.WorkspaceLayout.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{

    private void RenderHome()
    {
        // With no community selected there is nothing to show, so the home page stays as it was.
        if (_communityId == 0) return;
        HomePanel.Visibility = Visibility.Visible;
        HomePanel.Background = UiKit.Brush("#313338");
        ChannelContent.Visibility = Visibility.Collapsed;
        HomeBody.Children.Clear();
        var hero = new Grid { Height = 230d };
        hero.ClipToBounds = true;
        if (_settings.ShowArtwork)
        {
            var art = new Border { Opacity = .6 };
            art.Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Assets/cydario-theme-092.jpg")))
            { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Center };
            hero.Children.Add(art);
            hero.Children.Add(new Border
            {
                Background = new LinearGradientBrush(
                Color.FromArgb(245, 27, 24, 33),
                Color.FromArgb(35, 27, 24, 33), 0)
            });
        }
        var copy = new StackPanel { Margin = new Thickness(26), MaxWidth = 420d, HorizontalAlignment = HorizontalAlignment.Left };
        copy.Children.Add(UiKit.Text(T("CYDARIO · 让每次相聚都有回响"), 11, "#5865F2", false));
        var welcome = UiKit.Text(T("欢迎回到 ") + _vm.CommunityName, 30, "#F2F3F5");
        welcome.Margin = new Thickness(0, 18, 0, 12);
        copy.Children.Add(welcome);
        copy.Children.Add(UiKit.Text(_vm.CommunityDescription, 14, "#B5BAC1", false));
        UiKit.Button(copy, T("邀请朋友一起加入"), () => { Invite_Click(this, new()); return Task.CompletedTask; }).HorizontalAlignment = HorizontalAlignment.Left;
        hero.Children.Add(copy);
        HomeBody.Children.Add(UiKit.Card(hero));

        // Voice users are summed across every channel of the current community from the raw list.
        // Channels with no entry in _voiceUsers count as 0.
        var voiceNow = _allChannels.Where(c => Json.Int(c["communityId"]) == _communityId).Sum(c => _voiceUsers.GetValueOrDefault(Json.Int(c["id"]))?.Count ?? 0);
        var stats = new UniformGrid { Columns = 3, Margin = new Thickness(0, 10, 0, 20) };
        foreach (var (title, value) in new[] { (T("在线朋友"), _vm.Members.Count(m => m.Online)), (T("语音中的朋友"), voiceNow), (T("可访问的频道"), _vm.Channels.Count) })
        {
            var tile = new StackPanel();
            tile.Children.Add(UiKit.Text(value.ToString(), 28, "#5865F2", true));
            tile.Children.Add(UiKit.Text(title, 12, "#B5BAC1", false));
            stats.Children.Add(UiKit.Card(tile, new Thickness(0, 0, 10, 0)));
        }
        HomeBody.Children.Add(stats);
        UiKit.Heading(HomeBody, T("一起开黑，或者随便聊聊"), T("选择一个房间，回到熟悉的朋友身边。"));
        foreach (var channel in _vm.Channels)
        {
            var row = new StackPanel();
            row.Children.Add(UiKit.Text((channel.IsVoice ? "◉  " : "#  ") + channel.Name, 17, "#F2F3F5", true));
            row.Children.Add(UiKit.Text(channel.Participants.Length > 0 ? channel.Participants : channel.IsVoice ? T("房间里还很安静，进来坐坐吧。") : channel.Topic.Length > 0 ? channel.Topic : T("分享日常、图片和新发现"), 12, "#949BA4", false));
            // _loadingChannels is raised around the selection so the list's own selection handling
            // is skipped. SelectChannelAsync is then called exactly once. Unlike VoiceRoom_Click,
            // this has no try/finally, so an exception in the setter would leave the flag set.
            UiKit.Button(row, channel.IsVoice ? T("进入语音房间") : T("打开聊天"), async () => { _loadingChannels = true; ChannelList.SelectedItem = channel; _loadingChannels = false; await SelectChannelAsync(channel); }, false);
            HomeBody.Children.Add(UiKit.Card(row));
        }
    }

    private async void VoiceRoom_Click(object sender, RoutedEventArgs e)
    {
        if (_voice is null) return;
        var raw = _allChannels.FirstOrDefault(c => Json.Int(c["id"]) == _voice.ChannelId);
        if (raw is null) return;
        // Switch community first so _vm.Channels holds the voice channel before it is looked up.
        CommunityList.SelectedItem = _vm.Communities.FirstOrDefault(c => c.Id == Json.Int(raw["communityId"]));
        var channel = _vm.Channels.FirstOrDefault(c => c.Id == _voice.ChannelId);
        if (channel is null) return;
        _loadingChannels = true;
        // Same selection guard as the home page. finally guarantees the flag is cleared even if
        // setting SelectedItem throws.
        try { ChannelList.SelectedItem = channel; } finally { _loadingChannels = false; }
        await Safe(() => SelectChannelAsync(channel), false);
    }

    private void RenderVoiceCards()
    {
        VoiceCards.Children.Clear();
        _speakerCards.Clear();
        // A selected voice channel wins. Otherwise the channel you are connected in is shown. 0
        // matches nothing and clears the cards.
        var channelId = ChannelList.SelectedItem is ChannelItem { IsVoice: true } selected ? selected.Id : _voice?.ChannelId ?? 0;
        if (!_voiceUsers.TryGetValue(channelId, out var users)) return;
        foreach (var pair in users)
        {
            // Keys in the voice-user map are strings; anything that is not an integer id is
            // skipped.
            if (!int.TryParse(pair.Key, out var userId)) continue;
            var tile = new StackPanel { Width = 130d };
            var avatarFrame = new Grid { Width = 44d, Height = 44d, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
            var avatar = UiKit.Text(MainModel.Initial(UserName(userId)), 21, "#F2F3F5", true);
            avatar.HorizontalAlignment = HorizontalAlignment.Center;
            avatar.VerticalAlignment = VerticalAlignment.Center;
            avatarFrame.Children.Add(new Border { CornerRadius = new CornerRadius(16d), Background = UiKit.Brush(MainModel.UserColor(userId)), Child = avatar });
            avatarFrame.Children.Add(new RemoteImage { OwnerId = userId, File = _users.GetValueOrDefault(userId)?["avatar"],
                Stretch = Stretch.UniformToFill });
            tile.Children.Add(avatarFrame);
            tile.Children.Add(UiKit.Text(UserName(userId), 14, "#F2F3F5", true));
            var state = pair.Value;
            // For yourself, in the channel you are connected to, local mute and deafen state is
            // used instead of the possibly lagging server state. Deafened takes priority in the
            // status text.
            var deafened = userId == _ownId && _voice?.ChannelId == channelId ? _deafened : state is not null && Json.Bool(state["soundMuted"]);
            var muted = userId == _ownId && _voice?.ChannelId == channelId ? _muted : state is not null && Json.Bool(state["micMuted"]);
            tile.Children.Add(UiKit.Text(deafened ? T("已关闭声音") : muted ? T("麦克风已静音") : T("语音已连接"), 11, "#B5BAC1", false));
            var card = new Button { Content = tile, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(14),
                Background = UiKit.Brush("#2B2D31"), BorderThickness = new Thickness(2) };
            card.Click += (_, _) => ShowProfile(userId);
            VoiceCards.Children.Add(card);
            // Cards are indexed by user so TickSpeaking can recolour their borders.
            _speakerCards[userId] = card;
        }
    }

    private void TickSpeaking()
    {
        // Polls at most every 100 ms; the own-user check reads the push-to-talk key, and the key
        // counts as held only while its high bit (0x8000) is set. Your own card is lit only when
        // you are not muted or deafened. Everyone else is judged by the remote level alone, and
        // .015 is the shared threshold.
        if (_voice is null || Environment.TickCount64 - _lastSpeakerTick < 100) return;
        _lastSpeakerTick = Environment.TickCount64;
        foreach (var pair in _speakerCards.Concat(_focusSpeakerCards))
        {
            var userId = pair.Key;
            var speaking = userId == _ownId
                ? !_muted && !_deafened && (!_settings.PushToTalk || (GetAsyncKeyState(_settings.PushToTalkKey) & 0x8000) != 0) && _microphoneLevel > .015f
                : _voice.RemoteLevel(userId) > .015f;
            pair.Value.BorderBrush = speaking ? UiKit.Brush("#23A55A") : Brushes.Transparent;
        }
        // Sidebar participants light up only in the channel you are connected to, and never while
        // their mic is muted. For yourself this path checks MicMuted instead of _muted/_deafened,
        // so the two indicators can disagree.
        foreach (var channel in _vm.Channels)
            foreach (var participant in channel.VoiceParticipants)
                participant.Speaking = channel.Id == _voice.ChannelId && !participant.MicMuted && (participant.Id == _ownId
                    ? (!_settings.PushToTalk || (GetAsyncKeyState(_settings.PushToTalkKey) & 0x8000) != 0) && _microphoneLevel > .015f
                    : _voice.RemoteLevel(participant.Id) > .015f);
    }

    private void Category_Loaded(object sender, RoutedEventArgs e)
    {
        // Collapse state is keyed by the category id of the group's first channel. A group with no
        // ChannelItem keeps its default expansion.
        if (sender is Expander expander && expander.DataContext is CollectionViewGroup group)
        {
            if (group.Items.OfType<ChannelItem>().FirstOrDefault() is { } first)
                expander.IsExpanded = !_settings.CollapsedCategories.Contains(first.CategoryId);
        }
    }

    private void Category_Toggled(object sender, RoutedEventArgs e)
    {
        // The IsLoaded check ignores toggles raised while Category_Loaded restores the saved
        // state, so that restoring does not re-save.
        if (sender is not Expander expander || !expander.IsLoaded || expander.DataContext is not CollectionViewGroup group ||
            group.Items.OfType<ChannelItem>().FirstOrDefault() is not { } first) return;
        if (expander.IsExpanded) _settings.CollapsedCategories.Remove(first.CategoryId);
        else _settings.CollapsedCategories.Add(first.CategoryId);
        _settings.Save();
    }

    private void OwnProfile_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        AddMenu(menu, T("个人资料"), () => ShowProfile(_ownId));
        menu.Items.Add(new Separator());
        foreach (var (status, label) in new[] { ("online", T("在线")), ("offline", T("离线（隐身）")), ("dnd", T("请勿打扰")) })
        {
            var item = new MenuItem { Header = label, IsCheckable = true,
                IsChecked = Json.Str(_users.GetValueOrDefault(_ownId)?["status"]) == status };
            // The checked item is not updated here. It reflects the status only the next time the
            // menu is built.
            item.Click += async (_, _) => await Safe(() => Ok(Api.Presence(_session.Token, status)));
            menu.Items.Add(item);
        }
        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
    }

    private void RefreshOwnPresence()
    {
        var status = Json.Str(_users.GetValueOrDefault(_ownId)?["status"], "online");
        // The reconnecting colour overrides presence, and the connection text is left untouched
        // while reconnecting. Unknown statuses show as online.
        _vm.OwnPresenceColor = _reconnecting ? "#E2B45E" : status switch { "offline" => "#80848E", "dnd" => "#DA373C", _ => "#23A55A" };
        if (!_reconnecting) _vm.ConnectionText = status switch { "offline" => T("离线（隐身）"), "dnd" => T("请勿打扰"), _ => T("在线") };
    }

    private void Profile_Click(object sender, RoutedEventArgs e)
    {
        var data = (sender as FrameworkElement)?.DataContext;
        var userId = data switch
        {
            MessageItem message => message.UserId,
            MemberItem member => member.Id,
            _ => _ownId
        };
        ShowProfile(userId);
    }

    private static string ProfileAccent(JsonNode? user)
    {
        var color = user is null ? null : Json.Str(user["profileColor"]);
        // Only a '#RRGGBB' string of exactly 7 characters with hex digits is accepted; anything
        // else falls back to #5865F2.
        return color is { Length: 7 } && color[0] == '#' && color[1..].All(Uri.IsHexDigit) ? color : "#5865F2";
    }
}
