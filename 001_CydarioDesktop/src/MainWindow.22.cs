/*
 * Implements moderator actions on members, the attachment list of a thread reply draft, and
 * opening a discussion thread picked in the sidebar. Member actions send a mutation through
 * context.Connection and, after each await, check OperationStillCurrent before touching the UI, so
 * a result that arrives after the user has moved on is dropped. The reply draft is an immutable
 * record on the ThreadReadScope that is replaced with `with` on every edit. Each edit is persisted
 * with StoreThreadReplyQuote and the attachment rows are then rebuilt. Every draft edit is gated
 * by ThreadReplyInputIsActive, so nothing changes while a reply is sending or the scope is stale.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;
using WpfDrawerAlignment = System.Windows.VerticalAlignment;

namespace Cydario.Desktop;

public partial class MainWindow : Window {
    /// <summary>
    /// assigned is the caller's view of whether the member already holds the role. If _users
    /// disagrees, the panel is only redrawn from current data. Otherwise the role is toggled: it is
    /// removed when held and added when not.
    /// </summary>
    async Task ChangeMemberRoleAsync(int userId, int roleId, bool assigned) {
        var roleIds = Json.Arr(_users[userId]["roleIds"]);
        if (roleIds.Any(id => Json.Int(id) == roleId) != assigned) {
            ShowMemberManagement(userId);
            return;
        }
        await context.Connection.MutateAsync(assigned ? "users.removeRole" : "users.addRole", new { userId, roleId });
        if (!OperationStillCurrent()) return;
        Notice(Localization.T("成员身份组已更新。"));
        ShowMemberManagement(userId);
    }
    async Task MoveMemberVoiceChannelAsync(int userId, ComboBox target) {
        await OperationAsync(Localization.T("移动成员"), async () => {
            // These checks run inside the operation, so a missing permission, no selection, or a
            // target that is not a known voice channel ends it without sending anything.
            if (!Can("MOVE_MEMBERS") || target.SelectedItem is not Choice choice || !_vm.Channels.Any(c => c.IsVoice && c.Id == choice.Id)) return;
            await context.Connection.MutateAsync("voice.moveUser", new { userId, channelId = choice.Id });
            if (OperationStillCurrent()) Notice(Localization.T("已移动成员。"));
        });
    }
    async Task KickMemberFromDrawerAsync(int userId, string reason) {
        var submittedReason = reason;
        await OperationAsync(Localization.T("断开此成员的连接…"), async () => {
            await context.Connection.MutateAsync("users.kick", new { userId, reason = submittedReason });
            if (OperationStillCurrent()) CloseDrawer();
        }); 
    }
    async Task BanMemberFromDrawerAsync(int userId, string reason) {
        var submittedReason = reason;
        await OperationAsync(Localization.T("封禁成员"), async () => {
            await context.Connection.MutateAsync("users.ban", new { userId, reason = submittedReason });
            if (OperationStillCurrent()) CloseDrawer();
        });
    }

    /// <summary>
    /// A draft may be edited only while its scope is current, replies are allowed and no send is in
    /// progress.
    /// </summary>
    bool ThreadReplyInputIsActive(ThreadReadScope scope) => scope.Current() && _threadReplyAllowed && !scope.ReplySending;
    void RenderThreadReplyAttachments(ThreadReadScope scope, StackPanel rows, ScrollViewer files) {
        // All rows are rebuilt on every call, so each row's handlers capture only their own path.
        rows.Children.Clear();
        files.Visibility = scope.ReplyDraft.Attachments.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var path in scope.ReplyDraft.Attachments) {
            var row = new DockPanel();
            var remove = new Button { Content = "×", ToolTip = Localization.T("移除附件"), Padding = new Thickness(6, 0, 6, 0) };
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            remove.Click += (_, _) => {
                if (!ThreadReplyInputIsActive(scope)) return;
                // Removing a file also drops its spoiler flag, which keeps SpoilerAttachments a
                // subset of Attachments.
                scope.ReplyDraft = scope.ReplyDraft with {
                    Attachments = scope.ReplyDraft.Attachments.Where(file => file != path).ToArray(),
                    SpoilerAttachments = scope.ReplyDraft.SpoilerAttachments.Where(file => file != path).ToArray()
                };
                StoreThreadReplyQuote(scope);
                // Also forgets any upload recorded for this channel, root and path, so a removed
                // file is not sent.
                _attachmentUploads.Remove((scope.Channel, scope.Root, path));
                RenderThreadReplyAttachments(scope, rows, files);
            };
            // Without server support no checkbox is shown, but existing spoiler flags stay in the
            // draft.
            if (SupportsServerFeature("spoilers")) {
                var spoiler = new CheckBox { Content = Localization.T("剧透"), IsChecked = scope.ReplyDraft.SpoilerAttachments.Contains(path) };
                DockPanel.SetDock(spoiler, Dock.Right);
                row.Children.Add(spoiler);
                spoiler.Checked += (_, _) => { UpdateSpoiler(); };
                spoiler.Unchecked += (_, _) => { UpdateSpoiler(); };
                void UpdateSpoiler() {
                    if (!ThreadReplyInputIsActive(scope)) return;
                    // Filtering out the path before appending it keeps it in the array at most
                    // once, however often the box is toggled.
                    var spoilers = scope.ReplyDraft.SpoilerAttachments.Where(file => file != path);
                    var updated = spoiler.IsChecked == true ? spoilers.Append(path).ToArray() : spoilers.ToArray();
                    scope.ReplyDraft = scope.ReplyDraft with { SpoilerAttachments = updated };
                    StoreThreadReplyQuote(scope);
                }
            }
            // Right-docked controls were added first, so the file name fills the remaining space
            // to their left.
            row.Children.Add(new TextBlock { Text = Path.GetFileName(path), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = WpfDrawerAlignment.Center });
            rows.Children.Add(row);
        }
    }

    void AttachThreadReplyFiles(ThreadReadScope scope, StackPanel rows, ScrollViewer files, IEnumerable<string> selectedPaths) {
        if (!ThreadReplyInputIsActive(scope)) return;
        // Existing attachments come first, then the picked files that exist on disk, with
        // duplicates removed ignoring case.
        var paths = scope.ReplyDraft.Attachments.Concat(selectedPaths.Where(File.Exists)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // For example, with 8 attached and 5 newly picked, 13 paths trigger the notice, and Take
        // keeps the first 10: all 8 old ones and the first 2 new ones.
        if (paths.Length > 10) Notice(Localization.T("每条消息最多添加 10 个附件。"));
        paths = paths.Take(10).ToArray();
        // Only newly added paths whose file name SpoilerMarkup.IsAttachment accepts are flagged
        // automatically. Existing flags are kept.
        scope.ReplyDraft = scope.ReplyDraft with {
            Attachments = paths,
            SpoilerAttachments = scope.ReplyDraft.SpoilerAttachments.Concat(paths.Where(path => !scope.ReplyDraft.Attachments.Contains(path) && SpoilerMarkup.IsAttachment(Path.GetFileName(path)))).Distinct().ToArray()
        };
        StoreThreadReplyQuote(scope);
        RenderThreadReplyAttachments(scope, rows, files);
    }

    Task ChooseThreadReplyFilesAsync(ThreadReadScope scope, StackPanel rows, ScrollViewer files) {
        if (!ThreadReplyInputIsActive(scope)) return Task.CompletedTask;
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect=true, Title=Localization.T("选择发送的附件") }; if (dialog.ShowDialog(this) == true) AttachThreadReplyFiles(scope, rows, files, dialog.FileNames);
        return Task.CompletedTask;
    }
    async Task LoadDiscussionSidebarAsync(DiscussionSidebarItem item) {
        // The parent must belong to the current community, list this item, and be viewable.
        var parent = _vm.Channels.FirstOrDefault(row => row.Id == item.Parent && row.CommunityId == _communityId);
        if (parent == null || !parent.Discussions.Contains(item) || !ChannelAllows(parent.Id, "VIEW_CHANNEL")) return;
        // Private discussions open through their own path, and this method returns whether or not
        // one opened.
        if (item.IsPrivate) { if (_vm.Channels.FirstOrDefault(row => row.Id == item.Id) is { } privateChannel && CanShowPrivateDiscussion(privateChannel)) await OpenPrivateDiscussionAsync(privateChannel, exactIfLoaded: true); return; }
        if (item.Selected) return;
        // Incrementing the intent makes any earlier, still-running open fail StillDisplayed and
        // stop.
        var session = CaptureSurfaceContext(); var intent = ++_discussionOpenIntent;
        // The open is still wanted only if it is the latest intent, the scope and channel are
        // unchanged, and the item is still a public discussion of the parent.
        bool StillDisplayed() => intent == _discussionOpenIntent && session.SameScope(this) && _channelId == parent.Id && _vm.Channels.Any(row => row.Id == parent.Id && row.Discussions.Any(candidate => !candidate.IsPrivate && candidate.Id == item.Id));
        if (_channelId != parent.Id) await SelectChannelAsync(parent);
        if (!StillDisplayed()) return;
        var query = CaptureThreadQuery();
        // On a forbidden, unauthorized or not-found reply, the stale sidebar entry is removed if
        // the scope is unchanged, and the error is rethrown.
        try { await OpenDirectoryThreadAsync(item.Id, () => query("messages.getOne", new JsonObject { ["messageId"]=item.Id }), query:null, stillDisplayed:StillDisplayed); }
        catch (RpcException ex) when (ex.Code is "FORBIDDEN" or "UNAUTHORIZED" or "NOT_FOUND") { if (session.SameScope(this)) RemoveSidebarDiscussion(parent.Id, item.Id); throw; }
    }
}
