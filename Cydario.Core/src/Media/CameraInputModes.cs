/*
 * Turns FFmpeg device option lines into CameraInputMode records and picks the one that best fits a
 * requested frame rate. It also builds the input arguments for a mode and recognises errors that
 * mean the camera is busy.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cydario.Core.Media;

public sealed record CameraInputMode(
    string Format, bool Compressed, int Width, int Height, double MinFps, double MaxFps)
{
    /// <summary>
    /// Clamps the frame rate into the mode's range and prints it with invariant culture and up to
    /// three decimals. For example, 60 requested on a 5–30 mode gives "30".
    /// </summary>
    public IReadOnlyList<string> Arguments(int requestedFps) =>
    [
        Compressed ? "-vcodec" : "-pixel_format",
        Format,
        "-video_size",
        $"{Width}x{Height}",
        "-framerate",
        Math.Clamp((double)requestedFps, MinFps, MaxFps).ToString("0.###", CultureInfo.InvariantCulture)
    ];
}

public static class CameraInputModes
{
    public static IReadOnlyList<CameraInputMode> Parse(string output)
    {
        var result = new List<CameraInputMode>();
        foreach (var line in output.Split('\n'))
        {
            var match = Regex.Match(
                line,
                @"(?:pixel_format|vcodec)=(?<format>\w+)\s+min s=(?<w>\d+)x(?<h>\d+) fps=(?<min>[\d.]+) max s=(?<mw>\d+)x(?<mh>\d+) fps=(?<max>[\d.]+)",
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            // Skips lines that do not match, have an unparsable fps, have a minimum fps of zero or
            // less, or have a maximum below the minimum.
            if (!match.Success ||
                !double.TryParse(match.Groups["min"].Value, CultureInfo.InvariantCulture, out var min) ||
                !double.TryParse(match.Groups["max"].Value, CultureInfo.InvariantCulture, out var max) ||
                min <= 0 || max < min)
                continue;
            var compressed = line.Contains("vcodec=", StringComparison.Ordinal);
            // Each line yields up to two modes, one at its minimum size and one at its maximum
            // size, both with the line's fps range.
            foreach (var (w, h) in new[] { ("w", "h"), ("mw", "mh") })
                if (int.TryParse(match.Groups[w].Value, out var width) &&
                    int.TryParse(match.Groups[h].Value, out var height) &&
                    width > 0 && height > 0)
                    result.Add(new(match.Groups["format"].Value, compressed, width, height, min, max));
        }
        // Record equality drops duplicates, such as a line whose minimum and maximum sizes are the
        // same.
        return result.Distinct().ToArray();
    }

    /// <summary>
    /// Modes that reach fps come first (false sorts before true). Ties go to the height nearest
    /// 720, then the width nearest 1280, then uncompressed formats. An empty input returns null.
    /// </summary>
    public static CameraInputMode? Choose(IEnumerable<CameraInputMode> modes, int fps) =>
        modes.OrderBy(m => m.MaxFps < fps).ThenBy(m => Math.Abs(m.Height - 720))
            .ThenBy(m => Math.Abs(m.Width - 1280)).ThenBy(m => m.Compressed).FirstOrDefault();

    public static bool IsDeviceBusy(string error) =>
        error.Contains("Could not run graph", StringComparison.OrdinalIgnoreCase) ||
        error.Contains("device already in use", StringComparison.OrdinalIgnoreCase);
}
