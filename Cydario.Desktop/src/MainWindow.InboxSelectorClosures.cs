/*
 * Supplies two nested helper classes of the main window: one of one-line selectors, predicates and
 * shell launchers over JSON nodes and view items, and one holding the live state of a single
 * notification inbox panel. The inbox keeps loaded entries keyed by notification id, alongside
 * parallel dictionaries of per-row controls and a set of ids confirmed read. Every entry point
 * first calls Current, which retires the panel for good once the connection, session, account, server,
 * settings form or overlay changes, so late async results are dropped. Rows are built by AddRow,
 * shown or hidden by Render through the Matches match test, removed by DropUnavailableEntries when SourceAvailable rejects their source,
 * and marked read by MarkRead in server-confirmed batches.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Cydario.Core;
using Microsoft.Web.WebView2.Core;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class Selectors
    {
        /// <summary>
        /// Each numeric selector here reads through Json.Int with a fallback of 0, so a missing or
        /// non-numeric node yields 0 instead of failing.
        /// </summary>
        internal int IntOf(System.Text.Json.Nodes.JsonNode n) { return Cydario.Core.Json.Int(n, 0); }
        internal int IntOf2(System.Text.Json.Nodes.JsonNode n) { return Cydario.Core.Json.Int(n, 0); }
        internal void NoOp() {}
        /// <summary>
        /// True when the 0x8000 bit of the returned key state is set.
        /// </summary>
        internal bool IsKeyDown(int key) { return (MainWindow.GetAsyncKeyState(key) & 0x8000) != 0; }
        internal long TickCount() { return Environment.TickCount64; }
        internal int IntOf3(System.Text.Json.Nodes.JsonNode n) { return Cydario.Core.Json.Int(n, 0); }
        internal bool IsJoined(CommunityItem c) { return c.IsMember; }
        internal int PositionOf(System.Text.Json.Nodes.JsonNode c) { return Json.Int(c["position"], 0); }
        internal bool IsTextChannel(ChannelItem c) { return !c.IsVoice; }
        internal bool IsOne(JsonNode id) { return Json.Int(id) == 1; }
        internal int MessageId(MessageItem message) { return message.Id; }
        internal int MessageId2(MessageItem m) { return m.Id; }
        internal int IntOf4(System.Text.Json.Nodes.JsonNode n) { return Json.Int(n, 0); }
        internal string TextOf(System.Text.Json.Nodes.JsonNode n) { return Json.Str(n); }
        internal int MemberGroupPosition(MemberItem m) { return m.GroupPosition; }
        internal int MemberGroupId(MemberItem m) { return m.Group.Id; }
        internal string MemberName(MemberItem m) { return m.Name; }
        internal int MemberId(MemberItem m) { return m.Id; }
        internal bool MemberOnline(MemberItem m) { return m.Online; }
        /// <summary>
        /// Keys that are not integers map to 0, so callers see them as an id that is not positive.
        /// </summary>
        internal int UserIdFromKey(KeyValuePair<string, System.Text.Json.Nodes.JsonNode> u) { return int.TryParse(u.Key, out var k) ? k : 0; }
        internal bool IsPositiveId(int id) { return id > 0; }
        internal System.Text.Json.Nodes.JsonValue TextNode(string t) { return System.Text.Json.Nodes.JsonValue.Create(t); }
        /// <summary>
        /// Both this and IsForumChannelNode return false for a null node, a missing "type" or a non-string "type",
        /// not just for a different type name.
        /// </summary>
        internal bool IsTextChannelNode(System.Text.Json.Nodes.JsonNode c) { return (c?["type"] as JsonValue)?.TryGetValue(out string? t) == true && t == "TEXT"; }
        internal bool IsOne2(JsonNode r) { return Json.Int(r) == 1; }
        internal string NodeKey(KeyValuePair<string, JsonNode> entry) { return entry.Key; }
        internal int IdFromKey(string key) { return int.TryParse(key, out var id) ? id : 0; }
        internal string ParticipantName(MainWindow.VolumeParticipant participant) { return participant.Name; }
        internal int ParticipantId(MainWindow.VolumeParticipant participant) { return participant.Id; }
        internal bool IsOne3(JsonNode id) { return Json.Int(id) == 1; }
        internal bool IsFormError(TextBlock t) { return Equals((t).Tag, "cydario-form-error"); }
        internal bool IsFormError2(TextBlock t) { return Equals((t).Tag, "cydario-form-error"); }
        internal bool IsDue(Cydario.Core.BookmarkReminder r) { return r.Due(StatusNow); }
        internal bool IsForumChannelNode(JsonNode c) { return (c?["type"] as JsonValue)?.TryGetValue(out string? t) == true && t == "FORUM"; }
        internal int IdOf(JsonNode c) { return Json.Int(c["id"], 0); }
        internal int IdOf2(JsonNode c) { return Json.Int(c["id"], 0); }
        internal int EntryKey(KeyValuePair<int, JsonNode> p) { return p.Key; }
        internal string EntryName(KeyValuePair<int, JsonNode> p) { return Json.Str(p.Value["name"]); }
        internal int NavigationId(Cydario.Core.NavigationEntry e) { return e.Id; }
        internal ForwardDestination DestinationOf(Cydario.Core.NavigationEntry e) { return new ForwardDestination(e.Id); }
        internal string NavigationName(Cydario.Core.NavigationEntry e) { return e.Name; }
        internal bool Succeeded(Cydario.Core.ForwardAttempt a) { return a.Succeeded; }
        internal int IntOf5(JsonNode item) { return Json.Int(item, 0); }
        internal PollAnswerDraft AnswerDraft((StackPanel Panel, TextBox Label, TextBox Emoji) r) { return new(r.Label.Text, r.Emoji.Text); }
        internal int IdOf3(JsonNode raw) { return Json.Int(raw["id"], 0); }
        internal bool IsNotNull(JsonNode n) { return n != null; }
        internal bool HasFile(JsonNode n) { return n?["file"] != null; }
        /// <summary>
        /// Unwraps a nested "file" object when present, otherwise returns the node itself.
        /// </summary>
        internal JsonNode FileNodeOf(JsonNode f) { return f?["file"] ?? f!;}
        internal bool IsManageMessages(JsonNode p) { return Json.Str(p) == "MANAGE_MESSAGES"; }
        /// <summary>
        /// Only enabled, visible text boxes and combo boxes pass; all other controls are skipped.
        /// </summary>
        internal bool IsActiveInput(System.Windows.Controls.Control c) { return (c is System.Windows.Controls.TextBox || c is System.Windows.Controls.ComboBox) && c.IsEnabled && c.IsVisible; }
        internal int EntryKey2(KeyValuePair<int, JsonNode> p) { return p.Key; }
        internal string EntryName2(KeyValuePair<int, JsonNode> p) { return Json.Str(p.Value["name"]); }
        internal int SameId(int id) { return id; }
        internal int EntryKey3(KeyValuePair<int, JsonNode> p) { return p.Key; }
        internal string EntryName3(KeyValuePair<int, JsonNode> p) { return Json.Str(p.Value["name"]); }
        internal void NoOp2() { }
        internal Task OpenDataDirectoryAsync() { Process.Start(new ProcessStartInfo(Settings.DataDirectory) { UseShellExecute = true }); return Task.CompletedTask; }
        /// <summary>
        /// Looks first beside the executable, then five directories up from it; if neither file
        /// exists nothing is opened and the task still completes.
        /// </summary>
        internal Task OpenThirdPartyNoticesAsync() { var file = Path.Combine(AppContext.BaseDirectory, "THIRD_PARTY_NOTICES.md"); if (!File.Exists(file)) file = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../THIRD_PARTY_NOTICES.md")); if (File.Exists(file)) Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); return Task.CompletedTask; }
        internal int IntOf6(JsonNode value) { return Json.Int(value, 0); }
        internal int IntOf7(JsonNode v) { return Json.Int(v, 0); }
        internal int IntOf8(JsonNode v) { return Json.Int(v, 0); }
        internal EventPlace VoicePlace(JsonNode c) { return new EventPlace("voice", Json.Int(c["id"]), "♪ " + Json.Str(c["name"])); }
        internal string ZoneId(EventZone z) { return z.Id; }
        /// <summary>
        /// A null node, or one without a true "canCreate", counts as not creatable.
        /// </summary>
        internal bool CanCreate(JsonNode? c) { return c != null && Json.Bool(c["canCreate"], false); }
        internal int ChannelIdOf(JsonNode n) { return n != null ? Json.Int(n["channelId"]) : 0; }
        internal int IntOf9(JsonNode n) { return Json.Int(n); }
        internal bool IsNotEmpty(string s) { return s.Length > 0; }
        internal int IdOf4(JsonNode row) { return Json.Int(row["id"], 0); }
        internal JsonNode NodeOf(JsonNode row) { return row; }
        /// <summary>
        /// The text block argument is ignored; every call yields a fresh default view.
        /// </summary>
        internal SlowModeView NewSlowModeView(TextBlock text) { return new(); }
        internal string TextOf2(JsonNode r) { return Json.Str(r); }
    }

    private sealed partial class NotificationInboxScope
    {
        public ServerConnection connection;
        public MainWindow window;
        public SurfaceContext context;
        public long account;
        public string server;
        public int generation;
        public Panel panel;
        public bool retired;
        /// <summary>
        /// Message and channel sources recorded as gone; SourceAvailable checks them so entries from them are
        /// dropped and stay dropped.
        /// </summary>
        public HashSet<(int Channel, int Message)> deletedSources;
        public HashSet<int> revokedChannels;
        public Dictionary<int, JsonObject> entries;
        public TextBox search;
        public ComboBox filter;
        /// <summary>
        /// Ids the server confirmed as read, or that were reported read by NotificationsRead; only ids present in
        /// entries are added.
        /// </summary>
        public HashSet<int> acknowledged;
        public Dictionary<int, Button> readControls;
        public Dictionary<int, string> baseCaptions;
        public bool loading;
        /// <summary>
        /// Token of the mark-read action in flight; while non-null, every row and toolbar control
        /// is disabled by Render.
        /// </summary>
        public object actionOwner;
        public Dictionary<int, Panel> rowContainers;
        public Dictionary<int, Button> markControls;
        public Dictionary<int, Button> notificationControls;
        public Button clearSearch;
        public TextBlock scopeText;
        public TextBlock noMatches;
        public Button markLoaded;
        public NotificationInboxApi api;
        public StackPanel rows;
        public TextBlock status;
        /// <summary>
        /// Collects ids reported read through NotificationsRead, including ids not yet loaded; NotificationsRead also tolerates
        /// this being null.
        /// </summary>
        public HashSet<int> readsDuringLoad;
        public StackPanel errors;
        public int? nextCursor;
        public int? retryCursor;
        public Button more;
        public Button retry;
        public HashSet<int> cursors;
        public int loadedPages;
        public StackPanel host;
        public int? firstCursor;
        internal Task<JsonNode?> Get(JsonObject input) { return connection.QueryAsync("notifications.get", input); }
        internal Task<JsonNode?> Read(int id) { return connection.MutateAsync("notifications.read", new { ids = new[] { id } }); }
        internal Task<JsonNode?> GetOne(int id) { return connection.QueryAsync("messages.getOne", new { messageId = id }); }
        /// <summary>
        /// The message-fetch callback returns a deep clone of the already loaded row, so navigation
        /// needs no extra request, and the current check is handed on so navigation can stop once
        /// the panel goes stale.
        /// </summary>
        internal Task Navigate(JsonNode raw, Func<bool> current) { return window.NavigateBookmarkedMessageAsync(Json.Int(raw["id"]), _ => Task.FromResult<JsonNode?>(raw.DeepClone()), (channel, target) => window.NavigateToMessageAsync(channel, target, current), null, current, () => { }); }
        internal Task<JsonNode?> ReadMany(int[] ids) { return connection.MutateAsync("notifications.read", new { ids }); }
        /// <summary>
        /// The panel is current only while the same connection object, session, account generation
        /// and server setting are all still active.
        /// </summary>
        internal bool ContextCurrent() { return ReferenceEquals(connection, window._server) && context.SameSession(window) && account == window._cloudAccountGeneration && server == window._settings.Server; }
        internal bool InboxAttached() { return generation == window._settingsFormGeneration && window.SettingsBody.IsAncestorOf(panel); }
        /// <summary>
        /// Once any check fails, retired is set and no later call here clears it, so the panel
        /// stays inert even if the checks would pass again.
        /// </summary>
        internal bool Current() { if (!ContextCurrent() || !InboxAttached() || window.SettingsOverlay.Visibility != Visibility.Visible) retired = true; return !retired; }
        /// <summary>
        /// A source is kept only when its message was not deleted, its channel was not revoked, and
        /// the window still allows that channel.
        /// </summary>
        internal bool SourceAvailable(int channel, int message) { return !deletedSources.Contains((channel, message)) && !revokedChannels.Contains(channel) && window.ChannelAllows(channel); }
        /// <summary>
        /// Search text is split on whitespace and every term must occur, ignoring case, in the
        /// author name, channel name and preview joined together; for example "ann bug" matches
        /// author "Anna" with preview "bug fix". Filter index 1 keeps unread entries, 2 to 5 keep
        /// one kind each, and any other index keeps everything.
        /// </summary>
        internal bool Matches(int id) { var entry = entries[id]; var terms = search.Text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries); var channel = window._allChannels.FirstOrDefault(value => Json.Int(value["id"]) == Json.Int(entry["channelId"]))?["name"]?.GetValue<string?>() ?? ""; var text = window.UserName(Json.Int(entry["authorId"])) + " " + channel + " " + Json.Str(entry["preview"]); if (!terms.All(term => text.Contains(term, StringComparison.OrdinalIgnoreCase))) return false; string? kind = entry["kind"]?.GetValue<string>(); return filter.SelectedIndex switch { 1 => !acknowledged.Contains(id), 2 => kind == "mention", 3 => kind == "direct", 4 => kind == "reply", 5 => kind == "thread", _=>true }; }
        /// <summary>
        /// Recomputes every row from entries and acknowledged: the caption gets a read suffix, the
        /// mark button hides once read, and everything is disabled while loading or an action runs.
        /// With 10 loaded and 3 matching, the scope reads 3 / 10. Bulk marking is enabled only when
        /// ReadMany exists and at least one visible entry is unread.
        /// </summary>
        internal void Render() { foreach ((int id, var button) in readControls) { string caption = baseCaptions[id] + (acknowledged.Contains(id) ? " · " + Localization.T("已读") : ""); button.IsEnabled = !loading && actionOwner == null; rowContainers[id].Visibility = Matches(id) ? Visibility.Visible : Visibility.Collapsed; markControls[id].IsEnabled = !loading && actionOwner == null; notificationControls[id].IsEnabled = !loading && actionOwner == null; markControls[id].Visibility = acknowledged.Contains(id) ? Visibility.Collapsed : Visibility.Visible; button.Content = MainWindow.AttachmentResult(caption, entries[id]); AutomationProperties.SetName(button, caption); } var idle = !loading && actionOwner == null; filter.IsEnabled = search.IsEnabled = clearSearch.IsEnabled = idle; clearSearch.Visibility = search.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed; int visible = entries.Keys.Count(Matches); scopeText.Text = Localization.T("已加载通知：") + visible + " / " + entries.Count + "。" + Localization.T("筛选和批量操作仅作用于已加载通知。"); noMatches.Visibility = !loading && entries.Count > 0 && visible == 0 ? Visibility.Visible : Visibility.Collapsed; markLoaded.IsEnabled = !loading && actionOwner == null && api.ReadMany != null && entries.Keys.Any(id => Matches(id) && !acknowledged.Contains(id)); }
        /// <summary>
        /// The ids to remove are copied into an array first, because entries is changed inside the
        /// loop. Each id is cleared from every parallel dictionary as well as the rows panel, so
        /// the dictionaries stay keyed alike.
        /// </summary>
        internal void DropUnavailableEntries() { var remove = entries.Where(pair => !SourceAvailable(Json.Int(pair.Value["channelId"]), Json.Int(pair.Value["messageId"]))).Select(pair => pair.Key).ToArray(); foreach (int id in remove) { rows.Children.Remove(rowContainers[id]); entries.Remove(id); acknowledged.Remove(id); readControls.Remove(id); baseCaptions.Remove(id); rowContainers.Remove(id); markControls.Remove(id); notificationControls.Remove(id); } if (remove.Length == 0) return; if (!loading && entries.Count == 0) status.Text = Localization.T("当前没有消息通知。"); Render(); }
        /// <summary>
        /// A non-null row means the message still exists, so only a missing row records a deletion;
        /// the currency check runs only in that case.
        /// </summary>
        internal void MessageRemoved(int channel, int message, JsonNode? row) { if (row != null || !Current()) return; deletedSources.Add((channel, message)); DropUnavailableEntries(); }
        internal void AccessLost(int channel) { if (!Current()) return; revokedChannels.Add(channel); DropUnavailableEntries(); }
        /// <summary>
        /// A stale panel also empties readsDuringLoad. Ids are always recorded there, but only
        /// loaded ids reach acknowledged, and Render runs only when at least one of them is newly
        /// marked read.
        /// </summary>
        internal void NotificationsRead(int[] ids) { if (!Current()) { readsDuringLoad?.Clear(); return; } bool changed = false; foreach (int id in ids) { readsDuringLoad?.Add(id); if (entries.ContainsKey(id)) changed |= acknowledged.Add(id); } if (changed) Render(); }
        /// <summary>
        /// Only loaded, unread, distinct ids are sent, and more than one needs ReadMany. They go in
        /// chunks of 100, with a currency check before and after each request. Each reply must list
        /// confirmed ids; only those get marked, and any unconfirmed id stops the run with an
        /// error. For example, 250 ids go as 100, 100 and 50; if the second chunk confirms 98, the
        /// first 198 stay marked and the last chunk is not sent. The finally block releases the
        /// lock only if this call still owns it.
        /// </summary>
        internal async Task MarkRead(int[] requested) { if (!Current() || loading || actionOwner != null) return; var ids = requested.Where(id => entries.ContainsKey(id) && !acknowledged.Contains(id)).Distinct().ToArray(); if (ids.Length > 1 && api.ReadMany == null) return; if (ids.Length == 0) return; var owner = new object(); actionOwner = owner; errors.Children.Clear(); Render(); try { foreach (int[] batch in ids.Chunk(100)) { if (!Current()) return; JsonNode? raw = batch.Length == 1 ? await api.Read!(batch[0]) : await api.ReadMany!(batch); if (!Current()) return; var confirmedRaw = raw?["ids"] as JsonArray ?? throw new InvalidOperationException(Localization.T("服务器未确认哪些通知已读。请刷新通知列表后核对。")); var confirmed = confirmedRaw.Select(value => Json.Int(value)).ToHashSet(); foreach (int id in batch.Where(id => confirmed.Contains(id) && entries.ContainsKey(id))) acknowledged.Add(id); Render(); if (batch.Any(id => !confirmed.Contains(id))) throw new InvalidOperationException(Localization.T("部分通知未确认已读，请重试。")); } status.Text = Localization.T("所选通知已标为已读。"); } catch (Exception error) { if (Current()) ShowInboxError(error); } finally { if (ReferenceEquals(actionOwner, owner)) { actionOwner = null; if (Current()) Render(); } } }
        /// <summary>
        /// Passes every visible loaded entry; MarkRead itself drops those already read.
        /// </summary>
        internal Task MarkLoadedRead() { return MarkRead(entries.Keys.Where(Matches).ToArray()); }
        internal void FilterChanged(object sender, SelectionChangedEventArgs args) { if (Current()) Render(); }
        internal void SearchChanged(object sender, TextChangedEventArgs args) { if (Current()) Render(); }
        /// <summary>
        /// Ignored while loading or while an action runs, matching the disabled state Render gives the
        /// clear button.
        /// </summary>
        internal void ClearSearchClicked(object sender, RoutedEventArgs args) { if (Current() && !loading && actionOwner == null) { search.Clear(); search.Focus(); } }
        /// <summary>
        /// This and RetryLoad share LoadNext and differ only in the cursor they pass.
        /// </summary>
        internal Task LoadMore() { return LoadNext(nextCursor); }
        internal Task RetryLoad() { return LoadNext(retryCursor); }
        /// <summary>
        /// Clears the previous error first, so only the latest failure is shown.
        /// </summary>
        internal void ShowInboxError(Exception error) { errors.Children.Clear(); UiKit.ShowError(errors, error); errors.BringIntoView(); }
        /// <summary>
        /// Builds one row: a new NotificationRowScope object gets this panel and the row's notification, message and
        /// channel ids. The settings and mark buttons are docked right before the caption button is
        /// made, so with LastChildFill the caption can take the remaining width. Each control is
        /// stored under the notification id in the dictionaries that Render and DropUnavailableEntries walk. The caption
        /// button's enabled state here looks only at actionOwner; the next Render call applies the
        /// loading state too.
        /// </summary>
        internal void AddRow(JsonObject item) { var row = new NotificationRowScope(); row.inbox = this; row.id = Json.Int(item["id"]); row.message = Json.Int(item["messageId"]); row.channel = Json.Int(item["channelId"]); string title = Localization.T("消息通知：") + window.UserName(Json.Int(item["authorId"])) + " · " + FormatTimestamp(Json.Long(item["createdAt"])); var content = new DockPanel { LastChildFill = true, Margin = new Thickness(0,2,0,2) }; rows.Children.Add(content); row.notification = null; row.preferences = null; row.notification = UiKit.Button(content, Localization.T("通知设置"), row.OpenPreferences); row.notification.Content = new TextBlock { Text = Localization.T("通知设置"), TextWrapping = TextWrapping.Wrap }; row.notification.MaxWidth = 90; row.notification.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(row.notification, Dock.Right); AutomationProperties.SetName(row.notification, Localization.T("通知设置") + " · " + title); row.notification.IsVisibleChanged += row.NotificationVisibilityChanged; row.notification.IsEnabledChanged += row.NotificationEnabledChanged; notificationControls[row.id] = row.notification; var mark = UiKit.Button(content, Localization.T("标记已读"), row.MarkRead); mark.Content = new TextBlock { Text = Localization.T("标记已读"), TextWrapping = TextWrapping.Wrap }; mark.MaxWidth = 110; mark.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(mark, Dock.Right); AutomationProperties.SetName(mark, Localization.T("标记已读") + " · " + title); rowContainers[row.id] = content; markControls[row.id] = mark; var button = UiKit.Button(content, title, row.OpenMessage); button.Content = MainWindow.AttachmentResult(title, item); button.HorizontalContentAlignment = HorizontalAlignment.Stretch; button.IsEnabled = actionOwner == null; readControls[row.id] = button; baseCaptions[row.id] = title; AutomationProperties.SetName(button, title); }
    }
}
