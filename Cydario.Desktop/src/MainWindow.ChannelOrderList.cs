/*
 * Builds the community settings list of categories and channels that admins can reorder by drag
 * and drop, plus a button to add a category. Each row handle starts an in-process drag tagged with
 * a per-list token. A drop computes a new id order and sends it to the server together with the
 * order the client expected. After each save the client refreshes and re-renders, or only reorders
 * rows when there is unsaved form input. Closure state such as the pending flag, the refresh flag
 * and the active drag is shared by all rows of one list, so only one save runs at a time.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Collections.Concurrent;
using SIPSorcery.Net;
using Cydario.Core;
using Grid = System.Windows.Controls.Grid;
using Path = System.IO.Path;
using SystemColors = System.Windows.SystemColors;
using Thickness = System.Windows.Thickness;

using System.Text.Json;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the same panel after adding the header bar and applying the current order; every row
    /// helper below captures this call's local state.
    /// </summary>
    private Panel ScopedCategoryList(SurfaceContext categoryScope, Panel panel, int communityId, AdminFormApi api)
    {
        // Last applied category order and per-category channel orders; the maps hold the row
        // elements that are rearranged when the order changes.
        var categoryOrder = Array.Empty<int>();
        var categoryCards = new Dictionary<int, UIElement>();
        var channelLists = new Dictionary<int, (StackPanel Panel, Dictionary<int, UIElement> Cards)>();
        var channelOrders = new Dictionary<int, int[]>();
        // reorderPending blocks overlapping saves; refreshRequired stays true from the moment a
        // save is sent until a refresh succeeds, so any drop made in between is treated as a
        // conflict.
        var reorderPending = false;
        var refreshRequired = false;
        SettingsOrderDrag? activeDrag = null;
        // Random per-list token written into the drag data; drops that do not carry it are
        // ignored.
        var dragOwner = Guid.NewGuid().ToString("N");

        // True only while this panel is still shown in the open, enabled settings overlay for the
        // same surface scope; async steps re-check it after each await.
        bool settingsScopeCurrent() =>
            categoryScope.SameScope(this) &&
            SettingsContextCurrent &&
            SettingsOverlay.IsVisible &&
            panel.IsEnabled &&
            SettingsBody.IsAncestorOf(panel);
        bool categoryScopeCurrent() =>
            settingsScopeCurrent() &&
            (ManageCommunity || Can("MANAGE_CATEGORIES"));
        bool channelScopeCurrent() =>
            settingsScopeCurrent() &&
            (ManageCommunity || Can("MANAGE_CHANNELS"));
        Task openNewChannel() { ShowNewChannel(null, communityId, null); return Task.CompletedTask; }
        // A category id of 0 means the top-level category list; any other id returns that
        // category's channel order.
        int[] channelIds(int categoryId) => categoryId == 0
            ? Categories().Select(category => category.Id).ToArray()
            : ChannelOrderIds(communityId, categoryId).ToArray();
        void updateReorderState()
        {
            categoryOrder = channelIds(0);
            // Cards whose ids are missing from the fresh order are kept and placed after the
            // ordered ones rather than dropped.
            ReorderChildren(panel, categoryCards, categoryOrder.Concat(categoryCards.Keys.Except(categoryOrder)));
            foreach(var (categoryId, values) in channelLists)
            {
                channelOrders[categoryId] = channelIds(categoryId);
                ReorderChildren(values.Panel, values.Cards, channelOrders[categoryId]);
            }
        }
        async Task syncListOrder(int categoryId, int[] expected, int[] ids)
        {
            // A second drop while a save is running is silently ignored rather than queued.
            if(reorderPending || !(categoryId == 0 ? categoryScopeCurrent() : channelScopeCurrent()))return;
            reorderPending = true;
            var conflict = false;
            try
            {
                // If the live order already differs from the order the drop was computed against,
                // nothing is sent and the result is reported as a conflict.
                if(refreshRequired || !channelIds(categoryId).SequenceEqual(expected))
                    conflict = true;
                else
                    try
                    {
                        refreshRequired = true;
                        if(categoryId == 0)
                        {
                            // Servers that advertise the scoped feature get the expected ids so
                            // they can reject a stale order; otherwise only the new order is sent.
                            if(SupportsServerFeature("scopedCategoryReorder"))
                                await api.Mutate("categories.reorder", new{communityId,categoryIds=ids,expectedCategoryIds=expected});
                            else await api.Mutate("categories.reorder", new{communityId,categoryIds=ids});
                        }
                        else await SaveChannelOrderAsync(api,categoryId,ids,expected);
                    }
                    catch(RpcException ex) when(ex.Code == "CONFLICT") { conflict = true; }
                // If the panel was closed or replaced during the save, the method stops; the
                // finally block still clears the pending flag.
                if(!settingsScopeCurrent())return;
                await api.Refresh();
                if(!settingsScopeCurrent())return;
                refreshRequired = false;
                DetectCommunitySettingsDraft();
                // Unsaved edits elsewhere in the form would be lost by a full re-render, so in
                // that case only the rows are reordered in place.
                if(_settingsDirty)
                    updateReorderState();
                else
                {
                    // A full re-render rebuilds the content, so the scroll offset is saved first
                    // and restored afterwards to keep the list in view.
                    var offset = SettingsScroll.VerticalOffset;
                    await RenderCommunitySettingsAsync(Localization.T("频道与分类"));
                    SettingsScroll.ScrollToVerticalOffset(offset);
                }
                Notice(conflict ? Localization.T("顺序已刷新，请核对后重试。") : Localization.T("顺序已更新。"), conflict ? NoticeKind.Info : NoticeKind.Success);
            }
            catch(Exception ex)
            {
                Notice(ex.Message, NoticeKind.Error);
            }
            finally
            {
                reorderPending = false;
            }
        }
        void dragFromRow(Grid row, SettingsOrderDrag source)
        {
            // While dragging, the timer scrolls 18 pixels every 60 ms in the direction set by the
            // pointer position.
            var autoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            var scrollDirection = 0;
            autoScrollTimer.Tick += (_, _) =>
            {
                if(scrollDirection != 0 && settingsScopeCurrent()) SettingsScroll.ScrollToVerticalOffset(
                    SettingsScroll.VerticalOffset + scrollDirection * 18);
            };
            activeDrag = source;
            SettingsScroll.PreviewDragOver += scrollDuringDrag;
            SettingsScroll.PreviewDragLeave += clearScroll;
            autoScrollTimer.Start();
            try
            {
                // DoDragDrop runs a modal loop and returns only when the drag ends, so the cleanup
                // in finally runs after the drop or a cancel.
                DragDrop.DoDragDrop(row, new DataObject("CydarioSettingsOrder", dragOwner), DragDropEffects.Move);
            }
            finally
            {
                autoScrollTimer.Stop();
                SettingsScroll.PreviewDragOver -= scrollDuringDrag;
                SettingsScroll.PreviewDragLeave -= clearScroll;
                activeDrag = null;
            }

            void scrollDuringDrag(object? _, DragEventArgs e)
            {
                var position = e.GetPosition(SettingsScroll);
                const double edge = 36;
                // Pointer within 36 pixels of the top edge scrolls up, within 36 pixels of the
                // bottom edge scrolls down, and anywhere else stops scrolling.
                scrollDirection = position.Y < edge ? -1 : position.Y > SettingsScroll.ViewportHeight - edge ? 1 : 0;
            }

            void clearScroll(object? _, DragEventArgs e) => scrollDirection = 0;
        }
        void configureRow(Grid row, FrameworkElement handle, int categoryId, int id)
        {
            // Thin accent line that marks the drop target; it is not hit-testable, so it never
            // takes drag events from the row.
            var marker = new Border { Height = 2, IsHitTestVisible = false, Visibility = Visibility.Hidden };
            marker.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            row.Children.Add(marker);
            // A transparent brush, unlike a null background, makes the whole row hit-testable for
            // drag events.
            row.Background = System.Windows.Media.Brushes.Transparent;
            row.AllowDrop = true;
            Point? origin = null;
            handle.PreviewMouseLeftButtonDown += (_, e) => origin = e.GetPosition(row);
            handle.PreviewMouseLeftButtonUp += (_, _) => origin = null;
            handle.MouseLeave += (_, _) =>
            {
                origin = null;
            };
            handle.PreviewMouseMove += (_, e) =>
            {
                // A drag starts only after the left button moves 8 pixels or more on either axis
                // from where it was pressed on the handle.
                if(origin is not Point start || e.LeftButton != MouseButtonState.Pressed)return;
                var point = e.GetPosition(row);
                const double threshold = 8;
                if(Math.Abs(point.X - start.X) < threshold && Math.Abs(point.Y - start.Y) < threshold)return;
                origin = null;
                // Permission is checked when the drag starts, so a user without the right never
                // begins a drag.
                var source = categoryId == 0
                    ? (categoryScopeCurrent() ? new SettingsOrderDrag(0, id) : null)
                    : (channelScopeCurrent() ? new SettingsOrderDrag(categoryId, id) : null);
                if(source is not null)dragFromRow(row, source);
            };
            row.DragOver += (_, e) =>
            {
                var sourceScope = CaptureSurfaceContext();
                var drag = settingsDrag(e);
                // Drops are allowed only within the same list (matching category id), so a channel
                // cannot move between categories or into the category list.
                var canDrop = drag?.CategoryId == categoryId &&
                    (categoryId == 0 ? categoryScopeCurrent() : channelScopeCurrent());
                e.Effects = canDrop ? DragDropEffects.Move : DragDropEffects.None;
                marker.Visibility = canDrop && sourceScope.SameScope(this) ? Visibility.Visible : Visibility.Collapsed;
                e.Handled = true;
            };
            row.DragLeave += (_, _) => marker.Visibility = Visibility.Collapsed;
            row.Drop += (_, e) =>
            {
                marker.Visibility = Visibility.Collapsed;
                var sourceScope = CaptureSurfaceContext();
                if(sourceScope.SameScope(this))
                {
                    var drag = settingsDrag(e);
                    var target = drag?.Id;
                    var canDrop = drag?.CategoryId == categoryId &&
                        (categoryId == 0 ? categoryScopeCurrent() : channelScopeCurrent());
                    if(canDrop && target != null && target != id)
                    {
                        // Example: the order is [1,2,3,4] and 4 is dropped on row 2. Removing 4
                        // gives [1,2,3], and row 2 is at index 1. On the lower half the index
                        // becomes 2 and the result is [1,2,4,3]; on the upper half it is
                        // [1,4,2,3].
                        var expected = categoryId == 0 ? categoryOrder
                            : channelOrders.TryGetValue(categoryId, out var shown) ? shown : channelIds(categoryId);
                        var ids = expected.ToList();
                        if(ids.Remove(target.Value))
                        {
                            var position = ids.IndexOf(id);
                            if(e.GetPosition(row).Y > row.ActualHeight / 2) position++;
                            ids.Insert(Math.Clamp(position, 0, ids.Count), target.Value);
                            // Fire-and-forget; syncListOrder handles its own conflicts, and the
                            // finally block resets the pending flag.
                            _ = syncListOrder(categoryId, expected, ids.ToArray());
                        }
                    }
                }
                e.Handled = true;
            };
        }
        SettingsOrderDrag? settingsDrag(DragEventArgs e)
        {
            // activeDrag is set only during a drag started by this list, and the token check
            // rejects data from other lists or applications.
            if(activeDrag is null||
                e.Data.GetData("CydarioSettingsOrder", false) as string != dragOwner)
                return null;
            return activeDrag;
        }

        var catBar=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(0)};
        var catAdd=new System.Windows.Controls.Button{Content="+",Width=22,Height = 22, Margin=new Thickness(0,0,4,0),ToolTip=Localization.T("添加分类"),Tag	="AccentBrush",HorizontalAlignment=HorizontalAlignment.Left};
        catAdd.Click += (_, _) =>
        {
            // The click replaces the panel contents with an expandable add-category form built
            // from the name box and the confirm button.
            if(!categoryScopeCurrent()) return;
            var name = new TextBox(); PlaceholderHint(name, Localization.T("分类名")); ThemeHelper.ApplyInputStyles(name);
            var confirm = new System.Windows.Controls.Button { Content = Localization.T("确定"), Tag = CydarioPalette.Accent };
            confirm.Click += async (_, _) =>
            {
                if (string.IsNullOrWhiteSpace(name.Text))
                {
                    Notice(Localization.T("先输入分类名。"), NoticeKind.Info);
                    return;
                }
                async Task captureAsync()
                {
                    // The entered text is captured before the await, so later typing is not sent
                    // and can be compared after the save.
                    var text = name.Text;
                    var addScope = CaptureSurfaceContext();
                    var submission = CaptureCommunitySettingsSubmission(name);
                    await api.Mutate("categories.add", new { communityId, name = text.Trim() });
                    submission();
                    if (!addScope.SameScope(this) || !SettingsBody.IsAncestorOf(panel)) return;
                    // The box is cleared only if the user has not edited it while the request was
                    // in flight.
                    if (name.Text == text) { name.Clear(); CaptureCommunitySettingsSubmission(name)(); }
                    await api.Refresh();
                    if (!addScope.SameScope(this) || !SettingsBody.IsAncestorOf(panel)) return;
                    DetectCommunitySettingsDraft();
                    // With other unsaved edits present, the form stays as it is and only a notice
                    // confirms the addition, so the edits are not re-rendered away.
                    if (_settingsDirty)
                    {
                        Notice(Localization.T("分类已添加，其他未保存的填写已保留。"), NoticeKind.Success);
                        return;
                    }
                    await RenderCommunitySettingsAsync(Localization.T("频道与分类"));
                }
                await captureAsync();
            };
            panel.Children.Clear();
            SettingsExpandable("添加分类", new{}, body=>body.Children.Add(PluginContent(new System.Windows.Controls.Control[]{name,confirm}).Control), false, true, panel,stackBody:true);
        };
        catBar.Children.Add(catAdd);
        panel.Children.Add(WithHeaderButtons(catBar, null, Localization.T("添加分类")));
        // Applies the server's current order once when the panel is built.
        updateReorderState();
        return panel;
    }
}
