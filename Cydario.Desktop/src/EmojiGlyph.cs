/*
 * Shows an emoji name at 22 pixels, using three sources in order: a custom image from MediaStore,
 * then a native emoji image, then plain text in the Segoe UI Emoji font.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Cydario.Desktop;

public sealed class EmojiGlyph : ContentControl
{
    public static readonly DependencyProperty NameValueProperty = DependencyProperty.Register(nameof(NameValue), typeof(string), typeof(EmojiGlyph), new PropertyMetadata("", Changed));
    public string NameValue { get => (string)GetValue(NameValueProperty); set => SetValue(NameValueProperty, value); }
    static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only the lookup key drops the surrounding colons, so ":wave:" matches "wave". The
        // fallbacks and the tooltip get the raw value.
        var glyph = (EmojiGlyph)d; var name = (e.NewValue as string ?? "").Trim(':');
        FrameworkElement element = MediaStore.Emojis.TryGetValue(name, out var file)
            ? new RemoteImage { File = file, Width = 22, Height = 22, ToolTip = (string)e.NewValue }
            : NativeEmoji.Image((string)e.NewValue, 22) ?? new TextBlock { Text = (string)e.NewValue, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 16 };
        // DownOnly lets the Viewbox shrink large content to fit within 72 pixels but never enlarge
        // it.
        glyph.Content = new Viewbox { Child = element, StretchDirection = StretchDirection.DownOnly, MaxWidth = 72, MaxHeight = 72 };
    }
}
public sealed record EmojiOption(string Value, string Label, bool Custom = false);
