/*
 * Builds three parts of the main window's settings and category UI: a grid of clickable theme
 * cards with an auto-login checkbox, a camera-device list that is loaded asynchronously, and a
 * dialog that edits a category's permission template. The permission dialog loads the template
 * from the server once and deep-clones it. Nested local functions then rewrite per-target
 * allow/deny lists in that copy as the combo boxes change, and only the Save action sends the copy
 * back and refreshes the structure. Camera loading compares a generation number passed by the
 * caller with _settingsFormGeneration, so a reply that belongs to an older form does not touch the
 * current one.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cydario.Core;
using Cydario.Core.Media;
using static Cydario.Core.Localization;
using Brushes = System.Windows.Media.Brushes;
using StackPanel = System.Windows.Controls.StackPanel;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Clears the panel first so repeated calls do not duplicate cards. Every click handler
    /// captures the cards and marks dictionaries, so one click restyles all cards, not just the
    /// clicked one.
    /// </summary>
    private void FillThemes(WrapPanel p)
    {
        p.Children.Clear();
        var cards=new Dictionary<string,Border>();
        var marks=new Dictionary<string,TextBlock>();
        // Each tuple holds a theme key, a localized label and three colours used as gradient stops
        // at 0, 0.7 and 1; C also fills the round swatch.
        foreach(var m in new[]{(Key:"dark",Name:T("暗夜"),A:"#171923",B:"#1E1F22",C:"#5865F2"),(Key:"light",Name:T("浅色"),A:"#FFFFFF",B:"#F4F6F8",C:"#5865F2"),(Key:"purple",Name:T("紫罗兰"),A:"#15111F",B:"#201A31",C:"#9B7BFF"),(Key:"dynamic",Name:T("天空动态"),A:"#102334",B:"#082031",C:"#38BDF8")})
        {
            // Any stop colour that UiKit.Brush does not return as a SolidColorBrush falls back to
            // Transparent.
            var card=new Border{Width=108,Height=74,Margin=new(0,0,8,8),CornerRadius=new(8),BorderBrush=m.Key==_settings.Theme?UiKit.Brush("#5865F2"):Brushes.Transparent,BorderThickness=new(2),Background=new LinearGradientBrush{GradientStops={new GradientStop(UiKit.Brush(m.A) is SolidColorBrush sa?sa.Color:Colors.Transparent,0),new GradientStop(UiKit.Brush(m.B) is SolidColorBrush sb?sb.Color:Colors.Transparent,0.7),new GradientStop(UiKit.Brush(m.C) is SolidColorBrush sc?sc.Color:Colors.Transparent,1)}}};
            var panel=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
            panel.Children.Add(new Border{Width=22,Height=22,CornerRadius=new(11),Background=UiKit.Brush(m.C)});
            // The checkmark is Hidden rather than Collapsed, so it keeps its space and the swatch
            // stays in the same place whether or not the theme is selected.
            var check=new TextBlock{Text="✓",Foreground=m.Key=="light"?UiKit.Brush("#111827"):Brushes.White,FontWeight=System.Windows.FontWeights.Bold,Margin=new(7,0,0,0),Visibility=m.Key==_settings.Theme?Visibility.Visible:Visibility.Hidden};panel.Children.Add(check);marks[m.Key]=check;
            // A click applies the palette at once and saves the settings. It then recomputes the
            // border and checkmark of every card from _settings.Theme.
            card.Child=panel;card.MouseLeftButtonUp+=(_,_)=>{_settings.Theme=m.Key;ThemePalette.Apply(m.Key);_settings.Save();foreach(var c in cards)c.Value.BorderBrush=c.Key==_settings.Theme?UiKit.Brush("#5865F2"):Brushes.Transparent;foreach(var c in marks)c.Value.Visibility=c.Key==_settings.Theme?Visibility.Visible:Visibility.Hidden;};cards[m.Key]=card;p.Children.Add(card);
        }
        p.Children.Add(UiKit.Check(T("启动时自动登录"),_settings.RememberLogin,v=>_settings.RememberLogin=v));
    }
    /// <summary>
    /// Fills the camera ComboBox with a default entry plus each device that CameraDevices reports,
    /// then shows the count in status.
    /// </summary>
    private async Task LoadCameraDevicesAsync(ComboBox selected,TextBlock status,int generation)
    {
        try
        {
            var devices=await CameraDevices.ListAsync();
            // Drops the result if the form was rebuilt while the query ran, because these controls
            // belong to an older form.
            if(generation!=_settingsFormGeneration)return;
            // The selection is read after the await, so a choice made during the query is kept; an
            // empty Id means the default camera.
            var chosen=(selected.SelectedItem as AudioDevice)?.Id??"";
            var items=new List<AudioDevice>{new("",T("默认摄像头"))};
            items.AddRange(devices.Select(name=>new AudioDevice(name,name)));
            // A saved device that is no longer listed stays as an extra entry with a not-connected
            // suffix, so the choice is not lost.
            if(chosen.Length>0&&!devices.Contains(chosen))items.Add(new(chosen,chosen+T("（未连接）")));
            // First always finds a match: chosen is empty (the default entry), is in devices, or
            // was added just above.
            selected.ItemsSource=items;selected.SelectedItem=items.First(d=>d.Id==chosen);
            status.Text=devices.Count==0?T("未检测到摄像头。连接设备后可刷新列表。"):F("已检测到 {0} 个摄像头；下次开启视频时使用所选设备。",devices.Count);
        }
        catch(Exception ex)
        {
            // The error is logged even for a stale form, but only the current form's status text
            // changes.
            if(generation==_settingsFormGeneration)status.Text=T("暂时无法获取摄像头，请刷新重试。");
            AppLog.Write("camera-devices",ex.Message);
        }
    }
    private async Task ShowCategoryPermissionsAsync(int categoryId,string name)
    {
        var data=await _server.QueryAsync("categories.getPermissions",new JsonObject{["categoryId"]=categoryId});
        // Cloning keeps edits local to the dialog until Save; a missing template starts as an
        // empty object.
        var template=(Json.Obj(data["template"])??new JsonObject()).DeepClone()!.AsObject();
        var privateChannel=new CheckBox{Content=T("私有频道"),IsChecked=Json.Bool(template["private"],false),Margin=new(0,14,0,0)};
        var kind=new ComboBox{Width=140,Height=38};foreach(var choice in new[]{T("@everyone"),T("社区"),T("指定用户"),T("角色")})kind.Items.Add(choice);kind.SelectedIndex=0;
        var checks=new StackPanel();
        // Maps the kind combo's index to the string stored in each target's kind field; any index
        // past 2 means role.
        string TargetKind()=>kind.SelectedIndex switch{0=>"everyone",1=>"community",2=>"user",_=>"role"};
        var target=new ComboBox{Width=240,Height=38,Margin=new(8,0,0,0),DisplayMemberPath="Name",SelectedValuePath="Id"};
        // Rebuilds the six Inherit/Allow/Deny selectors for the selected target from its entries
        // in the template.
        void FillTarget()
        {
            checks.Children.Clear();
            var selected=target.SelectedItem as Choice;if(selected==null)return;
            var targetKind=TargetKind();
            var targets=template["targets"] as JsonArray??new JsonArray();if(template["targets"]==null)template["targets"]=targets;
            var item=targets.OfType<JsonObject>().FirstOrDefault(i=>Json.Str(i["kind"])==targetKind&&Json.Int(i["id"])==selected.Id);
            // The everyone list is stored directly in template["everyone"]. Other lists sit under
            // permissions in the matching targets entry, which may not exist yet.
            var permissions=targetKind=="everyone"?template["everyone"]:item?["permissions"];
            foreach(var permission in new[]{"VIEW_CHANNEL","SEND_MESSAGES","JOIN","SPEAK","SHARE_SCREEN","WEBCAM"})
            {
                var state=Json.Arr(permissions).FirstOrDefault(p=>(p is null?null:Json.Str(p["permission"]))==permission);
                var choice=UiKit.Select(checks,BasePermissionLabel(permission),new[]{T("继承"),T("允许"),T("拒绝")},state==null?T("继承"):Json.Bool(state["allow"])?T("允许"):T("拒绝"));
                choice.SelectionChanged+=(_,_)=>{
                    // Looks the entry up again when the selection changes, because an earlier
                    // change may have replaced it in targets.
                    var current=targets.OfType<JsonObject>().FirstOrDefault(i=>Json.Str(i["kind"])==targetKind&&Json.Int(i["id"])==selected.Id);
                    // Copies every entry except this permission, then re-adds it only for Allow
                    // (index 1, allow true) or Deny (index 2, allow false). For example, switching
                    // SPEAK from Deny to Inherit leaves a list without SPEAK.
                    var source=Json.Arr(targetKind=="everyone"?template["everyone"]:current?["permissions"]).Where(p=>(p is null?null:Json.Str(p["permission"]))!=permission).Select(p=>p?.DeepClone()).ToArray();
                    var next=new JsonArray(source);
                    if(choice.SelectedIndex!=0)next.Add(new JsonObject{["permission"]=permission,["allow"]=choice.SelectedIndex==1});
                    if(targetKind=="everyone")template["everyone"]=next;
                    else
                    {
                        // The old entry is replaced rather than edited in place, and a target
                        // whose list becomes empty is removed from targets.
                        if(current!=null)targets.Remove(current);
                        if(next.Count>0)targets.Add(new JsonObject{["kind"]=targetKind,["id"]=selected.Id,["permissions"]=next});
                    }
                };
            }
        }
        void FillTargets()
        {
            var targetKind=TargetKind();
            // "everyone" has one pseudo-target with id 0. "community" lists the community roles
            // from the category query, while "role" lists the platform roles from the bootstrap
            // data.
            target.ItemsSource=targetKind switch{"everyone"=>new[]{new Choice(0,"@everyone")},"user"=>Json.Arr(data["memberIds"]).Select(id=>new Choice(Json.Int(id),UserName(Json.Int(id)))).ToArray(),"community"=>Json.Arr(data["roles"]).OfType<JsonObject>().Select(role=>new Choice(Json.Int(role["id"]),Json.Str(role["name"]))).ToArray(),_=>Json.Arr(_bootstrap?["roles"]).OfType<JsonObject>().Select(role=>new Choice(Json.Int(role["id"]),Json.Str(role["name"]))).ToArray()};
            // Selecting the first item raises target's SelectionChanged, which rebuilds the
            // selectors.
            target.SelectedIndex=0;
        }
        // The handlers are attached before the first FillTargets call, so the initial selection
        // also fills the checks panel.
        kind.SelectionChanged+=(_,_)=>FillTargets();target.SelectionChanged+=(_,_)=>FillTarget();FillTargets();
        var row=new StackPanel{Orientation=Orientation.Horizontal};row.Children.Add(kind);row.Children.Add(target);
        var body=new StackPanel();body.Children.Add(row);body.Children.Add(privateChannel);body.Children.Add(checks);
        await FormDialog(T("分类权限"),name,body,async()=>
        {
            // The private flag is read from the checkbox only when saving.
            template["private"]=privateChannel.IsChecked==true;
            // A clone is sent, so the request object does not take the dialog's template as its
            // child.
            await _server.MutateAsync("categories.updatePermissions",new JsonObject{["categoryId"]=categoryId,["template"]=template.DeepClone()});
            // The structure is reloaded after a successful save, before the notice is shown.
            await RefreshStructureAsync();Notice(T("分类权限已保存。"));
        },T("保存"));
    }
}
