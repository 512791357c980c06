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
      private void RestoreMessageViewport(MessageViewport viewport, Func<bool> isCurrent)
      {
         // The caller may have switched channels while this restore was queued, so a stale
         // viewport is dropped.
         if (!isCurrent()) return;
         _atLatest = viewport.AtLatest;
         MessageList.UpdateLayout();
         var scroller = MessageScrollViewer();
         // With no messages there is nothing to anchor to, but _atLatest has already been
         // recorded.
         if (scroller is null || _vm.Messages.Count == 0) return;
         if (viewport.AtLatest)
         {
            MessageList.ScrollIntoView(_vm.Messages[_vm.Messages.Count - 1]);
            MessageList.UpdateLayout();
            // ScrollToEnd is used only when the view is unsorted, because only then is the last
            // item in Messages the last one shown.
            if (CollectionViewSource.GetDefaultView(_vm.Messages).SortDescriptions.Count == 0) scroller.ScrollToEnd();
         }
         else if (viewport.MessageId is int id)
         {
            // Falls back to the message whose id is numerically closest when the saved one is no
            // longer loaded. The cast to long keeps the subtraction from overflowing for ids near
            // the int limits.
            var anchor = _vm.Messages.FirstOrDefault(m => m.Id == id) ?? _vm.Messages.MinBy(m => Math.Abs((long)m.Id - id));
            if (anchor is null) return;
            // Virtualized rows have no container until they have been scrolled into view, so the
            // anchor is brought in and laid out first.
            if (MessageList.ItemContainerGenerator.ContainerFromItem(anchor) is not FrameworkElement) { MessageList.ScrollIntoView(anchor); MessageList.UpdateLayout(); }
            if (MessageList.ItemContainerGenerator.ContainerFromItem(anchor) is FrameworkElement row)
            {
               // The row's top relative to the scroller. Adding it to the current offset and
               // subtracting the saved Top puts the anchor back at the same screen height.
               // Example: offset 1200, row at 340, saved Top 100 gives 1440.
               var top = row.TransformToAncestor(scroller).Transform(new Point()).Y;
               scroller.ScrollToVerticalOffset(Math.Max(0, scroller.VerticalOffset + top - viewport.Top));
            }
         }
         else scroller.ScrollToVerticalOffset(viewport.Offset);
         MessageList.UpdateLayout();
      }
      private void WireModal(Border host, Border card, StackPanel body, ButtonBase close)
      {
         void Fit()
         {
            // The card keeps a 16px gutter on each side and never gets narrower than 200 or taller
            // than the room allows, down to a floor of 180.
            card.Width = Math.Max(200, Math.Min(_modalPreferredWidth, host.ActualWidth - 32));
            card.MaxHeight = Math.Max(180, host.ActualHeight - 32);
         }
         close.Click += (_, _) => CloseModal();
         host.SizeChanged += (_, _) => Fit();
         // Only a click on the dimmed backdrop itself closes the modal. A click that bubbles up
         // from the card does not.
         host.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource == host) CloseModal(); };
         host.Loaded += (_, _) => {
            // Focus goes to the first enabled, visible text box or combo box, otherwise to the
            // card, so keyboard users start inside the dialog.
            var first = SettingsDescendants(body).OfType<Control>().FirstOrDefault(c => c is TextBox or ComboBox && c.IsEnabled && c.IsVisible);
            Fit();
            if (first is not null) first.Focus(); else card.Focus();
            UiMotion.Reveal(card);
         };
      }
      private void ShowQuickSwitcher(bool unreadOnly) => _ = ShowQuickSwitcherAsync(unreadOnly);

      private void SelectCommunity(CommunityItem community) { ((Selector)CommunityList).SelectedItem = community; }
      private void OpenCommunityCurrentMembers(CommunityItem community) => _ = Safe(async () => { ((Selector)CommunityList).SelectedItem = community; var channel = (await LoadTextChannelsAsync()).Cast<ChannelItem>().FirstOrDefault(c => !Json.Bool(c.Raw["isDm"], false) && Json.Int(c.Raw["communityId"], 0) == community.Id); if (channel is null) { Status(Localization.T("服务器没有可访问的聊天频道")); return; } await LoadChannelAsync(channel); ShowMemberList(true); });
      private void OpenCommunityInvites(CommunityItem community) { ((Selector)CommunityList).SelectedItem = community; Invite_Click(this, new RoutedEventArgs()); }
      private void OpenServerCreationChannels() { ((Selector)CommunityList).SelectedItem = null; NewCommunity_Click(this, new RoutedEventArgs()); }
   }
}
