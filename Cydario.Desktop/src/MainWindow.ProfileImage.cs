/*
 * Lets the user pick an image file, crop it in a modal, upload it and store the resulting asset id
 * through a caller-supplied save step. ChangeProfileImage turns a route into that save step,
 * ChangeImageAsync runs dialog, crop, upload and save in order, and CropProfileImageAsync turns
 * the modal's buttons into an awaitable result. The server connection is captured before the
 * awaits and checked again later, so a switched connection aborts with an IOException instead of
 * saving to the wrong place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Win32;
using SIPSorceryMedia.Abstractions;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{

    private Task<BitmapSource> ChangeProfileImage(string route)
    {
        // Only the "users.changeAvatar" route gets a square crop; any other route is cropped as a
        // wide banner.
        return ChangeImageAsync(route == "users.changeAvatar", id => _server.MutateAsync(route, new { assetId = id }));
    }
    private async Task<BitmapSource> ChangeImageAsync(bool square, Func<string, Task> save)
    {
        var dialog = new OpenFileDialog { Title = Localization.T("选择图片"), Filter = Localization.T("图片|*.png;*.jpg;*.jpeg;*.webp;*.gif") };
        if (dialog.ShowDialog(this) != true) return null;
        var connection = _server;
        var original = await ReadProfileImageAsync(dialog.FileName);
        var animated = Path.GetExtension(dialog.FileName).Equals(".gif", StringComparison.OrdinalIgnoreCase);
        var choice = await CropProfileImageAsync(original, square, animated);
        if (choice == null) return null;
        // Checked after cropping and before uploading, because the modal can stay open while the
        // connection changes or drops.
        if (_server != connection || connection?.Connected != true) throw new IOException(Localization.T("连接已改变，请重新选择图片。"));
        // With "use original" no temp file is made, so the picked file is uploaded unchanged.
        var temp = choice.Value.original ? null : Path.Combine(Path.GetTempPath(), "cydario-crop-" + Guid.NewGuid().ToString("N") + (animated ? ".gif" : ".png"));
        // The finally block deletes the temp crop even when export, upload or save throws.
        try
        {
            // GIFs are re-exported with the crop rectangle to keep the animation; other images are
            // saved as a PNG of the exported bitmap.
            if (temp != null && animated) await ExportAnimatedCropAsync(dialog.FileName, temp, choice.Value.crop, square ? ImageCropSize.Avatar : ImageCropSize.WideBanner);
            else if (temp != null) { var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(choice.Value.image)); using var file = File.Create(temp); encoder.Save(file); }
            var id = await UploadAsync(temp ?? dialog.FileName);
            // Compares only the connection object, so an image uploaded to one server is never
            // saved against another.
            if (_server != connection) throw new IOException(Localization.T("连接已改变，未替换资料图片。"));
            await save(id); Notice(Localization.T("图片已更新。"));
            return choice.Value.image;
        }
        finally { if (temp != null && File.Exists(temp)) File.Delete(temp); }
    }
    private Task<(bool original, BitmapSource image, ImageCrop crop)?> CropProfileImageAsync(
        BitmapSource bitmap, bool avatar, bool animated)
    {
        // Continuations run asynchronously, so the awaiting code does not run inline inside a
        // button handler before CloseModal.
        var completion = new TaskCompletionSource<(bool original, BitmapSource image, ImageCrop crop)?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var panel = (Panel)OpenModal(avatar ? Localization.T("调整头像") : Localization.T("调整横幅"), 600);
        // Any other way of closing the modal yields null; after a button has set a result, this
        // TrySetResult is ignored.
        _modalClosed = () => completion.TrySetResult(null);
        panel.Children.Add(UiKit.Text(Localization.T("拖动图片调整位置，滚轮或下方滑块缩放。"), 13, "#B5BAC1", false));
        var editor = new ImageCropSurface(bitmap, avatar) { Margin = new Thickness(0, 16, 0, 12) };
        panel.Children.Add(editor);
        var zoom = new Slider { Minimum = 1, Maximum = 4, Value = 1, SmallChange = 0.1, LargeChange = 0.5 };
        System.Windows.Automation.AutomationProperties.SetName(zoom, Localization.T("图片缩放"));
        panel.Children.Add(zoom);
        // The tolerance stops the slider and the editor's ZoomChanged from updating each other in
        // a loop.
        zoom.ValueChanged += (_, _) => { if (Math.Abs(editor.Zoom - zoom.Value) > 0.001) editor.Zoom = zoom.Value; };
        editor.ZoomChanged += value => zoom.Value = value;
        panel.Children.Add(UiKit.Text(Localization.T(animated ? "裁切会保留 GIF 动画，处理可能需要片刻。" : "裁切保存为静态图片；使用原图可保留动图。"), 11, "#949BA4", false));
        var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        panel.Children.Add(actions);
        UiKit.Button(actions, Localization.T("重置"), () => { editor.Reset(); return Task.CompletedTask; }, false);
        UiKit.Button(actions, Localization.T("取消"), () => { CloseModal(); return Task.CompletedTask; }, false);
        UiKit.Button(actions, Localization.T("使用原图"), () =>
        {
            completion.TrySetResult((true, bitmap, editor.Crop)); CloseModal(); return Task.CompletedTask;
        }, false);
        UiKit.Button(actions, Localization.T("保存裁切"), () =>
        {
            completion.TrySetResult((false, editor.Export(), editor.Crop)); CloseModal(); return Task.CompletedTask;
        });
        return completion.Task;
    }
}
