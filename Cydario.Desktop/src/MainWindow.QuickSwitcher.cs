/*
 * Restores the message list's scroll position, wires the shared behaviour of modal cards, and runs
 * a searchable quick switcher over servers, channels and direct messages. The quick switcher
 * fetches communities and DMs from the server and builds navigation entries from them. It then
 * lays a dimmed overlay over the root grid and waits on a single TaskCompletionSource, which
 * Escape, the close button, a backdrop click, Enter or a result click settles. The overlay is torn
 * down and earlier focus restored in a finally block before any chosen entry is opened.
 */
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Cydario.Core;
using WinForms = System.Windows.Forms;

namespace Cydario.Desktop
{
   public partial class MainWindow : Window
   {
      /// <summary>
      /// Restores the scroller in one of three ways: pinned to the newest message, anchored to a
      /// saved message id at its saved distance from the top, or a raw vertical offset.
      /// </summary>
      private void RestoreMessageViewport(MessageViewport viewport, Func<bool> isCurrent)
      {
         // When isCurrent reports false, the method returns before touching the scroller.
         if (!isCurrent()) return;
         _atLatest = viewport.AtLatest;
         MessageList.UpdateLayout();
         var scroller = MessageScrollViewer();
         if (scroller is null || _vm.Messages.Count == 0) return;
         if (viewport.AtLatest)
         {
            MessageList.ScrollIntoView(_vm.Messages[_vm.Messages.Count - 1]);
            MessageList.UpdateLayout();
            // The method only jumps to the very end when the default view is unsorted, because
            // under a sort the last item in the collection need not be drawn last.
            if (CollectionViewSource.GetDefaultView(_vm.Messages).SortDescriptions.Count == 0) scroller.ScrollToEnd();
         }
         else if (viewport.MessageId is int id)
         {
            // If the saved message is gone, the closest id is used instead. The cast to long keeps
            // the subtraction from overflowing int when ids lie far apart.
            var anchor = _vm.Messages.FirstOrDefault(m => m.Id == id) ?? _vm.Messages.MinBy(m => Math.Abs((long)m.Id - id));
            if (anchor is null) return;
            // A virtualized row may have no container yet, so the anchor is scrolled into view to
            // create one before it is measured.
            if (MessageList.ItemContainerGenerator.ContainerFromItem(anchor) is not FrameworkElement) { MessageList.ScrollIntoView(anchor); MessageList.UpdateLayout(); }
            if (MessageList.ItemContainerGenerator.ContainerFromItem(anchor) is FrameworkElement row)
            {
               var top = row.TransformToAncestor(scroller).Transform(new Point()).Y;
               // For example, with offset 500, the row now 120 below the viewport top and a saved
               // Top of 40, the new offset is 580, so the row sits 40 below the top again. The
               // result is floored at 0.
               scroller.ScrollToVerticalOffset(Math.Max(0, scroller.VerticalOffset + top - viewport.Top));
            }
         }
         else scroller.ScrollToVerticalOffset(viewport.Offset);
         MessageList.UpdateLayout();
      }
      private void WireModal(Border host, Border card, StackPanel body, ButtonBase close)
      {
         // Fit keeps the card at least 200 wide and 180 tall and otherwise leaves a 16-pixel
         // margin on each side. A 500-wide host with a preferred width of 640 gives a width of
         // 468.
         void Fit()
         {
            card.Width = Math.Max(200, Math.Min(_modalPreferredWidth, host.ActualWidth - 32));
            card.MaxHeight = Math.Max(180, host.ActualHeight - 32);
         }
         close.Click += (_, _) => CloseModal();
         host.SizeChanged += (_, _) => Fit();
         // Only a click on the backdrop itself closes the modal; clicks that start inside the card
         // have a different OriginalSource.
         host.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource == host) CloseModal(); };
         host.Loaded += (_, _) => {
            // Focus goes to the first enabled, visible text box or combo box, or to the card when
            // there is none.
            var first = SettingsDescendants(body).OfType<Control>().FirstOrDefault(c => c is TextBox or ComboBox && c.IsEnabled && c.IsVisible);
            Fit();
            if (first is not null) first.Focus(); else card.Focus();
            UiMotion.Reveal(card);
         };
      }
      private void ShowQuickSwitcher(bool unreadOnly) => _ = Safe(() => ShowQuickSwitcherAsync(unreadOnly));
      private async Task ShowQuickSwitcherAsync(bool unreadOnly = false)
      {
         // The community list is required and fails with an IOException, while DMs may come back
         // null.
         var communities = await _server.QueryAsync("communities.sync") ?? throw new System.IO.IOException(Localization.T("无法加载频道列表。"));
         var dms = await _server.QueryAsync("dms.get");
         // The switcher is not shown if settings or inspection opened while the queries were
         // awaited.
         if (SettingsOverlay.IsVisible || _inspectionActive) return;
         // Muted channels are left out of the unread counts that the entries are built from.
         var unread = _unread.Where(p => !_settings.MutedChannels.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
         var entries = NavigationCatalog.Build(communities, dms, _users.ToDictionary(p => p.Key, p => Json.Str(p.Value["name"], "")), unread);
         var host = new Border { Background = UiKit.Brush("#99000000") };
         Grid.SetRow(host, 1); Panel.SetZIndex(host, 100);
         var panel = new StackPanel { Margin = new(26) };
         var bar = new Border { Width = 650, MaxHeight = Math.Max(400, ActualHeight - 90), Background = UiKit.Brush("#313338"), BorderBrush = UiKit.Brush("#484B52"), BorderThickness = new(1), CornerRadius = new(12), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = UiKit.Scroll(panel) };
         KeyboardNavigation.SetTabNavigation(bar, KeyboardNavigationMode.Cycle);
         host.Child = bar;
         // TrySetResult lets only the first of several close or open triggers decide the result.
         // Running continuations asynchronously keeps the rest of this method out of the event
         // handler that completes it.
         var completion = new TaskCompletionSource<NavigationEntry?>(TaskCreationOptions.RunContinuationsAsynchronously);
         var header = new DockPanel { Margin = new(0, 0, 0, 16) };
         var close = new Button { Content = "×", Style = (Style)FindResource("QuietButton"), ToolTip = Localization.T("关闭（Esc）") };
         close.Click += (_, _) => completion.TrySetResult(null);
         DockPanel.SetDock(close, Dock.Right);
         header.Children.Add(close);
         header.Children.Add(UiKit.Text(unreadOnly ? Localization.T("未读消息") : Localization.T("快速切换"), 23, "#F2F3F5", false));
         panel.Children.Add(header);
         panel.Children.Add(UiKit.Text(unreadOnly ? Localization.T("打开未读频道，回到朋友的对话中。") : Localization.T("查找服务器、频道与私信。语音房间打开后需主动加入。"), 12, "#A7ABB5", false));
         var input = UiKit.Input(panel, Localization.T("搜索（# 文字 · ! 语音 · @ 私信 · * 服务器）"));
         AutomationProperties.SetName(input, Localization.T("快速切换搜索"));
         var results = new ListBox { Height = Math.Clamp(ActualHeight - 410, 200, 340), Margin = new(0, 12, 0, 10), ItemTemplate = (DataTemplate)FindResource("NavigationResultTemplate") };
         AutomationProperties.SetName(results, Localization.T("快速切换结果"));
         panel.Children.Add(results);
         var empty = UiKit.Text(unreadOnly ? Localization.T("当前没有未读消息") : Localization.T("没有匹配的频道或私信"), 14, "#A7ABB5", false);
         panel.Children.Add(empty);
         panel.Children.Add(UiKit.Text(Localization.T("↑ ↓ 选择     Enter 打开     Esc 返回"), 11, "#9298A5", false));
         void Refresh()
         {
            var filtered = NavigationCatalog.Filter(entries, input.Text, unreadOnly);
            // With an empty query, a stable sort moves the previously visited non-server entry to
            // the top and keeps the rest in order.
            if (input.Text.Length == 0 && !unreadOnly && _channelHistory.Previous is { } recent) filtered = filtered.OrderByDescending(r => r.Kind != "server" && r.Id == recent).ToList();
            results.ItemsSource = filtered;
            results.SelectedIndex = filtered.Count > 0 ? 0 : -1;
            empty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
         }
         void Open() { if (results.SelectedItem is NavigationEntry route) completion.TrySetResult(route); }
         input.TextChanged += (_, _) => Refresh();
         host.PreviewKeyDown += (_, e) => {
            // Keys consumed by an IME composition are ignored, so Enter and the arrow keys inside
            // it don't open or move the selection.
            if (e.Key == Key.ImeProcessed) return;
            if (e.Key == Key.Escape) { completion.TrySetResult(null); e.Handled = true; }
            // Selection wraps around: with 5 results and index 0, Up gives (0 - 1 + 5) % 5 = 4.
            if (e.Key is Key.Down or Key.Up) { if (results.Items.Count > 0) { results.SelectedIndex = (results.SelectedIndex + (e.Key == Key.Down ? 1 : -1) + results.Items.Count) % results.Items.Count; results.ScrollIntoView(results.SelectedItem); } e.Handled = true; }
            if (e.Key == Key.Enter) { Open(); e.Handled = true; }
         };
         // Only a release over a ListBoxItem opens it, not one over the scrollbar or empty space.
         results.PreviewMouseLeftButtonUp += (_, e) => { if (ItemsControl.ContainerFromElement(results, e.OriginalSource as DependencyObject) is ListBoxItem) Open(); };
         host.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource == host) completion.TrySetResult(null); };
         Refresh();
         var root = (Grid)Workspace.Parent;
         var focusedBeforeDialog = Keyboard.FocusedElement;
         host.Loaded += (_, _) => input.Focus();
         // The workspace stops taking mouse input while the overlay is open.
         Workspace.IsHitTestVisible = false;
         _navigationOpen = true;
         root.Children.Add(host);
         NavigationEntry? selected;
         try { selected = await completion.Task; }
         finally { root.Children.Remove(host); Workspace.IsHitTestVisible = true; _navigationOpen = false; if (focusedBeforeDialog is not null) Keyboard.Focus(focusedBeforeDialog); }
         if (selected is not null) await OpenNavigationEntryAsync(selected);
      }

      private void SelectCommunity(CommunityItem community) { CommunityList.SelectedItem = community; }
      /// <summary>
      /// The community is selected before the invite handler runs.
      /// </summary>
      private void OpenCommunityInvites(CommunityItem community) { CommunityList.SelectedItem = community; Invite_Click(this, new RoutedEventArgs()); }
      /// <summary>
      /// Clearing the selection before the create handler runs leaves it with no community
      /// selected.
      /// </summary>
      private void OpenServerCreationChannels() { CommunityList.SelectedItem = null; NewCommunity_Click(this, new RoutedEventArgs()); }
   }
}
