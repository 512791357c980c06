using SIPSorceryMedia.Abstractions;

namespace Cydario.Core.Media;

/// <summary>
/// Stride is bytes per row. TrtcShare fills it as Width*4, with tightly packed BGRA rows.
/// PayloadBytes is the size of the encoded frame a decoder made this from, 0 otherwise.
/// </summary>
public record VideoFrame(int Width,int Height,int Stride,byte[] Pixels,VideoPixelFormatsEnum PixelFormat){public int PayloadBytes{get;init;}}
