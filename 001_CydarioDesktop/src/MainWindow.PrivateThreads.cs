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
