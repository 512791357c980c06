/*
 * Drives the private-discussion modal's list and detail editor against an RPC connection. Every
 * user action runs through Mutate, which lets only one action run at a time using the pending
 * flag, disables the panel while it runs and turns RPC failures into state resets plus a localized
 * error line. Writes send the thread's expectedRevision, and detail loads are discarded if AuthorizationSnapshot()
 * changed while they were in flight. After a successful write, committedRefresh records the
 * affected id and whether an unsaved rename must survive, and then ReloadDirectoryAsync runs. CloseDraft and the
 * discard footer stop the modal from closing over an unsaved name, member selection or detail
 * rename.
 */
namespace Cydario.Desktop;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Cydario.Core;
using Localization = Cydario.Core.Localization;

using static UiKit;

public partial class MainWindow
{
    /// <summary>
    /// The private discussions of a text channel in a modal: the directory list, the detail editor
    /// (rename, archive, lock, members, delete) and the create form, all kept by one
    /// PrivateThreadsSession. Closing over unsaved input asks through the discard footer.
    /// </summary>
    private async Task ShowPrivateDiscussionsAsync(int channelId)
    {
        if (!SupportsServerFeature("privateThreads") || !ChannelAllows(channelId, "VIEW_CHANNEL"))
        {
            return;
        }
        var panel = OpenModal(Localization.T("私密讨论串"), 640);
        var session = new PrivateThreadsSession
        {
            context = CaptureSurfaceContext(), window = this, connection = _server, channelId = channelId, panel = panel, selected = []
        };
        Heading(panel, Localization.T("私密讨论串"), Localization.T("仅受邀成员及有管理权限的成员可查看，成员仍需有权访问所属频道。"));
        session.error = Text("", 13, "#F2F3F5", false);
        panel.Children.Add(session.error);
        session.discussionSearch = Input(panel, Localization.T("搜索讨论串"), "", 80);
        session.showArchived = Toggle(panel, Localization.T("显示已归档讨论串"), false);
        session.list = new StackPanel();
        session.detailPanel = new StackPanel();
        session.createPanel = new StackPanel();
        panel.Children.Add(session.list);
        panel.Children.Add(session.detailPanel);
        panel.Children.Add(session.createPanel);
        session.changedNotice = Text("", 13, "#F2F3F5", false);
        panel.Children.Insert(panel.Children.IndexOf(session.detailPanel), session.changedNotice);
        // A structure change reaches the open modal through _privateDiscussionStateChanged; the
        // Unloaded handler clears it only while it is still this modal's.
        session.refreshState = session.RefreshState;
        _privateDiscussionStateChanged = session.refreshState;
        panel.Unloaded += session.PanelUnloaded;
        session.name = Input(session.createPanel, Localization.T("讨论串名称"), "", 27);
        session.memberFilter = Input(session.createPanel, Localization.T("搜索成员"), "", 80);
        session.capacity = Text("", 12, "#F2F3F5", false);
        session.createPanel.Children.Add(session.capacity);
        session.selectionNotice = Text("", 12, "#F2F3F5", false);
        session.createPanel.Children.Add(session.selectionNotice);
        session.choices = new StackPanel();
        session.createPanel.Children.Add(session.choices);
        session.memberFilter.TextChanged += session.MemberFilterChanged;
        session.discussionSearch.TextChanged += session.SearchChanged;
        session.showArchived.Checked += session.ArchivedChanged;
        session.showArchived.Unchecked += session.ArchivedChanged;
        UiKit.Button(session.createPanel, Localization.T("创建私密讨论串"), session.Create, true);
        session.discardFooter = new StackPanel { Margin = new Thickness(24, 12, 24, 16), Visibility = Visibility.Collapsed };
        SetModalFooter(session.discardFooter);
        session.discardFooter.Children.Add(Text(Localization.T("还有未保存的输入。要放弃并关闭吗？"), 14, "#F2F3F5", false));
        session.keepEditing = UiKit.Button(session.discardFooter, Localization.T("继续编辑"), session.KeepEditingClicked);
        UiKit.Button(session.discardFooter, Localization.T("放弃并关闭"), session.DiscardDraft);
        _modalUserDismissHandler = session.CloseDraft;
        UiKit.Button(panel, Localization.T("刷新"), session.RetryRefresh);
        await session.RetryRefresh();
    }

    private sealed partial class PrivateThreadsSession
    {
        /// <summary>
        /// Re-renders only from the cached directory, with no server call; MatchesFilter reads the
        /// current checkbox and search text itself.
        /// </summary>
        internal void FilterChanged(object sender, RoutedEventArgs e)
        {
            RenderList();
        }

        /// <summary>
        /// Exceptions from the action never reach the caller; they become error text or state
        /// resets here, so callers can ignore the returned task's failure.
        /// </summary>
        internal async Task Mutate(Func<Task> action)
        {
            // A second action started while one is pending, or while DirectoryCurrent() is false, is silently
            // skipped rather than queued.
            if (pending || !DirectoryCurrent()) return;
            pending = true;
            window._modalBusy = true;
            panel.IsEnabled = false;
            error.Text = "";
            try { await action(); }
            catch (Exception ex)
            {
                // If the modal was replaced or the connection swapped during the await, the
                // failure belongs to an old session and leaves the UI untouched; finally still
                // runs.
                if (!context.ModalCurrent(window) || !ReferenceEquals(connection, window._server)) return;
                // A revision conflict also marks the directory stale, which makes ChangeMember
                // refuse additions and CreateAsync refuse creation until a refresh succeeds.
                if (ex is RpcException { Code: "CONFLICT" })
                {
                    detailConflict = true;
                    directoryFresh = false;
                }
                // Lost access clears both cached documents and their panels, so no stale row or
                // button stays clickable.
                if (ex is RpcException { Code: "FORBIDDEN" or "UNAUTHORIZED" or "NOT_FOUND" })
                {
                    directory = null;
                    detail = null;
                    list.Children.Clear();
                    detailPanel.Children.Clear();
                    createPanel.Visibility = Visibility.Collapsed;
                }
                // These are exact server message texts; any other wording falls through to
                // UserError.Format.
                var stale = ex is RpcException {
                    Message: "All discussion members must belong to this server. Refresh the member list and try again." or
                             "This member no longer belongs to the server. Refresh the member list and try again." or
                             "One or more members cannot access this channel" or
                             "Member cannot access the parent channel"
                };
                if (stale) directoryFresh = false;
                error.Text = stale
                    ? Localization.T("部分成员已离开服务器或失去频道访问权限，请刷新成员列表后重试。")
                    : ex is RpcException { Message: "Discussion member limit reached" }
                        ? Localization.T("已达到成员上限，请先移除成员后再添加。")
                        : ex is RpcException { Message: "This channel has reached its private discussion limit" }
                            ? Localization.T("此频道的私密讨论数量已达上限，请删除不再需要的讨论后重试。")
                            : UserError.Format(ex);
            }
            finally
            {
                // pending is always reset so the session cannot get stuck, but the panel is
                // re-enabled only while this modal is still the current one.
                pending = false;
                if (context.ModalCurrent(window))
                {
                    window._modalBusy = false;
                    panel.IsEnabled = true;
                    RefreshState();
                }
            }
        }

        /// <summary>
        /// Without a loaded directory the session's own channelId is used; with one, a missing
        /// parentChannelId yields 0.
        /// </summary>
        internal int ValidatedParentId() => directory is null ? channelId : Json.Int(directory["parentChannelId"], 0);

        /// <summary>
        /// With preserveName the textbox text is captured before the await, so an in-progress
        /// rename survives the re-render.
        /// </summary>
        internal async Task RefreshDetail(int id, bool preserveName = false)
        {
            var draft = preserveName ? detailName?.Text : null;
            var startedAuthorization = AuthorizationSnapshot();
            var result = await connection.QueryAsync("threads.getPrivate", new { channelId = id }, CancellationToken.None);
            // The result is dropped if DirectoryCurrent() turned false or AuthorizationSnapshot() changed during the query;
            // detailAuthorization records the value it was loaded under.
            if (!DirectoryCurrent() || startedAuthorization != AuthorizationSnapshot()) return;
            detailAuthorization = startedAuthorization;
            detailConflict = false;
            detail = result;
            RenderDetail(draft);
        }

        /// <summary>
        /// Example: server name "Plans" and textbox " Plans " gives false after trimming; if the
        /// channel node is missing, NameFrom returns null and any text counts as changed.
        /// </summary>
        internal bool DetailNameChanged()
        {
            if (detail is null || detailName is null) return false;
            return detailName.Text.Trim() != NameFrom(detail["channel"]);
        }

        internal async Task ChangeMember(int userId, bool joined)
        {
            // Additions need a fresh directory, because the candidate list may include users who
            // left; removals are still allowed.
            if (joined && !directoryFresh) return;
            if (detail is null || DetailStale()) return;
            int id = Json.Int(detail["thread"]!["channelId"], 0);
            bool leaving = userId == window._ownId && !joined;
            bool retainsAccess = Json.Bool(detail["retainsAccessAfterLeave"], false);
            var result = await connection.MutateAsync("threads.changePrivateMember",
                new { channelId = id, userId, joined, expectedRevision = Json.Int(detail["thread"]!["revision"], 0) });
            if (leaving)
            {
                // The response's retainsAccess wins when present; otherwise the pre-call detail
                // value is used. Example: a response of false calls FinishRemovalAsync(id, true, false).
                bool? retained = result?["retainsAccess"] is JsonNode node ? Json.Bool(node, false) : null;
                await FinishRemovalAsync(id, !(retained ?? retainsAccess), false);
                return;
            }
            if (!DirectoryCurrent()) return;
            // The third item records whether the textbox still holds an unsaved rename, so the
            // refresh after ReloadDirectoryAsync can keep it.
            committedRefresh = (id, false, DetailNameChanged());
            await ReloadDirectoryAsync();
        }

        internal async Task ApplyPatch(JsonObject patch)
        {
            if (detail is null || DetailStale()) return;
            var id = Json.Int(detail["thread"]!["channelId"], 0);
            // The caller's patch object is modified in place, and these two keys overwrite any
            // values it already had.
            patch["channelId"] = id;
            patch["expectedRevision"] = Json.Int(detail["thread"]!["revision"], 0);
            await connection.MutateAsync("threads.updatePrivate", patch);
            if (!DirectoryCurrent()) return;
            // A rename patch commits the name, so only other patches carry an unsaved-rename flag
            // forward.
            committedRefresh = (id, false, !patch.ContainsKey("name") && DetailNameChanged());
            await ReloadDirectoryAsync();
        }

        /// <summary>
        /// A missing node returns null so the fallback chain in RenderDetail continues, while a
        /// node without a name returns "" and ends it.
        /// </summary>
        private static string? NameFrom(JsonNode? node) => node is null ? null : Json.Str(node["name"], "");

        /// <summary>
        /// Rebuilds the whole panel each call; the handlers capture thread, revision and names as
        /// they were at render time.
        /// </summary>
        internal void RenderDetail(string? draft = null)
        {
            detailPanel.Children.Clear();
            if (detail is null) return;
            var thread = detail["thread"]!;
            var id = Json.Int(thread["channelId"], 0);
            var canManage = Json.Bool(detail["canManage"], false);
            Heading(detailPanel, Localization.T("管理与成员"), "");
            // The name comes from the first available source: the preserved draft, the detail's
            // channel, the matching directory row, the window's channel list, and finally an empty
            // string.
            detailName = Input(detailPanel, Localization.T("讨论串名称"), draft
                ?? NameFrom(detail["channel"])
                ?? NameFrom(directory is null ? null : Json.Arr(directory["threads"])
                    .FirstOrDefault(item => item?["channel"] is JsonNode channel && Json.Int(channel["id"], 0) == id)?["channel"])
                ?? NameFrom(window._allChannels.FirstOrDefault(item => item is not null && Json.Int(item["id"], 0) == id))
                ?? "", 27);
            detailName.IsEnabled = canManage;
            if (canManage)
            {
                Button saveName = UiKit.Button(detailPanel, Localization.T("保存名称"),
                    () => Mutate(async () =>
                    {
                        if (string.IsNullOrWhiteSpace(detailName.Text)) throw new ArgumentException(Localization.T("请输入讨论串名称。"));
                        await ApplyPatch(new JsonObject { ["name"] = detailName.Text.Trim() });
                    }), true);
                // Save is enabled only for non-blank text whose trimmed form differs ordinally
                // from this render's name, so "Plans" to "plans" counts as a change.
                string originalName = NameFrom(detail["channel"]) ?? "";
                void UpdateSave() => saveName.IsEnabled = !string.IsNullOrWhiteSpace(detailName.Text)
                    && !string.Equals(detailName.Text.Trim(), originalName, StringComparison.Ordinal);
                detailName.TextChanged += (_, _) => UpdateSave();
                UpdateSave();
                // The toggle negates the archived flag as rendered, and the label is chosen from
                // the same value.
                UiKit.Button(detailPanel, Localization.T(Json.Bool(thread["archived"], false) ? "重新开放" : "归档"), () =>
                    Mutate(() => ApplyPatch(new JsonObject { ["archived"] = !Json.Bool(thread["archived"], false) })));
                if (Json.Bool(detail["canLock"], false))
                    UiKit.Button(detailPanel, Localization.T(Json.Bool(thread["locked"], false) ? "解除锁定" : "锁定"), () =>
                        Mutate(() => ApplyPatch(new JsonObject { ["locked"] = !Json.Bool(thread["locked"], false) })));
                if (Json.Bool(detail["canDelete"], false))
                {
                    // The detail document is captured so that delete targets the rendered
                    // discussion even if detail is later replaced.
                    var detailOwner = detail;
                    var deleteConfirmation = new StackPanel { Visibility = Visibility.Collapsed };
                    Button? deleteButton = null;
                    // Deletion takes two steps: this button hides itself and reveals the
                    // confirmation panel, and Cancel reverses that. The variable is declared first
                    // so the lambda can refer to it.
                    deleteButton = UiKit.Button(detailPanel, Localization.T("删除讨论…"), () =>
                        {
                            deleteButton!.Visibility = Visibility.Collapsed;
                            deleteConfirmation.Visibility = Visibility.Visible;
                            return Task.CompletedTask;
                        });
                    UiKit.Label(deleteConfirmation, Localization.F("删除「{0}」及其所有消息？此操作无法撤销。", originalName));
                    UiKit.Button(deleteConfirmation, Localization.T("取消"), () =>
                        {
                            deleteConfirmation.Visibility = Visibility.Collapsed;
                            deleteButton!.Visibility = Visibility.Visible;
                            return Task.CompletedTask;
                        });
                    // The revision is fixed at render time and sent as expectedRevision with the
                    // delete.
                    int revision = Json.Int(thread["revision"], 0);
                    UiKit.Button(deleteConfirmation, Localization.T("永久删除"), () =>
                        Mutate(async () =>
                        {
                            var deletedId = Json.Int(detailOwner["thread"]!["channelId"], 0);
                            await connection.MutateAsync("threads.deletePrivate", new { channelId = deletedId, expectedRevision = revision });
                            if (!DirectoryCurrent()) return;
                            // The discussion is removed from local state instead of reloading the
                            // directory.
                            RemoveDiscussion(deletedId);
                        }));
                    detailPanel.Children.Add(deleteConfirmation);
                }
            }

            // The hash set collapses duplicate ids, so the count shows distinct members.
            var members = Json.Arr(detail["memberIds"]).Select(item => Json.Int(item, 0)).ToHashSet();
            if (members.Contains(window._ownId))
                UiKit.Label(detailPanel, Localization.T(Json.Bool(detail["retainsAccessAfterLeave"], false)
                    ? "退出仅移除你的讨论成员身份；管理权限仍允许你查看此讨论。"
                    : "退出后，你需要重新受邀才能查看此讨论。"));
            foreach (var user in members)
            {
                UiKit.Label(detailPanel, window.UserName(user));
                // Users without manage rights get a button only on their own row, which leaves the
                // discussion.
                if (canManage || user == window._ownId)
                    UiKit.Button(detailPanel, user == window._ownId ? Localization.T("退出讨论串") : Localization.T("移除成员"),
                        () => Mutate(() => ChangeMember(user, false)));
            }
            UiKit.Label(detailPanel, Localization.F("成员 {0}/50", members.Count));

            if (canManage)
            {
                if (members.Count >= MessageHistoryPageLimit) UiKit.Label(detailPanel, Localization.T("已达到成员上限，请先移除成员后再添加。"));
                // Existing members are excluded; with no directory there are no candidates and no
                // picker.
                var candidates = (directory is null ? null : Json.Arr(directory["candidateIds"]).Select(item => Json.Int(item, 0))
                    .Where(item => !members.Contains(item)).Select(ToChoice).ToArray()) ?? [];
                if (candidates.Length > 0 && members.Count < MessageHistoryPageLimit)
                {
                    var search = Input(detailPanel, Localization.T("搜索成员"), "", 80);
                    var picker = Select(detailPanel, Localization.T("添加成员"), candidates, candidates[0]);
                    // Matching is by label substring, ignoring case, sorted by label and then id.
                    // The list stays unfiltered and unsorted until the first keystroke, and an
                    // empty result leaves nothing selected, so Add does nothing.
                    search.TextChanged += (_, _) =>
                    {
                        var filtered = candidates.Where(candidate => candidate.Name.Contains(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase)).OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                            .ThenBy(item => item.Id).ToArray();
                        picker.ItemsSource = filtered; picker.DisplayMemberPath = nameof(Choice.Name); picker.SelectedValuePath = nameof(Choice.Id); picker.SelectedIndex = 0;
                    };
                    UiKit.Button(detailPanel, Localization.T("添加成员"), () => picker.SelectedItem is Choice choice
                        ? Mutate(() => ChangeMember(choice.Id, true))
                        : Task.CompletedTask);
                }
            }
        }

        internal Choice ToChoice(int id) => new Choice(id, window.UserName(id));

        /// <summary>
        /// Clears the detail only if it shows this id, but always re-renders the list and sets the
        /// error text, even when nothing matched.
        /// </summary>
        internal void RemoveDiscussion(int id)
        {
            if (detail?["thread"] is JsonNode thread && Json.Int(thread["channelId"], 0) == id)
            {
                detail = null;
                RenderDetail();
            }
            if (directory?["threads"] is JsonArray rows)
                for (int i = rows.Count - 1; i >= 0; i--)
                    if (rows[i]?["channel"] is JsonNode channel && Json.Int(channel["id"], 0) == id) rows.RemoveAt(i);
            RenderList();
            error.Text = Localization.T("讨论已删除或无法访问。");
        }

        internal async Task ReloadDetail(int id)
        {
            // FORBIDDEN or NOT_FOUND counts as the discussion being gone, but it is removed only
            // if DirectoryCurrent() still holds and AuthorizationSnapshot() is unchanged; other errors propagate to Mutate.
            var authorization = AuthorizationSnapshot();
            try { await RefreshDetail(id); }
            catch (RpcException ex) when (ex.Code is "FORBIDDEN" or "NOT_FOUND")
            {
                if (DirectoryCurrent() && authorization == AuthorizationSnapshot()) RemoveDiscussion(id);
            }
        }

        internal void RenderList()
        {
            list.Children.Clear();
            var rows = (directory is null ? null : Json.Arr(directory["threads"]).Where(MatchesFilter).ToArray()) ?? [];
            // The empty-state label appears only once a directory is loaded; a null directory
            // renders nothing.
            if (directory is not null && rows.Length == 0) UiKit.Label(list, Localization.T("没有符合筛选条件的讨论串。"));
            foreach (var row in rows)
            {
                var id = Json.Int(row!["channel"]!["id"], 0);
                var name = Json.Str(row["channel"]!["name"], "");
                // The locked badge takes precedence over archived.
                Heading(list, name, Json.Bool(row["thread"]!["locked"], false) ? Localization.T("已锁定") : Json.Bool(row["thread"]!["archived"], false) ? Localization.T("已归档") : "");
                UiKit.Button(list, Localization.T("管理与成员"), () => Mutate(() => ReloadDetail(id)));
                // The open task is discarded, not awaited, and does not go through Mutate.
                UiKit.Button(list, Localization.T("打开讨论串"), () => _ = OpenInChannelListAsync(id), true);
            }
        }

        internal bool MatchesFilter(JsonNode? row)
        {
            // Archived rows are hidden unless the box is checked, and a null IsChecked counts as
            // unchecked; an empty search matches every title.
            if (showArchived.IsChecked != true && row?["thread"] is JsonNode thread && Json.Bool(thread["archived"], false))
                return false;
            var title = (row?["channel"] is JsonNode channel ? Json.Str(channel["name"], "") : null) ?? "";
            return title.Contains(discussionSearch.Text.Trim(), StringComparison.CurrentCultureIgnoreCase);
        }

        internal Task Create() => Mutate(CreateAsync);

        internal async Task CreateAsync()
        {
            // Creation waits while the directory is stale or a committed refresh is still
            // outstanding; the ArgumentException below is shown by Mutate as error text.
            if (!directoryFresh || committedRefresh.HasValue) return;
            if (string.IsNullOrWhiteSpace(name.Text)) throw new ArgumentException(Localization.T("请输入讨论串名称。"));
            var result = await connection.MutateAsync("threads.createPrivate",
                new { parentChannelId = ValidatedParentId(), name = name.Text.Trim(), memberIds = selected.ToArray() });
            if (!DirectoryCurrent()) return;
            // The new channel id is recorded with true, and no unsaved rename is carried forward.
            committedRefresh = (Json.Int(result["channel"]!["id"], 0), true, false);
            name.Clear();
            selected.Clear();
            selectionNotice.Text = "";
            await ReloadDirectoryAsync();
        }

        internal void KeepEditing()
        {
            if (!context.ModalCurrent(window)) return;
            discardFooter.Visibility = Visibility.Collapsed;
            panel.IsEnabled = true;
            // Focus returns only to an element that is still visible and enabled.
            if (previousDraftFocus is UIElement element && element.IsVisible && element.IsEnabled) element.Focus();
        }

        internal Task KeepEditingClicked()
        {
            KeepEditing();
            return Task.CompletedTask;
        }

        internal Task DiscardDraft()
        {
            // While an action is pending the discard request is ignored and the modal stays open.
            if (context.ModalCurrent(window) && !pending) window.CloseModal();
            return Task.CompletedTask;
        }

        internal void CloseDraft()
        {
            // The request is ignored unless the window's modal host is this session's modal. If
            // DirectoryCurrent() is false the modal closes at once, and a pending action blocks closing.
            if (!ReferenceEquals(window._modalHost, context.Modal)) return;
            if (!DirectoryCurrent()) { window.CloseModal(); return; }
            if (pending) return;
            // A second close request while the footer is shown acts like Keep Editing.
            if (discardFooter.Visibility == Visibility.Visible)
            {
                KeepEditing();
                return;
            }

            // While a committed refresh is outstanding, its saved flag is used, because the detail
            // is about to be replaced.
            bool privateNameChanged = committedRefresh?.NameChanged ?? DetailNameChanged();
            if (name.Text.Length == 0 && selected.Count == 0 && !privateNameChanged)
            {
                window.CloseModal();
                return;
            }

            // The focused element is remembered before the panel is disabled, so KeepEditing can
            // restore it.
            previousDraftFocus = System.Windows.Input.Keyboard.FocusedElement;
            panel.IsEnabled = false;
            discardFooter.Visibility = Visibility.Visible;
            keepEditing.Focus();
        }

        /// <summary>
        /// A retry reruns ReloadDirectoryAsync through Mutate, so it gets the same busy state and error handling.
        /// </summary>
        internal Task RetryRefresh() => Mutate(ReloadDirectoryAsync);
    }

    private sealed partial class PrivateThreadsSession
    {
        public SurfaceContext context;
        public MainWindow window;
        public ServerConnection? connection;
        public int channelId;
        public JsonNode? detail;
        public bool directoryFresh;
        public string? directoryAuthorization;
        public string? detailAuthorization;
        public bool detailConflict;
        public StackPanel list;
        public StackPanel detailPanel;
        public StackPanel createPanel;
        public JsonNode? directory;
        public TextBlock changedNotice;
        public Action refreshState;
        public TextBlock capacity;
        public HashSet<int> selected;
        public StackPanel choices;
        public TextBox memberFilter;
        public bool pending;
        public StackPanel panel;
        public TextBlock? error;
        public TextBox? detailName;
        public TextBlock? selectionNotice;
        public (int Id, bool Created, bool NameChanged)? committedRefresh;
        public CheckBox? showArchived;
        public TextBox? discussionSearch;
        public TextBox? name;
        public StackPanel? discardFooter;
        public IInputElement? previousDraftFocus;
        public Button? keepEditing;

        /// <summary>
        /// A directory is current only while this modal is shown, the connection is unchanged, the
        /// server supports "privateThreads" and the channel still allows VIEW_CHANNEL.
        /// </summary>
        internal bool DirectoryCurrent() => context.ModalCurrent(window) && connection == window._server && window.SupportsServerFeature("privateThreads") && window.ChannelAllows(channelId, "VIEW_CHANNEL");

        internal bool SessionCurrent() => context.SameSession(window) && connection == window._server;

        /// <summary>
        /// True only when this surface's modal is still the one on screen but its directory is no
        /// longer current.
        /// </summary>
        internal bool ModalStale() => window._modalHost == context.Modal && !DirectoryCurrent();

        /// <summary>
        /// Joins the JSON text of the bootstrap permissions, roles and communities with each
        /// channel's id:privateDiscussion pair. Missing parts become empty. Any textual change,
        /// even reordering, makes later snapshots unequal.
        /// </summary>
        internal string AuthorizationSnapshot() => string.Join("|",
            window._bootstrap?["channelPermissions"]?.ToJsonString(),
            window._bootstrap?["roles"]?.ToJsonString(),
            window._bootstrap?["communities"]?.ToJsonString(),
            string.Join(";", window._allChannels.Select(c => Json.Int(c["id"], 0).ToString() + ":" + c["privateDiscussion"]?.ToJsonString())));

        /// <summary>
        /// With no detail nothing can be stale. Otherwise it is stale when the directory is not
        /// fresh, either stored snapshot differs from now, a conflict is flagged, the channel has
        /// lost its privateDiscussion, or the channel's revision is higher. For example, detail 3
        /// against channel 4 is stale, while 3 against 3 is not.
        /// </summary>
        internal bool DetailStale()
        {
            if (detail == null) return false;
            int id = Json.Int(detail["thread"]!["channelId"], 0);
            JsonNode? current = window._allChannels.FirstOrDefault(c => Json.Int(c["id"], 0) == id);
            int? revision = current?["privateDiscussion"] is { } discussion ? Json.Int(discussion["revision"], 0) : null;
            return !directoryFresh || directoryAuthorization != AuthorizationSnapshot() || detailAuthorization != AuthorizationSnapshot() || detailConflict ||
                !revision.HasValue || revision.Value > Json.Int(detail["thread"]!["revision"], 0);
        }

        internal void RefreshState()
        {
            // Nothing is changed once the modal has been replaced or the connection has switched.
            if (!context.ModalCurrent(window) || connection != window._server) return;
            bool currentDirectory = DirectoryCurrent() && directoryAuthorization == AuthorizationSnapshot();
            list.Visibility = currentDirectory ? Visibility.Visible : Visibility.Collapsed;
            detailPanel.Visibility = currentDirectory && detailAuthorization == AuthorizationSnapshot() ? Visibility.Visible : Visibility.Collapsed;
            createPanel.Visibility = currentDirectory && Json.Bool(directory?["canCreate"], false) ? Visibility.Visible : Visibility.Collapsed;
            // A stale detail stays visible but is disabled rather than collapsed, so text already
            // typed into it is kept while the notice is shown.
            bool readOnly = DetailStale() || !currentDirectory;
            detailPanel.IsEnabled = !readOnly;
            // Creating also needs a fresh directory, not just a current one.
            createPanel.IsEnabled = directoryFresh && currentDirectory;
            changedNotice.Text = readOnly ? Localization.T("讨论串已在其他地方更新，请刷新后继续。未保存的输入会保留。") : "";
        }

        internal void PanelUnloaded(object sender, RoutedEventArgs e)
        {
            // The callback is cleared only if it is still this surface's, so a newer panel's
            // callback is not removed.
            if (ReferenceEquals(window._privateDiscussionStateChanged, refreshState))
                window._privateDiscussionStateChanged = null;
        }

        internal void RefreshCapacity()
        {
            // The +1 counts the user, so 49 others reach the total of 50. Checked boxes stay
            // enabled so they can be unchecked. With 48 selected, others can still be checked. At
            // 49, every unchecked box is disabled.
            capacity.Text = Localization.F("成员 {0}/50（包含你自己）", selected.Count + 1);
            foreach (CheckBox toggle in choices.Children.OfType<CheckBox>())
                toggle.IsEnabled = toggle.IsChecked.GetValueOrDefault() || selected.Count < 49;
        }

        // 过滤器只改变可见性，已授权快照的成员集合不受影响。
        internal void ApplyMemberFilter()
        {
            // Matching uses the trimmed filter text, ignoring case in the current culture. An
            // empty filter shows every box, because Contains("") is true.
            foreach (CheckBox toggle in choices.Children.OfType<CheckBox>())
                toggle.Visibility = (toggle.Content?.ToString() ?? "").Contains(memberFilter.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void MemberFilterChanged(object sender, TextChangedEventArgs e) => ApplyMemberFilter();

        internal void SearchChanged(object sender, TextChangedEventArgs e) => RenderList();

        internal void ArchivedChanged(object sender, RoutedEventArgs e) => RenderList();

        /// <summary>
        /// Reloads the directory, then the detail a committed write named (keeping an unsaved
        /// rename when it says so); the committed refresh is cleared only once both have loaded.
        /// </summary>
        internal async Task ReloadDirectoryAsync()
        {
            await LoadPrivateChannelParticipantsAsync();
            if (!DirectoryCurrent() || !directoryFresh || committedRefresh is not { } committed) return;
            await RefreshDetail(committed.Id, committed.NameChanged);
            if (DirectoryCurrent()) committedRefresh = null;
        }
    }
}
