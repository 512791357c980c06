// Left out of the build (see the README): MainWindow members from MainWindow.10.2.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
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
    private void FillCache(StackPanel p)
    {
        var usage=new TextBlock{Foreground=UiKit.Brush("#8A93A3")};p.Children.Add(usage);
        var status=new TextBlock{Text=T("图片缓存保存在本机，并按最近使用顺序限制在 256 MiB 内。"),Margin=new(0,8,0,0),Foreground=UiKit.Brush("#8A93A3")};
        // Bytes become MiB by dividing by 1048576. For example, 52428800 bytes shows as 50.00 MiB.
        void Refresh(){var use=MediaStore.ImageCacheUsage();usage.Text=$"{T("图片缓存")}: {use.Item1/1048576.0:F2} MiB / 256 MiB · {use.Item2} {T("个文件")}";}
        p.Children.Add(Act(T("清理图片缓存"),false,()=>{MediaStore.ClearImageCache();Refresh();status.Text=T("图片缓存已清理。后续浏览图片时会重新缓存。");return Task.CompletedTask;}));
        p.Children.Add(status);Refresh();
    }
    private async Task ShowCategoryPermissionsAsync(int categoryId,string name)
    {
        var data=await _server.QueryAsync("categories.permissions",new JsonObject{["categoryId"]=categoryId});
        // The clone keeps the handlers' edits off the server response. Every edit then writes into
        // this object until save.
        var template=(Json.Obj(data["template"])??new JsonObject()).DeepClone()!.AsObject();
        var privateChannel=new CheckBox{Content=T("私有频道"),IsChecked=Json.Bool(template["private"],false),Margin=new(0,14,0,0)};
        var kind=new ComboBox{Width=140,Height=38};foreach(var choice in new[]{T("@everyone"),T("社区"),T("指定用户"),T("角色")})kind.Items.Add(choice);kind.SelectedIndex=0;
        var checks=new StackPanel();
        string TargetKind()=>kind.SelectedIndex switch{0=>"everyone",1=>"community",2=>"user",_=>"role"};
        var target=new ComboBox{Width=240,Height=38,Margin=new(8,0,0,0),DisplayMemberPath="Name",SelectedValuePath="Id"};
        void FillTarget()
        {
            checks.Children.Clear();
            var selected=target.SelectedItem as Choice;if(selected==null)return;
            var targetKind=TargetKind();
            // A missing array is attached to the template so targets added later are saved with
            // it.
            var targets=template["targets"] as JsonArray??new JsonArray();if(template["targets"]==null)template["targets"]=targets;
            var item=targets.OfType<JsonObject>().FirstOrDefault(i=>Json.Str(i["kind"])==targetKind&&Json.Int(i["id"])==selected.Id);
            var permissions=targetKind=="everyone"?template["everyone"]:item?["permissions"];
            foreach(var permission in new[]{"VIEW_CHANNEL","SEND_MESSAGES","JOIN","SPEAK","SHARE_SCREEN","WEBCAM"})
            {
                var state=Json.Arr(permissions).FirstOrDefault(p=>(p is null?null:Json.Str(p["permission"]))==permission);
                var choice=UiKit.Select(checks,BasePermissionLabel(permission),new[]{T("继承"),T("允许"),T("拒绝")},state==null?T("继承"):Json.Bool(state["allow"])?T("允许"):T("拒绝"));
                choice.SelectionChanged+=(_,_)=>{
                    // The entry is looked up again on each change, because an earlier change may
                    // have replaced it with a new object.
                    var current=targets.OfType<JsonObject>().FirstOrDefault(i=>Json.Str(i["kind"])==targetKind&&Json.Int(i["id"])==selected.Id);
                    // Nodes are cloned because a JsonNode can have only one parent, and they are
                    // about to go into a new array.
                    var source=Json.Arr(targetKind=="everyone"?template["everyone"]:current?["permissions"]).Where(p=>(p is null?null:Json.Str(p["permission"]))!=permission).Select(p=>p?.DeepClone()).ToArray();
                    var next=new JsonArray(source);
                    // Index 0 means inherit and adds no entry. Index 1 means allow and index 2
                    // means deny.
                    if(choice.SelectedIndex!=0)next.Add(new JsonObject{["permission"]=permission,["allow"]=choice.SelectedIndex==1});
                    if(targetKind=="everyone")template["everyone"]=next;
                    else
                    {
                        if(current!=null)targets.Remove(current);
                        // When every permission is back to inherit, the target entry is dropped
                        // rather than kept empty.
                        if(next.Count>0)targets.Add(new JsonObject{["kind"]=targetKind,["id"]=selected.Id,["permissions"]=next});
                    }
                };
            }
        }
        void FillTargets()
        {
            var targetKind=TargetKind();
            // "everyone" has one pseudo-target with id 0. "community" lists roles from the
            // bootstrap data, while "role" lists roles from the category query.
            target.ItemsSource=targetKind switch{"everyone"=>new[]{new Choice(0,"@everyone")},"user"=>Json.Arr(data["memberIds"]).Select(id=>new Choice(Json.Int(id),UserName(Json.Int(id)))).ToArray(),"community"=>Json.Arr(_bootstrap?["roles"]).OfType<JsonObject>().Select(role=>new Choice(Json.Int(role["id"]),Json.Str(role["name"]))).ToArray(),_=>Json.Arr(data["roles"]).OfType<JsonObject>().Select(role=>new Choice(Json.Int(role["id"]),Json.Str(role["name"]))).ToArray()};
            // Selecting index 0 raises SelectionChanged and redraws the permission rows. An empty
            // list leaves nothing selected, so FillTarget clears the rows and returns.
            target.SelectedIndex=0;
        }
        // The first fill happens after the handlers are attached, so the first target's rows
        // appear straight away.
        kind.SelectionChanged+=(_,_)=>FillTargets();target.SelectionChanged+=(_,_)=>FillTarget();FillTargets();
        var row=new StackPanel{Orientation=Orientation.Horizontal};row.Children.Add(kind);row.Children.Add(target);
        var body=new StackPanel();body.Children.Add(row);body.Children.Add(privateChannel);body.Children.Add(checks);
        await FormDialog(T("分类权限"),name,body,async()=>
        {
            template["private"]=privateChannel.IsChecked==true;
            // The template is cloned because it is still attached to the open dialog's handlers.
            await _server.MutateAsync("categories.updatePermissions",new JsonObject{["categoryId"]=categoryId,["template"]=template.DeepClone()});
            await RefreshStructureAsync();Notice(T("分类权限已保存。"));
        },T("保存"));
    }
}
