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
}
