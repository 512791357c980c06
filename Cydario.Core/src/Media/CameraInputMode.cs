/*
 * Builds capture arguments for a camera mode, naming a codec when compressed and a pixel format
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cydario.Core.Media;

public sealed record CameraInputMode(string Format, bool Compressed, int Width, int Height, double MinFps, double MaxFps)
{
    /// <summary>
    /// The requested fps is clamped into the mode's range, so 60 with a range of 5 to 30 gives 30.
    /// </summary>
    public IReadOnlyList<string> Arguments(int requestedFps) => new[] {
        Compressed ? "-vcodec" : "-pixel_format", Format,
        "-video_size", $"{Width}x{Height}", "-framerate", Math.Clamp(requestedFps, MinFps, MaxFps).ToString("0.###", CultureInfo.InvariantCulture)
    };
}
