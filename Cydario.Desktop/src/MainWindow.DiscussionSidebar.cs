/*
 * Builds and maintains the discussion surfaces of the main window: the thread reply composer, the
 * sidebar rows listing discussions under each parent channel, the private-discussion drawer, the
 * thread attachment strip and custom-emoji preview rows. Sidebar state lives in per-parent
 * dictionaries: fetched public rows, in-flight request tokens and queued-refresh owners.
 * RefreshDiscussionSidebar merges these with live private channels into each parent's Discussions
 * collection. Async work captures a token, session or drawer generation before awaiting and
 * re-checks it afterwards, so late results from a changed community, channel or drawer are dropped
 * instead of applied.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using HtmlAgilityPack;
using Cydario.Core;
using static Cydario.Core.Localization;
using Window = System.Windows.Window;
namespace Cydario.Desktop;

public partial class MainWindow : System.Windows.Window
{
    private StackPanel BuildThreadComposerRow(ThreadReadScope scope, Panel footer)
    {
        // The actions button goes in first and takes DockPanel's default left dock. The tools
        // panel is docked right. The editor host is added last so it fills the remaining width;
        // adding it earlier would squeeze the tools.
        var row = new DockPanel { MinHeight = 40 };
        footer.Children.Add(new Border { Style = (Style)FindResource("ChatComposerSurface"), Child = row });
        Button actions = new()
        {
            Style = (Style)FindResource("ComposerToolButton"), Content = new VoiceIcon { Kind = "attach", Width = 18, Height = 18 },
            Margin = new System.Windows.Thickness(0, 0, 5, 3), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, ToolTip = T("附件与讨论操作")
        };
        AutomationProperties.SetName(actions, actions.ToolTip?.ToString());
        actions.Click += (_, _) => OpenThreadComposerActions(actions, scope);
        row.Children.Add(actions);
        scope.ComposerActions = actions;
        StackPanel tools = new() { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Height = 40 };
        DockPanel.SetDock(tools, Dock.Right);
        row.Children.Add(tools);
        Button emoji = new()
        {
            Style = (Style)FindResource("ComposerToolButton"), Content = new VoiceIcon { Kind = "smile", Width = 18, Height = 18 },
            VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = T("表情")
        };
        AutomationProperties.SetName(emoji, emoji.ToolTip?.ToString());
        tools.Children.Add(emoji);
        scope.ComposerEmoji = emoji;
        var draft = new TextBox { Style = (Style)FindResource("ChatComposerEditor"), Text = scope.ReplyDraft.Text, MaxLength = 10000, MaxHeight = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        draft.SetResourceReference(System.Windows.Controls.Control.FontSizeProperty, "MessageFontSize");
        var host = new Grid();
        row.Children.Add(host);
        host.Children.Add(draft);
        // The placeholder starts collapsed. The trigger bound to the editor's Text shows it only
        // while the text is exactly empty.
        var placeholderStyle = new Style(typeof(TextBlock), (Style)FindResource("ChatComposerPlaceholder"));
        placeholderStyle.Setters.Add(new Setter(TextBlock.VisibilityProperty, Visibility.Collapsed));
        placeholderStyle.Triggers.Add(new DataTrigger { Binding = new Binding("Text") { Source = draft }, Value = "", Setters = { new Setter(TextBlock.VisibilityProperty, Visibility.Visible) } });
        TextBlock placeholder = new() { Style = placeholderStyle };
        host.Children.Add(placeholder);
        // The emoji picker inserts into the reply editor, above the emoji button, while the reply
        // can still be edited.
        emoji.Click += (_, _) => ShowEmojiPicker(null, null, scope.ReplyEditor, scope.ComposerEmoji, () => ThreadReplyInputIsActive(scope));
        scope.ReplyPrompt = placeholder;
        scope.ReplyEditor = draft;
        // The tools panel is returned so the caller can add more buttons beside the emoji button.
        return tools;
    }
    /// <summary>
    /// All conditions must hold. The raw channel row must carry a privateDiscussion object, and
    /// VIEW_CHANNEL must be explicitly true in the bootstrap permissions. A missing bootstrap or
    /// permission entry gives false, and so does a parent that fails TextDiscussionParent.
    /// </summary>
    private bool CanShowPrivateDiscussion(ChannelItem channel) =>
        channel.IsPrivateDiscussion && SupportsServerFeature("privateThreads") &&
        _allChannels.Any(row => Json.Int(row["id"], 0) == channel.Id && row["privateDiscussion"] is JsonObject) &&
        _bootstrap?["channelPermissions"]?[channel.Id.ToString()]?["permissions"]?["VIEW_CHANNEL"] is JsonValue value &&
        Json.Bool(value) && TextDiscussionParent(channel.DiscussionParentId) is not null;
    /// <summary>
    /// Only plain text channels of the current, positive community that the user can view qualify
    /// as parents. DMs, voice, forum and private-discussion channels return null.
    /// </summary>
    private ChannelItem? TextDiscussionParent(int id) => _vm.Channels.FirstOrDefault(row => row.Id == id && row.CommunityId == _communityId && _communityId > 0 && !row.IsDm && !row.IsVoice && !row.IsForum && !row.IsPrivateDiscussion && ChannelAllows(id, "VIEW_CHANNEL"));
    private void ResetDiscussionSidebar()
    {
        _discussionSidebarCommunity = _communityId;
        // Bumping the intent counter makes any pending OpenPrivateDiscussionAsync abandon itself
        // after its await. Clearing the token dictionaries means in-flight fetches fail their
        // ownership check.
        unchecked { _discussionOpenIntent++; }
        _publicDiscussionRows.Clear();
        _discussionSidebarRequests.Clear();
        _discussionSidebarRefreshes.Clear();
        _openPublicDiscussionRow = null;
        RefreshDiscussionSidebar();
    }
    private void RefreshDiscussionSidebar()
    {
        var channels = _vm.Channels.ToArray();
        // Live private discussions are grouped by parent id, so a parent with none gets an empty
        // group rather than a missing key.
        var live = channels.Where(CanShowPrivateDiscussion).ToLookup(row => row.DiscussionParentId);
        foreach (var parent in channels.Where(row => !row.IsPrivateDiscussion))
        {
            List<DiscussionSidebarItem> sidebar = [];
            // Parents outside the current community or not viewable end up with an empty list,
            // which clears any rows they showed.
            if (parent.CommunityId == _communityId && _communityId > 0 && ChannelAllows(parent.Id, "VIEW_CHANNEL"))
            {
                if (SupportsServerFeature("threadDirectory") && _publicDiscussionRows.TryGetValue(parent.Id, out var publicRows)) sidebar.AddRange(publicRows);
                // A public discussion the user has open stays listed even when the fetched
                // directory lacks it, but is never duplicated.
                if (_openPublicDiscussionRow is { } open && open.Parent == parent.Id && sidebar.All(row => row.Id != open.Id)) sidebar.Add(open);
                sidebar.AddRange(live[parent.Id].Select(row => new DiscussionSidebarItem(parent.Id, row.Id, row.Name, true)));
            }
            var rows = parent.Discussions;
            // When ids, privacy and names match in the same order, the bound collection is left
            // untouched. For example, existing [5 public, 9 private] against a rebuilt [5 public,
            // 9 private] skips the rebuild and avoids needless UI churn.
            if (rows.Count == sidebar.Count && !rows.Zip(sidebar).Any(pair => pair.First.Id != pair.Second.Id || pair.First.IsPrivate != pair.Second.IsPrivate || pair.First.Name != pair.Second.Name)) continue;
            rows.Clear();
            foreach (var row in sidebar) rows.Add(row);
        }
        RefreshDiscussionSidebarSelection();
    }
    private void RefreshDiscussionSidebarSelection()
    {
        foreach (var parent in _vm.Channels)
        {
            foreach (var row in parent.Discussions)
            {
                // Public rows match an open public thread by parent channel and root message.
                // Private rows match by the discussion channel itself. Nothing is selected when
                // the drawer is not a thread or the read was denied or the root deleted.
                row.Selected = _drawerMode == "thread" && _threadReadScope is { ReadDenied: false, RootDeleted: false } scope &&
                    (row.IsPrivate ? scope.Private && scope.Channel == row.Id : !scope.Private && scope.Channel == row.Parent && scope.Root == row.Id);
                if (row.IsPrivate)
                {
                    var child = _vm.Channels.FirstOrDefault(channel => channel.Id == row.Id);
                    // Private rows mirror their own channel's unread and mute state. Public rows
                    // inherit the parent's mute state.
                    row.Unread = child?.Unread ?? ""; row.NotificationsMuted = child?.NotificationsMuted == true;
                }
                else row.NotificationsMuted = parent.NotificationsMuted;
            }
            parent.HasSelectedDiscussion = parent.Discussions.Any(row => row.Selected);
        }
    }
    private static string DiscussionSidebarTitle(JsonNode message, bool forum)
    {
        var text = MessageItem.PlainText(Json.Str(message["content"]), null);
        // Forum titles keep only the first non-empty line. A whitespace-only first line collapses
        // to empty in the next step and falls back to the attachment title.
        if (forum) text = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // Runs of whitespace collapse to single spaces: "  a\n\n  b " becomes "a b". Text over 180
        // characters is cut to 180 plus an ellipsis.
        text = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length == 0 ? T("附件消息") : text.Length <= 180 ? text : text[..180] + "…";
    }
    private async Task RefreshPublicDiscussionRowsAsync(int parentId)
    {
        if (!SupportsServerFeature("threadDirectory") || !HasThreadReader || TextDiscussionParent(parentId) is null) return;
        var session = CaptureSurfaceContext();
        var query = CaptureThreadQuery();
        // A fresh object per call acts as this fetch's token. A later call for the same parent
        // replaces it, so Same() turns false for the older one.
        object request = new();
        _discussionSidebarRequests[parentId] = request;
        bool Same() => session.SameScope(this) &&
            _discussionSidebarRequests.TryGetValue(parentId, out var active) && ReferenceEquals(active, request) &&
            TextDiscussionParent(parentId) is not null;
        try
        {
            var response = await query("threads.list", new JsonObject
            {
                ["channelId"] = parentId, ["state"] = "active"
            });
            // Results are discarded when the session, token or parent validity changed during the
            // await.
            if (!Same() || response?["threads"] is not JsonArray rows) return;
            // HashSet.Add returns false for a root already seen, so only the first message per root
            // is kept. Only root messages (no parent message) pass, as in the thread directory. The
            // parent is never a forum (TextDiscussionParent), so titles are not forum titles.
            HashSet<int> seen = [];
            _publicDiscussionRows[parentId] = rows.OfType<JsonObject>()
                .Select(row => row["message"]).OfType<JsonObject>()
                .Where(message => Json.Int(message["id"]) > 0 && Json.Int(message["parentMessageId"]) <= 0 &&
                    seen.Add(Json.Int(message["id"])))
                .Select(message => new DiscussionSidebarItem(parentId, Json.Int(message["id"]),
                    DiscussionSidebarTitle(message, false), false)).ToArray();
            RefreshDiscussionSidebar();
        }
        catch (RpcException ex) when (ex.Code is "FORBIDDEN" or "UNAUTHORIZED" or "NOT_FOUND")
        {
            // Access or existence errors clear everything shown for this parent, but only if this
            // request is still the active one.
            if (Same()) ClearDiscussionSidebarChannel(parentId);
        }
        catch (Exception ex) { AppLog.Write("sidebar-discussions", ex.GetType().Name); }
        finally
        {
            // The token is removed only if it is still ours, so a newer request for the same
            // parent keeps its entry.
            if (_discussionSidebarRequests.GetValueOrDefault(parentId) == request) _discussionSidebarRequests.Remove(parentId);
        }
    }
    private void ClearDiscussionSidebarChannel(int id)
    {
        _discussionSidebarRequests.Remove(id); _discussionSidebarRefreshes.Remove(id);
        _publicDiscussionRows.Remove(id); if (_openPublicDiscussionRow?.Parent == id) _openPublicDiscussionRow = null;
        // The drawer closes when it shows a thread in this channel or a private discussion under
        // it.
        if (_threadReadScope is { } scope && (scope.Channel == id || scope.Private && scope.ParentChannel == id)) CloseDrawer();
        RefreshDiscussionSidebar();
    }
    private void RemoveSidebarDiscussion(int channel, int message)
    {
        // Dropping an in-flight token makes that fetch discard its result, which might still
        // include the removed message, and a new refresh is queued instead.
        if (_discussionSidebarRequests.Remove(channel)) { _discussionSidebarRefreshes.Remove(channel); QueuePublicDiscussionRefresh(channel); }
        if (_publicDiscussionRows.TryGetValue(channel, out var rows))
            _publicDiscussionRows[channel] = rows.Where(row => row.Id != message).ToArray();
        if (_openPublicDiscussionRow is { } open && open.Parent == channel && open.Id == message) _openPublicDiscussionRow = null;
        RefreshDiscussionSidebar();
    }
    private void QueuePublicDiscussionRefresh(int parentId)
    {
        // && binds tighter than ||. The refresh is skipped when the parent is invalid or the
        // directory unsupported. It is also skipped when the parent is neither the current channel
        // nor already listed, or when a refresh is already queued.
        if (TextDiscussionParent(parentId) is null || !SupportsServerFeature("threadDirectory") ||
            _channelId != parentId && !_publicDiscussionRows.ContainsKey(parentId) || _discussionSidebarRefreshes.ContainsKey(parentId)) return;
        object owner = new();
        _discussionSidebarRefreshes[parentId] = owner;
        Refresh();
        // The owner token is cleared in finally only if unchanged, so a reset or clear that
        // replaced it is not undone.
        async void Refresh()
        {
            try { await Safe(() => RefreshPublicDiscussionRowsAsync(parentId)); }
            finally { if (_discussionSidebarRefreshes.GetValueOrDefault(parentId) == owner) _discussionSidebarRefreshes.Remove(parentId); }
        }
    }
    private async Task OpenPrivateDiscussionAsync(ChannelItem child, int? target = null, bool explicitRead = true)
    {
        if (!CanShowPrivateDiscussion(child) || TextDiscussionParent(child.DiscussionParentId) is not { } parent) return;
        // Reopening the already-current private discussion without a target message does nothing.
        if (target is null && _threadReadScope is { Private: true, ReadDenied: false } active && active.Current() && active.Channel == child.Id) return;
        var session = CaptureSurfaceContext();
        // Each open claims a new intent. After switching to the parent channel, only the latest
        // open, still in the same session and channel, continues.
        var intent = ++_discussionOpenIntent;
        if (_channelId != parent.Id) await SelectChannelAsync(parent, null, explicitRead);
        if (intent != _discussionOpenIntent || !session.SameScope(this) || _channelId != parent.Id ||
            !CanShowPrivateDiscussion(child)) return;
        var panel = OpenDrawer(child.Name, "thread");
        var generation = _drawerGeneration;
        _threadId = 0; _threadChannelId = child.Id;
        // scope is declared before its initializer so the Current lambda can compare against the
        // variable itself. Current stays true only while this drawer generation and this scope
        // remain active.
        ThreadReadScope? scope = null;
        scope = new ThreadReadScope
        {
            Current = () => generation == _drawerGeneration && _threadReadScope == scope, OwnSurface = () => session.SameScope(this),
            Query = CaptureThreadQuery(), Panel = panel, Root = 0, Channel = child.Id, ParentChannel = parent.Id, Private = true, Generation = generation, Target = target
        };
        _threadReadScope = scope;
        if (!_replayingHistory) _channelHistory.Visit(child.Id);
        RefreshDiscussionSidebar();
        var readState = _readState;
        // The read version is taken before rendering and passed to the mark-read call along with
        // the Current check. Marking read happens only after a successful, still-current render.
        var readVersion = readState.Version(child.Id);
        await InitializeThreadReadAsync(scope, null, target, null);
        if (scope.Current() && !scope.ReadDenied && scope.Error.Length == 0 && HasThreadReader)
            await MarkChannelReadAsync(child.Id, explicitRead, readVersion, () => scope.Current());
    }
    /// <summary>
    /// Navigation uses the private discussion's channel while its drawer is current, otherwise the
    /// main channel.
    /// </summary>
    private int ActiveNavigationChannel => _threadReadScope is { Private: true } scope && scope.Current() ? scope.Channel : _channelId;
    private void ForgetPrivateDiscussionDraft(int channel)
    {
        _settings.ChannelDrafts.Remove(channel); _settings.Drafts.Remove(channel);
        // Keys are copied with ToArray before removal so the dictionary is not modified while
        // being enumerated.
        foreach (var key in _attachmentUploads.Keys.Where(key => key.Channel == channel).ToArray()) _attachmentUploads.Remove(key);
        ScheduleComposerDraftSave();
    }
    /// <summary>
    /// The reply's attachment rows above the editor (RenderThreadReplyAttachments), filled by the
    /// picker (ChooseThreadReplyFilesAsync) or by staged paths (AttachThreadReplyFiles); the returned
    /// action redraws them.
    /// </summary>
    private Action AddThreadAttachments(ThreadReadScope scope, Panel footer)
    {
        var rows = new StackPanel { Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        var files = new ScrollViewer { Content = rows, MaxHeight = 92, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        footer.Children.Add(files);
        scope.StageAttachments = paths => AttachThreadReplyFiles(scope, rows, files, paths);
        scope.ChooseAttachments = () => ChooseThreadReplyFilesAsync(scope, rows, files);
        Render();
        return Render;
        void Render() => RenderThreadReplyAttachments(scope, rows, files);
    }
    private async void SidebarDiscussion_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; if (sender is not Button { DataContext: DiscussionSidebarItem item }) return;
        if (item.IsPrivate) await Safe(() => OpenPrivateDiscussionAsync(_vm.Channels.First(channel => channel.Id == item.Id)));
        else await Safe(async () => { if (_channelId != item.Parent) await SelectChannelAsync(_vm.Channels.First(channel => channel.Id == item.Parent)); await OpenDirectoryThreadAsync(item.Id); });
    }
}
