/*
 * Supplies the helpers MainWindow uses to edit voice and video settings, run private voice calls
 * and keep private discussion panels in step with the server. VoiceSettingsEditor reads the
 * settings controls into die's settings, applies push-to-talk and then saves. The call helpers
 * share the window's call state: the listener only forwards events from the active connection, and
 * the call surface checks CallCurrent after every await so a stale modal cannot act on a newer
 * call. PrivateThreadSurface compares string snapshots of permission data to decide which panels
 * are visible, editable or marked as outdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

public partial class MainWindow
{
    sealed partial class VoiceSettingsEditor
    {
        internal bool IsPushToTalkKey(Choice k) => k.Id == die._settings.PushToTalkKey;

        /// <summary>
        /// Rebuilds the label from the slider value, and the "0" format rounds it to whole
        /// milliseconds, so 250.4 shows as 250 ms.
        /// </summary>
        internal void ReleaseDelayChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            releaseLabel.Text = Localization.T("松键延迟") + $" · {releaseDelay.Value:0} ms";
        }

        /// <summary>
        /// The release delay only matters while push-to-talk is on, so this handler and the
        /// unchecked one tie the slider's enabled state to the checkbox.
        /// </summary>
        internal void PushToTalkChecked(object sender, RoutedEventArgs e)
        {
            releaseDelay.IsEnabled = true;
        }

        internal void PushToTalkUnchecked(object sender, RoutedEventArgs e)
        {
            releaseDelay.IsEnabled = false;
        }

        internal bool IsSavedEncoder(AudioDevice x) => x.Id == die._settings.Encoder;

        internal bool IsSavedSmoothing(Choice o) => o.Id == die._settings.ScreenPlayoutMilliseconds;

        /// <summary>
        /// The probe is awaited with no cancellation token, and the selected encoder is cast
        /// without a null check, so a selection must exist. Both the text and the colour follow
        /// probe.Available, and Detail is appended in either case.
        /// </summary>
        internal async Task ProbeEncoderAsync()
        {
            report.Text = Localization.T("正在检测…");
            EncoderProbe probe = await NativeCapture.ProbeScreenAsync(((AudioDevice)encoder.SelectedItem).Id, default);
            report.Foreground = ThemePalette.TextColor(probe.Available ? "#A7D9BA" : "#F2A6A6");
            report.Text = probe.Available ? Localization.T("可用 · ") + probe.Detail : Localization.T("不可用 · ") + probe.Detail;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. Every SelectedItem is cast directly, so
        /// each combo box needs a selection. A null one throws partway through, after the earlier
        /// fields have already changed in memory and before Save writes anything.
        /// </summary>
        internal Task Save()
        {
            die._settings.ScreenPlayoutMilliseconds = ((Choice)smoothing.SelectedItem).Id;
            die._settings.VoiceBitrateKbps = (int)voiceQuality.SelectedItem;
            die._settings.ApplicationBitrateKbps = (int)applicationQuality.SelectedItem;
            die._settings.NoiseSuppression = noise.IsChecked.GetValueOrDefault();
            die._settings.NoiseSuppressionDb = (int)noiseStrength.Value;
            die._settings.EchoCancellation = echo.IsChecked.GetValueOrDefault();
            die._settings.VoiceThreshold = threshold.Value;
            die._settings.PushToTalk = ptt.IsChecked.GetValueOrDefault();
            die._settings.PushToTalkKey = ((Choice)pttKey.SelectedItem).Id;
            die._settings.PushToTalkReleaseDelayMs = (int)releaseDelay.Value;
            // This runs only after all four push-to-talk fields are assigned, so it sees the new
            // switch, key and delay together.
            die.UpdatePushToTalk();
            die._settings.CameraDevice = ((AudioDevice)camera.SelectedItem).Id;
            die._settings.InputDevice = ((AudioDevice)input.SelectedItem).Id;
            die._settings.OutputDevice = ((AudioDevice)output.SelectedItem).Id;
            die._settings.OutputVolume = volume.Value;
            die._settings.MicrophoneGain = gain.Value;
            die._settings.Encoder = ((AudioDevice)encoder.SelectedItem).Id;
            die._settings.ShareHeight = (int)height.SelectedItem;
            die._settings.ShareFps = (int)fps.SelectedItem;
            // The chosen value is multiplied by 1000 before it is stored as kbps, so 8 is stored
            // as 8000.
            die._settings.ShareBitrateKbps = (int)bitrate.SelectedItem * 1000;
            // The settings are written and the notice shown only after every field has been
            // assigned.
            die._settings.Save();
            die.Notice(Localization.T("语音与视频设置已保存。"), NoticeKind.Info);
            return Task.CompletedTask;
        }
    }

    sealed class DeviceSelection
    {
        public string? inputId;
        public string? outputId;

        /// <summary>
        /// A null remembered id is compared as an empty string, so the comparison never sees null.
        /// </summary>
        internal bool IsInput(AudioDevice d) => d.Id == (inputId ?? "");

        internal bool IsOutput(AudioDevice d) => d.Id == (outputId ?? "");
    }

    sealed class PrivateCallListener
    {
        public MainWindow window;
        public ServerConnection connection;

        /// <summary>
        /// Both the connection check and the handling run inside window.Ui. An event from a
        /// connection that is no longer window._server is therefore dropped and never applied to
        /// the newer server's call state.
        /// </summary>
        internal void OnPrivateCall(JsonNode n)
        {
            window.Ui(() =>
            {
                if (window._server == connection)
                    window.Safe(() => window.ReceivePrivateCallAsync(n, null), false, null);
            });
        }
    }

    sealed class PrivateCallSurface
    {
        public ServerConnection? connection;
        public MainWindow window;
        public int account;
        public string id;
        public PrivateCallUiActions? actions;
        public JsonNode call;
        public int peer;
        public string title;
        public string state;
        public bool incoming;

        /// <summary>
        /// The surface is valid only while the same connection and the same own account are active
        /// as when it was built.
        /// </summary>
        internal bool SessionCurrent() => connection == window._server && account == window._ownId;

        /// <summary>
        /// This also requires that the window's active call has this surface's id and is not listed
        /// in _endedPrivateCalls. A missing "id" reads as "", and a missing call gives null.
        /// </summary>
        internal bool CallCurrent()
        {
            if (SessionCurrent())
            {
                string? currentId = window._privateCall == null ? null : Json.Str(window._privateCall["id"], "");
                if (currentId == id)
                    return !window._endedPrivateCalls.Contains(id);
            }
            return false;
        }

        /// <summary>
        /// With no actions, the request goes straight to the connection, and a disconnected state
        /// returns a faulted task instead of throwing, so the error appears where the task is
        /// awaited. With actions, the callId is sent as a JsonObject.
        /// </summary>
        internal Task<JsonNode> MutateCallAsync(string route)
        {
            if (actions == null)
            {
                if (!(connection?.Connected ?? false))
                    return Task.FromException<JsonNode>(new InvalidOperationException(Localization.T("尚未连接服务器。")));
                return connection.MutateAsync(route, new { callId = id }, default);
            }
            return actions.Mutate(route, new JsonObject { ["callId"] = id });
        }

        /// <summary>
        /// On each tick the ring plays again while the active call is "ringing" and is not being
        /// ended here. Any other state, including no call, stops the timer. The ! holds because
        /// callState is only "ringing" when a call exists.
        /// </summary>
        internal void RingTimerTick(object? sender, EventArgs e)
        {
            string? callState = window._privateCall == null ? null : Json.Str(window._privateCall["state"], "");
            if (callState == "ringing" && window._endingPrivateCall != Json.Str(window._privateCall!["id"], ""))
            {
                window.PlaySound(NotificationTone.CallRing, false, null);
                return;
            }
            window._callRingTimer.Stop();
        }

        /// <summary>
        /// The voice channel is left only when the current or the desired voice channel is the
        /// call's channel, so an unrelated channel is kept. A missing channelId reads as 0.
        /// </summary>
        internal Task LeaveCallVoiceAsync()
        {
            int callChannel = Json.Int(call["channelId"], 0);
            if (window._voice?.ChannelId != callChannel && window._desiredVoiceChannel?.Id != callChannel)
                return Task.CompletedTask;
            return window.LeaveVoiceAsync(false);
        }

        internal void Render(bool connecting)
        {
            StackPanel panel = window.OpenModal(Localization.T("语音通话"), 460, false);
            window._privateCallHost = window._modalHost;
            panel.Children.Add(new RemoteImage { OwnerId = peer, File = window._users.GetValueOrDefault(peer)?["avatar"], Width = 80, Height = 80, Margin = new Thickness(0, 8, 0, 18) });
            UiKit.Heading(panel, title, null);
            // Checks run in order: ending here, ringing (incoming or outgoing), connecting,
            // connected. For example, an "active" call with connecting true shows the connecting
            // text unless it is being ended.
            TextBlock statusText = UiKit.Text(window._endingPrivateCall == id ? Localization.T("本机已挂断，请重试结束通话。") : state == "ringing" ? incoming ? Localization.T("邀请你进行语音通话") : Localization.T("正在呼叫…") : connecting ? Localization.T("正在连接语音…") : Localization.T("通话已连接"), 13, "#F2F3F5", false);
            panel.Children.Add(statusText);
            // Names are listed only for group calls whose active call carries a
            // groupParticipantIds array. An unreadable id becomes 0.
            if (Json.Str(call["kind"], "") == "group" && window._privateCall?["groupParticipantIds"] is JsonArray participants)
                UiKit.Label(panel, string.Join(" · ", participants.Select(n => window.UserName(Json.Int(n, 0)))));
            if (state == "ringing" && incoming && window._endingPrivateCall != id)
                UiKit.Button(panel, Localization.T("接听"), Accept, true);
            if (state == "active" && !connecting && window._endingPrivateCall != id)
            {
                UiKit.Button(panel, Localization.T("开关麦克风"), () =>
                {
                    // CallCurrent is checked again at click time, because the modal can outlive
                    // the call.
                    if (CallCurrent()) window.Mute_Click(window, new RoutedEventArgs());
                    return Task.CompletedTask;
                }, false);
                UiKit.Button(panel, Localization.T("开关耳机"), () =>
                {
                    if (CallCurrent()) window.Deafen_Click(window, new RoutedEventArgs());
                    return Task.CompletedTask;
                }, false);
            }
            // The decline and hang-up labels both run End.
            UiKit.Button(panel, state == "ringing" && incoming ? Localization.T("拒绝") : Localization.T("挂断"), End, false);

            async Task Accept()
            {
                // Add returns false when the id is already pending, so a double click accepts only
                // once.
                if (!CallCurrent() || window._endingPrivateCall == id || !window._privateCallAcceptPending.Add(id)) return;
                panel.IsEnabled = false;
                try
                {
                    // Any existing voice session is left first. CallCurrent is checked again after
                    // each await, because the call can change while waiting.
                    if (window._voice != null) await window.LeaveVoiceAsync(false);
                    if (!CallCurrent()) return;
                    JsonNode accepted = await MutateCallAsync("calls.accept");
                    if (CallCurrent()) await window.ReceivePrivateCallAsync(accepted, actions);
                }
                finally
                {
                    // This runs even when accepting fails, so a later accept is not blocked and
                    // the panel is enabled again.
                    window._privateCallAcceptPending.Remove(id);
                    panel.IsEnabled = true;
                }
            }

            async Task End()
            {
                // The same duplicate guard applies, using _privateCallEndPending.
                if (!CallCurrent() || !window._privateCallEndPending.Add(id)) return;
                panel.IsEnabled = false;
                // This is set before any await, so re-renders and the ring timer see at once that
                // the call is ending.
                window._endingPrivateCall = id;
                window._callRingTimer.Stop();
                try
                {
                    try
                    {
                        // A voice join still in progress is cancelled before voice is left, so it
                        // cannot rejoin the call's channel.
                        window._privateCallJoinCancellation?.Cancel();
                        await LeaveCallVoiceAsync();
                        statusText.Text = state == "active" ? Localization.T("本机已挂断，请重试结束通话。") : Localization.T("正在结束通话…");
                        if (!CallCurrent()) return;
                        try
                        {
                            // A NOT_FOUND or BAD_REQUEST reply is ignored and the call is still
                            // ended locally. Other errors go to the outer catch.
                            await MutateCallAsync("calls.end");
                        }
                        catch (RpcException ex) when (ex.Code == "NOT_FOUND" || ex.Code == "BAD_REQUEST")
                        {
                        }
                        if (!CallCurrent()) return;
                        // A deep clone leaves the stored call unchanged. _callEpoch and
                        // _callRevision are removed before the copy is marked "ended" and handed
                        // on.
                        JsonNode ended = call.DeepClone();
                        ended.AsObject().Remove("_callEpoch");
                        ended.AsObject().Remove("_callRevision");
                        ended["state"] = "ended";
                        await window.ReceivePrivateCallAsync(ended, actions);
                    }
                    catch
                    {
                        // _endingPrivateCall stays set after a failure, so a re-render shows the
                        // retry status. The exception is then rethrown to the caller.
                        if (CallCurrent()) statusText.Text = Localization.T("结束通话失败，请重试。");
                        throw;
                    }
                }
                finally
                {
                    window._privateCallEndPending.Remove(id);
                    panel.IsEnabled = true;
                }
            }
        }
    }

    sealed class PrivateCallNavigation
    {
        public int channel;
        public PrivateCallSurface call;

        /// <summary>
        /// The caller's currency check is passed through unchanged, with no message id.
        /// </summary>
        internal Task NavigateAsync(Func<bool> current) => call.window.NavigateToMessageAsync(channel, null, current);
    }

    sealed partial class PrivateThreadSurface
    {
        public SurfaceContext context;
        public MainWindow window;
        public ServerConnection? connection;
        public int channelId;
        public JsonNode? detail;
        public bool directoryFresh;
        public string? directoryAuthorization;
        public string? detailAuthorization;
        public bool detailConflict;
        public StackPanel list;
        public StackPanel detailPanel;
        public StackPanel createPanel;
        public JsonNode? directory;
        public TextBlock changedNotice;
        public Action refreshState;
        public TextBlock capacity;
        public HashSet<int> selected;
        public StackPanel choices;
        public TextBox memberFilter;
        public bool pending;
        public StackPanel panel;
        public TextBlock? error;
        public TextBox? detailName;
        public TextBlock? selectionNotice;
        public (int, bool, bool)? committedRefresh;
        public CheckBox? showArchived;
        public TextBox? discussionSearch;
        public TextBox? name;
        public StackPanel? discardFooter;
        public IInputElement? previousDraftFocus;
        public Button? keepEditing;

        /// <summary>
        /// A directory is current only while this modal is shown, the connection is unchanged, the
        /// server supports "privateThreads" and the channel still allows VIEW_CHANNEL.
        /// </summary>
        internal bool DirectoryCurrent() => context.ModalCurrent(window) && connection == window._server && window.SupportsServerFeature("privateThreads") && window.ChannelAllows(channelId, "VIEW_CHANNEL");

        internal bool SessionCurrent() => context.SameSession(window) && connection == window._server;

        /// <summary>
        /// True only when this surface's modal is still the one on screen but its directory is no
        /// longer current.
        /// </summary>
        internal bool ModalStale() => window._modalHost == context.Modal && !DirectoryCurrent();

        /// <summary>
        /// Joins the JSON text of the bootstrap permissions, roles and communities with each
        /// channel's id:privateDiscussion pair. Missing parts become empty. Any textual change,
        /// even reordering, makes later snapshots unequal.
        /// </summary>
        internal string AuthorizationSnapshot() => string.Join("|",
            window._bootstrap?["channelPermissions"]?.ToJsonString(),
            window._bootstrap?["roles"]?.ToJsonString(),
            window._bootstrap?["communities"]?.ToJsonString(),
            string.Join(";", window._allChannels.Select(c => Json.Int(c["id"], 0).ToString() + ":" + c["privateDiscussion"]?.ToJsonString())));

        /// <summary>
        /// With no detail nothing can be stale. Otherwise it is stale when the directory is not
        /// fresh, either stored snapshot differs from now, a conflict is flagged, the channel has
        /// lost its privateDiscussion, or the channel's revision is higher. For example, detail 3
        /// against channel 4 is stale, while 3 against 3 is not.
        /// </summary>
        internal bool DetailStale()
        {
            if (detail == null) return false;
            int id = Json.Int(detail["thread"]!["channelId"], 0);
            JsonNode? current = window._allChannels.FirstOrDefault(c => Json.Int(c["id"], 0) == id);
            int? revision = current?["privateDiscussion"] is { } discussion ? Json.Int(discussion["revision"], 0) : null;
            return !directoryFresh || directoryAuthorization != AuthorizationSnapshot() || detailAuthorization != AuthorizationSnapshot() || detailConflict ||
                !revision.HasValue || revision.Value > Json.Int(detail["thread"]!["revision"], 0);
        }

        internal void RefreshState()
        {
            // Nothing is changed once the modal has been replaced or the connection has switched.
            if (!context.ModalCurrent(window) || connection != window._server) return;
            bool currentDirectory = DirectoryCurrent() && directoryAuthorization == AuthorizationSnapshot();
            list.Visibility = currentDirectory ? Visibility.Visible : Visibility.Collapsed;
            detailPanel.Visibility = currentDirectory && detailAuthorization == AuthorizationSnapshot() ? Visibility.Visible : Visibility.Collapsed;
            createPanel.Visibility = currentDirectory && Json.Bool(directory?["canCreate"], false) ? Visibility.Visible : Visibility.Collapsed;
            // A stale detail stays visible but is disabled rather than collapsed, so text already
            // typed into it is kept while the notice is shown.
            bool readOnly = DetailStale() || !currentDirectory;
            detailPanel.IsEnabled = !readOnly;
            // Creating also needs a fresh directory, not just a current one.
            createPanel.IsEnabled = directoryFresh && currentDirectory;
            changedNotice.Text = readOnly ? Localization.T("讨论串已在其他地方更新，请刷新后继续。未保存的输入会保留。") : "";
        }

        internal void PanelUnloaded(object sender, RoutedEventArgs e)
        {
            // The callback is cleared only if it is still this surface's, so a newer panel's
            // callback is not removed.
            if (ReferenceEquals(window._privateDiscussionStateChanged, refreshState))
                window._privateDiscussionStateChanged = null;
        }

        internal void RefreshCapacity()
        {
            // The +1 counts the user, so 49 others reach the total of 50. Checked boxes stay
            // enabled so they can be unchecked. With 48 selected, others can still be checked. At
            // 49, every unchecked box is disabled.
            capacity.Text = Localization.F("成员 {0}/50（包含你自己）", selected.Count + 1);
            foreach (CheckBox toggle in choices.Children.OfType<CheckBox>())
                toggle.IsEnabled = toggle.IsChecked.GetValueOrDefault() || selected.Count < 49;
        }

        // 过滤器只改变可见性，已授权快照的成员集合不受影响。
        internal void ApplyMemberFilter()
        {
            // Matching uses the trimmed filter text, ignoring case in the current culture. An
            // empty filter shows every box, because Contains("") is true.
            foreach (CheckBox toggle in choices.Children.OfType<CheckBox>())
                toggle.Visibility = (toggle.Content?.ToString() ?? "").Contains(memberFilter.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void MemberFilterChanged(object sender, TextChangedEventArgs e) => ApplyMemberFilter();

        internal void SearchChanged(object sender, TextChangedEventArgs e) => dla();

        internal void ArchivedChanged(object sender, RoutedEventArgs e) => dla();
    }
}
