/*
 * Defines target crop sizes and computes a crop rectangle, in source pixels, for a given aspect,
 * zoom and center.
 */
namespace Cydario.Core;

public readonly record struct ImageCropSize(int Width, int Height)
{
    public static ImageCropSize Avatar => new(512, 512);
    public static ImageCropSize WideBanner => new(1200, 360);
    public static ImageCropSize CommunityBanner => new(1260, 540);
    public double Aspect => (double)Width / Height;
}

/// <summary>Pixel rectangle sent to the existing upload endpoints.</summary>
public readonly record struct ImageCrop(double X, double Y, double Width, double Height)
{
    public static ImageCrop Fit(double imageWidth, double imageHeight, double aspect, double zoom,
        double centerX, double centerY)
    {
        if (!double.IsFinite(imageWidth) || !double.IsFinite(imageHeight) || !double.IsFinite(aspect)
            || imageWidth <= 0 || imageHeight <= 0 || aspect <= 0) throw new ArgumentOutOfRangeException(nameof(imageWidth));
        // A non-finite zoom or center falls back to 1 or to the image middle.
        zoom = double.IsFinite(zoom) ? Math.Clamp(zoom, 1, 4) : 1;
        centerX = double.IsFinite(centerX) ? centerX : .5;
        centerY = double.IsFinite(centerY) ? centerY : .5;
        // Takes the largest aspect-correct rectangle, shrinks it by zoom and clamps it inside the
        // image. For 1000x800, aspect 1, zoom 2 and center .5, this gives a 400x400 crop at X 300,
        // Y 200.
        double width = Math.Min(imageWidth, imageHeight * aspect) / zoom, height = width / aspect;
        return new(Math.Clamp(centerX * imageWidth - width / 2, 0, imageWidth - width),
            Math.Clamp(centerY * imageHeight - height / 2, 0, imageHeight - height), width, height);
    }
}
