/*
 * Computes live receive statistics for the watched screen or camera stream and shows them in the
 * player badge, opens and dismisses the per-channel tactics board and games layer, gates
 * temporary-membership invites behind explicit consent, builds the theme picker, and routes live
 * thread replies. A periodic tick calls TickStreamStatistics, which updates the shared
 * _watchSample and _receiveRates and then calls RefreshWatchStatus to render them. The tactics
 * board, its subscription and its connection live in fields that DisposeTactics always clears
 * together. Async paths capture identity values before awaiting and recheck them afterwards, so
 * late results from a replaced session, connection, modal or channel are dropped.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using Cydario.Core;
using Cydario.Core.Media;
using static Cydario.Core.Localization;
using Path = System.IO.Path;

namespace Cydario.Desktop;
/// <summary>祈（Cydario）桌面端主窗口。</summary>
public partial class MainWindow
{
    /// <summary>
    /// True only for the failed, closed or disconnected receive states; with no voice session the
    /// state is null, so this is false, and a connecting peer also counts as not interrupted.
    /// </summary>
    private bool OrdinaryWatchInterrupted { get { var state = _voice?.ReceiveConnectionState;
            return state is SIPSorcery.Net.RTCPeerConnectionState.@failed or SIPSorcery.Net.RTCPeerConnectionState.closed
                or SIPSorcery.Net.RTCPeerConnectionState.disconnected; } }

        /// <summary>更新播放器即时统计。</summary>
        private void RefreshWatchStatus()
        {
            ResetWatchStatisticsIfNeeded();
            // The badge shows for any remote stream and for the user's own screen shares, but not
            // for their own camera; watching yourself on "video" hides it.
            var surface = _voice is not null && _watchUser != 0
                && (_watchUser != _ownId || _watchKind == "screen" || _watchKind == AdvancedScreenKind);
            PlayerShareStatus.Visibility = surface ? Visibility.Visible : Visibility.Collapsed;
            if (!surface)
            {
                PlayerShareStatus.Content = null;
                PlayerShareStatus.Tag = null;
                PlayerReceiveDetails.Text = "";
                RefreshAdvancedFocusPreview();
                return;
            }
            var advanced = _watchKind == AdvancedScreenKind;
            // The user's own share gets a fixed preview label with no receive figures, because
            // nothing is being received.
            if (_watchUser == _ownId)
            {
                PlayerShareStatus.Content = T("共享状态");
                PlayerShareStatus.Tag = "preview";
                PlayerShareStatus.ToolTip = T("共享状态");
                System.Windows.Automation.AutomationProperties.SetName(PlayerShareStatus, T("共享状态"));
                PlayerReceiveDetails.Text = "";
                RefreshAdvancedFocusPreview();
                return;
            }
            // Advanced shares report reconnection through their viewer; ordinary shares use the
            // peer connection state.
            var reconnecting = advanced ? _advancedViewer?.Reconnecting == true : OrdinaryWatchInterrupted;
            var sample = _watchSample;
            // A sample expires 3500 ms after the paint it was taken at. For example, a paint at
            // tick 10000 checked at 13600 gives 3600, so the field is cleared and the badge falls
            // back to "waiting". Reconnecting always clears it.
            if (reconnecting || (sample != null && Environment.TickCount64 - sample.SampledAt >= 3500))
                sample = _watchSample = null;
            // Reconnection has already cleared the sample, so "live" can only appear while the
            // connection is healthy.
            PlayerShareStatus.Tag = sample != null ? "live" : reconnecting ? "reconnecting" : "waiting";
            var status = sample != null ? T("观看中") : reconnecting ? T("正在重新连接") : T("等待画面");
            var summary = $"{status} · {sample?.Resolution ?? "—"} · {FormatMetric(sample?.Fps, "F0", " FPS")}";
            // Content is assigned only when the text changes, so repeated ticks with the same
            // figures do not reset the property.
            if (!Equals(PlayerShareStatus.Content, summary)) PlayerShareStatus.Content = summary;
            PlayerShareStatus.ToolTip = T("接收状态");
            System.Windows.Automation.AutomationProperties.SetName(PlayerShareStatus,
                F("{0}；实际接收分辨率 {1}；实际接收帧率 {2}", status, sample?.Resolution ?? "—", FormatMetric(sample?.Fps, "F0", " FPS")));
            // Source, bitrate, loss and update time go to the details text; resolution and FPS
            // appear only in the summary.
            var source = advanced
                ? T("高级共享")
                : _watchKind == "video" ? T("摄像头") : T("普通共享");
            // What this client actually receives is described separately from the
            // encoder settings of the publishing client and from the screen layout
            // reported by the operating system. Resolution and frame rate have no
            // meaningful value while there is no measured sample.
            PlayerReceiveDetails.Text = string.Join("\n", source, F("接收码率　{0}",
                FormatMetric(sample?.MegabitsPerSecond, "F2", " Mbps")),
                F("下行丢包　{0}", FormatMetric(sample?.LossPercent, "0.##", "%")),
                F("更新时间　{0}", sample?.UpdatedAt.ToString("T", CultureInfo.CurrentCulture) ?? "—"));
            // The focus preview is refreshed on every path through this method, including both
            // early returns.
            RefreshAdvancedFocusPreview();
        }

        /// <summary>Estimates the current source frame rate without mutating paint counters.
        /// The sampler keeps its own previous sample so payload or paint callbacks may arrive independently.</summary>
        private void TickStreamStatistics()
        {
            ResetWatchStatisticsIfNeeded();
            var voice = _voice;
            // Own streams and idle states return here without calling RefreshWatchStatus, leaving
            // the badge as it was last rendered.
            if (voice == null || _watchUser == 0 || _watchUser == _ownId) return;
            if (_watchKind == AdvancedScreenKind)
            {
                var media = _advancedViewer;
                // A poll starts only when the viewer is ready, idle, not reconnecting, still
                // showing the watched publisher and not stopped. The Polling check keeps at most
                // one poll in flight, and the current frame generation lets the poll recognise
                // stale frames.
                if (media is { Ready: true, Polling: false, Reconnecting: false }
                    && media.Stream?.PublisherId == _watchUser && !media.Stop.IsCancellationRequested)
                    _ = UpdateWatchStatsAsync(media, voice, _videoFrames.Generation);
            }
            else
            {
            var now = Environment.TickCount64;
            var accumulator = voice.GetVideoReceiveCounters(_watchUser, _watchKind);
            // Clearing the paint time sends the interrupted stream down the reset branch below, so
            // no rate is computed across the gap.
            if (OrdinaryWatchInterrupted) _lastPaintedAt = null;
            // A new source stream restarts its cumulative counters. Reset the derived samplers
            // before calculating the first rate instead of waiting for one preview interval.
            if (accumulator is not null && accumulator.ConsumerId != _receiveConsumerId)
            {
                // On the first consumer the existing paint time is kept; on a switch it is dropped
                // so a frame from the old stream cannot seed the new stream's sample.
                if (_receiveConsumerId.Length != 0) _lastPaintedAt = null;
                _receiveConsumerId = accumulator.ConsumerId;
                _receiveRates = new();
                _watchSample = null;
            }
            var source = VideoImage.Source as BitmapSource;
            // A rate needs a paint in the last 3500 ms and a bitmap to read the size from;
            // otherwise both samplers restart from zero.
            if (_lastPaintedAt is not { } paintedAt || now - paintedAt >= 3500 || source == null)
            { _receiveRates = new(); _watchSample = null; }
            else
            {
                // With no counters, zero payload bytes are fed in, and rates can be null while the
                // sampler still lacks a previous point.
                StreamRates? rates = _receiveRates.Sample(now, accumulator?.PayloadBytes ?? 0, _paintedFrames);
                // A new sample is built only after a newer paint. Ticks without new frames keep
                // the old one until RefreshWatchStatus expires it. Bitrate stays null without
                // counters.
                if (_watchSample == null || paintedAt > _watchSample.SampledAt)
                    _watchSample = new(FormatResolution(source.PixelWidth, source.PixelHeight),
                        rates?.FramesPerSecond, accumulator != null ? rates?.MegabitsPerSecond : null,
                        accumulator?.LossPercent, paintedAt, DateTimeOffset.Now);
                if (accumulator != null && rates != null)
                    LogReceiveStatistics(voice, _watchUser, source, rates, now);
            }
            }
            RefreshWatchStatus();
        }

        /// <summary>Never formats or logs media payloads; text or counters only.</summary>
        private void LogReceiveStatistics(VoiceSession voice, int remote, BitmapSource image, StreamRates rates, long now)
        {
            // Health lines are throttled to one every 2000 ms of tick time.
            if (now - _lastReceiveDiagnostic < 2000) return;
            _lastReceiveDiagnostic = now;
            AppLog.Write("watch-health", $"size={image.PixelWidth}x{image.PixelHeight}, receivedAndPresented={rates}");
            // Stage diagnostics are formatted and written on the thread pool; only one
            // such write is pending at a time.
            if (Interlocked.CompareExchange(ref _receiveDiagnosticPending, 1, 0) != 0) return;
            // The finally block clears the pending flag even when formatting throws, so one
            // failure never blocks later stage writes; only the exception type name is logged.
            _ = Task.Run(() => { try { AppLog.Write("watch-stages", $"remote={remote}, sampledAt={now}, video={voice.VideoReceiveDiagnostics}, sharedAudio={voice.SharedAudioDiagnostics}, sync={voice.SharedSyncDiagnostics}"); }
                catch (Exception ex) { AppLog.Write("watch-stages", ex.GetType().Name); }
                finally { Volatile.Write(ref _receiveDiagnosticPending, 0); } });
        }

        /// <summary>
        /// Snapshot of the session, connection, community, modal host and drawer generation,
        /// checked later through IsCurrent and ModalCurrent.
        /// </summary>
        private SurfaceContext CaptureSurfaceContext()
            => new(_ownId, _token, _server, _communityId, _modalHost, _drawerGeneration) { Owner = this };

        /// <summary>
        /// The captured surface is still current and the cloud account generation and server are
        /// the ones captured with it.
        /// </summary>
        private bool IsSurfaceCurrent(SurfaceContext context, long account, string server)
            => context.IsCurrent() && _cloudAccountGeneration == account && _settings.Server == server;

        /// <summary>
        /// Closes the modal captured in context, only while that modal is still the one shown.
        /// </summary>
        private void CloseSurfaceContext(SurfaceContext context)
        {
            if (context.ModalCurrent(this)) CloseModal();
        }

        /// <summary>
        /// The toolbar button goes through the activity launcher rather than opening the board
        /// directly.
        /// </summary>
        private void Tactics_Click(object? sender, RoutedEventArgs e) => OpenActivityLauncher();

        private async Task OpenTacticsAsync()
        {
            // _openingTactics blocks a second open while the first one is still awaiting.
            if (_openingTactics || _voice == null || _server == null) return;
            // One canvas per authenticated connection and channel. Reopening after
            // switching away from any activity reuses its complete remote snapshot.
            if (_tactics != null)
            {
                // An existing board is only made visible again; it keeps its state and
                // subscription.
                _gameVisible = false; _tacticsVisible = true; UpdateTacticsVisibility();
                if (ChannelActivityPanel.IsVisible) ActivitySwitchButton.Focus();
                return;
            }
            var connection = _server;
            var voice = _voice;
            var channel = voice.ChannelId;
            _openingTactics = true;
            TacticsBoardView? opened = null;
            try
            {
                // The RPC delegate captures the voice session and connection at open time. Once
                // either is replaced, every call fails with FORBIDDEN. "read" is sent as a query
                // and any other method as the mutation "tactics.<method>".
                opened = new(channel, $"{_settings.Server}:{_ownId}", async (method, input, token) =>
                {
                    if (_voice != voice || _server != connection)
                        throw new RpcException(T("请先加入此语音频道。"), "FORBIDDEN");
                    return method == "read"
                        ? await connection.QueryAsync("tactics.read", input, token)
                        : await connection.MutateAsync("tactics." + method, input, token);
                }, accountUserId: _ownId);
                _gameVisible = false;
                // The board is published before InitializeAsync, so a close or dispose during the
                // await replaces _tactics and is detected below.
                _tactics = opened; _tacticsChannel = channel; _tacticsVisible = true;
                TacticsContent.Content = opened; UpdateTacticsVisibility();
                if (ChannelActivityPanel.IsVisible) ActivitySwitchButton.Focus();
                await opened.InitializeAsync();
                // Replaced or disposed while loading: no connection is recorded and no
                // subscription is made.
                if (_tactics != opened) return;
                _tacticsConnection = connection;
                try
                {
                    // Change events are marshalled to the UI thread and refresh only the board
                    // they were created for.
                    var subscription = await connection.SubscribeAsync("tactics.onChange",
                        _ => Ui(() => { if (_tactics == opened) opened.Refresh(); }), new { channelId = channel });
                    // The canvas may be replaced or removed during subscription; return the
                    // server reference count instead of retaining an orphan remotely.
                    if (_tactics != opened) await connection.UnsubscribeAsync(subscription);
                    else _tacticsSubscription = subscription;
                }
                catch (Exception ex) { AppLog.Write("tactics-subscribe", ex.GetType().Name); } // Snapshot already received; an old server remains usable.
            }
            catch
            {
                // Only a board that is still current is disposed, so a newer board opened
                // meanwhile survives; the exception is rethrown, and the finally block still
                // clears the opening flag.
                if (_tactics == opened) DisposeTactics();
                throw;
            }
            finally { _openingTactics = false; }
        }

        private void ChannelActivityClose_Click(object? sender, RoutedEventArgs e)
        {
            // Capture before hiding. Once this consequence layer disappears, the routed key can
            // legitimately have no visible focus while the conversation remains active.
            var restoreFocus = ChannelActivityPanel.IsVisible && TopFixedSurface == null;
            // Both activity flags are cleared, but the tactics board itself stays alive for a
            // quick reopen.
            _tacticsVisible = _gameVisible = false; UpdateTacticsVisibility();
            if (restoreFocus) RestoreFocusAfterChannelActivity();
        }

        private async Task DismissChannelActivityAsync(Func<Task<bool>>? dismissInner = null)
        {
            // The panel and active view are captured now; Current() compares them again after the
            // await.
            var surface = ChannelActivityPanel;
            var view = TacticsContent.IsVisible ? _tactics : _gameView;
            if (view == null) return;
            // A pending dismissal that is still current absorbs this Escape, so repeated key
            // presses do not stack dismissals.
            if (_activityEscapePending?.Invoke() == true) return;

            var scope = CaptureSurfaceContext();
            var account = _cloudAccountGeneration;
            var server = _settings.Server;
            var modal = _modalOpenVersion;
            var drawer = _drawerGeneration;
            var channel = _channelId;
            var openingChanged = false;
            bool Current() => ReferenceEquals(surface, ChannelActivityPanel)
                && ReferenceEquals(view, TacticsContent.IsVisible ? _tactics : _gameView)
                && scope.IsCurrent() && _cloudAccountGeneration == account && _settings.Server == server
                && _modalOpenVersion == modal && _drawerGeneration == drawer && _channelId == channel
                && !openingChanged;
            Func<bool> isCurrent = Current;
            _activityEscapePending = isCurrent;
            // Any visibility or enabled change on the panel or view during the await marks this
            // dismissal stale.
            void Abort(object? _, DependencyPropertyChangedEventArgs __) => openingChanged = true;
            surface.IsVisibleChanged += Abort;
            surface.IsEnabledChanged += Abort;
            view.IsVisibleChanged += Abort;
            try
            {
                // The inner layer handles Escape first. Only when it reports nothing closed, and
                // every captured value is still current, is the whole activity panel closed.
                if (!await (dismissInner?.Invoke() ?? view.DismissInnerLayerAsync()) && Current()) ChannelActivityClose_Click(this, new());
            }
            finally
            {
                surface.IsVisibleChanged -= Abort;
                surface.IsEnabledChanged -= Abort;
                view.IsVisibleChanged -= Abort;
                // The pending marker is cleared only if no newer dismissal has replaced it.
                if (ReferenceEquals(_activityEscapePending, isCurrent)) _activityEscapePending = null;
            }
        }

        /// <summary>After Escape closes the active activity layer, move the keyboard to the surface
        /// that is actually in front; otherwise WPF may retain focus on an element that just disappeared.</summary>
        private void RestoreFocusAfterChannelActivity()
        {
            // Focus goes to the front-most thing: a fixed surface, then the video restore button,
            // then the stage activity button, then the community menu.
            if (TopFixedSurface is { } fixedSurface) { fixedSurface.Activate(); return; }
            if (_videoLevel > 0 && VideoRestoreButton.IsVisible && VideoRestoreButton.IsEnabled)
                { VideoRestoreButton.Focus(); return; }
            if (StageActivityButton.IsVisible && StageActivityButton.IsEnabled)
                { StageActivityButton.Focus(); return; }
            if (CommunityMenuButton.IsVisible && CommunityMenuButton.IsEnabled)
                CommunityMenuButton.Focus();
        }

        private void UpdateTacticsVisibility()
        {
            // Each activity shows only in the channel it was opened for; switching channels hides
            // it without disposing it.
            var tacticsActive = _tactics != null && _tacticsVisible && _channelId == _tacticsChannel;
            var gameActive = _gameVisible && _gameView != null && _channelId == _gameChannel;
            TacticsContent.Visibility = tacticsActive ? Visibility.Visible : Visibility.Collapsed;
            // Tactics take precedence over a game. The games view is Hidden rather than Collapsed,
            // so it keeps its layout while covered.
            GamesContent.Visibility = gameActive && !tacticsActive ? Visibility.Visible : Visibility.Hidden;
            ChannelActivityPanel.Visibility = gameActive || tacticsActive ? Visibility.Visible : Visibility.Collapsed;
            // Activities can be started only from the viewed channel when that is the joined voice
            // channel and its id is positive.
            StageActivityButton.IsEnabled = _voice?.ChannelId == _channelId && _channelId > 0; StageActivityButton.ToolTip = StageActivityButton.IsEnabled ? null : T("请先加入此语音频道。");
            // The stage shows only for a voice channel with no active activity; an unknown channel
            // counts as not voice.
            Stage.Visibility = gameActive || tacticsActive || _vm.Channels.FirstOrDefault(c => c.Id == _channelId)?.IsVoice != true ? Visibility.Collapsed : Visibility.Visible;
            // The title comes from the game dictionary key of the current game view; unmapped keys
            // fall back to a generic label.
            ActivityTitle.Text = tacticsActive ? T("战术板") : _gameViews.FirstOrDefault(entry => entry.Value == _gameView).Key switch
            { "doudizhu" => T("斗地主"), "xiangqi" => T("象棋"), "holdem" => T("德州扑克"), _ => T("频道活动") };
            UpdateVideoPresentation();
        }

        private void DisposeTactics()
        {
            // Unsubscribing runs fire-and-forget on the captured connection, so teardown does not
            // wait on the network.
            if (_tacticsSubscription != 0 && _tacticsConnection is { } connection)
                _ = StopTacticsSubscriptionAsync(connection, _tacticsSubscription);
            _tacticsSubscription = 0; _tacticsConnection = null;
            _tactics?.Dispose(); _tactics = null; _tacticsChannel = 0; _tacticsVisible = false;
            TacticsContent.Content = null; UpdateTacticsVisibility();
        }

        private static async Task StopTacticsSubscriptionAsync(ServerConnection connection, int subscription)
        {
            // Cleanup failures are logged, never thrown, because the caller does not await this
            // task.
            try { await connection.UnsubscribeAsync(subscription); }
            catch (Exception ex) { AppLog.Write("tactics", "subscription cleanup: " + ex.Message); }
        }

        /// <summary>Returns false when the scope is no longer current or a temporary membership still needs consent.</summary>
        private Func<string, Task<bool>> TemporaryInviteGate(Panel panel, Func<bool> current)
        {
            // The explanation and consent toggle start collapsed and are shown only once a
            // temporary invite has been previewed.
            var explanation = new StackPanel { Visibility = Visibility.Collapsed };
            panel.Children.Add(explanation);
            UiKit.Label(explanation, T("所有设备断开连接后，短暂重连宽限结束时会移除此服务器的成员资格。管理者分配非默认服务器身份组后可永久保留。"));
            var consent = UiKit.Toggle(explanation, T("我了解并同意以临时成员身份加入"));
            string? reviewedCode = null;
            // The returned gate is meant to be called for each submit. The first call for a code
            // previews it and, if the invite is temporary, reveals consent and returns false. A
            // repeat call with the same code returns the toggle state. A different code is
            // previewed again.
            return async code =>
            {
                if (!current()) return false;
                // Servers without invite previews get no consent step.
                if (!SupportsServerFeature("invitePreview")) return true;
                if (reviewedCode == code) return consent.IsChecked == true;
                var connection = _server;
                if (connection?.Connected != true) throw new InvalidOperationException(T("尚未连接服务器。"));
                var preview = await connection.QueryAsync("invites.preview", new { code });
                // If the scope or connection changed during the preview, the result is discarded.
                if (!current() || !ReferenceEquals(connection, _server)) return false;
                // A missing or non-boolean "temporary" field is treated as an error, not as a
                // permanent invite.
                if (preview?["temporary"] is not JsonValue value || !value.TryGetValue<bool>(out var temporary))
                    throw new InvalidOperationException(T("邀请预览不可用，请重试。"));
                // Existing members are never asked, even for temporary invites.
                if (!temporary || Json.Bool(preview["alreadyMember"])) return true;
                reviewedCode = code; consent.IsChecked = false; explanation.Visibility = Visibility.Visible;
                explanation.BringIntoView(); consent.Focus();
                return false;
            };
        }

        private async Task<bool> ConfirmTemporaryLoginInviteAsync(string server, string code, Func<bool> current,
            Func<string, string, Task<JsonNode?>>? previewInvite)
        {
            // An empty code needs no consent and only reports whether the caller is still current.
            if (string.IsNullOrWhiteSpace(code)) return current();
            var previous = _modalHost;
            var preview = previewInvite == null
                ? await ServerConnection.PreviewLoginInviteAsync(server, code)
                : await previewInvite(server, code);
            // A different modal host after the preview means the window moved on, so the flow
            // aborts.
            if (!current() || !ReferenceEquals(previous, _modalHost)) return false;
            if (preview?["temporary"] is not JsonValue value || !value.TryGetValue<bool>(out var temporary))
                throw new InvalidOperationException(T("邀请预览不可用，请重试。"));
            if (!temporary) return true;
            // Continuations run asynchronously, so the awaiting code does not resume inline inside
            // the button handler or CloseModal.
            var modalResult = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var panel = OpenModal(T("临时成员邀请"), 460);
            var scope = CaptureSurfaceContext();
            UiKit.Label(panel, T("所有设备断开连接后，短暂重连宽限结束时会移除此服务器的成员资格。管理者分配非默认服务器身份组后可永久保留。"));
            // Closing the modal any other way, including Cancel, resolves the result as false;
            // TrySetResult ignores later attempts.
            _modalClosed = () => modalResult.TrySetResult(false);
            UiKit.Button(panel, T("我了解并同意以临时成员身份加入"), () =>
            {
                // Consent counts only while both the caller and this modal are still current;
                // otherwise it resolves false, and the modal is closed only if it is still this
                // one.
                if (current() && scope.ModalCurrent(this)) { modalResult.TrySetResult(true); CloseModal(); }
                else { modalResult.TrySetResult(false); if (scope.ModalCurrent(this)) CloseModal(); }
                return Task.CompletedTask;
            }, primary: true);
            UiKit.Button(panel, T("取消"), () => { if (scope.ModalCurrent(this)) CloseModal(); return Task.CompletedTask; });
            // Current state is checked again after the user answers, because the dialog may stay
            // open for a long time.
            return await modalResult.Task && current();
        }

        private void AddThemeSelector(Panel panel)
        {
            UiKit.Label(panel, T("主题 · 选择后立即应用"));
            // Seven themes in three columns give three rows, the last holding one card.
            var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 4, 0, 16) };
            var cards = new Dictionary<string, Border>();
            // Text colour is intentionally independent from the accent colour shown by the preview.
            foreach (var (key, name, description) in new[]
            {
                ("nebula", T("祈 · 星雾"), T("蓝灰与淡紫")),
                ("midnight", T("午夜潮汐"), T("深蓝与青绿")),
                ("classic", T("经典深色"), T("中性深灰")),
                ("forest", T("静谧森林"), T("墨绿与苔色")),
                ("rose", T("暮色玫瑰"), T("低饱和暖粉")),
                ("graphite", T("石墨黑"), T("沉静黑灰")),
                ("pearl", T("珍珠浅白"), T("柔白与浅灰"))
            })
            {
                var panelStack = new StackPanel();
                panelStack.Children.Add(new Border { Height = 64, CornerRadius = new CornerRadius(5), Background = ThemePalette.Backdrop(key), Margin = new Thickness(0, 0, 0, 9) });
                panelStack.Children.Add(UiKit.Text(name, 14, "#F2F3F5", true));
                panelStack.Children.Add(UiKit.Text(description, 11, "#949BA4", false));
                var themeCard = new Border { Child = panelStack, Padding = new Thickness(9), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(2) };
                cards[key] = themeCard;
                var selector = new Button { Content = themeCard, Padding = new Thickness(0), Margin = new Thickness(0, 0, 8, 10), Background = Brushes.Transparent, HorizontalContentAlignment = HorizontalAlignment.Stretch, ToolTip = name };
                System.Windows.Automation.AutomationProperties.SetName(selector, name);
                // A click persists the key, applies it at once, and re-borders every card so
                // exactly one is highlighted.
                selector.Click += (_, _) => { _settings.Theme = key; _settings.Save(); ThemePalette.Apply(key); foreach (var card in cards) card.Value.BorderBrush = card.Key == key ? UiKit.Brush("#F2F3F5") : UiKit.Brush("#575F73"); };
                grid.Children.Add(selector);
            }
            // Mark the persisted choice when creating the dialog.
            foreach (var card in cards) card.Value.BorderBrush = card.Key == (_settings.Theme ?? "nebula") ? UiKit.Brush("#F2F3F5") : UiKit.Brush("#575F73");
            panel.Children.Add(grid);
        }

        private void UpdateThreadNewReplies()
        {
            var label = _threadNewRepliesLabel;
            if (label == null) return;
            // The label is hidden whenever no new reply ids are pending.
            label.Text = F("有 {0} 条新回复，选择“返回最新消息”查看。", _threadNewReplyIds.Count);
            label.Visibility = _threadNewReplyIds.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ReceiveThreadMessage(JsonNode? data, bool update)
        {
            // Publish events also drive a non-thread read projection, and those
            // updates may target the same channel/root ID. Only the current
            // thread's own read view is a legitimate consumer here.
            var scope = _threadReadScope;
            // Events are ignored unless the current thread view is readable, its root still
            // exists, its scope is current, and the message belongs to its channel and root.
            if (scope == null || scope.ReadDenied || scope.RootDeleted || !scope.Current()
                || Json.Int(data!["channelId"]) != scope.Channel
                || Json.Int(data["parentMessageId"]) != scope.Root) return;
            var existing = _threadMessages.FirstOrDefault(m => m.Id == Json.Int(data["id"]));
            // A known message is replaced in place, with the incoming data merged into the
            // existing data through the attachment merge.
            if (existing != null) _threadMessages[_threadMessages.IndexOf(existing)] = ReplaceLiveMessage(existing, MessageChangeJournal.MergeAttachmentUpdate(existing.Data!, data));
            else if (!update && !_threadHistoryDetached) _threadMessages.Add(MakeMessage(data));
            else { if (!update) { _threadNewReplyIds.Add(Json.Int(data["id"])); UpdateThreadNewReplies(); } return; }
            // Grouping is recomputed after each insertion or replacement, because neighbouring
            // messages may now group differently.
            ApplyMessageGrouping(_threadMessages);
        }

}
