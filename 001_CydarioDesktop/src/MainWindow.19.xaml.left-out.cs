// Left out of the build (see the README): MainWindow members from MainWindow.19.xaml.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Cydario.Core;
using Cydario.Core.Media;
using static Cydario.Core.Localization;
using PointI = System.Drawing.Point;
using PointF = System.Windows.Point;
using RectI = System.Drawing.Rectangle;

namespace Cydario.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Needs both MANAGE_USERS and VIEW_USER_SENSITIVE_DATA. It opens a details drawer, loads up to
    /// 50 sessions, and pages further back with the nextBeforeEventId cursor from each response.
    /// </summary>
    async Task ShowRecentLoginsAsync(int userId)
    {
        if (!Can("MANAGE_USERS") || !Can("VIEW_USER_SENSITIVE_DATA")) return;
        var panel = OpenDrawer(T("登录历史"), "details");
        var context = CaptureSurfaceContext();
        UiKit.Heading(panel, UserName(userId));
        var status = UiKit.Text("", 12);
        panel.Children.Add(status);
        var rows = new StackPanel();
        panel.Children.Add(rows);
        // busy, revision and next are shared by Load and the access refresher below. The refresher
        // is stored in a field, so it reads this drawer's locals until another call replaces it.
        bool busy = false;
        long revision = 0;
        var refresh = new Button { Content = T("刷新记录"), Margin = new Thickness(0, 10, 0, 0) };
        var more = new Button { Content = T("加载更多"), Margin = new Thickness(0, 10, 0, 0), IsEnabled = false };
        int? next = null;
        refresh.Click += async (_, _) => await Load(false);
        more.Click += async (_, _) => await Load(true);
        panel.Children.Add(refresh);
        panel.Children.Add(more);
        _refreshRecentLoginAccess = () =>
        {
            // Refresh needs no load in progress, a connected server and MANAGE_USERS. "Load more"
            // also needs a positive cursor.
            refresh.IsEnabled = !busy && _server?.Connected == true && Can("MANAGE_USERS");
            more.IsEnabled = refresh.IsEnabled && next is > 0;
        };
        UiKit.Button(panel, T("返回成员管理"), async () => await ShowManageAsync("users"), false);
        await Load(false);

        async Task Load(bool append)
        {
            // The busy check ignores clicks while a load is running. The permission and drawer
            // checks are repeated because both can change between clicks.
            if (busy || _server is null || !context.DrawerCurrent(this)
                || !Can("MANAGE_USERS") || !Can("VIEW_USER_SENSITIVE_DATA")) return;
            // Each load takes a new revision, so a response that arrives after a newer load has
            // started can be recognized and dropped.
            busy = true; long token = ++revision; _refreshRecentLoginAccess();
            try
            {
                var body = new JsonObject
                {
                    ["limit"] = 50
                };
                // The cursor is sent only for append loads that have a positive next id. A refresh
                // always asks for the newest page.
                if (append && next is > 0) body["beforeEventId"] = next.Value;
                var result = (await _server.QueryAsync("users.sessions", body)).AsObject();
                // Results are discarded if a newer load started or the drawer was replaced during
                // the await.
                if (token != revision || !context.DrawerCurrent(this)) return;
                if (!append) rows.Children.Clear();
                // The selector reads each item's eventId, and passes null when the item is not an
                // object or has no eventId.
                Retain(result,
                    item => Json.Int(item is JsonObject o && o.TryGetPropertyValue("eventId", out var id) ? id : null));
                foreach (var item in Json.Arr(result["items"]))
                {
                    var record = item as JsonObject;
                    // A missing or unparsable createdAt leaves created at DateTime.MinValue.
                    // Parsing uses the current culture.
                    DateTime.TryParse(Json.Str(record?["createdAt"]), out var created);
                    rows.Children.Add(UiKit.Text(
                        $"{created}  {Json.Str(record?["address"])}"));
                }
                // A missing or non-integer nextBeforeEventId clears the cursor, which keeps "Load
                // more" disabled.
                next = result["nextBeforeEventId"] is JsonValue v && v.TryGetValue(out int n) ? n : null;
                // The count covers only the items in this response. After appending a second page
                // of 50, it still reads 50.
                status.Text = T("已显示 ") + Json.Arr(result["items"]).Count + T(" 条");
            }
            catch (Exception ex) { if (token == revision) Warn(ex, "加载登录历史"); }
            finally
            {
                // Only the newest load clears busy, so an older load finishing cannot re-enable
                // the buttons under a newer one.
                if (token == revision) { busy = false; _refreshRecentLoginAccess(); }
            }
        }
    }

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
