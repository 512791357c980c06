// Left out of the build (see the README): copies of MainWindow members from MainWindow.BasicSharePicker.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    void RenderSettingsAnchors()
    {
        // The old jump-link panel is removed first, so links never pile up across renders. Links
        // are only shown under the voice and video page.
        if (_settingsSectionNavigation != null) SettingsNavigation.Children.Remove(_settingsSectionNavigation);
        _settingsSectionNavigation = null;
        if (_settingsPage != Localization.T("语音与视频")) return;
        // First throws if no navigation button is tagged with this page. The navigation must be
        // built before this runs.
        var parent = SettingsNavigation.Children.OfType<Button>().First(b => b.Tag as string == Localization.T("语音与视频"));
        _settingsSectionNavigation = new StackPanel { Margin = new Thickness(27, 0, 0, 4) };
        foreach (var (title, target) in _settingsAnchors)
        {
            var b = new Button
            {
                Content = title,
                Style = (Style)FindResource("QuietButton"),
                Padding = new Thickness(12, 7, 12, 7),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Foreground = UiKit.Brush("#B5BAC1"),
                FontSize = 13
            };
            b.Click += (_, _) =>
            {
                // The target's position is taken relative to SettingsBody, and the body's top
                // margin is added. This turns it into a scroll offset for the viewer.
                var p = target.TransformToAncestor(SettingsBody).Transform(new Point());
                SettingsScroll.ScrollToVerticalOffset(p.Y + SettingsBody.Margin.Top);
            };
            _settingsSectionNavigation.Children.Add(b);
        }
        SettingsNavigation.Children.Insert(SettingsNavigation.Children.IndexOf(parent) + 1, _settingsSectionNavigation);
        // Re-applies the current search filter so the new jump links follow it.
        SettingsSearch_TextChanged(SettingsSearch, null!);
    }
    void SettingsProfile_Click(object sender, RoutedEventArgs e) => ShowSettings("个人资料");
    void SettingsBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a click on the backdrop itself closes the overlay. Clicks inside the content do
        // not.
        if (e.OriginalSource == SettingsOverlay) CloseSettings_Click(sender, e);
    }
    void SettingsSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (SettingsNavigation is null) return;
        var query = SettingsSearch.Text.Trim();
        foreach (var child in SettingsNavigation.Children.OfType<FrameworkElement>())
        {
            if (child is not Button b)
            {
                // Non-button children, such as the jump-link panel, are only visible while the
                // search is empty.
                child.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                continue;
            }
            var key = b.Tag as string ?? b.Content?.ToString() ?? "";
            // A key with no matching page yields a default tuple, so the description falls back to
            // an empty string.
            var desc = SettingsPages.FirstOrDefault(p => p.Item1 == key).Item3 ?? "";
            b.Visibility = query.Length == 0 || (key + " " + desc).Contains(query, StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    void UpdateSidebarActions() => ServerSidebarHeader.ToolTip = _vm.CommunityName;
    void CategoryNewChannel_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        b.Visibility = ManageCommunity || Can("MANAGE_CHANNELS") ? Visibility.Visible : Visibility.Collapsed;
    }
    void CategoryNewChannel_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The group's first channel supplies the category id. An empty group does nothing.
        if (sender is FrameworkElement { DataContext: CollectionViewGroup group }
            && group.Items.OfType<ChannelItem>().FirstOrDefault() is { } item)
        {
            ShowNewChannel(item.CategoryId);
        }
    }
    async void SidebarInspect_Click(object sender, RoutedEventArgs e)
    {
        if (!Can("MANAGE_SETTINGS")) return;
        SettingsOverlay.Visibility = Visibility.Visible;
        SettingsHeading.Text = Localization.T("服务器巡查");
        SettingsNavigation.Children.Clear();
        ResetSettingsTracking();
        await Safe(() => InspectCommunityAsync(_communityId, null), false);
    }

    StackPanel AddSettingsSection(string? title = null, string? description = null)
    {
        var panel = new StackPanel();
        var border = new Border { BorderBrush = UiKit.Brush("#3F4147"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 28), Margin = new Thickness(0, 0, 0, 28), Child = panel };
        SettingsBody.Children.Add(border);
        // A repeated title overwrites the earlier anchor, so its jump link scrolls to the last
        // section with that title.
        if (title != null) _settingsAnchors[title] = border;
        if (title != null) UiKit.Heading(panel, title, description);
        return panel;
    }

    static (StackPanel left, StackPanel right) SettingsColumns(Panel parent)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel();
        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        parent.Children.Add(grid);
        return (left, right);
    }

    void StyleSettingsNavigation(string page)
    {
        var metadata = new Dictionary<string, (string Name, string Kind)>
        {
            [Localization.T("提示音")] = (Localization.T("提示音"), "bell"), [Localization.T("个人资料")] = (Localization.T("个人资料"), "user"),
            [Localization.T("语音与视频")] = (Localization.T("语音与视频"), "headphones"), [Localization.T("账号与安全")] = (Localization.T("账号与安全"), "key"),
            [Localization.T("通知")] = (Localization.T("通知"), "bell"), [Localization.T("外观与聊天")] = (Localization.T("外观与聊天"), "sliders"), [Localization.T("快捷键")] = (Localization.T("快捷键"), "key"),
            [Localization.T("关于 Cydario")] = (Localization.T("桌面客户端"), "screen"), [Localization.T("退出登录")] = (Localization.T("退出登录"), "back"),
            [Localization.T("概览")] = (Localization.T("常规"), "sliders"),
            [Localization.T("成员")] = (Localization.T("用户"), "user"),
            [Localization.T("频道与分类")] = (Localization.T("频道与分类"), "speaker"), [Localization.T("邀请管理")] = (Localization.T("邀请"), "invite")
        };
        foreach (var b in SettingsNavigation.Children.OfType<Button>())
        {
            var key = b.Tag as string ?? b.Content?.ToString() ?? "";
            // Stores the text key in Tag before Content is replaced by the icon label. Later
            // passes and the search filter still read it from Tag.
            b.Tag = key;
            // Keys that are not listed keep their own text and use the sliders icon.
            var (name, kind) = metadata.GetValueOrDefault(key, (key, "sliders"));
            var label = new StackPanel { Orientation = Orientation.Horizontal };
            label.Children.Add(new VoiceIcon { Kind = kind, Width = 16, Height = 16, Margin = new Thickness(0, 0, 9, 0) });
            label.Children.Add(new TextBlock { Text = name, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            b.Content = label;
            b.Style = (Style)FindResource("QuietButton");
            b.Padding = new Thickness(12, 9, 12, 9);
            b.Margin = new Thickness(0, key == Localization.T("退出登录") ? 20 : 2, 0, 2);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.Background = key == page ? UiKit.Brush("#404249") : Brushes.Transparent;
            b.Foreground = UiKit.Brush(key == Localization.T("退出登录") ? "#DA373C" : key == page ? "#F2F3F5" : "#B5BAC1");
            AutomationProperties.SetName(b, name);
        }
    }

    static IEnumerable<DependencyObject> SettingsDescendants(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var c in SettingsDescendants(child)) yield return c;
        }
    }

    void ResetSettingsTracking()
    {
        // The generation counter invalidates editor hooks that were queued for an older form.
        // unchecked lets it wrap around on overflow instead of throwing.
        unchecked { _settingsFormGeneration++; }
        _settingsDirty = false;
        _saveSettings = null;
        SettingsSaveBar.Visibility = Visibility.Collapsed;
        SettingsSaveStatus.Text = Localization.T("有尚未保存的更改");
    }

    void TrackSettingsForm()
    {
        var saveButtons = SettingsDescendants(SettingsBody).OfType<Button>()
            .Where(b => b.Tag as string != "settings-independent" && b.Content is string s && s.StartsWith(Localization.T("保存"), StringComparison.Ordinal))
            .ToArray();
        // Only the last save button's action is kept as the form's save action. If there are no
        // save buttons, or that button has no registered action, the form stays untracked.
        if (saveButtons.Length == 0 || !UiKit.Actions.TryGetValue(saveButtons[^1], out var save)) return;
        _saveSettings = save;
        // Inline save buttons are hidden because the shared save bar takes their place.
        foreach (var b in saveButtons) b.Visibility = Visibility.Collapsed;
        var generation = _settingsFormGeneration;
        // Hooking is deferred until Loaded priority, so editors built later in this pass are
        // included. The generation check skips the hook if the form was reset or re-rendered in
        // between.
        Dispatcher.BeginInvoke(() =>
        {
            if (generation != _settingsFormGeneration) return;
            foreach (var (child, save) in UiKit.Actions.ToArray()) HookEditor(child, save);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    bool MayLeaveSettings()
    {
        // Leaving is blocked while a save is running. Otherwise leaving is allowed when nothing is
        // dirty, or when the user confirms discarding the changes.
        if (_savingSettings) return false;
        if (!_settingsDirty) return true;
        var dialog = Dialogs.Create(this, Localization.T("放弃尚未保存的更改？"), out var panel, 430);
        panel.Children.Add(UiKit.Text(Localization.T("当前页面的修改还没有保存。"), 13, "#B5BAC1"));
        Dialogs.Button(panel, Localization.T("继续编辑"), () => dialog.DialogResult = false, true);
        Dialogs.Button(panel, Localization.T("放弃更改"), () => dialog.DialogResult = true);
        return dialog.ShowDialog() == true;
    }
    void SettingsReset_Click(object sender, RoutedEventArgs e)
    {
        if (!_savingSettings) RenderSettings(_settingsPage);
    }
    async void SettingsSave_Click(object sender, RoutedEventArgs e)
    {
        // The _savingSettings flag blocks re-entry from double clicks while the await is pending.
        if (_saveSettings == null || _savingSettings) return;
        _savingSettings = true;
        SettingsBody.IsEnabled = false;
        SettingsSaveButton.IsEnabled = false;
        try
        {
            await _saveSettings();
            _settingsDirty = false;
            // Re-rendering after a successful save rebuilds the form and resets tracking. On
            // failure the form stays as it is, so the user keeps the edits and sees the error.
            RenderSettings(_settingsPage);
        }
        catch (Exception ex)
        {
            SettingsSaveStatus.Text = ex.Message; SettingsSaveStatus.Foreground = UiKit.Brush("#5865F2");
        }
        finally
        {
            _savingSettings = false;
            SettingsBody.IsEnabled = true;
            SettingsSaveButton.IsEnabled = true;
        }
    }

    bool IsHome => _communityId == 0;

    bool IsFriends => FriendsPanel.Visibility == Visibility.Visible;

    bool IsBlocked(int userId) => _relationships.GetValueOrDefault(userId) == "blocked";
}
