/*
 * The thumbnail at the left of a link preview card. It shows the first of the page's images that
 * downloads and decodes; the bytes come through MediaStore's link-artwork cache over a plain public
 * HTTP client (no account token leaves for a third-party host). An image that does not decode is
 * dropped from the cache and the next one is tried; with none left the thumbnail collapses. Decoded
 * thumbnails are kept per address, so the same card in another message draws at once. Warm starts
 * the load for cards that are about to appear, and Reset forgets everything when the account or
 * the cache changes.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cydario.Desktop;

internal sealed class LinkPreviewArtwork : Border
{
    const int Size = 96;
    static readonly HttpClient PublicHttp = new() { Timeout = TimeSpan.FromSeconds(15) };
    static readonly Dictionary<string, Task<BitmapSource?>> Loads = new(StringComparer.Ordinal);
    static int _generation;

    public LinkPreviewArtwork(IEnumerable<Uri> images)
    {
        Width = Size;
        Height = Size;
        ClipToBounds = true;
        CornerRadius = new CornerRadius(6, 0, 0, 6);
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        var image = new Image { Stretch = Stretch.UniformToFill };
        Child = image;
        _ = ShowAsync(image, images.ToArray());
    }

    public static void Reset()
    {
        _generation++;
        Loads.Clear();
    }

    /// <summary>Starts loading the card's artwork before the card is shown.</summary>
    public static void Warm(IEnumerable<Uri> images)
    {
        if (images.FirstOrDefault() is { } first) _ = Load(first);
    }

    async Task ShowAsync(Image image, Uri[] images)
    {
        foreach (var uri in images)
        {
            if (await Load(uri) is not { } bitmap) continue;
            image.Source = bitmap;
            return;
        }
        Visibility = Visibility.Collapsed;
    }

    static Task<BitmapSource?> Load(Uri uri)
    {
        if (!Loads.TryGetValue(uri.AbsoluteUri, out var load))
            Loads[uri.AbsoluteUri] = load = LoadAsync(uri, _generation);
        return load;
    }

    static async Task<BitmapSource?> LoadAsync(Uri uri, int generation)
    {
        try
        {
            var bytes = await MediaStore.LinkArtworkBytesAsync(uri, PublicHttp);
            var bitmap = await Task.Run(() => Decode(bytes));
            if (bitmap is null) MediaStore.InvalidateLinkArtwork(uri);
            return bitmap;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or TaskCanceledException or InvalidOperationException)
        {
            // A failed download is not kept, so a later card tries the address again.
            if (generation == _generation) Loads.Remove(uri.AbsoluteUri);
            return null;
        }
    }

    static BitmapSource? Decode(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = Size * 2;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception error) when (error is NotSupportedException or FileFormatException or ArgumentException or IOException)
        {
            return null;
        }
    }
}
