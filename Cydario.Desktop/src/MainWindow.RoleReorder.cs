/*
 * Reorders a community's roles from the role list, either with up and down buttons that swap the
 * selected role with a neighbour, or by dragging a role and dropping it above or below another.
 * Both paths build a complete id order and pass it to ReorderAsync, which sends it with the last loaded
 * positions as the expected state and then reloads through ReloadAsync. Passing ReorderAsync a null order only
 * reloads. The shared fields busy, needsRefresh, draggingRoleId and ceiling decide when these
 * steps may run, and a role whose position is at or above ceiling can be neither dragged nor
 * dropped on. AccessEditorScope holds one settings editor's state and reports whether that editor is still
 * current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class RoleReorderScope
    {
        /// <summary>
        /// After each await, returns silently if IsCurrent() fails or authority was revoked. A malformed
        /// role or sync response throws instead, so that ReorderAsync reports it.
        /// </summary>
        internal async Task ReloadAsync()
        {
            JsonNode result = await api.Query("communities.roles.list", Json.Node(new { communityId }));
            if (!IsCurrent() || authorityRevoked)
            {
                return;
            }
            if (!(result?["roles"] is JsonArray))
            {
                throw new InvalidOperationException(Localization.T("无法刷新身份组顺序。"));
            }
            // The revision is read before the sync query. If it changed while the query was out,
            // the structure may predate that change, so it is rejected rather than applied.
            long revision = window._messageChannelAccessRevision;
            JsonNode structure = await api.Query("communities.sync", null);
            if (!IsCurrent() || authorityRevoked)
            {
                return;
            }
            if (revision != window._messageChannelAccessRevision || !(structure?["channels"] is JsonArray) || !(structure["communities"] is JsonArray) || !(structure["categories"] is JsonArray) || !(structure["channelPermissions"] is JsonObject))
            {
                throw new InvalidOperationException(Localization.T("无法刷新身份组顺序。"));
            }
            // The structure already fetched is passed in as a completed task, so
            // RefreshStructureAsync applies this exact response instead of querying again.
            bool refreshed = await window.RefreshStructureAsync(IsCurrent, () => Task.FromResult(structure));
            if (!IsCurrent() || authorityRevoked)
            {
                return;
            }
            if (!refreshed)
            {
                throw new InvalidOperationException(Localization.T("无法刷新身份组顺序。"));
            }
            // Selection and the shown role are read before the list is rebuilt. The draft survives
            // only if settings are dirty and the draft belongs to the role that is still selected.
            int selected = SelectedRoleId();
            JsonNode shown = shownRole?.Tag as JsonNode;
            window.DetectCommunitySettingsDraft();
            bool restoreDraft = window._settingsDirty && shown != null && selected == Json.Int(shown["id"], 0);
            data = result;
            roles = MainWindow.SortedRoles(result);
            // Missing fields default to false and 0. With ownPosition absent, ceiling is 0, so
            // every role at position 0 or above is locked against drag and drop.
            canManage = Json.Bool(result["canManage"], false);
            ceiling = Json.Int(result["ownPosition"], 0);
            // The flag stays raised only across the clear, refill and reselect, so it covers
            // exactly the selection changes these steps cause.
            restoringSelection = true;
            list.Items.Clear();
            FillList();
            // Items are recreated, so the old selection is matched by role id. If that role is
            // gone, nothing ends up selected.
            list.SelectedItem = list.Items.Cast<ListBoxItem>().FirstOrDefault(item => Json.Int(((JsonNode)item.Tag)["id"], 0) == selected);
            restoringSelection = false;
            // The draft is reapplied only when the same role is still selected, ewd() passes and
            // the role is below ceiling. Otherwise ShowSelection() runs, except when nothing is selected, no
            // role was shown, settings are dirty and canManage is set.
            if (restoreDraft && list.SelectedItem is ListBoxItem selectedItem && selectedItem.Tag is JsonNode role && ewd() && Json.Int(role["position"], 0) < ceiling)
            {
                shownRole = selectedItem;
                window.RefreshScopedRoleDraft(detail, result, role);
            }
            else if (list.SelectedItem != null || shown != null || !window._settingsDirty || !canManage)
            {
                ShowSelection();
            }
            if (list.SelectedItem is ListBoxItem current)
            {
                list.ScrollIntoView(current);
            }
            // Cleared only after a complete reload. Any early return or exception leaves it set,
            // and ReorderAsync then refuses further reorders.
            needsRefresh = false;
        }

        /// <summary>
        /// A non-null order is dropped when a reload is pending or the order equals the current
        /// one. For example, a role dropped back into its own slot stops here without contacting
        /// the server.
        /// </summary>
        internal async Task ReorderAsync(int[] order, Button keyboardAction = null)
        {
            if (busy || !ewe() || order != null && (needsRefresh || CurrentOrder().AsSpan().SequenceEqual(order)))
            {
                return;
            }
            busy = true;
            list.IsEnabled = false;
            UpdateButtons();
            bool conflict = false;
            bool saved = false;
            try
            {
                if (order != null)
                {
                    // Set before the mutation, so a save followed by a failed reload still blocks
                    // new orders until a refresh succeeds.
                    needsRefresh = true;
                    try
                    {
                        // expected lists every role's id and position as last loaded. A CONFLICT
                        // reply is caught, and the list is reloaded anyway so the current server
                        // order appears.
                        await api.Mutate("communities.roles.reorder", Json.Node(new
                        {
                            communityId,
                            roleIds = order,
                            expected = roles.Select(role => new
                            {
                                id = Json.Int(role["id"], 0),
                                position = Json.Int(role["position"], 0)
                            }).ToArray()
                        }));
                        saved = true;
                        if (IsCurrent() && !authorityRevoked)
                        {
                            status.Text = Localization.T("排序已保存，正在刷新。");
                        }
                    }
                    catch (RpcException ex) when (ex.Code == "CONFLICT")
                    {
                        conflict = true;
                    }
                }
                // If the context went stale during the save, no reload is attempted. finally still
                // re-enables the list.
                if (!IsCurrent() || authorityRevoked)
                {
                    return;
                }
                await ReloadAsync();
                if (IsCurrent() && !authorityRevoked)
                {
                    status.Text = (conflict ? Localization.T("身份组顺序已变化。已刷新，请核对后重试。") : Localization.T("身份组顺序已刷新。"));
                }
            }
            catch (Exception error)
            {
                if (IsCurrent() && !authorityRevoked)
                {
                    // saved separates a save whose reload failed from a failure before or during
                    // the save. Errors end up in the status text and are not rethrown to the async
                    // void handlers.
                    status.Text = Localization.T(saved ? "排序已保存，但刷新失败。请刷新顺序。" : "请先刷新身份组顺序。") + " " + UserError.Format(error);
                }
            }
            finally
            {
                busy = false;
                list.IsEnabled = true;
                UpdateButtons();
                // Only button-started actions restore focus, since drops pass no button. Focus
                // goes to refresh while a reload is still pending, else back to the pressed
                // button, else to the selected item.
                if (IsCurrent() && keyboardAction != null)
                {
                    if (needsRefresh)
                    {
                        refresh.Focus();
                    }
                    else if (keyboardAction.IsEnabled && keyboardAction.IsVisible)
                    {
                        keyboardAction.Focus();
                    }
                    else if (list.SelectedItem is ListBoxItem focus)
                    {
                        focus.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// direction -1 moves the role up and 1 moves it down. For the order [4,7,9] with 7
        /// selected and direction -1, index 1 and target 0 give [7,4,9]. Nothing is sent when no
        /// role is selected or the move would leave the list.
        /// </summary>
        internal Task MoveAsync(int direction, Button button)
        {
            int[] order = CurrentOrder();
            int index = Array.IndexOf(order, SelectedRoleId());
            int target = index + direction;
            if (index < 0 || target < 0 || target >= order.Length)
            {
                return Task.CompletedTask;
            }
            (order[index], order[target]) = (order[target], order[index]);
            return ReorderAsync(order, button);
        }

        internal async void MoveUp_Click(object a, RoutedEventArgs b)
        {
            await MoveAsync(-1, up);
        }

        internal async void MoveDown_Click(object a, RoutedEventArgs b)
        {
            await MoveAsync(1, down);
        }

        internal async void Refresh_Click(object a, RoutedEventArgs b)
        {
            await ReorderAsync(null, refresh);
        }

        /// <summary>
        /// Records where the press happened and which item was under it, so List_MouseMove can require the
        /// drag to start on the selected item and to pass the system drag distances.
        /// </summary>
        internal void List_MouseDown(object a, MouseButtonEventArgs e)
        {
            origin = e.GetPosition(list);
            DependencyObject original = e.OriginalSource as DependencyObject;
            pressedRole = ((original != null) ? (ItemsControl.ContainerFromElement(list, original) as ListBoxItem) : null);
        }

        internal void List_MouseMove(object a, MouseEventArgs e)
        {
            if (!list.AllowDrop || e.LeftButton != MouseButtonState.Pressed || (object)pressedRole != list.SelectedItem || pressedRole == null)
            {
                return;
            }
            if (!(pressedRole.Tag is JsonNode value) || Json.Int(value["position"], 0) >= ceiling)
            {
                return;
            }
            Point position = e.GetPosition(list);
            // The drag starts once the pointer moves far enough on either axis. It stays ignored
            // only while both distances are below their minimums.
            if (Math.Abs(position.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance && Math.Abs(position.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance)
            {
                return;
            }
            // Cleared before DoDragDrop, so later moves within the same press can't start a second
            // drag.
            pressedRole = null;
            int roleId = Json.Int(value["id"], 0);
            draggingRoleId = roleId;
            try
            {
                // DoDragDrop returns only when the drag ends. List_Drop reads draggingRoleId before its
                // first await, so clearing it in finally doesn't affect the drop.
                DragDrop.DoDragDrop(list, new DataObject("CydarioCommunityRole", roleId), DragDropEffects.Move);
            }
            finally
            {
                draggingRoleId = null;
                foreach (ListBoxItem item in list.Items.Cast<ListBoxItem>())
                {
                    ((Border)item.Content).BorderThickness = new Thickness(0.0);
                }
            }
        }

        /// <summary>
        /// Accepts only drags started by this list, and only onto a different role below ceiling. A
        /// 2-pixel accent line marks the top or bottom edge, depending on which half of the item
        /// the pointer is over.
        /// </summary>
        internal void List_DragOver(object a, DragEventArgs e)
        {
            foreach (ListBoxItem item in list.Items.Cast<ListBoxItem>())
            {
                ((Border)item.Content).BorderThickness = new Thickness(0.0);
            }
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            if (!draggingRoleId.HasValue)
            {
                return;
            }
            int value = draggingRoleId.Value;
            if (!e.Data.GetDataPresent("CydarioCommunityRole") || !(e.OriginalSource is DependencyObject original) || !(ItemsControl.ContainerFromElement(list, original) is ListBoxItem listBoxItem) || !(listBoxItem.Tag is JsonNode jsonNode) || Json.Int(jsonNode["id"], 0) == value || Json.Int(jsonNode["position"], 0) >= ceiling)
            {
                return;
            }
            ((Border)listBoxItem.Content).BorderBrush = UiKit.Brush("#5865F2");
            ((Border)listBoxItem.Content).BorderThickness = ((e.GetPosition(listBoxItem).Y < listBoxItem.ActualHeight / 2.0) ? new Thickness(0.0, 2.0, 0.0, 0.0) : new Thickness(0.0, 0.0, 0.0, 2.0));
            e.Effects = DragDropEffects.Move;
        }

        internal void List_DragLeave(object a, DragEventArgs b)
        {
            foreach (ListBoxItem item in list.Items.Cast<ListBoxItem>())
            {
                ((Border)item.Content).BorderThickness = new Thickness(0.0);
            }
        }

        /// <summary>
        /// Repeats the dragover checks, because a drop can land where dragover refused it.
        /// </summary>
        internal async void List_Drop(object a, DragEventArgs e)
        {
            e.Handled = true;
            foreach (ListBoxItem item in list.Items.Cast<ListBoxItem>())
            {
                ((Border)item.Content).BorderThickness = new Thickness(0.0);
            }
            if (!list.AllowDrop || !IsCurrent() || !draggingRoleId.HasValue)
            {
                return;
            }
            int value = draggingRoleId.Value;
            if (!e.Data.GetDataPresent("CydarioCommunityRole"))
            {
                return;
            }
            if (!(e.OriginalSource is DependencyObject original))
            {
                return;
            }
            if (!(ItemsControl.ContainerFromElement(list, original) is ListBoxItem listBoxItem) || !(listBoxItem.Tag is JsonNode jsonNode) || Json.Int(jsonNode["position"], 0) >= ceiling || value == Json.Int(jsonNode["id"], 0))
            {
                return;
            }
            // The dragged id is removed first, and the target is found in the shortened order. For
            // [4,7,9,12] with 4 dropped on the lower half of 9, removal gives [7,9,12], 9 sits at
            // index 1, the lower half moves it to 2, and the result is [7,9,4,12].
            List<int> order = CurrentOrder().ToList();
            // If the dragged id is no longer in the order, for example after a reload during the
            // drag, the drop does nothing.
            if (order.Remove(value))
            {
                int index = order.IndexOf(Json.Int(jsonNode["id"], 0));
                if (index >= 0)
                {
                    if (e.GetPosition(listBoxItem).Y > listBoxItem.ActualHeight / 2.0)
                    {
                        index++;
                    }
                    order.Insert(index, value);
                    await ReorderAsync(order.ToArray());
                }
            }
        }

        /// <summary>
        /// True when the item's role id equals window._selectedScopedRole.
        /// </summary>
        internal bool IsSelectedScopedRole(ListBoxItem i)
        {
            return Json.Int(((JsonNode)i.Tag)["id"], 0) == window._selectedScopedRole;
        }
    }

    private sealed partial class AccessEditorScope
    {
        public SurfaceContext scope;

        public MainWindow window;

        /// <summary>
        /// The settings form generation this editor was built for, which IsCurrent compares with the
        /// window's current value.
        /// </summary>
        public int generation;

        public StackPanel editor;

        public bool writing;

        public Dictionary<string, CheckBox> checks;

        public Func<Task<JsonNode>> readAccess;

        public int communityId;

        public Func<JsonObject, Task> save;

        public Func<Task> refresh;

        public Func<Task> afterSave;

        /// <summary>
        /// Any failing check means the scope changed, the form was rebuilt, the settings context
        /// moved on, or the editor left SettingsBody since the editor was made.
        /// </summary>
        internal bool IsCurrent()
        {
            return scope.SameScope(window) && generation == window._settingsFormGeneration && window.SettingsContextCurrent && ((Visual)window.SettingsBody).IsAncestorOf((DependencyObject)editor);
        }
    }
}
