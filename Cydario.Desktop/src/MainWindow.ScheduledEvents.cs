/*
 * Opens shared channel, message and event links, manages the scheduled-events drawer, detail,
 * confirmation and interested-member surfaces, asks for a server access password, and handles
 * session takeover and remembered-login resumption. Almost every async path snapshots `_server`,
 * `_token`, `_ownId`, `_communityId` and a generation counter before awaiting, then compares them
 * afterwards and drops the result when any has moved. The open events surface installs
 * `_invalidateScheduledEvents` and `_reloadScheduledEvents`, and the `communityEvents.onChange`
 * subscription calls them, so only the most recently opened surface reacts to server changes. Link
 * openers finish by completing the durable link or reporting an abandoned story outcome, whichever
 * way they fail.
 */
using Cydario.Core;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Web;
using static Cydario.Core.Json;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{

    /// <summary>
    /// Syncs the community structure for a link being opened. A missing connection throws
    /// TimeoutException before any request. If the caller's `current` check fails after the query,
    /// the answer is dropped without being applied. If either revision moved during the query, or
    /// the payload lacks the channels, communities, categories or channelPermissions collections,
    /// it throws TimeoutException, so callers handle a stale answer the same way as a lost one.
    /// </summary>
    private async Task RefreshLinkedChannelStructureAsync(Func<bool> current)
    {
        // Both revisions are read before the await, so a permission or access change that lands
        // while the query is in flight makes the answer count as stale.
        var access = _messageChannelAccessRevision;
        var permissions = _messageChannelPermissionRevision;
        var structure = await (_server?.QueryAsync("communities.sync")
            ?? throw new TimeoutException());
        if (!current()) return;
        if (access != _messageChannelAccessRevision || permissions != _messageChannelPermissionRevision
            || structure?["channels"] is not JsonArray || structure["communities"] is not JsonArray
            || structure["categories"] is not JsonArray
            || structure["channelPermissions"] is not JsonObject)
            throw new TimeoutException();
        ApplyStructure(structure);
        // The channel list is reloaded only while the caller is still current and a community is
        // selected (`_communityId > 0`); the structure itself has already been applied either way.
        if (current() && _communityId > 0) LoadCommunityChannels(false);
    }

    private static string EventError(Exception error) => UserError.Format(error);

    private static Button EventButton(Panel panel, string text, Func<Task> action,
        bool primary = false) => UiKit.Button(panel, text, action, primary);

    /// <summary>
    /// Query and mutate both go through CommunityEvents and differ only in its last flag.
    /// </summary>
    private EventApi ScheduledApi() => new(
        (route, input) => CommunityEvents(route, input, false),
        (route, input) => CommunityEvents(route, input, true));

    /// <summary>
    /// Callers throughout rely on this InvalidOperationException: their InvalidOperationException
    /// catches turn it into the "not supported" status text.
    /// </summary>
    private void RequireEvents()
    {
        if (!SupportsServerFeature("scheduledEvents"))
            throw new InvalidOperationException(T("当前服务器尚不支持计划活动。"));
    }

    /// <summary>
    /// Every state other than active, completed and canceled, including unknown ones, is labelled
    /// as upcoming.
    /// </summary>
    private static string EventState(string state) => state switch
    {
        "active" => T("进行中"), "completed" => T("已结束"), "canceled" => T("已取消"),
        _ => T("即将开始")
    };

    /// <summary>
    /// The time zone defaults to UTC when absent. Only ArgumentException from formatting is caught
    /// and replaced with the time-unavailable text.
    /// </summary>
    private static string EventWhen(JsonNode? item)
    {
        try
        {
            var timeZone = Json.Str(item!["timeZone"], "UTC");
            var time = ScheduledEventTime.Format(Json.Long(item!["startsAt"]), timeZone);
            return time + " · " + timeZone;
        }
        catch (ArgumentException) { return T("时间信息暂不可用"); }
    }

    /// <summary>
    /// Logs a failure of an events surface under its area and shows it as a notice.
    /// </summary>
    private void ReportRuntimeError(string area, Exception error)
    {
        AppLog.Write(area, error.ToString());
        Notice(UserError.Format(error));
    }

    // The community whose events a pending entry was to open; a view switch drops it.
    private int? _enterScheduledEventsCommunity;

    /// <summary>
    /// The unread count is zeroed when the stored badge belongs to another community or account, so
    /// a badge never carries over after switching. The menu item is held through a weak reference,
    /// and the header is updated only while that item is still alive.
    /// </summary>
    private void RefreshScheduledEventEntry()
    {
        if (_scheduledBadgeCommunity != _communityId || _scheduledBadgeAccount != _ownId)
            _scheduledEventUnread = 0;
        if (_scheduledEventMenu?.TryGetTarget(out var item) == true)
            item.Header = _scheduledEventUnread > 0
                ? F("计划活动 · {0} 条通知", _scheduledEventUnread)
                : T("计划活动");
    }
    /// <summary>
    /// Returns null when the server lacks scheduled events or no community is selected. On click
    /// the item opens the list and then refreshes the badge if its surface context is still
    /// current; disposal, cancellation and not-supported errors are swallowed, and anything else is
    /// reported as a runtime error.
    /// </summary>
    private MenuItem? CreateScheduledEventMenuItem()
    {
        if (!SupportsServerFeature("scheduledEvents") || _communityId <= 0) return null;
        var scope = CaptureSurfaceContext();
        var item = new MenuItem();
        _scheduledEventMenu = new(item);
        RefreshScheduledEventEntry();
        item.Click += async (_, _) =>
        {
            try
            {
                await ShowScheduledEventsAsync();
                if (scope.SameScope(this)) await RefreshScheduledEventBadgeAsync();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (OperationCanceledException) { }
            catch (Exception error) { ReportRuntimeError("scheduled-event-open", error); }
        };
        return item;
    }

    /// <summary>
    /// The change handler ignores events from any connection other than the current one and from
    /// other communities. It invalidates in-flight loads of the open surface, reloads that surface
    /// in the background, and refreshes the event notification badge when `action` is 6. Once
    /// subscribed, it refreshes the badge and reloads the open surface once.
    /// </summary>
    private async Task SubscribeScheduledEventsAsync(ServerConnection connection)
    {
        if (!SupportsServerFeature("scheduledEvents")) return;
        await connection.SubscribeAsync("communityEvents.onChange", item =>
        {
            if (!ReferenceEquals(connection, _server) || Json.Int(item?["communityId"]) != _communityId)
                return;
            _invalidateScheduledEvents?.Invoke();
            if (_reloadScheduledEvents is not null)
                _ = Safe(T("刷新计划活动"), _reloadScheduledEvents);
            if (Json.Int(item?["action"]) == 6)
                _ = RefreshScheduledEventBadgeAsync();
        });
        await RefreshScheduledEventBadgeAsync();
        if (_reloadScheduledEvents is not null) await _reloadScheduledEvents();
    }

    /// <summary>
    /// Opens the events drawer for a community: upcoming, past or notifications views, local
    /// search, paging and creation. The previous view and query are reused only when no view is
    /// requested, the same community is shown and the earlier owner is still current. For example,
    /// reopening after choosing "past" stays on "past", while any other community starts at
    /// "upcoming".
    /// </summary>
    private async Task ShowScheduledEventsAsync(EventApi? supplied = null,
        string? initialView = null, int? scopeCommunity = null)
    {
        RequireEvents();
        if ((scopeCommunity ?? _communityId) <= 0) return;
        var connection = _server;
        var api = supplied ?? ScheduledApi();
        var token = _token;
        var account = _ownId;
        var workspaceCommunity = _communityId;
        var community = scopeCommunity ?? _communityId;
        var reuseViewState = initialView is null && _scheduledListCommunity == community
            && _scheduledListOwnerCurrent?.Invoke() == true;
        var selectedView = initialView ?? (reuseViewState ? _scheduledListView : "upcoming");
        var query = reuseViewState ? _scheduledListQuery : "";
        _scheduledListCommunity = community;
        _scheduledListView = selectedView;
        _scheduledListQuery = query;
        // `generation` is filled in only after OpenDrawer returns, and the owner check reads it
        // lazily, so the check compares against the drawer opened here.
        long generation = 0;
        _scheduledListOwnerCurrent = () => ReferenceEquals(_server, connection)
            && _token == token && _ownId == account
            && SupportsServerFeature("scheduledEvents")
            && workspaceCommunity == _communityId &&
            generation == _drawerGeneration;
        _scheduledSurfaceCommunity = community;
        // Any open modal is closed first so the drawer is the only events surface.
        CloseModal();
        var panel = OpenDrawer(T("计划活动"), "scheduled-events");
        generation = _drawerGeneration;
        UiKit.Heading(panel, T("一起安排下一次相聚"),
            T("感兴趣只保存关注，不会自动加入语音。"));
        var modes = new[] {
            new ThreadDirectoryFilter("upcoming", T("即将开始与进行中")),
            new ThreadDirectoryFilter("past", T("历史活动")),
            new ThreadDirectoryFilter("notifications", T("活动通知"))
        };
        var viewBox = UiKit.Select(panel, T("显示"), modes,
            modes.FirstOrDefault(item => item.Value == selectedView) ?? modes[0]);
        var search = UiKit.Input(panel, T("搜索已加载活动"), query, 200);
        var searchStatus = UiKit.Text("", 12, "#F2F3F5", false);
        var searchableRows = new List<(FrameworkElement Row, string Text)>();
        EventButton(panel, T("清除搜索"), () =>
        {
            search.Clear();
            ApplyEventSearch();
            return Task.CompletedTask;
        });
        panel.Children.Add(searchStatus);
        // Filters the loaded rows locally with both sides normalized. An empty needle shows every
        // row and hides the status. For example, three rows with one match show "1" in the status
        // and collapse the other two.
        static string Normalize(string? text) => (text ?? "").Trim().ToLowerInvariant();
        void ApplyEventSearch()
        {
            var needle = Normalize(search.Text);
            var shown = 0;
            foreach (var (row, text) in searchableRows)
            {
                var match = needle.Length == 0 || Normalize(text).Contains(needle);
                row.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                if (match) shown++;
            }
            searchStatus.Text = needle.Length == 0 ? ""
                : F("匹配 {0} 个已加载活动", shown);
            searchStatus.Visibility = needle.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        // The query is stored on every keystroke so a reopened drawer can restore it.
        search.TextChanged += (_, _) => { _scheduledListQuery = search.Text; ApplyEventSearch(); };
        var status = UiKit.Text("", 12, "#F2F3F5", false);
        panel.Children.Add(status);
        var rows = new StackPanel(); panel.Children.Add(rows);
        var actions = new StackPanel(); panel.Children.Add(actions);
        JsonObject? catalog = null;
        int? cursor = null;
        var seen = new HashSet<int>();
        var version = 0; var loading = false;
        var unread = 0;
        var create = EventButton(actions, T("创建计划活动"), () =>
        {
            RequireEvents(); ShowEventEditor(null, catalog ?? new JsonObject(), api, community); return Task.CompletedTask;
        }, true);
        create.Visibility = Visibility.Collapsed;
        var more = null as Button;
        EventButton(actions, T("刷新活动"), () =>
        {
            _scheduledListQuery = search.Text;
            return Load(true); });
        more = EventButton(actions, T("加载更多活动"), () => Load(false));
        more.Visibility = Visibility.Collapsed;
        // Switching view reopens the whole drawer for the chosen view and the same community;
        // reselecting the current view does nothing.
        viewBox.SelectionChanged += async (_, _) =>
        {
            var selected = viewBox.SelectedItem is ThreadDirectoryFilter option ? option.Value : "upcoming";
            if (_scheduledListView == selected) return;
            _enterScheduledEventsCommunity = null;
            try { await ShowScheduledEventsAsync(supplied, selected, community); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (OperationCanceledException) { }
            catch (Exception error) { ReportRuntimeError("event-view-reload", error); }
        };
        // Loads one page. With refreshOnly the request starts from the beginning but keeps the
        // existing rows, and ids already in `seen` are skipped, so only new events are appended.
        // Without it the stored cursor continues paging, and the very first page clears the rows.
        // Each call bumps `version`, so a later load or an invalidation discards this one's
        // result.
        async Task Load(bool refreshOnly)
        {
            version++;
            var loadVersion = version;
            loading = true;
            try
            {
                var firstLoad = catalog is null;
                var input = new JsonObject
                {
                    ["communityId"] = community, ["limit"] = 25,
                    ["entryScope"] = "community", ["notificationScope"] = "community"
                };
                var entryScopes = new JsonArray(); entryScopes.Add("community");
                input["entryScopes"] = entryScopes;
                var notificationScopes = new JsonArray(); notificationScopes.Add("community");
                input["notificationScopes"] = notificationScopes;
                // The snapshot returned by the previous page is echoed back so the server can page
                // within the same listing.
                if (catalog is not null) input["remoteSnapshot"] = catalog["remoteSnapshot"]?.DeepClone();
                if (selectedView == "notifications") input["view"] = "notifications";
                else
                {
                    input["state"] = selectedView == "past" ? "past" : "upcoming";
                    if (selectedView == "upcoming")
                    {
                        // For the upcoming view, `now` is the Unix time in milliseconds rounded
                        // down to a whole second.
                        input["now"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() * 1000;
                    }
                }
                if (!refreshOnly && cursor is int from) input["cursor"] = from;
                if (selectedView != "notifications") input["search"] = search.Text;
                var result = await api.Query("list", input);
                // Results are dropped if the connection, drawer, version, token, account or
                // workspace changed while the query ran.
                if (!ReferenceEquals(_server, connection) || panel.Parent is null ||
                    version != loadVersion || _drawerGeneration != generation ||
                    _token != token || _ownId != account || _communityId != workspaceCommunity)
                    return;
                // An invalid payload throws TimeoutException; none of the catches below handle it,
                // so it reaches Load's caller.
                if (result?["items"] is not JsonArray) throw new TimeoutException();
                var first = !refreshOnly && cursor is null;
                if (first) { rows.Children.Clear(); seen.Clear(); }
                searchableRows.RemoveAll(row => row.Row.Parent != rows);
                foreach (var row in Json.Arr(result?["items"]))
                {
                    // Rows whose id was already seen are skipped, so overlapping pages never show
                    // an event twice.
                    if (!seen.Add(Json.Int(row?["id"]))) continue;
                    var id = Json.Int(row?["id"]); var control = new Border
                    {
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1F22"))
                            { Opacity = 0.9 },
                        CornerRadius = new CornerRadius(5), Padding = new Thickness(10),
                        Margin = new Thickness(0, 0, 0, 8)
                    };
                    var stack = new StackPanel(); control.Child = stack;
                    var title = UiKit.Text(Json.Str(row?["title"], T( "计划活动")), 15, "#FFF", false);
                    title.FontWeight = FontWeights.SemiBold; title.TextWrapping = TextWrapping.Wrap;
                    stack.Children.Add(title);
                    stack.Children.Add(UiKit.Text(EventWhen(row), 12, "#808591"));
                    var location = Json.Str(row?["location"], "").Trim();
                    if (location.Length > 0) stack.Children.Add(UiKit.Text(location, 12, "#C8CBD1"));
                    var description = Json.Str(row?["description"], "").Trim();
                    if (description.Length > 0) stack.Children.Add(UiKit.Text(description, 12, "#DBDEE1"));
                    // The unread prefix appears only for unread events; the interested count is
                    // clamped at zero.
                    var state = UiKit.Text(
                        (Json.Bool(row?["isUnread"]) ? T("未读活动") + " · " : "")
                        + EventState(Json.Str(row?["status"])) + " · "
                        + F("{0} 人感兴趣", Math.Max(0, Json.Int(row?["interestedCount"]))), 12, "#B5BAC1");
                    state.Margin = new Thickness(0, 4, 0, 0); stack.Children.Add(state);
                    searchableRows.Add((control, string.Join(" ",
                        Json.Str(row?["title"]), Json.Str(row?["description"]),
                        Json.Str(row?["location"]), EventWhen(row))));
                    control.Visibility = Cydario.Core.SafeSearch.SearchVisibility(control, search.Text, panel);
                    // WPF rejects adding an element that already has a parent. In that case the
                    // search entry for the row is removed and the row is skipped.
                    try { rows.Children.Add(control); }
                    catch (InvalidOperationException)
                    {
                        searchableRows.RemoveAll(toRemove => toRemove.Row == control);
                        continue;
                    }
                    // Clicking a row refetches the event. The detail opens only if the drawer is
                    // still current and the answer contains an event object; otherwise
                    // JsonException is thrown inside the background task.
                    stack.MouseLeftButtonUp += (_, _) => _ = Safe(T("查看计划活动"), () => {
                        async Task DuplicateLatest()
                        {
                            var latest = await api.Query("get", new(){ ["eventId"] = id });
                            if (!ReferenceEquals(_server, connection) || panel.Parent is null || _drawerGeneration != generation ||
                                _token != token || _ownId != account || _communityId != workspaceCommunity)
                                return;
                            if (latest is JsonObject eventItem && Json.Int(eventItem["id"]) == id) await ShowEventDetailAsync(id, api, selectedView == "notifications", scopeCommunity: community);
                            else throw new JsonException();
                        }
                        return DuplicateLatest();
                    });
                }
                // The whole result is deep-cloned into `catalog`, so the next request can send the
                // snapshot without sharing nodes with the rendered response.
                var remote = result?["remoteSnapshot"] as JsonObject;
                var nextSnapshot = Json.Str(remote?["id"]);
                int? nextCursor = remote?["nextCursor"] is JsonValue next && next.TryGetValue<int>(out var after) ? after : null;
                catalog = result?.DeepClone() as JsonObject ?? new JsonObject();
                catalog["remoteSnapshot"] = remote?.DeepClone();
                // The create button appears only on the first load and only when the server says
                // the user may create events.
                if (firstLoad && Json.Bool(remote?["canCreate"]))
                {
                    create.Visibility = Cydario.Core.SafeSearch.SearchVisibility(create, search.Text, panel);
                }
                // "Load more" is shown only while the server returns a next cursor; otherwise the
                // cursor is reset.
                if (nextCursor is null) { cursor = null; more.Visibility = Visibility.Collapsed; }
                else
                {
                    cursor = nextCursor;
                    more.Visibility = Cydario.Core.SafeSearch.SearchVisibility(
                        more, search.Text, panel);
                }
                ApplyEventSearch();
                status.Foreground = UiKit.Brush("#B5BAC1");
                status.TextWrapping = TextWrapping.Wrap;
                status.Text = rows.Children.Count is 0
                    ? T("暂无已加载活动。")
                    : (nextCursor is null
                        ? T("已加载全部活动。")
                        : F("已加载 {0} 个活动", rows.Children.Count));
            }
            catch (ObjectDisposedException) { status.Text = T("计划活动加载已取消。"); }
            catch (InvalidOperationException) { status.Text = T("当前服务器尚不支持计划活动。"); }
            catch (OperationCanceledException) { status.Text = T("计划活动加载已取消。"); }
            catch (JsonException error)
            {
                status.Foreground = (Brush)FindResource("MessageBrush");
                status.Text = UserError.Format(error); }
            finally { loading = false; }
        }
        // These hooks belong to this drawer until another surface replaces them. Invalidation
        // bumps `version` so an in-flight page is discarded, and reload does nothing once the
        // drawer or session has changed.
        _invalidateScheduledEvents = () => { version++; loading = false; };
        _reloadScheduledEvents = () =>
        {
            if (!ReferenceEquals(_server, connection) || panel.Parent is null ||
                _drawerGeneration != generation || _token != token || _ownId != account
                || _communityId != workspaceCommunity) return Task.CompletedTask;
            cursor = null;
            return Load(false);
        };
        await Load(false);
    }

    /// <summary>
    /// Shows one event in a modal, with back and refresh buttons inserted at the top. The
    /// ScheduledEventDetail captures the connection, token, account, workspace and modal host that
    /// guard every load result; the installed hooks let change notifications invalidate or reload
    /// this detail.
    /// </summary>
    private async Task ShowEventDetailAsync(int id, EventApi api, bool notification = false, int? scopeCommunity = null)
    {
        RequireEvents();
        var community = scopeCommunity ?? _communityId;
        _scheduledSurfaceCommunity = community;
        var panel = OpenModal(T("计划活动"), 560, false);
        var status = UiKit.Text(T("正在加载活动…"), 13, "#F2F3F5", false);
        panel.Children.Add(status);
        var body = new StackPanel(); panel.Children.Add(body);
        var detail = new ScheduledEventDetail
        {
            Owner = this, Connection = _server!, Account = _ownId, Token = _token!, WorkspaceCommunity = _communityId,
            Host = _modalHost!, Body = body, Status = status, Api = api, Id = id, Community = community,
            Notification = notification
        };
        var actionsPanel = new WrapPanel();
        panel.Children.Insert(0, actionsPanel);
        EventButton(actionsPanel, T("返回活动列表"), detail.ShowAllAsync, false).Margin = new Thickness(0, 0, 8, 8);
        var refresh = EventButton(actionsPanel, T("刷新活动详情"), detail.ReloadAsync, false);
        refresh.Style = (Style)FindResource("QuietButton"); refresh.FontSize = 12;
        refresh.Padding = new Thickness(8, 5, 8, 5); refresh.Margin = new Thickness(0, 0, 0, 8);
        _invalidateScheduledEvents = detail.ResetForPermissionCheck;
        _reloadScheduledEvents = detail.ReloadAsync;
        await detail.LoadAsync();
    }

    /// <summary>
    /// Confirms a start, complete, cancel or delete on an event through EventConfirmation, which
    /// sends setStatus or delete with the event's revision. Any operation other than the three
    /// state changes is titled and handled as delete.
    /// </summary>
    private void ShowEventConfirmation(JsonNode? item, string operation, EventApi api)
    {
        RequireEvents();
        var title = operation switch
        {
            "active" => T("开始活动"),
            "completed" => T("结束活动"),
            "canceled" => T("取消活动"),
            _ => T("删除活动")
        };
        _scheduledSurfaceCommunity = Json.Int(item?["communityId"]);
        var panel = OpenModal(title, 460, false);
        var confirmation = new EventConfirmation
        {
            owner = this, connection = _server!, account = _ownId, token = _token!, community = _communityId,
            host = _modalHost!, id = Json.Int(item?["id"]), api = api, item = item!, panel = panel, operation = operation
        };
        UiKit.Heading(panel, Json.Str(item?["title"]), operation == "active"
            ? T("开始后会通知已关注的成员，但不会自动加入语音。")
            : operation == "delete" ? T("删除后活动及其通知不可恢复。") : T("此操作完成后不能重新开启该活动。"));
        EventButton(panel, T("返回活动"), confirmation.BackAsync, false);
        EventButton(panel, T("确认") + " · " + title, confirmation.ApplyAsync, true);
    }

    /// <summary>
    /// Lists the members interested in an event page by page through EventInterest; the change
    /// hooks reset the list and load it again.
    /// </summary>
    private async Task ShowEventRosterAsync(JsonNode? item, EventApi api)
    {
        RequireEvents();
        _scheduledSurfaceCommunity = Json.Int(item?["communityId"]);
        var panel = OpenModal(T("感兴趣的成员"), 460, false);
        UiKit.Heading(panel, Json.Str(item?["title"]), null);
        var rows = new StackPanel(); panel.Children.Add(rows);
        var status = UiKit.Text("", 12, "#F2F3F5", false); panel.Children.Add(status);
        var roster = new EventInterest
        {
            owner = this, connection = _server!, host = _modalHost!, token = _token!, account = _ownId, community = _communityId,
            status = status, api = api, id = Json.Int(item?["id"]), seen = [], rows = rows, item = item!
        };
        roster.more = EventButton(panel, T("加载更多成员"), roster.LoadAsync, false);
        EventButton(panel, T("返回活动"), roster.BackAsync, false);
        _invalidateScheduledEvents = roster.Reset;
        _reloadScheduledEvents = roster.ReloadAsync;
        await roster.LoadAsync();
    }

    /// <summary>
    /// Connects with the token, and prompts for a server password only when the server requires
    /// one. Each call takes a new access generation. On failure, a still-current attempt clears
    /// `_server`, and also `_token` when the prompt was canceled. The connection is always
    /// disposed, and a superseded attempt is rethrown as ServerAccessCanceledException carrying its
    /// generation.
    /// </summary>
    private async Task<(ServerConnection Server, JsonNode? Bootstrap)>ConnectServerAccessAsync(
        ServerConnection connection, string token, ServerAccessApi? offlineApi = null)
    {
        var attempt = ++_serverAccessGeneration;
        var server = _settings.Server;
        var account = _ownId;
        var api = offlineApi ?? new ServerAccessApi(
            (current, password) => current.ConnectAsync(server, token, password),
            current => current.DisposeAsync().AsTask());
        try
        {
            JsonNode? bootstrap;
            try { bootstrap = await api.Connect(connection, null); }
            catch (RpcException error) when (error.RequiresServerPassword)
            {
                StopServerAccessMove();
                // The prompt's current check ties it to this attempt's generation, connection and
                // account, so a newer attempt makes the submission give up.
                // A connection opens its socket once, so each password try swaps the refused
                // connection for a new one, as the first connect does.
                bootstrap = await PromptServerAccessPasswordAsync(async password =>
                {
                    if (!ReferenceEquals(_server, connection)) return null;
                    var refused = connection;
                    _server = connection = new ServerConnection();
                    await api.Dispose(refused);
                    return await api.Connect(connection, password);
                }, () => _serverAccessGeneration == attempt
                    && ReferenceEquals(_server, connection) && _ownId == account, attempt);
            }
            StopServerAccessMove();
            if (bootstrap is null)
                throw new InvalidOperationException(T("服务器未确认登录状态，请重试。"));
            return (connection, bootstrap);
        }
        catch (Exception error)
        {
            var obsolete = _serverAccessGeneration != attempt || !ReferenceEquals(_server, connection)
                || !ReferenceEquals(_settings.Server, server) || _ownId != account;
            if (!obsolete)
            {
                _server = null;
                if (error is ServerAccessCanceledException) _token = null;
            }
            // Disposal errors are only logged, by type name, so they never hide the original
            // exception.
            try { await api.Dispose(connection); }
            catch (Exception disposeError) { AppLog.Write("server-access-cleanup", disposeError.GetType().Name); }
            if (obsolete) throw new ServerAccessCanceledException(attempt);
            throw;
        }
    }

    // Set while a server access password prompt is submitting.
    private bool _showServerAccessPassword;

    /// <summary>
    /// Shows the server-access password dialog and waits for it to finish. While it is open the
    /// login panel is disabled and owned by this prompt. The finally block clears the password,
    /// restores the login panel only if this prompt still owns it, closes the dialog and returns
    /// focus.
    /// </summary>
    private async Task<JsonNode?> PromptServerAccessPasswordAsync(
        Func<string, Task<JsonNode?>> connect, Func<bool> current, long generation)
    {
        // Continuations run asynchronously, so completing from a click or close handler does not
        // resume the caller inside that handler.
        var completion = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var content = new StackPanel { Margin = new Thickness(24, 16, 24, 12) };
        content.Children.Add(UiKit.Text(T("此服务器需要额外的访问密码。"), 14, "#F2F3F5", false));
        var label = UiKit.Text(T("服务器访问密码"), 12, "#F2F3F5", false);
        label.Margin = new Thickness(0, 16, 0, 8);
        content.Children.Add(label);
        var input = new PasswordBox
        {
            MaxLength = 128, MinHeight = 36
        };
        System.Windows.Automation.AutomationProperties.SetName(input, T("服务器访问密码"));
        content.Children.Add(input);
        var error = UiKit.Text("", 13, "#F2A6A6", false);
        error.Margin = new Thickness(0, 10, 0, 0); content.Children.Add(error);
        var footer = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(18, 8, 18, 16)
        };
        // Cancel is both the default and the cancel button, so Enter and Escape both dismiss.
        // Submit stays disabled until a password is typed and no submission is pending.
        var cancel = new Button
        {
            Content = T("取消"), IsDefault = true, IsCancel = true, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0)
        };
        var submit = new Button { Content = T("确定"), IsEnabled = false, Padding = new Thickness(16, 8, 16, 8) };
        submit.Style = (Style)FindResource("PrimaryButton");
        footer.Children.Add(cancel); footer.Children.Add(submit);
        var chrome = new DockPanel(); DockPanel.SetDock(footer, Dock.Bottom);
        chrome.Children.Add(footer); chrome.Children.Add(UiKit.Scroll(content));
        FixedSurface? dialog = null;
        var alive = true;
        var pending = false;
        var loginOwner = new object();
        var loginEnabled = LoginPanel.IsEnabled;
        // Closing while a submission is pending leaves the result open, so the outcome comes from
        // the submission itself.
        dialog = new FixedSurface(this, T("服务器访问密码"), chrome, 480, 300, () =>
        {
            if (alive && pending) return;
            input.Clear();
            completion.TrySetResult(null);
        })
        { SizeToContent = SizeToContent.Height };
        // If another fixed dialog blocks this one, the prompt is torn down and reported as a
        // canceled access attempt with its generation.
        if (!BeginFixedDialog(dialog))
        {
            alive = false;
            dialog.ForceClose();
            throw new ServerAccessCanceledException(generation);
        }
        _serverAccessLoginOwner = loginOwner;
        LoginPanel.IsEnabled = false;
        dialog.Closed += (_, _) =>
        {
            if (alive && pending) return;
            input.Clear();
            completion.TrySetResult(null);
        };
        input.PasswordChanged += (_, _) => submit.IsEnabled = !pending && input.Password.Length > 0;

        // Focus is retried ten times, 5 ms apart, stopping as soon as another fixed dialog
        // replaces this one.
        input.Loaded += (_, _) => _ = Safe(T("聚焦服务器访问密码"), async () =>
        {
            Keyboard.Focus(input);
            for (var i = 0; i < 10; i++)
            {
                await Task.Delay(5);
                if (!ReferenceEquals(_fixedDialog, dialog)) return;
                Keyboard.Focus(input);
            }
        });
        cancel.Click += (_, _) => { input.Clear(); dialog.ForceClose(); completion.TrySetResult(null); };
        // Submitting marks the prompt pending and connects with the password. Only if still
        // current, still connecting and connected is the server's reply handed to the waiting
        // connect, which then opens the session; the dialog closes after that hand-off.
        submit.Click += async (_, _) => await Safe(async () =>
        {
            _showServerAccessPassword = true;
            pending = true;
            var password = input.Password;
            var handedOff = false;
            async Task Force()
            {
                var bootstrap = await connect(password);
                if (!current() || !_connecting || ReferenceEquals(_server, (ServerConnection?)null)) return;
                handedOff = completion.TrySetResult(bootstrap);
            }
            try { await Force(); }
            catch (Exception refusal) { error.Text = UserError.Format(refusal); }
            finally { pending = false; }
            if (handedOff && ReferenceEquals(_fixedDialog, dialog))
                dialog.ForceClose();
        });
        // Tab is handled inside the dialog; when TabKeyNavigation.Move returns false the key is
        // swallowed so focus does not leave.
        dialog.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Tab && !TabKeyNavigation.Move(dialog, input, submit))
                args.Handled = true;
        };
        var sanitizationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        sanitizationTimer.Tick += (_, _) => {};
        // The focus captured before showing is restored only if that element is still visible and
        // enabled and no other fixed dialog is open.
        IInputElement? previousFocus = Keyboard.FocusedElement;
        try
        {
            dialog.Show();
            FocusFixedSurface();
            input.Focus();
            Dispatcher.BeginInvoke(() => { if (ReferenceEquals(_fixedDialog, dialog)) Keyboard.Focus(input); },
                DispatcherPriority.ContextIdle);
            sanitizationTimer.Start();
            return await completion.Task;
        }
        finally
        {
            // The password box is cleared on every exit path.
            sanitizationTimer.Stop(); alive = false; input.Clear();
            if (_serverAccessLoginOwner == loginOwner)
            {
                _showServerAccessPassword = false;
                LoginPanel.IsEnabled = loginEnabled;
                _serverAccessLoginOwner = null;
            }
            dialog.ForceClose(); EndFixedDialog(dialog);
            if (previousFocus is UIElement restored && restored.IsVisible && restored.IsEnabled
                && _fixedDialog is null) Keyboard.Focus(restored);
        }
    }

    private bool SupportsServerFeature(string name) =>
        ServerFeatures.Supports(_serverFeatures, name);

    /// <summary>
    /// A declared feature object replaces the stored features with a deep copy. A missing or
    /// malformed value keeps the old features unless `reset` is set. The dependent UI entries are
    /// refreshed either way.
    /// </summary>
    private void ApplyServerFeatures(JsonNode? features, bool reset = false)
    {
        if (features is JsonObject declared) _serverFeatures = declared.DeepClone().AsObject();
        else if (reset) _serverFeatures = new();
        RefreshThreadDirectoryButton();
        ResetDiscussionSidebar();
        RefreshScheduledEventEntry();
        RefreshReplyMentionVisibility();
    }

    private void ValidateMessageFeatures(string html, bool spoilerAttachments = false)
    {
        // Spoiler content, in the markup or as attachments, is refused unless the server declares
        // spoiler support, so the draft is kept rather than sent in a form the server may not
        // hide.
        if ((spoilerAttachments || SpoilerMarkup.Contains(html)) && !SupportsServerFeature("spoilers"))
            throw new InvalidOperationException(T("当前服务器尚未声明支持剧透消息，已保留草稿。请更新服务器后发送，以免隐藏内容意外显示。"));
    }

    /// <summary>
    /// Tears down a session taken over elsewhere, acting only if the connection is still the
    /// current one. Fields are cleared and the navigation generation bumped before any await, so
    /// pending link opens and handlers see no session. Then voice is left, the connection disposed
    /// and the login panel shown.
    /// </summary>
    private async Task SessionReplacedAsync(ServerConnection connection, string message)
    {
        if (!ReferenceEquals(_server, connection)) return;
        _server = null;
        _token = null;
        _socialNavigationGeneration++;
        MediaStore.Configure(_settings.Server, null, 0);
        RetireConnectionAttachments(connection);
        DismissSessionSurfaces();
        await LeaveVoiceAsync(false);
        await connection.DisposeAsync();
        CloseDrawer(); CloseModal();
        SettingsOverlay.Visibility = Visibility.Collapsed;
        Workspace.Visibility = Visibility.Collapsed; LoginPanel.Visibility = Visibility.Visible;
        // With a remembered token for the typed identity, the message offers to resume on this
        // device instead of showing the server's text.
        LoginError.Text = _settings.GetRememberedToken(IdentityBox.Text) is null
            ? message : T("账号正在其他网页或客户端使用。点击“继续登录”可回到此设备，无需重新输入密码。");
        UpdateRememberedLogin();
    }

    private void UpdateRememberedLogin()
    {
        RememberedLoginButton.Content = F("继续以 {0} 登录", _settings.Identity);
        // The resume button is shown only when a remembered token exists for the identity typed in
        // the box.
        RememberedLoginButton.Visibility = _settings.GetRememberedToken(IdentityBox.Text) is null
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void RememberedLogin_Click(object? sender, RoutedEventArgs? e) => await ResumeRememberedLoginAsync();

    private async Task ResumeRememberedLoginAsync()
    {
        // Does nothing while a connection is already in progress or when no remembered token
        // exists for the typed identity.
        if (_connecting || _settings.GetRememberedToken(IdentityBox.Text) is not { } token) return;
        var remember = RememberBox.IsChecked == true;
        _connecting = true; SetLoginInputsEnabled(false); LoginButton.IsEnabled = false;
        try
        {
            await ConnectWithRememberedRenewalAsync(token, ConnectAsync,
                renewed => { _settings.SetToken(renewed, _settings.GetRenewalCredential(_settings.GetToken())); _settings.Save(); });
            _settings.RememberLogin = remember; if (!remember) _settings.SetToken(null); _settings.Save();
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // The failure shows under the login fields, as a typed sign-in's does; a token the
            // server rejected hides the resume button.
            AppLog.Write("login", T("恢复上次登录") + ": " + error);
            await ResetFailedLoginAsync();
            LoginError.Text = UserError.ForAction(T("恢复上次登录"), error);
            UpdateRememberedLogin();
        }
        finally
        {
            _connecting = false; SetLoginInputsEnabled(true); LoginButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Connects with the token, renewing it at most twice when the failure is a scope-auth renewal.
    /// Renewal is tried only when independent renewal is supported, and each renewed token is
    /// stored through `onRenewed` before reconnecting. The remembered-login route is used only when
    /// the typed identity and stored token match the settings. For example, a different typed
    /// identity uses the login route, and a null renewal rethrows the original error.
    /// </summary>
    private async Task ConnectWithRememberedRenewalAsync(string token,
        Func<string, Task> connect, Action<string> onRenewed)
    {
        try { await connect(token); return; }
        catch (RpcException error)
            when (IsScopeAuthRenewal(error) && SupportsIndependentRenewal())
        {
            // The current access scope's invalidator is cleared before renewing.
            ServerAccessScope.Current?.Invalidator.Clear();
            var sameToken = string.Equals(IdentityBox.Text, _settings.Identity,
                    StringComparison.OrdinalIgnoreCase) && _settings.GetToken() == token;
            var renewed = await RenewRememberedSessionAsync(
                sameToken ? "rememberedLogin" : "login", () => token);
            if (renewed is null) throw;
            onRenewed(renewed);
            try { await connect(renewed); return; }
            catch (RpcException repeated) when (IsScopeAuthRenewal(repeated))
            {
                var twice = await RenewRememberedSessionAsync(
                    sameToken ? "rememberedLogin" : "login", () => renewed);
                if (twice is null) throw;
                onRenewed(twice); await connect(twice); return;
            }
        }
    }

    /// <summary>
    /// The stored token is forgotten only if it is the one that was rejected, so a newer token
    /// saved in the meantime survives.
    /// </summary>
    private void ForgetRejectedToken(string token)
    {
        if (_settings.GetToken() != token) return;
        _settings.SetToken(null, null);
        _settings.Save();
    }

    /// <summary>
    /// Resets state after a failed login: the session fields are cleared before the connection is
    /// disposed, so nothing reuses it. The login panel is shown unless the startup panel is still
    /// visible.
    /// </summary>
    private async Task ResetFailedLoginAsync()
    {
        _nativeEventSessionReady = false;
        _token = null;
        var connection = _server;
        _server = null;
        MediaStore.Configure(_settings.Server, null, 0);
        if (connection is not null)
        {
            RetireConnectionAttachments(connection);
        }
        Workspace.Visibility = Visibility.Collapsed;
        if (StartupPanel.Visibility != Visibility.Visible)
            LoginPanel.Visibility = Visibility.Visible;
        if (connection is not null) await connection.DisposeAsync();
    }

}
