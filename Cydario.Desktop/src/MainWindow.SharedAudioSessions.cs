/*
 * Drives the shared-audio button and its drawer: listing members who share sound in the current
 * voice channel, showing who listens to each share, and letting the user join, leave, stop sharing
 * or set per-member volume. UpdateAudioSessionCard builds a string signature of the state and
 * redraws the open drawer only when it changes. Listener lists are fetched at most every 5
 * seconds, one request at a time, and results are dropped when the voice session or drawer changed
 * during the fetch.
 */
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
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shell;
using Cydario.Core;
using Cydario.Core.Media;
using XamlAnimatedGif;
using static Cydario.Core.Localization;

namespace Cydario.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Keys of the channel's voice-user map must be numeric strings, since int.Parse throws
        /// otherwise.
        /// </summary>
        private IReadOnlyList<int> SharedAudioSources()
        {
            var session = _voice;
            if (session is null) return [];
            var ids = _voiceUsers.GetValueOrDefault(session.ChannelId)?
                .Where(pair => Json.Bool(pair.Value is JsonObject values ? values["sharing_sound"] : null, false))
                .Select(pair => int.Parse(pair.Key)).Where(id => id != _ownId).ToList() ?? [];
            // The user's own audio share is listed only when it is not part of a screen share.
            if (session.IsSharingAudio && !session.IsSharing) ids.Add(_ownId);
            return [.. ids.Distinct().OrderBy(UserName)];
        }

        private void UpdateAudioSessionCard()
        {
            // Hidden with no shares; the label prefers own sharing, then joined count, then share
            // count, e.g. 3 shares with 1 joined reads as one joined share.
            var sources = SharedAudioSources(); SharedAudioSessionsButton.Visibility = sources.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            var listening = sources.Count(id => id != _ownId && (_voice?.IsListeningToSharedAudio(id) ?? false));
            SharedAudioSessionsButton.Content = _voice is not null && _voice.IsSharingAudio ? T("正在共享声音 · 一起听") : listening > 0 ? F("一起听 · 已加入 {0} 个分享", listening) : F("一起听 · {0} 个声音分享", sources.Count);
            SharedAudioSessionsButton.ToolTip = T("管理收听、共享声音和音量");
            AutomationProperties.SetName(SharedAudioSessionsButton, T("一起听与共享声音"));
            // A signature such as "5:True,9:False:False:12" covers sources, listening states,
            // deafen state and channel, so any of these changing redraws the drawer.
            var signature = string.Join(',', sources.Select(id => $"{id}:{_voice?.IsListeningToSharedAudio(id)}")) + $":{_deafened}:{_voice?.ChannelId}";
            if (_drawerMode == "audio-sessions" && _audioSessionPanel is not null && signature != _audioSessionSignature) RenderAudioSessions(_audioSessionPanel);
            _audioSessionSignature = signature;
            // Throttles listener fetches to one in flight and at least 5000 ms apart.
            if (_drawerMode == "audio-sessions" && !_audioListenersLoading && Environment.TickCount64 - _audioListenersAt > 5000) _ = RefreshAudioListenersAsync();
        }

        private async Task RefreshAudioListenersAsync()
        {
            var session = _voice; if (session is null) return; _audioListenersLoading = true; var generation = _drawerGeneration;
            try
            {
                var listeners = await session.GetAudioListenersAsync();
                // A fetch that outlived its session or drawer is discarded without touching state.
                if (!ReferenceEquals(_voice, session) || generation != _drawerGeneration) return;
                _audioListeners = listeners;
                // Sources and listeners are sorted so the same lists in another order give the
                // same signature; null becomes "unavailable".
                var signature = listeners is null ? "unavailable" : string.Join(';', listeners.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key}:{string.Join(',', pair.Value.OrderBy(value => value.UserId).Select(value => $"{value.UserId}:{value.SoundMuted}"))}"));
                if (signature != _audioListenersSignature && _drawerMode == "audio-sessions" && _audioSessionPanel is not null) RenderAudioSessions(_audioSessionPanel);
                _audioListenersSignature = signature;
            }
            finally { _audioListenersLoading = false; _audioListenersAt = Environment.TickCount64; }
        }

        private void SharedAudioSessions_Click(object sender, RoutedEventArgs e)
        {
            _audioSessionPanel = OpenDrawer(T("一起听与共享声音"), "audio-sessions");
            // Clearing the timestamp and signature lets the first fetch run at once and be
            // compared against a blank signature.
            _audioListeners = null; _audioListenersAt = 0; _audioListenersSignature = "";
            RenderAudioSessions(_audioSessionPanel);
            if (!_audioListenersLoading) _ = RefreshAudioListenersAsync();
        }

        private void RenderAudioSessions(StackPanel panel)
        {
            panel.Children.Clear();
            var session = _voice;
            if (session is null) { panel.Children.Add(UiKit.Text(T("尚未连接语音。"), 14, "#F2F3F5")); return; }
            UiKit.Label(panel, T("停止收听只关闭此声音，不会退出语音频道。"));
            var sources = SharedAudioSources();
            if (sources.Count == 0) { panel.Children.Add(UiKit.Text(T("当前没有共享声音。"), 14, "#F2F3F5")); return; }
            foreach (var id in sources)
            {
                var card = new StackPanel(); card.Children.Add(UiKit.Text(UserName(id), 16, "#F2F3F5"));
                if (_audioListeners is null) card.Children.Add(UiKit.Text(T("收听名单暂不可用"), 11, "#F2F3F5"));
                else
                {
                    var listeners = _audioListeners.GetValueOrDefault(id) ?? [];
                    card.Children.Add(UiKit.Text(F("已加入收听：{0} 人", listeners.Length), 12, "#F2F3F5"));
                    foreach (var listener in listeners) card.Children.Add(UiKit.Text(UserName(listener.UserId) + (listener.SoundMuted ? T("（耳机已关闭）") : ""), 11, "#F2F3F5"));
                }
                if (id == _ownId)
                {
                    card.Children.Add(UiKit.Text(T("你正在共享声音"), 12, "#F2F3F5"));
                    // Buttons capture this session and do nothing once it has been replaced.
                    UiKit.Button(card, T("停止共享声音"), async () => { if (!ReferenceEquals(_voice, session)) return; await session.StopApplicationAsync(); UpdateAudioSessionCard(); });
                }
                else
                {
                    var listening = session.IsListeningToSharedAudio(id);
                    card.Children.Add(UiKit.Text(listening ? (_deafened ? T("已加入，耳机当前已关闭") : T("已加入收听")) : T("尚未加入收听"), 12, "#F2F3F5"));
                    // The listening state is captured at render time; the follow-up
                    // UpdateAudioSessionCard redraws the drawer through the signature, giving the
                    // button its new state.
                    UiKit.Button(card, listening ? T("停止收听") : T("加入收听"), async () => { if (!ReferenceEquals(_voice, session)) return; await session.SetSharedAudioListeningAsync(id, !listening); UpdateAudioSessionCard(); });
                    // Per-member share volume is stored under "id:screen_audio", defaulting to 1
                    // (100%), separate from voice volume.
                    var key = id + ":screen_audio"; var value = UiKit.Text((_settings.UserVolumes.GetValueOrDefault(key, 1f) * 100).ToString("F0") + "%", 12, "#F2F3F5"); card.Children.Add(value);
                    var slider = new Slider { Minimum = 0, Maximum = 2, Value = _settings.UserVolumes.GetValueOrDefault(key, 1f), Margin = new Thickness(0, 8, 0, 8) };
                    AutomationProperties.SetName(slider, T("此成员的应用声音"));
                    // The live session volume is set only while the session is current; the
                    // setting is written to memory each tick.
                    slider.ValueChanged += (_, _) => { var volume = (float)slider.Value; value.Text = $"{volume * 100:F0}%"; _settings.UserVolumes[key] = volume; if (ReferenceEquals(_voice, session)) session.SetRemoteVolume(id, "screen_audio", volume); };
                    // Settings are saved to storage only when a drag ends or focus leaves, not on
                    // every value change.
                    slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => _settings.Save()));
                    slider.LostKeyboardFocus += (_, _) => _settings.Save(); card.Children.Add(slider);
                }
                panel.Children.Add(UiKit.Card(card));
            }
        }
    }
}
