// Left out of the build (see the README): MainWindow members from MainWindow.CategoryPermissions.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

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
}
