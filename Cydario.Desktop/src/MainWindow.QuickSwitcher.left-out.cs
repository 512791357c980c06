// Left out of the build (see the README): MainWindow members from MainWindow.QuickSwitcher.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop
{
public partial class MainWindow
{
      private void OpenCommunityCurrentMembers(CommunityItem community) => _ = Safe(async () => { ((Selector)CommunityList).SelectedItem = community; var channel = (await LoadTextChannelsAsync()).Cast<ChannelItem>().FirstOrDefault(c => !Json.Bool(c.Raw["isDm"], false) && Json.Int(c.Raw["communityId"], 0) == community.Id); if (channel is null) { Status(Localization.T("服务器没有可访问的聊天频道")); return; } await LoadChannelAsync(channel); ShowMemberList(true); });
}
}
