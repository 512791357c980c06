// Left out of the build (see the README): copies of MainWindow members from MainWindow.6.2.xaml.cs
// that another file builds. Kept here unchanged so that no line of the first commit is lost.
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Cydario.Core;
using Cydario.Core.Media;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private async Task ExitInspectionAsync() {
        // The flag is cleared only after the server call returns; a failed call leaves inspection
        // marked active.
        if (!_inspectionActive) return; if (_server?.Connected==true) await _server.MutateAsync("communities.exitInspection"); _inspectionActive=false;
    }

    // ----- Local UI -----
    private void ShowSettings(string page="个人资料") {
        page = Localization.T(page);
        // An open settings panel with unsaved changes may refuse the switch; in that case nothing
        // changes.
        if (SettingsOverlay.Visibility == Visibility.Visible && !MayLeaveSettings()) return;
        CloseMemberCard();
        CloseModal();
        SettingsOverlay.Visibility=Visibility.Visible;SettingsHeading.Text=Localization.T("用户设置");SettingsNavigation.Children.Clear();SettingsSearch.Clear();
        // A group label is added each time the group changes, so pages of one group must be next
        // to each other in SettingsPages. The name is copied into a local so each button captures
        // its own page.
        string? lastGroup=null;foreach(var (name,group,_) in SettingsPages){if(lastGroup!=group){var label=UiKit.Text(group,11,"#949BA4",true);label.Margin=new Thickness(10,20,0,8);SettingsNavigation.Children.Add(label);lastGroup=group;}var n=name;UiKit.Button(SettingsNavigation,name,()=>{if(MayLeaveSettings())RenderSettings(n);return Task.CompletedTask;},page==name).Tag=name;}
        UiKit.Button(SettingsNavigation,Localization.T("退出登录"),async()=>{if(MayLeaveSettings()) await LogoutAsync();});
        RenderSettings(page);
        // Focuses the button for the opened page, found by its Tag.
        SettingsNavigation.Children.OfType<Button>().FirstOrDefault(b=>b.Tag as string==page)?.Focus();
    }
}
