/*
 * Adds screen-share, paste, preview, upload and shared-audio behaviour to the main window. A
 * status modal polls share statistics once a second, for either the publisher or the viewer, and
 * lets the publisher change the share preference. Clipboard pastes become files under the data
 * directory and are passed to AddAttachments. Previews build a media player that can re-download
 * and rebuild itself once after a failure. Upload state is kept per channel, thread root and path
 * so progress cards and quick resends can reuse it. All of this shares the modal host, the chained
 * _modalClosed cleanup callback and the current _voice session.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SIPSorceryMedia.Abstractions;
namespace Cydario.Desktop;
public partial class MainWindow
{
    /// <summary>
    /// Keyed by channel, thread root and file path, so the same file sent to another channel or
    /// thread gets separate progress and reuse state.
    /// </summary>
    readonly Dictionary<(int Channel, int Root, string Path), AttachmentUploadState>
        _attachmentUploads = new();
    /// <summary>
    /// Each item stores its id in Tag and SelectedValuePath is "Tag", so SelectedValue reads and
    /// writes ids such as "motion" rather than the shown labels.
    /// </summary>
    static ComboBox CreateSharePreferenceBox(string value)
    {
        var box = new ComboBox { MinWidth = 140, SelectedValuePath = "Tag" };
        AutomationProperties.SetName(box, Localization.T("共享偏好"));
        foreach (var (id, label) in new[]
        {
            ("motion", "流畅优先"), ("detail", "细节优先"), ("balanced", "自动")
        })
            box.Items.Add(new ComboBoxItem { Tag = id, Content = Localization.T(label) });
        // SelectedValue selects only an item whose Tag matches exactly, so the incoming value goes
        // through NormalizeSharePreference first.
        box.SelectedValue = NormalizeSharePreference(value);
        return box;
    }
    void AdvancedStatus_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A non-null media means publisher mode; null means the modal shows this client's own
        // standard share.
        var media = _advancedPublisher?.Published == true ? _advancedPublisher : null;
        var voice = _voice;
        // Opens nothing when there is no voice session, when neither a published stream nor a
        // share exists, or when the publisher is already stopping.
        if (voice == null || (media == null && !voice.IsSharing) || media?.Stop.IsCancellationRequested == true)
            return;
        var panel = OpenModal(Localization.T("共享状态"), 390);
        // In basic mode the token is None, so the stop registration below never fires and cleanup
        // depends only on _modalClosed.
        var modal = new ShareStatsModal
        {
            window = this, host = _modalHost!, voice = voice, media = media, panel = panel,
            cancel = media?.Stop.Token ?? CancellationToken.None, senderRates = new StreamRateSampler()
        };
        if (media != null)
        {
            var mode = CreateSharePreferenceBox(media.Preference);
            panel.Children.Add(UiKit.Text(Localization.T("共享偏好"), 13, "#F2F3F5", true));
            mode.Margin = new System.Windows.Thickness(0, 5, 0, 12);
            panel.Children.Add(mode);
            mode.IsEnabled = !media.ChangingPreference;
            mode.SelectionChanged += modal.OnModeChanged;
            modal.mode = mode;
            // Capture rate and uplink loss exist only for the publisher.
            modal.captureFpsValue = modal.AddRow("采集帧率");
        }
        modal.resolutionValue = modal.AddRow("发送分辨率");
        modal.sendFpsValue = modal.AddRow("发送帧率");
        modal.bitrateValue = modal.AddRow("发送码率");
        if (media != null) modal.lossValue = modal.AddRow("上行丢包");
        modal.timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        modal.timer.Tick += modal.OnTick;
        modal.stopped = modal.cancel.Register(modal.OnStopped);
        // Closing the modal stops the ticks and the stop registration, so nothing writes to
        // detached controls.
        _modalClosed = modal.Stop;
        modal.timer.Start();
        // The first values appear without waiting one interval.
        _ = modal.PollAsync();
    }
    static Task ExportAnimatedCropAsync(string input, string output, ImageCrop crop, ImageCropSize size)
        => AnimatedGifCrop.ExportAsync(input, output, crop, size == ImageCropSize.Avatar);
    /// <summary>
    /// Both handlers are added for the preview (tunneling) routed events, so they run before the
    /// text box's own paste handling.
    /// </summary>
    void InitializeAttachmentPaste()
    {
        // 发送较慢时 WPF 的文本命令状态可能稍后才刷新。捕获阶段直接启用
        // Ctrl+V，文本为空时由 WPF 自己忽略，图片粘贴就不会被遗漏。
        Composer.AddHandler(CommandManager.PreviewCanExecuteEvent,
            (CanExecuteRoutedEventHandler)((object _, CanExecuteRoutedEventArgs e) =>
            {
                // Only the paste command is changed, and only while the composer accepts input.
                if (!ReferenceEquals(e.Command, ApplicationCommands.Paste) ||
                    !Composer.IsEnabled || Composer.IsReadOnly) return;
                try
                {
                    // Checks the same image formats that TryPasteEncodedImage reads, plus file
                    // lists and bitmaps.
                    if (System.Windows.Clipboard.ContainsFileDropList() ||
                        System.Windows.Clipboard.ContainsImage() ||
                        new[] { "PNG", "image/png", "GIF", "image/gif", "image/jpeg" }
                            .Any(System.Windows.Clipboard.ContainsData))
                    {
                        e.CanExecute = true; e.Handled = true;
                    }
                }
                catch (System.Runtime.InteropServices.ExternalException) { }
            }));
        Composer.AddHandler(CommandManager.PreviewExecutedEvent,
            (ExecutedRoutedEventHandler)((object _, ExecutedRoutedEventArgs e) =>
            {
                // Marks the command handled only when attachments were added; otherwise WPF goes
                // on with its normal text paste.
                if (ReferenceEquals(e.Command, ApplicationCommands.Paste) &&
                    TryPasteAttachmentsFromClipboard()) e.Handled = true;
            }));
    }
    /// <summary>
    /// Returns true when the paste was consumed; false lets normal text paste happen.
    /// </summary>
    bool TryPasteAttachmentsFromClipboard()
    {
        // A channel id of 0 means no channel is open, so attachments cannot be added.
        if (!Composer.IsEnabled || Composer.IsReadOnly || _channelId == 0) return false;
        try
        {
            var data = System.Windows.Clipboard.GetDataObject();
            return data != null && TryPasteAttachments(data);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Returns true after the notice so a failed read is not followed by a text paste.
            Notice(Localization.T("剪贴板暂时无法读取，请再试一次。")); return true;
        }
    }
    /// <summary>
    /// Tries a file list first, then raw encoded image bytes, then a bitmap re-encoded as PNG, and
    /// uses the first that is present.
    /// </summary>
    bool TryPasteAttachments(System.Windows.IDataObject data)
    {
        if (data.GetDataPresent(System.Windows.DataFormats.FileDrop) &&
            data.GetData(System.Windows.DataFormats.FileDrop) is string[] files)
        {
            AddAttachments(files); return true;
        }
        if (TryPasteEncodedImage(data)) return true;
        // Bitmap data is the last resort; without it the method returns false so text paste
        // proceeds.
        if (data.GetData(System.Windows.DataFormats.Bitmap) is not System.Windows.Media.Imaging.BitmapSource image) return false;
        try
        {
            var directory = Path.Combine(Settings.DataDirectory, "clipboard");
            Directory.CreateDirectory(directory);
            // The GUID in the name keeps repeated pastes from overwriting each other in the shared
            // clipboard folder.
            var path = Path.Combine(directory, $"clipboard-{Guid.NewGuid():N}.png");
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using (var stream = File.Create(path)) encoder.Save(stream);
            AddAttachments([path]);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException)
        { Notice(Localization.T("无法粘贴图片：") + UserError.Format(ex), NoticeKind.Error); }
        // Returns true even after an error, because the error notice already covers this paste and
        // text paste should not follow.
        return true;
    }

    /// <summary>
    /// GIF formats are listed before PNG and JPEG, so when an app offers several, the GIF bytes are
    /// saved; the first format that decodes wins.
    /// </summary>
    bool TryPasteEncodedImage(System.Windows.IDataObject data)
    {
        foreach (var (format, extension) in new[]
        {
            ("image/gif", ".gif"), ("GIF", ".gif"), ("image/png", ".png"),
            ("PNG", ".png"), ("image/jpeg", ".jpg")
        })
        {
            // Passing false for autoConvert reads only data stored natively in that format.
            if (!data.GetDataPresent(format, false)) continue;
            try
            {
                var raw = data.GetData(format, false);
                // Clipboard data may arrive as a byte array or a MemoryStream; anything else
                // counts as null and the format is skipped.
                var bytes = raw as byte[] ?? (raw as MemoryStream)?.ToArray();
                // Empty data and data over 32 MiB (33,554,432 bytes) are skipped rather than
                // written to disk.
                if (bytes == null || bytes.Length == 0 || bytes.Length > 32 * 1024 * 1024) continue;
                using var probe = new MemoryStream(bytes, false);
                // The decoder only checks that the bytes are an image; undecodable data throws
                // here and the loop moves on to the next format.
                var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                    probe, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                    System.Windows.Media.Imaging.BitmapCacheOption.None);
                if (decoder.Frames.Count == 0) continue;
                var directory = Path.Combine(Settings.DataDirectory, "clipboard");
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, $"clipboard-{Guid.NewGuid():N}{extension}");
                File.WriteAllBytes(path, bytes); AddAttachments([path]); return true;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException)
            { AppLog.Write("clipboard-image", ex.Message); }
        }
        return false;
    }
    /// <summary>
    /// Returns a frozen thumbnail for image extensions, or null for other files or on any read or
    /// decode error.
    /// </summary>
    static System.Windows.Media.Imaging.BitmapSource? ReadAttachmentThumbnail(string path)
    {
        if (Array.IndexOf([".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"],
            Path.GetExtension(path).ToLowerInvariant()) < 0) return null;
        try
        {
            using var image = File.OpenRead(path);
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes during EndInit, so the file stream can be closed when the using block
            // ends; the width of 170 keeps the decode small.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 170; bitmap.StreamSource = image; bitmap.EndInit(); bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException) { return null; }
    }
    /// <summary>
    /// Builds the download cache key; items with no positive upload id get the weak-table object as
    /// an extra part, so each such item instance has its own key.
    /// </summary>
    AttachmentDownloadKey DownloadKey(AttachmentItem attachment)
    {
        var uploadId = Json.Int(attachment.Data["id"], 0);
        return new(_server, _ownId, attachment.SourceChannelId,
            attachment.SourceMessageId, uploadId, uploadId <= 0
                ? _downloadFallbackIds.GetValue(attachment, _ => new object()) : null);
    }
    static bool IsVideoPath(string path)
        => Array.IndexOf([".mp4", ".webm", ".mov", ".mkv", ".avi", ".m4v"],
            Path.GetExtension(path).ToLowerInvariant()) >= 0;
    /// <summary>
    /// Videos get the player; every other file is decoded as an image, and any failure shows a text
    /// message instead.
    /// </summary>
    void ShowLocalAttachmentPreview(string path)
    {
        var panel = OpenModal(Path.GetFileName(path), 960);
        try
        {
            if (IsVideoPath(path)) AddPreviewPlayer(panel, path, false);
            else
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path);
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // Decoded at most 1920 pixels wide; OnLoad keeps the file from staying open after
                // loading.
                bitmap.DecodePixelWidth = 1920;
                bitmap.EndInit();
                bitmap.Freeze();
                // Sizes the modal to the image's aspect ratio once the panel is laid out.
                panel.Loaded += (_, _) => FitMediaModal(bitmap.Width / bitmap.Height);
                // The height limit is the window height minus 230, but never below 120.
                panel.Children.Add(new Image { Source = bitmap, Stretch = Stretch.Uniform,
                    MaxHeight = Math.Max(120, ActualHeight - 230) });
            }
        }
        catch { panel.Children.Add(UiKit.Text(Localization.T("此文件不支持内置预览，下载后即可打开。"), 14)); }
    }
    /// <summary>
    /// Builds one player surface inside panel; reload, when given, fetches a fresh copy of the file
    /// for retries. ready means metadata has been applied, wantsPlayback records a play request
    /// made before that, and updatingSeek keeps timer updates from seeking.
    /// </summary>
    void AddPreviewPlayer(Panel panel, string path, bool audio, Func<Task<string>>? reload = null)
    {
        // Retry and recovery callbacks check this captured surface and do nothing once the preview
        // has been replaced or closed.
        var captured = CaptureSurfaceContext();
        bool ready = false, wantsPlayback = true, updatingSeek = false;
        TimeSpan position = TimeSpan.Zero;
        long sampleAfter = 0;
        System.Windows.Media.MediaPlayer? player = null;
        var host = new Grid();
        panel.Children.Add(host);
        var error = UiKit.Text("", 13); error.Visibility = Visibility.Collapsed; panel.Children.Add(error);
        var controls = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(controls);
        // Before metadata is ready, pressing play only records the request; ApplyLoadedMetadata
        // starts playback later.
        var play = UiKit.Button(controls, Localization.T("播放"), async () =>
        {
            if (ready && player != null) await Dispatcher.InvokeAsync(() => player.Play());
            else wantsPlayback = true;
        });
        var pause = UiKit.Button(controls, Localization.T("暂停"), async () => { if (player != null) await Dispatcher.InvokeAsync(() => { player.Pause(); wantsPlayback = false; }); });
        play.IsEnabled = pause.IsEnabled = false;
        // The button lambda reads retryAction when clicked, so the real handler assigned further
        // down takes effect.
        Func<Task> retryAction = () => Task.CompletedTask;
        var retry = UiKit.Button(controls, Localization.T("重试"), () => retryAction());
        retry.Visibility = Visibility.Collapsed;
        var seek = new Slider { Minimum = 0, Maximum = 1, Margin = new Thickness(0, 12, 0, 8), IsEnabled = false };
        AutomationProperties.SetName(seek, Localization.T("播放进度"));
        // The slider holds a fraction of the duration; 0.25 of a 2-minute clip seeks to 30
        // seconds.
        seek.ValueChanged += async (_, e) =>
        {
            if (!double.IsFinite(e.NewValue) || !ready || player == null || updatingSeek) return;
            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (player.NaturalDuration.HasTimeSpan) player.Position = TimeSpan.FromTicks((long)(player.NaturalDuration.TimeSpan.Ticks * e.NewValue));
                });
            }
            catch { }
        };
        panel.Children.Add(seek);
        var volumeBar = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        panel.Children.Add(volumeBar);
        bool muted = false;
        var localMute = UiKit.Button(volumeBar, Localization.T("静音"),
            async () => { if (player != null) await Dispatcher.InvokeAsync(() => player.IsMuted = !player.IsMuted); });
        // The label flag is toggled apart from player.IsMuted; both flip on every click, so they
        // stay in step only while a player exists.
        localMute.Click += (_, _) => localMute.Content = (muted = !muted) ? Localization.T("取消静音") : Localization.T("静音");
        var volume = new Slider { Minimum = 0, Maximum = 1, Value = .5, Width = 150,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0) };
        AutomationProperties.SetName(volume, Localization.T("音量"));
        volumeBar.Children.Add(volume);
        volume.ValueChanged += async (_, e) => { if (player != null) await Dispatcher.InvokeAsync(() => player.Volume = e.NewValue); };
        var speed = new ComboBox { ItemsSource = new[] { .5, 0.75, 1.0, 1.25, 1.5, 2.0 }, SelectedItem = 1.0,
            MinWidth = 84, ToolTip = Localization.T("播放速度") };
        AutomationProperties.SetName(speed, Localization.T("播放速度"));
        volumeBar.Children.Add(speed);
        // Changing the speed also resumes playback and records that playback is wanted.
        speed.SelectionChanged += async (_, _) =>
        {
            if (speed.SelectedItem is not double rate || player == null) return;
            try { await Dispatcher.InvokeAsync(() => { player.SpeedRatio = rate; wantsPlayback = true; player.Play(); }); }
            catch (InvalidOperationException) { }
            catch (Exception ex) { Notice(Localization.T("无法更改播放速度：") + UserError.Format(ex), NoticeKind.Error); }
        };
        // Manual retry runs only while the player is not ready and the surface is current; the
        // rebuilt player gets no reload, so it cannot retry again.
        retryAction = async () =>
        {
            if (ready || reload == null || !captured.IsCurrent()) return;
            error.Text = Localization.T("正在重新安全下载…"); retry.Visibility = Visibility.Collapsed;
            play.IsEnabled = pause.IsEnabled = false;
            try
            {
                var downloaded = await reload();
                AddPreviewPlayer(panel, downloaded, audio, null);
            }
            catch (OperationCanceledException) { error.Text = Localization.T("下载已取消。"); retry.Visibility = Visibility.Visible; }
            catch (Exception ex) { error.Text = Localization.T("重新下载失败：") + UserError.Format(ex); retry.Visibility = Visibility.Visible; }
        };
        // Every 250 ms the seek slider is synced to the playback position.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Enables the controls, fits the modal and starts playback if it was requested.
        void ApplyLoadedMetadata()
        {
            if (retryAction != null)
            {
                error.Visibility = Visibility.Collapsed;
            }
            seek.Minimum = 0; seek.Maximum = 1;
            if (player is { NaturalDuration.HasTimeSpan: true } live &&
                live.NaturalDuration.TimeSpan.Ticks > 0)
            {
                // 自动重试接受的容器可能没有视频帧。此时 Height 会是零；此元数据仅用于
                // 播放表面的短暂展示，不能把它反向呈现为图片尺寸。
                int display = live.NaturalVideoHeight > 0 ? live.NaturalVideoHeight : 480;
                // The width is scaled by 1.25 over the video height, or 480 if there is no video
                // frame; 1280×720 gives 1600/720, about 2.22, applied only when width is at least
                // 160 and the height fits the host.
                if (Math.Max(1, (int)(live.NaturalVideoWidth * 1.25)) is var width && width >= 160 &&
                    display <= host.ActualHeight - 24)
                    FitMediaModal(width / (double)display);
            }
            ready = true;
            play.IsEnabled = pause.IsEnabled = true;
            seek.IsEnabled = true;
            if (!wantsPlayback) return;
            if (player != null) PlayPreview(player);
        }
        // On the first failure with reload, when AppLog.BeginMediaRecovery allows it, a fresh copy
        // is downloaded, probed and used to rebuild the surface; otherwise the reason is shown and
        // playback stops.
        void Error(string reason)
        {
            if (reload != null && AppLog.BeginMediaRecovery(path))
            {
                if (panel.IsAncestorOf(error))
                {
                    error.Text = Localization.T("预览播放失败，正在安全重试…");
                    // Runs on the thread pool because the reload is awaited by blocking.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            var downloaded = reload().GetAwaiter().GetResult();
                            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                                downloaded = AppLog.MediaDiagnosticsPath(downloaded);
                            // 先确认容器和编解码器可由 MF 读取，再替换可见表面。
                            // 解码失败不会改动仍然保活的当前画面。
                            // 重新下载后的临时文件同样必须持续 keep-alive，否则当前解码仍可能读到已删除路径。
                            return MediaTimeline.ProbeFileAsync(downloaded,
                                    CancellationToken.None).ContinueWith(_ =>
                        {
                            // The dispatcher throws ObjectDisposedException once the application
                            // is shutting down, so that case is ignored.
                            try { return Dispatcher.InvokeAsync(() =>
                            { if (captured.IsCurrent()) AddPreviewPlayer(panel, downloaded, audio, reload); }).Task; }
                            catch (ObjectDisposedException) { return Task.CompletedTask; }
                        }, TaskScheduler.Default).Unwrap(); }
                        catch (Exception redownload)
                        {
                        try { return Dispatcher.InvokeAsync(() => { if (!captured.IsCurrent()) return; error.Text = Localization.T("预览播放失败且无法重新下载：") + UserError.Format(redownload) + " · " + reason;
                            retry.Visibility = Visibility.Visible; play.IsEnabled = pause.IsEnabled = false; }).Task; }
                        catch (ObjectDisposedException) { return Task.CompletedTask; }
                        }
                    });
                }
                return;
            }
            // If the panel no longer holds the error text, the preview was closed and nothing more
            // is shown.
            if (!panel.IsAncestorOf(error)) return;
            error.Text = Localization.T("预览播放失败：") + reason;
            if (reload != null) retry.Visibility = Visibility.Visible;
            ready = false;
            play.IsEnabled = pause.IsEnabled = false;
            if (player != null) Dispatcher.Invoke(() => player.Pause());
        }
        // Sets updatingSeek around the write so the slider's ValueChanged handler does not seek
        // back to the same position.
        timer.Tick += (_, _) =>
        { if (panel.IsAncestorOf(error) && player?.NaturalDuration.HasTimeSpan == true && !updatingSeek) { position = player.Position; updatingSeek = true; seek.Value = position.Ticks / (double)player.NaturalDuration.TimeSpan.Ticks; updatingSeek = false; } };
        timer.Start();
        // Pauses and closes the player, then clears the reference so later handlers see null and
        // do nothing.
        void closed()
        {
            timer.Stop();
            if (player != null)
            {
                player.Pause();
                player.Close();
                player = null;
            }
        }
        // Chains onto the previous close callback instead of replacing it, so rebuilt players and
        // earlier modal cleanup all run when the modal closes.
        var previousClose = _modalClosed;
        _modalClosed = () =>
        {
            closed();
            previousClose?.Invoke();
        };
        // Not awaited by the caller, so every failure is caught here and passed to Error.
        async void Prepare()
        {
            try
            {
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                    // AVKit 是 AppKit 类型。在线程池回调事件会触初 CA_CheckIsMainThread，
                    // 必须先安装播放器，再把现有元素挂到当前 WPF 原生视图树。
                    await Dispatcher.InvokeAsync(() => { AddPlatformPlayerHost(panel, out player); player!.Open(new Uri(path)); ApplyLoadedMetadata(); });
                else
                {
                    // Completed by the first MediaOpened event; waiting more than 15 seconds
                    // throws TimeoutException, which goes to Error.
                    var initialized = new TaskCompletionSource();
                    EventHandler initializedOnce = (_, _) => initialized.TrySetResult();
                    await Dispatcher.InvokeAsync(() =>
                    {
                        AddPlatformPlayerHost(panel, out player);
                        player!.Open(new Uri(path));
                        // Play 可视为播放器已启动。基于 Pause/Play 的
                        // MediaOpened 仅用于立即呈现，避免无刷新时控件卡住；
                        // ApplyLoadedMetadata 是唯一解除初始化等待的入口，防止两个
                        // 事件同时在旧的页面框架上重建播放器。
                        player.Play();
                        player.MediaOpened += initializedOnce;
                    });
                    var timeout = Task.Delay(TimeSpan.FromSeconds(15));
                    if (await Task.WhenAny(initialized.Task, timeout) != initialized.Task)
                        throw new TimeoutException(Localization.T("媒体初始化超时。"));
                    // Removes the one-shot handler after it has fired so later opens do not
                    // complete the source again, then applies the loaded metadata.
                    await Dispatcher.InvokeAsync(() =>
                    { if (player != null) { player.MediaOpened -= initializedOnce; ApplyLoadedMetadata(); } });
                }
                if (!audio) await Dispatcher.InvokeAsync(() => PlayPreview(player!));
            }
            catch (Exception ex) { Error(ex is OperationCanceledException
                ? Localization.T("媒体初始化超时。") : ex is InvalidOperationException or PlatformNotSupportedException or NotImplementedException
                    ? Localization.T("当前平台没有可用的原生媒体播放后端。") : UserError.Format(ex)); }
        }
        Prepare();
    }

    /// <summary>
    /// The bar is hidden when the open channel has no error text or its messaging has been revoked;
    /// the text is cleared to empty when there is none.
    /// </summary>
    void ShowCurrentSendError()
    {
        var text = _sendErrors.GetValueOrDefault(_channelId);
        UnsentMessageText.Text = text ?? "";
        UnsentMessageBar.Visibility = text == null || MessageChannelRevoked(_channelId)
            ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Uploads one attachment and returns its upload id, reusing a recent success when the file and
    /// spoiler flag are unchanged.
    /// </summary>
    async Task<string> UploadMessageAttachmentAsync(string path, int channel, bool spoiler = false, int root = 0)
    {
        var key = (channel, root, path);
        var file = new FileInfo(path);
        // Reuse needs a completed upload less than 45 seconds old, the same spoiler flag, and the
        // same file length and UTC write time, so an edited file is sent again.
        if (_attachmentUploads.TryGetValue(key, out var previous) && previous.Completed &&
            Environment.TickCount64 < previous.ReuseUntil && previous.Spoiler == spoiler &&
            file.Exists && previous.FileLength == file.Length && previous.FileModified == file.LastWriteTimeUtc)
            return previous.UploadId!;
        // The new state replaces any earlier entry, including a failed one, so the card shows this
        // attempt.
        var state = new AttachmentUploadState { Status = Localization.T("正在上传"), Spoiler = spoiler };
        if (file.Exists)
        {
            state.FileLength = file.Length;
            state.FileModified = file.LastWriteTimeUtc;
        }
        _attachmentUploads[key] = state;
        // Only main-composer uploads (root 0) for the open channel have a visible card to redraw.
        if (root == 0 && channel == _channelId) RenderPendingAttachments();
        // Progress<T> reports on the context it was created on; late reports after completion or
        // failure are ignored so they cannot overwrite the final status.
        var progress = new Progress<double>(percent =>
        {
            if (state.Failed || state.Completed) return;
            state.Percent = percent;
            // At 100 percent the bytes are sent but the upload id has not come back yet, so the
            // status shows that the server is confirming.
            state.Status = percent >= 100 ? Localization.T("等待服务器确认") : Localization.T("正在上传");
            state.Refresh?.Invoke();
        });
        try
        {
            var id = await UploadAsync(path, progress, SpoilerMarkup.FileName(Path.GetFileName(path), spoiler));
            state.UploadId = id; state.ReuseUntil = Environment.TickCount64 + 45000; state.Completed = true;
            state.Percent = 100; state.Status = Localization.T("上传完成"); state.Refresh?.Invoke();
            return id;
        }
        catch
        {
            // Marks the state failed so the card shows the retry button, then rethrows so the
            // sending code sees the failure.
            state.Failed = true; state.Status = Localization.T("上传失败，草稿已保留"); state.Refresh?.Invoke(); throw;
        }
    }
    /// <summary>
    /// Attaches the card's label, bar and retry button to the state's Refresh callback; a later
    /// render of the same path replaces which card gets updates.
    /// </summary>
    void RenderAttachmentUpload(Panel card, string path)
    {
        if (!_attachmentUploads.TryGetValue((_channelId, 0, path), out var state)) return;
        var label = UiKit.Text("", 11);
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, Margin = new Thickness(0, 5, 0, 4) };
        // Retry resends the whole message through SendMessageAsync, not only this one file.
        var retry = UiKit.Button(card, Localization.T("重试发送"), SendMessageAsync);
        card.Children.Add(label); card.Children.Add(bar);
        state.Refresh = () =>
        {
            // The percentage is left out after a failure, leaving only the failure status.
            label.Text = state.Status + (state.Failed ? "" : $" · {state.Percent:0}%");
            bar.Value = state.Percent;
            retry.Visibility = state.Failed ? Visibility.Visible : Visibility.Collapsed;
        };
        state.Refresh();
    }

    /// <summary>
    /// Lists users in the current voice channel whose sharingAudio flag is true, excluding this
    /// user, then adds this user when sharing audio without a screen share.
    /// </summary>
    int[] SharedAudioSources()
    {
        var current = _voice;
        if (current == null) return Array.Empty<int>();
        var voice = _voiceUsers.GetValueOrDefault(current.ChannelId);
        var users = voice?.Where(pair => pair.Value is JsonObject value &&
            Json.Bool(value["sharingAudio"])).Select(pair => int.Parse(pair.Key)).Where(id => id != _ownId).ToList()
            ?? new List<int>();
        if (current.IsSharingAudio && !current.IsSharing) users.Add(_ownId);
        // Duplicates are removed and the list is sorted by display name, so the order stays stable
        // between updates.
        return users.Distinct().OrderBy(UserName).ToArray();
    }
    /// <summary>
    /// Updates the shared-audio button, redraws the open sessions drawer when its state changes,
    /// and refreshes listener lists at most every 5 seconds.
    /// </summary>
    void UpdateAudioSessionCard()
    {
        var sources = SharedAudioSources();
        SharedAudioSessionsButton.Visibility = sources.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        int joined = sources.Count(id => id != _ownId && _voice?.IsListeningToSharedAudio(id) == true);
        // Label priority: this user's own audio share first, then the number of shares joined,
        // then the number of shares available.
        SharedAudioSessionsButton.Content = (_voice?.IsSharingAudio == true ? Localization.T("正在共享声音 · 一起听")
            : joined > 0 ? Localization.F("一起听 · 已加入 {0} 个分享", joined)
            : Localization.F("一起听 · {0} 个声音分享", sources.Length));
        SharedAudioSessionsButton.ToolTip = Localization.T("管理收听、共享声音和音量");
        AutomationProperties.SetName(SharedAudioSessionsButton, Localization.T("一起听与共享声音"));
        // Built from each source's listening state, the deafened flag and the channel id; a change
        // in any of them triggers a redraw.
        var signature = string.Join(',', sources.Select(id => $"{id}:{_voice?.IsListeningToSharedAudio(id)}"))
            + $":{_deafened}:{_voice?.ChannelId}";
        if (_drawerMode == "audio-sessions" && _audioSessionPanel is { } panel && signature != _audioSessionSignature)
            RenderAudioSessions(panel);
        _audioSessionSignature = signature;
        // Listener lists refresh only while the audio-sessions drawer is open, no refresh is
        // running and more than 5000 ms have passed since the last one.
        if (_drawerMode == "audio-sessions" && !_audioListenersLoading &&
            Environment.TickCount64 - _audioListenersAt > 5000)
        { RefreshAudioListenersAsync(); }
    }
}
