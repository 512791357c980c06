/*
 * Holds the state objects behind the group-chat dialogs and the language settings of the main
 * window: creating a group, managing an existing one, and choosing a language. Each object keeps
 * counters it captured from the window (modal, session, server, account, drawer or settings-form
 * generation) and checks IsCurrent() before touching controls and again after every await, so a
 * stale dialog never writes into a newer one. Server work goes through api (Mutate, State, Open),
 * and results are validated before anything is rendered. A timer tick on each dialog polls
 * IsCurrent and, once it fails, clears and disables the form with a message. Detach retires an
 * object for good by setting its flags and stopping its timer.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.Diagnostics;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class GroupCreateForm
    {

        /// <summary>
        /// Keeps only relationship entries whose value is "friend" and drops the user's own id.
        /// </summary>
        internal bool IsOtherFriend(KeyValuePair<int, string> pair)
        {
            return pair.Value == "friend" && !(pair.Key == owner._ownId);
        }

        /// <summary>
        /// Wraps a friend id as a SocialPerson, with zeros for the two numeric arguments.
        /// </summary>
        internal SocialPerson ToPerson(KeyValuePair<int, string> pair)
        {
            return this.owner.SocialUser(pair.Key, "friend", 0, 0);
        }

        internal async Task CreateAsync()
        {
            // The non-short-circuit | makes IsCurrent run, and possibly set invalid, even when the
            // form is already busy.
            if (!this.IsCurrent() | this.busy)
            {
                return;
            }

            string groupName = this.name.Text.Trim();
            // Duplicate selections collapse before the count is checked, so the same friend picked
            // twice counts once.
            int[] userIds = this.list.SelectedItems.Cast<SocialPerson>().Select(person => person.UserId).Distinct().ToArray();
            // Rules: a trimmed name of 1 to 100 characters and 2 to 9 distinct ids, each still a
            // friend and not the user. For example, ten selected friends or a friend removed since
            // the list was built both fail here. Nine is one below the ten-member ceiling that
            // Validate accepts.
            if (groupName.Length < 1 || groupName.Length > 100 || userIds.Length < 2 || userIds.Length > 9 || userIds.Any(this.IsInvalidMember))
            {
                this.error.Text = Localization.T("请填写群组名称并选择 2 至 9 位好友。");
                this.error.BringIntoView();
                return;
            }

            this.busy = true;
            // Disabling the inputs while busy blocks a second submission during the await.
            this.name.IsEnabled = this.list.IsEnabled = this.create.IsEnabled = false;
            this.error.Text = "";
            bool created = false;
            try
            {
                // The open state refers back to this form; its drawer generation is filled in only
                // after the modal has closed.
                GroupOpenState open = new GroupOpenState();
                open.creation = this;
                JsonNode result = await this.api.Mutate("dms.createGroup", new { userIds, name = groupName });
                // The account or modal may have changed during the request. Returning here skips
                // the re-enable in finally, because that also rechecks IsCurrent.
                if (!this.IsCurrent())
                {
                    return;
                }

                // A null result or a missing or non-positive channelId counts as failure and is
                // thrown, so the catch below shows it like any other error.
                int channelId = result != null ? Json.Int(result["channelId"], 0) : 0;
                if (channelId <= 0)
                {
                    throw new InvalidOperationException(Localization.T("服务器未确认新群组，请重试。"));
                }

                // created is set before anything else can throw, so the catch can tell a failure
                // after the group exists from one before.
                created = true;
                this.owner.CloseModal();
                // The drawer generation is taken after CloseModal, so only a change made later
                // cancels the open.
                open.drawer = this.owner._drawerGeneration;
                if (open.IsCurrent())
                {
                    // Passing IsCurrent as a delegate lets Open recheck the open state after its
                    // own awaits.
                    await this.api.Open(channelId, open.IsCurrent);
                }
            }
            catch (Exception e)
            {
                // If the form is still current, the error is shown inline. Otherwise it becomes a
                // window notice, but only when the group was created, the modal version is
                // unchanged and no other modal is open, so an error from opening the new chat is
                // not lost.
                if (this.IsCurrent())
                {
                    this.error.Text = UserError.Format(e);
                    this.error.BringIntoView();
                }
                else if (created && this.SessionCurrent() && this.modal == this.owner._modalOpenVersion && this.owner._modalHost == null)
                {
                    this.owner.Notice(UserError.Format(e), NoticeKind.Error);
                }
                // Only the exception type name is logged, never its message.
                AppLog.Write("group-create", e.GetType().Name);
            }
            finally
            {
                // A stale form stays disabled, and the timer message explains why.
                if (this.IsCurrent())
                {
                    this.busy = false;
                    this.name.IsEnabled = this.list.IsEnabled = this.create.IsEnabled = true;
                }
            }
        }

        internal bool IsInvalidMember(int id)
        {
            // An id missing from _relationships yields null and so also counts as invalid.
            return id == owner._ownId || owner._relationships.GetValueOrDefault(id) != "friend";
        }

        internal Task CancelAsync()
        {
            // Closing only when current stops a stale handler from closing a newer modal.
            if (IsCurrent())
            {
                owner.CloseModal();
            }

            return Task.CompletedTask;
        }

        internal void OnTimerTick(object sender, EventArgs e)
        {
            // Once the form is stale, it empties the list and name, disables input and stops the
            // timer, so this runs only once.
            if (!IsCurrent())
            {
                this.list.ItemsSource = null;
                this.name.Clear();
                this.name.IsEnabled = this.list.IsEnabled = this.create.IsEnabled = false;
                this.error.Text = Localization.T("账号或连接已改变，请关闭后重新打开群组。");
                this.timer.Stop();
            }
        }

        internal void Detach()
        {
            // After this, every later IsCurrent returns false, so a pending CreateAsync
            // continuation bails out.
            this.invalid = true;
            this.timer.Stop();
        }
    }

    /// <summary>
    /// Decides whether the new channel should still be opened after creation.
    /// </summary>
    private sealed class GroupOpenState
    {
        public int drawer;
        public MainWindow.GroupCreateForm creation;
        internal bool IsCurrent()
        {
            // All four must hold: the same modal version, no modal host showing, and a drawer
            // generation unchanged since the group was created.
            return this.creation.SessionCurrent() && this.creation.modal == this.creation.owner._modalOpenVersion && this.creation.owner._modalHost == null && this.drawer == this.creation.owner._drawerGeneration;
        }
    }

    private sealed partial class GroupManagementState
    {
        public SurfaceContext context;
        public MainWindow owner;
        public string server;
        public long account;
        public bool alive;
        /// <summary>
        /// The modal version captured at open; IsCurrent compares it with _modalOpenVersion.
        /// </summary>
        public long modal;
        public bool invalid;
        public StackPanel body;
        public bool ready;
        public bool busy;
        public Button reload;
        public Button leave;
        public int channelId;
        public TextBox name;
        /// <summary>
        /// The last typed group name, carried across re-renders and reloads.
        /// </summary>
        public string draft;
        /// <summary>
        /// Incremented by each Render and by OnLocalGroupChanged; buttons from an older render
        /// compare against it and become inert.
        /// </summary>
        public int viewVersion;
        public JsonNode state;
        public TextBlock status;
        /// <summary>
        /// A token for the newest load; each LoadAsync, local change and Detach bumps it, so older
        /// responses are dropped.
        /// </summary>
        public int load;
        public GroupApi api;
        /// <summary>
        /// Optional extra check on the target; null skips it.
        /// </summary>
        public Func<bool> entryTargetCurrent;
        /// <summary>
        /// Whether the local conversation list has held this group; it lets a disappearance be
        /// detected.
        /// </summary>
        public bool knownLocalGroup;
        public DispatcherTimer timer;
        internal bool SessionCurrent()
        {
            // Switching server or account, or changing session, retires the dialog even when the
            // modal is unchanged.
            return this.context.SameSession(this.owner) && this.server == this.owner._settings.Server && this.account == this.owner._cloudAccountGeneration;
        }

        internal bool IsCurrent()
        {
            if (!this.alive || !this.SessionCurrent() || !this.context.ModalCurrent(this.owner) || this.modal != this.owner._modalOpenVersion)
            {
                this.invalid = true;
            }

            return !this.invalid;
        }

        internal void UpdateControls()
        {
            // The body is enabled only when the dialog is current, loaded and not busy.
            this.body.IsEnabled = this.IsCurrent() & this.ready && !this.busy;
            if (this.reload != null)
            {
                // The reload button reads Retry after a failed load and Refresh once a group is
                // shown.
                this.reload.Content = this.ready ? Localization.T("刷新") : Localization.T("重试");
                this.reload.IsEnabled = this.IsCurrent() && !this.busy;
            }

            if (this.leave != null)
            {
                this.leave.IsEnabled = this.IsCurrent() & this.ready && !this.busy;
            }
        }

        internal void Validate(JsonNode value)
        {
            // A null value gives no ids, which counts as malformed below.
            int[] ids = value == null ? Array.Empty<int>() : value["memberIds"].Arr().Select(n => n.Int(0)).ToArray();
            bool malformed = value is not JsonObject
                || value["channelId"].Int(0) != this.channelId
                || value["revision"].Int(0) <= 0
                || ids.Length < 1
                || ids.Length > 10;
            // The check requires distinct positive ids that include both the user and ownerId. For
            // example, memberIds [5,5,7] fails the distinct check, and an ownerId of 9 with
            // members [5,7] fails the owner check. All failures share one message.
            if (malformed || ids.Distinct().Count() != ids.Length || ids.Any(id => id <= 0) || !MemoryExtensions.Contains<int>(ids, this.owner._ownId) || !MemoryExtensions.Contains<int>(ids, value["ownerId"].Int(0)))
            {
                throw new InvalidOperationException(Localization.T("群组已不存在或你已无权访问，请重新加载。"));
            }
        }

        internal void Render(JsonNode value, bool preserveDraft)
        {
            GroupViewState view = new GroupViewState();
            view.group = this;
            if (preserveDraft && this.name != null)
            {
                this.draft = this.name.Text;
            }

            // Bumping viewVersion makes every button from the previous render inert.
            view.view = ++this.viewVersion;
            // A deep copy, so later changes to the response node do not alter the stored state.
            this.state = value.DeepClone();
            this.ready = true;
            this.body.Children.Clear();
            view.ids = this.state["memberIds"].Arr().Select(n => n.Int(0)).ToArray();
            bool isOwner = this.state["ownerId"].Int(0) == this.owner._ownId;
            // When preserving, the user's draft wins over the server name. The 100-character limit
            // matches creation.
            this.name = UiKit.Input(this.body, Localization.T("群组名称"), preserveDraft && this.draft != null ? this.draft : this.state["name"].Str(""), 100, false);
            // Non-owners get a read-only name and no save button.
            this.name.IsReadOnly = !isOwner;
            if (isOwner)
            {
                this.owner.GroupButton(this.body, Localization.T("保存群组名称"), view.RenameAsync, true);
            }

            foreach (int memberId in view.ids)
            {
                GroupMemberState member = new GroupMemberState();
                member.view = view;
                member.id = memberId;
                StackPanel card = new StackPanel();
                this.body.Children.Add(UiKit.Card(card));
                card.Children.Add(UiKit.Text(this.owner.UserName(member.id) + (member.id == this.state["ownerId"].Int(0) ? " · " + Localization.T("群主") : ""), 14d, "#F2F3F5"));
                WrapPanel actions = new WrapPanel();
                card.Children.Add(actions);
                this.owner.GroupButton(actions, Localization.T("查看资料"), member.ShowProfileAsync, false);
                // Only the owner gets transfer and remove buttons, and never on their own card.
                if (isOwner && member.id != this.owner._ownId)
                {
                    this.owner.GroupButton(actions, Localization.T("转交群主"), member.TransferAsync, false);
                    this.owner.GroupButton(actions, Localization.T("移除成员"), member.RemoveAsync, false);
                }
            }

            // The invite area appears only below ten members. Its list holds friends who are not
            // already members, and the invite button is disabled when that list is empty.
            if (view.ids.Length < 10)
            {
                GroupInviteState invite = new GroupInviteState();
                invite.view = view;
                ListBox friends = new ListBox();
                friends.MaxHeight = 150d;
                friends.DisplayMemberPath = "Name";
                friends.ItemsSource = this.owner._relationships.Where(view.CanInvite).Select(this.ToPerson).ToArray();
                invite.list = friends;
                this.body.Children.Add(invite.list);
                AutomationProperties.SetName(invite.list, Localization.T("选择群组好友"));
                if (invite.list.Items.Count == 0)
                {
                    this.body.Children.Add(UiKit.Text(Localization.T("还没有可邀请的好友。"), 13d, "#F2F3F5"));
                }
                this.owner.GroupButton(this.body, Localization.T("邀请好友"), invite.InviteAsync, false).IsEnabled = invite.list.Items.Count > 0;
            }
            this.UpdateControls();
        }

        internal SocialPerson ToPerson(KeyValuePair<int, string> pair)
        {
            return this.owner.SocialUser(pair.Key, "friend", 0, 0);
        }

        internal async Task<bool> LoadAsync(bool preserveDraft)
        {
            // The captured version identifies this call. For example, if this load gets 3 and a
            // local change bumps load to 4 before the response, the response is dropped and false
            // is returned.
            int b = this.load + 1;
            this.load = b;
            int version = b;
            if (preserveDraft && this.name != null)
            {
                this.draft = this.name.Text;
            }
            this.status.Text = Localization.T("正在加载群组…");
            try
            {
                JsonNode c = await this.api.State(this.channelId);
                if (!this.IsCurrent() || version != this.load)
                {
                    return false;
                }

                // A false result from the optional target check is treated like an inaccessible
                // group.
                if (this.entryTargetCurrent?.Invoke() == false)
                {
                    throw new InvalidOperationException(Localization.T("群组已不存在或你已无权访问，请重新加载。"));
                }

                // Validate throws on bad data, so Render only ever sees a checked state.
                this.Validate(c);
                this.Render(c, preserveDraft);
                this.status.Text = "";
                return true;
            }
            catch (Exception e)
            {
                // A failure from a stale dialog or a superseded load is ignored silently.
                if (!this.IsCurrent() || version != this.load)
                {
                    return false;
                }

                this.ready = false;
                this.body.Children.Clear();
                // Clearing name stops a later preserveDraft load from reading a text box that is
                // no longer shown.
                this.name = null;
                this.status.Text = UserError.Format(e);
                AppLog.Write("group-state", e.GetType().Name);
                return false;
            }
        }

        internal async Task ReloadAsync()
        {
            // The busy guard keeps a reload from overlapping another operation.
            if (!this.IsCurrent() | this.busy)
            {
                return;
            }
            this.busy = true;
            this.UpdateControls();
            try
            {
                // Passing true keeps an unsaved name across the reload.
                await this.LoadAsync(true);
            }
            finally
            {
                if (this.IsCurrent())
                {
                    this.busy = false;
                    this.UpdateControls();
                }
            }
        }

        internal async Task LeaveAsync()
        {
            // IsCurrent is checked again after confirmation, so a change that happens while the
            // user answers stops the leave.
            if (!(this.IsCurrent() & this.ready) || this.busy || !this.owner.ConfirmGroupLeave() || !this.IsCurrent())
            {
                return;
            }

            await this.RunAsync("leaveGroup", 0);
        }

        internal Task CloseAsync()
        {
            if (this.IsCurrent())
            {
                this.owner.CloseModal();
            }

            return Task.CompletedTask;
        }

        internal void OnLocalGroupChanged()
        {
            // Ignored until a valid state has been rendered.
            if (!this.IsCurrent() || !this.ready || this.state == null)
            {
                return;
            }
            JsonNode local = this.owner.GroupConversation(this.channelId);
            // A group that was never in the local list is not treated as changed when it is
            // missing.
            if (local == null && !this.knownLocalGroup)
            {
                return;
            }

            this.knownLocalGroup = local != null;
            // Member ids are compared sorted and joined, so order alone is not a change. For
            // example, [3,1] against [1,3] gives "1,3" both times and nothing happens.
            if (local != null
                && local["revision"].Int(0) == this.state["revision"].Int(0)
                && local["ownerId"].Int(0) == this.state["ownerId"].Int(0)
                && string.Join(",", local["memberIds"].Arr().Select(n => n.Int(0)).Order()) == string.Join(",", this.state["memberIds"].Arr().Select(n => n.Int(0)).Order()))
            {
                return;
            }
            // Bumping load cancels any load in flight; bumping viewVersion makes the current
            // buttons inert until the user reloads.
            this.draft = this.name?.Text ?? this.draft;
            this.load++;
            this.viewVersion++;
            this.ready = false;
            this.body.Children.Clear();
            this.name = null;
            this.status.Text = Localization.T("群组成员或权限已改变，请重新加载。");
            this.UpdateControls();
        }

        internal void OnTimerTick(object sender, EventArgs e)
        {
            if (!this.IsCurrent())
            {
                this.ready = false;
                this.body.Children.Clear();
                this.name = null;
                this.status.Text = Localization.T("账号或连接已改变，请关闭后重新打开群组。");
                this.UpdateControls();
                this.timer.Stop();
            }
        }

        internal void Detach()
        {
            this.alive = false;
            // Bumping load makes any pending LoadAsync discard its result.
            this.load++;
            this.timer.Stop();
            // Delegate equality compares target and method, so the hook is cleared only when it
            // still points at this instance's handler.
            if (this.owner._invalidateGroupManagement == new Action(this.OnLocalGroupChanged))
            {
                this.owner._invalidateGroupManagement = null;
            }
        }
    }

    /// <summary>
    /// Ties the buttons of one render to that render through its view number and member ids.
    /// </summary>
    private sealed class GroupViewState
    {
        public int view;
        public int[] ids;
        public MainWindow.GroupManagementState group;
        internal bool IsCurrent()
        {
            return this.group.IsCurrent() && this.view == this.group.viewVersion;
        }

        internal Task RunAsync(string route, int target = 0)
        {
            // A stale render makes the button do nothing.
            if (!this.IsCurrent())
            {
                return Task.CompletedTask;
            }
            return this.group.RunAsync(route, target);
        }

        internal Task RenameAsync()
        {
            return this.RunAsync("renameGroup", 0);
        }

        internal bool CanInvite(KeyValuePair<int, string> pair)
        {
            // Friends who are already members are excluded from the invite list.
            return pair.Value == "friend" && !MemoryExtensions.Contains<int>(this.ids, pair.Key);
        }
    }

    private sealed class GroupMemberState
    {
        public int id;
        public MainWindow.GroupViewState view;
        internal Task ShowProfileAsync()
        {
            // Opens the profile only when the render is current and the dialog is loaded and idle.
            if (this.view.IsCurrent() & this.view.group.ready && !this.view.group.busy)
            {
                this.view.group.owner.ShowProfile(this.id);
            }

            return Task.CompletedTask;
        }

        internal Task TransferAsync()
        {
            return this.view.RunAsync("transferGroup", this.id);
        }

        internal Task RemoveAsync()
        {
            return this.view.RunAsync("removeGroupMember", this.id);
        }
    }

    private sealed class GroupInviteState
    {
        public ListBox list;
        public MainWindow.GroupViewState view;
        internal Task InviteAsync()
        {
            // Invites one selected friend per call; with no selection, a status message asks for
            // one.
            if (!this.view.IsCurrent() | this.view.group.busy || !this.view.group.ready)
            {
                return Task.CompletedTask;
            }

            SocialPerson a = this.list.SelectedItem as SocialPerson;
            if (a != null)
            {
                return this.view.RunAsync("addGroupMembers", a.UserId);
            }

            this.view.group.status.Text = Localization.T("请选择要邀请的好友。");
            this.view.group.status.BringIntoView();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The language panel can live either in a modal or in the settings overlay; inSettings chooses
    /// which checks apply.
    /// </summary>
    private sealed class LanguageSettingsState
    {
        public SurfaceContext scope;
        public MainWindow owner;
        public long account;
        public string server;
        public bool inSettings;
        public int settingsForm;
        public Panel panel;
        public long modal;
        public ComboBox translation;
        public ComboBox language;
        internal bool IsCurrent()
        {
            if (this.scope.SameSession(this.owner) && this.account == this.owner._cloudAccountGeneration && this.server == this.owner._settings.Server)
            {
                if (!this.inSettings)
                {
                    // The modal case needs the same modal version and host, and the panel must
                    // still sit inside that host.
                    return this.modal == this.owner._modalOpenVersion && (object)this.scope.Modal == (object)this.owner._modalHost && (object)this.owner._modalHost != null && this.owner._modalHost.IsAncestorOf(this.panel);
                }
                // The settings case needs the same form generation, a visible overlay and the
                // panel still inside SettingsBody.
                return this.settingsForm == this.owner._settingsFormGeneration && this.owner.SettingsOverlay.IsVisible && this.owner.SettingsBody.IsAncestorOf(this.panel);
            }
            return false;
        }

        internal bool IsCurrentLanguage(LanguageOption o)
        {
            return o.Id == this.owner._settings.Language;
        }

        internal bool IsTranslationTarget(LanguageOption o)
        {
            return o.Id == this.owner._settings.GetTranslationTarget();
        }

        internal void OnTranslationChanged(object sender, SelectionChangedEventArgs e)
        {
            // The translation target is applied as soon as a selection is made, with no save step.
            if (this.IsCurrent())
            {
                LanguageOption c = this.translation.SelectedItem as LanguageOption;
                if (c != null)
                {
                    this.owner.SetTranslationTarget(c.Id);
                }
            }
        }

        internal Task SaveLanguageAsync()
        {
            if (!this.IsCurrent())
            {
                return Task.CompletedTask;
            }
            // The direct cast assumes the combo box holds LanguageOption items; the choice takes
            // effect only at the next launch.
            this.owner._settings.Language = ((LanguageOption)this.language.SelectedItem).Id;
            this.owner._settings.Save();
            this.owner.Notice(Localization.T("语言已保存，下次启动时生效。"), NoticeKind.Success);
            return Task.CompletedTask;
        }

        internal Task RestartAsync()
        {
            if (!this.IsCurrent())
            {
                return Task.CompletedTask;
            }
            this.owner._settings.Language = ((LanguageOption)this.language.SelectedItem).Id;
            // The draft and settings are written before the new process starts, so the new
            // instance can read them.
            this.owner.RememberComposerDraft();
            this.owner._settings.Save();
            // Starts the same executable without the shell and passes the current process id after
            // --wait-pid.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, ArgumentList = { "--wait-pid", Environment.ProcessId.ToString() } });
            this.owner._exit = true;
            this.owner.Close();
            return Task.CompletedTask;
        }
    }

    private sealed partial class RecordingDirectoryState
    {
        public MainWindow owner;
        public SurfaceContext scope;
        public int generation;
        public StackPanel panel;
        public TextBox path;
    }
}
