// Left out of the build (see the README): MainWindow.GroupsAndRecording.cs's group-DM create and members modals of another
// version, over a GroupApi with Create/Detail/Submit/Leave, GroupManagementDraft and FetchDirectRows that no
// file holds. The built ones (ShowCreateGroup in MainWindow.GroupsAndRecording.cs, ShowGroupMembersAsync in
// MainWindow.GroupMembers.cs) run the GroupCreation and GroupEditing handlers of MainWindow.GroupConversations.cs.
// Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop
{
    public partial class MainWindow
    {
        private void ShowCreateGroup(GroupApi api)
        {
            // A caller-supplied api is kept, which lets the flow run against another GroupApi.
            api ??= GroupManagementApi();
            var panel = OpenModal(Cydario.Core.Localization.T("新建群组私信"), 480);
            var context = CaptureSurfaceContext();
            var server = _settings.Server;
            // These snapshots are compared after every await and on every timer tick; any change
            // means this modal no longer belongs to the current account, server or modal.
            var account = _cloudAccountGeneration;
            var modal = _modalOpenVersion;
            // busy blocks a second submit and freezes the timer's enable logic while a create
            // request runs.
            var busy = false;
            // Set once any create attempt starts, successful or not; the close handler then skips
            // the post-close refresh.
            bool invalid = false;
            var name = UiKit.Input(panel, Cydario.Core.Localization.T("群组名称"), "", 100);
            panel.Children.Add(UiKit.Text(Cydario.Core.Localization.T("选择 2 至 9 位好友，包含自己最多 10 人。"), 12, "#F2F3F5"));
            var list = new System.Windows.Controls.ListBox { SelectionMode = System.Windows.Controls.SelectionMode.Multiple, MaxHeight = 260, DisplayMemberPath = "Name" };
            // Offers only accepted relationships, mapped to SocialPerson with just an id and
            // display name and sorted by that name.
            list.ItemsSource = _relationships.Where(IsAccepted)
                .Select(r => new SocialPerson(r.Key, UserName(r.Key), "", "", "", false, false, "", ""))
                .OrderBy(person => person.Name).ToArray();
            panel.Children.Add(list);
            System.Windows.Automation.AutomationProperties.SetName(list, Cydario.Core.Localization.T("选择群组好友"));
            if (list.Items.Count == 0) panel.Children.Add(UiKit.Text(Cydario.Core.Localization.T("还没有可邀请的好友。"), 13, "#F2F3F5"));
            var error = UiKit.Text("", 13, "#F2A6A6");
            panel.Children.Add(error);
            var actions = new System.Windows.Controls.WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(20, 4, 16, 16) };
            System.Windows.Controls.Button create = null;
            // Assigned in two steps because the click lambda reads create to swap its label, so
            // the variable has to exist before the lambda is built.
            create = GroupButton(actions, Cydario.Core.Localization.T("创建群组"), async () =>
            {
                // Ignores clicks while busy or once the account or modal has changed since the
                // dialog opened.
                if (busy || !_cloudAccountGeneration.Equals(account) || _modalOpenVersion != modal) return;
                invalid = true;
                busy = true;
                // Keeps the original label so the finally block can restore it after the
                // in-progress text.
                var oldText = create.Content;
                create.Content = Cydario.Core.Localization.T("正在创建…");
                try
                {
                    var oldName = name.Text;
                    var selected = list.SelectedItems.Cast<SocialPerson>().Select(p => p.Id).ToArray();
                    var created = await api.Create(oldName, selected);
                    // If the snapshot no longer matches, nothing is touched, not even busy or the
                    // label, because those controls belong to a modal that is gone.
                    if (!context.IsCurrent() || _settings.Server != server || _cloudAccountGeneration != account || _modalOpenVersion != modal) return;
                    // The new channel id comes from created.conversation.id; a missing object or
                    // unreadable id gives 0, which becomes a JsonException and is shown in the
                    // error line below.
                    var channelId = Cydario.Core.Json.Obj(created)?["conversation"] is { } conversation
                        ? Cydario.Core.Json.Int(conversation["id"], 0)
                        : 0;
                    if (channelId == 0)
                        throw new System.Text.Json.JsonException("群组响应缺少频道。");
                    Notice(Cydario.Core.Localization.T("群组私信已创建。"), Cydario.Core.NoticeKind.Info);
                    // The create modal is closed before management opens, since that flow opens
                    // its own modal through OpenModal.
                    CloseModal();
                    if (channelId > 0) await OpenGroupManagementEntryAsync(channelId, promptLeave: false);
                }
                catch (Exception exception)
                {
                    // Errors are shown only while this modal is still current; Friendly turns the
                    // exception message into display text.
                    if (context.IsCurrent() && _settings.Server == server && _cloudAccountGeneration == account && _modalOpenVersion == modal)
                        error.Text = Cydario.Core.Localization.Friendly(exception.Message);
                }
                finally {
                    // busy and the label are restored only for a still-current modal, so a stale
                    // reply never edits a replaced dialog.
                    if (context.IsCurrent() && _settings.Server == server && _cloudAccountGeneration == account && _modalOpenVersion == modal) { busy = false; create.Content = oldText; } }
            }, true);
            GroupButton(actions, Cydario.Core.Localization.T("关闭"), async () => CloseModal());
            SetModalFooter(actions);
            // Polls every 150 ms instead of listening to selection and text events. Example: three
            // friends selected and the name "  a " gives true; one friend or a blank name gives
            // false. Nine friends plus the creator is the ten-person cap shown in the hint.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            timer.Tick += (_, _) =>
            {
                // The timer stops itself as soon as the snapshot is stale, so it never touches
                // controls from an old modal.
                if (!context.IsCurrent() || _settings.Server != server || _cloudAccountGeneration != account || _modalOpenVersion != modal)
                {
                    timer.Stop();
                    return;
                }
                if (busy) return;
                create.IsEnabled = list.SelectedItems.Count is >= 2 and <= 9 && name.Text.Trim().Length > 0;
            };
            // Closing stops the timer and, only when no create was attempted and the account and
            // server are unchanged, refreshes data for that server.
            _modalClosed = () =>
            {
                timer.Stop();
                if (!invalid && context.IsCurrent() && _settings.Server == server && _cloudAccountGeneration == account)
                    _ = RefreshSocialAsync();
            };
            timer.Start();
        }

        /// <summary>
        /// Opens the members modal and loads group detail from the API into a GroupManagementDraft.
        /// render rebuilds the body from that draft, the action buttons send draft-built requests
        /// through submit, and every success reloads detail. Per-modal state lives in locals:
        /// invalid marks an invalidated modal, busy blocks overlapping requests, ready becomes true
        /// after the first successful load, load numbers requests so only the newest answer
        /// applies, viewVersion ties editor handlers to the newest render, and alive is cleared
        /// when the modal closes. promptLeave asks to leave right after the first load.
        /// </summary>
        private async Task ShowGroupMembersAsync(
            int channelId,
            GroupApi api = null,
            bool promptLeave = false,
            Func<bool> entryTargetCurrent = null)
        {
            api ??= GroupManagementApi();
            var panel = OpenModal(Cydario.Core.Localization.T("群组成员"), 540);
            var context = CaptureSurfaceContext();
            var server = _settings.Server;
            var account = _cloudAccountGeneration;
            var modal = _modalOpenVersion;
            var alive = true;
            bool invalid = false;
            bool busy = false;
            bool ready = false;
            int load = 0;
            int viewVersion = 0;
            JsonNode state = null;
            GroupManagementDraft draft = null;
            System.Windows.Controls.TextBox nameEditor = null;
            var message = UiKit.Text("", 13, "#F2A6A6");
            panel.Children.Add(message);
            var body = new StackPanel(); panel.Children.Add(body);
            var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(20, 4, 16, 16) };
            Button reload = null, leave = null;
            // Load and Leave are local functions declared further down; C# lets them be passed as
            // delegates before their declarations.
            reload = GroupButton(actions, Cydario.Core.Localization.T("重试"), Load);
            leave = GroupButton(actions, Cydario.Core.Localization.T("离开群组"), Leave);
            GroupButton(actions, Cydario.Core.Localization.T("关闭"), async () => CloseModal());
            SetModalFooter(actions);
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            // Captured once at open: only a group that was known locally at that point can trigger
            // invalidation by later disappearing. A group missing at open never does.
            var knownLocalGroup = GroupConversation(channelId) != null;
            // Runs at most once per modal. It stops the timer and closes the modal only if it is
            // still the open one, so a newer modal is never closed by an old invalidation.
            _invalidateGroupManagement = () =>
            {
                if (invalid) return;
                invalid = true;
                timer.Stop();
                if (_modalOpenVersion == modal) CloseModal();
            };
            timer.Tick += (_, _) =>
            {
                if (invalid || !context.IsCurrent() || _settings.Server != server || _cloudAccountGeneration != account || _modalOpenVersion != modal)
                {
                    timer.Stop();
                    return;
                }
                // Closes management as soon as the group vanishes from the local list, for example
                // after another path removes the revoked conversation.
                if (knownLocalGroup && GroupConversation(channelId) is null) _invalidateGroupManagement?.Invoke();
            };
            // alive gates only the success notice after a submit; the other checks rely on the
            // snapshot and invalid.
            _modalClosed = () =>
            {
                alive = false;
                timer.Stop();
            };
            timer.Start();
            // The leave prompt waits for the first load; Leave returns at once unless ready, so a
            // failed load means no prompt.
            await Load();
            if (promptLeave)
            {
                await Leave();
            }
            // Fetches group detail and applies it only if this call is still the newest one.
            // Example: attempt 1 starts, a retry starts attempt 2, then attempt 1 returns; 1 != 2,
            // so its result and errors are dropped and busy stays set for attempt 2.
            async Task Load()
            {
                if (invalid) return;
                // The generation is read per call rather than reusing the modal's account
                // snapshot, so each load is judged against the generation that was current when it
                // started.
                var generation = _cloudAccountGeneration;
                var attempt = ++load;
                busy = true; UpdateControls();
                try
                {
                    var next = await api.Detail(channelId);
                    if (invalid || !context.IsCurrent() || _settings.Server != server || _cloudAccountGeneration != generation || _modalOpenVersion != modal || attempt != load) return;
                    // A fresh draft replaces any unsaved edits each time detail arrives, including
                    // after every submit.
                    state = next; draft = new GroupManagementDraft(state);
                    message.Text = "";
                    ready = true;
                    render();
                    // If the entry condition stopped holding while the request ran, the modal
                    // closes and the direct rows are fetched again; a null delegate skips this
                    // check.
                    if (entryTargetCurrent?.Invoke() == false)
                    {
                        CloseModal();
                        await FetchDirectRows();
                    }
                }
                catch(System.Text.Json.JsonException)
                {
                    if (invalid || !context.IsCurrent() || _settings.Server != server || _cloudAccountGeneration != generation || _modalOpenVersion != modal || attempt != load) return;
                    message.Text = Cydario.Core.Localization.T("群组详情响应格式无效。");
                    // Before the first good load, the retry button is shown and the body cleared;
                    // after one, the previous view stays with the error above it.
                    if (!ready) { reload.Visibility = System.Windows.Visibility.Visible; body.Children.Clear(); }
                }
                catch(Exception exception) when(exception.HttpStatus()is 401 or 403 or 404)
                {
                    if (invalid || !context.IsCurrent() || _settings.Server != server || _cloudAccountGeneration != generation || _modalOpenVersion != modal || attempt != load) return;
                    message.Text = Cydario.Core.Localization.T("您不再是该群的有效成员。");
                    await FetchDirectRows();
                    if (!CloseModal()) context.Explain(exception);
                }
                catch(Exception exception)
                {
                    if (invalid || !context.IsCurrent() || _settings.Server != server || _cloudAccountGeneration != generation || _modalOpenVersion != modal || attempt != load) return;
                    message.Text = Cydario.Core.Localization.Friendly(exception.Message); if (!ready) reload.Visibility = System.Windows.Visibility.Visible;
                }
                finally { if (!invalid && context.IsCurrent() && _settings.Server == server && _cloudAccountGeneration == generation && _modalOpenVersion == modal && attempt == load) { busy = false; UpdateControls(); } }
            }
            // Rebuilds the whole body from draft and state on each call. viewVersion increments
            // first so TextChanged handlers from earlier renders stop writing into the form.
            void render()
            {
                var v = ++viewVersion;
                body.Children.Clear();
                var form = draft; var model = form.Model; var flags = form.Flags;
                var info = UiKit.Block(body);
                nameEditor = UiKit.Input(info, Cydario.Core.Localization.T("群名称"), form.Name, 100, false);
                // The editor is enabled when renaming is allowed, or when the draft name differs
                // from the stored group name.
                nameEditor.IsEnabled = flags.CanRename || form.Name != Cydario.Core.Json.Str(state["name"]);
                // Edits reach the draft only when no request is running and this render is the
                // newest; UpdateControls runs on every change either way.
                nameEditor.TextChanged += (_,_)=>{if(!invalid&&busy==false&&viewVersion==v) form.Name=nameEditor.Text; UpdateControls();};
                // Warns when the group has no owner and no admins, or is revoked.
                if((model.OwnerId is null&&model.AdminIds.Count==0)||model.Revoked)info.Children.Add(UiKit.Text(Cydario.Core.Localization.T("此频道没有具备管理权限的群成员。"),13,"#F2A6A6",false));
                var members = UiKit.Block(body, "#2B2D31");
                // Sorts owner first, then admins, then members, each group by display name.
                // Example: owner Zoe, admin Amy, member Bob gives Zoe, Amy, Bob.
                var people = model.MemberIds.OrderBy(id=>
                        id==model.OwnerId?0: model.AdminIds.Contains(id)?1: 2)
                    .ThenBy(id => UserName(id)).Select(id=>{
                        var flag = id == model.OwnerId ? "owner" : model.AdminIds.Contains(id) ? "admin" : "member";
                        var text = flag == "owner" ? " (" + Cydario.Core.Localization.T("群主") + ")" : flag == "admin" ? " (" + Cydario.Core.Localization.T("管理员") + ")" : "";
                        // The last two arguments are true only for plain members when moderation
                        // is allowed and only for admins when admin configuration is allowed; the
                        // owner gets neither.
                        return new GroupMemberItem(id, UserName(id) + text, flag, flag=="member"&&flags.CanOperateModeration, flag=="admin"&&flags.CanConfigureAdmins);}).ToArray();
                var list = UiKit.Select(members, Cydario.Core.Localization.T("群成员"), people);
                list.SelectionMode = System.Windows.Controls.SelectionMode.Single;
                UiKit.VirtualizeAccessibleList(list, false);
                list.ItemTemplate=(System.Windows.DataTemplate)FindResource("GroupMemberTemplate");
                // Shared by every action button: ignores the request while busy or stale, sets
                // busy at once, then runs SubmitAsync without awaiting it so the click returns
                // immediately.
                void submit(GroupApi.Request request)
                {
                    if(busy||!context.IsCurrent()||_settings.Server!=server||_cloudAccountGeneration!=account||_modalOpenVersion!=modal)return;
                    busy=true;
                    UpdateControls();
                    _=SubmitAsync();
                    async Task SubmitAsync()
                    {
                        try
                        {
                            await api.Submit(request);
                            if(invalid||!context.IsCurrent()||_settings.Server!=server||_cloudAccountGeneration!=account||_modalOpenVersion!=modal)return;
                            // After a successful submit the detail is reloaded, which rebuilds the
                            // draft and view; the notice is shown only if the modal was not closed
                            // meanwhile.
                            await Load();
                            if(alive&&context.IsCurrent()&&_settings.Server==server&&_cloudAccountGeneration==account&&_modalOpenVersion==modal)
                            Notice(Cydario.Core.Localization.T("已更新群组。"),Cydario.Core.NoticeKind.Info);
                        }
                        catch(GroupManagementConflict exception)
                        {
                            if(invalid||!context.IsCurrent()||_settings.Server!=server||_cloudAccountGeneration!=account||_modalOpenVersion!=modal)return;
                            await FetchDirectRows();
                            message.Text=exception.Message;
                        }
                        catch(GroupManagementApplyException exception)
                        {
                            if(invalid||!context.IsCurrent()||_settings.Server!=server||_cloudAccountGeneration!=account||_modalOpenVersion!=modal)return;
                            await FetchDirectRows();
                            message.Text=exception.Message;
                            context.Explain(exception.Original);
                        }
                        catch(Exception exception)
                        {
                            if(invalid||!context.IsCurrent()||_settings.Server!=server||_cloudAccountGeneration!=account||_modalOpenVersion!=modal)return;
                            message.Text=Cydario.Core.Localization.Friendly(exception.Message);
                        }
                        finally{if(!invalid&&context.IsCurrent()&&_settings.Server==server&&_cloudAccountGeneration==account&&_modalOpenVersion==modal){busy=false;UpdateControls();}}
                    }
                }

                // Friends who can still be invited come from RefreshedGroupSocialCandidates, which
                // receives a predicate that is true only while this modal's snapshot holds and it
                // has not been invalidated.
                var candidate = RefreshedGroupSocialCandidates(state, current: () => invalid == false && context.IsCurrent() && _settings.Server == server && _cloudAccountGeneration == account && _modalOpenVersion == modal).Select(id => new MainWindow.GroupCandidate(id, UserName(id)));
                var candidates = UiKit.Block(body, "#2B2D31");
                var candidatelist = UiKit.Select(candidates, Cydario.Core.Localization.T("可添加好友"), candidate);
                candidatelist.SelectionMode = System.Windows.Controls.SelectionMode.Multiple;

                var controls=UiKit.Block(body);
                controls.IsEnabled = ready;
                // Shown only with owner-assignment rights, an existing owner, and an owner who is
                // not us; it needs exactly one selected member and reports an error notice
                // otherwise.
                if(flags.CanAssignOwner&&model.OwnerId.HasValue&&model.OwnerId!=_ownId)UiKit.Button(controls,Cydario.Core.Localization.T("转交群主给所选成员"),async ()=>{var member=list.SelectedItems.Cast<GroupMemberItem>().ToArray();if(member.Length!=1)Notice(Cydario.Core.Localization.T("请选择一位群成员。"),Cydario.Core.NoticeKind.Error);
                        else submit(form.Action(X=>X.AssignOwner(member[0].Id)));},false);
                // Only selected plain members are promoted; selected admins or the owner are
                // skipped.
                UiKit.Button(controls,Cydario.Core.Localization.T("将所选成员设为管理员"),async ()=>submit(form.Action(x=>list.SelectedItems.Cast<GroupMemberItem>().Where(i=>i.OwnerRole=="member").ToList().ForEach(i=>x.AddAdmin(i.Id)))),false);
                // Only selected admins are demoted; plain members and the owner in the selection
                // are skipped.
                UiKit.Button(controls,Cydario.Core.Localization.T("撤销所选成员的管理员身份"),async ()=>submit(form.Action(x=>list.SelectedItems.Cast<GroupMemberItem>().Where(i=>i.OwnerRole=="admin").ToList().ForEach(i=>x.RemoveAdmin(i.Id)))),false);
                // Only plain members are removed; admins and the owner are filtered out even when
                // selected.
                UiKit.Button(controls, Cydario.Core.Localization.T("移出所选群成员"), async () => submit(form.Action(x =>
                    list.SelectedItems.Cast<GroupMemberItem>().Where(i => i.OwnerRole == "member").ToList().ForEach(i =>
                    {
                        x.Remove(i.Id);
                    }))), false);
                // Every selected candidate is invited in one request built from the draft.
                UiKit.Button(controls, Cydario.Core.Localization.T("邀请所选好友加入"), async () => submit(form.Action(x =>
                    candidatelist.SelectedItems.Cast<GroupCandidate>().ToList().ForEach(i =>
                    {
                        x.Invite(i.Id);
                    }))), false);
            }
            // Leave also needs ready, since leaving before detail has loaded is not offered.
            // Disabling body locks the whole rendered form during a request.
            void UpdateControls()
            {
                reload.IsEnabled = !busy;
                leave.IsEnabled = !busy && ready;
                body.IsEnabled = !busy;
            }
            // Runs the confirm dialog only when not invalid, not busy and ready. On success the
            // local row is removed before the modal closes and the direct rows are fetched again.
            async Task Leave()
            {
                if (invalid || busy || !ready || !ConfirmGroupLeave()) return;
                busy = true; UpdateControls();
                try
                {
                    await api.Leave(channelId);
                    if (invalid || !context.IsCurrent() || _settings.Server != server || _cloudAccountGeneration != account || _modalOpenVersion != modal) return;
                    RemoveRevokedGroupConversation(channelId);
                    CloseModal();
                    await FetchDirectRows();
                }
                catch (Exception exception)
                {
                    if (invalid || !context.IsCurrent() || _settings.Server != server || _cloudAccountGeneration != account || _modalOpenVersion != modal) return;
                    message.Text = Cydario.Core.Localization.Friendly(exception.Message);
                }
                finally { if (!invalid && context.IsCurrent() && _settings.Server == server && _cloudAccountGeneration == account && _modalOpenVersion == modal) { busy = false; UpdateControls(); } }
            }
        }
    }
}
