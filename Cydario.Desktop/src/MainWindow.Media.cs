/*
 * Builds parts of the settings and drawer UI for audio, video, cache and category permissions, and
 * runs a timed microphone loopback test. The test shares state with StopMicrophoneCheck through
 * _microphoneCheckGeneration, _microphoneCheck, _microphoneCheckTimer and the saved mute and
 * deafen flags; every stop bumps the generation so pending timer ticks and awaited continuations
 * see a mismatch and quit. Async form builders capture _settingsFormGeneration or
 * _drawerGeneration before awaiting and drop their results if the form or drawer was rebuilt
 * meanwhile. Category permissions are edited on a deep-cloned JSON template, so the loaded
 * response stays untouched until the drawer is reloaded.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shell;
using Cydario.Core;
using Cydario.Core.Media;
using XamlAnimatedGif;
using static Cydario.Core.Localization;

namespace Cydario.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// Can be called when no test is running, as every setting change below does; then only the
        /// generation moves and nothing is restored.
        /// </summary>
        private void StopMicrophoneCheck()
        {
            // Raising the generation first makes any in-flight tick or click continuation that
            // captured the old value stop before touching the meter or status.
            _microphoneCheckGeneration++; _microphoneCheckTimer?.Stop(); _microphoneCheckTimer = null;
            // A check started outside a call turned capture sharing off; it is turned back on.
            if (_microphoneCheck is not null && _microphoneCheckVoice is null && _server is not null) _ = _server.UpdateCaptureSharingAsync(true);
            _microphoneCheck?.Cancel(); _microphoneCheck?.Dispose(); _microphoneCheck = null;
            // Mute and deafen are restored only if the voice session is still the one the test
            // muted; a session left or replaced during the test keeps its current state.
            if (_microphoneCheckVoice is not null && ReferenceEquals(_voice, _microphoneCheckVoice))
            {
                _muted = _restoreMuted; _deafened = _restoreDeafened; _ = ApplyMuteAsync();
            }
            _microphoneCheckVoice = null;
        }

        /// <summary>
        /// One click starts a test that ends on its own after about 3 seconds (100 ms plus 2900
        /// ms), on a second click, on a failed capture, or when any of the passed controls changes.
        /// </summary>
        private void AddMicrophoneCheck(Panel panel, ComboBox input, ComboBox output, Slider gain, Slider volume, CheckBox noise, Slider noiseStrength)
        {
            var row = new DockPanel { Margin = new Thickness(0, 22, 0, 8) };
            var start = new Button { Content = T("麦克风测试"), Background = UiKit.Brush("#5865F2"), Foreground = Brushes.White, Padding = new Thickness(16, 10, 16, 10), MinWidth = 118, Margin = new Thickness(0, 0, 16, 0) };
            var meter = new ProgressBar { Minimum = 0, Maximum = 1, Height = 12, Foreground = UiKit.Brush("#23A55A"), Background = UiKit.Brush("#383A40"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(start, Dock.Left); row.Children.Add(start); row.Children.Add(meter); panel.Children.Add(row);
            var status = UiKit.Text(T("通过所选扬声器回放麦克风声音；通话中测试会暂时关闭麦克风和耳机。"), 12, "#949BA4"); panel.Children.Add(status);
            var generation = _settingsFormGeneration;
            start.Click += async (_, _) =>
            {
                // A running test makes the same button act as stop; the button text is reset later
                // by the original click's continuation at the end of this handler.
                if (_microphoneCheck is not null) { StopMicrophoneCheck(); return; }
                var duringVoice = _voice is not null;
                var shared = _voice is null ? null : await _voice.GetCaptureSharingAsync();
                // The awaited capture-sharing query may outlive the settings form; a rebuilt form
                // means these controls are stale.
                if (_settingsFormGeneration != generation) return;
                // Every later step compares against this value, so a stop from anywhere ends this
                // run.
                var run = _microphoneCheckGeneration;
                if (_voice is not null)
                {
                    // Microphone and headphones are silenced so the loopback is not sent to or
                    // mixed with the call; the earlier flags are kept for StopMicrophoneCheck.
                    _microphoneCheckVoice = _voice; _restoreMuted = _muted; _restoreDeafened = _deafened;
                    _muted = true; _deafened = true; _= ApplyMuteAsync();
                }
                if (_voice is null && _server is not null) _ = _server.UpdateCaptureSharingAsync(false);
                _microphoneCheck = new();
                _microphoneCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
                // Each 60 ms tick reads the current controls and the current token source, so a
                // source replaced later is picked up by later ticks.
                _microphoneCheckTimer.Tick += async (_, _) =>
                {
                    if (run != _microphoneCheckGeneration) return;
                    // The generation may have changed during this await, which is why it is
                    // checked again before the meter is written.
                    var check = await NativeCapture.LoopbackAsync(input.SelectedValue as string, output.SelectedValue as string,
                        (float)gain.Value, (float)volume.Value, noise.IsChecked == true, (float)noiseStrength.Value, _microphoneCheck.Token);
                    if (run != _microphoneCheckGeneration) return;
                    meter.Value = check.Level;
                    if (check.Status == MicrophoneCheckStatus.Failed) StopMicrophoneCheck();
                };
                status.Text = duringVoice ? T("麦克风测试中 · 通话已暂时静音") : T("麦克风测试中");
                start.Content = T("停止测试"); start.Background = UiKit.Brush("#DA373C");
                _microphoneCheckTimer.Start();
                await Task.Delay(100);
                if (run == _microphoneCheckGeneration)
                {
                    // The ticks so far used the first token source; it is cancelled and replaced
                    // so this single probe and later ticks share a fresh one.
                    _microphoneCheck.Cancel(); _microphoneCheck.Dispose(); _microphoneCheck = new();
                    var first = await NativeCapture.LoopbackAsync(input.SelectedValue as string, output.SelectedValue as string,
                        (float)gain.Value, (float)volume.Value, noise.IsChecked == true, (float)noiseStrength.Value, _microphoneCheck.Token);
                    // Active means the noise gate is open; any other non-failed status is shown as
                    // the gate suppressing sound.
                    if (first.Status != MicrophoneCheckStatus.Failed && run == _microphoneCheckGeneration)
                        status.Text = first.Status == MicrophoneCheckStatus.Active ? T("正在回放 · 噪声门已打开") : T("正在回放 · 噪声门抑制中");
                }
                if (run == _microphoneCheckGeneration) await Task.Delay(2900);
                if (run == _microphoneCheckGeneration) StopMicrophoneCheck();
                // A null check means the test was stopped, here or elsewhere, so the button and
                // hint go back to their idle text.
                if (_microphoneCheck is null) { start.Content = T("麦克风测试"); start.Background = UiKit.Brush("#5865F2"); status.Text = T("通过所选扬声器回放麦克风声音；通话中测试会暂时关闭麦克风和耳机。"); }
            };
            input.SelectionChanged += (_, _) => StopMicrophoneCheck();
            output.SelectionChanged += (_, _) => StopMicrophoneCheck();
            noise.Checked += (_, _) => StopMicrophoneCheck();
            noise.Unchecked += (_, _) => StopMicrophoneCheck();
            noiseStrength.ValueChanged += (_, _) => StopMicrophoneCheck();
            gain.ValueChanged += (_, _) => StopMicrophoneCheck();
            volume.ValueChanged += (_, _) => StopMicrophoneCheck();
        }

        /// <summary>
        /// A saved id missing from the list is appended with a placeholder name, e.g. saved "X" not
        /// present yields an extra ("X", not connected) entry, so the choice stays selectable. An
        /// enumeration failure is logged and replaced by one default entry with an empty id.
        /// </summary>
        private static IReadOnlyList<AudioDevice> SafeAudioDevices(bool input, string? selectedId)
        {
            List<AudioDevice> result;
            try { result = [.. NativeAudio.Devices(input)]; }
            catch (Exception ex) { AppLog.Write("devices", ex.Message); result = [new("", T("Windows 默认设备（暂不可用）"))]; }
            if (!string.IsNullOrEmpty(selectedId) && result.All(d => d.Id != selectedId))
                result.Add(new(selectedId, T("此前选择的设备当前未连接")));
            return result;
        }

        /// <summary>
        /// Shows the default and the saved camera at once, then fills the list asynchronously; the
        /// last entry (the saved camera, or the default when none is saved) is selected first.
        /// </summary>
        private ComboBox AddCameraSelector(Panel panel)
        {
            var current = _settings.CameraDevice ?? "";
            List<AudioDevice> cameras = [new("", T("默认摄像头"))];
            if (current.Length > 0) cameras.Add(new(current, current));
            var selected = UiKit.Select(panel, T("视频设备"), cameras, cameras.Last());
            var status = UiKit.Text(T("正在查找摄像头…"), 12, "#949BA4"); panel.Children.Add(status);
            var generation = _settingsFormGeneration;
            // Also bound to the refresh button, so it can run several times; both generation
            // checks guard against a rebuilt settings form.
            async Task refresh()
            {
                if (_settingsFormGeneration != generation) return;
                NativeAudio.Initialize(); var found = await NativeVideo.VideoDevicesAsync();
                if (_settingsFormGeneration != generation) return;
                // With no saved camera the empty id matches the default at index 0, so nothing is
                // removed or inserted; otherwise the saved camera sits at index 1.
                var savedIndex = cameras.FindIndex(c => c.Id == current);
                var available = found.Any(c => c.Id == current);
                // The saved camera is removed from the found list so it appears once, at index 1,
                // named by its id when present or by an unavailable note when not.
                if (savedIndex != 0) found.RemoveAll(c => c.Id == current);
                cameras = [new AudioDevice("", T("默认摄像头")), .. found];
                if (savedIndex > 0) cameras.Insert(1, new(current, available ? current : T("此前使用的摄像头暂时不可用")));
                AutomationProperties.SetItemStatus(selected, found.Count == 0 ? T("没有发现摄像头") : F("已找到 {0} 个摄像头", found.Count));
                status.Text = found.Count == 0 ? T("没有发现摄像头") : F("已找到 {0} 个摄像头", found.Count);
                var previous = selected.SelectedValue as string;
                await Dispatcher.InvokeAsync(() =>
                {
                    selected.ItemsSource = cameras.Select(c => c.Name).ToList();
                    // The earlier selection is kept by id or shown name. If it is gone, the default
                    // at index 0 is chosen.
                    selected.SelectedIndex = Math.Max(0, cameras.FindIndex(c => c.Id == previous || c.Name == previous));
                });
            }
            UiKit.Button(panel, T("刷新摄像头"), refresh).HorizontalAlignment = HorizontalAlignment.Left;
            _ = refresh(); return selected;
        }

        /// <summary>
        /// The slider runs from 0 to 2 and the label shows it as a rounded percentage, e.g. 1.0
        /// shows 100% and 0.456 shows 46%.
        /// </summary>
        private static Slider AudioVolume(Panel panel, string label, double value)
        {
            var row = new DockPanel { Margin = new Thickness(0, 20, 0, 10) };
            var number = UiKit.Text((value * 100).ToString("0") + "%", 12, "#B5BAC1");
            DockPanel.SetDock(number, Dock.Right); row.Children.Add(number);
            row.Children.Add(UiKit.Text(label, 14, "#F2F3F5"));
            panel.Children.Add(row);
            var slider = new Slider { Minimum = 0, Maximum = 2, Value = value, IsMoveToPointEnabled = true, SmallChange = .01, LargeChange = .1, TickFrequency = .01 };
            slider.ValueChanged += (_, _) => number.Text = (slider.Value * 100).ToString("0") + "%";
            panel.Children.Add(slider); return slider;
        }

        private void RenderCacheSettings(StackPanel panel)
        {
            UiKit.Heading(panel, T("存储与缓存"), T("头像、横幅和聊天图片保存在本机，加快再次打开时的加载。"));
            var usage = UiKit.Text("", 14, "#F2F3F5"); panel.Children.Add(usage);
            // Without a server a fresh cache instance is used, so statistics are still read from
            // disk.
            async Task<HttpImageCache> refresh()
            {
                var images = _server?.Images ?? new HttpImageCache();
                await images.DiskStatisticsAsync();
                usage.Text = F("当前占用：{0}", images.DiskStatistics);
                return images;
            }
            _ = refresh();
            UiKit.Label(panel, T("磁盘缓存保留 7 天，最多 256 MiB；内存最多保留 96 张解码图片。"));
            UiKit.Label(panel, T("展示图片时先显示缓存，再后台检查版本；30 秒内复用检查结果。图片未变不重复下载，网络失败时保留缓存。"));
            UiKit.Label(panel, T("清理不会删除登录信息、聊天记录或下载的文件。当前显示的图片会保留，再次加载时重新下载。"));
            var status = UiKit.Text("", 12, "#949BA4");
            // Clearing is followed by a refresh so the status shows the usage left after the wipe.
            UiKit.Button(panel, T("清理图片缓存"), async () => {
                (_server?.Images ?? new HttpImageCache()).ClearDisk();
                status.Text = F("已清理图片缓存（{0}）", (await refresh()).DiskStatistics);
            });
            UiKit.Button(panel, T("刷新缓存占用"), async () => { await refresh(); status.Text = ""; });
            panel.Children.Add(status);
        }

        /// <summary>
        /// Data and control flow: load permissions, clone the template for editing, then let the
        /// chosen permission target replace that clone and redraw the toggles.
        /// </summary>
        private async Task ShowCategoryPermissionsAsync(int categoryId, string name)
        {
            SettingsOverlay.Visibility = Visibility.Collapsed;
            var panel = OpenDrawer(T("分类权限") + " · " + name, "details");
            var generation = _drawerGeneration;
            UiKit.Label(panel, T("加载中…"));
            JsonNode data; JsonObject template;
            try
            {
                data = await _server!.QueryAsync("categories.getPermissions", new { categoryId }) ?? throw new IOException(T("无法加载分类权限。"));
                // The template is cloned so toggles write to a copy rather than the loaded data.
                template = data["template"]?.DeepClone() as JsonObject ?? throw new IOException(T("无法加载分类权限。"));
            }
            catch (Exception)
            {
                // A failure after the drawer was reopened or closed is dropped, so another
                // drawer's content is not overwritten.
                if (generation != _drawerGeneration) return;
                panel.Children.Clear();
                UiKit.Label(panel, T("无法加载分类权限。"));
                UiKit.Button(panel, T("重试"), () => ShowCategoryPermissionsAsync(categoryId, name)); return;
            }
            if (generation != _drawerGeneration) return;
            panel.Children.Clear();
            UiKit.Heading(panel, T("分类权限"), T("已同步的频道会随分类权限更新；独立频道保留自己的设置。"));
            var privateChannel = UiKit.Toggle(panel, T("默认设为私密频道"), Json.Bool(template["private"], false));
            // A fourth target for legacy roles is offered only before migration; index 3 maps to
            // data["legacyRoles"] in current().
            var kinds = Json.Bool(data["legacyRolesMigrated"], false) ? new[] { "@everyone", T("社区身份组"), T("成员") } : new[] { "@everyone", T("社区身份组"), T("成员"), T("旧平台身份组") };
            var kind = UiKit.Select(panel, T("权限对象"), kinds, kinds[0]);
            var target = new ComboBox(); panel.Children.Add(target);
            var checks = new StackPanel(); panel.Children.Add(checks);
            // Each toggle writes its flag as a top-level boolean on whatever template object is
            // current when it fires.
            void renderChecks()
            {
                checks.Children.Clear();
                foreach (var flag in Json.Arr(template["flags"]))
                {
                    var key = flag!["key"]!.GetValue<string>();
                    var input = UiKit.Toggle(checks, L(flag["label"]?.GetValue<string>()), Json.Bool(flag["value"], false));
                    input.Checked += (_, _) => template[key] = true;
                    input.Unchecked += (_, _) => template[key] = false;
                }
            }
            // The role picker is shown only for community roles (index 1); default roles are
            // filtered out, and the same filter in current() keeps the picker's indexes aligned
            // with the JSON array.
            void updateTarget()
            {
                target.Visibility = kind.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
                target.Items.Clear(); if (kind.SelectedIndex != 1) { renderChecks(); return; }
                var roles = Json.Arr(data["roles"]).OfType<JsonObject>().Where(r => !Json.Bool(r["isDefault"], false)).ToList();
                foreach (var role in roles) target.Items.Add(Role.Name(this, Json.Str(role["name"], "")));
                target.SelectedIndex = roles.Count > 0 ? 0 : -1;
            }
            // Index 0 is everyone, 1 the selected role, 2 members, anything else legacy roles.
            JsonObject current() => kind.SelectedIndex switch
            {
                0 => Json.Obj(data["everyone"]),
                1 => Json.Obj(Json.Arr(data["roles"]).OfType<JsonObject>().Where(r => !Json.Bool(r["isDefault"], false)).ElementAtOrDefault(target.SelectedIndex)?["permissions"]),
                2 => Json.Obj(data["member"]),
                _ => Json.Obj(data["legacyRoles"]),
            };
            // updateTarget runs first so the role index is set before current() reads it; the
            // template is then replaced by a copy of that target's permissions.
            kind.SelectionChanged += (_, _) => { updateTarget(); template = current()!.DeepClone().AsObject(); privateChannel.IsChecked = Json.Bool(template["private"], false); renderChecks(); };
            target.SelectionChanged += (_, _) => { template = current()!.DeepClone().AsObject(); privateChannel.IsChecked = Json.Bool(template["private"], false); renderChecks(); };
            updateTarget();
            foreach (var channel in Json.Arr(data["channels"]).OfType<JsonObject>())
                UiKit.Label(panel, Json.Str(channel["name"], "") + " · " + (Json.Bool(channel["synced"], false) ? T("与分类同步") : T("独立权限")));
            // Non-root editors always get admin forced off, and the private toggle overrides the
            // template's value before the drawer is reloaded with fresh data.
            UiKit.Button(panel, T("保存权限"), async () =>
            {
                var permissions = template.DeepClone().AsObject();
                if (!Json.Bool(data["isRoot"], false)) permissions["admin"] = false;
                permissions["private"] = privateChannel.IsChecked == true;
                await ShowCategoryPermissionsAsync(categoryId, name);
            }, true);
        }
    }
}
