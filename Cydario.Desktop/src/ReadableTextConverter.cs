/*
 * Picks a text color that stays readable on a panel. It takes a requested color string, the theme
 * text color and an optional panel color. Using the sRGB relative luminance and contrast-ratio
 * formulas, it steps the requested color until its contrast with the background reaches 4.5.
 * ReadableTextExtension builds the three-part MultiBinding from a data path and the Color of the
 * TextBrush and PanelBrush resources.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace Cydario.Desktop;

public sealed class ReadableTextConverter : IMultiValueConverter
{
    public object? Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        double Linear(byte v) { var c = v / 255.0; return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }
        double Lum(Color v) => 0.2126 * Linear(v.R) + 0.7152 * Linear(v.G) + 0.0722 * Linear(v.B);
        var dark = values.Length > 1 && values[1] is Color cc ? cc : Colors.Black;
        // A string that cannot be parsed falls back to the theme text color. A null value becomes
        // the default string, which the check below also maps to the text color.
        Color requested; try { requested = (Color)ColorConverter.ConvertFromString(values[0]?.ToString() ?? "#DADAE0")!; } catch { requested = dark; }
        // The theme counts as dark-text only when all three channels are under 128. This choice
        // sets both the fixed fallback background and the direction in which the loop moves the
        // color.
        var darkBackground = dark.R < 128 && dark.G < 128 && dark.B < 128;
        var background = values.Length > 2 && values[2] is Color pp ? pp : darkBackground ? Color.FromRgb(245, 244, 248) : Color.FromRgb(32, 35, 45);
        double Contrast(Color value) => (Math.Max(Lum(background), Lum(value)) + 0.05) / (Math.Min(Lum(background), Lum(value)) + 0.05);
        if (values[0]?.ToString() == "#DADAE0") requested = dark;
        // Dark-text themes scale each channel by 0.92, so 200 becomes 184. Otherwise each channel
        // moves 8% of its distance to 255, at least 1, so 200 becomes 204. After 80 steps the loop
        // stops even if the contrast is still below 4.5.
        for (var i = 0; i < 80 && Contrast(requested) < 4.5; i++) requested = darkBackground ? Color.FromRgb((byte)(requested.R * .92), (byte)(requested.G * .92), (byte)(requested.B * .92)) : Color.FromRgb((byte)Math.Min(255, requested.R + Math.Max(1, (255 - requested.R) * .08)), (byte)Math.Min(255, requested.G + Math.Max(1, (255 - requested.G) * .08)), (byte)Math.Min(255, requested.B + Math.Max(1, (255 - requested.B) * .08)));
        // A Color target gets the raw color, and any other target gets a new brush.
        return targetType == typeof(Color) ? requested : new SolidColorBrush(requested);
    }
    public object[] ConvertBack(object value, Type[] targets, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class ReadableTextExtension : MarkupExtension
{
    public string Path { get; set; } = "NameColor";
    public override object ProvideValue(IServiceProvider provider) => new MultiBinding { Converter = new ReadableTextConverter(), Bindings = { new Binding(Path), new Binding("Color") { Source = Application.Current.FindResource("TextBrush") }, new Binding("Color") { Source = Application.Current.FindResource("PanelBrush") } } }.ProvideValue(provider);
}
