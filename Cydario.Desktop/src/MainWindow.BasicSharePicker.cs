/*
 * Builds and runs a modal picker for starting a screen share: it lists capture sources as preview
 * cards split into a whole-screen tab and an application tab, filters them by a search box, and
 * collects resolution, frame rate, bitrate and audio choices in a footer. The local function
 * refresh rebuilds the whole panel whenever the tab, the share mode or the source list changes,
 * and it shares captured locals (selected, previews, query, height, fps, kbps, adaptive, audio)
 * with choose, select and stop. Picking a card through select stops the other previews, and choose
 * saves the settings, closes the modal and hands a ScreenShareChoice to the caller's start
 * delegate.
 */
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
using Cydario.Core.Media;
using System.Windows.Automation;
using System.Runtime.InteropServices;
using System.Windows.Data;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    void ShowSharePicker(Func<ScreenShareChoice, Task> start, IReadOnlyList<CaptureSource>? fixtures = null)
    {
        var panel = OpenModal(Localization.T("分享你的画面"), 760);
        var previews = new List<CapturePreview>();
        CapturePreview? selected = null;
        Action? showAudio = null;
        // Passing fixtures replaces the live source enumeration, both here and when the add-game
        // button re-lists sources.
        var sources = fixtures ?? CaptureSources.List();
        // The whole-screen tab is shown first only when no source is a non-monitor, which includes
        // an empty list; any application source makes the picker open on the application tab.
        bool monitors = !sources.Any(s => !s.IsMonitor);
        string query = ""; int height = _settings.ShareHeight, fps = _settings.ShareFps, kbps = _settings.ShareBitrateKbps;
        bool adaptive = _settings.AdaptiveShareBitrate, audio = false;
        // Registered as the modal's close hook so every preview card is disposed however the modal
        // ends; callers invoke it and then set it to null so disposal runs only once.
        _modalClosed = () => { foreach (var pr in previews) pr.Dispose(); previews.Clear(); };
        async Task choose()
        {
            // Without a selected card the Go button does nothing, and no settings are saved.
            if (selected is null) return;
            _settings.ShareHeight = height; _settings.ShareFps = fps; _settings.ShareBitrateKbps = kbps; _settings.AdaptiveShareBitrate = adaptive; _settings.Save();
            // Audio is requested only if the user toggled it and the chosen source can capture
            // system audio, so a toggle left on from an earlier source has no effect.
            var choice = new ScreenShareChoice(selected.Source, audio && selected.Source.CanCaptureSystemAudio, height, fps, kbps, adaptive);
            // Closes the Border wrapping the panel when there is one, otherwise the panel itself,
            // before awaiting start so the modal is gone while sharing starts.
            _modalClosed?.Invoke(); _modalClosed = null; CloseOverlay(panel.Parent is Border line ? line : panel);
            Status(Localization.T("启动屏幕共享"));
            // A failure from start is reported in the status line rather than propagated, because
            // the call runs from a fire-and-forget click handler.
            try { await start(choice); }
            catch (Exception ex) { Status(ex.Message); }
        }
        async Task refresh()
        {
            // Snapshot of the tab being built, so text and colors below stay consistent with the
            // cards listed for this rebuild.
            var showingMonitors = monitors;
            // Every rebuild throws away all cards, clears the selection and the audio visibility
            // hook, and rebuilds the panel from scratch.
            previews.ForEach(p => p.Dispose()); previews.Clear(); selected = null; showAudio = null; panel.Children.Clear();
            stop();
            var heading = UiKit.Text(showingMonitors ? Localization.T("分享你的画面") : Localization.T("指定要分享的应用"), 20, "#F2F3F5", true);
            heading.Margin = new Thickness(0, 0, 0, 15);
            panel.Children.Add(heading);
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
                    // The tab kind is decided by comparing the label to the localized whole-screen
                    // text, so the same string must be used for tab creation and this check.
                    var nextMonitors = h == Localization.T("整个屏幕");
                    // Clicking the tab already shown is ignored to avoid disposing and recreating
                    // every preview.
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
                // Cards are selected on mouse release over their border, which also stops the
                // other previews and refreshes highlighting.
                b.MouseLeftButtonUp += (_, _) => select(card);
            }
            void refreshList()
            {
                list.Children.Clear();
                // An empty query shows every card; otherwise a card matches when its source name
                // contains the trimmed query, ignoring case.
                var shown = previews.Where(p => query.Length == 0 || p.Source.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
                if (shown.Count == 0)
                {
                    var empty = UiKit.Text(showingMonitors ? Localization.T("没有可用的屏幕来源。") : Localization.T("未检测到可共享的应用程序或游戏。\n请稍后重试，或先分享整个屏幕。"), 13, "#949BA4"); empty.TextAlignment = TextAlignment.Center; empty.Margin = new Thickness(0, 30, 0, 30); list.Children.Add(empty);
                    return;
                }
                // Filtering only re-adds existing card borders, so the previews are not recreated
                // while typing.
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
                // Keyed by height; each entry becomes a 16:9 resolution, for example height 1080
                // gives width 1080 * 16 / 9 = 1920.
                var resolutions = FixedShareLimitResolver.Resolutions
                    .ToDictionary(e => e.Value, e => new VideoResolution(e.Key, e.Value * 16 / 9, e.Value));
                var mode = Mode(footer, Localization.T("屏幕共享模式"), Localization.T("与视频音质互斥 - 屏幕文字画面也能更加清晰流畅"), [Localization.T("动态 FPS"), Localization.T("固定画质")],
                    () => adaptive ? Localization.T("动态 FPS") : Localization.T("固定画质"), v => { adaptive = v == Localization.T("动态 FPS"); _ = refresh(); });
                if (adaptive)
                {
                    // The label divides by 1000 and keeps at most one decimal, so 2000 reads 2
                    // Mbps and a value of 2500 would read 2.5 Mbps.
                    C(footer, Localization.T("分享码率"), kbps, [1000, 2000, 3000, 4000, 6000, 8000, 12000, 20000], i => i == 0 ? Localization.T("1 Mbps") : $"{i / 1000m:0.#} Mbps", v => kbps = v);
                    // Falls back to a 2560 x 1440 resolution when the saved height is not one of
                    // the known resolutions.
                    var resolution = Res(footer, Localization.T("分享分辨率"), resolutions.GetValueOrDefault(height) ?? new VideoResolution(1440, 1440 * 16 / 9, 1440), [.. resolutions.Values], r => $"{r.Label} {r.Height * 16 / 9} x {r.Height}", r => height = r.Height);
                    // The frame-rate ceiling comes from the selected resolution's MaxFps, or 120
                    // when no entry matches.
                    var fixedFps = resolution.Items.FirstOrDefault(r => r.Height == resolution.Selected.Height)?.MaxFps ?? 120;
                    // A saved rate above the ceiling is pulled down to it, for example 240 with a
                    // ceiling of 60 becomes 60, and anything below 1 becomes 1.
                    fps = Math.Clamp(fps, 1, fixedFps);
                    // Only levels up to the ceiling are offered, and a level of 0 is labeled with
                    // the smart text instead of a number.
                    C(footer, Localization.T("最大帧数持续比较自动选择最佳组合"), fps, AdaptiveShareFps.Levels.Where(v => v <= fixedFps).ToArray(), i => $"{(i == 0 ? Localization.T("智能") : i)} FPS", v => fps = v);
                }
                else
                {
                    // The fixed mode only shows the current height and its 16:9 width, for example
                    // height 1440 gives 2560 x 1440, without offering a resolution choice.
                    footer.Children.Add(UiKit.Text($"{Localization.T("分享分辨率")} {height * 16 / 9} x {height}", 15, bold: true));
                    footer.Children.Add(UiKit.Text(Localization.T("比较 1280 至 3840 的全部 16:9 质量"), 13, "#B5BAC1"));
                    C(footer, Localization.T("固定画质分享帧率"), fps, [15, 30, 60, 120, 144, 165, 240], i => i.ToString(), v => fps = v);
                }
                // The audio option is built collapsed here. select shows it when the chosen source
                // supports system audio.
                {
                    var t = UiKit.Text(Localization.T("共享系统音频"), 15, bold: true); t.Background = Brushes.Transparent; t.Cursor = Cursors.Hand; t.Focusable = true; t.Visibility = Visibility.Collapsed;
                    // The toggle ignores its arguments, which lets the keyboard handler below call
                    // it with null sender and args.
                    MouseButtonEventHandler toggle = (_, _) => { audio = !audio; t.Background = audio ? UiKit.Brush("#5865F2") : Brushes.Transparent; };
                    t.MouseLeftButtonUp += toggle;
                    AutomationProperties.SetName(t, Localization.T("共享系统音频")); AutomationProperties.SetHelpText(t, Localization.T("切换") + " " + Localization.T("共享系统音频")); AutomationProperties.SetItemType(t, Localization.T("屏幕共享选项"));
                    // Enter and Space toggle the option so it can be used from the keyboard, since
                    // the text block has no built-in activation.
                    t.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) { toggle(null!, null!); e.Handled = true; } };
                    footer.Children.Add(t);
                    var note = UiKit.Text(Localization.T("分享声音，以便其他人听见您正在播放的内容。如果音频也对我隐藏，那么也会对他人隐藏"), 12, "#B5BAC1"); note.Visibility = Visibility.Collapsed;
                    footer.Children.Add(note);
                    // Called by select, so the option and its note appear only while the selected
                    // source can capture system audio.
                    showAudio = () => { var v = selected?.Source.CanCaptureSystemAudio == true ? Visibility.Visible : Visibility.Collapsed; t.Visibility = v; note.Visibility = v; };
                }
            }
            else
            {
                footer.Children.Add(UiKit.Text(Localization.T("未检测到游戏"), 15, bold: true));
                footer.Children.Add(UiKit.Text(Localization.T("请添加游戏！点添加游戏，启动您的游戏，然后回到这里。这样其他人就能看到你的游戏画面了。"), 13, "#B5BAC1"));
                var button = new Button { Content = Localization.T("添加游戏"), Width = 150, Style = (Style)FindResource("QuietButton"), Padding = new Thickness(0, 10, 0, 10), Background = UiKit.Brush("#4E5058"), Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 18, 0, 0) };
                // Re-lists the sources and rebuilds so newly started applications appear as cards.
                button.Click += (_, _) => { sources = fixtures ?? CaptureSources.List(); _ = refresh(); };
                footer.Children.Add(button);
            }
            var go = new Button { Content = showingMonitors ? Localization.T("Go Live") : Localization.T("流媒体"), Style = (Style)FindResource("QuietButton"), Padding = new Thickness(20, showingMonitors ? 10 : 0, 20, showingMonitors ? 10 : 0), Background = UiKit.Brush(selected != null ? "#5865F2" : "#7280EA"), Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            go.Click += async (_, _) => await choose();
            footer.Children.Add(go);
            panel.InvalidateMeasure();
            // Clears any height animation on the enclosing sheet so it can take the new content's
            // height after a rebuild.
            if (panel.Parent is UIElement contents && VisualTreeHelper.GetParent(contents) is Border sheet) sheet.BeginAnimation(FrameworkElement.HeightProperty, null);
            panel.UpdateLayout();
            FocusFirstTabbable(panel);
        }
        // Disposes every preview except the selected one, leaving only the chosen card's preview
        // active.
        void stop() { foreach (var p in previews.Where(p => p != selected)) p.Dispose(); }
        // The chosen card gets the lighter background and all others the darker one, so exactly
        // one card looks highlighted.
        void select(CapturePreview card) { selected = card; stop(); showAudio?.Invoke(); foreach (var p in previews) p.Border.Background = UiKit.Brush(p == card ? "#2A2B37" : "#242529"); }
        // The first build is started without awaiting; later rebuilds come from tab, mode and
        // add-game handlers.
        _ = refresh();
    }
}
