/*
 * Loads an emoji catalog from an embedded JSON resource on first use and indexes its entries by
 * glyph, ignoring the U+FE0F variation selector. It then rewrites text into WPF inlines: each text
 * element that matches a catalog entry becomes an image, and the text between matches is batched
 * into Runs. Each image is a PNG resource named by the entry's Key, loaded once and cached by that
 * Key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;
using WF = System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Cydario.Core;

using System.Text.Json.Nodes;

namespace Cydario.Desktop;

public sealed record EmojiEntry(string Glyph, string Name, string Group, string Subgroup, string Key, string Keywords)
{
    /// <summary>
    /// When the language is "zh" and keywords exist, the first space-separated keyword is shown
    /// before the name, joined by " · ". Otherwise only Name is shown.
    /// </summary>
    public string Description => Localization.Language == "zh" && Keywords.Length > 0 ? Keywords.Split(' ')[0] + " · " + Name : Name;
    public string DisplayGroup => Localization.T(Group);
    public string SearchText => Glyph + " " + Name + " " + Keywords + " " + Group;
}

internal static class NativeEmoji
{
    /// <summary>
    /// Deserialization is deferred until All is first read. Web defaults match the JSON's camelCase
    /// property names to the record parameters, and a null result becomes an empty list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<EmojiEntry>> Data = new(() =>
    {
        var uri = new Uri("pack://application:,,,/Assets/Emoji/catalog.json");
        using var stream = System.Windows.Application.GetResourceStream(uri)!.Stream;
        return JsonSerializer.Deserialize<List<EmojiEntry>>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
    });
    /// <summary>
    /// Glyphs that differ only by U+FE0F share one key. For duplicate keys the first entry in
    /// catalog order wins.
    /// </summary>
    private static readonly Lazy<Dictionary<string, EmojiEntry>> Index = new(() =>
        All.GroupBy(e => Normalize(e.Glyph)).ToDictionary(g => g.Key, g => g.First()));
    private static readonly Dictionary<string, BitmapSource> Bitmaps = [];
    public static IReadOnlyList<EmojiEntry> All => Data.Value;
    /// <summary>
    /// Stripping U+FE0F lets a glyph match its entry whether or not the text carries the
    /// emoji-presentation selector.
    /// </summary>
    private static string Normalize(string glyph) => glyph.Replace("\uFE0F", "");
    public static EmojiEntry? Find(string glyph) => Index.Value.GetValueOrDefault(Normalize(glyph));
    public static Image? Image(string glyph, double size)
    {
        if (Find(glyph) is not { } entry) return null;
        // The cache is keyed by Key rather than by glyph, so glyph variants that resolve to the
        // same entry reuse one bitmap.
        if (!Bitmaps.TryGetValue(entry.Key, out var bitmap))
        {
            var source = new BitmapImage();
            source.BeginInit();
            source.UriSource = new($"pack://application:,,,/Assets/Emoji/{entry.Key}.png");
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.EndInit();
            // OnLoad reads the image fully at EndInit. Freezing makes it immutable, so one
            // instance can back many Image controls.
            source.Freeze();
            bitmap = source;
            Bitmaps[entry.Key] = bitmap;
        }
        var image = new Image { Source = bitmap, Width = size, Height = size, Stretch = Stretch.Uniform, ToolTip = entry.Description };
        return image;
    }

    public static void AppendText(InlineCollection output, string text)
    {
        // Text elements are grapheme clusters, so multi-code-point emoji such as flags or joined
        // sequences are looked up as a whole.
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        var plain = new StringBuilder();
        // Emits the pending plain text as a single Run, so adjacent non-emoji characters stay in
        // one inline.
        void Flush()
        {
            if (plain.Length == 0) return;
            output.Add(new Run(plain.ToString()));
            plain.Clear();
        }
        while (enumerator.MoveNext())
        {
            var glyph = enumerator.GetTextElement();
            var image = Image(glyph, 20);
            if (image != null)
            {
                // Pending text is flushed before the image so the inlines keep their source order.
                Flush();
                output.Add(new InlineUIContainer(image) { BaselineAlignment = BaselineAlignment.Center });
            }
            else plain.Append(glyph);
        }
        // Emits any text left after the last emoji.
        Flush();
    }
}
