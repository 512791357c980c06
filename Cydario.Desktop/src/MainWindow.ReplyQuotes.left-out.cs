// Left out of the build (see the README): MainWindow members from MainWindow.ReplyQuotes.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Completes with null on Cancel or any other close of the modal. "Use original" gives (true,
    /// the untouched bitmap, the current crop), and "Save crop" gives (false, the exported image,
    /// the current crop). Continuations run asynchronously, so the caller's code does not run
    /// inside the button handler or CloseModal.
    /// </summary>
    Task<(bool Original, BitmapSource Image, ImageCrop Crop)?> CropProfileImageAsync(
        BitmapSource bitmap, ImageCropSize size, bool animated)
    {
        var completion = new TaskCompletionSource<(bool Original, BitmapSource Image, ImageCrop Crop)?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var panel = OpenModal(size == ImageCropSize.Avatar
            ? T("调整头像") : T("调整横幅"), 600);
        // The buttons below set their result before calling CloseModal. When this close callback
        // then fires, TrySetResult(null) does nothing, because the first result wins.
        _modalClosed = () => completion.TrySetResult(null);
        panel.Children.Add(UiKit.Text(T("拖动图片调整位置，滚轮或下方滑块缩放。"), 13, "#B5BAC1", false));
        var editor = new ImageCropSurface(bitmap, size) { Margin = new Thickness(0, 16, 0, 12) };
        panel.Children.Add(editor);
        var zoom = new Slider
        {
            Minimum = 1, Maximum = 4, Value = 1, SmallChange = .1, LargeChange = .5
        };
        AutomationProperties.SetName(zoom, T("图片缩放"));
        panel.Children.Add(zoom);
        // Keeps the slider (range 1 to 4) and the editor in step in both directions. When the
        // editor reports a zoom, the slider is set to it, and the .001 tolerance stops that change
        // from being written back to the editor.
        zoom.ValueChanged += (_, _) => { if (Math.Abs(editor.Zoom - zoom.Value) > .001) editor.Zoom = zoom.Value; };
        editor.ZoomChanged += value => zoom.Value = value;
        panel.Children.Add(UiKit.Text(
            T(animated ? "裁切会保留 GIF 动画，处理可能需要片刻。" : "裁切保存为静态图片；使用原图可保留动图。"),
            11, "#949BA4", false));
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        panel.Children.Add(buttons);
        UiKit.Button(buttons, T("重置"), () => { editor.Reset(); return Task.CompletedTask; }, false);
        UiKit.Button(buttons, T("取消"), () => { CloseModal(); return Task.CompletedTask; }, false);
        UiKit.Button(buttons, T("使用原图"), () =>
        {
            completion.TrySetResult((true, bitmap, editor.Crop));
            CloseModal();
            return Task.CompletedTask;
        }, false);
        UiKit.Button(buttons, T("保存裁切"), () =>
        {
            completion.TrySetResult((false, editor.Export(), editor.Crop));
            CloseModal();
            return Task.CompletedTask;
        });
        return completion.Task;
    }
}
