/*
 * The colour themes offered in the appearance settings. Apply puts the chosen theme's brushes
 * (RailBrush, PanelBrush, SurfaceBrush, ElevatedBrush, HoverBrush, SelectedBrush, LineBrush,
 * TextBrush, MutedBrush, SubtleBrush, AccentBrush) into the application resources, and into the
 * main window's resources where the window defines the same key, so every DynamicResource follows.
 * Backdrop is the preview swatch of a theme; TextColor turns a dark-theme text colour into one that
 * reads on the current theme (darker on the light "pearl" theme). An unknown key is the default
 * theme.
 */
using System.Windows;
using System.Windows.Media;

namespace Cydario.Desktop;

internal static class ThemePalette
{
    const string DefaultKey = "nebula";

    sealed record Palette(string Rail, string Panel, string Surface, string Elevated, string Accent, bool Light);

    static readonly Dictionary<string, Palette> Palettes = new()
    {
        ["nebula"] = new("#15161F", "#1D1E2B", "#262838", "#2F3145", "#8E8CFF", false),
        ["midnight"] = new("#0B1422", "#101C2E", "#17253A", "#1E2F48", "#2EC4B6", false),
        ["classic"] = new("#1E1F22", "#2B2D31", "#313338", "#383A40", "#5865F2", false),
        ["forest"] = new("#121A15", "#18231C", "#1F2C24", "#27362C", "#7FB069", false),
        ["rose"] = new("#1E1519", "#281C21", "#32232A", "#3C2B33", "#E8899E", false),
        ["graphite"] = new("#0E0E0F", "#161617", "#1E1E20", "#27272A", "#A1A1AA", false),
        ["pearl"] = new("#E9EBEF", "#F2F3F5", "#FFFFFF", "#FFFFFF", "#5865F2", true)
    };

    public static string CurrentKey { get; private set; } = DefaultKey;

    static Palette Of(string? key) => key is not null && Palettes.TryGetValue(key, out var palette) ? palette : Palettes[DefaultKey];

    public static void Apply(string? key)
    {
        CurrentKey = key is not null && Palettes.ContainsKey(key) ? key : DefaultKey;
        var palette = Of(CurrentKey);
        var text = palette.Light ? "#1F2328" : "#F2F3F5";
        var brushes = new Dictionary<string, Brush>
        {
            ["RailBrush"] = UiKit.Brush(palette.Rail),
            ["PanelBrush"] = UiKit.Brush(palette.Panel),
            ["SurfaceBrush"] = UiKit.Brush(palette.Surface),
            ["ElevatedBrush"] = UiKit.Brush(palette.Elevated),
            ["HoverBrush"] = UiKit.Brush(palette.Light ? "#14000000" : "#14FFFFFF"),
            ["SelectedBrush"] = UiKit.Brush(palette.Light ? "#24000000" : "#24FFFFFF"),
            ["LineBrush"] = UiKit.Brush(palette.Light ? "#1F000000" : "#1FFFFFFF"),
            ["TextBrush"] = UiKit.Brush(text),
            ["MutedBrush"] = UiKit.Brush(palette.Light ? "#5C6370" : "#949BA4"),
            ["SubtleBrush"] = UiKit.Brush(palette.Light ? "#80868B" : "#6D6F78"),
            ["AccentBrush"] = UiKit.Brush(palette.Accent)
        };
        if (Application.Current is not { } application) return;
        var window = application.MainWindow;
        foreach (var (name, brush) in brushes)
        {
            application.Resources[name] = brush;
            if (window?.Resources.Contains(name) == true) window.Resources[name] = brush;
        }
    }

    /// <summary>The theme's swatch: its rail and surface colours running into its accent.</summary>
    public static Brush Backdrop(string key)
    {
        var palette = Of(key);
        var brush = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color(palette.Rail), 0),
            new GradientStop(Color(palette.Surface), 0.65),
            new GradientStop(Color(palette.Accent), 1)
        }, new Point(0, 0), new Point(1, 1));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The text colour as given on dark themes; on a light theme a light colour keeps its hue and
    /// becomes as dark as it was light, so "#F2F3F5" reads as near black.
    /// </summary>
    public static Brush TextColor(string hex)
    {
        if (!Of(CurrentKey).Light) return UiKit.Brush(hex);
        var color = Color(hex);
        var light = (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255;
        if (light <= 0.5) return UiKit.Brush(hex);
        var scale = (1 - light) / light;
        var dark = System.Windows.Media.Color.FromArgb(color.A, (byte)(color.R * scale), (byte)(color.G * scale), (byte)(color.B * scale));
        var brush = new SolidColorBrush(dark);
        brush.Freeze();
        return brush;
    }

    static Color Color(string hex) => (Color)ColorConverter.ConvertFromString(hex);
}
