/*
 * Computes a crop of fixed aspect ratio that fits inside the image, shrinks it by a zoom clamped
 * to 1–4, and slides it toward a normalized center without leaving the image.
 */
namespace Cydario.Core;

/// <summary>Crop rectangle in source-image coordinates.</summary>
public readonly record struct ImageCrop(double X, double Y, double Width, double Height)
{
    public static ImageCrop Fit(double imageWidth, double imageHeight, double aspect, double zoom, double centerX, double centerY)
    {
        if (!double.IsFinite(imageWidth) || !double.IsFinite(imageHeight) || !double.IsFinite(aspect) ||
            imageWidth <= 0 || imageHeight <= 0 || aspect <= 0)
            throw new ArgumentOutOfRangeException(nameof(imageWidth));
        zoom = double.IsFinite(zoom) ? Math.Clamp(zoom, 1, 4) : 1;
        centerX = double.IsFinite(centerX) ? centerX : .5;
        centerY = double.IsFinite(centerY) ? centerY : .5;
        // The largest fit is limited by whichever side runs out first; for example 1000x500 with
        // aspect 1 and zoom 2 gives min(1000, 500) / 2 = 250, so the crop is 250x250.
        var width = Math.Min(imageWidth, imageHeight * aspect) / zoom;
        var height = width / aspect;
        return new(Math.Clamp(centerX * imageWidth - width / 2, 0, imageWidth - width),
            Math.Clamp(centerY * imageHeight - height / 2, 0, imageHeight - height), width, height);
    }
}
