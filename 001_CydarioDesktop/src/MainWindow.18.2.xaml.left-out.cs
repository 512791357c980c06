// Left out of the build (see the README): MainWindow members from MainWindow.18.2.xaml.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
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
public partial class MainWindow
{
      private void OpenCommunityCurrentMembers(CommunityItem community) => _ = Safe(async () => { ((Selector)CommunityList).SelectedItem = community; var channel = (await LoadTextChannelsAsync()).Cast<ChannelItem>().FirstOrDefault(c => !Json.Bool(c.Raw["isDm"], false) && Json.Int(c.Raw["communityId"], 0) == community.Id); if (channel is null) { Status(Localization.T("服务器没有可访问的聊天频道")); return; } await LoadChannelAsync(channel); ShowMemberList(true); });
}
}
