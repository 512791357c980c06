/*
 * Reads profile pictures through FFmpeg, crops them in a modal, shows who reacted to a message,
 * lists a user's login history for administrators, and keeps reply quotes for the main composer
 * and for threads. The reaction drawer and the login history drawer each capture a context when
 * they open. Later renders, clicks and loads check that context and a version counter, so stale
 * work is dropped. A deleted reply target spreads from MarkDeletedReplyTarget to the composer
 * draft, the message rows, the thread parent and the thread's own quote. Thread quotes are saved
 * in settings, or in the composer draft store for private threads.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Cydario.Core;
using Cydario.Core.Media;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Runs FFmpeg on the first frame only, shrinks it to fit inside 2048×2048 while keeping its
    /// aspect ratio, and reads the result as PNG from standard output. For example, a 4000×3000
    /// image scales by min(2048/4000, 2048/3000) = 0.512 to 2048×1536. The process info must
    /// redirect standard input, output and error, because all three are used.
    /// </summary>
    async Task<BitmapSource> ReadProfileImageAsync(string path)
    {
        using var process = Process.Start(
            NativeRuntime.ProcessInfo(NativeRuntime.FFmpeg,
            ["-hide_banner", "-loglevel", "error", "-i", path, "-frames:v", "1",
            "-vf", "scale=2048:2048:force_original_aspect_ratio=decrease",
            "-f", "image2pipe", "-c:v", "png", "pipe:1"]));
        // Closing standard input means FFmpeg gets end of input at once instead of waiting on the
        // pipe.
        process.StandardInput.Close();
        // One 20-second budget covers the stderr read, the stdout copy and the wait for exit
        // together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var memory = new MemoryStream();
        // Standard error is drained at the same time as standard output, so a full stderr pipe
        // cannot stall FFmpeg. Its text is awaited but never shown.
        var errors = process.StandardError.ReadToEndAsync(timeout.Token);
        Task read = Task.Run(async () =>
        {
            var buffer = new byte[32 * 1024];
            int count;
            while ((count = await process.StandardOutput.BaseStream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                // The size limit is checked before each write, so the buffer never grows past 32
                // MiB. Going over faults the read task, which makes WhenAll throw into the catch
                // block below.
                if (memory.Length + count > 32 * 1024 * 1024)
                    throw new IOException(T("图片尺寸过大。"));
                await memory.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
            }
        });
        try
        {
            // Both the stdout copy to end of stream and the process exit must finish before the
            // exit code is read.
            await Task.WhenAll(read, process.WaitForExitAsync(timeout.Token));
            await errors;
            // A non-zero exit fails with a localized message, even if some bytes were already
            // read.
            if (process.ExitCode != 0) throw new IOException(T("无法读取图片，请选择其他文件。"));
            memory.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the bitmap no longer needs the
            // MemoryStream once the using block disposes it. Freeze then lets the bitmap be used
            // from other threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = memory;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // Kills the whole process tree if it is still running. The read and stderr tasks are
            // then awaited with their own exceptions swallowed, so they are not left unobserved
            // and the first error is rethrown.
            if (!process.HasExited) process.Kill(true);
            try { await read; await errors; } catch { }
            throw;
        }
    }
    /// <summary>
    /// Stops early unless the message entry is still current and the channel's spoiler source may
    /// be shown. Otherwise it records the target message and opens the "reactions" drawer.
    /// </summary>
    void ShowReactionDetails(MessageItem message)
    {
        int channel = Json.Int(message.Data["channelId"]);
        if (!MessageEntryCurrent(message) || !MayRevealSpoilerSource(channel)) return;
        _reactionDetailsMessage = message.Id;
        _reactionDetailsPanel = OpenDrawer(T("表情回应"), "reactions");
        var context = CaptureSurfaceContext();
        long account = _cloudAccountGeneration;
        string server = _settings.Server;
        // This predicate turns false once the drawer is replaced, the cloud account generation
        // changes, the server setting changes, the user switches channel, or the channel may no
        // longer reveal spoilers. Every render and every remove click checks it again.
        _reactionDetailsCurrent = () => context.DrawerCurrent(this)
            && account == _cloudAccountGeneration
            && server == _settings.Server
            && channel == _channelId && MayRevealSpoilerSource(channel);
        RenderReactionDetails(message.Data);
    }
    /// <summary>
    /// Redraws only when the reactions drawer is open for this same message id and the captured
    /// predicate still holds. Any other call is ignored.
    /// </summary>
    void RenderReactionDetails(JsonNode message)
    {
        if (_drawerMode != "reactions" ||
            Json.Int(message["id"]) != _reactionDetailsMessage
            || _reactionDetailsPanel is not { } panel
            || _reactionDetailsCurrent is not { } current || !current()) return;
        // Each render gets a new version number, and wrap-around is allowed. Buttons capture the
        // version of the render that made them, so clicks on rows from a replaced render do
        // nothing.
        long renderVersion; unchecked { renderVersion = ++_reactionDetailsRenderVersion; }
        panel.Children.Clear();
        // Null entries are skipped and reactions are grouped by emoji string. The heading counts
        // reaction entries while the rows list distinct users. For example, userIds 3, 3, 5 under
        // one emoji show "3" with two rows.
        var groups = Json.Arr(message["reactions"])
            .Where(r => r is not null).GroupBy(r => Json.Str(r["emoji"])).ToArray();
        if (groups.Length == 0)
        {
            panel.Children.Add(UiKit.Text(T("还没有表情回应。"), 13)); return;
        }
        foreach (var group in groups)
        {
            var heading = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 7) };
            heading.Children.Add(new EmojiGlyph { NameValue = group.Key, Width = 24, Height = 24 });
            heading.Children.Add(UiKit.Text("  " + group.Count(), 14));
            panel.Children.Add(heading);
            foreach (int user in group.Select(r => Json.Int(r["userId"])).Distinct())
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                int channelId = Json.Int(message["channelId"]);
                // A remove button appears only on the row for the current user, and only while
                // they may react in the message's channel.
                if (user == _ownId && CanReactToMessage(channelId))
                {
                    var remove = new Button
                    {
                        Content = T("移除"), Padding = new Thickness(9, 5, 9, 5), ToolTip = T("移除我的回应")
                    };
                    remove.Click += async (_, _) =>
                    {
                        // Staleness is checked again after the awaited request, because the drawer
                        // may have re-rendered or closed while it was pending.
                        if (renderVersion != _reactionDetailsRenderVersion) return;
                        if (_server is null || !current()) return;
                        try
                        {
                            // The message id is deep-cloned because a JsonNode can belong to only
                            // one parent, and it is still attached to the message data.
                            var payload = (await _server.MutateAsync("messages.toggleReaction", new JsonObject
                            {
                                ["messageId"] = message["id"]?.DeepClone(),
                                ["emoji"] = group.Key, ["remove"] = true
                            })).AsObject();
                            // If the response carries a message, that snapshot is applied.
                            // Otherwise the change is applied as a gateway reaction update with an
                            // empty user list, using "0" when the message id is missing.
                            if (payload.TryGetPropertyValue("message", out var replacement)
                                && replacement?.DeepClone() is { } snapshot)
                                ApplyReactionSnapshot(snapshot, false);
                            else
                                ApplyReactionsFromGateway(channelId, message["id"]?.ToString() ?? "0", $$"""{"users":[]}""");
                            // After a newer render the drawer is left open. Otherwise it closes,
                            // but only if it is still in reactions mode.
                            if (renderVersion != _reactionDetailsRenderVersion) return;
                            if (_drawerMode == "reactions") CloseDrawer();
                        }
                        catch (Exception ex) { if (renderVersion == _reactionDetailsRenderVersion) Toast(UserError.Format(ex)); }
                    };
                    DockPanel.SetDock(remove, Dock.Right);
                    row.Children.Add(remove);
                }
                var person = new Button
                {
                    Content = user == _ownId ? UserName(user) + T("（你）") : UserName(user),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10, 7, 10, 7)
                };
                // Profile clicks are also ignored once this render has been replaced.
                person.Click += (_, _) => { if (renderVersion == _reactionDetailsRenderVersion) ShowProfile(user); };
                row.Children.Add(person);
                panel.Children.Add(row);
            }
        }
    }
    /// <summary>
    /// The same notice is shown for a deleted target in both the main composer and thread reply
    /// bars.
    /// </summary>
    static string MissingReplyText() => T("原消息已删除。移除引用后可继续发送。");
    /// <summary>
    /// Ignores non-positive channel or message ids. Otherwise it clears the deleted reply from
    /// every place that may hold it in that channel: the retained page, the composer draft, the
    /// rows in the main and thread lists, the thread parent and the open thread's quote.
    /// </summary>
    void MarkDeletedReplyTarget(int channel, int id)
    {
        if (channel <= 0 || id <= 0) return;
        InvalidateRetainedMessagePage(channel, true);
        MarkComposerReplyMissing(channel, id);
        foreach (var row in _vm.Messages.Concat(_threadMessages)
                     .Where(row => Json.Int(row.Data["channelId"]) == channel))
            row.ClearDeletedReplyPreview(id);
        // The thread parent is held through a weak reference and may already be collected. In that
        // case the step is skipped.
        if (_threadEntryParent?.TryGetTarget(out var parent) == true
            && Json.Int(parent.Data["channelId"]) == channel)
            parent.ClearDeletedReplyPreview(id);
        if (_threadReadScope is { } scope && scope.Channel == channel)
            MarkThreadReplyMissing(scope, id);
    }
    /// <summary>
    /// The current channel's reply lives in fields and is refreshed on screen at once. Any other
    /// channel's reply lives in its stored draft. Both paths skip a draft already marked missing,
    /// so repeat calls change nothing.
    /// </summary>
    void MarkComposerReplyMissing(int channel, int id)
    {
        if (id <= 0) return;
        if (channel == _channelId)
        {
            if (_replyId != id || _composerReplyMissing) return;
            _composerReplyMissing = true;
            RefreshReplyMentionVisibility();
            RefreshComposerAccess();
            RememberComposerDraft();
            return;
        }
        var draft = GetComposerDraft(channel);
        if (draft is { ReplyMissing: false, ReplyId: { } reply } && reply == id)
            StoreComposerDraft(channel, draft with { ReplyMissing = true });
    }
    /// <summary>
    /// Acts only while the thread scope is still current and its quote points at this id without
    /// being marked yet. It then saves, redraws and rechecks send access in that order.
    /// </summary>
    void MarkThreadReplyMissing(ThreadReadScope scope, int id)
    {
        if (!scope.Current() || scope.ReplyDraft.ReplyId != id || scope.ReplyDraft.ReplyMissing) return;
        scope.ReplyDraft = scope.ReplyDraft with { ReplyMissing = true };
        StoreThreadReplyQuote(scope);
        RenderThreadReplyQuote(scope);
        RefreshThreadReplyAccess();
    }
    bool HasReplySender => _server?.Connected == true;
    /// <summary>
    /// Binds the sender to the connection passed in, not to whatever _server is later. A null
    /// connection throws when the returned function is called, rather than returning a faulted
    /// task.
    /// </summary>
    Func<JsonObject, Task<JsonNode>> CaptureReplySender(ServerConnection connection) =>
        request => connection?.MutateAsync("messages.send", request) ??
            throw new InvalidOperationException(T("尚未连接服务器。"));
    /// <summary>
    /// Without a reply id the request is left unchanged. The replyMention flag is added only if the
    /// server supports it, and an explicit supported value overrides that check.
    /// </summary>
    void AddReplyMentionRequest(JsonObject request, ComposerDraft quote, bool? supported = null)
    {
        if (quote.ReplyId is not { } reply) return;
        request["replyToMessageId"] = reply;
        if (supported ?? SupportsServerFeature("replyMention"))
            request["replyMention"] = quote.ReplyMention;
    }
    /// <summary>
    /// Ignores toggles caused by code, by channel switches, by a missing reply, by an unsupported
    /// server, or when there is no reply. An indeterminate box counts as checked.
    /// </summary>
    void ReplyMentionToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingReplyMention || _switchingChannel || _composerReplyMissing
            || !SupportsServerFeature("replyMention") || _replyId is not { }) return;
        _replyMention = ReplyMentionToggle.IsChecked != false;
        RememberComposerDraft();
    }
    void RefreshReplyMentionVisibility()
    {
        if (ReplyMentionToggle is not { } mention) return;
        // While this flag is set, the IsChecked change below does not reach the toggle handler and
        // does not overwrite the draft.
        _syncingReplyMention = true;
        try
        {
            mention.IsChecked = _replyMention;
            mention.Visibility = _replyId is not null && !_composerReplyMissing && SupportsServerFeature("replyMention") ?
                Visibility.Visible : Visibility.Collapsed;
            ComposerContext.Text = _composerReplyMissing ? MissingReplyText() : _composerReplyLabel;
            ComposerContext.TextWrapping = _composerReplyMissing ? TextWrapping.Wrap : TextWrapping.NoWrap;
            ComposerContext.ToolTip = _composerReplyMissing ? ComposerContext.Text : null;
            // The context bar stays visible for a missing reply too, so the user can remove the
            // dead quote.
            ComposerContext.Visibility = ComposerContextBar.Visibility = _replyId is null
                ? Visibility.Collapsed : Visibility.Visible;
            string label = _composerReplyMissing ? T("移除失效引用") : T("取消回复");
            CancelComposerReplyButton.ToolTip = label;
            AutomationProperties.SetName(CancelComposerReplyButton, label);
        }
        finally { _syncingReplyMention = false; }
        // Runs after the guard is cleared, so the open thread's reply bar picks up the same server
        // feature state.
        if (_threadReadScope is { } scope) RenderThreadReplyQuote(scope);
    }
    /// <summary>
    /// Keyed by account origin, own user id, channel and thread root. With own id 7, channel 12 and
    /// root 345, the key ends in ":7:12:345".
    /// </summary>
    string ThreadReplyQuoteKey(ThreadReadScope scope) =>
        ServiceEndpoints.AccountOrigin(_settings.Server) + ":" + _ownId + ":" + scope.Channel + ":" + scope.Root;
    /// <summary>
    /// First copies the editor text into the draft. Private threads then save into that channel's
    /// composer draft and return. Other threads drop empty drafts from settings or store non-empty
    /// ones, then schedule a save.
    /// </summary>
    void StoreThreadReplyQuote(ThreadReadScope scope)
    {
        if (!scope.Current()) return;
        string key = ThreadReplyQuoteKey(scope);
        scope.ReplyDraft = scope.ReplyDraft with
        {
            Text = scope.ReplyEditor?.Text ?? scope.ReplyDraft.Text
        };
        if (scope.Private) { StoreComposerDraft(scope.Channel, scope.ReplyDraft); return; }
        if (scope.ReplyDraft.IsEmpty) _settings.ThreadReplyDrafts.Remove(key);
        else _settings.ThreadReplyDrafts[key] = scope.ReplyDraft;
        ScheduleComposerDraftSave();
    }
    void InitializeThreadReplyQuote(ThreadReadScope scope, Panel panel)
    {
        scope.HasLocalReplyDraft = _settings.ThreadReplyDrafts
            .TryGetValue(ThreadReplyQuoteKey(scope), out var value);
        // The settings draft is loaded first. For private threads, the channel's composer draft
        // replaces it.
        scope.ReplyDraft = value ?? new ComposerDraft();
        if (scope.Private)
        {
            scope.ReplyDraft = GetComposerDraft(scope.Channel);
            scope.HasLocalReplyDraft = !scope.ReplyDraft.IsEmpty;
        }
        var replyPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 4) };
        scope.ReplyBar = replyPanel;
        panel.Children.Add(replyPanel);
        var replyHeader = new DockPanel();
        replyPanel.Children.Add(replyHeader);
        var cancel = new Button
        {
            Content = new VoiceIcon { Kind = "close", Width = 18, Height = 18 },
            Padding = new Thickness(6, 0, 6, 0),
            ToolTip = T("取消回复")
        };
        scope.ReplyCancel = cancel;
        DockPanel.SetDock(cancel, Dock.Right);
        replyHeader.Children.Add(cancel);
        scope.ReplyLabel = UiKit.Text("", 12, "#949BA4");
        scope.ReplyLabel.TextWrapping = TextWrapping.NoWrap;
        scope.ReplyLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        replyHeader.Children.Add(scope.ReplyLabel);
        scope.ReplyMention = new CheckBox
        {
            Content = T("回复时提醒对方"),
            Tag = "reply-mention",
            Margin = new Thickness(0, 4, 0, 0)
        };
        AutomationProperties.SetName(
            scope.ReplyMention,
            T("回复时提醒对方"));
        replyPanel.Children.Add(scope.ReplyMention);
        // The Checked and Unchecked handlers do the same thing. Both are skipped while
        // RenderThreadReplyQuote is setting the box.
        scope.ReplyMention.Checked += (_, _) =>
        {
            if (scope.UpdatingReply) return;
            scope.ReplyDraft = scope.ReplyDraft with
            {
                ReplyMention = scope.ReplyMention.IsChecked != false
            };
            StoreThreadReplyQuote(scope);
        };
        scope.ReplyMention.Unchecked += (_, _) =>
        {
            if (scope.UpdatingReply) return;
            scope.ReplyDraft = scope.ReplyDraft with
            {
                ReplyMention = scope.ReplyMention.IsChecked != false
            };
            StoreThreadReplyQuote(scope);
        };
        // The quote is reset to an empty draft, but StoreThreadReplyQuote copies the editor text
        // back in. So only the reply is dropped while typed text stays.
        cancel.Click += (_, _) =>
        {
            if (!scope.Current()) return;
            scope.ReplyDraft = new ComposerDraft();
            StoreThreadReplyQuote(scope);
            RenderThreadReplyQuote(scope);
            RefreshThreadReplyAccess();
        };
        RenderThreadReplyQuote(scope);
    }
    /// <summary>
    /// Does nothing until InitializeThreadReplyQuote has built all four controls. UpdatingReply
    /// stops the IsChecked assignment from being saved back as a user change.
    /// </summary>
    void RenderThreadReplyQuote(ThreadReadScope scope)
    {
        if (scope.ReplyBar is null || scope.ReplyMention is null
            || scope.ReplyLabel is null || scope.ReplyCancel is null) return;
        scope.UpdatingReply = true;
        try
        {
            bool missing = scope.ReplyDraft.ReplyMissing;
            scope.ReplyBar.Visibility = scope.ReplyDraft.ReplyId is null
                ? Visibility.Collapsed : Visibility.Visible;
            scope.ReplyLabel.Text = missing ? MissingReplyText() : scope.ReplyDraft.ReplyLabel;
            scope.ReplyLabel.ToolTip = scope.ReplyLabel.Text;
            scope.ReplyLabel.TextWrapping = missing ? TextWrapping.Wrap : TextWrapping.NoWrap;
            scope.ReplyMention.IsChecked = scope.ReplyDraft.ReplyMention;
            scope.ReplyMention.Visibility = !missing && SupportsServerFeature("replyMention") ?
                Visibility.Visible : Visibility.Collapsed;
            string cancel = missing ? T("移除失效引用") : T("取消回复");
            scope.ReplyCancel.ToolTip = cancel;
            AutomationProperties.SetName(scope.ReplyCancel, cancel);
        }
        finally { scope.UpdatingReply = false; }
    }
    /// <summary>
    /// Returns false when the message is neither the thread parent nor in the thread list, or when
    /// no current thread is open. Returns true once the thread owns the message, even when sending
    /// is not allowed and nothing changes.
    /// </summary>
    bool TrySetThreadReply(MessageItem message)
    {
        var scope = _threadReadScope;
        if (scope is null || !scope.Current()) return false;
        if (!((_threadEntryParent?.TryGetTarget(out var parent) == true && parent == message)
                || _threadMessages.Contains(message))) return false;
        if (scope.ReadDenied || !_threadReplyAllowed || !CanPlatform("SEND_MESSAGES")
            || !ChannelAllows(scope.Channel, "SEND_MESSAGES")) return true;
        // Labels longer than 280 characters are cut to 280 and given an ellipsis.
        string label = T("回复 ") + message.Author + "：" + message.Text;
        // Picking a new target turns the mention on. Picking the same target again keeps its
        // mention setting and its missing flag.
        scope.ReplyDraft = scope.ReplyDraft with
        {
            ReplyId = message.Id,
            ReplyLabel = label.Length > 280 ? label[..280] + "…" : label,
            ReplyMention = scope.ReplyDraft.ReplyId != message.Id || scope.ReplyDraft.ReplyMention,
            ReplyMissing = scope.ReplyDraft.ReplyId == message.Id && scope.ReplyDraft.ReplyMissing
        };
        StoreThreadReplyQuote(scope);
        RenderThreadReplyQuote(scope);
        RefreshThreadReplyAccess();
        scope.ReplyEditor?.Focus();
        return true;
    }

    /// <summary>
    /// Needs both MANAGE_USERS and VIEW_USER_SENSITIVE_DATA. It opens a details drawer, loads up to
    /// 50 sessions, and pages further back with the nextBeforeEventId cursor from each response.
    /// </summary>
    async Task ShowRecentLoginsAsync(int userId)
    {
        if (!Can("MANAGE_USERS") || !Can("VIEW_USER_SENSITIVE_DATA")) return;
        var panel = OpenDrawer(T("登录历史"), "details");
        var context = CaptureSurfaceContext();
        UiKit.Heading(panel, UserName(userId));
        var status = UiKit.Text("", 12);
        panel.Children.Add(status);
        var rows = new StackPanel();
        panel.Children.Add(rows);
        // busy, revision and next are shared by Load and the access refresher below. The refresher
        // is stored in a field, so it reads this drawer's locals until another call replaces it.
        bool busy = false;
        long revision = 0;
        var refresh = new Button { Content = T("刷新记录"), Margin = new Thickness(0, 10, 0, 0) };
        var more = new Button { Content = T("加载更多"), Margin = new Thickness(0, 10, 0, 0), IsEnabled = false };
        int? next = null;
        refresh.Click += async (_, _) => await Load(false);
        more.Click += async (_, _) => await Load(true);
        panel.Children.Add(refresh);
        panel.Children.Add(more);
        _refreshRecentLoginAccess = () =>
        {
            // Refresh needs no load in progress, a connected server and MANAGE_USERS. "Load more"
            // also needs a positive cursor.
            refresh.IsEnabled = !busy && _server?.Connected == true && Can("MANAGE_USERS");
            more.IsEnabled = refresh.IsEnabled && next is > 0;
        };
        UiKit.Button(panel, T("返回成员管理"), () => ShowMemberManagement(userId), false);
        await Load(false);

        async Task Load(bool append)
        {
            // The busy check ignores clicks while a load is running. The permission and drawer
            // checks are repeated because both can change between clicks.
            if (busy || _server is null || !context.DrawerCurrent(this)
                || !Can("MANAGE_USERS") || !Can("VIEW_USER_SENSITIVE_DATA")) return;
            // Each load takes a new revision, so a response that arrives after a newer load has
            // started can be recognized and dropped.
            busy = true; long token = ++revision; _refreshRecentLoginAccess();
            try
            {
                var body = new JsonObject
                {
                    ["userId"] = userId,
                    ["limit"] = 50
                };
                // The cursor is sent only for append loads that have a positive next id. A refresh
                // always asks for the newest page.
                if (append && next is > 0) body["beforeEventId"] = next.Value;
                var result = (await _server.QueryAsync("users.sessions", body)).AsObject();
                // Results are discarded if a newer load started or the drawer was replaced during
                // the await.
                if (token != revision || !context.DrawerCurrent(this)) return;
                if (!append) rows.Children.Clear();
                // The selector reads each item's eventId, and passes null when the item is not an
                // object or has no eventId.
                Retain(result,
                    item => Json.Int(item is JsonObject o && o.TryGetPropertyValue("eventId", out var id) ? id : null));
                foreach (var item in Json.Arr(result["items"]))
                {
                    var record = item as JsonObject;
                    // A missing or unparsable createdAt leaves created at DateTime.MinValue.
                    // Parsing uses the current culture.
                    DateTime.TryParse(Json.Str(record?["createdAt"]), out var created);
                    rows.Children.Add(UiKit.Text(
                        $"{created}  {Json.Str(record?["address"])}"));
                }
                // A missing or non-integer nextBeforeEventId clears the cursor, which keeps "Load
                // more" disabled.
                next = result["nextBeforeEventId"] is JsonValue v && v.TryGetValue(out int n) ? n : null;
                // The count covers only the items in this response. After appending a second page
                // of 50, it still reads 50.
                status.Text = T("已显示 ") + Json.Arr(result["items"]).Count + T(" 条");
            }
            catch (Exception ex) { if (token == revision) { AppLog.Write("加载登录历史", ex.Message); status.Text = UserError.Format(ex); } }
            finally
            {
                // Only the newest load clears busy, so an older load finishing cannot re-enable
                // the buttons under a newer one.
                if (token == revision) { busy = false; _refreshRecentLoginAccess(); }
            }
        }
    }

    /// <summary>
    /// Keeps in the response's items only the records with a positive id, each once, so a record
    /// the server repeats is drawn once.
    /// </summary>
    static void Retain(JsonObject result, Func<JsonNode?, int> id)
    {
        if (result["items"] is not JsonArray items) return;
        var seen = new HashSet<int>();
        foreach (var item in items.ToArray())
            if (id(item) <= 0 || !seen.Add(id(item))) items.Remove(item);
    }
}
