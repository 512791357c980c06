/*
 * Carries a video stream's payload byte total, frame size and optional loss.
 */
namespace Cydario.Core.Media;

public sealed record VideoStreamCounters(long PayloadBytes, int Width, int Height)
{
    public double? LossPercent { get; init; }

    public string ConsumerId { get; init; } = "";
}
