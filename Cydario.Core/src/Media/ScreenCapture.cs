/*
 * Records that describe a capture source and a display's device and pixel bounds.
 */
namespace Cydario.Core.Media;
public record CaptureSource(string Name, nint Handle, int ProcessId, bool IsMonitor)
{
    public override string ToString() => Name;
}
public sealed record DisplayBounds(string Device, int X, int Y, int Width, int Height);
