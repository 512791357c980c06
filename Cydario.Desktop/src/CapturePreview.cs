using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cydario.Core;
using Cydario.Core.Media;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;

namespace Cydario.Desktop;

/// <summary>
/// Window sources are previewed as a DWM thumbnail that the owner window draws over this element's
/// area, and monitor sources as a scaled GDI snapshot image.
/// </summary>
internal sealed class CapturePreview : Border, IDisposable
{
    [StructLayout(LayoutKind.Sequential)] struct NativePoint { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct NativeSize { public int Width, Height; }
    [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left, Top, Right, Bottom; }                   // DWM_THUMBNAIL_PROPERTIES (ordered)
    [StructLayout(LayoutKind.Sequential)] struct Properties
    {
        public uint Flags;
        public Rect Destination;
        public Rect Source;
        public byte Opacity;
        [MarshalAs(UnmanagedType.Bool)] public bool Visible;
        [MarshalAs(UnmanagedType.Bool)] public bool ClientOnly;
    }

    [DllImport("dwmapi.dll")] static extern int DwmRegisterThumbnail(nint destination, nint source, out nint thumbnail);
    [DllImport("dwmapi.dll")] static extern int DwmUpdateThumbnailProperties(nint thumbnail, ref Properties properties);
    [DllImport("dwmapi.dll")] static extern int DwmQueryThumbnailSourceSize(nint thumbnail, out NativeSize size);
    [DllImport("dwmapi.dll")] static extern int DwmUnregisterThumbnail(nint thumbnail);
    [DllImport("user32.dll")] static extern bool IsWindow(nint handle);
    [DllImport("user32.dll")] static extern bool IsIconic(nint handle);
    [DllImport("user32.dll")] static extern bool ScreenToClient(nint handle, ref NativePoint point);
    [DllImport("user32.dll")] static extern nint GetDC(nint handle);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint handle, nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] static extern bool StretchBlt(nint dest, int x, int y, int width, int height, nint source, int sx, int sy, int sw, int sh, uint rop);

    internal static int ActiveThumbnails { get; private set; }                                                    // DWM handle count
    internal bool HasPreview => _thumbnail != 0 || _image.Source != null;

    readonly CaptureSource _source;
    readonly FrameworkElement _viewport;
    readonly Image _image = new() { Stretch = Stretch.Uniform };
    readonly TextBlock _label;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    nint _thumbnail;
    bool _disposed;
    DateTime _lastScreen;

    public CapturePreview(CaptureSource source, FrameworkElement viewport)
    {
        _source = source;
        _viewport = viewport;
        Height = 112;
        ClipToBounds = true;
        SetResourceReference(BackgroundProperty, "RailBrush");
        _label = UiKit.Text(Localization.T("正在加载预览…"), 11, "#949BA4");
        _label.HorizontalAlignment = HorizontalAlignment.Center;
        _label.VerticalAlignment = VerticalAlignment.Center;
        _label.Margin = new Thickness(8);
        Child = new Grid { Children = { _label, _image } };
        IsHitTestVisible = false;
        // Once Unloaded has disposed the control, loading it again clears _disposed, so the timer
        // and updates resume until the next Unloaded disposes it again.
        Loaded += (_, _) => { _disposed = false; _timer.Start(); Update(); };
        Unloaded += (_, _) => Dispose();
        // The DWM thumbnail sits at fixed client coordinates of the owner window and does not move
        // with the WPF visual, so it is repositioned after every layout pass, such as on scrolling
        // or resizing.
        LayoutUpdated += (_, _) => UpdateWindow();
        _timer.Tick += (_, _) => Update();
    }

    void ReleaseThumbnail()
    {
        if (_thumbnail == 0) return;
        DwmUnregisterThumbnail(_thumbnail);
        _thumbnail = 0;
        ActiveThumbnails--;
    }

    /// <summary>
    /// Converts an element-local rectangle to the owner's client coordinates in device pixels,
    /// which DWM expects. PointToScreen already applies DPI scaling, and the casts truncate
    /// fractions.
    /// </summary>
    Rect ToNative(RectangleGeometry geometry, Window owner)
    {
        var area = geometry.Rect;
        var origin = PointToScreen(area.TopLeft);
        var bottom = PointToScreen(area.BottomRight);
        var start = new NativePoint { X = (int)origin.X, Y = (int)origin.Y };
        var end = new NativePoint { X = (int)bottom.X, Y = (int)bottom.Y };
        var handle = new WindowInteropHelper(owner).Handle;
        ScreenToClient(handle, ref start);
        ScreenToClient(handle, ref end);
        return new Rect { Left = start.X, Top = start.Y, Right = end.X, Bottom = end.Y };
    }

    void Update()
    {
        if (_disposed || !IsLoaded || !IsVisible) return;
        if (!_source.IsMonitor) { UpdateWindow(); return; }
        // The timer ticks every 350 ms, but screen snapshots are taken at most once every 2
        // seconds. Window thumbnails are updated on every tick.
        if (DateTime.UtcNow - _lastScreen < TimeSpan.FromSeconds(2)) return;
        _lastScreen = DateTime.UtcNow;
        try
        {
            _image.Source = Snapshot(_source, 320);
            _label.Visibility = _image.Source == null ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { _label.Text = Localization.T("暂时无法预览，仍可选择共享"); }
    }

    void UpdateWindow()
    {
        if (_source.IsMonitor || _disposed || !IsLoaded || ActualWidth <= 0) return;
        // A minimized owner, or a closed or minimized source window, leaves nothing useful to
        // draw, so the thumbnail is released and the label explains why.
        if (Window.GetWindow(this) is not { } owner || !IsVisible || owner.WindowState == WindowState.Minimized
            || !IsWindow(_source.Handle) || IsIconic(_source.Handle))
        {
            ReleaseThumbnail();
            _label.Visibility = Visibility.Visible;
            _label.Text = Localization.T("窗口已最小化或关闭，开始前请还原");
            return;
        }
        // DWM draws the thumbnail above the window's content and ignores WPF clipping. The
        // destination is therefore cut down to the viewport and every clipping ancestor, so the
        // thumbnail cannot paint outside the scrolled area.
        var visible = new System.Windows.Rect(0, 0, ActualWidth, ActualHeight);
        visible.Intersect(_viewport.TransformToVisual(this).TransformBounds(new System.Windows.Rect(0, 0, _viewport.ActualWidth, _viewport.ActualHeight)));
        for (var parent = VisualTreeHelper.GetParent(this); parent != null && parent != owner; parent = VisualTreeHelper.GetParent(parent))
            if (parent is FrameworkElement element && (element.ClipToBounds || parent is ScrollViewer))
                visible.Intersect(element.TransformToVisual(this).TransformBounds(new System.Windows.Rect(0, 0, element.ActualWidth, element.ActualHeight)));
        if (visible.IsEmpty || visible.Height < 1) { ReleaseThumbnail(); return; }
        if (_thumbnail == 0)
        {
            // On failure the out handle is reset to 0, so ReleaseThumbnail and ActiveThumbnails
            // never see a handle that was not registered.
            if (DwmRegisterThumbnail(new WindowInteropHelper(owner).Handle, _source.Handle, out _thumbnail) != 0)
            {
                _thumbnail = 0;
                _label.Text = Localization.T("暂时无法预览，仍可选择共享");
                return;
            }
            // The count rises only after a successful registration and falls only in
            // ReleaseThumbnail when a handle was held.
            ActiveThumbnails++;
        }
        if (DwmQueryThumbnailSourceSize(_thumbnail, out var source) != 0 || source.Width <= 0 || source.Height <= 0)
        {
            ReleaseThumbnail();
            _label.Visibility = Visibility.Visible;
            _label.Text = Localization.T("暂时无法预览，仍可选择共享");
            return;
        }
        // Uniform fit, centred. For a 200x112 element and a 1920x1080 source, scale = min(0.1042,
        // 0.1037) = 0.1037, which gives a 199.1x112 image with a 0.44 left margin.
        var scale = Math.Min(ActualWidth / source.Width, ActualHeight / source.Height);
        var image = new System.Windows.Rect((ActualWidth - source.Width * scale) / 2, (ActualHeight - source.Height * scale) / 2,
            source.Width * scale, source.Height * scale);
        // Only the clipped part of the letterboxed image is shown. Its source rectangle maps back
        // through the scale, so a visible top clipped 20 units into the image starts about 193
        // source pixels down.
        visible.Intersect(image);
        if (visible.IsEmpty) { ReleaseThumbnail(); return; }
        var properties = new Properties
        {
            Flags = 0x1F,
            Opacity = 255,
            Visible = true,
            ClientOnly = false,
            Destination = ToNative(new RectangleGeometry(visible), owner),
            Source = new Rect
            {
                Left = (int)((visible.Left - image.Left) / scale),
                Top = (int)((visible.Top - image.Top) / scale),
                Right = (int)((visible.Right - image.Left) / scale),
                Bottom = (int)((visible.Bottom - image.Top) / scale)
            }
        };
        if (DwmUpdateThumbnailProperties(_thumbnail, ref properties) == 0)
            _label.Visibility = Visibility.Collapsed;
        else
        {
            ReleaseThumbnail();
            _label.Visibility = Visibility.Visible;
            _label.Text = Localization.T("暂时无法预览，仍可选择共享");
        }
    }

    internal static BitmapSource? Snapshot(CaptureSource source, int width = 320)
    {
        var (x, y, captureWidth, captureHeight) = CaptureSources.Bounds(source);
        // The capture's aspect ratio is kept. A 1920x1080 source at width 320 gives a height of
        // 180, and the result is never below 1.
        var height = Math.Max(1, (int)((double)width * captureHeight / captureWidth));
        var screen = GetDC(0);
        if (screen == 0) return null;
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        nint old = 0;
        try
        {
            if (memory == 0 || bitmap == 0) return null;
            // The bitmap is selected into the memory DC only after both handles are checked. The
            // finally block restores the previous object before deleting the bitmap.
            old = SelectObject(memory, bitmap);
            if (!StretchBlt(memory, 0, 0, width, height, screen, x, y, captureWidth, captureHeight, 0x00CC0020)) return null; // SRCCOPY
            var output = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            output.Freeze();
            return output;
        }
        finally
        {
            if (old != 0) SelectObject(memory, old);
            if (bitmap != 0) DeleteObject(bitmap);
            if (memory != 0) DeleteDC(memory);
            // The screen DC is released on every path after a successful GetDC.
            ReleaseDC(0, screen);
        }
    }

    public void Dispose()
    {
        // Safe to call repeatedly, since Unloaded can fire after an explicit Dispose.
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        ReleaseThumbnail();
        _image.Source = null;
    }
}
