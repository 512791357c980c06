/*
 * Draws a round presence dot. A disc in the backdrop brush fills the smaller of the element's
 * width and height, and the fill disc sits inside it with a radius two pixels smaller. For two
 * exact solid fill colors, a small mark is drawn on top in the backdrop brush. Both brushes are
 * registered with AffectsRender, so changing either one redraws the dot.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Cydario.Desktop;

public sealed class PresenceIndicator : FrameworkElement
{
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(PresenceIndicator), new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BackdropProperty = DependencyProperty.Register(nameof(Backdrop), typeof(Brush), typeof(PresenceIndicator), new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));
    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush Backdrop { get => (Brush)GetValue(BackdropProperty); set => SetValue(BackdropProperty, value); }
    protected override void OnRender(DrawingContext dc)
    {
        var center = new Point(ActualWidth / 2, ActualHeight / 2); var radius = Math.Min(ActualWidth, ActualHeight) / 2;
        // Math.Max keeps the inner radius from going negative on tiny elements: a 3×3 element has
        // radius 1.5 and an inner radius of 0.
        dc.DrawEllipse(Backdrop, null, center, radius, radius); dc.DrawEllipse(Fill, null, center, Math.Max(0, radius - 2), Math.Max(0, radius - 2));
        // The match is exact on all four channels, and FromRgb sets alpha to 255. A translucent,
        // near-equal or non-solid fill therefore draws no mark. The first color gets a centred 6×2
        // bar, and the second gets a dot one fifth of the radius.
        if (Fill is SolidColorBrush b && b.Color == Color.FromRgb(218, 55, 60)) dc.DrawRoundedRectangle(Backdrop, null, new Rect(center.X - 3, center.Y - 1, 6, 2), 1, 1);
        else if (Fill is SolidColorBrush m && m.Color == Color.FromRgb(128, 132, 142)) dc.DrawEllipse(Backdrop, null, center, radius * 0.2, radius * 0.2);
    }
}
