/*
 * Draws a round presence dot in the largest circle that fits the element: the backdrop fills the
 * whole circle, and the fill sits inset 2 px inside it.
 */
using System.Windows; using System.Windows.Media;
namespace Cydario.Desktop;
public sealed class PresenceIndicator : FrameworkElement
{
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(PresenceIndicator), new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BackdropProperty = DependencyProperty.Register(
        nameof(Backdrop), typeof(Brush), typeof(PresenceIndicator), new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));
    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush Backdrop { get => (Brush)GetValue(BackdropProperty); set => SetValue(BackdropProperty, value); }
    protected override void OnRender(DrawingContext dc)
    {
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        double outer = Math.Min(ActualWidth, ActualHeight) / 2;
        dc.DrawEllipse(Backdrop, null, center, outer, outer);
        dc.DrawEllipse(Fill, null, center, Math.Max(0, outer - 2), Math.Max(0, outer - 2));
        // Two specific solid fill colors get an extra mark in the backdrop brush. The first gets a
        // 6×2 bar across the center, the second a central dot at a fifth of the radius. For
        // example, a 12 px square gives radii 6, 4 and 1.2.
        if (Fill is SolidColorBrush brush && brush.Color == Color.FromRgb(218, 55, 60))
            dc.DrawRoundedRectangle(Backdrop, null, new Rect(center.X - 3, center.Y - 1, 6, 2), 1, 1);
        else if (Fill is SolidColorBrush idle && idle.Color == Color.FromRgb(128, 132, 142))
            dc.DrawEllipse(Backdrop, null, center, outer * .2, outer * .2);
    }
}
