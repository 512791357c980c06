// Left out of the build (see the README): MainWindow members from MainWindow.8.xaml.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cydario.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Cydario.Desktop;

public partial class MainWindow
{
  private void OpenThreadComposerActions(Button button, ThreadReadScope scope)
  {
    // No menu while replies are disallowed or a reply is still sending.
    if (!scope.Current() || !_threadReplyAllowed || scope.ReplySending) return;
    var menu = new ContextMenu
    {
      PlacementTarget = button,
      Placement = System.Windows.Controls.Primitives.PlacementMode.Top
    };
    if (scope.ChooseAttachments is { } choose)
      AddMenu(menu, Localization.T("选择发送的附件"), async () => await Safe(choose));
    if (CanCreatePoll(scope.Channel)) AddMenu(menu, Localization.T("创建投票"),
      () =>
      {
        // Checked again at click time, because the menu can stay open while the thread or the
        // reply permission changes.
        if (scope.Current() && _threadReplyAllowed)
        {
          // Private discussions pass no root, so the poll targets only the channel.
          OpenPollComposer(scope.Private ? null : scope.Root, scope.Channel);
        }
      });
    button.ContextMenu = menu;
    menu.IsOpen = true;
  }
}
