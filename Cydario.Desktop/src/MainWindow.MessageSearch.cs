/*
 * Runs one message-search drawer: it builds a request from the query box and the chosen scope,
 * sends it through api.Search, and renders message and file rows whose buttons call OpenResultAsync to jump to
 * a message or preview an attachment. Three counters guard against stale work: request invalidates
 * an in-flight search, viewVersion disables the buttons of rendered rows, and queryVersion is
 * captured by each navigation. Every query, kind or scope change goes through the shared reset
 * ResetResults, and Cancel closes the panel for good once IsCurrent fails. While the panel is open, a timer tick
 * (OnTimerTick) and message-change events (OnMessageChanged, OnAttachmentsChanged, InvalidateResults) recheck scope, roles and attachments.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial class MessageSearchScope
    {
        /// <summary>
        /// True when id is a direct-message channel in the channel list or, in the home view, a
        /// conversation row points at it.
        /// </summary>
        internal bool IsDirectMessage(int id)
            => Window._allChannels.Any(n => Json.Int(n["id"], 0) == id && Json.Bool(n["isDm"], false))
               || (Window.IsHome && Window._conversations.Any(row => row is not null && Json.Int(row["channelId"], 0) == id));
        /// <summary>
        /// A scoped search is allowed only on the channel open right now, outside the friends view,
        /// not revoked, with VIEW_CHANNEL, and not a voice channel unless IsDirectMessage counts it as a DM;
        /// for example, id 0 or any id other than _channelId fails at once.
        /// </summary>
        internal bool CanSearchChannel(int id) => id > 0 && id == Window._channelId && !Window.IsFriends
                                    && !Window.MessageChannelRevoked(id) && Window.ChannelAllows(id, "VIEW_CHANNEL")
                                    && (IsDirectMessage(id) || Window._allChannels.Any(n => Json.Int(n["id"], 0) == id && Json.Str(n["type"], "") != "VOICE"));
        internal Task Reopen() { if (context.DrawerCurrent(Window)) Window.ShowSearch(api, false, true); return Task.CompletedTask; }
        /// <summary>
        /// Compares the account generation and server captured for this panel with the window's
        /// present values, so after a re-login or a server switch every later check fails.
        /// </summary>
        internal bool SessionCurrent() => context.SameSession(Window) && accountGeneration == Window._cloudAccountGeneration
            && server == Window._settings.Server;
        /// <summary>
        /// Once Cancel clears alive this stays false, so every guarded entry point returns early from
        /// then on.
        /// </summary>
        internal bool IsCurrent() => alive && SessionCurrent() && context.DrawerCurrent(Window)
                              && Window._drawerMode == "message-search";
        /// <summary>
        /// Gives the scope channel, or null to search all conversations: conversationId applies
        /// when currentChannelOnly is set or the scope box has index 1 selected.
        /// </summary>
        internal int? ScopeChannel() => !currentChannelOnly && scope?.SelectedIndex != 1 ? null : conversationId;
        /// <summary>
        /// An unscoped search is always valid; a scoped one needs CanSearchChannel to pass for that channel.
        /// </summary>
        internal bool ScopeValid() => ScopeChannel() is not int id || CanSearchChannel(id);
        internal bool SearchAllowed() => !scopeChanged && ScopeValid();
        internal void UpdateButtons()
        {
            // All three buttons are disabled while a search is pending, so only one request runs
            // at a time.
            search.IsEnabled = IsCurrent() && SearchAllowed() && pending == 0;
            retry.IsEnabled = search.IsEnabled;
            more.IsEnabled = search.IsEnabled;
            // More is shown while either cursor remains, even when it is disabled.
            more.Visibility = next is not null || nextFile is not null ? Visibility.Visible : Visibility.Collapsed;
        }
        internal void ResetResults()
        {
            // Bumping request makes the in-flight search's RequestCurrent fail, and bumping
            // viewVersion disables every rendered row through ResultCurrent; clearing actionOwner
            // lets a new action start even while an old one is still awaiting.
            request++; viewVersion++; pending = 0; actionOwner = null;
            next = nextFile = null; seen.Clear(); messageIds.Clear(); fileRows.Clear();
            results.Children.Clear(); errors.Visibility = Visibility.Collapsed; status.Text = "";
            UpdateButtons();
        }
        internal void InvalidateResults(int? deleted)
        {
            // A deletion resets the view only when it touches a shown message or a search is
            // pending, since pending results may contain it; null (a role or access change) always
            // resets.
            if (!IsCurrent() || (deleted is int changed && pending == 0 && !messageIds.Contains(changed))) return;
            ResetResults(); status.Text = Localization.T("访问权限或内容已改变，请重新搜索。");
        }
        internal void OnMessageChanged(int channel, int messageId, JsonNode message)
        {
            // A null message passes null files on to OnAttachmentsChanged; a message whose attachment list can't be
            // completed is ignored rather than treated as losing its files.
            JsonArray files = message is null ? null : MessageChangeJournal.CompleteAttachmentFiles(message);
            if (message is not null && files is null) return;
            OnAttachmentsChanged(channel, messageId, files);
        }
        internal void OnAttachmentsChanged(int channel, int messageId, JsonArray files)
        {
            if (!IsCurrent()) return;
            // Each matching row whose file is missing from files is switched to its unavailable
            // notice by its Revalidate closure.
            foreach (var ((rowChannel, rowMessage, rowFile), revalidate) in fileRows)
                if (rowChannel == channel && rowMessage == messageId && !HasAttachment(files, rowFile))
                    revalidate();
        }
        internal void Cancel()
        {
            alive = false; ResetResults(); query.IsEnabled = false;
            status.Text = Localization.T("账号、连接或服务器已改变，请关闭并重新打开搜索。");
            timer.Stop();
            Window._messageChanges.Changed -= OnMessageChanged;
            Window._messageChanges.AttachmentsChanged -= OnAttachmentsChanged;
            // Delegate equality compares target and method, so the window hooks are cleared only
            // while they still belong to this panel and not to a newer one.
            if (Window._invalidateMessageSearch == (Action<int?>)InvalidateResults)
                Window._invalidateMessageSearch = null;
            if (Window._cancelMessageSearch == (Action)Cancel)
                Window._cancelMessageSearch = null;
        }
        internal void OnTimerTick(object sender, System.EventArgs e)
        {
            // Runs on each timer tick; a lost session, a closed drawer or a changed drawer mode
            // closes the panel.
            if (!IsCurrent()) { Cancel(); return; }
            if (!ScopeValid())
            {
                // The reset and the message happen once per scope loss; OnScopeChanged clears scopeChanged
                // when a new scope is picked.
                if (!scopeChanged)
                {
                    scopeChanged = true;
                    ResetResults();
                    status.Text = Localization.T("原会话已切换或不可用，请重新选择搜索范围。");
                }
                return;
            }
            // The user's own role ids are compared as serialized JSON, so any change to them
            // resets results that might no longer be visible.
            string roles = Window._users.GetValueOrDefault(Window._ownId)?["roleIds"]?.ToJsonString();
            if (roles != ownRoles)
            {
                ownRoles = roles;
                InvalidateResults(null);
            }
        }
        internal async Task SearchAsync(bool append = false)
        {
            if (!IsCurrent() || !SearchAllowed() || pending != 0) return;
            string text = query.Text.Trim();
            if (text.Length < 2)
            {
                ResetResults();
                status.Text = Localization.T("请输入至少 2 个字符。");
                return;
            }
            // Paging needs the same trimmed text as the first page and a remaining cursor;
            // otherwise the call does nothing.
            if (append && (text != searched || (next is null && nextFile is null))) return;
            if (!append) { ResetResults(); searched = text; }
            int? channelScope = ScopeChannel();
            // version identifies this request; ResetResults bumps request, so any later reset makes this
            // response stale.
            int version = ++request; pending = version;
            errors.Visibility = Visibility.Collapsed; status.Text = Localization.T("正在查找…"); UpdateButtons();
            var req = new JsonObject
            {
                ["query"] = text,
                ["channelId"] = channelScope,
                ["cursor"] = next?.DeepClone(),
                ["fileCursor"] = nextFile?.DeepClone(),
                ["includeMessages"] = kind.SelectedIndex != 2 && (!append || next is not null),
                ["includeFiles"] = kind.SelectedIndex != 1 && (!append || nextFile is not null),
            };
            // Checked after the await and again on failure: the scope, the query text and the
            // request counter must all be unchanged.
            bool RequestCurrent() => IsCurrent() && SearchAllowed() && ScopeChannel() == channelScope && request == version
                                     && query.Text.Trim() == text;
            try
            {
                JsonNode result = await api.Search(req);
                if (!RequestCurrent()) return;
                if (result is not JsonObject || result["messages"] is not JsonArray || result["files"] is not JsonArray)
                    throw new InvalidOperationException(Localization.T("服务器返回的搜索结果无效，请重试。"));
                // The buttons built below capture this viewVersion, so they stop acting after the
                // next ResetResults.
                int resultVersion = viewVersion;
                bool ResultCurrent() => IsCurrent() && SearchAllowed() && ScopeChannel() == channelScope && viewVersion == resultVersion
                                        && query.Text.Trim() == text;
                foreach (var m in Json.Arr(result["messages"]).Where(n => n is not null))
                {
                    int id = Json.Int(m!["id"], 0), channel = Json.Int(m["channelId"], 0);
                    // Rows outside the scope or in revoked channels are dropped, and the seen set
                    // skips a message repeated on a later page.
                    if (id <= 0 || channel <= 0 || Window.MessageChannelRevoked(channel)
                        || (channelScope is int scopeId && channel != scopeId) || !seen.Add("m:" + id)) continue;
                    messageIds.Add(id);
                    Window.AddMessageResult(results, m, channel, (_, _) => OpenResultAsync(id, channel, null, ResultCurrent), null);
                }
                foreach (var item in Json.Arr(result["files"]).Where(n => n?["file"] is not null))
                {
                    int id = Json.Int(item!["messageId"], 0), channel = Json.Int(item["channelId"], 0);
                    JsonNode f = item["file"]!; int fileId = Json.Int(f["id"], 0);
                    if (id <= 0 || channel <= 0 || fileId <= 0 || Window.MessageChannelRevoked(channel)
                        || (channelScope is int scopeId && channel != scopeId) || !seen.Add(FormattableString.Invariant($"f:{fileId}:{id}"))) continue;
                    messageIds.Add(id);
                    string name = new AttachmentItem(Json.Str(f["originalName"], ""), f.DeepClone()).SummaryName;
                    var row = new StackPanel { Margin = new Thickness(0, 2, 0, 6) };
                    var actions = new WrapPanel();
                    row.Children.Add(actions);
                    results.Children.Add(row);
                    bool available = true;
                    // available turns false once Revalidate runs, so an action already in flight
                    // for this row then treats it as stale.
                    bool FileCurrent() => available && ResultCurrent() && !Window.MessageChannelRevoked(channel);
                    void Revalidate()
                    {
                        if (!available) return;
                        available = false;
                        // If keyboard focus was on a removed button it moves to the query box, so
                        // focus is not lost along with the row; the polite live setting lets
                        // screen readers announce the notice.
                        bool focus = actions.IsKeyboardFocusWithin;
                        row.Children.Clear();
                        var unavailable = UiKit.Text(Localization.T("附件已删除或无权访问。"), 13, "#F2F3F5", false);
                        System.Windows.Automation.AutomationProperties.SetLiveSetting(unavailable, System.Windows.Automation.AutomationLiveSetting.Polite);
                        row.Children.Add(unavailable);
                        if (focus) query.Focus();
                    }
                    // Registered so OnAttachmentsChanged can revalidate this row when the message's attachments
                    // change; a later row with the same key replaces it.
                    fileRows[(channel, id, fileId)] = Revalidate;
                    UiKit.Button(actions, Localization.T("附件 · ") + name, () => OpenResultAsync(id, channel, fileId, FileCurrent, Revalidate), false);
                    UiKit.Button(actions, Localization.T("跳转到消息"), () => OpenResultAsync(id, channel, null, FileCurrent, Revalidate), false);
                }
                next = result["nextCursor"]?.DeepClone();
                nextFile = result["nextFileCursor"]?.DeepClone();
                status.Text = "";
                // seen counts rows across all pages, so the empty notice appears only when nothing
                // was ever found and no cursor remains.
                if (seen.Count == 0 && next is null && nextFile is null)
                    status.Text = Localization.T("没有找到匹配的消息或文件。");
            }
            catch (Exception ex)
            {
                if (!RequestCurrent()) return;
                // retryAppend records whether the failed call was paging, so Retry repeats the
                // same kind of request.
                status.Text = ""; retryAppend = append; error.Text = UserError.Format(ex);
                errors.Visibility = Visibility.Visible; errors.BringIntoView();
                AppLog.Write("message-search", ex.GetType().Name);
            }
            finally { if (RequestCurrent()) { pending = 0; UpdateButtons(); } }
        }

        internal async Task OpenResultAsync(int messageId, int channelId, int? fileId, Func<bool> resultCurrent, Action markUnavailable = null)
        {
            var navigation = new MessageSearchResultScope { search = this, resultCurrent = resultCurrent, channelId = channelId };
            // actionOwner allows only one navigation or preview at a time across all result rows.
            if (!navigation.resultCurrent() || actionOwner is not null) return;
            // A fresh token lets finally clear actionOwner only if this call still owns it, since
            // ResetResults may clear it and a later action may set its own.
            var owner = new object();
            actionOwner = owner;
            navigation.navigationDrawer = Window._messageSearchDrawerOpenVersion;
            navigation.navigationAccess = Window._messageSearchAccessVersion;
            navigation.navigationQuery = queryVersion;
            navigation.ownedClose = false;
            bool mayClose = false;
            try
            {
                JsonNode target = await api.GetOne(messageId);
                if (!navigation.resultCurrent())
                    return;
                // A fetched message that is missing or now sits in another channel counts as gone.
                if (target is null || Json.Int(target["id"], 0) != messageId
                    || Json.Int(target["channelId"], 0) != channelId)
                {
                    if (markUnavailable is not null)
                    {
                        markUnavailable();
                        return;
                    }
                    // For a message row this goes to the catch below, which resets the results and
                    // shows the error.
                    throw new InvalidOperationException(Localization.T("消息已删除或无权访问。"));
                }
                if (fileId is int id)
                {
                    var match = new JsonIdMatch { id = id };
                    // Attachments may come wrapped in a file property or bare; both shapes are
                    // matched through JsonIdMatch with the wanted id.
                    var files = Json.Arr(target["files"]).Select(f => f?["file"] ?? f);
                    var file = files.FirstOrDefault(match.Matches);
                    if (file is null)
                    {
                        markUnavailable?.Invoke();
                        return;
                    }
                    if (!navigation.MayRevealSpoilers())
                        return;
                    await api.Preview(new AttachmentItem(Json.Str(file["originalName"], ""),
                        file.DeepClone()) { SourceMessageId = messageId,
                            SourceChannelId = channelId,
                            RevealCurrent = navigation.MayRevealSpoilers,
                            RevealAutomatic = navigation.ShouldAutoRevealSpoilers });
                }
                else
                {
                    // Only the jump path sets mayClose, so a stale failure is reported as a notice
                    // only after Navigate has started and navigation.IsCurrent returns true.
                    mayClose = true;
                    await api.Navigate(target, navigation.IsCurrent,
                        navigation.CloseOwnedDrawer);
                }
            }
            catch (Exception ex)
            {
                if (!navigation.resultCurrent())
                {
                    if (mayClose && navigation.IsCurrent())
                        Window.Notice(UserError.Format(ex), NoticeKind.Error);
                    return;
                }
                if (markUnavailable is not null)
                {
                    // Access and not-found errors mark a file row unavailable; any other error
                    // leaves the row in place and shows a notice.
                    if (ex is RpcException { Code: "FORBIDDEN" or "UNAUTHORIZED" or "NOT_FOUND" })
                        markUnavailable();
                    else
                        Window.Notice(UserError.Format(ex), NoticeKind.Error);
                    return;
                }
                // InvalidateResults resets the results before the error is shown, and retryAppend is cleared so
                // that Retry runs a fresh search.
                InvalidateResults(null); error.Text = UserError.Format(ex); retryAppend = false;
                errors.Visibility = Visibility.Visible; errors.BringIntoView();
                AppLog.Write("message-search-result", ex.GetType().Name);
            }
            finally
            {
                if (actionOwner == owner)
                    actionOwner = null;
            }
        }

        /// <summary>
        /// These are the Task-returning forms of a new search, the next page and a retry; the async
        /// void handlers below wrap the same calls for WPF events.
        /// </summary>
        internal Task NewSearchAsync() => SearchAsync();
        internal Task NextPageAsync() => SearchAsync(true);
        internal Task RetryAsync() => SearchAsync(retryAppend);
        internal async void OnSearchClick(object sender, RoutedEventArgs e)
        {
            await SearchAsync();
        }
        internal async void OnMoreClick(object sender, RoutedEventArgs e)
        {
            await SearchAsync(true);
        }
        internal async void OnRetryClick(object sender, RoutedEventArgs e)
        {
            await SearchAsync(retryAppend);
        }
        internal async void OnQueryKeyDown(object a, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marked handled so the Enter press is not processed further.
                e.Handled = true;
                await SearchAsync();
            }
        }
        internal void OnQueryChanged(object sender, TextChangedEventArgs e)
        {
            // OpenResultAsync captures queryVersion into navigationQuery; clearing searched stops paging until
            // a new search runs.
            queryVersion++;
            ResetResults(); searched = "";
        }
        internal void OnKindChanged(object sender, SelectionChangedEventArgs e)
        {
            queryVersion++;
            ResetResults(); searched = "";
        }
        internal void OnScopeChanged(object sender, SelectionChangedEventArgs e)
        {
            queryVersion++;
            // Clearing scopeChanged enables search again after OnTimerTick flagged the old scope as lost.
            scopeChanged = false;
            ResetResults(); searched = "";
        }
    }

    private sealed class MessageSearchNavigation
    {
        public JsonNode raw;
        public Func<bool> current;
        public MainWindow.MessageSearchScope search;
        public MessageSearchNavigation() { }

        /// <summary>
        /// Returns a deep copy of raw for any argument, so callers can change the result without
        /// altering raw.
        /// </summary>
        internal Task<JsonNode> CopyRaw(int messageId) => Task.FromResult(this.raw.DeepClone());
        /// <summary>
        /// Forwards to the window's message navigation, passing the stored current predicate.
        /// </summary>
        internal Task NavigateAsync(int channel, int? target) => this.search.Window.NavigateToMessageAsync(channel, target, this.current);
    }
}
