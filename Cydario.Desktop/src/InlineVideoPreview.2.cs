/*
 * Shows a video attachment as a poster with a play button; clicking it has the main window cache
 * the file, then swaps in a lazily built MediaElement with a self-hiding control bar. Attachment
 * changes and Loaded or visibility events start poster loading, and Reset tears playback down on
 * unload, hide or attachment change. A shared weak reference lets only one instance play at a
 * time. Expand hands playback to a second instance shown on the window's media surface, and copies
 * its position, volume and mute state back when that surface closes.
 */
namespace Cydario.Desktop;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

public sealed class InlineVideoPreview : UserControl
{
    readonly Grid _stage;
    readonly Image _poster;
    /// <summary>
    /// Created on first access through _player; Reset removes and nulls it so the next access
    /// builds a fresh element.
    /// </summary>
    MediaElement? _media;
    readonly Button _play;
    readonly Button _toggle, _mute, _expand;
    readonly TextBlock _status, _clock;
    readonly Slider _seek, _volume;
    readonly Grid _controls;
    /// <summary>
    /// Refreshes the seek bar and clock every 250 ms and hides idle controls; only SetPlaying and
    /// Reset start or stop it.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Source for the current poster or cache load; continuations compare their captured source
    /// with this field to drop results made stale by Reset.
    /// </summary>
    CancellationTokenSource? _work;
    /// <summary>
    /// _updating keeps UpdateProgress's own slider writes from seeking; _keyboardControls is set by
    /// any key press, cleared by any mouse press, and keeps the bar shown while keyboard focus
    /// stays inside.
    /// </summary>
    bool _playing, _opened, _updating, _expanded, _keyboardControls;
    string? _path;
    /// <summary>
    /// Action returned by the window's media surface while an expanded copy is open; non-null also
    /// blocks a second Expand.
    /// </summary>
    Action? _fullscreen;
    /// <summary>
    /// Instance most recently set playing, held weakly so a removed preview can still be collected.
    /// </summary>
    static WeakReference<InlineVideoPreview>? Active;
    /// <summary>
    /// Aspect ratio at the last remeasure, so Fit invalidates layout only when the ratio moves by
    /// more than 0.001.
    /// </summary>
    double _lastAspect;
    /// <summary>
    /// UTC time before which the timer leaves the controls shown; ShowControls pushes it 2.5 s
    /// ahead.
    /// </summary>
    DateTime _controlsUntil;
    MediaElement _player => _media ??= CreatePlayer();
    public static readonly DependencyProperty AttachmentProperty = DependencyProperty.Register(nameof(Attachment), typeof(AttachmentItem), typeof(InlineVideoPreview), new(null, Changed));
    public AttachmentItem? Attachment { get => (AttachmentItem?)GetValue(AttachmentProperty); set => SetValue(AttachmentProperty, value); }

    public InlineVideoPreview()
    {
        MaxWidth = 500;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Content = _stage = new() { Background = Brushes.Black, ClipToBounds = true };
        _stage.Children.Add(_poster = new() { Stretch = Stretch.Uniform });
        _play = IconButton("play", "播放视频"); _play.Width = _play.Height = 52; _play.HorizontalAlignment = HorizontalAlignment.Center; _play.VerticalAlignment = VerticalAlignment.Center;
        _play.Background = new SolidColorBrush(Color.FromArgb(220,30,32,40)); _play.Click += async(_,_)=>await PlayAsync();
        _stage.Children.Add(_play);
        _stage.Children.Add(_status = new() { Foreground=Brushes.White, FontSize=12, TextWrapping=TextWrapping.Wrap, Margin=new(12), HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Bottom });
        _toggle = IconButton("play", "播放 / 暂停"); _toggle.Click += async (_, _) => { if (_opened) SetPlaying(!_playing); else await PlayAsync(); };
        _mute = IconButton("speaker", "静音 / 恢复声音"); _mute.Click += (_, _) => { _player.IsMuted = !_player.IsMuted; ((VoiceIcon)_mute.Content).IsOff = _player.IsMuted; };
        _expand = IconButton("maximize", "全屏"); _expand.Click += (_, _) => Expand();
        _clock = new() { Foreground = Brushes.White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new(4, 0, 8, 0), Text = "0:00 / 0:00" };
        _seek = new() { Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center };
        _volume = new() { Minimum = 0, Maximum = 1, Value = .7, Width = 64, VerticalAlignment = VerticalAlignment.Center };
        _controls = new() { Background = new SolidColorBrush(Color.FromRgb(27,29,35)), Height = 38, Visibility = Visibility.Collapsed };
        // Columns hold toggle, clock, seek, mute, volume and expand in that order; only the seek
        // column takes the leftover width.
        foreach (var width in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto }) _controls.ColumnDefinitions.Add(new() { Width = width });
        UIElement[] controls = { _toggle, _clock, _seek, _mute, _volume, _expand }; for (var i = 0; i < controls.Length; i++) { Grid.SetColumn(controls[i], i); _controls.Children.Add(controls[i]); }
        _controls.VerticalAlignment = VerticalAlignment.Bottom; _controls.Background = new SolidColorBrush(Color.FromArgb(220, 20, 22, 28)); _stage.Children.Add(_controls);
        MouseEnter += (_, _) => ShowControls(); MouseMove += (_, _) => ShowControls(); GotKeyboardFocus += (_, _) => ShowControls();
        PreviewKeyDown += (_, _) => { _keyboardControls = true; ShowControls(); }; PreviewMouseDown += (_, _) => _keyboardControls = false;
        // Leaving with the mouse hides the bar at once while playing, unless keyboard navigation
        // is active and focus is still inside.
        MouseLeave += (_, _) => { if (_playing && (!_keyboardControls || !IsKeyboardFocusWithin)) _controls.Visibility = Visibility.Collapsed; };
        System.Windows.Automation.AutomationProperties.SetName(_seek, Cydario.Core.Localization.T("播放进度"));
        System.Windows.Automation.AutomationProperties.SetName(_volume, Cydario.Core.Localization.T("音量"));
        // Only user moves after the media opened reach the player; writes made by UpdateProgress
        // are skipped through _updating.
        _seek.ValueChanged += (_,_) => { if (!_updating && _opened) { _player.Position = TimeSpan.FromSeconds(_seek.Value); UpdateProgress(); } };
        // Volume applies only when a player exists, and CreatePlayer copies the slider in on
        // creation. Each tick hides the bar only while playing, outside keyboard navigation, with
        // no mouse capture such as a dragged seek thumb, and once _controlsUntil has passed.
        _volume.ValueChanged += (_,_) => { if (_media != null) _media.Volume = _volume.Value; }; _timer.Tick += (_, _) => { UpdateProgress(); if (_playing && (!_keyboardControls || !IsKeyboardFocusWithin) && !IsMouseCaptureWithin && DateTime.UtcNow > _controlsUntil) _controls.Visibility = Visibility.Collapsed; }; SizeChanged += (_, _) => Fit();
        Loaded += (_, _) => BeginPoster(); Unloaded += (_, _) => Reset();
        // Hiding tears down playback like unloading; showing again reloads the poster only once
        // loaded, since Loaded covers the first time.
        IsVisibleChanged += (_, _) => { if (!IsVisible) Reset(); else if (IsLoaded) BeginPoster(); };
    }

    MediaElement CreatePlayer()
    {
        var player = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop, Stretch = Stretch.Uniform, Volume = _volume.Value, Visibility = Visibility.Collapsed };
        // Index 1 puts the video above the poster but below the play button, status text and
        // control bar, so those stay clickable.
        _stage.Children.Insert(1, player);
        player.MediaOpened += (_,_) => {
            // Seek maximum is the duration in seconds with a floor of 1, or 1 when the duration is
            // unknown; a 0.4 s clip gets a maximum of 1.
            _opened = true; _seek.Maximum = player.NaturalDuration.HasTimeSpan ? Math.Max(1, player.NaturalDuration.TimeSpan.TotalSeconds) : 1;
            _poster.Visibility = Visibility.Collapsed; _status.Text = ""; _controls.Visibility = Visibility.Visible; Fit();
        };
        // Playback end pauses, rewinds and refreshes, so the clock reads 0:00 and the play button
        // returns.
        player.MediaEnded += (_,_) => { SetPlaying(false); player.Position = TimeSpan.Zero; UpdateProgress(); };
        player.MediaFailed += (_,_) => { SetPlaying(false); _status.Text = Cydario.Core.Localization.T("无法播放此格式，请下载后打开。"); _play.Visibility = Visibility.Visible; _play.IsEnabled = true; };
        // Clicks on the video surface toggle playback once opened; Handled keeps the click from
        // reaching parent handlers.
        player.MouseLeftButtonUp += (_,e) => { if (_opened) { SetPlaying(!_playing); e.Handled = true; } };
        return player;
    }

    static Button IconButton(string kind, string label)
    {
        var button = new Button { Content = new VoiceIcon { Kind = kind, Width = 18, Height = 18, Foreground = Brushes.White }, Padding = new(7), MinWidth = 32, MinHeight = 32, Foreground = Brushes.White, Background = Brushes.Transparent, ToolTip = Cydario.Core.Localization.T(label) };
        System.Windows.Automation.AutomationProperties.SetName(button, Cydario.Core.Localization.T(label));
        return button;
    }
    /// <summary>
    /// Resets playback, shows a cached poster at once if there is one, and starts loading only when
    /// already loaded, since Loaded otherwise starts it.
    /// </summary>
    static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) { var self = (InlineVideoPreview)d; self.Reset(); self._poster.Source = self.Attachment is { } a ? VideoPoster.Cached(a) : null; if (self.IsLoaded) self.BeginPoster(); }
    /// <summary>
    /// Does nothing when hidden, not a video, or while _work is set; _work stays set after a
    /// finished load, so later calls do nothing until Reset clears it. The 100 ms delay is
    /// cancellable, and a result or error lands only if this load is still current.
    /// </summary>
    async void BeginPoster() { if (!IsVisible || Attachment is not { IsVideo: true } || _work is not null) return; var work = _work = new(); var attachment = Attachment; try { var image = VideoPoster.Cached(attachment); if (image is not null) { _poster.Source = image; Fit(); return; } await Task.Delay(100, work.Token); image = await VideoPoster.LoadAsync(attachment, work.Token); if (_work == work) { _poster.Source = image; Fit(); } } catch (OperationCanceledException) { } catch { if (_work == work) _status.Text = Cydario.Core.Localization.T("点击播放视频"); } }
    /// <summary>
    /// Uses the opened video's natural size first, then the poster's size, then 16:9; a 1280×720
    /// video gives about 1.778.
    /// </summary>
    internal double AspectRatio => _opened && _player.NaturalVideoHeight > 0 ? _player.NaturalVideoWidth / (double)_player.NaturalVideoHeight : _poster.Source is { Height: > 0 } source ? source.Width / source.Height : 16d / 9d;
    void Fit()
    {
        var aspect = AspectRatio;
        // Also remeasures the nearest MediaAttachmentCard ancestor so it picks up the new height;
        // the walk stops at the first one found.
        if (Math.Abs(_lastAspect - aspect) > .001) { _lastAspect = aspect; InvalidateMeasure(); for (DependencyObject? parent = VisualTreeHelper.GetParent(this); parent != null; parent = VisualTreeHelper.GetParent(parent)) if (parent is MediaAttachmentCard frame) { frame.InvalidateMeasure(); break; } }
        // Items drop out as width shrinks: volume below 390, clock below 250, mute below 150.
        _volume.Visibility = ActualWidth >= 390 ? Visibility.Visible : Visibility.Collapsed;
        _clock.Visibility = ActualWidth >= 250 ? Visibility.Visible : Visibility.Collapsed;
        _mute.Visibility = ActualWidth >= 150 ? Visibility.Visible : Visibility.Collapsed;
    }
    protected override Size MeasureOverride(Size available)
    {
        // Width is the available width capped at MaxWidth, or 500 when unbounded; height follows
        // the aspect ratio unless an expanded copy fills a finite height. Available 400 at 16:9
        // gives 400×225.
        var width = double.IsFinite(available.Width) ? Math.Min(MaxWidth, available.Width) : 500; var height = _expanded && double.IsFinite(available.Height) ? available.Height : width / AspectRatio;
        _stage.Measure(new(width, height)); return new(width, height);
    }
    internal async Task PlayAsync()
    {
        if (_opened) { SetPlaying(!_playing); return; }
        // Needs an attachment and a MainWindow host; otherwise the click does nothing.
        if (Attachment is not { } item || Window.GetWindow(this) is not MainWindow window) return;
        // Reuses a pending poster load's source so one Reset cancels both; the button stays
        // disabled while caching.
        _work ??= new(); var work = _work; _play.IsEnabled = false; _status.Text = Cydario.Core.Localization.T("正在准备播放…");
        // A Reset or hide during the await drops the cached path instead of starting playback.
        try { var path = await window.CacheAttachmentAsync(item, work.Token); if (_work != work || !IsVisible) return; StartLocal(path); }
        catch (OperationCanceledException) { } catch { if (_work == work) { _status.Text = Cydario.Core.Localization.T("视频加载失败，点击重试或下载文件。"); _play.IsEnabled = true; } }
    }
    /// <summary>
    /// Assigning Source begins opening; MediaOpened then hides the poster and shows the controls.
    /// </summary>
    internal void StartLocal(string path) { _path = path; _player.Source = new(path); _player.Visibility = Visibility.Visible; _play.IsEnabled = true; SetPlaying(true); }

    void SetPlaying(bool play)
    {
        // Pauses any other playing instance before this one becomes Active.
        if (play && Active?.TryGetTarget(out var prior) == true && !ReferenceEquals(prior, this)) prior.SetPlaying(false);
        _playing = play; if (play) { Active = new(this); _player.Play(); _timer.Start(); } else { _player.Pause(); _timer.Stop(); }
        ((VoiceIcon)_toggle.Content).Kind = play ? "pause" : "play"; _play.Visibility = play ? Visibility.Collapsed : Visibility.Visible; ShowControls();
    }
    void ShowControls() { _controlsUntil = DateTime.UtcNow.AddSeconds(2.5); if (_opened) _controls.Visibility = Visibility.Visible; }
    void UpdateProgress()
    {
        // Guarding with _updating keeps this slider write from seeking the player.
        if (!_opened) return; _updating = true; _seek.Value = _player.Position.TotalSeconds; _updating = false;
        // Hours appear only from 3600 s: 75 s shows "1:15", 3725 s shows "1:02:05".
        static string Time(double s) { var t = TimeSpan.FromSeconds(s); return t.ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss"); }
        _clock.Text = Time(_player.Position.TotalSeconds) + " / " + Time(_seek.Maximum);
    }
    void Expand()
    {
        // Works only once opened with a local path, when no expanded copy is open.
        if (!_opened || _path is null || _fullscreen is not null || Window.GetWindow(this) is not MainWindow window) return;
        var path = _path; var position = _player.Position; var playing = _playing; SetPlaying(false);
        // The copy has no width cap and, being expanded, fills the height in MeasureOverride; its
        // own expand button is hidden.
        var full = new InlineVideoPreview { MaxWidth = double.PositiveInfinity, _expanded = true }; full._expand.Visibility = Visibility.Collapsed;
        _fullscreen = window.OpenMediaSurface(full, () => {
            // Reads the copy's state before full.Reset discards its player.
            var newPosition = full._player.Position; var wasPlaying = full._playing; var newVolume = full._player.Volume; var newMuted = full._player.IsMuted; _fullscreen = null; full.Reset();
            // Applies the state back only if this instance is still opened and loaded.
            if (!_opened || !IsLoaded) return; _player.Position = newPosition; _volume.Value = newVolume; _player.IsMuted = newMuted; ((VoiceIcon)_mute.Content).IsOff = newMuted; UpdateProgress(); SetPlaying(wasPlaying); }, Attachment);
        full._volume.Value = _volume.Value; full._player.IsMuted = _player.IsMuted; ((VoiceIcon)full._mute.Content).IsOff = _player.IsMuted;
        // Position and play state are applied once the copy's media has opened.
        full._player.MediaOpened += (_, _) => { full._player.Position = position; full.SetPlaying(playing); }; full.StartLocal(path);
    }
    void Reset()
    {
        _work?.Cancel(); _work?.Dispose(); _work = null; _timer.Stop();
        // Closing and detaching the player means the next play builds a new one.
        if (_media is { } player) { player.Close(); player.Source = null; _stage.Children.Remove(player); _media = null; }
        // Calls the surface's action for any open expanded copy, then clears it; the poster
        // returns to its cached image.
        _opened = false; _playing = false; _path = null; _fullscreen?.Invoke(); _fullscreen = null; _poster.Source = Attachment is { } a ? VideoPoster.Cached(a) : null; _poster.Visibility = Visibility.Visible;
        _play.Visibility = Visibility.Visible; _play.IsEnabled = true; _controls.Visibility = Visibility.Collapsed; _status.Text = "";
    }
}
