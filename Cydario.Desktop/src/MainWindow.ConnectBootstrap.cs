/*
 * Logs in over a new server connection and rebuilds all session state from the bootstrap reply.
 * Any earlier connection is retired first. Disconnect and subscription-error handlers queue
 * failure handling onto the dispatcher. After subscribing and starting state sync, it opens the
 * saved workspace. Native event intents are pumped only once checks confirm this connection is
 * still current.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private bool _autoReconnectFailed;
    /// <summary>
    /// A drop or a failed subscription of the window's current connection reconnects the session
    /// through ReconnectAsync. When its attempts end without a connection, the failure is shown
    /// and no further automatic attempt runs until a connection succeeds.
    /// </summary>
    private async Task HandleConnectionFailure(ServerConnection connection, Exception error)
    {
        if (_server != connection || _reconnecting || _userClosing || _exit || _autoReconnectFailed) return;
        // A session taken over elsewhere is not reconnected, which would take it back; the login
        // panel offers to continue on this device.
        if (error is SessionReplacedException) { await SessionReplacedAsync(connection, error.Message); return; }
        _reconnecting = true;
        try { await ReconnectAsync(); }
        finally { _reconnecting = false; }
        if (_server?.Connected == true) return;
        _autoReconnectFailed = true;
        Notice(UserError.Format(error));
    }

    public async Task ConnectAsync(string token)
    {
        // Pending intents belong to the previous account, so they are cancelled only when a
        // different token replaces a non-null one; reconnecting with the same token keeps them.
        if (_token is not null && _token != token) { CancelNativeEventIntent(); CancelNativeLinkIntent(true); }
        // Cleared so no intent pump runs against a half-built session; it becomes true only at the
        // very end.
        _nativeEventSessionReady = false;
        _token = token; LoginError.Text = Localization.T("正在连接服务器…");
        // Retire the previous connection before touching mutable session state. An open pinned
        // drawer, a running forward batch and the settings page's notification inbox pause on it
        // and resume on the new connection.
        Func<ServerConnection, Task>? resumePinned = null, resumeForward = null, resumeInbox = null;
        if (_server is { } previous)
        {
            resumePinned = _suspendPinnedDrawer?.Invoke(previous);
            resumeForward = _suspendForwardBatch?.Invoke(previous);
            resumeInbox = _suspendNotificationInbox?.Invoke(previous);
            RetireConnectionAttachments(previous);
            await previous.DisposeAsync();
        }
        _readState = new();
        var connection = new ServerConnection();
        // Stored before the first await so that later `_server != connection` checks can detect a
        // newer ConnectAsync that replaced this one.
        _server = connection;
        _inspectionActive = false; _inspectionScope = null; _activeInspectionApi = null;
        var connected = await ConnectServerAccessAsync(connection, token);
        if (_exit || _token != token || _server != connected.Server) throw new OperationCanceledException();
        (connection, _bootstrap) = connected;
        _ownId = Json.Int(_bootstrap?["ownUserId"]);
        ApplyServerFeatures(_bootstrap?["features"], true);
        _bookmarks = new(); _bookmarks.Apply(_bootstrap?["bookmarkMessageIds"], null, _bootstrap?["bookmarkReminders"]); _bookmarkBusy = new(); _notifiedBookmarkReminders.Clear(); BindCloudAccount();
        // Users are deep-cloned away from the bootstrap tree; with duplicate ids the last entry
        // wins.
        _users.Clear(); foreach (var u in Json.Arr(_bootstrap?["users"])) if (u is not null) _users[Json.Int(u["id"])] = u.DeepClone();
        MediaStore.Configure(_settings.Server, token, _ownId);
        MediaStore.Versions = new ImageVersionCache(ids => connection.QueryAsync("files.versions", new { ids }));
        _vm.OwnUserId = _ownId; MediaStore.SetEmojis(_bootstrap?["emojis"]);
        _vm.OwnName = UserName(_ownId); _vm.OwnAvatar = _users.GetValueOrDefault(_ownId)?["avatar"];
        RefreshOwnPresence();
        _voiceUsers.Clear();
        // Voice map keys that are not integer channel ids are skipped.
        foreach (var p in Json.Obj(_bootstrap?["voiceMap"])) if (int.TryParse(p.Key, out var cid)) _voiceUsers[cid] = Json.Obj(p.Value?["users"]).DeepClone().AsObject();
        _unread.Clear(); foreach (var p in Json.Obj(_bootstrap?["readStates"])) if (int.TryParse(p.Key, out var rid)) _unread[rid] = Json.Int(p.Value);
        _readState.Restore(Json.Arr(_bootstrap?["manualUnreadChannelIds"]).Select(n => Json.Int(n)));
        _mentionReadStates.Clear(); _mentions.Clear(); RestoreMentionReadStates(_bootstrap?["mentionReadStates"]);
        // True only if bootstrap carries a mentionReadStates object and the server either sends no
        // feature list or lists that feature.
        _serverMentionDeltas = _bootstrap?["mentionReadStates"] is JsonObject && (_bootstrap?["features"] is null || SupportsServerFeature("mentionReadStates"));
        _seenReadDeltaMessages.Clear();
        ApplyStructure(_bootstrap);
        // Each handler captures its own connection, so events from a retired connection can be
        // told apart; `_connectionOps` runs failure handling one at a time.
        connection.Disconnected += ex => _ = _connectionOps.EnqueueAsync(() => Dispatcher.InvokeAsync(() => HandleConnectionFailure(connection, ex)).Task);
        connection.SubscriptionError += message => _ = _connectionOps.EnqueueAsync(() => Dispatcher.InvokeAsync(() => {
            if (_server != connection || _reconnecting || _userClosing || _autoReconnectFailed) return;
            LoginError.Text = Localization.T("更新订阅失败，正在重连");
            // Posted rather than called inline, so it runs after this queued callback returns.
            Dispatcher.BeginInvoke(() => HandleConnectionFailure(connection, new IOException(message)));
        }).Task);
        ConfigureMessageRetention();
        // Subscribing and social setup run in parallel; state sync waits for both.
        await Task.WhenAll(SubscribeAsync(connection), InitializeSocialAsync(connection));
        await RestoreSyncStateAsync(connection); await RefreshNotificationSettingsAsync(connection); await StartStateSyncAsync(connection);
        Workspace.Visibility = Visibility.Visible; LoginPanel.Visibility = Visibility.Collapsed; LoginError.Text = "";
        var firstCommunity = _vm.Communities.FirstOrDefault(c => Current(c)) ?? _vm.Communities.FirstOrDefault(c => c.IsMember);
        // Channels are loaded here only when `_communityId` already equals the chosen community
        // after selection.
        if (_settings.LastWorkspace == "server" && firstCommunity is not null) { CommunityList.SelectedItem = firstCommunity; if (_communityId == firstCommunity.Id) { SetHomeShell(false, false); LoadCommunityChannels(true); } }
        else if (_settings.LastWorkspace == "dm" && _conversations.Count > 0) await LoadDirectMessagesAsync(_settings.LastDirectChannel);
        else await ShowFriendsAsync();
        // The awaits above can let exit, a token change or a newer connection intervene; throwing
        // stops this stale login from finishing.
        if (_exit || _token != token || _server != connection) throw new OperationCanceledException();
        if (!connection.Connected) throw new IOException(Localization.T("连接中断"));
        if (!_reconnecting) ResumeInlineAttachmentImages();
        if (resumePinned is not null) await resumePinned(connection);
        if (resumeForward is not null) await resumeForward(connection);
        if (resumeInbox is not null) await resumeInbox(connection);
        _nativeEventSessionReady = true; _autoReconnectFailed = false;
        // Started without awaiting, so ConnectAsync returns before queued intents are handled.
        _ = Dispatcher.BeginInvoke(async () => await ConsumePendingNativeEntriesAsync());
    }
}
