/*
 * Shows a drawer form that edits one channel and can move it to another category. Saving runs in
 * two phases that survive a failed attempt: a channels.update call sends name, topic, slow mode,
 * privacy and forum tags, then a channels.reorder call appends the channel to the destination
 * category's order. Flags captured by the save handler record which phase finished, so a retry
 * skips the update and, once a move was attempted, first refreshes and checks the server state
 * before trying again. Window handlers attached here are removed after a successful save or when
 * the window closes.
 */
using System.Windows.Controls;
using System.Text.Json.Nodes;
using System.Windows;
using System.Linq;
using Cydario.Core;
using static Cydario.Core.Json;
using static Cydario.Core.Localization;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task EditChannelAsync(JsonObject channel)
    {
        var context = CaptureSurfaceContext();
        await ShowDrawerFormAsync(context, T("频道设置"), (panel, finish) =>
        {
            // When members were moved, authority also requires that the current community is no
            // longer the original community object.
            var movedMembers = channel["movedMembers"]?.AsArray();
            bool DrawerCurrent() => context.DrawerCurrent(this);
            bool StillAuthorized() => DrawerCurrent() && (movedMembers == null ||
                !ReferenceEquals(_community, _originalCommunity));
            // Both permissions are read once when the form opens and are not re-read afterwards.
            var manageChannels = context.SameScope(this) &&
                CommunityPermission("MANAGE_CHANNELS");
            var manageRoles = context.SameScope(this) &&
                CommunityPermission("MANAGE_ROLES");
            CommunityChannelPermissionEditor? permissionEditor = null;
            // Before navigation, pending permission edits are flushed through UpdateUndoAsync
            // while the form is still authorized; with no editor this completes at once.
            BeforeNavigate = async item =>
            {
                if (StillAuthorized())
                {
                    await (permissionEditor?.UpdateUndoAsync() ?? Task.CompletedTask);
                }
            };
            SizeChangedEventHandler? settingsSizeChanged = null;
            System.ComponentModel.CancelEventHandler? close = null;
            // Unhooks everything this form added to the window, so a closed form stops reacting to
            // resizing, navigation and closing.
            void DetachFormLifetime()
            {
                if (settingsSizeChanged != null)
                {
                    SizeChanged -= settingsSizeChanged;
                }
                BeforeNavigate = null;
                Closing -= close;
            }
            // The name and topic boxes are the first and last TextBox directly in the panel; First
            // throws if there is none, and a single box would serve as both.
            var name = panel.Children.OfType<TextBox>().First();
            var topic = panel.Children.OfType<TextBox>().Last();
            name.IsEnabled = manageChannels && channel.IsPublicText;
            topic.IsEnabled = manageChannels && channel.IsPublicText;
            var requireTag = channel.IsForum && manageChannels
                ? Toggle(panel, T("发帖要求选择标签"), Bool(channel["forumRequireTag"]))
                : null;
            if (requireTag != null) requireTag.IsEnabled = manageChannels;
            // A deep copy, empty when the channel has no tag array, so tag edits change only this
            // copy until it is sent on save.
            var forumTags = (channel["forumTags"] as JsonArray ?? new JsonArray()).DeepClone().AsArray();
            if (channel.IsForum && manageChannels)
            {
                var tagsPanel = new StackPanel();
                Card(panel, tagsPanel);
                void RenderForumTags()
                {
                    tagsPanel.Children.Clear();
                    foreach (var tag in forumTags.ToArray())
                    {
                        if (tag == null) continue;
                        var tagItem = new StackPanel();
                        tagsPanel.Children.Add(UiKit.Card(tagItem));
                        var tagName = Input(tagItem, T("标签名称"), Str(tag["name"]), 30, false);
                        // Edits write straight into the tag node in the copied array, so the cards
                        // are rebuilt only on add or delete.
                        tagName.TextChanged += (_, _) => tag["name"] = tagName.Text;
                        var moderated = Toggle(tagItem, T("仅管理者可选"), Bool(tag["moderated"]));
                        moderated.Checked += (_, _) => tag["moderated"] = true;
                        moderated.Unchecked += (_, _) => tag["moderated"] = false;
                        Button(tagItem, T("删除标签"), () =>
                        {
                            // Removes the node by reference, then rebuilds all tag cards from the
                            // array.
                            forumTags.Remove(tag);
                            RenderForumTags();
                            return Task.CompletedTask;
                        }, false);
                    }
                }
                RenderForumTags();
                Button(panel, T("添加标签"), () =>
                {
                    // Adding stops silently at 20 tags; each new tag gets a fresh 32-character hex
                    // id from Guid format "N".
                    if (forumTags.Count < 20)
                    {
                        forumTags.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString("N"),
                            ["name"] = T("新标签"), ["moderated"] = false });
                        RenderForumTags();
                    }
                    return Task.CompletedTask;
                }, enabled: manageChannels);
                // The permission editor exists only for public text channels here, and it counts
                // as authoritative only while the drawer is authorized and MANAGE_ROLES was held
                // at open; a missing channel id becomes 0.
                permissionEditor = channel.IsPublicText
                    ? CommunityChannelPermissionEditor.Add(this, panel, channel["id"]?.GetValue<int>() ?? 0,
                        permissionSync: null, sourceChanged: null,
                        context, isAuthoritative: () => StillAuthorized() && manageRoles)
                    : null;
            }
            Card(panel, note: movedMembers == null
                ? T("名称和简介长度必须与页面限制一致，留空不会保存。")
                : T("保存后将直接进入确认移动 {0} 人的步骤。").F(movedMembers.Count));
            // Stays null for private discussions, which then never send a privacy change.
            CheckBox? privacy = null;
            if (!channel.IsPrivateDiscussion)
            {
                privacy = Toggle(panel, T("私密频道"), Bool(channel["private"]));
                privacy.IsEnabled = manageChannels;
            }
            var slow = Input(panel, T("慢速模式"), Int(channel["slowModeSeconds"]).ToString(), 5);
            slow.IsEnabled = manageChannels;
            Label(panel, T("移动到社区"));
            var destination = new CompactChoice(this,
                CompileChoices(_allChannels, c => ChannelVisibleInSettings(c, manageChannels)),
                Int(channel["communityId"]), CommunityChoices());
            destination.Child.IsEnabled = manageChannels && channel.IsPublicText;
            Control category = destination.Child;
            // Mutations and refreshes go through this api, bound to the community captured with
            // the context.
            var api = new ManagementApi(this, panel, context,
                () => context.CommunityId, [..MutationGuardsFor(MutationNativeScope.Community, context.CommunityId)],
                SettingsChangeScope(), "SERVER_SETTINGS");
            var status = Text("");
            panel.Children.Add(status);
            // detailsSaved stops the update from being resent on retry and also enables the catch
            // below; moveFinished marks the move, or its confirmation, as done.
            var detailsSaved = false;
            var moveFinished = false;
            // refreshBeforeMove is set before the reorder request, so any later attempt refreshes
            // and checks first; reopenRequired blocks every further save.
            var refreshBeforeMove = false;
            var reopenRequired = false;
            var destinationId = 0;
            System.Windows.Controls.Button? saveButton = null;
            saveButton = Button(panel, async () =>
            {
                if (!DrawerCurrent() || reopenRequired || !StillAuthorized()) return;
                status.Text = "";
                panel.IsEnabled = false;
                try
                {
                    if (!detailsSaved)
                    {
                        // Slow mode must parse as 0 to 21600 seconds; "-1", "30000" or text throw
                        // before detailsSaved is set, so the error escapes this handler's catch.
                        if (!int.TryParse(slow.Text, out var seconds) || seconds is < 0 or > 21600)
                        {
                            throw new ArgumentException(T("慢速模式须为 0 至 21600 秒。"));
                        }

                        // The name is trimmed, the topic is sent as typed.
                        var changes = new JsonObject
                        {
                            ["channelId"] = channel.Id,
                            ["name"] = name.Text.Trim(),
                            ["topic"] = topic.Text,
                            ["slowModeSeconds"] = seconds,
                        };
                        var makePrivate = privacy?.IsChecked == true;
                        // Privacy is sent only when it differs from the channel's current value.
                        if (!channel.IsPrivateDiscussion && makePrivate != channel.Private)
                        {
                            changes["private"] = makePrivate;
                        }
                        if (channel.IsForum)
                        {
                            // Cloned because a JsonNode can have only one parent; adding the local
                            // array itself would attach it to this request object.
                            changes["forumTags"] = forumTags.DeepClone();
                            changes["forumRequireTag"] = requireTag?.IsChecked == true;
                        }

                        // The destination is fixed when the details are saved, so retries move to
                        // the same category; with no selection the channel keeps its current
                        // category and no move follows.
                        destinationId = ((System.Windows.Controls.Primitives.Selector)category).SelectedItem is Choice item
                            ? item.Id : channel.CategoryId;
                        await api.Mutate("channels.update", changes);
                        detailsSaved = true;
                        // After the update succeeds, every control except save is disabled,
                        // leaving only the move or the refresh to retry.
                        foreach (var control in SettingsDescendants(panel).OfType<Control>())
                        {
                            if (!ReferenceEquals(control, saveButton)) control.IsEnabled = false;
                        }
                    }
                    if (!moveFinished && destinationId != channel.CategoryId)
                    {
                        if (!DrawerCurrent() || !StillAuthorized())
                        {
                            return;
                        }
                        // On a retry the refreshed channel list decides: already in the
                        // destination ends the move, while missing, moved elsewhere or a vanished
                        // destination category requires reopening. With source 3 and destination
                        // 8, finding the channel in 8 finishes; finding it in 5 stops with the
                        // reopen notice.
                        if (refreshBeforeMove)
                        {
                            await api.Refresh();
                            if (!DrawerCurrent() || !StillAuthorized())
                            {
                                return;
                            }
                            var changed = _allChannels.FirstOrDefault(c =>
                                Int(c["id"]) == channel.Id &&
                                Int(c["communityId"]) == context.CommunityId);
                            if (changed != null && Int(changed["categoryId"]) == destinationId)
                            {
                                moveFinished = true;
                            }
                            else if (changed == null ||
                                Int(changed["categoryId"]) != channel.CategoryId ||
                                !Categories().Any(c => c.Id == destinationId))
                            {
                                reopenRequired = true;
                                status.Text = T("频道设置已保存，频道或目标分类已变化。请关闭后重新打开。");
                                saveButton!.Visibility = Visibility.Collapsed;
                                return;
                            }
                        }
                        if (!moveFinished)
                        {
                            // The destination's current order without this channel, then the
                            // channel appended last: with [11, 12] and channel 5 the request sends
                            // [11, 12, 5], and [11, 12] as the expected order.
                            var original = ChannelOrderIds(context.CommunityId, destinationId)
                                .Where(id => id != channel.Id).ToArray();
                            var ids = original.Append(channel.Id).ToArray();
                            refreshBeforeMove = true;
                            // The scoped form also sends the expected order and the source
                            // category, which is null when the channel's category id is not above
                            // 0.
                            if (SupportsServerFeature("scopedChannelMove"))
                            {
                                await api.Mutate("channels.reorder", new
                                {
                                    categoryId = destinationId,
                                    channelIds = ids,
                                    expectedChannelIds = original,
                                    move = new
                                    {
                                        channelId = channel.Id,
                                        sourceCategoryId = channel.CategoryId > 0
                                            ? (int?)channel.CategoryId : null,
                                    },
                                });
                            }
                            else
                            {
                                await api.Mutate("channels.reorder", new
                                {
                                    categoryId = destinationId,
                                    channelIds = ids,
                                });
                            }
                        }
                    }
                    // Also reached when no move was needed, so any later failure is reported as a
                    // refresh failure.
                    moveFinished = true;
                    if (!context.SameScope(this))
                    {
                        return;
                    }
                    await api.Refresh();
                    if (!DrawerCurrent())
                    {
                        return;
                    }
                    Notice(T("频道设置已保存。"));
                    DetachFormLifetime();
                    CloseDrawer();
                }
                catch (Exception error) when (detailsSaved)
                {
                    // Only failures after the update was saved land here; the status and the
                    // button label then say whether the retry will only refresh or also retry the
                    // move.
                    if (!DrawerCurrent())
                    {
                        return;
                    }
                    status.Text = moveFinished
                        ? T("修改已保存，刷新失败。请重试完成。")
                        : T("频道设置已保存。请刷新后重试移动。");
                    saveButton!.Content = moveFinished ? T("刷新并关闭") : T("刷新并重试移动");
                    UiKit.ShowError(panel, error, null);
                }
                finally
                {
                    // The panel is re-enabled on every path, but controls disabled after saving
                    // stay disabled.
                    panel.IsEnabled = true;
                }
            }, T("保存设置"), FeedbackScope.PanelBusy);
            settingsSizeChanged = (_, _) =>
            {
                // The privacy toggle's width is capped at 460, or at the panel's width if smaller,
                // e.g. 300 for a 300-wide panel; before layout, when the width is 0, 460 is used.
                var width = panel.ActualWidth;
                privacy?.SetValue(FrameworkElement.MaxWidthProperty,
                    width > 0 ? Math.Min(460, width) : 460d);
            };
            SizeChanged += settingsSizeChanged;
            close = new System.ComponentModel.CancelEventHandler((_, _) => DetachFormLifetime());
            Closing += close;
        }, enforceDirty: false, replaceable: false,
            closeBeforeCall: () => Task.CompletedTask,
            areaTag: M.CommunityChannelSettings(channel["communityId"]?.GetValue<int>() ?? 0,
                channel["id"]?.GetValue<int>() ?? 0),
            scope: FeedbackScope.PanelBusy);
    }
}
