using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using Cydario.Core;
using Cydario.Core.Audio;
using Cydario.Core.Media;
using System.Windows.Automation;
using System.Runtime.InteropServices;
using System.Windows.Data;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Desktop;

public partial class MainWindow : Window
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
    void ShowSharePicker(Func<ScreenShareChoice, Task> start, IReadOnlyList<CaptureSource>? fixtures = null)
    {
        var panel = OpenModal(Localization.T("分享你的画面"), 760);
        var previews = new List<CapturePreview>();
        CapturePreview? selected = null;
        var sources = fixtures ?? CaptureSources.List();
        // Starts on the monitor tab only when every source is a monitor. If any application source
        // exists, the picker opens on the application tab. An empty source list also opens on
        // monitors.
        bool monitors = !sources.Any(s => !s.IsMonitor);
        string query = ""; int height = _settings.ShareHeight, fps = _settings.ShareFps, kbps = _settings.ShareBitrateKbps;
        bool adaptive = _settings.AdaptiveShareBitrate, audio = false;
        // _modalClosed disposes all previews when the overlay closes by any path. choose and the
        // close button invoke it and then null it, so it never runs twice.
        _modalClosed = () => { foreach (var pr in previews) pr.Dispose(); previews.Clear(); };
        async Task choose()
        {
            if (selected is null) return;
            // The quality options are saved before the share starts. A failed start therefore
            // still keeps the user's last resolution, frame-rate and bitrate choices.
            _settings.ShareHeight = height; _settings.ShareFps = fps; _settings.ShareBitrateKbps = kbps; _settings.AdaptiveShareBitrate = adaptive; _settings.Save();
            // System audio is requested only when the toggle is on and the chosen source supports
            // it. A toggle left on from another source has no effect.
            var choice = new ScreenShareChoice(selected.Source, audio && selected.Source.CanCaptureSystemAudio, height, fps, kbps, adaptive);
            // The picker closes before start is awaited, so errors from start go to the status
            // line rather than the modal.
            _modalClosed?.Invoke(); _modalClosed = null; CloseOverlay(panel.Parent is Border line ? line : panel);
            Status(Localization.T("启动屏幕共享"));
            try { await start(choice); }
            catch (Exception ex) { Status(ex.Message); }
        }
        async Task refresh()
        {
            // The current tab is captured once, so text and colours in this pass all use the same
            // mode. The tab callbacks change monitors and then call refresh again.
            var showingMonitors = monitors;
            // Each rebuild disposes every preview and clears the selection first. So a tab switch
            // or a footer change always drops the chosen source, and the Go button stays inert
            // until a card is picked again.
            previews.ForEach(p => p.Dispose()); previews.Clear(); selected = null; panel.Children.Clear();
            // At this point previews is already empty, so this stop call disposes nothing. It
            // matters only when select calls it.
            stop();
            UiKit.Text(showingMonitors ? Localization.T("分享你的画面") : Localization.T("指定要分享的应用"), 20, "#F2F3F5", true).Margin = new Thickness(0, 0, 0, 15);
            var closeLayout = new Grid { Margin = new Thickness(0, 0, 0, 15) };
            closeLayout.ColumnDefinitions.Add(new ColumnDefinition());
            closeLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panel.Children.Add(closeLayout);
            var closeText = UiKit.Text(Localization.T("为了屏幕共享体验，请关闭我们以下支持的应用。"), 12, showingMonitors ? "#949BA4" : "#B5BAC1", !showingMonitors);
            var closeButton = Dialogs.CloseButton(() => { _modalClosed?.Invoke(); _modalClosed = null; CloseOverlay(panel.Parent is Border line ? line : panel); });
            Panel.SetZIndex(closeButton, 1);
            closeLayout.Children.Add(closeText);
            closeLayout.Children.Add(closeButton);
            var search = new TextBox { Text = query, Margin = new Thickness(0, 0, 0, 15), Style = (Style)FindResource("QuietField"), Padding = new Thickness(32, 8, 12, 8), Background = UiKit.Brush("#1E1F22") };
            var search_panel = new Grid();
            search_panel.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M10 3a7 7 0 1 0 4.44 12.42l4.57 4.57 1.4-1.4-4.57-4.57A7 7 0 0 0 10 3Zm0 2a5 5 0 1 1 0 10 5 5 0 0 1 0-10Z"), Fill = UiKit.Brush("#B5BAC1"), Stretch = Stretch.Uniform, Width = 14, Height = 14, Margin = new Thickness(11, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left });
            search_panel.Children.Add(search);
            panel.Children.Add(search_panel);
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) };
            Button tab(string h, bool on)
            {
                var border = new Border { Padding = new Thickness(8, 12, 8, 12) };
                var label = new StackPanel { Orientation = Orientation.Horizontal };
                label.Children.Add(new VoiceIcon { Kind = h == Localization.T("整个屏幕") ? "screen" : "window", Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0) });
                label.Children.Add(new TextBlock { Text = h });
                border.Child = label;
                var b = new Button { Content = border, Tag = on ? "on" : null, Style = (Style)FindResource("QuietButton"), Background = Brushes.Transparent, Foreground = on ? Brushes.White : UiKit.Brush("#B5BAC1"), FontSize = 15, BorderThickness = new Thickness(0, 0, 0, 2), BorderBrush = on ? UiKit.Brush("#5865F2") : Brushes.Transparent };
                RoutedEventHandler callback = async (_, _) =>
                {
                    var nextMonitors = h == Localization.T("整个屏幕");
                    // Clicking the tab that is already active does nothing. This avoids a rebuild
                    // that would dispose the previews and clear the selection.
                    if (monitors == nextMonitors) return;
                    monitors = nextMonitors;
                    await refresh();
                };
                b.Click += callback;
                return b;
            }
            tabs.Children.Add(tab(Localization.T("整个屏幕"), monitors)); tabs.Children.Add(tab(Localization.T("应用程序"), !monitors));
            panel.Children.Add(tabs);
            var list = new WrapPanel { MaxHeight = 465 };
            var viewer = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            panel.Children.Add(viewer);
            foreach (var source in sources.Where(s => s.IsMonitor == monitors))
            {
                var card = new CapturePreview { Source = source, Tag = null, Margin = new Thickness(0, 0, 14, 14), Cursor = Cursors.Hand };
                previews.Add(card);
                var b = card.Border;
                var visible_card = new Border { Width = 320, Height = 180, Background = UiKit.Brush("#2A2B37"), CornerRadius = new CornerRadius(4), Child = card.View, Margin = new Thickness(0, 0, 0, 20) };
                card.Meta.Children.Add(UiKit.Text(card.Source.Name, 14, bold: true));
                var row = new Grid { Width = 320, Margin = new Thickness(0, 0, 0, 88) };
                row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                row.RowDefinitions.Add(new RowDefinition());
                Grid.SetRow(card.Row, 1);
                row.Children.Add(visible_card);
                row.Children.Add(card.Row);
                b.Child = row; b.Style = (Style)FindResource("Option"); b.Tag = card;
                b.MouseLeftButtonUp += (_, _) => select(card);
            }
            void refreshList()
            {
                list.Children.Clear();
                // Filters the already-built cards by name, ignoring case. An empty query shows
                // every card. Cards are re-added, not recreated, so the previews survive search
                // changes.
                var shown = previews.Where(p => query.Length == 0 || p.Source.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
                if (shown.Count == 0)
                {
                    var empty = UiKit.Text(showingMonitors ? Localization.T("没有可用的屏幕来源。") : Localization.T("未检测到可共享的应用程序或游戏。\n请稍后重试，或先分享整个屏幕。"), 13, "#949BA4"); empty.TextAlignment = TextAlignment.Center; empty.Margin = new Thickness(0, 30, 0, 30); list.Children.Add(empty);
                    return;
                }
                foreach (var card in shown) list.Children.Add(card.Border);
            }
            search.TextChanged += (_, _) => { query = search.Text.Trim(); refreshList(); };
            refreshList();
            StackPanel? footer;
            var footerOuter = new Border
            {
                Background = UiKit.Brush("#242529"),
                Margin = new Thickness(-24, 16, -24, -20),
                Padding = new Thickness(24, 16, 24, 16),
                Child = footer = new StackPanel()
            };
            panel.Children.Add(footerOuter);
            if (showingMonitors)
            {
                // Maps height to a resolution whose width is height * 16 / 9 in integer maths. For
                // example, 1080 gives 1920 and 720 gives 1280.
                var resolutions = FixedShareLimitResolver.Resolutions
                    .ToDictionary(e => e.Value, e => new VideoResolution(e.Key, e.Value * 16 / 9, e.Value));
                var mode = Mode(footer, Localization.T("屏幕共享模式"), Localization.T("与视频音质互斥 - 屏幕文字画面也能更加清晰流畅"), [Localization.T("动态 FPS"), Localization.T("固定画质")],
                    () => adaptive ? Localization.T("动态 FPS") : Localization.T("固定画质"), v => { adaptive = v == Localization.T("动态 FPS"); _ = refresh(); });
                if (adaptive)
                {
                    C(footer, Localization.T("分享码率"), kbps, [1000, 2000, 3000, 4000, 6000, 8000, 12000, 20000], i => i == 0 ? Localization.T("1 Mbps") : $"{i / 1000m:0.#} Mbps", v => kbps = v);
                    var resolution = Res(footer, Localization.T("分享分辨率"), resolutions.GetValueOrDefault(height) ?? new VideoResolution(1440, 2456, 1440), [.. resolutions.Values], r => $"{r.Label} 2456 x {r.Height}", r => height = r.Height);
                    // The frame-rate cap follows the selected resolution's MaxFps, or 120 if it
                    // has none. The current fps is clamped into 1..cap so the chooser never starts
                    // above the allowed levels.
                    var fixedFps = resolution.Items.FirstOrDefault(r => r.Height == resolution.Selected.Height)?.MaxFps ?? 120;
                    fps = Math.Clamp(fps, 1, fixedFps);
                    C(footer, Localization.T("最大帧数持续比较自动选择最佳组合"), fps, AdaptiveShareFps.Levels.Where(v => v <= fixedFps).ToArray(), i => $"{(i == 0 ? Localization.T("智能") : i)} FPS", v => fps = v);
                }
                else
                {
                    footer.Children.Add(UiKit.Text($"{Localization.T("分享分辨率")} 2456 x {height}", 15, bold: true));
                    footer.Children.Add(UiKit.Text(Localization.T("比较 1280 至 3840 的全部 16:9 质量"), 13, "#B5BAC1"));
                    C(footer, Localization.T("固定画质分享帧率"), fps, [15, 30, 60, 120, 144, 165, 240], i => i.ToString(), v => fps = v);
                }
                // selected is always null right after the rebuild in this method. The audio option
                // only appears if a selection survives into this point.
                if (selected is not null && selected.Source.CanCaptureSystemAudio)
                {
                    var t = UiKit.Text(Localization.T("共享系统音频"), 15, bold: true); t.Background = Brushes.Transparent; t.Cursor = Cursors.Hand; t.Focusable = true;
                    MouseButtonEventHandler toggle = (_, _) => { audio = !audio; t.Background = audio ? UiKit.Brush("#5865F2") : Brushes.Transparent; };
                    t.MouseLeftButtonUp += toggle;
                    AutomationProperties.SetName(t, Localization.T("共享系统音频")); AutomationProperties.SetHelpText(t, Localization.T("切换") + " " + Localization.T("共享系统音频")); AutomationProperties.SetItemType(t, Localization.T("屏幕共享选项"));
                    // Enter and Space toggle the option like a click does, so keyboard users can
                    // reach it.
                    t.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) { toggle(null!, null!); e.Handled = true; } };
                    footer.Children.Add(t);
                    footer.Children.Add(UiKit.Text(Localization.T("分享声音，以便其他人听见您正在播放的内容。如果音频也对我隐藏，那么也会对他人隐藏"), 12, "#B5BAC1"));
                }
            }
            else
            {
                footer.Children.Add(UiKit.Text(Localization.T("未检测到游戏"), 15, bold: true));
                footer.Children.Add(UiKit.Text(Localization.T("请添加游戏！点添加游戏，启动您的游戏，然后回到这里。这样其他人就能看到你的游戏画面了。"), 13, "#B5BAC1"));
                var button = new Button { Content = Localization.T("添加游戏"), Width = 150, Style = (Style)FindResource("QuietButton"), Padding = new Thickness(0, 10, 0, 10), Background = UiKit.Brush("#4E5058"), Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 18, 0, 0) };
                button.Click += (_, _) => { _ = refresh(); };
                footer.Children.Add(button);
            }
            var go = new Button { Content = showingMonitors ? Localization.T("Go Live") : Localization.T("流媒体"), Style = (Style)FindResource("QuietButton"), Padding = new Thickness(20, showingMonitors ? 10 : 0, 20, showingMonitors ? 10 : 0), Background = UiKit.Brush(selected != null ? "#5865F2" : "#7280EA"), Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            go.Click += async (_, _) => await choose();
            footer.Children.Add(go);
            panel.InvalidateMeasure();
            // Clearing the height animation on the sheet lets it size itself to the new content
            // after a rebuild.
            if (panel.Parent is UIElement contents && VisualTreeHelper.GetParent(contents) is Border sheet) sheet.BeginAnimation(FrameworkElement.HeightProperty, null);
            panel.UpdateLayout();
            FocusFirstTabbable(panel);
        }
        // Disposes every preview except the selected one, so only the chosen source keeps
        // capturing. It runs after selection changes and when the picker rebuilds.
        void stop() { foreach (var p in previews.Where(p => p != selected)) p.Dispose(); }
        void select(CapturePreview card) { selected = card; stop(); foreach (var p in previews) p.Border.Background = UiKit.Brush(p == card ? "#2A2B37" : "#242529"); }
        _ = refresh();
    }

    bool IsHome => _communityId == 0;

    bool IsFriends => FriendsPanel.Visibility == Visibility.Visible;

    bool IsBlocked(int userId) => _relationships.GetValueOrDefault(userId) == "blocked";
}
