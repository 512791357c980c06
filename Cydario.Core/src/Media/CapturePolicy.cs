/*
 * Expands an encoder choice into the list of capture plans to use.
 */
namespace Cydario.Core.Media;

public sealed record CapturePlan(string Encoder, bool Bridge);

public static class CaptureSelection
{
    /// <summary>
    /// "auto" becomes nvenc, qsv and amf in that order. With hardwareFrames, each encoder gets a
    /// false and a true Bridge plan, except h264_qsv, which gets only the true one.
    /// </summary>
    public static IReadOnlyList<CapturePlan> Plans(string selection, bool hardwareFrames) =>
        (selection == "auto"
            ? new[] { "h264_nvenc", "h264_qsv", "h264_amf" }
            : new[] { selection })
        .SelectMany(e => hardwareFrames
            ? e == "h264_qsv"
                ? new[] { new CapturePlan(e, true) }
                : new[] { new CapturePlan(e, false), new CapturePlan(e, true) }
            : new[] { new CapturePlan(e, false) }).ToArray();
}
