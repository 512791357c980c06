/*
 * Switches the window into direct-message view and opens conversations with members. Each load
 * takes a new navigation generation, so a load overtaken by a newer navigation while the social
 * refresh is awaited stops before it changes the selection. The two-argument open asks the server
 * to open a conversation, then loads the list on the returned channel.
 */
using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using Path = System.IO.Path;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
  private async Task LoadDirectMessagesAsync(int? destination)
  {
    if(_server is null)return;
    int intent=++_socialNavigationGeneration;
    RememberComposerDraft();
    await RefreshSocialAsync();
    if(intent!=_socialNavigationGeneration)return;
    _communityId=0;
    CommunityList.SelectedItem=null;
    PopulateDirectChannels();
    // With no destination, this keeps the current channel if it is a direct channel, or else takes
    // the first one. With a destination, only that exact id matches.
    var channel=destination is null?_vm.Channels.FirstOrDefault(c=>c.Id==_channelId)??_vm.Channels.FirstOrDefault():_vm.Channels.FirstOrDefault(c=>c.Id==destination);
    if(channel is null){await ShowFriendsAsync();return;}
    SetHomeShell(true);
    await SelectChannelAsync(channel);
    RefreshSocialRows();
  }
  private async Task OpenDmAsync(MemberItem member)
  {
    if(_server is null||member.Id==_ownId)return;
    await Safe(()=>OpenDirectMessageAsync(member),false);
  }
  /// <summary>
  /// The direct-conversation entry's open: dms.open for the member, then the list opens on the
  /// conversation while current still holds. Returns whether it was opened.
  /// </summary>
  private async Task<bool> OpenDmAsync(MemberItem member,Func<bool> current)
  {
    if(_server is not {} connection||member.Id==_ownId||!current())return false;
    var notice=await connection.MutateAsync("dms.open",new{accountId=member.Id});
    if(!current())return false;
    // A null reply loads with no destination, so the current or first conversation is selected.
    await LoadDirectMessagesAsync(notice is null?null:Json.Int(notice["channelId"],0));
    return true;
  }
}
