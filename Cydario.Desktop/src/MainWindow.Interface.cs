/*
 * Manages channels and categories from the main window through modal forms, a drawer and
 * confirmation dialogs. Every change goes to the server as a MutateAsync call
 * (channels.add/update/reorder/delete, categories.add/update/reorder/delete), followed by
 * RefreshStructureAsync so that _vm.Channels and _allChannels show the new state before anything
 * is selected or redrawn. EditChannel keeps its own copy of a forum channel's tags. The tag
 * editors change only that copy, and it reaches the server only when the channel is saved. Confirm
 * and FormDialog are the shared modal helpers that the destructive and form actions rely on.
 */
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Cydario.Core;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using MatrixTransform = System.Windows.Media.MatrixTransform;
using RadioButton = System.Windows.Controls.RadioButton;
using WinPoint = System.Drawing.Point;

namespace Cydario.Desktop;

public partial class MainWindow
{

    /// <summary>
    /// Opens the create-channel modal with categoryId preselected when it matches a category,
    /// otherwise the first category.
    /// </summary>
    private void ShowNewChannel(int? categoryId = null)
    {
        // Creation needs either community management or MANAGE_CHANNELS; without either, only a
        // notice is shown and no modal opens.
        if (!ManageCommunity && !Can("MANAGE_CHANNELS")) { Notice(Localization.T("你没有创建频道的权限。")); return; }
        SettingsOverlay.Visibility = Visibility.Collapsed;
        var panel = OpenModal(Localization.T("创建频道"), 460);
        var name = UiKit.Input(panel, Localization.T("频道名称"), "", 40, false);
        // The default type is voice only when the first channel already in that category is voice.
        // The order of these items must match the TEXT/VOICE/FORUM array used when creating,
        // because SelectedIndex indexes that array.
        var type = UiKit.Select<string>(panel, Localization.T("频道类型"), new[] { Localization.T("文字频道"), Localization.T("语音频道"), Localization.T("论坛频道") }, _vm.Channels.FirstOrDefault(c => c.CategoryId == categoryId)?.IsVoice == true ? Localization.T("语音频道") : Localization.T("文字频道"));
        var categories = Categories();
        // With no categories, the list is empty and the selection is null, which the create action
        // rejects.
        var category = UiKit.Select(panel, Localization.T("所属分类"), categories, categories.FirstOrDefault(c => c.Id == categoryId) ?? categories.FirstOrDefault());
        UiKit.Button(panel, Localization.T("创建频道"), async () =>
        {
            // Throwing here stops the create before any server call is made.
            if (category.SelectedItem is not Choice selected) throw new ArgumentException(Localization.T("请先在服务器设置中创建一个分类。"));
            // SelectedIndex picks the server type code; for example, index 2 ("论坛频道") sends
            // "FORUM". The name is trimmed but not checked for emptiness here.
            var created = await _server!.MutateAsync("channels.add", new { name = name.Text.Trim(), type = new[] { "TEXT", "VOICE", "FORUM" }[type.SelectedIndex], categoryId = selected.Id });
            // The refresh has to finish first, because the new channel appears in _vm.Channels
            // only afterwards. The id is read from the mutation result with 0 as fallback; then no
            // channel matches and the selection becomes null.
            await RefreshStructureAsync();
            CloseModal();
            ChannelList.SelectedItem = _vm.Channels.FirstOrDefault(c => c.Id == Cydario.Core.Json.Int(created, 0));
        }, true);
    }

    /// <summary>
    /// Builds the settings drawer from the ChannelItem plus its raw JSON entry in _allChannels,
    /// which supplies slow mode and forum tag data.
    /// </summary>
    private void EditChannel(ChannelItem channel)
    {
        SettingsOverlay.Visibility = Visibility.Collapsed;
        var panel = OpenDrawer(Localization.T("频道设置"), "details");
        UiKit.Heading(panel, channel.Name, channel.IsVoice ? Localization.T("语音频道") : Localization.T("文字频道"));
        var name = UiKit.Input(panel, Localization.T("频道名称"), channel.Name, 40, false);
        var topic = UiKit.Input(panel, Localization.T("频道主题"), channel.Topic, 1024, true);
        var privacy = UiKit.Toggle(panel, Localization.T("私密频道（需要指定访问权限）"), channel.Private);
        var categories = Categories();
        var category = UiKit.Select(panel, Localization.T("所属分类"), categories, categories.FirstOrDefault(c => c.Id == channel.CategoryId));
        // raw is null when no JSON entry has this id; slow mode then shows 0 and the tag list
        // starts empty.
        var raw = _allChannels.FirstOrDefault(c => Cydario.Core.Json.Int(c["id"], 0) == channel.Id);
        var slow = UiKit.Input(panel, Localization.T("慢速模式（秒，0 关闭）"), (raw == null ? 0L : Cydario.Core.Json.Int(raw["slowModeSeconds"], 0)).ToString(), 5, false);
        UiKit.Label(panel, Localization.T("最多 21600 秒，管理者不受限制，讨论串独立计时。"));
        // DeepClone detaches the tags from _allChannels, so edits, moves and deletes stay local
        // until the channel is saved; closing the drawer discards them.
        var forumTags = raw == null ? new JsonArray() : Cydario.Core.Json.Arr(raw["forumTags"]).DeepClone().AsArray();
        // Stays null for channels that are not forums; saving then sends forumRequireTag as false.
        CheckBox? requireTag = null;
        if (channel.IsForum)
        {
            requireTag = UiKit.Toggle(panel, Localization.T("发帖必须选择标签"), raw != null && Cydario.Core.Json.Bool(raw["forumRequireTag"], false));
            var tagsPanel = new StackPanel();
            panel.Children.Add(tagsPanel);
            // Rebuilds the whole tag section from forumTags. Every tag action calls it after
            // changing the array, because the cards are not bound to the data.
            void renderMeta()
            {
                tagsPanel.Children.Clear();
                var display = new StackPanel();
                // The section is collapsed when no tag exists and the require-tag toggle was
                // unchecked at the last render.
                tagsPanel.Visibility = requireTag?.IsChecked == true || forumTags.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                UiKit.Label(display, Localization.T("论坛标签设置"));
                if (requireTag?.IsChecked == true)
                {
                    UiKit.Label(display, Localization.T("发帖必须选择标签"));
                }
                // Cards follow each tag's position value (0 when missing), not its index in the
                // array.
                foreach (var tag in forumTags.Select(t => t!.AsObject()).OrderBy(tag => Cydario.Core.Json.Int(tag["position"], 0)))
                {
                    var moderated = Cydario.Core.Json.Bool(tag["moderated"], false);
                    var tagPanel = new StackPanel();
                    // Joins the name with the non-empty markers; for example, name "Q&A",
                    // moderated and not hidden gives "Q&A · 需审核  ▿".
                    UiKit.Label(tagPanel, new[] { Cydario.Core.Json.Str(tag["name"], ""), moderated ? Localization.T("需审核") : null, Cydario.Core.Json.Bool(tag["hidden"], false) ? Localization.T("隐藏") : null }.Where(value => value is not (null or "")).Aggregate((a, b) => a + " · " + b) + (moderated ? "  ▿" : ""));
                    UiKit.Button(tagPanel, Localization.T("编辑"), () =>
                    {
                        var tagEditor = OpenModal(Localization.T("编辑标签"), 460, true);
                        var tagName = UiKit.Input(tagEditor, Localization.T("标签名称"), Cydario.Core.Json.Str(tag["name"], ""), 128, false);
                        var tagModerated = UiKit.Toggle(tagEditor, Localization.T("新帖默认需要审核"), moderated);
                        var tagHidden = UiKit.Toggle(tagEditor, Localization.T("默认隐藏"), Cydario.Core.Json.Bool(tag["hidden"], false));
                        var tagRequired = UiKit.Toggle(tagEditor, Localization.T("仅管理员可设置"), Cydario.Core.Json.Bool(tag["staffOnly"], false));
                        // Created without an action so that a plain Click handler can return early
                        // and keep the modal open on an empty name.
                        var save = UiKit.Button(tagEditor, Localization.T("保存标签"), null);
                        save.Click += (_, _) =>
                        {
                            if (tagName.Text.Trim().Length == 0) { Notice(Localization.T("标签不能为空。")); return; }
                            // tag is the node inside forumTags, so these writes change the array
                            // that the channel save sends.
                            tag["name"] = tagName.Text.Trim();
                            tag["moderated"] = tagModerated.IsChecked == true;
                            tag["hidden"] = tagHidden.IsChecked == true;
                            tag["staffOnly"] = tagRequired.IsChecked == true;
                            CloseModal();
                            renderMeta();
                        };
                        UiKit.Button(tagEditor, Localization.T("向上"), () =>
                        {
                            // Finds the tag by reference, so two tags with the same name still
                            // resolve to the right node.
                            var index = forumTags.Select((node, index) => new { node, index }).First(item => ReferenceEquals(item.node, tag)).index;
                            if (index > 0)
                            {
                                // The node is removed before it is inserted again, because a
                                // System.Text.Json node cannot be added while it still has a
                                // parent.
                                forumTags.RemoveAt(index);
                                forumTags.Insert(index - 1, tag);
                                renderMeta();
                            }
                            return Task.CompletedTask;
                        }, false);
                        UiKit.Button(tagEditor, Localization.T("向下"), () =>
                        {
                            var index = forumTags.Select((node, index) => new { node, index }).First(item => ReferenceEquals(item.node, tag)).index;
                            // The last tag cannot move further down, so nothing changes.
                            if (index + 1 < forumTags.Count)
                            {
                                forumTags.RemoveAt(index);
                                forumTags.Insert(index + 1, tag);
                                renderMeta();
                            }
                            return Task.CompletedTask;
                        }, false);
                        UiKit.Button(tagEditor, Localization.T("删除"), () =>
                        {
                            // The tag leaves the server with the channel's save, which sends the
                            // remaining forumTags through channels.update.
                            forumTags.Remove(tag);
                            CloseModal();
                            renderMeta();
                            return Task.CompletedTask;
                        }, false);
                        return Task.CompletedTask;
                    }, false);
                    display.Children.Add(UiKit.Card(tagPanel, new Thickness(0, 6, 0, 0)));
                }
                tagsPanel.Children.Add(UiKit.Card(display, new Thickness(0, 8, 0, 8)));
            }
            renderMeta();
            UiKit.Button(panel, Localization.T("新增标签"), () =>
            {
                var editor = OpenModal(Localization.T("新增标签"), 460, true);
                var tagName = UiKit.Input(editor, Localization.T("标签名称"), "", 128, false);
                var moderated = UiKit.Toggle(editor, Localization.T("新帖默认需要审核"), false);
                var hidden = UiKit.Toggle(editor, Localization.T("默认隐藏"), false);
                var required = UiKit.Toggle(editor, Localization.T("仅管理员可设置"), false);
                var save = UiKit.Button(editor, Localization.T("保存标签"), null);
                save.Click += (_, _) =>
                {
                    if (tagName.Text.Trim().Length == 0) { Notice(Localization.T("标签不能为空。")); return; }
                    // position is the count before adding; with three tags, the new one gets
                    // position 4.
                    forumTags.Add(new JsonObject { ["name"] = tagName.Text.Trim(), ["moderated"] = moderated.IsChecked == true, ["hidden"] = hidden.IsChecked == true, ["staffOnly"] = required.IsChecked == true, ["position"] = forumTags.Count + 1 });
                    CloseModal();
                    renderMeta();
                };
                return Task.CompletedTask;
            }, false);
        }
        // Sends the whole channel state in one update; the type is kept from the channel and
        // cannot be changed here.
        UiKit.Button(panel, Localization.T("保存频道"), async () =>
        {
            // A blank topic becomes null. Slow mode text that is not a number becomes 0, and
            // numbers are clamped to 0–21600: "30000" sends 21600 and "-5" sends 0.
            await _server!.MutateAsync("channels.update", new { channelId = channel.Id, name = name.Text.Trim(), type = channel.IsForum ? "FORUM" : channel.IsVoice ? "VOICE" : "TEXT", topic = string.IsNullOrWhiteSpace(topic.Text) ? null : topic.Text.Trim(), categoryId = ((Choice)category.SelectedItem).Id, @private = privacy.IsChecked == true, slowModeSeconds = int.TryParse(slow.Text.Trim(), out var seconds) ? Math.Clamp(seconds, 0, 21600) : 0, forumTags, forumRequireTag = channel.IsForum && requireTag?.IsChecked == true });
            await RefreshStructureAsync();
            CloseDrawer();
        }, true);
        // The permissions button appears only for users who may manage channel permissions.
        if (ManageCommunity || Can("MANAGE_CHANNEL_PERMISSIONS"))
        {
            UiKit.Button(panel, Localization.T("频道权限"), () => ShowChannelPermissionsAsync(channel), false);
        }
        // -1 moves the channel up and +1 moves it down within its own category.
        UiKit.Button(panel, Localization.T("向上移动"), () => ReorderChannelAsync(channel, -1), false);
        UiKit.Button(panel, Localization.T("向下移动"), () => ReorderChannelAsync(channel, 1), false);
        // The server call, refresh and drawer close happen only when the user confirms.
        UiKit.Button(panel, Localization.T("删除频道…"), async () => { if (Confirm(Localization.T("删除频道"), Localization.T("频道内容会被短暂隐藏，并由服务器端永久删除。"))) { await _server!.MutateAsync("channels.delete", new { channelId = channel.Id }); await RefreshStructureAsync(); CloseDrawer(); } }, false);
    }

    /// <summary>
    /// Hides an overlay such as SettingsOverlay.
    /// </summary>
    private static void CloseOverlay(UIElement overlay) => overlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Asks before a destructive step: Cancel is both IsCancel and IsDefault and has the focus, so
    /// Esc, Enter and closing the window all decline; only the confirm button (labelled with the
    /// title) returns true.
    /// </summary>
    private bool Confirm(string title, string message)
    {
        var dialog = Dialogs.Create(this, title, out var panel, 480);
        panel.Children.Add(UiKit.Text(message, 14, "#F2F3F5"));
        var cancel = Dialogs.Button(panel, Localization.T("取消"), () => dialog.DialogResult = false);
        cancel.IsCancel = cancel.IsDefault = true;
        Dialogs.Button(panel, title, () => dialog.DialogResult = true, true);
        dialog.Loaded += (_, _) => cancel.Focus();
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Shows a form with its subtitle and body; the save button runs save and closes the form only
    /// when save succeeds, so a failed save keeps the edits open.
    /// </summary>
    private async Task FormDialog(string title, string subtitle, UIElement body, Func<Task> save, string saveLabel)
    {
        var dialog = Dialogs.Create(this, title, out var panel, 560);
        Dialogs.Label(panel, subtitle);
        panel.Children.Add(body);
        // The save runs through Safe without being awaited by the click handler; DialogResult is
        // set only after save completes.
        Dialogs.Button(panel, saveLabel, () => _ = Safe(async () => { await save(); dialog.DialogResult = true; }), true);
        Dialogs.Button(panel, Localization.T("取消"), () => dialog.DialogResult = false).IsCancel = true;
        // Yielding returns an unfinished task to the caller at once, and ShowDialog then runs as a
        // continuation on the UI dispatcher.
        await Task.Yield();
        dialog.ShowDialog();
    }

    /// <summary>
    /// Collects the ids of the channels in the same category, sorted by position, swaps this
    /// channel with its neighbour and sends the full new order. For example, ids [4,7,9] with 9
    /// moved by -1 become [4,9,7].
    /// </summary>
    private async Task ReorderChannelAsync(ChannelItem channel, int direction)
    {
        var sameCategory = _allChannels.Where(c => Cydario.Core.Json.Int(c["categoryId"], 0) == channel.CategoryId).OrderBy(c => Cydario.Core.Json.Int(c["position"], 0)).Select(c => Cydario.Core.Json.Int(c["id"], 0)).ToList();
        var index = sameCategory.IndexOf(channel.Id);
        var target = index + direction;
        // Moving past either end, or a channel missing from the list, returns without any server
        // call.
        if (index < 0 || target < 0 || target >= sameCategory.Count) return;
        (sameCategory[index], sameCategory[target]) = (sameCategory[target], sameCategory[index]);
        await _server!.MutateAsync("channels.reorder", new { categoryId = channel.CategoryId, channelIds = sameCategory });
        await RefreshStructureAsync();
        Notice(Localization.T("频道顺序已更新。"));
    }

    /// <summary>
    /// Renders the category list with rename, permissions, channel shortcuts, move and delete
    /// controls on one card per category.
    /// </summary>
    private void RenderCategoryManager(Panel panel)
    {
        UiKit.Heading(panel, Localization.T("频道与分类"), Localization.T("管理房间名称、分组和顺序。右键频道也能快速编辑。"));
        UiKit.Button(panel, Localization.T("创建频道"), () => { ShowNewChannel(); return Task.CompletedTask; }, true);
        var name = UiKit.Input(panel, Localization.T("新分类名称"), "", 40, false);
        // Captured when the panel is built, so adding a category targets that community; the
        // reorder buttons instead read _communityId at click time.
        var communityId = _communityId;
        // Reopens the settings page afterwards so the cards are rebuilt with the new category.
        UiKit.Button(panel, Localization.T("添加分类"), async () => { if (string.IsNullOrWhiteSpace(name.Text)) { Notice(Localization.T("先输入分类名。")); return; } await _server!.MutateAsync("categories.add", new { communityId, name = name.Text.Trim() }); await RefreshStructureAsync(); ShowCommunitySettings("频道与分类"); }, false);
        foreach (var category in Categories())
        {
            var group = new StackPanel();
            var input = UiKit.Input(group, Localization.T("分类"), category.Name, 40, false);
            // Sends the trimmed text as it is; an empty name is not rejected here.
            UiKit.Button(group, Localization.T("保存分类名称"), async () => { await _server!.MutateAsync("categories.update", new { id = category.Id, name = input.Text.Trim() }); await RefreshStructureAsync(); Notice(Localization.T("分类名称已保存。")); }, false);
            if (ManageCommunity || Can("MANAGE_CHANNEL_PERMISSIONS"))
            {
                UiKit.Button(group, Localization.T("分类权限"), () => ShowCategoryPermissionsAsync(category.Id, category.Name), false);
            }
            foreach (var channel in _vm.Channels.Where(c => c.CategoryId == category.Id))
            {
                // The modal is closed before the channel drawer opens in its place.
                UiKit.Button(group, (channel.IsVoice ? "◉ " : "# ") + channel.Name, () => { CloseModal(); EditChannel(channel); return Task.CompletedTask; }, false);
            }
            // Adds an up button (-1) and a down button (+1) for each category.
            foreach (var direction in new[] { -1, 1 })
            {
                UiKit.Button(group, direction < 0 ? Localization.T("上移分类") : Localization.T("下移分类"), async () =>
                {
                    // Reads the current categories at click time rather than the list used to
                    // render this card.
                    var categories = Categories();
                    // Remembers whether this category was the selected one, so that the selection
                    // can be set again after the refresh.
                    var selected = _vm.CategoryId == category.Id;
                    var index = categories.FindIndex(c => c.Id == category.Id);
                    var target = index + direction;
                    if (index < 0 || target < 0 || target >= categories.Count) return;
                    (categories[index], categories[target]) = (categories[target], categories[index]);
                    await _server!.MutateAsync("categories.reorder", new { communityId = _communityId, categoryIds = categories.Select(c => c.Id).ToArray() });
                    await RefreshStructureAsync();
                    if (selected) _vm.CategoryId = category.Id;
                    Notice(Localization.T("分类顺序已更新。"));
                }, false);
            }
            // Channels in a deleted category are kept and shown as uncategorised, as the
            // confirmation message says.
            UiKit.Button(group, Localization.T("删除分类…"), async () => { if (Confirm(Localization.T("删除分类"), Localization.T("分类内的频道会转入未分类显示，频道本身不会删除。"))) { await _server!.MutateAsync("categories.delete", new { id = category.Id }); await RefreshStructureAsync(); ShowCommunitySettings("频道与分类"); } }, false);
            panel.Children.Add(UiKit.Card(group));
        }
    }
}
