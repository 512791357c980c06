// Left out of the build (see the README): copies of MainWindow members from MainWindow.AttachmentPasteUpload.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Publisher read by the status modal; it is used only while its Published flag is true, and
    /// otherwise the modal shows viewer statistics.
    /// </summary>
    AdvancedMedia? _advancedPublisher;
    /// <summary>
    /// Gives each AttachmentItem that has no positive upload id its own identity object for
    /// DownloadKey; the entry lives only as long as the item.
    /// </summary>
    readonly System.Runtime.CompilerServices.ConditionalWeakTable<AttachmentItem, object>
        _downloadFallbackIds = [];
    /// <summary>
    /// Unsent-message error text per channel id, read by ShowCurrentSendError for the channel now
    /// open.
    /// </summary>
    readonly Dictionary<int, string> _sendErrors = new();
    StackPanel? _audioSessionPanel;
    /// <summary>
    /// Snapshot string of the last rendered audio-session state; the drawer is redrawn only when a
    /// new snapshot differs.
    /// </summary>
    string? _audioSessionSignature;
    bool _audioListenersLoading;
    /// <summary>
    /// Tick count of the last listener refresh; with the loading flag above it limits refreshes to
    /// one every 5 seconds.
    /// </summary>
    long _audioListenersAt;

    // MainWindow.AttachmentPasteUpload.cs's AdvancedStatus_Click as the first commit wrote it, over another version's
    // MediaStats, AdvancedMedia.CollectStatsAsync and VoiceSession downlink statistics that no file holds;
    // the built one runs the ShareStatsModal handlers of MainWindow.ShareStatsModal.cs.
    void AdvancedStatus_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A non-null media means publisher mode; null means the modal shows what this client is
        // watching.
        var media = _advancedPublisher?.Published == true ? _advancedPublisher : null;
        var voice = _voice;
        // Opens nothing when there is no voice session, when neither a published stream nor a
        // share exists, or when the publisher is already stopping.
        if (voice == null || (media == null && !voice.IsSharing) || media?.Stop.IsCancellationRequested == true)
            return;
        var panel = OpenModal(Localization.T("共享状态"), 390);
        // Captured now so later callbacks can test host.Parent; once the modal is closed, Parent
        // is null and polling stops writing.
        var host = _modalHost!;
        // In viewer mode the token is None, so the stop registration below never fires and cleanup
        // depends only on _modalClosed.
        var cancel = media?.Stop.Token ?? CancellationToken.None;
        ComboBox? mode = media == null ? null : CreateSharePreferenceBox(media.Preference);
        if (mode != null && media != null)
        {
            panel.Children.Add(UiKit.Text(Localization.T("共享偏好"), 13, "#F2F3F5", true));
            mode.Margin = new System.Windows.Thickness(0, 5, 0, 12);
            panel.Children.Add(mode);
            // Starts disabled if an earlier preference change from another open of this modal is
            // still running.
            mode.IsEnabled = !media.ChangingPreference;
            mode.SelectionChanged += async (_, _) =>
            {
                // Selections made while a change is already pending are ignored instead of queuing
                // a second request.
                if (media.ChangingPreference) return;
                string? old = media.Preference;
                mode.IsEnabled = false;
                try
                {
                    // A result of "applying" means the change continues in the background and a
                    // notice is shown; otherwise the box is reset to the publisher's actual
                    // preference.
                    if (await media.SetPreferenceAsync((string)mode.SelectedValue) == "applying")
                        Notice(Localization.T("正在应用偏好，当前配置稍后自动更新。"), NoticeKind.Success);
                    else if (old != null && media.Preference != "applying") mode.SelectedValue = media.Preference;
                }
                finally { if (!media.Stop.IsCancellationRequested && !host.IsAncestorOf(media.CloseButton)) mode.IsEnabled = !media.ChangingPreference; }
            };
        }
        // Capture rate and uplink loss exist only for the publisher; these rows stay null in
        // viewer mode.
        TextBlock? captureFpsValue = media == null ? null : StatusRow(panel, "采集帧率");
        TextBlock resolutionValue = StatusRow(panel, "发送分辨率");
        TextBlock sendFpsValue = StatusRow(panel, "发送帧率");
        TextBlock bitrateValue = StatusRow(panel, "发送码率");
        TextBlock? lossValue = media == null ? null : StatusRow(panel, "上行丢包");
        // Turns the cumulative frame and byte counters passed to Update into per-second rates; the
        // key string changes whenever the connection, peer or media id changes.
        var senderRates = new StreamRateSampler();
        // The timer keeps ticking while Update awaits, so this flag stops a second run from
        // starting before the first finishes.
        bool polling = false;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Serves as both the timer Tick handler and the first direct call, which is why both
        // parameters are optional.
        async void Update(object? _ = null, EventArgs? __ = null)
        {
            if (polling || host.Parent == null) return;
            polling = true;
            try
            {
                var currentVoice = _voice;
                MediaStats? stats = media is { Published: true } ? await media.CollectStatsAsync() : null;
                // Checked again after the await, because the modal may have closed or the share
                // stopped while statistics were being collected.
                if (host.Parent != null && cancel.IsCancellationRequested == false)
                {
                    if (media != null)
                    {
                        // Capture rate is CaptureFrames divided by DurationSeconds; 1800 frames
                        // over 60 seconds shows "30 FPS", and a zero duration shows "--".
                        captureFpsValue!.Text = stats is
                        { DurationSeconds: > 0, CaptureFrames: var captureFrames } ? $"{captureFrames / stats.DurationSeconds:0} FPS" : "--";
                        // Shows the configured stream resolution from settings, not a measured
                        // one.
                        resolutionValue.Text = _settings.ShareHeight + "p";
                        var rates = stats == null ? (double?)null : senderRates.Update(
                            $"{stats.ConnectionId}:{stats.PeerId}:{stats.MediaId}", stats.DurationSeconds, stats.Frames, stats.Bytes);
                        sendFpsValue.Text = rates == null ? "--" : $"{rates.Value.PacketsPerSecond:0} FPS";
                        // Bytes per second times 8 over one million; 625,000 bytes per second
                        // shows "5.0 Mbps".
                        bitrateValue.Text = rates == null ? "--"
                            : $"{rates.Value.BytesPerSecond * 8 / 1_000_000d:0.0} Mbps";
                        // Loss is PacketsLost over PacketsSent as a percentage; 3 lost of 600 sent
                        // shows "0.5%", and nothing sent shows "--".
                        lossValue!.Text = stats is { PacketsSent: > 0 } ? $"{stats.PacketsLost * 100d / stats.PacketsSent:0.0}%" : "--";
                    }
                    else
                    {
                        captureFpsValue = StatusRow(panel, "观看帧率");
                        resolutionValue = StatusRow(panel, "接收分辨率");
                        sendFpsValue = StatusRow(panel, "本地渲染");
                        bitrateValue = StatusRow(panel, "接收码率");
                        lossValue = StatusRow(panel, "下行丢包");
                        // Without a voice session the tuple carries a null session, and the branch
                        // below returns without writing any values.
                        var rx = currentVoice == null ? (currentVoice, 0, 0, 0) : await currentVoice.GetDownlinkStatsAsync();
                        (VoiceSession? session, int frames, int bytes, int lost) = rx;
                        // Returning from inside try still runs the finally block, so polling is
                        // reset.
                        if (session == null) return;
                        var rates = session.VideoStats(frames, bytes);
                        captureFpsValue.Text = rates == null ? "--" : $"{rates.Value.FramesPerSecond:0} FPS";
                        resolutionValue.Text = session.ViewedSize() is { Width: > 0, Height: > 0 } size
                            ? $"{size.Width} × {size.Height}" : "--";
                        sendFpsValue.Text = session.ViewedFramesPerSecond() is double renderFps ? $"{renderFps:0} FPS" : "--";
                        // The viewer rates are already in bits per second, so they are only
                        // divided by one million.
                        bitrateValue.Text = rates == null ? "--" : $"{rates.Value.BitsPerSecond / 1_000_000d:0.0} Mbps";
                        lossValue!.Text = session.PacketLossPercent(frames, lost) is double percent ? $"{percent:0.0}%" : "--";
                    }
                }
            }
            catch (Exception ex) when (IsAppCleanupError(ex)) { ResolutionFallback(0); }
            catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException or NotImplementedException) { }
            finally { polling = false; }
        }
        // Update is also called directly at the end so the first values appear without waiting one
        // interval.
        timer.Tick += Update;
        // Declared before Register so the callback can unregister itself once it has run.
        CancellationTokenRegistration stopped = default;
        // Token callbacks may run on any thread, so all control updates are sent to the
        // dispatcher.
        stopped = cancel.Register(() => Dispatcher.InvokeAsync(() =>
        {
            if (media != null)
            {
                captureFpsValue!.Text = sendFpsValue.Text = bitrateValue.Text = lossValue!.Text = "--";
                panel.Children.Add(UiKit.Text(media.Stop.IsCancellationRequested
                    ? UserError.Failure : Localization.T("共享已停止。"), 12, "#F2F3F5"));
            }
            else
            {
                // Viewer mode checks for null because the capture and loss rows start null when
                // there is no publisher.
                foreach (var value in new TextBlock?[] { resolutionValue, captureFpsValue, sendFpsValue, bitrateValue, lossValue })
                    if (value != null) value.Text = "--";
                panel.Children.Add(UiKit.Text(Localization.T("观看已停止。"), 12, "#F2F3F5"));
            }
            timer.Stop();
            stopped.Unregister();
        }));
        // Replaces any earlier close callback; closing the modal unhooks the timer and the stop
        // registration so nothing writes to detached controls.
        _modalClosed = () =>
        {
            timer.Tick -= Update;
            timer.Stop();
            stopped.Unregister();
        };
        timer.Start();
        Update();
    }
}
