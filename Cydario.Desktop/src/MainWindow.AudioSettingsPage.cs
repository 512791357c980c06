/*
 * Builds the voice, camera and screen-share settings form and copies its controls into _settings
 * on save, tears down a signed-in session on logout, starts or resumes private calls, runs the
 * private discussion-thread dialog, and drives the profile image pick, crop and upload flow. Most
 * async paths snapshot the current connection, account or surface context before awaiting and
 * check it again afterwards, dropping the result quietly when the session or form has changed in
 * the meantime. _settingsFormGeneration is shared: the save button increments it, and
 * CaptureImageContext compares against it, so saving the form makes any image upload started from
 * that form stale.
 */
using HtmlAgilityPack;
using Cydario.Core;
using Cydario.Core.Media;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using DataFormats = System.Windows.DataFormats;
using Image = System.Windows.Controls.Image;
using Rect = System.Windows.Rect;
using Style = System.Windows.Style;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Fills the first panel with device pickers, then reassigns panel to each new section returned
    /// by AddSettingsSection. All controls are locals captured by the save button closure, and
    /// within this method only that closure writes _settings.
    /// </summary>
    private void RenderAudioSettings(Panel panel)
    {
        UiKit.Heading(panel, Localization.T("语音"), Localization.T("选择麦克风和扬声器，在加入通话前测试自己的声音。"));
        // The anchor is keyed by the localized heading text, so any lookup has to use the same
        // localized string.
        _settingsAnchors[Localization.T("语音")] = panel;
        // SafeAudioDevices receives the saved id; if no listed device has that id, FirstOrDefault
        // yields null and the picker starts with nothing selected.
        var inputs = SafeAudioDevices(true, _settings.InputDevice);
        var outputs = SafeAudioDevices(false, _settings.OutputDevice);
        var (inputColumn, outputColumn) = SettingsColumns(panel);
        var input = UiKit.Select(inputColumn, Localization.T("输入设备"), inputs, inputs.FirstOrDefault(item => item.Id == _settings.InputDevice));
        var output = UiKit.Select(outputColumn, Localization.T("输出设备"), outputs, outputs.FirstOrDefault(item => item.Id == _settings.OutputDevice));
        var (gainColumn, volumeColumn) = SettingsColumns(panel);
        var gain = AudioVolume(gainColumn, Localization.T("麦克风音量"), _settings.MicrophoneGain);
        var volume = AudioVolume(volumeColumn, Localization.T("扬声器音量"), _settings.OutputVolume);
        // Re-enumerates devices through SafeAudioDevices and restores the previous choice by
        // id. If that device is gone it falls back to the first device, or to null when the list
        // is empty.
        UiKit.Button(panel, Localization.T("刷新设备列表"), async () =>
        {
            var inputId = input.SelectedValue?.Id;
            var outputId = output.SelectedValue?.Id;
            var newInputs = SafeAudioDevices(true, inputId ?? "");
            var newOutputs = SafeAudioDevices(false, outputId ?? "");
            UiKit.SetItems(input, newInputs);
            UiKit.SetItems(output, newOutputs);
            input.SelectedValue = newInputs.FirstOrDefault(item => item.Id == inputId) ?? newInputs.FirstOrDefault();
            output.SelectedValue = newOutputs.FirstOrDefault(item => item.Id == outputId) ?? newOutputs.FirstOrDefault();
            // The lambda does no real waiting; this await only satisfies the async delegate
            // signature.
            await Task.CompletedTask;
        }).HorizontalAlignment = HorizontalAlignment.Left;

        panel = AddSettingsSection(Localization.T("麦克风处理"), Localization.T("调整降噪、回声消除与说话方式。"));
        // The saved bitrate passes through AudioQuality.Voice before it is matched against the
        // 64/96/128 options, and the save handler applies the same call to the chosen value.
        var voiceQuality = UiKit.Select(panel, Localization.T("语音音质（kbps）"), new[] { 64, 96, 128 }, AudioQuality.Voice(_settings.VoiceBitrateKbps));
        var applicationQuality = UiKit.Select(panel, Localization.T("共享声音音质（kbps）"), new[] { 160, 192, 256, 320 }, AudioQuality.Application(_settings.ApplicationBitrateKbps));
        UiKit.Label(panel, Localization.T("默认语音 64、共享声音 160。更高档位占用更多带宽，重新加入语音后生效。"));
        var noise = UiKit.Toggle(panel, Localization.T("背景降噪"), _settings.NoiseSuppression);
        var echo = UiKit.Toggle(panel, Localization.T("回声消除"), _settings.EchoCancellation);
        // Range 10–40 in steps of 5. It is enabled only while the noise-suppression toggle is
        // checked, and the handlers below keep that in sync. Saving stores its value even while it
        // is disabled.
        var noiseStrength = new Slider { Minimum = 10, Maximum = 40, TickFrequency = 5, IsSnapToTickEnabled = true, Value = _settings.NoiseSuppressionDb, IsEnabled = noise.IsChecked == true };
        UiKit.Label(panel, Localization.T("降噪强度（右侧更强）"));
        panel.Children.Add(noiseStrength);
        UiKit.Label(panel, Localization.T("用于风扇、空调等持续底噪；过强可能影响轻声说话。"));
        noise.Checked += (_, _) => noiseStrength.IsEnabled = true;
        noise.Unchecked += (_, _) => noiseStrength.IsEnabled = false;
        // The check receives the live controls rather than _settings, so it runs on selections
        // that have not been saved yet.
        AddMicrophoneCheck(panel, input, output, gain, volume, noise, noiseStrength);
        // Range −80 to −20 with no snapping. Save rounds the value, so −47.6 is stored as −48.
        var threshold = new Slider { Minimum = -80, Maximum = -20, Value = _settings.VoiceThreshold, IsMoveToPointEnabled = true };
        UiKit.Label(panel, Localization.T("语音激活灵敏度（左侧更灵敏）"));
        panel.Children.Add(threshold);

        var ptt = UiKit.Toggle(panel, Localization.T("按键说话"), _settings.PushToTalk);
        // Each Choice pairs the stored PushToTalkKey integer with a display label. A saved key
        // that is not in this list leaves the picker empty, and save then falls back to 86, the
        // "V" entry.
        Choice[] gestures = [new(86, "V"), new(119, "F8"), new(164, Localization.T("左 Alt")), new(5, Localization.T("鼠标侧键 1")), new(6, Localization.T("鼠标侧键 2"))];
        var pttKey = UiKit.Select(panel, Localization.T("说话按键"), gestures, gestures.FirstOrDefault(item => item.Id == _settings.PushToTalkKey));
        UiKit.Label(panel, Localization.T("可在游戏后台按键说话；在 Cydario 输入框编辑时暂停。切换语音、按键或重新连接后，请松开再按。"));
        // Range 0–2000 ms in 50 ms steps, enabled only while push-to-talk is checked. The label
        // above it is rewritten on every value change and shows no decimals.
        var releaseDelay = new Slider { Minimum = 0, Maximum = 2000, TickFrequency = 50, IsSnapToTickEnabled = true, Value = _settings.PushToTalkReleaseDelayMs, IsEnabled = ptt.IsChecked == true };
        var releaseLabel = UiKit.Text($"{Localization.T("松键延迟")} · {releaseDelay.Value:0} ms", 12, "#949BA4", false);
        releaseLabel.Margin = new Thickness(0, 16, 0, 8);
        panel.Children.Add(releaseLabel);
        // The visible caption is a separate TextBlock, so the automation name is what gives the
        // slider an accessible name.
        AutomationProperties.SetName(releaseDelay, Localization.T("松键延迟"));
        releaseDelay.ValueChanged += (_, _) => releaseLabel.Text = $"{Localization.T("松键延迟")} · {releaseDelay.Value:0} ms";
        ptt.Checked += (_, _) => releaseDelay.IsEnabled = true;
        ptt.Unchecked += (_, _) => releaseDelay.IsEnabled = false;
        panel.Children.Add(releaseDelay);
        UiKit.Label(panel, Localization.T("松开按键后短暂保留语音尾音；静音、断线或编辑文字时立即停止。"));

        panel = AddSettingsSection(Localization.T("摄像头"), Localization.T("选择在视频通话中使用的摄像头。"));
        var camera = AddCameraSelector(panel);

        panel = AddSettingsSection(Localization.T("屏幕共享"), Localization.T("使用显卡编码，共享清晰度与帧率独立设置。"));
        // AudioDevice is reused here as a plain id/label pair. The id is what gets saved to
        // Encoder, and "auto" is the fallback.
        Cydario.Core.Media.AudioDevice[] encoders = [new("auto", Localization.T("自动选择（推荐）")), new("h264_nvenc", "NVIDIA NVENC"), new("h264_nvenc_compat", Localization.T("NVIDIA NVENC（旧驱动兼容）")), new("h264_qsv", "Intel Quick Sync"), new("h264_amf", "AMD AMF")];
        var encoder = UiKit.Select(panel, Localization.T("共享编码器"), encoders, encoders.FirstOrDefault(item => item.Id == _settings.Encoder));
        var (heightColumn, fpsColumn) = SettingsColumns(panel);
        var height = UiKit.Select(heightColumn, Localization.T("共享清晰度"), new[] { 720, 1080, 1440, 2160 }, _settings.ShareHeight);
        var fps = UiKit.Select(fpsColumn, Localization.T("共享帧率"), new[] { 30, 60 }, _settings.ShareFps);
        // Bitrate is stored in kbps but offered in Mbps: a saved 8000 selects 8, a saved 5000 maps
        // to 5 and matches no option, and choosing 12 saves 12000.
        var bitrate = UiKit.Select(panel, Localization.T("共享码率（Mbps）"), new[] { 4, 6, 8, 12, 16, 24 }, _settings.ShareBitrateKbps / 1000);
        Choice[] smoothingChoices = [
            new Choice(0, Localization.T("关闭（最低延迟）")),
            new Choice(33, Localization.T("轻度 · 33 毫秒")),
            new Choice(67, Localization.T("平滑 · 67 毫秒（默认）"))];
        // If the saved smoothing value is not one of the three options, the 67 ms entry is
        // preselected.
        var smoothing = UiKit.Select(panel, Localization.T("观看平滑缓冲"), smoothingChoices,
            smoothingChoices.FirstOrDefault(choice => choice.Id == _settings.ScreenPlayoutMilliseconds) ?? smoothingChoices[2]);
        UiKit.Label(panel, Localization.T("默认使用 67 毫秒平滑缓冲；共享带声音时预留最多 100 毫秒以校准音画。频道语音和共享者码率不变，下次开始观看生效。"));
        var report = UiKit.Text("", 12, "#A7D9BA", false);
        // Shows progress text, then probes the chosen share encoder; the report tells whether it is
        // available, with the probe's detail either way.
        UiKit.Button(panel, Localization.T("检测硬件编码"), async () =>
        {
            try
            {
                report.Text = Localization.T("正在检测…");
                var probe = await Cydario.Core.Media.NativeCapture.ProbeScreenAsync(encoder.SelectedValue?.Id ?? "auto");
                // The settings context is rechecked after the await, so a probe from a connection
                // that has since changed is never shown.
                if (!SettingsContextCurrent)
                {
                    report.Text = Localization.T("连接已更改，请重试。");
                    return;
                }
                report.Text = (probe.Available ? Localization.T("可用 · ") : Localization.T("不可用 · ")) + probe.Detail;
            }
            catch (Exception ex) when (SettingsContextCurrent)
            {
                report.Text = $"{Localization.T("检测失败：")}{ex.Message}";
            }
            catch when (!SettingsContextCurrent)
            {
                report.Text = Localization.T("连接已更改，请重试。");
            }
        });
        panel.Children.Add(report);
        UiKit.Label(panel, Localization.T("麦克风与输出设备切换自动生效；音质等设置重新加入语音后生效，共享设置下次开始共享后生效。"));
        UiKit.Button(panel, Localization.T("保存语音与视频设置"), async () =>
        {
            // A stale settings context makes the save a silent no-op, and nothing is written.
            if (!SettingsContextCurrent)
            {
                return;
            }

            // Each control is copied into _settings. An empty picker stores "" for devices, or the
            // listed default for numeric and encoder values.
            _settings.InputDevice = input.SelectedValue?.Id ?? "";
            _settings.OutputDevice = output.SelectedValue?.Id ?? "";
            _settings.MicrophoneGain = Math.Round(gain.Value, 2);
            _settings.OutputVolume = Math.Round(volume.Value, 2);
            _settings.NoiseSuppression = noise.IsChecked == true;
            _settings.NoiseSuppressionDb = (int)noiseStrength.Value;
            _settings.EchoCancellation = echo.IsChecked == true;
            // AudioQuality snaps an empty choice to its default, 64 for voice and 160 for
            // application sound.
            _settings.VoiceBitrateKbps = AudioQuality.Voice((int)(voiceQuality.SelectedValue ?? 0));
            _settings.ApplicationBitrateKbps = AudioQuality.Application((int)(applicationQuality.SelectedValue ?? 0));
            _settings.VoiceThreshold = Math.Round(threshold.Value);
            _settings.PushToTalk = ptt.IsChecked == true;
            _settings.PushToTalkKey = pttKey.SelectedValue?.Id ?? 86;
            _settings.PushToTalkReleaseDelayMs = (int)releaseDelay.Value;
            // Push-to-talk follows the new switch, key and delay together.
            UpdatePushToTalk();
            _settings.CameraDevice = (camera.SelectedItem as Cydario.Core.Media.AudioDevice)?.Id ?? "";
            // The fallbacks apply only when nothing is selected: 1080 height, 60 fps and 8 Mbps
            // (8000 kbps).
            _settings.ShareHeight = (int)(height.SelectedValue ?? 1080);
            _settings.ShareFps = (int)(fps.SelectedValue ?? 60);
            _settings.ShareBitrateKbps = ((int)(bitrate.SelectedValue ?? 8)) * 1000;
            _settings.Encoder = encoder.SelectedValue?.Id ?? "auto";
            _settings.ScreenPlayoutMilliseconds = smoothing.SelectedValue?.Id ?? smoothingChoices[2].Id;
            _settings.Save();
            // Post-increment: the first save sees 0 and shows the success notice, while later
            // saves see 1 or more and show the info notice. The increment also makes image
            // contexts captured from this form stale.
            if (_settingsFormGeneration++ > 0)
                Notice(Localization.T("音频、音质、共享方式等变更请重新加入语音；摄像头、共享清晰度与帧率将在下次开始征集时自动生效。"), NoticeKind.Info);
            else
                Notice(Localization.T("已保存。音频请重新加入语音，视频设置将在下次开始征集时自动生效。"), NoticeKind.Success);
            await Task.CompletedTask;
        }, true);
    }

    /// <summary>
    /// Logout order matters. The token is cleared and social navigation is invalidated first, then
    /// attachments of the old connection are retired and session surfaces dismissed, before any
    /// awaited teardown. _token is nulled again after the awaited steps.
    /// </summary>
    private async Task LogoutAsync()
    {
        _token = null;
        _socialNavigationGeneration++;
        var retiredServer = _server;
        if (retiredServer != null)
        {
            RetireConnectionAttachments(retiredServer);
        }
        DismissSessionSurfaces();
        ForgetMessageRetention();
        StopMicrophoneCheck();
        _relationships.Clear();
        _conversations.Clear();
        _directRows.Clear();
        _socialAvailable = false;
        // Cancels any in-flight private call join and resets all call bookkeeping, so a late
        // server reply finds no pending accept or end.
        _privateCallJoinCancellation?.Cancel();
        _privateCallJoinCancellation = null;
        _callRingTimer.Stop();
        _privateCall = null;
        _joiningPrivateCall = "";
        _endingPrivateCall = "";
        _privateCallHost = null;
        _privateCallAcceptPending.Clear();
        _privateCallEndPending.Clear();
        _privateCallsAvailable = false;
        _token = null;
        // Voice is left while _server still refers to the old connection. The field is nulled
        // before DisposeAsync, so other code sees no connection during disposal.
        await LeaveVoiceAsync(false);
        var server = _server; _server = null;
        if (server != null) await server.DisposeAsync();
        // Clears the stored token and all drafts and edit state, then persists, so the next launch
        // starts signed out with no drafts.
        _settings.SetToken(null, null); _draftSaveTimer.Stop();
        _settings.Drafts.Clear();
        _settings.ChannelDrafts.Clear();
        _settings.ThreadReplyDrafts.Clear();
        _messageEdits.Clear();
        _messageEditMentions.Clear();
        _messageEditExpected.Clear();
        _channelHistory.Clear();
        _settings.Save();
        // Reconfigures the media store for the same server with a null token and zero.
        MediaStore.Configure(_settings.Server, null, 0);
        SettingsOverlay.Visibility = Visibility.Collapsed;
        CloseDrawer();
        // The chained assignment collapses both the workspace and the login panel, and the next
        // line makes only the login panel visible.
        Workspace.Visibility = LoginPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        LoginError.Text = "";
        _vm.Messages.Clear();
        _vm.Channels.Clear();
        _vm.Members.Clear();
        _communityId = _channelId = 0;
        PasswordBox.Focus();
        UpdateRememberedLogin();
    }

    /// <summary>
    /// An existing call is re-presented by passing a deep clone to ReceivePrivateCallAsync instead
    /// of starting another one. Otherwise the call is started only when the server reports private
    /// calls as available.
    /// </summary>
    private async void PrivateCall_Click(object sender, RoutedEventArgs e)
    {
        await Safe(async () =>
        {
            if (_server == null)
            {
                return;
            }

            // Connection and account are snapshotted because LeaveVoiceAsync awaits, and the user
            // may switch server or account during it.
            var connection = _server;
            var channelId = _channelId;
            var account = _ownId;
            var group = GroupConversation(channelId);
            if (_privateCall != null)
            {
                await ReceivePrivateCallAsync(_privateCall.DeepClone());
                return;
            }
            if (!_privateCallsAvailable)
            {
                Notice(Localization.T("服务端尚未启用好友通话"), NoticeKind.Info);
                return;
            }
            if (_voice != null)
            {
                await LeaveVoiceAsync(false);
            }
            if (!ReferenceEquals(_server, connection) || _ownId != account)
            {
                return;
            }

            // A group conversation uses calls.startGroup with takeover set, and anything else uses
            // calls.start. The reply is applied only if connection and account are still the ones
            // captured.
            var call = await connection.MutateAsync(group == null ? "calls.start" : "calls.startGroup",
                group != null ? (object)new { channelId, takeover = true } : new { channelId });
            if (ReferenceEquals(_server, connection) && _ownId == account)
            {
                await ReceivePrivateCallAsync(call);
            }
        }, false, null);
    }

    /// <summary>
    /// Closes the modal only when it is the call's own host, so an unrelated dialog is left open.
    /// The call host reference is always cleared.
    /// </summary>
    private void ClosePrivateCallModal()
    {
        if (ReferenceEquals(_privateCallHost, _modalHost)) CloseModal();
        _privateCallHost = null;
    }




    /// <summary>
    /// Returns a predicate that stays true while the session is unchanged. If settings was open at
    /// capture, it must still be open with the same form generation, the same community settings
    /// context and a current settings context.
    /// </summary>
    private Func<bool> CaptureImageContext()
    {
        var scope = CaptureSurfaceContext();
        var settingsVisible = SettingsOverlay.IsVisible;
        var settingsGeneration = _settingsFormGeneration;
        var context = _communitySettingsContext;
        return () => scope.SameSession(this) &&
            (!settingsVisible || SettingsOverlay.IsVisible &&
             settingsGeneration == _settingsFormGeneration &&
             ReferenceEquals(context, _communitySettingsContext) &&
             SettingsContextCurrent);
    }

    /// <summary>
    /// Returns whether the context was still current after removal. A failure is swallowed and
    /// logged by type name only when the context has gone stale; otherwise it propagates.
    /// </summary>
    private async Task<bool> RemoveImageAsync(Func<Task> remove)
    {
        var current = CaptureImageContext();
        try
        {
            await remove();
            return current();
        }
        catch (Exception exception) when (!current())
        {
            AppLog.Write("image-remove-stale", exception.GetType().Name);
            return false;
        }
    }

}
