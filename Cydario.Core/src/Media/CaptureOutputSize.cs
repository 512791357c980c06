/*
 * Works out even output dimensions, within set limits, for a requested capture height.
 */
namespace Cydario.Core.Media;

/// <summary>
/// Converts the selected capture height into even encoder dimensions.
/// </summary>
public static class CaptureOutputSize
{
    public const int MinimumDimension = 480;
    public const int MaximumWidth = 4096;
    public const int MaximumHeight = 2160;

    public static (int Width, int Height) For(int sourceWidth, int sourceHeight, int targetHeight)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0)
            return (MinimumDimension, MinimumDimension);

        // The scale is capped at 1, so the source is never enlarged toward the target. For
        // example, 1920x1080 with a target of 720 gives 1280x720.
        var scale = Math.Min(1.0, targetHeight / (double)sourceHeight);
        var width = Even(sourceWidth * scale);
        var height = Even(sourceHeight * scale);
        // Small results are scaled up until both sides reach 480. For example, 640x360 uses a
        // factor of 480/360 and gives 854x480.
        if (width < MinimumDimension || height < MinimumDimension)
        {
            var factor = Math.Max(
                MinimumDimension / (double)Math.Max(1, width),
                MinimumDimension / (double)Math.Max(1, height));
            width = Even(Math.Ceiling(width * factor));
            height = Even(Math.Ceiling(height * factor));
        }

        // The final clamp can change the aspect ratio when one side goes past its limit.
        return (
            Math.Clamp(width, MinimumDimension, MaximumWidth),
            Math.Clamp(height, MinimumDimension, MaximumHeight));
    }

    /// <summary>
    /// Rounds, then cuts down to an even number of at least 2. For example, 853.4 becomes 852.
    /// </summary>
    static int Even(double value) => Math.Max(2, ((int)Math.Round(value) / 2) * 2);
}
