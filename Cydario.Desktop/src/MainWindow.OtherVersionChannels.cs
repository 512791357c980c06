/*
 * Applies server events to the main window, builds per-channel context menus and opens a channel
 * with its first page of messages. Dispatch routes each event by its "type" to handlers that patch
 * or remove loaded messages and thread items, and mark the channel's cached pages stale in
 * _messagePages and _messageChanges. SelectChannelAsync takes a new _generation and checks it
 * after each await, so a newer selection drops the older one's work. It can show a cached first
 * page, swap in the server page, then load members in a continuation run on the dispatcher.
 * ApplyPageMessages and ApplyPinnedMessages fill the message and pinned collections and the lookup
 * maps that the other handlers read.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Cydario.Core;
using Microsoft.Web.WebView2.Core;
using HtmlAgilityPack;
using SIPSorceryMedia.Abstractions;
using WfGeometry = System.Drawing.Drawing2D.GraphicsPath;
using WfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WfPen = System.Drawing.Pen;
using WfRectangle = System.Drawing.Rectangle;
using WfSmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using WfBrush = System.Drawing.Brush;
using WFDialogResult = System.Windows.Forms.DialogResult;
using WFFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WFOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WFSaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Asks the connection for the versions of the images in _imageVersionRequests and replaces the
    /// ImageCache version table with the reply. On failure, a replaced session goes to
    /// SessionReplacedAsync and any other error starts a reconnect, both on the UI thread.
    /// </summary>
    private async Task InitializeImageVersionsAsync(ServerConnection connection)
    {
        try
        {
            var result = await connection.QueryAsync("others.imageVersions", new { images = _imageVersionRequests });
            // If the active server changed during the await or the window is exiting, the reply
            // belongs to a stale connection and is dropped before the cache is touched.
            if (_server != connection || _exit) return;
            // Clearing before refilling means keys missing from the reply lose their old version;
            // a null result leaves the table empty.
            ImageCache.ClearVersions();
            foreach (var item in result?.AsArray() ?? new JsonArray())
            {
                ImageCache.SetVersion(Json.Str(item?["key"]), Json.Str(item?["version"]));
            }
        }
        catch (Exception error)
        {
            // The stale-connection check is repeated inside Ui because the server may switch
            // between the failure and the moment the callback runs.
            Ui(() =>
            {
                if (_server != connection || _exit) return;
                if (error is SessionReplacedException)
                {
                    Safe(() => SessionReplacedAsync(connection, error.Message), false);
                    return;
                }
                _ = ReconnectAsync();
            });
        }
    }

    /// <summary>
    /// Handles a replaced message by dropping it: the channel's cached pages are invalidated, a
    /// null change is recorded for the id, and the message is removed from both the main list and
    /// the open thread list.
    /// </summary>
    private void OnReplaced(JsonNode? n)
    {
        RememberSyncEvent(n);
        var id = Json.Int(n?["messageId"]);
        // A null event falls back to the current channel.
        var channel = n is null ? _channelId : Json.Int(n["channelId"]);
        _messagePages.Invalidate(channel);
        _messageChanges.Record(channel, id, null);
        var old = _vm.Messages.FirstOrDefault(m => m.Id == id);
        if (old is not null) _vm.Messages.Remove(old);
        var thread = _threadMessages.FirstOrDefault(m => m.Id == id);
        if (thread is not null) _threadMessages.Remove(thread);
        UpdateEmpty();
    }

    /// <summary>
    /// Shows a typing line only for other users in the current channel and sets its expiry 4
    /// seconds ahead in _typingExpires, so each new event extends it.
    /// </summary>
    private void OnTranscript(JsonNode? n)
    {
        if (Json.Int(n?["channelId"]) != _channelId || Json.Int(n?["userId"]) == _ownId) return;
        _vm.TypingText = $"{UserName(Json.Int(n?["userId"]))}{Localization.T(" 正在输入…")}";
        _typingExpires = DateTime.UtcNow.AddSeconds(4);
    }

    /// <summary>
    /// A presence event with a missing or empty status is treated as "online".
    /// </summary>
    private void OnPresence(JsonNode? n) => UpdateUserEvent(n, Json.Str(n?["status"]) is { Length: > 0 } status ? status : "online");

    /// <summary>
    /// Routes a server event by its "type" string; "message.delete" and unknown types do nothing
    /// here.
    /// </summary>
    private void Dispatch(JsonNode? n)
    {
        var t = Json.Str(n?["type"]);
        switch (t)
        {
            case "message.delete": break;
            case "user.update": UpdateUserEvent(n?["user"]); break;
            case "user.presence": OnPresence(n); break;
            // The deleted user's id may arrive as a bare value or as the "id" of an object; the
            // member list and social rows are redrawn afterward.
            case "user.delete": _users.Remove(n is JsonValue ? Json.Int(n) : Json.Int(n?["id"])); RefreshMembers(); RefreshSocialRows(); break;
            // These types all change an existing message: the channel's cached pages are
            // invalidated and, if the message is loaded, it is rebuilt from a patched copy.
            case "message.replace":
            case "message.edit":
            case "reaction.add":
            case "reaction.remove":
            case "poll.vote":
                RememberSyncEvent(n);
                _messagePages.Invalidate(Json.Int(n?["channelId"]));
                var current = _vm.Messages.FirstOrDefault(m => n is not null && m.Id == Json.Int(n["messageId"]));
                if (current is not null)
                {
                    // Patches a deep copy so the current item's Data is left untouched, and the
                    // new item takes the old one's index so list order holds. Example: loaded
                    // {id:5, text:"a", replyCount:2} with event message {text:"b"} becomes {id:5,
                    // text:"b", replyCount:2}.
                    var data = current.Data.DeepClone();
                    // Fields of the event's message, and replyCount when the event carries one,
                    // replace those of the loaded message; other fields keep their values.
                    if (n?["message"] is JsonObject message)
                        foreach (var field in message) data[field.Key] = field.Value?.DeepClone();
                    if (n?["replyCount"] is { } replyCount) data["replyCount"] = replyCount.DeepClone();
                    // The change is logged under the channelId and id taken from the patched data,
                    // not from the event.
                    _messageChanges.Record(Json.Int(data["channelId"]), Json.Int(data["id"]), data);
                    _vm.Messages[_vm.Messages.IndexOf(current)] = MakeMessage(data);
                }
                break;
            case "message.transcript": OnTranscript(n); break;
        }
    }

    /// <summary>
    /// Fills the community and DM lists, then picks the channel to open: the argument if given,
    /// else the current channel in the community, else the remembered one, else the community's
    /// first channel, else the first DM. _ready is set even when nothing is selected.
    /// </summary>
    private async Task LoadAsync(ChannelItem? selected)
    {
        _vm.Communities.Replace(_communities);
        _vm.DmChannels.Replace(_bootstrap?["dmChannels"]?.AsArray());
        InitializeChannelMenus(selected);
        // Non-DM channels of the current community are ordered by the position of their category
        // in the bootstrap categories. OrderBy is stable, so channels within one category keep
        // their order. Example: category A at position 2 and B at position 1 put B's channels
        // first.
        var selectedChannels = _community is not null
            ? _vm.Channels.Where(c => Json.Int(c.Data["communityId"]) == _communityId && !Json.Bool(c.Data["isDm"]))
              .OrderBy(c => Json.Int(Json.Arr(_bootstrap?["categories"]).FirstOrDefault(cat =>
                  Json.Int(cat?["id"]) == Json.Int(c.Data["categoryId"]))?["position"]))
              .ToList()
            : [];
        // With no current channel, the remembered channel for this community is used, falling back
        // to _settings.LastChannel.
        var preferredChannel = _channelId > 0
            ? selectedChannels.FirstOrDefault(c => c.Id == _channelId)
            : selectedChannels.FirstOrDefault(c => c.Id == _settings.LastCommunityChannels.GetValueOrDefault(
                _communityId, _settings.LastChannel));
        selected ??= preferredChannel ?? selectedChannels.FirstOrDefault();
        selected ??= _vm.DmChannels.FirstOrDefault();
        // The open runs through Safe without being awaited, so LoadAsync returns before the
        // channel is open.
        if (selected is not null) Safe(() => SelectChannelAsync(selected), false);
        _ready = true;
    }

    /// <summary>
    /// A channel missing from _voiceIntent counts as not desired.
    /// </summary>
    private bool IsVoiceDesired(ChannelItem c) => _voiceIntent.TryGetValue(c.Id, out var intended) && intended;

    /// <summary>
    /// Adds items to the context menu by channel kind and permission: friend actions for DMs,
    /// rename and notice settings for managers, buzz items, and delete or close.
    /// </summary>
    private void Menu(ChannelItem c, AcrylicContextMenu m)
    {
        InitializeChannelMenus(c);
        if (c is not null && c.Id == _channelId)
        {
            m.Items.Add(new MenuItem { Header = Localization.T("未读"), Command = new RelayCommand(_ => ShowUnreadDialog()) });
        }
        
        // For a DM the friend item follows the friendship status: accepted offers removal, pending
        // offers accept when incoming and cancel otherwise, and any other status offers a request.
        // Each action does nothing when otherMemberId is missing or not positive.
        if (Json.Bool(c.Data["isDm"]))
        {
            var other = c.Data["otherMemberId"]?.GetValue<int>();
            var friendship = c.Data["friendship"];
            var friendshipStatus = Json.Str(friendship?["status"]);
            var incoming = Json.Bool(friendship?["isIncoming"]);
            if (friendshipStatus == "accepted")
            {
                m.Items.Add(new MenuItem { Header = Localization.T("删除好友"), Command = new RelayCommand(_ => _ = MutateSafe(() => other > 0 ? Post("friends.delete", new { userId = other.Value }) : Task.CompletedTask, Localization.T("删除好友关系失败"), closeDialog: false)) });
            }
            else if (friendshipStatus == "pending")
            {
                m.Items.Add(new MenuItem
                {
                    Header = Localization.T(incoming ? "接受好友请求" : "取消好友请求"),
                    Command = new RelayCommand(_ => _ = MutateSafe(incoming
                        ? () => other > 0 ? Post("friends.accept", new { userId = other.Value }) : Task.CompletedTask
                        : () => other > 0 ? Post("friends.delete", new { userId = other.Value }) : Task.CompletedTask,
                        Localization.T("处理好友关系失败"), closeDialog: false))
                });
            }
            else
            {
                m.Items.Add(new MenuItem { Header = Localization.T("添加好友"), Command = new RelayCommand(_ => _ = MutateSafe(() => other > 0 ? Post("friends.request", new { userId = other.Value }) : Task.CompletedTask, Localization.T("发送好友请求失败"), closeDialog: false)) });
            }
        }
        else if (Role(_community, Permissions.ManageChannel))
        {
            // An empty prompt result leaves the name unchanged.
            m.Items.Add(new MenuItem { Header = Localization.T("重命名"), Command = new RelayCommand(_ => { var name = Prompt(Localization.T("新的频道名"), c.Name); if (name.Length > 0) _ = MutatePatch("channel.patch", c.Id, new { name }, Localization.T("重命名已保存")); }) });
            var parentId = Json.Int(c.Data["parentId"]);
            var childNoticeInherit = JsonValue.Create(false)!;
            var parent = FindChannelById(parentId);
            // Notice defaults come from the parent channel's NoticeBase when the parent is found.
            // Otherwise they come from the parent's and the community's payload entries, each
            // channel field falling back to the community field. When either entry is missing, or
            // there is no parent, both notification values are 0 and mention roles come from the
            // channel itself.
            var noticeBase = parentId > 0
                ? parent?.NoticeBase ?? ((FindJsonById(Json.Arr(_vm.ChannelsPayload), parentId, "id"),
                    FindJsonById(Json.Arr(_bootstrap?["communities"]), Json.Int(c.Data["communityId"]), "id"))
                    is (JsonNode parentChannel, JsonNode community)
                ? (Json.Int(parentChannel["noticeNotification"], Json.Int(community["noticeNotification"], 0)),
                    Json.Int(parentChannel["noticeRoleNotification"], Json.Int(community["noticeRoleNotification"], 0)),
                    Normalize(Json.Int(parentChannel["noticeMentionRoleIds"], Json.Int(community["noticeMentionRoleIds"], 0))))
                : (0, 0, Normalize(Json.Int(c.Data["noticeMentionRoleIds"], 0))))
                : (0, 0, Normalize(Json.Int(c.Data["noticeMentionRoleIds"], 0)));
            // For a child announcement channel, the chained Json.Int calls fall through the four
            // notice fields, ending in 0, and the inherit flag is true when the result is 0.
            if (Json.Str(c.Data["kind"]) == "announcement" && parentId > 0)
            {
                childNoticeInherit = JsonValue.Create(Json.Int(c.Data["noticeNotification"], Json.Int(c.Data["noticeRoleNotification"], Json.Int(c.Data["noticeMentionRoleIds"], Json.Int(c.Data["noticeMentionRole"],0)))) == 0);
            }
            m.Items.Add(new MenuItem
            {
                Header = Localization.T("编辑公告通知"),
                Command = new RelayCommand(_ =>
                {
                    NoticeSettingsDialog.Show(this, noticeBase.Notification, noticeBase.RoleNotification,
                        noticeBase.MentionRoleIds, roleNotification =>
                        {
                            // The per-role callback preloads the role's current setting from the
                            // channel's noticeRoleNotification array, 0 when absent.
                            var preference = c.Data["noticeRoleNotification"]?.AsArray()
                                .FirstOrDefault(item => Json.Int(item?["roleId"]) == roleNotification.RoleId)?["notification"]?.GetValue<int>() ?? 0;
                            roleNotification.Notification = preference;
                        }, (notification, roleNotification, mentions) =>
                        {
                            // A role notification of 0 saves no role overrides. Otherwise the
                            // chosen role comes first, then inherited entries from the parent (or
                            // the community entry in the payload) with a positive role id and a
                            // value other than 0 or above 4, excluding the chosen role. Example:
                            // chosen 7→2 with inherited [7→1, 9→3, 11→0] gives [7→2, 9→3].
                            var roleNotifications = roleNotification.Notification == 0
                                ? []
                                : new[] { roleNotification }.Concat((parentId > 0
                                        ? parent?.NoticeRoleNotification?.AsArray() ?? []
                                        : Json.Arr(_vm.ChannelsPayload)
                                            .FirstOrDefault(item => Json.Int(item?["id"]) == Json.Int(c.Data["communityId"]))
                                            ?["noticeRoleNotification"]?.AsArray() ?? [])
                                    .Select(item => new NoticeRoleNotificationSetting
                                    {
                                        RoleId = Json.Int(item?["roleId"]),
                                        Notification = Json.Int(item?["notification"])
                                    })
                                    .Where(item => item.RoleId > 0 && item.Notification is not (0 or > 4))
                                    .Where(item => item.RoleId != roleNotification.RoleId)).ToList();
                            var values = new JsonObject
                            {
                                ["noticeNotification"] = notification,
                                ["noticeRoleNotification"] = new JsonArray(roleNotifications.Select(item =>
                                    (JsonNode?)new JsonObject
                                    {
                                        ["roleId"] = item.RoleId,
                                        ["notification"] = item.Notification
                                    }).ToArray()),
                                ["noticeMentionRoleIds"] = new JsonArray(mentions.Select(r => JsonValue.Create(r)).ToArray()),
                                ["noticeMentionRole"] = mentions.Count > 0 ? Math.Min(EmojiPacks.MaxNoticeMentionRoles, mentions.Count) : 0,
                                ["childNoticeInherit"] = childNoticeInherit.DeepClone()
                            };
                            _ = MutatePatch("channel.patch", c.Id, values, Localization.T("公告通知已保存"));
                        });
                })
            });
        }
        // The buzz item appears for non-category channels that are DMs or allow uploads. It is
        // disabled when buzzSetting is "denied", and "enabled" is assumed when the setting is
        // absent.
        if (c.Kind != "category" && (Json.Bool(c.Data["isDm"]) || Channel(c.Id, Permissions.UploadFiles)))
        {
            m.Items.Add(new MenuItem
            {
                Header = Json.Str(c.Data["buzzSetting"], "enabled") == "denied" ? Localization.T("消除戳一戳权限") : Localization.T("戳一戳"),
                Command = new RelayCommand(_ => EnqueueBuzz(c, Json.Str(c.Data["buzzSetting"], "enabled") != "denied")), IsEnabled = Json.Str(c.Data["buzzSetting"], "enabled") != "denied"
            });
        }
        if (!Json.Bool(c.Data["isDm"]) && Role(_community, Permissions.ManageChannel))
        {
            // Managers can switch buzzSetting between "enabled" and "denied" on announcement, text
            // and thread channels.
            if (new[] { "announcement", "text", "thread" }.Contains(c.Kind))
            {
                m.Items.Add(new MenuItem
                {
                    Header = Json.Str(c.Data["buzzSetting"], "enabled") == "denied" ? Localization.T("允许戳一戳") : Localization.T("拒绝戳一戳"),
                    Command = new RelayCommand(_ => _ = MutatePatch("channel.patch", c.Id, new { buzzSetting = Json.Str(c.Data["buzzSetting"], "enabled") == "denied" ? "enabled" : "denied" }, Localization.T("频道戳一戳权限已保存")))
                });
            }
            if (c.Kind == "announcement")
            {
                m.Items.Add(new MenuItem
                {
                    Header = Localization.T("编辑子频道公告通知"),
                    Command = new RelayCommand(_ =>
                    {
                        var community = Json.Arr(_vm.ChannelsPayload).FirstOrDefault(item => Json.Int(item?["id"]) == Json.Int(c.Data["communityId"]));
                        // Saving sends a full channel.update built from the channel's current
                        // data; only the dialog's role list is used, filtered to positive role ids
                        // and values from 1 to 4. memberIds is sent as an empty array.
                        NoticeSettingsDialog.Show(this, Json.Int(c.NoticeBase.Notification), null, [], null, (_, supportRoles, _) =>
                        {
                            var notification = Json.Int(c.Data["noticeNotification"],
                                Json.Int(c.Data["noticeRoleNotification"],
                                    Json.Int(c.Data["noticeMentionRoleIds"], Json.Int(c.Data["noticeMentionRole"], 0))));
                            var mentions = Normalize(Json.Int(c.Data["noticeMentionRoleIds"], Json.Int(c.Data["noticeMentionRole"], 0))).ToArray();
                            _ = MutatePatch("channel.update", c.Id, new
                            {
                                name = Json.Str(c.Data["name"]), topic = Json.Str(c.Data["topic"]),
                                noticeMentionRoleIds = new JsonArray(mentions.Select(role => (JsonNode?)JsonValue.Create(role)).ToArray()),
                                noticeMentionRole = mentions.Length,
                                noticeNotification = notification,
                                noticeRoleNotification = new JsonArray(supportRoles.Where(item => item.RoleId > 0 && item.Notification is >= 1 and <= 4)
                                    .Select(role => (JsonNode?)new JsonObject { ["roleId"] = role.RoleId, ["notification"] = role.Notification }).ToArray()), memberIds = new JsonArray(),
                                noticeMentionRoleFeature = Json.Bool(community?["allowNoticeMentionRoleFeature"], true),
                                allowBuzz = Json.Str(c.Data["buzzSetting"], "enabled") == "enabled",
                                childNoticeInherit = Json.Int(c.Data["noticeNotification"], Json.Int(c.Data["noticeRoleNotification"], Json.Int(c.Data["noticeMentionRoleIds"], Json.Int(c.Data["noticeMentionRole"],0)))) == 0
                            }, Localization.T("子频道公告通知已保存"));
                        });
                    })
                });
            }
        }
        // Delete or close appears for a noticed channel other than the open one, or for any
        // channel when the user can manage channels. DMs post channels.delete and other channels
        // post channel.delete.
        if ((c.Id != _channelId && Json.Bool(c.Stats?["hasNoticed"])) || Role(_community, Permissions.ManageChannel))
        {
            m.Items.Add(new MenuItem
            {
                Header = Json.Bool(c.Data["isDm"]) ? Localization.T("关闭私信") : Localization.T("删除频道"), Command = new RelayCommand(_ => _ = MutateSafe(() => Json.Bool(c.Data["isDm"]) ? Post("channels.delete", new { channelId = c.Id }) : Post("channel.delete", new { channelId = c.Id }), Localization.T("删除频道失败"), closeDialog: false))
            });
        }
    }
    /// <summary>
    /// Opens a channel. It cancels any earlier open, resets view state, records the selection, and
    /// branches off for threads, subscriptions, forum and polls views. Otherwise it waits up to 8
    /// seconds for the first page, shows a cached page first if there is one, applies the server
    /// page, then loads members in the background.
    /// </summary>
    private async Task SelectChannelAsync(ChannelItem? c, int? startPosition = null)
    {
        if (c is null) return;
        // Only one open runs at a time: the previous token is cancelled and disposed before this
        // one proceeds.
        if (_channelOpenCts is not null)
        {
            await _channelOpenCts.CancelAsync();
            _channelOpenCts.Dispose();
            _channelOpenCts = null;
        }
        ResetForGateway();
        // A new generation is taken unless the current server is the failed one. Each later await
        // compares against it and stops if another open has started meanwhile.
        var generation = ReferenceEquals(_server, _failedServer) ? _generation : ++_generation;
        _server ??= await Connect();
        // Connect may await, and a newer selection made during that wait makes this one stale.
        if (generation != _generation) return;
        InitializeChannelMenus(c);
        _vm.CurrentChannelText = c.Name; _vm.CurrentTopic = c.Topic;
        _channelId = c.Id;
        _communityId = c.CommunityId;
        _lastReadMessageId = Json.Int(c.Stats?["lastReadMessageId"]);
        var hadNoticed = Json.Bool(c.Stats?["hasNoticed"]); _typing = 0; _typingExpires = default;
        if (_community?["categories"] is JsonArray categoriesForSelection)
            foreach (var category in categoriesForSelection)
            {
                // Expands any category that holds the channel, then rebuilds the channel list from
                // deep copies so the expansion is redrawn.
                if (Json.Arr(category?["channels"]).Any(item => Json.Int(item?["id"]) == c.Id)) category!["collapsed"] = false;
            }
        _vm.Channels.Replace(_vm.Channels.Select(item => item.Data.DeepClone()));
        // DMs are never stored as the last channel; the per-community entry is stored only for
        // non-thread channels whose kind passes IsVoiceKind.
        if (!Json.Bool(c.Data["isDm"])) _settings.LastChannel = c.Id;
        bool isCommunityThread = Json.Bool(c.Data["isThread"]);
        if (c.CommunityId > 0 && !isCommunityThread && IsVoiceKind(c.Kind))
            _settings.LastCommunityChannels[c.CommunityId] = c.Id;
        SaveSettings(_settings);
        _vm.CurrentPaneIndex = 0;
        _messagePages.TrySyncWindow(_channelId, _pageSize);
        if (Json.Str(c.Data["kind"]) == "threads")
        {
            BrowseThreadsView();
            SetLoading(false);
            _startupMeasuring = false;
            TraceBoot("ready", channel: c.Id, failed: 0);
            return;
        }
        if (Json.Str(c.Data["kind"]) == "subscriptions")
        {
            await LoadSubscriptionHubViewAsync();
            SetLoading(false);
            _startupMeasuring = false;
            TraceBoot("ready", channel: c.Id, failed: 0);
            return;
        }
        if (Json.Bool(c.Data["isDm"]) && Json.Arr(c.Data["members"]).Any(m => Json.Int(m?["id"]) == _ownId))
            _ = Post($"users.openDm/{Json.Arr(c.Data["members"]).First(m => Json.Int(m?["id"]) != _ownId)!["id"]}", null);
        SetLoading(_vm.Messages.Count == 0);
        TraceBoot("selected", channel: c.Id);
        // Builds the first-page task before the forum and polls checks. Forum yields a null page,
        // polls an empty one, and a cached page is used when the cache can supply it; otherwise
        // the server is queried.
        var firstPageTask = Json.Str(c.Data["kind"]) == "forum"
            ? Task.FromResult<(JsonArray? Messages, JsonArray? Pinned, MessagePageCache.FirstPage? Cached)>((null, null, null))
            : Json.Str(c.Data["kind"]) == "polls"
                ? Task.FromResult<(JsonArray? Messages, JsonArray? Pinned, MessagePageCache.FirstPage? Cached)>((new JsonArray(), null, null))
            : _messagePages.TryAcquireInitialPage(_channelId, startPosition, out var cachedFirstPage)
            ? Task.FromResult<(JsonArray? Messages, JsonArray? Pinned, MessagePageCache.FirstPage? Cached)>((null, null, cachedFirstPage))
            : InitialMessagesAsync(new
            {
                channelId = _channelId, limit = _pageSize,
                syncCursor = _messagePages.CachedSyncCursor(_channelId, startPosition),
                position = startPosition
            });

        // Builds a channel.open request that fetches messages and pinned messages in one call;
        // with a start position, a nested query carries that position and its cached sync cursor.
        Task<JsonNode> FirstMessagesPageAsync()
        {
            var pinned = new JsonObject
            {
                ["channelId"] = _channelId, ["limit"] = 0,
                ["pinnedLimit"] = c.PinnedCount
            };
            if (startPosition is { } first)
            {
                var query = new JsonObject { ["limit"] = _pageSize, ["position"] = first };
                if (_messagePages.CachedSyncCursor(_channelId, first) is { } cursor)
                    query["syncCursor"] = cursor;
                pinned["query"] = query;
            }
            return Post("channel.open", new { channelId = _channelId, position = startPosition,
                limit = _pageSize, syncCursor = _messagePages.CachedSyncCursor(_channelId, startPosition), pinned });
        }

        // Falls back to two message.query calls when the server rejects channel.open as an unknown
        // method: one for the page and one with limit 0 for the pinned messages. Other errors
        // propagate.
        async Task<(JsonArray? Messages, JsonArray? Pinned, MessagePageCache.FirstPage? Cached)> InitialMessagesAsync(object request)
        {
            try
            {
                var response = await FirstMessagesPageAsync();
                return (Json.Arr(response?["messages"]), Json.Arr(response?["pinnedMessages"]), null);
            }
            catch (RpcException error) when (error.Message.Contains("unknown method", StringComparison.OrdinalIgnoreCase))
            {
                var messages = await Post("message.query", request);
                var pinned = await Post("message.query", new { channelId = _channelId, limit = 0, pinnedLimit = c.PinnedCount });
                return (Json.Arr(messages), Json.Arr(pinned), null);
            }
        }

        // forumMode routes any channel kind to the forum view.
        var isForumScreen = Json.Bool(c.Data["forumMode"]) || Json.Str(c.Data["kind"]) == "forum";
        var isPolls = Json.Str(c.Data["kind"]) == "polls";
        if (isForumScreen)
        {
            await LoadForumChannelAsync();
            SetLoading(false);
            _startupMeasuring = false;
            TraceBoot("ready", channel: c.Id, failed: 0);
            return;
        }
        if (isPolls)
        {
            await LoadPollsChannelAsync();
            SetLoading(false);
            _startupMeasuring = false;
            TraceBoot("ready", channel: c.Id, failed: 0);
            return;
        }
        var selectionTask = firstPageTask;
        // Waits at most 8 seconds; the first-page task is not cancelled when the wait times out.
        await Task.WhenAny(selectionTask, Task.Delay(8000));
        if (generation != _generation) return;
        // On timeout or a failed server, the messages, thread list and lookups are cleared and the
        // timeout text goes to the footer.
        if (!selectionTask.IsCompleted || ReferenceEquals(_server, _failedServer))
        {
            SetLoading(false);
            _vm.Reset(); ClearThreadCollection(); _messageLookup.Clear(); _messageByStopKey.Clear();
            _vm.FooterDetail = Localization.T("打开频道超时，请重新选择频道或切换服务器");
            TraceBoot("timeout", channel: c.Id, failed: 1);
            return;
        }
        var openingFirstPage = await selectionTask;
        IReadOnlyList<MessageItem>? firstVisibleMessages = null;
        // A cached page is shown first: its sync log is merged with recorded changes, and its
        // messages, pins and window are applied. After yielding to input, the shown items are kept
        // in firstVisibleMessages so they stay on screen while the server page is built.
        if (openingFirstPage.Cached is { } cachedPage)
        {
            _syncLog.ReplaceWrappedJson(_messageChanges.Merge(
                _messagePages.CachedSyncLog(_channelId)?.DeepClone() as JsonArray ?? [],
                _messagePages.CachedSyncPositionKeys(_channelId), cachedPage.KnownIds));
            ApplyPageMessages(cachedPage.Messages ?? [],
                isCommunityThread ? c.Id : _communityId == 0 ? 0 : _channelId,
                isCommunityThread ? c.Id : null, preserveMention: true, firstVisit: false, sort: false);
            ApplyPinnedMessages(cachedPage.Pinned ?? []);
            _messagePages.ReplaceWindow(_channelId, _vm.Messages.Select(item => item.Data),
                isCommunityThread ? c.Id : null, _pageSize);
            await Dispatcher.Yield(DispatcherPriority.Input);
            if (generation != _generation) return;
            firstVisibleMessages = _vm.Messages.ToArray();
            // The cached boundary flags apply only when the first shown item is the cache's
            // VirtualTop; ShouldPollAfter also counts as more content below.
            if (firstVisibleMessages.Count > 0 && ReferenceEquals(firstVisibleMessages[0].Data, cachedPage.VirtualTop?.Data))
                _vm.SetPageBoundaryState(topAhead: cachedPage.HasBefore,
                    bottomAhead: cachedPage.HasAfter || cachedPage.ShouldPollAfter);
            // The unread divider and count come from the channel stats when there is no start
            // position, or when the cached page holds that position.
            if (startPosition is not { } cachedStartPosition || cachedPage.Messages?.FirstOrDefault(item => Json.Int(item?["position"]) == cachedStartPosition) is { } focusedMessage)
            {
                _unreadDividerMessageId = _lastReadMessageId;
                _unreadCount = Json.Int(c.Stats?["unreadCount"]);
            }
        }
        var firstMessages = openingFirstPage.Messages;
        var firstPinned = openingFirstPage.Pinned;
        MessagePageCache.FirstPage? refreshedWindow = null;
        // A fresh server page is still fetched after a cached one. If TryReplaceInitialPage
        // succeeds, the refreshed window supplies the messages and pins used below.
        if (openingFirstPage.Cached is not null && openingFirstPage.Messages is null)
        {
            var response = await InitialMessagesAsync(new { channelId = _channelId,
                limit = _pageSize, syncCursor = _messagePages.CachedSyncCursor(_channelId, startPosition), position = startPosition });
            if (generation != _generation) return;
            firstMessages = response.Messages;
            firstPinned = response.Pinned;
            refreshedWindow = _messagePages.TryReplaceInitialPage(_channelId, firstMessages ?? [],
                firstPinned ?? [], startPosition, out var fresh,
                isCommunityThread ? c.Id : null, _messageChanges.FirstKnownId)
                ? fresh : null;
        }
        // Captured before the page is applied and written back when no cached view was shown.
        var earlierUnreadDividerMessageId = _unreadDividerMessageId;
        if (ReferenceEquals(_server, _failedServer))
        {
            SetLoading(false);
            _vm.Reset(); ClearThreadCollection(); _messageLookup.Clear(); _messageByStopKey.Clear();
            TraceBoot("stale", channel: c.Id);
            return;
        }

        // A missing page on a live connection is handled like a timeout but traced as "empty".
        if (firstMessages is null)
        {
            SetLoading(false);
            _vm.Reset(); ClearThreadCollection(); _messageLookup.Clear(); _messageByStopKey.Clear();
            _vm.FooterDetail = Localization.T("打开频道超时，请重新选择频道或切换服务器");
            TraceBoot("empty", channel: c.Id);
            return;
        }

        var firstPosition = Json.Int(firstMessages.FirstOrDefault()?["position"]);
        var anchor = startPosition is not { } anchorPosition ? 0
            : firstMessages.FirstOrDefault(item => Json.Int(item?["position"]) == anchorPosition) is JsonNode target
                ? Json.Int(target["id"]) : 0;
        // With an anchor found, the merge start moves back half a page from the first position,
        // but not below 1. Example: page size 50 and first position 120 give 95; first position 10
        // gives max(1, -15) = 1.
        var centeredStart = anchor > 0 && firstPosition > 0 ? Math.Max(1, firstPosition - _pageSize / 2) : firstPosition;
        // Untracked items are included only when opening at the latest page or when the anchor was
        // found. The cache is merged only when no refreshed window replaced it.
        _syncLog.ReplaceWrappedJson(_messageChanges.Merge(firstMessages, centeredStart,
            refreshedWindow?.KnownIds ?? [.. _messagePages.CachedSyncPositionKeys(_channelId)],
            includeUntracked: startPosition is null || anchor > 0,
            mergeCache: refreshedWindow is null));
        if (refreshedWindow?.Messages is not null)
        {
            firstMessages = refreshedWindow.Messages;
            firstPinned = refreshedWindow.Pinned;
        }
        // With a cached view on screen, the list is emptied so the server page is built from
        // scratch. Sorting is skipped when a refreshed window supplied the messages.
        if (firstVisibleMessages is not null) _vm.Messages.Clear();
        ApplyPageMessages(firstMessages, isCommunityThread ? c.Id : _communityId == 0 ? 0 : _channelId,
            isCommunityThread ? c.Id : null, preserveMention: true, firstVisit: false, sort: refreshedWindow is null);
        ApplyPinnedMessages(firstPinned ?? []);
        _messagePages.ReplaceWindow(_channelId, _vm.Messages.Select(item => item.Data),
            isCommunityThread ? c.Id : null, _pageSize);
        await Dispatcher.Yield(DispatcherPriority.Input);
        if (ReferenceEquals(_server, _failedServer) || generation != _generation) return;
        IReadOnlyList<MessageItem> pendingVisibleMessages;
        var visibleWindowReplaced = false;
        // With a cached view, the cached items are put back on screen and the newly built items
        // are swapped in by one ReplaceAll. Otherwise the view is reset, the built items applied,
        // and the list trimmed around the center.
        if (firstVisibleMessages is not null)
        {
            pendingVisibleMessages = _vm.Messages.ToArray();
            _vm.ReplaceAll([.. firstVisibleMessages]);
        }
        else
        {
            _unreadDividerMessageId = earlierUnreadDividerMessageId;
            visibleWindowReplaced = true;
            pendingVisibleMessages = [.. _vm.Messages];
            _vm.Reset();
        }
        _vm.Messages.ReplaceAll(pendingVisibleMessages); if (visibleWindowReplaced) TrimMessages(TrimEdge.Center);
        // More than a page of messages goes through PublishMessages; a page or fewer is published
        // at once.
        if (_vm.Messages.Count > _pageSize) PublishMessages();
        else PublishMessagesImmediately();
        var pageStart = _vm.Messages.FirstOrDefault()?.Data is { } first
            ? Json.Int(first["position"]) : 0;
        var pageEnd = _vm.Messages.LastOrDefault()?.Data is { } last
            ? Json.Int(last["position"]) : 0;
        // More content below exists when the server page ends before the last shown position.
        // Example: first position 101 with 50 messages ends at 150, and a shown end of 160 gives
        // true; a first position of 0 also sets hasAfter.
        var hasStructuredAfter = pageEnd >= 0
            && firstPosition + firstMessages.Count - 1 < pageEnd;
        // More content above exists when the server page does not start at 1 and its start differs
        // from the shown start. Example: firstPosition 51 with pageStart 51 gives false.
        var hasBefore = firstPosition > 1 && firstPosition != pageStart;
        var hasAfter = firstPosition == 0 || hasStructuredAfter;
        // When the shown start differs from the server page start, the server start becomes the
        // navigation baseline.
        if (firstPosition != pageStart)
            _messageNavigationBaselinePosition = firstPosition;
        _vm.SetPageBoundaryState(topAhead: hasBefore, bottomAhead: hasAfter);
        // The view counts as at the bottom only when nothing lies below and it was already flagged
        // as latest; only then does the channel's unreadCount feed the opening view.
        var fullyAtBottom = !hasAfter
            && _vm.LatestLoaded;
        _vm.LatestLoaded = fullyAtBottom;
        var unread = fullyAtBottom ? Json.Int(c.Stats?["unreadCount"]) : 0;
        FooterDetail();
        SetLoading(false);
        SetUnreadIndicators(0);
        _startupMeasuring = false;
        TraceBoot("ready", channel: c.Id, failed: ReferenceEquals(_server, _failedServer) ? 1 : 0);
        var id = _ownId;
        // Members load after the channel is shown. The continuation hops to the dispatcher, and a
        // failed request is treated as an empty result.
        _ = Post("channel.loadMembers", new { channelId = _channelId }).ContinueWith(task =>
        {
            _ = Dispatcher.BeginInvoke(() =>
            {
                var result = task.IsCompletedSuccessfully ? task.Result : null;
                var memberNodes = result?["users"]?.AsArray();
                var members = result?["members"]?.AsArray();
                var directReceipts = result?["readReceipts"]?.AsArray();
                // Read pointers are keyed by user id and taken from each member's readThrough, or
                // lastReadMessageId when that is absent. For DMs, readReceipts entries then
                // overwrite them. Ids and values that are not positive are skipped.
                var directReadPointers = new JsonObject();
                foreach (var member in members ?? [])
                {
                    var memberId = Json.Int(member?["userId"]);
                    var readThrough = Json.Int(member?["readThrough"]
                        ?? member?["lastReadMessageId"]);
                    if (memberId > 0 && readThrough > 0)
                        directReadPointers[memberId.ToString()] = readThrough;
                }
                if (Json.Bool(c.Data["isDm"]) && directReceipts is not null)
                {
                    foreach (var receipt in directReceipts)
                    {
                        var memberId = Json.Int(receipt?["userId"]);
                        var readThrough = Json.Int(receipt?["readThrough"]);
                        if (memberId > 0 && readThrough > 0)
                            directReadPointers[memberId.ToString()] = readThrough;
                    }
                }
                if (members is not null)
                {
                    foreach (var member in members)
                    {
                        var memberId = Json.Int(member?["userId"]);
                        var user = FindJsonById(memberNodes, memberId);
                        // A member's relay object is copied onto its user, and a bare user is
                        // created if none is listed; without one, any stale relay is removed from
                        // the user.
                        if (member?["relay"] is JsonObject relay)
                            (user ??= new JsonObject())["relay"] = relay.DeepClone();
                        else user?.AsObject().Remove("relay");
                        if (user is not null) UpdateUserEvent(user, "", refresh: false);
                    }
                }
                else foreach (var user in memberNodes ?? [])
                        UpdateUserEvent(user, "", refresh: false);
                var bottomMessage = _vm.Messages.LastOrDefault()?.Data;

                // Direct device preview is on for DMs, or when the own user is a member of the
                // community.
                _useDirectDevicePreview = Json.Bool(c.Data["isDm"]) || Json.Arr(_community?["members"]).Any(m => Json.Int(m?["userId"]) == id);
                RefreshMembers(); RefreshMessageHeader(); AttachDirectRelays(_threadMessages); AttachDirectRelays(_vm.Messages);
                foreach (var pair in directReadPointers)
                {
                    // The own user's pointer is skipped, and the bottom message id is passed only
                    // when that message is in _messageLookup.
                    if (Json.Int(pair.Key) == id) continue;
                    RememberReadPointer(c.Id, id, Json.Int(pair.Key),
                        _messageLookup.ContainsKey(Json.Int(bottomMessage?["id"])) ? Json.Int(bottomMessage?["id"]) : null,
                        Json.Int(pair.Value), true);
                }
                foreach (var preview in _vm.Messages)
                {
                    // Each message with a matching stats entry in the channel payload gets a copy
                    // of it and redrawn unread markers.
                    if (FindJsonById(_vm.ChannelsPayload, preview.Data, "stats") is { } preserved)
                    {
                        preview.Data["stats"] = preserved.DeepClone();
                        RefreshUnreadMarkers(preview);
                    }
                }
                    
                UpdateEmpty(); RestoreLocalDraft(_channelId); RefreshVisibleReceipts();
                // A start position triggers navigation to it; otherwise mention-role notices for
                // the channel are handled.
                if (startPosition is not null) _ = NavigateReplyAsync(targetPosition: startPosition);
                else _ = HandleMentionRoleNoticesAsync(_channelId, c.CommunityId);
                // Draft restore, focus and unread centering run only if the user is still on this
                // channel when the members arrive. Draft text is restored only for kinds with an
                // input box.
                if (_channelId == c.Id)
                {
                    if (Json.Str(c.Data["kind"]) is "text" or "thread" or "announcement" or "forum")
                    {
                        _vm.Typing = _localDraft.TryGetValue(_channelId, out var draft) ? draft : "";
                        _suppressDraft = false;
                        Dispatcher.BeginInvoke(InputEditor.Focus, DispatcherPriority.Input);
                    }
                    // The unread count is used for centering only when the channel had been
                    // noticed when it was opened.
                    CenterFirstNewMessageForOpeningView(hadNoticed ? unread : 0);
                    _ = Dispatcher.BeginInvoke(() => InputEditor.Focus(),
                        DispatcherPriority.Input);
                    PrimeChannelMediaPreviews(_vm.Messages.ToArray());
                }
            }, DispatcherPriority.Input);
        }, TaskScheduler.Current);
    }

    /// <summary>
    /// Adds a page of messages to _vm.Messages and the lookup maps. Each message is inserted at
    /// index 0, so without sort the list is in reverse input order; with sort it is ordered by
    /// position. Messages with a replaced attachment whose updatedAt is not earlier than createdAt
    /// are skipped.
    /// </summary>
    private void ApplyPageMessages(JsonArray collection, int noticeCommunityId, int? threadContextId, bool preserveMention, bool firstVisit, bool sort = true)
    {
        var localId = Json.Int(_vm.LocalUser?["id"]);
        foreach (var message in collection)
        {
            if (Json.Arr(message?["attachments"]).Any(a => Json.Bool(a?["replaced"]))
                && Json.Int(message?["updatedAt"]) >= Json.Int(message?["createdAt"])) continue;
            Fill(message);
            // A message counts as mentioning the local user unless the server setting
            // pingRoleOnMentioning is explicitly false.
            var mention = _serverSettings?["pingRoleOnMentioning"]?.GetValue<bool?>() != false
                && MessageMentionsUser(message, localId);
            MarkMessageMention(message, mention);
            var stats = message!["stats"];
            _messageLookup[Json.Int(message["id"])] = message;
            // The thread child list reuses the message's own array, else the shared list for that
            // parent id, else a new one. It is cleared and reattached, so the page starts with
            // empty thread lists.
            var children = GetThreadMessageList(message) is JsonArray array ? array
                : _threadMessagesByParent.TryGetValue(Json.Int(message["id"]), out var shared) ? shared
                : [];
            children.Clear();
            message["threadMessages"] = children;
            _ = CacheResolvedMessageAsync(message);
            // A forum thread id is read only outside a thread context. Inside a thread the parent
            // id goes into _childMessageLookup instead, and either case marks the item as a child.
            var forumThreadId = threadContextId is null
                ? Json.Int(stats?["forumThreadId"]) : 0;
            // With preserveMention, the computed mention flag is not passed to MakeMessage.
            _vm.Messages.Insert(0, MakeMessage(message, preserveMention ? null : mention,
                threadContextId is not null || forumThreadId > 0));
            if (threadContextId is { } parentId)
                _childMessageLookup[Json.Int(message["id"])] = parentId;
            if (forumThreadId > 0)
                _childMessageLookup[Json.Int(message["id"])] = forumThreadId;
        }
        if (sort)
        {
            // OrderBy is stable, so messages sharing a position keep their insertion order.
            var ordered = _vm.Messages.OrderBy(item => Json.Int(item.Data["position"])).ToList();
            _vm.Messages.ReplaceAll(ordered, preserveSelection: true);
        }
    }

    /// <summary>
    /// Rebuilds the pinned list: the lookup and collection are cleared, then up to 100 pinned
    /// messages, ordered by descending Prefer, are added. A null array leaves both empty.
    /// </summary>
    private void ApplyPinnedMessages(JsonArray pinned)
    {
        _pinnedMessageLookup.Clear();
        _vm.PinnedMessages.Clear();
        if (pinned?
                .OrderByDescending(Prefer)
                .Take(100)
                .Select(item => MakeMessage(item))
                .ToObservableCollection() is { } pinnedItems)
            foreach (var item in pinnedItems) _vm.PinnedMessages.Add(item);
    }
}
