/*
 * Drives four asynchronous window flows: opening member voice links, starting screen sharing,
 * sampling watched-stream quality and reading slow-mode waits. Each method captures its context
 * before awaiting, such as the surface scope, channel, server, voice session, generation or
 * revision counters. After the await it checks that context again and drops the result if the user
 * has moved on. Results go into shared window state (the modal panel, _watchSample, SlowModeView
 * deadlines) and are then re-rendered.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// Links from another origin are handed to the external link handler. Same-origin links
        /// must parse as a voice link. On retry, supplied and externalCurrent pass the same api and
        /// the caller's own currency check back in.
        /// </summary>
        async Task OpenMemberLinkAsync(Uri uri, MemberVoiceApi? supplied = null, Func<bool>? externalCurrent = null)
        {
            if (!EventLink.SameOrigin(_settings.Server, uri))
            {
                (_externalMessageLink ?? MessageMarkup.OpenLink)(uri.AbsoluteUri);
                return;
            }
            if (!VoiceLink.TryParse(uri, out var channelId))
            {
                Notice(Localization.T("语音频道链接无效或包含冲突参数。"), NoticeKind.Error);
                return;
            }
            // The login check applies only when no api is supplied, because a supplied api brings
            // its own connection.
            if (supplied == null && (_server?.Connected != true || _ownId <= 0 || string.IsNullOrEmpty(_token)))
            {
                Notice(Localization.T("请先登录当前服务，再打开成员语音链接。"), NoticeKind.Error);
                return;
            }
            var api = supplied ?? MemberVoiceConnectionApi();
            var panel = OpenModal(Localization.T("语音频道链接"), 460);
            var scope = CaptureSurfaceContext();
            int? channelAtOpen = _channelId;
            string origin = _settings.Server;
            // current() combines the caller's check with the context captured when the modal
            // opened. It is checked after every await, so a replaced modal, channel, server or
            // connection is never written to.
            bool current() => (externalCurrent == null || externalCurrent()) && this.IsCurrent(scope, channelAtOpen, origin, api.Connection);
            void ShowRetry()
            {
                if (!current()) return;
                ((Panel)panel).Children.Clear();
                UiKit.Label(panel, Localization.T("正在核验语音频道权限…"));
                UiKit.Button(panel, Localization.T("重试"), () =>
                {
                    _ = OpenMemberLinkAsync(uri, api, externalCurrent);
                    return Task.CompletedTask;
                });
            }
            UiKit.Label(panel, Localization.T("正在核对成员身份与频道权限…"));
            try
            {
                // The access revision is captured before Sync. If it changes while the sync is in
                // flight, the fresh snapshot may already be outdated, so a retry is shown instead
                // of using it.
                long revision = _messageChannelAccessRevision;
                var fresh = await api.Sync();
                if (!current()) return;
                if (revision != _messageChannelAccessRevision)
                {
                    ShowRetry();
                    return;
                }
                // A missing channel or a null snapshot both lead to the retry panel rather than an
                // error.
                var channel = MemberVoiceChannel(fresh, channelId, includeInaccessible: false);
                if (channel == null || fresh == null)
                {
                    ShowRetry();
                    return;
                }
                ApplyMemberLinkStructure(fresh);
                if (!current()) return;
                ((Panel)panel).Children.Clear();
                UiKit.Heading(panel, channel.Name, Localization.T("仅已有成员且具备频道权限时才能加入。打开链接不会启动音频，也不会加入服务器。"));
                // If the channel is absent from _bootstrap, this branch offers a retry that reruns
                // the whole flow, including a new Sync.
                if (MemberVoiceChannel(_bootstrap, channelId, true) == null)
                {
                    UiKit.Label(panel, Localization.T("你目前没有加入此语音频道的权限。"));
                    UiKit.Button(panel, Localization.T("重试"), () => OpenMemberLinkAsync(uri, api, externalCurrent));
                    return;
                }
                if (_voice?.ChannelId == channelId)
                {
                    UiKit.Label(panel, Localization.T("你已在此语音频道。"));
                    return;
                }
                // switching is true only when the user is already in a different voice channel.
                // Audio connects only when the button is clicked.
                bool switching = _voice != null && _voice.ChannelId != channelId;
                UiKit.Label(panel, switching
                    ? Localization.T("加入将离开当前语音频道，并保留你的麦克风设置。")
                    : Localization.T("明确点击加入语音后才会连接音频，麦克风沿用你的设置。"));
                UiKit.Button(panel, switching ? Localization.T("切换并加入") : Localization.T("加入语音"),
                    () => JoinVoiceAsync(channelId),
                    prominent: true);
            }
            catch (Exception ex)
            {
                if (!current()) return;
                ((Panel)panel).Children.Clear();
                UiKit.Label(panel, UserError.Format(ex));
                UiKit.Button(panel, Localization.T("重试"), () =>
                {
                    _ = OpenMemberLinkAsync(uri, api, externalCurrent);
                    return Task.CompletedTask;
                });
            }
        }
        async Task RefreshSlowModeAsync(SlowModeView view, TextBlock hint)
        {
            var scope = view.Scope;
            if (scope == null) return;
            var (connection, account, channelId, parentId, waitSeconds, _) = scope.Value;
            // Incrementing ReadVersion invalidates any read still in flight. NextRead sets the
            // next read for 20 000 ms after this request started.
            int version = ++view.ReadVersion;
            long requestedAt = Environment.TickCount64;
            view.NextRead = requestedAt + 20_000;
            try
            {
                var objectPayload = new JsonObject { ["channelId"] = channelId };
                // parentMessageId is sent only when parentId is positive.
                if (parentId > 0) objectPayload["parentMessageId"] = parentId;
                var node = await connection.QueryAsync("messages.getSlowMode", objectPayload);
                // The reply is dropped if the view's scope changed, a newer read started, the
                // server connection was replaced, or the account generation moved.
                if (view.Scope != scope
                    || view.ReadVersion != version
                    || !ReferenceEquals(_server, connection)
                    || _cloudAccountGeneration != account) return;
                long now = Environment.TickCount64;
                // The remaining time is anchored at the midpoint of the round trip. For example,
                // requestedAt 1000 and now 1400 give a midpoint of 1200. A remainingMs of 9000
                // with waitSeconds 5 clamps to 5000, giving a Deadline of 6200. A null reply
                // yields Deadline equal to the midpoint.
                long requestMidpoint = now - (now - requestedAt) / 2;
                view.Deadline = requestMidpoint + Math.Clamp(node is null ? 0 : Json.Int(node["remainingMs"]), 0, waitSeconds * 1000);
                RenderSlowMode(hint, view, waitSeconds);
            }
            catch (Exception) { }
        }
    }
}
