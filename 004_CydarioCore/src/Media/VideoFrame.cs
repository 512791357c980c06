using SIPSorceryMedia.Abstractions;

namespace Cydario.Core.Media;

/// <summary>
/// Stride is bytes per row. TrtcShare fills it as Width*4, with tightly packed BGRA rows.
/// </summary>
public record VideoFrame(int Width,int Height,int Stride,byte[] Pixels,VideoPixelFormatsEnum PixelFormat);
