// Left out of the build (see the README): MainWindow members from MainWindow.Settings.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Opens the share modal. All choices live in locals captured by the nested functions, and
    /// RenderPicker rebuilds the panel from them on every change. Fixtures, when given, replace the
    /// enumerated capture sources.
    /// </summary>
    private void ShowSharePicker(Func<ScreenShareChoice, Task> start,
        IReadOnlyList<CaptureSource>? fixtures = null,
        bool canShareAdvanced = false,
        Func<bool>? ownerCurrent = null)
    {
        var panel = OpenModal(Localization.T("分享你的画面"), 760, false);
        // The host, connection and account are captured so async callbacks can see that the modal
        // was replaced or the account or server changed, and skip the re-render.
        var host = _modalHost;
        var connection = _server;
        var account = _ownId;
        var previews = new List<CapturePreview>();
        CaptureSource? selected = null;
        var sources = fixtures ?? CaptureSources.List();
        // The picker opens on the screen tab when there are no window sources, which includes an
        // empty source list.
        var monitors = !sources.Any(s => !s.IsMonitor);
        var query = "";
        // The tuning values are copied from settings and written back only in ChooseAndStart, so
        // cancelling leaves settings unchanged.
        var height = _settings.ShareHeight;
        var fps = _settings.ShareFps;
        var kbps = _settings.ShareBitrateKbps;
        var adaptive = _settings.AdaptiveShareBitrate;
        var audio = false;
        var advanced = false;
        var preference = NormalizeSharePreference(_settings.AdvancedSharePreference);
        // Closing the modal by any route cancels the capture warm-up.
        _modalClosed = () => TuningSession.CancelCaptureWarmup();
        void RenderPicker()
        {
            panel.Children.Clear();
            panel.Children.Add(UiKit.Text(Localization.T("选择一个窗口，或切换到整个屏幕。"), 13,
                "#B5BAC1", false));
            var split = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(330) },
                    new ColumnDefinition(),
                },
            };
            var sidebar = new StackPanel();
            var right = new StackPanel();
            Grid.SetColumn(right, 1);
            split.Children.Add(sidebar);
            split.Children.Add(right);
            panel.Children.Add(split);

            UiKit.Heading(sidebar, Localization.T("分享正在运行的"));
            // Index 0 is windows and 1 is screens. Switching re-renders, and the realignment below
            // then picks a source of the new kind.
            sidebar.Children.Add(UiKit.Segmented(new[] { "Applications", "Entire Screen" }
                .Select(l => Localization.T(l)).ToArray(),
                monitors ? 1 : 0, value =>
                {
                    monitors = value == 1;
                    RenderPicker();
                }));
            var search = UiKit.Input(Localization.T("搜索可分享的窗口"), 12, m => m != null);
            search.Text = query;
            sidebar.Children.Add(search);
            var list = new StackPanel();
            var scroll = new ScrollViewer
            {
                Height = 500,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = list,
            };
            sidebar.Children.Add(scroll);
            var reload = UiKit.Button(Localization.T("重新获取列表"),
                () => _ = LoadSharePreviewsAsync(), false);
            reload.Margin = new Thickness(0, 12, 0, 0);
            var testSpeed = UiKit.Button(Localization.T("测试上行速度"), () =>
            {
                // The upload test starts without being awaited, and the picker re-renders at once.
                _ = UploadTestAsync();
                RenderPicker();
            }, false);
            testSpeed.Margin = new Thickness(0, 12, 0, 0);
            sidebar.Children.Add(reload);
            sidebar.Children.Add(testSpeed);

            // The live-preview button is offered only on the window tab, for a selected source
            // that supports audio.
            bool audioLive = !monitors && selected != null && CaptureSources.SupportsAudio(selected);
            var preview = new Border
            {
                Height = 240,
                CornerRadius = new CornerRadius(10),
                Background = UiKit.Brush("#1E1F22"),
            };
            right.Children.Add(preview);
            // Keeps the selection while it matches the tab's kind. Otherwise it takes the first
            // source of that kind, or null when there is none.
            selected = selected == null || monitors != selected.IsMonitor
                ? sources.FirstOrDefault(s => s.IsMonitor == monitors)
                : selected;
            // Cuts a title at the first "#！＃" marker, then at the last "#!#" marker. Example:
            // "Editor#!#x" becomes "Editor".
            static string DisplayName(string value) { var designated = value.IndexOf("#！＃"); if (designated >= 0) value = value[..designated]; var legacy = value.LastIndexOf("#!#"); return legacy < 0 ? value : value[..legacy]; }
            var monitorCount = System.Math.Max(1, sources.Count(s => s.IsMonitor));
            // The colour also serves as a state: green means advanced capture is supported. It is
            // compared later to pick the start button's label and to gate the advanced frame rate.
            var capability = selected == null
                ? "#949BA4"
                : CaptureSources.SupportsAdvanced(selected, canShareAdvanced) ? "#23A55A" : "#F0B232";
            // The source's own DisplayName is used when it is non-empty. Otherwise there are
            // fallbacks for no selection, a monitor, or a window title cut by DisplayName.
            var caption = selected?.DisplayName is { Length: > 0 } exactCaption
                ? exactCaption
                : selected == null
                    ? (monitors ? "Cydario" : Localization.T("未加载应用"))
                    : selected.IsMonitor
                        ? Localization.F("整个屏幕 {0}", monitorCount > 1 ? 1 : 0)
                        : DisplayName(selected.Title);
            var line = UiKit.Text(caption, 13,
                "#DBDEE1");
            right.Children.Add(line);
            right.Children.Add(UiKit.Text(selected == null ? Localization.T("没有可分享的源")
                : CaptureSources.SupportsAdvanced(selected, canShareAdvanced)
                    ? Localization.T("受信 helper 可使用更高级的采集帧流")
                    : Localization.T("使用 Cydario 的应用窗口/屏幕捕获"), 11, capability));
            right.Children.Add(UiKit.Button(
                monitors ? Localization.T("重新选择屏幕") : Localization.T("选择另一个窗口"),
                () => ShowSharePicker(start, fixtures, canShareAdvanced), false));

            // Builds a tile with a label and a dropdown listing each value with its unit. Choosing
            // entry i calls update with values[i].
            Border Tile(string label, string input, int[] values, int selectedValue, Action<int> update)
            {
                var tile = new Border
                {
                    Width = 150,
                    Background = UiKit.Brush("#313338"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 12, 12),
                };
                var stack = new StackPanel();
                tile.Child = stack;
                stack.Children.Add(UiKit.Text(label, 11, "#B5BAC1"));
                var options = values.Select(v => $"{v} {input}").ToArray();
                stack.Children.Add(UiKit.Dropdown(options, Array.IndexOf(values, selectedValue),
                    i => update(values[i]), m => m == null));
                return tile;
            }

            // The physical pixel size is used when positive, and the logical size otherwise. With
            // no selection both are zero.
            var sourceW = selected == null ? 0 : (selected.PhysicalWidth > 0 ? selected.PhysicalWidth : selected.Width);
            var sourceH = selected == null ? 0 : (selected.PhysicalHeight > 0 ? selected.PhysicalHeight : selected.Height);
            var source = UiKit.SourceSize(sourceW, sourceH);
            var actual = UiKit.CaptureProfile(source, height);
            // Screen-size options are ratios in hundredths: 120, the source's ratio times 100
            // rounded, and 100.
            var ratios = new[] { 120, (int)System.Math.Round(source.Ratio * 100), 100 };
            var ratioNames = new[] { Localization.T("高清 (16:9)"), Localization.T("设备原始大小"), Localization.T("裁剪到全屏") };
            void SetAdvanced(bool value)
            {
                advanced = value;
                RenderPicker();
            }
            void SetAdaptive(bool value)
            {
                adaptive = value;
                RenderPicker();
            }

            var bottom = new WrapPanel();
            // All bottom controls share one fixed size so the WrapPanel lines them up in a grid.
            const int controlWidth = 150, controlHeight = 86;
            void AddControl(FrameworkElement element, bool primary)
            {
                var frame = new Border
                {
                    Width = controlWidth,
                    Height = controlHeight,
                    Margin = new Thickness(0, 0, 12, 12),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = element,
                };
                if (primary)
                {
                    frame.SetResourceReference(Border.BackgroundProperty, "SelectedBrush");
                }
                else
                {
                    frame.Background = UiKit.Brush("#313338");
                }
                bottom.Children.Add(frame);
            }

            // Builds a tile that shows on or off and flips the value when clicked. Each render
            // makes new tiles, so the captured value is the state at render time, and the click
            // passes its inverse.
            void AddToggleControl(string label, bool value, Action<bool> update)
            {
                var tile = new Border
                {
                    Width = controlWidth,
                    Height = controlHeight,
                    Margin = new Thickness(0, 0, 12, 12),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Style = (Style)FindResource("SelectableTile"),
                };
                var content = new Grid();
                content.Children.Add(new TextBlock
                {
                    Text = label,
                    FontSize = 11,
                    Foreground = UiKit.Brush("#B5BAC1"),
                    Margin = new Thickness(14, 16, 14, 0),
                    TextWrapping = TextWrapping.Wrap,
                });
                content.Children.Add(new TextBlock
                {
                    Text = value ? "开" : "关",
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(14, 0, 14, 15),
                });
                tile.Child = content;
                tile.SetResourceReference(Border.BackgroundProperty,
                    value ? "SelectedBrush" : "ElevatedBrush");
                // The click behaviour is registered in UiKit.Actions, keyed by the tile.
                UiKit.Actions[tile] = () =>
                {
                    update(!value);
                    return Task.CompletedTask;
                };
                AutomationProperties.SetName(tile, label);
                bottom.Children.Add(tile);
            }

            var options = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(150) },
                    new ColumnDefinition(),
                    new ColumnDefinition { Width = new GridLength(150) },
                    new ColumnDefinition(),
                },
            };
            var first = new StackPanel();
            var second = new StackPanel();
            var third = new StackPanel();
            var fourth = new StackPanel();
            Grid.SetColumn(second, 1);
            Grid.SetColumn(third, 2);
            Grid.SetColumn(fourth, 3);
            options.Children.Add(first);
            options.Children.Add(second);
            options.Children.Add(third);
            options.Children.Add(fourth);
            // Choosing size, resolution or frame rate switches to advanced mode. For size, the new
            // height comes from PreferredHeight, using the current height, the source's long side
            // and the chosen ratio divided by 100.
            AddControl(Tile(Localization.T("屏幕尺寸"), "", ratios, ratios[1],
                v => { advanced = true; height = UiKit.PreferredHeight(height, source.Long, v / 100d); RenderPicker(); }), true);
            AddControl(Tile(Localization.T("分辨率"), "P", UiKit.Resolutions, actual.Height,
                v => { advanced = true; height = v; RenderPicker(); }), true);
            AddControl(Tile(Localization.T("帧率"), "FPS", UiKit.FrameRates, fps,
                v => { advanced = true; fps = v; RenderPicker(); }), true);
            AddToggleControl(Localization.T("自适应画质"), adaptive, SetAdaptive);
            // Picking a fixed bitrate turns adaptive quality off.
            AddControl(Tile(Localization.T("视频比特率"), "kbps", UiKit.BitratePresets, kbps,
                v => { adaptive = false; kbps = v; RenderPicker(); }), false);
            // The audio row appears only for sources that support audio. The toggle only changes
            // the local audio flag, and the preview button is replaced by an empty placeholder
            // unless audioLive holds.
            if (CaptureSources.SupportsAudio(selected))
            {
                var audioRow = new Grid { Margin = new Thickness(0, 0, 0, 14) };
                audioRow.ColumnDefinitions.Add(new ColumnDefinition());
                audioRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                audioRow.Children.Add(new StackPanel
                {
                    Children =
                    {
                        UiKit.Text(Localization.T("流附带音频"), 13),
                        UiKit.Text(Localization.T("需要运行中的 helper 提供对应窗口的 WASAPI 回路捕获"), 11, "#949BA4", false),
                    },
                });
                var toggleButton = UiKit.Toggle(audio, v => audio = v);
                toggleButton.SetResourceReference(FrameworkElement.UidProperty, "settings-independent");
                Grid.SetColumn(toggleButton, 1);
                audioRow.Children.Add(toggleButton);
                right.Children.Add(audioRow);
                options.Margin = new Thickness(0, 0, 0, 12);
                bottom.Children.Add(!audioLive ? (FrameworkElement)new StackPanel() : UiKit.Button(
                    Localization.T("开始预览"), () => _ = StartLivePreviewAsync(false),
                    false));
            }

            // Set while RefreshCards moves the caret, so the TextChanged handler skips filtering
            // during that change.
            bool querySelection = false;

            // Persists the choices, starting the settings save without awaiting it, then acts on
            // AppliedCapture.Optimistic. A video result with a start callback closes the modal and
            // starts sharing, and without one it only stops the warm-up. A screen result for a
            // monitor with an advanced preference and a positive fps opens a preview through the
            // view model. Other screen results launch fixed capture with CloseModal as the
            // follow-up, and any other result leaves the modal open.
            void ChooseAndStart()
            {
                var chosenPreference = NormalizeSharePreference(preference);
                _settings.ShareHeight = height;
                _settings.ShareFps = fps;
                _settings.ShareBitrateKbps = kbps;
                _settings.AdaptiveShareBitrate = adaptive;
                _settings.AdvancedSharePreference = preference;
                _ = _vm.SaveSettingsAsync();
                switch (AppliedCapture.Optimistic(selected, fps, kbps, adaptive, chosenPreference))
                {
                    case AppliedCapture.OptimisticResult.Video when start != null:
                        TuningSession.CancelCaptureWarmup();
                        CloseModal();
                        _ = start(new ScreenShareChoice(selected, height, fps, kbps, adaptive, 0, chosenPreference));
                        break;
                    case AppliedCapture.OptimisticResult.Video:
                        TuningSession.CancelCaptureWarmup();
                        break;
                    case AppliedCapture.OptimisticResult.Screen when selected is { IsMonitor: true }
                            && AppliedCapture.IsAdvanced(chosenPreference) && fps > 0:
                        TuningSession.CancelCaptureWarmup();
                        CloseModal();
                        _vm.StartScreenSharePreview(selected, height, fps);
                        break;
                    case AppliedCapture.OptimisticResult.Screen:
                        TuningSession.CancelCaptureWarmup();
                        _ = LaunchSelectedCaptureFixedAsync(
                            null, false, CaptureAction.QualityError, CloseModal);
                        break;
                    default:
                        break;
                }
            }

            var cancel = new Button
            {
                Height = 36,
                MinWidth = 92,
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(13, 0, 13, 0),
                Content = Localization.T("取消"),
                Style = (Style)FindResource("QuietButton"),
                Background = UiKit.Brush("#313338"),
                Foreground = UiKit.Brush("#DBDEE1"),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                ToolTip = Localization.T("关闭屏幕共享设置，不开始分享"),
            };
            // Cancel only closes the modal, and _modalClosed then stops the warm-up.
            cancel.Click += (_, _) => CloseModal();
            bottom.Children.Add(cancel);
            bottom.Children.Add(UiKit.Button(
                Localization.T("转到直播设置"), () => ShowSettings(Localization.T("通话")), false));
            bottom.Children.Add(UiKit.Button(
                capability == "#23A55A" ? Localization.T("开始分享") : Localization.T("开始分享（Cydario 兼容）"), ChooseAndStart));
            panel.Children.Add(bottom);
            panel.Children.Add(OptionalSection(
                Localization.T("画质选项"),
                new ToggleButton { Content = Localization.T("应用设置（受信 helper）"), IsChecked = advanced, Focusable = false },
                value => SetAdvanced(value == true),
                () => options,
                false));
            // AdvancedFrameRate gets the preference and a setter for the local, which its later
            // changes call. The gate is active whenever capability is not green.
            panel.Children.Add(UiKit.AdvancedFrameRate(preference, value => preference = value, () => capability != "#23A55A"));

            var apps = new List<Border>();
            // Builds one clickable card with a thumbnail from the matching preview, falling back
            // to a plain colour. A screen is numbered by the monitors before it in sources plus
            // one. Example: with sources [window, screen A, window, screen B], screen B is "2".
            Border Card(Cydario.Core.Media.CaptureSource source)
            {
                var card = new Border
                {
                    Width = 135,
                    Height = 118,
                    Margin = new Thickness(0, 0, 10, 10),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(0, 9, 0, 8),
                    CornerRadius = new CornerRadius(8),
                    Cursor = Cursors.Hand,
                    BorderBrush = selected == source ? Brushes.Transparent : UiKit.Brush("#3F4147"),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new Grid
                            {
                                Height = 60,
                                Width = 64,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                Background = CapturePreview.Brush(
                                    previews.FirstOrDefault(p =>
                                        p.Source == source)?.Image, "#1E1F22"),
                            },
                            new TextBlock
                            {
                                Text = source!.IsMonitor
                                    ? Localization.F("屏幕 {0}", sources.TakeWhile(x => x != source).Count(x => x.IsMonitor) + 1)
                                    : DisplayName(source.Title),
                                TextWrapping = TextWrapping.Wrap,
                                MaxHeight = 34,
                                Margin = new Thickness(6, 4, 6, 0),
                                FontSize = 12,
                                Foreground = UiKit.Brush("#DBDEE1"),
                            },
                            source.IsActive ? new TextBlock
                            {
                                Text = Localization.F("{0} 正在使用 Cydario", source.Initials),
                                FontSize = 10,
                                Foreground = UiKit.Brush("#949BA4"),
                                MaxHeight = 18,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(6, 3, 6, 0),
                            } : (FrameworkElement)new Border { Height = 4 },
                        },
                    },
                };
                UiKit.Actions[card] = () =>
                {
                    // The selection is stored in the captured local. The preview session is told
                    // about it, audio-capable sources start a live preview, and the re-render
                    // shows the new state.
                    selected = source;
                    _ = CapturePreviewSession.SelectAsync(source.Id);
                    if (CaptureSources.SupportsAudio(source))
                    {
                        _ = StartLivePreviewAsync();
                    }
                    RenderPicker();
                    return Task.CompletedTask;
                };
                return card;
            }
            var visibleCount = 0;
            // Rebuilds the window cards that match the query, using a case-insensitive substring
            // test where an empty query matches all. Window cards are shown only on the window
            // tab. Screen cards are shown on the screen tab, or on the window tab when at least
            // one window matches.
            void RefreshCards()
            {
                apps.Clear();
                foreach (var match in sources.Where(s => !s.IsMonitor && s.Title.Contains(query, StringComparison.OrdinalIgnoreCase))) { apps.Add(Card(match)); }
                visibleCount = apps.Count;
                list.Children.Clear();
                if (!monitors)
                {
                    querySelection = true;
                    search.SelectionStart = search.Text.Length;
                    querySelection = false;
                    foreach (var app in apps)
                    {
                        if (app.Parent is Panel parent)
                        {
                            parent.Children.Remove(app);
                        }
                    }
                    // The first card goes into a new WrapPanel and the rest are moved in after it.
                    // When nothing matches, a message takes the first card's place.
                    list.Children.Add(new WrapPanel { Children = { apps.Count == 0 ? (FrameworkElement)UiKit.Text(Localization.T("未找到匹配的正在运行的应用"), 13) : apps.First() } });
                    for (var i = 1; i < apps.Count; i++)
                    {
                        ((Panel)apps[0].Parent).Children.Remove(apps[i]);
                        ((WrapPanel)list.Children[0]).Children.Add(apps[i]);
                    }
                }
                if (monitors || visibleCount > 0)
                {
                    var grid = new WrapPanel();
                    foreach (var match in sources.Where(s => s.IsMonitor)) { grid.Children.Add(Card(match)); }
                    list.Children.Add(grid);
                }

                // Keeps the selection in step with the tab. If its kind differs, it moves to the
                // first source of the tab's kind, or failing that to the first matching window, or
                // else stays as it was.
                if (selected != null)
                {
                    var isSelectedMonitor = sources.Any(s => s.Id == selected.Id && s.IsMonitor);
                    if (isSelectedMonitor != monitors)
                    {
                        var replacement = sources.FirstOrDefault(s => s.IsMonitor == monitors);
                        if (replacement == null)
                        {
                            selected = sources.FirstOrDefault(s => !s.IsMonitor && s.Title.Contains(query, StringComparison.OrdinalIgnoreCase)) ?? selected;
                        }
                        else
                        {
                            selected = replacement;
                        }
                    }
                }
            }
            // Re-renders only if the modal, connection and account are the same as when the picker
            // opened.
            void FilterCards()
            {
                RefreshCards();
                if (!ReferenceEquals(host, _modalHost) || !ReferenceEquals(connection, _server)
                        || account != _ownId)
                {
                    return;
                }
                RenderPicker();
            }

            RefreshCards();
            // Typing stores the query and filters. The re-render rebuilds the search box with the
            // same text, and the caret is then put at the end.
            search.TextChanged += (_, _) =>
            {
                if (!querySelection)
                {
                    query = search.Text;
                    FilterCards();
                }
            };
            search.SelectionStart = search.Text.Length;
        }
        RenderPicker();

        // Rebuilds the preview entries for one kind, then runs the preview session, re-rendering
        // on each update while the modal and context are unchanged. With enumerated sources, when
        // every existing preview is of the current tab's kind and already covers that kind, the
        // other kind is loaded. Otherwise the current tab's kind is loaded.
        async Task LoadSharePreviewsAsync()
        {
            var owner = _ownId;
            var service = _server;
            var dialogHost = _modalHost;
            {
                foreach (var isMonitor in fixtures == null && !previews.Any(p => p.Source.IsMonitor != monitors)
                    && sources.Count(s => s.IsMonitor == monitors) <= previews.Count
                    ? new[] { !monitors }
                    : new[] { monitors })
                {
                    // The first old image of that kind becomes the placeholder for all new entries
                    // of that kind until fresh frames arrive.
                    var stale = previews.FirstOrDefault(p => p.Source.IsMonitor == isMonitor)?
                        .Image as System.Windows.Media.Imaging.BitmapSource;
                    previews.RemoveAll(preview => preview.Source.IsMonitor == isMonitor);
                    foreach (var source in sources.Where(s => s.IsMonitor == isMonitor))
                    {
                        previews.Add(new CapturePreview(source, stale));
                    }
                }
                // Packs the current tuning into one long handed to CapturePreviewSession.Start.
                // Height goes in the low 12 bits (up to 4095), then fps shifted by 12 (8 bits),
                // kbps by 20 (15 bits, up to 32767), the adaptive flag by 35, the low two bits of
                // the preference by 36, and the fixed 21-bit quality word by 38.
                var quality = 1 | (5000 << 4) | (1 << 20);
                var card = height | ((long)fps << 12) | ((long)kbps << 20)
                    | ((adaptive ? 1L : 0L) << 35) | ((long)((int)preference & 3) << 36)
                    | ((long)quality << 38);
                var request = CapturePreviewSession.Start(service, owner, previews, card);
                await CapturePreviewSession.RunAsync(request, (_, _) =>
                {
                    // The same guard as FilterCards: updates that arrive after the modal,
                    // connection or account changed do not re-render.
                    if (!ReferenceEquals(dialogHost, _modalHost) || !ReferenceEquals(service, _server)
                        || owner != _ownId)
                    {
                        return;
                    }
                    RenderPicker();
                });
            }
        }
    }
}
