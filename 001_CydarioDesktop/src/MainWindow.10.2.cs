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
    private void FillThemes(WrapPanel p)
    {
        p.Children.Clear();
        var cards=new Dictionary<string,Border>();
        foreach(var m in new[]{(Key:"dark",Name:T("暗夜"),A:"#171923",B:"#1E1F22",C:"#5865F2"),(Key:"light",Name:T("浅色"),A:"#FFFFFF",B:"#F4F6F8",C:"#5865F2"),(Key:"purple",Name:T("紫罗兰"),A:"#15111F",B:"#201A31",C:"#9B7BFF"),(Key:"dynamic",Name:T("天空动态"),A:"#102334",B:"#082031",C:"#38BDF8")})
        {
            // Each colour falls back to transparent if UiKit.Brush returns a non-solid brush.
            var card=new Border{Width=108,Height=74,Margin=new(0,0,8,8),CornerRadius=new(8),BorderBrush=m.Key==_settings.Theme?UiKit.Brush("#5865F2"):Brushes.Transparent,BorderThickness=new(2),Background=new LinearGradientBrush{GradientStops={new GradientStop(UiKit.Brush(m.A) is SolidColorBrush sa?sa.Color:Colors.Transparent,0),new GradientStop(UiKit.Brush(m.B) is SolidColorBrush sb?sb.Color:Colors.Transparent,0.7),new GradientStop(UiKit.Brush(m.C) is SolidColorBrush sc?sc.Color:Colors.Transparent,1)}}};
            var panel=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
            panel.Children.Add(new Border{Width=22,Height=22,CornerRadius=new(11),Background=UiKit.Brush(m.C)});
            var check=new TextBlock{Text="✓",Foreground=m.Key=="light"?UiKit.Brush("#111827"):Brushes.White,FontWeight=System.Windows.FontWeights.Bold,Margin=new(7,0,0,0),Visibility=m.Key==_settings.Theme?Visibility.Visible:Visibility.Hidden};panel.Children.Add(check);
            // The dictionary is filled as cards are built. By the time any card is clicked, every
            // card is in it, so all borders can be restyled.
            card.Child=panel;card.MouseLeftButtonUp+=(_,_)=>{_settings.Theme=m.Key;ThemePalette.Apply(m.Key);_settings.Save();foreach(var c in cards)c.Value.BorderBrush=c.Key==_settings.Theme?UiKit.Brush("#5865F2"):Brushes.Transparent;};cards[m.Key]=card;p.Children.Add(card);
        }
        p.Children.Add(UiKit.Check(T("启动时自动登录"),_settings.RememberLogin,v=>_settings.RememberLogin=v));
    }
    private async Task LoadCameraDevicesAsync(ComboBox selected,TextBlock status,int generation)
    {
        try
        {
            var devices=await CameraDevices.ListAsync();
            // The form may be rebuilt while the device list loads, which changes the generation. A
            // stale result is dropped so it never overwrites the newer form.
            if(generation!=_settingsFormGeneration)return;
            var chosen=(selected.SelectedItem as AudioDevice)?.Id??"";
            var items=new List<AudioDevice>{new("",T("默认摄像头"))};
            items.AddRange(devices.Select(name=>new AudioDevice(name,name)));
            // A saved camera that is no longer connected stays in the list and is marked, so the
            // stored choice is not lost.
            if(chosen.Length>0&&!devices.Contains(chosen))items.Add(new(chosen,chosen+T("（未连接）")));
            // First cannot fail: an empty id matches the default entry, and any other chosen id is
            // in the list either from devices or from the line above.
            selected.ItemsSource=items;selected.SelectedItem=items.First(d=>d.Id==chosen);
            status.Text=devices.Count==0?T("未检测到摄像头。连接设备后可刷新列表。"):F("已检测到 {0} 个摄像头；下次开启视频时使用所选设备。",devices.Count);
        }
        catch(Exception ex)
        {
            // Only the current form shows the error, but every failure is still logged.
            if(generation==_settingsFormGeneration)status.Text=T("暂时无法获取摄像头，请刷新重试。");
            AppLog.Write("camera-devices",ex.Message);
        }
    }
}
