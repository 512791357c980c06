/*
 * Shows a video attachment as a poster image with a play button, and on demand caches the file
 * through the workspace window and plays it in a lazily created MediaElement with a bottom control
 * bar. Attachment changes, hiding, unloading and loss of access all lead to Reset. Reset cancels
 * poster and play work, tears down the player and releases any owned private file. Every await and
 * media event first checks that its cancellation source or player is still the current one, so
 * stale results are dropped. A static weak reference tracks the playing instance so that starting
 * one preview pauses the other. Expand hands playback to a second, expanded instance, whose close
 * callback returns the position, volume, mute and play state.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Cydario.Core;

namespace Cydario.Desktop;

/// <summary>Small browser-free media player with clickable stage and seek controls.</summary>
public sealed class InlineVideoPreview : UserControl
{
    /// <summary>
    /// Changing the attachment runs Changed, which resets playback, moves the PreviewData
    /// subscription and reloads the poster.
    /// </summary>
    public static readonly DependencyProperty AttachmentProperty =
        DependencyProperty.Register(nameof(Attachment), typeof(AttachmentItem), typeof(InlineVideoPreview),
            new PropertyMetadata(null, Changed));

    /// <summary>
    /// Raised only by PosterFailed, after a thumbnail load gives up.
    /// </summary>
    public event EventHandler? PlaybackFailed;
    public AttachmentItem? Attachment { get => (AttachmentItem?)GetValue(AttachmentProperty); set => SetValue(AttachmentProperty, value); }
    private readonly Grid _stage;
    private readonly Image _poster;
    /// <summary>
    /// Holds the live player or null; code that must not create a player (the volume handler,
    /// Reset, StartLocal) reads this field instead of _player.
    /// </summary>
    private MediaElement? _media;
    // The MediaElement is created lazily on first use.
    private MediaElement _player => _media ??= CreatePlayer();
    private readonly Button _play, _toggle, _mute, _expand, _retryPoster;
    private readonly TextBlock _status, _clock;
    private readonly Slider _seek, _volume;
    private readonly Grid _controls;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Cancellation source of the poster load in flight; BeginPoster requires it to be null before
    /// it starts another load.
    /// </summary>
    private CancellationTokenSource? _posterWork;
    /// <summary>
    /// Source for the current PlayAsync; Reset cancels and clears it, so a late finish sees that it
    /// is no longer current.
    /// </summary>
    private CancellationTokenSource? _playWork;
    /// <summary>
    /// _updating suppresses the seek slider's handler while code writes the slider;
    /// _keyboardControls keeps the bar shown while focus is inside after a key press.
    /// </summary>
    private bool _playing, _opened, _updating, _expanded, _keyboardControls, _posterFailed;
    /// <summary>
    /// _playOnOpen decides whether MediaOpened starts playback; _ownsPrivatePreview means _path
    /// must go to ReleasePrivatePreview when it is replaced or reset.
    /// </summary>
    private bool _preparing, _playOnOpen, _playbackFailed, _ownsPrivatePreview;
    /// <summary>
    /// Last known position, carried across reopen, retry and fullscreen hand-off.
    /// </summary>
    private TimeSpan _playbackPosition;
    /// <summary>
    /// Environment.TickCount64 deadline before which player position samples are ignored; SeekTo
    /// sets it 750 ms ahead.
    /// </summary>
    private long _samplePositionAfter;
    private string? _path;
    /// <summary>
    /// Value returned by OpenMediaSurface while an expanded copy is open; while it is non-null,
    /// Expand does nothing.
    /// </summary>
    private Action? _fullscreen;
    /// <summary>
    /// The preview that last started playing; held weakly so this static does not keep a discarded
    /// control alive.
    /// </summary>
    private static WeakReference<InlineVideoPreview>? Active;
    private MainWindow? _workspace;
    /// <summary>
    /// Sticky once set, and cleared only by an attachment change; it blocks posters, play and
    /// fullscreen.
    /// </summary>
    private bool _sourceUnavailable;
    /// <summary>
    /// Time after which the timer may hide the controls during playback.
    /// </summary>
    private DateTime _controlsUntil;

    /// <summary>
    /// Passing false still resets but does not clear an earlier unavailable flag.
    /// </summary>
    internal void RetireSource(bool unavailable)
    {
        _sourceUnavailable |= unavailable;
        Reset();
    }

    /// <summary>
    /// Stage children are the poster, play button, status text, retry button and control bar; the
    /// player is later inserted at index 1, above the poster and below the overlays.
    /// </summary>
    public InlineVideoPreview()
    {
        _stage = new Grid { Background = Brushes.Black, ClipToBounds = true };
        _poster = new Image { Stretch = Stretch.Uniform };
        _status = new TextBlock { Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom };
        _clock = new TextBlock { Foreground = Brushes.White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 8, 0), Text = "0:00 / 0:00" };
        _seek = new Slider { Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center };
        _volume = new Slider { Minimum = 0, Maximum = 1, Value = .7, Width = 64,
            VerticalAlignment = VerticalAlignment.Center };
        _controls = new Grid { Background = new SolidColorBrush(Color.FromRgb(27, 29, 35)), Height = 38,
            Visibility = Visibility.Collapsed };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // By default playback starts as soon as the media opens; a reopen after failure or
        // fullscreen may override this.
        _playOnOpen = true;
        MaxWidth = 500; HorizontalAlignment = HorizontalAlignment.Stretch; Content = _stage;
        _stage.Children.Add(_poster);
        _play = IconButton("play", "播放视频");
        _play.Width = _play.Height = 52; _play.HorizontalAlignment = HorizontalAlignment.Center;
        _play.VerticalAlignment = VerticalAlignment.Center;
        _play.Background = new SolidColorBrush(Color.FromArgb(0xDC, 30, 32, 40));
        _play.Click += async (_, _) => await PlayAsync();
        _stage.Children.Add(_play);
        _stage.Children.Add(_status);
        _retryPoster = new Button { Content = Localization.T("重试缩略图"),
            ToolTip = Localization.T("缩略图加载失败，可重试或直接播放。"), Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromArgb(0xDC, 30, 32, 40)),
            Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed };
        // Retry is ignored while playback is open or preparing; renew asks the workspace to
        // refresh the reference before loading.
        _retryPoster.Click += (_, _) => { if (_posterFailed && !_opened && !_preparing && IsVisible && IsLoaded) BeginPoster(renew: true); };
        _stage.Children.Add(_retryPoster);
        _toggle = IconButton("play", "播放 / 暂停");
        // Before the media opens, the bar's toggle acts like the big play button.
        _toggle.Click += async (_, _) => { if (_opened) SetPlaying(!_playing); else await PlayAsync(); };
        _mute = IconButton("speaker", "静音 / 恢复声音");
        // Toggles mute on the player, creating one if none exists yet, and mirrors the state in
        // the icon.
        _mute.Click += (_, _) => { _player.IsMuted = !_player.IsMuted; ((VoiceIcon)_mute.Content!).IsOff = _player.IsMuted; };
        _expand = IconButton("maximize", "全屏");
        _expand.Click += (_, _) => Expand();
        // Columns hold the toggle, the clock, a star column so the seek slider takes the spare
        // width, then mute, volume and fullscreen, in the same order as the parts below.
        foreach (var width in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
            _controls.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        UIElement[] parts = { _toggle, _clock, _seek, _mute, _volume, _expand };
        for (int i = 0; i < parts.Length; i++) { Grid.SetColumn(parts[i], i); _controls.Children.Add(parts[i]); }
        _controls.VerticalAlignment = VerticalAlignment.Bottom;
        _controls.Background = new SolidColorBrush(Color.FromArgb(0xDC, 20, 22, 28));
        _stage.Children.Add(_controls);
        MouseEnter += (_, _) => ShowControls();
        MouseMove += (_, _) => ShowControls();
        GotKeyboardFocus += (_, _) => ShowControls();
        // A key press keeps the bar up while focus stays inside; any mouse press returns to hiding
        // the bar when the mouse leaves.
        PreviewKeyDown += (_, _) => { _keyboardControls = true; ShowControls(); };
        PreviewMouseDown += (_, _) => _keyboardControls = false;
        // The controls stay up while paused; while playing they hide on leave, unless keyboard
        // focus is still inside after a key press.
        MouseLeave += (_, _) => { if (_playing && (!_keyboardControls || !IsKeyboardFocusWithin)) _controls.Visibility = Visibility.Collapsed; };
        AutomationProperties.SetName(_seek, Localization.T("播放进度"));
        AutomationProperties.SetName(_volume, Localization.T("音量"));
        // Only user moves seek: programmatic writes set _updating first, and before open there is
        // no duration to seek in.
        _seek.ValueChanged += (_, _) => { if (!_updating && _opened) { SeekTo(TimeSpan.FromSeconds(_seek.Value)); UpdateProgress(); } };
        // Reads _media rather than _player, so moving the slider before playback does not create a
        // player.
        _volume.ValueChanged += (_, _) => { if (_media != null) _media.Volume = _volume.Value; };
        // Every 250 ms, refreshes the clock and slider, then hides the bar while playing once 2.5
        // s pass with no activity, no mouse capture such as a slider drag, and no kept keyboard
        // focus.
        _timer.Tick += (_, _) => { UpdateProgress(); if (_playing && (!_keyboardControls || !IsKeyboardFocusWithin) && !IsMouseCaptureWithin && DateTime.UtcNow > _controlsUntil) _controls.Visibility = Visibility.Collapsed; };
        SizeChanged += (_, _) => Fit();
        // Registers with the owning workspace, then tries to load the poster.
        Loaded += (_, _) => { _workspace = MainWindow.FindWorkspaceOwner(this); _workspace?.TrackInlineAttachment(this, loaded: true); BeginPoster(); };
        // Unloading releases everything through Reset, including an owned private file.
        Unloaded += (_, _) => { _workspace?.TrackInlineAttachment(this, loaded: false); _workspace = null; Reset(); };
        IsVisibleChanged += (_, _) =>
        {
            // Hiding fully resets, so a preview scrolled out of view stops, and showing it again
            // only reloads the poster.
            if (!IsVisible) Reset();
            else if (IsLoaded) BeginPoster();
        };
    }

    /// <summary>
    /// Manual LoadedBehavior means nothing plays until Play is called; StartLocal and Reset detach
    /// old players that can still raise events, so each handler first checks that its player is
    /// still _media.
    /// </summary>
    private MediaElement CreatePlayer()
    {
        var player = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close,
            Stretch = Stretch.Uniform, Volume = _volume.Value, Visibility = Visibility.Collapsed };
        _stage.Children.Insert(1, player);
        player.MediaOpened += (_, _) =>
        {
            if (_media != player) return;
            // Access may have been lost while the file opened; Reset then drops the player before
            // playback starts.
            if (_sourceUnavailable || (Attachment is { } attachment &&
                _workspace?.CanViewAttachmentSource(attachment, attachment.SourceChannelId) == false))
            {
                Reset();
                return;
            }
            _updating = true;
            // Seek range in seconds, with a floor of 1, so a 0.4 s clip or an unknown duration
            // still gives a slider range of 0 to 1.
            _seek.Maximum = player.NaturalDuration.HasTimeSpan ? Math.Max(1, player.NaturalDuration.TimeSpan.TotalSeconds) : 1;
            _updating = false;
            _opened = true;
            // Restores the position saved before a reopen or hand-off, then applies the saved play
            // state.
            TimeSpan initialPosition = _playbackPosition;
            SeekTo(initialPosition);
            SetPlaying(_playOnOpen);
            // Media Foundation may ignore Position until the new seek source is
            // ready. Retry one Dispatcher turn later for the reopened surface.
            if (_expanded && initialPosition > TimeSpan.Zero)
            {
                // The retry is skipped if another seek has changed the sample deadline in the
                // meantime, so a newer user seek wins.
                long seekSample = _samplePositionAfter;
                Dispatcher.InvokeAsync(() =>
                {
                    if (_media == player && _opened && _samplePositionAfter == seekSample)
                        SeekTo(initialPosition);
                }, DispatcherPriority.Background);
            }
            // The video now covers the poster, and the play button is enabled again after
            // StartLocal disabled it.
            UpdateProgress(); _poster.Visibility = Visibility.Collapsed; _status.Text = "";
            _play.IsEnabled = true; _controls.Visibility = Visibility.Visible; Fit();
        };
        player.MediaEnded += (_, _) =>
        {
            if (_media != player) return;
            SetPlaying(false); SeekTo(TimeSpan.Zero); UpdateProgress();
        };
        player.MediaFailed += (_, _) =>
        {
            if (_media != player) return;
            // Keeps whether it was playing, so a retry reopens in the same state; a failure before
            // open keeps the earlier _playOnOpen.
            if (_opened) _playOnOpen = _playing;
            // The failed player stays in _media; PlayAsync takes _playbackFailed as leave to fetch
            // a fresh copy.
            _playbackFailed = true;
            _opened = false;
            SetPlaying(false);
            _controls.Visibility = Visibility.Collapsed;
            _poster.Visibility = Visibility.Visible;
            player.Visibility = Visibility.Collapsed;
            _status.Text = Localization.T("无法播放此格式，请下载后打开。");
            _play.IsEnabled = true;
        };
        // Clicking the video toggles play only once it is open; Handled stops the click reaching
        // parents.
        player.MouseLeftButtonUp += (_, e) => { if (_opened) { SetPlaying(!_playing); e.Handled = true; } };
        return player;
    }

    /// <summary>
    /// The tooltip and the automation name both use the localized label; kind selects the VoiceIcon
    /// glyph, which SetPlaying later swaps.
    /// </summary>
    private static Button IconButton(string kind, string label)
    {
        var icon = new VoiceIcon { Kind = kind, Width = 18, Height = 18, Foreground = Brushes.White };
        var button = new Button { Content = icon, Padding = new Thickness(7), MinWidth = 32, MinHeight = 32,
            Foreground = Brushes.White, Background = Brushes.Transparent,
            ToolTip = Localization.T(label) };
        AutomationProperties.SetName(button, Localization.T(label));
        return button;
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var preview = (InlineVideoPreview)d;
        if (e.OldValue is AttachmentItem oldAttachment)
            PropertyChangedEventManager.RemoveHandler(oldAttachment, preview.AttachmentDataChanged, nameof(AttachmentItem.PreviewData));
        // Attachment already returns the new value here; clearing the flag before Reset lets Reset
        // restore the new attachment's cached poster.
        preview._sourceUnavailable = false;
        preview.Reset();
        if (e.NewValue is AttachmentItem newAttachment)
            PropertyChangedEventManager.AddHandler(newAttachment, preview.AttachmentDataChanged, nameof(AttachmentItem.PreviewData));
        preview._poster.Source = preview.Attachment is { } attachment ? VideoPoster.Cached(attachment) : null;
        // Unloaded previews wait for the Loaded handler to start the poster.
        if (preview.IsLoaded) preview.BeginPoster();
    }

    private void AttachmentDataChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A PreviewData change retries only a failed poster, and only with no load running,
        // nothing open or preparing, and the control shown.
        if (!ReferenceEquals(sender, Attachment) || !_posterFailed || _posterWork is not null || _opened ||
            _preparing || !IsLoaded || !IsVisible) return;
        _posterFailed = false;
        BeginPoster();
    }

    private void PosterFailed(CancellationTokenSource work)
    {
        // Ignores reports from a superseded or cancelled load; the retry button and hint appear
        // only when no playback is open or being prepared.
        if (!ReferenceEquals(_posterWork, work) || work.IsCancellationRequested || !IsVisible) return;
        _posterFailed = true;
        if (!_opened && !_preparing) _retryPoster.Visibility = Visibility.Visible;
        if (!_opened && !_preparing) _status.Text = Localization.T("点击播放视频");
        PlaybackFailed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// As an async void method, it catches all failures itself, and every continuation rechecks
    /// through the local Active function before touching state.
    /// </summary>
    private async void BeginPoster(bool renew = false)
    {
        // A side-preview thumbnail must never compete with the playback that
        // opened the surface.
        if (_sourceUnavailable || _expanded || !IsVisible || _opened || _preparing ||
            Attachment is not { IsVideo: true } attachment || _posterWork is not null) return;
        // The owner is captured once, so later checks use the same workspace even if Unloaded
        // clears _workspace.
        var requestOwner = _workspace;
        // Visibility and lifetime can change while the previous load is being
        // cancelled; re-check the exact attachment before creating the fresh
        // cancellation source used by every await boundary below.
        if (requestOwner is not null &&
            !requestOwner.CanViewAttachmentSource(attachment, attachment.SourceChannelId)) return;
        _retryPoster.Visibility = Visibility.Collapsed;
        // Each call gets a fresh source; Active compares against it, so a load that CancelPoster
        // or a newer call replaced stops at its next check.
        var work = _posterWork = new CancellationTokenSource();
        // Inside this method, this local function hides the static Active field.
        bool Active(AttachmentItem current) => ReferenceEquals(_posterWork, work) && !work.IsCancellationRequested &&
            !_sourceUnavailable && IsLoaded && IsVisible && !_opened && !_preparing &&
            ReferenceEquals(current, Attachment) &&
            (requestOwner is null || requestOwner.CanViewAttachmentSource(current, current.SourceChannelId));
        // Snapshot of PreviewData; if it changes during the load, the result is discarded and the
        // finally block may start again.
        JsonNode? source = attachment.PreviewData;
        try
        {
            // Only references carrying an access token can be renewed.
            if (renew && requestOwner is not null && Json.Str(attachment.Data["_accessToken"], "").Length > 0)
            {
                _status.Text = Localization.T("正在加载预览…");
                // The workspace gets a callback to ask whether this load is still wanted while it
                // renews.
                bool renewed = await requestOwner.RenewAttachmentAsync(attachment, () => Active(attachment), work.Token);
                if (!Active(attachment)) return;
                if (!renewed)
                {
                    PosterFailed(work);
                    return;
                }
                // Renewal may replace PreviewData, so the snapshot is taken again.
                source = attachment.PreviewData;
            }
            if (!Active(attachment)) return;
            // Use a cached poster when available; otherwise wait briefly before loading.
            if (VideoPoster.Cached(attachment) is { } cachedPoster)
            {
                _poster.Source = cachedPoster;
                _posterFailed = false;
                _status.Text = "";
                Fit();
                return;
            }
            // A Reset or hide during this cancellable wait ends the load through
            // OperationCanceledException.
            await Task.Delay(100, work.Token);
            source = attachment.PreviewData;
            var poster = await VideoPoster.LoadAsync(attachment, work.Token);
            // Drops the result if the load went stale or PreviewData moved on while loading.
            if (!Active(attachment) || !ReferenceEquals(source, attachment.PreviewData)) return;
            _poster.Source = poster;
            Fit();
            // The source is assigned even when null, which clears a stale image before failure is
            // reported.
            if (poster is null) { PosterFailed(work); return; }
            _posterFailed = false;
            _status.Text = "";
        }
        catch (OperationCanceledException) when (work.IsCancellationRequested) { }
        catch
        {
            // Poster retrieval is an enhancement; it must never prevent opening or complete playback.
            if (Active(attachment) && ReferenceEquals(source, attachment.PreviewData)) PosterFailed(work);
        }
        finally
        {
            // Example: PreviewData was replaced mid-load, so the result was discarded and no
            // poster shows; one more load then starts against the new data after the slot is
            // cleared.
            bool retry = Active(attachment) && _poster.Source is null && !ReferenceEquals(source, attachment.PreviewData);
            // Clears the slot only if no newer load has taken it.
            if (ReferenceEquals(_posterWork, work)) _posterWork = null;
            work.Dispose();
            if (retry) BeginPoster();
        }
    }
    /// <summary>
    /// The slot is cleared before cancelling so a new load can start at once; the old load stops at
    /// its next Active check, and its finally leaves the newer slot alone.
    /// </summary>
    private void CancelPoster()
    {
        var work = _posterWork;
        _posterWork = null;
        if (work is not null) work.Cancel();
    }

    // Once a file is decoded, its real frame shape matters more than the server's
    // thumbnail metadata; otherwise tall/wide frames retain the placeholder's crop.
    private double? DecodedAspectRatio
    {
        get
        {
            // Width over height of the decoded video; for example, 1080 by 1920 portrait gives
            // 0.5625.
            if (_opened && _player.NaturalVideoWidth > 0 && _player.NaturalVideoHeight > 0)
                return _player.NaturalVideoWidth / (double)_player.NaturalVideoHeight;
            // Before open, falls back to the poster image's size; null when neither is known.
            return _poster.Source is { Width: > 0, Height: > 0 } poster
                ? poster.Width / poster.Height : null;
        }
    }

    /// <summary>
    /// Falls back to stored attachment metadata, then to 16:9.
    /// </summary>
    internal double AspectRatio => DecodedAspectRatio
        ?? MediaStore.AttachmentAspect(Attachment?.Data) ?? 16d / 9d;
    private double _lastAspect;
    /// <summary>
    /// Records the decoded shape, re-measures this control and the nearest MediaAttachmentCard when
    /// the aspect changes, and hides the controls that do not fit.
    /// </summary>
    private void Fit()
    {
        // Only inline previews record sizes; expanded copies leave the stored shape alone.
        if (!_expanded && DecodedAspectRatio is { } decoded)
            MediaStore.RememberAttachmentSize(Attachment?.Data, decoded, 1d);
        double aspect = DecodedAspectRatio ?? MediaStore.AttachmentAspect(Attachment?.Data) ?? 16d / 9d;
        // Changes under 0.001 are ignored to avoid layout churn; the first run, with _lastAspect
        // at 0, always counts as a change.
        if (Math.Abs(_lastAspect - aspect) > .001)
        {
            // The first aspect is not a jump, so only later changes ask the workspace to hold the
            // reading position.
            if (!_expanded && _lastAspect > 0)
                MainWindow.FindWorkspaceOwner(this)?.PreserveMediaReadingPosition(this);
            _lastAspect = aspect;
            InvalidateMeasure();
            // Stops at the nearest MediaAttachmentCard, whose size follows this preview's aspect.
            for (DependencyObject? parent = VisualTreeHelper.GetParent(this);
                 parent is not null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is not MediaAttachmentCard attachment) continue;
                attachment.InvalidateMeasure();
                break;
            }
        }
        // Example: at 300 px wide, the clock and mute show but volume hides; below 150 px only the
        // toggle, seek and fullscreen remain.
        _volume.Visibility = ActualWidth >= 390 ? Visibility.Visible : Visibility.Collapsed;
        _clock.Visibility = ActualWidth >= 250 ? Visibility.Visible : Visibility.Collapsed;
        _mute.Visibility = ActualWidth >= 150 ? Visibility.Visible : Visibility.Collapsed;
    }
    protected override Size MeasureOverride(Size available)
    {
        // Unbounded width falls back to 500; for example, 800 available with MaxWidth 500 gives
        // 500, and 16:9 then gives a height of 281.25.
        double width = double.IsFinite(available.Width) ? Math.Min(MaxWidth, available.Width) : 500;
        // Expanded copies fill the available height; inline ones take height from width and
        // aspect.
        double height = _expanded && double.IsFinite(available.Height) ? available.Height : width / AspectRatio;
        _stage.Measure(new Size(width, height));
        return new Size(width, height);
    }

    /// <summary>
    /// Toggles an open player, reopens an expanded copy's local file after a failure, or caches the
    /// attachment and opens it.
    /// </summary>
    internal async Task PlayAsync()
    {
        if (_sourceUnavailable) return;
        if (Attachment is { } current && MainWindow.FindWorkspaceOwner(this)?.CanViewAttachmentSource(current, current.SourceChannelId) == false)
            return;
        if (_opened) { SetPlaying(!_playing); return; }
        if (_expanded && _playbackFailed && Attachment is null && _path is { } localPath)
        { StartLocal(localPath, _playbackPosition, _playOnOpen); return; }
        // A player that exists and has not failed is still opening, so a second press does
        // nothing.
        if (_preparing || (_media is not null && !_playbackFailed) || Attachment is not { } attachment || MainWindow.FindWorkspaceOwner(this) is not { } owner) return;
        // Stops any poster load so it does not compete with the download.
        CancelPoster();
        var work = _playWork = new CancellationTokenSource();
        _preparing = true; _play.IsEnabled = false; _status.Text = Localization.T("正在准备播放…");
        _retryPoster.Visibility = Visibility.Collapsed;
        try
        {
            // After a failure, asks for a fresh copy rather than the cached one; such copies are
            // always marked as owned.
            bool fresh = _playbackFailed;
            string path = await owner.CacheAttachmentAsync(attachment, work.Token, fresh);
            // If a reset, a hide or lost access happened during caching, the file is released at
            // once instead of being played.
            if (!ReferenceEquals(_playWork, work) || !IsVisible ||
                !owner.CanViewAttachmentSource(attachment, attachment.SourceChannelId))
            { MainWindow.ReleasePrivatePreview(path); return; }
            string? previous = _path;
            // Computed before ownership is overwritten: the old file is released only if it was
            // owned and differs from the new path.
            bool releasePrevious = _ownsPrivatePreview && previous != path;
            _ownsPrivatePreview = fresh || Json.Bool(attachment.Data["_privateAttachment"], false);
            // After a failure, the reopen honours the saved play state; otherwise playback starts
            // on open.
            StartLocal(path, _playbackPosition, play: !_playbackFailed || _playOnOpen);
            // Released only after StartLocal has detached the old player from that file.
            if (releasePrevious) MainWindow.ReleasePrivatePreview(previous);
        }
        catch (OperationCanceledException) when (work.IsCancellationRequested || !ReferenceEquals(_playWork, work)) { }
        catch
        {
            // Only the current attempt reports failure; a superseded attempt leaves the UI alone.
            if (ReferenceEquals(_playWork, work))
            {
                _playbackFailed = true;
                _status.Text = Localization.T("视频加载失败，点击重试或下载文件。");
                if (_posterFailed) _retryPoster.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            if (ReferenceEquals(_playWork, work))
            {
                _playWork = null; _preparing = false;
                // Play stays disabled while a player is opening; MediaOpened or MediaFailed
                // enables it again.
                _play.IsEnabled = _media is null || _opened || _playbackFailed;
            }
            work.Dispose();
        }
    }

    /// <summary>
    /// Position and play state are only stored here; MediaOpened applies them once the file opens.
    /// </summary>
    internal void StartLocal(string path, TimeSpan position = default, bool play = true)
    {
        // Mute carries over to the replacement player.
        var mute = _media?.IsMuted ?? false;
        if (_media is { } oldPlayer)
        {
            // Detach before asynchronous cleanup: otherwise the closing player's
            // implicit empty Start can still raise a failure after retry has
            // swapped `_path`, marking the newly opened file unplayable.
            _media = null;
            oldPlayer.Close();
            _stage.Children.Remove(oldPlayer);
        }
        _path = path; _opened = false; _timer.Stop(); _playbackFailed = false;
        _playOnOpen = play;
        _playbackPosition = position;
        // Reading _player here creates the replacement, inserted at stage index 1.
        _player.IsMuted = mute;
        _player.Source = new Uri(path); _player.Visibility = Visibility.Visible;
        // Starts opening the source in a paused state; MediaOpened then decides whether to play.
        _player.Pause();
        _play.IsEnabled = false;
    }

    /// <summary>
    /// Starting play rechecks access and resets if it is lost, and pauses whichever other preview
    /// Active points to, so only one plays.
    /// </summary>
    private void SetPlaying(bool play)
    {
        if (play && _sourceUnavailable)
        {
            Reset();
            return;
        }
        if (play && Attachment is { } attachment && MainWindow.FindWorkspaceOwner(this)?.CanViewAttachmentSource(attachment, attachment.SourceChannelId) == false)
        {
            Reset();
            return;
        }
        // TryGetTarget fails once the other control has been collected, and then there is nothing
        // to pause.
        if (play && Active?.TryGetTarget(out var other) == true && other != this) other.SetPlaying(false);
        _playing = play;
        // The timer runs only while playing, so progress updates and auto-hide tick only then.
        if (play) { Active = new(this); _player.Play(); _timer.Start(); }
        else { _player.Pause(); _timer.Stop(); }
        ((VoiceIcon)_toggle.Content!).Kind = play ? "pause" : "play";
        _play.Visibility = play ? Visibility.Collapsed : Visibility.Visible;
        ShowControls();
    }
    private void ShowControls()
    {
        // Each activity pushes the hide time 2.5 s ahead; the bar becomes visible only once the
        // media is open.
        _controlsUntil = DateTime.UtcNow.AddSeconds(2.5);
        if (_opened) _controls.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reads the player position into _playbackPosition, then writes the slider and clock under
    /// _updating so the write does not seek.
    /// </summary>
    private void UpdateProgress()
    {
        if (!_opened) return;
        // The first samples after a seek can still echo the previous position;
        // adopting them would undo the requested seek.
        if (Environment.TickCount64 >= _samplePositionAfter)
            _playbackPosition = _player.Position;
        string Time(double s)
        {
            TimeSpan t = TimeSpan.FromSeconds(s);
            // Show hours only for videos of an hour or longer.
            return t.ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
        }
        _updating = true;
        _seek.Value = _playbackPosition.TotalSeconds;
        _updating = false;
        // The total is the slider maximum, so an unknown duration reads as 0:01.
        _clock.Text = Time(_playbackPosition.TotalSeconds) + " / " + Time(_seek.Maximum);
    }
    /// <summary>
    /// Records the target first, so UpdateProgress shows it during the 750 ms window, then moves
    /// the player.
    /// </summary>
    private void SeekTo(TimeSpan position)
    {
        // Targets past the end are clamped to the duration.
        if (_player.NaturalDuration.HasTimeSpan && position > _player.NaturalDuration.TimeSpan)
            position = _player.NaturalDuration.TimeSpan;
        _playbackPosition = position;
        _samplePositionAfter = Environment.TickCount64 + 750;
        _player.Position = position;
    }
    /// <summary>
    /// Pauses this preview and plays the same file at the same position in a new expanded preview
    /// shown by the workspace; the callback passed to OpenMediaSurface brings the state back.
    /// </summary>
    private void Expand()
    {
        if (_fullscreen != null) return;
        if (_sourceUnavailable || !_opened || _path is null || MainWindow.FindWorkspaceOwner(this) is not { } owner) return;
        if (Attachment is { } current && !owner.CanViewAttachmentSource(current, current.SourceChannelId)) return;
        // Progress is read before pausing, so the hand-off position is current.
        UpdateProgress(); string path = _path; TimeSpan position = _playbackPosition; bool wasPlaying = _playing; SetPlaying(false);
        // Setting Attachment runs Changed on the new control, with _expanded already true, so it
        // loads no poster; the expanded copy then plays _path directly instead of downloading.
        var full = new InlineVideoPreview
        {
            MaxWidth = double.PositiveInfinity,
            _expanded = true,
            Attachment = Attachment
        };
        full._expand.Visibility = Visibility.Collapsed;
        // The stored return value is what Reset later invokes.
        _fullscreen = owner.OpenMediaSurface(full, () =>
        {
            // The fullscreen surface owns the live playback position and playing state.
            full.UpdateProgress();
            var returnPosition = full._playbackPosition;
            // If the expanded copy never opened, for example because it failed, its pending play
            // state is returned instead.
            var returnPlaying = full._opened ? full._playing : full._playOnOpen;
            var returnVolume = full._volume.Value;
            var returnMute = full._media?.IsMuted ?? false;
            // Hands back only if this preview is still open, loaded and allowed to view the
            // source.
            bool returnSourceVisible = !_sourceUnavailable && !full._sourceUnavailable && _opened && IsLoaded &&
                (Attachment is not { } current || owner.CanViewAttachmentSource(current, current.SourceChannelId));
            // If the expanded copy fetched its own owned copy, that file moves back here instead
            // of being released.
            string? returnedPath = returnSourceVisible && !full._playbackFailed && full._ownsPrivatePreview
                ? full._path : null;
            // Clearing the flag stops full.Reset from releasing the file this preview will reuse.
            if (returnedPath is not null) full._ownsPrivatePreview = false;
            _fullscreen = null;
            full.Reset();
            // If this preview lost access or closed, only the expanded copy is torn down.
            if (!returnSourceVisible) return;
            if (returnedPath is not null)
            {
                string? previous = _path;
                bool releasePrevious = _ownsPrivatePreview && previous != returnedPath;
                _ownsPrivatePreview = true;
                _volume.Value = returnVolume; _player.IsMuted = returnMute; ((VoiceIcon)_mute.Content!).IsOff = returnMute;
                StartLocal(returnedPath, returnPosition, returnPlaying);
                if (releasePrevious) MainWindow.ReleasePrivatePreview(previous);
                return;
            }
            // Otherwise the inline player still has the same file open and only takes the returned
            // position and state.
            SeekTo(returnPosition);
            _volume.Value = returnVolume; _player.IsMuted = returnMute; ((VoiceIcon)_mute.Content!).IsOff = returnMute;
            UpdateProgress(); SetPlaying(returnPlaying);
        }, Attachment, null, true);
        // Volume and mute are carried to the expanded copy before it opens its own player.
        full._volume.Value = _volume.Value;
        full._player.IsMuted = _player.IsMuted;
        ((VoiceIcon)full._mute.Content!).IsOff = _player.IsMuted;
        // The expanded copy opens the same file without owning it, so its Reset does not release
        // it.
        full.StartLocal(path, position, wasPlaying);
    }

    /// <summary>
    /// Returns the control to the poster state, and shows the cached poster or the unavailable
    /// message.
    /// </summary>
    private void Reset()
    {
        // Clears the static only if it points here, so resetting a paused preview keeps track of
        // another preview's playback.
        if (Active?.TryGetTarget(out var active) == true && ReferenceEquals(active, this)) Active = null;
        _posterFailed = false;
        _preparing = false; _playbackFailed = false; _playOnOpen = true;
        _playbackPosition = TimeSpan.Zero; _samplePositionAfter = 0;
        _retryPoster.Visibility = Visibility.Collapsed;
        CancelPoster();
        // Cancelled play work is left to PlayAsync's catch and finally blocks, which see that it
        // is no longer current.
        var work = _playWork; _playWork = null; work?.Cancel();
        var oldPath = _path;
        _timer.Stop();
        if (_media is { } oldPlayer)
        {
            // Detach first so a later Normal/Fullscreen retry cannot be touched by a
            // cancellation or failure event from the abandoned media.
            _media = null;
            oldPlayer.Close(); oldPlayer.Source = null; _stage.Children.Remove(oldPlayer);
        }
        _opened = false; _playing = false; _path = null;
        // By this point _opened is false, so a return callback that runs now does not restart
        // playback on this preview.
        _fullscreen?.Invoke(); _fullscreen = null;
        // oldPath was saved before _path was cleared.
        if (_ownsPrivatePreview) MainWindow.ReleasePrivatePreview(oldPath);
        _ownsPrivatePreview = false;
        // An unavailable attachment shows no poster at all.
        _poster.Source = _sourceUnavailable || Attachment is not { } missing ? null : VideoPoster.Cached(missing);
        _poster.Visibility = Visibility.Visible;
        // Play stays disabled once access is lost.
        _play.Visibility = Visibility.Visible; _play.IsEnabled = !_sourceUnavailable;
        _controls.Visibility = Visibility.Collapsed;
        _status.Text = _sourceUnavailable ? Localization.T("附件已删除或无权访问。") : "";
    }
}
