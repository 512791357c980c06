/*
 * The app's icon: one glyph, chosen by Kind ("mic", "speaker", "screen", "play", "close", ...),
 * drawn from the Windows icon font to fill the element's box in its Foreground. IsOff draws the
 * "off" state with a slash across the glyph (muted, deafened, not sharing, camera off). An unknown
 * kind draws nothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Cydario.Desktop;

internal sealed class VoiceIcon : FrameworkElement
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(string),
        typeof(VoiceIcon), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsOffProperty = DependencyProperty.Register(nameof(IsOff), typeof(bool),
        typeof(VoiceIcon), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(typeof(VoiceIcon),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    static readonly Typeface Font = new(new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    static readonly Dictionary<string, string> Glyphs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mic"] = "\uE720", ["microphone"] = "\uE720", ["speaker"] = "\uE767", ["volume"] = "\uE767",
        ["headphones"] = "\uE7F6", ["deafen"] = "\uE7F6", ["screen"] = "\uE7F4", ["advanced-screen"] = "\uE7F4",
        ["share"] = "\uE7F4", ["window"] = "\uE8A7", ["camera"] = "\uE714", ["video"] = "\uE714",
        ["play"] = "\uE768", ["pause"] = "\uE769", ["maximize"] = "\uE740", ["close"] = "\uE711",
        ["attach"] = "\uE723", ["smile"] = "\uE76E", ["send"] = "\uE724", ["friends"] = "\uE716",
        ["user"] = "\uE77B", ["community"] = "\uE902", ["search"] = "\uE721", ["settings"] = "\uE713",
        ["sliders"] = "\uE9E9", ["key"] = "\uE8D7", ["bell"] = "\uEA8F", ["back"] = "\uE72B",
        ["invite"] = "\uE8FA", ["external-link"] = "\uE8A7", ["link-preview-globe"] = "\uE774",
        ["phone"] = "\uE717", ["hangup"] = "\uE778", ["more"] = "\uE712", ["plus"] = "\uE710",
        ["pin"] = "\uE718", ["message"] = "\uE8BD", ["thread"] = "\uE8F2", ["inbox"] = "\uE715"
    };

    public string Kind
    {
        get => (string)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public bool IsOff
    {
        get => (bool)GetValue(IsOffProperty);
        set => SetValue(IsOffProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(
        double.IsNaN(Width) ? 16 : Width, double.IsNaN(Height) ? 16 : Height);

    protected override void OnRender(DrawingContext drawing)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0 || Kind is not { } kind || !Glyphs.TryGetValue(kind, out var glyph)) return;
        var text = new FormattedText(glyph, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, Font, size,
            Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawing.DrawText(text, new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
        if (!IsOff) return;
        // The slash runs corner to corner, slightly inset.
        var inset = size * 0.12;
        var from = new Point(inset, inset);
        var to = new Point(ActualWidth - inset, ActualHeight - inset);
        drawing.DrawLine(new Pen(Foreground, size * 0.09) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, from, to);
    }
}
