/*
 * Drives the private-discussion modal's list and detail editor against an RPC connection. Every
 * user action runs through Mutate, which lets only one action run at a time using the pending
 * flag, disables the panel while it runs and turns RPC failures into state resets plus a localized
 * error line. Writes send the thread's expectedRevision, and detail loads are discarded if dkd()
 * changed while they were in flight. After a successful write, committedRefresh records the
 * affected id and whether an unsaved rename must survive, and then dlc() runs. CloseDraft and the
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
            // A second action started while one is pending, or while djz() is false, is silently
            // skipped rather than queued.
            if (pending || !djz()) return;
            pending = true;
            djw._modalBusy = true;
            panel.IsEnabled = false;
            error.Text = "";
            try { await action(); }
            catch (Exception ex)
            {
                // If the modal was replaced or the connection swapped during the await, the
                // failure belongs to an old session and leaves the UI untouched; finally still
                // runs.
                if (!context.ModalCurrent(djw) || !ReferenceEquals(connection, djw._server)) return;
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
                if (context.ModalCurrent(djw))
                {
                    djw._modalBusy = false;
                    panel.IsEnabled = true;
                    dkf();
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
            var startedAuthorization = dkd();
            var result = await connection.QueryAsync("threads.getPrivate", new { channelId = id }, CancellationToken.None);
            // The result is dropped if djz() turned false or dkd() changed during the query;
            // detailAuthorization records the value it was loaded under.
            if (!djz() || startedAuthorization != dkd()) return;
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
            if (detail is null || dke()) return;
            int id = Json.Int(detail["thread"]!["channelId"], 0);
            bool leaving = userId == djw._ownId && !joined;
            bool retainsAccess = Json.Bool(detail["retainsAccessAfterLeave"], false);
            var result = await connection.MutateAsync("threads.changePrivateMember",
                new { channelId = id, userId, joined, expectedRevision = Json.Int(detail["thread"]!["revision"], 0) });
            if (leaving)
            {
                // The response's retainsAccess wins when present; otherwise the pre-call detail
                // value is used. Example: a response of false calls dkb(id, true, false).
                bool? retained = result?["retainsAccess"] is JsonNode node ? Json.Bool(node, false) : null;
                await dkb(id, !(retained ?? retainsAccess), false);
                return;
            }
            if (!djz()) return;
            // The third item records whether the textbox still holds an unsaved rename, so the
            // refresh after dlc() can keep it.
            committedRefresh = (id, false, DetailNameChanged());
            await dlc();
        }

        internal async Task ApplyPatch(JsonObject patch)
        {
            if (detail is null || dke()) return;
            var id = Json.Int(detail["thread"]!["channelId"], 0);
            // The caller's patch object is modified in place, and these two keys overwrite any
            // values it already had.
            patch["channelId"] = id;
            patch["expectedRevision"] = Json.Int(detail["thread"]!["revision"], 0);
            await connection.MutateAsync("threads.updatePrivate", patch);
            if (!djz()) return;
            // A rename patch commits the name, so only other patches carry an unsaved-rename flag
            // forward.
            committedRefresh = (id, false, !patch.ContainsKey("name") && DetailNameChanged());
            await dlc();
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
                ?? NameFrom(djw._allChannels.FirstOrDefault(item => item is not null && Json.Int(item["id"], 0) == id))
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
                            if (!djz()) return;
                            // The discussion is removed from local state instead of reloading the
                            // directory.
                            RemoveDiscussion(deletedId);
                        }));
                    detailPanel.Children.Add(deleteConfirmation);
                }
            }

            // The hash set collapses duplicate ids, so the count shows distinct members.
            var members = Json.Arr(detail["memberIds"]).Select(item => Json.Int(item, 0)).ToHashSet();
            if (members.Contains(djw._ownId))
                UiKit.Label(detailPanel, Localization.T(Json.Bool(detail["retainsAccessAfterLeave"], false)
                    ? "退出仅移除你的讨论成员身份；管理权限仍允许你查看此讨论。"
                    : "退出后，你需要重新受邀才能查看此讨论。"));
            foreach (var user in members)
            {
                UiKit.Label(detailPanel, djw.UserName(user));
                // Users without manage rights get a button only on their own row, which leaves the
                // discussion.
                if (canManage || user == djw._ownId)
                    UiKit.Button(detailPanel, user == djw._ownId ? Localization.T("退出讨论串") : Localization.T("移除成员"),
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
                        var filtered = candidates.Where(candidate => candidate.Label.Contains(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase)).OrderBy(item => item.Label, StringComparer.CurrentCultureIgnoreCase)
                            .ThenBy(item => item.Value).ToArray();
                        picker.ItemsSource = filtered; picker.DisplayMemberPath = nameof(Choice.Label); picker.SelectedValuePath = nameof(Choice.Value); picker.SelectedIndex = 0;
                    };
                    UiKit.Button(detailPanel, Localization.T("添加成员"), () => picker.SelectedItem is Choice choice
                        ? Mutate(() => ChangeMember(choice.Value, true))
                        : Task.CompletedTask);
                }
            }
        }

        internal Choice ToChoice(int id) => new Choice(id, djw.UserName(id));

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
            // if djz() still holds and dkd() is unchanged; other errors propagate to Mutate.
            var authorization = dkd();
            try { await RefreshDetail(id); }
            catch (RpcException ex) when (ex.Code is "FORBIDDEN" or "NOT_FOUND")
            {
                if (djz() && authorization == dkd()) RemoveDiscussion(id);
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
                UiKit.Button(list, Localization.T("打开讨论串"), () => _ = djw.OpenChannel(id, name, "discussion"), true);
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
            if (!djz()) return;
            // The new channel id is recorded with true, and no unsaved rename is carried forward.
            committedRefresh = (Json.Int(result["channel"]!["id"], 0), true, false);
            name.Clear();
            selected.Clear();
            selectionNotice.Text = "";
            await dlc();
        }

        internal void KeepEditing()
        {
            if (!context.ModalCurrent(djw)) return;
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
            if (context.ModalCurrent(djw) && !pending) djw.CloseModal();
            return Task.CompletedTask;
        }

        internal void CloseDraft()
        {
            // The request is ignored unless the window's modal host is this session's modal. If
            // djz() is false the modal closes at once, and a pending action blocks closing.
            if (!ReferenceEquals(djw._modalHost, context.Modal)) return;
            if (!djz()) { djw.CloseModal(); return; }
            if (pending) return;
            // A second close request while the footer is shown acts like Keep Editing.
            if (discardFooter.Visibility == Visibility.Visible)
            {
                KeepEditing();
                return;
            }

            // While a committed refresh is outstanding, its saved flag is used, because the detail
            // is about to be replaced.
            bool privateNameChanged = committedRefresh?.Item3 ?? DetailNameChanged();
            if (name.Text.Length == 0 && selected.Count == 0 && !privateNameChanged)
            {
                djw.CloseModal();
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
        /// A retry reruns dlc through Mutate, so it gets the same busy state and error handling.
        /// </summary>
        internal Task RetryRefresh() => Mutate(dlc);
    }
}
