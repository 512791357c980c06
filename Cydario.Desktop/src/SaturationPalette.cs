using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Colors = System.Windows.Media.Colors;

namespace Cydario.Desktop;

/// <summary>Saturation/value palette for a colour picker; the hue is set through <see cref="Hue"/>.</summary>
internal sealed class SaturationPalette : FrameworkElement
{
    double _hue;
    public double Hue { get => _hue; set { _hue = value; InvalidateVisual(); } }
    public event Action? Selected;
    /// <summary>
    /// Saturation runs along X from 0 at the left to 1 at the right. Value runs along Y from 1 at
    /// the top to 0 at the bottom. Both stay within [0, 1].
    /// </summary>
    double _saturation = 0.65, _value = 0.80;

    public SaturationPalette()
    {
        Focusable = true;
        Cursor = Cursors.Cross;
        // Mouse capture keeps a drag updating outside the bounds, and Select clamps the position
        // to the edge.
        MouseLeftButtonDown += (_, e) => { Focus(); CaptureMouse(); Select(e.GetPosition(this)); e.Handled = true; };
        MouseMove += (_, e) => { if (IsMouseCaptured) Select(e.GetPosition(this)); };
        MouseLeftButtonUp += (_, _) => ReleaseMouseCapture();
        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                // Each arrow press moves 0.02, so crossing the palette takes 50 presses. Other
                // keys return unhandled so they keep their normal behaviour.
                case Key.Left: _saturation -= 0.02; break;
                case Key.Right: _saturation += 0.02; break;
                case Key.Up: _value += 0.02; break;
                case Key.Down: _value -= 0.02; break;
                default: return;
            }
            _saturation = Math.Clamp(_saturation, 0, 1);
            _value = Math.Clamp(_value, 0, 1);
            InvalidateVisual();
            Selected?.Invoke();
            e.Handled = true;
        };
    }
    public Color Color => Hsv(Hue, _saturation, _value);

    public void SetColor(Color color)
    {
        var drawing = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
        byte max = Math.Max(color.R, Math.Max(color.G, color.B)), min = Math.Min(color.R, Math.Min(color.G, color.B));
        // Greys have no hue, so the current Hue is kept and the palette background does not jump.
        if (max != min) Hue = drawing.GetHue();
        // For (200, 100, 50), saturation is 1 - 50/200 = 0.75 and value is 200/255 ≈ 0.78.
        _saturation = max == 0 ? 0 : 1 - min / (double)max;
        _value = max / 255.0;
        InvalidateVisual();
    }

    void Select(Point point)
    {
        _saturation = Math.Clamp(point.X / ActualWidth, 0, 1);
        _value = 1 - Math.Clamp(point.Y / ActualHeight, 0, 1);
        InvalidateVisual();
        Selected?.Invoke();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
        // The layers are pure hue, then a white fade from the left for saturation, then a black
        // fade downward for value. The order matters.
        dc.DrawRectangle(new SolidColorBrush(Hsv(Hue, 1, 1)), null, bounds);
        dc.DrawRectangle(new LinearGradientBrush(Colors.White, Colors.Transparent, 0), null, bounds);
        dc.DrawRectangle(new LinearGradientBrush(Colors.Transparent, Colors.Black, 90), null, bounds);
        var point = new Point(_saturation * ActualWidth, (1 - _value) * ActualHeight);
        // A black ring under a white one keeps the marker visible on both light and dark areas.
        dc.DrawEllipse(null, new Pen(Brushes.Black, 4), point, 5, 5);
        dc.DrawEllipse(null, new Pen(Brushes.White, 2), point, 5, 5);
    }

    static Color Hsv(double h, double s, double v)
    {
        // For Hsv(30, 1, 1), the sector is 0.5, chroma is 1 and x is 0.5, giving (255, 128, 0).
        double hue = h / 60 % 6, chroma = v * s, x = chroma * (1 - Math.Abs(hue % 2 - 1)), match = v - chroma;
        var (red, green, blue) = hue switch
        {
            < 1 => (chroma, x, 0.0),
            < 2 => (x, chroma, 0.0),
            < 3 => (0.0, chroma, x),
            < 4 => (0.0, x, chroma),
            < 5 => (x, 0.0, chroma),
            _ => (chroma, 0.0, x)
        };
        return Color.FromRgb((byte)Math.Round((red + match) * 255), (byte)Math.Round((green + match) * 255), (byte)Math.Round((blue + match) * 255));
    }
}
