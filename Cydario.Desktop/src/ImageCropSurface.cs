/*
 * Shows an image behind a frame, circular for avatars and 10:3 otherwise, and lets the user pan it
 * by dragging or with arrow keys and zoom it with the wheel. Position is stored as a zoom factor
 * and a center given in fractions of the image size. The pixel crop rectangle is always derived
 * from these through ImageCrop.Fit. Rendering and export both scale that crop to a target width,
 * so both show the same region.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cydario.Core;
namespace Cydario.Desktop;

public sealed class ImageCropSurface : FrameworkElement {
    readonly BitmapSource _image;
    readonly bool _avatar;
    Point? _drag;
    public event Action<double>? ZoomChanged;
    /// <summary>
    /// Centers are fractions of the image's width and height, so 0.5 is the middle.
    /// </summary>
    double _zoom = 1, _centerX = .5, _centerY = .5;
    public ImageCropSurface(BitmapSource image, bool avatar) { _image = image; _avatar = avatar; Height = 290; Focusable = true; Cursor = Cursors.SizeAll; AutomationProperties.SetName(this, Localization.T("图片裁切预览，拖动调整位置，方向键微调，滚轮缩放")); }
    /// <summary>
    /// The value is clamped to 1–4 and the center is re-derived before ZoomChanged fires, so
    /// listeners receive the clamped value.
    /// </summary>
    public double Zoom { get => _zoom; set { _zoom = Math.Clamp(value, 1, 4); ClampCenter(); InvalidateVisual(); ZoomChanged?.Invoke(_zoom); } }
    public ImageCrop Crop => ImageCrop.Fit(_image.PixelWidth, _image.PixelHeight, _avatar ? 1 : 10.0 / 3, Zoom, _centerX, _centerY);
    /// <summary>
    /// For a 400×290 non-avatar surface, the width is min(368, 258×10/3≈860) = 368 and the height
    /// is 110.4, centered on the surface.
    /// </summary>
    Rect Frame { get { var a = _avatar ? 1 : 10.0 / 3; var w = Math.Min(Math.Max(1, ActualWidth - 32), (ActualHeight - 32) * a); return new((ActualWidth - w) / 2, (ActualHeight - w / a) / 2, w, w / a); } }
    /// <summary>
    /// Stores the center of the rectangle that Fit returns, so any adjustment Fit makes to the
    /// rectangle becomes the new center.
    /// </summary>
    void ClampCenter() { var c = Crop; _centerX = (c.X + c.Width / 2) / _image.PixelWidth; _centerY = (c.Y + c.Height / 2) / _image.PixelHeight; }
    /// <summary>
    /// The center is set first so that ClampCenter in the Zoom setter starts from the middle.
    /// </summary>
    public void Reset() { _centerX = _centerY = .5; Zoom = 1; }
    protected override void OnRender(DrawingContext dc) {
        dc.PushClip(new RectangleGeometry(new(0, 0, ActualWidth, ActualHeight)));
        dc.DrawRectangle(UiKit.Brush("#1E1F22"), null, new(0, 0, ActualWidth, ActualHeight));
        var crop = Crop; var frame = Frame; var scale = frame.Width / crop.Width;
        dc.DrawImage(_image, new(frame.X - crop.X * scale, frame.Y - crop.Y * scale, _image.PixelWidth * scale, _image.PixelHeight * scale));
        Geometry mask = _avatar ? new EllipseGeometry(frame) : new RectangleGeometry(frame);
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(175, 0, 0, 0)), null, new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new(0, 0, ActualWidth, ActualHeight)), mask));
        dc.DrawGeometry(null, new(Brushes.White, 2), mask);
        dc.Pop();
    }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { base.OnMouseLeftButtonDown(e); Focus(); _drag = e.GetPosition(this); CaptureMouse(); e.Handled = true; }
    /// <summary>
    /// The pointer delta is divided by the scale and the image size to get a fractional shift.
    /// Subtracting it makes the image follow the pointer. _drag advances so that each move applies
    /// only its own delta.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (_drag is not { } start) return; var p = e.GetPosition(this); var s = Frame.Width / Crop.Width; _centerX -= (p.X - start.X) / s / _image.PixelWidth; _centerY -= (p.Y - start.Y) / s / _image.PixelHeight; _drag = p; ClampCenter(); InvalidateVisual(); }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { base.OnMouseLeftButtonUp(e); _drag = null; ReleaseMouseCapture(); }
    /// <summary>
    /// Ends the drag if capture is lost without a button-up.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e) { base.OnLostMouseCapture(e); _drag = null; }
    protected override void OnMouseWheel(MouseWheelEventArgs e) { Zoom += e.Delta > 0 ? .1 : -.1; e.Handled = true; }
    protected override void OnKeyDown(KeyEventArgs e) {
        // The step is a fraction of the image size; Shift makes it five times larger.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? .05 : .01;
        switch (e.Key) {
            case Key.Left: _centerX -= step; break;
            case Key.Right: _centerX += step; break;
            case Key.Up: _centerY -= step; break;
            case Key.Down: _centerY += step; break;
            default: base.OnKeyDown(e); return;
        }
        ClampCenter(); InvalidateVisual(); e.Handled = true;
    }
    public BitmapSource Export() {
        // The output sizes keep the frame's 1:1 and 10:3 aspect ratios.
        var crop = Crop; int width = _avatar ? 512 : 1200, height = _avatar ? 512 : 360;
        var visual = new DrawingVisual(); using (var dc = visual.RenderOpen()) { dc.PushClip(new RectangleGeometry(new(0, 0, width, height))); var scale = width / crop.Width; dc.DrawImage(_image, new(-crop.X * scale, -crop.Y * scale, _image.PixelWidth * scale, _image.PixelHeight * scale)); dc.Pop(); }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32); bitmap.Render(visual); bitmap.Freeze(); return bitmap;
    }
}
